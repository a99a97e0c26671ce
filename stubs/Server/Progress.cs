// Stands in for www.telrorix.se's progress and game state: discoveries, claims and challenges, small finds, day streaks, badges, collections, toplists, area cells, wrecks, the underworld and test mode; kept in memory and in state/progress.json.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroRix.Shared.Game;

namespace StubServer
{
    public static class Progress
    {
        const string Host = "www.telrorix.se";
        // The game's own steps (PlaceManager.DiscoverXp, ClaimXp; HH_UnderOfferSec's default), a small find's points, the week goal.
        const int DiscoverXp = 20, ClaimXp = 100, OfferOil = 60, FindPts = 2, GoalTarget = 10;
        static readonly int[] CatSteps = { 1, 5, 15, 40 }, PctSteps = { 10, 25, 50, 75 };
        static readonly Dictionary<string, string> Cats = new() { ["Kyrka"] = "church", ["Kulturlämning"] = "ancient", ["Fornlämning"] = "ancient", ["Byggnad"] = "house", ["Konstverk"] = "art" };

        /// <summary>Accounts the stand-in's own tests marked admin (POST /stub/admin on host "stub"); nobody else is.</summary>
        public static readonly HashSet<int> Admins = new();

        public class Disc { public int Cid; public string Id, Name, Lat, Lon, Type, Image, Desc, Text, Url; public DateTime At; }
        public class Own { public int Cid; public string Name; public DateTime At; }
        public class Chal { public string StoryId, Type, ByName; public int Owner, By, Secs, QuizId; public DateTime At; }
        public class Act { public int Cid, Ans, N; public string Kind, Id, Area; public double Lat, Lon; public DateTime At; }
        public class Home { public string Town; public DateTime At; }
        public class State
        {
            public Dictionary<int, string> Names = new();
            public List<Disc> Found = new();
            public Dictionary<string, Own> Claims = new();                  // server id -> owner
            public List<Chal> Chals = new();
            public List<Act> Points = new(), Finds = new(), Cells = new(), Under = new();
            public Dictionary<int, Dictionary<string, int[]>> Days = new();  // cid -> yyyy-MM-dd -> quests, discovers, claims
            public Dictionary<int, Home> Homes = new();
            public Dictionary<int, int> Oil = new();
            public Dictionary<string, int> Seen = new();                     // "cid:badge" -> tier last told
            public HashSet<int> TestOn = new();
        }

        static readonly object Gate = new();
        static readonly JsonSerializerOptions Opt = new() { IncludeFields = true };
        static State _st;
        static State St => _st ??= File.Exists(Server.StateFile("progress.json"))
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(Server.StateFile("progress.json")), Opt) : new State();
        static void Save() => File.WriteAllText(Server.StateFile("progress.json"), JsonSerializer.Serialize(St, Opt));

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static List<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Server.DataDir, file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();
        static readonly List<string[]> FindKinds = Rows("finds.tsv"), Sets = Rows("collections.tsv"), Areas = Rows("areas.tsv");

        static IResult Json(JsonNode n, int status = 200) => Backend.Json(n, status);
        static JsonArray Arr(IEnumerable<JsonNode> e) => new(e.ToArray());
        static JsonObject Err(string e) => new() { ["ok"] = 0, ["error"] = e };
        static IResult Login401 => Json(Err("login"), 401);
        static string P(HttpRequest r, IFormCollection f, string k) => f?[k].LastOrDefault() ?? r.Query[k].LastOrDefault();
        static int I(HttpRequest r, IFormCollection f, string k) => int.TryParse(P(r, f, k), out int v) ? v : 0;
        static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : null;
        static async Task<(int Cid, string Name)?> Who(HttpRequest r)
        {
            var c = await Login.Caller(r);
            if (c != null) lock (Gate) St.Names[c.Value.Cid] = c.Value.Name;
            return c;
        }
        static string Name(int cid) => St.Names.TryGetValue(cid, out var n) ? n : "";
        static bool Week(DateTime at) => DateTime.Now - at < TimeSpan.FromDays(7);
        static int Score(int cid, bool week = false) => St.Points.Where(p => p.Cid == cid && (!week || Week(p.At))).Sum(p => p.N);
        /// <summary>The level an account's progress has reached, by the game's own steps (the stand-in sends no limits of its own).</summary>
        public static int Level(int cid) { lock (Gate) return LevelRules.FromScore(Score(cid), null); }
        static void Add(int cid, int n) => St.Points.Add(new Act { Cid = cid, N = n, Kind = "pts", At = DateTime.Now });
        static int Tier(double n, int[] steps) => steps.Count(s => n >= s);

        /// <summary>The server's id of a game id with a type prefix (as the game's Progress.ServerId).</summary>
        static (string Id, string Type) Sid(string raw)
        {
            if (string.IsNullOrEmpty(raw) || char.IsDigit(raw[0])) return (raw, "0");
            foreach (var (pre, t) in new[] { ("ksam:", "1"), ("eu:", "4"), ("svk:", "13") })
                if (raw.StartsWith(pre)) return (raw.Substring(pre.Length), t);
            return raw.StartsWith("wiki:") ? ("Wiki_" + raw.Substring(raw.LastIndexOf(':') + 1), "9") : (raw, "0");
        }
        static Backend.Place Known(string id)
        {
            string s = Sid(id).Id ?? "";
            return Backend.Places.FirstOrDefault(p => p.Id == s || s.EndsWith("/" + p.Id));
        }
        /// <summary>The numeric item type of a discovery: its place's, else the first one the data set gives its type name, else -1.</summary>
        static int TypeId(Disc d) =>
            int.TryParse(Known(d.Id)?.TypeId, out int t) ? t
            : Backend.Places.Where(p => p.Type == d.Type && p.TypeId != "").Select(p => int.Parse(p.TypeId)).DefaultIfEmpty(-1).First();
        static string Town(string lat, string lon) =>
            double.TryParse(lat, NumberStyles.Float, Inv, out var la) && double.TryParse(lon, NumberStyles.Float, Inv, out var lo) ? Backend.NearestTown(la, lo)?.Name ?? "" : "";
        static List<Disc> Mine(int? cid) => St.Found.Where(d => d.Cid == cid).ToList();

        public static void Map(WebApplication app)
        {
            string[] both = { "GET", "POST" };
            app.MapGet("/heritage-hunter-game/progress.php", Get).RequireHost(Host);
            app.MapPost("/heritage-hunter-game/discover.php", Discover).RequireHost(Host);
            app.MapPost("/heritage-hunter-game/claim.php", Claim).RequireHost(Host);
            app.MapGet("/api/UpdateClaim.php", UpdateClaim).RequireHost(Host);
            app.MapMethods("/heritage-hunter-game/smallfinds.php", both, SmallFinds).RequireHost(Host);
            app.MapGet("/api/dayactivity.php", DayActivity).RequireHost(Host);
            app.MapGet("/api/userbadges.php", Badges).RequireHost(Host);
            app.MapGet("/api/collections.php", Collections).RequireHost(Host);
            app.MapGet("/api/hometoplist.php", HomeList).RequireHost(Host);
            app.MapGet("/api/getScores.php", async (HttpRequest r) => { await Who(r); lock (Gate) return Json(Arr(St.Points.Select(p => p.Cid).Distinct()
                .OrderByDescending(c => Score(c)).Select(c => (JsonNode)new JsonObject { ["cid"] = c, ["name"] = Name(c), ["score"] = Score(c) }))); }).RequireHost(Host);
            app.MapGet("/api/walktoplist.php", WalkList).RequireHost(Host);
            app.MapMethods("/api/areacells.php", both, AreaCells).RequireHost(Host);
            app.MapGet("/heritage-hunter-game/mywrecks.php", Wrecks).RequireHost(Host);
            app.MapMethods("/heritage-hunter-game/underworld.php", both, Underworld).RequireHost(Host);
            app.MapMethods("/api/testmode.php", both, TestMode).RequireHost(Host);
            // Only the stand-in's tests call this host: marks cid an admin.
            app.MapPost("/stub/admin", async (HttpRequest r) =>
            {
                int cid = I(r, await Form(r), "cid");
                lock (Gate) Admins.Add(cid);
                return Json(new JsonObject { ["ok"] = 1, ["cid"] = cid });
            }).RequireHost("stub");
            // Only the stand-in's tests call this: drops a place's claim and its challenges, so a test starts from an unclaimed place.
            app.MapPost("/stub/unclaim", async (HttpRequest r) =>
            {
                string sid = Sid(P(r, await Form(r), "id")).Id ?? "";
                lock (Gate) { St.Claims.Remove(sid); St.Chals.RemoveAll(h => h.StoryId == sid); Save(); }
                return Json(new JsonObject { ["ok"] = 1 });
            }).RequireHost("stub");
        }

        /// <summary>progress.php: the caller's discovered and claimed ids, score and counts by type; exhibits=1 the discovered places by type.</summary>
        static async Task<IResult> Get(HttpRequest r)
        {
            var c = await Who(r);
            lock (Gate)
            {
                var mine = Mine(c?.Cid);
                if (r.Query["exhibits"] == "1")
                    return Json(new JsonObject { ["exhibits"] = Arr(mine.GroupBy(TypeId).Select(g => (JsonNode)new JsonObject { ["type"] = g.Key, ["items"] = Arr(g.Select(d => (JsonNode)new JsonObject
                    {
                        ["Name"] = d.Name, ["StoryId"] = d.Id, ["Latitude"] = d.Lat, ["Longitude"] = d.Lon, ["Image"] = d.Image, ["Description"] = d.Desc, ["StoryText"] = d.Text,
                        ["Wplink"] = d.Url, ["ItemType"] = new JsonObject { ["id"] = g.Key.ToString(), ["ItemName"] = d.Type }, ["Town"] = Town(d.Lat, d.Lon),
                    })) })) });
                var claims = St.Claims.Where(k => k.Value.Cid == c?.Cid).Select(k => (JsonNode)k.Key).ToList();
                return Json(new JsonObject
                {
                    ["ok"] = 1, ["ids"] = Arr(mine.Select(d => (JsonNode)d.Id)), ["claimIds"] = Arr(claims), ["score"] = c == null ? 0 : Score(c.Value.Cid),
                    ["discovered"] = mine.Count, ["claims"] = claims.Count,
                    ["types"] = Arr(mine.GroupBy(d => (TypeId(d), d.Type)).Select(g => (JsonNode)new JsonObject { ["id"] = g.Key.Item1, ["name"] = g.Key.Type, ["n"] = g.Count() })),
                });
            }
        }

        /// <summary>discover.php: keeps the caller's discovery with the place data it carries (or the data set's); first when nobody had it.</summary>
        static async Task<IResult> Discover(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            if (c == null) return Login401;
            string id = P(r, f, "id");
            if (string.IsNullOrEmpty(id)) return Json(new JsonObject { ["ok"] = 0, ["stored"] = 0, ["reason"] = "id" }, 400);
            lock (Gate)
            {
                if (St.Found.Any(d => d.Cid == c.Value.Cid && d.Id == id)) return Json(new JsonObject { ["ok"] = 1, ["stored"] = 0, ["first"] = 0, ["reason"] = "known" });
                bool first = !St.Found.Any(d => d.Id == id);
                var k = Known(id);
                St.Found.Add(new Disc
                {
                    Cid = c.Value.Cid, Id = id, Name = P(r, f, "name") ?? k?.Name, Lat = P(r, f, "lat") ?? k?.Lat, Lon = P(r, f, "lon") ?? k?.Lon,
                    Type = P(r, f, "itemname") ?? k?.Type, Image = P(r, f, "image"), Desc = P(r, f, "desc") ?? k?.Desc, Text = P(r, f, "text") ?? k?.Desc,
                    Url = P(r, f, "url"), At = DateTime.Now,
                });
                Add(c.Value.Cid, DiscoverXp);
                Save();
                return Json(new JsonObject { ["ok"] = 1, ["stored"] = 1, ["first"] = first ? 1 : 0, ["reason"] = "" });
            }
        }

        /// <summary>
        /// claim.php: the quiz answered must be the place's own (quizcms gives an own story its question; other places get
        /// one of the town's, or the game makes one up: quizid 0). Someone else's claim stays theirs ("owned").
        /// </summary>
        static async Task<IResult> Claim(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            if (c == null) return Login401;
            string id = P(r, f, "id");
            int quiz = I(r, f, "quizid");
            JsonObject No(string why, string owner = "") => new() { ["ok"] = 1, ["stored"] = 0, ["reason"] = why, ["owner"] = owner };
            var own = Backend.Places.FirstOrDefault(p => p.Src == "telrorix" && p.Id == id && p.Question != "");
            if (string.IsNullOrEmpty(id) || (own != null ? quiz != own.Row : quiz != 0 && !Backend.Places.Any(p => p.Row == quiz))) return Json(No("quiz"));
            lock (Gate)
            {
                string sid = Sid(id).Id;
                if (St.Claims.TryGetValue(sid, out var o)) return Json(No(o.Cid == c.Value.Cid ? "mine" : "owned", o.Name));
                St.Claims[sid] = new Own { Cid = c.Value.Cid, Name = c.Value.Name, At = DateTime.Now };
                Add(c.Value.Cid, ClaimXp);
                Save();
            }
            return Json(new JsonObject { ["ok"] = 1, ["stored"] = 1, ["reason"] = "", ["owner"] = c.Value.Name });
        }

        /// <summary>
        /// UpdateClaim.php: OnlyUser=1 lists the challenges on the caller's claims; challenge=1 keeps a won challenge;
        /// challenge=0 is the owner's defence: a right answer faster than the challenger keeps the claim, else it passes on.
        /// </summary>
        static async Task<IResult> UpdateClaim(HttpRequest r)
        {
            var q = r.Query;
            var c = await Who(r);
            lock (Gate)
            {
                if (q["OnlyUser"] == "1")
                    return Json(new JsonObject { ["ClaimUsers"] = Arr(St.Chals.Where(h => h.Owner == c?.Cid).Select(h => (JsonNode)new JsonObject
                    {
                        ["Id"] = h.Owner.ToString(), ["ChallengedById"] = h.By.ToString(), ["StoryId"] = h.StoryId, ["StoryType"] = h.Type, ["ClaimChallengerName"] = h.ByName,
                        ["ChallengeTimestamp"] = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(h.At.ToUniversalTime(), "Europe/Stockholm").ToString("yyyy-MM-dd HH:mm:ss", Inv),
                        ["quizQuestion"] = Quiz(Known(h.StoryId)),
                    })) });
                if (c == null) return Login401;
                string sid = q["StoryId"];
                int.TryParse(q["challengeduserID"], out int owner);
                int.TryParse(q["challengedBy"], out int by);
                int.TryParse(q["secondselapsed"], out int secs);
                if (q["challenge"] == "1")
                {
                    St.Chals.RemoveAll(h => h.StoryId == sid && h.By == c.Value.Cid);
                    int.TryParse(q["quizid"], out int qid);
                    St.Chals.Add(new Chal { StoryId = sid, Type = q["StoryType"], Owner = owner, By = c.Value.Cid, ByName = c.Value.Name, Secs = secs, QuizId = qid, At = DateTime.Now });
                    Save();
                    return Json(new JsonObject { ["ok"] = 1 });
                }
                var ch = St.Chals.FirstOrDefault(h => h.StoryId == sid && h.Owner == c.Value.Cid && h.By == by);
                if (ch != null)
                {
                    St.Chals.Remove(ch);
                    if (!(q["quizstate"] == "2" && secs < ch.Secs)) St.Claims[sid] = new Own { Cid = ch.By, Name = ch.ByName, At = DateTime.Now };
                    Save();
                }
                return Json(new JsonObject { ["geouser"] = new JsonObject { ["Id"] = St.Claims.TryGetValue(sid ?? "", out var o) ? o.Cid.ToString() : "0" } });
            }
        }

        /// <summary>The claim on a place as the stories carry it (claimUser: cid, ClaimOwnerName, ChallengedById of its latest challenger), or null.</summary>
        public static JsonObject ClaimUser(string id)
        {
            string sid = Sid(id).Id ?? "";
            lock (Gate)
                return St.Claims.TryGetValue(sid, out var o) ? new JsonObject
                {
                    ["cid"] = o.Cid.ToString(), ["ClaimOwnerName"] = o.Name,
                    ["ChallengedById"] = (St.Chals.LastOrDefault(h => h.StoryId == sid)?.By ?? 0).ToString(),
                } : null;
        }

        /// <summary>A place's own question in quizcms.php's shape, or null.</summary>
        static JsonObject Quiz(Backend.Place p) => p == null || p.Question == "" ? null : new JsonObject
        {
            ["qid"] = p.Row.ToString(), ["QuizRubrik"] = "", ["Question"] = p.Question, ["Answers"] = new JsonArray(p.Wrong1, p.Right, p.Wrong2), ["RightAnswer"] = p.Right,
            ["Explanation"] = p.Desc, ["QuizSource"] = "", ["TemplateKind"] = "", ["timetothink"] = "20", ["timeperiodid"] = "0",
        };

        /// <summary>
        /// smallfinds.php: mine=1 the caller's picked ids; under=1&amp;x&amp;y the finds of z14 tile x,y, drawn from data/finds.tsv
        /// by a generator seeded with the tile (the same tile always gives the same finds); POST finds="id|lat|lon;…" keeps new picks.
        /// </summary>
        static async Task<IResult> SmallFinds(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            if (r.Query["under"] == "1")
            {
                int x = I(r, f, "x"), y = I(r, f, "y");
                var b = World.Bounds(14, x, y);
                var rnd = new Random(x * 16384 + y);
                return Json(new JsonObject { ["ok"] = 1, ["f"] = Arr(Enumerable.Range(0, 6 + rnd.Next(7)).Select(i =>
                {
                    var k = FindKinds[rnd.Next(FindKinds.Count)];
                    var a = new JsonArray(Math.Round(b.MinY + rnd.NextDouble() * b.Height, 6), Math.Round(b.MinX + rnd.NextDouble() * b.Width, 6), k[0], k[1], int.Parse(k[2]), $"sf{x}_{y}_{i}");
                    if (k.Length > 3) a.Add(k[3]);
                    return (JsonNode)a;
                })) });
            }
            lock (Gate)
            {
                if (r.Method == "GET")
                {
                    var ids = St.Finds.Where(d => d.Cid == c?.Cid).Select(d => (JsonNode)d.Id).ToList();
                    return Json(new JsonObject { ["ok"] = 1, ["ids"] = Arr(ids), ["total"] = ids.Count, ["pts"] = FindPts, ["pts_online"] = FindPts });
                }
                if (c == null) return Login401;
                int stored = 0;
                foreach (var s in (P(r, f, "finds") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Take(25).Select(s => s.Split('|')))
                {
                    if (s[0] == "" || St.Finds.Any(d => d.Cid == c.Value.Cid && d.Id == s[0])) continue;
                    St.Finds.Add(new Act { Cid = c.Value.Cid, Id = s[0], Kind = "find", Lat = s.Length > 2 ? Backend.D(s[1]) : 0, Lon = s.Length > 2 ? Backend.D(s[2]) : 0, At = DateTime.Now });
                    stored++;
                }
                if (stored > 0) { Add(c.Value.Cid, stored * FindPts); Save(); }
                return Json(new JsonObject { ["ok"] = 1, ["stored"] = stored, ["score"] = Score(c.Value.Cid) });
            }
        }

        static DateTime Day(string s) => DateTime.TryParseExact(s, new[] { "yyyy-MM-dd", "yyyyMMdd" }, Inv, DateTimeStyles.None, out var d) ? d : DateTime.Today;
        /// <summary>The run of active days up to today (or yesterday) and the longest run.</summary>
        static (int Now, int Best) Streak(int cid)
        {
            var days = St.Days.TryGetValue(cid, out var m) ? m.Keys.Select(Day).ToHashSet() : new HashSet<DateTime>();
            int best = days.Where(d => !days.Contains(d.AddDays(-1))).Select(d => { int n = 1; while (days.Contains(d.AddDays(n))) n++; return n; }).DefaultIfEmpty(0).Max();
            var t = days.Contains(DateTime.Today) ? DateTime.Today : DateTime.Today.AddDays(-1);
            int now = 0;
            while (days.Contains(t.AddDays(-now))) now++;
            return (now, best);
        }

        /// <summary>dayactivity.php: action=add keeps the day's counts; both answer the streak.</summary>
        static async Task<IResult> DayActivity(HttpRequest r)
        {
            var c = await Who(r);
            if (c == null) return Login401;
            var q = r.Query;
            lock (Gate)
            {
                if (q["action"] == "add")
                {
                    if (!St.Days.TryGetValue(c.Value.Cid, out var m)) St.Days[c.Value.Cid] = m = new();
                    m[Day(q["Day"]).ToString("yyyy-MM-dd", Inv)] = new[] { q["Quests"], q["Discovers"], q["Claims"] }.Select(v => int.TryParse(v, out int n) ? n : 0).ToArray();
                    Save();
                }
                var (now, best) = Streak(c.Value.Cid);
                return Json(new JsonObject { ["Streak"] = now, ["BestStreak"] = best, ["StreakMeters"] = 0, ["Frozen"] = new JsonArray(), ["Today"] = DateTime.Today.ToString("yyyy-MM-dd", Inv) });
            }
        }

        /// <summary>A z17 cell's edge in metres.</summary>
        static double CellM(string xy)
        {
            var p = xy.Split(',');
            return 40075016.7 * Math.Cos(World.Bounds(17, int.Parse(p[0]), int.Parse(p[1])).Centre.Y * Math.PI / 180) / 131072;
        }
        /// <summary>Metres walked: the cells reported (each once a day) times their edge.</summary>
        static int Walked(IEnumerable<Act> cells) => (int)cells.Sum(a => CellM(a.Id));
        /// <summary>A tier told once: new when higher than the last reply said.</summary>
        static int New(int cid, string key, int tier)
        {
            string k = cid + ":" + key;
            if (tier <= St.Seen.GetValueOrDefault(k)) return 0;
            St.Seen[k] = tier;
            return 1;
        }

        /// <summary>userbadges.php (or ?cid=): walk, streak and day badges, and a tier per category of the caller's discoveries.</summary>
        static async Task<IResult> Badges(HttpRequest r)
        {
            var c = await Who(r);
            int cid = c?.Cid ?? (int.TryParse(r.Query["cid"], out int v) ? v : 0);
            lock (Gate)
            {
                var cells = St.Cells.Where(a => a.Cid == cid).ToList();
                int day = cells.GroupBy(a => a.At.Date).Select(Walked).DefaultIfEmpty(0).Max(), total = Walked(cells);
                var ids = new List<string>();
                if (cells.Count > 0) ids.Add("first");
                foreach (var (id, ok) in new[] { ("dist1", day >= 1000), ("dist5", day >= 5000), ("dist10", total >= 10000), ("dist50", total >= 50000),
                         ("streak3", Streak(cid).Best >= 3), ("streak7", Streak(cid).Best >= 7), ("stories5", Mine(cid).GroupBy(d => d.At.Date).Any(g => g.Count() >= 5)) })
                    if (ok) ids.Add(id);
                var cats = Cats.Values.Distinct().Select(cat =>
                {
                    int n = Mine(cid).Count(d => Cats.GetValueOrDefault(d.Type ?? "") == cat), t = Tier(n, CatSteps);
                    return (JsonNode)new JsonObject { ["id"] = cat, ["tier"] = t, ["n"] = n, ["next"] = CatSteps.FirstOrDefault(s => s > n, n), ["new"] = New(cid, cat, t) };
                }).ToList();
                Save();
                return Json(new JsonObject { ["ok"] = 1, ["badges"] = Arr(ids.Select(i => (JsonNode)new JsonObject { ["id"] = i })), ["cat"] = Arr(cats) });
            }
        }

        /// <summary>collections.php: per set of data/collections.tsv the caller's finds, and the data set's places in Sweden and in the county.</summary>
        static async Task<IResult> Collections(HttpRequest r)
        {
            var c = await Who(r);
            string county = r.Query["county"];
            static bool In(string label, string name, string type)
            {
                name ??= "";
                int i = name.IndexOf(" (", StringComparison.Ordinal);
                return string.Equals((i > 0 ? name.Substring(0, i) : name).Trim(), label, StringComparison.OrdinalIgnoreCase) || string.Equals(type, label, StringComparison.OrdinalIgnoreCase);
            }
            lock (Gate)
            {
                var mine = Mine(c?.Cid);
                var sets = Sets.Select(s => (s, found: mine.Count(d => In(s[1], d.Name, d.Type)), all: Backend.Places.Where(p => In(s[1], p.Name, p.Type)).ToList()))
                    .Where(x => x.found > 0 || x.all.Count > 0).Select(x => (JsonNode)new JsonObject
                    {
                        ["id"] = x.s[0], ["label"] = x.s[1], ["found"] = x.found, ["total"] = x.all.Count,
                        ["totalCounty"] = x.all.Count(p => Backend.NearestTown(p.La, p.Lo)?.County == county),
                    });
                return Json(new JsonObject { ["ok"] = 1, ["county"] = county, ["sets"] = Arr(sets), ["seasons"] = new JsonArray(), ["timeline"] = new JsonArray() });
            }
        }

        /// <summary>hometoplist.php: the week's scores of everyone with the caller's home town; action=set changes it once a week.</summary>
        static async Task<IResult> HomeList(HttpRequest r)
        {
            var c = await Who(r);
            if (c == null) return r.Query["action"] == "set" ? Login401 : Json(new JsonObject { ["ok"] = 1, ["home"] = "", ["members"] = 0, ["canChange"] = 1, ["list"] = new JsonArray() });
            int cid = c.Value.Cid;
            lock (Gate)
            {
                var h = St.Homes.GetValueOrDefault(cid);
                bool can = h == null || DateTime.Now >= h.At.AddDays(7);
                string after = can ? "" : h.At.AddDays(7).ToString("yyyy-MM-dd", Inv), town = r.Query["town"];
                if (r.Query["action"] == "set" && !string.IsNullOrEmpty(town) && !string.Equals(town, h?.Town, StringComparison.OrdinalIgnoreCase))
                {
                    if (!can) return Json(new JsonObject { ["ok"] = 0, ["error"] = "wait", ["changeAfter"] = after });
                    St.Homes[cid] = h = new Home { Town = town, At = DateTime.Now };
                    (can, after) = (false, h.At.AddDays(7).ToString("yyyy-MM-dd", Inv));
                    Save();
                }
                var rows = St.Homes.Where(m => h != null && string.Equals(m.Value.Town, h.Town, StringComparison.OrdinalIgnoreCase))
                    .Select(m => (cid: m.Key, score: Score(m.Key, true))).OrderByDescending(m => m.score)
                    .Select((m, i) => new JsonObject { ["rank"] = i + 1, ["cid"] = m.cid, ["score"] = m.score, ["name"] = Name(m.cid) }).ToList();
                return Json(new JsonObject
                {
                    ["ok"] = 1, ["home"] = h?.Town ?? "", ["members"] = rows.Count, ["canChange"] = can ? 1 : 0, ["changeAfter"] = after,
                    ["list"] = Arr(rows), ["me"] = rows.FirstOrDefault(m => (int)m["cid"] == cid)?.DeepClone(),
                });
            }
        }

        /// <summary>walktoplist.php?period=week|total: metres walked (area cells) ranked.</summary>
        static async Task<IResult> WalkList(HttpRequest r)
        {
            var c = await Who(r);
            bool week = r.Query["period"] == "week";
            lock (Gate)
            {
                var rows = St.Cells.Where(a => !week || Week(a.At)).GroupBy(a => a.Cid).Select(g => (cid: g.Key, m: Walked(g))).OrderByDescending(x => x.m)
                    .Select((x, i) => new JsonObject { ["cid"] = x.cid, ["name"] = Name(x.cid), ["rank"] = i + 1, ["meters"] = x.m }).ToList();
                return Json(new JsonObject { ["ok"] = 1, ["me"] = rows.FirstOrDefault(x => (int)x["cid"] == c?.Cid)?.DeepClone(), ["list"] = Arr(rows) });
            }
        }

        /// <summary>areacells.php: POST keeps the caller's z17 cells (once a day each); GET mine=1 the share of each area (data/areas.tsv) and kommun covered.</summary>
        static async Task<IResult> AreaCells(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            lock (Gate)
            {
                if (r.Method == "POST")
                {
                    if (c == null) return Login401;
                    foreach (var xy in (P(r, f, "cells") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).Take(200))
                        if (xy.Split(',') is [var x, var y] && int.TryParse(x, out _) && int.TryParse(y, out _)
                            && !St.Cells.Any(a => a.Cid == c.Value.Cid && a.Id == xy && a.At.Date == DateTime.Today))
                            St.Cells.Add(new Act { Cid = c.Value.Cid, Id = xy, Kind = "cell", At = DateTime.Now });
                    Save();
                    return Json(new JsonObject { ["ok"] = 1 });
                }
                var mine = St.Cells.Where(a => a.Cid == c?.Cid).Select(a => a.Id).ToHashSet();
                var areas = Areas.Select(a =>
                {
                    var cells = World.Cover(new NetTopologySuite.Geometries.Envelope(Backend.D(a[3]), Backend.D(a[5]), Backend.D(a[2]), Backend.D(a[4])), 17).Select(t => t.X + "," + t.Y).ToList();
                    return (a, v: cells.Count(mine.Contains), t: cells.Count);
                }).ToList();
                var k = areas.GroupBy(x => x.a[1]).Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["v"] = g.Sum(x => x.v), ["t"] = g.Sum(x => x.t) });
                var list = areas.Select(x => { int t = Tier(100.0 * x.v / x.t, PctSteps); return (JsonNode)new JsonObject
                    { ["name"] = x.a[0], ["kommun"] = x.a[1], ["v"] = x.v, ["t"] = x.t, ["tier"] = t, ["new"] = c == null ? 0 : New(c.Value.Cid, "area:" + x.a[0], t) }; }).ToList();
                Save();
                return Json(new JsonObject { ["ok"] = 1, ["k"] = Arr(k), ["a"] = Arr(list) });
            }
        }

        /// <summary>mywrecks.php: the wrecks the caller explored below or discovered.</summary>
        static async Task<IResult> Wrecks(HttpRequest r)
        {
            var c = await Who(r);
            lock (Gate)
            {
                var mine = Mine(c?.Cid);
                var ids = St.Under.Where(u => u.Cid == c?.Cid && u.Kind == "explore").Select(u => u.Id)
                    .Concat(mine.Where(d => (d.Type ?? "").Contains("båtlämning") || (d.Name ?? "").StartsWith("Fartygs-/båtlämning")).Select(d => d.Id)).Distinct();
                return Json(new JsonObject { ["ok"] = 1, ["w"] = Arr(ids.Select(id =>
                {
                    var d = mine.FirstOrDefault(d => d.Id == id);
                    var k = Known(id);
                    return (JsonNode)new JsonObject { ["name"] = d?.Name ?? k?.Name ?? id, ["desc"] = d?.Desc ?? k?.Desc ?? "", ["year"] = 0 };
                })) });
            }
        }

        /// <summary>underworld.php: coins and lantern oil, descents, explored wrecks, walked streams, knocks and their answers, week goals, test objects.</summary>
        static async Task<IResult> Underworld(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            string action = P(r, f, "action"), id = P(r, f, "id") ?? P(r, f, "obj") ?? "";
            double la = double.TryParse(P(r, f, "lat"), NumberStyles.Float, Inv, out var a1) ? a1 : 0, lo = double.TryParse(P(r, f, "lon"), NumberStyles.Float, Inv, out var a2) ? a2 : 0;
            lock (Gate)
            {
                int cid = c?.Cid ?? 0;
                var others = St.Under.Where(u => u.Cid != cid);
                if (r.Method == "GET")
                    switch (action)
                    {
                        case "knocks":
                            return Json(new JsonObject { ["knocks"] = Arr(St.Under.Select((u, i) => (u, i)).Where(x => x.u.Kind == "knock" && Backend.Meters(la, lo, x.u.Lat, x.u.Lon) < 300)
                                .Select(x => (JsonNode)new JsonObject { ["id"] = "k" + x.i, ["mine"] = x.u.Cid == cid ? 1 : 0, ["answered"] = x.u.Ans > 0 ? new JsonObject { ["by"] = Name(x.u.Ans) } : null })) });
                        case "me":
                            var mine = St.Under.Where(u => u.Cid == cid).ToList();
                            int Of(string k) => mine.Count(u => u.Kind == k);
                            int well = Of("descend"), midden = mine.Count(u => u.Kind == "knock" && !u.Id.StartsWith("wreck:")), stream = Of("walk"), wreck = Of("explore");
                            return Json(new JsonObject { ["ok"] = 1, ["app_today"] = 0, ["pass"] = well + midden + stream + wreck, ["double"] = 0, ["now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                ["pass_kinds"] = new JsonObject { ["well"] = well, ["midden"] = midden, ["stream"] = stream, ["wreck"] = wreck } });
                        case "state":
                            var wells = new JsonObject();
                            foreach (var w in (r.Query["ids"].ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries).Distinct())
                            {
                                var cat = others.FirstOrDefault(u => u.Kind == "knock" && u.Id == w);
                                var lit = others.FirstOrDefault(u => u.Kind == "walk" && u.Id == w);
                                if (cat != null || lit != null)
                                    wells[w] = new JsonObject { ["cat"] = cat == null ? null : new JsonObject { ["by"] = Name(cat.Cid) }, ["lit"] = lit == null ? null : new JsonObject { ["by"] = Name(lit.Cid) } };
                            }
                            return Json(new JsonObject { ["wells"] = wells });
                        case "goal":
                            string area = r.Query["area"];
                            int above = St.Found.Count(d => Week(d.At) && string.Equals(Town(d.Lat, d.Lon), area, StringComparison.OrdinalIgnoreCase));
                            int below = St.Under.Count(u => Week(u.At) && u.Kind is "descend" or "explore" or "walk" && string.Equals(u.Area, area, StringComparison.OrdinalIgnoreCase));
                            return Json(new JsonObject { ["ok"] = 1, ["folk"] = 0, ["target"] = GoalTarget, ["above"] = above, ["below"] = below,
                                ["reached"] = above >= GoalTarget && below >= GoalTarget ? 1 : 0, ["bonus"] = 0, ["bonus_points"] = 0 });
                        case "testobjects":
                            if (c == null || !Admins.Contains(cid)) return Json(new JsonObject { ["objects"] = new JsonArray() });
                            JsonObject O(string kind, string oid, string title, double north, double east, int year) => new()
                            {
                                ["kind"] = kind, ["id"] = oid, ["title"] = title, ["year"] = year, ["text"] = "",
                                ["lat"] = Math.Round(la + north / 111320, 6), ["lon"] = Math.Round(lo + east / (111320 * Math.Cos(la * Math.PI / 180)), 6),
                            };
                            return Json(new JsonObject { ["objects"] = new JsonArray(O("oldwell", "raa:test-well-" + cid, "Testbrunn", 8, 0, 1750), O("manhole", "osm:ntest" + cid, "", 8, 10, 0),
                                O("midden", "raa:test-midden-" + cid, "Stadslager", -15, -15, 0), O("creature", "test-vasen-" + cid, "Näcken i bäcken", 30, 0, 0)) });
                    }
                if (c == null) return Login401;
                var act = new Act { Cid = cid, Kind = action, Id = id, Area = P(r, f, "area"), Lat = la, Lon = lo, At = DateTime.Now };
                JsonObject reply = new() { ["ok"] = 1 };
                switch (action)
                {
                    case "offer":
                        if (St.Under.Any(u => u.Cid == cid && u.Kind == "offer" && u.Id == id && u.At.Date == DateTime.Today))
                            return Json(new JsonObject { ["ok"] = 0, ["error"] = "offered", ["oil"] = St.Oil.GetValueOrDefault(cid) }, 409);
                        St.Oil[cid] = St.Oil.GetValueOrDefault(cid) + OfferOil;
                        reply["oil_added"] = OfferOil; reply["oil"] = St.Oil[cid];
                        break;
                    case "useoil":
                        reply["oil"] = St.Oil.GetValueOrDefault(cid);
                        St.Oil[cid] = 0;
                        Save();
                        return Json(reply);
                    case "descend":
                        var opener = others.FirstOrDefault(u => u.Kind == "descend" && u.Id == id);
                        bool again = St.Under.Any(u => u.Cid == cid && u.Kind == "descend" && u.Id == id);
                        reply["oil_bonus"] = opener != null ? OfferOil : 0;
                        reply["open"] = opener == null ? null : new JsonObject { ["by"] = Name(opener.Cid) };
                        if (opener != null && !again) Social.Helped(cid, opener.Cid, Name(opener.Cid));
                        break;
                    case "knock":
                        var knocked = St.Under.FirstOrDefault(u => u.Kind == "knock" && u.Cid != cid && u.Ans == 0 && Backend.Meters(la, lo, u.Lat, u.Lon) < 50);
                        if (knocked != null) { knocked.Ans = cid; Social.Helped(knocked.Cid, cid, c.Value.Name); }
                        break;
                    case "explore": case "catseen": case "walk": break;
                    default: return Json(Err("action"), 400);
                }
                St.Under.Add(act);
                Save();
                return Json(reply);
            }
        }

        /// <summary>testmode.php: admin only for the accounts the tests marked; an admin's POST on=0|1 is kept.</summary>
        static async Task<IResult> TestMode(HttpRequest r)
        {
            var f = await Form(r);
            var c = await Who(r);
            lock (Gate)
            {
                bool admin = c != null && Admins.Contains(c.Value.Cid);
                if (r.Method == "POST")
                {
                    if (c == null) return Login401;
                    if (!admin) return Json(Err("admin"), 403);
                    if (P(r, f, "on") == "1") St.TestOn.Add(c.Value.Cid); else St.TestOn.Remove(c.Value.Cid);
                    Save();
                }
                return Json(new JsonObject { ["ok"] = 1, ["admin"] = admin ? 1 : 0, ["on"] = admin && St.TestOn.Contains(c.Value.Cid) ? 1 : 0 });
            }
        }
    }
}
