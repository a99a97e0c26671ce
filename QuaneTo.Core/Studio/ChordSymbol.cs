using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Studio;

/// <summary>
/// A chord symbol - "Bb7", "F#m", "Cadd9" - as a root pitch class plus a
/// quality. The vocabulary is the common jazz/pop one; the intervals are
/// the ones played above the root.
/// </summary>
public sealed record ChordSymbol(int Root, string Quality)
{
    /// <summary>
    /// This is indexed by pitch class 0-11, with C as 0.
    /// </summary>
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>Quality suffix → intervals above the root.</summary>
    private static readonly (string suffix, int[] intervals)[] Qualities =
    [
        ("", [0, 4, 7]),
        ("m", [0, 3, 7]),
        ("7", [0, 4, 7, 10]),
        ("m7", [0, 3, 7, 10]),
        ("maj7", [0, 4, 7, 11]),
        ("sus4", [0, 5, 7]),
        ("sus2", [0, 2, 7]),
        ("dim", [0, 3, 6]),
        ("aug", [0, 4, 8]),
        ("6", [0, 4, 7, 9]),
        ("m6", [0, 3, 7, 9]),
        ("add9", [0, 2, 4, 7]),
        ("5", [0, 7]),
        ("7sus4", [0, 5, 7, 10]),
        ("dim7", [0, 3, 6, 9]),
        ("m7b5", [0, 3, 6, 10]),
        ("mmaj7", [0, 3, 7, 11]),
        ("9", [0, 4, 7, 10, 14]),
        ("m9", [0, 3, 7, 10, 14]),
        ("maj9", [0, 4, 7, 11, 14]),
    ];

    /// <summary>
    /// Keys must match exactly after spaces are removed, and they are case-sensitive: "M" is major
    /// while "m" is minor.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        ["min"] = "m", ["-"] = "m", ["M"] = "", ["maj"] = "", ["M7"] = "maj7",
        ["Δ"] = "maj7", ["Δ7"] = "maj7", ["ma7"] = "maj7", ["sus"] = "sus4",
        ["+"] = "aug", ["°"] = "dim", ["o"] = "dim", ["°7"] = "dim7", ["o7"] = "dim7",
        ["ø"] = "m7b5", ["ø7"] = "m7b5", ["min7"] = "m7", ["-7"] = "m7",
        ["mM7"] = "mmaj7", ["m(maj7)"] = "mmaj7", ["2"] = "sus2", ["4"] = "sus4",
    };

    /// <summary>The intervals the quality plays above the root.</summary>
    public int[] Intervals => Qualities.First(q => q.suffix == Quality).intervals;

    /// <summary>The root as a sharp-spelled name - C, C#, D... note-name space.</summary>
    public string RootName => Names[Root];

    public override string ToString() => RootName + Quality;

    /// <summary>"C#m7", "Gsus4", "Fdim7"... null if unreadable.</summary>
    public static ChordSymbol? Parse(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        var root = char.ToUpperInvariant(s[0]) switch
        {
            'C' => 0, 'D' => 2, 'E' => 4, 'F' => 5, 'G' => 7, 'A' => 9, 'B' or 'H' => 11,
            _ => -1,
        };
        if (root < 0) return null;
        var i = 1;
        // Only one accidental is read. Cb wraps to 11 and B# to 12; both are folded back into 0-11
        // by the modulo in the return.
        if (i < s.Length && (s[i] is '#' or '♯')) { root++; i++; }
        else if (i < s.Length && (s[i] is 'b' or '♭')) { root--; i++; }

        // Spaces are removed, so "C m7" reads as "Cm7". The rest must be a known suffix or an
        // alias, or the result is null.
        var quality = s[i..].Replace(" ", "");
        if (Aliases.TryGetValue(quality, out var canon)) quality = canon;
        return Qualities.Any(q => q.suffix == quality) ? new ChordSymbol((root + 12) % 12, quality) : null;
    }

    /// <summary>
    /// The chord's pitch classes as a 12-point mask.
    /// </summary>
    public bool[] Mask()
    {
        var m = new bool[12];
        // Ninths (14) fold to pitch class 2 above the root, so the mask holds pitch classes and
        // not octaves.
        foreach (var interval in Intervals) m[(Root + interval) % 12] = true;
        return m;
    }

    /// <summary>
    /// The best-fitting chord for a 12-weight pitch-class profile: every
    /// candidate (root × quality, without power chords and chords of more
    /// than four notes) is scored by the energy it explains, less penalties
    /// for the energy outside it, its silent chord tones and its size; a
    /// matching bass pitch class adds a bonus.
    /// Null when there is nothing playing.
    /// </summary>
    public static ChordSymbol? Detect(double[] weights, int? bassPitchClass = null)
    {
        // A profile that is not 12 long, or has no positive weight, gives null.
        if (weights.Length != 12 || weights.All(w => w <= 0)) return null;
        double total = weights.Sum();
        ChordSymbol? best = null;
        double bestScore = double.MinValue;
        for (var root = 0; root < 12; root++)
            foreach (var (suffix, intervals) in Qualities)
            {
                // Power chords and five-note chords are never candidates, so Detect never returns
                // 5, 9, m9 or maj9.
                if (suffix == "5" || intervals.Length > 4) continue;
                var mask = new bool[12];
                foreach (var i in intervals) mask[(root + i) % 12] = true;
                double inside = 0; int missing = 0;
                for (var pc = 0; pc < 12; pc++)
                    if (mask[pc])
                    {
                        inside += weights[pc];
                        if (weights[pc] <= 0) missing++;
                    }
                var outside = total - inside;
                // All penalties scale with the total, so the outcome does not depend on the
                // overall loudness. Each silent chord tone costs 35% of the total energy, and each
                // extra note costs 1%, which favours triads over sevenths on equal evidence.
                var score = inside - outside * 1.5 - missing * total * 0.35 - intervals.Length * 0.01 * total;
                if (bassPitchClass == root) score += total * 0.10;
                // The 1e-9 margin keeps the first candidate on near-ties. Because roots run from C
                // upwards and qualities in list order, the lowest root and the earliest quality
                // win.
                if (score > bestScore + 1e-9) { bestScore = score; best = new ChordSymbol(root, suffix); }
            }
        return best;
    }
}
