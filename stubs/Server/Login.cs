// Stands in for www.telrorix.se's sign-in: e-mail one-time codes (register.php, sendpw.php, login.php), the app sessions, TV sign-in by phone (tvlink.php) and account deletion; social sign-in is not offered.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Login
    {
        record Account(int Cid, string Email, string Name, List<string> Tokens);

        class Device { public string Code; public DateTime Until; public bool Denied; public Account By; public string Token; }

        static int NextCid = 101;   // never reused, so a deleted account's cid stays its own
        static readonly Dictionary<string, Account> Accounts = Load();   // kept in state/accounts.json
        static readonly Dictionary<string, string> Codes = new();   // e-mail -> code waiting to be typed
        static readonly Dictionary<string, Device> Devices = new();   // TV device id -> its code and the phone's answer
        static readonly object Gate = new();
        const string Host = "www.telrorix.se";
        const int TvSeconds = 600;

        public static void Map(WebApplication app)
        {
            // register.php?step=1: creates the account (once per e-mail) and sends a code; the body is not read.
            app.MapGet("/api/register.php", (string email, string name) =>
            {
                lock (Gate)
                {
                    email = email.Trim().ToLowerInvariant();
                    if (!Accounts.ContainsKey(email)) { Accounts[email] = new Account(NextCid++, email, name, new List<string>()); Save(); }
                    SendCode(email);
                }
                return Results.Text("OK");
            }).RequireHost(Host);

            // sendpw.php: a new code for a known e-mail.
            app.MapGet("/api/sendpw.php", (string email) =>
            {
                lock (Gate)
                {
                    email = email.Trim().ToLowerInvariant();
                    if (!Accounts.ContainsKey(email)) return Results.Text("Det finns ingen användare med e-postadressen " + email);
                    SendCode(email);
                }
                return Results.Text("OK");
            }).RequireHost(Host);

            app.MapPost("/heritage-hunter-game/login.php", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                string action = f["action"];
                lock (Gate)
                {
                    if (action == "check")
                    {
                        // The login may come both in the form and appended to the address: the last UserId counts.
                        string uid = f["UserId"].LastOrDefault() ?? r.Query["UserId"].LastOrDefault();
                        string tok = f["appToken"].LastOrDefault() ?? r.Query["appToken"].LastOrDefault();
                        var a = Accounts.Values.FirstOrDefault(a => a.Cid.ToString() == uid && a.Tokens.Contains(tok));
                        return Backend.Json(a == null ? new JsonObject { ["ok"] = 0, ["error"] = "login" } : Reply(a, null));
                    }
                    if (action == "code")
                    {
                        string email = ((string)f["email"] ?? "").Trim().ToLowerInvariant();
                        if (!Codes.TryGetValue(email, out string code) || code != ((string)f["code"] ?? "").Trim())
                            return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "code" });
                        Codes.Remove(email);
                        var a = Accounts[email];
                        return Backend.Json(Reply(a, NewToken(a)));
                    }
                }
                return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "action" }, 400);
            }).RequireHost(Host);

            // Google, Facebook and Apple sign-in are not rebuilt: no button is offered.
            app.MapGet("/api/oauth.php", () => Backend.Json(new JsonObject { ["google"] = false, ["facebook"] = false, ["apple"] = false }))
               .RequireHost(Host);
            // Their claims (a browser ticket, an Apple id_token, Apple links) are refused.
            app.MapPost("/api/oauth.php", () => Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "refused" })).RequireHost(Host);

            // appdeleteaccount.php: removes the account of the appToken at once.
            app.MapPost("/api/appdeleteaccount.php", async (HttpRequest r) =>
            {
                var c = await Caller(r);
                lock (Gate)
                {
                    var a = Accounts.Values.FirstOrDefault(a => a.Cid == c?.Cid);
                    if (a == null) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "login" });
                    Accounts.Remove(a.Email);
                    Codes.Remove(a.Email);
                    Save();
                }
                Social.Deleted(c.Value.Cid);
                return Backend.Json(new JsonObject { ["ok"] = 1 });
            }).RequireHost(Host);

            // tvlink.php: start gives the TV a device id and a code for the phone; poll answers pending until the phone has answered.
            app.MapPost("/heritage-hunter-game/tvlink.php", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                string action = f["action"], dev = f["device"];
                lock (Gate)
                {
                    if (action == "start")
                    {
                        string code;
                        do code = RandomNumberGenerator.GetInt32(10000).ToString("0000"); while (Devices.Values.Any(d => d.Code == code));
                        dev = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                        Devices[dev] = new Device { Code = code, Until = DateTime.UtcNow.AddSeconds(TvSeconds) };
                        return Backend.Json(new JsonObject
                        {
                            ["ok"] = 1, ["device"] = dev, ["code"] = code, ["show"] = code[..2] + "-" + code[2..],
                            ["url"] = $"https://{Host}/heritage-hunter-game/tv.php?c={code}", ["expires"] = TvSeconds, ["interval"] = 3,
                        });
                    }
                    if (action == "poll")
                    {
                        if (dev == null || !Devices.TryGetValue(dev, out var d) || d.Until < DateTime.UtcNow)
                        { if (dev != null) Devices.Remove(dev); return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "expired" }); }
                        if (!d.Denied && d.By == null) return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "pending" });
                        Devices.Remove(dev);
                        return Backend.Json(d.Denied ? new JsonObject { ["ok"] = 0, ["error"] = "denied" } : Reply(d.By, d.Token));
                    }
                }
                return Backend.Json(new JsonObject { ["ok"] = 0, ["error"] = "action" }, 400);
            }).RequireHost(Host);

            // tv.php: the phone's side. c = the code on the TV, email = the account to sign the TV in as, answer=no refuses.
            app.MapGet("/heritage-hunter-game/tv.php", (HttpRequest r) =>
            {
                string code = r.Query["c"], email = ((string)r.Query["email"] ?? "").Trim().ToLowerInvariant();
                lock (Gate)
                {
                    var d = Devices.Values.FirstOrDefault(d => d.Code == code && d.Until > DateTime.UtcNow && d.By == null && !d.Denied);
                    if (d == null) return Results.Text("Koden finns inte eller har gått ut.", statusCode: 404);
                    if (r.Query["answer"] == "no") { d.Denied = true; return Results.Text("TV:n loggas inte in."); }
                    if (email == "") return Results.Text("Ange e-postadressen (email=) för kontot som TV:n ska loggas in med.");
                    if (!Accounts.TryGetValue(email, out var a)) return Results.Text("Det finns ingen användare med e-postadressen " + email, statusCode: 404);
                    d.By = a;
                    d.Token = NewToken(a);
                    return Results.Text("TV:n loggas in som " + a.Name + ".");
                }
            }).RequireHost(Host);
        }

        /// <summary>The signed-in caller of a request (the last UserId and its appToken, in the query or the form), else null.</summary>
        public static async Task<(int Cid, string Name)?> Caller(HttpRequest r)
        {
            var f = r.HasFormContentType ? await r.ReadFormAsync() : null;
            string uid = r.Query["UserId"].LastOrDefault() ?? f?["UserId"].LastOrDefault();
            string tok = r.Query["appToken"].LastOrDefault() ?? f?["appToken"].LastOrDefault();
            lock (Gate)
            {
                var a = Accounts.Values.FirstOrDefault(a => (uid == null || a.Cid.ToString() == uid) && tok != null && a.Tokens.Contains(tok));
                return a == null ? null : (a.Cid, a.Name);
            }
        }

        static string NewToken(Account a)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            a.Tokens.Add(token);
            Save();
            return token;
        }

        static Dictionary<string, Account> Load()
        {
            string f = Server.StateFile("accounts.json");
            if (!File.Exists(f)) return new();
            var o = JsonNode.Parse(File.ReadAllText(f));
            NextCid = (int)o["next"];
            return o["accounts"].Deserialize<List<Account>>().ToDictionary(a => a.Email);
        }

        static void Save() => File.WriteAllText(Server.StateFile("accounts.json"),
            new JsonObject { ["next"] = NextCid, ["accounts"] = JsonSerializer.SerializeToNode(Accounts.Values.ToList()) }.ToJsonString());

        static void SendCode(string email)
        {
            string code = RandomNumberGenerator.GetInt32(1000000).ToString("000000");
            Codes[email] = code;
            Console.WriteLine($"code for {email}: {code}");
        }

        // No account is an admin unless a test marked it (Progress.Admins); an account's home place (its address on the site) is its row in data/homes.tsv, else none.
        static JsonObject Reply(Account a, string token)
        {
            var home = File.ReadLines(Path.Combine(Server.DataDir, "homes.tsv")).Select(l => l.Split('\t')).FirstOrDefault(r => r[0] == a.Email);
            var o = new JsonObject { ["ok"] = 1, ["cid"] = a.Cid, ["name"] = a.Name, ["admin"] = Progress.Admins.Contains(a.Cid) ? 1 : 0,
                ["home"] = home == null ? new JsonArray() : new JsonArray(Backend.D(home[1]), Backend.D(home[2])) };
            if (token != null) o["token"] = token;
            return o;
        }
    }
}
