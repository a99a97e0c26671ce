using System;

namespace QuaneTo.Core.Loops;

/// <summary>
/// Stretch a loop to a target tempo without moving its pitch.
///
/// This is WSOLA: overlap-add atoms, each one found within a few milliseconds of where following
/// the stretch ratio would put it, picked to line its start up with the end of the atom before it.
/// Phase-coherent across the overlap instead of averaging whatever happens to be there at 50%
/// speed the way a crossfaded resample does, which is the difference between "tempo changed" and
/// "tempo changed and we did not do this".
/// </summary>
public static class TimeStretch
{
    /// <param name="outRate">Output sample rate; the final resample brings the synthesis to it.</param>
    /// <param name="outFrames">Length of the rendered result in frames.</param>
    /// <param name="semitones">Pitch shift: the synthesis length is scaled by it and the final resample turns that into pitch.</param>
    public static (float[] l, float[]? r) Fit(float[] l, float[]? r, int inRate, int outFrames, int outRate, double semitones)
    {
        // Empty input or a zero length gives silence of the requested length, and keeps the mono
        // or stereo shape.
        if (l.Length == 0 || outFrames <= 0) return (new float[Math.Max(0, outFrames)], r == null ? null : new float[Math.Max(0, outFrames)]);
        double ratio = Math.Pow(2, semitones / 12.0); // >1: longer synthesis, higher after the resample

        // Output length counted in input-rate frames.
        double inFrames = (double)outFrames * inRate / outRate;
        // +12 semitones doubles the synthesis length, and the resample then squeezes it back to
        // outFrames, an octave higher.
        int synthLen = Math.Max(1, (int)Math.Round(inFrames * ratio));
        // Both channels follow one plan taken from their mix, so left and right get identical
        // splice points and the stereo image holds together.
        var plan = Plan(r == null ? l : Mix(l, r), synthLen, inRate);

        float[] sl = Apply(l, plan, synthLen, inRate);
        float[]? sr = r == null ? null : Apply(r, plan, synthLen, inRate);
        return (Resample(sl, outFrames), sr == null ? null : Resample(sr, outFrames));
    }

    static float[] Mix(float[] l, float[] r)
    {
        var m = new float[l.Length];
        // A shorter right channel counts as silence past its end.
        for (int i = 0; i < m.Length; i++) m[i] = 0.5f * (l[i] + (i < r.Length ? r[i] : 0));
        return m;
    }

    /// <summary>
    /// For each output window, the input position to pull the atom from.
    ///
    /// Window k+1 starts half a window after window k and is read from around where a steady step
    /// through the input puts it. A ±W/4 search then picks the spot whose waveform best matches the
    /// natural continuation of the previous atom, dot product over the overlap, which is what makes
    /// the seams disappear rather than smear.
    /// </summary>
    static int[] Plan(float[] x, int outLen, int rate)
    {
        int win = Window(rate);
        int synHop = win / 2;
        int search = win / 4;
        // Two extra windows make sure the overlap-add still covers the last synHop frames of the
        // output.
        int windows = outLen / synHop + 2;
        var plan = new int[windows];
        double stepIn = x.Length / (double)Math.Max(1, outLen); // input advance per output frame
        int prev = 0;
        for (int k = 0; k < windows; k++)
        {
            int centre = (int)Math.Round(k * synHop * stepIn);
            // At unit speed, or on the first window, no search is done. Positions are taken as
            // they fall, so an unstretched loop comes out untouched.
            if (k == 0 || Math.Abs(stepIn - 1) < 1e-6) { plan[k] = Math.Clamp(centre, 0, Math.Max(0, x.Length - 1)); prev = plan[k]; continue; }

            int want = prev + synHop;
            int best = centre;
            double bestCorr = double.MinValue;
            // Tries every second offset and every fourth sample for speed. That is about W/4
            // candidates over a W/8-term dot product.
            for (int off = -search; off <= search; off += 2)
            {
                int at = centre + off;
                // Candidates outside the input are skipped; a comparison span that runs off the end
                // wraps to the loop's start, as the atoms do.
                if (at < 0 || at >= x.Length) continue;
                double c = 0;
                // The first half of the window is where it overlaps what is already written.
                for (int i = 0; i < win / 2; i += 4) c += x[(at + i) % x.Length] * x[(want + i) % x.Length];
                if (c > bestCorr) { bestCorr = c; best = at; }
            }
            plan[k] = Math.Clamp(best, 0, Math.Max(0, x.Length - 1));
            prev = plan[k];
        }
        return plan;
    }

    static float[] Apply(float[] x, int[] plan, int outLen, int rate)
    {
        int win = Window(rate);
        int synHop = win / 2;
        // Extra room of one window, so the last atoms can write past outLen without a bounds
        // check.
        var o = new float[outLen + win];
        var weight = new float[outLen + win];
        var hann = Hann(win);
        for (int k = 0; k < plan.Length; k++)
        {
            int outAt = k * synHop, inAt = plan[k];
            for (int i = 0; i < win; i++)
            {
                int src = inAt + i;
                // Past the end the loop wraps to its start, so the tail atoms stay full.
                float v = x.Length == 0 ? 0f : x[src % x.Length];
                // Stops an atom at the end of the buffer, which is possible only for the extra
                // windows at the tail.
                if (outAt + i >= o.Length) break;
                o[outAt + i] += v * hann[i];
                weight[outAt + i] += hann[i];
            }
        }
        var y = new float[outLen];
        for (int i = 0; i < outLen; i++)
            // Hann at half hop sums to 1 under interior overlap; the divide only mops up the edges.
            y[i] = weight[i] > 1e-3f ? o[i] / weight[i] : o[i];
        return y;
    }

    /// <summary>
    /// Roughly 46 ms at 44.1 or 48 kHz. Doubling it at 88 kHz and up keeps the duration about the
    /// same.
    /// </summary>
    static int Window(int rate) => rate < 88_000 ? 2048 : 4096;

    static float[] Hann(int n)
    {
        var w = new float[n];
        // This is the periodic form, dividing by n and not n-1, which is what makes overlaps at
        // half a window sum exactly to 1.
        for (int i = 0; i < n; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n));
        return w;
    }

    /// <summary>Linear resample: used for the final length fit after the synthesis is done.</summary>
    public static float[] Resample(float[] x, int outLen)
    {
        var y = new float[outLen];
        if (x.Length == 0) return y;
        double k = (double)x.Length / outLen;
        for (int i = 0; i < outLen; i++)
        {
            double p = i * k;
            int j = (int)p;
            double t = p - j;
            // The modulo wraps the final sample's neighbour to the start. For a loop this keeps
            // the last interpolated value from jumping at the seam.
            float a = x[j % x.Length], b = x[(j + 1) % x.Length];
            y[i] = (float)(a + (b - a) * t);
        }
        return y;
    }
}
