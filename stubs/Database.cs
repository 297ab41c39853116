// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct Handle
{
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public override string ToString() => Value.ToString("X");
}

public struct ObjectId : IEquatable<ObjectId>
{
    internal readonly DBObject O;
    internal ObjectId(DBObject o) { O = o; }
    public static ObjectId Null => default;
    public bool IsNull => O == null;
    public bool IsErased => O != null && O._erased;
    public Database Database => O?._db;
    public Handle Handle => O == null ? default : new Handle(O._handle);
    public RXClass ObjectClass => O?.Class;
    public bool Equals(ObjectId other) => ReferenceEquals(O, other.O);
    public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
    public override int GetHashCode() => O == null ? 0 : O.GetHashCode();
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

public sealed class ObjectIdCollection : IEnumerable
{
    readonly List<ObjectId> _ids = new();
    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] values) { _ids.AddRange(values); }
    public int Count => _ids.Count;
    public ObjectId this[int index] => _ids[index];
    public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
    public IEnumerator GetEnumerator() => _ids.GetEnumerator();
}

public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

public enum DxfCode { Start = 0, Text = 1, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001 }

public struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
}

public sealed class ResultBuffer : IEnumerable, IDisposable
{
    readonly List<TypedValue> _values = new();
    public ResultBuffer() { }
    public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
    public void Add(TypedValue value) => _values.Add(value);
    public TypedValue[] AsArray() => _values.ToArray();
    public IEnumerator GetEnumerator() => _values.GetEnumerator();
    /// <summary>
    /// Empty here, whereas the host's ResultBuffer.Dispose frees its native buffer.
    /// </summary>
    public void Dispose() { }
}

public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

public sealed class ObjectEventArgs : EventArgs
{
    internal ObjectEventArgs(DBObject o) { DBObject = o; }
    public DBObject DBObject { get; }
}

// An in-memory drawing: objects by handle, the named-object dictionary and the tables.
public sealed class Database : IDisposable
{
    internal readonly Dictionary<long, DBObject> Objects = new();
    internal readonly List<Transaction> Open = new();
    internal object Civil; // the Civil 3D document state of this drawing
    long _seed = 1;

    // Always builds the default drawing (reading DWG files is not offered here).
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        NamedObjectsDictionaryId = Register(new DBDictionary(), null, null);
        BlockTableId = Register(new BlockTable(), null, null);
        LayerTableId = Register(new LayerTable(), null, null);
        RegAppTableId = Register(new RegAppTable(), null, null);
        var bt = (BlockTable)BlockTableId.O;
        bt.Put(new BlockTableRecord { Name = "*Model_Space" }, null);
        bt.Put(new BlockTableRecord { Name = "*Paper_Space" }, null);
        ((LayerTable)LayerTableId.O).Put(new LayerTableRecord { Name = "0" }, null);
        ((RegAppTable)RegAppTableId.O).Put(new RegAppTableRecord { Name = "ACAD" }, null);
        var styles = new DBDictionary();
        ((DBDictionary)NamedObjectsDictionaryId.O).Put("ACAD_TABLESTYLE", styles, null);
        Tablestyle = styles.Put("Standard", new TableStyle(), null);
    }

    public ObjectId NamedObjectsDictionaryId { get; }
    public ObjectId BlockTableId { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId RegAppTableId { get; }
    public ObjectId Tablestyle { get; set; }
    public TransactionManager TransactionManager { get; }
    public event ObjectEventHandler ObjectModified;

    // True for any object ever added and not undone, erased ones included.
    public bool TryGetObjectId(Handle objHandle, out ObjectId id)
    {
        id = Objects.TryGetValue(objHandle.Value, out var o) ? o.ObjectId : ObjectId.Null;
        return !id.IsNull;
    }

    /// <summary>
    /// Does nothing here, while the host's Dispose frees the native database. The object stays
    /// usable afterwards.
    /// </summary>
    public void Dispose() { }

    internal Transaction Top => Open.Count > 0 ? Open[Open.Count - 1] : null;

    // Makes o (and the objects it owns) database-resident; tr, if any, undoes it on abort.
    internal ObjectId Register(DBObject o, DBObject owner, Transaction tr)
    {
        if (o._db != null) throw new Exception(ErrorStatus.AlreadyInDb);
        o._db = this;
        o._owner = owner;
        o._handle = _seed++;
        Objects[o._handle] = o;
        tr?.Added(o);
        foreach (var c in o.Owned()) Register(c, o, tr);
        return o.ObjectId;
    }

    internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.O)["*Model_Space"];
}

// A database object. Data changes are undone by restoring a snapshot taken when a
// transaction first opens the object for write.
public abstract class DBObject : GraphicsInterface.Drawable
{
    [NonSerialized] internal Transaction _writer, _lastTr;
    internal Database _db;
    internal DBObject _owner;
    internal long _handle;
    internal bool _erased;
    List<KeyValuePair<string, TypedValue[]>> _xdata = new();

    internal abstract string Dxf { get; }
    static readonly Dictionary<Type, RXClass> Classes = new();
    internal RXClass Class
    {
        get { lock (Classes) { if (!Classes.TryGetValue(GetType(), out var c)) Classes[GetType()] = c = new RXClass(Dxf); return c; } }
    }
    internal virtual IEnumerable<DBObject> Owned() => Enumerable.Empty<DBObject>();

    public ObjectId ObjectId => _db == null ? ObjectId.Null : new ObjectId(this);
    public Handle Handle => new Handle(_db == null ? 0 : _handle);
    public Database Database => _db;
    public ObjectId OwnerId => _owner == null ? ObjectId.Null : _owner.ObjectId;
    public bool IsErased => _erased;
    public bool IsWriteEnabled => _db == null || (_writer != null && _writer.Active);

    internal void AssertWrite()
    {
        if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite);
    }

    public void UpgradeOpen()
    {
        if (IsWriteEnabled) return;
        if (_lastTr == null || !_lastTr.Active) throw new Exception(ErrorStatus.NoActiveTransactions);
        _lastTr.Write(this);
    }

    public void Erase()
    {
        if (_db == null) throw new Exception(ErrorStatus.NoDatabase);
        if (_erased) throw new Exception(ErrorStatus.WasErased);
        AssertWrite();
        _erased = true;
    }

    // Get: all extended data; set: replaces the data of each application named in it.
    public ResultBuffer XData
    {
        get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.SelectMany(x => x.Value).ToArray());
        set
        {
            AssertWrite();
            if (value == null) return;
            var groups = new List<List<TypedValue>>();
            foreach (TypedValue tv in value)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName) groups.Add(new List<TypedValue>());
                if (groups.Count == 0) throw new Exception(ErrorStatus.InvalidInput);
                groups[groups.Count - 1].Add(tv);
            }
            foreach (var g in groups)
            {
                var app = (string)g[0].Value;
                if (_db != null && !((RegAppTable)_db.RegAppTableId.O).Has(app))
                    throw new Exception(ErrorStatus.RegappIdNotFound);
                int i = _xdata.FindIndex(x => string.Equals(x.Key, app, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) _xdata.RemoveAt(i);
                if (g.Count > 1) _xdata.Add(new KeyValuePair<string, TypedValue[]>(app, g.ToArray()));
            }
        }
    }

    public ResultBuffer GetXDataForApplication(string applicationName)
    {
        foreach (var x in _xdata)
            if (string.Equals(x.Key, applicationName, StringComparison.OrdinalIgnoreCase)) return new ResultBuffer(x.Value);
        return null;
    }
}

public sealed class Xrecord : DBObject
{
    TypedValue[] _data;
    internal override string Dxf => "XRECORD";
    public ResultBuffer Data
    {
        get => _data == null ? null : new ResultBuffer(_data);
        set { AssertWrite(); _data = value?.AsArray(); }
    }
}

public sealed class TableStyle : DBObject
{
    internal override string Dxf => "TABLESTYLE";
}

public struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

// Keys are case-insensitive; an erased entry object counts as removed.
public sealed class DBDictionary : DBObject, IEnumerable
{
    List<KeyValuePair<string, DBObject>> _entries = new();
    internal override string Dxf => "DICTIONARY";

    int Find(string key) => _entries.FindIndex(e => !e.Value._erased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
    public bool Contains(string entryName) => Find(entryName) >= 0;
    public int Count => _entries.Count(e => !e.Value._erased);

    public ObjectId GetAt(string entryName)
    {
        int i = Find(entryName);
        if (i < 0) throw new Exception(ErrorStatus.KeyNotFound);
        return _entries[i].Value.ObjectId;
    }

    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        AssertWrite();
        return Put(searchKey, newValue, _writer);
    }

    internal ObjectId Put(string key, DBObject o, Transaction tr)
    {
        int i = Find(key);
        // A replaced entry is only dropped from the list, and its object stays live and unerased.
        // The host's SetAt erases the object it replaces.
        if (i >= 0) _entries.RemoveAt(i);
        _entries.Add(new KeyValuePair<string, DBObject>(key, o));
        return o._db == null ? _db.Register(o, this, tr) : o.ObjectId;
    }

    // Entries in key order, as the host keeps them.
    public IEnumerator GetEnumerator() => _entries.Where(e => !e.Value._erased)
        .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
        .Select(e => new DBDictionaryEntry(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; }
}

// Records by case-insensitive name; erased records are skipped.
public abstract class SymbolTable : DBObject, IEnumerable
{
    List<SymbolTableRecord> _records = new();

    SymbolTableRecord Find(string name) =>
        _records.FirstOrDefault(r => !r._erased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Has(string key) => Find(key) != null;

    public ObjectId this[string key] => (Find(key) ?? throw new Exception(ErrorStatus.KeyNotFound)).ObjectId;

    public ObjectId Add(SymbolTableRecord value)
    {
        AssertWrite();
        return Put(value, _writer);
    }

    internal ObjectId Put(SymbolTableRecord r, Transaction tr)
    {
        if (string.IsNullOrEmpty(r.Name)) throw new Exception(ErrorStatus.InvalidInput);
        if (Has(r.Name)) throw new Exception(ErrorStatus.DuplicateRecordName);
        _records.Add(r);
        return _db.Register(r, this, tr);
    }

    public IEnumerator GetEnumerator() => _records.Where(r => !r._erased).Select(r => r.ObjectId).ToList().GetEnumerator();
}

public sealed class RegAppTable : SymbolTable { internal override string Dxf => "TABLE"; }
public sealed class RegAppTableRecord : SymbolTableRecord { internal override string Dxf => "APPID"; }
public sealed class LayerTable : SymbolTable { internal override string Dxf => "TABLE"; }
public sealed class BlockTable : SymbolTable { internal override string Dxf => "TABLE"; }

public sealed class LayerTableRecord : SymbolTableRecord
{
    internal override string Dxf => "LAYER";
    public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
}

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    List<Entity> _entities = new();
    internal override string Dxf => "BLOCK_RECORD";
    public Point3d Origin { get; set; }

    public ObjectId AppendEntity(Entity entity)
    {
        AssertWrite();
        return Append(entity, _writer);
    }

    internal ObjectId Append(Entity e, Transaction tr)
    {
        if (_db == null) throw new Exception(ErrorStatus.NoDatabase);
        _entities.Add(e);
        return _db.Register(e, this, tr);
    }

    // Ids of the entities in the block, erased ones left out.
    public IEnumerator GetEnumerator() => _entities.Where(e => !e._erased).Select(e => e.ObjectId).ToList().GetEnumerator();

    // The non-erased block references to this block.
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
    {
        // Both arguments are ignored, and only references whose own block record is this one are
        // collected. The host with directOnly false also returns references reached through nested
        // blocks.
        var ids = new ObjectIdCollection();
        if (_db == null) return ids;
        foreach (var o in _db.Objects.Values)
            if (o is BlockReference r && !r._erased && r.BlockTableRecord.O == this) ids.Add(r.ObjectId);
        return ids;
    }
}

// A saved or current view (here only the current view of an editor).
public sealed class ViewTableRecord : SymbolTableRecord
{
    internal override string Dxf => "VIEW";
    public double Width { get; set; }
    public double Height { get; set; }
    public Point2d CenterPoint { get; set; }
    public Point3d Target { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public double ViewTwist { get; set; }
}
