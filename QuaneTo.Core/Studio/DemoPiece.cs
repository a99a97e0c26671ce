using System.Linq;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;

namespace QuaneTo.Core.Studio;

/// <summary>The example piece the Studio can start with: a small piece in A minor with a
/// chords track, a bass track, a melody, an arpeggio, drums, two roles, the casting of the
/// players onto them, controls, and three scenes.</summary>
public static class DemoPiece
{
    /// <summary>
    /// All note positions and lengths below are in these ticks. A bar is 4 × 24 = 96 ticks, and an
    /// eighth note is 12.
    /// </summary>
    private const int TicksPerBeat = 24;

    /// <summary>
    /// Every call builds a fresh piece and fresh tracks. The presets are cloned, so tuning the arp
    /// and pad sounds never alters the shared preset.
    /// </summary>
    public static Piece Create()
    {
        // The piece: the instruments each play their own part (no harmony engine) —
        //   melody   a four-bar tune, repeated four times
        //   chords   three-note chords, each held for a bar
        //   bass     one low note a bar, and an octave up in the second half
        //   arp      the chords track arpeggiated up and down — a sound of its own
        //            (pluck), quiet under the melody
        //   drums    a steady beat — kick + snare on the backbeat, closed hi-hats
        //            in 8ths
        Piece piece = new()
        {
            Name = "Vinterljus",
            Composer = "QuaneTo",
            Bpm = 100,
            BeatsPerBar = 4,
            Key = "A",
            Scale = "Natural Minor",
        };

        // Each chord name lines up by index with its row in chordNotes and its entry in bassNotes.
        // All three lists must keep the same length and order.
        string[] progression = ["Am", "F", "C", "G"];
        int[][] chordNotes =
        [
            [57, 60, 64], // A minor      A3 C4 E4
            [53, 57, 60], // F major      F3 A3 C4
            [55, 60, 64], // C major, 2nd inversion — G3 C4 E4
            [55, 59, 62], // G major      G3 B3 D4
        ];
        // the bass — one low note per chord
        int[] bassNotes = [45, 41, 48, 43]; // A2, F2, C3, G2

        // the melody: a four-bar tune.
        // (start, length, note) in eighths
        (int at, int lenBeats, int note)[] melody =
        [
            (0, 2, 76), (2, 1, 74), (3, 1, 72), (4, 2, 74), (6, 2, 72),
            (8, 3, 69), (11, 1, 72), (12, 4, 77),
            (16, 2, 79), (18, 1, 76), (19, 1, 74), (20, 2, 72), (22, 2, 74),
            (24, 3, 74), (27, 1, 71), (28, 4, 67),
        ];

        Track melodyTrack = new() { Id = "melody", Name = "Melody", Kind = TrackKind.Melody };
        Track chordsTrack = new() { Id = "chords", Name = "Chords", Kind = TrackKind.Chords, Channel = 1 };
        Track bassTrack = new() { Id = "bass", Name = "Bass", Kind = TrackKind.Bass, Channel = 2 };
        Track arpTrack = new() { Id = "arp", Name = "Arpeggio", Kind = TrackKind.Arp, Source = "chords", Channel = 3 };
        // When no preset of that name exists, the track keeps its default sound and none of the
        // settings below are applied.
        InstrumentSettings? pluck = SynthPresets.Find("Pluck")?.Clone();
        if (pluck != null)
        {
            pluck.Enabled = true;
            pluck.EchoMix = 0.08; // a light trail behind the arpeggio
            pluck.Release = 0.12;
            pluck.Decay = 0.22;
            pluck.Cutoff = 900;
            pluck.Volume = 0.8; // a little quieter — the arp sits under the chords
            arpTrack.Sound = pluck; // the arp is its own instrument — the Pluck preset
        }
        InstrumentSettings? chordsPad = SynthPresets.Find("Soft Pad")?.Clone();
        if (chordsPad != null)
        {
            chordsPad.Enabled = true;
            chordsPad.Volume = 0.4; // under the melody
            chordsPad.EchoMix = 0.12; // a light trail behind the long chords
            chordsTrack.Sound = chordsPad; // the chords are a pad
        }
        // This is the piece-wide arpeggio. The verse and chorus then override its rate and octave
        // per scene.
        piece.Base.Options.Arp = new ArpSettings { Pattern = ArpPattern.UpDown, Rate = 1, Octaves = 2, Gate = 0.45 };
        // With FollowScale off, the drum pitches stay fixed as drum sounds instead of being moved
        // onto the scale.
        Track drumsTrack = new() { Id = "drums", Name = "Drums", Kind = TrackKind.Drums, FollowScale = false };

        for (int bar = 0; bar < 16; bar++)
        {
            // Bar 3 starts at 3 × 4 × 24 = 288 ticks. The 4L keeps the product a long.
            long barTicks = bar * 4L * TicksPerBeat;
            foreach (int pitch in chordNotes[bar % 4])
            {
                chordsTrack.Notes.Add(new Note(barTicks, TicksPerBeat * 4, pitch, velocity: 70));
            }

            // Note lengths are cut by 2 ticks so each note ends just before the next one starts.
            bassTrack.Notes.Add(new Note(barTicks, 2 * TicksPerBeat - 2, bassNotes[bar % 4], velocity: 100));
            // The second note starts at 48 + 12 = 60 ticks into the bar and lasts 36 − 2 = 34
            // ticks, ending at 94, before the bar line.
            bassTrack.Notes.Add(new Note(barTicks + 2 * TicksPerBeat + TicksPerBeat / 2, 3 * TicksPerBeat / 2 - 2,
                                         bassNotes[bar % 4] + 12, velocity: 90)); // the second half, an octave up

            // hats — closed (42) in 8ths — and the drums (36 kick, 38 snare)
            for (int eighth = 0; eighth < 8; eighth++)
            {
                // The eighths fall at 0, 12, 24 … 84 ticks. Those on the beat are accented at 90,
                // and the offbeats play at 60.
                long at = barTicks + eighth * TicksPerBeat / 2;
                drumsTrack.Notes.Add(new Note(at, TicksPerBeat / 4, 42,
                                              velocity: (eighth % 2 == 0) ? 90 : 60));
            }

            // The kicks land at tick 0 and tick 60, which is the "and" of beat three. The snares
            // land on beats two and four, at ticks 24 and 72.
            drumsTrack.Notes.Add(new Note(barTicks, TicksPerBeat / 4, 36, velocity: 120));
            drumsTrack.Notes.Add(new Note(barTicks + 2 * TicksPerBeat + TicksPerBeat / 2,
                                          TicksPerBeat / 4, 36, velocity: 100));
            drumsTrack.Notes.Add(new Note(barTicks + TicksPerBeat, TicksPerBeat / 4, 38,
                                          velocity: 110));
            drumsTrack.Notes.Add(new Note(barTicks + 3 * TicksPerBeat, TicksPerBeat / 4, 38,
                                          velocity: 110));
        }

        // the melody, the four-bar tune repeated down the sixteen bars.
        for (int bar = 0; bar < 4; bar++)
        {
            // The tune spans 32 eighths, or 4 bars. Each repeat is offset by 16 beats, which is
            // 384 ticks, so four repeats fill the 16 bars.
            foreach ((int at, int lenBeats, int note) in melody)
            {
                // For example, (12, 4, 77) in the first pass starts at tick 144 and lasts 48 − 2 =
                // 46 ticks.
                melodyTrack.Notes.Add(new Note(bar * 16L * TicksPerBeat + at * TicksPerBeat / 2,
                                               lenBeats * TicksPerBeat / 2 - 2, note, velocity: 100));
            }
        }

        // The order here sets the track order. Ids must match the Track, Source, and scene
        // references used below.
        piece.Tracks = [melodyTrack, chordsTrack, bassTrack, arpTrack, drumsTrack];

        // the people: the soloist plays with the phone's tilt; the audience is heard
        // through the microphone — its level and its pitch.
        piece.Roles =
        [
            new Role { Id = "player", Name = "Soloist", Inputs = ["Gyro.Roll", "Gyro.Pitch"] },
            new Role
            {
                Id = "crowd", Name = "Audience", Sound = RoleSound.Player,
                Inputs = ["Mic.Level", "Mic.Pitch"],
            },
        ];

        // who plays what: one player is the soloist; from two on, the soloist and the
        // audience for the rest.
        piece.Casting =
        [
            new CastingStep { Players = 1, Roles = ["player"] },
            new CastingStep { Players = 2, Roles = ["player"], Overflow = "crowd" },
        ];

        // control: the wind opens the filter; the soloist's pitch sets the melody's density;
        // the audience's level its variation, and the audience's pitch picks the scale
        // among two, each bar
        piece.Controls =
        [
            new Control { Target = "FrequencyCutoff", Input = "Weather.Wind", Range = [40, 120], Smooth = 4 },
            new Control { Target = "density", Track = "melody", Role = "player", Input = "Gyro.Pitch", Range = [0.3, 1] },
            new Control
            {
                Target = "variation", Track = "melody", Role = "crowd", Input = "Mic.Level", Range = [0, 0.5],
            },
            new Control
            {
                Target = "scale", Role = "crowd", Input = "Mic.Pitch",
                Choices = ["Natural Minor", "Dorian Mode"], When = ControlTiming.Bar,
                Many = ManyRule.Random,
            },
        ];

        // the scenes
        piece.Scenes =
        [
            // the intro: bass, chords and melody — the drums and the arpeggio
            // come in with the verse
            new Scene
            {
                // The scenes tile the 16 bars with no gaps: 0–3, 4–11, and 12–15.
                Id = "intro", Name = "Intro", Color = "Brand", From = 0, Bars = 4,
                Chords = [.. progression],
                Tracks = { ["arp"] = new() { On = false }, ["drums"] = new() { On = false } },
            },
            new Scene
            {
                Id = "verse", Name = "Verse", Color = "Primary", From = 4, Bars = 8,
                Chords = [.. progression],
                Controls =
                [
                    new Control { Target = "arp.rate", Track = "arp", Choice = "1/8" }, // the arpeggio comes in, 8ths
                    new Control { Target = "octave", Track = "arp", Value = 1 }, // sparkling above the melody
                ],
            },
            new Scene
            {
                Id = "chorus", Name = "Chorus", Color = "Success", From = 12, Bars = 4,
                Chords = [.. progression],
                Controls =
                [
                    // the wind pushes the tempo, changed at the bar
                    new Control { Target = "tempo", Input = "Weather.Wind", Range = [100, 124], When = ControlTiming.Bar, Smooth = 4 },
                    new Control { Target = "octave", Track = "melody", Value = 1 }, // the melody an octave up (scene-only)
                    new Control { Target = "octave", Track = "arp", Value = 1 }, // the arpeggio climbs as well (scene-only)
                    new Control { Target = "arp.rate", Track = "arp", Role = "player", Input = "Gyro.Roll", Choices = ["1/8", "1/16"], }, // the soloist's roll picks the arpeggio's rate
                    new Control { Target = "patch", Track = "melody", Choice = "Saw Lead" }, // a sharper lead for the chorus
                ]
            },
        ];
        // Performing plays the piece's order — the three scenes once each.
        piece.Performance.Order = [.. piece.Scenes.Select(s => new Cue { Scene = s.Id })];

        // The piece's Performance.Order holds one cue per scene, in scene order.
        return piece;
    }
}
