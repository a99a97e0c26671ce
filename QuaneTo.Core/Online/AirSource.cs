/*
 * Fetches current air readings for a place from Open-Meteo's air-quality endpoint and turns them
 * into five scaled slider values and one text line. FetchAsync builds the query from the place's
 * coordinates, reads the "current" object and stores a Now record in Current. Values and Lines
 * read that record later. Values dereferences Current unchecked, so a fetch must succeed first,
 * while Lines yields nothing until then. Reset clears Current, which turns HasData false.
 */
using System.Net.Http;
using System.Text.Json;

namespace QuaneTo.Core.Online;

/// <summary>Air quality and pollen at the place. Open-Meteo's air API is free and keyless too.</summary>
public sealed class AirSource : OnlineSource
{
    public override string Prefix => "Air";
    public override string Name => "Air";
    public override string Group => "Nature";
    public override string Provider => "Open-Meteo air quality";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(30);
    public override string WhyThisOften => "the air data is new once an hour";

    public override InputInfo[] Inputs { get; } = Labels.Of(new[]
    {
        "Air.Quality", "Air.UV", "Air.Dust", "Air.Ozone", "Air.Pollen",
    });

    /// <summary>The latest reading, as reported.</summary>
    public Now? Current { get; private set; }

    public override bool HasData => Current is not null;
    public override void Reset() => Current = null;

    public override async Task FetchAsync(HttpClient http, GeoPlace? p, CancellationToken ct)
    {
        string[] pollen = ["alder_pollen", "birch_pollen", "grass_pollen", "mugwort_pollen", "olive_pollen", "ragweed_pollen"];
        var url =
            "https://air-quality-api.open-meteo.com/v1/air-quality" +
            $"?latitude={F(p!.Lat)}&longitude={F(p.Lon)}" +
            "&current=european_aqi,pm2_5,ozone,uv_index," + string.Join(",", pollen);

        using var j = await GetJsonAsync(http, url, ct);
        var c = j.RootElement.GetProperty("current");
        // Pollen keeps only the highest species, so birch 40 and grass 12 give 40.
        Current = new Now(D(c, "european_aqi"), D(c, "uv_index"), D(c, "pm2_5"), D(c, "ozone"), pollen.Max(n => D(c, n)));
    }

    public override int[] Values()
    {
        var a = Current!;
        // The order matches Inputs: Quality, UV, Dust, Ozone, Pollen.
        return new[]
        {
            Scale(a.Aqi, 0, Settings.AqiMax),
            Scale(a.Uv, 0, 11),
            Scale(a.Pm25, 0, 75),          // µg/m³
            Scale(a.Ozone, 0, 200),
            Scale(a.Pollen, 0, 200),
        };
    }

    public override IEnumerable<string> Lines()
    {
        if (Current is not { } a) yield break;
        yield return $"air index {a.Aqi:0} · UV {a.Uv:0.0} · PM2.5 {a.Pm25:0} µg/m³ · pollen {a.Pollen:0}";
    }

    /// <summary>Readings as reported.</summary>
    public sealed record Now(double Aqi, double Uv, double Pm25, double Ozone, double Pollen);
}
