using System;
using System.Collections.Generic;

namespace QuaneTo.Core.Engine;

/// <summary>The generated beat of a patch (played by the host's own BeatDrums on channel 10).</summary>
public sealed class BeatSettings
{
    public bool Enabled { get; set; }
    /// <summary>Still groups drop into a breakdown, motion brings the beat back.</summary>
    public bool AutoBreakdown { get; set; }
    /// <summary>One of DrumSettings.Kits.Names.</summary>
    public string Kit { get; set; } = "Soft & smooth";
    public double Volume { get; set; } = 0.8;
    /// <summary>0 plays the core hits only, 1 every hit of the style.</summary>
    public double Intensity { get; set; } = 0.5;
    /// <summary>Ghost notes, humanised velocities and open hats, 0..1.</summary>
    public double Variation { get; set; } = 0.2;
    /// <summary>Hi-hat level, 0..1.</summary>
    public double Hats { get; set; } = 0.7;
    public BeatStyle Style { get; set; }
}

/// <summary>
/// Drum patterns per style on the 24-ppqn clock: a one-bar grid of sixteenths per part, each hit
/// weighted 1..9 by how essential it is. Intensity decides which weights play, variation adds
/// ghost notes and open hats, swing delays the off-beats, a jerk up on the fill input rolls over
/// the bar's last beat, and a breakdown leaves only soft hats until the drop on a downbeat.
/// </summary>
public sealed class BeatGenerator
{
    const int Kick = 36, Snare = 38, Clap = 39, ClosedHat = 42, OpenHat = 46, Crash = 49;
    static readonly int[] FillNotes = { Snare, 50, 47, 45 };   // snare, high, mid and low tom

    /// <summary>Weights per sixteenth (0 = rest): kick, snare, closed hat, open hat.</summary>
    static readonly Dictionary<BeatStyle, string[]> Patterns = new()
    {
        [BeatStyle.Eighths]    = new[] { "9000004090000300", "0000900000009003", "7050705070507050", "0000000000000020" },
        [BeatStyle.Sixteenths] = new[] { "9000003090300000", "0000900000009000", "9353935393539353", "0000000000000040" },
        [BeatStyle.Offbeat]    = new[] { "9000900090009000", "0000700000007000", "3000300030003000", "0090009000900090" },
        [BeatStyle.Halftime]   = new[] { "9000000300500000", "0000000090000000", "7040704070407040", "0000000000000030" },
        [BeatStyle.Shuffle]    = new[] { "9000000090400000", "0000900000009000", "9070907090709070", "0000000000000000" },
    };

    readonly object _lock = new();
    readonly List<(long Due, int Note, int Vel)> _later = new();
    readonly Random _random = new();
    BeatSettings _s = new();
    double? _intensity, _variation, _hats;
    double _swing, _kick = 1, _snare = 1;
    BeatStyle? _style;
    int _lastFill = -1;
    bool _fill, _dropPending;

    public BeatSettings Settings
    {
        get { return _s; }
        set
        {
            // Another settings object is another patch: the sensors' overrides start over.
            if (!ReferenceEquals(value, _s)) { _intensity = _variation = _hats = null; _swing = 0; _kick = _snare = 1; _style = null; }
            _s = value ?? new();
        }
    }

    public bool InBreakdown { get; private set; }

    /// <summary>The beat keeps the pulse, so the metronome can step back.</summary>
    public bool HoldsTempoSound => _s.Enabled && !InBreakdown;

    public void Reset()
    {
        lock (_lock) _later.Clear();
        InBreakdown = _fill = _dropPending = false;
    }

    public void Breakdown() { InBreakdown = true; _dropPending = false; }

    /// <summary>The beat comes back on the next downbeat, with a crash.</summary>
    public void Drop() { if (InBreakdown) _dropPending = true; }

    public void SensorIntensity(int value) => _intensity = value / 127.0;
    public void SensorVariation(int value) => _variation = value / 127.0;
    public void SensorSwing(int value) => _swing = value / 127.0;
    public void SensorKick(int value) => _kick = value / 127.0;
    public void SensorSnare(int value) => _snare = value / 127.0;
    public void SensorHats(int value) => _hats = value / 127.0;
    public void SensorStyle(int value) => _style = (BeatStyle)(Math.Clamp(value, 0, 127) * Patterns.Count / 128);

    /// <summary>A sudden rise of the input arms a fill over the last beat of the bar.</summary>
    public void SensorFill(int value)
    {
        if (_lastFill >= 0 && value - _lastFill >= 32) _fill = true;
        _lastFill = value;
    }

    /// <summary>High breaks down to hats only, low drops the beat back in on the next bar.</summary>
    public void SensorBreakdown(int value)
    {
        if (value >= 96 && !InBreakdown) Breakdown();
        else if (value <= 32) Drop();
    }

    public void OnTick(long tick, Action<int, int> hit)
    {
        if (tick < 0) return;
        lock (_lock)
            for (int i = _later.Count - 1; i >= 0; i--)
                if (_later[i].Due <= tick) { hit(_later[i].Note, _later[i].Vel); _later.RemoveAt(i); }
        if (tick % 6 != 0) return;
        int step = (int)(tick % 96 / 6);
        if (step == 0 && _dropPending)
        {
            InBreakdown = _dropPending = false;
            hit(Crash, 110);
        }
        var style = _style ?? _s.Style;
        var pattern = Patterns[style];
        double intensity = Math.Clamp(_intensity ?? _s.Intensity, 0, 1);
        double variation = Math.Clamp(_variation ?? _s.Variation, 0, 1);
        double hats = Math.Clamp(_hats ?? _s.Hats, 0, 1);
        double swing = style == BeatStyle.Shuffle ? Math.Max(_swing, 1) : _swing;
        // Off-beat eighths move up to 4 ticks (a triplet shuffle), odd sixteenths up to 3.
        int delay = step % 4 == 2 ? (int)Math.Round(swing * 4) : step % 2 == 1 ? (int)Math.Round(swing * 3) : 0;

        void Play(int note, double w, double level)
        {
            int vel = (int)Math.Round((50 + 70 * w) * level * (step % 4 == 0 ? 1 : 0.9)
                                      + (_random.NextDouble() - 0.5) * 24 * variation);
            if (level <= 0 || vel < 1) return;
            vel = Math.Min(vel, 127);
            if (delay == 0) hit(note, vel);
            else lock (_lock) _later.Add((tick + delay, note, vel));
        }
        double Weight(int part) => (pattern[part][step] - '0') / 9.0;
        bool Plays(double w) => w > 0 && w >= 1 - intensity - 1e-9 || w >= 1;

        if (InBreakdown)
        {
            if (step % 2 == 0) Play(ClosedHat, 0.3, hats * 0.6);
            return;
        }
        if (_fill && step >= 12)
        {
            Play(FillNotes[step - 12], 0.5 + 0.15 * (step - 12), _snare);
            if (step == 15) { _fill = false; lock (_lock) _later.Add((tick + 6, Crash, 100)); }   // crash on the downbeat
            return;
        }
        double k = Weight(0), sn = Weight(1), ch = Weight(2), oh = Weight(3);
        if (Plays(k)) Play(Kick, k, _kick);
        else if (step % 4 == 3 && _random.NextDouble() < variation * 0.15) Play(Kick, 0.2, _kick);
        if (Plays(sn)) Play(style == BeatStyle.Offbeat ? Clap : Snare, sn, _snare);
        else if (step % 2 == 1 && _random.NextDouble() < variation * 0.2) Play(Snare, 0, _snare * 0.5);   // ghost note
        bool open = Plays(oh) || ch > 0 && step == 14 && _random.NextDouble() < variation * 0.3;
        if (open) Play(OpenHat, Math.Max(oh, ch), hats);
        else if (Plays(ch)) Play(ClosedHat, ch, hats);
    }
}
