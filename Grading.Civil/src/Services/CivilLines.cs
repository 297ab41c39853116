/*
 * Converts Civil 3D feature lines, 3D polylines and lightweight polylines into a plain list of 3D
 * points plus a closed flag, then answers plan-distance queries on that list. Points gathers the
 * vertices, replaces arcs with chords, detects closure and drops a duplicated end point; ToLine
 * shifts the result by an origin into a Line3. ArcAt, Length, Part and At all treat the list as a
 * ring, including the segment from the last point back to the first, and measure arc length s in
 * plan only, so their s values agree with each other.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using Grading.Core;

namespace Grading.Civil.Services
{
    /// <summary>Приведение линий разных типов к общему виду (точки + замкнутость).</summary>
    internal static class CivilLines
    {
        /// <summary>Фильтр по типу объекта (DXF): характерные линии Civil 3D и полилинии.</summary>
        public const string DxfFilter = "AECC_FEATURE_LINE,POLYLINE,LWPOLYLINE";

        public static bool IsSupported(DBObject o)
        {
            // Matches the three kinds named in DxfFilter; Points returns an empty list for any
            // other object.
            return o is FeatureLine || o is Polyline3d || o is Polyline;
        }

        public static string Describe(DBObject o)
        {
            if (o is FeatureLine fl)
                return string.IsNullOrWhiteSpace(fl.Name) ? "Характерная линия " + fl.Handle : fl.Name;
            if (o is Polyline3d) return "3D-полилиния " + o.Handle;
            if (o is Polyline) return "Полилиния " + o.Handle;
            return o.GetType().Name + " " + o.Handle;
        }

        /// <summary>Точки линии (Z — отметка).</summary>
        public static List<Point3d> Points(DBObject o, Transaction tr, out bool closed)
        {
            var pts = new List<Point3d>();
            closed = false;

            if (o is FeatureLine fl)
            {
                foreach (Point3d p in fl.GetPoints(FeatureLinePointType.ElevationPoint))
                    pts.Add(p);
                // Closure is decided here from the raw points, before the duplicate end is removed
                // below.
                closed = IsClosedFeatureLine(fl, pts);
            }
            else if (o is Polyline3d p3)
            {
                // Enumerating a Polyline3d yields vertex ids, each opened read-only in the
                // caller's transaction, so tr must be active.
                foreach (ObjectId id in p3)
                {
                    var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead);
                    pts.Add(v.Position);
                }
                closed = p3.Closed;
            }
            else if (o is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point3d v = pl.GetPoint3dAt(i);
                    pts.Add(v);
                    // Дуговые фрагменты заменяем хордами той же Z (равномерный параметр)
                    if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9 && (i < pl.NumberOfVertices - 1 || pl.Closed))
                    {
                        // A segment exists after the last vertex only when the polyline is closed,
                        // which is why that vertex needs pl.Closed to be true.
                        CircularArc3d arc = pl.GetArcSegmentAt(i);
                        double p0 = arc.GetParameterOf(arc.StartPoint),
                               p1 = arc.GetParameterOf(arc.EndPoint),
                               len = arc.GetLength(p0, p1, 1e-6);
                        // Roughly one chord per drawing unit, never fewer than two: an arc 3.2
                        // long gives n = 4 and adds 3 interior points at parameters 1/4, 2/4 and
                        // 3/4 of the arc.
                        int n = Math.Max(2, (int)Math.Ceiling(len));
                        for (int k = 1; k < n; k++)
                        {
                            Point3d q = arc.EvaluatePoint(p0 + (p1 - p0) * k / n);
                            pts.Add(new Point3d(q.X, q.Y, pl.Elevation));
                        }
                    }
                }
                closed = pl.Closed;
            }

            // Если последняя точка совпадает с первой (в пространстве или в плане),
            // считаем линию замкнутой и убираем дубль
            if (pts.Count > 2)
            {
                // The ends are checked in 3D within 1e-6, then in plan within 1e-4; in either case
                // the last point is dropped, so ends that meet in plan at different heights lose
                // the last elevation.
                if (pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6)
                {
                    pts.RemoveAt(pts.Count - 1);
                    closed = true;
                }
                else if (new Point2d(pts[0].X, pts[0].Y).GetDistanceTo(
                             new Point2d(pts[pts.Count - 1].X, pts[pts.Count - 1].Y)) < 1e-4)
                {
                    pts.RemoveAt(pts.Count - 1);
                    closed = true;
                }
            }
            return pts;
        }

        // Замкнутость характерной линии — по свойству Closed (через отражение),
        // при его отсутствии — по совпадению концов.
        private static bool IsClosedFeatureLine(FeatureLine fl, List<Point3d> pts)
        {
            try
            {
                // A public Closed property is read by reflection; if it is missing, throws, or is
                // not a bool, the endpoint test below decides.
                var pi = fl.GetType().GetProperty("Closed");
                if (pi != null && pi.GetValue(fl) is bool b)
                    return b;
            }
            catch (Exception)
            {
                // нет такого свойства в API — переходим к проверке концов
            }
            return pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-6;
        }

        public static Line3 ToLine(DBObject o, Transaction tr, Vector3d origin, string name)
        {
            List<Point3d> pts = Points(o, tr, out bool closed);
            var line = new Line3 { Closed = closed, Name = name };
            foreach (Point3d p in pts)
                line.Add(new Vec2(p.X - origin.X, p.Y - origin.Y), p.Z);
            return line;
        }

        /// <summary>Дуговой параметр s ближайшей к p точки линии (в плане, по кольцу,
        /// с замыкающим отрезком) + сама точка с отметкой, интерполированной по отрезку.</summary>
        public static double ArcAt(IReadOnlyList<Point3d> pts, Point3d p, out Point3d onLine)
        {
            // Each segment i to i+1 (wrapping) gets a projection of p in plan, clamped to t in
            // [0,1]. For segment (0,0)-(10,0) at cum 5 and p = (4,3): t = 0.4, nearest (4,0), d =
            // 3, arc = 9. A strict < keeps the earlier segment on ties.
            double best = double.MaxValue, arc = 0.0, cum = 0.0;
            onLine = pts[0];
            for (int i = 0; i < pts.Count; i++)
            {
                var a2 = new Point2d(pts[i].X, pts[i].Y);
                Point3d q3 = pts[(i + 1) % pts.Count];
                Vector2d v = new Point2d(q3.X, q3.Y) - a2;
                double len = v.Length;
                // A zero-length segment gives t = 0, avoiding division by zero.
                double t = len > 0
                    ? Math.Max(0, Math.Min(1, (new Point2d(p.X, p.Y) - a2).DotProduct(v) / (len * len)))
                    : 0;
                Point2d nearest = a2 + v * t;
                double d = nearest.GetDistanceTo(new Point2d(p.X, p.Y));
                if (d < best) { best = d; arc = cum + len * t; onLine = new Point3d(nearest.X, nearest.Y, pts[i].Z + (q3.Z - pts[i].Z) * t); }
                cum += len;
            }
            return arc;
        }

        /// <summary>Длина плоской проекции линии (по кольцу).</summary>
        public static double Length(IReadOnlyList<Point3d> pts)
        {
            // The closing segment is always added, so for an open line this includes the distance
            // from last back to first.
            double d = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                d += new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y));
            }
            return d;
        }

        /// <summary>Кусок линии от s0 до s1 в направлении возрастания s (кольцо — через начало);
        /// совпадающие s0 и s1 дают полный цикл. Концевые точки — точно по параметру s,
        /// между ними — вершины линии.</summary>
        public static List<Point3d> Part(IReadOnlyList<Point3d> pts, double s0, double s1)
        {
            double total = Length(pts);
            var part = new List<Point3d>();
            if (total <= 0) return part;
            s0 = Mod(s0, total); s1 = Mod(s1, total);
            // Span is measured forward and may pass the ring start: with total 100, s0 = 90 and s1
            // = 10, span = 20.
            double span = s1 >= s0 ? s1 - s0 : s1 + total - s0;   // span=0 — весь цикл
            if (span < 1e-6) span = total;
            part.Add(At(pts, s0));
            double c1 = 0;
            // Holds each vertex's cumulative s, used to pick the vertices strictly inside the
            // span.
            var vs = new List<(double s, Point3d p)>();
            for (int i = 0; i < pts.Count; i++)
            {
                vs.Add((c1, pts[i]));
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                c1 += new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y));
            }
            // s и s+total — тот же сегмент кольца
            foreach (double k in new[] { 0.0, total })
                foreach (var v in vs)
                {
                    // Testing v.s + total as well catches vertices beyond the ring start; the 1e-6
                    // margins keep vertices at the ends from duplicating the At points.
                    double s = v.s + k;
                    if (s > s0 + 1e-6 && s < s0 + span - 1e-6) part.Add(v.p);
                }
            part.Add(At(pts, s0 + span));
            return part;
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negative remainders are shifted up: -3 with t =
        /// 100 gives 97.
        /// </summary>
        private static double Mod(double s, double t) { s %= t; return s < 0 ? s + t : s; }

        /// <summary>Точка линии по дуговому параметру (кольца опоясывают).</summary>
        public static Point3d At(IReadOnlyList<Point3d> pts, double s)
        {
            double total = Length(pts);
            s = Mod(s, total);
            double c0 = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                double len = new Point2d(a.X, a.Y).GetDistanceTo(new Point2d(b.X, b.Y));
                // The last segment takes any s left over by rounding, so a point is always
                // returned for a non-empty list.
                if (s <= c0 + len || i == pts.Count - 1)
                {
                    double t = len > 0 ? (s - c0) / len : 0;
                    // Interpolates in 3D, so Z varies linearly along the segment.
                    return a + (b - a) * Math.Max(0, Math.Min(1, t));
                }
                c0 += len;
            }
            return pts[0];
        }
    }
}
