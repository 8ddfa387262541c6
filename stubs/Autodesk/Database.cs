// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices core): an in-memory
// drawing with object ids and handles, a model space, layers and transactions that commit or roll
// back. Not the real API: only what the add-in and the host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Run-time class of a database object, as ObjectId.ObjectClass gives it.</summary>
    public sealed class RXClass
    {
        internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private static readonly Dictionary<long, DBObject> Registry = new Dictionary<long, DBObject>();
        private static long _lastPointer = 0x7FF6_0000_0000;
        private readonly IntPtr _pointer;

        public ObjectId(IntPtr oldId) { _pointer = oldId; }

        public static ObjectId Null => default;

        public IntPtr OldIdPtr => _pointer;
        public bool IsNull => _pointer == IntPtr.Zero;
        public bool IsValid => !IsNull && Registry.ContainsKey(_pointer.ToInt64());
        public bool IsErased => IsValid && GetObject().IsErased;
        public bool IsEffectivelyErased
        {
            get
            {
                if (!IsValid) return false;
                DBObject obj = GetObject();
                return obj.IsErased || (!obj.OwnerId.IsNull && obj.OwnerId != this && obj.OwnerId.IsEffectivelyErased);
            }
        }

        public Database Database => IsValid ? GetObject().Database : null;
        public Handle Handle => IsValid ? GetObject().Handle : default;
        public RXClass ObjectClass => IsValid ? new RXClass(GetObject().ClassName, GetObject().DxfName) : null;

        /// <summary>Opens the object outside any transaction.</summary>
        public DBObject Open(OpenMode mode) => GetObject();

        internal DBObject GetObject()
        {
            if (IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (!Registry.TryGetValue(_pointer.ToInt64(), out DBObject obj))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid object id " + this);
            return obj;
        }

        internal static ObjectId Register(DBObject obj)
        {
            long pointer = ++_lastPointer;
            Registry[pointer] = obj;
            return new ObjectId(new IntPtr(pointer));
        }

        public static bool operator ==(ObjectId a, ObjectId b) => a._pointer == b._pointer;
        public static bool operator !=(ObjectId a, ObjectId b) => a._pointer != b._pointer;
        public bool Equals(ObjectId other) => _pointer == other._pointer;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _pointer.GetHashCode();
        public override string ToString() => "(" + _pointer.ToInt64() + ")";
    }

    public class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { _ids.AddRange(ids); }

        public int Count => _ids.Count;
        public ObjectId this[int index] { get => _ids[index]; set => _ids[index] = value; }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void Clear() => _ids.Clear();

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; private set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database { get; private set; }
        public Handle Handle { get; private set; }
        public bool IsErased { get; private set; }
        public bool IsWriteEnabled { get; internal set; }

        /// <summary>AutoCAD's run-time class name (AcDbPolyline, AeccDbAlignment…).</summary>
        internal virtual string ClassName => "AcDb" + GetType().Name;

        /// <summary>The entity type name that selection filters match (DXF group 0).</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>Gives the object an id and a handle in the database, and does the same for what it owns.</summary>
        internal ObjectId AddToDatabase(Database database, ObjectId ownerId)
        {
            if (!ObjectId.IsNull) return ObjectId;
            Database = database;
            OwnerId = ownerId;
            ObjectId = ObjectId.Register(this);
            Handle = database.NextHandle();
            database.Objects.Add(ObjectId);
            OnAddedToDatabase();
            database.RaiseObjectAppended(this);
            return ObjectId;
        }

        protected virtual void OnAddedToDatabase() { }

        public void UpgradeOpen()
        {
            if (!IsWriteEnabled) Database?.TransactionManager.NoteOpenForWrite(this);
            IsWriteEnabled = true;
        }

        public void Erase() => Erase(true);

        public virtual void Erase(bool erasing)
        {
            // Nothing checks here that the object is open for write; AutoCAD throws when Erase is
            // called on an object open only for read.
            Database?.TransactionManager.NoteOpenForWrite(this);
            IsErased = erasing;
            Database?.RaiseObjectErased(this, erasing);
        }

        /// <summary>A copy of the object's state that a transaction restores when it is aborted.</summary>
        internal DBObject Snapshot()
        {
            var copy = (DBObject)MemberwiseClone();
            foreach (FieldInfo field in Fields(GetType()))
            {
                object value = field.GetValue(this);
                if (value is IList list && value.GetType().IsGenericType)
                    field.SetValue(copy, Activator.CreateInstance(value.GetType(), list));
            }
            return copy;
        }

        internal void Restore(DBObject snapshot)
        {
            foreach (FieldInfo field in Fields(GetType()))
                field.SetValue(this, field.GetValue(snapshot));
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }

        /// <summary>A copy of the object outside any database.</summary>
        public virtual object Clone()
        {
            DBObject copy = Snapshot();
            copy.ObjectId = ObjectId.Null;
            copy.OwnerId = ObjectId.Null;
            copy.Database = null;
            copy.Handle = default;
            copy.IsErased = false;
            copy.IsWriteEnabled = false;
            return copy;
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Only sets the flag; AutoCAD's Dispose closes an object in a database or frees one that
        /// is not in a database.
        /// </summary>
        public void Dispose() { IsDisposed = true; }
    }

    public abstract class Entity : DBObject
    {
        private ObjectId _layerId;
        private string _layer = "0";

        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public Transparency Transparency { get; set; }

        public int ColorIndex
        {
            get => Color.ColorIndex;
            // Only 256 maps to ByLayer here, so 0 gives ByAci with index 0, where AutoCAD reads
            // colour index 0 as ByBlock.
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : ColorMethod.ByAci, (short)value);
        }

        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(ErrorStatus.NotApplicable);

        public virtual void TransformBy(Matrix3d transform) => throw new Runtime.Exception(ErrorStatus.NotApplicable);
        public ObjectId LinetypeId { get; set; }
        public bool Visible { get; set; } = true;

        public string Layer
        {
            get => _layer;
            set
            {
                _layer = value;
                // A missing layer is created here, where AutoCAD's Layer setter throws for a name
                // the layer table lacks.
                _layerId = Database?.GetLayerId(value) ?? ObjectId.Null;
            }
        }

        public ObjectId LayerId
        {
            get => _layerId;
            set
            {
                _layerId = value;
                if (value.IsValid && value.GetObject() is LayerTableRecord layer) _layer = layer.Name;
            }
        }

        public virtual Extents3d GeometricExtents => Extents3d.FromPoints(ExtentPoints());

        /// <summary>The points whose bounding box gives the extents.</summary>
        protected virtual IEnumerable<Point3d> ExtentPoints() => Enumerable.Empty<Point3d>();

        public void SetDatabaseDefaults()
        {
            // Uses the active document's database and sets only the layer and a ByLayer colour;
            // AutoCAD takes the current colour, linetype, lineweight and other defaults from the
            // drawing.
            Database database = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (database == null) return;
            LayerId = database.Clayer;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        }

        protected override void OnAddedToDatabase()
        {
            if (_layerId.IsNull) _layerId = Database.GetLayerId(_layer);
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d point)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
        }

        public void AddExtents(Extents3d other)
        {
            AddPoint(other.MinPoint);
            AddPoint(other.MaxPoint);
        }

        internal static Extents3d FromPoints(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The entity has no extents.");
            var extents = new Extents3d(list[0], list[0]);
            foreach (Point3d point in list) extents.AddPoint(point);
            return extents;
        }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The block is not in a database.");
            // An entity already in a database keeps its id and is listed again here; AutoCAD
            // throws when an entity already in a database is appended.
            ObjectId id = entity.AddToDatabase(Database, ObjectId);
            _entities.Add(id);
            return id;
        }

        /// <summary>Entities of the block, erased ones left out, as AutoCAD enumerates them.</summary>
        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _records.TryGetValue(name, out ObjectId id) && !id.IsErased;
        public ObjectId this[string name] => _records.TryGetValue(name, out ObjectId id)
            ? id : throw new Runtime.Exception(ErrorStatus.InvalidInput, "No record named " + name);

        public ObjectId Add(SymbolTableRecord record)
        {
            ObjectId id = record.AddToDatabase(Database, ObjectId);
            // A record whose name is already in the table replaces the earlier entry here; AutoCAD
            // throws for a duplicate record name.
            _records[record.Name] = id;
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _records.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { }

    public class TextStyleTable : SymbolTable { }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; }
    }

    public class LayerTable : SymbolTable { }

    public class TableStyle : DBObject
    {
        public string Name { get; set; }
    }

    public static class HostApplicationServices
    {
        /// <summary>
        /// Read-only and always the active document's database here; AutoCAD's WorkingDatabase can
        /// be set to another database.
        /// </summary>
        public static Database WorkingDatabase => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database database) => database.ModelSpaceId;
    }

    public class Database : IDisposable
    {
        private long _lastHandle = 0x1F;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // Both arguments are ignored and every database gets a block table, layer 0, model
            // space and a Standard table style; AutoCAD builds a default drawing only when
            // buildDefaultDrawing is true, and then with more tables and records.
            TransactionManager = new TransactionManager(this);
            var blockTable = new BlockTable();
            BlockTableId = blockTable.AddToDatabase(this, ObjectId.Null);
            var layerTable = new LayerTable();
            LayerTableId = layerTable.AddToDatabase(this, ObjectId.Null);
            Clayer = LayerZero = layerTable.Add(new LayerTableRecord { Name = "0" });
            ModelSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Tablestyle = new TableStyle { Name = "Standard" }.AddToDatabase(this, ObjectId.Null);
            CurrentSpaceId = ModelSpaceId;
        }

        internal List<ObjectId> Objects { get; } = new List<ObjectId>();
        internal ObjectId ModelSpaceId { get; }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId LayerZero { get; }
        public ObjectId Tablestyle { get; set; }
        private ObjectId _namedObjectsDictionaryId;
        private ObjectId _textStyleTableId;

        /// <summary>The file the drawing was opened from or saved to; empty for a new drawing. The host sets it.</summary>
        public string Filename { get; set; } = "";

        // Made on first use, so a new drawing's handles stay as they were.
        public ObjectId NamedObjectsDictionaryId => _namedObjectsDictionaryId.IsNull
            ? _namedObjectsDictionaryId = new DBDictionary().AddToDatabase(this, ObjectId.Null) : _namedObjectsDictionaryId;

        public ObjectId TextStyleTableId
        {
            get
            {
                if (!_textStyleTableId.IsNull) return _textStyleTableId;
                var textStyles = new TextStyleTable();
                _textStyleTableId = textStyles.AddToDatabase(this, ObjectId.Null);
                textStyles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
                return _textStyleTableId;
            }
        }

        public event ObjectEventHandler ObjectAppended;
        /// <summary>Raised when the outermost transaction commits, for each object it opened for write.</summary>
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;

        internal void RaiseObjectAppended(DBObject dbObject) => ObjectAppended?.Invoke(this, new ObjectEventArgs(dbObject));
        internal void RaiseObjectModified(DBObject dbObject) => ObjectModified?.Invoke(this, new ObjectEventArgs(dbObject));
        internal void RaiseObjectErased(DBObject dbObject, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(dbObject, erased));

        internal Handle NextHandle() => new Handle(++_lastHandle);

        private LayerManager.LayerFilterTree _layerFilters = new LayerManager.LayerFilterTree(new LayerManager.LayerFilter { Name = "All" });

        /// <summary>A copy of the drawing's filter tree; changes count once it is assigned back.</summary>
        public LayerManager.LayerFilterTree LayerFilters
        {
            get
            {
                var root = new LayerManager.LayerFilter { Name = _layerFilters.Root.Name };
                foreach (LayerManager.LayerFilter filter in _layerFilters.Root.NestedFilters) root.NestedFilters.Add(filter);
                return new LayerManager.LayerFilterTree(root);
            }
            set => _layerFilters = value;
        }

        /// <summary>Copies the objects into the owner block (a space or a block definition), mapping each id to its copy.</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            // deferXlation is ignored and each entity is copied on its own, so references between
            // the copied objects are not translated as AutoCAD translates them.
            var owner = (BlockTableRecord)id.GetObject();
            foreach (ObjectId source in identifiers)
            {
                var copy = (Entity)((Entity)source.GetObject()).Clone();
                ObjectId copyId = owner.AppendEntity(copy);
                TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(copy, true);
                mapping.Add(source, copyId);
            }
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = Objects.FirstOrDefault(candidate => candidate.Handle.Equals(handle));
            return !id.IsNull;
        }

        /// <summary>The layer with this name, created on first use as AutoCAD does for a name typed in.</summary>
        internal ObjectId GetLayerId(string name)
        {
            var layers = (LayerTable)LayerTableId.GetObject();
            return layers.Has(name) ? layers[name] : layers.Add(new LayerTableRecord { Name = name });
        }

        /// <summary>
        /// Does nothing here; AutoCAD's Dispose frees the database.
        /// </summary>
        public void Dispose() { }
    }

    public class TransactionManager
    {
        private readonly Database _database;
        private readonly Stack<Transaction> _transactions = new Stack<Transaction>();

        internal TransactionManager(Database database) { _database = database; }

        public Transaction TopTransaction => _transactions.Count > 0 ? _transactions.Peek() : null;

        public int NumberOfActiveTransactions => _transactions.Count;

        public Transaction StartTransaction() => Push(new Transaction(this));

        public OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Push(new OpenCloseTransaction(this));

        /// <summary>There is no screen to refresh.</summary>
        public void QueueForGraphicsFlush() { }

        private Transaction Push(Transaction transaction)
        {
            _transactions.Push(transaction);
            return transaction;
        }

        internal void End(Transaction transaction)
        {
            if (_transactions.Count == 0 || _transactions.Peek() != transaction)
                throw new InvalidOperationException("Transactions must end in the reverse order they started.");
            _transactions.Pop();
        }

        /// <summary>Lets the innermost transaction keep the object's state, to put it back on abort.</summary>
        internal void NoteOpenForWrite(DBObject obj) => TopTransaction?.Keep(obj);

    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private readonly Dictionary<DBObject, DBObject> _snapshots = new Dictionary<DBObject, DBObject>();
        private readonly List<DBObject> _created = new List<DBObject>();
        private readonly Transaction _outer;
        private bool _ended;

        internal Transaction(TransactionManager manager)
        {
            _manager = manager;
            _outer = manager.TopTransaction;
        }

        public TransactionManager TransactionManager => _manager;

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            DBObject obj = id.GetObject();
            if (obj.IsErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite)
            {
                Keep(obj);
                obj.IsWriteEnabled = true;
            }
            return obj;
        }

        internal void Keep(DBObject obj)
        {
            if (!_snapshots.ContainsKey(obj) && !_created.Contains(obj)) _snapshots[obj] = obj.Snapshot();
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) return;
            if (obj.ObjectId.IsNull) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Append the object to the database first.");
            _created.Add(obj);
        }

        public void Commit()
        {
            if (_ended) throw new InvalidOperationException("The transaction has ended.");
            _ended = true;
            // An inner transaction hands what it kept on to the one around it.
            if (_outer != null)
            {
                foreach (var pair in _snapshots)
                    if (!_outer._snapshots.ContainsKey(pair.Key)) _outer._snapshots[pair.Key] = pair.Value;
                _outer._created.AddRange(_created);
            }
            Close();
            if (_outer == null)
                foreach (DBObject obj in _snapshots.Keys.Where(o => !o.IsErased)) obj.Database?.RaiseObjectModified(obj);
        }

        public void Abort()
        {
            if (_ended) return;
            _ended = true;
            foreach (var pair in _snapshots) pair.Key.Restore(pair.Value);
            foreach (DBObject obj in _created) obj.Erase(true);
            Close();
        }

        private void Close()
        {
            foreach (DBObject obj in _snapshots.Keys) obj.IsWriteEnabled = false;
            _manager.End(this);
        }

        public void Dispose()
        {
            if (!_ended) Abort();
        }
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public enum DxfCode
    {
        Operator = -4,
        Start = 0
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci = 195,
        ByBlock = 193,
        ByLayer = 192
    }

    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }

        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index);

        public override bool Equals(object obj) => obj is Color other && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex;
        public override int GetHashCode() => (int)ColorMethod * 1000 + ColorIndex;
        /// <summary>
        /// A ByBlock colour prints as its index 0 here, where AutoCAD's Color gives BYBLOCK.
        /// </summary>
        public override string ToString() => ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorIndex.ToString();
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}
