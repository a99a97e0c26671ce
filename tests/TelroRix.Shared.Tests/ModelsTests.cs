/*
 * Tests the TelroRix API models: the query strings built for area, box, source, event, guide and
 * quiz requests, and the parsers that turn JSON replies into places, news, score limits, quiz
 * questions, background-music tracks and Wikipedia places. Each parser gets inline JSON in which
 * some entries lack or garble fields, which pins down which entries are skipped, defaulted or
 * normalised. Music selection is driven by a seeded Random over the shared Tracks list.
 */
using System.Globalization;
using Newtonsoft.Json;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Models;
using Xunit;

namespace TelroRix.Shared.Tests;

public class ModelsTests
{
    /// <summary>
    /// The prefix shared by area queries at latitude 60, longitude 18, with coordinates written to
    /// six decimals.
    /// </summary>
    const string Base = "api/storiesfromlocation.php?lat=60.000000&lon=18.000000&UserId=-1&online=1&collectname=heritagehunter&deviceos=hh&clientbuldversion=hh-0.1&dontlog=1";
    const string Box = "17.991017%2059.995508%2018.008983%2060.004492"; // 500 m each way at lat 60, minlon minlat maxlon maxlat

    [Fact]
    public void AreaQueriesUseInvariantSixDecimalsAndSwerefInsideSweden()
    {
        // The culture switches to Swedish, whose decimal separator is a comma, and is restored in
        // finally so other tests keep their culture; the query must still use dots.
        var was = CultureInfo.CurrentCulture;
        string q;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE"); // a decimal-comma culture
            q = TelroRixArea.Query(60, 18, 2000, "sv", 300);
        }
        finally { CultureInfo.CurrentCulture = was; }
        // Inside Sweden the query ends with the SWEREF 99 northing and easting, written to two
        // decimals.
        var (n, e) = Sweref99.FromWgs84(60, 18);
        Assert.Equal(Base + "&lang=sv&fetchmeters=2000&activitymeters=300&usegeostories=1&useksam=1&useeuropeana=1&usewikipedia=1"
            + "&usemusikverket=1&useisof=1&usesvenskakyrkan=1&usekb=1&functionversion=5&swelat=" + n.ToString("0.00", CultureInfo.InvariantCulture)
            + "&swelon=" + e.ToString("0.00", CultureInfo.InvariantCulture), q);

        // Paris: no SWEREF pair, and no activitymeters unless positive.
        Assert.EndsWith("&lang=en&fetchmeters=1500&usegeostories=1&useksam=1&useeuropeana=1&usewikipedia=1&usemusikverket=1&useisof=1&usesvenskakyrkan=1&usekb=1&functionversion=5",
            TelroRixArea.Query(48.8566, 2.3522, lang: "en"));

        // The ksam box query asks for 300 hits per page and a bounding box 500 m out on each side.
        Assert.Equal(Base + "&lang=sv&useksam=1&ksamhitsperpage=300&boundingbox=" + Box, TelroRixArea.BoxQuery("ksam", 60, 18, 500));
        // A source query sets activitymeters and fetchmeters to the same radius and turns on only
        // that source.
        Assert.Equal(Base + "&lang=en&activitymeters=1000&fetchmeters=1000&usewikipedia=1", TelroRixArea.SourceQuery("wikipedia", 60, 18, 1000, "en"));
    }

    [Fact]
    public void AreaParseDeduplicatesStoriesAndReadsEuropeanaTownNewsAndLimits()
    {
        var a = TelroRixArea.Parse("""
        {"Stories":[
          {"StoryId":"123","Name":"Storkyrkan","TelroRixId":"9","Latitude":"59,3257","Longitude":"18,0707","Provider":"1","ExternalUrl":"","Wplink":"https://w/1","ItemType":{"id":"16","ItemName":"Byggnad"},"ShortDesc":"Kyrka","Image":"/m/a.jpg"},
          {"cid":"7","Name":"Utan typ","Latitude":"59.1","Longitude":"18.1","GeoProvider":"13"},
          {"StoryId":"8","Name":"Ingen plats","Latitude":"","Longitude":"18.1"},
          {"StoryId":"9","Name":"Trasig","Latitude":"norr","Longitude":"18.1"}],
         "StoriesTown":[{"StoryId":"123","Name":"Storkyrkan","Latitude":"59.3257","Longitude":"18.0707"}],
         "Europeana":{"items":[{"id":"/1/a","title":["Kvarn"],"edmPlaceLatitude":["59.5"],"edmPlaceLongitude":["18.5"],"edmPreview":["https://e/p.jpg"],"guid":"https://e/g","dataProvider":["Museum"]},{"id":"/1/b","title":["Utan plats"]}]},
         "GeoNames":{"omdata":{"town":"","county":"Stockholms län"},"address":{"city":"Stockholm","village":"By"},"ortnamnsdata":[[{"Desc":"Namnet kommer av kyrkan."}]]},
         "KbNewsFlashes":[{"FlashRubrik":"Nytt fynd","FlashInfoUrl":"https://kb/1","FlashYear":1890},"skräp"],
         "Settings":{"ScoreLimit1":50,"ScoreLimit2":200,"ScoreLimit3":null,"ScoreLimit4":900}}
        """);

        // Storkyrkan appears once even though it is in both Stories and StoriesTown. The stories
        // with an empty or unreadable latitude are dropped, and so is the Europeana item without a
        // position.
        Assert.Equal(new[] { "Storkyrkan", "Utan typ", "Kvarn" }, a.Places.Select(p => p.Name));
        var k = a.Places[0];
        // Comma decimals become dots, provider 1 reads as K-samsök and ShortDesc becomes
        // Description.
        Assert.Equal(("123", "9", "59.3257", "18.0707", "K-samsök", "https://w/1", "16", "Kyrka"),
            (k.StoryId, k.TelroRixId, k.LatitudeRaw, k.LongitudeRaw, k.ProviderName, k.Wplink, k.ItemType.Id, k.Description));
        var c = a.Places[1];
        // With no StoryId the cid is used, and GeoProvider 13 names Svenska kyrkan. A missing
        // ItemType gets the name Berättelse and a null id.
        Assert.Equal(("7", "Svenska kyrkan", null, "Berättelse", null), (c.StoryId, c.ProviderName, c.ItemType.Id, c.ItemType.ItemName, c.Wplink));
        var eu = a.Places[2];
        // Europeana ids get an "eu:" prefix, guid becomes the link and dataProvider becomes the
        // description.
        Assert.Equal(("eu:/1/a", 59.5, 18.5, "https://e/p.jpg", "Europeana", "https://e/g", "eu", "Museum"),
            (eu.StoryId, eu.Latitude, eu.Longitude, eu.Image, eu.ProviderName, eu.Wplink, eu.ItemType.Id, eu.Description));

        // The empty omdata town falls back to the address city, and the origin text comes from the
        // nested ortnamnsdata array.
        Assert.Equal(("Stockholm", "Stockholms län", "Namnet kommer av kyrkan."), (a.Town, a.County, a.PlaceNameOrigin));
        // The string entry in KbNewsFlashes is skipped, and the numeric FlashYear becomes text.
        var news = Assert.Single(a.News);
        Assert.Equal(("Nytt fynd", "https://kb/1", "1890", null), (news.Title, news.Url, news.Year, news.Text));
        // The null limit is left out, which leaves three values.
        Assert.Equal(new[] { 50, 200, 900 }, a.ScoreLimits);
    }

    [Fact]
    public void AreaParseLeavesDefaultsForMissingSectionsAndThrowsOnBadJson()
    {
        // With only an address, village stands in for town and state for county. A Settings block
        // with only null limits gives null ScoreLimits, not an empty list.
        var a = TelroRixArea.Parse("""{"GeoNames":{"address":{"village":"By","state":"Gotland"}},"Settings":{"ScoreLimit1":null}}""");
        Assert.Empty(a.Places);
        Assert.Empty(a.News);
        Assert.Equal(("By", "Gotland", null), (a.Town, a.County, a.PlaceNameOrigin));
        Assert.Null(a.ScoreLimits);
        // Truncated JSON throws instead of returning an empty area.
        Assert.ThrowsAny<JsonException>(() => TelroRixArea.Parse("{\"Stories\":["));
    }

    [Fact]
    public void KsamItemNamesAndProviderNamesFollowTheirOrder()
    {
        Assert.Equal("Kulturlämning", TelroRixArea.KsamItemName("photo", "fmis")); // the service wins over the type
        Assert.Equal("Foto", TelroRixArea.KsamItemName("Photograph of painting", null));
        Assert.Equal("Byggnad", TelroRixArea.KsamItemName(null, "BBR"));
        Assert.Equal("Konstverk", TelroRixArea.KsamItemName("artwork", ""));
        Assert.Equal("Teckning", TelroRixArea.KsamItemName("drawing", ""));
        Assert.Equal("Historisk person", TelroRixArea.KsamItemName("person", ""));
        Assert.Equal("Ljud", TelroRixArea.KsamItemName("sound", ""));
        Assert.Equal("Objekt/föremål", TelroRixArea.KsamItemName("thing", ""));
        // Unknown or null provider codes read as "TelroRix".
        Assert.Equal("Svenska kyrkan", TelroRixArea.ProviderName("13"));
        Assert.Equal("KB", TelroRixArea.ProviderName("17"));
        Assert.Equal("TelroRix", TelroRixArea.ProviderName("99"));
        Assert.Equal("TelroRix", TelroRixArea.ProviderName(null));
    }

    [Fact]
    public void EventsAndGuidesQueriesAndParse()
    {
        // The county is percent-encoded as UTF-8, and a null town becomes empty.
        Assert.Equal("api/getventsfromlocation.php?lat=60.000000&lon=18.000000&course=0&speed=0&county=Uppsala%20l%C3%A4n&town=&user=&UserId=0&boundingbox=" + Box,
            GsEventsGuides.EventsQuery(60, 18, null, "Uppsala län", 500));
        Assert.Equal("api/guidesfromlocation.php?lat=59.300000&lon=18.070000&course=0&speed=0&pguides=0&UserId=0&lang=sv&functionversion=5&usekb=0",
            GsEventsGuides.GuidesQuery(59.3, 18.07));

        var ev = GsEventsGuides.ParseEvents("""
        [{"id":"e1","title":" Konsert ","lat":59.34,"lng":18.07,"next_occassion":"2026-06-01T18:00:00Z","standard_price":"120","cover_image":"/m/e.jpg","source":"Visit","booking_link":"https://b/1","description":"Orgel","location":"Storkyrkan"},
         {"id":"e2","title":"Långt bort","lat":59.5,"lng":18.07},
         {"id":"e3","title":"Utan plats","lat":null,"lng":18.07},
         {"id":"e4","title":"Snart","lat":59.33,"lng":18.07,"next_occassion":"snart","standard_price":"0"}]
        """, 59.33, 18.07, 2000);
        // Distances are measured from 59.33, 18.07 against the 2000 m limit.
        Assert.Equal(new[] { "Konsert", "Snart" }, ev.Select(p => p.Name)); // 1.1 km kept, 18.9 km and no position dropped
        var e = ev[0];
        // The expected time is the UTC occasion converted to local time and formatted in Swedish,
        // so the test holds in any time zone.
        string when = new DateTime(2026, 6, 1, 18, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("d MMM yyyy HH:mm", new CultureInfo("sv-SE"));
        // The id gets an "ev:" prefix, the latitude is rewritten to six decimals, and a positive
        // price is added in kr after the time.
        Assert.Equal(("ev:e1", "59.340000", "Evenemang · Visit", when + " · 120 kr", "Storkyrkan", "event"),
            (e.StoryId, e.LatitudeRaw, e.ProviderName, e.When, e.Where, e.ItemType.Id));
        Assert.Equal(("snart", "Evenemang"), (ev[1].When, ev[1].ProviderName)); // unreadable time kept raw, price 0 left out
        // A JSON object instead of an array gives an empty list.
        Assert.Empty(GsEventsGuides.ParseEvents("{}", 59.33, 18.07, 2000));

        var g = GsEventsGuides.ParseGuides("""
        [{"GuideId":5,"Rubrik":"Gamla stan ","StartLatitude":"59.325","StartLongitude":"18.07","Audio":"/a.mp3","StoryIds":["123","124"]},
         {"GuideId":6,"Rubrik":"Kedja","StartLatitude":"59.3","StartLongitude":"18.0","StoryIds":"1,,2;3"},
         {"GuideId":7,"Rubrik":"Ingen start","StartLatitude":"","StartLongitude":"18.0"}]
        """);
        // Stops come either from an array or from a string split on commas and semicolons with
        // empty pieces dropped, so "1,,2;3" gives 3. The guide with no start latitude is dropped.
        Assert.Equal(new[] { ("guide:5", "Gamla stan", 2), ("guide:6", "Kedja", 3) }, g.Select(p => (p.StoryId, p.Name, p.GuideStops)));
        Assert.Equal(("/a.mp3", "guide", 59.325), (g[0].Audio, g[0].ItemType.Id, g[0].Latitude));
    }

    [Fact]
    public void QuizQueryAndParseAcceptOnlyAnswerableQuestions()
    {
        Assert.Equal("api/quizcms.php?action=get&town=G%C3%A4vle&county=&country=Sverige&itemtypeid=23&timeperiodid=0&storyid=123",
            QuizCms.Query("Gävle", null, "", 23, "123"));

        var q = QuizCms.Parse("""
         {"qid":"12","QuizRubrik":"Kyrkan","Question":" Vilket år? ","Answers":[" 1279 ",""," 1650"],"RightAnswer":"1279 ","Explanation":"Invigd.","timetothink":"-1","timeperiodid":"4"}
        """);
        // Id and period are read from strings, and the question and right answer are trimmed.
        Assert.Equal((12, "Vilket år?", "1279", 4, "Invigd."), (q.Id, q.Question, q.Right, q.TimePeriodId, q.Explanation));
        // Answers are trimmed and blank ones dropped.
        Assert.Equal(new[] { "1279", "1650" }, q.Answers);
        // A timetothink of -1 means no timer.
        Assert.False(q.HasTimer);

        // With an empty Answers array the Answer1 to Answer3 fields are read and blank ones
        // skipped. A non-numeric qid becomes 0, and a missing time gives DefaultSeconds.
        var old = QuizCms.Parse("""{"Question":"Q","Answers":[],"Answer1":"a","Answer2":"b","Answer3":" ","RightAnswer":"b","qid":"x"}""");
        Assert.Equal(new[] { "a", "b" }, old.Answers);
        Assert.Equal((0, QuizCms.DefaultSeconds), (old.Id, old.Seconds));

        // Rejected inputs: an array, plain text, blank input, a right answer not among the
        // answers, a single answer and a blank question.
        Assert.Null(QuizCms.Parse("[{\"Question\":\"Q\"}]"));
        Assert.Null(QuizCms.Parse("Fel: ingen fråga"));
        Assert.Null(QuizCms.Parse("  "));
        Assert.Null(QuizCms.Parse("""{"Question":"Q","Answers":["a","b"],"RightAnswer":"c"}"""));
        Assert.Null(QuizCms.Parse("""{"Question":"Q","Answers":["a"],"RightAnswer":"a"}"""));
        Assert.Null(QuizCms.Parse("""{"Question":" ","Answers":["a","b"],"RightAnswer":"a"}"""));
    }

    [Fact]
    public void QuizSecondsFollowTheTimeRule()
    {
        // A negative value means no limit. 0 and 3 fall back to the default while a trimmed 45 is
        // used as is, and non-numbers and null also give the default.
        Assert.Equal(QuizCms.NoLimit, QuizCms.SecondsFrom("-5"));
        Assert.Equal(QuizCms.DefaultSeconds, QuizCms.SecondsFrom("3"));
        Assert.Equal(QuizCms.DefaultSeconds, QuizCms.SecondsFrom("0"));
        Assert.Equal(45, QuizCms.SecondsFrom(" 45 "));
        Assert.Equal(QuizCms.DefaultSeconds, QuizCms.SecondsFrom("snabbt"));
        Assert.Equal(QuizCms.DefaultSeconds, QuizCms.SecondsFrom(null));
    }

    /// <summary>
    /// Shared by the music tests; the entry with a blank Url and the non-object entry are dropped
    /// when the list is parsed.
    /// </summary>
    static readonly List<BgTrack> Tracks = BgMusic.Parse("""
    {"BackgroundMusic":[
      {"id":"1","TimePeriodId":"0","Url":"/m/1.mp3","Title":"Allmän","StoryBgMusicId":"0","GenericId":"1","VF":"0.5"},
      {"id":"2","TimePeriodId":"3","Url":"/m/2.mp3","Title":"Era A","Artist":" Spelman ","StoryBgMusicId":"0","GenericId":"2","VF":"0"},
      {"id":"3","TimePeriodId":"3","Url":"/m/3.mp3","StoryBgMusicId":""},
      {"id":"4","TimePeriodId":"-1","Url":"/m/4.mp3","StoryBgMusicId":"77"},
      {"id":"5","TimePeriodId":"3","Url":"/m/5.mp3","StoryBgMusicId":"78"},
      {"id":"6","TimePeriodId":"0","Url":" "},
      "inte ett spår"]}
    """);

    [Fact]
    public void BackgroundMusicParsesPlayableTracksAndRoundTrips()
    {
        Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Tracks.Select(t => t.Id));
        // A VF of 0 is read as full volume 1. Credit joins the title and the trimmed artist with
        // an en dash.
        Assert.Equal((0.5f, 1f, "Era A – Spelman"), (Tracks[0].VolumeFactor, Tracks[1].VolumeFactor, Tracks[1].Credit));
        // Serialize and Deserialize must keep the raw fields, including the volume text as given.
        var back = BgMusic.Deserialize(BgMusic.Serialize(Tracks));
        Assert.Equal(Tracks.Select(t => (t.Id, t.TimePeriodId, t.Url, t.StoryBgMusicId, t.GenericId, t.VolumeFactorRaw)),
            back.Select(t => (t.Id, t.TimePeriodId, t.Url, t.StoryBgMusicId, t.GenericId, t.VolumeFactorRaw)));
        // Unreadable or null text and a BackgroundMusic object instead of an array all give empty
        // lists.
        Assert.Empty(BgMusic.Deserialize("inte json"));
        Assert.Empty(BgMusic.Deserialize(null));
        Assert.Empty(BgMusic.Parse(""));
        Assert.Empty(BgMusic.Parse("""{"BackgroundMusic":{}}"""));
    }

    [Fact]
    public void BackgroundMusicPicksByStoryEraGuideAndQuiz()
    {
        var rnd = new Random(1);
        string Id(BgTrack t) => t?.Id;
        // A track tagged with the story's id wins even though its own period is -1.
        Assert.Equal("4", Id(BgMusic.ForStory(Tracks, "77", "3", "0", "0", null, rnd)));        // tagged with the story
        Assert.Equal("3", Id(BgMusic.ForStory(Tracks, "99", "3", null, null, new[] { "2" }, rnd))); // era pool without story tracks, recent avoided
        Assert.Contains(Id(BgMusic.ForStory(Tracks, "99", "3", null, null, new[] { "2", "3" }, rnd)), new[] { "2", "3" }); // all recent: whole pool
        // Periods 0 and -1 pick no music for a story without a tagged track.
        Assert.Null(BgMusic.ForStory(Tracks, "99", "0", null, null, null, rnd));
        Assert.Null(BgMusic.ForStory(Tracks, "99", "-1", null, null, null, rnd));
        Assert.Null(BgMusic.ForStory(Tracks, "77", "3", "1", null, null, rnd));   // hidden
        Assert.Null(BgMusic.ForStory(Tracks, "77", "3", null, "TRUE", null, rnd)); // own music
        Assert.Null(BgMusic.ForStory(new List<BgTrack>(), "77", "3", null, null, null, rnd));

        // ForGuide matches GenericId, and 0 or an unknown id gives null.
        Assert.Equal("2", Id(BgMusic.ForGuide(Tracks, "2", null, rnd)));
        Assert.Null(BgMusic.ForGuide(Tracks, "0", null, rnd));
        Assert.Null(BgMusic.ForGuide(Tracks, "9", null, rnd));

        // The era-3 pool without story tracks holds 2 and 3, and with 3 recent, 2 is picked.
        Assert.Equal("2", Id(BgMusic.ForQuiz(Tracks, 3, new[] { "3" }, rnd)));
        Assert.Equal("1", Id(BgMusic.ForQuiz(Tracks, 5, null, rnd))); // no era music: generic pool
        Assert.Equal("1", Id(BgMusic.ForQuiz(Tracks, 0, null, rnd)));
        // A null track list gives null.
        Assert.Null(BgMusic.ForQuiz(null, 3, null, rnd));
        // When the only generic track is recent it is still returned.
        Assert.Equal("1", Id(BgMusic.Generic(Tracks, new[] { "1" }, rnd)));
    }

    [Fact]
    public void WikipediaGeosearchUrlAndParse()
    {
        // The pipes between coordinates and between prop names are encoded as %7C.
        Assert.Equal("https://sv.wikipedia.org/w/api.php?action=query&format=json&formatversion=2&origin=*&generator=geosearch&ggscoord=59.3%7C18.07"
            + "&ggsradius=1000&ggslimit=10&prop=coordinates%7Cpageimages%7Cdescription&piprop=thumbnail&pithumbsize=640&pilimit=10&colimit=10",
            WikiPlaces.Url("sv", 59.3, 18.07, 1000, 10));

        var list = WikiPlaces.Parse("""
        {"query":{"pages":[
          {"pageid":123,"title":"Uppsala domkyrka","description":"cathedral in Uppsala","coordinates":[{"lat":59.858,"lon":17.633}],"thumbnail":{"source":"https://t/1.jpg"}},
          {"pageid":124,"title":"Utan läge"}]}}
        """, "sv");
        // The page without coordinates is dropped.
        var p = Assert.Single(list);
        // The id joins the language and the pageid, the coordinates are kept as raw strings, the
        // link replaces spaces in the title with underscores, and the item name is guessed from
        // the description.
        Assert.Equal(("wiki:sv:123", "Uppsala domkyrka", "59.858", "17.633", "https://t/1.jpg", "https://sv.wikipedia.org/wiki/Uppsala_domkyrka", "Byggnad", "cathedral in Uppsala"),
            (p.StoryId, p.Name, p.LatitudeRaw, p.LongitudeRaw, p.Image, p.Wplink, p.ItemType.ItemName, p.Description));
        // Pages given as an object instead of an array give no places.
        Assert.Empty(WikiPlaces.Parse("""{"query":{"pages":{"1":{}}}}""", "sv"));
        // Text that is not JSON throws.
        Assert.ThrowsAny<JsonException>(() => WikiPlaces.Parse("nej", "sv"));
    }

    [Fact]
    public void WikipediaItemNameGuessFollowsWordGroupOrder()
    {
        // Word groups are tried in a fixed order, so a rune stone by a church lands in the relic
        // group before the building group.
        Assert.Equal("Kulturlämning", WikiPlaces.GuessItemName("Runsten vid kyrkan"));
        Assert.Equal("Konstverk", WikiPlaces.GuessItemName("Memorial building"));
        Assert.Equal("Objekt/föremål", WikiPlaces.GuessItemName("Vasamuseet"));
        Assert.Equal("Byggnad", WikiPlaces.GuessItemName("Stockholm Concert Hall"));
        Assert.Equal("Musik", WikiPlaces.GuessItemName("Swedish composer"));
        Assert.Equal("Berättelse", WikiPlaces.GuessItemName("Slaget vid Brunkeberg"));
    }
}
