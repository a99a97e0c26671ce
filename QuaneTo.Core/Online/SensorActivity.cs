using System;
using System.Collections.Generic;

namespace QuaneTo.Core.Online;

/// <summary>
/// Every measured record keeps (time, value) and the rate is taken over the last ten seconds,
/// so a value that only changes now and then still shows how often it is measured.
/// </summary>
public sealed class SensorActivity
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Track> _tracks = new();
    const int Keep = 1024;
    /// <summary>The recent measurements for one key: values and when they were taken.</summary>
    public sealed class Track
    {
        /// <summary>
        /// -1 marks "never recorded", so the first real value always sets ChangedAt.
        /// </summary>
        public int Value { get; internal set; } = -1;
        public double LastAt { get; internal set; }
        public double ChangedAt { get; internal set; }
        public double PerSecond { get; internal set; }
        internal int Head, Count;
        internal readonly double[] Times = new double[Keep];
        internal readonly int[] Vals = new int[Keep];
    }
    /// <summary>
    /// Seconds since start from a monotonic tick count, so clock changes do not skew rates;
    /// settable so tests can drive time.
    /// </summary>
    public Func<double> Now { get; set; } = () => PortableShims.TickCount64 / 1000.0;

    public void Record(string key, int value)
    {
        var now = Now();
        lock (_lock)
        {
            if (!_tracks.TryGetValue(key, out var a)) _tracks[key] = a = new Track();
            // ChangedAt moves only when the value differs, while LastAt moves on every record.
            if (value != a.Value) a.ChangedAt = now;
            a.Value = value; a.LastAt = now;
            // The head advances before writing, so Head always points at the newest sample; the
            // oldest is overwritten once 1024 are held.
            a.Head = (a.Head + 1) % Keep;
            a.Times[a.Head] = now; a.Vals[a.Head] = value;
            if (a.Count < Keep) a.Count++;
        }
    }

    /// <summary>Measurements per second over the last ten seconds.</summary>
    static double Rate(Track t, double now)
    {
        int n = 0; double first = now;
        for (int i = 0; i < t.Count; i++)
        {
            double at = t.Times[(t.Head - i + Keep) % Keep];
            // Walks newest to oldest and stops at the first sample older than ten seconds.
            if (now - at > 10) break;
            n++; first = at;
        }
        // Unknown is unknown: one measurement in the window still proves only that it happened.
        return n >= 2 ? (n - 1) / Math.Max(1.0, now - first) : 0;
    }

    public Track Get(string key)
    {
        // PerSecond is refreshed only here, so a Track read later holds the rate as of this call.
        lock (_lock) { if (!_tracks.TryGetValue(key, out var t)) return null; t.PerSecond = Rate(t, Now()); return t; }
    }

    public void Clear()
    {
        lock (_lock) _tracks.Clear();
    }

    /// <summary>Every recorded measurement for a key over the last `seconds`: (age in seconds, value), OLDEST FIRST - the shape a spark-line wants.</summary>
    public List<(double age, int value)> History(string key, double seconds = 60)
    {
        var list = new List<(double, int)>();
        var now = Now();
        lock (_lock)
        {
            if (!_tracks.TryGetValue(key, out var t)) return list;
            // Starts from the oldest stored slot so the list comes out oldest first.
            for (int i = t.Count - 1; i >= 0; i--)
            {
                int slot = (t.Head - i + Keep) % Keep;
                if (now - t.Times[slot] <= seconds) list.Add((now - t.Times[slot], t.Vals[slot]));
            }
        }
        return list;
    }

    public static string RateText(double perSecond)
        => perSecond >= 1.5 ? $"{perSecond:0}/s" : perSecond >= 0.9 ? "1/s" : perSecond * 60 >= 1 ? $"{perSecond * 60:0}/min" : "–";

    public static string Ago(double seconds)
        => seconds < 0 ? "never" : seconds < 1.5 ? "just now" : seconds < 90 ? $"{seconds:0} s ago" : seconds < 5400 ? $"{seconds / 60:0} min ago" : $"{seconds / 3600:0} h ago";

    /// <summary>One line for a device's info tooltip: how often new data comes, when it was
    /// fetched, and when its value last CHANGED.</summary>
    public string Summary(string key, string every = null, double? fetchedAgo = null)
    {
        var t  = Get(key);
        var now = Now();
        var lines = new List<string>(3);
        if (every != null) lines.Add("new data " + every);
        else lines.Add(t is null || now - t.LastAt > 5 ? "quiet" : RateText(t.PerSecond));
        if (fetchedAgo is double ago) lines.Add("fetched " + Ago(ago));
        lines.Add(t is null ? "no value yet" : "changed " + Ago(now - t.ChangedAt));
        return string.Join(" · ", lines);
    }
}
