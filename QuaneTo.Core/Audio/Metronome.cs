/*
 * Turns clock ticks, counted at 24 per beat, into a click, a kick or a tempo-stretched loop.
 * OnTick only decides what should sound: it queues hit kinds or raises loop flags. Render drains
 * that queue into a pool of 16 voices, synthesizes each voice frame by frame and adds the result
 * into the caller's buffers. The concurrent queue and volatile fields carry the hand-off between
 * the two methods. Prepare sets the sample rate that every envelope time is measured against;
 * until it is called, 48000 is assumed.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace QuaneTo.Core.Audio
{
    /// <summary>Programmed tempo sound for the shared clock: none, a soft ticking
    /// metronome, a four-on-the-floor beat, or a loop stretched to the session
    /// tempo. Procedural, so it needs no assets; <see cref="SetLoop"/> swaps in
    /// decoded audio for the loop mode.</summary>
    public sealed class Metronome : IAudioSource
    {
        /// <summary>
        /// The modes offered for selection; Beat is not listed, though OnTick treats it like Kick.
        /// </summary>
        public static readonly TempoSound[] Choices =
        {
            TempoSound.Silent, TempoSound.Click, TempoSound.Kick, TempoSound.Loop,
        };

        /// <summary>
        /// A hit that finds all 16 slots busy is discarded in Render.
        /// </summary>
        private const int MaxHits = 16;

        private enum Kind : byte { None, Click, ClickAccent, Kick, Snare, Hat }

        /// <summary>
        /// One sounding voice: Pos counts frames since onset, Phase accumulates the kick's sweeping
        /// sine, and Prev holds the hat's last noise value. K set to None marks the slot free.
        /// </summary>
        private struct Hit
        {
            public Kind K;
            public int Pos;
            public double Phase;
            public float Prev;
        }

        private readonly Hit[] _hits = new Hit[MaxHits];
        private readonly ConcurrentQueue<Kind> _queue = new ConcurrentQueue<Kind>();
        private double _sr = 48000;
        /// <summary>
        /// Xorshift state; it must stay nonzero, because a zero state only ever yields zero.
        /// </summary>
        private uint _noise = 0x9E3779B9;

        private volatile float _volume = 0.8f;
        public TempoSound Sound { get => _sound; set => _sound = value; }
        /// <summary>
        /// Checked only for Click and Kick/Beat; starting the loop ignores it.
        /// </summary>
        public bool Muted { get; set; }

        /// <summary>0..1.</summary>
        public float Volume { get => _volume; set => _volume = System.Math.Clamp(value, 0f, 1f); }
        private volatile float _bpm = 120f;
        private volatile float _loopBpm = 120f;
        private volatile TempoSound _sound;
        private volatile DecodedAudio _loop;
        /// <summary>
        /// Raised by OnTick on a downbeat and cleared by SetLoop or OnClockStopped; _loopRestart
        /// tells RenderLoop to rewind to frame 0.
        /// </summary>
        private volatile bool _loopPlaying;
        private volatile bool _loopRestart;
        private double _loopPos;

        /// <summary>Use this for <see cref="TempoSound.Loop"/>: the loop plays,
        /// stretched from its own BPM to the session tempo, starting on the
        /// session's downbeat. Pass null to clear.</summary>
        public void SetLoop(DecodedAudio audio, double loopBpm)
        {
            // Stops the current loop so that OnTick starts the new one on the next downbeat.
            _loopPlaying = false;
            _loop = audio;
            // A non-positive BPM falls back to 120, keeping the stretch ratio in RenderLoop
            // finite.
            _loopBpm = (float)(loopBpm > 0 ? loopBpm : 120);
        }

        public bool HasLoop => _loop != null;

        public double LoopBpm
        {
            get => _loopBpm;
            set => _loopBpm = (float)(value > 0 ? value : 120);
        }

        public void Prepare(double sampleRate) =>
            _sr = sampleRate > 0 ? sampleRate : 48000;

        public void OnTick(long tick, double bpm)
        {
            if (tick < 0) return;
            _bpm = (float)bpm;
            // For tick 96, sub = 0 and beat = 4 % 4 = 0, a downbeat; tick 120 gives beat 1.
            int sub = (int)(tick % 24);
            int beat = (int)(tick / 24 % 4);

            switch (_sound)
            {
                case TempoSound.Click:
                    // Beat 0 gets the higher, louder accent click.
                    if (sub == 0 && !Muted) _queue.Enqueue(beat == 0 ? Kind.ClickAccent : Kind.Click);
                    break;
                case TempoSound.Kick:
                case TempoSound.Beat:
                    if (sub == 0 && !Muted) _queue.Enqueue(Kind.Kick);
                    break;
                case TempoSound.Loop:
                    // The loop starts only on a bar's first beat; while it plays, later downbeats
                    // leave its position alone.
                    if (sub == 0 && beat == 0 && !_loopPlaying && _loop != null)
                    {
                        _loopRestart = true;
                        _loopPlaying = true;
                    }
                    break;
            }
        }

        public void OnClockStopped()
        {
            _loopPlaying = false;
            // Clearing the queue keeps a restarted clock from replaying hits queued before the
            // stop; sounding voices still ring out.
            _queue.Clear();
        }

        public unsafe void Render(float* left, float* right, int frames)
        {
            // Read once so the whole buffer uses one mode even if Sound changes mid-call.
            var sound = _sound;
            while (_queue.Count > 4) _queue.TryDequeue(out _); // drop a stalled backlog

            // At most four kinds survive the trim above. Hits arriving in Loop or Silent mode are
            // dropped.
            while (_queue.TryDequeue(out var kind))
            {
                if (sound == TempoSound.Loop || sound == TempoSound.Silent) continue;
                for (int i = 0; i < MaxHits; i++)
                {
                    if (_hits[i].K == Kind.None)
                    {
                        _hits[i] = new Hit { K = kind };
                        break;
                    }
                }
            }

            float vol = _volume;
            // Silence or zero volume frees every voice and skips the loop, whose position is kept.
            if (sound == TempoSound.Silent || vol <= 0)
            {
                for (int i = 0; i < MaxHits; i++) _hits[i].K = Kind.None;
                return;
            }

            double sr = _sr;
            for (int i = 0; i < MaxHits; i++)
            {
                ref var hit = ref _hits[i];
                if (hit.K == Kind.None) continue;
                // Output is added with +=, so the caller must zero or pre-fill the buffers.
                for (int f = 0; f < frames; f++)
                {
                    double t = hit.Pos++ / sr;
                    float s = Sample(ref hit, t, sr);
                    // Sample has ended the voice, so the rest of the buffer is skipped.
                    if (hit.K == Kind.None) break;
                    // ~1.5 ms attack ramp to soften the onset.
                    if (t < 0.0015) s *= (float)(t / 0.0015);
                    // At 48000 Hz the ramp above covers the first 72 frames; both channels get the
                    // same mono sample.
                    left[f] += s * vol;
                    right[f] += s * vol;
                }
            }

            if (sound == TempoSound.Loop) RenderLoop(left, right, frames, vol);
        }

        /// <summary>
        /// Returns one sample at age t, ending the voice once t passes 50 ms for clicks, 500 ms for
        /// the kick, 250 ms for the snare or 80 ms for the hat.
        /// </summary>
        private float Sample(ref Hit hit, double t, double sr)
        {
            switch (hit.K)
            {
                case Kind.Click:
                case Kind.ClickAccent:
                    if (t > 0.05) { hit.K = Kind.None; return 0; }
                    double f = hit.K == Kind.ClickAccent ? 2500 : 1600;
                    return (float)(System.Math.Sin(System.Math.PI * 2 * f * t)
                        * System.Math.Exp(-t / 0.008)
                        * (hit.K == Kind.ClickAccent ? 0.6 : 0.45));

                case Kind.Kick: // pitch-dropped sine: the whole thud
                    if (t > 0.5) { hit.K = Kind.None; return 0; }
                    // Pitch falls from 158 Hz (48 + 110) toward 48 Hz with a 35 ms time constant.
                    double freq = 48 + 110 * System.Math.Exp(-t / 0.035);
                    // Because the frequency keeps changing, phase is summed per frame rather than
                    // taken from sin(2πft).
                    hit.Phase += System.Math.PI * 2 * freq / sr;
                    return (float)(System.Math.Sin(hit.Phase)
                        * System.Math.Exp(-t / 0.17) * 0.7);

                case Kind.Snare:
                    if (t > 0.25) { hit.K = Kind.None; return 0; }
                    double body = System.Math.Sin(System.Math.PI * 2 * 185 * t)
                        * System.Math.Exp(-t / 0.045) * 0.35;
                    return (float)(body + Noise() * System.Math.Exp(-t / 0.07) * 0.4);

                case Kind.Hat:
                    if (t > 0.08) { hit.K = Kind.None; return 0; }
                    float n = Noise();
                    // High-passed by differencing.
                    float hp = n - hit.Prev;
                    hit.Prev = n;
                    return (float)(hp * System.Math.Exp(-t / 0.018) * 0.18);
            }
            return 0;
        }

        private float Noise()
        {
            uint x = _noise;
            // Xorshift step with shifts 13, 17 and 5, then scaled from the unsigned range onto
            // -1..1.
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            _noise = x;
            return x / (float)uint.MaxValue * 2f - 1f;
        }


        private unsafe void RenderLoop(float* left, float* right, int frames, float vol)
        {
            var audio = _loop;
            // Interpolation reads frame i+1, so a loop needs at least two frames.
            if (audio == null || !_loopPlaying || audio.L.Length < 2) return;
            if (_loopRestart) { _loopPos = 0; _loopRestart = false; }

            // Stretch from the loop's own BPM while resampling to the session rate.
            double step = _bpm / _loopBpm * audio.Rate / _sr;
            var left0 = audio.L;
            // A loop with no right channel feeds its left data to both sides.
            var right0 = audio.R ?? audio.L;
            int last = left0.Length - 1;
            double pos = _loopPos;

            for (int f = 0; f < frames; f++)
            {
                int i = (int)pos;
                float frac = (float)(pos - i);
                float l = left0[i] + (left0[i + 1] - left0[i]) * frac;
                float r = right0[i] + (right0[i + 1] - right0[i]) * frac;
                left[f] += l * vol;
                right[f] += r * vol;
                pos += step;
                // Subtracting last instead of resetting to 0 keeps the fractional overshoot, so
                // the rate stays even across the wrap.
                if (pos >= last) pos -= last; // seamless wrap
            }
            // Saved so the next buffer continues where this one stopped.
            _loopPos = pos;
        }
    }
}
