using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneTo.Core.Engine;

/// <summary>
/// Which pitch classes are sounding right now — built from note events as
/// they arrive: held notes set the chord, silence releases it.
///
/// Pitch classes only, never concrete voicings: two different voicings of D7
/// give the transposer the same mask. Latch keeps the last chord after
/// the keys release, until a new note starts a fresh one.
/// </summary>
public sealed class ChordTracker
{
    private readonly HashSet<int> _held = new();
    private bool[] _chord;
    private readonly object _lock = new();

    public bool Latch { get; set; }

    /// <summary>Fires after every note event or clear.</summary>
    public event Action Changed;

    /// <summary>Current chord as a 12-wide pitch-class mask, or null.</summary>
    public bool[] Current { get { lock (_lock) return _chord; } }

    public void NoteOn(int note)
    {
        lock (_lock)
        {
            // Latch with nothing held is a fresh chord: clear the previous one.
            if (Latch && _held.Count == 0) _chord = null;
            _held.Add(note);
            Rebuild();
        }
        // Changed fires outside the lock so handlers can read Current without deadlock.
        Changed?.Invoke();
    }

    public void NoteOff(int note)
    {
        lock (_lock)
        {
            _held.Remove(note);
            // With latch on, releases leave the chord as it was.
            if (!Latch) Rebuild();
        }
        Changed?.Invoke();
    }

    /// <summary>Panic / transport stop: nothing is sounding.</summary>
    public void Clear()
    {
        lock (_lock) { _held.Clear(); _chord = null; }
        Changed?.Invoke();
    }

    private void Rebuild()
    {
        if (_held.Count == 0)
        {
            _chord = null;
            return;
        }
        var mask = new bool[12];
        // Note numbers are assumed non-negative; the octave is discarded so 62 and 74 both set D.
        foreach (int n in _held) mask[n % 12] = true;
        // A new array each rebuild, so an array already returned by Current never changes
        // underneath a caller.
        _chord = mask;
    }

    public string Describe()
    {
        var c = Current;
        if (c == null) return "–";
        string[] names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
        return string.Join(" ", Enumerable.Range(0, 12).Where(i => c[i]).Select(i => names[i]));
    }
}
