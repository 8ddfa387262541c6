// Stand-in for AutoCAD's id mapping (IdMapping, IdPair) that Database.DeepCloneObjects fills: each
// source id to the id of its copy. Not the real API: only what the add-in calls.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct IdPair
    {
        internal IdPair(ObjectId value) { Value = value; }
        public ObjectId Value { get; }
    }

    public class IdMapping
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();

        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out IdPair pair)
            ? pair : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "Not cloned: " + key);
        internal void Add(ObjectId key, ObjectId value) => _pairs[key] = new IdPair(value);
    }
}
