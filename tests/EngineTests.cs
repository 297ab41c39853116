using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Grading.Core;
using Xunit;

public class EngineTests {
    // A 60 × 40 m site falling 1 % to the east (100.0 at x = 0, 99.4 at x = 60); the right
    // edge can be lowered or raised by dz.
    static Line3 Ring(double x0, double y0, double x1, double y1, Func<double, double, double> z, bool cw = false) {
        var pts = new List<(double, double)> { (x0, y0), (x1, y0), (x1, y1), (x0, y1) };
        if (cw) pts.Reverse();
        var l = new Line3 { Closed = true };
        foreach (var (x, y) in pts) l.Add(new Vec2(x, y), z(x, y));
        return l;
    }
    static GradingInput Site(double dz = 0, double building = 100.5, bool cw = false, GradingParams p = null) {
        var input = new GradingInput { Params = p ?? new GradingParams { Resolution = 0.5 } };
        input.Boundary = Ring(0, 0, 60, 40, (x, y) => 100 - 0.01 * x + (x > 30 ? dz : 0), cw);
        input.Buildings.Add(Ring(20, 14, 36, 26, (x, y) => building));
        return input;
    }
    static GradingResult Run(GradingInput input) => GradingEngine.Run(input, CancellationToken.None);
    static double Z(GradingResult r, double x, double y) => r.ElevationAt(new Vec2(x, y)).Value;
    // Distance from p to a rectangle, by default the building of Site().
    static double ToBuilding(Vec2 p, double x0 = 20, double y0 = 14, double x1 = 36, double y1 = 26) {
        double dx = Math.Max(0, Math.Max(x0 - p.X, p.X - x1)), dy = Math.Max(0, Math.Max(y0 - p.Y, p.Y - y1));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    [Fact]
    public void Engine_GradesSiteAroundBuildings() {
        var p = new GradingParams { Resolution = 0.5 };
        var input = Site(p: p);
        // A second, lower building 10 m east of the first, its outline rising to the north.
        Func<double, double, double> zB = (x, y) => 100.14 + 0.01 * y;
        input.Buildings.Add(Ring(46, 8, 52, 20, zB));
        double Near(Vec2 v) => Math.Min(ToBuilding(v), ToBuilding(v, 46, 8, 52, 20));
        var r = Run(input);

        Assert.True(r.Points.Count > 1000);
        Assert.Equal(60 * 40 - 16 * 12 - 6 * 12, r.Stats.Area, 6);
        Assert.Equal(200, r.Stats.BoundaryLength, 6);
        Assert.Equal(2, r.Holes.Count);
        // The boundary and the building outlines are closed breaklines.
        Assert.Contains(r.Breaklines, l => l.Count == 5 && l.All(v => v.Z == 100.5));
        Assert.Contains(r.Breaklines, l => l.Count == 5 && l.All(v => v.Z == zB(v.X, v.Y)));
        Assert.Contains(r.Breaklines, l => l.Count > 100 && l[0].XY.Equals(l[l.Count - 1].XY));
        Assert.All(r.Points, v => Assert.True(v.X > 0 && v.X < 60 && v.Y > 0 && v.Y < 40 && Near(v.XY) > 0));
        Assert.Null(r.ElevationAt(new Vec2(28, 20)));
        Assert.Null(r.ElevationAt(new Vec2(61, 20)));

        // Away from the boundary bands and the drain zone no cell outside a reported problem is
        // steeper than SlopeMax (with the engine's own 3 % tolerance).
        var bad = r.Problems.SelectMany(pr => pr.Cells).ToList();
        const double h = 0.5;
        var g = new double?[105, 65];
        for (int i = 0; i < 105; i++) for (int j = 0; j < 65; j++) g[i, j] = r.ElevationAt(new Vec2(4 + i * h, 4 + j * h));
        int cells = 0;
        for (int i = 0; i < 104; i++)
            for (int j = 0; j < 64; j++) {
                var c = new Vec2(4 + (i + 0.5) * h, 4 + (j + 0.5) * h);
                if (Near(c) < p.DrainOffset + 1) continue;
                if (bad.Any(b => c.X > b.Item1.X - h && c.X < b.Item2.X + h && c.Y > b.Item1.Y - h && c.Y < b.Item2.Y + h)) continue;
                double gx = (g[i + 1, j] + g[i + 1, j + 1] - g[i, j] - g[i, j + 1]).Value / (2 * h);
                double gy = (g[i, j + 1] + g[i + 1, j + 1] - g[i, j] - g[i + 1, j]).Value / (2 * h);
                Assert.True(Math.Sqrt(gx * gx + gy * gy) <= p.SlopeMax * 1.03 + 5e-4, $"steep at {c}");
                cells++;
            }
        Assert.True(cells > 2000);

        // Across the drain zone the ground falls away from every side of the buildings, at least
        // at SlopeMin.
        foreach (var (o, n, zb) in new[] {
                (new Vec2(20, 20), new Vec2(-1, 0), 100.5), (new Vec2(36, 20), new Vec2(1, 0), 100.5), (new Vec2(28, 14), new Vec2(0, -1), 100.5),
                (new Vec2(28, 26), new Vec2(0, 1), 100.5), (new Vec2(46, 14), new Vec2(-1, 0), zB(46, 14)), (new Vec2(52, 14), new Vec2(1, 0), zB(52, 14)),
                (new Vec2(49, 8), new Vec2(0, -1), zB(49, 8)), (new Vec2(49, 20), new Vec2(0, 1), zB(49, 20)) }) {
            double prev = zb;
            for (double d = 0.5; d <= p.DrainOffset; d += 0.5) {
                double z = Z(r, o.X + n.X * d, o.Y + n.Y * d);
                Assert.True(z <= prev - p.SlopeMin * 0.5 * 0.97, $"no fall at {d} m from {o}");
                prev = z;
            }
        }

        // A site 4 m below the building with a 5 m wide arm to the east: the line at the end of the
        // band breaks off at the arm, and no piece of it is closed back across the site.
        var arm = Site(p: p);
        arm.Boundary = new Line3 { Closed = true };
        foreach (var (x, y) in new[] { (0.0, 0.0), (60.0, 0.0), (60.0, 15.0), (80.0, 15.0), (80.0, 20.0), (60.0, 20.0), (60.0, 40.0), (0.0, 40.0) })
            arm.Boundary.Add(new Vec2(x, y), 96);
        Assert.All(Run(arm).Breaklines, l => Assert.All(l.Skip(1).Zip(l, (b, a) => Vec2.Distance(a.XY, b.XY)), d => Assert.True(d <= 16)));
    }

    [Theory]
    [InlineData("few", "не менее чем из трёх точек")]
    [InlineData("cross", "пересекает сама себя")]
    [InlineData("outside", "выходит за границу")]
    [InlineData("overlap", "пересекается с другим зданием")]
    [InlineData("nested", "пересекается с другим зданием")]
    [InlineData("open", "не замкнут")]
    [InlineData("none", "ни одного здания")]
    [InlineData("params", "Максимальный уклон")]
    public void Engine_RejectsBadInput(string kind, string message) {
        var input = Site();
        switch (kind) {
            case "few":
                input.Boundary = new Line3 { Closed = true };
                input.Boundary.Add(new Vec2(0, 0), 100); input.Boundary.Add(new Vec2(60, 0), 100); input.Boundary.Add(new Vec2(0, 0), 100);
                break;
            case "cross": input.Boundary = Ring(0, 0, 60, 40, (x, y) => 100); input.Boundary.P.Reverse(2, 2); break;
            case "outside": input.Buildings[0] = Ring(50, 10, 70, 20, (x, y) => 100); break;
            case "overlap": input.Buildings.Add(Ring(30, 20, 40, 30, (x, y) => 100)); break;
            case "nested": input.Buildings.Add(Ring(22, 16, 30, 24, (x, y) => 100)); break;
            case "open": input.Buildings[0].Closed = false; break;
            case "none": input.Buildings.Clear(); break;
            case "params": input.Params.SlopeMax = input.Params.SlopeMin; break;
        }
        var e = Assert.Throws<GradingException>(() => Run(input));
        Assert.Contains(message, e.Message);
    }

    // The east edge lowered by 4 m (fill) or raised by 6 m (cut): the plan there is more than the
    // 2 m a slope may take away from it, so walls take the rest.
    [Theory]
    [InlineData(-4.0, true)]
    [InlineData(6.0, false)]
    public void Engine_BuildsWallsAndSlopesForLargeHeightDifference(double dz, bool fill) {
        var p = new GradingParams { Resolution = 0.5 };
        var r = Run(Site(dz, p: p));

        Assert.NotEmpty(r.Walls);
        Assert.All(r.Walls, w => {
            Assert.Equal(fill, w.Fill);
            Assert.All(w.Outer, v => Assert.True(v.X > 30));
            Assert.All(w.Heights, hw => Assert.True(hw >= p.MinStructure && hw <= Math.Abs(dz)));
        });
        var slope = Assert.Single(r.Slopes, s => s.Fill == fill && s.HMax > 1);
        // A slope takes at most its maximum height, plus a wall part too low to build.
        Assert.True(slope.HMax <= (fill ? p.FillMaxHeight : p.CutMaxHeight) + p.MinStructure);
        Assert.True(slope.Strokes.Count > 10);
        Assert.Equal(r.Walls.Max(w => w.HMax), r.Stats.MaxWall, 6);
        Assert.Equal(fill ? p.FillMaxHeight : p.CutMaxHeight, (fill ? r.Stats.MaxFill : r.Stats.MaxCut) - r.Stats.MaxWall, 6);

        // The ground steps by the wall height at the wall: up at the boundary for fill, down at the
        // inner face for cut.
        var wall = r.Walls.OrderByDescending(w => w.HMax).First();
        int k = wall.Outer.Count / 2;
        var o = wall.Outer[k];
        double zb = 99.4 + dz, height = wall.Heights[k];
        if (fill) Assert.Equal(zb + height, Z(r, o.X - 0.15, o.Y), 2);
        else {
            Assert.Equal(zb, Z(r, o.X - 0.15, o.Y), 2);
            Assert.Equal(zb - height, Z(r, o.X - p.WallThickness - 0.005, o.Y), 1);
        }
    }

    // The east edge between y 8 and 26 is kept free of slopes and walls; the same stretch is
    // given for a counter-clockwise boundary from (0, 0) and a clockwise one from (0, 40).
    [Theory]
    [InlineData(false, 68, 86)]
    [InlineData(true, 74, 92)]
    public void Engine_KeepsForbiddenRangeFree(bool cw, double s0, double s1) {
        var input = Site(-4, cw: cw);
        input.Forbidden.Add(new BoundaryRange(s0, s1));
        var r = Run(input);

        bool InRange(Vec2 v) => v.X > 50 && v.Y > 9 && v.Y < 25;
        Assert.DoesNotContain(r.Walls, w => w.Outer.Any(InRange));
        Assert.DoesNotContain(r.Slopes, s => s.Top.Concat(s.Bottom).Any(InRange));
        Assert.Contains(r.Slopes, s => s.Top.Any(v => v.X > 50));
        // The surface meets the boundary elevation there, and the steep tie-in is reported.
        for (double y = 10; y <= 24; y += 2) Assert.Equal(95.4, Z(r, 59.95, y), 1);
        Assert.Contains(r.Problems, pr => pr.Kind == ProblemKind.Forbidden);
    }

    // A building below its surroundings: the ground falls from it across the drain zone and then
    // rises to the boundary, so a valley rings the building and collects the gratings.
    [Fact]
    public void Engine_PlacesValleysAndGratings() {
        var p = new GradingParams { Resolution = 0.5, GratingSpacing = 8 };
        var r = Run(Site(building: 99.5, p: p));

        var ring = Assert.Single(r.Valleys, v => v.Count > 10 && v[0].XY.Equals(v[v.Count - 1].XY));
        Assert.Contains(ring, r.Breaklines);
        foreach (var v in ring) {
            Assert.InRange(ToBuilding(v.XY), p.DrainOffset - 0.5, p.DrainOffset + 0.5);
            Assert.Equal(Z(r, v.X, v.Y), v.Z, 3);
            Assert.True(v.Z < 99.5);
            // Higher ground on both sides of the valley.
            var c = new Vec2(Math.Max(20, Math.Min(36, v.X)), Math.Max(14, Math.Min(26, v.Y)));
            var n = (v.XY - c).Normalized();
            Assert.True(Z(r, v.X - n.X, v.Y - n.Y) > v.Z && Z(r, v.X + n.X, v.Y + n.Y) > v.Z);
        }

        // Gratings sit on the surface, and along the valley they are at most GratingSpacing apart.
        Assert.All(r.Gratings, g => Assert.Equal(Z(r, g.X, g.Y), g.Z, 3));
        // Gratings within 2 m of the valley count at their projection on it.
        var at = new double[ring.Count];
        for (int i = 1; i < ring.Count; i++) at[i] = at[i - 1] + Vec2.Distance(ring[i - 1].XY, ring[i].XY);
        double len = at[ring.Count - 1];
        var arc = new List<double>();
        foreach (var g in r.Gratings) {
            var (d, s) = Enumerable.Range(0, ring.Count - 1).Select(i => {
                double di = Geo.SegDistance(g.XY, ring[i].XY, ring[i + 1].XY, out var u);
                return (di, at[i] + u * (at[i + 1] - at[i]));
            }).Min();
            if (d < 2) arc.Add(s);
        }
        arc.Sort();
        Assert.True(arc.Count >= len / p.GratingSpacing);
        for (int i = 0; i < arc.Count; i++)
            Assert.True((i + 1 < arc.Count ? arc[i + 1] : arc[0] + len) - arc[i] <= p.GratingSpacing + 0.5, $"gap after {arc[i]:0.0} of {len:0.0}");

        p.PlaceGratings = false;
        Assert.Empty(Run(Site(building: 99.5, p: p)).Gratings);
    }
}
