using System.Text.Json;
using QuaneTo.Core;

namespace QuaneTo.Core.Online;

/// <summary>
/// Where the International Space Station is. It is fetched every ten seconds, so the station
/// visibly glides across a zone.
/// </summary>
public sealed class IssSource : OnlineSource
{
    /// <summary>
    /// Distances start at double.MaxValue so the first fetch can't look like a pass before two real
    /// readings exist.
    /// </summary>
    private double _lat, _lon, _km = double.MaxValue, _prevKm = double.MaxValue;
    private bool _sun, _has, _pass;
    private const double HorizonKm = 2200; // closer than this counts as above the horizon

    public override string Prefix => "ISS";
    public override string Name => "Space station";
    public override string Group => "Science";
    public override string Provider => "wheretheiss.at";
    public override TimeSpan FetchEvery => TimeSpan.FromSeconds(10);
    public override string WhyThisOften => "the station moves 75 km in 10 seconds";
    public override bool HasData => _has;

    public override InputInfo[] Inputs { get; } = Labels.Of("ISS.Near", "ISS.Up", "ISS.Sun", "ISS.Pass", "ISS.Lat");

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        using var o = await GetJsonAsync(http, "https://api.wheretheiss.at/v1/satellites/25544", ct);
        var r = o.RootElement;
        _lat = D(r, "latitude"); _lon = D(r, "longitude");
        _sun = r.TryGetProperty("visibility", out var v) && v.GetString() == "daylight";
        // Km from the place to the point under the station; 10000 km or more scales Near to 0, and
        // 0 km to 127.
        double km = Km(p.Lat, p.Lon, _lat, _lon);
        // a pass is the closest point: was getting nearer, now it isn't, and it came close enough
        // to be above the horizon.
        if (_has && _km < _prevKm && km > _km && _km < HorizonKm) _pass = true;
        _prevKm = _km; _km = km; _has = true;
    }

    public override int[] Values()
    {
        // The pass flag is one-shot: reading the values clears it, so a pass shows as 127 for
        // exactly one read and 0 after.
        bool pass = _pass; _pass = false;
        return new[]
        {
            Scale(10000 - _km, 0, 10000),
            _km < HorizonKm ? 127 : 0,
            _sun ? 127 : 0,
            pass ? 127 : 0,
            Scale(_lat, -52, 52),
        };
    }

    public override IEnumerable<string> Lines()
    {
        // Yields nothing until the first fetch, so no line appears rather than a distance of
        // double.MaxValue.
        if (_has) yield return $"{_km:0} km away{(_km < HorizonKm ? " – above the horizon!" : "")} · {(_sun ? "in sunlight" : "in the earth's shadow")}";
    }
}
