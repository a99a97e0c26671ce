/*
 * Renders audio sources straight into float buffers and measures them by RMS: a synth preset, the
 * drum machine, the mixer's sum and soft clip, and a sampler loaded from WAV files the test
 * writes. Render pins a pair of channel buffers, lets the source fill them and joins them into one
 * array. Wav writes files with an odd-sized chunk the loader has to step over, and Tone gives a
 * known sine to compare decoded samples with.
 */
using QuaneTo.Core;
using QuaneTo.Core.Audio;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class InstrumentTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("qt-samples").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static unsafe float[] Render(IAudioSource source, int frames)
    {
        var l = new float[frames]; var r = new float[frames];
        fixed (float* pl = l, pr = r) source.Render(pl, pr, frames);
        // Left then right in one array, so one RMS covers both channels.
        return [.. l, .. r];
    }

    static double Rms(float[] x) => Math.Sqrt(x.Sum(v => (double)v * v) / x.Length);

    /// <summary>Test double: adds a constant to both channels.</summary>
    sealed class Constant(float value) : IAudioSource
    {
        public void Prepare(double sampleRate) { }
        public unsafe void Render(float* left, float* right, int frames)
        {
            // Adds rather than sets, so the sources in a mixer sum.
            for (int i = 0; i < frames; i++) { left[i] += value; right[i] += value; }
        }
    }

    /// <summary>Writes a RIFF/WAVE file: 16-bit PCM or 32-bit float, with an odd-sized chunk before the data.</summary>
    static void Wav(string path, bool asFloat, int channels, float[] interleaved, int rate = 22050)
    {
        using var w = new BinaryWriter(File.Create(path));
        // bytes is the data chunk size: samples × bits / 8.
        int bits = asFloat ? 32 : 16, bytes = interleaved.Length * bits / 8;
        // The RIFF size is 36 (WAVE id, 24-byte fmt chunk, data header) plus 12 for the LIST chunk
        // (8-byte header, 3 bytes, 1 pad) plus the data.
        w.Write("RIFF"u8); w.Write(36 + 12 + bytes); w.Write("WAVE"u8);
        // Format tag 3 is IEEE float and 1 is integer PCM.
        w.Write("fmt "u8); w.Write(16); w.Write((short)(asFloat ? 3 : 1)); w.Write((short)channels);
        w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write((short)bits);
        // The declared length is 3 but four bytes are written, so the reader must skip the pad
        // byte to reach the data chunk.
        w.Write("LIST"u8); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });   // odd length, padded
        w.Write("data"u8); w.Write(bytes);
        // Integer samples are scaled by 32768 and rounded to 16 bits.
        foreach (var v in interleaved) if (asFloat) w.Write(v); else w.Write((short)Math.Round(v * 32768));
    }

    static float[] Tone(int frames, int channels) =>
        Enumerable.Range(0, frames * channels).Select(i => (float)(0.5 * Math.Sin(i / channels * 0.125) * (i % channels == 0 ? 1 : -1))).ToArray();

    [Fact]
    public void SynthPresetSoundsWhileHeldOnItsChannel_AndDiesAwayAfterNoteOff()
    {
        Assert.Null(SynthPresets.Find("saw lead"));     // exact names only
        var s = SynthPresets.Find("Saw Lead")!.Clone();
        s.Enabled = true; s.Channel = 0;
        var synth = new PolyInstrument("lead", false, s);
        synth.Send([0x91, 60, 100]);                    // another channel: dropped
        Assert.Equal(0, Rms(Render(synth, 4800)));
        synth.Send([0x90, 60, 100]);
        double held = Rms(Render(synth, 4800));
        Assert.True(held > 0.01, $"held {held}");
        synth.Send([0x80, 60, 0]);
        // 72000 frames give the released voice time to end.
        Render(synth, 72000);
        Assert.Equal(0, synth.ActiveVoices);
        Assert.True(Rms(Render(synth, 4800)) < held * 0.05);   // only a faint echo tail is left
    }

    [Fact]
    public void DrumMachinePlaysChannel10Only_AllNotesOffStopsIt_AndADisabledKitForgetsItsHits()
    {
        var drums = new DrumMachine(new DrumSettings { Enabled = true });
        drums.Send([0x90, 36, 127]);
        // Channel 1 (0x90) is ignored, and only 0x99, channel 10, plays.
        Assert.Equal(0, Rms(Render(drums, 2400)));
        drums.Send([0x99, 36, 127]);
        Assert.True(Rms(Render(drums, 2400)) > 0.01);
        // CC 123 on channel 10 silences the kit at once.
        drums.Send([0xB9, 123, 0]);
        Assert.Equal(0, Rms(Render(drums, 2400)));
        drums.Settings = new DrumSettings();            // disabled: the hit is drained, not kept
        // A hit while disabled is drained by the next render, so re-enabling finds nothing
        // pending.
        drums.Hit(38, 127);
        Render(drums, 256);
        drums.Settings = new DrumSettings { Enabled = true };
        Assert.Equal(0, Rms(Render(drums, 2400)));
    }

    [Fact]
    public unsafe void MixerSumsSourcesThenSoftClipsEveryChunk()
    {
        var mix = new InstrumentMixer { Instruments = [new Constant(0.5f), new Constant(0.5f)] };
        // 100 frames past MaxFrames makes the mixer render in more than one chunk.
        const int n = InstrumentMixer.MaxFrames + 100;
        // Left starts at 9, so a left equal to right afterwards shows the mixer overwrote it
        // instead of adding.
        var l = Enumerable.Repeat(9f, n).ToArray(); var r = new float[n]; var lr = new float[2 * n];
        float clipped = InstrumentMixer.SoftClip(1f);
        // Two constants of 0.5 sum to 1, and SoftClip(1) lies between 0.95 and 0.96.
        Assert.InRange(clipped, 0.95f, 0.96f);
        fixed (float* pl = l, pr = r, plr = lr)
        {
            mix.Render(pl, pr, n);
            Assert.All(l.Concat(r), v => Assert.Equal(clipped, v));
            mix.RenderInterleaved(plr, n);
            Assert.All(lr, v => Assert.Equal(clipped, v));
        }
        // 0.3 passes unchanged, so the clip leaves small values alone.
        Assert.Equal(0.3f, InstrumentMixer.SoftClip(0.3f));
    }

    [Fact]
    public void SamplerPlaysWavZonesSpreadOverTheKeys_KitsMapOneNoteEach_BrokenFilesAreSkipped()
    {
        // Root notes come from the names, C4 as 60 and C5 as 72, separated by a space or an
        // underscore.
        Wav(Path.Combine(_dir, "piano C4.wav"), false, 1, Tone(2205, 1));
        Wav(Path.Combine(_dir, "piano_C5.wav"), true, 2, Tone(2205, 2));
        File.WriteAllText(Path.Combine(_dir, "broken.wav"), "not audio");
        var log = new Log { WriteToConsole = false };
        var set = SampleSet.Load(_dir, WavReader.Read, log)!;
        // The zones split the keys: 0 to 66 take the C4 sample and 67 to 127 the C5.
        Assert.Equal(new[] { 60, 60, 72, 72 }, new[] { 0, 66, 67, 127 }.Select(n => set.ByNote[n]!.Root));
        // The broken file is logged by name and skipped, and the load still succeeds.
        Assert.Contains(log.Recent, line => line.Contains("broken.wav"));
        var c4 = set.ByNote[60]!; var c5 = set.ByNote[72]!;
        // Mono leaves R null, and length and rate come from the file.
        Assert.Equal((2205, 22050, (float[])null), (c4.Length, c4.Rate, c4.R));
        // Four decimal places allow for 16-bit rounding.
        Assert.Equal(0.5 * Math.Sin(0.125 * 3), c4.L[3], 4);
        Assert.Equal(-c5.L[3], c5.R![3]);                // float stereo decodes exactly
        var sampler = new PolyInstrument("piano", true, InstrumentSettings.DefaultSampler()) { Samples = set };
        // 64 has no sample of its own and plays from the C4 zone.
        sampler.Note(64, 100);
        Assert.True(Rms(Render(sampler, 2400)) > 0.01);
        var kit = Directory.CreateDirectory(Path.Combine(_dir, "kit")).FullName;
        File.WriteAllText(Path.Combine(kit, "kit"), "");
        // A folder holding only a file that is not WAV gives null.
        Assert.Null(SampleSet.Load(kit, WavReader.Read, log));   // nothing to decode
        foreach (var name in new[] { "kick.wav", "rim.wav", "snare 38.wav" }) Wav(Path.Combine(kit, name), false, 1, Tone(2205, 1));
        var drums = SampleSet.Load(kit, WavReader.Read, log)!;
        // Kick and rim, with no note in their names, take 36 and 37, and "snare 38" its named
        // note; 39 gets no zone, unlike the spread of a pitched set.
        Assert.Equal(new[] { 36, 37, 38 }, new[] { 36, 37, 38 }.Select(n => drums.ByNote[n]!.Root));
        Assert.Null(drums.ByNote[39]);
        sampler.Samples = drums;
        // Velocity 0 on 64, then 48000 frames, so the earlier note has died before the silence
        // check.
        sampler.Note(64, 0); Render(sampler, 48000);
        sampler.Note(39, 100);                          // no zone on this note: silent
        Assert.Equal(0, Rms(Render(sampler, 2400)));
    }
}
