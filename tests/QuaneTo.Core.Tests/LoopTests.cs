using System.Text;
using QuaneTo.Core.Loops;
using Xunit;

namespace QuaneTo.Core.Tests;

public class LoopTests
{
    // A silent mono 16-bit WAV, with an "acid" chunk (flags, root, beats, tempo) when given.
    static string Wav(string path, double seconds, (int Flags, short Root, int Beats, float Tempo)? acid = null)
    {
        using var w = new BinaryWriter(File.Create(path), Encoding.ASCII);
        int data = (int)(seconds * 8000) * 2;
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        if (acid is { } a)
        {
            w.Write("acid"u8); w.Write(24); w.Write(a.Flags); w.Write(a.Root); w.Write((short)0); w.Write(0f);
            w.Write(a.Beats); w.Write((short)4); w.Write((short)4); w.Write(a.Tempo);
        }
        w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        return path;
    }

    [Fact]
    public async Task ScanAsync_IndexesLoopsAndQueryFilters()
    {
        var dir = Directory.CreateTempSubdirectory("loops").FullName;
        try
        {
            Wav(Path.Combine(dir, "Groove 120bpm.wav"), 2);                              // tempo from the name
            Wav(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "Pad Am.wav"), 4, (2, 57, 8, 0));
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a loop");
            Wav(Path.Combine(dir, "Untagged.wav"), 4, (1, 62, 8, 100));      // flag bit 1: tags dropped, no root without bit 2
            File.WriteAllBytes(Path.Combine(dir, "broken.wav"), [1, 2]);
            var index = new LoopIndex();
            var cache = Path.Combine(dir, "cache", "loops.json");
            await index.ScanAsync([], [dir], cache);
            Assert.Equal(["Groove 120bpm", "Pad Am", "Untagged"], index.All.Select(l => l.Name));
            Assert.Equal((120.0, 4), (index.All[0].Bpm, index.All[0].Beats));
            Assert.Equal((9, 120.0, true), (index.All[1].Key, index.All[1].Bpm, index.All[1].Tonal));   // 8 beats in 4 s
            Assert.Equal((8, 120.0, (int?)null), (index.All[2].Beats, index.All[2].Bpm, index.All[2].Key));   // 2 bars nearest 110 bpm
            Assert.Null(LoopMeta.Read(Path.Combine(dir, "Untagged.wav"), appleLibrary: true));
            Assert.True(File.Exists(cache));
            Assert.Equal(["Pad Am"], index.Query(new LoopQuery { Text = "pad a" }).Select(l => l.Name));
            Assert.Empty(index.Query(new LoopQuery { Text = "pad zz" }));
            // a tonal loop is held to the key, an untonal one passes any
            Assert.Equal(["Groove 120bpm", "Untagged"], index.Query(new LoopQuery { FitsKey = 0 }).Select(l => l.Name));
            Assert.Single(index.Query(new LoopQuery(), max: 1));
            Assert.Empty(index.Query(new LoopQuery { Source = "Apple" }));
            // a cancelled scan keeps the previous list
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => index.ScanAsync([], [dir], cache, ct: new CancellationToken(true)));
            Assert.Equal(3, index.All.Count);
        }
        finally { Directory.Delete(dir, true); }
        Assert.Equal((3, 6, 11, 0), (LoopMeta.PitchClass("Ebm"), LoopMeta.PitchClass("F♯ major"), LoopMeta.PitchClass("Cb"), LoopMeta.PitchClass("B#")));
        Assert.Null(LoopMeta.PitchClass("H"));
    }

    static int Crossings(float[] x) => Enumerable.Range(1, x.Length - 1).Count(i => x[i - 1] < 0 && x[i] >= 0);

    [Fact]
    public void FitAndResample_ChangeLengthByTheRatio()
    {
        var l = Enumerable.Range(0, 8000).Select(i => (float)Math.Sin(2 * Math.PI * 220 * i / 8000)).ToArray();
        // cut at 100 bpm, played at 125: 0.8 of the length at the same pitch, stereo kept
        var (ol, or) = TimeStretch.Fit(l, l, 8000, 6400, 8000, 0);
        Assert.Equal((6400, 6400), (ol.Length, or!.Length));
        Assert.InRange(Crossings(ol) / (double)Crossings(l), 0.75, 0.85);
        // played slower, the tail keeps its level up to the loop's end
        var (slow, _) = TimeStretch.Fit(l, null, 8000, 10000, 8000, 0);
        Assert.InRange(Math.Sqrt(slow[^400..].Average(x => x * x)), 0.6, 0.8);
        // +12 semitones: same length, an octave up
        var (up, none) = TimeStretch.Fit(l, null, 8000, 8000, 8000, 12);
        Assert.Null(none);
        Assert.InRange(Crossings(up) / (double)Crossings(l), 1.9, 2.1);
        // unit speed leaves the loop untouched past the first window edge
        var (same, _) = TimeStretch.Fit(l, null, 8000, 8000, 8000, 0);
        for (int i = 1000; i < 8000; i += 97) Assert.Equal(l[i], same[i], 4);
        Assert.Equal(10, TimeStretch.Fit([], null, 8000, 10, 8000, 0).l.Length);
        // linear, and the last value wraps to the loop's start
        Assert.Equal([0f, 0.5f, 1f, 1.5f, 2f, 2.5f, 3f, 1.5f], TimeStretch.Resample([0, 1, 2, 3], 8));
    }
}
