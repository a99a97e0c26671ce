/*
 * Downloads daily CO₂ and monthly methane as CSV, parses each into a date-ordered list, and
 * replaces both lists whole on every load. FetchAsync hands the texts to Load, which reports an
 * event when the newest CO₂ date moves forward. Read derives four readings from the two lists,
 * Values scales them through Inputs, and Lines formats two for display.
 */
using System.Linq;

namespace QuaneTo.Core.Online;

/// <summary>The greenhouse gases: one measurement a day, a few days late — which is why a pull
/// every six hours is the whole resolution — and methane once a month, which is why the gap
/// between the two is read as a THING rather than a glitch.</summary>
public sealed class CarbonSource : OnlineSource
{
    private const string Co2Url = "https://gml.noaa.gov/webdata/ccgg/trends/co2/co2_daily_mlo.csv";
    private const string Ch4Url = "https://gml.noaa.gov/webdata/ccgg/trends/ch4/ch4_mm_gl.csv";
    public override string Prefix => "Carbon";
    public override string Name => "Greenhouse gases";
    public override string Group => "Climate";
    public override string Provider => "NOAA GML";
    public override bool UsesPlace => false;
    public override TimeSpan FetchEvery => TimeSpan.FromHours(6);
    public override string WhyThisOften => "a new daily value comes once a day, a few days late";

    /// <summary>
    /// The order matters: Inputs[0] formats CO₂, Inputs[3] formats methane, and Values emits one
    /// number per entry in this order.
    /// </summary>
    public override InputInfo[] Inputs { get; } =
    [
        Labels.Of("Carbon.CO2")[0] with { Unit = "ppm", Min = 400, Max = 450, Baseline = 280,
            References = [new Reference("Pre-industrial", 280), new Reference("Safe limit", 350)] },
        Labels.Of("Carbon.Season")[0] with { Unit = "ppm", Min = -5, Max = 5, Baseline = 0,
            References = [new Reference("Year's average", 0)] },
        Labels.Of("Carbon.Rise")[0] with { Unit = "ppm/year", Min = 0, Max = 4, Decimals = 2, Baseline = 0 },
        Labels.Of("Carbon.Methane")[0] with { Unit = "ppb", Min = 1850, Max = 2000, Decimals = 0,
            Baseline = 722, References = [new Reference("Pre-industrial", 722)] },
    ];

    private List<(DateTime At, double Value)> _co2 = new(), _ch4 = new();
    public override bool HasData => _co2.Count > 0;

    /// <summary>CO₂ arrives as CSV — daily values -999.99 where there is no data (the early
    /// record) and a separate "unc" column we do not need.</summary>
    public static List<(DateTime At, double Value)> ParseDaily(string csv)
    {
        var list = new List<(DateTime, double)>();
        foreach (var line in Series.Lines(csv))
        {
            // Cells returns null for a line that is empty or does not start with a digit, so
            // header and note lines drop out here, as do rows without the fifth, value column.
            if (Series.Cells(line) is not { Length: >= 5 } c) continue;                                // header
            // The v > 0 test drops the negative placeholder for days with no data; a row whose
            // date or value fails to parse is skipped.
            if (int.TryParse(c[0], out var y) && int.TryParse(c[1], out var m) && int.TryParse(c[2], out var d)
                && Series.Num(c[4], out var v) && v > 0)
                list.Add((new DateTime(y, m, d, 0, 0, 0, DateTimeKind.Utc), v));
        }
        return list;
    }

    public static List<(DateTime At, double Value)> ParseMonthly(string csv)
    {
        var list = new List<(DateTime, double)>();
        foreach (var line in Series.Lines(csv))
        {
            if (Series.Cells(line) is not { Length: >= 4 } c) continue;
            if (int.TryParse(c[0], out var y) && int.TryParse(c[1], out var m)
                && Series.Num(c[3], out var v) && v > 0)
                list.Add((new DateTime(y, m, 15, 0, 0, 0, DateTimeKind.Utc), v));  // mid-month, and ordered all the same
        }
        return list;
    }

    public void Load(string co2Csv, string ch4Csv)
    {
        // Captured before the lists are replaced; on the first load it is null, so the initial
        // data reports no event.
        var latest = Series.Last(_co2);
        _co2 = ParseDaily(co2Csv);
        _ch4 = ParseMonthly(ch4Csv);
        // Only a later date counts: a revised value on the same date reports nothing.
        if (latest is { } was && Series.Last(_co2) is { } now && now.At > was.At)
            Report(new SourceEvent(DateTime.UtcNow, "measurement", $"New CO₂ measurement: {Inputs[0].Format(now.Value)} ({Series.Day(now.At)})", "Carbon.CO2"));
    }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        var co2 = await GetTextAsync(http, Co2Url, ct);
        var ch4 = await GetTextAsync(http, Ch4Url, ct);
        Load(co2, ch4);
        // Load has already run, so an empty file leaves the CO₂ list empty and HasData false
        // before the caller sees the exception.
        if (_co2.Count == 0) throw new FormatException("no CO₂ values in NOAA's file");
    }

    /// <summary>Distance from the year's own average — the thing that makes CO₂'s long swing
    /// (which is not in the instrument's range at all) into music.</summary>
    private double? Season => Series.Last(_co2) is not { } now ? null
        : Series.Mean(_co2, now.At.AddDays(-365), now.At) is not { } avg ? null : now.Value - avg;

    /// <summary>
    /// The mean of the last 30 days minus the mean of the same 30 days a year earlier, e.g. 424.0 −
    /// 421.5 = 2.5 ppm/year; null when either window has no values.
    /// </summary>
    private double? Rise => Series.Last(_co2) is not { } now ? null
        : Series.Mean(_co2, now.At.AddDays(-30), now.At) is not { } recent
          ? null : Series.Mean(_co2, now.At.AddDays(-395), now.At.AddDays(-365)) is not { } prior ? null : recent - prior;

    public override Reading? Read(string input) => input switch
    {
        "Carbon.CO2" => Series.Last(_co2) is (var at, var v) ? new Reading(v, at) : null,
        "Carbon.Season" => Series.Last(_co2) is (var at, _) && Season is { } s ? new Reading(s, at) : null,
        "Carbon.Rise" => Series.Last(_co2) is (var at, _) && Rise is { } r ? new Reading(r, at) : null,
        "Carbon.Methane" => Series.Last(_ch4) is (var at, var v) ? new Reading(v, at) : null,
        _ => null,
    };

    /// <summary>
    /// Season and Rise are derived on demand and keep no series, so they get an empty list.
    /// </summary>
    public override IReadOnlyList<(DateTime At, double Value)> History(string input) => input switch
    {
        "Carbon.CO2" => _co2,
        "Carbon.Methane" => _ch4,
        _ => new List<(DateTime At, double Value)>(),
    };

    /// <summary>
    /// An input with no reading gives 0 rather than being left out, so the array has one slot per
    /// input.
    /// </summary>
    public override int[] Values() => Inputs.Select(i => Read(i.Input) is { } r ? i.Scale(r.Value) : 0).ToArray();

    public override IEnumerable<string> Lines()
    {
        if (Read("Carbon.CO2") is { } c) yield return $"CO₂ {Inputs[0].Format(c.Value)} ({Series.Day(c.At)})";
        if (Read("Carbon.Methane") is { } m) yield return $"methane {Inputs[3].Format(m.Value)}";
    }
}
