/*
 * Fetches aircraft from OpenSky inside a box around the place, then moves them between fetches by
 * dead reckoning so the Movement signal keeps changing. Values runs Fly on each call: Fly advances
 * every plane by the time since the last move, measures its slant distance and counts a flyover
 * when a plane that was closing in starts receding within PassKm. Each fetch builds a fresh list
 * but copies Dist and Closer from the previous entry with the same Id, so a pass that spans a
 * refresh is still caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// <summary>
/// Planes overhead as a Movement signal: how many are around, the nearest one, and a pulse whenever
/// one has passed over.
/// </summary>
public sealed class PlanesSource : OnlineSource
{
    private sealed class Plane
    {
        public string Id = "", Callsign = "";
        public double Lat, Lon, Alt, Speed, Track, Dist = double.MaxValue;
        public bool Closer;
    }

    private List<Plane> _planes = new();
    private int _passes;                                 // flyovers not yet reported
    private DateTime _moved = DateTime.UtcNow;
    private bool _fetched;

    public (string Callsign, DateTime Time) LastPass { get; private set; } = ("", DateTime.MinValue);

    public override string Prefix => "Planes";
    public override string Name => "Planes";
    public override string Group => "Movement";
    public override string Provider => "OpenSky Network";
    public override TimeSpan FetchEvery => TimeSpan.FromMinutes(5);
    public override string WhyThisOften => "OpenSky allows only a few free lookups a day – the planes fly on in between";
    public override bool HasData => _fetched;

    public override void Reset() { _planes = new(); _fetched = false; }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        // One degree of latitude is about 111 km; longitude is widened by 1/cos(lat), capped at
        // five times near the poles. With a 50 km radius at latitude 60 this gives about 0.45° by
        // 0.9°.
        double dLat = Settings.PlaneRadiusKm / 111.0;
        double dLon = dLat / Math.Max(0.2, Math.Cos(p.Lat * Math.PI / 180));
        string url = "https://opensky-network.org/api/states/all?" +
            $"lamin={F(p.Lat - dLat)}&lomin={F(p.Lon - dLon)}&lamax={F(p.Lat + dLat)}&lomax={F(p.Lon + dLon)}";
        using var doc = await GetJsonAsync(http, url, ct);

        var list = new List<Plane>();
        if (doc.RootElement.TryGetProperty("states", out var states) && states.ValueKind == JsonValueKind.Array)
            foreach (var s in states.EnumerateArray())
            {
                // [0]id [1]callsign(str) [5]lon [6]lat [7]baro alt m [8]on ground [9]velocity [10]track [13]geo alt
                if (s[5].ValueKind != JsonValueKind.Number || s[6].ValueKind != JsonValueKind.Number) continue;
                if (s[8].ValueKind == JsonValueKind.True) continue;                           // standing on the ground
                // Yields 0 for a missing or non-numeric entry, so short arrays and nulls do not
                // throw.
                static double d(int i, JsonElement s) => s.GetArrayLength() > i && s[i].ValueKind == JsonValueKind.Number ? s[i].GetDouble() : 0;
                string id = s[0].GetString() ?? "";
                var old = _planes.FirstOrDefault(x => x.Id == id);
                list.Add(new Plane
                {
                    Id = id,
                    Callsign = (s[1].GetString() ?? "").Trim(),
                    Lat = d(6, s), Lon = d(5, s),
                    Alt = d(13, s) > 0 ? d(13, s) : d(7, s),
                    Speed = d(9, s), Track = d(10, s),
                    Dist = old?.Dist ?? double.MaxValue, Closer = old?.Closer ?? false
                });
            }
        // Resetting _moved makes Fly's next time step start from these freshly fetched positions.
        _planes = list; _moved = DateTime.UtcNow; _fetched = true;
    }

    /// <summary>Advance every plane along its track by the elapsed time and spot flyovers.</summary>
    private void Fly()
    {
        var p = At; if (p is null) return;
        double dt = (DateTime.UtcNow - _moved).TotalSeconds; _moved = DateTime.UtcNow;
        foreach (var pl in _planes)
        {
            double b = pl.Track * Math.PI / 180;
            // Speed is in m/s and one degree is taken as 111,320 m. The track cosine gives the
            // northward step and the sine gives the eastward step.
            pl.Lat += pl.Speed * Math.Cos(b) * dt / 111_320.0;
            pl.Lon += pl.Speed * Math.Sin(b) * dt / (111_320.0 * Math.Max(0.1, Math.Cos(pl.Lat * Math.PI / 180)));
            // Slant distance in km from the ground distance and the altitude. For example, 3 km
            // away at 4000 m gives 5 km.
            double d = Math.Sqrt(Math.Pow(Km(p.Lat, p.Lon, pl.Lat, pl.Lon), 2) + Math.Pow(pl.Alt / 1000, 2));
            // The first measurement, taken while Dist is still MaxValue, never counts as closing
            // in.
            bool now = pl.Dist != double.MaxValue && d < pl.Dist;
            if (pl.Closer && !now && pl.Dist < Settings.PassKm)          // it was closing and has passed
            {
                _passes++;
                LastPass = (pl.Callsign, DateTime.UtcNow);
            }
            pl.Closer = now; pl.Dist = d;
        }
        // A plane is dropped once it is more than 2.5 radii away, judged by slant distance.
        _planes.RemoveAll(x => x.Dist > Settings.PlaneRadiusKm * 2.5);   // flown far away
    }

    public override int[] Values()
    {
        Fly();
        // Only one stored flyover is used per call, so two passes make pulses on two calls in a
        // row.
        bool pass = _passes > 0; if (pass) _passes--;
        int r = Settings.PlaneRadiusKm;
        var near = _planes.Count == 0 ? null : PortableShims.MinBy(_planes, x => x.Dist);
        return
        [
            Scale(_planes.Count, 0, r * 0.6),
            near is null ? 0 : Scale(r - near.Dist, 0, r),               // closeness
            near is null ? 0 : Scale(near.Alt, 0, 12_000),               // height
            near is null ? 0 : Scale(near.Speed, 0, 300),                // m/s
            pass ? 127 : 0
        ];
    }

    public override IEnumerable<string> Lines()
    {
        var near = _planes.Count == 0 ? null : PortableShims.MinBy(_planes, x => x.Dist);
        yield return $"{_planes.Count} planes nearby" + (near is null ? "" : $" · nearest {(near.Callsign == "" ? "a plane" : near.Callsign)} {near.Dist:0} km");
    }

    public override InputInfo[] Inputs { get; } = Labels.Of("Planes.Count", "Planes.Near", "Planes.Height", "Planes.Speed", "Planes.Pass");
}
