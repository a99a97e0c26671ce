/*
 * Checks how OSM-style data is parsed into the shared world types. OsmBuildings.ParseOverpass and
 * OsmTileData.ParseOverpass both read the same Overpass fixture: the first keeps buildings and
 * building parts, the second keeps ways and tagged nodes. Further tests cover the building
 * centroid, the culture-independent BBR query string, the BBR presentation XML and JSON-LD
 * parsers, and StartYear's reading of free-text years. The fixture holds one element per case, so
 * each expected id list shows which elements each parser drops.
 */
using TelroRix.Shared.World;
using Xunit;

namespace TelroRix.Shared.Tests;

public class OsmTests
{
    /// <summary>
    /// Builds an Overpass geometry array from lat, lon pairs. Invariant formatting keeps '.' as the
    /// decimal separator under any culture, and the doubled braces are literal braces in the
    /// interpolated string.
    /// </summary>
    static string Geo(params double[] ll) =>
        "[" + string.Join(",", Enumerable.Range(0, ll.Length / 2).Select(i => FormattableString.Invariant($"{{\"lat\":{ll[2 * i]},\"lon\":{ll[2 * i + 1]}}}"))) + "]";

    /// <summary>
    /// Gives five points, ending back at the start: the southwest corner, east along the bottom,
    /// north, west, and closed.
    /// </summary>
    static string Square(double lat, double lon, double d) => Geo(lat, lon, lat, lon + d, lat + d, lon + d, lat + d, lon, lat, lon);

    /// <summary>
    /// The elements are: 1, a plain house; 2, a multipolygon whose outline is split across two ways
    /// plus one nearby and one distant inner ring and a node member; 3, an outline enclosing part
    /// 4; 5, tagged both building and part; 6, untagged; 7, a road; 8, geometry with null and
    /// number entries; 9 and 10, a tagged and an untagged node; 11 to 15, assorted line ways, one
    /// of them a single point.
    /// </summary>
    static readonly string Overpass = "{\"elements\":[" + string.Join(",",
        "{\"type\":\"way\",\"id\":1,\"tags\":{\"building\":\"house\",\"name\":\"Gården\",\"source\":\"survey\"},\"geometry\":" + Square(59.000, 18.000, 0.002) + "}",
        "{\"type\":\"relation\",\"id\":2,\"tags\":{\"type\":\"multipolygon\",\"building\":\"yes\",\"building:levels\":\"3\"},\"members\":["
            + "{\"type\":\"way\",\"role\":\"outer\",\"geometry\":" + Geo(59.010, 18.010, 59.010, 18.014, 59.014, 18.014) + "},"
            // the second half of the outline, stored in the opposite direction
            + "{\"type\":\"way\",\"role\":\"outer\",\"geometry\":" + Geo(59.010, 18.010, 59.014, 18.010, 59.014, 18.014) + "},"
            + "{\"type\":\"way\",\"role\":\"inner\",\"geometry\":" + Square(59.011, 18.011, 0.002) + "},"
            + "{\"type\":\"way\",\"role\":\"inner\",\"geometry\":" + Geo(58.0, 17.0, 58.0, 17.001, 58.001, 17.001) + "},"
            + "{\"type\":\"node\",\"role\":\"entrance\",\"lat\":59.01,\"lon\":18.01}]}",
        "{\"type\":\"way\",\"id\":3,\"tags\":{\"building\":\"yes\"},\"geometry\":" + Square(59.020, 18.020, 0.004) + "}",
        "{\"type\":\"way\",\"id\":4,\"tags\":{\"building:part\":\"yes\",\"height\":\"20\"},\"geometry\":" + Square(59.021, 18.021, 0.002) + "}",
        "{\"type\":\"way\",\"id\":5,\"tags\":{\"building\":\"yes\",\"building:part\":\"yes\"},\"geometry\":" + Square(59.030, 18.030, 0.001) + "}",
        "{\"type\":\"way\",\"id\":6,\"geometry\":" + Square(59.040, 18.040, 0.001) + "}",
        "{\"type\":\"way\",\"id\":7,\"tags\":{\"highway\":\"residential\",\"name\":\"Storgatan\",\"maxspeed\":\"30\"},\"geometry\":" + Geo(59.05, 18.05, 59.05, 18.06) + "}",
        "{\"type\":\"way\",\"id\":8,\"tags\":{\"building\":\"yes\"},\"geometry\":[null,5," + Geo(59.06, 18.06, 59.06, 18.07)[1..] + "}",
        "{\"type\":\"node\",\"id\":9,\"lat\":59.07,\"lon\":18.07,\"tags\":{\"shop\":\"bakery\",\"name\":\"Bageri\",\"opening_hours\":\"Mo-Fr\"}}",
        "{\"type\":\"node\",\"id\":10,\"lat\":59.08,\"lon\":18.08}",
        "{\"type\":\"way\",\"id\":11,\"tags\":{\"barrier\":\"fence\"},\"geometry\":" + Geo(59.09, 18.09, 59.09, 18.091) + "}",
        "{\"type\":\"way\",\"id\":12,\"tags\":{\"historic\":\"ruins\"},\"geometry\":" + Geo(59.10, 18.10, 59.10, 18.101) + "}",
        "{\"type\":\"way\",\"id\":13,\"tags\":{\"highway\":\"service\",\"building\":\"yes\"},\"geometry\":" + Geo(59.11, 18.11, 59.11, 18.111) + "}",
        "{\"type\":\"way\",\"id\":14,\"tags\":{\"highway\":\"service\"},\"geometry\":" + Geo(59.12, 18.12) + "}",
        "{\"type\":\"way\",\"id\":15,\"tags\":{\"landuse\":\"grass\"},\"geometry\":" + Geo(59.13, 18.13, 59.13, 18.131) + "}") + "]}";

    [Fact]
    public void OverpassBuildingsStitchMultipolygonsAndHideOutlinesWithParts()
    {
        var list = OsmBuildings.ParseOverpass(Overpass);
        // outline 3 holds part 4 and is hidden; 5 has a building tag too, so it is no part
        Assert.Equal(new[] { 1L, -2L, 4L, 5L }, list.Select(b => b.Id));
        Assert.Equal(new[] { false, false, true, false }, list.Select(b => b.IsPart));

        var house = list[0];
        // The source tag is dropped, while building and name are kept.
        Assert.Equal(new Dictionary<string, string> { ["building"] = "house", ["name"] = "Gården" }, house.Tags);
        // The closing point that Square repeats is not kept, which leaves four corners.
        Assert.Equal(new[] { (59.000, 18.000), (59.000, 18.002), (59.002, 18.002), (59.002, 18.000) }, house.Rings.Single());

        var rel = list[1];
        Assert.Equal(new Dictionary<string, string> { ["building"] = "yes", ["building:levels"] = "3" }, rel.Tags);
        Assert.Equal(2, rel.Rings.Count); // the far inner ring is not inside this outline
        // The halves join at their shared start. The first way gives three points, and the
        // reversed second way is walked backwards, adding (59.014, 18.010) before the ring closes.
        Assert.Equal(new[] { (59.010, 18.010), (59.010, 18.014), (59.014, 18.014), (59.014, 18.010) }, rel.Rings[0]);
        // The inner square also loses its repeated closing point and starts at its own first
        // corner.
        Assert.Equal(4, rel.Rings[1].Count);
        Assert.Equal((59.011, 18.011), rel.Rings[1][0]);

        // JSON without an elements array gives an empty list rather than an error.
        Assert.Empty(OsmBuildings.ParseOverpass("{\"version\":0.6}"));
    }

    [Fact]
    public void OverpassTileDataKeepsRoadsBarriersRuinsAndTaggedNodes()
    {
        var d = OsmTileData.ParseOverpass(Overpass);
        // Of the nodes, only 9 survives, and the untagged node 10 is dropped.
        var node = Assert.Single(d.Nodes);
        Assert.Equal((9L, 59.07, 18.07), (node.Id, node.Lat, node.Lon));
        // opening_hours is left out, while shop and name are kept.
        Assert.Equal(new Dictionary<string, string> { ["shop"] = "bakery", ["name"] = "Bageri" }, node.Tags);
        // Of the fixture's line ways, only 7, 11 and 12 are kept. Buildings, the one-point way 14
        // and the landuse way 15 are not.
        Assert.Equal(new[] { 7L, 11L, 12L }, d.Ways.Select(w => w.Id));
        // maxspeed is dropped, while highway and name are kept.
        Assert.Equal(new Dictionary<string, string> { ["highway"] = "residential", ["name"] = "Storgatan" }, d.Ways[0].Tags);
        Assert.Equal(new[] { (59.05, 18.05), (59.05, 18.06) }, d.Ways[0].Points);

        // An elements value that is an object rather than an array yields three empty lists.
        var none = OsmTileData.ParseOverpass("{\"elements\":{}}");
        Assert.Empty(none.Buildings); Assert.Empty(none.Ways); Assert.Empty(none.Nodes);
    }

    [Fact]
    public void CentroidOfASmallHouseIsItsMiddle()
    {
        const double dn = 0.00009, de = 0.000176; // about 10 m each way
        // The ring is a rectangle without a repeated closing point.
        var b = new OsmBuilding { Rings = { new() { (59.33, 18.07), (59.33, 18.07 + de), (59.33 + dn, 18.07 + de), (59.33 + dn, 18.07) } } };
        var (lat, lon) = b.Centroid();
        // The centroid must lie within 1 m of the rectangle's midpoint, as measured by
        // BuildingFootprints.Meters.
        Assert.InRange(BuildingFootprints.Meters(lat, lon, 59.33 + dn / 2, 18.07 + de / 2), 0, 1);
    }

    [Fact]
    public void BbrQueryIsAnInvariantBoundingBox()
    {
        // Swedish culture writes decimals with a comma, so the expected dots prove that BbrQuery
        // ignores the thread culture. The finally block restores the culture for later code on
        // this thread.
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
            // The box is written as min lon, min lat, max lon, max lat, each with six decimals.
            Assert.Equal("serviceName=bbrb AND boundingBox=/WGS84 \"18.050000 59.300000 18.100000 59.350000\"",
                OsmTileData.BbrQuery(18.05, 59.3, 18.1, 59.35));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void BbrPresentationXmlGivesNamesYearsAndPlaces()
    {
        // The first record has a padded, entity-escaped label and two time labels, and only the
        // new-construction range 1572–1590 is expected. Its coordinates are written lon,lat. The
        // second record has a single year and no item wrapper. The third record has no
        // coordinates.
        const string xml = "<result><totalHits>3</totalHits><records>"
            + "<record><pres:item><pres:itemLabel> KLARA KYRKA &amp; KLOCKSTAPEL </pres:itemLabel><pres:entityUri>http://kulturarvsdata.se/raa/bbrb/1</pres:entityUri>"
            + "<pres:timeLabel>Ombyggnadsår: 1950</pres:timeLabel><pres:timeLabel>Nybyggnadsår: 1572 - 1590</pres:timeLabel>"
            + "<gml:Point><gml:coordinates cs=\",\">18.0631,59.3313</gml:coordinates></gml:Point></pres:item></record>"
            + "<record><pres:itemLabel>Villa</pres:itemLabel><pres:timeLabel>Nybyggnadsår: 1750</pres:timeLabel><gml:coordinates>18.1,59.2</gml:coordinates></record>"
            + "<record><pres:itemLabel>Utan läge</pres:itemLabel></record></records></result>";
        // total is taken from totalHits (3), even though only two records have a place.
        var list = OsmTileData.ParseBbrPresentationXml(xml, out int total);
        Assert.Equal(3, total);
        Assert.Equal(2, list.Count);
        var a = list[0];
        Assert.Equal(("KLARA KYRKA & KLOCKSTAPEL", "http://kulturarvsdata.se/raa/bbrb/1", 1572, 1590, 59.3313, 18.0631),
            (a.Name, a.Uri, a.BuiltFrom, a.BuiltTo, a.Lat, a.Lon));
        Assert.Equal((1750, (int?)null), (list[1].BuiltFrom, list[1].BuiltTo));

        // Without a totalHits element, total is set to 0.
        OsmTileData.ParseBbrPresentationXml("<record><gml:coordinates>18.1,59.2</gml:coordinates></record>", out total);
        Assert.Equal(0, total);
    }

    [Fact]
    public void BbrJsonLdGivesPeriodMaterialColourAndProtection()
    {
        static string Entity(string pres) => "{\"@type\":\"ns5:Entity\",\"ns5:presentation\":{\"@value\":\"" + pres + "\"}}";
        static string Rec(params string[] nodes) => "{\"record\":{\"@graph\":[" + string.Join(",", nodes) + "]}}";
        // The first record has two new-construction contexts and two materials, and the first of
        // each is expected. The year comes from the "1896-01-01" prefix. A bare string in the
        // graph is skipped. The second record is protected through a context label and the third
        // through a specification text. The last two records have no entity and do not appear.
        var json = "{\"result\":{\"records\":[" + string.Join(",",
            Rec(Entity("<pres:itemLabel>SKOLAN</pres:itemLabel><pres:entityUri>http://kulturarvsdata.se/raa/bbrb/2</pres:entityUri><gml:coordinates>18.2,59.4</gml:coordinates>"),
                "{\"@type\":\"ns5:Context\",\"ns5:contextLabel\":\"Nybyggnad\",\"ns5:fromTime\":\"1896-01-01\",\"ns5:toTime\":\"1901\"}",
                "{\"@type\":\"ns5:Context\",\"ns5:contextLabel\":\"Nybyggnad\",\"ns5:fromTime\":\"1950\",\"ns5:toTime\":\"1951\"}",
                "{\"@type\":\"ns5:ItemMaterial\",\"ns5:material\":\"Tegel\"}", "{\"@type\":\"ns5:ItemMaterial\",\"ns5:material\":\"Trä\"}",
                "{\"@type\":\"ns5:ItemColor\",\"ns5:color\":\"Gul\"}", "\"not a node\""),
            Rec(Entity("<gml:coordinates>18.3,59.5</gml:coordinates>"), "{\"@type\":\"ns5:Context\",\"ns5:contextLabel\":\"Förklarad Byggnadsminne\",\"ns5:fromTime\":\"19\"}"),
            Rec(Entity("<gml:coordinates>18.4,59.6</gml:coordinates>"), "{\"@type\":\"ns5:ItemSpecification\",\"ns5:spec\":\"Byggnadsminne enligt KML\"}"),
            Rec("{\"@type\":\"ns5:ItemMaterial\",\"ns5:material\":\"Sten\"}"),
            "{\"record\":{}}") + "]}}";
        var list = OsmTileData.ParseBbr(json);
        Assert.Equal(3, list.Count); // the record without a place is dropped
        var a = list[0];
        // A record with a year range, material and colour but no protection context has Protected
        // false.
        Assert.Equal(("SKOLAN", "http://kulturarvsdata.se/raa/bbrb/2", 1896, 1901, "Tegel", "Gul", false, 59.4, 18.2),
            (a.Name, a.Uri, a.BuiltFrom, a.BuiltTo, a.Material, a.Colour, a.Protected, a.Lat, a.Lon));
        // The protected record's only context has the fromTime "19", and BuiltFrom comes back
        // null.
        Assert.Equal((true, (int?)null), (list[1].Protected, list[1].BuiltFrom));
        Assert.True(list[2].Protected);
        // JSON with no result object gives an empty list.
        Assert.Empty(OsmTileData.ParseBbr("{}"));
    }

    [Fact]
    public void StartYearReadsYearsDecadesAndCenturies()
    {
        // A range gives its first year, a decade gives its middle (1890s → 1895) and a century
        // gives its middle (1800s, C18 and c18 → 1850, 1750, 1750). Extra words after a century,
        // non-years and blanks give null.
        var cases = new Dictionary<string, int?>
        {
            ["1896"] = 1896, ["c. 1896–1901"] = 1896, ["1890s"] = 1895, ["1800s"] = 1850, ["C18"] = 1750, ["c18"] = 1750,
            ["C18 church"] = null, ["unknown"] = null, [" "] = null,
        };
        foreach (var (text, year) in cases) Assert.Equal(year, OsmTileData.StartYear(text));
        Assert.Null(OsmTileData.StartYear(null));
    }
}
