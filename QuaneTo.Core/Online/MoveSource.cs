/*
 * Collects four live measures of movement and feeds each into a glide so readings change smoothly
 * between fetches. Each FetchAsync asks the three Digitraffic feeds through a gzip-aware GET and
 * parses them into counts and averages. It then asks one adsb.lol point, in rotation, for airborne
 * plane ids. Every result goes through Set, which starts a glide from the value currently shown,
 * and Read, Values and Lines interpolate over one FetchEvery. Move.Air is published only after
 * every point has answered once, as the union of their ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

// Everything that moves, on one sheet: **ships** under way in the Baltic,
// **trains** running in Finland, the traffic on Finland's **roads**, and
// **planes** in the air over Europe.
//
// Ships, trains and roads come from Digitraffic's (Fintraffic) REST endpoints.
// Each is asked on every fetch, and one that fails leaves the others standing.
//
// Planes come from adsb.lol, one point of the table per fetch, so the whole
// sky comes round once every seven fetches. When it refuses with 429, the
// planes wait AirPause before the next ask.
public sealed class MoveSource : OnlineSource
{
    private const string ShipsUrl = "https://meri.digitraffic.fi/api/ais/v1/locations";
    private const string TrainsUrl = "https://rata.digitraffic.fi/api/v1/train-locations/latest";
    private const string RoadsUrl = "https://tie.digitraffic.fi/api/tms/v1/stations/data";
    private const string AirUrl = "https://api.adsb.lol/v2/point/{0}/{1}/250";

    // Each input glides from where it was to its newest value over one fetch.
    private readonly Dictionary<string, Glide> _now = new();
    /// <summary>
    /// Index into AirPoints of the point asked next; wraps back to 0 after the last.
    /// </summary>
    private int _airNext;
    /// <summary>
    /// Per point, the ids from its last successful answer; an entry stays null until that point
    /// first answers, which keeps Move.Air unset until all have.
    /// </summary>
    private readonly HashSet<string>[] _airSeen = new HashSet<string>[AirPoints.Length];
    /// <summary>
    /// Planes are not asked before this time; MinValue means no pause is in force.
    /// </summary>
    private DateTime _airWait = DateTime.MinValue;
    /// <summary>
    /// Glides and the air pause read time through this clock, not DateTime directly, so it can be
    /// replaced.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Message of the last failed air ask, cleared by the next success and shown as an extra line
    /// by Lines.
    /// </summary>
    public string? AirProblem { get; private set; }

    public override string Prefix => "Move";
    public override string Name => "The world moving";
    public override string Group => "Movement";
    public override string Provider => "Digitraffic (Fintraffic), adsb.lol";
    public override bool UsesPlace => false;
    public override string Coverage => "The Baltic, Finland, Europe's skies";
    public override TimeSpan FetchEvery => TimeSpan.FromSeconds(30);
    public override string WhyThisOften =>
        "ships, trains and roads report every few seconds to a minute; Europe's skies "
        + "one circle every 30 s, all of them in 3½ minutes";
    /// <summary>
    /// True once any input has been set, and it stays true through later failed fetches.
    /// </summary>
    public override bool HasData => _now.Count > 0;

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        // Ships are asked only for locations reported in the last two minutes, as Unix
        // milliseconds.
        var since = DateTimeOffset.UtcNow.AddMinutes(-2).ToUnixTimeMilliseconds();
        Exception? failed = null;
        // Runs one feed and swallows its failure, except cancellation, keeping only the first
        // exception so the later feeds still run.
        async Task guard(Func<Task> f)
        {
            try { await f(); } catch (Exception ex) when (ex is not OperationCanceledException) { failed ??= ex; }
        }

        await guard(async () =>
        {
            var (n, kn) = ParseShips(await DigitrafficAsync(http, $"{ShipsUrl}?from={since}", ct));
            Set("Move.Ships", n);
            Set("Move.ShipSpeed", kn);
        });

        await guard(async () =>
        {
            var (n, kmh) = ParseTrains(await DigitrafficAsync(http, TrainsUrl, ct));
            Set("Move.Trains", n);
            Set("Move.TrainSpeed", kmh);
        });

        await guard(async () =>
        {
            var (rate, speed) = ParseRoads(await DigitrafficAsync(http, RoadsUrl, ct));
            Set("Move.Roads", rate);
            // ParseRoads gives 0 when no station measured speed; skipping that keeps the previous
            // glide instead of dropping to 0.
            if (speed > 0) Set("Move.RoadSpeed", speed);
        });

        // While paused, the air step is skipped entirely and _airNext does not move.
        if (Now() >= _airWait)
        {
            try
            {
                var (lat, lon) = AirPoints[_airNext];
                var seen = new HashSet<string>();
                // Invariant culture keeps the decimal point, so 50.1 is sent as "50.1", never
                // "50,1".
                var json = await GetTextAsync(http,
                    string.Format(CultureInfo.InvariantCulture, AirUrl, lat, lon), ct);
                foreach (var id in ParseAirborne(json)) seen.Add(id);
                _airSeen[_airNext] = seen;
                // Advanced only after a parsed answer, so a point whose ask throws is asked again
                // on the next fetch.
                _airNext = (_airNext + 1) % AirPoints.Length;

                // The union counts a plane seen by two overlapping circles once; with seven points
                // this first happens on the seventh successful ask.
                if (_airSeen.All(x => x != null))
                {
                    var all = new HashSet<string>();
                    foreach (var s in _airSeen) all.UnionWith(s!);
                    Set("Move.Air", all.Count);
                }
                AirProblem = null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                || !ct.IsCancellationRequested)
            {
                // The filter above lets a cancellation through only when ct asked for it; a
                // timeout, which HttpClient also reports as a cancellation, lands here like any
                // other failure.
                AirProblem = ex.Message;
                // Refused for asking too often: pause the planes.
                if (ex is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests })
                    _airWait = Now().Add(AirPause);
            }
        }

        // Only Digitraffic failures are rethrown, and only while nothing has ever been stored; air
        // failures surface only through AirProblem.
        if (!HasData && failed != null) throw failed;
    }

    /// <summary>
    /// A new input starts flat at its value; an existing one restarts from the value shown right
    /// now, so there is no jump. Example: From 10, To 20, set 15 s ago with FetchEvery 30 s, shows
    /// 15; Set(30) gives From 15, To 30.
    /// </summary>
    public void Set(string input, double value)
    {
        var now = Now();
        if (_now.TryGetValue(input, out var g))
        {
            g.From = ValueOf(g, now);
            g.To = value;
            g.At = now;
        }
        else _now[input] = new Glide { From = value, To = value, At = now };
    }

    private double ValueOf(Glide g, DateTime now)
    {
        // Fraction of one fetch interval elapsed, clamped so the value holds at To after 30 s and
        // at From if the clock goes back.
        var f = Math.Clamp((now - g.At).TotalSeconds / FetchEvery.TotalSeconds, 0, 1);
        return g.From + (g.To - g.From) * f;
    }

    public override Reading? Read(string input) =>
        _now.TryGetValue(input, out var g) ? new Reading(ValueOf(g, Now()), Now()) : null;

    /// <summary>
    /// Air counts as slow since it settles only after the whole rotation.
    /// </summary>
    public override bool IsSlow(string input) => input == "Move.Air";

    /// <summary>
    /// Labels.Of supplies each label, and the with-expressions set the unit, range and decimals
    /// that Scale and Format use.
    /// </summary>
    public override InputInfo[] Inputs { get; } =
    [
        Labels.Of("Move.Ships")[0] with { Unit = "ships", Min = 0, Max = 400, Decimals = 0 },
        Labels.Of("Move.ShipSpeed")[0] with { Unit = "kn", Min = 0, Max = 16, Decimals = 1 },
        Labels.Of("Move.Trains")[0] with { Unit = "trains", Min = 0, Max = 200, Decimals = 0 },
        Labels.Of("Move.TrainSpeed")[0] with { Unit = "km/h", Min = 0, Max = 140, Decimals = 0 },
        Labels.Of("Move.Roads")[0] with { Unit = "vehicles/h", Min = 0, Max = 2000, Decimals = 0 },
        Labels.Of("Move.RoadSpeed")[0] with
        {
            Unit = "%",
            Min = 50,
            Max = 130,
            Decimals = 0,
            References = [new Reference("Free flow", 100)],
        },
        Labels.Of("Move.Air")[0] with { Unit = "planes", Min = 0, Max = 4000, Decimals = 0 },
    ];

    /// <summary>
    /// Scaled values in the order of Inputs; an input never set reads as 0.
    /// </summary>
    public override int[] Values() => Inputs.Select(i =>
    {
        var r = Read(i.Input);
        return r == null ? 0 : i.Scale(r.Value);
    }).ToArray();

    public override IEnumerable<string> Lines()
    {
        yield return $"ships under way {Tc("Move.Ships")} ({Tc("Move.ShipSpeed")}) · "
            + $"trains running {Tc("Move.Trains")} ({Tc("Move.TrainSpeed")})";
        yield return $"roads {Tc("Move.Roads")} at {Tc("Move.RoadSpeed")} of free flow · "
            + $"planes in the air {Tc("Move.Air")}";
        if (AirProblem != null) yield return $"planes: {AirProblem}";
    }

    /// <summary>
    /// Formatted value of one input, or a dash while it has never been set.
    /// </summary>
    private string Tc(string i)
    {
        var r = Read(i);
        return r == null ? "–" : Info(i).Format(r.Value);
    }

    private static async Task<string> DigitrafficAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Identifies the app to Digitraffic and asks for gzip explicitly.
        req.Headers.TryAddWithoutValidation("Digitraffic-User", "QuaneTo/1.0 (app.example)");
        req.Headers.TryAddWithoutValidation("Accept-Encoding", "gzip");
        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();

        var stream = await resp.Content.ReadAsStreamAsync(ct);
        // The stream is wrapped only when the response still declares gzip, so an uncompressed
        // body is read as it comes.
        if (resp.Content.Headers.ContentEncoding.Contains("gzip"))
            stream = new GZipStream(stream, CompressionMode.Decompress);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(ct);
    }

    // ── parsing ─────────────────────────────────────────────────────────────

    public static (int Ships, double AvgKn) ParseShips(string json)
    {
        // Counts ships whose speed over ground is strictly between 0.5 and 60 and averages their
        // speeds. Example: 0, 12 and 102.3 give one ship at 12 kn.
        using var doc = JsonDocument.Parse(json);
        int n = 0;
        double kn = 0;
        if (doc.RootElement.TryGetProperty("features", out var features))
        {
            foreach (var f in features.EnumerateArray())
            {
                if (!f.TryGetProperty("properties", out var props)) continue;
                // 102.3 is AIS for "no data"; 0.0 is a moored ship, which is
                // not under way.
                if (props.TryGetProperty("sog", out var s) && s.ValueKind == JsonValueKind.Number)
                {
                    var v = s.GetDouble();
                    if (v > 0.5 && v < 60) { n++; kn += v; }
                }
            }
        }
        // No ships gives an average of 0 rather than a division by zero.
        return (n, n == 0 ? 0 : kn / n);
    }

    public static (int Trains, double AvgKmh) ParseTrains(string json)
    {
        using var doc = JsonDocument.Parse(json);
        int n = 0;
        double kmh = 0;
        // Any root that is not an array yields (0, 0).
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in doc.RootElement.EnumerateArray())
            {
                if (!t.TryGetProperty("speed", out var s) || s.ValueKind != JsonValueKind.Number)
                    continue;
                var v = s.GetDouble();
                // Moving, at a speed a train can have.
                if (v > 3 && v < 400) { n++; kmh += v; }
            }
        }
        return (n, n == 0 ? 0 : kmh / n);
    }

    // Per station: vehicles in the last five minutes (both directions) and,
    // where it is measured (VVAPAAS1), the average speed as a share of free flow.
    public static (double Rate, double Speed) ParseRoads(string json)
    {
        // Rate is the mean over stations of both directions' counts added; speed is the mean of
        // all direction readings, not per station. Example: stations of 40+60 and 30 give a rate
        // of 65.
        using var doc = JsonDocument.Parse(json);
        double rate = 0, over = 0;
        int stations = 0, overN = 0;
        if (doc.RootElement.TryGetProperty("stations", out var list))
        {
            foreach (var st in list.EnumerateArray())
            {
                if (!st.TryGetProperty("sensorValues", out var sensors)) continue;
                double vehicles = 0;
                bool any = false;
                foreach (var s in sensors.EnumerateArray())
                {
                    // A missing name becomes null and matches neither sensor group.
                    var name = s.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (!s.TryGetProperty("value", out var v)
                        || v.ValueKind != JsonValueKind.Number) continue;
                    if (name is "OHITUKSET_5MIN_LIUKUVA_SUUNTA1" or "OHITUKSET_5MIN_LIUKUVA_SUUNTA2")
                    {
                        vehicles += v.GetDouble();
                        any = true;
                    }
                    else if (name is "KESKINOPEUS_5MIN_LIUKUVA_SUUNTA1_VVAPAAS1"
                             or "KESKINOPEUS_5MIN_LIUKUVA_SUUNTA2_VVAPAAS1")
                    {
                        var avgV = v.GetDouble();
                        // A zero or implausibly high reading is left out of the speed average.
                        if (avgV > 0 && avgV < 200) { over += avgV; overN++; }
                    }
                }
                // A station without count sensors neither adds to the rate nor lowers the mean.
                if (any) { rate += vehicles; stations++; }
            }
        }
        return (stations == 0 ? 0 : rate / stations, overN == 0 ? 0 : over / overN);
    }

    public static IEnumerable<string> ParseAirborne(string json)
    {
        // Aircraft without a hex are skipped; a null hex becomes an empty string, so all such
        // aircraft share one id.
        using var doc = JsonDocument.Parse(json);
        var ids = new List<string>();
        if (doc.RootElement.TryGetProperty("ac", out var ac) && ac.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in ac.EnumerateArray())
            {
                if (!a.TryGetProperty("hex", out var h)) continue;
                // "ground", and nothing at all, both fail.
                if (a.TryGetProperty("alt_baro", out var alt)
                    && alt.ValueKind == JsonValueKind.Number)
                    ids.Add(h.GetString() ?? "");
            }
        }
        // The ids are copied into a list before the document is disposed, so they outlive it.
        return ids;
    }

    // Seven points, 250 nm around each, between them cover Europe. One is
    // asked per fetch, and a point's planes are kept only once its answer has
    // come in, so a failed ask leaves the last ones standing.
    private static readonly (double Lat, double Lon)[] AirPoints =
    {
        (50.1, 8.7),   // Frankfurt
        (51.5, -0.5),  // London
        (40.4, -3.7),  // Madrid
        (41.9, 12.5),  // Rome
        (52.2, 21.0),  // Warsaw
        (59.3, 18.0),  // Stockholm
        (41.0, 28.9),  // Istanbul
    };

    // After a refusal, the planes wait this long before the next ask.
    public static readonly TimeSpan AirPause = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Mutable on purpose: Set changes the glide in place inside the dictionary.
    /// </summary>
    private sealed class Glide
    {
        public double From, To;
        public DateTime At;
    }

}
