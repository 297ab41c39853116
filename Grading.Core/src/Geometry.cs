using System;
using System.Collections.Generic;

namespace Grading.Core {

/// <summary>Point or vector in plan.</summary>
public struct Vec2 {
    public double X, Y;
    public Vec2(double x, double y) { X = x; Y = y; }

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);

    /// <summary>The vector turned 90° counter-clockwise.</summary>
    public Vec2 Left => new Vec2(-Y, X);
    public double Length => Math.Sqrt(X * X + Y * Y);
    /// <summary>Unit vector; a zero vector stays zero.</summary>
    public Vec2 Normalized() { double l = Length; return l > 1e-12 ? new Vec2(X / l, Y / l) : default; }

    public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;
    public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;
    public override string ToString() => $"({X:0.###}, {Y:0.###})";
}

/// <summary>Point with elevation.</summary>
public struct Vec3 {
    public double X, Y, Z;
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3(Vec2 p, double z) { X = p.X; Y = p.Y; Z = z; }
    public Vec2 XY => new Vec2(X, Y);
    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

/// <summary>Polyline in plan with an elevation per vertex.</summary>
public sealed class Line3 {
    public List<Vec2> P { get; } = new List<Vec2>();
    public List<double> Z { get; } = new List<double>();
    public bool Closed { get; set; }
    public string Name { get; set; }
    public int Count => P.Count;

    public void Add(Vec2 p, double z) { P.Add(p); Z.Add(z); }

    /// <summary>Drops vertices within tol of the previous one, and a last vertex repeating the first.</summary>
    public void Clean(double tol) {
        for (int i = P.Count - 1; i > 0; i--)
            if (Vec2.Distance(P[i], P[i - 1]) <= tol) { P.RemoveAt(i); Z.RemoveAt(i); }
        while (P.Count > 1 && Vec2.Distance(P[P.Count - 1], P[0]) <= tol) { P.RemoveAt(P.Count - 1); Z.RemoveAt(Z.Count - 1); }
    }

    /// <summary>Length in plan, with the closing edge when Closed.</summary>
    public double Length() {
        double l = 0;
        for (int i = 0; i + 1 < P.Count; i++) l += Vec2.Distance(P[i], P[i + 1]);
        if (Closed && P.Count > 1) l += Vec2.Distance(P[P.Count - 1], P[0]);
        return l;
    }

    public void Reverse() { P.Reverse(); Z.Reverse(); }
}

internal static class Geo {
    /// <summary>Area of a ring, positive when counter-clockwise.</summary>
    public static double SignedArea(List<Vec2> ring) {
        double a = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) a += Vec2.Cross(ring[j], ring[i]);
        return a / 2;
    }

    /// <summary>Point in polygon by the even-odd rule.</summary>
    public static bool Inside(List<Vec2> ring, Vec2 p) {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) {
            var a = ring[j]; var b = ring[i];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
        }
        return inside;
    }

    /// <summary>True when two non-adjacent edges of the ring cross.</summary>
    public static bool SelfIntersects(List<Vec2> ring) {
        int n = ring.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++) {
                // The first and the last edge share vertex 0.
                if (i == 0 && j == n - 1) continue;
                if (SegmentsCross(ring[i], ring[(i + 1) % n], ring[j], ring[(j + 1) % n])) return true;
            }
        return false;
    }

    /// <summary>Proper crossing: each segment has the ends of the other strictly on opposite sides.</summary>
    public static bool SegmentsCross(Vec2 a, Vec2 b, Vec2 c, Vec2 d) {
        double d1 = Vec2.Cross(b - a, c - a), d2 = Vec2.Cross(b - a, d - a);
        double d3 = Vec2.Cross(d - c, a - c), d4 = Vec2.Cross(d - c, b - c);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Distance from p to segment ab; u is the parameter (0..1) of the nearest point.</summary>
    public static double SegDistance(Vec2 p, Vec2 a, Vec2 b, out double u) {
        var ab = b - a;
        double l2 = Vec2.Dot(ab, ab);
        u = l2 > 0 ? Math.Max(0, Math.Min(1, Vec2.Dot(p - a, ab) / l2)) : 0;
        return Vec2.Distance(p, a + ab * u);
    }
}
}
