/*
 * Converts raw responses from K-samsök, Europeana, church data and Wikipedia into lists of HhPlace
 * for the game. Every parser first calls EnsureHost so the TelroRix parsing code calls back into
 * GameKsamHost, which creates KsamPlace stories and records their item types. The Europeana and
 * Wikipedia parsers store the search position in GameKsamHost's static Lat and Lon before parsing,
 * because the host hands that position back through TryGetLocation. Story ids get a source prefix
 * (eu:, svk:, wiki:lang:, ksam:), and the K-samsök parser also fills Years and Licenses under
 * those same prefixed ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using TelroRix;
using TelroRix.Ksamsok;
using TelroRix.Shared.Models;

/// <summary>
/// Turns K-samsök, Europeana, church and Wikipedia responses into the game's places.
/// </summary>
public static class GameKsam
{
    /// <summary>Year per K-samsök story, keyed by the place's story id.</summary>
    public static readonly ConcurrentDictionary<string, int> Years =
        new ConcurrentDictionary<string, int>();

    /// <summary>Short rights label per K-samsök story, keyed by the place's story id.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Licenses =
        new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

    /// <summary>Installs the game's log and story hosts for the TelroRix parsers.</summary>
    public static void EnsureHost()
    {
        // Each line replaces a host only when it is not already the game's type, so repeated calls
        // keep the existing instances.
        if (!(GsHost.Log is UnityGsLog)) GsHost.Log = new UnityGsLog();
        if (!(GsHost.Ksam is GameKsamHost)) GsHost.Ksam = new GameKsamHost();
        // Stories shares the instance installed on the previous line; that line guarantees Ksam is
        // a GameKsamHost, so this cast holds.
        if (!(GsHost.Stories is GameKsamHost)) GsHost.Stories = (GameKsamHost)GsHost.Ksam;
    }

    public static List<HhPlace> ParseEuropeana(string responseText, double lat, double lon)
    {
        EnsureHost();
        // Set before parsing, because GameKsamHost.TryGetLocation reports these static values to
        // the parser.
        GameKsamHost.Lat = lat;
        GameKsamHost.Lon = lon;
        var list = new List<HhPlace>();
        // With NullValueHandling.Ignore, JSON nulls leave property defaults untouched instead of
        // assigning null.
        var holder = JsonConvert.DeserializeObject<EuropeanaHolder>(responseText,
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        // A null holder or a missing Europeana section yields an empty list, never null.
        if (holder?.EuropeanaData == null) return list;

        // The cast to KsamPlace holds because the host's NewGsStory creates KsamPlace objects.
        foreach (KsamPlace s in holder.EuropeanaData.ToGsStories(true))
        {
            // A null name becomes an empty string, and ItemName falls back to a generic label when
            // the host set none.
            list.Add(new HhPlace
            {
                Name = (s.Name ?? "").Trim(),
                StoryId = "eu:" + s.StoryId,
                LatitudeRaw = s.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LongitudeRaw = s.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Image = s.Image,
                ProviderName = string.IsNullOrEmpty(s.Service) ? "Europeana" : "Europeana · " + s.Service,
                Wplink = s.ExternalUrl,
                ItemType = new HhItemType { Id = "eu", ItemName = s.EuropeanaItemName ?? "Objekt/föremål" },
                Description = s.ShortDesc,
            });
        }
        return list;
    }

    public static List<HhPlace> ParseKyrkan(string responseText)
    {
        EnsureHost();
        var list = new List<HhPlace>();
        // A null parse result or null story list yields an empty list.
        List<IGsStory> stories = Kyrkodata.ParseResponse(responseText)?.ToGsStories();
        if (stories == null) return list;

        foreach (KsamPlace s in stories)
        {
            list.Add(new HhPlace
            {
                Name = s.Name,
                StoryId = "svk:" + s.StoryId,
                LatitudeRaw = s.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LongitudeRaw = s.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Image = s.Image,
                ProviderName = "Svenska kyrkan",
                Wplink = s.ExternalUrl,
                ItemType = new HhItemType { Id = "16", ItemName = "Byggnad" },
                Description = !string.IsNullOrEmpty(s.StoryText) ? s.StoryText : s.Adress,
            });
        }
        return list;
    }

    public static List<HhPlace> ParseWikipedia(string responseText, double lat, double lon, string lang)
    {
        EnsureHost();
        GameKsamHost.Lat = lat;
        GameKsamHost.Lon = lon;
        var list = new List<HhPlace>();
        var holder = JsonConvert.DeserializeObject<WikiHolder>(responseText,
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        if (holder?.WikipediaData == null) return list;

        foreach (KsamPlace s in holder.WikipediaData.ToGsStories())
        {
            // Positions within 0.0001 degrees of (0,0) count as having no location and are
            // skipped.
            if (System.Math.Abs(s.Latitude) < 0.0001 && System.Math.Abs(s.Longitude) < 0.0001) continue;

            // For example, "Wiki_Foo" with lang "sv" becomes the StoryId "wiki:sv:Foo"; ids
            // without the prefix are used unchanged.
            string id = s.StoryId != null && s.StoryId.StartsWith("Wiki_") ? s.StoryId.Substring(5) : s.StoryId;
            // The short description is preferred; the same text also feeds the item-type guess
            // below.
            string desc = !string.IsNullOrEmpty(s.ShortDesc) ? s.ShortDesc : s.StoryText;
            list.Add(new HhPlace
            {
                Name = s.Name,
                StoryId = "wiki:" + lang + ":" + id,
                LatitudeRaw = s.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LongitudeRaw = s.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Image = s.Image,
                ProviderName = "Wikipedia",
                Wplink = s.ExternalUrl,
                ItemType = new HhItemType { Id = "wiki", ItemName = WikiPlaces.GuessItemName(s.Name + " " + desc) },
                Description = desc,
            });
        }
        return list;
    }

    public static List<HhPlace> Parse(string responseText)
    {
        EnsureHost();
        var list = new List<HhPlace>();
        var ks = Result.ParseDataKsam(responseText, true, false, "");
        if (ks == null) return list;

        foreach (KsamPlace s in ks)
        {
            double lat = s.Latitude, lon = s.Longitude;
            if (System.Math.Abs(lat) < 0.0001 && System.Math.Abs(lon) < 0.0001) continue;

            // A year is recorded only when MidYear is positive, and a license only when
            // KsamLicense.Short returns one; both are keyed by the same "ksam:" id the place
            // carries.
            int y = s.MidYear;
            if (y > 0 && s.StoryId != null) Years["ksam:" + s.StoryId] = y;
            string lic = KsamLicense.Short(s.ItemLicense);
            if (lic != null && s.StoryId != null) Licenses["ksam:" + s.StoryId] = lic;

            // Wplink falls back to the story id itself when that id is a URL starting with "http".
            list.Add(new HhPlace
            {
                Name = s.Name,
                StoryId = "ksam:" + s.StoryId,
                LatitudeRaw = lat.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LongitudeRaw = lon.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Image = s.Image,
                ProviderName = string.IsNullOrEmpty(s.Service) ? "K-samsök" : "K-samsök · " + s.Service,
                Wplink = s.ExternalUrl ?? ((s.StoryId != null && s.StoryId.StartsWith("http")) ? s.StoryId : null),
                ItemType = new HhItemType { Id = "ksam", ItemName = TelroRixArea.KsamItemName(s.ItemTypeKey, s.Service) },
                Description = !string.IsNullOrEmpty(s.MediaMotive) ? s.MediaMotive : s.StoryText,
                TimePeriodId = s.PeriodId,
            });
        }
        return list;
    }

    /// <summary>
    /// Maps the top-level "WikipediaData" property of the response.
    /// </summary>
    class WikiHolder
    {
        [JsonProperty("WikipediaData")]
        public WikipediaElements WikipediaData { get; set; }
    }

    /// <summary>
    /// Maps the top-level "Europeana" property of the response onto EuropeanaData.
    /// </summary>
    class EuropeanaHolder
    {
        [JsonProperty("Europeana")]
        public Europeana EuropeanaData { get; set; }
    }
}

/// <summary>
/// Host hooks the TelroRix parsers call back into: new stories, location and item types.
/// </summary>
sealed class GameKsamHost : IKsamHost, IGsStoryHost
{
    /// <summary>
    /// Static and shared by every instance; the parsers set them, and TryGetLocation always returns
    /// true with the last values written.
    /// </summary>
    public static double Lat, Lon;

    /// <summary>
    /// Both factories return KsamPlace, which the casts in this class and in GameKsam rely on.
    /// </summary>
    public IKsamStory NewStory() => new KsamPlace();
    public IGsStory NewGsStory() => new KsamPlace();

    public string Lang => "sv";

    public bool TryGetLocation(out double lat, out double lon)
    {
        lat = Lat; lon = Lon; return true;
    }

    /// <summary>
    /// Joins the labels' definitions with spaces, classifies the result and overwrites any earlier
    /// classification.
    /// </summary>
    public void SetItemTypeEuropeana(IGsStory s, EdmLabel[] labels)
    {
        var def = labels == null ? "" : string.Join(" ", System.Linq.Enumerable.Select(labels, l => l.Def));
        ((KsamPlace)s).EuropeanaItemName = EuropeanaType(def);
    }

    public void SetItemTypeById(IGsStory s, int id) => ((KsamPlace)s).ItemTypeId = id;

    /// <summary>
    /// Unlike the label overload, this one keeps an existing classification and only fills it in
    /// when none is set.
    /// </summary>
    public void SetItemTypeEuropeana(IGsStory s, string[] names)
    {
        var ks = (KsamPlace)s;
        if (ks.EuropeanaItemName == null) ks.EuropeanaItemName = EuropeanaType(names == null ? "" : string.Join(" ", names));
    }

    /// <summary>
    /// Checks run in order and the first match wins: "photo of a building" gives "Foto" because
    /// photo is tested before building, and any text containing "art", such as "cartography", gives
    /// "Konstverk".
    /// </summary>
    static string EuropeanaType(string text)
    {
        var low = text.ToLowerInvariant();
        if (low.Contains("sound") || low.Contains("music") || low.Contains("audio")) return "Ljud";
        if (low.Contains("photo") || low.Contains("foto")) return "Foto";
        if (low.Contains("paint") || low.Contains("art")) return "Konstverk";
        if (low.Contains("archaeolog") || low.Contains("fornl")) return "Kulturlämning";
        if (low.Contains("building") || low.Contains("architect")) return "Byggnad";
        return "Objekt/föremål";
    }

    /// <summary>
    /// Stories without a non-blank id or name are rejected.
    /// </summary>
    public bool VerifyFields(IKsamStory s) => !string.IsNullOrWhiteSpace(s.StoryId) && !string.IsNullOrWhiteSpace(s.Name);

    public bool HasItemTypes => true;

    public void SetItemTypeByProvider(IKsamStory s, TelroRixProvider provider, string key)
    {
        var k = (KsamPlace)s;
        k.ItemTypeKey = key;
        k.ItemTypeIsDefault = false;
        // A key containing "photo" gives id 2, so "Photograph" maps to 2; any other key, or null,
        // gives 1.
        k.ItemTypeId = key != null && key.ToLowerInvariant().Contains("photo") ? 2 : 1;
    }

    /// <summary>
    /// The provider user name becomes Service, which Parse shows as "K-samsök · name" in
    /// ProviderName.
    /// </summary>
    public void SetProviderUser(IKsamStory s, string name) => ((KsamPlace)s).Service = name;
}
