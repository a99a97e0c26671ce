/*
 * Turns hand-built answers from K-samsök, Europeana, Wikipedia and a church data service into
 * story objects and checks their fields. Each fact first calls TestHost.Install so that a fresh
 * test host sits behind the static host, then parses, and reads both the resulting TestStory
 * values and the messages the parsers wrote to host.Log. The helper builders put together GML
 * fragments and the proxy's wrapped K-samsök answer, and they escape quotes because the fragments
 * end up inside JSON strings.
 */
using Newtonsoft.Json;
using TelroRix.Ksamsok;
using Xunit;

namespace TelroRix.Shared.Tests;

/// <summary>The story parsers reach the host through the static GsHost, so they all live in this one class and run one after another.</summary>
public class StoriesTests
{
    /// <summary>
    /// The quotes are escaped with backslashes because this attribute is placed inside a JSON
    /// string value.
    /// </summary>
    const string Gml = "xmlns:gml=\\\"http://www.opengis.net/gml\\\"";

    /// <summary>
    /// The invariant culture keeps the decimal point a dot; GML coordinates are written longitude
    /// first.
    /// </summary>
    static string Point(double lon, double lat) =>
        FormattableString.Invariant($"<gml:Point {Gml}><gml:coordinates cs=\\\",\\\" decimal=\\\".\\\">{lon},{lat}</gml:coordinates></gml:Point>");

    /// <summary>
    /// Wraps a coordinate list as a polygon's outer ring.
    /// </summary>
    static string Ring(string coords) =>
        $"<gml:outerBoundaryIs><gml:LinearRing><gml:coordinates>{coords}</gml:coordinates></gml:LinearRing></gml:outerBoundaryIs>";

    /// <summary>The proxy's answer: K-samsök records under "Result", cut off before the sibling "Europeana" block.</summary>
    static string Ksam(params string[] graphs) =>
        "{\"Result\": {\"result\":{\"totalHits\":" + graphs.Length + ",\"records\":["
        + string.Join(",", graphs.Select(g => "{\"record\":{\"@graph\":[" + g + "]}}"))
        + "],\"echo\":{\"startRecord\":1,\"hitsPerPage\":300}}},\"Europeana\":{\"items\":[]}}";

    static string Graph(params string[] nodes) => string.Join(",", nodes);

    /// <summary>
    /// Asserts exactly one story and casts it to the test host's story type.
    /// </summary>
    static TestStory One(KsamStories s) => (TestStory)Assert.Single(s);

    [Fact]
    public void KsamsokRecordsBecomeStories()
    {
        var host = TestHost.Install();
        // The first record repeats the same description; the second has no @id.
        var s = Result.ParseDataKsam(Ksam(
            "{\"@id\":\"http://kulturarvsdata.se/raa/fmi/1\",\"@type\":\"ns5:Entity\",\"name\":\"Runsten\",\"url\":\"https://k/1\","
            + "\"itemType\":{\"@id\":\"http://kulturarvsdata.se/resurser/EntityType#monument\"},"
            + "\"itemLicense\":{\"@id\":\"http://kulturarvsdata.se/resurser/License#by-sa\"},"
            + "\"fromTime\":\"1050\",\"toTime\":\"1100-06-01\",\"coordinates\":\"" + Point(18.07, 59.33) + "\"},"
            + "{\"@type\":\"ns5:ItemDescription\",\"type\":\"Beskrivning\",\"desc\":\"En runsten.\"},"
            + "{\"@type\":\"ns5:ItemDescription\",\"type\":\"Beskrivning\",\"desc\":\"En runsten.\"}",
            "{\"@type\":\"ns5:Entity\",\"name\":\"Utan id\"}"), linked: true);

        // numberHits comes from totalHits, so it is 2 even though only one story survives, and the
        // paging values come from echo.
        Assert.Equal((2, 1, 300), (s.numberHits, s.startRecord, s.hitsPerPage));
        var k = One(s);
        // The repeated description appears only once in the story text, and the licence URI is
        // shortened to its label.
        Assert.Equal(("http://kulturarvsdata.se/raa/fmi/1", "Runsten", 59.33, 18.07, "En runsten.", "https://k/1", "CC BY-SA"),
            (k.StoryId, k.Name, k.Latitude, k.Longitude, k.StoryText, k.ExternalUrl, k.ItemLicense));
        Assert.Equal(((int)TelroRixProvider.Ksam, 1, 5, true, 0, true), (k.Provider, k.GeoMediaType, k.EmbryoLevel, k.Linked, k.TownStory, k.PeriodSet));
        // The item type URI is kept as the key and mapped to id 1.
        Assert.Equal(("http://kulturarvsdata.se/resurser/EntityType#monument", 1), (k.ItemTypeKey, k.ItemTypeId));
        // A bare year becomes the first of January of that year, and a full date is kept as it is.
        Assert.Equal((new DateTime(1050, 1, 1), new DateTime(1100, 6, 1)), (k.From, k.To));
        Assert.Contains("Skipping", host.Log); // the record without an @id

        // An answer without the "Result" wrapper is parsed too; the town flag and town text are
        // copied onto both the result and the story.
        var town = Result.ParseDataKsam("{\"result\":{\"totalHits\":1,\"records\":[{\"record\":{\"@graph\":[{\"@id\":\"http://k/2\",\"@type\":\"ns5:Entity\",\"name\":\"Kvarn\"}]}}]}}",
            istownstory: true, towndesc: "Visby");
        Assert.True(town.TownStory);
        Assert.Equal((1, "Visby"), (One(town).TownStory, One(town).om_town));
    }

    [Fact]
    public void KsamsokBadAnswersGiveNullOrWhatWasRead()
    {
        var host = TestHost.Install();
        // When both blocks are null the parser returns null.
        Assert.Null(Result.ParseDataKsam("{\"Result\": null, \"Europeana\": null}"));
        // Truncated JSON is logged and gives an empty collection rather than null.
        var bad = Result.ParseDataKsam("{\"result\":{\"totalHits\":");
        Assert.NotNull(bad);
        Assert.Empty(bad);
        Assert.Contains("deserialize:Ksam", host.Log);
        // echo without paging numbers: the records read before it are kept
        var noEcho = Result.ParseDataKsam("{\"result\":{\"totalHits\":1,\"records\":[{\"record\":{\"@graph\":[{\"@id\":\"http://k/3\",\"@type\":\"ns5:Entity\",\"name\":\"Kvarn\"}]}}],\"echo\":{}}}");
        Assert.Equal("Kvarn", One(noEcho).Name);
    }

    [Fact]
    public void KsamsokGeometryPlacesTheStory()
    {
        TestHost.Install();
        // typed wraps the GML as a JSON-LD @value literal instead of a plain string.
        TestStory Place(string gml, bool typed = false) => One(Result.ParseDataKsam(Ksam(Graph(
            "{\"@id\":\"http://k/g\",\"@type\":\"ns5:Entity\",\"name\":\"Plats\",\"coordinates\":"
            + (typed ? "{\"@value\":\"" + gml + "\",\"@type\":\"http://www.w3.org/1999/02/22-rdf-syntax-ns#XMLLiteral\"}" : "\"" + gml + "\"") + "}"))));

        // A polygon without a point stands at its centre; the ring is read as lon,lat pairs.
        string poly = $"<gml:Polygon {Gml}>" + Ring("18.0,59.0 18.2,59.0 18.2,59.2 18.0,59.2") + "</gml:Polygon>";
        var p = Place(poly, typed: true);
        Assert.Equal(new[] { (59.0, 18.0), (59.0, 18.2), (59.2, 18.2), (59.2, 18.0) }, p.PolygonData.Select(c => (c.lat, c.lng)));
        // The centre is the mean of the four corners: (59.0 + 59.0 + 59.2 + 59.2) / 4 = 59.1, and
        // likewise 18.1.
        Assert.Equal(59.1, p.Latitude, 9);
        Assert.Equal(18.1, p.Longitude, 9);

        // With a point as well, the point keeps the position.
        var pp = Place(Point(17.5, 60.5) + poly);
        // The polygon's 4 vertices are still stored next to the point.
        Assert.Equal((60.5, 17.5, 4), (pp.Latitude, pp.Longitude, pp.PolygonData.Count));

        // Without a cs attribute the point's pair is split on GML's default comma.
        var bare = Place($"<gml:Point {Gml}><gml:coordinates>16.5,61.5</gml:coordinates></gml:Point>");
        Assert.Equal((61.5, 16.5), (bare.Latitude, bare.Longitude));

        // Multipolygon members: the largest ring is the outline, rings under three vertices are dropped.
        string Member(string c) => "<gml:polygonMember><gml:Polygon>" + Ring(c) + "</gml:Polygon></gml:polygonMember>";
        // The members have 3, 5 and 2 vertices; the 2-vertex ring is dropped, leaving 2 parts, and
        // the 5-vertex ring is the outline.
        var mp = Place($"<gml:MultiPolygon {Gml}>" + Member("18,59 18.1,59 18.1,59.1") + Member("17,58 17.4,58 17.4,58.4 17,58.4 17.2,58.5")
            + Member("16,57 16.1,57") + "</gml:MultiPolygon>");
        Assert.Equal((5, 2), (mp.PolygonData.Count, mp.PolygonParts.Count));
        // The position is the mean of the outline's vertices: (58 + 58 + 58.4 + 58.4 + 58.5) / 5 =
        // 58.26 and (17 + 17.4 + 17.4 + 17 + 17.2) / 5 = 17.2.
        Assert.Equal(58.26, mp.Latitude, 9);
        Assert.Equal(17.2, mp.Longitude, 9);

        // A line stands at its middle vertex.
        var line = Place($"<gml:LineString {Gml}><gml:coordinates>18.0,59.0 18.1,59.1 18.2,59.2 18.3,59.3</gml:coordinates></gml:LineString>");
        // With four vertices the middle one is index 2, which is the third pair.
        Assert.Equal((59.2, 18.2), (line.Latitude, line.Longitude));

        // Broken GML is logged and leaves the story unplaced.
        var none = Place("<gml:Point");
        Assert.Equal((0.0, 0.0), (none.Latitude, none.Longitude));
    }

    [Fact]
    public void KsamsokPresentationMediaLinksAndMeasures()
    {
        TestHost.Install();
        // The presentation XML supplies the description, the short organization name and, through
        // georss, the position.
        string pres = "<pres:item xmlns:pres=\\\"http://kulturarvsdata.se/presentation#\\\" xmlns:georss=\\\"http://www.georss.org/georss\\\" " + Gml + ">"
            + "<pres:description>Ett gravfält.</pres:description><pres:organization>http://org</pres:organization><pres:organizationShort>RAÄ</pres:organizationShort>"
            + "<georss:where><gml:Point><gml:coordinates cs=\\\",\\\">17.5,60.1</gml:coordinates></gml:Point></georss:where></pres:item>";
        // The item type and licence arrive as short words rather than URIs, and images come as
        // both ns5:Image and ksam:Image nodes.
        var k = One(Result.ParseDataKsam(Ksam(Graph(
            "{\"@id\":\"http://k/p\",\"@type\":\"ns5:Entity\",\"name\":\"Gravfält\",\"presentation\":\"" + pres + "\",\"itemType\":\"photo\",\"itemLicense\":\"pdmark\"}",
            "{\"@type\":\"ns5:Image\",\"thumbnailSource\":\"https://k/t.jpg\",\"highresSource\":\"https://k/h.jpg\",\"byline\":\"Foto: A\",\"mediaMotiveWord\":[\"Gravfält\",\"i\",\"skogen\"]}",
            "{\"@type\":\"ns5:ItemDescription\",\"type\":\"Länkar\",\"desc\":\"Filmen på youtube: https://www.youtube.com/v/abc123\"}",
            "{\"@type\":\"ns5:ItemDescription\",\"type\":\"Länkar\",\"desc\":\"Hör audio på http://k/a.mp3\"}",
            "{\"@type\":\"ns5:ItemDescription\",\"type\":\"Länkar\",\"desc\":\"Se video på http://k/v.mp4 från 1990\"}",
            "{\"@type\":\"ksam:Image\",\"highresSource\":\"https://k/h2.jpg\",\"byline\":\"Foto: B\"}",
            "{\"@type\":\"ItemMeasurement\",\"type\":\"Antal\",\"value\":\"3,7\"}",
            "{\"@type\":\"ItemMeasurement\",\"type\":\"Vikt\",\"value\":\"12.5\"}",
            "{\"@type\":\"ns5:ItemName\",\"type\":\"Titel\",\"name\":\"Plantyp 4\"}"))));

        // The short organization name becomes Service, and "pdmark" becomes PDM.
        Assert.Equal(("Ett gravfält.", "RAÄ", 60.1, 17.5, "PDM"), (k.StoryText, k.Service, k.Latitude, k.Longitude, k.ItemLicense));
        // Each picture is the high-resolution URL and the byline joined by a bar; thumbnails are
        // not used.
        Assert.Equal(new[] { "https://k/h.jpg|Foto: A", "https://k/h2.jpg|Foto: B" }, k.Pictures);
        Assert.Equal("http://k/v.mp4", k.Video);           // the words after the link stay out of it
        Assert.Equal("Gravfält i skogen", k.Name); // a photo is named after its motive
        // A YouTube /v/ link is rewritten to the /embed/ form.
        Assert.Equal(("https://www.youtube.com/embed/abc123", "http://k/a.mp3"), (k.YouTubeVideo, k.Audio));
        // "3,7" reads as 3 for Antal, while "12.5" reads with its decimal for Vikt.
        Assert.Equal((3, 12.5), (k.Antal, k.Vikt));
    }

    [Fact]
    public void KsamsokNamesFollowTitleAndLengthRules()
    {
        TestHost.Install();
        // The entity's own name "Kort" loses to a longer ItemName.
        var k = One(Result.ParseDataKsam(Ksam(Graph(
            "{\"@id\":\"http://k/n\",\"@type\":\"ns5:Entity\",\"name\":\"Kort\"}",
            "{\"@type\":\"ns5:ItemName\",\"type\":\"Annat\",\"name\":\"Ett längre namn\"}",
            "{\"@type\":\"ns5:ItemName\",\"type\":\"Annat\",\"name\":\"plantyp med ännu längre namn\"}"))));
        Assert.Equal("Ett längre namn", k.Name); // longest wins, plantyp never
        var t = One(Result.ParseDataKsam(Ksam(Graph(
            "{\"@id\":\"http://k/t\",\"@type\":\"ns5:Entity\",\"name\":\"Ett långt namn på platsen\"}",
            "{\"@type\":\"ns5:ItemName\",\"type\":\"Titel\",\"name\":\"Titeln\"}"))));
        Assert.Equal("Titeln", t.Name); // a title always wins
    }

    [Fact]
    public void LicenceLabelsAreShortAndIdempotent()
    {
        // K-samsök licence fragments and Creative Commons URLs both map to short labels.
        Assert.Equal("CC BY", KsamLicense.Short("http://kulturarvsdata.se/resurser/License#by"));
        Assert.Equal("CC BY-NC-SA", KsamLicense.Short("http://kulturarvsdata.se/resurser/License#by-nc-sa"));
        Assert.Equal("CC0", KsamLicense.Short("http://kulturarvsdata.se/resurser/License#cc0"));
        Assert.Equal("PDM", KsamLicense.Short("http://kulturarvsdata.se/resurser/License#pdmark"));
        Assert.Equal("CC BY", KsamLicense.Short("https://creativecommons.org/licenses/by/4.0/"));
        Assert.Equal("CC BY-SA", KsamLicense.Short(KsamLicense.Short("http://kulturarvsdata.se/resurser/License#by-sa")));
        // A label that is already short passes through, and a version suffix is dropped.
        Assert.Equal("CC0", KsamLicense.Short("CC0"));
        Assert.Equal("CC BY-SA", KsamLicense.Short("CC BY-SA 4.0"));
        // Unknown, blank or null text gives null.
        Assert.Null(KsamLicense.Short("Alla rättigheter förbehållna"));
        Assert.Null(KsamLicense.Short(" "));
        Assert.Null(KsamLicense.Short(null));
    }

    /// <summary>
    /// Wraps item objects in a successful Europeana envelope.
    /// </summary>
    static Europeana Eu(string items) => JsonConvert.DeserializeObject<Europeana>("{\"success\":true,\"items\":[" + items + "]}");

    [Fact]
    public void EuropeanaItemsBecomeStoriesAtTheirNearestPlace()
    {
        // The host position set here decides which of an item's places is nearest.
        var host = TestHost.Install(59.33, 18.07);
        // The second item has only an id, so it is skipped and the skip is logged.
        var list = Eu("""
            {"id":"/9200/abc","title":["old mill","by the river"],"dcDescription":["a water mill","built in stone"],"year":["1890","1910"],
             "edmPlaceLatitude":["59.50","59.34"],"edmPlaceLongitude":["18.00","18.07"],
             "edmPreview":["https://e/p0.jpg","https://e/p1.jpg","https://e/p2.jpg","https://e/p3.jpg","https://e/p4.jpg"],
             "dataProvider":["Museum A","Museum B"],"edmIsShownAt":["https://e/item"],"edmConceptLabel":[{"def":"photograph"}],"europeanaCollectionName":["kvarnar"]},
            {"id":"/9200/none"}
            """).ToGsStories(true);

        var s = (TestStory)Assert.Single(list);
        // The id gets the Ep_ prefix, and each title line is capitalised before the lines are
        // joined with spaces.
        Assert.Equal(("Ep_/9200/abc", "Old mill By the river", (int)TelroRixProvider.Europeana, 1, true, true),
            (s.StoryId, s.Name, s.Provider, s.GeoMediaType, s.Linked, s.PeriodSet));
        // ShortDesc is the first description, capitalised and padded to 90. StoryText joins the
        // descriptions with a space and then adds each data provider on its own line, and the
        // first provider becomes Service.
        Assert.Equal(("A water mill".PadRight(90), "a water mill built in stone\nMuseum A\nMuseum B", "Museum A"), (s.ShortDesc, s.StoryText, s.Service));
        // Of the five previews the first becomes Image and the next three StoryImage1 to 3; the
        // fifth is not used.
        Assert.Equal(("https://e/item", "https://e/p0.jpg", "https://e/p1.jpg", "https://e/p2.jpg", "https://e/p3.jpg"),
            (s.ExternalUrl, s.Image, s.StoryImage1, s.StoryImage2, s.StoryImage3));
        Assert.Equal(new[] { "1890", "1910" }, s.Dates);
        Assert.Equal(new[] { "concept:photograph", "collection:kvarnar" }, s.EuropeanaTypes); // the collection name is applied last
        Assert.Equal((59.34, 18.07), (s.Latitude, s.Longitude)); // 1.1 km beats 19 km
        // The place that was not chosen is kept in Extra.
        Assert.Equal(new[] { (59.50, 18.00) }, s.Extra);
        Assert.Contains("Skipping", host.Log);
    }

    [Fact]
    public void EuropeanaTitlesShortTextAndLocation()
    {
        TestHost.Install();
        var list = Eu("""
            {"id":"1","dcTitleLangAware":{"en":["the mill"],"sv":["kvarnen"]},"title":["ignored"],"dcDescription":["x"]},
            {"id":"2","dcTitleLangAware":{"de":["die Mühle"],"en":["mill"]}},
            {"id":"3","dcTitleLangAware":{"da":["møllen"]},"title":["fallback"],"dcDescription":["%LONG%"]}
            """.Replace("%LONG%", new string('a', 120))).ToGsStories();
        Assert.Equal(new[] { "Kvarnen", "Mill", "Fallback" }, list.Select(s => s.Name)); // own language, then en before de; da alone counts as empty
        // Short text is padded with spaces to 90 characters.
        Assert.Equal("X".PadRight(90), list[0].ShortDesc);
        Assert.Equal("A" + new string('a', 89), list[2].ShortDesc); // cut to 90

        var host = TestHost.Install();
        // Without a host location, converting even an empty list throws.
        host.HasLocation = false;
        Assert.Throws<InvalidOperationException>(() => Eu("").ToGsStories());
    }

    [Fact]
    public void WikipediaParseResultsBecomeStories()
    {
        var host = TestHost.Install();
        // The third element has no page text.
        var els = JsonConvert.DeserializeObject<WikipediaElements>("""
            [{"parse":{"title":"Storkyrkan","pageid":123,"displaytitle":"<i>Stor &amp; kyrkan</i>","geodata":{"lat":59.3257,"lon":18.0707},
               "images":["A.jpeg","B.jpg","C.png","D.png","E.png"],"gs_year":"1279",
               "querydata":{"query":{"pages":{"123":{"pageid":123,"title":"Storkyrkan","extract":"Kyrka i Gamla stan."}}}}}},
             {"parse":{"title":"Wikidata-sida","pageid":0,"displaytitle":"<b></b>","wikibase_item":"Q60499111","querydata":{"query":{"pages":{"0":{"extract":"Text"}}}}}},
             {"parse":{"title":"Trasig","pageid":5,"displaytitle":"Trasig"}}]
            """);
        var list = els.ToGsStories().Cast<TestStory>().ToList();
        Assert.Equal(2, list.Count);
        var a = list[0];
        // The display title loses its HTML tags and its entities are decoded; the id and the link
        // are built from the page id.
        Assert.Equal(("Wiki_123", "Stor & kyrkan", "http://sv.wikipedia.org/?curid=123", 59.3257, 18.0707, "Kyrka i Gamla stan.", (int)TelroRixProvider.WikiPedia),
            (a.StoryId, a.Name, a.ExternalUrl, a.Latitude, a.Longitude, a.StoryText, a.Provider));
        // Image names are turned into Commons file-path URLs at width 200, with .jpeg becoming
        // .jpg; A goes to Image and D to StoryImage3, so E is not used.
        Assert.Equal(("https://commons.wikimedia.org/wiki/Special:FilePath/A.jpg?width=200", "https://commons.wikimedia.org/wiki/Special:FilePath/D.png?width=200"),
            (a.Image, a.StoryImage3));
        Assert.Equal(new[] { "1279" }, a.Dates);
        var q = list[1];
        // With page id 0 the Wikidata item names the story and its link, and the empty display
        // title falls back to the page title.
        Assert.Equal(("Wiki_Q60499111", "Wikidata-sida", "https://www.wikidata.org/wiki/Q60499111", "Text"), (q.StoryId, q.Name, q.ExternalUrl, q.StoryText));
        Assert.Contains("WikipediaElements ToStories", host.Log); // the element without page text

        host.HasLocation = false;
        // Without a host location the conversion throws.
        Assert.Throws<InvalidOperationException>(() => els.ToGsStories());
    }

    [Fact]
    public void ChurchDataBecomesStories()
    {
        TestHost.Install();
        // ContactInfo is an empty array in the first result and an object in the second; the third
        // result has only an Id.
        var k = Kyrkodata.ParseResponse("""
            {"Kyrkodata":{"TotalHits":2,"Results":[
              {"Id":"3f2504e0-4f89-11d3-9a0c-0305e82c3301","Name":"Storkyrkan","ContactInfo": [],"Geolocation":{"Type":"Point","Coordinates":[18.0707,59.3257]},
               "PlaceInfo":{"ImageUrls":["bilder/a.jpg"],"LokalBeskrivning":"Stockholms äldsta kyrka."},
               "Media":{"Audio":{"Url":"ljud/a.mp3","Title":"Klockor","Description":"Ringning","ProviderRef":"SvK"},"Images":[{"Url":"bilder/c.jpg","Title":"Orgel","ProviderRef":"SvK"}]}},
              {"Id":"3f2504e0-4f89-11d3-9a0c-0305e82c3302","Name":"Kapellet","ContactInfo":{"Address":"Väg 1","PostalCode":"111 29","City":"Stockholm","Email":"k@s.se","Url":"https://s/k"},
               "Media":{"Images":[{"Url":"bilder/b.jpg","Title":"Foto ","ProviderRef":"SvK"}]}},
              {"Id":"3f2504e0-4f89-11d3-9a0c-0305e82c3303"}]}}
            """);
        Assert.Equal(2, k.TotalHits);
        var list = k.ToGsStories().Cast<TestStory>().ToList();
        Assert.Equal(2, list.Count); // the nameless result fails verification

        var a = list[0];
        // The id is the prefix svk_ plus the GUID, and relative media paths get the church site's
        // base URL.
        Assert.Equal(("svk_3f2504e0-4f89-11d3-9a0c-0305e82c3301", "Storkyrkan", 59.3257, 18.0707, "Stockholms äldsta kyrka.", "https://svenskakyrkan.se/bilder/a.jpg"),
            (a.StoryId, a.Name, a.Latitude, a.Longitude, a.StoryText, a.Image));
        Assert.Equal(("https://svenskakyrkan.se/bilder/c.jpg", null), (a.StoryImage1, a.ImageCopyRight)); // a later image keeps its URL
        Assert.Equal(("https://svenskakyrkan.se/ljud/a.mp3", "Klockor", "Ringning", "SvK", "svenskakyrkan"), (a.Sound1, a.Sound1Name, a.Sound1Desc, a.Sound1Link, a.Service));
        // An array ContactInfo leaves Adress null, and ItemTypeSet stays false although a building
        // type is assigned.
        Assert.Equal(((int)TelroRixProvider.SvenskaKyrkan, 5, 1, (int)ItemTypeEnum.Byggnad, false, null), (a.Provider, a.EmbryoLevel, a.GeoMediaType, a.ItemTypeId, a.ItemTypeSet, a.Adress));

        var b = list[1];
        // The address parts are each followed by a space, which leaves a trailing one.
        Assert.Equal(("Väg 1 111 29 Stockholm ", "k@s.se", "https://s/k"), (b.Adress, b.Email, b.ExternalUrl));
        Assert.Equal(("https://svenskakyrkan.se/bilder/b.jpg", "Foto SvK"), (b.Image, b.ImageCopyRight));
    }

    [Fact]
    public void ChurchDataBadOrEmptyAnswers()
    {
        var host = TestHost.Install();
        // Truncated JSON is logged and gives null.
        Assert.Null(Kyrkodata.ParseResponse("{\"Kyrkodata\":"));
        Assert.Contains("deserialize:ParseKyrkoData", host.Log);
        // An answer without a Kyrkodata block gives null, and zero results make ToGsStories return
        // null.
        Assert.Null(Kyrkodata.ParseResponse("{\"Annat\":{}}"));
        Assert.Null(Kyrkodata.ParseResponse("{\"Kyrkodata\":{\"TotalHits\":0,\"Results\":[]}}").ToGsStories());
    }
}
