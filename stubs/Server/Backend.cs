// Stands in for www.telrorix.se's world content: the places list, the area query with its data-API sections, stories and quiz questions, from data/places.tsv and data/towns.tsv (heritage news: data/news.tsv); background music from data/bgmusic.tsv.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Backend
    {
        public record Place(int Row, string Src, string Id, string Lat, string Lon, string TypeId, string Type, string Name, string Desc,
                            string Question, string Right, string Wrong1, string Wrong2, string Link)
        {
            public double La => D(Lat);
            public double Lo => D(Lon);
        }
        public record Town(string Name, string County, double La, double Lo);

        public static readonly List<Place> Places = Rows("places.tsv").Select((c, i) => new Place(i + 1, c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8], c[9], c[10], c[11], c.ElementAtOrDefault(12))).ToList();
        public static readonly List<Town> Towns = Rows("towns.tsv").Select(c => new Town(c[0], c[1], D(c[2]), D(c[3]))).ToList();
        const string Host = "www.telrorix.se";
        static readonly JsonSerializerOptions Opt = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        static IEnumerable<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Server.DataDir, file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'));
        public static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        public static IResult Json(JsonNode n, int status = 200) => Results.Text(n?.ToJsonString(Opt) ?? "null", "application/json; charset=utf-8", null, status);

        public static double Meters(double la1, double lo1, double la2, double lo2)
        {
            double dy = (la2 - la1) * 111320, dx = (lo2 - lo1) * 111320 * Math.Cos(la1 * Math.PI / 180);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The nearest town within 30 km, else null.</summary>
        public static Town NearestTown(double la, double lo) =>
            Towns.OrderBy(t => Meters(la, lo, t.La, t.Lo)).FirstOrDefault(t => Meters(la, lo, t.La, t.Lo) < 30000);

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/getAllVisitedPlaces.php", () => Json(new JsonArray(Places.Where(p => p.Src == "telrorix").Select(Story).ToArray())))
               .RequireHost(Host);
            app.MapGet("/api/getstory.php", (string storyid) =>
            {
                var p = Places.FirstOrDefault(p => p.Src == "telrorix" && p.Id == storyid);
                return p == null ? Json(new JsonObject(), 404) : Json(Story(p));
            }).RequireHost(Host);
            app.MapGet("/api/storiesfromlocation.php", (HttpRequest r) => Json(Area(r.Query))).RequireHost(Host);
            app.MapGet("/api/quizcms.php", (HttpRequest r) => Json(Quiz(r.Query))).RequireHost(Host);
        }

        static JsonObject ItemType(Place p) => new() { ["id"] = p.TypeId, ["ItemName"] = p.Type };
        /// <summary>An own story's image: data/media/&lt;id&gt;.png when there is one.</summary>
        static string Image(Place p) => File.Exists(Path.Combine(Server.DataDir, "media", p.Id + ".png")) ? "/media/" + p.Id + ".png" : null;

        /// <summary>One own story in the HhPlace shape.</summary>
        static JsonNode Story(Place p) => new JsonObject
        {
            ["Name"] = p.Name, ["StoryId"] = p.Id, ["TelroRixId"] = p.Id, ["Latitude"] = p.Lat, ["Longitude"] = p.Lon,
            ["ProviderName"] = "TelroRix", ["ItemType"] = ItemType(p), ["Image"] = Image(p), ["Description"] = p.Desc, ["StoryText"] = p.Desc, ["Wplink"] = p.Link,
            ["TimePeriodId"] = "0", ["HideBgMusic"] = "0", ["HasOwnBackroundMusic"] = "0", ["ClusterStories"] = new JsonArray(),
            ["claimUser"] = Progress.ClaimUser(p.Id),
        };

        /// <summary>storiesfromlocation.php: each use&lt;source&gt;=1 adds its section with the places inside the box or radius.</summary>
        static JsonObject Area(IQueryCollection q)
        {
            double la = D(q["lat"]), lo = D(q["lon"]);
            Func<Place, bool> inside;
            string bb = q["boundingbox"];
            if (!string.IsNullOrEmpty(bb))
            {
                var b = bb.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(D).ToArray();   // minlon minlat maxlon maxlat
                inside = p => p.Lo >= b[0] && p.La >= b[1] && p.Lo <= b[2] && p.La <= b[3];
            }
            else
            {
                string m = !string.IsNullOrEmpty(q["fetchmeters"]) ? q["fetchmeters"] : q["activitymeters"];
                double r = string.IsNullOrEmpty(m) ? 2000 : D(m);
                inside = p => Meters(la, lo, p.La, p.Lo) <= r;
            }
            IEnumerable<Place> Of(string src) => Places.Where(p => p.Src == src && inside(p));
            bool Use(string s) => q["use" + s] == "1";
            var o = new JsonObject();
            if (Use("geostories"))
            {
                o["Stories"] = new JsonArray(Of("telrorix").Select(p => (JsonNode)new JsonObject
                {
                    ["StoryId"] = p.Id, ["TelroRixId"] = p.Id, ["Name"] = p.Name, ["Latitude"] = p.Lat, ["Longitude"] = p.Lon,
                    ["Provider"] = "0", ["ItemType"] = ItemType(p), ["Image"] = Image(p), ["ShortDesc"] = p.Desc, ["claimUser"] = Progress.ClaimUser(p.Id),
                }).ToArray());
                var t = NearestTown(la, lo);
                if (t != null) o["GeoNames"] = new JsonObject { ["omdata"] = new JsonObject { ["town"] = t.Name, ["county"] = t.County } };
                if (t != null) o["KbNewsFlashes"] = new JsonArray(Rows("news.tsv").Where(c => c[0] == t.Name).Select(c => (JsonNode)new JsonObject
                    { ["FlashRubrik"] = c[2], ["FlashDesc"] = c[3], ["FlashYear"] = c[1], ["FlashOmTown"] = c[0], ["KbSource"] = "KB" }).ToArray());
            }
            if (Use("ksam"))
            {
                var recs = Of("ksam").Select(p => (JsonNode)new JsonObject
                {
                    ["record"] = new JsonObject { ["@graph"] = new JsonArray(new JsonObject
                    {
                        ["@id"] = "http://kulturarvsdata.se/" + p.Id, ["@type"] = "ns5:Entity", ["name"] = p.Name, ["desc"] = p.Desc,
                        ["coordinates"] = $"<gml:Point xmlns:gml=\"http://www.opengis.net/gml\"><gml:coordinates cs=\",\" decimal=\".\">{p.Lon},{p.Lat}</gml:coordinates></gml:Point>",
                    }) }
                }).ToArray();
                o["result"] = new JsonObject
                {
                    ["totalHits"] = recs.Length, ["records"] = new JsonArray(recs),
                    ["echo"] = new JsonObject { ["startRecord"] = 1, ["hitsPerPage"] = int.TryParse(q["ksamhitsperpage"], out int h) ? h : 300 },
                };
            }
            if (Use("europeana"))
            {
                var items = Of("europeana").Select(p => (JsonNode)new JsonObject
                {
                    ["id"] = p.Id, ["title"] = new JsonArray(p.Name), ["edmPlaceLatitude"] = new JsonArray(p.Lat), ["edmPlaceLongitude"] = new JsonArray(p.Lon),
                    ["dcDescription"] = new JsonArray(p.Desc), ["type"] = p.Type == "Foto" ? "IMAGE" : "TEXT",
                    ["guid"] = "https://www.europeana.eu/item" + p.Id, ["edmIsShownAt"] = new JsonArray("https://www.europeana.eu/item" + p.Id),
                }).ToArray();
                o["Europeana"] = new JsonObject { ["success"] = true, ["itemsCount"] = items.Length, ["totalResults"] = items.Length, ["items"] = new JsonArray(items) };
            }
            if (Use("wikipedia"))
                o["WikipediaData"] = new JsonArray(Of("wikipedia").Select(p => (JsonNode)new JsonObject
                {
                    ["parse"] = new JsonObject
                    {
                        ["title"] = p.Name, ["pageid"] = int.Parse(p.Id), ["displaytitle"] = p.Name,
                        ["geodata"] = new JsonObject { ["lat"] = p.La, ["lon"] = p.Lo },
                        ["querydata"] = new JsonObject { ["query"] = new JsonObject { ["pages"] = new JsonObject
                        {
                            [p.Id] = new JsonObject { ["pageid"] = int.Parse(p.Id), ["title"] = p.Name, ["extract"] = p.Desc }
                        } } },
                    }
                }).ToArray());
            if (Use("svenskakyrkan"))
            {
                var res = Of("kyrkan").Select(p => (JsonNode)new JsonObject
                {
                    ["Id"] = p.Id, ["Name"] = p.Name,
                    ["Geolocation"] = new JsonObject { ["Type"] = "Point", ["Coordinates"] = new JsonArray(p.Lo, p.La) },
                    ["PlaceInfo"] = new JsonObject { ["LokalBeskrivning"] = p.Desc },
                }).ToArray();
                o["Kyrkodata"] = new JsonObject { ["TotalHits"] = res.Length, ["Results"] = new JsonArray(res) };
            }
            if (Use("bgmusic"))
                o["BackgroundMusic"] = new JsonArray(Rows("bgmusic.tsv").Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c[0], ["TimePeriodId"] = c[1], ["Url"] = c[2], ["Title"] = c[3], ["Artist"] = c[4],
                    ["StoryBgMusicId"] = c.ElementAtOrDefault(7) ?? "0", ["GenericId"] = c[5], ["VF"] = "1", ["Type"] = c[6],
                }).ToArray());
            return o;
        }

        /// <summary>quizcms.php?action=get: the own story's question, else one of a place in the town (same item type when there is one).</summary>
        static JsonObject Quiz(IQueryCollection q)
        {
            string id = q["storyid"], town = q["town"], type = q["itemtypeid"];
            var p = Places.FirstOrDefault(p => p.Src == "telrorix" && p.Id == id && id != "");
            if (p == null)
            {
                var inTown = Places.Where(p => string.Equals(NearestTown(p.La, p.Lo)?.Name, town, StringComparison.OrdinalIgnoreCase)).ToList();
                var same = inTown.Where(p => p.TypeId == type).ToList();
                var pool = same.Count > 0 ? same : inTown;
                if (pool.Count == 0) return new JsonObject();
                p = pool[Random.Shared.Next(pool.Count)];
            }
            // The answers in an order fixed per question, the right one not always first.
            var answers = new[] { p.Right, p.Wrong1, p.Wrong2 }.OrderBy(a => Mix(a + p.Row)).ToArray();
            return new JsonObject
            {
                ["qid"] = p.Row.ToString(), ["QuizRubrik"] = "", ["Question"] = p.Question,
                ["Answers"] = new JsonArray(answers.Select(a => (JsonNode)a).ToArray()), ["RightAnswer"] = p.Right,
                ["Explanation"] = p.Desc, ["QuizSource"] = "", ["TemplateKind"] = "", ["timetothink"] = "20", ["timeperiodid"] = "0",
            };
        }

        static int Mix(string s) { int h = 17; foreach (char c in s) h = h * 31 + c; return h; }
    }
}
