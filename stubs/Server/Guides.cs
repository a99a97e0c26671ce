// Stands in for www.telrorix.se's guided walks, events and guide passes (guidesfromlocation, getventsfromlocation, guideprogress, pay.php, code.php, mypasses, promo and purchase checks): billing never completes, so nobody has a pass unless a test sets one on host "stub".
using System.Globalization;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Guides
    {
        record Guide(int Id, string Lat, string Lon, int Require, int Price, int DayPrice, string[] Stops, string Picture, string Name, string Desc,
                     string IntroTitle, string IntroText, string IntroAudio);

        static readonly List<Guide> All = Rows("guides.tsv").Select(c => new Guide(int.Parse(c[0]), c[1], c[2], int.Parse(c[3]), int.Parse(c[4]), int.Parse(c[5]),
            c[6].Split(','), c[7], c[8], c[9], c[10], c[11], c[12])).ToList();
        static readonly List<string[]> Events = Rows("events.tsv").ToList();
        static readonly Dictionary<(int Cid, int GuideId), DateTime> Passes = new();   // set only by POST /stub/pass; guide 0 = day pass
        static readonly Dictionary<string, int> Sessions = new();   // checkout session -> cid; none is ever paid
        static readonly JsonObject Progress = File.Exists(ProgressFile) ? JsonNode.Parse(File.ReadAllText(ProgressFile)).AsObject() : new();   // "cid:guide" -> state
        static string ProgressFile => Server.StateFile("guideprogress.json");
        static readonly object Gate = new();
        const string Host = "www.telrorix.se";
        const double Near = 10000;   // metres around the asked position

        static IEnumerable<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Server.DataDir, file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'));

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/guidesfromlocation.php", async (HttpRequest r) =>
            {
                var c = await Login.Caller(r);
                double la = Backend.D(r.Query["lat"]), lo = Backend.D(r.Query["lon"]);
                return Backend.Json(new JsonArray(All.Where(g => Backend.Meters(la, lo, Backend.D(g.Lat), Backend.D(g.Lon)) <= Near)
                    .Select(g => (JsonNode)GuideJson(g, c?.Cid)).ToArray()));
            }).RequireHost(Host);

            // Events inside the asked box (else near the position), each on its day counted from today.
            app.MapGet("/api/getventsfromlocation.php", (HttpRequest r) =>
            {
                double la = Backend.D(r.Query["lat"]), lo = Backend.D(r.Query["lon"]);
                var b = ((string)r.Query["boundingbox"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Backend.D).ToArray();   // minlon minlat maxlon maxlat
                bool Inside(double ela, double elo) => b.Length == 4 ? elo >= b[0] && ela >= b[1] && elo <= b[2] && ela <= b[3] : Backend.Meters(la, lo, ela, elo) <= Near;
                return Backend.Json(new JsonArray(Events.Where(e => Inside(Backend.D(e[1]), Backend.D(e[2]))).Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e[0], ["lat"] = Backend.D(e[1]), ["lng"] = Backend.D(e[2]),
                    ["next_occassion"] = DateTime.UtcNow.Date.AddDays(int.Parse(e[3])).Add(TimeSpan.Parse(e[4], CultureInfo.InvariantCulture)).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["standard_price"] = e[5], ["source"] = e[6], ["location"] = e[7], ["title"] = e[8], ["description"] = e[9],
                    ["booking_link"] = e[10], ["cover_image"] = e[11],
                }).ToArray()));
            }).RequireHost(Host);

            // guideprogress.php: the caller's state of one guide, kept as the game sends it.
            app.MapMethods("/api/guideprogress.php", new[] { "GET", "POST" }, async (HttpRequest r) =>
            {
                var c = await Login.Caller(r);
                string action = r.Query["action"], gid = r.Query["GuideId"];
                if (c == null) return Backend.Json(new JsonObject { ["error"] = "login" });
                string key = c.Value.Cid + ":" + gid;
                lock (Gate)
                {
                    if (action == "save" && r.HasFormContentType)
                    {
                        var s = JsonNode.Parse(r.Form["state"].ToString()).AsObject();
                        s["GuideId"] = gid;
                        s["Updated"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        Progress[key] = s;
                        File.WriteAllText(ProgressFile, Progress.ToJsonString());
                    }
                    else if (action != "get") return Backend.Json(new JsonObject { ["error"] = "action" }, 400);
                    return Backend.Json(Progress[key]?.DeepClone() ?? new JsonObject
                    {
                        ["GuideId"] = gid, ["Started"] = 0, ["Done"] = 0, ["Updated"] = "",
                        ["Visited"] = new JsonArray(), ["Skipped"] = new JsonArray(), ["PlayedNews"] = new JsonArray(), ["Solved"] = new JsonArray(),
                    });
                }
            }).RequireHost(Host);

            // pay.php: access = the caller's pass state; create = a checkout session on the stand-in's page; status = never paid.
            app.MapMethods("/heritage-hunter-game/pay.php", new[] { "GET", "POST" }, async (HttpRequest r) =>
            {
                var c = await Login.Caller(r);
                string action = r.HasFormContentType && r.Form["action"].Count > 0 ? r.Form["action"] : r.Query["action"];
                lock (Gate)
                {
                    if (action == "access")
                    {
                        var g = All.FirstOrDefault(g => g.Id.ToString() == r.Query["guideid"]);
                        if (g == null) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "guide" });
                        var until = Until(c?.Cid, g.Id);
                        return Backend.Json(new JsonObject
                        {
                            ["ok"] = 1, ["RequireAccess"] = g.Require, ["HasAccess"] = until == null ? 0 : 1, ["Price"] = g.Price, ["DayPassPrice"] = g.DayPrice,
                            ["IamAdmin"] = 0, ["Buyable"] = 1, ["Stripe"] = 1, ["Test"] = 0, ["AccessUntil"] = Iso(until),
                        });
                    }
                    if (action == "create")
                    {
                        if (c == null) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "login" });
                        string id = "cs_" + Guid.NewGuid().ToString("N");
                        Sessions[id] = c.Value.Cid;
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["Test"] = 0, ["url"] = $"https://{Host}/heritage-hunter-game/checkout.php?session={id}", ["id"] = id });
                    }
                    if (action == "status")
                        return Backend.Json(Sessions.ContainsKey(r.Query["session"].ToString())
                            ? new JsonObject { ["ok"] = 1, ["paid"] = 0, ["AccessUntil"] = "" } : new JsonObject { ["ok"] = 0, ["error"] = "session" });
                }
                return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "action" }, 400);
            }).RequireHost(Host);
            app.MapGet("/heritage-hunter-game/checkout.php", (HttpRequest r) => Results.Text(
                $"Betalningen {r.Query["session"]} kan inte genomföras: kassan är inte återskapad, så sessionen förblir obetald.")).RequireHost(Host);

            // Pass and promo codes: no code is valid.
            app.MapGet("/heritage-hunter-game/code.php", (HttpRequest r) => Backend.Json(Refused($"Koden \"{r.Query["code"]}\" är inte giltig."))).RequireHost(Host);
            app.MapMethods("/api/verifypromocode.php", new[] { "GET", "POST" }, () => Backend.Json(Refused("Kampanjkoden är inte giltig."))).RequireHost(Host);
            app.MapMethods("/api/purchaseverify.php", new[] { "GET", "POST" }, () =>
                Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "unverified", ["Errmsg"] = "Köpet kunde inte verifieras." })).RequireHost(Host);

            // mypasses.php: list = the caller's running passes (none is earned here); activate finds no earned pass.
            app.MapGet("/api/mypasses.php", async (HttpRequest r) =>
            {
                var c = await Login.Caller(r);
                if (r.Query["action"] == "activate") return Backend.Json(Refused("Det finns ingen intjänad kod att använda."));
                if (c == null) return Backend.Json(new JsonObject { ["error"] = "login" });
                lock (Gate)
                    return Backend.Json(new JsonObject
                    {
                        ["LockEnabled"] = 1, ["Score"] = 0, ["NextStep"] = 0, ["NextType"] = "", ["Earned"] = new JsonArray(), ["NewlyEarned"] = new JsonArray(),
                        ["Active"] = new JsonArray(Passes.Where(p => p.Key.Cid == c.Value.Cid && p.Value > DateTime.UtcNow).Select(p => (JsonNode)new JsonObject
                        {
                            ["Source"] = "pass", ["PassType"] = p.Key.GuideId == 0 ? "day" : "guide", ["Code"] = "", ["Provider"] = "", ["Until"] = Iso(p.Value),
                            ["GuideNames"] = new JsonArray(All.Where(g => p.Key.GuideId == 0 || g.Id == p.Key.GuideId).Select(g => (JsonNode)g.Name).ToArray()),
                        }).ToArray()),
                    });
            }).RequireHost(Host);

            // Test only: POST cid, guideid (0 = day pass for every guide) [, hours = 24] gives that account a pass.
            app.MapPost("/stub/pass", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                var until = DateTime.UtcNow.AddHours(double.TryParse(f["hours"], CultureInfo.InvariantCulture, out double h) ? h : 24);
                lock (Gate) Passes[(int.Parse(f["cid"]), int.Parse(f["guideid"]))] = until;
                return Backend.Json(new JsonObject { ["ok"] = 1, ["AccessUntil"] = Iso(until) });
            }).RequireHost("stub");
        }

        static JsonObject Refused(string msg) => new() { ["Errmsg"] = msg, ["Infomsg"] = "", ["PassType"] = "", ["AccessUntil"] = "" };
        static string Iso(DateTime? t) => t?.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? "";

        /// <summary>The end of the caller's running pass for the guide (or day pass), else null.</summary>
        static DateTime? Until(int? cid, int guideId)
        {
            lock (Gate)
                return Passes.Where(p => p.Key.Cid == cid && (p.Key.GuideId == guideId || p.Key.GuideId == 0) && p.Value > DateTime.UtcNow)
                    .Select(p => (DateTime?)p.Value).Max();
        }

        static JsonObject GuideJson(Guide g, int? cid)
        {
            var until = Until(cid, g.Id);
            return new JsonObject
            {
                ["GuideId"] = g.Id, ["Rubrik"] = g.Name, ["StartLatitude"] = g.Lat, ["StartLongitude"] = g.Lon, ["Picture"] = g.Picture,
                ["Description"] = g.Desc, ["Audio"] = null, ["StoryIds"] = new JsonArray(g.Stops.Select(s => (JsonNode)s).ToArray()),
                ["RequireAccess"] = g.Require, ["HasAccess"] = until == null ? 0 : 1, ["AccessUntil"] = Iso(until), ["IamAdmin"] = 0,
                ["Price"] = g.Price.ToString(), ["DayPassPrice"] = g.DayPrice.ToString(), ["IsSequential"] = 1, ["TimePeriodId"] = "0", ["GuideTypeD"] = "1",
                ["guideIntroText"] = new JsonArray(new JsonObject
                {
                    ["PrologId"] = "p" + g.Id, ["PrologStoryId"] = "0", ["introrubrik_sv"] = g.IntroTitle, ["introtexts_sv"] = new JsonArray(g.IntroText),
                    ["introaudios_sv"] = new JsonArray(g.IntroAudio), ["introimages"] = new JsonArray(g.Picture),
                }),
            };
        }
    }
}
