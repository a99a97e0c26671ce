/*
 * Unit tests for engine infrastructure: Log's ring of recent lines and its file, ActivityMonitor's
 * row and note tracking with its event ring, SensorActivity's rate over a ten-second window, and
 * MidiScheduler's timed actions. SensorActivity takes its time from an injected Now. The scheduler
 * runs on its own clock, and the test waits on an event set by a final action.
 */
using QuaneTo.Core;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Online;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class InfraTests
{
    [Fact]
    public void LogKeepsTheNewestLinesAtOrAboveItsLevel_AndWritesThemToItsFile()
    {
        string file = Path.GetTempFileName();
        // Capacity 3 keeps three lines, and the Warn level drops the Info line.
        var log = new Log { WriteToConsole = false, Capacity = 3, MinLevel = LogLevel.Warn, FilePath = file };
        var seen = new List<LogLevel>();
        log.Line += (level, _) => seen.Add(level);
        log.Info("a", "dropped");
        for (int i = 1; i <= 4; i++) log.Warn("a", $"w{i}");
        log.Error("b", "boom");
        // Four warnings and one error pass the level, and only the newest three remain: w3, w4,
        // boom.
        Assert.Equal(new[] { "w3", "w4", "boom" }, log.Recent.Select(l => l.Split(' ')[^1]));
        Assert.EndsWith("ERROR [b] boom", log.Recent.Last());
        // Line fires for each line that passes the level, including those later pushed out of
        // Recent.
        Assert.Equal(new[] { LogLevel.Warn, LogLevel.Warn, LogLevel.Warn, LogLevel.Warn, LogLevel.Error }, seen);
        log.Flush();
        // After Flush the file holds all five lines, not only the three in Recent.
        Assert.Equal(5, File.ReadAllLines(file).Length);
        File.Delete(file);
    }

    [Fact]
    public void ActivityTracksRowsAndSoundingNotes_AndRecentReturnsTheNewestEventsOldestFirst()
    {
        var a = new ActivityMonitor();
        // One tick before the first event, so Recent with this start returns every event below.
        long start = ActivityMonitor.Now - 1;
        a.Sensor(2, 200);
        // The second argument is the row; -1 sends count toward no row.
        a.Sent([0x93, 60, 100], 2);
        a.Sent([0x93, 62, 90], -1);
        a.Sent([0x83, 62, 0], -1);                      // note off: upkeep, no event
        a.Outcome(5, ActivityKind.Filtered, 0x90, 61, 0);
        // Note 60 sounds on channel 3 at velocity 100.
        Assert.Equal(100, a.NoteAnyChannel(60, out int ch));
        Assert.Equal(3, ch);
        // 62 was turned off, so its velocity is 0.
        Assert.Equal(0, a.Note(3, 62).Velocity);
        // Row 2 got the sensor value 200 and then a send, so its state is Midi with a count of 1.
        Assert.Equal((200, (int)ActivityKind.Midi, 1L), (a.Row(2).Value, a.Row(2).State, a.Row(2).Count));
        Assert.Equal((int)ActivityKind.Filtered, a.Row(5).State);
        var all = new ActivityEvent[8];
        int n = a.Recent(all, start);
        // The note-off adds no event, so four events come back, oldest first.
        Assert.Equal(new[] { ActivityKind.Sensor, ActivityKind.Midi, ActivityKind.Midi, ActivityKind.Filtered }, all[..n].Select(e => e.Kind));
        Assert.Equal(127, all[0].Data1);                // the ring clamps sensor values
        var two = new ActivityEvent[2];
        // With room for two, Recent returns the newest two: the note on 62 and the filtered event.
        Assert.Equal(2, a.Recent(two, start));
        Assert.Equal((62, ActivityKind.Filtered), ((int)two[0].Data1, two[1].Kind));
        a.Sent([0xB3, 123, 0], -1);                     // all notes off clears the channel
        Assert.Equal(0, a.NoteAnyChannel(60, out _));
    }

    [Fact]
    public void SensorActivityRatesOverTenSeconds_AndKeepsHistoryOldestFirst()
    {
        double now = 100;
        var act = new SensorActivity { Now = () => now };
        Assert.Equal("quiet · no value yet", act.Summary("x"));
        act.Record("x", 5);
        Assert.Equal(0, act.Get("x")!.PerSecond);       // one measurement proves no rate
        foreach (var v in new[] { 5, 7, 7 }) { now += 1; act.Record("x", v); }
        var t = act.Get("x")!;
        // Records at 100, 101, 102 and 103 with values 5, 5, 7, 7: ChangedAt is 102, when 5 became
        // 7, and the repeated 7 moves only LastAt.
        Assert.Equal((1.0, 102.0, 103.0), (t.PerSecond, t.ChangedAt, t.LastAt));
        now = 112.25;
        // At 112.25 the window starts at 102.25, so only the record at 103 is left.
        Assert.Equal(0, act.Get("x")!.PerSecond);       // one sample left in the window
        // History as (age, value): the records at 102 and 103 are 10.25 and 9.25 s old, listed
        // oldest first.
        Assert.Equal(new[] { (10.25, 7), (9.25, 7) }, act.History("x", 11));
        // 10.25 s ago shows as 10 s.
        Assert.Equal("quiet · changed 10 s ago", act.Summary("x"));
    }

    [Fact]
    public void SchedulerRunsActionsInDueOrderNotEarly_SurvivesAThrow_AndClearDropsPending()
    {
        using var s = new MidiScheduler();
        var order = new List<string>();
        using var done = new ManualResetEventSlim();
        // Times are in the scheduler's own units, and FromMs converts milliseconds into them.
        long t0 = MidiScheduler.Now, due = t0 + MidiScheduler.FromMs(30), ranAt = 0;
        s.At(due, () => { order.Add("b1"); ranAt = MidiScheduler.Now; });
        s.At(due, () => order.Add("b2"));
        // The throwing action is due first, and those after it must still run.
        s.At(t0 + MidiScheduler.FromMs(5), () => throw new InvalidOperationException());
        s.At(t0 + MidiScheduler.FromMs(10), () => order.Add("a"));
        s.After(40, done.Set);
        Assert.True(done.Wait(2000));
        // a, due at 10 ms, runs before b1 and b2, due at 30 ms; the two with one due time run in
        // the order they were added.
        Assert.Equal(new[] { "a", "b1", "b2" }, order);
        Assert.True(ranAt >= due);
        s.After(20, () => order.Add("dropped"));
        // Clear drops the action due in 20 ms before it runs, so the 40 ms sleep adds nothing.
        s.Clear();
        Thread.Sleep(40);
        Assert.Equal(3, order.Count);
    }
}
