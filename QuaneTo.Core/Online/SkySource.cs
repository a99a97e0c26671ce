using System.Net.Http;

namespace QuaneTo.Core.Online;

/// <summary>
/// Sun and moon from the place and the moment – works offline.
/// </summary>
public sealed class SkySource : OnlineSource
{
    public override string Prefix => "Sky";
    public override string Name => "Sun & moon";
    public override string Group => "Nature";
    public override string Provider => "worked out on the device";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(10);
    public override bool FetchesFromNetwork => false;
    public override bool HasData => At is not null;

    public override InputInfo[] Inputs { get; } = Labels.Of(new[]
    {
        "Sky.Hour", "Sky.Day", "Sky.Sun", "Sky.MoonLight", "Sky.Moon",
    });

    /// <summary>
    /// Nothing to fetch: every value is worked out from the place and the clock when asked.
    /// </summary>
    public override Task FetchAsync(HttpClient http, GeoPlace? place, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// 0..1 across the sun's time above the horizon – 0 at the sunrise, 1 at the
    /// sunset, and 0 outside it. A day with no rise or set is 0.5 when the sun
    /// is up and 0 otherwise.
    /// </summary>
    private double DayArc(GeoPlace p)
    {
        var (rise, sets) = Astro.SunTimes(p.Lat, p.Lon, DateTime.UtcNow, p.Zone);
        var now = DateTime.UtcNow;
        // Rise and set both have to exist and be in order, else the day counts as one with no rise
        // or set.
        if (rise is { } r && sets is { } s && s > r)
            return now >= r && now <= s
                ? (now - r) / (s - r)
                : 0;

        // No rise/set this day: either the whole day is above the horizon or
        // below it.
        return Astro.SunHeight(p.Lat, p.Lon, now) > 0 ? 0.5 : 0;
    }

    public override int[] Values()
    {
        // Values needs a place; HasData is false without one.
        var p = At!;
        var now = DateTime.UtcNow;
        return new[]
        {
            Scale(p.LocalNow.TimeOfDay.TotalHours, 0, 24),
            Scale(DayArc(p), 0, 1),
            Scale(Astro.SunHeight(p.Lat, p.Lon, now), -30, 70),
            Scale(Astro.MoonLight(now), 0, 1),
            Scale(Astro.MoonHeight(p.Lat, p.Lon, now), -30, 70),
        };
    }

    public override IEnumerable<string> Lines()
    {
        if (At is not { } p) yield break;
        var now = DateTime.UtcNow;
        yield return $"{p.LocalNow:HH:mm} · sun {Astro.SunHeight(p.Lat, p.Lon, now):0}° · moon {Astro.MoonName(Astro.MoonAge(now))}, {Astro.MoonLight(now) * 100:0} % lit";
    }
}
