using System.Diagnostics;
using QuaneTo.Core;
using QuaneTo.Core.Engine;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class TempoTests
{
    static readonly Log Quiet = new() { WriteToConsole = false };
    static long Ms(double ms) => (long)(ms * Stopwatch.Frequency / 1000);

    [Fact]
    public void ExternalClockDrivesTicksAndMeasuresBpm()
    {
        using var clock = new TempoClock(Quiet) { Mode = ClockMode.Idle };
        var ticks = new List<long>();
        clock.Tick += ticks.Add;
        long ts = Stopwatch.GetTimestamp();
        clock.OnMidiRealtime(0xFA, ts);                 // Start: next clock is the downbeat
        for (int i = 0; i < 26; i++) clock.OnMidiRealtime(0xF8, ts += Ms(500.0 / 24));
        Assert.Equal(Enumerable.Range(0, 26).Select(i => (long)i), ticks);
        Assert.Equal((ClockSourceState.External, 120.0), (clock.Source, clock.Bpm));
        clock.StartInternal(90);                        // Idle: a live external clock wins
        Assert.Equal(ClockSourceState.External, clock.Source);
        clock.OnMidiRealtime(0xF8, ts += Ms(500));      // a gap restarts the measurement
        clock.OnMidiRealtime(0xF8, ts += Ms(25));
        Assert.Equal(100.0, clock.Bpm);
        clock.OnSongPosition(4);                        // four sixteenths = tick 24
        clock.OnMidiRealtime(0xF8, ts += Ms(25));
        Assert.Equal(24, ticks[^1]);
        clock.OnMidiRealtime(0xFC, ts);
        Assert.False(clock.IsRunning);
        clock.Mode = ClockMode.Internal;                // realtime bytes no longer drive it
        clock.OnMidiRealtime(0xF8, ts += Ms(25));
        Assert.Equal((ClockSourceState.Stopped, 24L), (clock.Source, ticks[^1]));
    }

    [Fact]
    public void InternalClockTicksFromZeroAtAClampedTempo_AndExternalModeRefusesIt()
    {
        using var clock = new TempoClock(Quiet) { Mode = ClockMode.External };
        clock.StartInternal(120);
        Assert.False(clock.IsRunning);
        clock.Mode = ClockMode.Internal;
        var ticks = new List<long>();
        using var three = new CountdownEvent(3);
        clock.Tick += t => { lock (ticks) { ticks.Add(t); if (!three.IsSet) three.Signal(); } };
        clock.StartInternal(500);
        Assert.Equal((ClockSourceState.Internal, 300.0), (clock.Source, clock.Bpm));
        Assert.True(three.Wait(2000));
        clock.StopInternal();
        Assert.False(clock.IsRunning);
        lock (ticks) Assert.Equal(new long[] { 0, 1, 2 }, ticks.Take(3));
    }

    [Fact]
    public void RoomTimelineSwitchesSettingsAtTheirStart_AndTheGridNeverCrossesACut()
    {
        var tl = new RoomTimeline();
        var first = new RoomTimeline.Settings(120, 4, "C", "Major", 6, Epoch: 0, From: 0);
        var second = new RoomTimeline.Settings(60, 4, "D", "Major", 24, Epoch: 1100, From: 1100);
        tl.Update(second, first);
        Assert.Same(first, tl.At(-5));                  // before the first entry: the first
        Assert.Same(second, tl.At(1500));
        Assert.Equal(0.4, tl.Beat(1500), 9);
        Assert.Equal(250, tl.NextStep(250));            // already on a 125 ms step
        Assert.Equal(375, tl.NextStep(251));
        Assert.Equal(1100, tl.NextStep(1010));          // 1125 would fall under the next setting
        Assert.Equal(2100, tl.NextStep(1150));
        var again = new RoomTimeline.Settings(90, 3, "E", "Major", 0, 500, 500);
        tl.Update(again, first);                        // re-anchor: later entries are dropped
        Assert.Same(again, tl.Latest);
        Assert.Equal(1234, tl.NextStep(1234));          // quant 0: no grid
    }

    static List<(long Tick, int Note)> Bar(BeatGenerator g, long from = 0)
    {
        var hits = new List<(long, int)>();
        for (long t = from; t < from + 96; t++) g.OnTick(t, (n, v) => hits.Add((t, n)));
        return hits;
    }

    [Fact]
    public void BeatFollowsStyleIntensityFillAndBreakdown()
    {
        var g = new BeatGenerator { Settings = new BeatSettings { Enabled = true, Intensity = 0, Variation = 0 } };
        Assert.Equal(new (long, int)[] { (0, 36), (24, 38), (48, 36), (72, 38) }, Bar(g));   // core hits only
        g.SensorIntensity(127);
        var full = Bar(g);
        Assert.Equal(7, full.Count(h => h.Note == 42));
        Assert.Contains((84L, 46), full);               // open hat replaces the closed one
        g.SensorStyle(52);                              // Offbeat: clap instead of snare
        Assert.Contains((24L, 39), Bar(g));
        g.SensorStyle(0);
        g.SensorIntensity(0);
        g.SensorFill(10); g.SensorFill(50);             // a jerk up arms a fill over the last beat
        var fill = Bar(g).Concat(Bar(g, 96)).ToList();
        Assert.Equal(new[] { 38, 50, 47, 45 }, fill.Where(h => h.Tick is >= 72 and < 96).Select(h => h.Note));
        Assert.Contains((96L, 49), fill);
        g.Breakdown();
        Assert.False(g.HoldsTempoSound);
        Assert.All(Bar(g), h => Assert.Equal(42, h.Note));
        g.Drop();                                       // back on the next downbeat, with a crash
        Assert.Contains((96L, 49), Bar(g, 96));
        Assert.True(g.HoldsTempoSound);
    }

    [Fact]
    public void ArpeggiatorStepsThePatternAcrossOctaves_AndFillsAChord()
    {
        var arp = new Arpeggiator { Settings = new ArpSettings { Pattern = ArpPattern.Up, Octaves = 2, ChordFill = false } };
        Func<int, int, int> steps = (note, n) => note + 2 * n;   // whole-tone "scale"
        int? At(long t) => arp.OnTick(t, steps)?.note;
        Assert.Null(At(0));                             // nothing held
        arp.Set(1, 64, 0, 90);
        arp.Set(0, 60, 0, 90);
        Assert.Equal(new int?[] { 60, 64, 72, 76, 60 }, new long[] { 0, 6, 12, 18, 24 }.Select(At));
        Assert.Null(At(3));                             // off the 1/16 grid
        Assert.Equal(6 * 0.6, arp.OnTick(30, steps)!.Value.lengthTicks, 9);
        arp.Clear();
        arp.Set(0, 60, 0, 90);
        arp.Set(1, 64, 0, 90);
        arp.Settings = new ArpSettings { Pattern = ArpPattern.UpDown, Octaves = 1, ChordFill = true };
        Assert.Equal(new int?[] { 60, 64, 68, 64, 60 }, new long[] { 0, 6, 12, 18, 24 }.Select(At));
    }
}
