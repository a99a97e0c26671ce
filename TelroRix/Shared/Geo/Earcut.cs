using System;
using System.Collections.Generic;

namespace TelroRix.Shared.Geo;

/// <summary>
/// Ear-clipping triangulation of a polygon with holes. Coordinates come as flat x,y pairs; each
/// entry of holeIndices is the first vertex of a hole (null for none). Every hole is first joined
/// to the outer ring by a bridge to a vertex it can see; then ears are cut off one by one.
/// Returns vertex indices, three per triangle.
/// </summary>
public static class Earcut
{
    public static List<int> Triangulate(List<double> coords, List<int> holeIndices)
    {
        var c = coords;
        int n = c.Count / 2;
        var tris = new List<int>();
        var p = Ring(c, 0, holeIndices?.Count > 0 ? holeIndices[0] : n, true);
        if (p.Count < 3) return tris;
        var holes = new List<List<int>>();
        for (int h = 0; holeIndices != null && h < holeIndices.Count; h++)
        {
            var r = Ring(c, holeIndices[h], h + 1 < holeIndices.Count ? holeIndices[h + 1] : n, false);
            if (r.Count >= 3) holes.Add(r);
        }
        // Hål med störst x först: bryggan åt höger korsar då inget hål som ännu inte är infogat.
        holes.Sort((a, b) => MaxX(c, b).CompareTo(MaxX(c, a)));
        foreach (var h in holes) Bridge(c, p, h);

        // Cut ears around the ring, kept as links between its positions; after a full round
        // without an ear the next convex corner is cut anyway, so broken input still ends.
        int m = p.Count, cur = 0, left = m, stall = 0;
        var prev = new int[m];
        var next = new int[m];
        for (int j = 0; j < m; j++) { prev[j] = (j + m - 1) % m; next[j] = (j + 1) % m; }
        var grid = new Grid(c, p, prev, next);
        // A corner the ring passes twice (a bridge end) is kept even when straight: another part hangs on it.
        var seen = new int[n];
        foreach (int v in p) seen[v]++;
        while (left > 3 && stall <= 2 * left)
        {
            int a = prev[cur], d = next[cur];
            double cr = Area(c, p[a], p[cur], p[d]);
            if (cr == 0 && seen[p[cur]] == 1 || cr > 0 && (stall >= left || grid.IsEar(a, cur, d)))
            {
                if (cr > 0) { tris.Add(p[a]); tris.Add(p[cur]); tris.Add(p[d]); }
                next[a] = d;
                prev[d] = a;
                grid.Gone[cur] = true;
                left--;
                stall = 0;
            }
            else stall++;
            cur = d;
        }
        if (left == 3 && Area(c, p[prev[cur]], p[cur], p[next[cur]]) > 0) { tris.Add(p[prev[cur]]); tris.Add(p[cur]); tris.Add(p[next[cur]]); }
        return tris;
    }

    /// <summary>Vertex indices from..to-1, without a repeated closing point, wound anticlockwise (outer) or clockwise (hole).</summary>
    static List<int> Ring(List<double> c, int from, int to, bool ccw)
    {
        var r = new List<int>();
        for (int i = from; i < to; i++) r.Add(i);
        if (r.Count > 1 && Same(c, r[0], r[^1])) r.RemoveAt(r.Count - 1);
        double a = 0;
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) a += X(c, r[j]) * Y(c, r[i]) - X(c, r[i]) * Y(c, r[j]);
        if (a > 0 != ccw) r.Reverse();
        return r;
    }

    /// <summary>
    /// Joins a hole to the ring at the nearest ring vertex right of the hole's rightmost vertex
    /// that lies in the ring's inner angle and whose bridge crosses no edge.
    /// </summary>
    static void Bridge(List<double> c, List<int> p, List<int> h)
    {
        int m = 0;
        for (int i = 1; i < h.Count; i++) if (X(c, h[i]) > X(c, h[m])) m = i;
        int mv = h[m];
        double mx = X(c, mv), my = Y(c, mv);
        var order = new int[p.Count];
        var dist = new double[p.Count];
        for (int j = 0; j < p.Count; j++) (order[j], dist[j]) = (j, (X(c, p[j]) - mx) * (X(c, p[j]) - mx) + (Y(c, p[j]) - my) * (Y(c, p[j]) - my));
        Array.Sort(dist, order);
        // Degenerate input with no such vertex takes the nearest one.
        int f = Array.FindIndex(order, j => X(c, p[j]) > mx && InAngle(c, p, j, mv) && !Crosses(c, p, mv, p[j]));
        int best = order[Math.Max(f, 0)];
        var join = new List<int>(h.Count + 2);
        for (int k = 0; k <= h.Count; k++) join.Add(h[(m + k) % h.Count]);
        join.Add(p[best]);
        p.InsertRange(best + 1, join);
    }

    /// <summary>True if vertex v lies inside the ring's angle at position j.</summary>
    static bool InAngle(List<double> c, List<int> p, int j, int v)
    {
        int a = p[(j + p.Count - 1) % p.Count], b = p[j], d = p[(j + 1) % p.Count];
        bool l1 = Area(c, a, b, v) > 0, l2 = Area(c, b, d, v) > 0;
        return Area(c, a, b, d) >= 0 ? l1 && l2 : l1 || l2;
    }

    /// <summary>True if segment u–v properly crosses an edge of the ring that does not touch u or v.</summary>
    static bool Crosses(List<double> c, List<int> p, int u, int v)
    {
        for (int k = 0; k < p.Count; k++)
        {
            int a = p[k], b = p[(k + 1) % p.Count];
            if (Math.Max(X(c, a), X(c, b)) < Math.Min(X(c, u), X(c, v)) || Math.Min(X(c, a), X(c, b)) > Math.Max(X(c, u), X(c, v))
                || Math.Max(Y(c, a), Y(c, b)) < Math.Min(Y(c, u), Y(c, v)) || Math.Min(Y(c, a), Y(c, b)) > Math.Max(Y(c, u), Y(c, v))
                || Same(c, a, u) || Same(c, a, v) || Same(c, b, u) || Same(c, b, v)) continue;
            if (Math.Sign(Area(c, u, v, a)) * Math.Sign(Area(c, u, v, b)) < 0
                && Math.Sign(Area(c, a, b, u)) * Math.Sign(Area(c, a, b, v)) < 0) return true;
        }
        return false;
    }

    /// <summary>The ring's positions by square cell, so that an ear is only tested against those near it.</summary>
    sealed class Grid
    {
        readonly List<double> _c;
        readonly List<int> _p;
        readonly int[] _prev, _next;
        readonly List<int>[] _cells;
        readonly double _x0, _y0, _size;
        readonly int _w;
        public readonly bool[] Gone;

        public Grid(List<double> c, List<int> p, int[] prev, int[] next)
        {
            (_c, _p, _prev, _next, Gone) = (c, p, prev, next, new bool[p.Count]);
            double x1 = double.MinValue, y1 = double.MinValue;
            _x0 = _y0 = double.MaxValue;
            foreach (int v in p) { _x0 = Math.Min(_x0, X(c, v)); _y0 = Math.Min(_y0, Y(c, v)); x1 = Math.Max(x1, X(c, v)); y1 = Math.Max(y1, Y(c, v)); }
            _w = (int)Math.Sqrt(p.Count) + 1;
            _size = Math.Max(x1 - _x0, y1 - _y0) / _w + 1e-9;
            _cells = new List<int>[_w * _w];
            for (int j = 0; j < p.Count; j++) (_cells[Cell(Y(c, p[j]), _y0) * _w + Cell(X(c, p[j]), _x0)] ??= new List<int>()).Add(j);
        }

        int Cell(double v, double v0) => Math.Clamp((int)((v - v0) / _size), 0, _w - 1);

        /// <summary>
        /// No other reflex corner of the ring lies in or on the triangle a, b, d (copies of a
        /// aside); only a reflex corner can reach into an ear.
        /// </summary>
        public bool IsEar(int a, int b, int d)
        {
            int va = _p[a], vb = _p[b], vd = _p[d];
            double x0 = Math.Min(X(_c, va), Math.Min(X(_c, vb), X(_c, vd))), x1 = Math.Max(X(_c, va), Math.Max(X(_c, vb), X(_c, vd)));
            double y0 = Math.Min(Y(_c, va), Math.Min(Y(_c, vb), Y(_c, vd))), y1 = Math.Max(Y(_c, va), Math.Max(Y(_c, vb), Y(_c, vd)));
            for (int row = Cell(y0, _y0); row <= Cell(y1, _y0); row++)
                for (int col = Cell(x0, _x0); col <= Cell(x1, _x0); col++)
                    foreach (int j in _cells[row * _w + col] ?? new List<int>())
                    {
                        int q = _p[j];
                        if (Gone[j] || j == a || j == b || j == d || X(_c, q) < x0 || X(_c, q) > x1 || Y(_c, q) < y0 || Y(_c, q) > y1
                            || Same(_c, q, va) || Area(_c, _p[_prev[j]], q, _p[_next[j]]) > 0) continue;
                        if (Area(_c, va, vb, q) >= 0 && Area(_c, vb, vd, q) >= 0 && Area(_c, vd, va, q) >= 0) return false;
                    }
            return true;
        }
    }

    static double MaxX(List<double> c, List<int> r)
    {
        double m = double.MinValue;
        foreach (int i in r) m = Math.Max(m, X(c, i));
        return m;
    }

    /// <summary>Twice the signed area of a, b, d: positive when they turn anticlockwise.</summary>
    static double Area(List<double> c, int a, int b, int d) =>
        (X(c, b) - X(c, a)) * (Y(c, d) - Y(c, a)) - (Y(c, b) - Y(c, a)) * (X(c, d) - X(c, a));

    static bool Same(List<double> c, int a, int b) => X(c, a) == X(c, b) && Y(c, a) == Y(c, b);
    static double X(List<double> c, int i) => c[2 * i];
    static double Y(List<double> c, int i) => c[2 * i + 1];
}
