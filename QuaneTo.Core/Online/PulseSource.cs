/*
 * Tracks two grid frequency feeds and plays them back a little late, so readings move smoothly
 * between fetches. It also derives the sun's height and a clock-based CO₂ total. FetchAsync pulls
 * the last ten minutes from each grid, parses the points and appends them to a Track. Read, Values
 * and Lines then interpolate each Track at Now() minus that track's lag. Both grids are fetched
 * independently, and a failure surfaces only when neither track holds any points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// <summary>
/// Europe's power system as one instrument. The frequency reads 50.000 hertz when the
/// grid balances: demand running ahead of generation drags it down, surplus pushes it up.
///
/// The continent's grid (Energy-Charts) gives the frequency and its rate of change; the
/// Great Britain grid (Elexon) is kept alongside. The sun's height over Europe and a
/// running estimate of the CO₂ emitted today round it off.
/// </summary>
public sealed class PulseSource : OnlineSource
{
    // Freiburg's grid stands for the continent.
    private const string EuUrl = "https://api.energy-charts.info/frequency?region=DE-Freiburg";
    // Great Britain's grid.
    private const string GbUrl = "https://data.elexon.co.uk/bmrs/api/v1/system/frequency";
    private const double Lat = 50.1, Lon = 9.2; // Freiburg, for the sun

    public sealed override string Prefix => "Pulse";
    public sealed override string Name => "Europe's pulse";
    public sealed override string Group => "Climate";
    public sealed override string Provider => "Energy-Charts (Fraunhofer ISE), Elexon";
    public sealed override bool UsesPlace => false;
    public sealed override string Coverage => "Europe";
    public sealed override TimeSpan FetchEvery => TimeSpan.FromSeconds(20);
    public sealed override string WhyThisOften => "the grids' frequencies come every second (the continent) and every 15 s (Britain), a little late; they play back smoothly";
    /// <summary>
    /// FetchAsync relies on this to decide whether a fetch failure is rethrown; one grid with
    /// points is enough.
    /// </summary>
    public sealed override bool HasData => _eu.Points.Count > 0 || _gb.Points.Count > 0;

    /// <summary>
    /// Each grid keeps its own points and lag, so a late or failed Britain feed never shifts the
    /// continent's playback.
    /// </summary>
    private readonly Track _eu = new(), _gb = new();
    /// <summary>
    /// All reading, loading and pruning goes through this clock; FetchAsync's request window is
    /// taken from DateTimeOffset.UtcNow instead.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    /// <summary>
    /// Compares the continent's interpolated frequency now with two seconds earlier, in mHz per
    /// second: 50.010 Hz and 50.006 Hz give 0.004 × 1000 / 2 = 2 mHz/s. At only returns null on an
    /// empty track, so Change is null only then; when both instants clamp to the same end point it
    /// is 0.
    /// </summary>
    private double? Change(DateTime now) => _eu.At(now) is var a && _eu.At(now - TimeSpan.FromSeconds(2)) is var b && a is { } x && b is { } y ? (x.Hz - y.Hz) * 1000 / 2 : null;

    // Tonnes of CO₂ emitted a second.
    public const double TonnesPerSecond = 1330.899688189216;
    public const double TonnesPerHit = 10000;
    // "Pulse.Tonnes" reads 1 for the first HitSeconds of every TonnesPerHit tonnes.
    public const double HitSeconds = 1.2;
    /// <summary>
    /// Seconds since midnight of the date Now returns, so the emitted total starts again from zero
    /// each day.
    /// </summary>
    private static double SecondsToday(DateTime now) => (now - now.Date).TotalSeconds;

    public override Reading? Read(string input)
    {
        var now = Now();
        return input switch
        {
            "Pulse.Frequency" => _eu.At(now) is { } s ? new Reading(s.Hz, s.At) : null,
            "Pulse.Britain" => _gb.At(now) is { } g ? new Reading(g.Hz, g.At) : null,
            "Pulse.Change" => Change(now) is { } c ? new Reading(c, now - _eu.Lag) : null,
            "Pulse.Sun" => new Reading(Astro.SunHeight(Lat, Lon, now), now),
            // Emitted so far today, in megatonnes.
            "Pulse.Emitted" => new Reading(SecondsToday(now) * TonnesPerSecond / 1e6, now),
            "Pulse.Tonnes" => new Reading((SecondsToday(now) * TonnesPerSecond) % TonnesPerHit < TonnesPerSecond * HitSeconds ? 1 : 0, now),
            _ => null,
        };
    }

    /// <summary>
    /// One scaled value per input in Inputs order; an input without a reading contributes 0.
    /// </summary>
    public override int[] Values() => Inputs.Select(i => Read(i.Input) is { } r ? i.Scale(r.Value) : 0).ToArray();
    public override bool IsSlow(string input) => input is "Pulse.Sun" or "Pulse.Emitted";
    public override IEnumerable<string> Lines()
    {
        var now = Now();
        // Skipped only when the continent's track is empty; a missing change prints as +0.0.
        if (_eu.At(now) is var s && s is { } v) yield return $"the continent's grid {v.Hz:0.000} Hz ({SensorActivity.Ago((now - v.At).TotalSeconds)}), changing {Change(now) ?? 0:+0.0;-0.0} mHz/s";
        if (_gb.At(now) is { } g) yield return $"Britain's grid {g.Hz:0.000} Hz ({SensorActivity.Ago((now - g.At).TotalSeconds)})";
        yield return $"the sun over Europe {Astro.SunHeight(Lat, Lon, now):0}° · CO₂ emitted today {SecondsToday(now) * TonnesPerSecond / 1e6:0.000} Mt";
    }

    public override InputInfo[] Inputs { get; } =
    {
        Labels.Of("Pulse.Frequency")[0] with { Unit = "Hz", Min = 49.95, Max = 50.05, Decimals = 3, References = new[] { new Reference("Balance", 50) } },
        Labels.Of("Pulse.Sun")[0] with { Unit = "°", Min = -20, Max = 60, Decimals = 0, References = new[] { new Reference("Horizon", 0) } },
        Labels.Of("Pulse.Britain")[0] with { Unit = "Hz", Min = 49.85, Max = 50.15, Decimals = 3, References = new[] { new Reference("Balance", 50) } },
        Labels.Of("Pulse.Change")[0] with { Unit = "mHz/s", Min = -1.5, Max = 1.5, Decimals = 1, References = new[] { new Reference("Steady", 0) } },
        Labels.Of("Pulse.Emitted")[0] with { Unit = "Mt", Min = 0, Max = 116, Decimals = 3 },
        Labels.Of("Pulse.Tonnes")[0] with { Min = 0, Max = 1, Decimals = 0 },
    };

    /// <summary>
    /// unix_seconds and data are parallel arrays; pairs beyond the shorter array are ignored.
    /// Non-numeric entries become NaN and fail the 45–55 Hz check, as do implausible values. A
    /// missing property throws, which FetchAsync catches.
    /// </summary>
    public static List<(DateTime At, double Hz)> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var times = doc.RootElement.GetProperty("unix_seconds").EnumerateArray().Select(x => x.GetInt64()).ToArray();
        var freq = doc.RootElement.GetProperty("data").EnumerateArray()
            .Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray();
        var points = new List<(DateTime, double)>();
        for (var i = 0; i < Math.Min(times.Length, freq.Length); i++)
            if (freq[i] is > 45 and < 55) points.Add((DateTimeOffset.FromUnixTimeSeconds(times[i]).UtcDateTime, freq[i]));
        return points;
    }

    // Elexon's rows, either bare or wrapped in a "data" object.
    public static List<(DateTime At, double Hz)> ParseBritain(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // Uses the data array when the root is an object holding one; otherwise it enumerates the
        // root, which throws if that root is an object.
        var rows = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("data", out var data) ? data : doc.RootElement;
        var points = new List<(DateTime, double)>();
        // A row is kept only with both fields, a numeric frequency within 45–55 Hz and a time that
        // parses, read as UTC.
        foreach (var row in rows.EnumerateArray())
            if (row.TryGetProperty("measurementTime", out var t) && row.TryGetProperty("frequency", out var f)
                && f.ValueKind == JsonValueKind.Number && DateTime.TryParse(t.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var at)
                && f.GetDouble() is > 45 and < 55) points.Add((at, f.GetDouble()));
        return points;
    }

    /// <summary>One grid's recent points: only newer points are added, points older than
    /// fifteen minutes are dropped, and readings are interpolated at the current time
    /// minus the lag.</summary>
    private sealed class Track
    {
        public readonly List<(DateTime At, double Hz)> Points = new();
        public TimeSpan Lag;
        public void Load(IEnumerable<(DateTime At, double Hz)> points, DateTime now, TimeSpan fetchEvery)
        {
            var newest = Points.Count > 0 ? Points[^1].At : DateTime.MinValue;
            // Only points newer than the newest kept are appended, sorted, so overlapping
            // ten-minute windows add no repeats. The list stays ascending, which At depends on.
            Points.AddRange(points.Where(p => p.At > newest).OrderBy(p => p.At));
            // Pruning is relative to the caller's now, not to the newest point.
            Points.RemoveAll(p => now - p.At > TimeSpan.FromMinutes(15));
            if (Points.Count == 0) return;
            // The lag is the newest point's age plus one fetch and 10 s; it grows at once
            // and shrinks only when it is more than a minute too long.
            var measured = now - Points[^1].At + fetchEvery + TimeSpan.FromSeconds(10);
            // Newest point 30 s old with a 20 s fetch gives 60 s. A lag of 45 s grows to 60 s; a
            // later measurement of 50 s leaves it at 60 s, since only values below 0 s would
            // shrink it.
            if (measured > Lag || measured < Lag - TimeSpan.FromMinutes(1)) Lag = measured;
        }
        public (double Hz, DateTime At)? At(DateTime now)
        {
            if (Points.Count == 0) return null;
            var at = now - Lag;
            // Before the first or after the last point, the end point is returned with its own
            // timestamp rather than the requested instant.
            if (at <= Points[0].At) return (Points[0].Hz, Points[0].At);
            if (at >= Points[^1].At) return (Points[^1].Hz, Points[^1].At);
            // The bounds above guarantee i is at least 1 here.
            var i = Points.FindIndex(p => p.At > at);
            var (t0, hz0) = Points[i - 1];
            var (t1, hz1) = Points[i];
            // Linear interpolation with a 1 ms floor against equal timestamps: points at :00
            // (50.000) and :01 (50.010) read at :00.4 give f = 0.4 and 50.004 Hz.
            var f = (at - t0).TotalSeconds / Math.Max(0.001, (t1 - t0).TotalSeconds);
            return (hz0 + (hz1 - hz0) * f, at);
        }
    }

    public void Load(List<(DateTime At, double Hz)> points) => _eu.Load(points, Now(), FetchEvery);
    public void LoadBritain(List<(DateTime At, double Hz)> points) => _gb.Load(points, Now(), FetchEvery);

    /// <summary>
    /// Cancellation propagates. Other errors are held, the continent's first, and rethrown only if
    /// no track has data, so previously loaded points keep readings alive.
    /// </summary>
    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        var to = DateTimeOffset.UtcNow;
        Exception? failed = null;
        try
        {
            // Asks for the 600 seconds up to now, in Unix seconds.
            var eu = await GetTextAsync(http, $"{EuUrl}&start={to.ToUnixTimeSeconds() - 600}&end={to.ToUnixTimeSeconds()}", ct);
            Load(Parse(eu));
        }
        catch (Exception e) when (e is not OperationCanceledException) { failed = e; }
        try
        {
            var gb = await GetTextAsync(http, $"{GbUrl}?from={sz(to.AddMinutes(-10))}&to={sz(to)}&format=json", ct);
            LoadBritain(ParseBritain(gb));
        }
        catch (Exception e) when (e is not OperationCanceledException) { failed ??= e; }
        if (!HasData && failed is not null) throw failed;
    }
    /// <summary>
    /// Second-precision UTC timestamps with a trailing Z, formatted in the invariant culture for
    /// Elexon's from and to parameters.
    /// </summary>
    internal static string sz(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
}
