/*
 * Turns map-data and building-register responses into in-memory records for one tile.
 * ParseOverpass reads an Overpass JSON result: it hands building extraction to
 * OsmBuildings.ParseOverpass, then keeps tagged nodes and selected tagged ways, copying only
 * whitelisted tag keys. ParseBbr reads a JSON graph response and ParseBbrPresentationXml an XML
 * presentation response. Both build BbrBuilding entries with the same compiled regexes and drop
 * entries whose latitude or longitude stays zero. BbrQuery builds the bounding-box query text, and
 * StartYear reduces free-text dates to a single year.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.World {

public sealed class OsmWay {
    public long Id;
    public readonly List<(double lat, double lon)> Points = new List<(double, double)>();
    public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
    public bool OpenStart, OpenEnd;
    /// <summary>
    /// A ring needs more than three points with the last equal to the first, so a closed triangle
    /// of four points counts, but a three-point list that returns to its start does not.
    /// </summary>
    public bool Closed => Points.Count > 3 && Points[0] == Points[Points.Count - 1];
    public string Get(string k) => Tags.TryGetValue(k, out var v) ? v : null;
}
public sealed class OsmNode {
    public long Id;
    public double Lat, Lon;
    public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
    public string Get(string k) => Tags.TryGetValue(k, out var v) ? v : null;
}

public sealed class BbrBuilding {
    public string Uri, Name, Material, Colour;
    public double Lat, Lon;
    public int? BuiltFrom, BuiltTo;   // year the building was erected (construction period)
    public bool Protected;            // listed as a cultural-heritage building (byggnadsminne)
    /// <summary>
    /// Compares decades by integer division, so a range that stays in one decade collapses. For
    /// 1896 to 1899, 189 equals 189 and the label is "1896". For 1896 to 1902, 189 differs from 190
    /// and the label is "1896–1902".
    /// </summary>
    public string YearLabel =>
        BuiltFrom == null ? null
        : BuiltTo == null || BuiltTo / 10 == BuiltFrom / 10 ? $"{BuiltFrom}"
        : $"{BuiltFrom}–{BuiltTo}";
}

public sealed class OsmTileData {
    /// <summary>
    /// Only these keys are copied into OsmWay.Tags and OsmNode.Tags, and every other tag on the
    /// element is dropped.
    /// </summary>
    static readonly HashSet<string> WayKeys = new HashSet<string>{"highway","surface","bridge","tunnel","layer","width","lanes","area","barrier","height","historic","name","covered","footway","material","ruins","building"};
    static readonly HashSet<string> NodeKeys = new HashSet<string>{"addr:housenumber","addr:street","shop","amenity","name","historic","inscription","start_date"};
    public List<OsmBuilding> Buildings = new List<OsmBuilding>();
    public readonly List<OsmWay> Ways = new List<OsmWay>();
    public readonly List<OsmNode> Nodes = new List<OsmNode>();
    public readonly List<BbrBuilding> Bbr = new List<BbrBuilding>();

    public static OsmTileData ParseOverpass(string json) {
        var data = new OsmTileData { Buildings = OsmBuildings.ParseOverpass(json) };
        var elements = JObject.Parse(json)["elements"] as JArray;
        if (elements == null) return data;
        foreach (var el in elements) {
            // Elements without tags are skipped entirely, so plain untagged nodes never reach
            // Nodes.
            var tags = el["tags"] as JObject; if (tags == null) continue;
            switch ((string)el["type"]) {
                case "node": {
                    // A missing id, lat or lon falls back to 0.
                    var n = new OsmNode { Id=(long?)el["id"]??0, Lat=(double?)el["lat"]??0, Lon=(double?)el["lon"]??0 };
                    foreach (var prop in tags.Properties()) if (NodeKeys.Contains(prop.Name)) n.Tags[prop.Name] = (string)prop.Value;
                    data.Nodes.Add(n); break;
                }
                case "way": {
                    // A way is kept only if it has a highway or barrier tag, or historic=ruins.
                    if (tags["highway"] == null && tags["barrier"] == null && (string)tags["historic"] != "ruins") break;
                    // Buildings and building parts are excluded here even when they also carry
                    // highway or barrier tags.
                    if (tags["building"] != null || tags["building:part"] != null) break;
                    var w = new OsmWay { Id = (long?)el["id"]??0 };
                    foreach (var prop in tags.Properties()) if (WayKeys.Contains(prop.Name)) w.Tags[prop.Name] = (string)prop.Value;
                    var geo = el["geometry"] as JArray;
                    // Geometry entries that are not JSON objects are skipped, so the point count
                    // can be lower than the geometry array length.
                    if (geo != null) foreach (var g in geo) if (g != null && g.Type==JTokenType.Object) w.Points.Add(((double)g["lat"]!, (double)g["lon"]!));
                    // Ways with fewer than two usable points are discarded.
                    if (w.Points.Count >= 2) data.Ways.Add(w);
                    break;
                }
            }
        }
        return data;
    }

    static readonly System.Text.RegularExpressions.Regex Coord = new System.Text.RegularExpressions.Regex(@"<gml:coordinates[^>]*>\s*([-0-9.]+),([-0-9.]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Label = new System.Text.RegularExpressions.Regex(@"<pres:itemLabel>([^<]*)</pres:itemLabel>", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Uri   = new System.Text.RegularExpressions.Regex(@"<pres:entityUri>([^<]*)</pres:entityUri>", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// InvariantCulture keeps the decimal point fixed, and F6 gives six decimals in west, south,
    /// east, north order. For example, (18.05, 59.3, 18.1, 59.35) yields "18.050000 59.300000
    /// 18.100000 59.350000" inside the quotes.
    /// </summary>
    public static string BbrQuery(double w, double s, double e, double n) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "serviceName=bbrb AND boundingBox=/WGS84 \"{0:F6} {1:F6} {2:F6} {3:F6}\"", w, s, e, n);

    // Graph nodes: "ns5:Entity" carries the presentation with uri, label and coordinates;
    // "ns5:Context" the construction period and heritage status; "ns5:ItemSpecification"
    // heritage status; "ns5:ItemMaterial" and "ns5:ItemColor" material and colour.
    public static List<BbrBuilding> ParseBbr(string json) {
        var list = new List<BbrBuilding>();
        // A response without result.records yields an empty list rather than an error.
        var recs = JObject.Parse(json)["result"]?["records"] as JArray; if (recs == null) return list;
        foreach (var rec in recs) {
            var graph = rec["record"]?["@graph"] as JArray; if (graph == null) continue;
            // One building per record, assembled from whichever graph nodes appear, in any order.
            var b = new BbrBuilding();
            foreach (var node in graph) {
                var o = node as JObject; if (o == null) continue;
                var type = (string)o["@type"];
                if (type == "ns5:Entity") {
                    var pres = (string)o["ns5:presentation"]?["@value"] ?? "";
                    // The coordinate pair is read as longitude first, then latitude.
                    var cm = Coord.Match(pres); if (cm.Success) { b.Lon = double.Parse(cm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); b.Lat = double.Parse(cm.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture); }
                    var lm = Label.Match(pres); if (lm.Success) b.Name = System.Net.WebUtility.HtmlDecode(lm.Groups[1].Value).Trim();
                    var um = Uri.Match(pres); if (um.Success) b.Uri = um.Groups[1].Value;
                } else if (type == "ns5:Context") {
                    var ctx = (string)o["ns5:contextLabel"] ?? "";
                    // Only the first "Nybyggnad" context sets the years, and later ones are
                    // ignored. Each year comes from the first four characters of the time value.
                    if (ctx.StartsWith("Nybyggnad") && b.BuiltFrom == null) { b.BuiltFrom = Year((string)o["ns5:fromTime"]); b.BuiltTo = Year((string)o["ns5:toTime"]); }
                    if (ctx.IndexOf("byggnadsminne", StringComparison.OrdinalIgnoreCase) >= 0) b.Protected = true;
                } else if (type == "ns5:ItemSpecification") {
                    if ((((string)o["ns5:spec"]) ?? "").IndexOf("byggnadsminne", StringComparison.OrdinalIgnoreCase) >= 0) b.Protected = true;
                } else if (type == "ns5:ItemMaterial" && b.Material == null) b.Material = (string)o["ns5:material"];
                else if (type == "ns5:ItemColor" && b.Colour == null) b.Colour = (string)o["ns5:color"];
            }
            // Records without a coordinate match keep 0 and are dropped here.
            if (b.Lat!=0 && b.Lon!=0) list.Add(b);
        }
        return list;
    }

    static readonly System.Text.RegularExpressions.Regex Rec = new System.Text.RegularExpressions.Regex(@"<record>(.*?)</record>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);
    static readonly System.Text.RegularExpressions.Regex Time = new System.Text.RegularExpressions.Regex(@"<pres:timeLabel>([^<]*)</pres:timeLabel>", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex Total = new System.Text.RegularExpressions.Regex(@"<totalHits>(\d+)</totalHits>", System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly System.Text.RegularExpressions.Regex BuiltLabel = new System.Text.RegularExpressions.Regex(@"Nybyggnads?år:\s*(\d{4})(?:\s*-\s*(\d{4}))?", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Reads the record blocks of the XML response — label, uri, construction year
    /// and coordinates — and returns the hit count in <paramref name="totalHits"/>.</summary>
    public static List<BbrBuilding> ParseBbrPresentationXml(string xml, out int totalHits) {
        var list = new List<BbrBuilding>();
        // Defaults to 0 when the element is absent. The value can exceed the returned count
        // because records without coordinates are dropped.
        var tm = Total.Match(xml); totalHits = tm.Success ? int.Parse(tm.Groups[1].Value) : 0;
        // The lazy, single-line Rec pattern splits the response into separate record blocks even
        // when they span lines.
        foreach (System.Text.RegularExpressions.Match recMatch in Rec.Matches(xml)) {
            var block = recMatch.Groups[1].Value;
            var b = new BbrBuilding();
            var lm = Label.Match(block); if (lm.Success) b.Name = System.Net.WebUtility.HtmlDecode(lm.Groups[1].Value).Trim();
            var um = Uri.Match(block); if (um.Success) b.Uri = um.Groups[1].Value;
            // The first time label that matches BuiltLabel wins. "Nybyggnadsår: 1896 - 1902" gives
            // 1896 and 1902, while a single year leaves BuiltTo null.
            foreach (System.Text.RegularExpressions.Match tmMatch in Time.Matches(block)) {
                var bm = BuiltLabel.Match(tmMatch.Groups[1].Value);
                if (bm.Success) { b.BuiltFrom = int.Parse(bm.Groups[1].Value); if (bm.Groups[2].Success) b.BuiltTo = int.Parse(bm.Groups[2].Value); break; }
            }
            // As in ParseBbr, the first captured number is longitude.
            var cm = Coord.Match(block); if (cm.Success) { b.Lon = double.Parse(cm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); b.Lat = double.Parse(cm.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture); }
            if (b.Lat!=0 && b.Lon!=0) list.Add(b);
        }
        return list;
    }

    /// <summary>
    /// Reads a leading four-digit year, so "1896-05-01" gives 1896. Null, shorter or non-numeric
    /// input gives null.
    /// </summary>
    static int? Year(string s) => s != null && s.Length >= 4 && int.TryParse(s.Substring(0, 4), out var y) ? y : (int?)null;

    /// <summary>Year from free text — "1896", "1890s", "1800s", "C18". Centuries and decades
    /// are taken at their midpoint: "1890s" gives 1895, "1800s" gives 1850.</summary>
    public static int? StartYear(string s) {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        var c = System.Text.RegularExpressions.Regex.Match(s, @"^C(\d{1,2})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (c.Success) return (int.Parse(c.Groups[1].Value) - 1) * 100 + 50;               // C18 → 1750
        // The check is unanchored and runs after the century test but before the plain-year test,
        // so "1890s" takes this path. Here d is 1890, not a multiple of 100, so the result is
        // 1895. A three-digit "190s" gives 195.
        var td = System.Text.RegularExpressions.Regex.Match(s, @"(\d{3,4})s");
        if (td.Success) { int d = int.Parse(td.Groups[1].Value); return d % 100 == 0 ? d + 50 : d + 5; }
        // Takes the first four-digit run anywhere in the text, so "c. 1896?" gives 1896.
        var y = System.Text.RegularExpressions.Regex.Match(s, @"\d{4}");
        return y.Success ? int.Parse(y.Value) : (int?)null;
    }
}
}
