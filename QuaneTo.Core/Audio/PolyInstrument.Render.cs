/*
 * Renders one block of a polyphonic synth or sampler into the caller's buffers. Queued events come
 * first. Each active voice then runs in short sub-blocks that share one set of LFO, glide, filter
 * and gain values, and the whole block goes through echo, chorus, reverb, pan and soft clip.
 * Silent voices are switched off, and the active count and peak are stored.
 */
using System;

namespace QuaneTo.Core.Audio;

public sealed partial class PolyInstrument
{
    /// <summary>
    /// The render proper: applies the queued MIDI, runs every voice in sub-blocks of 16 frames
    /// (envelope, filter and pitch settings are worked out once per sub-block), then echo,
    /// chorus, reverb, pan and the soft clip over the whole block.
    /// </summary>
    private unsafe void RenderOwn(float* left, float* right, int frames)
    {
        var s = _s;
        while (_events.TryDequeue(out var e)) Handle(e, s);
        double sr = _sr;

        // unison layers: detune spread evenly over ±UnisonSpread cents, panned left to right
        int uni = Math.Clamp(s.Unison, 1, Voice.MaxUnison);
        Span<double> ratio = stackalloc double[Voice.MaxUnison], uL = stackalloc double[Voice.MaxUnison], uR = stackalloc double[Voice.MaxUnison];
        for (int u = 0; u < uni; u++)
        {
            // With uni = 3 and UnisonSpread 10, the layers sit at −10, 0 and +10 cents. The
            // √(2/uni) factor keeps their summed pan power equal to one centred layer, and uni = 1
            // gives a gain of 1 on each side.
            double at = uni == 1 ? 0.5 : u / (double)(uni - 1);
            ratio[u] = Math.Pow(2, s.UnisonSpread * (2 * at - 1) / 1200);
            uL[u] = Math.Cos(at * Math.PI / 2) * Math.Sqrt(2.0 / uni);
            uR[u] = Math.Sin(at * Math.PI / 2) * Math.Sqrt(2.0 / uni);
        }

        var b = new Blk
        {
            Sus = Math.Clamp(s.Sustain, 0, 1), Fsus = Math.Clamp(s.FilterSustain, 0, 1),
            Mix1 = 1 - s.OscMix, Mix2 = s.OscMix, Noise = s.Noise, Fm = s.FmAmount,
            W1 = s.Wave1, W2 = s.Wave2,
        };
        double res = _resCc >= 0 ? _resCc / 127.0 : Math.Clamp(s.Resonance, 0, 1);
        // Resonance sets the damping: 0 gives k = 2, with no peak, and 1 gives 0.04, a sharp ring.
        // A resonance CC, once set, overrides the setting.
        double k = 2 - 1.96 * res;
        // response mix over input, band and low outputs: 0 low-pass, 1 high-pass, 2 band-pass
        (b.MIn, b.MBp, b.MLp) = s.FilterMode switch { 1 => (1.0, -k, -1.0), 2 => (0.0, k, 0.0), _ => (0.0, 0.0, 1.0) };
        // The cutoff CC is centred on 64 at 16 steps per octave: 0 lowers the cutoff 4 octaves,
        // and 127 raises it about 3.9.
        double ccOct = _cutoffCc >= 0 ? (_cutoffCc - 64) / 16.0 : 0;
        double headroom = IsSampler ? 0.5 : 0.3;
        double level = s.Volume * _vol * _expr * headroom;
        int active = 0;

        for (int off = 0; off < frames; off += SubBlock)
        {
            // The last piece may be short: 100 frames run as six sub-blocks of 16 and one of 4.
            int n = Math.Min(SubBlock, frames - off);
            double sub = n;
            b.AInc = 1 / Math.Max(1, s.Attack * sr); b.FInc = 1 / Math.Max(1, s.FilterAttack * sr);
            b.DCoef = Coef(s.Decay, sr); b.RCoef = Coef(s.Release, sr);
            b.FdCoef = Coef(s.FilterDecay, sr); b.FrCoef = Coef(s.FilterRelease, sr);

            double lfo = FastSin(_lfoPhase);
            _lfoPhase = Wrap(_lfoPhase + s.LfoRate * sub / sr);
            // pitch bend ±2 semitones; vibrato depth rides the mod wheel, LfoToPitch is always on
            double semis = _bend * 2 + lfo * (s.Vibrato * _mod + s.LfoToPitch);
            double trem = 1 - s.LfoToAmp * (0.5 + 0.5 * lfo);
            // This is the factor by which the gap to the target pitch shrinks over one sub-block;
            // 0 makes a voice jump straight to its target.
            double glide = s.Glide > 0.001 ? Math.Pow(Coef(s.Glide, sr), sub) : 0;
            float* l = left + off, r = right + off;

            foreach (var v in _voices)
            {
                if (!v.Active) continue;
                v.Freq = v.TargetFreq + (v.Freq - v.TargetFreq) * glide;
                double f = v.Freq * Math.Pow(2, semis / 12);

                // Octaves are added to Cutoff here. KeyTrack 1 adds one per octave above middle C,
                // so note 72 adds 1. The filter envelope adds FilterEnv × 6 × its level, and the
                // LFO and cutoff CC add theirs.
                double oct = s.KeyTrack * (v.Note - 60) / 12.0 + s.FilterEnv * 6 * v.Flt
                           + s.VelToFilter * 3 * (v.Vel - 1) + s.LfoToFilter * lfo + ccOct;
                double fc = Math.Clamp(s.Cutoff * Math.Pow(2, oct), 20, sr * 0.45);
                double g = Math.Tan(Math.PI * fc / sr);
                b.A1 = 1 / (1 + g * (g + k)); b.A2 = g * b.A1; b.A3 = g * b.A2;
                b.Gain = level * trem * (1 - s.VelToAmp * (1 - v.Vel));

                bool alive;
                if (IsSampler)
                {
                    var z = v.Zone;
                    // The step is zone rate over output rate, times pitch over root. For example,
                    // a 44100 Hz zone played at its root on a 48000 Hz output steps 0.919 frames
                    // per frame.
                    double rootHz = 440.0 * Math.Pow(2, ((z?.Root ?? 60) - 69) / 12.0);
                    alive = z != null && SamplerBlock(v, in b, z, z.Rate / sr * f / rootHz, z.R == null, s.Loop, l, r, n);
                }
                else
                {
                    // Detune is split evenly: 20 cents sets oscillator 1 ten cents flat and
                    // oscillator 2 ten cents sharp.
                    double detune = Math.Pow(2, s.Detune / 2400);
                    b.Inc1 = Math.Min(0.45, f / detune / sr);
                    b.Inc2 = Math.Min(0.45, f * detune * Math.Pow(2, s.Osc2Semitones / 12.0) / sr);
                    alive = uni > 1 ? UnisonBlock(v, in b, uni, ratio, uL, uR, l, r, n) : SynthBlock(v, in b, l, r, n);
                }
                if (!alive) v.Active = false;
            }
        }
        foreach (var v in _voices) if (v.Active) active++;
        _activeVoices = active;

        Effects(s, left, right, frames);
    }

    private unsafe void Effects(InstrumentSettings s, float* left, float* right, int frames)
    {
        double sr = _sr;
        if (s.EchoMix > 0)
        {
            int len = _echoL.Length;
            // The delay is in frames and kept inside the buffer: 0.25 s at 48000 Hz is 12000.
            int d = Math.Clamp((int)(s.EchoTime * sr), 1, len - 1);
            double fb = Math.Clamp(s.EchoFeedback, 0, 0.95), mix = s.EchoMix;
            for (int i = 0; i < frames; i++)
            {
                int at = _echoPos - d; if (at < 0) at += len;
                float el = _echoL[at], er = _echoR[at];
                // The line stores input plus fed-back echo, so each repeat comes back fb times
                // quieter.
                _echoL[_echoPos] = (float)(left[i] + el * fb);
                _echoR[_echoPos] = (float)(right[i] + er * fb);
                if (++_echoPos >= len) _echoPos = 0;
                left[i] += (float)(el * mix);
                right[i] += (float)(er * mix);
            }
        }
        if (s.ChorusMix > 0)
        {
            int len = _chL.Length;
            // two taps swept 5..25 ms by a slow LFO, a quarter cycle apart between the sides
            double ms = sr / 1000, mix = s.ChorusMix;
            for (int i = 0; i < frames; i++)
            {
                _chL[_chPos] = left[i]; _chR[_chPos] = right[i];
                double dl = (15 + 10 * FastSin(_chPhase)) * ms, dr = (15 + 10 * FastSin(_chPhase + 0.25)) * ms;
                double wl = ReadFrac(_chL, _chPos - dl, len), wr = ReadFrac(_chR, _chPos - dr, len);
                if (++_chPos >= len) _chPos = 0;
                _chPhase = Wrap(_chPhase + 0.8 / sr);
                // The dry signal falls to half at full mix while the swept tap comes in at full
                // level.
                left[i] = (float)(left[i] * (1 - 0.5 * mix) + wl * mix);
                right[i] = (float)(right[i] * (1 - 0.5 * mix) + wr * mix);
            }
        }
        if (s.ReverbMix > 0)
        {
            double size = Math.Clamp(s.ReverbSize, 0, 1);
            for (int q = 0; q < 4; q++)
            {
                // ReverbSize sets each line to 45–100 % of its buffer. A position past a shortened
                // line restarts at 0.
                _rvLen[q] = Math.Max(16, (int)((_rvLine[q].Length - 2) * (0.45 + 0.55 * size)));
                if (_rvPos[q] >= _rvLen[q]) _rvPos[q] = 0;
            }
            double fb = 0.7 + 0.27 * size, damp = 0.25 + 0.25 * size, mix = s.ReverbMix;
            for (int i = 0; i < frames; i++)
            {
                // Both channels are summed at a quarter each into one diffused input that feeds
                // all four lines.
                double x = Allpass(_ap1, ref _ap1Pos, (left[i] + right[i]) * 0.25, 0.5);
                x = Allpass(_ap2, ref _ap2Pos, x, 0.5);
                double a = _rvLine[0][_rvPos[0]], c = _rvLine[1][_rvPos[1]];
                double bb = _rvLine[2][_rvPos[2]], d = _rvLine[3][_rvPos[3]];
                left[i] += (float)((a + c) * mix);
                right[i] += (float)((bb + d) * mix);
                // Householder feedback matrix: every line feeds every other, energy preserved
                Span4(ref a, ref bb, ref c, ref d, (a + bb + c + d) * 0.5);
                WriteLine(0, x + a * fb, damp); WriteLine(1, x + c * fb, damp);
                WriteLine(2, x + bb * fb, damp); WriteLine(3, x + d * fb, damp);
            }
        }

        // CC10 pan, equal power, unity at the centre
        double pl = Math.Cos(_pan * Math.PI / 2) * Math.Sqrt(2), pr = Math.Sin(_pan * Math.PI / 2) * Math.Sqrt(2);
        float peak = _peak;
        // The peak only rises here, so it holds the loudest clipped sample since _peak was last
        // set lower.
        for (int i = 0; i < frames; i++)
        {
            float lo = (float)SoftClip(left[i] * pl), ro = (float)SoftClip(right[i] * pr);
            left[i] = lo; right[i] = ro;
            float m = Math.Max(Math.Abs(lo), Math.Abs(ro));
            if (m > peak) peak = m;
        }
        _peak = peak;
    }
}
