/*
 * Finds the nearest active tide gauge within 150 km once per place, then on each fetch reads that
 * gauge's readings for the latest day and keeps the last one and its change from the one before.
 * The station search is skipped while _station is set; a place change clears it through Reset.
 */
using System.Text.Json;
using QuaneTo.Core;

namespace QuaneTo.Core.Online;

/// <summary>
/// Sea level from SMHI's tide gauges. The nearest active gauge within 150 km is used; its
/// level and whether it's rising or falling are the values.
/// </summary>
public sealed class SeaSource : OnlineSource
{
    private (string Key, string Name, double Km)? _station;
    private string? _placeKey;
    private double _level, _rise;   // cm, and how it moved since the previous reading
    private bool _has;

    public override string Prefix => "Sea";
    public override string Name => "Sea level";
    public override string Group => "Nature";
    public override string Provider => _station is { } s ? $"SMHI · {s.Name}" : "SMHI";
    public override string[] Countries => new[] { "SE" };
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(15);
    public override string WhyThisOften => "the stations report once an hour";
    public override bool HasData => _has;

    public override InputInfo[] Inputs { get; } = Labels.Of("Sea.Level", "Sea.Rise");

    public override void Reset() { _station = null; _has = false; _placeKey = null; }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        if (_placeKey != p.Key) { Reset(); _placeKey = p.Key; }

        if (_station is null)
        {
            using var list = await GetJsonAsync(http, "https://opendata-download-ocobs.smhi.se/api/version/1.0/parameter/6.json", ct);
            // Only stations flagged active take part; a missing key becomes an empty string, and
            // an empty station list gives a default tuple whose Key is null, both rejected below.
            var s = list.RootElement.GetProperty("station").EnumerateArray()
                .Where(s => s.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True)
                .Select(s => (Key: s.GetProperty("key").GetString() ?? "", Name: s.GetProperty("name").GetString() ?? "",
                              Km: Km(p.Lat, p.Lon, D(s, "latitude"), D(s, "longitude"))))
                .OrderBy(s => s.Km).FirstOrDefault();
            // _station stays null here, so the search reruns on the next fetch.
            if (string.IsNullOrEmpty(s.Key) || s.Km > 150) { NotHere = "no sea level station within 150 km"; return; }
            NotHere = null;
            _station = s;
        }

        using var o = await GetJsonAsync(http, $"https://opendata-download-ocobs.smhi.se/api/version/1.0/parameter/6/station/{_station.Value.Key}/period/latest-day/data.json", ct);
        var v = o.RootElement.GetProperty("value").EnumerateArray().Select(v => D(v, "value")).ToList();
        // No readings: the previous level and rise stay shown.
        if (v.Count == 0) return;
        _level = v[^1];
        // Rise is the last reading minus the one before, e.g. 12 then 15 gives +3; with a single
        // reading it is 0.
        _rise = v.Count > 1 ? v[^1] - v[^2] : 0;
        _has = true;
    }

    public override int[] Values() => new[]
    {
        Scale(_level, -60, 100),     // cm
        Scale(_rise, -10, 10),       // cm since the previous reading
    };

    public override IEnumerable<string> Lines()
    {
        // Changes within ±0.5 cm count as steady.
        if (_has) yield return $"{_station?.Name}: {_level:+0;-0} cm, {(_rise > .5 ? "rising" : _rise < -.5 ? "falling" : "steady")} ({_rise:+0.0;-0.0} cm/h) · {_station?.Km:0} km away";
    }
}
