// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Civil.DatabaseServices;

// Base of the Civil 3D entities.
public abstract class Entity : AutoCAD.DatabaseServices.Entity
{
    public string Name { get; set; } = "";
    public ObjectId StyleId { get; set; }
}

// A siteless feature line: its points only (a closed one repeats its first point at the end).
public sealed class FeatureLine : Entity
{
    Point3d[] _points = new Point3d[0];
    internal override string Dxf => "AECC_FEATURE_LINE";

    // Made in the owner (model space) of the given line from its vertices (Polyline3d, Polyline, Line).
    // Also the way for tests to make one.
    public static ObjectId Create(string featurelineName, ObjectId entityId)
    {
        if (entityId.IsNull) throw new Exception(ErrorStatus.NullObjectId);
        if (entityId.IsErased) throw new Exception(ErrorStatus.WasErased);
        var pts = new List<Point3d>();
        bool closed;
        switch (entityId.O)
        {
            case Polyline3d p3:
                foreach (ObjectId v in p3) pts.Add(((PolylineVertex3d)v.O).Position);
                closed = p3.Closed;
                break;
            case Polyline pl:
                for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i));
                closed = pl.Closed;
                break;
            case Line l:
                pts.Add(l.StartPoint); pts.Add(l.EndPoint);
                closed = false;
                break;
            default:
                throw new ArgumentException("Объект не может стать характерной линией.", nameof(entityId));
        }
        if (pts.Count < 2) throw new Exception(ErrorStatus.InvalidInput);
        if (closed && pts[0].DistanceTo(pts[pts.Count - 1]) > 1e-9) pts.Add(pts[0]);
        var src = (AutoCAD.DatabaseServices.Entity)entityId.O;
        var fl = new FeatureLine { Name = featurelineName ?? "", _points = pts.ToArray(), Layer = src.Layer };
        return ApplicationServices.CivilDocument.AddTo((BlockTableRecord)src._owner, fl);
    }

    // All its points for every point type (they are all PI points here).
    public Point3dCollection GetPoints(FeatureLinePointType pointType) => new Point3dCollection(_points);
}

public abstract class Surface : Entity
{
    internal List<SurfaceOperationAddBreakline> _breaklines = new();
    internal List<SurfaceOperationAddBoundary> _boundaries = new();
    public SurfaceDefinitionBreaklines BreaklinesDefinition => new SurfaceDefinitionBreaklines(this);
    public SurfaceDefinitionBoundaries BoundariesDefinition => new SurfaceDefinitionBoundaries(this);
}

// A TIN surface as its definition data (vertices, breaklines, boundaries); nothing is triangulated.
public sealed class TinSurface : Surface
{
    List<Point3d> _vertices = new();
    internal override string Dxf => "AECC_TIN_SURFACE";

    // Adds an empty surface with the first surface style to model space.
    public static ObjectId Create(Database database, string surfaceName)
    {
        var civil = ApplicationServices.CivilDocument.GetCivilDocument(database);
        var s = new TinSurface { Name = surfaceName ?? "", StyleId = civil.Styles.SurfaceStyles.FirstOrDefault() };
        return ApplicationServices.CivilDocument.AddTo((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(database).O, s);
    }

    public TinSurfaceVertexCollection Vertices => new TinSurfaceVertexCollection(_vertices.Select(p => new TinSurfaceVertex(p)).ToArray());

    public void AddVertices(Point3dCollection points)
    {
        AssertWrite();
        _vertices.AddRange(points);
    }

    public void DeleteVertices(IEnumerable<TinSurfaceVertex> vertices)
    {
        AssertWrite();
        foreach (var v in vertices.ToList()) _vertices.Remove(v.Location);
    }
}

public sealed class TinSurfaceVertex
{
    internal TinSurfaceVertex(Point3d location) { Location = location; }
    public Point3d Location { get; }
}

// A copy of the vertices taken when read, so deleting them while enumerating is safe.
public sealed class TinSurfaceVertexCollection : IEnumerable<TinSurfaceVertex>
{
    readonly TinSurfaceVertex[] _v;
    internal TinSurfaceVertexCollection(TinSurfaceVertex[] v) { _v = v; }
    public int Count => _v.Length;
    public TinSurfaceVertex this[int index] => _v[index];
    public IEnumerator<TinSurfaceVertex> GetEnumerator() => ((IEnumerable<TinSurfaceVertex>)_v).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// One added breakline set.
public sealed class SurfaceOperationAddBreakline
{
    internal SurfaceOperationAddBreakline(Point3dCollection points) { Points = points; }
    // Stand-in readback: the points of the breakline, as given.
    internal Point3dCollection Points { get; }
}

// One added boundary.
public sealed class SurfaceOperationAddBoundary
{
    internal SurfaceOperationAddBoundary(Point2dCollection points, SurfaceBoundaryType type) { Points = points; BoundaryType = type; }
    // Stand-in readback: the boundary's points, as given.
    internal Point2dCollection Points { get; }
    // Stand-in readback.
    internal SurfaceBoundaryType BoundaryType { get; }
}

public sealed class SurfaceDefinitionBreaklines
{
    readonly Surface _s;
    internal SurfaceDefinitionBreaklines(Surface s) { _s = s; }
    public int Count => _s._breaklines.Count;
    public SurfaceOperationAddBreakline this[int index] => _s._breaklines[index];

    public void RemoveAt(int index)
    {
        _s.AssertWrite();
        _s._breaklines.RemoveAt(index);
    }

    // Keeps the points as one breakline (no weeding or supplementing here).
    public SurfaceOperationAddBreakline AddStandardBreaklines(Point3dCollection points, double midOrdinateDistance,
        double maximumDistance, double weedingDistance, double weedingAngle)
    {
        _s.AssertWrite();
        var op = new SurfaceOperationAddBreakline(new Point3dCollection(points.ToArray()));
        _s._breaklines.Add(op);
        return op;
    }
}

public sealed class SurfaceDefinitionBoundaries
{
    readonly Surface _s;
    internal SurfaceDefinitionBoundaries(Surface s) { _s = s; }
    public int Count => _s._boundaries.Count;
    public SurfaceOperationAddBoundary this[int index] => _s._boundaries[index];

    public void RemoveAt(int index)
    {
        _s.AssertWrite();
        _s._boundaries.RemoveAt(index);
    }

    public SurfaceOperationAddBoundary AddBoundaries(Point2dCollection points, double midOrdinateDistance,
        SurfaceBoundaryType boundaryType, bool useNonDestructiveBreakline)
    {
        _s.AssertWrite();
        var op = new SurfaceOperationAddBoundary(new Point2dCollection(points.ToArray()), boundaryType);
        _s._boundaries.Add(op);
        return op;
    }
}
