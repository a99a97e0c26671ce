/*
 * Holds the arpeggiator's pattern, rate, octave span, gate and chord-fill choices, and turns the
 * Rate index into clock ticks.
 */
using System;
namespace QuaneTo.Core.Engine;
public sealed class ArpSettings
{
    public static readonly (string Name, int Ticks)[] Rates = { ("1/8", 12), ("1/16", 6), ("1/8 triplet", 8), ("1/16 triplet", 4), ("1/4", 24) };
    public static readonly string[] PatternNames = { "Up", "Down", "Up and down", "Random", "As played (biggest color first)" };
    public ArpPattern Pattern { get; set; } = ArpPattern.UpDown;
    public int Rate { get; set; } = 1;
    /// <summary>
    /// Rate is clamped into the table, so Rate 1 gives 6 ticks ("1/16") and out-of-range values
    /// fall back to the first or last entry.
    /// </summary>
    public int RateTicks => Rates[Math.Clamp(Rate, 0, Rates.Length - 1)].Ticks;
    public int Octaves { get; set; } = 2;
    public double Gate { get; set; } = 0.6;
    public bool ChordFill { get; set; } = true;
    public ArpSettings Clone() => (ArpSettings)MemberwiseClone();
}
