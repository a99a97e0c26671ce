using System.Net.Http;
using System.Text.Json;

namespace QuaneTo.Core.Online;

/// <summary>
/// Weather at the picked place. Open-Meteo is free, no key needed, and one call
/// gives temperature, humidity, wind, gusts, cloud, rain and pressure.
/// Stations itself refresh every 15 minutes, which is fine for a lamp.
/// </summary>
public sealed class WeatherSource : OnlineSource
{
    public override string Prefix => "Weather";
    public override string Name => "Weather";
    public override string Group => "Nature";
    public override string Provider => "Open-Meteo";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(Settings.WeatherEveryMin);

    public override string WhyThisOften =>
        "the weather stations report every 15 minutes – gusts move live in between";

    public override InputInfo[] Inputs { get; } = Labels.Of(new[]
    {
        "Weather.Temp", "Weather.Wind", "Weather.WindDir", "Weather.Clouds", "Weather.Rain",
        "Weather.Humidity", "Weather.Pressure", "Weather.Sun", "Weather.Gust",
    });

    /// <summary>The latest sample, as reported.</summary>
    public Now? Current { get; private set; }

    /// <summary>The gust position between two samples – a gust comes and goes, the reports can't show it.</summary>
    private double _gust;
    private readonly Random _rnd = new();

    /// <summary>The current gust position, 0..1.</summary>
    public double Gust => _gust;

    public override bool HasData => Current is not null;
    public override void Reset() => Current = null;

    public override async Task FetchAsync(HttpClient http, GeoPlace? p, CancellationToken ct)
    {
        var url =
            "https://api.open-meteo.com/v1/forecast" +
            $"?latitude={F(p!.Lat)}&longitude={F(p.Lon)}" +
            "&current=temperature_2m,relative_humidity_2m,precipitation,cloud_cover,surface_pressure,wind_speed_10m,wind_direction_10m,wind_gusts_10m" +
            "&wind_speed_unit=ms&timezone=auto";

        // A missing "current" field or key throws here and leaves the previous reading in place.
        using var j = await GetJsonAsync(http, url, ct);
        var c = j.RootElement.GetProperty("current");
        var wind = D(c, "wind_speed_10m");
        // The reported gust is raised to at least the mean wind, so the gust slider's mix of wind
        // and gust never drops below the plain wind.
        Current = new Now(
            TempC: D(c, "temperature_2m"),
            WindMs: wind,
            GustMs: Math.Max(wind, D(c, "wind_gusts_10m")),
            WindDir: D(c, "wind_direction_10m"),
            Clouds: D(c, "cloud_cover"),
            RainMm: D(c, "precipitation"),
            Humidity: D(c, "relative_humidity_2m"),
            PressureHpa: D(c, "surface_pressure"));
    }

    public override int[] Values()
    {
        // A gust between two samples: the report knows the worst gust of the
        // last interval, the slider drifts through it in between.
        _gust = Math.Clamp(_gust * 0.6 + _rnd.NextDouble() * 0.4
                           + (_rnd.NextDouble() < 0.15 ? 0.4 : 0)   // the occasional sudden gust
                           - 0.15, 0, 1);

        // Values assumes HasData was checked first; Current is not null-checked here.
        var w = Current!;
        var s = Settings;
        // With no place picked the sun height input reads as 0 degrees rather than failing.
        var sun = At is { } p ? Astro.SunHeight(p.Lat, p.Lon, DateTime.UtcNow) : 0;
        return new[]
        {
            Scale(w.TempC, s.TempMin, s.TempMax),
            Scale(w.WindMs, 0, s.WindMax),              // wind in m/s
            Scale(w.WindDir, 0, 360),                   // compass
            Scale(w.Clouds, 0, 100),
            Scale(w.RainMm, 0, 10),
            Scale(w.Humidity, 0, 100),
            Scale(w.PressureHpa, 960, 1050),            // hPa
            Scale(sun, -12, 60),                        // sun height in degrees
            Scale(w.WindMs + (w.GustMs - w.WindMs) * _gust, 0, s.WindMax),
        };
    }

    public override IEnumerable<string> Lines()
    {
        if (Current is not { } w) yield break;
        yield return $"{w.TempC:0.0} °C · wind {w.WindMs:0.0} m/s (gusts {w.GustMs:0.0}) · clouds {w.Clouds:0} % · rain {w.RainMm:0.0} mm/h";
    }

    /// <summary>The last reading, for the number boxes.</summary>
    public sealed record Now(double TempC, double WindMs, double GustMs, double WindDir, double Clouds, double RainMm, double Humidity, double PressureHpa);
}
