/*
 * Holds delay configuration as settable properties. Time is an index into the Times table, and
 * Beats turns it into a fraction of a beat. Clone returns a memberwise copy.
 */
using System;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine;

/// <summary>Delay settings: time, repeats, decay, type and target.</summary>
public sealed class DelaySettings
{
    /// <summary>(display, fraction-of-a-beat) pairs.</summary>
     public static readonly (string, double)[] Times =
    {
        ("1/4", 1.0), ("1/8 dotted", 0.75), ("1/8", 0.5), ("1/8 triplet", 1.0 / 3.0),
        ("1/16 dotted", 0.375), ("1/16", 0.25), ("1/16 triplet", 1.0 / 6.0), ("1/4 triplet", 2.0 / 3.0)
    };

    public static readonly string[] TypeNames = { "Echo", "Rise (up the scale)", "Fall (down the scale)", "Octave bounce" };
    public static readonly string[] TargetNames = { "Notes", "Drums", "Notes and drums" };

    public bool Enabled { get; set; }
    /// <summary>
    /// The default index 3 selects the 1/8 triplet, which is a third of a beat.
    /// </summary>
    public int Time { get; set; } = 3;
    public int Repeats { get; set; } = 3;
    public double Decay { get; set; } = 0.65;
    public DelayType Type { get; set; }
    public DelayTarget Target { get; set; } = DelayTarget.Both;

    /// <summary>
    /// A Time outside the table is clamped instead of throwing. For example, 9 reads index 7 (2/3
    /// beat) and -1 reads index 0 (1 beat).
    /// </summary>
    public double Beats => Times[Math.Clamp(Time, 0, Times.Length - 1)].Item2;

    public DelaySettings Clone() => (DelaySettings)MemberwiseClone();
}
