using System;
using System.Collections.Generic;
using TelroRix.Shared.Models;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Radar: scans the figures and creatures around the player within
    /// 400 m, nearest 12 first.
    /// </summary>
    public static class FigureRadar
    {
        public struct Blip
        {
            public object Item; // the caller's place
            public PlaceKind Kind;
            public double Meters;
            public double Bearing; // 0-360, compass (N=0, E=90)
            public double Relative; // -180..180: right of the heading positive
            public bool Seen;
            // Chart position for the radar panel - up = ahead, right =
            // right of the heading, magnitude = meters / range (clamped).
            public float X;
            public float Y;
        }

        public const double Range = 400.0;
        public const double PingMeters = 60.0;

        static double Norm360(double a) { a %= 360; return a < 0 ? a + 360 : a; }
        static double Norm180(double a) { a = Norm360(a); return a > 180 ? a - 360 : a; }

        /// <summary>
        /// Pure scan over any place list: only persons and creatures. The
        /// position and PlaceKind mapping are injected by the caller.
        /// </summary>
        public static List<Blip> Scan<T>(IEnumerable<T> items,
            Func<T, (double lat, double lon)?> pos, Func<T, PlaceKind> kind,
            Func<T, bool> seen, double lat, double lon, double heading,
            double range = Range, int max = 12)
        {
            var blips = new List<Blip>();
            if (items == null) return blips;
            foreach (var it in items)
            {
                var pk = kind(it);
                // The kind check runs before the position lookup, so pos is never called for other
                // kinds.
                if (pk != PlaceKind.Person && pk != PlaceKind.Creature) continue;
                var p = pos(it);
                if (!p.HasValue) continue;
                double m = Meters(lat, lon, p.Value.lat, p.Value.lon);
                // A place exactly at range is kept.
                if (m > range) continue;
                double b = Bearing(lat, lon, p.Value.lat, p.Value.lon);
                // Norm180 turns a bearing of 10 with a heading of 350 into +20, not -340.
                double rel = Norm180(b - heading);
                // Max(1, range) guards against dividing by zero; a range of 0 or less still shows
                // places at the centre. X is the sine and Y the cosine, so straight ahead is (0,
                // 1).
                double f = Math.Min(1.0, m / Math.Max(1.0, range));
                double ar = rel * Math.PI / 180.0;
                blips.Add(new Blip
                {
                    Item = it, Kind = pk, Meters = m, Bearing = b, Relative = rel,
                    Seen = seen != null && seen(it),
                    X = (float)(Math.Sin(ar) * f), Y = (float)(Math.Cos(ar) * f),
                });
            }
            blips.Sort((a, c) => a.Meters.CompareTo(c.Meters));
            // Trimming happens after the sort, so the places kept are the nearest max.
            if (blips.Count > max) blips.RemoveRange(max, blips.Count - max);
            return blips;
        }

        /// <summary>HhPlace convenience over Scan (kind per place through
        /// PlaceKinds).</summary>
        public static List<Blip> Scan(IEnumerable<HhPlace> places,
            Func<HhPlace, bool> seen, double lat, double lon, double heading,
            double range = Range, int max = 12)
        {
            return Scan(places,
                p => p == null || !p.HasPosition ? (ValueTuple<double, double>?)null : (p.Latitude, p.Longitude),
                p => PlaceKinds.FromItemType(p.ItemType), seen,
                lat, lon, heading, range, max);
        }

        public static Blip? Nearest(List<Blip> blips)
        {
            if (blips == null || blips.Count == 0) return null;
            // Prefers the nearest unseen figure and falls back to the nearest overall when all
            // have been seen.
            foreach (var b in blips) if (!b.Seen) return b;
            return blips[0];
        }

        /// <summary>8 compass octants: 0 = N, 1 = NE, 2 = E ... 7 = NW.</summary>
        public static int Octant(double bearing) { return (int)Math.Round(Norm360(bearing) / 45.0) % 8; }

        /// <summary>Haversine distance in meters.</summary>
        public static double Meters(double lat1, double lon1, double lat2, double lon2)
        {
            // Using the diameter stands in for the 2·R factor of the haversine formula.
            const double R = 12742000.0; // mean earth diameter in meters
            double rLat1 = lat1 * Math.PI / 180, rLat2 = lat2 * Math.PI / 180;
            double dLat = rLat2 - rLat1, dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(rLat1) * Math.Cos(rLat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Clamping to 1 keeps Asin defined when rounding pushes the root just above 1 for
            // antipodal points.
            return R * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        /// <summary>Initial bearing, compass degrees 0-360 (N = 0, E = 90).</summary>
        public static double Bearing(double lat1, double lon1, double lat2, double lon2)
        {
            double rLat1 = lat1 * Math.PI / 180, rLat2 = lat2 * Math.PI / 180;
            double dLon = (lon2 - lon1) * Math.PI / 180;
            double y = Math.Sin(dLon) * Math.Cos(rLat2);
            double x = Math.Cos(rLat1) * Math.Sin(rLat2) - Math.Sin(rLat1) * Math.Cos(rLat2) * Math.Cos(dLon);
            return Norm360(Math.Atan2(y, x) * 180 / Math.PI);
        }
    }
}
