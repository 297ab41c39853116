using System;
using System.Collections.Generic;

namespace Grading.Core {

internal static class Contours {
    /// <summary>
    /// Zero lines of a node field by marching squares: node (i, j) at (x0 + i·r, y0 + j·r), value
    /// at j·nx + i, NaN for none. Cells with a NaN corner are skipped. Pieces are joined into
    /// polylines; a closed one repeats its first point at its end.
    /// </summary>
    public static List<List<Vec2>> Zero(double[] f, int nx, int ny, double x0, double y0, double r) {
        // Crossing points are keyed by grid edge: 2·node for the edge to the right, 2·node + 1
        // for the edge upwards.
        var pts = new Dictionary<long, Vec2>();
        var segs = new List<(long a, long b)>();
        var at = new Dictionary<long, List<int>>();
        long Edge(int i, int j, bool up) {
            long key = 2L * (j * (long)nx + i) + (up ? 1 : 0);
            if (!pts.ContainsKey(key)) {
                int i2 = up ? i : i + 1, j2 = up ? j + 1 : j;
                double fa = f[j * nx + i], fb = f[j2 * nx + i2], t = fa / (fa - fb);
                pts[key] = new Vec2(x0 + (i + (i2 - i) * t) * r, y0 + (j + (j2 - j) * t) * r);
            }
            return key;
        }
        void Seg(long a, long b) {
            segs.Add((a, b));
            foreach (var e in new[] { a, b }) {
                if (!at.TryGetValue(e, out var l)) at[e] = l = new List<int>();
                l.Add(segs.Count - 1);
            }
        }
        for (int j = 0; j + 1 < ny; j++)
            for (int i = 0; i + 1 < nx; i++) {
                // Corners counter-clockwise from the lower left; edges bottom, right, top, left.
                double v0 = f[j * nx + i], v1 = f[j * nx + i + 1], v2 = f[(j + 1) * nx + i + 1], v3 = f[(j + 1) * nx + i];
                if (double.IsNaN(v0) || double.IsNaN(v1) || double.IsNaN(v2) || double.IsNaN(v3)) continue;
                int code = (v0 > 0 ? 1 : 0) | (v1 > 0 ? 2 : 0) | (v2 > 0 ? 4 : 0) | (v3 > 0 ? 8 : 0);
                if (code == 0 || code == 15) continue;
                long E(int k) => k switch { 0 => Edge(i, j, false), 1 => Edge(i + 1, j, true), 2 => Edge(i, j + 1, false), _ => Edge(i, j, true) };
                if (code == 5 || code == 10) {
                    // Saddle: the centre value decides which pair of corners is joined.
                    bool centre = (v0 + v1 + v2 + v3) / 4 > 0;
                    if ((code == 5) == centre) { Seg(E(0), E(1)); Seg(E(2), E(3)); }
                    else { Seg(E(3), E(0)); Seg(E(1), E(2)); }
                    continue;
                }
                // Otherwise exactly two edges have ends on opposite sides.
                bool[] side = { v0 > 0, v1 > 0, v2 > 0, v3 > 0 };
                long first = -1;
                for (int k = 0; k < 4; k++) {
                    if (side[k] == side[(k + 1) % 4]) continue;
                    if (first < 0) first = E(k); else Seg(first, E(k));
                }
            }

        var used = new bool[segs.Count];
        var lines = new List<List<Vec2>>();
        // Next unused piece at edge e, marking it used, and the piece's other end.
        long Step(long e) {
            foreach (int s in at[e]) {
                if (used[s]) continue;
                used[s] = true;
                return segs[s].a == e ? segs[s].b : segs[s].a;
            }
            return -1;
        }
        for (int s0 = 0; s0 < segs.Count; s0++) {
            if (used[s0]) continue;
            used[s0] = true;
            var chain = new List<long> { segs[s0].a, segs[s0].b };
            for (long e = Step(chain[chain.Count - 1]); e >= 0; e = Step(e)) chain.Add(e);
            // A loop comes back to its first edge; an open line is extended from its start too.
            if (chain[chain.Count - 1] != chain[0]) {
                var back = new List<long>();
                for (long e = Step(chain[0]); e >= 0; e = Step(e)) back.Add(e);
                back.Reverse();
                back.AddRange(chain);
                chain = back;
            }
            var line = new List<Vec2>(chain.Count);
            foreach (long e in chain) line.Add(pts[e]);
            lines.Add(line);
        }
        return lines;
    }
}
}
