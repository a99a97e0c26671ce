using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Online;

/// <summary>a searchable place on Earth. Picked once (search or current location), then every live
/// source anchors to it through the same uniform options.</summary>
public sealed record GeoPlace(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("countryCode")] string CountryCode,
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lon")] double Lon,
    // Open-Meteo names the zone (`timezone`); a place chosen this way rings in its own local time —
    // "the start of the day" in Kyoto, not wherever the device happens to be.
    [property: JsonPropertyName("timeZone")] string TimeZoneId = "")
{
    /// <summary>
    /// An empty country code leaves the bare name, so no dangling comma follows it.
    /// </summary>
    [JsonIgnore] public string Title => CountryCode == "" ? Name : $"{Name}, {CountryCode}";
    /// <summary>
    /// Rounds to two decimals with the invariant culture, so 35.0116, 135.7681 gives "35.01,135.77"
    /// on any device locale. Nearby places within that rounding share a key.
    /// </summary>
    [JsonIgnore] public string Key => Lat.ToString("0.##", CultureInfo.InvariantCulture) + "," + Lon.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>what time it is where the place is — the alarm's clock.</summary>
    [JsonIgnore] public TimeZoneInfo Zone
    {
        get
        {
            // With no zone named, the device's own clock stands in for the place's.
            if (TimeZoneId == "") return TimeZoneInfo.Local;
            // An id the system does not know, or cannot load, falls back to the local zone instead
            // of throwing.
            try { return TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId); }
            catch { return TimeZoneInfo.Local; }
        }
    }

    [JsonIgnore] public System.DateTime LocalNow => TimeZoneInfo.ConvertTimeFromUtc(System.DateTime.UtcNow, Zone);

    /// <summary>type-ahead: up to ten matches for a name (Open-Meteo's free, keyless geocoder).
    /// Empty results are not an error.</summary>
    public static async Task<List<GeoPlace>> SearchAsync(HttpClient http, string query, CancellationToken ct = default)
    {
        // Queries under two characters after trimming return empty without a request. A null query
        // throws here.
        if ((query = query.Trim()).Length < 2) return [];
        var url = "https://geocoding-api.open-meteo.com/v1/search?count=10&language=en&format=json&name=" + Uri.EscapeDataString(query);
        using var doc = await OnlineSource.GetJsonAsync(http, url, ct);
        var list = new List<GeoPlace>();
        // A response with no "results" property means no match and yields an empty list.
        if (!doc.RootElement.TryGetProperty("results", out var results)) return list;
        foreach (var r in results.EnumerateArray())
        {
            static string S(string n, in System.Text.Json.JsonElement e) =>
                e.TryGetProperty(n, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() ?? "" : "";
            var admin = S("admin1", r);
            // The region is appended only when present and different from the name, e.g.
            // "Springfield (Illinois)". This keeps same-named towns apart in the list.
            var label = admin != "" && admin != S("name", r) ? $"{S("name", r)} ({admin})" : S("name", r);
            // Latitude and longitude are read with GetProperty, so a result lacking either throws.
            // Missing text fields become empty strings.
            list.Add(new GeoPlace(label, S("country_code", r).ToUpperInvariant(),
                r.GetProperty("latitude").GetDouble(), r.GetProperty("longitude").GetDouble(),
                S("timezone", r)));
        }
        return list;
    }
}
