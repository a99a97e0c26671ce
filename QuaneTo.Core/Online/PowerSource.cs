using System.Text.Json;
using QuaneTo.Core;

namespace QuaneTo.Core.Online;

/// <summary>
/// Today's electricity price from Nord Pool, through elprisetjustnu.se. Sweden is split into
/// price areas by latitude band (the price isn't the same top to bottom), so the area follows
/// the place.
/// </summary>
public sealed class PowerSource : OnlineSource
{
    private List<(DateTimeOffset T, double P)> _day = new(); // SEK/kWh, for today
    private string _area = "";

    public override string Prefix => "Power";
    public override string Name => "Electricity price";
    public override string Group => "Energy";
    public override string Provider => "elprisetjustnu.se (Nord Pool)";
    public override string[] Countries => new[] { "SE" }; // swedish price areas
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(15);
    public override string WhyThisOften => "a new price every 15 minutes";
    public override bool HasData => _day.Count > 0;

    public override InputInfo[] Inputs { get; } = Labels.Of("Power.Price", "Power.Day", "Power.Next");

    public override void Reset() => _day = new();

    /// <summary>
    /// Bands: 65° and up is SE1, 61 up to 65 is SE2, 57.1 up to 61 is SE3, below that SE4.
    /// </summary>
    public static string AreaFor(double lat) => lat >= 65 ? "SE1" : lat >= 61 ? "SE2" : lat >= 57.1 ? "SE3" : "SE4";

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        _area = AreaFor(p.Lat);
        // The file is chosen by the Stockholm calendar date, not UTC, so around midnight it
        // matches the local day.
        var d = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Stockholm");
        using var o = await GetJsonAsync(http, $"https://www.elprisetjustnu.se/api/v1/prices/{d:yyyy}/{d:MM-dd}_{_area}.json", ct);
        _day = o.RootElement.EnumerateArray()
            .Select(x => (DateTimeOffset.Parse(x.GetProperty("time_start").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
                          D(x, "SEK_per_kWh")))
            .ToList();
    }

    /// <summary>
    /// The price that applies right now, and the next one.
    /// </summary>
    private (double Now, double Next) Prices()
    {
        var t = DateTimeOffset.UtcNow;
        // The current price is the last slot that has already started; before the first slot of
        // the day, the first one is used.
        int i = _day.FindLastIndex(x => x.T <= t);
        if (i < 0) i = 0;
        // On the last slot the next price is the same slot, so Next reads as no change (64).
        return (_day[i].P, _day[Math.Min(i + 1, _day.Count - 1)].P);
    }

    public override int[] Values()
    {
        var (now, next) = Prices();
        // If every price today is equal, Day sits in the middle (64) instead of dividing by a zero
        // range.
        double an = _day.Min(t => t.P), ax = _day.Max(t => t.P);
        return new[]
        {
            Scale(now, 0, 3),                               // SEK/kWh, up to 3
            ax > an ? Scale(now, an, ax) : 64,              // where today's prices are
            Scale(next - now, -0.2, 0.2),                   // it's about to get dearer / cheaper
        };
    }

    public override IEnumerable<string> Lines()
    {
        // Prices() and Min/Max would throw on an empty day, so this stops before them.
        if (_day.Count == 0) yield break;
        var (now, next) = Prices();
        yield return $"{_area}: {now * 100:0} öre/kWh now · next {next * 100:0} · today {_day.Min(x => x.P) * 100:0}–{_day.Max(x => x.P) * 100:0}";
    }
}
