namespace QuaneTo.Core.Online;

/// <summary>Arctic and Antarctic sea ice — NSIDC's daily extent, and how far each day is from its
/// own normal.</summary>
/// <remarks>
/// Source: https://noaadata.apps.nsidc.org/NOAA/G02135/ — NSIDC Sea Ice Index, version 4. Plain CSV,
/// no key, one file each for north and south, published for the whole record.
///
/// Rows can carry stray empty fields, so this reads by position, not by name. The normal comes from
/// the 1981–2010 daily climatology, whose index is day *of year* on a 366-row calendar.
/// </remarks>
public sealed class IceSource : OnlineSource
{
    /// <summary>
    /// Event and line keys for this source all begin with this prefix.
    /// </summary>
    public override string Prefix => "Ice";
    public override string Name => "Sea ice";
    public override string Group => "Climate";
    public override string Provider => "NSIDC Sea Ice Index";
    public override bool UsesPlace => false;
    public override TimeSpan FetchEvery => TimeSpan.FromHours(6);
    public override string WhyThisOften => "a new daily value comes once a day, a day or two late";

    public override InputInfo[] Inputs { get; } = new[]
    {
        Labels.Of("Ice.Arctic")[0] with { Unit = "million km²", Min = 3, Max = 16, Decimals = 2 },
        Labels.Of("Ice.ArcticGap")[0] with { Unit = "million km²", Min = -3, Max = 1, Decimals = 2,
            Baseline = 0, References = new[] { new Reference("1981–2010 normal", 0.0) } },
        Labels.Of("Ice.Antarctic")[0] with { Unit = "million km²", Min = 2, Max = 20, Decimals = 2 },
        Labels.Of("Ice.AntarcticGap")[0] with { Unit = "million km²", Min = -3, Max = 1, Decimals = 2,
            Baseline = 0, References = new[] { new Reference("1981–2010 normal", 0.0) } },
    };

    private const string Base = "https://noaadata.apps.nsidc.org/NOAA/G02135/";
    /// <summary>
    /// HasData rests on the Arctic list alone, so an empty Antarctic file still counts as data.
    /// </summary>
    private List<(DateTime Day, double Value)> _north = new(), _south = new();
    /// <summary>
    /// Empty until the climatology is parsed; FetchAsync uses the zero length to decide whether to
    /// download it.
    /// </summary>
    private double[] _northNormal = Array.Empty<double>();
    private double[] _southNormal = Array.Empty<double>();

    public override bool HasData => _north.Count > 0;

    /// <summary>Extent history from an NSIDC file: Year,Month,Day,Extent,… with stray empty fields.</summary>
    public static List<(DateTime Day, double Value)> ParseExtent(string csv)
    {
        var list = new List<(DateTime, double)>();
        foreach (var line in Series.Lines(csv))
        {
            var cells = Series.Cells(line);
            // Series.Cells may give null for a line it cannot split; such lines and those with
            // fewer than four fields are passed over.
            if (cells == null || cells.Length < 4) continue;
            // A first field of 1900 or below, or not a number, marks a header or units row rather
            // than data.
            if (!int.TryParse(cells[0], out var y) || y <= 1900) continue;
            if (!int.TryParse(cells[1], out var m) || !int.TryParse(cells[2], out var d)) continue;
            // Extent must be positive, which drops zero or negative placeholder values.
            if (!Series.Num(cells[3], out var extent) || extent <= 0) continue;
            // An out-of-range month or day passes TryParse and makes the DateTime constructor
            // throw for the whole file.
            list.Add((new DateTime(y, m, d, 0, 0, 0, DateTimeKind.Utc), extent));
        }
        return list;
    }

    /// <summary>The 50th-percentile column of a daily climatology, indexed by day of year (1–366),
    /// with day 366 borrowed from 365 when the climatology has no value for it.</summary>
    public static double[] ParseNormal(string csv)
    {
        // Index 0 is never written, so days of year 1–366 index directly; a length of 367 also
        // makes Gap's bounds check pass for every day.
        var normal = new double[367];
        var median = 5; // the column is 5 unless the header says otherwise
        foreach (var line in Series.Lines(csv))
        {
            var t = line.Trim();
            if (t.StartsWith("DOY"))
            {
                var header = t.Split(',').Select(x => x.Trim()).ToArray();
                var at = Array.IndexOf(header, "50th");
                // Only a "50th" found after the first column moves the median; a missing header
                // keeps 5.
                if (at > 0) median = at;
                continue;
            }
            // Trimmed text goes to Series.Cells, unlike ParseExtent, which passes the raw line.
            var cells = Series.Cells(t);
            if (cells != null && cells.Length > median && int.TryParse(cells[0], out var doy)
                && doy >= 1 && doy <= 366 && Series.Num(cells[median], out var v))
                normal[doy] = v;
        }
        // A day 366 left at 0 would make Gap return null on 31 December of leap years, so it
        // copies day 365.
        if (normal[366] == 0) normal[366] = normal[365];
        return normal;
    }

    public void Load(string northCsv, string southCsv, string? northNormalCsv = null, string? southNormalCsv = null)
    {
        var before = Series.Last(_north);
        _north = ParseExtent(northCsv);
        _south = ParseExtent(southCsv);
        // A null normal keeps the array already held, so later fetches that skip the climatology
        // do not erase it.
        if (northNormalCsv != null) _northNormal = ParseNormal(northNormalCsv);
        if (southNormalCsv != null) _southNormal = ParseNormal(southNormalCsv);
        // The event fires only for a newer Arctic day; a newer Antarctic day alone reports
        // nothing.
        if (before.HasValue && Series.Last(_north) is { } a && a.Day > before.Value.Day)
            Report(new SourceEvent(DateTime.UtcNow, "measurement", "New day: Arctic sea ice "
                + Inputs[0].Format(a.Value) + " (" + Series.Day(a.Day) + ")", "Ice.Arctic"));
    }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        var n = await GetTextAsync(http, Base + "north/daily/data/N_seaice_extent_daily_v4.0.csv", ct);
        var s = await GetTextAsync(http, Base + "south/daily/data/S_seaice_extent_daily_v4.0.csv", ct);
        string? nn = null, sn = null; // the normal barely moves; fetch it once and keep it
        // Each climatology is fetched only while its array is still empty, and a file that parses
        // to nothing still gives a 367-long array, so it is not fetched again.
        if (_northNormal.Length == 0) nn = await GetTextAsync(http, Base + "north/daily/data/N_seaice_extent_climatology_1981-2010_v4.0.csv", ct);
        if (_southNormal.Length == 0) sn = await GetTextAsync(http, Base + "south/daily/data/S_seaice_extent_climatology_1981-2010_v4.0.csv", ct);
        Load(n, s, nn, sn);
        // As with the air series, the empty result is already loaded when this throws.
        if (_north.Count == 0) throw new FormatException("no sea ice values in NSIDC's file");
    }

    /// <summary>Today minus the same day of year's 1981–2010 normal.</summary>
    private static double? Gap((DateTime Day, double Value)? last, double[] normal) =>
        last is { } l && normal.Length > l.Day.DayOfYear && normal[l.Day.DayOfYear] > 0
            ? l.Value - normal[l.Day.DayOfYear] : null;

    /// <summary>
    /// A normal of 0 or a missing day reads as no gap rather than the full extent; e.g. 4.20
    /// against a normal of 5.10 gives -0.90.
    /// </summary>
    public override Reading? Read(string input)
    {
        var north = Series.Last(_north);
        var south = Series.Last(_south);
        return input switch
        {
            "Ice.Arctic" => north is { } n ? new Reading(n.Value, n.Day) : null,
            "Ice.ArcticGap" => north is { } n2 ? Gap(north, _northNormal) is { } g ? new Reading(g, n2.Day) : null : null,
            "Ice.Antarctic" => south is { } s ? new Reading(s.Value, s.Day) : null,
            "Ice.AntarcticGap" => south is { } s2 ? Gap(south, _southNormal) is { } g ? new Reading(g, s2.Day) : null : null,
            _ => null,
        };
    }

    /// <summary>
    /// Gaps are computed only for the latest day and have no history.
    /// </summary>
    public override IReadOnlyList<(DateTime At, double Value)> History(string input) => input switch
    {
        "Ice.Arctic" => _north,
        "Ice.Antarctic" => _south,
        _ => new List<(DateTime, double)>(),
    };

    public override int[] Values() => Inputs.Select(i => { var r = Read(i.Input); return r is null ? 0 : i.Scale(r.Value); }).ToArray();

    public override IEnumerable<string> Lines()
    {
        // The gap part is left off when no normal is loaded, so the extent line still appears.
        if (Read("Ice.Arctic") is { } a)
            yield return "Arctic " + Inputs[0].Format(a.Value)
                + (Read("Ice.ArcticGap") is { } ga ? " (" + Inputs[1].Format(ga.Value) + " from normal)" : "");
        if (Read("Ice.Antarctic") is { } s)
            yield return "Antarctic " + Inputs[2].Format(s.Value)
                + (Read("Ice.AntarcticGap") is { } gs ? " (" + Inputs[3].Format(gs.Value) + " from normal)" : "");
    }
}
