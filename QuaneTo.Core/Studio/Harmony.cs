using System;
using System.Linq;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Studio;

/// <summary>
/// A key + scale as a musician thinks of it: the set of pitches that are "in", in order.
/// This is what the notes remember when the key changes, so a tune moves with the
/// harmony instead of sitting still while the floor shifts under it.
///
/// Notes are remembered three ways: by degree of the key (so they follow it as it
/// moves), by octave (so high stays high), and by offset (the blue note, the one that
/// isn't in the scale at all and says so on purpose).
/// </summary>
public sealed class Harmony
{
    public int      Key   { get; }
    public string   Scale { get; }
    public int[]    Steps { get; }      // the pitch classes that are in the key, ascending from the root
    public ChordSymbol? Chord { get; }  // the chord underneath right now, if there is one

    public Harmony(ScaleLibrary scales, string key, string scale, ChordSymbol? chord = null)
    {
        // A key name that does not parse gives a negative pitch class, which is floored to 0 so
        // Steps and Keys[Key] stay in range.
        Key   = Math.Max(0, ScaleLibrary.PitchClass(key));
        Scale = scale;
        var mask = scales.Mask(scale, scales.Keys[Key]);
        // Steps are measured from the root: with Key 2 and a mask holding D, E and F#, the steps
        // start 0, 2, 4.
        Steps = Enumerable.Range(0, 12).Where(i => mask[(Key + i) % 12]).ToArray();
        if (Steps.Length == 0) Steps = Enumerable.Range(0, 12).ToArray();   // chromatic / unknown
        Chord = chord;
    }

    /// <summary>
    /// The double modulo keeps the result in 0..11 for pitches below the key; pitch 1 under Key 2
    /// gives -1, then 11.
    /// </summary>
    public bool Contains(int pitch) => Steps.Contains(((pitch - Key) % 12 + 12) % 12);

    /// <summary>
    /// (degree, octave, offset): which scale step, how many octaves above the key's root,
    /// and how many semitones off the step that leaves. A blue note is not lost information —
    /// it is remembered by how far it sits off the step it almost was.
    /// </summary>
    public (int deg, int octave, int off) Degree(int pitch)
    {
        int d = pitch - Key;
        // Floor rather than integer division, so a pitch below the root lands in octave -1 instead
        // of 0.
        int octave = (int)Math.Floor(d / 12.0);
        int pc = d - octave * 12;
        // Searching down from the top step finds the highest step at or below the pitch class;
        // Steps[0] is always 0, so the loop stops there and the offset is never negative.
        int deg = Steps.Length - 1;
        while (deg > 0 && Steps[deg] > pc) deg--;
        return (deg, octave, pc - Steps[deg]);
    }

    /// <summary>A pitch from (degree, octave, offset) under this key.</summary>
    public int Pitch(int step, int octave, int offset = 0)
    {
        int n = Steps.Length;
        // a step past either end of the scale carries into the octave
        octave += (int)Math.Floor(step / (double)n);
        // Step -1 in a seven-step scale becomes step 6 one octave down, because the octave was
        // carried first.
        step = ((step % n) + n) % n;
        return Key + octave * 12 + Steps[step] + offset;
    }

    /// <summary>
    /// The same tune under a different harmony. The pitch is kept by what it is *to the key it
    /// was written in* — which degree, which octave, how far off the step it sits — and restated
    /// against this key, the degree scaled when the two scales differ in size.
    /// </summary>
    public int Remap(int pitch, Harmony from)
    {
        // nothing to do when the harmony is the same — and nothing should drift, not even a blue
        // note, which re-deriving its offset from the degree can shift by a semitone.
        if (from.Key == Key && from.Steps.SequenceEqual(Steps)) return pitch;
        var (deg, octave, off) = from.Degree(pitch);
        // a scale of another size: the degree scaled by the ratio of their sizes
        if (from.Steps.Length != Steps.Length) deg = deg * Steps.Length / from.Steps.Length;
        return Math.Clamp(Pitch(deg, octave, off), 0, 127);
    }

    /// <summary>The pitch moved by a number of scale steps within this key; its offset off the step is dropped.</summary>
    public int Move(int pitch, int steps)
    {
        var (deg, octave, _) = Degree(pitch);
        return Math.Clamp(Pitch(deg + steps, octave), 0, 127);
    }

    /// <summary>The notes this harmony is playing: the chord's, or the triad built on the first degree.</summary>
    public int[] ChordNotes(int octave = 4)
    {
        // Octave 4 puts baseC at 60; the triad below uses octave + 1 because Pitch counts octaves
        // up from Key, not from pitch 0.
        int baseC = 12 * (octave + 1);
        if (Chord is { } c)
            return c.Intervals.Select(iv => baseC + c.Root + iv).ToArray();
        return [Pitch(0, octave + 1), Pitch(2, octave + 1), Pitch(4, octave + 1)];
    }
}
