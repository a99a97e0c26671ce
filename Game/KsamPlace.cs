using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TelroRix;

/// <summary>
/// The story the TelroRix parsers fill for the game (K-samsök, Europeana, Svenska kyrkan,
/// Wikipedia); GameKsam turns it into an HhPlace.
/// </summary>
public sealed class KsamPlace : IGsStory, IKsamLicensed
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

    /// <summary>Setting an item type also marks that one was supplied.</summary>
    public int ItemTypeId { get => _itemTypeId; set { _itemTypeId = value; ItemTypeSet = true; } }
    int _itemTypeId;
    /// <summary>True until a provider key sets the item type.</summary>
    public bool ItemTypeIsDefault { get; set; } = true;
    public bool HasItemType => ItemTypeSet;
    public bool HasProviderUser => !string.IsNullOrEmpty(Service);

    /// <summary>The provider user (the museum or archive).</summary>
    public string Service;
    public string EuropeanaItemName, ItemTypeKey;
    /// <summary>The period id given with the time data, the start's before the end's.</summary>
    public string PeriodId;
    /// <summary>The middle year of the time data, set by SetTimePeriod; 0 when unknown.</summary>
    public int MidYear;

    int _fromYear, _toYear;
    string _fromPeriod, _toPeriod;
    readonly List<MCoordinate> _extra = new List<MCoordinate>();

    /// <summary>The first picture is the main image, the next three fill StoryImage1–3.</summary>
    public void SetPicture(string image, string imagecopyright = "")
    {
        if (string.IsNullOrEmpty(Image)) { Image = image; ImageCopyRight = imagecopyright; }
        else if (string.IsNullOrEmpty(StoryImage1)) StoryImage1 = image;
        else if (string.IsNullOrEmpty(StoryImage2)) StoryImage2 = image;
        else if (string.IsNullOrEmpty(StoryImage3)) StoryImage3 = image;
    }

    public void AddTimeData(bool start, DateTime dateTime)
    {
        if (start) _fromYear = dateTime.Year; else _toYear = dateTime.Year;
    }

    public void AddTimeData(bool start, string periodId)
    {
        if (start) _fromPeriod = periodId; else _toPeriod = periodId;
    }

    /// <summary>Reads the year out of texts such as "1890", "1890-05-01" or "ca 1890"; unreadable text adds nothing.</summary>
    public void AddTimeDataFromDateString(bool start, string date, bool skipIfUnknown)
    {
        var m = Regex.Match(date ?? "", @"[1-9]\d{2,3}");
        if (m.Success) { if (start) _fromYear = int.Parse(m.Value); else _toYear = int.Parse(m.Value); }
    }

    /// <summary>Sets MidYear and PeriodId from the time data gathered while parsing.</summary>
    public void SetTimePeriod()
    {
        MidYear = _fromYear > 0 && _toYear > 0 ? (_fromYear + _toYear) / 2 : Math.Max(_fromYear, _toYear);
        PeriodId = _fromPeriod ?? _toPeriod;
    }

    /// <summary>The mean of the polygon's vertices, a closing vertex counted once; null without a polygon.</summary>
    public MCoordinate CenterCoordinate()
    {
        var p = PolygonData;
        if (p == null || p.Count == 0) return null;
        int n = p.Count > 1 && p[0].lat == p[^1].lat && p[0].lng == p[^1].lng ? p.Count - 1 : p.Count;
        var ring = p.Take(n).ToList();
        return new MCoordinate(ring.Average(c => c.lat), ring.Average(c => c.lng));
    }

    public void AddMCoordinate(double lat, double lon) => _extra.Add(new MCoordinate(lat, lon));

    public void RemoveMCoordinate(double lat, double lon) => _extra.RemoveAll(c => c.lat == lat && c.lng == lon);
}
