using System.Text.Json;

namespace QuaneTo.Core.Online;

/// <summary>The numbers behind "the Earth is warming" — air, year, and sea surface — from Copernicus's
/// ERA5 reanalysis. A student knows "1.5°C" only from headlines; these are the same figures, live.</summary>
/// <remarks>
/// Source: https://sites.ecmwf.int/data/climatepulse/data/series/ — plain CSV, one row a day, always
/// the latest reanalysis.
///
/// The series give anomalies against 1991–2020. To answer "warmer than pre-industrial by how
/// much?" this offsets the air series by 0.88°C. Offsets are declared here, in one place, rather
/// than hidden in a formula.
/// </remarks>
public sealed class WarmingSource : OnlineSource
{
    /// <summary>
    /// Names an event and lines are keyed by this prefix; the inputs below all start with it.
    /// </summary>
    public override string Prefix => "Warming";
    public override string Name => "Global warming";
    public override string Group => "Climate";
    public override string Provider => "Copernicus (ERA5)";
    public override bool UsesPlace => false;
    public override TimeSpan FetchEvery => TimeSpan.FromHours(6);
    public override string WhyThisOften => "a new daily value comes once a day, two days late";

    /// <summary>1991–2020 anomaly plus this = warming since pre-industrial.</summary>
    public const double PreIndustrialOffset = 0.88;
    private const string AirUrl = "https://sites.ecmwf.int/data/climatepulse/data/series/era5_daily_series_2t_global.csv";
    private const string SeaUrl = "https://sites.ecmwf.int/data/climatepulse/data/series/era5_daily_series_sst_60S-60N_ocean.csv";

    // A unit and a range, so the device's facets are themselves a gauge.
    public override InputInfo[] Inputs { get; } = new[]
    {
        Labels.Of("Warming.Air")[0] with { Unit = "°C", Min = 0.5, Max = 2.5, Decimals = 2,
            Baseline = 0, References = new[] { new Reference("Paris 1.5 °C", 1.5), new Reference("2 °C", 2.0) } },
        Labels.Of("Warming.Year")[0] with { Unit = "°C", Min = 0.5, Max = 2.5, Decimals = 2,
            Baseline = 0, References = new[] { new Reference("Paris 1.5 °C", 1.5), new Reference("2 °C", 2.0) } },
        Labels.Of("Warming.Sea")[0] with { Unit = "°C", Min = -0.5, Max = 1.0, Decimals = 2,
            Baseline = 0, References = new[] { new Reference("1991–2020 normal", 0.0) } },
    };

    /// <summary>
    /// Both lists stay in file order; Read and History take them as parsed, and HasData looks only
    /// at the air series.
    /// </summary>
    private List<(DateTime Day, double Value)> _air = new(), _sea = new();
    public override bool HasData => _air.Count > 0;

    /// <summary>Dates and anomalies from an ECMWF series — the column headed "ano_91-20".</summary>
    public static List<(DateTime Day, double Value)> ParseAnomalies(string csv)
    {
        // Nothing is read until a header starting "date," names "ano_91-20"; if that column is
        // absent the index stays -1 and every row is skipped, giving an empty list.
        var list = new List<(DateTime, double)>();
        var anomalyColumn = -1;
        foreach (var line in Series.Lines(csv))
        {
            var t = line.Trim();
            if (t.StartsWith("date,"))
                anomalyColumn = Array.IndexOf(t.Split(','), "ano_91-20");
            else if (anomalyColumn >= 0 && t.Length > 0 && t[0] != '#')
            {
                // Rows with too few cells, a date not in yyyy-MM-dd, or an anomaly Series.Num
                // rejects are dropped one by one rather than failing the file.
                var cells = t.Split(',');
                if (cells.Length > anomalyColumn
                    && DateTime.TryParseExact(cells[0], "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
                    && Series.Num(cells[anomalyColumn], out var v))
                    list.Add((d, v));
            }
        }
        return list;
    }

    public void Load(string airCsv, string seaCsv)
    {
        // Taken before the reload so a later last day can be told apart from a refetch of the same
        // file; on the first load there is nothing before and no event is raised.
        var before = Series.Last(_air);
        // The air anomaly restated against pre-industrial — the figure the climate reports quote.
        _air = ParseAnomalies(airCsv).Select(x => (x.Day, x.Value + PreIndustrialOffset)).ToList();
        // The sea series keeps its 1991–2020 baseline, so its gauge centres on 0 and not on the
        // pre-industrial offset.
        _sea = ParseAnomalies(seaCsv);
        if (before.HasValue && Series.Last(_air) is { } after && after.Day > before.Value.Day)
            Report(new SourceEvent(DateTime.UtcNow, "measurement", "New day: the world's air "
                + Inputs[0].Format(after.Value) + " above pre-industrial ("
                + Series.Day(after.Day) + ")", "Warming.Air"));
    }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        // Both files are fetched before either is parsed, so a failed request leaves the old
        // series untouched.
        var air = await GetTextAsync(http, AirUrl, ct);
        var sea = await GetTextAsync(http, SeaUrl, ct);
        Load(air, sea);
        // Load has already replaced the series with the empty result by the time this throws.
        if (_air.Count == 0) throw new FormatException("no temperatures in Copernicus's file");
    }

    /// <summary>
    /// Year is the mean of the already offset air values over the 365 days up to the latest day, so
    /// it is also against pre-industrial; with a latest value on 2024-03-10 the window starts
    /// 2023-03-11.
    /// </summary>
    public override Reading? Read(string input) => input switch
    {
        "Warming.Air" => Series.Last(_air) is { } a ? new Reading(a.Value, a.Day) : null,
        "Warming.Year" => Series.Last(_air) is { } last ? Series.Mean(_air, last.Day.AddDays(-365), last.Day) is { } y
            ? new Reading(y, last.Day) : null : null,
        "Warming.Sea" => Series.Last(_sea) is { } s ? new Reading(s.Value, s.Day) : null,
        _ => null,
    };

    /// <summary>
    /// Year has no stored series of its own, so it falls to the empty list like any unknown name.
    /// </summary>
    public override IReadOnlyList<(DateTime At, double Value)> History(string input) => input switch
    {
        "Warming.Air" => _air,
        "Warming.Sea" => _sea,
        _ => new List<(DateTime, double)>(),
    };

    /// <summary>
    /// One entry per input in Inputs order; an input with no reading scales as 0, not as its Min.
    /// </summary>
    public override int[] Values() => Inputs.Select(i => { var r = Read(i.Input); return r is null ? 0 : i.Scale(r.Value); }).ToArray();

    public override IEnumerable<string> Lines()
    {
        if (Read("Warming.Air") is { } a) yield return "air " + Inputs[0].Format(a.Value) + " above pre-industrial (" + Series.Day(a.At) + ")";
        if (Read("Warming.Year") is { } y) yield return "last 12 months " + Inputs[1].Format(y.Value);
        if (Read("Warming.Sea") is { } s) yield return "sea " + Inputs[2].Format(s.Value) + " against 1991–2020";
    }
}
