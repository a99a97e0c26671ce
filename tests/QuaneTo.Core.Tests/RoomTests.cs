/*
 * Tests room MIDI handling: RoomMidi splitting and joining byte streams, who may play which
 * controller, and naming controllers from messages. It also checks RoomMidiPlayer placing peers'
 * notes on the RoomTimeline grid and releasing one player's notes. Last, RoomSound copies host
 * options and round-trips as JSON.
 */
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class RoomTests
{
    [Fact]
    public void SplitKeepsNotesProgramsAndCcs_AndDropsEverythingBroken()
    {
        byte[] blob =
        [
            0x90, 60, 100,        // note on
            0xF8, 7,              // clock byte and a stray data byte
            0xC1, 5,              // program change: one data byte
            0xB0, 7, 100,         // CC
            0xB0, 123, 0,         // channel mode message
            0xE0, 0, 64,          // pitch bend
            0x90, 61, 0x85, 62,   // cut short: a status byte in a data slot
            0x80, 60,             // truncated tail
        ];
        // Only note, program change and ordinary CC messages survive. The clock byte, the stray
        // byte, channel-mode CC 123, pitch bend, the note broken by a status byte and the
        // truncated tail are all dropped.
        var msgs = RoomMidi.Split(blob);
        Assert.Equal(new[] { new byte[] { 0x90, 60, 100 }, [0xC1, 5], [0xB0, 7, 100] }, msgs);
        Assert.Equal(new byte[] { 0x90, 60, 100, 0xC1, 5, 0xB0, 7, 100 }, RoomMidi.Join(msgs));
    }

    [Fact]
    public void PlayersWriteOwnedControllersAndNotesButNotRoomSettings()
    {
        // Maps a controller name to the one player allowed to send it.
        var owners = new Dictionary<string, string> { ["FrequencyCutoff"] = "ann" };
        Assert.True(RoomMidi.MayPlay("FrequencyCutoff", owners, "ann"));
        Assert.False(RoomMidi.MayPlay("FrequencyCutoff", owners, "bob"));
        Assert.False(RoomMidi.MayPlay("Resonance", owners, "ann"));      // unowned controller
        Assert.False(RoomMidi.MayPlay("tempo", owners, "ann"));
        // Notes need no ownership; any player may send them.
        Assert.True(RoomMidi.MayPlay("noteon", owners, "bob"));
        foreach (var name in new[] { "Modulation_Wheel", "Expression", "Resonance", "FrequencyCutoff" })
            Assert.Equal(name, RoomMidi.ControllerOf([0xB3, (byte)Outputs.FixedCc(name)!.Value, 0]));
        // An unnamed CC reads as "ccvalue", a program change as "midipatch", and a note as no
        // controller.
        Assert.Equal(("ccvalue", "midipatch", null), (RoomMidi.ControllerOf([0xB0, 20, 1]), RoomMidi.ControllerOf([0xC0, 3]), RoomMidi.ControllerOf([0x90, 60, 1])));
    }

    [Fact]
    public void PeerNotesLandOnTheRoomGridAndKeepTheirLength_ReleaseEndsOnePlayersNotes()
    {
        var tl = new RoomTimeline();
        var s = new RoomTimeline.Settings(120, 4, "C", "Major", 6, 0, 0);
        tl.Update(s, null!);
        var played = new List<(string From, double Delay, byte[] Msg)>();
        var player = new RoomMidiPlayer(tl, (f, d, m) => played.Add((f, d, m)));
        // Sent at 1000 and received at 1010, the on waits for the next 125 ms step at 1125: a
        // delay of 115.
        player.Receive("ann", 1000, [0x90, 60, 100], now: 1010);      // next 125 ms step: 1125
        // 1300 + 125 = 1425, minus now 1320, gives 105.
        player.Receive("ann", 1300, [0x80, 60, 0], now: 1320);        // off keeps the 125 ms shift: 1425
        player.Receive("bob", 1300, [0x80, 60, 0], now: 1320);        // an off without its on: at once
        Assert.Equal(new[] { 115.0, 105.0, 0.0 }, played.Select(p => Math.Round(p.Delay, 6)));
        player.Receive("ann", 2000, [0x90, 61, 90], now: 2000);
        player.Receive("bob", 2000, [0x91, 62, 90], now: 2000);
        played.Clear();
        // Release sends an immediate note-off for the one player's held note; the other player's
        // note keeps sounding, so one remains.
        player.Release("ann");
        Assert.Equal(("ann", 0.0), (played.Single().From, played.Single().Delay));
        Assert.Equal(new byte[] { 0x80, 61, 0 }, played.Single().Msg);
        Assert.Equal(1, player.Sounding);
    }

    [Fact]
    public void RoomSoundIsAnIndependentCopyThatRoundTripsAsJson()
    {
        var o = new HostOptions { TempoSound = TempoSound.Kick };
        o.Beat.Style = BeatStyle.Shuffle;
        // Of takes a copy, so later changes to the options leave it as it was.
        var sound = RoomSound.Of(o);
        o.Beat.Style = BeatStyle.Offbeat;               // later edits don't reach the copy
        Assert.Equal(BeatStyle.Shuffle, sound.Beat.Style);
        var json = sound.ToJson();
        Assert.Contains("\"tempoSound\"", json);
        var back = RoomSound.FromJson(json)!;
        Assert.Equal((TempoSound.Kick, BeatStyle.Shuffle, o.Synth.Preset), (back.TempoSound, back.Beat.Style, back.Synth.Preset));
        // An empty string, broken JSON and a literal null all read as no sound.
        Assert.All(new[] { "", "{ broken", "null" }, j => Assert.Null(RoomSound.FromJson(j)));
    }
}
