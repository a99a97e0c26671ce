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

        // Cut ears; after a full round without one, the next convex corner is cut anyway so that
        // broken input still ends.
        int i = 0, stall = 0;
        while (p.Count > 3 && stall <= 2 * p.Count)
        {
            int k = p.Count;
            i %= k;
            int a = p[(i + k - 1) % k], b = p[i], d = p[(i + 1) % k];
            double cr = Area(c, a, b, d);
            if (cr == 0 || cr > 0 && (stall >= k || IsEar(c, p, a, b, d)))
            {
                if (cr > 0) { tris.Add(a); tris.Add(b); tris.Add(d); }
                p.RemoveAt(i);
                stall = 0;
            }
            else { i++; stall++; }
        }
        if (p.Count == 3 && Area(c, p[0], p[1], p[2]) > 0) tris.AddRange(p);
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
    /// Joins a hole to the ring at the nearest ring vertex to the right of the hole's rightmost
    /// vertex that lies in the ring's inner angle and whose bridge crosses no edge.
    /// </summary>
    static void Bridge(List<double> c, List<int> p, List<int> h)
    {
        int m = 0;
        for (int i = 1; i < h.Count; i++) if (X(c, h[i]) > X(c, h[m])) m = i;
        int mv = h[m];
        double mx = X(c, mv), my = Y(c, mv);
        var order = new List<int>(p.Count);
        for (int j = 0; j < p.Count; j++) order.Add(j);
        order.Sort((a, b) => Dist2(c, p[a], mx, my).CompareTo(Dist2(c, p[b], mx, my)));
        // Degenerate input with no such vertex takes the nearest one.
        int f = order.FindIndex(j => X(c, p[j]) >= mx && InAngle(c, p, j, mv) && !Crosses(c, p, mv, p[j]));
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
            if (Same(c, a, u) || Same(c, a, v) || Same(c, b, u) || Same(c, b, v)) continue;
            if (Math.Sign(Area(c, u, v, a)) * Math.Sign(Area(c, u, v, b)) < 0
                && Math.Sign(Area(c, a, b, u)) * Math.Sign(Area(c, a, b, v)) < 0) return true;
        }
        return false;
    }

    /// <summary>No other ring vertex lies in or on the triangle a, b, d (copies of its corners aside).</summary>
    static bool IsEar(List<double> c, List<int> p, int a, int b, int d)
    {
        double x0 = Math.Min(X(c, a), Math.Min(X(c, b), X(c, d))), x1 = Math.Max(X(c, a), Math.Max(X(c, b), X(c, d)));
        double y0 = Math.Min(Y(c, a), Math.Min(Y(c, b), Y(c, d))), y1 = Math.Max(Y(c, a), Math.Max(Y(c, b), Y(c, d)));
        foreach (int q in p)
        {
            if (X(c, q) < x0 || X(c, q) > x1 || Y(c, q) < y0 || Y(c, q) > y1 || Same(c, q, a) || Same(c, q, b) || Same(c, q, d)) continue;
            if (Area(c, a, b, q) >= 0 && Area(c, b, d, q) >= 0 && Area(c, d, a, q) >= 0) return false;
        }
        return true;
    }

    static double Dist2(List<double> c, int i, double x, double y) => (X(c, i) - x) * (X(c, i) - x) + (Y(c, i) - y) * (Y(c, i) - y);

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
