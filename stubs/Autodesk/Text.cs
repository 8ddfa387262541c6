// Stand-in for AutoCAD's single-line text and block attributes (DBText, AttributeReference and a
// block reference's AttributeCollection): text at a point, and the tagged texts an insert owns.
// Not the real API: only what the add-in and its tests call.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBText : Entity
    {
        internal override string DxfName => "TEXT";

        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;

        /// <summary>A box of the text's height, each character as wide as it is tall.</summary>
        protected override IEnumerable<Point3d> ExtentPoints() =>
            new[] { Position, Position + new Vector3d(TextString.Length * Height, Height, 0) };
    }

    public class AttributeReference : DBText
    {
        internal override string DxfName => "ATTRIB";

        public string Tag { get; set; } = "";
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        /// <summary>Adds the attribute to the insert, which must be in a drawing already.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (_owner.Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The block reference is not in a database.");
            ObjectId id = attribute.AddToDatabase(_owner.Database, _owner.ObjectId);
            _ids.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
