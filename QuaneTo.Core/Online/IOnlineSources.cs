using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Online;

/// <summary>One mappable thing of the world, as its API describes it — an input the user picks,
/// with the real bounds those feeds report, so a reading lands structured instead of guessed.</summary>
public sealed record InputInfo(string Input, string Label)
{
    public string Unit { get; init; } = "";
    public double? Min { get; init; }
    public double? Max { get; init; }
    public Reference[] References { get; init; } = [];
    /// <summary>The value a calm, quiet stretch of this feed sits at.</summary>
    public double? Baseline { get; init; }
    /// <summary>How many decimals a reading shows with.</summary>
    public int Decimals { get; init; } = 1;

    /// <summary>Where v falls between the feed's reported Min and Max, 0–127.</summary>
    public int Scale(double v)
    {
        // Without both bounds, or with Min equal to Max, there is no range to place v in, so 0 is
        // returned. This also avoids dividing by zero.
        if (Min is not { } lo || Max is not { } hi || hi == lo) return 0;
        // Values outside the bounds clamp to the ends. With Min -20 and Max 40, a v of 10 gives
        // 0.5 × 127, which rounds to 64.
        return (int)Math.Round(Math.Clamp((v - lo) / (hi - lo), 0, 1) * 127);
    }

    /// <summary>A reading in this feed's own words and unit ("+3.2 °C", "1013.4 hPa", "12 ug/m³"),
    /// with the sign a delta carries — when a reference sits at zero, a value reads as a change
    /// ("+6.2"), not as an absolute magnitude.</summary>
    public string Format(double v)
    {
        // Any reference at zero marks the feed as a delta, so positive readings get a sign.
        var signed = References.Any(r => r.Value == 0);
        // The invariant culture keeps "." as the decimal point whatever the device locale.
        // Decimals 1 turns 3.25 into "3.2" or "3.3" by standard rounding.
        var s = v.ToString("F" + Decimals.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        // Only positive values gain "+"; negatives already carry "-" and zero stays bare.
        if (signed && v > 0) s = "+" + s;
        // Percent and other units are both spaced from the number; an empty unit leaves the number
        // alone.
        return Unit == "" ? s : Unit == "%" ? s + " %" : s + " " + Unit;
    }
}

/// <summary>A named threshold a feed reports against ("flood 13 m", "warning", "moderate") — what
/// lets "danger" be a LEVEL it reached rather than a number the user has to know to type.</summary>
public sealed record Reference([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("value")] double Value);

/// <summary>One worldwide reading: its value, and the moment the reading is ABOUT.</summary>
public sealed record Reading(double Value, DateTime At);

/// <summary>One thing that happened per the online source: a measurement that moved, or a story
/// that broke.</summary>
public sealed record SourceEvent(DateTime At, string Kind, string Title, string? Input = null, string? Link = null)
{
    public const string Measurement = "measurement";
    public const string News = "news";
}

/// <summary>The dock's online settings — every radius in kilometres about a place, every wind and
/// temperature bound in the app's own units.</summary>
public class OnlineSettings
{
    /// <summary>Off (default): quakes of at least <see cref="QuakeMinMag"/> count across the whole
    /// earth. On: only those inside <see cref="QuakeNearKm"/> of the place.</summary>
    public bool QuakesNearOnly { get; set; }

    /// <summary>
    /// Temperature bounds are in the app's own units, per the class summary.
    /// </summary>
    public double TempMin { get; set; } = -20;
    public double TempMax { get; set; } = 40;
    public double WindMax { get; set; } = 20;
    public int WeatherEveryMin { get; set; } = 10;
    public double AqiMax { get; set; } = 100;
    /// <summary>
    /// The radius is in kilometres about the chosen place.
    /// </summary>
    public int PlaneRadiusKm { get; set; } = 100;
    /// <summary>How close a plane must pass to count as an event.</summary>
    public int PassKm { get; set; } = 30;
    /// <summary>How close a quake must be to count when only nearby quakes are wanted.</summary>
    public int QuakeNearKm { get; set; } = 2000;
    /// <summary>
    /// Quakes below this magnitude are not counted, whether near-only is on or off.
    /// </summary>
    public double QuakeMinMag { get; set; } = 2.5;
    public int QuakeEveryMin { get; set; } = 2;
    public double KpMax { get; set; } = 9;
    public double BikeRadiusKm { get; set; } = 2;
}
