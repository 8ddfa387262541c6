// Stand-in for AutoCAD's subdivision mesh: its vertices as given, its face list (each face's vertex
// count, then its indexes) checked. Not the real API: only what the add-in calls.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SubDMesh : Entity
    {
        private List<Point3d> _vertices = new List<Point3d>();

        internal override string DxfName => "MESH";

        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            for (int i = 0; i < indexArray.Count; i += indexArray[i] + 1)
            {
                int count = indexArray[i];
                if (count < 3 || i + count >= indexArray.Count || indexArray.Skip(i + 1).Take(count).Any(v => v < 0 || v >= vertexArray.Count))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A bad face list.");
            }
            _vertices = vertexArray.ToList();
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _vertices;
    }
}
