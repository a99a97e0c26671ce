using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>
/// Steps through the notes the "arpnote" rows hold (the latest note per row) on the 24-ppqn
/// clock: one step every Settings.RateTicks, following Pattern across Octaves.
/// </summary>
public sealed class Arpeggiator
{
    readonly object _lock = new();
    readonly SortedDictionary<int, (int Note, int Ch, int Vel)> _rows = new();
    readonly Random _random = new();
    ArpSettings _settings = new();
    long _step;

    public ArpSettings Settings { get { return _settings; } set { _settings = value ?? new(); } }

    public void Set(int row, int note, int channel, int velocity)
    {
        lock (_lock) _rows[row] = (note, channel, velocity);
    }

    public void Clear()
    {
        lock (_lock) { _rows.Clear(); _step = 0; }
    }

    /// <summary>The step due at this tick, if any; the length is in ticks. scaleSteps(note, n)
    /// is the note n scale steps up, used to fill a chord when fewer than three notes are held.</summary>
    public (int note, int ch, int vel, double lengthTicks)? OnTick(long tick, Func<int, int, int> scaleSteps)
    {
        var s = _settings;
        int rate = s.RateTicks;
        if (tick < 0 || tick % rate != 0) return null;
        List<(int Note, int Ch, int Vel)> held;
        long step;
        lock (_lock)
        {
            if (_rows.Count == 0) return null;
            held = _rows.Values.ToList();          // row order: as played, biggest color first
            step = _step++;
        }
        if (s.Pattern != ArpPattern.AsPlayed) held = held.OrderBy(h => h.Note).ToList();
        if (s.ChordFill && held.Select(h => h.Note).Distinct().Count() < 3)
        {
            var root = held[0];
            foreach (int n in new[] { 2, 4 })
            {
                int tone = scaleSteps(root.Note, n);
                if (held.All(h => h.Note != tone)) held.Add((tone, root.Ch, root.Vel));
            }
            if (s.Pattern != ArpPattern.AsPlayed) held = held.OrderBy(h => h.Note).ToList();
        }
        var seq = new List<(int Note, int Ch, int Vel)>();
        for (int o = 0; o < Math.Max(1, s.Octaves); o++)
            foreach (var h in held)
                if (h.Note + 12 * o <= 127) seq.Add((h.Note + 12 * o, h.Ch, h.Vel));
        int count = seq.Count;
        int i = s.Pattern switch
        {
            ArpPattern.Down => count - 1 - (int)(step % count),
            ArpPattern.UpDown when count > 1 => PingPong(step, count),
            ArpPattern.Random => _random.Next(count),
            _ => (int)(step % count),
        };
        var (note, ch, vel) = seq[i];
        return (note, ch, vel, rate * s.Gate);
    }

    /// <summary>0,1,…,count-1,count-2,…,1 and round again.</summary>
    static int PingPong(long step, int count)
    {
        int p = (int)(step % (2 * count - 2));
        return p < count ? p : 2 * count - 2 - p;
    }
}
