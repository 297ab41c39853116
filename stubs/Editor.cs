// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

public class PromptResult
{
    internal PromptResult(PromptStatus status, string s = null) { Status = status; StringResult = s; }
    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) { Value = value; }
    public Point3d Value { get; }
}

public sealed class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId id = default) : base(status) { ObjectId = id; }
    public ObjectId ObjectId { get; }
}

public sealed class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) { Status = status; Value = value; }
    public PromptStatus Status { get; }
    public SelectionSet Value { get; }
}

public sealed class SelectionSet
{
    readonly ObjectId[] _ids;
    internal SelectionSet(ObjectId[] ids) { _ids = ids; }
    public ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
}

// Only DxfCode.Start (comma-separated DXF names, * and ? wildcards) is applied here.
public sealed class SelectionFilter
{
    readonly TypedValue[] _values;
    public SelectionFilter(TypedValue[] value) { _values = value; }

    internal bool Accepts(DBObject o) => _values.Where(v => v.TypeCode == (int)DxfCode.Start).All(v =>
        ((string)v.Value).Split(',').Any(n => Regex.IsMatch(o.ObjectId.ObjectClass.DxfName,
            "^" + Regex.Escape(n.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase)));
}

public abstract class PromptOptions
{
    protected PromptOptions(string message) { Message = message; }
    public string Message { get; set; }
}

public sealed class PromptPointOptions : PromptOptions { public PromptPointOptions(string message) : base(message) { } }

public sealed class PromptEntityOptions : PromptOptions
{
    internal readonly List<(Type Type, bool Exact)> Allowed = new();
    internal string Reject;
    public PromptEntityOptions(string message) : base(message) { }
    public void SetRejectMessage(string message) => Reject = message;
    /// <summary>
    /// Stores the class with no check, whereas the host throws unless SetRejectMessage was called
    /// before AddAllowedClass.
    /// </summary>
    public void AddAllowedClass(Type type, bool match) => Allowed.Add((type, match));
}

public sealed class PromptKeywordOptions : PromptOptions
{
    internal readonly string[] Global, Local;
    // Display names in [a/b] of the message map, in order, to the global keywords.
    public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords)
    {
        Global = globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var m = Regex.Match(messageAndKeywords, @"\[([^\]]*)\]");
        Local = m.Success ? m.Groups[1].Value.Split('/').Select(s => s.Trim()).ToArray() : Global;
    }
    public bool AllowNone { get; set; }
}

public sealed class PromptSelectionOptions { public string MessageForAdding { get; set; } }

// Writes to Console.Out; each prompt prints its message and reads one line from Console.In
// (both looked up at each call): handles in hex (separated by spaces or commas), a point
// "x,y[,z]" (invariant culture), or a keyword. An empty line gives PromptStatus.None, the
// end of input gives Cancel, and input that does not fit gives Error.
public sealed class Editor
{
    /// <summary>
    /// A fixed 400 by 300 view stands in for the viewport the host would report, and only
    /// SetCurrentView changes it.
    /// </summary>
    ViewTableRecord _view = new ViewTableRecord { Width = 400, Height = 300 };
    internal Editor(Document d) { Document = d; }
    public Document Document { get; }
    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    public void WriteMessage(string message, params object[] parameter) =>
        Console.Out.Write(parameter != null && parameter.Length > 0 ? string.Format(message, parameter) : message);

    static string Ask(string message)
    {
        Console.Out.Write(message);
        return Console.In.ReadLine()?.Trim();
    }

    static readonly char[] Separators = { ' ', ',', ';', '\t' };

    // A non-erased entity of model space with that hex handle, or null.
    Entity Find(string hex)
    {
        var db = Document.Database;
        if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h)
            || !db.TryGetObjectId(new Handle(h), out var id) || id.IsErased) return null;
        return id.O is Entity e && e.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(db) ? e : null;
    }

    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
    {
        var line = Ask(options?.MessageForAdding ?? "\nВыберите объекты: ");
        if (line == null) return new PromptSelectionResult(PromptStatus.Cancel);
        if (line.Length == 0) return new PromptSelectionResult(PromptStatus.None);
        var ids = new List<ObjectId>();
        foreach (var h in line.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var e = Find(h);
            if (e == null) Console.Out.Write("\n" + h + ": объект не найден");
            else if ((filter == null || filter.Accepts(e)) && !ids.Contains(e.ObjectId)) ids.Add(e.ObjectId);
        }
        Console.Out.Write("\nНайдено: " + ids.Count);
        return ids.Count == 0
            ? new PromptSelectionResult(PromptStatus.Error)
            : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids.ToArray()));
    }

    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        var line = Ask(options.Message);
        if (line == null) return new PromptEntityResult(PromptStatus.Cancel);
        if (line.Length == 0) return new PromptEntityResult(PromptStatus.None);
        var e = Find(line.Split(Separators, StringSplitOptions.RemoveEmptyEntries)[0]);
        if (e == null)
        {
            Console.Out.Write("\nОбъект не найден.");
            return new PromptEntityResult(PromptStatus.Error);
        }
        // Picking a class that is not allowed ends the prompt with Error here. The host instead
        // prints the reject message and prompts again.
        if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.Exact ? e.GetType() == a.Type : a.Type.IsInstanceOfType(e)))
        {
            Console.Out.Write(options.Reject ?? "");
            return new PromptEntityResult(PromptStatus.Error);
        }
        return new PromptEntityResult(PromptStatus.OK, e.ObjectId);
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options)
    {
        var line = Ask(options.Message);
        if (line == null) return new PromptPointResult(PromptStatus.Cancel);
        if (line.Length == 0) return new PromptPointResult(PromptStatus.None);
        var parts = line.Split(',');
        var v = new double[3];
        if (parts.Length < 2 || parts.Length > 3 || parts.Where((p, i) =>
                !double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])).Any())
        {
            Console.Out.Write("\nНужна точка: x,y или x,y,z.");
            return new PromptPointResult(PromptStatus.Error);
        }
        return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v[2]));
    }

    // Accepts a global keyword, its display name, or a unique beginning of either; returns the global one.
    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        var line = Ask(options.Message);
        if (line == null) return new PromptResult(PromptStatus.Cancel);
        if (line.Length == 0) return new PromptResult(PromptStatus.None);
        bool Is(int i, Func<string, bool> f) => f(options.Global[i]) || (i < options.Local.Length && f(options.Local[i]));
        var all = Enumerable.Range(0, options.Global.Length);
        var hit = all.Where(i => Is(i, k => string.Equals(k, line, StringComparison.CurrentCultureIgnoreCase))).ToList();
        if (hit.Count == 0) hit = all.Where(i => Is(i, k => k.StartsWith(line, StringComparison.CurrentCultureIgnoreCase))).ToList();
        if (hit.Count != 1)
        {
            Console.Out.Write("\nНеверный ключевой параметр.");
            return new PromptResult(PromptStatus.Error);
        }
        return new PromptResult(PromptStatus.OK, options.Global[hit[0]]);
    }

    public ViewTableRecord GetCurrentView() => Copy(_view);
    public void SetCurrentView(ViewTableRecord value) => _view = Copy(value);
    static ViewTableRecord Copy(ViewTableRecord v) => new ViewTableRecord { Width = v.Width, Height = v.Height,
        CenterPoint = v.CenterPoint, Target = v.Target, ViewDirection = v.ViewDirection, ViewTwist = v.ViewTwist };
}
