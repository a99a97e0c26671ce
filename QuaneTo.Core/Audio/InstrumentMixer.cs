using System;
using System.Runtime.InteropServices;

namespace QuaneTo.Core.Audio;

/// <summary>
///     Sums every registered toy into one stereo float buffer.
///     <para>Render is pure C# pointer math. The caller coordinates threads.</para>
/// </summary>
public sealed class InstrumentMixer
{
    public IAudioSource[] Instruments = [];
    public const int MaxFrames = 4096;

    /// <summary>
    /// The scratch buffers hold one chunk of MaxFrames per channel, so any render longer than that
    /// gets split into chunks.
    /// </summary>
    readonly unsafe float* _tmpL = (float*)NativeMemory.AllocZeroed(MaxFrames * sizeof(float));
    readonly unsafe float* _tmpR = (float*)NativeMemory.AllocZeroed(MaxFrames * sizeof(float));

    unsafe ~InstrumentMixer() { NativeMemory.Free(_tmpL); NativeMemory.Free(_tmpR); }

    public unsafe void Render(float* outL, float* outR, int total)
    {
        new Span<float>(outL, total).Clear();
        if (outR != null) new Span<float>(outR, total).Clear();

        // Each chunk is at most MaxFrames, e.g. total 10000 gives chunks of 4096, 4096 and 1808.
        for (var f = 0; f < total; f += MaxFrames)
        {
            var n = Math.Min(MaxFrames, total - f);
            var l = outL + f;
            var r = outR == null ? (float*)0 : outR + f;

            foreach (var inst in Instruments)
            {
                // Every instrument renders into cleared scratch first, so a source that writes
                // nothing adds silence.
                RenderOne(inst, n);
                for (var i = 0; i < n; i++)
                    if (r != null)
                    {
                        l[i] += _tmpL[i];
                        r[i] += _tmpR[i];
                    }
                    else
                    {
                        // With no right buffer the output is mono, and each source is added as the
                        // average of its two channels.
                        l[i] += 0.5f * (_tmpL[i] + _tmpR[i]);
                    }
            }

            // Clipping runs only once all instruments are summed; clipping each source would bend
            // sums that are below the knee.
            for (var i = 0; i < n; i++) l[i] = SoftClip(l[i]);
            if (r != null)
                for (var i = 0; i < n; i++)
                    r[i] = SoftClip(r[i]);
        }
    }

    /// Floats rise linearly to the knee, then bend away towards 1.0.
    /// No instrument is this hot on its own, so in the common case this is `x`.
    public static float SoftClip(float x)
    {
        const float Knee = 0.8f;
        const float Span = 0.2f;
        var a = MathF.Abs(x);
        if (a <= Knee) return x;
        // Past the knee the output approaches 1.0 without ever reaching it, e.g. 1.0 maps to 0.8 +
        // 0.2·tanh(1) ≈ 0.952.
        var y = Knee + Span * MathF.Tanh((a - Knee) / Span);
        // The sign goes back on afterwards, which keeps the curve symmetric.
        return x < 0 ? -y : y;
    }

    /// Mix for the Android callback: two floats per frame, ready to hand over.
    public unsafe void RenderInterleaved(float* outLR, int frames)
    {
        new Span<float>(outLR, 2 * frames).Clear();
        for (var f = 0; f < frames; f += MaxFrames)
        {
            var n = Math.Min(MaxFrames, frames - f);
            // Output frame f begins at float index 2f, since left and right take turns.
            var o = outLR + 2 * f;
            foreach (var inst in Instruments)
            {
                RenderOne(inst, n);
                for (var i = 0; i < n; i++)
                {
                    o[2 * i] += _tmpL[i];
                    o[2 * i + 1] += _tmpR[i];
                }
            }

            // Both channels get clipped in one pass across the 2n interleaved floats.
            for (var i = 0; i < 2 * n; i++) o[i] = SoftClip(o[i]);
        }
    }

    unsafe void RenderOne(IAudioSource inst, int n)
    {
        new Span<float>(_tmpL, n).Clear();
        new Span<float>(_tmpR, n).Clear();
        inst.Render(_tmpL, _tmpR, n);
    }
}
