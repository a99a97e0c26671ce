namespace TelroRix.Shared.Tests;

/// <summary>A story as the host app holds it: plain fields, time data kept as the earliest start and latest end.</summary>
sealed class TestStory : IGsStory, IKsamLicensed
{
    public string Name { get; set; }
    public string StoryId { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public List<MCoordinate> PolygonData { get; set; }
    public List<List<MCoordinate>> PolygonParts { get; set; }
    public string StoryText { get; set; }
    public string MediaMotive { get; set; }
    public string Video { get; set; }
    public string Audio { get; set; }
    public string YouTubeVideo { get; set; }
    public string ExternalUrl { get; set; }
    public int TownStory { get; set; }
    public string om_town { get; set; }
    public bool ItemTypeSet { get; set; }
    /// <summary>
    /// Starts false because ItemTypeIsDefault defaults to true; SetItemTypeByProvider is what flips
    /// it.
    /// </summary>
    public bool HasItemType => !ItemTypeIsDefault;
    public bool ItemTypeIsDefault { get; set; } = true;
    public int ItemTypeId { get; set; }
    /// <summary>
    /// Becomes true once SetProviderUser has stored a name in Service.
    /// </summary>
    public bool HasProviderUser => Service != null;
    public int Antal { get; set; }
    public double Vikt { get; set; }
    public int Provider { get; set; }
    public bool Linked { get; set; }
    public int GeoMediaType { get; set; }
    public int EmbryoLevel { get; set; }
    public string ShortDesc { get; set; }
    public string Image { get; set; }
    public string StoryImage1 { get; set; }
    public string StoryImage2 { get; set; }
    public string StoryImage3 { get; set; }
    public string ImageCopyRight { get; set; }
    public string Adress { get; set; }
    public string Email { get; set; }
    public string Sound1 { get; set; }
    public string Sound1Desc { get; set; }
    public string Sound1Name { get; set; }
    public string Sound1Link { get; set; }
    public string ItemLicense { get; set; }

    /// <summary>
    /// Recorded by TestHost.SetProviderUser, SetItemTypeByProvider and AddTimeData(bool, string)
    /// respectively.
    /// </summary>
    public string Service, ItemTypeKey, PeriodId;
    public DateTime? From, To;
    public bool PeriodSet;
    public readonly List<string> Pictures = new(), Dates = new(), EuropeanaTypes = new();
    public readonly List<(double lat, double lon)> Extra = new();

    /// <summary>The mean of the polygon's vertices.</summary>
    public MCoordinate CenterCoordinate() =>
        PolygonData == null || PolygonData.Count == 0 ? null
            : new MCoordinate(PolygonData.Average(c => c.lat), PolygonData.Average(c => c.lng));
    public void SetPicture(string image, string imagecopyright = "") => Pictures.Add(image + "|" + imagecopyright);
    /// <summary>
    /// Keeps the widest span seen: a start earlier than From replaces it and a later one is
    /// ignored; an end later than To replaces it.
    /// </summary>
    public void AddTimeData(bool start, DateTime d)
    {
        if (start) From = From == null || d < From ? d : From;
        else To = To == null || d > To ? d : To;
    }
    /// <summary>
    /// The start flag is ignored and each call overwrites PeriodId, so only the last period id is
    /// kept.
    /// </summary>
    public void AddTimeData(bool start, string periodId) => PeriodId = periodId;
    public void SetTimePeriod() => PeriodSet = true;
    /// <summary>
    /// The string is kept unparsed; both flags are ignored.
    /// </summary>
    public void AddTimeDataFromDateString(bool start, string date, bool skipIfUnknown) => Dates.Add(date);
    public void AddMCoordinate(double lat, double lon) => Extra.Add((lat, lon));
    /// <summary>
    /// Tuple equality compares the doubles exactly, so only a pair equal to one added earlier is
    /// removed, and only its first occurrence.
    /// </summary>
    public void RemoveMCoordinate(double lat, double lon) => Extra.Remove((lat, lon));
}

/// <summary>The host the program hands the parsers: log, story factories, item types and a settable position.</summary>
sealed class TestHost : IGsLog, IKsamHost, IGsStoryHost
{
    /// <summary>
    /// Every Write overload appends here; the exception overloads keep only the tag and
    /// DeserializeError prefixes it with "deserialize:", so tests can tell which path logged.
    /// </summary>
    public readonly List<string> Log = new();
    /// <summary>
    /// Decides what TryGetLocation returns; Lat and Lon are reported either way.
    /// </summary>
    public bool HasLocation = true;
    public double Lat, Lon;

    /// <summary>
    /// Sets the same instance as log, KSAM host and story host at once; the coordinates are only
    /// the default position.
    /// </summary>
    public static TestHost Install(double lat = 59.33, double lon = 18.07)
    {
        var h = new TestHost { Lat = lat, Lon = lon };
        GsHost.Log = h; GsHost.Ksam = h; GsHost.Stories = h;
        return h;
    }

    public void Write(string msg) => Log.Add(msg);
    public void Write(string msg, string category) => Log.Add(msg);
    public void Write(Exception ex, string tag) => Log.Add(tag);
    public void Write(Exception ex, string tag, string category) => Log.Add(tag);
    public void DeserializeError(Exception ex, string tag) => Log.Add("deserialize:" + tag);

    public IKsamStory NewStory() => new TestStory();
    public IGsStory NewGsStory() => new TestStory();
    /// <summary>
    /// A story passes only with a non-blank StoryId and Name.
    /// </summary>
    public bool VerifyFields(IKsamStory s) => !string.IsNullOrWhiteSpace(s.StoryId) && !string.IsNullOrWhiteSpace(s.Name);
    public bool HasItemTypes => true;
    /// <summary>
    /// The provider is ignored; a key containing "photo" gives item type 2, any other key gives 1,
    /// and the type is marked as not default.
    /// </summary>
    public void SetItemTypeByProvider(IKsamStory s, TelroRixProvider provider, string key)
    {
        // The cast means only stories made by this host's factories can be handled here.
        var t = (TestStory)s;
        t.ItemTypeKey = key;
        t.ItemTypeIsDefault = false;
        t.ItemTypeId = key.Contains("photo") ? 2 : 1;
    }
    public void SetProviderUser(IKsamStory s, string name) => ((TestStory)s).Service = name;

    /// <summary>
    /// Fixed at "sv".
    /// </summary>
    public string Lang => "sv";
    /// <summary>
    /// lat and lon are always assigned, even when HasLocation is false and the caller should ignore
    /// them.
    /// </summary>
    public bool TryGetLocation(out double lat, out double lon)
    {
        lat = Lat; lon = Lon;
        return HasLocation;
    }
    /// <summary>
    /// Records the labels' Def values joined by spaces, tagged "concept:" so it can be told apart
    /// from collection entries.
    /// </summary>
    public void SetItemTypeEuropeana(IGsStory s, EdmLabel[] conceptLabels) =>
        ((TestStory)s).EuropeanaTypes.Add("concept:" + string.Join(" ", conceptLabels.Select(l => l.Def)));
    public void SetItemTypeEuropeana(IGsStory s, string[] collectionNames) =>
        ((TestStory)s).EuropeanaTypes.Add("collection:" + string.Join(" ", collectionNames));
    public void SetItemTypeById(IGsStory s, int id) => ((TestStory)s).ItemTypeId = id;
}
