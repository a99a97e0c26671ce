using System;

namespace QuaneTo.Core.Audio;

public sealed partial class DrumMachine
{
    /// <summary>
    /// Per-voice resonant state-variable filter (trapezoidal, so stable at any cutoff). The
    /// voice holds its two integrator states in Bp1 and Lp2 and the last band and high outputs in
    /// Bp2 and Hp. q is the resonance: higher rings narrower. Returns the band-pass, or the
    /// high-pass when <paramref name="highpass"/> is set.
    /// </summary>
    private double Band(Voice v, float input, double freqHz, double q, bool highpass)
    {
        double g = Math.Tan(Math.PI * Math.Min(freqHz, _sr * 0.49) / _sr);
        double k = 1 / Math.Max(0.1, q);
        double a1 = 1 / (1 + g * (g + k)), a2 = g * a1, a3 = g * a2;
        double x = input - v.Lp2;
        double bp = a1 * v.Bp1 + a2 * x;
        double lp = v.Lp2 + a2 * v.Bp1 + a3 * x;
        v.Bp1 = (float)(2 * bp - v.Bp1);
        v.Lp2 = (float)(2 * lp - v.Lp2);
        v.Bp2 = (float)bp;
        v.Hp = (float)(input - k * bp - lp);
        return highpass ? v.Hp : bp;
    }
}
