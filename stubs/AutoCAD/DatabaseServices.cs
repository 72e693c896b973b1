// Stand-in for AutoCAD (not Autodesk's code): an in-memory drawing database (objects by ObjectId, symbol tables,
// groups, XData, transactions as scopes), with only the members this project calls. No file format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database db, long value) { Db = db; Value = value; }
        internal Database Db { get; }
        internal long Value { get; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Value == 0;
        public bool IsValid => Db != null && Db.Objects.ContainsKey(Value);
        public bool IsErased => !IsValid || Db.Objects[Value].IsErased;
        public Handle Handle => new Handle(Value);
        public bool Equals(ObjectId other) => Value == other.Value && ReferenceEquals(Db, other.Db);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Value + ")";
    }

    public abstract class DBObject : GraphicsInterface.Drawable, IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Db;
        public bool IsErased { get; private set; }
        public ResultBuffer XData { get; set; }
        public ObjectId OwnerId { get; internal set; }

        public virtual void Erase() { IsErased = true; }
        /// <summary>
        /// UpgradeOpen does nothing here because no open mode is kept. In AutoCAD it turns an
        /// object that was opened for read into one open for write.
        /// </summary>
        public void UpgradeOpen() { }
        public void Dispose() { } // no native object behind it here

        public virtual object Clone()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.OwnerId = ObjectId.Null;
            return copy;
        }
    }

    public sealed class Database
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        private long _next = 0x10;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            BlockTable bt = new BlockTable();
            BlockTableId = Add(bt);
            CurrentSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            LayerTable lt = new LayerTable();
            LayerTableId = Add(lt);
            Clayer = lt.Add(new LayerTableRecord { Name = "0" });
            TextStyleTable st = new TextStyleTable();
            TextStyleTableId = Add(st);
            Textstyle = st.Add(new TextStyleTableRecord { Name = "Standard", FileName = "arial.ttf" });
            RegAppTable rat = new RegAppTable();
            RegAppTableId = Add(rat);
            rat.Add(new RegAppTableRecord { Name = "ACAD" });
            GroupDictionaryId = Add(new DBDictionary());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }

        internal ObjectId Add(DBObject obj)
        {
            if (!obj.ObjectId.IsNull) return obj.ObjectId;
            obj.ObjectId = new ObjectId(this, _next++);
            Objects[obj.ObjectId.Value] = obj;
            return obj.ObjectId;
        }

        internal DBObject Get(ObjectId id)
        {
            if (id.IsNull || !ReferenceEquals(id.Db, this) || !Objects.TryGetValue(id.Value, out DBObject obj))
                throw new AcException(ErrorStatus.NullObjectId, "eNullObjectId");
            return obj;
        }

        // The entities of model space that are not erased, in the order they were drawn.
        internal IEnumerable<Entity> ModelSpaceEntities()
            => ((BlockTableRecord)Get(CurrentSpaceId)).Select(id => (Entity)Get(id)).Where(e => !e.IsErased);
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        internal TransactionManager(Database db) { _db = db; }
        public Transaction StartTransaction() => new Transaction(_db);
    }

    // A scope: objects are changed in place, as they are read.
    public sealed class Transaction : IDisposable
    {
        private readonly Database _db;
        internal Transaction(Database db) { _db = db; }
        /// <summary>
        /// Both overloads ignore the open mode and openErased, and return the live object even when
        /// it is erased. AutoCAD throws when an object opened for read is changed, and it refuses
        /// an erased object unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => _db.Get(id);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => _db.Get(id);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) _db.Add(obj); }
        /// <summary>
        /// Commit and Dispose do nothing here, so changes stay whether Commit is called or not. In
        /// AutoCAD, a transaction disposed without Commit is aborted and its changes are undone.
        /// </summary>
        public void Commit() { }
        public void Dispose() { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values ?? new TypedValue[0]); }
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => name != null && _records.TryGetValue(name, out ObjectId id) && !id.IsErased;

        public ObjectId this[string name]
        {
            get
            {
                if (!Has(name)) throw new AcException(ErrorStatus.KeyNotFound, name);
                return _records[name];
            }
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            // A duplicate name throws InvalidInput here, where AutoCAD reports
            // eDuplicateRecordName.
            if (Has(record.Name)) throw new AcException(ErrorStatus.InvalidInput, "Duplicate record name: " + record.Name);
            ObjectId id = Database.Add(record);
            record.OwnerId = ObjectId;
            _records[record.Name] = id;
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _records.Values.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            Database db = Database;
            ObjectId id = db.Add(entity);
            entity.OwnerId = ObjectId;
            if (entity.Layer == null) entity.Layer = ((LayerTableRecord)db.Get(db.Clayer)).Name;
            if (entity is DBText text && text.TextStyleId.IsNull) text.TextStyleId = db.Textstyle;
            entity.OnAppended();
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly Dictionary<string, ObjectId> _entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => _entries.ContainsKey(key);

        public ObjectId SetAt(string key, DBObject value)
        {
            ObjectId id = Database.Add(value);
            value.OwnerId = ObjectId;
            _entries[key] = id;
            return id;
        }

        internal void RemoveValue(ObjectId id)
        {
            foreach (string key in _entries.Where(e => e.Value == id).Select(e => e.Key).ToList()) _entries.Remove(key);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => _entries.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Group : DBObject
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }

        public string Description { get; set; }
        public bool Selectable { get; set; }

        public void Append(ObjectId id) { if (!_ids.Contains(id)) _ids.Add(id); }
        public ObjectId[] GetAllEntityIds() => _ids.Where(id => !id.IsErased).ToArray();

        public override void Erase()
        {
            base.Erase();
            if (!OwnerId.IsNull) (Database.Get(OwnerId) as DBDictionary)?.RemoveValue(ObjectId);
        }
    }
}
