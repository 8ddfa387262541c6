// Stand-in for AutoCAD's block insert and for deep cloning (BlockReference, IdMapping,
// Database.DeepCloneObjects): a reference places a block definition at a point. Not the real API:
// only what the add-in calls.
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
        }

        internal override string DxfName => "INSERT";

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public string Name => ((BlockTableRecord)BlockTableRecord.GetObject()).Name;

        public override void TransformBy(Matrix3d transform) => Position = transform.Apply(Position);

        protected override IEnumerable<Point3d> ExtentPoints() =>
            ((BlockTableRecord)BlockTableRecord.GetObject()).Cast<ObjectId>()
                .Select(id => ((Entity)id.GetObject()).GeometricExtents)
                .SelectMany(e => new[] { e.MinPoint, e.MaxPoint })
                .Select(p => p + Position.GetAsVector());
    }

    public struct IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned => !Value.IsNull;
    }

    /// <summary>Source id to clone id, filled by DeepCloneObjects.</summary>
    public class IdMapping
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();

        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out IdPair pair)
            ? pair : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "Not cloned: " + key);
        internal void Add(ObjectId key, ObjectId value) => _pairs[key] = new IdPair(key, value);
    }
}
