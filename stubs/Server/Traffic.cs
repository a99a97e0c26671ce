// Stands in for the live traffic feeds: Digitraffic AIS ships, adsb.lol aircraft and www.telrorix.se's transit.php, air.php, route.php and airmeet.php; vehicles move along the lines in data/feeds/*.tsv, placed by the current time.
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Traffic
    {
        const string Host = "www.telrorix.se";
        static readonly List<string[]> Ships = WorldFeeds.Rows("ships.tsv"), Aircraft = WorldFeeds.Rows("aircraft.tsv"), Transit = WorldFeeds.Rows("transit.tsv");
        static readonly List<(string User, string Hex, string Call, string Lat, string Lon, long T)> Meetings = new();

        static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        static double[][] Points(string s) => s.Split(' ').Select(p => p.Split(',').Select(Backend.D).ToArray()).ToArray();

        static double Length(double[][] l) => Enumerable.Range(1, l.Length - 1).Sum(i => Backend.Meters(l[i - 1][0], l[i - 1][1], l[i][0], l[i][1]));

        /// <summary>The point (lat, lon, and any further values interpolated) and course after s metres along the line, there and back or starting over.</summary>
        static (double[] P, double Course) At(double[][] l, double s, bool back)
        {
            double len = Length(l), u = s % (back ? 2 * len : len);
            bool rev = u > len;
            if (rev) u = 2 * len - u;
            for (int i = 1; i < l.Length; i++)
            {
                double seg = Backend.Meters(l[i - 1][0], l[i - 1][1], l[i][0], l[i][1]);
                if (u > seg && i < l.Length - 1) { u -= seg; continue; }
                double f = seg > 0 ? Math.Min(u / seg, 1) : 0;
                var p = l[i].Select((v, k) => l[i - 1][k] + (v - l[i - 1][k]) * f).ToArray();
                double c = Math.Atan2((l[i][1] - l[i - 1][1]) * Math.Cos(l[i][0] * Math.PI / 180), l[i][0] - l[i - 1][0]) * 180 / Math.PI;
                return (p, (c + (rev ? 180 : 0) + 360) % 360);
            }
            return (l[0], 0);
        }

        public static void Map(WebApplication app)
        {
            // Digitraffic: ships within radius km of the point (all without one), reported now.
            app.MapGet("/api/ais/v1/locations", (double? latitude, double? longitude, double? radius) =>
            {
                long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var f = Ships.Select(r => (r, at: At(Points(r[9]), Now * Backend.D(r[8]) * 0.5144, true)))
                    .Where(x => latitude == null || Backend.Meters(latitude.Value, longitude ?? 0, x.at.P[0], x.at.P[1]) <= radius * 1000).Select(x => (JsonNode)new JsonObject
                    {
                        // navStat and rot are always 0 and heading is just the rounded course,
                        // whereas Digitraffic passes on each ship's own reported navigational
                        // status, rate of turn and gyro heading.
                        ["mmsi"] = long.Parse(x.r[0]), ["type"] = "Feature",
                        ["geometry"] = new JsonObject { ["type"] = "Point", ["coordinates"] = new JsonArray(Math.Round(x.at.P[1], 6), Math.Round(x.at.P[0], 6)) },
                        ["properties"] = new JsonObject
                        {
                            ["mmsi"] = long.Parse(x.r[0]), ["sog"] = Backend.D(x.r[8]), ["cog"] = Math.Round(x.at.Course, 1), ["navStat"] = 0, ["rot"] = 0,
                            ["posAcc"] = true, ["raim"] = false, ["heading"] = (int)Math.Round(x.at.Course) % 360, ["timestamp"] = (int)(ms / 1000 % 60), ["timestampExternal"] = ms,
                        },
                    });
                return Backend.Json(new JsonObject { ["type"] = "FeatureCollection", ["dataUpdatedTime"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), ["features"] = new JsonArray(f.ToArray()) });
            }).RequireHost("meri.digitraffic.fi");

            // The reply has fewer fields than Digitraffic's vessel metadata, which also carries
            // callSign, imo, draught and eta, and its timestamp is the moment of the request
            // rather than when the metadata was received.
            app.MapGet("/api/ais/v1/vessels/{mmsi}", (string mmsi) =>
            {
                var r = Ships.FirstOrDefault(r => r[0] == mmsi);
                return r == null ? Results.NotFound() : Backend.Json(new JsonObject
                {
                    ["mmsi"] = long.Parse(r[0]), ["name"] = r[1], ["destination"] = r[2], ["shipType"] = int.Parse(r[3]),
                    ["referencePointA"] = int.Parse(r[4]), ["referencePointB"] = int.Parse(r[5]), ["referencePointC"] = int.Parse(r[6]), ["referencePointD"] = int.Parse(r[7]),
                    ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }).RequireHost("meri.digitraffic.fi");

            // adsb.lol, and telrorix's proxy of it, which asks with the game's own 20 nm.
            app.MapGet("/v2/point/{lat}/{lon}/{radius}", (double lat, double lon, double radius) => Backend.Json(Planes(lat, lon, radius))).RequireHost("api.adsb.lol");
            app.MapGet("/heritage-hunter-game/air.php", (double lat, double lon) => Backend.Json(Planes(lat, lon, 20))).RequireHost(Host);

            app.MapGet("/heritage-hunter-game/route.php", (string cs) =>
            {
                var r = Aircraft.FirstOrDefault(r => string.Equals(r[1], cs?.Trim(), StringComparison.OrdinalIgnoreCase));
                return Backend.Json(r == null ? new JsonObject { ["ok"] = 0, ["error"] = "unknown" } : new JsonObject { ["ok"] = 1, ["from"] = r[4], ["to"] = r[5], ["airline"] = r[6] });
            }).RequireHost(Host);

            // Keeps each meeting sent; the points are the aircraft's from the data. The stand-in keeps no player score, so none is sent.
            app.MapPost("/heritage-hunter-game/airmeet.php", async (HttpRequest q) =>
            {
                var f = await q.ReadFormAsync();
                string hex = f["hex"];
                lock (Meetings) Meetings.Add((f["UserId"].LastOrDefault() ?? q.Query["UserId"].LastOrDefault(), hex, f["call"], f["lat"], f["lon"], DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                var r = Aircraft.FirstOrDefault(r => r[0] == hex);
                return Backend.Json(new JsonObject { ["ok"] = 1, ["stored"] = 1, ["pts"] = r == null ? 0 : int.Parse(r[7]) });
            }).RequireHost(Host);

            // Vehicles within r metres on the lines that come within r; op is the first such line's operator, null where none does.
            app.MapGet("/heritage-hunter-game/transit.php", (double lat, double lon, double? r) =>
            {
                double rad = r ?? 2500;
                var lines = Transit.Where(t => Points(t[4]).Any(p => Backend.Meters(lat, lon, p[0], p[1]) <= rad)).ToList();
                var v = new JsonArray();
                foreach (var t in lines)
                {
                    var l = Points(t[4]); int n = int.Parse(t[3]); double speed = Backend.D(t[2]), cycle = 2 * Length(l);
                    for (int k = 0; k < n; k++)
                    {
                        var at = At(l, Now * speed + k * cycle / n, true);
                        if (Backend.Meters(lat, lon, at.P[0], at.P[1]) <= rad)
                            v.Add(new JsonArray(Math.Round(at.P[0], 6), Math.Round(at.P[1], 6), Math.Round(at.Course), speed, 0, t[1] + "-" + (k + 1), 0));
                    }
                }
                return Backend.Json(new JsonObject { ["ok"] = 1, ["op"] = lines.Count > 0 ? lines[0][0] : null, ["next"] = 60, ["v"] = v });
            }).RequireHost(Host);
        }

        /// <summary>The adsb.lol reply: aircraft within radius nm of the point, positioned now.</summary>
        internal static JsonObject Planes(double lat, double lon, double radius)
        {
            var ac = Aircraft.Select(r => (r, at: At(Points(r[9]), Now * Backend.D(r[8]) * 0.5144, false)))
                .Where(x => Backend.Meters(lat, lon, x.at.P[0], x.at.P[1]) <= radius * 1852).Select(x => (JsonNode)new JsonObject
                {
                    // alt_baro and alt_geom carry the same value here, the line's third value
                    // rounded to 25, while real ADS-B aircraft report barometric and geometric
                    // altitude separately, so the two usually differ.
                    ["hex"] = x.r[0], ["type"] = "adsb_icao", ["flight"] = x.r[1].PadRight(8), ["t"] = x.r[2], ["category"] = x.r[3],
                    ["alt_baro"] = (int)Math.Round(x.at.P[2] / 25) * 25, ["alt_geom"] = (int)Math.Round(x.at.P[2] / 25) * 25, ["gs"] = Backend.D(x.r[8]),
                    ["track"] = Math.Round(x.at.Course, 1), ["lat"] = Math.Round(x.at.P[0], 6), ["lon"] = Math.Round(x.at.P[1], 6), ["seen_pos"] = 0, ["seen"] = 0,
                }).ToArray();
            return new JsonObject { ["ac"] = new JsonArray(ac), ["msg"] = "No error", ["now"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["total"] = ac.Length };
        }
    }
}
