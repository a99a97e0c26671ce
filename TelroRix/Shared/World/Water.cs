using System.Collections.Generic;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// Water test for a coordinate against an OpenMapTiles vector tile
    /// (the "water" layer): is the point in water (a lake, river or the
    /// sea) or on solid ground? Pure code, no UI.
    /// </summary>
    public static class Water
    {
        /// <summary>True if (lat,lon) lies on a water polygon of this tile.
        /// Pools and water in tunnels (brunnel=tunnel) don't count.</summary>
        public static bool At(Dictionary<string, MvtLayer> layers, int z,
            int x, int y, double lat, double lon)
        {
            if (layers == null || !layers.TryGetValue("water", out var water))
                return false;

            // Tiles per axis at zoom z; z above 30 overflows the int shift.
            double n = 1 << z;
            double lr = lat * System.Math.PI / 180;
            double tx = (lon + 180) / 360 * n - x;
            // Web Mercator (slippy-map) tile coordinates made tile-local, so 0..1 spans this tile;
            // e.g. lat 0 gives 0.5 * n - y.
            double ty = (1 - System.Math.Log(
                            System.Math.Tan(lr) + 1 / System.Math.Cos(lr))
                        / System.Math.PI) / 2 * n - y;
            // A point outside this tile can't be judged from its features, so it counts as dry.
            if (tx < 0 || ty < 0 || tx > 1 || ty > 1)
                return false;

            // Scale to the layer's own extent so the point shares units with the decoded ring
            // coordinates.
            double px = tx * water.Extent, py = ty * water.Extent;
            foreach (var f in water.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                string wClass = f.GetString("class");
                if (wClass == "swimming_pool" || wClass == "pool")
                    continue; // a pool in the tile is not a lake on the road
                if (f.GetString("brunnel") == "tunnel")
                    continue; // under the ground is not in the water
                foreach (var poly in f.Polygons())
                {
                    // The first ring of each group is the outer one; anything after it is a hole.
                    if (poly.Count == 0 || !Inside(poly[0], px, py))
                        continue;
                    bool inHole = false;
                    for (int h = 1; h < poly.Count && !inHole; h++)
                        inHole = Inside(poly[h], px, py);
                    // Inside the outer ring but in no hole means water; any one such polygon is
                    // enough.
                    if (!inHole) return true;
                }
            }
            return false;
        }

        static bool Inside(List<MvtPoint> ring, double px, double py)
        {
            bool inside = false;
            // Even-odd ray cast to the right: each crossed edge flips the result. The half-open y
            // test skips horizontal edges, so the division never sees yj == yi.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                double xi = ring[i].X, yi = ring[i].Y;
                double xj = ring[j].X, yj = ring[j].Y;
                if ((yi > py) != (yj > py) &&
                    px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }
    }
}
