// Stands in for the vendor's sign-in service (www.syderex.example): demovoicelogin.php and the room pass, for the accounts of data/syderex-accounts.tsv; anyone else is refused, and no account has a subscription.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Syderex
    {
        static readonly List<string[]> Accounts = File.ReadLines(Path.Combine(Server.DataDir, "syderex-accounts.tsv")).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t')).ToList();

        static bool Known(string email, string password) => Accounts.Any(a => string.Equals(a[0], email, StringComparison.OrdinalIgnoreCase) && a[1] == password);

        /// <summary>A token of the account and the day: the same sign-in gives the same one all day.</summary>
        static string Token(string what, string email) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(what + "\n" + email.ToLowerInvariant() + "\n" + DateTime.UtcNow.ToString("yyyy-MM-dd")))).ToLowerInvariant()[..32];

        public static void Map(WebApplication app)
        {
            // SYDEREX_SERVER=http://127.0.0.1:PORT sends the library here with its own host.
            string[] hosts = ["www.syderex.example", "127.0.0.1"];
            app.MapPost("/api/production/demovoicelogin.php", async (HttpRequest q) =>
            {
                var f = await q.ReadFormAsync();
                string email = f["email"], password = f["demo"];
                return Backend.Json(Known(email, password)
                    ? new JsonObject { ["status"] = "ok", ["auth"] = Token("auth", email), ["subscr"] = "none", ["message"] = "Welcome" }
                    : new JsonObject { ["status"] = "error", ["message"] = "Wrong e-mail or password." });
            }).RequireHost(hosts);
            app.MapPost("/api/quaneto/account.php", (HttpRequest q) =>
            {
                string email = q.Headers["X-LC-User"];
                return q.Query["action"] == "roompass" && Known(email, q.Headers["X-LC-Pass"])
                    ? Backend.Json(new JsonObject { ["pass"] = Token("room", email) })
                    : Backend.Json(new JsonObject { ["error"] = "not signed in" }, 403);
            }).RequireHost(hosts);
        }
    }
}
