using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Studio;

/// Deterministic palette extraction from screenshot pixels: a light or
/// dark page with surfaces, lines and ink tinted toward the image's own
/// hue, plus primary, accent and role colours that stay readable on it.
public sealed class LookPalette
{
    [JsonPropertyName("page")] public string Page { get; set; } = "";
    [JsonPropertyName("surface")] public string Surface { get; set; } = "";
    /// One step distinctly off the page. Cards, whited-out table cells,
    /// anything that wants to sit ON the page rather than in it.
    [JsonPropertyName("surfaceAlt")] public string SurfaceAlt { get; set; } = "";
    [JsonPropertyName("line")] public string Line { get; set; } = "";
    [JsonPropertyName("ink")] public string Ink { get; set; } = "";
    [JsonPropertyName("inkSoft")] public string InkSoft { get; set; } = "";
    [JsonPropertyName("inkMuted")] public string InkMuted { get; set; } = "";
    [JsonPropertyName("primary")] public string Primary { get; set; } = "";
    [JsonPropertyName("primarySoft")] public string PrimarySoft { get; set; } = "";
    [JsonPropertyName("accent")] public string Accent { get; set; } = "";
    /// Full role set: primary, accent, then distinct hues in order of
    /// weight, all tuned against the page. Multi-series charts/diagrams
    /// need these, not one accent.
    [JsonPropertyName("roles")] public string[] Roles { get; set; } = [];
    [JsonPropertyName("dark")] public bool Dark { get; set; }

    /// h: 0–360, s/l: 0–1 → #rrggbb.
    static string Hex(double h, double s, double l)
    {
        var (r, g, b) = Rgb(h, s, l);
        return $"#{r:x2}{g:x2}{b:x2}";
    }

    /// <summary>
    /// Expects a "#rrggbb" string as produced by Hex; anything shorter throws.
    /// </summary>
    static (byte r, byte g, byte b) Parse(string hex) =>
        (Convert.ToByte(hex.Substring(1, 2), 16),
         Convert.ToByte(hex.Substring(3, 2), 16),
         Convert.ToByte(hex.Substring(5, 2), 16));

    /// WCAG relative luminance (0–1).
    public static double Luminance(byte r, byte g, byte b)
    {
        static double L(byte v)
        {
            var c = v / 255.0;
            // The sRGB linearisation breakpoint and 2.4 exponent are the WCAG formula; changing
            // them shifts every contrast check.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }

    static double Contrast(double a, double b) =>
        (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    static (double h, double s, double l) Hsl(double r, double g, double b)
    {
        var mx = Math.Max(r, Math.Max(g, b));
        var mn = Math.Min(r, Math.Min(g, b));
        var l = (mx + mn) / 2;
        var d = mx - mn;
        if (d < 1e-9) return (0, 0, l);
        var s = d / (1 - Math.Abs(2 * l - 1));
        // The % 6 can give a negative value for red-max colours; adding 360 below brings it back
        // into 0–360.
        var h = (mx == r ? ((g - b) / d % 6) : mx == g ? ((b - r) / d + 2) : ((r - g) / d + 4)) * 60;
        return ((h + 360) % 360, Math.Clamp(s, 0, 1), l);
    }

    static (byte r, byte g, byte b) Rgb(double h, double s, double l)
    {
        static byte B(double v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs((h / 60) % 2 - 1));
        var m = l - c / 2;
        // Rgb expects h already in 0–360; the % 360 only folds an exact 360 into the red sector.
        var (rr, gg, bb) = (h % 360) switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return (B(rr + m), B(gg + m), B(bb + m));
    }

    /// A role colour that has to hold up on the page: if its contrast
    /// falls under 3:1, step its lightness toward whichever end of the
    /// scale reads. One loop, no hand-tuned exceptions per theme.
    static string Readable(double h, double s, double l, string page, bool dark)
    {
        var (pr, pg, pb) = Parse(page);
        var pl = Luminance(pr, pg, pb);
        // At most 20 steps of 0.03 move lightness 0.6; the result can still fall under 3:1 when
        // the clamp at 0.05 or 0.95 is reached.
        for (int i = 0; i < 20; i++)
        {
            var (r, g, b) = Rgb(h, s, l);
            if (Contrast(Luminance(r, g, b), pl) >= 3) break;
            // Dark pages push the colour lighter, light pages darker, so each step raises contrast
            // rather than overshooting through the page.
            l = Math.Clamp(l + (dark ? 0.03 : -0.03), 0.05, 0.95);
        }
        return Hex(h, s, l);
    }

    static double HueGap(double a, double b)
    {
        var d = Math.Abs(a - b) % 360;
        return d > 180 ? 360 - d : d;
    }

    public static LookPalette FromPixels(ReadOnlySpan<byte> rgba, int width, int height)
    {
        const int bins = 36;
        var hueWeight = new double[bins];
        double lumSum = 0, satSum = 0, count = 0, sx = 0, sy = 0, sw = 0, ax = 0, ay = 0, aw = 0;

        // The i / 4 bound stops at width*height pixels even when the buffer is longer; a trailing
        // partial pixel is skipped by i + 3.
        for (int i = 0; i + 3 < rgba.Length && i / 4 < width * height; i += 4)
        {
            // Pixels under half opacity count toward nothing, so a fully transparent image leaves
            // count at zero and falls into the dark, grey-blue defaults.
            if (rgba[i + 3] < 128) continue;
            var (h, s, l) = Hsl(rgba[i] / 255.0, rgba[i + 1] / 255.0, rgba[i + 2] / 255.0);
            lumSum += Luminance(rgba[i], rgba[i + 1], rgba[i + 2]);
            satSum += s;
            count++;
            // This is HSL chroma, so a pixel at l 0.5 and s 0.8 weighs 0.8 while one at l 0.9 and
            // s 0.8 weighs only 0.16; near-white tints barely move the wheel.
            var sat = s * (1 - Math.Abs(2 * l - 1));
            // Hue 359.9 maps to bin 35; the modulo keeps an exact 360 from indexing bin 36.
            if (s > 0.15 && l is > 0.12 and < 0.88) hueWeight[(int)(h / 360.0 * bins) % bins] += sat;
            var rad = h * Math.PI / 180;
            // Page hue is averaged as vectors on the circle, so 350° and 10° meet at 0° rather
            // than at 180°.
            if (l < 0.3 && s > 0.05) { sx += Math.Cos(rad) * s; sy += Math.Sin(rad) * s; sw += s; }
            if (l > 0.7 && s > 0.05) { ax += Math.Cos(rad) * s; ay += Math.Sin(rad) * s; aw += s; }
        }

        // Threshold is on mean WCAG luminance, not HSL lightness: a mid-grey of 128 has luminance
        // near 0.22 and so yields a dark theme.
        var dark = count == 0 || lumSum / count < 0.4;
        var meanSat = count == 0 ? 0 : satSum / count;

        // Smooth the wheel, then take its local maxima as peaks, strongest
        // first, each placed at the centre of its bin.
        var smooth = Enumerable.Range(0, bins)
            .Select(b => hueWeight[(b - 1 + bins) % bins] * 0.5 + hueWeight[b] + hueWeight[(b + 1) % bins] * 0.5).ToArray();
        var total = smooth.Sum();
        var peaks = Enumerable.Range(0, bins).Where(b => smooth[b] > 0 && smooth[b] >= smooth[(b + 1) % bins] && smooth[b] >= smooth[(b - 1 + bins) % bins])
            .OrderByDescending(b => smooth[b])
            .Select(b => ((b + 0.5) * 360 / bins, smooth[b])).ToList();

        // When this is true, peaks is non-empty because total > 0 implies some smoothed bin is a
        // positive local maximum, so peaks[0] is safe.
        var colourful = total > 0 && count > 0 && total / count > 0.02;
        var primary = colourful ? peaks[0].Item1 : 210;
        // Accent = the next peak at least 50° from primary that carries more
        // than 15% of the strongest peak's weight — or a hue 150° round the
        // wheel when there is none.
        var accent = peaks.Skip(1).Where(p => p.Item2 > 0.15 * peaks[0].Item2 && HueGap(p.Item1, primary) >= 50)
            .Select(p => p.Item1).DefaultIfEmpty((primary + 150) % 360).First();

        // Retinted structural colours: the weighted mean hue of the dark,
        // saturated pixels (dark theme) or the light ones (light theme)
        // tints the page, falling back to primary when there are none.
        double ptx, pty, pw;
        if (dark) (ptx, pty, pw) = (sx, sy, sw); else (ptx, pty, pw) = (ax, ay, aw);
        var pageHue = pw > 0 ? (Math.Atan2(pty, ptx) * 180 / Math.PI + 360) % 360 : primary;
        // Mean saturation 0.3 gives a wash of 0.18; the clamp keeps grey images faintly tinted and
        // vivid ones from flooding the page.
        var wash = Math.Clamp(meanSat * 0.6, 0.08, 0.35);

        var p = new LookPalette
        {
            Dark = dark,
            Page = dark ? Hex(pageHue, wash, 0.07) : Hex(pageHue, wash, 0.96),
            Surface = dark ? Hex(pageHue, wash, 0.11) : Hex(pageHue, wash * 0.5, 0.995),
            SurfaceAlt = dark ? Hex(pageHue, wash, 0.15) : Hex(pageHue, wash, 0.92),
            Line = dark ? Hex(pageHue, wash, 0.22) : Hex(pageHue, wash, 0.86),
            Ink = dark ? Hex(pageHue, 0.12, 0.93) : Hex(pageHue, 0.25, 0.12),
            InkSoft = dark ? Hex(pageHue, 0.12, 0.75) : Hex(pageHue, 0.15, 0.34),
            InkMuted = dark ? Hex(pageHue, 0.10, 0.56) : Hex(pageHue, 0.10, 0.55),
        };

        // Despite the name this is a saturation: mean saturation 0.5 gives 0.75, capped at 0.85.
        var accentL = Math.Clamp(0.55 + meanSat * 0.40, 0.55, 0.85);
        p.Primary = Readable(primary, accentL, dark ? 0.62 : 0.42, p.Page, dark);
        p.Accent = Readable(accent, Math.Clamp(accentL, 0.60, 0.85), dark ? 0.62 : 0.45, p.Page, dark);
        p.PrimarySoft = dark ? Hex(primary, 0.40, 0.20) : Hex(primary, 0.6, 0.92);

        // A near-monochrome image still needs colours for charts/diagrams.
        // Role derivation from whatever the palette actually has: primary,
        // the peaks and the accent first, then steps round the wheel, with
        // successively smaller hue gaps until six mutually-distinct members exist.
        var accents = new List<double> { primary };
        // The 15° steps from primary guarantee enough spread that at the 22° pass six roles are
        // always reachable.
        var candidates = peaks.Select(x => x.Item1).Append(accent).Concat(Enumerable.Range(1, 23).Select(k => (primary + k * 15) % 360)).ToList();
        // Gaps shrink only after every candidate is tried at the wider gap, so well-separated hues
        // win places before closer ones.
        foreach (var gap in new[] { 50, 35, 22 })
            foreach (var h in candidates)
                if (accents.Count < 6 && accents.All(x => HueGap(x, h) >= gap)) accents.Add(h);
        // Roles start with primary, so Roles[0] shares Primary's hue but uses fixed saturation
        // 0.68 and may differ in value.
        p.Roles = accents.Select(h => Readable(h, 0.68, dark ? 0.6 : 0.45, p.Page, dark)).ToArray();
        return p;
    }
}
