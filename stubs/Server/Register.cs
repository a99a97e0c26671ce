// Stands in for K-samsök (kulturarvsdata.se/ksamsok/api): the building register (BBR) records of data/world's buildings inside the query's box, as presentation XML.
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace StubServer
{
    /// <summary>
    /// Serves search calls for kulturarvsdata.se from local features: buildings with a register
    /// entry inside the query's box, paged and written as presentation records.
    /// </summary>
    public static class Register
    {
        public static void Map(WebApplication app) =>
            app.MapGet("/ksamsok/api", (HttpContext ctx) => Search(ctx.Request.Query)).RequireHost("kulturarvsdata.se");

        /// <summary>
        /// method=search over serviceName=bbrb: the buildings carrying a register entry (bbr, year) whose
        /// inside point lies in boundingBox=/WGS84 "w s e n", paged by startRecord and hitsPerPage.
        /// </summary>
        static IResult Search(IQueryCollection q)
        {
            string query = q["query"].ToString();
            if (q["method"] != "search") return Results.Text("<result><error>unknown method</error></result>", "text/xml");
            // Only the box and the service name are read from the query; the real K-samsök
            // evaluates the whole CQL query, so any other terms are ignored here.
            var m = Regex.Match(query, "boundingBox=/WGS84\\s*\"([-0-9.]+) ([-0-9.]+) ([-0-9.]+) ([-0-9.]+)\"");
            double[] b = m.Success ? m.Groups.Values.Skip(1).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray() : null;
            var hits = Regex.IsMatch(query, @"serviceName\s*=\s*bbrb\b")
                ? World.Features.Where(f => World.Layer(f) == "building" && World.Get(f, "bbr") != null)
                    .Select(f => (f, p: f.Geometry.InteriorPoint))
                    .Where(h => b == null || (h.p.X >= b[0] && h.p.Y >= b[1] && h.p.X <= b[2] && h.p.Y <= b[3])).ToList()
                : new();
            int start = int.TryParse(q["startRecord"], out var s) && s > 0 ? s : 1;
            int per = int.TryParse(q["hitsPerPage"], out var n) && n > 0 ? Math.Min(n, 500) : 50;
            var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<result><version>1.1</version><totalHits>{hits.Count}</totalHits><records>");
            foreach (var (f, p) in hits.Skip(start - 1).Take(per))
            {
                string id = (21300000000000L + Convert.ToInt64(World.Get(f, "id"))).ToString();
                sb.Append("<record><pres:item xmlns:pres=\"http://kulturarvsdata.se/presentation#\" xmlns:georss=\"http://www.georss.org/georss/10\" xmlns:gml=\"http://www.opengis.net/gml\">")
                  .Append($"<pres:entityUri>http://kulturarvsdata.se/raa/bbrb/{id}</pres:entityUri><pres:type>Byggnad</pres:type><pres:id>{id}</pres:id>")
                  .Append($"<pres:itemLabel>{SecurityElement.Escape(World.Get(f, "bbr").ToString())}</pres:itemLabel>")
                  .Append("<pres:organization>Riksantikvarieämbetet</pres:organization><pres:organizationShort>RAÄ</pres:organizationShort>")
                  .Append(World.Get(f, "year") is object y ? $"<pres:timeLabel>Nybyggnadsår: {y}</pres:timeLabel>" : "")
                  .Append(FormattableString.Invariant($"<georss:where><gml:Point><gml:coordinates cs=\",\" decimal=\".\" ts=\" \">{p.X:F6},{p.Y:F6}</gml:coordinates></gml:Point></georss:where>"))
                  .Append("</pres:item></record>");
            }
            return Results.Text(sb.Append("</records></result>").ToString(), "text/xml; charset=utf-8");
        }
    }
}
