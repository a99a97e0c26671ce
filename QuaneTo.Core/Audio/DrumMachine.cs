/*
 * Defines the drum machine's settings, four built-in kits and a synth that turns note hits into
 * summed stereo audio. Hits come in as MIDI bytes through Send or as direct calls to Hit. Both
 * paths debounce per note and push (note, velocity) pairs into a lock-free queue. At the start of
 * each block, Render drains that queue, maps each note to the nearest pad and restarts that pad's
 * voice, then adds every active voice's samples into the left and right buffers. Settings are
 * cloned on the way in and read once per block, so one block never mixes two kits.
 */
using QuaneTo.Core.Midi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaneTo.Core;

namespace QuaneTo.Core.Audio;

/// <summary>
/// Pads defaults to the 808 kit, so a new instance has sound without a kit being chosen.
/// </summary>
public sealed class DrumSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// This is zero-based channel 9, which is channel 10 in General MIDI numbering, the standard
    /// percussion channel.
    /// </summary>
    public const int Channel = 9;

    /// <summary>One of Kits.Names (the machine's own drum bank).</summary>
    public string Kit { get; set; } = "Analog 808";
    public double Volume { get; set; } = 0.8;
    public List<DrumPad> Pads { get; set; } = Kits.Analog808();

    /// <summary>
    /// Each pad is cloned into a new list, so changes to the copy's pad list leave this object's
    /// list alone.
    /// </summary>
    public DrumSettings Clone()
        => new() { Enabled = Enabled, Kit = Kit, Volume = Volume,
                   Pads = Pads.Select(p => p.Clone()).ToList() };

    /// <summary>
    /// Matches the note exactly and returns null when no pad has it, whereas the renderer picks the
    /// nearest pad.
    /// </summary>
    public DrumPad? Pad(int note) => Pads.FirstOrDefault(p => p.Note == note);

    /// <summary>
    /// The drum machine's own kits — tonal "drum synthesis" flavours, separate from
    /// the FluidSynth GM drum bank. Orthogonal levers per piece so any kit can be
    /// fully tweaked afterwards.
    /// </summary>
    public static class Kits
    {
        /// <summary>
        /// Builds one pad per Layout entry, in Layout order, asking f for the tune, decay, tone and
        /// level of that entry's kind. Every kit therefore has the same twelve notes and differs
        /// only in these four numbers.
        /// </summary>
        private static List<DrumPad> Make(Func<DrumKind, (double tune, double decay, double tone, double level)> f)
            => Layout.Select(l =>
            {
                var (tn, d, t, lv) = f(l.kind);
                return new DrumPad { Note = l.note, Kind = l.kind, Name = l.name,
                                     Tune = tn, Decay = d, Tone = t, Level = lv };
            }).ToList();

        /// <summary>Modern, punchy default.</summary>
        public static List<DrumPad> Analog808() => Make(k => k switch
        {
            DrumKind.Kick => (0.0, 1.6, 0.3, 0.95),
            DrumKind.Snare => (0.0, 1.0, 0.45, 0.75),
            DrumKind.ClosedHat or DrumKind.OpenHat => (0.0, 1.0, 0.6, 0.5),
            DrumKind.Clap => (0.0, 1.0, 0.5, 0.7),
            _ => (0.0, 1.0, 0.5, 0.65),
        });

        /// <summary>Retro compact kit: punchier body, tighter top.</summary>
        public static List<DrumPad> Analog909() => Make(k => k switch
        {
            DrumKind.Kick => (2.0, 0.8, 0.75, 0.95),
            DrumKind.Snare => (2.0, 0.9, 0.8, 0.8),
            DrumKind.ClosedHat or DrumKind.OpenHat => (0.0, 0.9, 0.85, 0.55),
            DrumKind.Clap => (0.0, 1.1, 0.7, 0.75),
            _ => (1.0, 0.9, 0.7, 0.65),
        });

        /// <summary>Mellow & round: low, long, dark.</summary>
        public static List<DrumPad> Soft() => Make(k => k switch
        {
            DrumKind.Kick => (-1.0, 1.2, 0.2, 0.9),
            DrumKind.Snare => (-1.0, 0.8, 0.2, 0.55),
            DrumKind.Clap => (0.0, 0.9, 0.25, 0.55),
            DrumKind.Rim => (0.0, 0.8, 0.25, 0.5),
            DrumKind.ClosedHat => (0.0, 0.6, 0.2, 0.32),
            DrumKind.OpenHat => (0.0, 0.8, 0.2, 0.3),
            DrumKind.Crash or DrumKind.Ride => (0.0, 0.9, 0.25, 0.4),
            _ => (0.0, 1.0, 0.3, 0.6),
        });

        /// <summary>Tight & dry: short, high, snappy.</summary>
        public static List<DrumPad> Tight() => Make(k => k == DrumKind.Kick
            ? (3.0, 0.5, 0.6, 0.95)
            : (0.0, 0.45, 0.6, 0.7));

        /// <summary>
        /// Any string not listed, including "Analog 808" itself, falls through to the 808 kit.
        /// </summary>
        public static List<DrumPad> ByName(string name) => name switch
        {
            "Analog 909" => Analog909(),
            "Tight & dry" => Tight(),
            "Soft & smooth" => Soft(),
            _ => Analog808(),
        };

        public static readonly string[] Names = { "Soft & smooth", "Analog 808", "Analog 909", "Tight & dry" };

        // GM note numbers: kick 36, snare 38, cross stick 37, clap 39, closed hat 42,
        // open hat 46, toms 45/47/50, crash 49, ride 51, cowbell 56.
        private static readonly (int note, DrumKind kind, string name)[] Layout =
        {
            (36, DrumKind.Kick, "Kick"), (37, DrumKind.Rim, "Rim"),
            (38, DrumKind.Snare, "Snare"), (39, DrumKind.Clap, "Clap"),
            (42, DrumKind.ClosedHat, "Closed hat"), (46, DrumKind.OpenHat, "Open hat"),
            (45, DrumKind.LowTom, "Low tom"), (47, DrumKind.MidTom, "Mid tom"),
            (50, DrumKind.HighTom, "High tom"), (49, DrumKind.Crash, "Crash"),
            (51, DrumKind.Ride, "Ride"), (56, DrumKind.Cowbell, "Cowbell"),
        };
    }
}

/// <summary>
/// Fully-synthesized drum kit — no samples, every sound is generated, so it's
/// resident and zero-latency. Receives notes on MIDI channel 9 (note → pad,
/// velocity → level) and renders with its own track level. Do NOT also route a
/// sequencer's drum part to channel 9, or hits will double.
/// </summary>
public sealed partial class DrumMachine : IMidiSink, IAudioSource
{
    /// <summary>
    /// Cloning keeps the caller's later edits away from the audio thread. All voices are created
    /// here, so Render allocates none.
    /// </summary>
    public DrumMachine(DrumSettings settings) { _s = settings.Clone(); for (int i = 0; i < MaxPads; i++) _voices[i] = new Voice(); }

    /// <summary>
    /// Voices are indexed by pad position, so only the first 16 pads can sound. A note that maps to
    /// a later pad is dropped in Render.
    /// </summary>
    private const int MaxPads = 16;
    private volatile DrumSettings _s;

    /// <summary>Test-only: audition hits even when the machine is disabled.</summary>
    public volatile bool ForceOn;

    /// <summary>
    /// Carries hits from the input side to Render. The pair (-1, 0) is the sentinel that silences
    /// all voices.
    /// </summary>
    private readonly ConcurrentQueue<(int note, int vel)> _events = new();
    private readonly Voice[] _voices = new Voice[MaxPads];
    /// <summary>
    /// Holds the time of the last accepted hit for each of the 128 notes, read and written with
    /// Interlocked for the debounce in Hit.
    /// </summary>
    private readonly long[] _lastHit = new long[128];
    private double _sr = 48000;
    /// <summary>
    /// State of the xorshift noise generator, which never reaches zero once it is seeded with a
    /// nonzero value.
    /// </summary>
    private uint _noise = 0x01234567;

    /// <summary>
    /// The setter stores a clone in a volatile field, so Render picks up the new reference at its
    /// next block.
    /// </summary>
    public DrumSettings Settings { get => _s; set => _s = value.Clone(); }
    private bool On => _s.Enabled || ForceOn;

    /// <summary>
    /// Rates of 1000 or below are replaced by 48000, which keeps dt = 1 / _sr finite and sensible.
    /// </summary>
    public void Prepare(double sampleRate) => _sr = sampleRate > 1000 ? sampleRate : 48000;

    // ------------------------------------------------------------------ input

    public void Send(ReadOnlySpan<byte> m)
    {
        if (m.Length < 3 || !On) return;
        int st = m[0];
        if ((st & 0x0F) != DrumSettings.Channel) return;
        // Control change 120 (all sound off) or 123 (all notes off) on the drum channel silences
        // every voice.
        bool allStop = (st & 0xF0) == 0xB0 && (m[1] == 0x78 || m[1] == 0x7B);
        if (allStop) { _events.Enqueue((-1, 0)); return; }
        // Note-off messages and note-ons with velocity zero are ignored, because drum voices end
        // by their own decay.
        if ((st & 0xF0) != 0x90 || m[2] == 0) return;
        Hit(m[1] & 0x7F, m[2] & 0x7F);
    }

    /// <summary>Manual trigger (test panel / song playback) — same queue & debounce as MIDI.</summary>
    public void Hit(int note, int velocity)
    {
        long now = PortableShims.TickCount64;
        // A hit on the same note less than 45 TickCount64 units after the last accepted one is
        // dropped. The queue is also capped at 256 pending events, so bursts of input cannot grow
        // it without bound.
        if (now - Interlocked.Read(ref _lastHit[note & 0x7F]) < 45) return;
        Interlocked.Exchange(ref _lastHit[note & 0x7F], now);
        if (_events.Count < 256) _events.Enqueue((note, velocity));
    }

    // ----------------------------------------------------------------- render

    public unsafe void Render(float* left, float* right, int frames)
    {
        // One snapshot of the settings serves the whole block, even if Settings is replaced
        // meanwhile.
        var s = _s;
        // Events are applied only at the start of the block, so hit timing is quantised to the
        // block length.
        while (_events.TryDequeue(out var ev))
        {
            if (ev.note < 0) { foreach (var o in _voices) o.Active = false; continue; }
            // Events that arrive while the machine is off are drained and thrown away here, so
            // they do not fire later when it is switched on.
            if (!s.Enabled && !ForceOn) continue;   // drained while off: never started
            int idx = PadIndex(s, ev.note);
            if (idx < 0 || idx >= MaxPads) continue;
            var pad = s.Pads[idx];
            var v = _voices[idx];
            // Retriggering a pad restarts its single voice from time zero with fresh phases and
            // filter state, cutting off the tail of the previous hit.
            v.Pad = pad; v.Active = true; v.T = 0;
            v.Phase = v.Phase2 = 0; v.Vel = ev.vel / 127.0;
            v.Bp1 = v.Bp2 = v.Hp = v.Lp = v.Lp2 = 0;
            PortableShims.Clear(v.Ph);
            // Closed hat chokes the open hat (classic triggering).
            if (pad.Kind == DrumKind.ClosedHat)
                foreach (var o in _voices) if (o.Active && o.Pad?.Kind == DrumKind.OpenHat) o.Active = false;
        }

        if (!s.Enabled && !ForceOn) return;
        float trackGain = (float)s.Volume;
        double dt = 1.0 / _sr;

        foreach (var v in _voices)
        {
            if (!v.Active || v.Pad is null) continue;
            var p = v.Pad;
            // Velocity scales the gain between 0.25 and 1.0. Velocity 127 gives 1.0 and velocity
            // 64 gives 0.25 + 0.75 × 0.504 ≈ 0.63, which is then multiplied by pad level and track
            // volume.
            float gain = (float)(p.Level * (0.25 + 0.75 * v.Vel)) * trackGain;
            for (int i = 0; i < frames; i++)
            {
                float x = Sample(v, p, dt);
                // Sample clears Active once the voice passes its length. The loop stops there, and
                // the remaining frames get nothing from this voice.
                if (!v.Active) break;
                // Output is added to the buffers rather than written, so they must arrive cleared
                // or already mixed. The signal is mono and goes to both sides equally.
                left[i] += x * gain;
                right[i] += x * gain;
                v.T += dt;
            }
        }
    }

    /// <summary>
    /// Returns the pad whose note is nearest. Ties go to the earlier pad, because only a strictly
    /// smaller distance replaces the best. For note 41, pad 39 is 2 away and pad 42 is 1 away, so
    /// the closed hat wins. An empty pad list gives -1.
    /// </summary>
    private static int PadIndex(DrumSettings s, int note)
    {
        int best = -1, bestDist = int.MaxValue;
        for (int i = 0; i < s.Pads.Count; i++)
        {
            int d = Math.Abs(s.Pads[i].Note - note);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    private sealed class Voice
    {
        public DrumPad? Pad;
        public bool Active;
        /// <summary>
        /// T counts seconds since the hit. Phase and Phase2 are sine phases in radians.
        /// </summary>
        public double T, Phase, Phase2, Vel;
        public float Bp1, Bp2, Hp, Lp, Lp2;
        /// <summary>
        /// Ph holds square-wave phases counted in cycles, so a fractional part below 0.5 is the
        /// high half of the wave.
        /// </summary>
        public double[] Ph = new double[6];   // partial phases
    }

    // ----------------------------------------------------------------- synth

    // 808 metallic partial ratios (square oscillators, inharmonic).
    private static readonly double[] MetalRatios = { 1.0, 1.304, 1.466, 1.787, 1.932, 2.536 };

    private float Noise()
    {
        // A xorshift32 step with shifts 13, 17 and 5. The division maps the full unsigned range
        // onto roughly -1 to 1.
        uint x = _noise; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _noise = x;
        return x / 2147483648f - 1f;
    }

    private float Sample(Voice v, DrumPad p, double dt)
    {
        double t = v.T;
        // Tune is in semitones: tune 2 gives a multiplier of about 1.122 and tune -1 about 0.944.
        double f0 = Math.Pow(2, p.Tune / 12.0);      // pitch multiplier from tune
        double dec = Math.Clamp(p.Decay, 0.2, 4.0);
        // Every envelope time constant is stretched by the clamped decay, so decay 2 doubles every
        // tail.
        double env(double tau) => Math.Exp(-t / (tau * dec));
        double tone = Math.Clamp(p.Tone, 0, 1);

        switch (p.Kind)
        {
            case DrumKind.Kick:
            {
                // 808 kick: deep sine with steep pitch droop + click burst.
                double len = 0.45 * dec;
                if (t > len * 4) { v.Active = false; return 0; }
                // At t = 0 the pitch is 45 × 3.6 = 162 Hz times f0, falling toward 45 Hz with a 30
                // ms time constant. With decay 1.6, len is 0.72 s and the voice ends after 2.88 s.
                double freq = 45 * f0 * (1 + 2.6 * Math.Exp(-t / 0.030));
                v.Phase += 2 * Math.PI * freq * dt;
                double body = Math.Sin(v.Phase) * Math.Exp(-t / len);
                double click = tone * 0.6 * Noise() * Math.Exp(-t / 0.004);
                // Tanh soft-clips the body plus the click, with more drive as tone rises.
                return (float)Math.Tanh((body + click) * (1.2 + tone));
            }
            case DrumKind.Snare:
            {
                if (t > 0.6 * dec) { v.Active = false; return 0; }
                double f1 = 180 * f0, f2 = 330 * f0;   // inharmonic 808 pair
                v.Phase += 2 * Math.PI * f1 * dt;
                v.Phase2 += 2 * Math.PI * f2 * dt;
                // Raising tone moves weight from the two sine partials to the filtered noise snap.
                double tone1 = (Math.Sin(v.Phase) + 0.5 * Math.Sin(v.Phase2)) * env(0.05) * (1 - tone * 0.6);
                double snap = Band(v, Noise(), 2500 + 4000 * tone, 0.7, highpass: false) * env(0.12) * 1.6;
                return (float)(tone1 * 0.6 + snap);
            }
            case DrumKind.Rim:
            {
                if (t > 0.08 * dec) { v.Active = false; return 0; }
                v.Phase += 2 * Math.PI * 1700 * f0 * dt;
                return (float)(Math.Sin(v.Phase) * env(0.012) * 0.8 + Band(v, Noise(), 3000, 2.0, false) * env(0.006));
            }
            case DrumKind.Clap:
            {
                if (t > 0.5 * dec) { v.Active = false; return 0; }
                // Three micro-bursts then a decaying body — the 808 handclap.
                double burst = t < 0.030 ? Math.Exp(-(t % 0.010) / 0.003) : 0;
                double bodyEnv = t >= 0.02 ? env(0.12) : 0;
                return (float)(Band(v, Noise(), 1100 + 900 * tone * f0, 2.5, false) * (burst + bodyEnv) * 1.4);
            }
            case DrumKind.ClosedHat:
            case DrumKind.OpenHat:
            case DrumKind.Crash:
            case DrumKind.Ride:
            {
                bool open = p.Kind == DrumKind.OpenHat;
                bool crash = p.Kind == DrumKind.Crash;
                bool ride = p.Kind == DrumKind.Ride;
                // Sets the base decay constant for each cymbal kind. The voice stops after six
                // constants, so a closed hat at decay 1 lasts 0.21 s.
                double dclose = p.Kind == DrumKind.ClosedHat ? 0.035 : open ? 0.25 : crash ? 0.9 : 0.6;
                if (t > dclose * dec * 6) { v.Active = false; return 0; }
                double baseF = (ride ? 300 : 410) * f0;
                double metal = 0;
                for (int i = 0; i < 6; i++)
                {
                    v.Ph[i] += baseF * MetalRatios[i] * dt;
                    metal += v.Ph[i] % 1 < 0.5 ? 1 : -1;   // square
                }
                metal /= 6;
                double src = crash ? 0.55 * metal + 0.45 * Noise() : metal * 0.8 + 0.2 * Noise();
                // A one-pole low-pass with coefficient 0.12. Subtracting it from the source leaves
                // the high-frequency part that carries the metallic sound.
                v.Lp += (float)((src - v.Lp) * 0.12);
                double hp = src - v.Lp;
                double bright = Band(v, (float)hp, 7000 + 5000 * tone, 0.8, highpass: true);
                float x = (float)((hp * (0.4 + 0.4 * tone) + bright * 0.6) * env(dclose) * (ride ? 0.6 : 0.8));
                return x;
            }
            case DrumKind.LowTom:
            case DrumKind.MidTom:
            case DrumKind.HighTom:
            {
                double baseF = p.Kind == DrumKind.LowTom ? 90 : p.Kind == DrumKind.MidTom ? 130 : 180;
                if (t > 0.5 * dec * 3) { v.Active = false; return 0; }
                // Pitch starts at 1.5 times the base and settles with a 50 ms constant. At decay 1
                // the voice stops after 1.5 s.
                double f = baseF * f0 * (1 + 0.5 * Math.Exp(-t / 0.05));
                v.Phase += 2 * Math.PI * f * dt;
                return (float)(Math.Sin(v.Phase) * env(0.25) + tone * 0.3 * Noise() * env(0.01));
            }
            case DrumKind.Cowbell:
            {
                if (t > 0.4 * dec * 3) { v.Active = false; return 0; }
                // Two square partials — the 808 cowbell pair.
                v.Ph[0] += 545 * f0 * dt;
                v.Ph[1] += 815 * f0 * dt;
                // Each square is plus or minus 1, so the sum spans -2 to 2 before filtering and
                // the 0.35 scale.
                double sq = (v.Ph[0] % 1 < 0.5 ? 1 : -1) + (v.Ph[1] % 1 < 0.5 ? 1 : -1);
                return (float)(Band(v, (float)sq, 800 * f0, 3.0, false) * (0.6 * env(0.02) + 0.4 * env(0.18)) * 0.35);
            }
            default:
                // Any kind without a synth branch is deactivated at once and stays silent.
                v.Active = false; return 0;
        }
    }
}
