// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double GetDistanceTo(Point2d point) => (point - this).Length;
    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
    public static Vector2d operator *(Vector2d v, double f) => new Vector2d(v.X * f, v.Y * f);
}

public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public double DistanceTo(Point3d point) => (point - this).Length;
    public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d GetNormal() => Length > 0 ? this * (1 / Length) : this;
    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d v) => v * -1;
}

// A 4×4 transform of column points, so (a * b) applies b first.
public struct Matrix3d
{
    readonly double[] _m; // row-major; null (the default value) is the identity
    Matrix3d(double[] m) { _m = m; }
    double M(int r, int c) => _m == null ? (r == c ? 1 : 0) : _m[r * 4 + c];

    public static Matrix3d Identity => default;

    static Matrix3d Of(Vector3d x, Vector3d y, Vector3d z, Vector3d t) =>
        new Matrix3d(new[] { x.X, y.X, z.X, t.X, x.Y, y.Y, z.Y, t.Y, x.Z, y.Z, z.Z, t.Z, 0, 0, 0, 1.0 });

    public static Matrix3d Displacement(Vector3d vector) => Of(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, vector);

    // Counter-clockwise about axis, around center.
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        var k = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle);
        Vector3d R(Vector3d v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
        var o = center - Point3d.Origin;
        return Displacement(o) * Of(R(Vector3d.XAxis), R(Vector3d.YAxis), R(Vector3d.ZAxis), default) * Displacement(-o);
    }

    // From the plane's axes (arbitrary-axis rule) to the world.
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        var n = normal.GetNormal();
        var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
        return Of(ax, n.CrossProduct(ax).GetNormal(), n, default);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var m = new double[16];
        for (int i = 0; i < 64; i++) m[i / 16 * 4 + i / 4 % 4] += a.M(i / 16, i % 4) * b.M(i % 4, i / 4 % 4);
        return new Matrix3d(m);
    }

    public Matrix3d Inverse()
    {
        // Gauss-Jordan with partial pivoting on [M | I].
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) { a[r, c] = M(r, c); a[r, c + 4] = r == c ? 1 : 0; }
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-300) throw new InvalidOperationException("Matrix is singular.");
            for (int k = 0; k < 8; k++) { var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
            double d = a[c, c];
            for (int k = 0; k < 8; k++) a[c, k] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        var m = new double[16];
        for (int i = 0; i < 16; i++) m[i] = a[i / 4, i % 4 + 4];
        return new Matrix3d(m);
    }

    internal Point3d Apply(Point3d p)
    {
        var m = this;
        double C(int r) => m.M(r, 0) * p.X + m.M(r, 1) * p.Y + m.M(r, 2) * p.Z + m.M(r, 3);
        return new Point3d(C(0), C(1), C(2));
    }
}

// The parameter is the angle from the start point about the normal.
public class CircularArc3d
{
    readonly Point3d _center;
    readonly Vector3d _ref, _side;
    readonly double _radius, _sweep;

    /// <summary>
    /// Internal here, so only this assembly can build an arc; AutoCAD's CircularArc3d has public
    /// constructors.
    /// </summary>
    internal CircularArc3d(Point3d center, Vector3d normal, Vector3d start, double radius, double sweep)
    {
        _center = center; _radius = radius; _sweep = sweep;
        _ref = start.GetNormal();
        _side = normal.GetNormal().CrossProduct(_ref);
    }

    public Point3d StartPoint => EvaluatePoint(0);
    public Point3d EndPoint => EvaluatePoint(_sweep);
    public Point3d EvaluatePoint(double param) => _center + _ref * (_radius * Math.Cos(param)) + _side * (_radius * Math.Sin(param));
    /// <summary>
    /// The tolerance argument is ignored; the length is always exactly the radius times the
    /// parameter span, e.g. radius 5 over π gives 5π.
    /// </summary>
    public double GetLength(double fromParameter, double toParameter, double tolerance) => _radius * Math.Abs(toParameter - fromParameter);

    public double GetParameterOf(Point3d point)
    {
        var v = point - _center;
        double a = Math.Atan2(v.DotProduct(_side), v.DotProduct(_ref));
        if (a < 0) a += 2 * Math.PI;
        return a > 2 * Math.PI - 1e-9 ? 0 : a;
    }
}

public class Point2dCollection : Collection<Point2d>
{
    public Point2dCollection() { }
    public Point2dCollection(Point2d[] points) { foreach (var p in points) Add(p); }
}

public class Point3dCollection : Collection<Point3d>
{
    public Point3dCollection() { }
    public Point3dCollection(Point3d[] points) { foreach (var p in points) Add(p); }
}

public class DoubleCollection : Collection<double>
{
    public DoubleCollection() { }
    public DoubleCollection(double[] values) { foreach (var v in values) Add(v); }
}

public class IntegerCollection : Collection<int> { }
