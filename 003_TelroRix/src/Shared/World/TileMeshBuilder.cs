using System;
using System.Collections.Generic;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World;

/// <summary>Bygger världens meshar ur kartkakor.</summary>
public static class TileMeshBuilder
{
    /// <summary>
    /// Klipper en ring mot kakans kvadrat [0, extent]² (Sutherland–Hodgman). Färre än tre
    /// punkter tillbaka betyder att ringen ligger utanför.
    /// </summary>
    public static List<MvtPoint> ClipRingTo(List<MvtPoint> ring, int extent)
    {
        var pts = ring;
        for (int edge = 0; edge < 4 && pts.Count > 0; edge++)
        {
            var outPts = new List<MvtPoint>(pts.Count + 4);
            for (int i = 0; i < pts.Count; i++)
            {
                MvtPoint a = pts[i], b = pts[(i + 1) % pts.Count];
                bool ina = Inside(a, edge, extent), inb = Inside(b, edge, extent);
                if (ina) outPts.Add(a);
                if (ina != inb) outPts.Add(Cross(a, b, edge, extent));
            }
            pts = outPts;
        }
        return pts;
    }

    static bool Inside(MvtPoint p, int edge, int extent) => edge switch
    {
        0 => p.X >= 0,
        1 => p.X <= extent,
        2 => p.Y >= 0,
        _ => p.Y <= extent,
    };

    static MvtPoint Cross(MvtPoint a, MvtPoint b, int edge, int extent)
    {
        double v = edge switch { 0 or 2 => 0, _ => extent };
        if (edge < 2)
        {
            double t = (v - a.X) / (b.X - a.X);
            return new MvtPoint((int)v, (int)Math.Round(a.Y + t * (b.Y - a.Y)));
        }
        double s = (v - a.Y) / (b.Y - a.Y);
        return new MvtPoint((int)Math.Round(a.X + s * (b.X - a.X)), (int)v);
    }
}
