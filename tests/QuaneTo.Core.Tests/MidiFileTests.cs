/*
 * Tests MidiFile reading and writing, and PieceConvert between MIDI data and the Piece model. Song
 * builds a one-track file that the round-trip and conversion tests share. Smf hand-assembles a
 * single-track file, so that edge-case and malformed bytes can be fed to MidiFile.Read. The
 * conversion tests pass data through Write and then Read before FromMidi, so the bytes on disk are
 * what get checked.
 */
using QuaneTo.Core.Studio;
using Xunit;

namespace QuaneTo.Core.Tests;

public class MidiFileTests
{
    static MidiFileData Song()
    {
        // At 480 ppq in 3/4 a bar is 1440 ticks; the marker falls 30 ticks before bar 3, yet the
        // expected verse scene starts at bar 3. One flat in minor reads back as D minor.
        var f = new MidiFileData { Ppq = 480, Tempos = { (0, 90) }, TimeSignatures = { (0, 3, 4) }, KeySignatures = { (0, -1, true) },
                                   Markers = { (3 * 1440 - 30, "Verse") } };
        var bass = new MidiTrackData { Name = "Bass", Program = 33 };
        // Five whole-bar notes at ticks 0, 1440, … 5760, all on channel 2.
        for (int i = 0; i < 5; i++) bass.Notes.Add(new MidiNote(i * 1440, 1440, 38, 100, 2));   // each ends where the next starts
        // A 5-tick note: scaled from 480 to 24 ppq it would be 0.25 tick, and FromMidi keeps it at
        // 1.
        bass.Notes.Add(new MidiNote(5 * 1440, 5, 40, 80, 2));
        f.Tracks.Add(bass);
        return f;
    }

    [Fact]
    public void WriteThenRead_RoundTrips()
    {
        var back = MidiFile.Read(MidiFile.Write(Song()));
        Assert.Equal((480, 90.0, (3, 4), (-1, true)), (back.Ppq, back.Tempos.Single().Bpm,
            (back.TimeSignatures[0].Numerator, back.TimeSignatures[0].Denominator), (back.KeySignatures[0].Root, back.KeySignatures[0].Minor)));
        Assert.Equal((3L * 1440 - 30, "Verse"), back.Markers.Single());
        var t = Assert.Single(back.Tracks);
        Assert.Equal(("Bass", 33, 2), (t.Name, t.Program, t.Channel));
        // MidiNote compares by value, so every field of every note must survive the round trip.
        Assert.Equal(Song().Tracks[0].Notes, t.Notes);
    }

    /// <summary>
    /// Header: "MThd", length 6, format, one track, then the division as two big-endian bytes. The
    /// track length takes a single byte, so track data must stay under 256 bytes.
    /// </summary>
    static byte[] Smf(int format, int division, params byte[] track) =>
        [.. "MThd"u8, 0, 0, 0, 6, 0, (byte)format, 0, 1, (byte)(division >> 8), (byte)division, .. "MTrk"u8, 0, 0, 0, (byte)track.Length, .. track];

    [Fact]
    public void Read_SplitsFormat0ByChannel_AndRejectsWhatItCannotRead()
    {
        // Delta 0, a track-name meta event "S", a note-on on channel 0 and one on channel 1. After
        // 96 ticks (0x60), a running-status velocity-0 on ends the channel 1 note, then a note-off
        // on channel 0 and end of track. Format 0 is split into one track per channel, named from
        // 1, with 0-based channels in the notes.
        var f = MidiFile.Read(Smf(0, 96, 0, 0xFF, 0x03, 1, (byte)'S', 0, 0x90, 60, 100, 0, 0x91, 40, 90,
            0x60, 40, 0,                  // running status 0x91, velocity 0: a note-off
            0, 0x80, 60, 0, 0, 0xFF, 0x2F, 0));
        Assert.Equal(["S ch 1", "S ch 2"], f.Tracks.Select(t => t.Name));
        Assert.Equal(new MidiNote(0, 96, 40, 90, 1), f.Tracks[1].Notes.Single());
        // Twenty zero bytes carry no "MThd" header.
        Assert.Throws<MidiFile.FormatException>(() => MidiFile.Read(new byte[20]));
        Assert.Throws<MidiFile.FormatException>(() => MidiFile.Read(Smf(2, 96, 0, 0xFF, 0x2F, 0)));
        // A division with its top bit set means SMPTE frame timing rather than ticks per quarter
        // note.
        Assert.Throws<MidiFile.FormatException>(() => MidiFile.Read(Smf(1, 0xE728, 0, 0xFF, 0x2F, 0)));   // SMPTE
        Assert.Throws<MidiFile.FormatException>(() => MidiFile.Read(Smf(1, 96, 0, 60, 100)));           // no status yet
        // a file cut off inside a note-on: what came before is read, the held note ends at the last tick
        Assert.Equal(new MidiNote(0, 96, 60, 100, 0), MidiFile.Read(Smf(1, 96, 0, 0x90, 60, 100, 0x60, 0x90, 62)).Tracks.Single().Notes.Single());
    }

    [Fact]
    public void FromMidi_BuildsKeyMeterTracksScenesAndChords()
    {
        var p = PieceConvert.FromMidi(Song(), "Song");
        Assert.Equal(("D", "Natural Minor", 3, 90.0), (p.Key, p.Scale, p.BeatsPerBar, p.Bpm));
        var bass = Assert.Single(p.Tracks);
        Assert.Equal(("bass", TrackKind.Bass, false, 2), (bass.Id, bass.Kind, bass.FollowScale, bass.Channel));
        // 480 → 24 ppq divides ticks by 20: the second note at 1440 becomes tick 72, length 72.
        Assert.Equal((72L, 72, 1), (bass.Notes[1].Tick, bass.Notes[1].Len, bass.Notes[^1].Len));   // 480 ppq → 24, at least a tick
        // Bars here are 1440 ticks, so the verse marker gives a second scene from bar 3.
        Assert.Equal([("start", 0, 3), ("verse", 3, 3)], p.Scenes.Select(s => (s.Id, s.From, s.Bars)));
        var f = new MidiFileData { Ppq = 24 };
        var pad = new MidiTrackData { Name = "Pad" };
        for (int bar = 0; bar < 4; bar++)
            foreach (var n in bar % 2 == 0 ? new[] { 60, 64, 67 } : new[] { 55, 59, 62 }) pad.Notes.Add(new MidiNote(bar * 96, 96, n, 80, 0));
        f.Tracks.Add(pad);
        var s = Assert.Single(PieceConvert.FromMidi(f, "x").Scenes);     // no markers: one scene, its chords' shortest period
        Assert.Equal(("a", 4, "C G"), (s.Id, s.Bars, string.Join(" ", s.Chords!)));
        // Notes on channel 9, the General MIDI percussion channel, make a drum track.
        Assert.Equal(TrackKind.Drums, PieceConvert.TrackFrom(new MidiTrackData { Notes = { new(0, 24, 36, 100, 9) } }, 24, "d").Kind);
    }

    [Fact]
    public void ToMidi_ThenFromMidi_KeepsThePiece()
    {
        var demo = DemoPiece.Create();
        demo.Scenes[1].Bpm = 120;                       // the verse alone is faster
        var midi = PieceConvert.ToMidi(demo);
        // ToMidi writes 24 ppq; A minor has no sharps or flats, hence root 0 minor; the fifth
        // track goes on channel 9.
        Assert.Equal((24, 0, true, 9), (midi.Ppq, midi.KeySignatures[0].Root, midi.KeySignatures[0].Minor, midi.Tracks[4].Channel));
        var back = PieceConvert.FromMidi(MidiFile.Read(MidiFile.Write(midi)), "Vinterljus");
        Assert.Equal(("A", "Natural Minor", 100.0, 16), (back.Key, back.Scale, back.Bpm, back.Bars));
        Assert.Equal(["intro", "verse", "chorus"], back.Scenes.Select(s => s.Id));
        Assert.Equal([null, 120.0, null], back.Scenes.Select(s => s.Bpm));
        Assert.Equal(demo.Tracks.Sum(t => t.Notes.Count), back.Tracks.Sum(t => t.Notes.Count));
        Assert.Equal(["Am", "F", "C", "G"], back.Scenes[0].Chords!);
    }

    [Fact]
    public void ScenePatchAndRolePatch_CarryTheRolesControls()
    {
        var p = DemoPiece.Create();
        var player = p.RoleById("player")!;
        var chorus = PieceConvert.ScenePatch(p, p.Scenes[2], player);
        // the unassigned wind controls; the role's own targets have no output and are skipped
        Assert.Equal([("Weather.Wind", "FrequencyCutoff"), ("Weather.Wind", "tempo")],
            chorus.Mapping.Rows.Where(r => r.IsActive).Select(r => (r.Input, r.Output)));
        Assert.Equal((100.0, 124.0, "A", 100.0), (chorus.Options.TempoMinBpm, chorus.Options.TempoMaxBpm, chorus.Scale.SelectedKey, chorus.Options.InternalBpm));
        // Opening the arp to the player in the verse adds a Gyro.Roll → arpnote row on channel
        // "3".
        p.Scenes[1].OpenVoices.Add(new OpenVoice { Track = "arp", Role = "player" });
        Assert.Contains(PieceConvert.ScenePatch(p, p.Scenes[1], player).Mapping.Rows, r => r is { Input: "Gyro.Roll", Output: "arpnote", MidiChannel: "3" });
        var role = PieceConvert.RolePatch(p, player);
        // A role's patch has both the synth and the drums off.
        Assert.False(role.Options.Synth.Enabled || role.Options.Drums.Enabled);
        Assert.Equal([("Gyro.Roll", "velocity"), ("Gyro.Pitch", "velocity")], role.Mapping.Rows.Where(r => r.IsActive).Select(r => (r.Input, r.Output)));
    }
}
