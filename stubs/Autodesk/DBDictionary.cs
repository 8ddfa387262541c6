// Stand-in for AutoCAD's dictionaries (DBDictionary): named entries that the dictionary owns. Not
// the real API: only what the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key) { Key = key; }
        public string Key { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly Dictionary<string, ObjectId> _entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => _entries.TryGetValue(key, out ObjectId id) && !id.IsErased;

        public ObjectId GetAt(string key) => Contains(key)
            ? _entries[key] : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "No entry " + key);

        public ObjectId SetAt(string key, DBObject value)
        {
            // Opens the dictionary for write itself, where AutoCAD throws when SetAt is called on
            // a dictionary open only for read.
            UpgradeOpen();
            ObjectId id = value.AddToDatabase(Database, ObjectId);
            _entries[key] = id;
            return id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            _entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
