// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public class TransactionManager
{
    readonly Database _db;
    internal TransactionManager(Database db) { _db = db; }
    public Transaction StartTransaction() => new Transaction(_db);
    public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction(_db);
}

// Opens objects; on Commit raises Database.ObjectModified for every existing object it opened
// for write; disposed without Commit it undoes its additions and restores the objects it
// opened for write (erasures included). Several may be open at once; they are not nested.
public class Transaction : IDisposable
{
    readonly Database _db;
    internal bool Active = true;
    readonly List<DBObject> _written = new();
    readonly List<object[]> _snaps = new();
    readonly HashSet<DBObject> _added = new();

    internal Transaction(Database db) { _db = db; db.Open.Add(this); }

    // Throws like the host on a null or erased id.
    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        if (!Active) throw new Exception(ErrorStatus.NoActiveTransactions);
        if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
        var o = id.O;
        if (o._erased) throw new Exception(ErrorStatus.WasErased);
        o._lastTr = this;
        if (mode == OpenMode.ForWrite) Write(o);
        return o;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (obj._db == null) throw new Exception(ErrorStatus.NoDatabase);
        if (add) Added(obj);
    }

    public void Commit() => End(true);
    public void Dispose() { if (Active) End(false); }

    internal void Added(DBObject o)
    {
        if (o._writer != null && o._writer != this) o._writer._added.Remove(o);
        _added.Add(o);
        o._writer = this;
        o._lastTr = this;
    }

    internal void Write(DBObject o)
    {
        if (o._writer != null && o._writer.Active) return;
        o._writer = this;
        if (_added.Contains(o)) return;
        _written.Add(o);
        _snaps.Add(Snapshot.Take(o));
    }

    void End(bool commit)
    {
        if (!Active) throw new Exception(ErrorStatus.NoActiveTransactions);
        Active = false;
        _db.Open.Remove(this);
        if (!commit)
        {
            for (int i = _written.Count - 1; i >= 0; i--) Snapshot.Restore(_written[i], _snaps[i]);
            foreach (var o in _added)
            {
                o._erased = true;
                _db.Objects.Remove(o._handle);
            }
        }
        foreach (var o in _written.Concat(_added)) if (o._writer == this) o._writer = null;
        if (!commit) return;
        // A changed vertex also counts as a change of its 3D polyline, as in the host.
        var modified = new List<DBObject>();
        foreach (var o in _written)
        {
            if (!modified.Contains(o)) modified.Add(o);
            if (o is PolylineVertex3d && o._owner != null && !_added.Contains(o._owner) && !modified.Contains(o._owner))
                modified.Add(o._owner);
        }
        foreach (var o in modified) _db.RaiseModified(o);
    }
}

public class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database db) : base(db) { }
}

// Copies of an object's fields (lists and arrays copied one level deep).
static class Snapshot
{
    static readonly Dictionary<Type, FieldInfo[]> Cache = new();

    static FieldInfo[] Fields(Type t)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(fi => !fi.IsNotSerialized));
            return Cache[t] = list.ToArray();
        }
    }

    static object Copy(object v)
    {
        if (v is Array a) return a.Clone();
        if (v is IList l)
        {
            var n = (IList)Activator.CreateInstance(v.GetType());
            foreach (var x in l) n.Add(x);
            return n;
        }
        return v;
    }

    internal static object[] Take(DBObject o) => Fields(o.GetType()).Select(f => Copy(f.GetValue(o))).ToArray();

    internal static void Restore(DBObject o, object[] values)
    {
        var fields = Fields(o.GetType());
        for (int i = 0; i < fields.Length; i++) fields[i].SetValue(o, values[i]);
    }
}
