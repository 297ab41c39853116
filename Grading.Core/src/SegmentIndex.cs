using System;
using System.Collections.Generic;

namespace Grading.Core {

/// <summary>
/// Segments a→b carrying the sample indices i, j of their ends, in a uniform grid. A query
/// takes a first distance from the occupied cell nearest to the point's cell, then visits the
/// cells out to that distance (BlendK times it for Blend), skipping the rings known empty, so
/// the nearest is proven also far from the line.
/// </summary>
internal sealed class SegmentIndex {
    public struct Seg { public Vec2 A, B; public int I, J, Tag; }
    /// <summary>Segment, distance to it, parameter of the nearest point and blend weight.</summary>
    public struct Hit { public int Seg; public double D, T, W; }

    /// <summary>Per-thread scratch.</summary>
    public sealed class Query {
        public readonly List<Hit> Hits = new List<Hit>();
        internal readonly List<Hit> Cand = new List<Hit>();
        internal int[] Mark;
        internal int Stamp;
    }

    public double BlendK = 1.5;

    private readonly List<Seg> _segs = new List<Seg>();
    private double _c, _x0, _y0;
    private int _nx, _ny;
    private int[] _start, _items;   // segments of cell k: _items[_start[k] .. _start[k + 1])
    private int[] _empty;           // rings (Chebyshev) from a cell to the nearest occupied cell
    private int[] _seed;            // that occupied cell
    private int[] _occ;             // per row, occupied cells left of column i: _occ[j * (_nx + 1) + i]

    public Seg this[int k] => _segs[k];

    public void Add(Vec2 a, Vec2 b, int i, int j, int tag) => _segs.Add(new Seg { A = a, B = b, I = i, J = j, Tag = tag });

    public void Build(double cell) {
        _c = cell;
        if (_segs.Count == 0) return;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var s in _segs) {
            minX = Math.Min(minX, Math.Min(s.A.X, s.B.X)); maxX = Math.Max(maxX, Math.Max(s.A.X, s.B.X));
            minY = Math.Min(minY, Math.Min(s.A.Y, s.B.Y)); maxY = Math.Max(maxY, Math.Max(s.A.Y, s.B.Y));
        }
        _x0 = minX; _y0 = minY;
        _nx = (int)Math.Floor((maxX - minX) / cell) + 1;
        _ny = (int)Math.Floor((maxY - minY) / cell) + 1;
        int nc = _nx * _ny;
        // Each segment goes into every cell its bounding box touches: count, then fill.
        var count = new int[nc + 1];
        ForCells((k, c) => count[c]++);
        _start = new int[nc + 1];
        for (int c = 0; c < nc; c++) _start[c + 1] = _start[c] + count[c];
        _items = new int[_start[nc]];
        var fill = (int[])_start.Clone();
        ForCells((k, c) => _items[fill[c]++] = k);

        _occ = new int[(_nx + 1) * _ny];
        for (int j = 0; j < _ny; j++)
            for (int i = 0; i < _nx; i++)
                _occ[j * (_nx + 1) + i + 1] = _occ[j * (_nx + 1) + i] + (_start[j * _nx + i + 1] > _start[j * _nx + i] ? 1 : 0);

        // Chessboard distance transform in two sweeps, carrying the occupied cell reached.
        _empty = new int[nc]; _seed = new int[nc];
        for (int c = 0; c < nc; c++) { _empty[c] = _start[c + 1] > _start[c] ? 0 : int.MaxValue / 2; _seed[c] = c; }
        void From(int c, int i, int j) {
            if (i < 0 || j < 0 || i >= _nx || j >= _ny) return;
            int o = j * _nx + i;
            if (_empty[o] + 1 < _empty[c]) { _empty[c] = _empty[o] + 1; _seed[c] = _seed[o]; }
        }
        for (int j = 0; j < _ny; j++)
            for (int i = 0; i < _nx; i++) {
                int c = j * _nx + i;
                From(c, i - 1, j); From(c, i - 1, j - 1); From(c, i, j - 1); From(c, i + 1, j - 1);
            }
        for (int j = _ny - 1; j >= 0; j--)
            for (int i = _nx - 1; i >= 0; i--) {
                int c = j * _nx + i;
                From(c, i + 1, j); From(c, i + 1, j + 1); From(c, i, j + 1); From(c, i - 1, j + 1);
            }
    }

    private void ForCells(Action<int, int> f) {
        for (int k = 0; k < _segs.Count; k++) {
            var s = _segs[k];
            int i0 = Cell(Math.Min(s.A.X, s.B.X) - _x0, _nx), i1 = Cell(Math.Max(s.A.X, s.B.X) - _x0, _nx);
            int j0 = Cell(Math.Min(s.A.Y, s.B.Y) - _y0, _ny), j1 = Cell(Math.Max(s.A.Y, s.B.Y) - _y0, _ny);
            for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++) f(k, j * _nx + i);
        }
    }
    private int Cell(double d, int n) => Math.Max(0, Math.Min(n - 1, (int)Math.Floor(d / _c)));

    public Query NewQuery() => new Query { Mark = new int[_segs.Count] };

    /// <summary>Nearest segment to p; false only for an empty index.</summary>
    public bool Nearest(Vec2 p, Query q, out Hit hit) {
        hit = Search(p, q, 1, false);
        return hit.Seg >= 0;
    }

    /// <summary>
    /// Distance from p to the line. Leaves in q.Hits every segment within BlendK times that
    /// distance, weighted from 1 at the nearest down to 0 at the limit, so values blended from
    /// them change smoothly where the nearest segment switches.
    /// </summary>
    public double Blend(Vec2 p, Query q) {
        var best = Search(p, q, BlendK, true);
        q.Hits.Clear();
        if (best.Seg < 0) return double.NaN;
        double d = best.D, span = (BlendK - 1) * d + 1e-9;
        foreach (var h in q.Cand) {
            double x = (h.D - d) / span;
            if (x >= 1) continue;
            var w = h; w.W = (1 - x) * (1 - x);
            q.Hits.Add(w);
        }
        return d;
    }

    /// <summary>Weighted mean over the last Blend's hits of perSample, interpolated along each hit.</summary>
    public double Value(Query q, double[] perSample) {
        double sw = 0, sv = 0;
        foreach (var h in q.Hits) {
            var s = _segs[h.Seg];
            sw += h.W; sv += h.W * (perSample[s.I] * (1 - h.T) + perSample[s.J] * h.T);
        }
        return sv / sw;
    }

    // Visits cells in bands of growing radius R (cells whose nearest point lies within R of p)
    // until R reaches k times the best distance; rows are cut into the part beyond the last band. With collect, keeps in q.Cand the segments
    // within k times the best distance found so far.
    private Hit Search(Vec2 p, Query q, double k, bool collect) {
        var best = new Hit { Seg = -1, D = double.MaxValue };
        q.Cand.Clear();
        if (_segs.Count == 0) return best;
        if (++q.Stamp == int.MaxValue) { Array.Clear(q.Mark, 0, q.Mark.Length); q.Stamp = 1; }
        double gx1 = _x0 + _nx * _c, gy1 = _y0 + _ny * _c;
        double ox = Math.Max(0, Math.Max(_x0 - p.X, p.X - gx1)), oy = Math.Max(0, Math.Max(_y0 - p.Y, p.Y - gy1));
        double rMax = Math.Sqrt(Math.Pow(Math.Max(p.X - _x0, gx1 - p.X), 2) + Math.Pow(Math.Max(p.Y - _y0, gy1 - p.Y), 2));
        // Radius known to hold no segment: cells nearer than the nearest occupied ring, or the
        // whole gap to the grid for points outside it. Kept a little short against rounding.
        int ci = Math.Max(0, Math.Min(_nx - 1, (int)Math.Floor((p.X - _x0) / _c)));
        int cj = Math.Max(0, Math.Min(_ny - 1, (int)Math.Floor((p.Y - _y0) / _c)));
        double r0 = -1;
        if (ox == 0 && oy == 0) {
            int e = _empty[cj * _nx + ci];
            if (e >= 2) r0 = (e - 1.01) * _c;
        } else r0 = Math.Sqrt(ox * ox + oy * oy) - 0.01 * _c;
        // The nearest occupied cell to p's cell gives a first bound, so one band usually settles
        // the nearest.
        int sc = _seed[cj * _nx + ci];
        Cells(p, q, k, collect, ref best, sc / _nx, 0, sc % _nx, sc % _nx);

        while (true) {
            double r1 = Math.Max(r0 < 0 ? _c : r0 + _c, k * best.D + 1e-9);
            int j0 = Math.Max(0, (int)Math.Ceiling((p.Y - r1 - _y0) / _c - 1)), j1 = Math.Min(_ny - 1, (int)Math.Floor((p.Y + r1 - _y0) / _c));
            for (int j = j0; j <= j1; j++) {
                double dy = Math.Max(0, Math.Max(_y0 + j * _c - p.Y, p.Y - (_y0 + (j + 1) * _c)));
                if (dy > r1) continue;
                Span(p.X, Math.Sqrt(r1 * r1 - dy * dy), out int a1, out int b1);
                a1 = Math.Max(0, a1); b1 = Math.Min(_nx - 1, b1);
                if (r0 >= dy) {
                    // The inner part was done in earlier bands: the left and the right remainder.
                    Span(p.X, Math.Sqrt(r0 * r0 - dy * dy), out int a0, out int b0);
                    Cells(p, q, k, collect, ref best, j, dy, a1, Math.Min(b1, a0 - 1));
                    Cells(p, q, k, collect, ref best, j, dy, Math.Max(a1, b0 + 1), b1);
                } else Cells(p, q, k, collect, ref best, j, dy, a1, b1);
            }
            r0 = r1;
            if (r0 >= k * best.D + 1e-9 || r0 >= rMax) break;
        }
        return best;
    }

    // Segments of the cells a..b of row j (dy from p); cells beyond k times the best distance
    // so far are passed over.
    private void Cells(Vec2 p, Query q, double k, bool collect, ref Hit best, int j, double dy, int a, int b) {
        int row = j * (_nx + 1);
        if (a > b || _occ[row + b + 1] == _occ[row + a]) return;
        for (int i = a; i <= b; i++) {
            int c = j * _nx + i;
            if (_start[c + 1] == _start[c]) continue;
            double dx = Math.Max(0, Math.Max(_x0 + i * _c - p.X, p.X - (_x0 + (i + 1) * _c))), lim = k * best.D + 1e-9;
            if (dx * dx + dy * dy > lim * lim) continue;
            for (int t = _start[c]; t < _start[c + 1]; t++) {
                int sgi = _items[t];
                if (q.Mark[sgi] == q.Stamp) continue;
                q.Mark[sgi] = q.Stamp;
                var s = _segs[sgi];
                double d = Geo.SegDistance(p, s.A, s.B, out double u);
                if (d < best.D) best = new Hit { Seg = sgi, D = d, T = u };
                if (collect && d <= k * best.D + 1e-9) q.Cand.Add(new Hit { Seg = sgi, D = d, T = u });
            }
        }
    }

    // Columns of the cells meeting [x − w, x + w].
    private void Span(double x, double w, out int a, out int b) {
        a = (int)Math.Ceiling((x - w - _x0) / _c - 1);
        b = (int)Math.Floor((x + w - _x0) / _c);
    }
}
}
