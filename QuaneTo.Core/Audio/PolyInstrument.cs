using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using QuaneTo.Core.Midi;

namespace QuaneTo.Core.Audio;

/// <summary>
/// A thread-safe polyphonic instrument for remote players. MIDI input is
/// queued from any thread and consumed inside the render; voices allocate
/// nothing.
///
/// As a synth it's two oscillators (with phase modulation, noise and
/// detuned unison layers) through a state-variable filter with its own
/// envelope. As a sampler it plays pitched, optionally looped zones in mono
/// or stereo.
/// </summary>
public sealed partial class PolyInstrument : IMidiSink, IAudioSource
{
    public bool IsSampler { get; }
    public string Name { get; }
    /// <summary>
    /// Voices are preallocated once and reused, so the cap bounds both polyphony and the
    /// voice-stealing search in NoteOn.
    /// </summary>
    public const int MaxVoices = 24;
    private const int SubBlock = 16;

    /// <summary>
    /// Each message is packed into one int: status in bits 0-7, data 1 in bits 8-14, data 2 in bits
    /// 16-22. Handle unpacks the same layout.
    /// </summary>
    private readonly ConcurrentQueue<int> _events = new();
    private readonly Voice[] _voices = new Voice[MaxVoices];

    /// <summary>
    /// Swapped as a whole reference, never edited in place, so a reader that copies it into a local
    /// sees one consistent set of settings.
    /// </summary>
    private volatile InstrumentSettings _s;
    private volatile SampleSet? _samples;

    /// <summary>Drop channel-10 (drum) traffic when listening on all channels.</summary>
    public volatile bool SkipDrumChannel;

    private double _sr = 48000;
    private long _age;
    private double _vol = 1, _expr = 1, _pan = 0.5, _mod, _bend;
    private bool _sustain;
    private int _cutoffCc = -1, _resCc = -1;
    private double _lfoPhase;
    private double _lastFreq;

    /// <summary>
    /// One-element placeholders keep these fields non-null until Prepare sizes them for the real
    /// sample rate.
    /// </summary>
    private float[] _echoL = new float[1], _echoR = new float[1];
    private int _echoPos;
    // chorus delay lines
    private float[] _chL = new float[1], _chR = new float[1];
    private int _chPos;
    private double _chPhase;
    // reverb: four damped feedback lines
    private readonly float[][] _rvLine = new float[4][];
    private readonly int[] _rvLen = new int[4], _rvPos = new int[4];
    private readonly double[] _rvDamp = new double[4];
    // allpass diffusers
    private float[] _ap1 = new float[1], _ap2 = new float[1];
    private int _ap1Pos, _ap2Pos;

    // taken-voice count for the room meters
    private volatile int _activeVoices;
    public int ActiveVoices => _activeVoices;

    // peak level since the last TakePeak
    private float _peak;
    public float TakePeak() { var p = _peak; _peak = 0; return p; }

    /// <summary>
    /// Render's staging buffers, grown to the most frames asked for at once.
    /// </summary>
    private float[] _ownL = Array.Empty<float>(), _ownR = Array.Empty<float>();

    public PolyInstrument(string name, bool sampler, InstrumentSettings settings)
    {
        Name = name;
        IsSampler = sampler;
        _s = settings.Clone();
        for (int i = 0; i < MaxVoices; i++) _voices[i] = new Voice();
        // The buffers are sized for 48 kHz up front, so Render works even if the host never calls
        // Prepare.
        Prepare(48000);
    }

    /// <summary>
    /// Swap the settings live.
    /// </summary>
    public InstrumentSettings Settings { get => _s; set => _s = value.Clone(); }

    /// <summary>
    /// Swap the sample set live, the play thread's next note sees it.
    /// </summary>
    public SampleSet? Samples { get => _samples; set => _samples = value; }

    public double SampleRate => _sr;

    public void Prepare(double sampleRate)
    {
        // Rates of 1000 Hz or less fall back to 48 kHz, which keeps every buffer below at a
        // sensible length.
        _sr = sampleRate > 1000 ? sampleRate : 48000;
        // Roughly 2.1 seconds of echo: at 48 kHz that is 100800 frames per side.
        int n = (int)(_sr * 2.1);
        _echoL = new float[n];
        _echoR = new float[n];
        _echoPos = 0;
        // A 40 ms chorus line plus two guard frames, so an interpolated read at the longest delay
        // stays in bounds. At 48 kHz that is 1922 frames.
        int m = (int)(_sr * 0.040) + 2;
        _chL = new float[m];
        _chR = new float[m];
        _chPos = 0;

        // reverb line lengths scaled from 44.1 kHz
        var at = new[] { 1557, 1617, 1491, 1422 };
        for (int i = 0; i < 4; i++)
        {
            // Each length is stretched by 1.6 and rescaled from 44.1 kHz. At 48 kHz the first line
            // gets (int)(1557*1.6*48000/44100)+2 = 2713 frames.
            _rvLine[i] = new float[(int)(at[i] * 1.6 * _sr / 44100) + 2];
            _rvPos[i] = 0;
            _rvDamp[i] = 0;
        }
        _ap1 = new float[(int)(142 * _sr / 44100) + 1];
        _ap2 = new float[(int)(107 * _sr / 44100) + 1];
        _ap1Pos = _ap2Pos = 0;

        // cut off anything sounding so the filter state starts from rest
        foreach (var v in _voices) v.Active = false;
    }

    /// <summary>
    /// Queue a MIDI message for the next Render. Called by the network
    /// thread; consumed in the render. Messages for other channels, drum
    /// channel traffic when skipped, or with the instrument disabled, are
    /// dropped here, before the queue.
    /// </summary>
    public void Send(ReadOnlySpan<byte> m)
    {
        if (m.Length == 0) return;
        // Read the volatile field once, so every check below uses the same settings even if they
        // are swapped during the call.
        var s = _s;
        if (!s.Enabled) return;
        int status = m[0];
        // System messages (0xF0 and above) carry no channel and are never queued.
        if (status >= 0xF0) return;
        if (s.Channel >= 0 && (status & 0x0F) != s.Channel) return;
        // Status nibble 9 is MIDI channel 10. It is dropped only in omni mode, since a fixed
        // channel has already filtered it out.
        if (s.Channel < 0 && SkipDrumChannel && (status & 0x0F) == 9) return;
        int d1 = m.Length > 1 ? m[1] & 0x7F : 0;
        int d2 = m.Length > 2 ? m[2] & 0x7F : 0;
        // The count is only approximate under concurrency, so this caps the backlog loosely rather
        // than exactly.
        if (_events.Count > 4096) return; // ~instrument flooded with data
        _events.Enqueue(status | (d1 << 8) | (d2 << 16));
    }

    /// <summary>Convenience for tests and local packs.</summary>
    public void Note(int note, int velocity, int channel = 0) =>
        _events.Enqueue(((velocity > 0 ? 0x90 : 0x80) | (channel & 0x0F))
                        | ((note & 0x7F) << 8) | ((velocity & 0x7F) << 16));

    /// <summary>
    /// Controller 123 (all notes off) goes through the queue, so it is applied on the render thread
    /// in order with earlier notes.
    /// </summary>
    public void AllNotesOff() => _events.Enqueue(0xB0 | (123 << 8));

    private void Handle(int e, InstrumentSettings s)
    {
        int status = e & 0xFF, ch = status & 0x0F, d1 = (e >> 8) & 0x7F, d2 = (e >> 16) & 0x7F;
        switch (status & 0xF0)
        {
            // By MIDI convention a note-on with velocity 0 is a note-off, so only positive
            // velocities start a note.
            case 0x90 when d2 > 0: NoteOn(ch, d1, d2, s); break;
            case 0x90:
            case 0x80:             NoteOff(ch, d1, s); break;
            // Bend joins the 14-bit value (d2 high, d1 low) and centres it. Raw 8192 gives 0, 0
            // gives -1.0 and 16383 gives about +0.99988.
            case 0xE0:             _bend = ((d2 << 7 | d1) - 8192) / 8192.0; break;
            case 0xB0: switch (d1)
            {
                case 1:   _mod = d2 / 127.0; break;
                case 7:   _vol = d2 / 127.0; break;
                case 10:  _pan = d2 / 127.0; break;
                case 11:  _expr = d2 / 127.0; break;
                case 64:  _sustain = d2 >= 64;
                    // Releasing the pedal releases only notes whose key-up was deferred by it.
                    // Held keys keep sounding.
                    if (!_sustain) foreach (var v in _voices)
                        if (v.Active && v.Sustained) { v.Sustained = false; v.ReleaseNow(); }
                    break;
                case 74:  _cutoffCc = d2; break;
                case 71:  _resCc = d2; break;
                // Controller 120 (all sound off) cuts voices instantly with no release tail. 123
                // below lets them fade.
                case 120: foreach (var v in _voices) v.Active = false; break;
                case 123: foreach (var v in _voices)
                        if (v.Active) { v.Sustained = false; v.ReleaseNow(); }
                    _sustain = false; break;
                case 121: ResetControllers(); break;
            } break;
        }
    }

    private void ResetControllers()
    {
        _mod = 0; _vol = 1; _expr = 1; _pan = 0.5; _bend = 0;
        _cutoffCc = _resCc = -1; _sustain = false;
    }

    private void NoteOn(int ch, int note, int vel, InstrumentSettings s)
    {
        SampleZone? zone = null;
        if (IsSampler)
        {
            var set = _samples;
            if (set == null) return;
            // Indexed by note (0..127). A note with no zone is silent, not remapped.
            zone = set.ByNote[note];
            if (zone == null) return;
        }

        // a retrigger of the same keyboard note on the same channel, else a
        // free voice, else steal the oldest releasing voice, else the
        // oldest
        Voice? v = null;
        // Reusing the voice already on this note and channel stops repeated strikes from stacking
        // copies of the same pitch.
        foreach (var c in _voices) if (c.Active && c.Note == note && c.Channel == ch) { v = c; break; }
        if (v == null) foreach (var c in _voices) if (!c.Active) { v = c; break; }
        if (v == null)
        {
            Voice? best = null;
            foreach (var c in _voices)
                if (c.AmpStage == Stage.Release && (best == null || c.Age < best.Age)) best = c;
            if (best == null) foreach (var c in _voices) if (best == null || c.Age < best.Age) best = c;
            v = best!;
        }

        // A stolen or retriggered voice keeps its amplitude and filter state, so it restarts from
        // its current level without a click.
        bool running = v.Active;
        v.Active = true; v.Note = note; v.Channel = ch;
        v.Vel = vel / 127.0; v.Age = ++_age; v.Sustained = false;
        v.AmpStage = v.FltStage = Stage.Attack;
        if (!running)
        {
            v.Amp = v.Flt = 0;
            v.L1 = v.L2 = v.R1 = v.R2 = 0;
            v.Phase1 = 0;
            v.Phase2 = 0.25; // so a chord's second layer isn't a mono duplicate
            for (int u = 0; u < Voice.MaxUnison; u++)
            {
                // spread the detuned layers of one note apart in phase
                // (irrational steps, so no two start together)
                v.U1[u] = (u * 0.618034) % 1.0;
                v.U2[u] = (u * 0.381966 + 0.25) % 1.0;
            }
        }

        // Equal temperament around A4: note 69 gives 440 Hz and note 60 gives about 261.63 Hz.
        double freq = 440.0 * Math.Pow(2, (note - 69) / 12.0);
        v.TargetFreq = freq;
        // glide continues from the previous note's pitch; the very first
        // note starts dead on
        v.Freq = s.Glide > 0.001 && _lastFreq > 0 ? _lastFreq : freq;
        // This is shared across all voices and channels, so glide always runs from the most
        // recently played note, whichever voice played it.
        _lastFreq = freq;

        v.Zone = zone;
        v.Pos = 0;
        // The seed is kept odd, so it is never zero; xorshift stuck at zero would only output -1.
        v.Seed = unchecked((uint)(note * 7919 + _age * 104729)) | 1u;
    }

    private void NoteOff(int ch, int note, InstrumentSettings s)
    {
        foreach (var v in _voices)
        {
            // Voices already releasing are skipped, so a duplicate note-off does not restart
            // anything.
            if (!v.Active || v.Note != note || v.Channel != ch || v.AmpStage == Stage.Release) continue;
            if (IsSampler && s.OneShot) continue; // let the zone play out
            // With the pedal down the key-up is only marked; releasing the pedal in Handle does
            // the actual release.
            if (_sustain) v.Sustained = true;
            else v.ReleaseNow();
        }
    }

    /// <summary>Everything the per-block envelopes need, once.</summary>
    private struct Blk
    {
        public double AInc, FInc, DCoef, RCoef, FdCoef, FrCoef, Sus, Fsus;
        public double A1, A2, A3, MIn, MBp, MLp, Gain;
        public double Inc1, Inc2, Mix1, Mix2, Noise, Fm;
        public Waveform W1, W2;
    }

    private static class Stage
    {
        public const int Attack = 1, Decay = 2, Sustain = 3, Release = 4;
    }

    /// <summary>
    /// Advance the amplitude and filter envelopes by one frame. Returns
    /// false once the amplitude has died away.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool Envelopes(ref double amp, ref int aSt, ref double flt, ref int fSt, in Blk b)
    {
        bool alive = true;
        switch (aSt)
        {
            case Stage.Attack:
                amp += b.AInc;
                // The attack rises linearly and clamps at full scale before moving into decay.
                if (amp >= 1) { amp = 1; aSt = Stage.Decay; }
                break;
            case Stage.Decay:
                amp = b.Sus + (amp - b.Sus) * b.DCoef;
                // Decay approaches sustain exponentially and snaps to it once within 0.0001. A
                // zero sustain ends the voice right there instead of idling at silence.
                if (amp - b.Sus < 0.0001) { amp = b.Sus; aSt = Stage.Sustain;
                    if (b.Sus < 0.0001) alive = false; }
                break;
            case Stage.Release:
                amp *= b.RCoef;
                // 0.0001 is about -80 dB, where a releasing voice counts as finished and is freed.
                if (amp < 0.0001) alive = false;
                break;
        }
        switch (fSt)
        {
            case Stage.Attack:
                flt += b.FInc;
                if (flt >= 1) { flt = 1; fSt = Stage.Decay; }
                break;
            case Stage.Decay:
                flt = b.Fsus + (flt - b.Fsus) * b.FdCoef;
                // The filter envelope never ends a voice and has no snap to sustain; only the
                // amplitude decides when a voice is done.
                break;
            case Stage.Release:
                flt *= b.FrCoef;
                break;
        }
        return alive;
    }

    /// <summary>
    /// Trapezoidal state-variable filter; the mix coefficients pick the
    /// response from the input, band-pass and low-pass outputs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static double Filter(double x, ref double s1, ref double s2, in Blk b)
    {
        double a = x - s2;
        double bp = b.A1 * s1 + b.A2 * a;
        double lp = s2 + b.A2 * s1 + b.A3 * a;
        // The trapezoidal integrator updates each state to twice the new output minus the old
        // state.
        s1 = 2 * bp - s1;
        s2 = 2 * lp - s2;
        return b.MIn * x + b.MBp * bp + b.MLp * lp;
    }

    private static unsafe bool SynthBlock(Voice v, in Blk b, float* left, float* right, int n)
    {
        double amp = v.Amp, flt = v.Flt, l1 = v.L1, l2 = v.L2, r1 = v.R1, r2 = v.R2;
        double p1 = v.Phase1, p2 = v.Phase2;
        int aSt = v.AmpStage, fSt = v.FltStage;
        uint seed = v.Seed;
        double i1 = b.Inc1, i2 = b.Inc2;
        double x1 = b.Mix1, x2 = b.Mix2, fm = b.Fm, nz = b.Noise, gain = b.Gain;
        bool alive = true;

        for (int i = 0; i < n; i++)
        {
            // When the envelope dies, the rest of the block is skipped and the partly advanced
            // state is saved as it stands.
            if (!Envelopes(ref amp, ref aSt, ref flt, ref fSt, in b)) { alive = false; break; }

            double o2 = Osc(b.W2, p2, i2, ref seed);
            // phase modulation of osc 1 by osc 2
            double o1 = fm > 0 ? Osc(b.W1, Wrap(p1 + fm * o2), i1, ref seed)
                               : Osc(b.W1, p1, i1, ref seed);
            // Phases stay in [0,1) by one subtraction, which assumes the per-sample increment is
            // below 1, that is, pitch below the sample rate.
            p1 += i1; if (p1 >= 1) p1 -= 1;
            p2 += i2; if (p2 >= 1) p2 -= 1;
            // One noise value is shared by both channels, so noise stays centred while the
            // oscillators spread.
            double noise = nz > 0 ? Rand(ref seed) * nz : 0;

            // each oscillator is a little quieter on one side, so the two
            // spread across the stereo image
            double tl = o1 * x1 + o2 * x2 * 0.75 + noise;
            double tr = o1 * x1 * 0.75 + o2 * x2 + noise;
            double g = amp * gain;

            left[i] += (float)(Filter(tl, ref l1, ref l2, in b) * g);
            right[i] += (float)(Filter(tr, ref r1, ref r2, in b) * g);
        }
        v.Amp = amp; v.Flt = flt; v.L1 = l1; v.L2 = l2; v.R1 = r1; v.R2 = r2;
        v.Phase1 = p1; v.Phase2 = p2; v.AmpStage = aSt; v.FltStage = fSt; v.Seed = seed;
        return alive;
    }

    /// <summary>
    /// Up to seven detuned copies of osc 1 through one filter, each panned by
    /// its own left/right gain. Layer phases live in v.U1; each layer's
    /// increment is osc 1's scaled by its ratio.
    /// </summary>
    private static unsafe bool UnisonBlock(Voice v, in Blk b, int uni,
        ReadOnlySpan<double> ratio, ReadOnlySpan<double> uL, ReadOnlySpan<double> uR,
        float* left, float* right, int n)
    {
        double amp = v.Amp, flt = v.Flt, l1 = v.L1, l2 = v.L2, r1 = v.R1, r2 = v.R2;
        double p2 = v.Phase2;
        int aSt = v.AmpStage, fSt = v.FltStage;
        uint seed = v.Seed;
        var u1 = v.U1;
        double i1 = b.Inc1, i2 = b.Inc2;
        double x1 = b.Mix1, x2 = b.Mix2, fm = b.Fm, nz = b.Noise, gain = b.Gain;
        bool alive = true;

        for (int i = 0; i < n; i++)
        {
            if (!Envelopes(ref amp, ref aSt, ref flt, ref fSt, in b)) { alive = false; break; }

            double o2 = Osc(b.W2, p2, i2, ref seed);
            p2 += i2; if (p2 >= 1) p2 -= 1;

            double sl = 0, sr = 0;
            for (int u = 0; u < uni; u++)
            {
                // Each layer's increment is recomputed every frame, so ratio may change between
                // blocks without restarting phases.
                double inc = i1 * ratio[u];
                double ph = u1[u];
                double o1 = fm > 0 ? Osc(b.W1, Wrap(ph + fm * o2), inc, ref seed)
                                   : Osc(b.W1, ph, inc, ref seed);
                sl += o1 * uL[u];
                sr += o1 * uR[u];
                ph += inc;
                u1[u] = ph >= 1 ? ph - 1 : ph;
            }

            double noise = nz > 0 ? Rand(ref seed) * nz : 0;
            // Osc 2 and noise skip the unison pan gains and go equally into both channels.
            double o2m = o2 * x2 + noise;
            double g = amp * gain;
            left[i] += (float)(Filter(sl * x1 + o2m, ref l1, ref l2, in b) * g);
            right[i] += (float)(Filter(sr * x1 + o2m, ref r1, ref r2, in b) * g);
        }
        v.Amp = amp; v.Flt = flt; v.L1 = l1; v.L2 = l2; v.R1 = r1; v.R2 = r2;
        v.Phase2 = p2; v.AmpStage = aSt; v.FltStage = fSt; v.Seed = seed;
        return alive;
    }

    private static unsafe bool SamplerBlock(Voice v, in Blk b, SampleZone z,
        double rate, bool mono, bool loop, float* left, float* right, int n)
    {
        double amp = v.Amp, flt = v.Flt, l1 = v.L1, l2 = v.L2, r1 = v.R1, r2 = v.R2;
        double pos = v.Pos, gain = b.Gain;
        int aSt = v.AmpStage, fSt = v.FltStage;
        // Mono zones have no R array, so the left data stands in for the right.
        float[] L = z.L, R = z.R ?? z.L;
        int end = z.Length;
        bool alive = true;

        for (int i = 0; i < n; i++)
        {
            if (!Envelopes(ref amp, ref aSt, ref flt, ref fSt, in b)) { alive = false; break; }

            // Interpolation reads k+1, so playback stops or wraps one frame before the end. A loop
            // needs more than two frames, otherwise the wrap could go negative.
            if (pos >= end - 1)
            {
                // The loop jumps back by end-1 frames, keeping the fractional overshoot so the
                // pitch stays steady.
                if (loop && end > 2) pos -= end - 1;
                else { alive = false; break; }
            }
            int k = (int)pos;
            double frac = pos - k;
            double sl = L[k] + (L[k + 1] - L[k]) * frac;
            pos += rate;

            double g = amp * gain;
            double yl = Filter(sl, ref l1, ref l2, in b);
            left[i] += (float)(yl * g);
            // A mono zone feeds one filtered sample to both sides, which also leaves the right
            // filter state unused.
            if (mono) right[i] += (float)(yl * g);
            else
            {
                double sr = R[k] + (R[k + 1] - R[k]) * frac;
                right[i] += (float)(Filter(sr, ref r1, ref r2, in b) * g);
            }
        }
        v.Amp = amp; v.Flt = flt; v.L1 = l1; v.L2 = l2; v.R1 = r1; v.R2 = r2;
        v.Pos = pos; v.AmpStage = aSt; v.FltStage = fSt;
        return alive;
    }

    /// <summary>
    /// Add this instrument's voices into the block (doesn't clear first, so
    /// rooms can mix several into one buffer).
    /// </summary>
    public unsafe void Render(float* left, float* right, int frames)
    {
        // grow-only scratch, so the callback path stays allocation-free
        if (_ownL.Length < frames)
        {
            _ownL = new float[frames];
            _ownR = new float[frames];
        }
        // Only the first `frames` entries are cleared; the buffer can be longer from an earlier,
        // bigger block.
        Array.Clear(_ownL, 0, frames);
        Array.Clear(_ownR, 0, frames);
        fixed (float* ownL = _ownL, ownR = _ownR)
        {
            RenderOwn(ownL, ownR, frames);
            for (int i = 0; i < frames; i++)
            {
                left[i] += ownL[i];
                right[i] += ownR[i];
            }
        }
    }

    private static void Span4(ref double a, ref double b, ref double c, ref double d, double half)
    {
        a -= half; b -= half; c -= half; d -= half;
    }

    /// <summary>Write one damped sample into reverb line q.</summary>
    private void WriteLine(int q, double x, double damp)
    {
        // A one-pole low-pass before the write: damp 0 passes the input through, and values near 1
        // darken the feedback.
        _rvDamp[q] += (x - _rvDamp[q]) * (1 - damp);
        _rvLine[q][_rvPos[q]] = (float)_rvDamp[q];
        if (++_rvPos[q] >= _rvLen[q]) _rvPos[q] = 0;
    }

    private static double Allpass(float[] buf, ref int pos, double x, double g)
    {
        double delayed = buf[pos];
        // Schroeder allpass: output = delayed - g*x, and x + g*y is stored, so the magnitude
        // response stays flat.
        double y = delayed - g * x;
        buf[pos] = (float)(x + g * y);
        if (++pos >= buf.Length) pos = 0;
        return y;
    }

    /// <summary>Linearly interpolated read from a circular buffer.</summary>
    private static double ReadFrac(float[] buf, double at, int len)
    {
        while (at < 0) at += len;
        int i0 = (int)at;
        double frac = at - i0;
        int i1 = i0 + 1;
        if (i1 >= len) i1 -= len;
        if (i0 >= len) i0 -= len;
        return buf[i0] + (buf[i1] - buf[i0]) * frac;
    }

    private static double Wrap(double t) => t - Math.Floor(t);

    /// <summary>Sine of a phase in cycles, by a folded Taylor series.</summary>
    private static double FastSin(double t)
    {
        t -= Math.Floor(t);
        double x = t < 0.5 ? t : t - 1;
        // The phase is folded into [-0.25, 0.25] cycles, where the series up to r^7 stays
        // accurate.
        if (x > 0.25) x = 0.5 - x;
        else if (x < -0.25) x = -0.5 - x;
        double r = 2 * Math.PI * x;
        double r2 = r * r;
        return r * (1 - r2 / 6 * (1 - r2 / 20 * (1 - r2 / 42)));
    }

    /// <summary>One-pole coefficient that falls by about 40 dB over the given time.</summary>
    private static double Coef(double seconds, double sr) =>
        Math.Exp(-4.6 / Math.Max(1, seconds * sr));

    private static double SoftClip(double x)
    {
        if (x > 3) return 1;
        if (x < -3) return -1;
        double x2 = x * x;
        // A rational tanh approximation that reaches exactly ±1 at ±3, matching the clamps above.
        return x * (27 + x2) / (27 + 9 * x2);
    }

    private static double PolyBlep(double t, double dt)
    {
        // Each branch subtracts a polynomial residual across the one-sample step at the wrap,
        // which softens aliasing on saw and square edges.
        if (dt <= 0) return 0;
        if (t < dt)
        {
            t /= dt;
            return t + t - t * t - 1;
        }
        if (t > 1 - dt)
        {
            t = (t - 1) / dt;
            return t * t + t + t + 1;
        }
        return 0;
    }

    /// <summary>Xorshift noise in -1..1.</summary>
    private static double Rand(ref uint seed)
    {
        seed ^= seed << 13;
        seed ^= seed >> 17;
        seed ^= seed << 5;
        // The uint is mapped from 0..4294967295 to -1..1.
        return seed / 4294967295.0 * 2 - 1;
    }

    private static double Osc(Waveform w, double t, double dt, ref uint seed)
    {
        switch (w)
        {
            case Waveform.Saw:
                return 2 * t - 1 - PolyBlep(t, dt);
            case Waveform.Square:
                return (t < 0.5 ? 1 : -1) + PolyBlep(t, dt)
                       - PolyBlep(t + 0.5 >= 1 ? t - 0.5 : t + 0.5, dt);
            case Waveform.Triangle:
                return 4 * Math.Abs(t - 0.5) - 1;
            case Waveform.Sine:
                return FastSin(t);
            default:
                // Any other waveform value falls through to noise.
                return Rand(ref seed);
        }
    }

    private sealed class Voice
    {
        public const int MaxUnison = 7;
        public bool Active, Sustained;
        public int Note, Channel;
        public double Vel;
        public long Age;
        public double Phase1, Phase2, Freq, TargetFreq;
        public int AmpStage, FltStage;
        public double Amp, Flt, L1, L2, R1, R2;
        public SampleZone? Zone;
        public double Pos;
        public uint Seed = 1u;
        public readonly double[] U1 = new double[MaxUnison];
        public readonly double[] U2 = new double[MaxUnison];

        public void ReleaseNow()
        {
            AmpStage = Stage.Release;
            FltStage = Stage.Release;
        }
    }
}
