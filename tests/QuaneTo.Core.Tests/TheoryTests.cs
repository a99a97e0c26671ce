using QuaneTo.Core.Engine;
using QuaneTo.Core.Meanings;
using QuaneTo.Core.Studio;
using Xunit;

namespace QuaneTo.Core.Tests;

public class TheoryTests
{
    static readonly ScaleLibrary Scales = new();
    static int[] On(bool[] mask) => Enumerable.Range(0, 12).Where(i => mask[i]).ToArray();

    [Fact]
    public void ScaleLibraryAndHarmony_RemapByDegreeOctaveAndOffset()
    {
        Assert.Equal([0, 2, 4, 5, 7, 9, 11], On(Scales.Mask("Natural Minor", "A")));
        Assert.Equal([1, 3, 6, 8, 10], On(Scales.Mask("Pentatonic Major", "F#")));
        Assert.Equal((12, 12), (On(Scales.Mask("No Such Scale", "D")).Length, On(Scales.Mask("No Such Scale", "X")).Length));
        Assert.Equal((10, 1, 11, -1), (ScaleLibrary.PitchClass("Bb"), ScaleLibrary.PitchClass(" C♯ "), ScaleLibrary.PitchClass("Cb"), ScaleLibrary.PitchClass("H")));
        var c = new Harmony(Scales, "C", "Major");
        var d = new Harmony(Scales, "D", "Major");
        Assert.Equal((66, 65), (d.Remap(64, c), d.Remap(63, c)));         // E → F#; the blue note keeps its offset
        Assert.Equal(63, c.Remap(63, new Harmony(Scales, "C", "Major")));
        Assert.Equal(69, new Harmony(Scales, "C", "Pentatonic Major").Remap(71, c));   // degree scaled 6 → 4
        Assert.Equal((72, 59), (c.Move(71, 1), c.Move(60, -1)));
        var am = new Harmony(Scales, "A", "Natural Minor", ChordSymbol.Parse("Am"));
        Assert.Equal((6, -1, 1), am.Degree(8));                          // below the root: octave -1
        Assert.Equal([69, 72, 76], am.ChordNotes());
        Assert.Equal([60, 64, 67], c.ChordNotes());
    }

    [Fact]
    public void ChordSymbol_ParsesDetectsAndMasks()
    {
        Assert.Equal([new(10, "7"), new(6, "m"), new(0, "m7"), new(11, "maj7"), new(11, ""), new(3, "m7b5")],
            new[] { "Bb7", "F#min", " C m7", "HΔ", "Cb", "Ebø" }.Select(ChordSymbol.Parse));
        Assert.Equal([null, null, null], new[] { "Cxyz", "X", null }.Select(ChordSymbol.Parse));
        Assert.Equal([0, 2, 4, 7, 10], On(ChordSymbol.Parse("C9")!.Mask()));
        double[] W(params int[] pcs) { var w = new double[12]; foreach (var p in pcs) w[p] = 1; return w; }
        Assert.Equal(["C", "Am", "C6", "Am7"], new[] { ChordSymbol.Detect(W(0, 4, 7)), ChordSymbol.Detect(W(9, 0, 4)),
            ChordSymbol.Detect(W(0, 4, 7, 9)), ChordSymbol.Detect(W(0, 4, 7, 9), bassPitchClass: 9) }.Select(x => x!.ToString()));
        Assert.Null(ChordSymbol.Detect(new double[12]));
        Assert.Null(ChordSymbol.Detect([1, 1, 1]));
    }

    [Fact]
    public void ChordTracker_HoldsPitchClassesAndLatches()
    {
        var t = new ChordTracker();
        int changes = 0;
        t.Changed += () => changes++;
        t.NoteOn(62); t.NoteOn(74); t.NoteOn(66);
        Assert.Equal("D F#", t.Describe());
        t.NoteOff(62); t.NoteOff(74); t.NoteOff(66);
        Assert.Null(t.Current);
        t.Latch = true;
        t.NoteOn(60); t.NoteOn(64); t.NoteOff(60); t.NoteOff(64);
        Assert.Equal("C E", t.Describe());          // kept after release
        t.NoteOn(67);
        Assert.Equal(("G", 11), (t.Describe(), changes));   // a new note starts a fresh chord
    }

    [Fact]
    public void MeaningCatalog_AddsShapesPicksNearestSoundAndParses()
    {
        var cat = MeaningCatalog.Default;
        Assert.Equal((1, 4, "good"), (cat.Version, cat.Count, cat.Inputs["Mic.Clap"].Event));
        var m = new double[cat.Count];
        cat.Add("Mic.Level", 127, m);
        cat.Add("Gyro.Roll", 63.5, m);                 // centre shape: 0 in the middle
        cat.Add("Nope", 127, m);
        Assert.Equal([0.6, 0, 0, 0], m);
        Assert.Equal(1, MeaningCatalog.Position(cat.Components["drums.complexity"], [2, 0, 0, 2]));
        Assert.Equal("Soft Pad", cat.Nearest("pad", [-0.5, 0, 0, 0], "Hall Pad"));   // closer by more than the hysteresis
        Assert.Equal("Hall Pad", cat.Nearest("pad", [-0.4, 0.15, 0, 0], "Hall Pad")); // not enough to change
        Assert.Equal("Soft Pad", cat.Nearest("pad", [-0.4, 0.15, 0, 0], null));
        Assert.Null(cat.Nearest("kazoo", new double[4], null));
        Assert.Equal([1, -1, 0, 0], cat.LoopTags(["Intense", "Relaxed", "Ensemble", "Dark"]));
        var own = MeaningCatalog.Parse("""
            // annotated
            { "meanings": [ { "id": "e" } ], "components": { "c": { "meanings": { "e": 0.5, "ghost": 1 } } },
              "inputs": { "X": { "shape": "center", "meanings": { "e": { "shape": "sin" }, "ghost": 1 } } }, }
            """);
        var link = Assert.Single(own.Inputs["X"].Links);
        Assert.Equal((0.0, MeaningShape.Sin, 0, 2, 4), (link.Weight, link.Shape, own.Version, own.Arranger.MinLayers, own.Arranger.MaxLayers));
        Assert.Single(own.Components["c"].Meanings);
    }
}
