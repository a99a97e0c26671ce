/*
 * Holds one drum pad's settings (note, level, kind, tune, decay, tone) with defaults and a shallow
 * copy.
 */
namespace QuaneTo.Core.Audio;

public sealed class DrumPad
{
    public string Name { get; set; } = "";
    public int Note { get; set; }
    public double Level { get; set; } = 0.8;
    public DrumKind Kind { get; set; }
    public double Tune { get; set; }
    public double Decay { get; set; } = 1.0;
    public double Tone { get; set; } = 0.5;

    /// <summary>
    /// MemberwiseClone copies each property value into a new pad, so editing the copy leaves this
    /// one unchanged.
    /// </summary>
    public DrumPad Clone() => (DrumPad)MemberwiseClone();
}
