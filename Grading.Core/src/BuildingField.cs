using System;
using System.Collections.Generic;

namespace Grading.Core {

/// <summary>
/// Distances from a point to the building outlines, with the outline elevation at the nearest
/// point and a proximity weight per building.
/// </summary>
internal sealed class BuildingField {
    public double Smin, Smax, Drain;
    private readonly List<Line3> _b = new List<Line3>();

    /// <summary>
    /// Per building: distance (NaN where it has no say), elevation at its nearest point and
    /// weight. NearestK and Nearest give the nearest building and the nearest point on it.
    /// </summary>
    public sealed class Query {
        public double[] D, Z, W;
        public int NearestK;
        public Vec2 Nearest;
    }

    public void Add(Line3 outline) => _b.Add(outline);

    public Query NewQuery() => new Query { D = new double[_b.Count], Z = new double[_b.Count], W = new double[_b.Count] };

    /// <summary>Fills q for p; returns the nearest building's distance and its elevation there.</summary>
    public double Eval(Vec2 p, Query q, out double zb) {
        double dn = double.MaxValue;
        q.NearestK = -1;
        for (int k = 0; k < _b.Count; k++) {
            var l = _b[k];
            int n = l.Count;
            double best = double.MaxValue, z = 0; Vec2 at = default;
            for (int i = 0; i < n; i++) {
                int i1 = (i + 1) % n;
                double d = Geo.SegDistance(p, l.P[i], l.P[i1], out double u);
                if (d < best) { best = d; z = l.Z[i] + (l.Z[i1] - l.Z[i]) * u; at = l.P[i] + (l.P[i1] - l.P[i]) * u; }
            }
            q.D[k] = best; q.Z[k] = z;
            if (best < dn) { dn = best; q.NearestK = k; q.Nearest = at; }
        }
        // A building has a say within reach beyond the nearest one: the run over which the fall
        // of a drain band (1 m at least) at SlopeMax is taken up at SlopeMin (3 m, 80 ‰, 5 ‰
        // give 48 m), and never less than a metre past the drain band, so every building whose
        // drain cap applies keeps its say. Its weight fades to zero at that limit, so the blend
        // stays continuous.
        double reach = Math.Max(Drain + 1, Math.Max(Drain, 1) * Smax / Smin);
        for (int k = 0; k < _b.Count; k++) {
            double x = (q.D[k] - dn) / reach;
            if (x >= 1) { q.D[k] = double.NaN; q.W[k] = 0; continue; }
            double dd = Math.Max(q.D[k], 0.01);
            q.W[k] = (1 - x) * (1 - x) / (dd * dd);
        }
        zb = q.NearestK >= 0 ? q.Z[q.NearestK] : double.NaN;
        return q.NearestK >= 0 ? dn : double.NaN;
    }
}
}
