/*
 * Picks labelled place points out of the place layer of a decoded vector tile and turns each into
 * a named, ranked position in local east/north coordinates.
 */
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World
{
    using System.Collections.Generic;

    public static class AreaNames
    {
        public static List<AreaName> FromTile(
            Dictionary<string, MvtLayer> layers,
            LocalFrame frame,
            int z, int x, int y)
        {
            List<AreaName> result = new List<AreaName>();
            // A tile without a place layer gives an empty list rather than null.
            if (!layers.TryGetValue("place", out MvtLayer place)) return result;

            foreach (MvtFeature f in place.Features)
            {
                if (f.Type != MvtGeomType.Point) continue;
                if (f.Rings.Count == 0 || f.Rings[0].Count == 0) continue;

                string cls = f.GetString("class");
                // Any other class, or a missing class, gives 0, and the feature is dropped below.
                int rank = cls == "suburb"         ? 3
                         : cls == "village"        ? 3
                         : cls == "quarter"        ? 2
                         : cls == "neighbourhood"  ? 1
                         : cls == "hamlet"         ? 1
                         : 0;
                if (rank == 0) continue;

                // The name:sv value is preferred over name. Whichever is used is trimmed, and a
                // null or empty result skips the feature.
                string name = (f.GetString("name:sv") ?? f.GetString("name"))?.Trim();
                if (string.IsNullOrEmpty(name)) continue;

                MvtPoint p = f.Rings[0][0];
                // Only the first vertex is used. A point outside 0 to Extent on either axis is
                // skipped before frame converts the rest into east and north.
                if (p.X < 0 || p.Y < 0 || p.X > place.Extent || p.Y > place.Extent) continue;
                (double east, double north) = frame.TilePointToLocal(z, x, y, p.X, p.Y, place.Extent);
                result.Add(new AreaName { Name = name, East = east, North = north, Rank = rank });
            }
            return result;
        }
    }
}
