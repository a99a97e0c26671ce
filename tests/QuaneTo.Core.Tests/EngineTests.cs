/*
 * Drives QuaneToEngine with a stub MIDI device that records each message sent and accepts fed
 * input such as clock bytes. Row sets a patch row's input, output and channel through UpdateRow.
 * ProcessSensor then turns a client's sensor message into notes, velocities and controller
 * changes, which the tests read back from Sent. Each test gets a fresh temporary folder for the
 * patch store, deleted in Dispose.
 */
using QuaneTo.Core;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;
using StubMidi;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class EngineTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("qt-engine").FullName;
    readonly MidiDevice _midi = new();
    readonly QuaneToEngine _e;

    public EngineTests() => _e = new QuaneToEngine(new PatchStore(_dir), _midi, new Log { WriteToConsole = false });

    /// <summary>
    /// The engine is disposed before its folder is deleted.
    /// </summary>
    public void Dispose() { _e.Dispose(); Directory.Delete(_dir, true); }

    void Row(int i, string input, string output, string ch = "0")
    {
        // The channel is given as text counted from 0, so "2" shows as status 0x92 and "3" as
        // 0xB3.
        _e.UpdateRow(i, "input", input); _e.UpdateRow(i, "output", output); _e.UpdateRow(i, "midichannel", ch);
    }

    /// <summary>
    /// Sensor type 2 carries pitch at index 3 and roll at index 4 of the MIDI values.
    /// </summary>
    static SensorMessage Gyro(int pitch, int roll) => new() { SensorType = 2, MidiValues = [0, 0, 0, pitch, roll, 0] };

    [Fact]
    public void SensorPlaysScaleFittedMonoNotesWithRowVelocity_AndClientGoneEndsThem()
    {
        Row(0, "Gyro.Roll", "noteon", "2");
        Row(1, "Gyro.Pitch", "velocity");
        _e.ProcessSensor("a", Gyro(50, 61));            // C major, scale mode Off: C# is dropped
        Assert.Empty(_midi.Sent);
        _e.UpdateOptions(o => o.ScaleMode = ScaleMode.Snap);
        _midi.Clear();
        _e.ProcessSensor("a", Gyro(50, 61));            // snapped down to C (tie → lower)
        _e.ProcessSensor("a", Gyro(50, 61));            // same note on the same row: not struck again
        _e.ProcessSensor("a", Gyro(0, 64));             // new note ends the old; velocity at least 1
        _e.ClientGone("a");
        // Expected: on 60 at velocity 50 from the pitch row, off 60 when 64 starts, on 64 with
        // velocity 0 raised to 1, and off 64 from ClientGone.
        Assert.Equal(new[] { new byte[] { 0x92, 60, 50 }, [0x82, 60, 0], [0x92, 64, 1], [0x82, 64, 0] }, _midi.Sent);
    }

    [Fact]
    public void QuantizedNotesWaitForTheGrid_AndANoteWithItsOwnOffInOneBatchIsDropped()
    {
        Row(0, "Gyro.Roll", "noteon");
        // 0xF8 is the MIDI timing-clock byte; each Feed of one counts as a tick.
        _midi.Feed(new StringReader("F8"));             // external clock: tick 0, clock running
        _e.ProcessSensor("a", Gyro(0, 60));
        Assert.Empty(_midi.Sent);                       // waits for the 1/8 grid (12 ticks)
        for (int t = 1; t <= 12; t++) _midi.Feed(new StringReader("F8"));
        // With no velocity row, the note sounds at 127.
        Assert.Equal(new[] { new byte[] { 0x90, 60, 127 } }, _midi.Sent);
        _midi.Clear();
        _e.ProcessSensor("a", Gyro(0, 62));             // off 60 + on 62
        _e.ProcessSensor("a", Gyro(0, 64));             // off 62 + on 64: on 62 and its off cancel
        for (int t = 13; t <= 24; t++) _midi.Feed(new StringReader("F8"));
        // Both sends fall inside one grid step, so on 62 and off 62 are queued together and
        // cancel, leaving off 60 and on 64.
        Assert.Equal(new[] { new byte[] { 0x80, 60, 0 }, [0x90, 64, 127] }, _midi.Sent);
    }

    [Fact]
    public void DrumPadsPlayTheirPadNoteOnlyAfterRealMovement()
    {
        _e.UpdateOptions(o => o.Drums.Enabled = true);
        Row(0, "Acceleration.X", "noteonoff", "9");     // default pads 36, 38, 42
        _midi.Clear();
        // Three acceleration readings on the drum row; only channel-10 notes (0x99) are checked.
        foreach (int x in new[] { 10, 14, 100 })
            _e.ProcessSensor("a", new SensorMessage { SensorType = 9, MidiValues = [x, 0, 0] });
        Assert.Equal(new[] { new byte[] { 0x99, 36, 127 }, [0x99, 42, 127] }, _midi.Sent.Where(m => m[0] == 0x99));
    }

    [Fact]
    public void PanicEndsSoundingNotesThenResetsEveryChannel_AndRearmsCcDedupe()
    {
        Row(0, "Gyro.Roll", "noteon");
        Row(1, "Gyro.Pitch", "FrequencyCutoff", "3");
        _e.ProcessSensor("a", Gyro(40, 60));
        _e.ProcessSensor("a", Gyro(40, 60));            // same CC value again: not resent
        // Row 1 maps pitch to CC 74 on channel 3; the repeated 40 goes out once.
        Assert.Single(_midi.Sent, m => m[0] == 0xB3);
        _midi.Clear();
        _e.Panic();
        var sent = _midi.Sent;
        // Panic first ends the sounding note 60, then sends four messages for each of the 16
        // channels, CC 123 among them.
        Assert.Equal(new byte[] { 0x80, 60, 0 }, sent[0]);
        Assert.Equal(1 + 16 * 4, sent.Count);
        Assert.All(Enumerable.Range(0, 16), ch => Assert.Contains(sent, m => m[0] == (0xB0 | ch) && m[1] == 123));
        _midi.Clear();
        _e.ProcessSensor("a", Gyro(40, 60));
        // After Panic the dedupe is cleared, so the unchanged pitch 40 goes out again as CC 74.
        Assert.Contains(_midi.Sent, m => m is [0xB3, 74, 40]);
    }
}
