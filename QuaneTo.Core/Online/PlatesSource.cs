/*
 * Turns the position record of the nearest suitable GPS station into four values: drift speed,
 * drift bearing, vertical rate and the latest day's offset along the drift. FetchAsync resets when
 * the place key changes and picks a station once, from a station list cached in static fields
 * shared by all instances. On each fetch it downloads the tail of that station's position file and
 * fits a straight line per axis with Fit. The slopes and the last residual then give the values.
 */
using System.Text.Json;
using QuaneTo.Core;

namespace QuaneTo.Core.Online;

/// <summary>
/// How the ground under the place moves, from the Nevada Geodetic Lab's GPS time series: the
/// nearest station with a long, current record; a line fitted through its daily positions gives
/// the drift (mm per year and its compass direction) and the vertical motion, and the latest
/// position's offset from that line along the drift is the day's step.
/// </summary>
public sealed class PlatesSource : OnlineSource
{
    /// <summary>
    /// Chosen station and its distance in km; null until FetchAsync finds one within 300 km, and
    /// cleared by Reset so the search runs again.
    /// </summary>
    private (string Id, double Km)? _station;
    private string? _placeKey;
    private double _speed, _dir, _up, _day;
    private DateTime _lastDay;
    private bool _has;

    public override string Prefix => "Plates";
    public override string Name => "Ground motion";
    public override string Group => "Science";
    public override string Provider => _station is { } s ? $"Nevada Geodetic Lab · GPS {s.Id}" : "Nevada Geodetic Lab (GPS)";
    public override TimeSpan FetchEvery => TimeSpan.FromHours(6);
    public override string WhyThisOften => "a new position once a day, about two weeks behind";
    public override bool HasData => _has;

    public override InputInfo[] Inputs { get; } = Labels.Of("Plates.Speed", "Plates.Direction", "Plates.Up", "Plates.Day");

    /// <summary>
    /// One permit, so concurrent fetches from several instances download and parse the station list
    /// once and share the result.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static List<(string Id, double Lat, double Lon, DateTime End)>? _stations;
    private static DateTime _stationsAt;

    public override void Reset() { _station = null; _has = false; _placeKey = null; }

    private static async Task<List<(string Id, double Lat, double Lon, DateTime End)>> StationsAsync(HttpClient http, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // The cached list is reused for seven days; the timestamp is set only after a complete
            // parse, so a failed download leaves the old cache in place.
            if (_stations != null && DateTime.UtcNow - _stationsAt < TimeSpan.FromDays(7)) return _stations;
            string txt = await PortableShims.GetStringAsync(http, "https://geodesy.unr.edu/NGLStationPages/DataHoldings.txt", ct);
            var list = new List<(string, double, double, DateTime)>();
            foreach (string ln in txt.Split('\n').Skip(1))
            {
                string[] f = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A row needs at least 11 fields, a parsable position and end date, and at least
                // 1000 in the eleventh field; longitude is folded into −180…180, e.g. 350 becomes
                // (890 % 360) − 180 = −10.
                if (f.Length >= 11 && PortableShims.TryParse(f[1], System.Globalization.CultureInfo.InvariantCulture, out double lat)
                    && PortableShims.TryParse(f[2], System.Globalization.CultureInfo.InvariantCulture, out double lon)
                    && PortableShims.TryParse(f[8], System.Globalization.CultureInfo.InvariantCulture, out DateTime end)
                    && int.TryParse(f[10], out int span) && span >= 1000)
                    list.Add((f[0], lat, ((lon + 540) % 360) - 180, end));
            }
            _stationsAt = DateTime.UtcNow;
            return _stations = list;
        }
        finally { _lock.Release(); }
    }

    public override async Task FetchAsync(HttpClient http, GeoPlace p, CancellationToken ct)
    {
        if (_placeKey != p.Key) { Reset(); _placeKey = p.Key; }

        if (_station is null)
        {
            List<(string Id, double Lat, double Lon, DateTime End)> list = await StationsAsync(http, ct);
            // Only stations whose record ended within the last 60 days count; with none,
            // FirstOrDefault yields a tuple with a null Id, caught below.
            var s = list.Where(s => DateTime.UtcNow - s.End < TimeSpan.FromDays(60))
                .Select(s => (Id: s.Id, Km: Km(p.Lat, p.Lon, s.Lat, s.Lon)))
                .OrderBy(s => s.Km).FirstOrDefault();
            // _station stays null, so the next fetch searches again from the cached list.
            if (s.Id is null || s.Km > 300) { NotHere = "no GPS station within 300 km"; return; }
            NotHere = null;
            _station = s;
        }

        using HttpRequestMessage req = new(HttpMethod.Get, $"https://geodesy.unr.edu/gps_timeseries/IGS20/tenv3/IGS20/{_station.Value.Id}.tenv3");
        // only the last 230 KB of the file, the most recent positions
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(null, 230_000);
        using HttpResponseMessage resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        string[] rows = (await PortableShims.ReadAsStringAsync(resp.Content, ct)).Split('\n');

        var pos = new List<(double T, double E, double N, double U)>();
        // The request asks for the last 230,000 bytes; a 206 reply usually starts mid-row, so its
        // first line is dropped, while a full 200 reply keeps every line.
        foreach (string ln in rows.Skip(resp.StatusCode == System.Net.HttpStatusCode.PartialContent ? 1 : 0))
        {
            string[] f = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 13 || !PortableShims.TryParse(f[2], System.Globalization.CultureInfo.InvariantCulture, out double t)) continue;
            double Val(int i) => PortableShims.TryParse(f[i], System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
            // Each axis sums two fields; a NaN from any unparsable field spreads through the sum,
            // so the row is skipped.
            double e = Val(7) + Val(8), n = Val(9) + Val(10), u = Val(11) + Val(12);
            if (!double.IsNaN(e + n + u)) pos.Add((t, e, n, u));
        }
        // Too few rows for a steady fit: the earlier values and _has stay as they were.
        if (pos.Count < 300) return;

        (double A, double B) Trend(Func<(double T, double E, double N, double U), double> c) =>
            Fit(pos.Select(x => (x.T, c(x))).ToList());
        var te = Trend(x => x.E); var tn = Trend(x => x.N); var tu = Trend(x => x.U);

        _speed = Math.Sqrt(te.A * te.A + tn.A * tn.A) * 1000;
        // Atan2(east, north) measures clockwise from north: pure east gives 90, pure west −90,
        // which +360 and % 360 turn into 270.
        _dir = (Math.Atan2(te.A, tn.A) * 180 / Math.PI + 360) % 360;
        _up = tu.A * 1000;

        // today's step on the track
        var (_, e0, n0, _) = pos[^1];
        // Residual of the latest position from each fitted line, projected onto the unit drift
        // direction; h is floored at 1e-9 so zero drift cannot divide by zero.
        double pe = e0 - (te.B + te.A * pos[^1].T), pn = n0 - (tn.B + tn.A * pos[^1].T);
        double h = Math.Max(1e-9, Math.Sqrt(te.A * te.A + tn.A * tn.A));
        _day = (pe * te.A + pn * tn.A) / h * 1000;

        int y = (int)pos[^1].T;
        // T is a fractional year: 2024.5 gives 0.5 × 366 = 183 days after 1 January, that is 2
        // July.
        _lastDay = new DateTime(y, 1, 1).AddDays((pos[^1].T - y) * (DateTime.IsLeapYear(y) ? 366 : 365));
        _has = true;
    }

    /// <summary>Ordinary least squares line through the points: slope and intercept.</summary>
    internal static (double Slope, double Intercept) Fit(List<(double T, double V)> xs)
    {
        // Slope is the covariance of T and V over the variance of T; the line passes through both
        // means, which gives the intercept.
        double mt = xs.Average(x => x.T), mv = xs.Average(x => x.V);
        double a = xs.Sum(x => (x.T - mt) * (x.V - mv)) / xs.Sum(x => (x.T - mt) * (x.T - mt));
        return (a, mv - a * mt);
    }

    public override int[] Values() => new[]
    {
        Scale(_speed, 0, 50),   // mm/year
        Scale(_dir, 0, 360),    // compass: north … east … south …
        Scale(_up, -10, 10),    // mm/year
        Scale(_day, -5, 5),     // mm off the fitted track
    };

    /// <summary>
    /// Rounds to the nearest 45° sector; % 8 wraps 350° (7.78 rounds to 8) back to north.
    /// </summary>
    private static string Compass(double deg) => new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" }[(int)Math.Round(deg / 45) % 8];

    public override IEnumerable<string> Lines()
    {
        if (_has) yield return $"GPS {_station?.Id} ({_station?.Km:0} km): drifts {_speed:0.0} mm/year {Compass(_dir)}, land {(_up >= 0 ? "rises" : "sinks")} {Math.Abs(_up):0.0} mm/year · latest day {_lastDay:d MMM}";
    }
}
