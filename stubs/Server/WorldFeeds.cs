// Stands in for www.telrorix.se's world feeds: OSM decor (osmextra.php), time periods, historic map tiles (histmaptile.php), road flow (roads.php), road works and ferries (roadinfo.php) and wisps, from data/feeds/*.tsv.
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class WorldFeeds
    {
        const string Host = "www.telrorix.se";
        static readonly TimeZoneInfo Sweden = TimeZoneInfo.FindSystemTimeZoneById("Europe/Stockholm");

        /// <summary>The rows of data/feeds/file, split at tabs; # lines are comments.</summary>
        public static List<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Server.DataDir, "feeds", file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();

        static readonly List<string[]> Decor = Rows("decor.tsv"), Periods = Rows("periods.tsv"), Hist = Rows("histmaps.tsv"),
            Flow = Rows("roadflow.tsv"), Works = Rows("roadworks.tsv"), Ferries = Rows("ferries.tsv"), Wisps = Rows("wisps.tsv");

        /// <summary>(south, west, north, east) of web-mercator tile z/x/y.</summary>
        static (double S, double W, double N, double E) TileBox(int z, int x, int y)
        {
            double n = 1 << z;
            double Lat(double t) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * t / n))) * 180 / Math.PI;
            return (Lat(y + 1), x / n * 360 - 180, Lat(y), (x + 1) / n * 360 - 180);
        }

        public static void Map(WebApplication app)
        {
            app.MapGet("/heritage-hunter-game/osmextra.php", (int x, int y) =>
            {
                var b = TileBox(14, x, y);
                var p = Decor.Where(r => Backend.D(r[0]) is var la && la >= b.S && la < b.N && Backend.D(r[1]) is var lo && lo >= b.W && lo < b.E).Select(r =>
                {
                    var a = new JsonArray(Backend.D(r[0]), Backend.D(r[1]), r[2]);
                    if (r.Length > 3) a.Add(new JsonObject { ["leaf"] = r[3] });
                    return (JsonNode)a;
                });
                return Backend.Json(new JsonObject { ["ok"] = 1, ["p"] = new JsonArray(p.ToArray()) });
            }).RequireHost(Host);

            app.MapGet("/heritage-hunter-game/timeperiods.php", () => Backend.Json(new JsonObject
            {
                ["ok"] = 1, ["p"] = new JsonArray(Periods.Select(r => (JsonNode)new JsonArray(int.Parse(r[0]), int.Parse(r[1]), int.Parse(r[2]))).ToArray()),
            })).RequireHost(Host);

            // A block of b×b tiles at zoom z, i.e. tile bx,by at zoom z − log2 b, as one 256·b px image; 404 where the layer has no map.
            app.MapGet("/api/histmaptile.php", (string l, int z, int b, int bx, int by) =>
            {
                int bz = z - (int)Math.Log2(b);
                var t = TileBox(bz, bx, by);
                var row = Hist.FirstOrDefault(r => r[0] == l && Backend.D(r[1]) < t.N && Backend.D(r[3]) > t.S && Backend.D(r[2]) < t.E && Backend.D(r[4]) > t.W);
                return row == null ? Results.NotFound() : Results.Bytes(Paper(256 * b, Convert.FromHexString(row[5])), "image/png");
            }).RequireHost(Host);

            // The stations within 10 km: how many, their mean flow this local hour and their mean speed.
            app.MapGet("/heritage-hunter-game/roads.php", (double lat, double lon) =>
            {
                int hour = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Sweden).Hour;
                var near = Flow.Where(r => Backend.Meters(lat, lon, Backend.D(r[0]), Backend.D(r[1])) < 10000).ToList();
                return Backend.Json(new JsonObject
                {
                    ["n"] = near.Count,
                    ["flow"] = near.Count == 0 ? 0 : Math.Round(near.Average(r => Backend.D(r[3].Split(',')[hour]))),
                    ["speed"] = near.Count == 0 ? 0 : Math.Round(near.Average(r => Backend.D(r[2]))),
                });
            }).RequireHost(Host);

            // Works within 5 km; ferries within 30 km with today's and tomorrow's departures from half an hour ago on, in time order.
            app.MapGet("/heritage-hunter-game/roadinfo.php", (double lat, double lon) =>
            {
                var now = DateTimeOffset.UtcNow;
                var works = Works.Where(r => Backend.Meters(lat, lon, Backend.D(r[0]), Backend.D(r[1])) < 5000)
                    .Select(r => (JsonNode)new JsonArray(Backend.D(r[0]), Backend.D(r[1]), r[2], r[3]));
                var ferries = Ferries.Where(r => Backend.Meters(lat, lon, Backend.D(r[1]), Backend.D(r[2])) < 30000).Select(r => (JsonNode)new JsonObject
                {
                    ["name"] = r[0], ["lat"] = Backend.D(r[1]), ["lon"] = Backend.D(r[2]),
                    ["dep"] = new JsonArray(Departures(r, now).Select(d => (JsonNode)new JsonArray(d.T, d.From, d.To)).ToArray()),
                });
                return Backend.Json(new JsonObject { ["ok"] = 1, ["works"] = new JsonArray(works.ToArray()), ["ferries"] = new JsonArray(ferries.ToArray()) });
            }).RequireHost(Host);

            // The legends within 30 km, nearest first, with their distance.
            app.MapGet("/heritage-hunter-game/wisps.php", (double lat, double lon) => Backend.Json(new JsonObject
            {
                ["ok"] = 1,
                ["w"] = new JsonArray(Wisps.Select(r => (r, m: Backend.Meters(lat, lon, Backend.D(r[1]), Backend.D(r[2])))).Where(x => x.m < 30000).OrderBy(x => x.m)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = x.r[0], ["title"] = x.r[3], ["text"] = x.r[6], ["place"] = x.r[4], ["year"] = x.r[5], ["km"] = Math.Round(x.m / 1000, 2),
                    }).ToArray()),
            })).RequireHost(Host);
        }

        /// <summary>The timetable's departures (unix s, from, to): A every N minutes from first to last local time, B the same later; from half an hour ago on, 200 at most.</summary>
        static IEnumerable<(long T, string From, string To)> Departures(string[] r, DateTimeOffset now)
        {
            var first = TimeSpan.Parse(r[5], CultureInfo.InvariantCulture); var last = TimeSpan.Parse(r[6], CultureInfo.InvariantCulture);
            double every = Backend.D(r[7]), offB = Backend.D(r[8]);
            var today = TimeZoneInfo.ConvertTime(now, Sweden).Date;
            var deps = new List<(long, string, string)>();
            long U(DateTime at) => new DateTimeOffset(at, Sweden.GetUtcOffset(at)).ToUnixTimeSeconds();
            // A turn (A's departure and B's after it) counts from A's departure, so the list starts at end A: the game names the line's first end by it.
            for (var day = today; day <= today.AddDays(1); day = day.AddDays(1))
                for (var t = first; t <= last; t += TimeSpan.FromMinutes(every))
                    if (U(day + t) >= now.ToUnixTimeSeconds() - 1800)
                        foreach (var (at, from, to) in new[] { (t, r[3], r[4]), (t + TimeSpan.FromMinutes(offB), r[4], r[3]) })
                            deps.Add((U(day + at), from, to));
            return deps.OrderBy(d => d.Item1).Take(200);
        }

        /// <summary>A square PNG of the paper colour with a faint grid every 128 px.</summary>
        static byte[] Paper(int size, byte[] rgb)
        {
            var raw = new byte[size * (size * 3 + 1)];
            for (int y = 0, i = 0; y < size; y++)
            {
                raw[i++] = 0;   // filter: none
                for (int x = 0; x < size; x++)
                    for (int c = 0; c < 3; c++) raw[i++] = (byte)(rgb[c] - (x % 128 == 0 || y % 128 == 0 ? 14 : 0));
            }
            using var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(raw);
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, size);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), size);
            ihdr[8] = 8; ihdr[9] = 2;   // 8 bits, RGB
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[data.Length + 12];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < b.Length - 4; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(b.Length - 4), ~crc);
            s.Write(b);
        }
    }
}
