using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// <summary>
/// Space weather above wherever one lives: geomagnetic storms (Kp), the solar wind arriving, and the
/// northward reach of the aurora tonight.
/// </summary>
public sealed class SpaceSource : OnlineSource
{
    public sealed record Now(double Kp, double WindKms, double Bz);

    public Now? Current { get; private set; }

    /// <summary>The aurora line: ~66° at Kp 0, moving 2.5° towards the equator per Kp step. By day there is none.</summary>
    private double Aurora
    {
        get
        {
            var s = Current; var p = At;
            if (s is null || p is null) return 0;
            double oval = Math.Clamp((Math.Abs(p.Lat) - (66 - 2.5 * s.Kp)) / 6 + 0.5, 0, 1);
            bool night = Astro.SunHeight(p.Lat, p.Lon, DateTime.UtcNow) <= -6;
            return night ? oval : 0;
        }
    }

    public override string Prefix => "Space";
    public override string Name => "Space weather";
    public override string Group => "Science";
    public override string Provider => "NOAA space weather";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(5);
    public override string WhyThisOften => "the solar wind is measured every minute";
    public override bool HasData => Current is not null;

    // Some NOAA feeds wrap their reading in an array: take its first element.
    internal static JsonElement Latest(JsonElement e) => e.ValueKind == JsonValueKind.Array
        ? (e.GetArrayLength() > 0 ? e[0] : default) : e;

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        using var kp = await GetJsonAsync(http, "https://services.swpc.noaa.gov/json/planetary_k_index_1m.json", ct);
        using var wind = await GetJsonAsync(http, "https://services.swpc.noaa.gov/products/summary/solar-wind-speed.json", ct);
        using var mag = await GetJsonAsync(http, "https://services.swpc.noaa.gov/products/summary/solar-wind-mag-field.json", ct);

        var klist = kp.RootElement;                                  // array, newest last
        double k = klist.GetArrayLength() > 0 ? D(klist[klist.GetArrayLength() - 1], "estimated_kp") : 0;
        var w = Latest(wind.RootElement); var m = Latest(mag.RootElement);
        Current = new Now(k, w.ValueKind == JsonValueKind.Object ? D(w, "proton_speed") : 0,
                             m.ValueKind == JsonValueKind.Object ? D(m, "bz_gsm") : 0);
    }

    public override int[] Values()
    {
        var s = Current!;
        return
        [
            Scale(s.Kp, 0, Settings.KpMax),
            Scale(s.WindKms, 250, 800),
            Scale(s.Bz, -20, 20),                                    // south = negative = more aurora
            Scale(Aurora, 0, 1)
        ];
    }

    public override IEnumerable<string> Lines()
    {
        var s = Current;
        if (s is not null)
            yield return $"Kp {s.Kp:0.0} · solar wind {s.WindKms:0} km/s · Bz {s.Bz:0} nT · aurora here {Aurora * 100:0} %";
    }

    public override InputInfo[] Inputs { get; } = Labels.Of("Space.Kp", "Space.Wind", "Space.Bz", "Space.Aurora");
}
