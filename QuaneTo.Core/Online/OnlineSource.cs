using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Online;

/// <summary>
/// Live data from the internet, fetched for a place and handed out as one value per input.
/// </summary>
public abstract class OnlineSource
{
    public abstract string Prefix { get; }
    public abstract string Name { get; }
    public abstract string Group { get; }
    public abstract string Provider { get; }

    /// <summary>How long to wait after one download before the next.</summary>
    public abstract TimeSpan FetchEvery { get; }
    public abstract InputInfo[] Inputs { get; }

    /// <summary>Whether an input counts as slow: by default, fetched every five minutes or less often.</summary>
    public virtual bool IsSlow(string input) => FetchEvery >= TimeSpan.FromMinutes(5);

    /// <summary>Why this source is fetched as often as it is.</summary>
    public virtual string WhyThisOften =>
        "A choice in preferences. Measure what you need; the external limits are in the ceilings (Settings Sources).";

    /// <summary>Whether the source needs a place to fetch for.</summary>
    public virtual bool UsesPlace => true;

    /// <summary>
    /// Whether the fetch path does network I/O at all. Defaults to true.
    /// </summary>
    public virtual bool FetchesFromNetwork => true;

    /// <summary>
    /// Takes the sensor type from the first input only, so Inputs must hold at least one entry or
    /// this throws.
    /// </summary>
    public SensorType? Type => PatchSensors.ForInput(Inputs[0].Input);
    public GeoPlace At { get; set; }

    public virtual void Reset() { }

    /// <summary>Why this one did not work.</summary>
    public string NotHere { get; protected set; }

    /// <summary>Whether this source can answer for its input.</summary>
    public abstract bool HasData { get; }

    public abstract Task FetchAsync(HttpClient http, GeoPlace place, CancellationToken ct);
    /// <summary>
    /// The array is matched to Inputs by position, so its length and order must follow Inputs.
    /// </summary>
    public abstract int[] Values(); // one per Inputs[] port
    public abstract IEnumerable<string> Lines();

    /// <summary>The stored reading for an input. Null by default.</summary>
    public virtual Reading Read(string input) => null;

    /// <summary>Readings over time (date, value) - for a graph. Empty by default.</summary>
    public virtual IReadOnlyList<(DateTime At, double Value)> History(string input) => [];

    protected void Report(SourceEvent e) { lock (_events) _events.Add(e); }

    /// <summary>Every event reported since the last call, oldest first; taking them clears them.</summary>
    public List<SourceEvent> TakeEvents()
    {
        // Copies and clears under one lock, so an event reported by another thread lands in this
        // batch or the next, never lost or duplicated.
        lock (_events) { var all = _events.ToList(); _events.Clear(); return all; }
    }

    private readonly List<SourceEvent> _events = [];

    public InputInfo Info(string input) => Inputs.FirstOrDefault(i => i.Input == input);

    /// <summary>Country codes this source covers; null means everywhere.</summary>
    public virtual string[] Countries => null;
    public virtual string Coverage => Countries == null ? "Global" : string.Join(", ", Countries.Select(CountryName));
    /// <summary>
    /// A null place counts as covered, so a source with a country list is not hidden before a place
    /// is chosen.
    /// </summary>
    public bool Covers(GeoPlace p) => Countries == null || p == null || Countries.Contains(p.CountryCode);

    public string EveryText => EveryWords(FetchEvery);

    /// <summary>
    /// Each branch rounds its own unit: 90 minutes gives "every 2 h", and 36 hours gives "every 2
    /// days".
    /// </summary>
    public static string EveryWords(TimeSpan t) => t.TotalHours >= 24 ? $"every {t.TotalDays:0} day{(t.TotalDays >= 2 ? "s" : "")}"
        : t.TotalMinutes >= 60 ? $"every {t.TotalHours:0} h"
        : t.TotalMinutes >= 1 ? $"every {t.TotalMinutes:0} min"
        : $"every {t.TotalSeconds:0} s";
    public static string CountryName(string code) => code switch
    {
        "SE" => "Sweden", "NO" => "Norway", "DK" => "Denmark", "FI" => "Finland",
        "DE" => "Germany", "FR" => "France", "GB" => "UK", "US" => "USA", "ES" => "Spain", "IT" => "Italy", "NL" => "Netherlands",
        _ => code
    };
    public OnlineSettings Settings { get; set; } = new();

    /// <summary>
    /// Maps lo..hi onto 0..127 and clamps anything outside: with lo 0 and hi 40, a value of 10
    /// gives 32 and 50 gives 127. lo must differ from hi.
    /// </summary>
    protected static int Scale(double v, double lo, double hi) => (int)Math.Round(Math.Clamp((v - lo) / (hi - lo), 0, 1) * 127);

    /// <summary>
    /// A missing or non-numeric property reads as 0, which cannot be told apart from a real zero.
    /// </summary>
    internal static double D(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Invariant culture keeps the decimal point a dot in URLs whatever the device locale.
    /// </summary>
    internal static string F(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal static async Task<string> GetTextAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, ct);
        // Throws on a non-success status, so the caller's failure path runs rather than an error
        // page being parsed as data.
        resp.EnsureSuccessStatusCode();
        return await PortableShims.ReadAsStringAsync(resp.Content, ct);
    }
    internal static async Task<JsonDocument> GetJsonAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        await using var s = await PortableShims.ReadAsStreamAsync(resp.Content, ct);
        // The returned document owns pooled memory; the caller must dispose it.
        return await JsonDocument.ParseAsync(s, cancellationToken: ct);
    }

    public static double Km(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * (Math.PI / 180), dLon = (lon2 - lon1) * (Math.PI / 180);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * (Math.PI / 180)) * Math.Cos(lat2 * (Math.PI / 180)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742 is twice a mean Earth radius of 6371 km; this is the haversine great-circle
        // distance.
        return 12742 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
