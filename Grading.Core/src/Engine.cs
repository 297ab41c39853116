/*
 * Computes a graded site surface from a closed boundary line with elevations and a set of building
 * outlines, and returns it as a GradingResult holding breaklines, spot points, walls, slopes,
 * gratings, problem areas and statistics. Run calls the steps in a fixed order, and each step
 * reads arrays that earlier steps filled. The boundary is densified into samples, and the planned
 * elevation is rasterized, slope-limited and blended toward forbidden boundary ranges. The wall
 * and slope band along the boundary is then solved and written into the raster, and every output
 * is derived from that final raster and the per-sample arrays. The parallel loops give each thread
 * its own index queries and write only their own row or sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Grading.Core {

/// <summary>
/// Holds all state of one grading run in fields. Steps are not independent: for example,
/// SolveBoundary reads plan elevations through PlanSample, so the raster must exist first.
/// </summary>
internal sealed class Engine {
    private readonly GradingInput _in;
    /// <summary>
    /// Parameters of the run; defaults are used when the input carries none.
    /// </summary>
    private readonly GradingParams P;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Collects timings, warnings and every output as the steps run; Run returns this same object.
    /// </summary>
    private readonly GradingResult _res = new GradingResult();

    // Input polygons
    private Line3 _bnd;
    /// <summary>
    /// Cleaned copies of the building outlines, added only after they pass every check in
    /// PrepareLines.
    /// </summary>
    private readonly List<Line3> _bld = new List<Line3>();

    // Dense boundary samples
    private Vec2[] S;
    /// <summary>
    /// SZ is the elevation of each sample, interpolated along its input edge, and SArc is its arc
    /// position measured from the first boundary vertex.
    /// </summary>
    private double[] SZ, SArc;
    /// <summary>
    /// True for the sample that starts each input edge; only these samples get corner handling in
    /// Densify.
    /// </summary>
    private bool[] SVertex;
    private Vec2[] SN;
    /// <summary>
    /// Offset stretch per sample: 1 on straight parts and at reflex corners, 1/cos(half turn) at
    /// convex corners.
    /// </summary>
    private double[] SScale;
    /// <summary>
    /// _ds is the sample spacing chosen in Densify; _perimeter is the boundary length after
    /// reorientation and is used to wrap arc positions.
    /// </summary>
    private double _ds, _perimeter;

    // Boundary solution
    private double[] DB0, ZB0;
    /// <summary>
    /// Per-sample band solution from SolveBoundary: HwS and HsS are signed wall and slope heights
    /// (positive = fill), WallW the wall thickness, Mr the slope ratio and W the band width wallW +
    /// Mr·|hs|.
    /// </summary>
    private double[] HwS, HsS, WallW, Mr, W;  // per-sample
    /// <summary>
    /// Zend is the elevation at the inner end of the band, Hsum the signed total height; both drive
    /// breaklines and statistics.
    /// </summary>
    private double[] Zend, Hsum;
    /// <summary>
    /// Marks samples inside a forbidden arc range; they get no structure and instead receive a
    /// tie-in.
    /// </summary>
    private bool[] Forb;
    /// <summary>
    /// Set where the band had to be squeezed into less than 80 % of the distance to the nearest
    /// building; reported as NoRoom problems.
    /// </summary>
    private bool[] Narrow;
    /// <summary>
    /// Forbidden arc ranges, mirrored to the same orientation as the reoriented boundary.
    /// </summary>
    private List<BoundaryRange> _forbidden;

    // Raster state
    private double _r, _x0, _y0;
    /// <summary>
    /// Node (i, j) lies at (_x0 + i·_r, _y0 + j·_r) and is stored at index j·_nx + i.
    /// </summary>
    private int _nx, _ny;
    private struct Node {
        public byte Region;      // 0 outside, 1 structure band, 2 plan
        public double Z;         // final elevation
        public double Zp;        // plan elevation
        public double Fw;        // blend weight
        public double VF;        // signed drainage coord
        /// <summary>
        /// Hi is the cap from Plan: double.MaxValue when no building is within DrainOffset + 0.5 of
        /// the node.
        /// </summary>
        public double DB, DS, W, Hi;  // scratch
        /// <summary>
        /// GB points from the nearest building point to the node and GS from the nearest boundary
        /// point; ProblemsAndStats compares them between corners.
        /// </summary>
        public Vec2 GB, GS;      // unit to nearest building / line
        public bool Rising;
    }
    /// <summary>
    /// Stays null until RasterPlan; until then PlanSample returns NaN and PlanAt falls back to the
    /// analytic plan.
    /// </summary>
    private Node[] _nodes;

    /// <summary>
    /// Result of Eval at an arbitrary point; Region 0 means outside the site or inside a building.
    /// </summary>
    private struct EvalResult {
        public byte Region;
        public double Z;
        public double VF;
        public double DB, DS, W;
        public Vec2 GB, GS;
        public bool Rising;
    }

    // Indices
    private readonly SegmentIndex _sIdx = new SegmentIndex();
    /// <summary>
    /// Distance and elevation field of the buildings; its query must be filled by Eval before Plan
    /// reads the per-building arrays from it.
    /// </summary>
    private readonly BuildingField _bIdx = new BuildingField();
    /// <summary>
    /// Coarser copies of the boundary with their sample spacing, from finest to coarsest, used to
    /// read terrain elevations far from the boundary.
    /// </summary>
    private readonly List<(SegmentIndex idx, double ds)> _levels = new List<(SegmentIndex, double)>();

    // Rays
    private struct Ray { public int I; public Vec2 N; public double Scale; }
    /// <summary>
    /// Rays in boundary order: one per sample, plus a fan at reflex corners. RayRuns and the
    /// outline builders rely on this order.
    /// </summary>
    private readonly List<Ray> _rays = new List<Ray>();
    /// <summary>
    /// Per-sample elevation mismatch and tie-in distance from TieIn; both are zero where no
    /// correction reaches.
    /// </summary>
    private double[] Mis, Tie;

    public Engine(GradingInput input, CancellationToken ct) {
        // Params may be null; then a default GradingParams is used.
        _in = input; P = input.Params ?? new GradingParams(); _ct = ct;
    }

    private readonly Stopwatch _lap = Stopwatch.StartNew();
    /// <summary>
    /// Records the milliseconds since the previous Lap and restarts the watch, so each entry times
    /// exactly one step.
    /// </summary>
    private void Lap(string name) {
        _res.Timings.Add((name, _lap.Elapsed.TotalMilliseconds));
        _lap.Restart();
    }

    /// <summary>
    /// The steps must keep this order: TieIn writes raster nodes from RasterPlan, SolveBoundary
    /// reads the regularized and tied-in raster through PlanAt, and RasterBand needs W.
    /// </summary>
    public GradingResult Run() {
        var sw = Stopwatch.StartNew();
        // Validate returns an error message or null; a message aborts the run before any geometry
        // is touched.
        var err = P.Validate(); if (err != null) throw new GradingException(err);

        PrepareLines(); Lap("PrepareLines");
        Densify(); Lap("Densify");
        BuildIndices(); Lap("BuildIndices");
        InitBoundary(); Lap("InitBoundary");
        RasterPlan(); Lap("RasterPlan");
        // Cancellation is checked between step groups and once per row inside RasterPlan.
        _ct.ThrowIfCancellationRequested();
        Regularize(); Lap("Regularize");
        TieIn(); Lap("TieIn");
        SolveBoundary(); Lap("SolveBoundary");
        RasterBand(); Lap("RasterBand");
        _ct.ThrowIfCancellationRequested();
        Breaklines(); Lap("Breaklines");
        Points(); Lap("Points");
        Structures(); Lap("Structures");
        Gratings(); Lap("Gratings");
        ProblemsAndStats(); Lap("ProblemsAndStats");

        // The returned delegate keeps this engine alive. Each call creates new queries and returns
        // null outside the site or inside a building.
        _res.ElevationAt = p => {
            var e = Eval(p, _sIdx.NewQuery(), _bIdx.NewQuery(), true);
            return e.Region != 0 ? (double?)e.Z : null;
        };
        _res.Elapsed = sw.Elapsed;
        return _res;
    }

    /// <summary>
    /// Validates and copies the input lines; every failure throws a GradingException with a user
    /// message, while all-zero elevations only add a warning.
    /// </summary>
    private void PrepareLines() {
        if (_in.Boundary == null) throw new GradingException("Не выбрана характерная линия границы участка.");
        // Works on a copy, so the caller's boundary is not reoriented or cleaned.
        _bnd = Copy(_in.Boundary);
        _bnd.Closed = true;
        _bnd.Clean(1e-6);
        if (_bnd.Count < 3) throw new GradingException("Граница участка должна быть замкнутой линией не менее чем из трёх точек.");
        if (Geo.SelfIntersects(_bnd.P)) throw new GradingException("Граница участка пересекает сама себя.");
        var peri = _bnd.Length();
        // Boundaries with negative signed area are reversed, so every later step sees one
        // orientation.
        var reversed = Geo.SignedArea(_bnd.P) < 0;
        // Arc position of the last vertex in input order. After reversal, a position s maps to
        // closeLen − s and the ends swap: for perimeter 100 and closing edge 10, closeLen is 90
        // and the range [20, 30] becomes [60, 70].
        var closeLen = peri - Vec2.Distance(_bnd.P[_bnd.Count - 1], _bnd.P[0]);
        if (reversed) _bnd.Reverse();
        _perimeter = _bnd.Length();
        // Mirrored values can be negative when a range lies on the closing edge; IsForbidden wraps
        // them with Mod.
        _forbidden = _in.Forbidden.Select(f => reversed ? new BoundaryRange(closeLen - f.S1, closeLen - f.S0) : f).ToList();
        if (_bnd.Z.All(z => Math.Abs(z) < 1e-9))
            _res.Warnings.Add("У границы участка все отметки нулевые — проверьте отметки характерной линии.");

        if (_in.Buildings.Count == 0)
            throw new GradingException("Не выбрано ни одного здания (характерной линии по контуру).");
        int number = 0;
        foreach (var raw in _in.Buildings) {
            number++;
            var b = Copy(raw);
            string nm = string.IsNullOrEmpty(b.Name) ? "№" + number : "«" + b.Name + "»";
            b.Clean(1e-6);
            if (b.Count < 3) throw new GradingException($"Контур здания {nm} должен быть замкнутой линией не менее чем из трёх точек.");
            // The open-contour check uses the raw, uncleaned endpoints with a 1 cm tolerance; a
            // contour that is not closed but whose ends meet is accepted and closed.
            if (!raw.Closed && Vec2.Distance(raw.P[0], raw.P[raw.Count - 1]) > 0.01)
                throw new GradingException($"Контур здания {nm} не замкнут.");
            b.Closed = true;
            if (Geo.SelfIntersects(b.P)) throw new GradingException($"Контур здания {nm} пересекает сам себя.");
            // Every vertex must lie inside the boundary.
            if (b.P.Any(p => !Geo.Inside(_bnd.P, p))) throw new GradingException($"Здание {nm} выходит за границу участка.");
            if (b.Z.All(z => Math.Abs(z) < 1e-9))
                _res.Warnings.Add($"У здания {nm} все отметки нулевые — проверьте отметки характерной линии.");
            // Pairwise test: crossing edges, or one outline containing the other's first vertex,
            // which catches nesting without any crossing.
            foreach (var prev in _bld) {
                if (Crosses(prev.P, b.P) || Geo.Inside(prev.P, b.P[0]) || Geo.Inside(b.P, prev.P[0]))
                    throw new GradingException($"Здание {nm} пересекается с другим зданием или находится внутри него.");
            }
            _bld.Add(b);
        }
        // The site outline and building holes are published before any elevation work.
        _res.Outer = _bnd.P.ToList();
        foreach (var b in _bld) _res.Holes.Add(b.P.ToList());
    }
    /// <summary>
    /// Builds a new Line3 point by point, keeping Closed and Name.
    /// </summary>
    private static Line3 Copy(Line3 l) {
        var r = new Line3 { Closed = l.Closed, Name = l.Name };
        for (int i = 0; i < l.Count; i++) r.Add(l.P[i], l.Z[i]);
        return r;
    }
    /// <summary>
    /// Tests every edge pair of both outlines, each treated as closed through the modulo, so the
    /// cost is proportional to the product of the vertex counts.
    /// </summary>
    private static bool Crosses(List<Vec2> a, List<Vec2> b) {
        for (int i = 0; i < a.Count; i++) for (int j = 0; j < b.Count; j++)
            if (Geo.SegmentsCross(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count])) return true;
        return false;
    }

    /// <summary>
    /// The spacing is perimeter/3000 clamped to [0.25, 1]: a 600 m boundary gets 0.25, 1500 m gets
    /// 0.5, and 6000 m gets 1.
    /// </summary>
    private void Densify() {
        // Fine densification (max edge ≈ 1 m); on compact maps this yields a dense cloud.
        _ds = Math.Max(0.25, Math.Min(1.0, _perimeter / 3000));
        var list = new List<Vec2>(); var arc = new List<double>(); var z = new List<double>(); var vert = new List<bool>();
        double a = 0;
        for (int i = 0; i < _bnd.Count; i++) {
            var p0 = _bnd.P[i]; var p1 = _bnd.P[(i + 1) % _bnd.Count];
            double z0 = _bnd.Z[i], z1 = _bnd.Z[(i + 1) % _bnd.Count];
            double len = Vec2.Distance(p0, p1);
            // Each edge is cut into n = ceil(len/_ds) equal parts, and only their start points are
            // emitted, since the next edge supplies the end. For len 2.3 and _ds 0.5, n = 5 with a
            // step of 0.46.
            int n = Math.Max(1, (int)Math.Ceiling(len / _ds));
            for (int k = 0; k < n; k++) {
                double t = (double)k / n;
                list.Add(p0 + (p1 - p0) * t); z.Add(z0 + (z1 - z0) * t); arc.Add(a + len * t);
                // Only the first sample of each input edge is marked as a vertex.
                vert.Add(k == 0);
            }
            a += len;
        }
        S = list.ToArray(); SZ = z.ToArray(); SArc = arc.ToArray(); SVertex = vert.ToArray();

        // Per-vertex unit inward normals. Convex vertex: shared normal (crisp corner).
        // Reflex vertex: start with the shared normal and insert intermediate direction rays
        // so no face kink / missing conus appears near concave corners.
        int n2 = S.Length;
        // segN[i] is the normal of the sample segment from i to i+1, so a sample's previous and
        // current normals are segN[i−1] and segN[i].
        var segN = new Vec2[n2];
        for (int i = 0; i < n2; i++) segN[i] = (S[(i + 1) % n2] - S[i]).Left.Normalized();
        SN = new Vec2[n2];
        SScale = new double[n2];
        for (int i = 0; i < n2; i++) {
            var pn = segN[(i - 1 + n2) % n2];
            var cn = segN[i];
            // A non-vertex sample lies inside a straight edge, where both normals agree; one unit
            // ray is enough.
            if (!SVertex[i]) {
                SN[i] = cn; SScale[i] = 1; _rays.Add(new Ray { I = i, N = cn, Scale = 1 });
                continue;
            }
            // The sign of the turn at the vertex separates convex from reflex; values down to
            // −1e-12 count as convex, so collinear vertices take the mitre branch.
            double cross = Vec2.Cross(S[i] - S[(i - 1 + n2) % n2], S[(i + 1) % n2] - S[i]);
            var add = (pn + cn).Normalized();
            // Nearly opposite normals at a hairpin give a short sum, so the current face normal is
            // used instead of a bisector.
            if (add.Length < 0.5) add = cn;
            SN[i] = add;
            if (cross >= -1e-12) {
                // Convex: mitre (shared normal) for a crisp, connected corner; guard near reversal
                double cosHalf = Math.Max(0.25, Vec2.Dot(add, cn));
                SScale[i] = 1 / cosHalf;
                _rays.Add(new Ray { I = i, N = add, Scale = SScale[i] });
            } else {
                // Reflex: raw-normal rays (unit length) to cover the concave angular gap
                SScale[i] = 1;
                double aIn = Math.Atan2(pn.Y, pn.X);
                double aOut = Math.Atan2(cn.Y, cn.X);
                // The turn angle is wrapped into [−π, π] so the fan sweeps the short way.
                double da = aOut - aIn;
                while (da > Math.PI) da -= 2 * Math.PI;
                while (da < -Math.PI) da += 2 * Math.PI;
                // The fan uses steps of at most 10° and includes both end directions: a 90° reflex
                // corner gets 9 steps and 10 rays.
                int extra = Math.Max(1, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 18 /*10 deg*/)));
                for (int k = 0; k <= extra; k++) {
                    double ang = aIn + da * k / extra;
                    _rays.Add(new Ray { I = i, N = new Vec2(Math.Cos(ang), Math.Sin(ang)), Scale = 1 });
                }
            }
        }
    }

    /// <summary>
    /// Each sample segment is stored with its two sample indices, so the per-sample arrays (SZ,
    /// HwS, W, …) can be read through any query on this index.
    /// </summary>
    private void BuildIndices() {
        int n = S.Length;
        for (int i = 0; i < n; i++) _sIdx.Add(S[i], S[(i + 1) % n], i, (i + 1) % n, 0);
        _sIdx.Build(Math.Max(2, _ds * 4));
        _sIdx.BlendK = 1.5;
        BuildLevels();
        // The building field receives the slope limits before any building is added.
        _bIdx.Smin = P.SlopeMin; _bIdx.Smax = P.SlopeMax; _bIdx.Drain = P.DrainOffset;
        foreach (var b in _bld) _bIdx.Add(b);
    }

    /// <summary>
    /// Adds polylines through every 4th, 16th and 64th sample, stopping once fewer than 12 segments
    /// would remain. The last segment closes back to sample 0 and may be shorter. With 500 samples,
    /// levels 4 and 16 are built (125 and 31 segments) and 64 is skipped (7).
    /// </summary>
    private void BuildLevels() {
        int n = S.Length;
        foreach (int step in new[] { 4, 16, 64 }) {
            if (n / step < 12) break;
            var idx = new SegmentIndex { BlendK = _sIdx.BlendK };
            for (int i = 0; i < n; i += step) {
                int j = i + step < n ? i + step : 0;
                idx.Add(S[i], S[j], i, j, 0);
            }
            idx.Build(Math.Max(2, _ds * step * 2));
            _levels.Add((idx, _ds * step));
        }
    }
    /// <summary>
    /// Picks the coarsest level whose spacing times 8 is at most the distance, else the fine index.
    /// With _ds 0.5 the spacings are 2 and 8, and a point 20 m away gets the spacing-2 level, since
    /// 16 ≤ 20 &lt; 64. lq must be aligned with _levels.
    /// </summary>
    private (SegmentIndex idx, SegmentIndex.Query q) Level(double ds, SegmentIndex.Query fine, SegmentIndex.Query[] lq) {
        for (int i = _levels.Count - 1; i >= 0; i--)
            if (_levels[i].ds * 8 <= ds) return (_levels[i].idx, lq[i]);
        return (_sIdx, fine);
    }
    private bool InBuilding(Vec2 p) { foreach (var b in _bld) if (Geo.Inside(b.P, p)) return true; return false; }
    /// <summary>
    /// A range as long as the whole perimeter forbids every sample. Otherwise both ends are
    /// wrapped, and a &gt; b means the range passes arc 0: with perimeter 100, [90, 110] becomes a
    /// = 90, b = 10, which covers 95 and 5.
    /// </summary>
    private bool IsForbidden(double arc) {
        foreach (var f in _forbidden) {
            if (Math.Abs(f.S1 - f.S0) >= _perimeter - 1e-6) return true;
            double a = Mod(f.S0), b = Mod(f.S1);
            if (a <= b ? (arc >= a && arc <= b) : (arc >= a || arc <= b)) return true;
        }
        return false;
    }
    /// <summary>
    /// C# % keeps the sign of the dividend, so negatives are shifted up: −5 becomes 95 for a
    /// perimeter of 100.
    /// </summary>
    private double Mod(double s) { s %= _perimeter; return s < 0 ? s + _perimeter : s; }

    // Split a signed height into (wall, slope) components per boundary user rules.
    private void Split(double h, out double hw, out double hs, out double wallW, out double m) {
        // Positive h is fill and uses the fill settings; zero and negative use the cut settings,
        // but anything under 1e-6 in size returns zero heights.
        bool fill = h > 0; double a = Math.Abs(h);
        m = fill ? P.FillRatio : P.CutRatio;
        hw = hs = wallW = 0;
        if (a < 1e-6) return;
        bool wallOnly = fill ? P.FillWallOnly : P.CutWallOnly;
        double maxH = fill ? P.FillMaxHeight : P.CutMaxHeight;
        // Example in fill with FillMaxHeight 1.5: h = 2.5 gives a 1.5 slope and a 1.0 wall; h =
        // 1.2 gives a slope only.
        if (wallOnly) { hw = a; }
        else if (a <= maxH) { hs = a; }
        else { hs = maxH; hw = a - maxH; }
        // A wall lower than MinStructure is folded back into the slope, and only a remaining wall
        // gets a thickness.
        if (hw > 0 && hw < P.MinStructure) { hs += hw; hw = 0; }
        if (hw > 0) wallW = P.WallThickness;
    }

    /// <summary>
    /// Allocates all per-sample arrays. The defaults Zend = SZ and Mr = FillRatio stand wherever
    /// SolveBoundary leaves a sample without a structure.
    /// </summary>
    private void InitBoundary() {
        int n = S.Length;
        DB0 = new double[n]; ZB0 = new double[n];
        HwS = new double[n]; HsS = new double[n]; WallW = new double[n]; Mr = new double[n]; W = new double[n];
        Zend = new double[n]; Hsum = new double[n]; Forb = new bool[n]; Narrow = new bool[n];
        for (int i = 0; i < n; i++) {
            Forb[i] = IsForbidden(SArc[i]);
            Mr[i] = P.FillRatio;
            Zend[i] = SZ[i];
        }
        Mis = new double[n]; Tie = new double[n];
    }

    // Tie-in of forbidden ranges: the mismatch between the boundary and the plan elevation
    // is spread into the plan surface, and from the range ends along the neighbouring border.
    private void TieIn() {
        // Spreads the gap between forbidden boundary samples and the plan surface into the raster.
        // The gap is measured along the border first, then applied to nodes by distance.
        int n = S.Length;
        bool any = false;
        var q0 = _sIdx.NewQuery(); var bq0 = _bIdx.NewQuery();
        for (int i = 0; i < n; i++) {
            if (!Forb[i]) continue;
            // The plan is read 1 cm inside along the sample normal. The tie-in length is
            // |Mis|/(0.5·SlopeMax) with a 3 m minimum: a 0.6 m gap at SlopeMax 0.08 gives 15 m.
            double p = PlanAt(S[i] + SN[i] * 0.01, q0, bq0);
            if (double.IsNaN(p)) continue;
            Mis[i] = SZ[i] - p;
            Tie[i] = Math.Max(3, Math.Abs(Mis[i]) / (0.5 * P.SlopeMax));
            any |= Math.Abs(Mis[i]) > 0.0001;
        }
        // When no forbidden sample differs from the plan by more than 0.1 mm, the raster is left
        // as it is.
        if (!any) return;
        // Propagation reads the original values, so corrections spread from one range end do not
        // feed further spreading.
        var Mis0 = (double[])Mis.Clone();
        var T0 = (double[])Tie.Clone();
        for (int i = 0; i < n; i++) {
            if (!Forb[i]) continue;
            // Propagate the correction outward from the range ends only
            // (the middle keeps the smooth border profile).
            if (Forb[(i - 1 + n) % n] && Forb[(i + 1) % n]) continue;
            // From each range end, walks both ways along unforbidden samples up to gamma metres
            // (at least 5). The mismatch fades linearly, and the larger magnitude wins: with gamma
            // 15, a sample 6 m away gets 0.6 of it.
            double gamma = Math.Max(5, T0[i]);
            foreach (int st in new[] { -1, 1 }) {
                double acc = 0;
                for (int k = 1; k < n; k++) {
                    int a = (((i + st * k) % n) + n) % n;
                    int p0 = (((i + st * (k - 1)) % n) + n) % n;
                    if (Forb[a]) break;
                    acc += Vec2.Distance(S[a], S[p0]);
                    if (acc >= gamma) break;
                    double w = 1 - acc / gamma;
                    if (Math.Abs(Mis0[i] * w) > Math.Abs(Mis[a])) { Mis[a] = Mis0[i] * w; Tie[a] = Math.Max(3, T0[i] * w); }
                }
            }
        }
        // Nodes whose boundary distance exceeds the largest tie-in length cannot be affected and
        // are skipped cheaply.
        double tmax = Tie.Max();
        Parallel.For(0, _ny, () => _sIdx.NewQuery(), (j, st, q) => {
            for (int i = 0; i < _nx; i++) {
                ref var nd = ref _nodes[j * _nx + i];
                if (nd.Region == 0 || nd.DS > tmax) continue;
                var p = new Vec2(_x0 + i * _r, _y0 + j * _r);
                double d = _sIdx.Blend(p, q);
                double c = _sIdx.Value(q, Mis);
                double tt = _sIdx.Value(q, Tie);
                // The correction fades linearly to zero at distance tt. Fw = 1 marks the node as
                // tied in, and ProblemsAndStats later reports steep cells there as kind 4.
                if (tt > 1e-6 && d < tt) { nd.Zp += c * (1 - d / tt); nd.Fw = 1; }
            }
            return q;
        }, q => { });
    }

    /// <summary>
    /// For every unforbidden sample, finds the band width A at which the wall-plus-slope profile
    /// meets the plan. The plan height read at the band end decides the structure, and the
    /// structure decides where the band ends, so this is iterated.
    /// </summary>
    private void SolveBoundary() {
        int n = S.Length;
        Parallel.For(0, n, () => (_sIdx.NewQuery(), _bIdx.NewQuery()), (i, st, q) => {
            // The distance to the buildings bounds how far inward the band may reach; at least 5
            // cm is assumed.
            double d0 = _bIdx.Eval(S[i], q.Item2, out double zb);
            DB0[i] = d0; ZB0[i] = zb;
            double zs = SZ[i];
            Mr[i] = P.FillRatio; Zend[i] = zs;
            if (Forb[i]) return q;
            double dmax = Math.Max(d0, 0.05);
            // fixed-point: the structure width depends on the plan elevation where it ends
            double A = 0, s = 0, hw = 0, hs = 0, wallW = 0, m = P.FillRatio;
            // Fixed-point loop of at most 12 rounds that stops once the width changes by less than
            // 2 mm. Example: the plan is 1.2 m above the boundary, with FillRatio 1.5 and a large
            // FillMaxHeight, so the slope is 1.2 and A = 1.8, and the next round reads the plan
            // 1.8 m in.
            for (int it = 0; it < 12; it++) {
                // The probe stays within 95 % of the building distance, so it never lands on the
                // building.
                var p = S[i] + SN[i] * (Math.Min(A, 0.95 * dmax) * SScale[i]);
                s = PlanAt(p, q.Item1, q.Item2) - zs;
                if (double.IsNaN(s)) s = 0;
                if (Math.Abs(s) < 1e-4) s = 0;
                Split(s, out hw, out hs, out wallW, out m);
                double Ap = wallW + m * hs;
                bool done = Math.Abs(Ap - A) < 2e-3;
                A = Ap;
                if (done) break;
            }

            // Fit the structure into the available width: the slope is shortened and
            // the rest of the difference is taken by the wall.
            if (A > 0.8 * dmax && Math.Abs(s) > 1e-6) {
                // Example: dmax 5 and a 0.3 wall leave 3.7 for the slope. With m 1.5 and hs 3,
                // m·hs = 4.5 exceeds that, so hs becomes 2.467 and the wall takes the rest of |s|.
                Narrow[i] = true;
                double capSlope = Math.Max(0, 0.8 * dmax - P.WallThickness);
                if (m * hs > capSlope) {
                    hs = Math.Min(hs, capSlope / m);
                    hw = Math.Abs(s) - hs;
                    wallW = hw > 1e-6 ? P.WallThickness : 0;
                    A = wallW + m * hs;
                }
            }

            // Heights are stored signed, positive for fill, so Zend is the boundary elevation plus
            // the total change, which is the plan elevation at the band end once converged.
            double sign = Math.Sign(s);
            HwS[i] = sign * hw; HsS[i] = sign * hs; WallW[i] = wallW; Mr[i] = m; W[i] = A;
            Zend[i] = zs + sign * (hw + hs);
            Hsum[i] = sign * (hw + hs);
            return q;
        }, q => { });
    }

    // Full planned elevation at p: raster sample wins, else the goal-seek plan
    private double PlanAt(Vec2 p, SegmentIndex.Query qs, BuildingField.Query qb) {
        // Prefers the raster value. Before RasterPlan, or off the raster, the analytic plan is
        // used with the terrain elevation read from the fine index.
        double s = PlanSample(p);
        if (!double.IsNaN(s)) return s;
        double ds = _sIdx.Blend(p, qs);
        double zT = _sIdx.Value(qs, SZ);
        // Plan reads the per-building distances and elevations left in qb, so the building field
        // must be evaluated on it first.
        _bIdx.Eval(p, qb, out _);
        return Plan(qb, ds, zT, fw: 0, out _, out _);
    }

    // Full elevation & classification at p
    private EvalResult Eval(Vec2 p, SegmentIndex.Query qs, BuildingField.Query qb, bool checkInside) {
        // Classifies p: region 0 outside the site or inside a building (checked only when
        // checkInside is set), region 1 inside the band, where distance < band width, otherwise
        // region 2 with the plan elevation.
        var r = new EvalResult { VF = double.NaN };
        if (checkInside) {
            if (!Geo.Inside(_bnd.P, p) || InBuilding(p)) return r;
        }
        double ds = _sIdx.Blend(p, qs);
        // Uses the hits Blend left in the query; the nearest one gives the direction away from the
        // boundary.
        var near = Closest(qs);
        var seg = _sIdx[near.Seg];
        var closest = seg.A + (seg.B - seg.A) * near.T;
        r.GS = (p - closest).Normalized();

        double zs = _sIdx.Value(qs, SZ);
        double hw = _sIdx.Value(qs, HwS), hs = _sIdx.Value(qs, HsS), wallW = _sIdx.Value(qs, WallW), mr = _sIdx.Value(qs, Mr), w = _sIdx.Value(qs, W);
        double zend = _sIdx.Value(qs, Zend);

        double dB = _bIdx.Eval(p, qb, out double zb);
        r.GB = (p - qb.Nearest).Normalized();
        r.DB = dB; r.DS = ds; r.W = w;

        if (ds < w) {
            r.Region = 1;
            r.Z = Band(ds, zs, hw, hs, wallW, mr);
            return r;
        }
        r.Region = 2;
        r.Z = Plan(qb, ds, zs, fw: 0, out r.VF, out r.Rising);
        // The raster elevation overrides the analytic one, while VF and Rising still come from the
        // analytic plan.
        var sam = PlanSample(p);
        if (!double.IsNaN(sam)) r.Z = sam;
        return r;
    }

    /// <summary>
    /// Bilinear sample of Zp that drops region-0 corners and renormalises the rest. Example: u =
    /// 0.25, v = 0.5 gives weights 0.375, 0.125, 0.375 and 0.125; without the second corner, the
    /// sum is 0.875. It returns NaN off the grid interior or when all four corners are outside.
    /// </summary>
    private double PlanSample(Vec2 p) {
        if (_nodes == null) return double.NaN;
        double gx = (p.X - _x0) / _r, gy = (p.Y - _y0) / _r;
        int i0 = (int)Math.Floor(gx), j0 = (int)Math.Floor(gy);
        if (i0 < 0 || j0 < 0 || i0 >= _nx - 1 || j0 >= _ny - 1) return double.NaN;
        double u = gx - i0, v = gy - j0;
        double sw = 0, sz = 0;
        void Add(int ii, int jj, double w) {
            var nd = _nodes[jj * _nx + ii];
            if (nd.Region == 0 || w <= 0) return;
            sw += w; sz += w * nd.Zp;
        }
        Add(i0, j0, (1 - u) * (1 - v));
        Add(i0 + 1, j0, u * (1 - v));
        Add(i0, j0 + 1, (1 - u) * v);
        Add(i0 + 1, j0 + 1, u * v);
        return sw > 1e-6 ? sz / sw : double.NaN;
    }

    /// <summary>
    /// Same as the full Plan, discarding the cap.
    /// </summary>
    private double Plan(BuildingField.Query qb, double ds, double zT, double fw,
                        out double vf, out bool rising) => Plan(qb, ds, zT, fw, out vf, out rising, out _);

    // Goal-seek between all neighbouring buildings (weighted by proximity) and the terrain.
    // fw (0..1) blends the clamped result with the unclamped one.
    private double Plan(BuildingField.Query qb, double ds, double zT, double fw,
        out double vf, out bool rising, out double cap) {
        // Averages the per-building profiles by weight, then clamps the result. lo keeps it within
        // SlopeMax below every building; hi keeps it at least a SlopeMin fall below each building
        // inside the drain zone, and limits the rise beyond it to SlopeMax. When lo exceeds hi,
        // the result is hi.
        double sMin = P.SlopeMin, sMax = P.SlopeMax, drain = P.DrainOffset;
        double wsum = 0, numB = 0, numF = 0;
        double lo = double.MinValue, hi = double.MaxValue;
        vf = double.NaN; rising = false;
        for (int i = 0; i < qb.D.Length; i++) if (!double.IsNaN(qb.D[i])) {
            double D = qb.D[i], zb = qb.Z[i];
            // Each building's profile runs from the building (t = D) to the boundary, with path
            // length D + ds.
            double pB = PlanCore(D, D + ds, zb, zT, true, out double vfB, out bool rB);
            double pS = fw > 1e-9 ? PlanCore(D, D + ds, zb, zT, false, out _, out rB) : pB;
            double wi = qb.W[i];
            wsum += wi; numB += wi * pB; numF += wi * pS;
            lo = Math.Max(lo, zb - sMax * D);
            // Example with zb 10, SlopeMin 0.005, drain 3, SlopeMax 0.08: at D = 2, hi = 9.99; at
            // D = 5, hi = 10 − 0.015 + 0.16 = 10.145.
            hi = Math.Min(hi, D <= drain ? zb - sMin * D : zb - sMin * drain + sMax * (D - drain));
            // VF and Rising come only from the nearest building. When fw is positive, Rising is
            // taken from the unclamped profile.
            if (i == qb.NearestK) {
                vf = vfB;
                rising = rB && fw > 0.5;
            }
        }
        cap = double.MaxValue;
        // The cap exists only for buildings within drain + 0.5 and forces a SlopeMin fall over the
        // drain zone; it stays double.MaxValue otherwise, which is how GridLower recognises nodes
        // far from buildings.
        for (int i = 0; i < qb.D.Length; i++)
            if (!double.IsNaN(qb.D[i]) && qb.D[i] <= drain + 0.5) cap = Math.Min(cap, qb.Z[i] - sMin * Math.Min(qb.D[i], drain));
        double pure = Math.Min(hi, Math.Max(lo, numB / wsum));
        if (fw <= 1e-9) return pure;
        double field = numF / wsum;
        return pure * (1 - fw) + field * fw;
    }

    // Per-building profile: the building sits at zb at t = 0, the terrain at zT at Lp.
    // Returns the elevation at t; with clamp the fall is limited to slopeMax.
    private double PlanCore(double t, double Lp, double zb, double zT, bool clamp, out double vf, out bool rising) {
        // Three cases. If the terrain falls at least SlopeMin over the path, the profile is a
        // straight fall, capped at SlopeMax when clamped. If the drain zone covers the whole path,
        // it is a SlopeMin fall when clamped, else a straight line. Otherwise it falls over the
        // drain zone and then runs straight to the terrain.
        double sMin = P.SlopeMin, sMax = P.SlopeMax;
        vf = double.NaN; rising = false;
        Lp = Math.Max(Lp, 1e-3);
        t = Math.Min(t, Lp);
        double delta = zT - zb;
        // Example: zb 10, zT 9, Lp 20 gives slope 0.05, so t = 8 yields 9.6. A clamped slope may
        // end above zT.
        if (-delta >= sMin * Lp) { double s = -delta / Lp; if (clamp && s > sMax) s = sMax; return zb - s * t; }
        double drain = P.DrainOffset;
        if (drain >= Lp) { if (clamp) return zb - sMin * t; rising = delta > 0; return zb + delta * t / Lp; }
        // a is the slope needed beyond the drain zone if the drain zone falls at exactly SlopeMin.
        double a = (zT - zb + sMin * drain) / (Lp - drain);
        double drainSlope = sMin;
        // On near-flat ground the drain fall is steepened, so that the stretch after it rises at
        // SlopeMin. Example: zb = zT = 10, Lp 23, drain 3, SlopeMin 0.005: a = 0.00075, add =
        // 0.0283, drainSlope = 0.0333, zj = 9.9 and bSlope = 0.005. fadeIn scales the extra from 0
        // at a = −SlopeMin to full at a = 0.
        if (a < sMin && a > -sMin) {
            double add = Math.Min(sMax - sMin, (sMin - a) * (Lp - drain) / drain);
            double fadeIn = Math.Min(1, (a + sMin) / sMin);
            drainSlope = sMin + add * fadeIn;
        }
        double zj = zb - drainSlope * drain;
        double bSlope = (zT - zj) / (Lp - drain);
        if (clamp && bSlope > sMax) bSlope = sMax;
        // VF is the signed distance from the drain-zone edge on rising profiles; its zero line is
        // that edge, the lowest line between building and boundary, which Breaklines traces as a
        // valley.
        if (bSlope > 0) vf = t - drain;
        if (t <= drain) return zb - drainSlope * t;
        return zj + bSlope * (t - drain);
    }

    /// <summary>
    /// Returns the hit with the smallest distance among the hits left in the query.
    /// </summary>
    private static SegmentIndex.Hit Closest(SegmentIndex.Query q) {
        var best = q.Hits[0];
        foreach (var h in q.Hits) if (h.D < best.D) best = h;
        return best;
    }

    // Elevation inside the structure band at distance u from the base line.
    // Wall ramp spans 0.01 m at its base so a slope never starts with a vertical step.
    private static double Band(double u, double zs, double hw, double hs, double wallW, double mr) {
        // Fill example with hw 1, hs 0.6, wallW 0.3, mr 1.5: u = 0.005 gives zs + 0.5; u = 0.3
        // gives zs + 1; u = 0.75 gives zs + 1.3; u ≥ 1.2 gives zs + 1.6. Without a wall, the slope
        // starts at u = 0.
        bool fill = hw + hs >= 0;
        double zc = zs;
        if (wallW > 1e-6) {
            // the wall is a 0.01 m ramp: at the base line for fill, at the inner edge for cut
            double ramp = Math.Min(0.01, wallW);
            if (fill) { if (u < ramp) return zs + hw * u / ramp; }
            else { if (u < wallW - ramp) return zs; if (u < wallW) return zs + hw * (u - (wallW - ramp)) / ramp; }
            zc = zs + hw;
        }
        double den = mr * Math.Abs(hs);
        if (den > 1e-9) zc += hs * Math.Max(0, Math.Min(1, (u - wallW) / den));
        return zc;
    }

    // ---- raster -----------------------------------------------------------

    private void RasterPlan() {
        // The grid covers the boundary's bounding box with one spare cell on each side.
        double minX = _bnd.P.Min(p => p.X), maxX = _bnd.P.Max(p => p.X);
        double minY = _bnd.P.Min(p => p.Y), maxY = _bnd.P.Max(p => p.Y);
        double area = Math.Abs(Geo.SignedArea(_bnd.P));
        // Without a set resolution, the cell is sqrt(area)/300 clamped to [0.2, 1]: 10 000 m²
        // gives 0.33, and 90 000 m² gives 1.
        _r = P.Resolution > 0 ? P.Resolution : Math.Max(0.2, Math.Min(1.0, Math.Sqrt(area) / 300));
        _x0 = minX - _r; _y0 = minY - _r;
        _nx = (int)Math.Ceiling((maxX - minX) / _r) + 3;
        _ny = (int)Math.Ceiling((maxY - minY) / _r) + 3;
        _res.Resolution = _r;
        _nodes = new Node[_nx * _ny];
        // Each row is filled in parallel with its own queries, including one per coarse level.
        // Nodes are inside when they lie strictly within the boundary spans and outside every
        // building span.
        Parallel.For(0, _ny, () => (_sIdx.NewQuery(), _bIdx.NewQuery(), _levels.Select(l => l.idx.NewQuery()).ToArray()), (j, st, q) => {
            _ct.ThrowIfCancellationRequested();
            double y = _y0 + j * _r;
            var sp = Spans(_bnd.P, y);
            var bspans = new List<(double, double)>();
            foreach (var b in _bld) bspans.AddRange(Spans(b.P, y));
            for (int i = 0; i < _nx; i++) {
                double x = _x0 + i * _r;
                if (!InSpans(sp, x) || InSpans(bspans, x)) continue;
                var p = new Vec2(x, y);
                _sIdx.Nearest(p, q.Item1, out var h);
                double ds0 = h.D;
                var seg = _sIdx[h.Seg];

                // The boundary distance comes from the fine index, while the terrain elevation
                // comes from a coarse level when the node is far enough away.
                var lv = Level(ds0, q.Item1, q.Item3);
                var idx0 = lv.idx; var q0 = lv.q;
                idx0.Blend(p, q0);
                double zT = idx0.Value(q0, SZ);
                // Besides its distance, this call fills q.Item2, which Plan reads.
                double d0 = _bIdx.Eval(p, q.Item2, out _);
                // The analytic plan is stored as both Z and Zp; later steps adjust only Zp until
                // RasterBand copies it into Z.
                double z = Plan(q.Item2, ds0, zT, fw: 0, out var vf, out bool rising, out var cap);
                _nodes[j * _nx + i] = new Node {
                    Region = 2, Z = z, Zp = z,
                    VF = vf, DB = d0, DS = ds0, Rising = rising, Hi = cap,
                    GB = (p - q.Item2.Nearest).Normalized(), GS = (p - (seg.A + (seg.B - seg.A) * h.T)).Normalized()
                };
            }
            return q;
        }, q => { });
    }

    // Slope limiting on the plan raster: first no node may lie below a neighbour by
    // more than the ramp (raised at most to its cap near buildings); then nodes without
    // a cap may not lie above a neighbour by more than the ramp at the maximum slope.
    private void Regularize() {
        // The step limit for an offset is its length × 0.99·SlopeMax·_r; the 1 % margin keeps
        // regularized slopes just under the reported maximum.
        double s = P.SlopeMax * 0.99 * _r;
        var offsets = new List<(int, int, double)>();
        // 16 directions, each also negated, give 32 neighbours up to √13 cells away.
        foreach (var (di, dj) in new[] { (1, 0), (0, 1), (1, 1), (1, -1), (1, 2), (2, 1), (2, -1), (1, -2), (1, 3), (3, 1), (3, -1), (1, -3), (2, 3), (3, 2), (3, -2), (2, -3) }) {
            double L = Math.Sqrt(di * di + dj * dj) * s;
            offsets.Add((di, dj, L));
            offsets.Add((-di, -dj, L));
        }
        // bwd holds neighbours already visited in a forward row-major sweep, and fwd those visited
        // in the reverse sweep. Each sweep pair carries a limit across the whole grid, and the
        // pair runs twice.
        var bwd = offsets.Where(o => o.Item2 < 0 || (o.Item2 == 0 && o.Item1 < 0)).ToArray();
        var fwd = offsets.Where(o => o.Item2 > 0 || (o.Item2 == 0 && o.Item1 > 0)).ToArray();
        // Raising runs first and lowering second; GridRaise only raises, GridLower only lowers,
        // and both update nodes in place during the sweep.
        for (int pass = 0; pass < 2; pass++) {
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++) GridRaise(i, j, bwd);
            for (int j = _ny - 1; j >= 0; j--)
                for (int i = _nx - 1; i >= 0; i--) GridRaise(i, j, fwd);
        }
        // Second limiter at the full maximum slope.
        double sl = P.SlopeMax * _r;
        // The same offsets are rescaled to the full SlopeMax, so the lowering limit is exactly
        // length × SlopeMax·_r.
        var offsetsSl = offsets.Select(o => (o.Item1, o.Item2, o.Item3 / s * sl)).ToArray();
        var bwdSl = offsetsSl.Where(o => o.Item2 < 0 || (o.Item2 == 0 && o.Item1 < 0)).ToArray();
        var fwdSl = offsetsSl.Where(o => o.Item2 > 0 || (o.Item2 == 0 && o.Item1 > 0)).ToArray();
        for (int pass = 0; pass < 2; pass++) {
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++) GridLower(i, j, bwdSl);
            for (int j = _ny - 1; j >= 0; j--)
                for (int i = _nx - 1; i >= 0; i--) GridLower(i, j, fwdSl);
        }
    }

    // node never above a neighbour by more than l (only nodes without a cap)
    private void GridLower(int i, int j, (int di, int dj, double l)[] nb) {
        ref var nd = ref _nodes[j * _nx + i];
        // Nodes with a cap lie near a building and are never lowered, so their drain fall is kept.
        if (nd.Region == 0 || nd.Fw > 0.01 || nd.Hi < double.MaxValue) return;
        foreach (var o in nb) {
            int a = i + o.di, c = j + o.dj;
            if (a < 0 || c < 0 || a >= _nx || c >= _ny) continue;
            var q = _nodes[c * _nx + a];
            if (q.Region == 0) continue;
            // Pulls the node down to one limit step above the lowest neighbour.
            double lim = q.Zp + o.l;
            if (lim < nd.Zp) nd.Zp = lim;
        }
    }

    // node never below a neighbour by more than l, raised at most to its cap
    private void GridRaise(int i, int j, (int di, int dj, double l)[] nb) {
        ref var nd = ref _nodes[j * _nx + i];
        if (nd.Region == 0 || nd.Fw > 0.01) return;
        foreach (var o in nb) {
            int a = i + o.di, c = j + o.dj;
            if (a < 0 || c < 0 || a >= _nx || c >= _ny) continue;
            var q = _nodes[c * _nx + a];
            if (q.Region == 0) continue;
            // Example: neighbour at 10, step 0.4, node at 9.5 and Hi 9.55: the target is min(9.6,
            // 9.55), so the node rises to 9.55, not 9.6.
            double cap = Math.Min(q.Zp - o.l, nd.Hi);
            if (cap > nd.Zp) nd.Zp = cap;
        }
    }

    /// <summary>
    /// Every inside node first takes its plan elevation. Only nodes within the widest band plus 2
    /// cells plus 1 m are retested against the band width at their own position.
    /// </summary>
    private void RasterBand() {
        double wmax = W.Length > 0 ? W.Max() : 0;
        Parallel.For(0, _ny, () => _sIdx.NewQuery(), (j, st, qs) => {
            for (int i = 0; i < _nx; i++) {
                ref var nd = ref _nodes[j * _nx + i];
                if (nd.Region == 0) continue;
                nd.Z = nd.Zp;
                if (nd.DS > wmax + 2 * _r + 1.0) continue;
                var p = new Vec2(_x0 + i * _r, _y0 + j * _r);
                double ds = _sIdx.Blend(p, qs);
                double wV = _sIdx.Value(qs, W);
                nd.W = wV;
                // Written as a negated ≥, so a NaN distance or width also puts the node into the
                // band.
                if (!(ds >= wV)) {
                    nd.Region = 1;
                    nd.Z = Band(ds, _sIdx.Value(qs, SZ), _sIdx.Value(qs, HwS), _sIdx.Value(qs, HsS), _sIdx.Value(qs, WallW), _sIdx.Value(qs, Mr));
                }
            }
            return qs;
        }, qs => { });
    }

    // Scanline crossings with polygon boundary (even-odd). Returns inside intervals.
    private static List<(double, double)> Spans(List<Vec2> poly, double y) {
        // A crossing is counted only when the edge has one end strictly above y and one not, so
        // horizontal edges are skipped and a vertex on the scanline is counted once. Sorted
        // crossings are paired into inside intervals.
        var xs = new List<double>();
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++) {
            var a = poly[j]; var b = poly[i];
            if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
        }
        xs.Sort();
        var r = new List<(double, double)>();
        for (int i = 0; i + 1 < xs.Count; i += 2) r.Add((xs[i], xs[i + 1]));
        return r;
    }
    private static bool InSpans(List<(double, double)> spans, double x) {
        // Strict comparisons: a point exactly on a crossing counts as outside.
        foreach (var s in spans) if (x > s.Item1 && x < s.Item2) return true;
        return false;
    }

    // ---- lines ------------------------------------------------------------

    private void Breaklines() {
        // boundary and building outlines
        var list = new List<Vec3>();
        // The boundary breakline uses the dense samples and repeats the first one to close the
        // ring.
        for (int i = 0; i < S.Length; i++) list.Add(new Vec3(S[i], SZ[i]));
        list.Add(list[0]);
        _res.Breaklines.Add(list);
        foreach (var b in _bld) {
            var l3 = new List<Vec3>();
            for (int i = 0; i < b.Count; i++) l3.Add(new Vec3(b.P[i], b.Z[i]));
            l3.Add(l3[0]);
            _res.Breaklines.Add(l3);
        }

        // Lines along the structures: end of the band, wall top and wall faces.
        AddRayLines(i => Math.Abs(Hsum[i]) >= 0.05, i => W[i], i => Zend[i]);
        AddRayLines(i => HwS[i] >= 0.05, i => 0.01, i => SZ[i] + HwS[i]);
        AddRayLines(i => HwS[i] >= 0.05 && HsS[i] >= 0.05, i => WallW[i], i => SZ[i] + HwS[i]);
        AddRayLines(i => HwS[i] <= -0.05, i => WallW[i] - 0.01, i => SZ[i]);
        AddRayLines(i => HwS[i] <= -0.05 && HsS[i] <= -0.05, i => WallW[i], i => SZ[i] + HwS[i]);

        // Zero lines of the drainage coordinate: valleys
        var field = new double[_nodes.Length];
        // Valleys are traced only over plan nodes; band and outside nodes are NaN.
        for (int i = 0; i < field.Length; i++) field[i] = _nodes[i].Region == 2 ? _nodes[i].VF : double.NaN;
        var q0 = _sIdx.NewQuery(); var bq0 = _bIdx.NewQuery();
        foreach (var pl in Contours.Zero(field, _nx, _ny, _x0, _y0, _r)) {
            var line = new List<Vec3>();
            // Each zero line is thinned to 2 cm, and only points still classified as plan keep
            // their computed elevation.
            foreach (var p in Simplify(pl, 0.02)) {
                if (Eval(p, q0, bq0, false) is { Region: 2 } e) line.Add(new Vec3(p, e.Z));
            }
            // Valleys also feed grating placement.
            if (line.Count >= 2) { _res.Breaklines.Add(line); _res.Valleys.Add(line); }
        }
    }

    // Point at offset c along ray r, or null if outside the site, inside a building
    // or closer to another part of the boundary (with a small tolerance).
    private Vec2? RayPoint(Ray r, double c, SegmentIndex.Query qs) {
        var p = S[r.I] + r.N * (c * r.Scale);
        // Offsets under 2 cm are kept without checks, as the point is on the boundary itself.
        if (c < 0.02) return p;
        if (!Geo.Inside(_bnd.P, p) || InBuilding(p)) return null;
        if (!_sIdx.Nearest(p, qs, out var h)) return null;
        // The tolerance grows with the offset: at c = 5 the point is dropped if another boundary
        // part is nearer than 4.89.
        if (h.D < c - (0.01 + 0.02 * c)) return null;
        return p;
    }

    /// <summary>
    /// Turns each masked run of rays into polylines of points at the given offset, splitting where
    /// consecutive accepted points lie farther apart than max(3, 2.5·offset + 2·_ds).
    /// </summary>
    private void AddRayLines(Func<int, bool> mask, Func<int, double> offset, Func<int, double> z) {
        var runs = RayRuns(mask);
        foreach (var run in runs) {
            var cur = new List<Vec3>();
            var q = _sIdx.NewQuery();
            Vec2? prev = null;
            bool split = false;
            foreach (int r in run.Item1) {
                var ray = _rays[r];
                double c = offset(ray.I);
                var pt = RayPoint(ray, c, q);
                if (pt == null) continue;
                // points far apart start a new line
                if (prev != null && Vec2.Distance(prev.Value, pt.Value) > Math.Max(3, 2.5 * offset(ray.I) + 2 * _ds)) {
                    if (cur.Count >= 2) _res.Breaklines.Add(cur);
                    cur = new List<Vec3>();
                    split = true;
                }
                cur.Add(new Vec3(pt.Value, z(ray.I)));
                prev = pt;
            }
            // Only whole-ring runs that were not split are closed, and only with more than two points.
            if (run.Item2 && !split && cur.Count > 2) cur.Add(cur[0]);
            if (cur.Count >= 2) _res.Breaklines.Add(cur);
        }
    }

    /// <summary>
    /// Groups ray indices into maximal runs whose sample passes the mask. All rays passing give one
    /// run flagged as a whole ring; none passing gives an empty list.
    /// </summary>
    private List<(List<int>, bool)> RayRuns(Func<int, bool> mask) {
        int n = _rays.Count;
        var m = new bool[n];
        for (int i = 0; i < n; i++) m[i] = mask(_rays[i].I);
        var runs = new List<(List<int>, bool)>();
        if (m.All(x => x)) { runs.Add((Enumerable.Range(0, n).ToList(), true)); return runs; }
        if (!m.Any(x => x)) return runs;
        int start = 0;
        while (m[start] || !m[(start + 1) % n]) start = (start + 1) % n;
        // The scan above stops on an unmasked ray followed by a masked one, so the run loop starts
        // exactly at a run start and no run is cut at index 0.
        start = (start + 1) % n; // first ray of a masked run
        List<int> cur = null;
        for (int k = 0; k < n; k++) {
            int ri = (start + k) % n;
            if (m[ri]) (cur ??= new List<int>()).Add(ri);
            else if (cur != null) { runs.Add((cur, false)); cur = null; }
        }
        if (cur != null) runs.Add((cur, false));
        return runs;
    }

    /// <summary>
    /// Douglas–Peucker with an explicit stack: the farthest point beyond tol splits the span, and
    /// endpoints are always kept.
    /// </summary>
    private static List<Vec2> Simplify(List<Vec2> pts, double tol) {
        if (pts.Count < 3) return pts;
        var keep = new bool[pts.Count]; keep[0] = keep[pts.Count - 1] = true;
        var stack = new Stack<(int, int)>();
        stack.Push((0, pts.Count - 1));
        while (stack.Count > 0) {
            var (a, b) = stack.Pop();
            double dmax = 0; int im = -1;
            for (int i = a + 1; i < b; i++) {
                double d = Geo.SegDistance(pts[i], pts[a], pts[b], out _);
                if (d > dmax) { dmax = d; im = i; }
            }
            if (im >= 0 && dmax > tol) { keep[im] = true; stack.Push((a, im)); stack.Push((im, b)); }
        }
        var res = new List<Vec2>();
        for (int i = 0; i < pts.Count; i++) if (keep[i]) res.Add(pts[i]);
        return res;
    }

    // ---- points -----------------------------------------------------------

    private void Points() {
        // Takes every step-th node so that points lie about 1 m apart: with _r 0.33, step is 3.
        int step = Math.Max(1, (int)Math.Round(1.0 / _r));
        // The margin is 0.4·max(_r, 0.5), so 0.2 m for _r ≤ 0.5.
        double margin = 0.4 * Math.Max(_r, 0.5);
        for (int j = 0; j < _ny; j += step)
            for (int i = 0; i < _nx; i += step) {
                ref var nd = ref _nodes[j * _nx + i];
                if (nd.Region != 2) continue;
                // Skips nodes near the band end or a building, and, on the next line, nodes near a
                // valley line, where spot points would sit on a break.
                if (nd.DS - nd.W < margin || nd.DB < margin) continue;
                if (!double.IsNaN(nd.VF) && Math.Abs(nd.VF) < margin) continue;
                _res.Points.Add(new Vec3(_x0 + i * _r, _y0 + j * _r, nd.Z));
            }
    }

    // ---- structures -------------------------------------------------------

    private void Structures() {
        // One query is shared by the two nested loops and StrokeInside, all on this thread.
        var qs = _sIdx.NewQuery();
        // a hatch stroke end counts only inside the site and not closer to another part of the boundary
        bool StrokeInside(Vec2 p, double c) {
            // Slightly looser than RayPoint: the tolerance is 0.02 + 0.03·c.
            if (c < 0.02) return true;
            if (!Geo.Inside(_bnd.P, p) || InBuilding(p)) return false;
            return _sIdx.Nearest(p, qs, out var h) && h.D >= c - (0.02 + 0.03 * c);
        }
        // Wall runs are the ray runs whose wall height reaches MinStructure, fill first and then
        // cut.
        foreach (bool fill in new[] { true, false }) foreach (var run in RayRuns(i => fill ? HwS[i] >= P.MinStructure : HwS[i] <= -P.MinStructure)) {
            var w = new WallRun { Fill = fill, Closed = run.Item2, HMin = double.MaxValue };
            int prevI = -1;
            foreach (int ri in run.Item1) {
                var ray = _rays[ri];
                // A reflex corner has several rays for one sample, so the outer line, heights and
                // tops take each sample once, while the inner line takes every ray.
                if (ray.I != prevI) {
                    w.Outer.Add(S[ray.I]);
                    double a = Math.Abs(HwS[ray.I]);
                    w.Heights.Add(a);
                    // A fill wall top is the boundary raised by the wall height; a cut wall top is
                    // the boundary elevation itself.
                    w.Top.Add(fill ? SZ[ray.I] + a : SZ[ray.I]);
                    w.HMin = Math.Min(w.HMin, a); w.HMax = Math.Max(w.HMax, a);
                    prevI = ray.I;
                }
                var pt = RayPoint(ray, WallW[ray.I], qs);
                if (pt != null) w.Inner.Add(pt.Value);
            }
            if (run.Item2) w.Outer.Add(w.Outer[0]);
            for (int i = 0; i + 1 < w.Outer.Count; i++) w.Length += Vec2.Distance(w.Outer[i], w.Outer[i + 1]);
            if (w.Outer.Count >= 2) _res.Walls.Add(w);
        }
        foreach (bool fill in new[] { true, false }) {
            // In fill the slope's upper edge is its far end, at wall thickness plus Mr·|hs|; in
            // cut it starts at the wall. FootOffset is the other end.
            double TopOffset(int i) => fill ? WallW[i] + Mr[i] * Math.Abs(HsS[i]) : WallW[i];
            double FootOffset(int i) => fill ? WallW[i] : WallW[i] + Mr[i] * Math.Abs(HsS[i]);
            foreach (var run in RayRuns(i => fill ? HsS[i] >= P.MinStructure : HsS[i] <= -P.MinStructure)) {
                var sl = new SlopeRun { Fill = fill, Closed = run.Item2 };
                var order = new List<int>();
                foreach (int ri in run.Item1) {
                    var ray = _rays[ri];
                    double ia = TopOffset(ray.I), ie = FootOffset(ray.I);
                    var pt = RayPoint(ray, ia, qs);
                    var pe = RayPoint(ray, ie, qs);
                    if (pt != null) sl.Top.Add(pt.Value);
                    if (pe != null) sl.Bottom.Add(pe.Value);
                    if (order.Count == 0 || order[order.Count - 1] != ray.I) order.Add(ray.I);
                    sl.HMax = Math.Max(sl.HMax, Math.Abs(HsS[ray.I]));
                }
                // Top and Bottom are closed only when Top has more than two points.
                if (run.Item2 && sl.Top.Count > 2) { sl.Top.Add(sl.Top[0]); sl.Bottom.Add(sl.Bottom[0]); }
                // hatch strokes every HatchStep starting half a step in; full and half strokes alternate
                double runU = 0; double nu = P.HatchStep / 2; int sk = 0;
                // A closed run adds the segment from the last sample back to the first.
                int seg = order.Count + (run.Item2 ? 1 : 0);
                for (int k = 0; k + 1 < seg; k++) {
                    int a = order[k], b = order[(k + 1) % order.Count];
                    double d = Vec2.Distance(S[a], S[b]);
                    sl.Length += d;
                    // Strokes fall at HatchStep/2, 3·HatchStep/2, … along the run's arc, carried
                    // across segments through runU.
                    while (nu <= runU + d + 1e-9) {
                        double u = d > 0 ? (nu - runU) / d : 0;
                        var basePt = S[a] + (S[b] - S[a]) * u;
                        // Direction, stretch and both offsets are interpolated linearly between
                        // the two samples at the stroke's position.
                        var n = (SN[a] * (1 - u) + SN[b] * u).Normalized();
                        double sc = SScale[a] * (1 - u) + SScale[b] * u;
                        double innerA = TopOffset(a) * (1 - u) + TopOffset(b) * u;
                        // Even strokes reach the foot and odd strokes stop halfway.
                        double inner = innerA + (FootOffset(a) * (1 - u) + FootOffset(b) * u - innerA) * (sk % 2 == 0 ? 1 : 0.5);
                        var p1 = basePt + n * (innerA * sc);
                        var p2 = basePt + n * (inner * sc);
                        if (StrokeInside(p1, innerA) && StrokeInside(p2, inner))
                            sl.Strokes.Add((p1, p2));
                        sk++; nu += P.HatchStep;
                    }
                    runU += d;
                }
                if (sl.Top.Count >= 2) _res.Slopes.Add(sl);
            }
        }
    }

    // ---- drainage gratings -------------------------------------------------

    private void Gratings() {
        // Does nothing unless PlaceGratings is set.
        if (!P.PlaceGratings) return;
        // local minima over a 3×3 neighbourhood of plan nodes
        var cand = new List<(int i, int j, double z)>();
        // A plan node is a candidate when no inside neighbour of the 3×3 block is lower, ties
        // allowed, and at least 5 of the 8 neighbours are inside.
        for (int j = 1; j < _ny - 1; j++)
            for (int i = 1; i < _nx - 1; i++) {
                var nd = _nodes[j * _nx + i];
                if (nd.Region != 2) continue;
                int cnt = 0; bool minimal = true;
                for (int dj = -1; dj <= 1 && minimal; dj++)
                    for (int di = -1; di <= 1; di++) {
                        if (di == 0 && dj == 0) continue;
                        var o = _nodes[(j + dj) * _nx + (i + di)];
                        if (o.Region == 0) continue;
                        cnt++;
                        if (o.Z < nd.Z - 1e-9) { minimal = false; break; }
                    }
                if (minimal && cnt >= 5) cand.Add((i, j, nd.Z));
            }
        var keep = new List<Vec3>();
        // Lowest first, so that a kept candidate suppresses higher ones within max(3·_r, 6).
        foreach (var c in cand.OrderBy(k => k.z)) {  // thin to local basins, lowest kept first
            var p = new Vec2(_x0 + c.i * _r, _y0 + c.j * _r);
            if (keep.Any(g => Vec2.Distance(g.XY, p) < Math.Max(3 * _r, 6))) continue;
            keep.Add(new Vec3(p, c.z));
        }
        // along every valley line, fill the gaps between gratings so they are at most GratingSpacing apart
        var q = _sIdx.NewQuery(); var bq = _bIdx.NewQuery();
        // Lines shorter than GratingSpacing are skipped. Existing gratings within max(3·_r, 2) of
        // a line are projected to arc stations, and each gap between stations gets equally spaced
        // extra gratings.
        foreach (var line in _res.Valleys) {
            var arc = new double[line.Count];
            for (int i = 1; i < line.Count; i++) arc[i] = arc[i - 1] + Vec2.Distance(line[i - 1].XY, line[i].XY);
            double tot = arc[line.Count - 1];
            if (tot < P.GratingSpacing) continue;
            // A line whose ends coincide is closed and also gets the gap that wraps from the last
            // station to the first.
            bool closed = Vec2.Distance(line[0].XY, line[line.Count - 1].XY) < 1e-6;
            var near = new List<double>();
            foreach (var g in keep) {
                double best = double.MaxValue, ba = 0;
                for (int i = 0; i + 1 < line.Count; i++) {
                    double d = Geo.SegDistance(g.XY, line[i].XY, line[i + 1].XY, out var u);
                    if (d < best) { best = d; ba = arc[i] + (arc[i + 1] - arc[i]) * u; }
                }
                if (best < Math.Max(3 * _r, 2)) near.Add(ba);
            }
            near.Sort();
            var gaps = new List<(double a, double b)>();
            // Without any grating near the line, the whole line is one gap; an open line with
            // gratings gets no gap before its first or after its last station.
            if (near.Count == 0) gaps.Add((0, tot));
            else {
                for (int i = 0; i + 1 < near.Count; i++) gaps.Add((near[i], near[i + 1]));
                if (closed) gaps.Add((near[near.Count - 1], near[0] + tot));
            }
            foreach (var gap in gaps) {
                double a0 = gap.a, len = gap.b - gap.a;
                // Example: a 25 m gap at spacing 10 gives ceil(2.5) − 1 = 2 gratings, at 8.33 and
                // 16.67.
                int kn = (int)Math.Ceiling(len / P.GratingSpacing) - 1;
                for (int kk = 1; kk <= kn; kk++) {
                    // The modulo maps stations of the wrapping gap back onto the line.
                    double ak = (a0 + len * kk / (kn + 1)) % tot;
                    int idx = 0;
                    while (idx + 1 < line.Count - 1 && arc[idx + 1] < ak) idx++;
                    // Linear interpolation within the segment found by the scan above; a
                    // zero-length segment uses its start.
                    double u = arc[idx + 1] > arc[idx] ? (ak - arc[idx]) / (arc[idx + 1] - arc[idx]) : 0;
                    var p = line[idx].XY + (line[idx + 1].XY - line[idx].XY) * u;
                    var e = Eval(p, q, bq, true);
                    if (e.Region == 2) keep.Add(new Vec3(p, e.Z));
                }
            }
        }
        // one grating per line, at the lowest station, if none lies near it
        foreach (var line in _res.Valleys) {
            // A line with no grating within max(3·_r, 3) of any of its vertices gets one at its
            // lowest vertex.
            if (keep.Any(g => line.Any(v => Vec2.Distance(v.XY, g.XY) < Math.Max(3 * _r, 3)))) continue;
            var best = line.OrderBy(v => v.Z).First();
            keep.Add(best);
        }
        _res.Gratings.AddRange(keep);
        _res.Stats.Gratings = keep.Count;
    }

    // ---- problems & stats --------------------------------------------------

    private void ProblemsAndStats() {
        // Classifies raster cells whose four corners are plan nodes, merges equal neighbouring
        // classes into problem areas, and computes the statistics.
        var stats = _res.Stats;
        double sMin = P.SlopeMin, sMax = P.SlopeMax;

        double[] cellSlope = new double[(_nx - 1) * (_ny - 1)];
        double maxSlopePlan = 0, minSlopePlan = double.MaxValue;
        byte[] prob = new byte[(_nx - 1) * (_ny - 1)]; // 0 ok, 1 steep, 2 flat, 3 water towards a building, 4 steep in a tie-in zone
        for (int j = 0; j < _ny - 1; j++)
            for (int i = 0; i < _nx - 1; i++) {
                var A = _nodes[j * _nx + i]; var B = _nodes[j * _nx + i + 1];
                var C = _nodes[(j + 1) * _nx + i]; var D = _nodes[(j + 1) * _nx + i + 1];
                // Cells touching the band, or within one cell of the band end or a valley, are not
                // judged.
                if (A.Region != 2 || B.Region != 2 || C.Region != 2 || D.Region != 2) continue;
                bool nearValley = false;
                foreach (var nd in new[] { A, B, C, D })
                    if (!double.IsNaN(nd.VF) && Math.Abs(nd.VF) < 1.5 * _r) nearValley = true;
                if (nearValley) continue;
                if (Math.Min(Math.Min(A.DS - A.W, B.DS - B.W), Math.Min(C.DS - C.W, D.DS - D.W)) < _r) continue;
                // The gradient is the average of the two edge differences in each axis divided by
                // the cell size.
                double dzdx = (B.Z + D.Z - (A.Z + C.Z)) / (2 * _r), dzdy = (C.Z + D.Z - (A.Z + B.Z)) / (2 * _r);
                double mag = Math.Sqrt(dzdx * dzdx + dzdy * dzdy);
                // The cell is judged for flatness and direction only when diagonal corners see
                // nearly the same nearest building and boundary directions, so cells across a
                // ridge between features are left out.
                bool dirOk = Vec2.Dot(A.GB, D.GB) >= 0.8 && Vec2.Dot(B.GB, C.GB) >= 0.8
                    && Vec2.Dot(A.GS, D.GS) >= 0.8 && Vec2.Dot(B.GS, C.GS) >= 0.8;
                int ci = j * (_nx - 1) + i; cellSlope[ci] = mag;
                // Cells in the drain zone may be steep on purpose and are excluded from the
                // maximum and from the steep test; tie-in cells are excluded from the maximum
                // only.
                bool inDrainZone = Math.Min(Math.Min(A.DB, B.DB), Math.Min(C.DB, D.DB)) < P.DrainOffset;
                bool structCell = A.Fw > 0 || B.Fw > 0 || C.Fw > 0 || D.Fw > 0;
                if (!inDrainZone && !structCell) maxSlopePlan = Math.Max(maxSlopePlan, mag);
                if (dirOk) minSlopePlan = Math.Min(minSlopePlan, mag);
                // Example threshold: SlopeMax 0.08 gives 0.0829. Steep cells touching a tie-in
                // become kind 4, other steep cells kind 1.
                if (!inDrainZone && mag > sMax * 1.03 + 5e-4) prob[ci] = structCell ? (byte)4 : (byte)1;
                else if (dirOk) {
                    // next to a building the surface rises away from it: water runs to the building
                    var dir = A.GB + B.GB + C.GB + D.GB; var away = dir.Normalized();
                    // Summed GB points away from the building, so a positive gradient along it
                    // means the ground rises away from the building. This is checked only within
                    // max(2·_r, 1) of it and when all four corners share one direction.
                    double mind = Math.Min(Math.Min(A.DB, B.DB), Math.Min(C.DB, D.DB));
                    bool towardBuilding = Vec2.Dot(A.GB, B.GB) >= 0.98 && Vec2.Dot(A.GB, C.GB) >= 0.98
                        && Vec2.Dot(A.GB, D.GB) >= 0.98 && mind < Math.Max(2 * _r, 1)
                        && dzdx * away.X + dzdy * away.Y > 5e-4;
                    if (towardBuilding) prob[ci] = 3;
                    else if (mag < sMin * 0.97 - 1e-4) prob[ci] = 2;
                }
            }
        // Plan slope statistics are written only when some cell contributed a maximum.
        if (maxSlopePlan > 0) { stats.MaxSlope = maxSlopePlan; stats.MinSlope = minSlopePlan == double.MaxValue ? double.NaN : minSlopePlan; }

        // collect connected problem regions
        var seen = new bool[prob.Length];
        int cols = _nx - 1, rows = _ny - 1;
        // Flood fill over 8-connected cells of the same kind. Groups under 3 cells, or under 2 for
        // kind 3, are dropped as noise.
        for (int i0 = 0; i0 < prob.Length; i0++) {
            if (prob[i0] == 0 || seen[i0]) continue;
            byte kind = prob[i0];
            var stack = new Stack<int>(); stack.Push(i0); seen[i0] = true;
            var cells = new List<int>();
            while (stack.Count > 0) {
                int c = stack.Pop(); cells.Add(c);
                int ci = c % cols, cj = c / cols;
                for (int dj = -1; dj <= 1; dj++)
                    for (int di = -1; di <= 1; di++) {
                        int a = ci + di, b = cj + dj;
                        if (a < 0 || b < 0 || a >= cols || b >= rows) continue;
                        int k = b * cols + a;
                        if (!seen[k] && prob[k] == kind) { seen[k] = true; stack.Push(k); }
                    }
            }
            if (cells.Count < (kind == 3 ? 2 : 3)) continue;
            var problem = new Problem {
                Kind = kind switch { 4 => ProblemKind.Forbidden, 2 => ProblemKind.TooFlat, 1 => ProblemKind.TooSteep, _ => ProblemKind.BadDirection }
            };
            // Cell slopes, printed ×1000 as ‰.
            double jx = 0, jy = 0, maxSlope = 0, minSlope = double.MaxValue;
            // The marker is the mean of the cell centres, and the slope range covers the group's
            // cells.
            foreach (int c in cells) {
                int ci = c % cols, cj = c / cols;
                jx += _x0 + (ci + 0.5) * _r; jy += _y0 + (cj + 0.5) * _r;
                maxSlope = Math.Max(maxSlope, cellSlope[c]); minSlope = Math.Min(minSlope, cellSlope[c]);
            }
            problem.At = new Vec2(jx / cells.Count, jy / cells.Count);
            // Cells of each row are merged into horizontal runs; the int.MaxValue sentinel flushes
            // the last run.
            foreach (var grp in cells.GroupBy(k => k / cols)) {
                var xs = grp.Select(k => k % cols).OrderBy(x => x).ToList();
                int a = xs[0], b = xs[0];
                foreach (int x in xs.Skip(1).Concat(new[] { int.MaxValue })) {
                    if (x == b + 1) { b = x; continue; }
                    problem.Cells.Add((new Vec2(_x0 + a * _r, _y0 + grp.Key * _r), new Vec2(_x0 + (b + 1) * _r, _y0 + (grp.Key + 1) * _r)));
                    a = b = x;
                }
            }
            problem.Message = problem.Kind switch {
                ProblemKind.TooSteep => $"Уклон до {maxSlope * 1000:0.#} ‰ — больше максимального",
                ProblemKind.TooFlat => $"Уклон {minSlope * 1000:0.#} ‰ — меньше минимального",
                ProblemKind.Forbidden => $"Участок без откосов: сопряжение с отметками границы, уклон до {maxSlope * 1000:0.#} ‰",
                _ => "Поверхность у здания не понижается от него — вода пойдёт к зданию",
            };
            _res.Problems.Add(problem);
        }

        // Each run of squeezed samples becomes one NoRoom problem drawn along the boundary
        // samples, with its marker at the middle point.
        foreach (var nr in RayRuns(i => Narrow[i])) {
            var p = new Problem { Kind = ProblemKind.NoRoom, Message = "Не хватает места на откос — откос укорочен, перепад взят стенкой" };
            int prev = -1;
            foreach (int ri in nr.Item1) {
                int vi = _rays[ri].I;
                if (vi == prev) continue;
                p.Line.Add(S[vi]); prev = vi;
            }
            p.At = p.Line[p.Line.Count / 2];
            _res.Problems.Add(p);
        }

        // stats
        int n = S.Length;
        // A segment adds to the fill or cut length only when both of its ends reach MinStructure;
        // the maxima use the start sample.
        for (int i = 0; i < n; i++) {
            double segA = Vec2.Distance(S[i], S[(i + 1) % n]);
            double hNext = Hsum[(i + 1) % n];
            double hCur = Hsum[i];
            if (hCur >= P.MinStructure) { stats.MaxFill = Math.Max(stats.MaxFill, hCur); if (hNext >= P.MinStructure) stats.FillLength += segA; }
            if (hCur <= -P.MinStructure) { stats.MaxCut = Math.Max(stats.MaxCut, -hCur); if (hNext <= -P.MinStructure) stats.CutLength += segA; }
            stats.MaxWall = Math.Max(stats.MaxWall, Math.Abs(HwS[i]));
        }
        foreach (var w in _res.Walls) {
            stats.WallLength += w.Length; if (w.Fill) stats.FillWallLength += w.Length; else stats.CutWallLength += w.Length;
        }
        stats.BoundaryLength = _perimeter;
        // The area is the site area minus the building footprints.
        stats.Area = Math.Abs(Geo.SignedArea(_bnd.P)) - _bld.Sum(b => Math.Abs(Geo.SignedArea(b.P)));
    }
}
}
