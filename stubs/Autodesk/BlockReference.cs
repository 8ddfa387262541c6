// Stand-in for AutoCAD's block reference (Autodesk.AutoCAD.DatabaseServices.BlockReference): an
// insert of a block table record at a point, named after its record. Not the real API: only what
// the add-in calls.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        internal override string DxfName => "INSERT";

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public string Name => ((BlockTableRecord)BlockTableRecord.GetObject()).Name;
    }
}
