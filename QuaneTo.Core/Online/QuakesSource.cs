/*
 * Polls a USGS earthquake GeoJSON feed, keeps the latest full day list, and queues quakes not seen
 * before, so each one is played once. Values takes at most one new quake per call and fills five
 * inputs: a hit flag, that quake's magnitude, the biggest and the count in the last hour, and how
 * near the closest quake is. Settings set the minimum magnitude, which feed is read, and whether
 * only quakes near At count.
 */
using System.Net.Http;

namespace QuaneTo.Core.Online;

public sealed class QuakesSource : OnlineSource
{
    public override string Prefix => "Quakes";
    public override string Name => "Earthquakes";
    public override string Group => "Science";
    public override string Provider => "USGS";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(Settings.QuakeEveryMin);
    public override string WhyThisOften => "USGS updates the list every minute";
    public DateTime LastPlayedAt { get; private set; }
    public override bool HasData => !_first;
    public sealed record Quake(string Id, double Mag, string Where, DateTime Time, double Lat, double Lon);
    List<Quake> _day = [];
    readonly HashSet<string> _seen = [];
    readonly Queue<Quake> _new = [];
    /// <summary>
    /// On the first fetch only quakes from the last ten minutes are queued, so start-up does not
    /// replay the whole day.
    /// </summary>
    bool _first = true;

    /// <summary>
    /// The distance filter applies only when QuakesNearOnly is set and At has a place.
    /// </summary>
    bool Counts(Quake q) => q.Mag >= Settings.QuakeMinMag && (!Settings.QuakesNearOnly || At is not { } p || Km(p.Lat, p.Lon, q.Lat, q.Lon) <= Settings.QuakeNearKm);
    IEnumerable<Quake> LastHour => _day.Where(q => Counts(q) && DateTime.UtcNow - q.Time < TimeSpan.FromHours(1));
    /// <summary>
    /// Ignores Counts, so a quake below the minimum magnitude can still drive Quakes.Near.
    /// </summary>
    double NearestKm => At is not { } p || _day.Count == 0 ? double.MaxValue : _day.Min(q => Km(p.Lat, p.Lon, q.Lat, q.Lon));

    public override async Task FetchAsync(HttpClient http, GeoPlace? p, CancellationToken ct)
    {
        // A minimum of 4.5 or more reads the smaller feed; any lower minimum reads the 2.5 feed.
        var feed = Settings.QuakeMinMag >= 4.5 ? "4.5_day" : "2.5_day";
        using var doc = await GetJsonAsync(http, $"https://earthquake.usgs.gov/earthquakes/feed/v1.0/summary/{feed}.geojson", ct);
        var quakes = new List<Quake>();
        foreach (var f in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            var props = f.GetProperty("properties");
            // GeoJSON coordinates put longitude first, so c[1] is latitude and c[0] longitude. A
            // missing or non-string place becomes empty.
            var c = f.GetProperty("geometry").GetProperty("coordinates");
            quakes.Add(new(f.GetProperty("id").GetString() ?? "", D(props, "mag"),
                props.TryGetProperty("place", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.String ? w.GetString() ?? "" : "",
                DateTimeOffset.FromUnixTimeMilliseconds((long)D(props, "time")).UtcDateTime, c[1].GetDouble(), c[0].GetDouble()));
        }
        // Oldest first, so queued quakes play in time order. _seen.Add runs before Counts, so a
        // quake that fails the filter is still marked seen and is never queued later.
        foreach (var q in quakes.OrderBy(q => q.Time))
            if (_seen.Add(q.Id) && Counts(q) && (!_first || DateTime.UtcNow - q.Time < TimeSpan.FromMinutes(10)))
                _new.Enqueue(q);
        // _day holds only the latest list, while _seen keeps ids across fetches.
        _day = quakes;
        _first = false;
    }

    public override int[]? Values()
    {
        var hasNew = _new.TryDequeue(out var q);
        if (hasNew) LastPlayedAt = DateTime.UtcNow;
        // The hit and magnitude slots are non-zero only on the call that dequeues a quake, so
        // several new quakes play on successive ticks.
        return [hasNew ? 127 : 0, hasNew ? Scale(q!.Mag, 2.5, 8) : 0,
            Scale(LastHour.Select(x => x.Mag).DefaultIfEmpty(0).Max(), 2.5, 8),
            Scale(LastHour.Count(), 0, Settings.QuakesNearOnly ? 10 : 30),
            Scale(5000 - NearestKm, 0, 5000)];
    }

    public override IEnumerable<string> Lines()
    {
        // The latest quake comes from the whole day and is not filtered by Counts.
        yield return $"last hour: {LastHour.Count()} quakes, biggest M{LastHour.Select(x => x.Mag).DefaultIfEmpty(0).Max():0.0}" +
                     (_day.MaxBy(q => q.Time) is { } l ? $" · latest M{l.Mag:0.0} {l.Where}" : "");
    }
    public override InputInfo[] Inputs { get; } = Labels.Of("Quakes.Hit", "Quakes.Mag", "Quakes.Biggest", "Quakes.Count", "Quakes.Near");
}
