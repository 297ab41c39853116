// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

// A drawn object, kept as plain data (nothing is rendered).
public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
    // 256 is ByLayer, 0 ByBlock.
    public int ColorIndex { get; set; } = 256;
    public Transparency Transparency { get; set; }
    /// <summary>
    /// Ignores sourceDatabase and always sets layer 0 and color ByLayer. The host copies the
    /// database's current layer, color and other entity defaults.
    /// </summary>
    public void SetDatabaseDefaults(Database sourceDatabase) { Layer = "0"; ColorIndex = 256; }
}

public abstract class Curve : Entity { }

public class Polyline : Curve
{
    struct Vertex { public Point2d P; public double Bulge, StartWidth, EndWidth; }
    List<Vertex> _v = new();
    internal override string Dxf => "LWPOLYLINE";

    public int NumberOfVertices => _v.Count;
    public bool Closed { get; set; }
    public double Elevation { get; set; }

    Vertex At(int i) => i >= 0 && i < _v.Count ? _v[i] : throw new Exception(ErrorStatus.InvalidIndex);

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        if (index < 0 || index > _v.Count) throw new Exception(ErrorStatus.InvalidIndex);
        _v.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
    }

    public double GetBulgeAt(int index) => At(index).Bulge;
    public Point3d GetPoint3dAt(int value) { var p = At(value).P; return new Point3d(p.X, p.Y, Elevation); }

    // The arc from vertex index to the next one (vertex 0 after the last on a closed polyline).
    public CircularArc3d GetArcSegmentAt(int index)
    {
        var a = At(index);
        int j = index + 1;
        if (j == _v.Count) { if (!Closed) throw new Exception(ErrorStatus.InvalidIndex); j = 0; }
        double s = a.Bulge;
        if (s == 0) throw new Exception(ErrorStatus.NotApplicable);
        Point2d p0 = a.P, p1 = _v[j].P;
        var d = p1 - p0;
        double c = d.Length;
        // The centre lies off the chord's midpoint along its left normal by c(1 - s²)/(4s).
        double off = (1 - s * s) / (4 * s);
        var center = new Point3d((p0.X + p1.X) / 2 - d.Y * off, (p0.Y + p1.Y) / 2 + d.X * off, Elevation);
        double r = c * (1 + s * s) / (4 * Math.Abs(s));
        return new CircularArc3d(center, s > 0 ? Vector3d.ZAxis : -Vector3d.ZAxis,
            new Point3d(p0.X, p0.Y, Elevation) - center, r, 4 * Math.Atan(Math.Abs(s)));
    }
}

public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

// Its vertices are database objects of their own, enumerated as ObjectIds.
public class Polyline3d : Curve, IEnumerable
{
    List<PolylineVertex3d> _vertices = new();
    internal override string Dxf => "POLYLINE";

    public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
    {
        foreach (var p in vertices) _vertices.Add(new PolylineVertex3d(p));
        Closed = closed;
    }

    public bool Closed { get; set; }
    internal override IEnumerable<DBObject> Owned() => _vertices;
    public IEnumerator GetEnumerator() => _vertices.Where(v => !v._erased).Select(v => v.ObjectId).ToList().GetEnumerator();
}

public class PolylineVertex3d : Entity
{
    public PolylineVertex3d(Point3d position) { Position = position; }
    internal override string Dxf => "VERTEX";
    public Point3d Position { get; set; }
}

public class Line : Curve
{
    public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
    internal override string Dxf => "LINE";
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
}

public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

public class MText : Entity
{
    internal override string Dxf => "MTEXT";
    public string Contents { get; set; } = "";
    public double TextHeight { get; set; }
    public Point3d Location { get; set; }
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
}

public class BlockReference : Entity
{
    internal BlockReference() { }
    public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
    internal override string Dxf => "INSERT";
    public Point3d Position { get; set; }
    public ObjectId BlockTableRecord { get; set; }
}

public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

[Flags]
public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

public class Hatch : Entity
{
    List<Point2d[]> _loops = new();
    internal override string Dxf => "HATCH";
    public string PatternName { get; private set; } = "";
    public HatchPatternType PatternType { get; private set; }
    public int NumberOfLoops => _loops.Count;

    // Stand-in readback: the vertices of each loop, in order.
    internal IReadOnlyList<Point2d[]> Loops => _loops;

    public void SetHatchPattern(HatchPatternType patType, string patName) { PatternType = patType; PatternName = patName; }

    // One bulge per vertex, as the host requires.
    public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
    {
        if (vertices.Count < 2 || bulges.Count != vertices.Count) throw new Exception(ErrorStatus.InvalidInput);
        // Only the vertices are kept here: the loop type is ignored and the bulges are only
        // counted. The host stores both.
        _loops.Add(vertices.ToArray());
    }

    /// <summary>
    /// An empty body, while the host computes the hatch lines here.
    /// </summary>
    public void EvaluateHatch(bool underEstimateNumLines) { }
}

public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

// A table as data: cell texts, heights, alignments, row heights, column widths.
public class Table : BlockReference
{
    internal struct CellData { public string Text; public double? Height; public CellAlignment? Alignment; }
    internal CellData[,] _cells = new CellData[1, 1];
    internal double[] _rowHeights = { 1 }, _columnWidths = { 10 };
    internal override string Dxf => "ACAD_TABLE";

    public Table() { }
    public ObjectId TableStyle { get; set; }
    public RowsCollection Rows => new RowsCollection(this);
    public ColumnsCollection Columns => new ColumnsCollection(this);
    public CellRange Cells => new CellRange(this);

    // Keeps the content of the cells that remain.
    public void SetSize(int rows, int columns)
    {
        if (rows < 1 || columns < 1) throw new Exception(ErrorStatus.InvalidInput);
        var cells = new CellData[rows, columns];
        for (int r = 0; r < Math.Min(rows, _cells.GetLength(0)); r++)
            for (int c = 0; c < Math.Min(columns, _cells.GetLength(1)); c++) cells[r, c] = _cells[r, c];
        _cells = cells;
        _rowHeights = Resize(_rowHeights, rows);
        _columnWidths = Resize(_columnWidths, columns);
    }

    static double[] Resize(double[] a, int n)
    {
        var b = new double[n];
        for (int i = 0; i < n; i++) b[i] = i < a.Length ? a[i] : a[a.Length - 1];
        return b;
    }

    public void SetRowHeight(double height) { for (int i = 0; i < _rowHeights.Length; i++) _rowHeights[i] = height; }
    /// <summary>
    /// An empty body, while the host recomputes the table's layout here.
    /// </summary>
    public void GenerateLayout() { }
}

// Rows, columns and cells are views on the table's arrays.
public sealed class RowsCollection
{
    readonly Table _t;
    internal RowsCollection(Table t) { _t = t; }
    public int Count => _t._rowHeights.Length;
}

public sealed class ColumnsCollection
{
    readonly Table _t;
    internal ColumnsCollection(Table t) { _t = t; }
    public int Count => _t._columnWidths.Length;
    public Column this[int index] => new Column(_t, index < Count ? index : throw new Exception(ErrorStatus.InvalidIndex));
}

public sealed class Column
{
    readonly Table _t; readonly int _i;
    internal Column(Table t, int i) { _t = t; _i = i; }
    public double Width { get => _t._columnWidths[_i]; set => _t._columnWidths[_i] = value; }
}

public class CellRange
{
    readonly Table _t;
    internal CellRange(Table t) { _t = t; }
    public Cell this[int row, int column] => row < _t._cells.GetLength(0) && column < _t._cells.GetLength(1)
        ? new Cell(_t, row, column) : throw new Exception(ErrorStatus.InvalidIndex);
}

public sealed class Cell
{
    readonly Table _t; readonly int _r, _c;
    internal Cell(Table t, int r, int c) { _t = t; _r = r; _c = c; }
    ref Table.CellData D => ref _t._cells[_r, _c];
    public string TextString { get => D.Text ?? ""; set => D.Text = value; }
    public double? TextHeight { get => D.Height; set => D.Height = value; }
    public CellAlignment? Alignment { get => D.Alignment; set => D.Alignment = value; }
}
