/*
 * Builds street-name signs for one vector tile from its "transportation_name" layer. Every named
 * line yields candidate spots in metres along it: an end spot near each corner and evenly spaced
 * middle spots. The candidates are then turned into tile positions by PointAt and into local
 * metres by the frame. A spot is dropped if it lies outside the tile or within MinSpacingMeters of
 * a kept sign of the same name.
 */
using System;
using System.Collections.Generic;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World
{
    /// <summary>
    /// Street-name signs ("Nybohovsgatan") placed along downloaded roads, at corners and every so many
    /// metres, oriented with the direction of travel and kept apart from other signs of the same name.
    /// </summary>
    public static class StreetNames
    {
        /// <summary>Road classes that get no name signs.</summary>
        static readonly System.Collections.Generic.HashSet<string> Skip = new System.Collections.Generic.HashSet<string> { "motorway", "trunk", "rail", "transit", "ferry" };

        /// <summary>
        /// EveryMeters sets the gap between middle signs; MinSpacingMeters is both the clear zone
        /// kept before a line's last end spot and the minimum distance between same-name signs.
        /// </summary>
        public const double CornerMeters = 12, EveryMeters = 120, MinSpacingMeters = 60;
        public const int MaxPerTile = 150;

        public static List<StreetSign> FromTile(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y)
        {
            var result = new List<StreetSign>();
            if (!layers.TryGetValue("transportation_name", out var ln)) return result;

            // The tile's top edge runs from tile point (0,0) to (Extent,0), so its length in local
            // metres divided by Extent gives metres per tile unit.
            var (originEast, originNorth) = frame.TilePointToLocal(z, x, y, 0, 0, ln.Extent);
            var (mx, my) = frame.TilePointToLocal(z, x, y, (int)ln.Extent, 0, ln.Extent);
            double perTile = Math.Sqrt((mx - originEast) * (mx - originEast) + (my - originNorth) * (my - originNorth));
            double unit = perTile / ln.Extent;
            if (unit <= 0) return result;

            // In kind, 0 marks an end spot and 1 a middle spot; at is in metres from the line's
            // start.
            var candidates = new List<(int kind, string name, List<MvtPoint> line, double at)>();

            foreach (var f in ln.Features)
            {
                if (f.Type != MvtGeomType.LineString) continue;
                string name = f.GetString("name:sv") ?? f.GetString("name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (Skip.Contains(f.GetString("class") ?? "")) continue;
                name = name.Trim();

                foreach (var ring in f.Rings)
                {
                    if (ring.Count < 2) continue;
                    // For a 300 m line, first is 12 and the far end spot is at 288. Middle spots
                    // start at 132 while d < 300-12-60 = 228, so only one is added. A 20 m line
                    // gets a single spot at 10, because 10 is not greater than 11.
                    double len = 0; for (int i = 1; i < ring.Count; i++) len += Dist(ring[i - 1], ring[i]);
                    double meters = len * unit;
                    if (meters < 15) continue;
                    double first = Math.Min(CornerMeters, meters / 2);
                    candidates.Add((0, name, ring, first));
                    if (meters - first > first + 1) candidates.Add((0, name, ring, meters - first));
                    for (double d = first + EveryMeters; d < meters - first - MinSpacingMeters; d += EveryMeters)
                        candidates.Add((1, name, ring, d));
                }
            }

            // Sorting by kind lets end spots claim their same-name spacing and the MaxPerTile
            // budget before any middle spot.
            candidates.Sort((a, b) => a.kind.CompareTo(b.kind));
            var done = new Dictionary<string, List<(double e, double n)>>();

            foreach (var c in candidates)
            {
                if (result.Count >= MaxPerTile) break;
                // at / unit turns metres back into tile units for PointAt.
                if (!PointAt(c.line, c.at / unit, out double px, out double py, out double dx, out double dy)) continue;
                // Spots outside 0..Extent lie beyond this tile's square and are skipped.
                if (px < 0 || py < 0 || px > ln.Extent || py > ln.Extent) continue;

                var (e, n) = frame.TilePointToLocal(z, x, y, (int)Math.Round(px), (int)Math.Round(py), ln.Extent);

                // Spacing is checked only against earlier signs of the same name within this tile.
                if (!done.TryGetValue(c.name, out var prev)) done[c.name] = prev = new List<(double, double)>();
                bool near = false;
                foreach (var o in prev) if ((o.e - e) * (o.e - e) + (o.n - n) * (o.n - n) < MinSpacingMeters * MinSpacingMeters) { near = true; break; }
                if (near) continue;
                prev.Add((e, n));

                // The direction is sampled 20 tile units ahead along the unit tangent, then
                // converted to metres. (-sin, cos) is the direction turned a quarter turn, so each
                // sign sits 5 m to one side of the line.
                var (nex, ney) = frame.TilePointToLocal(z, x, y, (int)Math.Round(px + dx * 20), (int)Math.Round(py + dy * 20), ln.Extent);
                double angle = Math.Atan2(ney - n, nex - e);
                double nx = -Math.Sin(angle) * 5, ny = Math.Cos(angle) * 5;
                result.Add(new StreetSign { Name = c.name, East = e + nx, North = n + ny, Angle = angle });

            }
            return result;
        }

        static double Dist(MvtPoint a, MvtPoint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Point and unit tangent at distance s along a polyline (in tile units).</summary>
        static bool PointAt(List<MvtPoint> line, double s,
                            out double px, out double py, out double dx, out double dy)
        {
            // Walks the segments and subtracts each length from s until s falls inside one.
            // Zero-length segments are skipped. On the last segment t is capped at 1, so a
            // distance past the end gives the line's endpoint. It returns false only when no
            // segment with a length was reached.
            px = py = dx = dy = 0;
            for (int i = 1; i < line.Count; i++)
            {
                double seg = Dist(line[i - 1], line[i]);
                if (seg <= 0) continue;
                if (s <= seg || i == line.Count - 1)
                {
                    double t = Math.Min(1, s / seg);
                    px = line[i - 1].X + (line[i].X - line[i - 1].X) * t;
                    py = line[i - 1].Y + (line[i].Y - line[i - 1].Y) * t;
                    dx = (line[i].X - line[i - 1].X) / seg;
                    dy = (line[i].Y - line[i - 1].Y) / seg;
                    return true;
                }
                s -= seg;
            }
            return false;
        }
    }
}
