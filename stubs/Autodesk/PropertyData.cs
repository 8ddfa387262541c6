// Stand-in for the AEC property sets (Autodesk.Aec.PropertyData): definitions kept in the drawing's
// named objects dictionary under AEC_PROPERTY_SET_DEFS, property sets owned by the object they
// describe, values checked against the property's data type. Not the real API: only what the
// add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Aec.PropertyData
{
    /// <summary>
    /// Only three data types are defined here; AEC's DataType has more, such as TrueFalse.
    /// </summary>
    public enum DataType
    {
        Integer = 0,
        Real = 1,
        Text = 2
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    public class PropertyDefinition
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
        public int Id { get; internal set; }
    }

    public class PropertyDefinitionCollection : IEnumerable<PropertyDefinition>
    {
        private readonly List<PropertyDefinition> _definitions = new List<PropertyDefinition>();

        public int Add(PropertyDefinition definition)
        {
            if (_definitions.Any(d => d.Name == definition.Name))
                throw new ArgumentException("A property named " + definition.Name + " exists.");
            definition.Id = _definitions.Count + 1;
            _definitions.Add(definition);
            return definition.Id;
        }

        internal PropertyDefinition Find(int id) => _definitions.FirstOrDefault(d => d.Id == id)
            ?? throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "No property with id " + id);

        public IEnumerator<PropertyDefinition> GetEnumerator() => _definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertySetDefinition : DBObject
    {
        public PropertyDefinitionCollection Definitions { get; } = new PropertyDefinitionCollection();
    }

    /// <summary>The values of one definition's properties on one object, by property id.</summary>
    public class PropertySet : DBObject
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public ObjectId PropertySetDefinition { get; internal set; }

        private PropertyDefinition Definition(int id) => ((PropertySetDefinition)PropertySetDefinition.GetObject()).Definitions.Find(id);

        public object GetAt(int id) => _values.TryGetValue(Definition(id).Id, out object value) ? value : null;

        public void SetAt(int id, object value)
        {
            PropertyDefinition definition = Definition(id);
            // This stub opens the set for write itself; AEC's SetAt needs the set to be open for
            // write already.
            UpgradeOpen();
            switch (definition.DataType)
            {
                case DataType.Text: _values[id] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); break;
                case DataType.Integer: _values[id] = Convert.ToInt32(value); break;
                default:
                    if (!(value is IConvertible) || value is string)
                        throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, definition.Name + " takes a number.");
                    _values[id] = Convert.ToDouble(value);
                    break;
            }
        }
    }

    public static class PropertyDataServices
    {
        /// <summary>The property sets that the object owns.</summary>
        public static ObjectIdCollection GetPropertySets(DBObject obj) =>
            new ObjectIdCollection(obj.Database.Objects.Where(id => !id.IsErased && id.GetObject() is PropertySet && id.GetObject().OwnerId == obj.ObjectId));

        public static void AddPropertySet(DBObject obj, ObjectId propertySetDefinitionId)
        {
            if (!(propertySetDefinitionId.GetObject() is PropertySetDefinition))
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "Not a property set definition.");
            if (GetPropertySets(obj).Any(id => ((PropertySet)id.GetObject()).PropertySetDefinition == propertySetDefinitionId))
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "The object has this property set.");
            var set = new PropertySet { PropertySetDefinition = propertySetDefinitionId };
            set.AddToDatabase(obj.Database, obj.ObjectId);
            obj.Database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(set, true);
        }
    }

    /// <summary>The drawing's property set definitions, a dictionary in the named objects dictionary.</summary>
    public class DictionaryPropertySetDefinitions
    {
        private const string Key = "AEC_PROPERTY_SET_DEFS";
        private readonly Database _database;

        public DictionaryPropertySetDefinitions(Database database) { _database = database; }

        private DBDictionary Records
        {
            get
            {
                var named = (DBDictionary)_database.NamedObjectsDictionaryId.GetObject();
                if (!named.Contains(Key)) named.SetAt(Key, new DBDictionary());
                return (DBDictionary)named.GetAt(Key).GetObject();
            }
        }

        /// <summary>
        /// The transaction argument is not used in this stub; AEC reads the definitions dictionary
        /// through it.
        /// </summary>
        public bool Has(string name, Transaction transaction) => Records.Contains(name);

        public ObjectId GetAt(string name) => Records.GetAt(name);

        public void AddNewRecord(string name, DBObject record) => Records.SetAt(name, record);
    }
}
