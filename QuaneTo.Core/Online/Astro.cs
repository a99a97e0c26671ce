namespace QuaneTo.Core.Online;

/// <summary>
/// The sky and its clocks, computed — not looked up. These numbers never change and never
/// arrive late, which is why they need no source: a meeting in a calm place at a given moment
/// always has them, which is what makes them worth composing on. Positions are the usual
/// approximations from a low-order solar-system expansion, good to about an hour of arc — far
/// more than ears or screens can tell apart.
/// </summary>
public static class Astro
{
    private const double Rad = Math.PI / 180;
    /// <summary>
    /// The OLE automation date counts days from the end of 1899, and 2415018.5 turns that count
    /// into a Julian day. The time is taken as UTC.
    /// </summary>
    private static double Jd(DateTime utc) => utc.ToOADate() + 2415018.5;

    /// <summary>The sun's height above the horizon, degrees (no refraction).</summary>
    public static double SunHeight(double lat, double lon, DateTime utc)
    {
        // Days since the J2000.0 epoch, 2451545.0. The sun's mean longitude and mean anomaly below
        // are linear in this count.
        var d = Jd(utc) - 2451545.0;
        var mean = 280.460 + 0.9856474 * d;
        var g = (357.528 + 0.9856003 * d) * Rad;
        // Ecliptic longitude is the mean longitude plus the equation of centre. The sun's ecliptic
        // latitude is taken as zero.
        var lam = (mean + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g)) * Rad;
        var eps = (23.439 - 0.0000004 * d) * Rad;
        var ra = Math.Atan2(Math.Cos(eps) * Math.Sin(lam), Math.Cos(lam));
        var dec = Math.Asin(Math.Sin(eps) * Math.Sin(lam));
        return Height(lat, lon, utc, ra, dec);
    }

    /// <summary>The moon's height above the horizon, degrees.</summary>
    public static double MoonHeight(double lat, double lon, DateTime utc)
    {
        static double S(double deg) => Math.Sin(deg * Rad);
        // Julian centuries since J2000, the time unit of the periodic terms for the moon's
        // longitude and latitude.
        var t = (Jd(utc) - 2451545.0) / 36525;
        var L = (218.32 + 481267.881 * t + 6.29 * S(134.9 + 477198.85 * t) - 1.27 * S(259.2 - 413335.38 * t)
              + 0.66 * S(235.7 + 890534.23 * t) + 0.21 * S(269.9 + 954397.70 * t) - 0.19 * S(357.5 + 35999.05 * t)
              - 0.11 * S(186.6 + 966404.05 * t)) * Rad;
        var B = (5.13 * S(93.3 + 483202.03 * t) + 0.28 * S(228.2 + 960400.87 * t)
               - 0.28 * S(318.3 + 6003.18 * t) - 0.17 * S(217.6 - 407332.20 * t)) * Rad;
        var eps = (23.439 - 0.013 * t) * Rad;
        var x = Math.Cos(B) * Math.Cos(L);
        var y = Math.Cos(eps) * Math.Cos(B) * Math.Sin(L) - Math.Sin(eps) * Math.Sin(B);
        var z = Math.Sin(eps) * Math.Cos(B) * Math.Sin(L) + Math.Cos(eps) * Math.Sin(B);
        return Height(lat, lon, utc, Math.Atan2(y, x), Math.Asin(z));
    }

    private static double Height(double lat, double lon, DateTime utc, double ra, double dec)
    {
        // The sidereal angle grows without bound, but it is only passed through cosine, so it
        // needs no reduction to 0..360.
        var gmst = 280.46061837 + 360.98564736629 * (Jd(utc) - 2451545.0) + lon;   // sidereal time at lon
        var h = gmst * Rad - ra;
        var phi = lat * Rad;
        // The clamp keeps rounding from pushing the sine just past ±1, where Asin would return
        // NaN.
        return Math.Asin(Math.Clamp(Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(h), -1, 1)) / Rad;
    }

    /// <summary>The synodic age of the moon, 0..1 — 0 new, 0.25 first quarter, 0.5 full, 0.75 last quarter.</summary>
    public static double MoonAge(DateTime utc)
        => ((Jd(utc) - 2451550.26) / 29.530588853 % 1 + 1) % 1;

    /// <summary>The lit fraction of the disc, 0..1.</summary>
    public static double MoonLight(DateTime utc)
        => (1 - Math.Cos(2 * Math.PI * MoonAge(utc))) / 2;

    /// <summary>A name for the moon's quarter — for the screen; the music wants the number.</summary>
    public static string MoonName(double age) =>
        age < 0.03 || age >= 0.97 ? "new moon"
        : age < 0.22 ? "waxing crescent"
        : age < 0.28 ? "first quarter"
        : age < 0.47 ? "waxing gibbous"
        : age < 0.53 ? "full moon"
        : age < 0.72 ? "waning gibbous"
        : age < 0.78 ? "last quarter"
        : "waning crescent";

    /// <summary>Sunrise and sunset of the LOCAL day containing <paramref name="utc"/>, walked in
    /// two-minute steps — exact to the step, which the list shows honestly. Two nulls because
    /// winter north of the circle has no sunrise and no sunset, which is information, not failure.</summary>
    public static (DateTime? rise, DateTime? set) SunTimes(double lat, double lon, DateTime utc, TimeZoneInfo zone)
    {
        // The local calendar day is taken in the given zone, then turned back to that day's
        // midnight in UTC.
        var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone).Date;
        var midnight = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone);
        DateTime? rise = null, set = null;
        // Subtracting -0.833° marks the moment the disc's top edge touches the horizon, not its
        // centre.
        var above = SunHeight(lat, lon, midnight) + 0.833;           // horizon + half the disc
        // 720 steps of two minutes cover 24 hours. A day made longer or shorter by a clock change
        // is still walked for exactly 24 hours.
        for (var i = 1; i <= 720; i++)
        {
            var t = midnight.AddMinutes(2 * i);
            var h = SunHeight(lat, lon, t) + 0.833;
            // Only the first rise is kept, but the last set wins.
            if (above < 0 && h >= 0 && rise is null) rise = t;
            if (above >= 0 && h < 0) set = t;
            above = h;
        }
        return (rise, set);
    }
}
