// Stand-in for AutoCAD's block reference (Autodesk.AutoCAD.DatabaseServices.BlockReference): an
// insert of a block table record at a point, named after its record. Not the real API: only what
// the add-in calls. Its attributes are text objects it owns.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            DynamicBlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        internal override string DxfName => "INSERT";

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public string Name => ((BlockTableRecord)BlockTableRecord.GetObject()).Name;

        /// <summary>The dynamic block's own definition; an insert of a dynamic block names an anonymous copy as its record.</summary>
        public ObjectId DynamicBlockTableRecord { get; set; }
        public bool IsDynamicBlock => DynamicBlockTableRecord != BlockTableRecord;
        public AttributeCollection AttributeCollection { get; }

        public override void TransformBy(Matrix3d transform) => Position = transform.Apply(Position);

        protected override IEnumerable<Point3d> ExtentPoints() =>
            ((BlockTableRecord)BlockTableRecord.GetObject()).Cast<ObjectId>()
                .Select(id => ((Entity)id.GetObject()).GeometricExtents)
                .SelectMany(e => new[] { e.MinPoint, e.MaxPoint })
                .Select(p => p + Position.GetAsVector());
    }
}
