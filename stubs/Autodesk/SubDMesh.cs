// Stand-in for AutoCAD's subdivision mesh: vertices and faces as given (a face list holds the
// vertex count then the indexes). Not the real API: only what the add-in calls.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SubDMesh : Entity
    {
        private List<Point3d> _vertices = new List<Point3d>();
        private List<int> _faces = new List<int>();

        internal override string DxfName => "MESH";

        public Point3dCollection Vertices => new Point3dCollection(_vertices);
        public int NumberOfFaces { get; private set; }

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            int faces = 0;
            for (int i = 0; i < indexArray.Count; i += indexArray[i] + 1)
            {
                int count = indexArray[i];
                if (count < 3 || i + count >= indexArray.Count || indexArray.Skip(i + 1).Take(count).Any(v => v < 0 || v >= vertexArray.Count))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A bad face list.");
                faces++;
            }
            _vertices = vertexArray.ToList();
            _faces = indexArray.ToList();
            NumberOfFaces = faces;
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _vertices;
    }
}
