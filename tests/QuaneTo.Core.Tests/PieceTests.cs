using QuaneTo.Core.Engine;
using QuaneTo.Core.Studio;
using Xunit;

namespace QuaneTo.Core.Tests;

public class PieceTests
{
    static readonly ScaleLibrary Scales = new();

    [Fact]
    public void FromJson_ReadsRoomPieceAndRejectsBadJson()
    {
        var p = Piece.FromJson("""
            {"bpm":90,"beatsPerBar":3,"form":"Themes","scenes":[{"id":"a","from":0,"bars":2,"chords":["C","G"]}],
             "tracks":[{"id":"d","kind":"Drums","notes":[{"tick":0,"len":6,"pitch":36,"velocity":100}]},{"id":"m","kind":2}],}
            """)!;
        Assert.Equal((90.0, 72, PieceForm.Themes, 2), (p.Bpm, p.TicksPerBar, p.Form, p.Bars));
        Assert.Equal((9, TrackKind.Bass, "G"), (p.Tracks[0].MidiChannel, p.Tracks[1].Kind, p.SceneAt(1)!.ChordAt(1)));
        Assert.Null(Piece.FromJson("{"));
        Assert.Null(Piece.FromJson("""{"bpm":"fast"}"""));
    }

    [Fact]
    public void Sequencer_RendersScenesHarmonyAndTempoFromControls()
    {
        var p = DemoPiece.Create();
        Assert.Equal(["player", "crowd", "crowd"], p.RolesFor(3));
        var seq = new PieceSequencer(p, new ControlMixer(), Scales);
        var intro = seq.Render(0, 96);
        // the intro leaves drums and arp out: 5 melody, 3 chord and 2 bass notes, in tick order
        Assert.Equal(10, intro.Count);
        Assert.All(intro, n => Assert.Contains(n.Track, new[] { "melody", "chords", "bass" }));
        Assert.Equal(intro.OrderBy(n => n.Tick), intro);
        Assert.Contains(seq.Render(384, 480), n => n.Track == "drums");
        var h = seq.HarmonyAt(0);
        Assert.Equal((9, "Natural Minor", "Am"), (h.Key, h.Scale, h.Chord!.ToString()));
        // no wind reading: the chorus tempo control rests mid-range (100..124)
        Assert.Equal((100.0, 112.0), (seq.BpmAt(0), seq.BpmAt(12 * 96)));
        // the crowd's pitch picks Dorian: the written F of bar 1 sounds as F#; full wind, full tempo
        var mix = new ControlMixer();
        mix.Override("Mic.Pitch", 127);
        mix.SetOnline("", "Weather.Wind", 127);
        var seq2 = new PieceSequencer(p, mix, Scales);
        Assert.Equal("Dorian Mode", seq2.HarmonyAt(96).Scale);
        Assert.Equal([54, 57, 60], seq2.Render(96, 192).Where(n => n.Track == "chords").Select(n => n.Pitch));
        Assert.Equal(124, seq2.BpmAt(12 * 96));
    }

    [Fact]
    public void Player_StepsSeeksLoopsSolosAndMutes()
    {
        using var player = new PiecePlayer(DemoPiece.Create(), Scales);
        var played = new List<SeqNote>();
        player.NotePlayed += played.Add;
        Assert.True(player.Step(96));
        Assert.Equal(10, played.Count);
        player.Seek(4);
        played.Clear();
        player.Step(96);
        Assert.Contains(played, n => n.Track == "drums");
        // while anything is soloed only the solo sounds
        player.MuteTrack("drums", true);
        player.SoloTrack("melody", true);
        played.Clear();
        player.Step(96);
        Assert.All(played, n => Assert.Equal("melody", n.Track));
        player.SoloTrack("melody", false);
        played.Clear();
        player.Step(96);
        Assert.DoesNotContain(played, n => n.Track.StartsWith("drums"));
        Assert.Contains(played, n => n.Track == "bass");
        // looping the intro from bar 7 jumps to its start, then wraps
        player.LoopScene(player.Piece.Scenes[0]);
        player.Step(4 * 96 + 10);
        Assert.Equal(10, player.Playhead.Tick);
        player.LoopScene(null);
        player.Seek(16);
        Assert.False(player.Step(1));     // a linear piece ends
        var sampled = DemoPiece.Create();
        sampled.Tracks[0].Sound = new() { SampleSet = "piano" };
        using var waiting = new PiecePlayer(sampled, Scales);
        Assert.False(waiting.Play());     // not before its samples are loaded
    }

    [Fact]
    public void Arranger_GroupsLayersThenChangesOneARoundAndDucksIn()
    {
        var p = new Piece();
        foreach (var l in new[] { "pad", "bass", "drone", "pluck", "stabs" })
            p.Tracks.Add(new Track { Id = l, Name = l, Kind = TrackKind.Layer, Layer = l });
        var stabs = p.Tracks[4];
        var a = new Arranger();
        // first grouping: reports nothing, a base layer first, up to the middle of 2..4 layers
        Assert.False(a.RoundEnd(p, new double[4], false));
        Assert.Equal(["pad", "bass", "drone"], p.Tracks.Where(a.Plays).Select(x => x.Id));
        Assert.Equal(0, a.LevelAt(stabs, 0, 96));
        // energy and tension up: reconsidered only after eight bars, one layer and one drum step a round
        double[] intense = [1, 0, 1, 0];
        for (int i = 0; i < 7; i++) a.Bar();
        Assert.False(a.RoundEnd(p, intense, false));
        a.Bar();
        a.Now = 500;
        Assert.True(a.RoundEnd(p, intense, false));
        Assert.Equal(["Drums 3 → 4", "Stabs in"], a.LastChanges);
        Assert.Equal((0.35, 0.675, 1.0), (a.LevelAt(stabs, 500, 96), Math.Round(a.LevelAt(stabs, 548, 96), 6), a.LevelAt(stabs, 600, 96)));
        a.Manual.Add("stabs");
        Assert.Equal(1, a.LevelAt(stabs, 500, 96));
    }
}
