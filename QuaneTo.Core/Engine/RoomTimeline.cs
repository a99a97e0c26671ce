using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>
/// The room's settings as a step-wise timeline, shared identically by
/// every machine in the room: tempo, meter, key, scale and quantisation
/// change only at fixed timestamps, so all peers agree on where the grid
/// falls at any room time.
/// </summary>
public sealed class RoomTimeline
{
    /// <summary>
    /// One setting from <c>from</c> (room ms) until the next entry. Epoch
    /// anchors beat zero.
    /// </summary>
    public sealed record Settings(double Bpm, int BeatsPerBar, string Key,
        string Scale, int Quant, double Epoch, double From, bool Playing = true)
    {
        /// <summary>
        /// Bpm is clamped to 1..1000 so a zero or negative tempo can't divide by zero; 120 bpm
        /// gives 500 ms per beat.
        /// </summary>
        public double BeatMs => 60_000.0 / Math.Clamp(Bpm, 1, 1000);
    }

    private readonly object _lock = new();
    private List<Settings> _list = new();

    /// <summary>
    /// Re-anchor the current settings: <paramref name="previous"/> replaces
    /// everything from its start, followed by <paramref name="current"/>.
    /// </summary>
    public void Update(Settings current, Settings previous)
    {
        lock (_lock)
        {
            // Everything from the earlier of the two starts onward is dropped, so a re-anchor
            // overwrites any entries after it rather than interleaving with them.
            var list = _list.Where(s => s.From < (previous?.From ?? current.From)).ToList();
            if (previous != null) list.Add(previous);
            list.Add(current);
            // The list is rebuilt and swapped whole, so At and Latest under the lock always walk a
            // sorted list.
            _list = list.OrderBy(s => s.From).ToList();
        }
    }

    public bool IsEmpty { get { lock (_lock) return _list.Count == 0; } }

    public Settings Latest { get { lock (_lock) return _list.Count > 0 ? _list[^1] : null; } }

    public Settings At(double t)
    {
        lock (_lock)
        {
            Settings c = null;
            foreach (var s in _list)
            {
                if (s.From > t) break;
                c = s;
            }
            // A time before the first entry still uses the first setting rather than null; null
            // only when the timeline is empty.
            return c ?? (_list.Count > 0 ? _list[0] : null);
        }
    }

    public double Beat(double t)
    {
        var s = At(t);
        // Beats since the epoch: 1500 ms after epoch at 120 bpm is beat 3.0.
        return s == null ? 0 : (t - s.Epoch) / s.BeatMs;
    }

    /// <summary>
    /// Earliest step of the room's quantisation grid at or after <paramref name="t"/>:
    /// the grid a machine schedules onto so notes land together regardless
    /// of when they were played.
    /// </summary>
    public double NextStep(double t, int ppqn = 24)
    {
        var s = At(t);
        if (s == null || s.Quant <= 0) return t;
        // Quant is in ppqn ticks: quant 6 at 120 bpm and 24 ppqn gives a 125 ms step.
        double step = s.BeatMs * s.Quant / ppqn;              // one grid step, ms
        // The 1e-9 keeps a time already on a step from being pushed to the next one by rounding.
        double n = Math.Ceiling((t - s.Epoch) / step - 1e-9); // first step at or after t
        double ot = s.Epoch + n * step;
        // never land on the wrong side of a timeline cut (a pause near an edge)
        var atNext = At(ot);
        // If the computed step falls under a later setting that starts after t, the note goes to
        // that setting's start instead, never earlier than t.
        return atNext != null && atNext != s && atNext.From > t ? Math.Max(atNext.From, t) : ot;
    }
}
