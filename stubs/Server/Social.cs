// Stands in for www.telrorix.se's social routes: presence and players on site, place notes (riddles, time capsules), 1:1 chat, co-op thanks, guide groups and shared photo poses; kept in memory and in state/social.json.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Social
    {
        const string Host = "www.telrorix.se";
        const int Near = 6000, PresenceMinutes = 5, MaxChars = 280, Lanterns = 3, LanternHours = 24;
        // A riddle is answered at its note (the game opens notes within 4 m); a wrong answer locks that reader's next try.
        const int AnswerReach = 50, RiddleLockSec = 10;

        public class Pres { public string Name; public double Lat, Lon, Course, Speed; public DateTime At; }
        public class Note
        {
            public int Id, Cid, Right = -1, LitBy; public string Name, Text, Kind, Ts, Open = "", Hint = "", Secret = ""; public double Lat, Lon;
            public bool Gone; public DateTime LitUntil; public List<string> Choices = new();
            public HashSet<int> Readers = new(), Thanks = new(), Solved = new(), Followers = new(), Hidden = new();
            public Dictionary<int, int> Tries = new();
            public Dictionary<int, DateTime> LockedUntil = new();
        }
        public class Msg { public int Id, From, To, Note; public string Text, Ts; public bool Read; }
        public class Member { public string Name; public double Lat, Lon; public List<string> Visited = new(); }
        public class Help { public string Hid, ByName; public int Cid, By; public bool Thanked; }
        public class State
        {
            public Dictionary<int, string> Names = new();
            public Dictionary<int, Pres> Presence = new();
            public List<Note> Notes = new();
            public List<Msg> Chat = new();
            public List<Help> Helps = new();
            public HashSet<string> Blocks = new(), Reports = new();        // "who:whom"
            public Dictionary<string, int> Cleared = new();                 // "who:with" -> last message id deleted on who's side
            public Dictionary<string, Dictionary<int, Member>> Groups = new();
            public Dictionary<string, Dictionary<string, double>> Poses = new();
        }

        static readonly object Gate = new();
        static readonly JsonSerializerOptions Opt = new() { IncludeFields = true };
        static State _st;
        static State St => _st ??= File.Exists(Server.StateFile("social.json"))
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(Server.StateFile("social.json")), Opt) : new State();
        static void Save() => File.WriteAllText(Server.StateFile("social.json"), JsonSerializer.Serialize(St, Opt));

        static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        static JsonArray Arr(IEnumerable<JsonNode> e) => new(e.ToArray());
        static JsonObject Err(string e) => new() { ["ok"] = 0, ["error"] = e };
        static IResult Login401 => Backend.Json(Err("login"), 401);

        /// <summary>A request's field: the form's last value, else the query's.</summary>
        static string P(HttpRequest r, IFormCollection f, string k) => f?[k].LastOrDefault() ?? r.Query[k].LastOrDefault();
        static int I(HttpRequest r, IFormCollection f, string k) => int.TryParse(P(r, f, k), out int v) ? v : 0;

        /// <summary>The signed-in caller (its name kept for others' replies), and the form of a POST.</summary>
        static async Task<(int Cid, string Name)?> Who(HttpRequest r)
        {
            var c = await Login.Caller(r);
            if (c != null) lock (Gate) St.Names[c.Value.Cid] = c.Value.Name;
            return c;
        }
        static async Task<IFormCollection> Form(HttpRequest r) => r.HasFormContentType ? await r.ReadFormAsync() : null;
        static string Name(int cid) => St.Names.TryGetValue(cid, out var n) ? n : "";

        /// <summary>A helper in the underworld: the helped player is asked once to thank them (thanks.php list).</summary>
        public static void Helped(int cid, int by, string byName)
        {
            lock (Gate) { St.Helps.Add(new Help { Hid = "h" + (St.Helps.Count + 1), Cid = cid, By = by, ByName = byName }); Save(); }
        }

        public static void Map(WebApplication app)
        {
            string[] both = { "GET", "POST" };
            app.MapMethods("/heritage-hunter-game/presence.php", both, Presence).RequireHost(Host);
            app.MapGet("/api/getAllClaimersAndDiscoveres.php", OnSite).RequireHost(Host);
            app.MapMethods("/api/gs_notes.php", both, Notes).RequireHost(Host);
            app.MapMethods("/api/gs_chat.php", both, Chat).RequireHost(Host);
            app.MapGet("/api/thanks.php", Thanks).RequireHost(Host);
            app.MapPost("/heritage-hunter-game/guidegroup.php", Group).RequireHost(Host);
            app.MapMethods("/heritage-hunter-game/photopose.php", both, Pose).RequireHost(Host);
        }

        // presence.php: POST keeps the caller's place; GET lists the other players there lately, near the point.
        static async Task<IResult> Presence(HttpRequest r)
        {
            var me = await Who(r);
            var f = await Form(r);
            List<KeyValuePair<int, Pres>> list;
            lock (Gate)
            {
                if (HttpMethods.IsPost(r.Method))
                {
                    if (me == null) return Login401;
                    St.Presence[me.Value.Cid] = new Pres { Name = me.Value.Name, Lat = Backend.D(P(r, f, "lat")), Lon = Backend.D(P(r, f, "lon")),
                        Course = Backend.D(P(r, f, "course") ?? "0"), Speed = Backend.D(P(r, f, "speed") ?? "0"), At = DateTime.Now };
                    Save();
                    return Backend.Json(new JsonObject { ["ok"] = 1 });
                }
                double la = Backend.D(r.Query["lat"]), lo = Backend.D(r.Query["lon"]);
                list = St.Presence.Where(p => p.Key != me?.Cid && p.Value.At > DateTime.Now.AddMinutes(-PresenceMinutes)
                                              && Backend.Meters(la, lo, p.Value.Lat, p.Value.Lon) <= Near).ToList();
            }
            // Levels come from Progress after this gate is let go (Progress calls in here under its own).
            return Backend.Json(new JsonObject { ["ok"] = 1, ["players"] = Arr(list.Select(p => (JsonNode)new JsonObject
            {
                ["Id"] = p.Key, ["App"] = 0, ["Name"] = p.Value.Name, ["Level"] = Progress.Level(p.Key), ["Latitude"] = p.Value.Lat, ["Longitude"] = p.Value.Lon,
            })) });
        }

        // getAllClaimersAndDiscoveres.php?activeusers=1: the other players present within minutesusers, near the caller's own kept place.
        static async Task<IResult> OnSite(HttpRequest r)
        {
            var me = await Who(r);
            int minutes = int.TryParse(r.Query["minutesusers"], out int m) ? m : 240;
            bool names = r.Query["shownames"] == "1";
            List<KeyValuePair<int, Pres>> list;
            lock (Gate)
            {
                Pres at = me != null && St.Presence.TryGetValue(me.Value.Cid, out var p0) ? p0 : null;
                list = r.Query["activeusers"] != "1" ? new()
                    : St.Presence.Where(p => p.Key != me?.Cid && p.Value.At > DateTime.Now.AddMinutes(-minutes)
                                             && (at == null || Backend.Meters(at.Lat, at.Lon, p.Value.Lat, p.Value.Lon) <= Near)).ToList();
            }
            return Backend.Json(new JsonObject { ["CurrentUsers"] = Arr(list.Select(p => (JsonNode)new JsonObject
            {
                ["Id"] = p.Key.ToString(), ["Name"] = names ? p.Value.Name : "Hidden", ["Level"] = Progress.Level(p.Key),
                ["ULatitude"] = p.Value.Lat.ToString(CultureInfo.InvariantCulture), ["ULongitude"] = p.Value.Lon.ToString(CultureInfo.InvariantCulture),
                ["LocTimeStamp"] = p.Value.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            })) });
        }

        /// <summary>A deleted account is no longer present to others.</summary>
        public static void Deleted(int cid)
        {
            lock (Gate) if (St.Presence.Remove(cid)) Save();
        }

        static bool Sealed(Note n) => n.Kind == "capsule" && DateTime.TryParseExact(n.Open, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && DateTime.Today < d;
        static int LockLeft(Note n, int me) => n.LockedUntil.TryGetValue(me, out var t) && t > DateTime.Now ? (int)Math.Ceiling((t - DateTime.Now).TotalSeconds) : 0;
        static int LitHours(Note n) => n.LitUntil > DateTime.Now ? (int)Math.Ceiling((n.LitUntil - DateTime.Now).TotalHours) : 0;
        static int LanternsLeft(int cid) => Lanterns - St.Notes.Count(n => n.LitBy == cid && n.LitUntil > DateTime.Now);
        static string Preview(string s) => s.Length > 80 ? s[..79] + "…" : s;

        // gs_notes.php: notes left at places, opened, answered, thanked and lit by signed-in players.
        static async Task<IResult> Notes(HttpRequest r)
        {
            var who = await Who(r);
            var f = await Form(r);
            if (who == null) return Backend.Json(Err("login"));
            int me = who.Value.Cid, id = I(r, f, "id");
            lock (Gate)
            {
                string action = P(r, f, "action");
                var n = St.Notes.FirstOrDefault(n => n.Id == id && !n.Gone);
                if (action == "near")
                {
                    double la = Backend.D(r.Query["lat"]), lo = Backend.D(r.Query["lon"]), rad = int.TryParse(r.Query["r"], out int rr) ? rr : 1500;
                    var near = St.Notes.Where(n => !n.Gone && !n.Hidden.Contains(me) && Backend.Meters(la, lo, n.Lat, n.Lon) <= rad);
                    return Backend.Json(new JsonObject { ["ok"] = 1, ["maxchars"] = MaxChars, ["riddles"] = 1, ["notes"] = Arr(near.Select(n => (JsonNode)new JsonObject
                    {
                        ["id"] = n.Id, ["cid"] = n.Cid, ["mine"] = n.Cid == me ? 1 : 0, ["opened"] = n.Readers.Contains(me) ? 1 : 0, ["thanks"] = n.Thanks.Count,
                        ["fading"] = 0, ["solved"] = n.Solved.Contains(me) ? 1 : 0, ["name"] = n.Name, ["ts"] = n.Ts, ["kind"] = n.Kind, ["open"] = n.Open,
                        ["sender"] = "", ["logo"] = "", ["sealed"] = Sealed(n) ? 1 : 0, ["official"] = 0, ["lit"] = LitHours(n), ["lat"] = n.Lat, ["lon"] = n.Lon,
                    })) });
                }
                if (action == "mine")
                {
                    var found = St.Notes.Where(n => n.Cid != me && n.Readers.Contains(me)).ToList();
                    var mine = St.Notes.Where(n => n.Cid == me && !n.Gone).ToList();
                    return Backend.Json(new JsonObject
                    {
                        ["ok"] = 1, ["lanterns"] = LanternsLeft(me), ["quests"] = new JsonArray(),
                        ["counts"] = new JsonObject { ["found"] = found.Count, ["solved"] = St.Notes.Count(n => n.Solved.Contains(me)), ["mine"] = mine.Count, ["thanks"] = mine.Sum(n => n.Thanks.Count) },
                        ["found"] = Arr(found.Select(n => (JsonNode)new JsonObject { ["name"] = n.Name, ["preview"] = Preview(n.Text), ["solved"] = n.Solved.Contains(me) ? 1 : 0, ["fading"] = 0, ["kind"] = n.Kind })),
                        ["mine"] = Arr(mine.Select(n => (JsonNode)new JsonObject { ["preview"] = Preview(n.Text), ["thanks"] = n.Thanks.Count, ["readers"] = n.Readers.Count, ["fading"] = 0, ["kind"] = n.Kind, ["expired"] = 0 })),
                    });
                }
                if (action == "leave")
                {
                    var add = new Note { Id = St.Notes.Count == 0 ? 1 : St.Notes.Max(n => n.Id) + 1, Cid = me, Name = who.Value.Name, Text = P(r, f, "text") ?? "",
                        Kind = P(r, f, "kind") ?? "note", Ts = Now, Lat = Backend.D(P(r, f, "lat")), Lon = Backend.D(P(r, f, "lon")) };
                    if (add.Kind == "riddle")
                    {
                        // choice0 is the right answer; the choices are kept in a drawn order and the right one's place with them.
                        for (int i = 0; P(r, f, "choice" + i) is string c; i++) if (c.Trim() != "") add.Choices.Add(c.Trim());
                        if (P(r, f, "choice0") is not string right || right.Trim() == "" || add.Choices.Count < 2) return Backend.Json(Err("riddle"));
                        add.Choices = add.Choices.OrderBy(_ => Random.Shared.Next()).ToList();
                        add.Right = add.Choices.IndexOf(right.Trim());
                        add.Hint = P(r, f, "hint") ?? ""; add.Secret = P(r, f, "secret") ?? "";
                    }
                    if (add.Kind == "capsule") add.Open = P(r, f, "open") ?? "";
                    St.Notes.Add(add);
                    Save();
                    return Backend.Json(new JsonObject { ["ok"] = 1, ["id"] = add.Id });
                }
                if (n == null) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "gone", ["faded"] = 0 });
                JsonObject o;
                switch (action)
                {
                    case "open":
                        if (Sealed(n)) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "sealed", ["open"] = n.Open, ["sealedts"] = n.Ts, ["name"] = n.Name, ["following"] = n.Followers.Contains(me) ? 1 : 0 });
                        if (n.Cid != me && n.Readers.Add(me)) Save();
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["following"] = n.Followers.Contains(me) ? 1 : 0, ["note"] = Open(n, me) });
                    case "follow":
                        if (P(r, f, "off") == "1") n.Followers.Remove(me); else n.Followers.Add(me);
                        o = new JsonObject { ["ok"] = 1, ["following"] = n.Followers.Contains(me) ? 1 : 0 };
                        break;
                    case "delete":
                        if (n.Cid != me) return Backend.Json(Err("mine"));
                        n.Gone = true;
                        o = new JsonObject { ["ok"] = 1, ["hidden"] = 1 };
                        break;
                    case "report":
                        St.Reports.Add(me + ":note" + n.Id + ":" + P(r, f, "reason"));
                        n.Hidden.Add(me);
                        o = new JsonObject { ["ok"] = 1, ["hidden"] = 1 };
                        break;
                    case "answer":
                        if (n.Kind != "riddle") return Backend.Json(Err("riddle"));
                        if (Backend.Meters(Backend.D(P(r, f, "lat")), Backend.D(P(r, f, "lon")), n.Lat, n.Lon) > AnswerReach) return Backend.Json(Err("far"));
                        if (!n.Solved.Contains(me) && LockLeft(n, me) > 0) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "lock", ["lock"] = LockLeft(n, me) });
                        bool right = n.Solved.Contains(me) || I(r, f, "choice") == n.Right && P(r, f, "choice") != null;
                        n.Tries[me] = n.Tries.GetValueOrDefault(me) + 1;
                        if (right) { n.Solved.Add(me); n.Thanks.Add(me); } else n.LockedUntil[me] = DateTime.Now.AddSeconds(RiddleLockSec);
                        o = new JsonObject { ["ok"] = 1, ["correct"] = right ? 1 : 0, ["tries"] = n.Tries[me], ["solves"] = n.Solved.Count, ["lock"] = LockLeft(n, me),
                                             ["thanks"] = n.Thanks.Count, ["fading"] = 0, ["hint"] = n.Hint, ["secret"] = right ? n.Secret : "" };
                        break;
                    case "light":
                        if (LitHours(n) > 0) return Backend.Json(new JsonObject { ["ok"] = 1, ["lit"] = LitHours(n), ["lanterns"] = LanternsLeft(me) });
                        if (LanternsLeft(me) <= 0) return Backend.Json(Err("nolanterns"));
                        n.LitBy = me; n.LitUntil = DateTime.Now.AddHours(LanternHours);
                        o = new JsonObject { ["ok"] = 1, ["lit"] = LitHours(n), ["lanterns"] = LanternsLeft(me) };
                        break;
                    case "thank":
                        o = new JsonObject { ["ok"] = 1, ["added"] = n.Cid != me && n.Thanks.Add(me) ? 1 : 0, ["thanks"] = n.Thanks.Count, ["fading"] = 0 };
                        break;
                    default:
                        return Backend.Json(Err("action"), 400);
                }
                Save();
                return Backend.Json(o);
            }
        }

        /// <summary>An opened note as the reader sees it: the author also gets the riddle's right choice and the chats about the note.</summary>
        static JsonObject Open(Note n, int me)
        {
            bool mine = n.Cid == me, solved = n.Solved.Contains(me);
            var o = new JsonObject
            {
                ["id"] = n.Id, ["cid"] = n.Cid, ["mine"] = mine ? 1 : 0, ["readers"] = n.Readers.Count, ["thanks"] = n.Thanks.Count, ["fading"] = 0,
                ["thanked"] = n.Thanks.Contains(me) ? 1 : 0, ["official"] = 0, ["lit"] = LitHours(n), ["lanterns"] = LanternsLeft(me),
                ["name"] = n.Name, ["ts"] = n.Ts, ["text"] = n.Text, ["kind"] = n.Kind, ["sender"] = "", ["logo"] = "",
            };
            if (mine)
                o["replies"] = Arr(St.Chat.Where(m => m.Note == n.Id && (m.From == me || m.To == me)).GroupBy(m => m.From == me ? m.To : m.From).Select(g =>
                {
                    var last = g.MaxBy(m => m.Id);
                    return (JsonNode)new JsonObject { ["with"] = g.Key, ["mine"] = last.From == me ? 1 : 0, ["unread"] = g.Count(m => m.To == me && !m.Read),
                                                      ["name"] = Name(g.Key), ["last"] = last.Text, ["ts"] = last.Ts };
                }));
            if (n.Kind == "riddle")
                o["riddle"] = new JsonObject
                {
                    ["choices"] = Arr(n.Choices.Select(c => (JsonNode)c)), ["tries"] = n.Tries.GetValueOrDefault(me), ["solved"] = solved ? 1 : 0, ["lock"] = solved ? 0 : LockLeft(n, me),
                    ["solves"] = n.Solved.Count, ["correct"] = mine ? n.Right : -1, ["hint"] = n.Hint, ["secret"] = mine || solved ? n.Secret : "",
                };
            return o;
        }

        // gs_chat.php: 1:1 conversations between signed-in players, each side's list, blocks, reports and deletes.
        static async Task<IResult> Chat(HttpRequest r)
        {
            var who = await Who(r);
            var f = await Form(r);
            if (who == null) return Backend.Json(Err("login"));
            int me = who.Value.Cid, with = I(r, f, "with");
            lock (Gate)
            {
                IEnumerable<Msg> Between(int a) => St.Chat.Where(m => (m.From == me && m.To == a || m.From == a && m.To == me) && m.Id > St.Cleared.GetValueOrDefault(me + ":" + a));
                switch (P(r, f, "action"))
                {
                    case "can":
                        double meters = St.Presence.TryGetValue(me, out var a) && St.Presence.TryGetValue(with, out var b) ? Math.Round(Backend.Meters(a.Lat, a.Lon, b.Lat, b.Lon)) : -1;
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["can"] = with != me && with > 0 ? 1 : 0, ["thread"] = Between(with).Any() || St.Blocks.Contains(me + ":" + with) ? 1 : 0,
                                                             ["near"] = meters >= 0 ? 1 : 0, ["meters"] = meters, ["limit"] = 0, ["self"] = with == me ? 1 : 0 });
                    case "thread":
                        var msgs = Between(with).OrderBy(m => m.Id).ToList();
                        foreach (var m in msgs.Where(m => m.To == me && !m.Read)) m.Read = true;
                        Save();
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["blocked"] = St.Blocks.Contains(me + ":" + with) ? 1 : 0, ["name"] = Name(with),
                            ["messages"] = Arr(msgs.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["mine"] = m.From == me ? 1 : 0, ["text"] = m.Text, ["ts"] = m.Ts })) });
                    case "list":
                        var threads = St.Chat.Where(m => m.From == me || m.To == me).Select(m => m.From == me ? m.To : m.From).Distinct()
                            .Select(w => (w, last: Between(w).MaxBy(m => m.Id))).Where(t => t.last != null).OrderByDescending(t => t.last.Id);
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["threads"] = Arr(threads.Select(t => (JsonNode)new JsonObject
                        {
                            ["with"] = t.w, ["mine"] = t.last.From == me ? 1 : 0, ["unread"] = Between(t.w).Count(m => m.To == me && !m.Read),
                            ["name"] = Name(t.w), ["last"] = t.last.Text, ["ts"] = t.last.Ts,
                        })) });
                    case "send":
                        int to = I(r, f, "to");
                        string text = (P(r, f, "text") ?? "").Trim();
                        if (to <= 0 || to == me || text == "") return Backend.Json(new JsonObject { ["ok"] = 0, ["sent"] = 0, ["error"] = "to" });
                        if (St.Blocks.Contains(to + ":" + me)) return Backend.Json(new JsonObject { ["ok"] = 1, ["sent"] = 0, ["reason"] = "blocked" });
                        St.Chat.Add(new Msg { Id = St.Chat.Count + 1, From = me, To = to, Note = I(r, f, "note"), Text = text, Ts = Now });
                        Save();
                        return Backend.Json(new JsonObject { ["ok"] = 1, ["sent"] = 1 });
                    case "block": St.Blocks.Add(me + ":" + with); break;
                    case "unblock": St.Blocks.Remove(me + ":" + with); break;
                    case "report": St.Reports.Add(me + ":chat" + with); break;
                    case "delete": St.Cleared[me + ":" + with] = St.Chat.Count; break;
                    default: return Backend.Json(Err("action"), 400);
                }
                Save();
                return Backend.Json(new JsonObject { ["ok"] = 1 });
            }
        }

        // thanks.php: the help the caller got and has not thanked for; thank marks one.
        static async Task<IResult> Thanks(HttpRequest r)
        {
            var who = await Who(r);
            if (who == null) return Login401;
            lock (Gate)
            {
                if (r.Query["action"] == "thank")
                {
                    var h = St.Helps.FirstOrDefault(h => h.Hid == r.Query["hid"] && h.Cid == who.Value.Cid);
                    if (h == null) return Backend.Json(Err("hid"), 404);
                    h.Thanked = true;
                    Save();
                    return Backend.Json(new JsonObject { ["ok"] = 1 });
                }
                return Backend.Json(new JsonObject { ["ok"] = 1, ["help"] = Arr(St.Helps.Where(h => h.Cid == who.Value.Cid && !h.Thanked)
                    .Select(h => (JsonNode)new JsonObject { ["hid"] = h.Hid, ["by"] = h.ByName })) });
            }
        }

        // guidegroup.php: the players walking the same guide, each with the stops they have visited; leave takes the caller out.
        static async Task<IResult> Group(HttpRequest r)
        {
            var who = await Who(r);
            var f = await Form(r);
            if (who == null) return Login401;
            lock (Gate)
            {
                string gid = P(r, f, "GuideId") ?? "";
                if (!St.Groups.TryGetValue(gid, out var g)) St.Groups[gid] = g = new();
                if (P(r, f, "action") == "leave") g.Remove(who.Value.Cid);
                else g[who.Value.Cid] = new Member { Name = who.Value.Name, Lat = Backend.D(P(r, f, "lat")), Lon = Backend.D(P(r, f, "lon")),
                    Visited = (P(r, f, "visited") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() };
                Save();
                return Backend.Json(new JsonObject { ["ok"] = 1, ["members"] = Arr(g.Select(m => (JsonNode)new JsonObject
                    { ["Id"] = m.Key, ["Name"] = m.Value.Name, ["Visited"] = Arr(m.Value.Visited.Select(v => (JsonNode)v)) })) });
            }
        }

        // photopose.php: where a photo was fitted on its facade, by image; the first to save one is told so.
        static async Task<IResult> Pose(HttpRequest r)
        {
            var who = await Who(r);
            var f = await Form(r);
            string img = P(r, f, "img") ?? "";
            string[] keys = { "lat", "lon", "y", "w", "h", "heading", "roll" };
            lock (Gate)
            {
                if (!HttpMethods.IsPost(r.Method))
                    return St.Poses.TryGetValue(img, out var p)
                        ? Backend.Json(new JsonObject { ["ok"] = 1, ["first"] = 0, ["pose"] = new JsonObject(keys.Select(k => KeyValuePair.Create(k, (JsonNode)p[k]))) })
                        : Backend.Json(Err("none"), 404);
                if (who == null) return Login401;
                bool first = !St.Poses.ContainsKey(img);
                St.Poses[img] = keys.ToDictionary(k => k, k => Backend.D(P(r, f, k)));
                Save();
                return Backend.Json(new JsonObject { ["ok"] = 1, ["first"] = first ? 1 : 0 });
            }
        }
    }
}
