// Stands in for www.telrorix.se's meta services: the feedback upload (app/home-cms/), the update check (appversion.php, from data/appversion.tsv) and the media files replies link to (/media/…, from data/media).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace StubServer
{
    public static class Meta
    {
        const string Host = "www.telrorix.se";

        public static void Map(WebApplication app)
        {
            // Keeps the log and its pictures under state/feedback/, named after logfilename.
            app.MapPost("/app/home-cms/", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                string name = Path.GetFileName((string)f["logfilename"]);
                if (string.IsNullOrEmpty(name)) name = "feedback_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".log";
                string dir = Server.StateFile("feedback");
                Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(Path.Combine(dir, name), $"user: {f["user"]}\nkind: {f["kind"]}\n{f["logfile"]}");
                int n = 0;
                foreach (var file in f.Files)
                {
                    await using var s = File.Create(Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + "_" + ++n + Path.GetExtension(file.FileName)));
                    await file.CopyToAsync(s);
                }
                return Results.Text($"Sparat {name} och {n} bilder.");
            }).RequireHost(Host);

            // An update only when the data names a newer build for the app and platform.
            app.MapGet("/api/appversion.php", (HttpRequest r) =>
            {
                int.TryParse(r.Query["Build"], out int build);
                var c = File.ReadLines(Path.Combine(Server.DataDir, "appversion.tsv")).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'))
                    .FirstOrDefault(c => c[0] == r.Query["App"] && c[1] == r.Query["Platform"]);
                return Backend.Json(c == null || int.Parse(c[2]) <= build ? new JsonObject()
                    : new JsonObject { ["Update"] = new JsonObject { ["Build"] = c[2], ["Version"] = c[3], ["Required"] = c[4], ["Url"] = c[5] } });
            }).RequireHost(Host);

            var types = new FileExtensionContentTypeProvider();
            app.MapGet("/media/{file}", (string file) =>
            {
                string p = Path.Combine(Server.DataDir, "media", Path.GetFileName(file));
                return File.Exists(p) ? Results.File(p, types.TryGetContentType(p, out var t) ? t : "application/octet-stream") : Results.NotFound();
            }).RequireHost(Host);
        }
    }
}
