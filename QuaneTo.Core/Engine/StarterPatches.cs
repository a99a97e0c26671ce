/*
 * Builds the app's built-in starter patches and writes them into a PatchStore, using empty marker
 * files in the store root to record which seeding and repair passes have already run. Each starter
 * is a Starter record; Write turns one into the dropdown, scale, quant, options and meta files,
 * then applies any matching entry from StarterDelays and StarterTweaks. SeedIfEmpty writes the
 * full set to a store that has no real patches yet. AddNew later adds the waves that are not yet
 * marked and runs one-time passes over copies carrying the starter author tag. Both methods
 * compare starter names exactly, so a rename in one table has to be repeated in every table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using QuaneTo.Core.Model;
using QuaneTo.Core.Audio;

namespace QuaneTo.Core.Engine;

/// <summary>
/// Starter patches, seeded exactly once on first launch (a marker file keeps
/// later edits safe).
/// </summary>
public static class StarterPatches
{
    /// <summary>
    /// Only the existence of this file in store.Root matters, and every marker is written empty.
    /// Once present, SeedIfEmpty returns false straight away, whether it seeded the store or found
    /// user patches.
    /// </summary>
    private const string Marker = "starters-v1";
    /// <summary>
    /// Gates the pass in AddNew that retrofits StarterDelays onto existing starter copies.
    /// SeedIfEmpty also writes it, because Write already applies those delays.
    /// </summary>
    private const string DelayUpdateMarker = "starters-v4-delay";
    /// <summary>
    /// SeedIfEmpty writes it because it seeds from the current definitions, so a fresh store needs
    /// none of the row repairs.
    /// </summary>
    private const string FixMarker = "starters-fix-2026-10-19";   //one-time fixes to patches already on the device (Drum Circle pads, Beat Builder)
    /// <summary>
    /// Gates the beat-kit pass at the end of AddNew. Unlike the other markers, SeedIfEmpty does not
    /// write it, so that pass still runs once over a freshly seeded store when AddNew is next
    /// called.
    /// </summary>
    private const string SoundFixMarker = "starters-fix-2026-11-02";

    /// <summary>
    /// Rows holds (input, output, channel) triples; the channel int is stored as its string. Pads
    /// is keyed by row index, not by channel, so [2] attaches pads to the third row. Snap becomes
    /// the saved quant level, and Beat, Style, Bpm and Tempo go into HostOptions.
    /// </summary>
    private sealed record Starter(string Name, string Description, string Preset, string Scale,
        string Key, (string, string, int)[] Rows, bool Mono = true, Dictionary<int, int[]>? Pads = null,
        bool Drums = false, TempoSound Tempo = TempoSound.Click, bool Beat = false, int Snap = 12,
        BeatStyle Style = BeatStyle.Eighths, double Bpm = 120);

    /// <summary>
    /// Catch-up seeds for devices that already ran an (incomplete) release:
    /// each wave has its own marker, so a new starter can be added at any time
    /// without re-adding existing names.
    /// </summary>
    private static readonly (string Marker, Starter[] Starters)[] Waves = new[]
    {
        ("starters-v2", AddedV2), ("starters-v3", AddedV3), ("starters-v5", AddedV5), ("starters-v6", AddedV6), ("starters-v7", AddedV7), ("starters-v8", AddedV8), ("starters-v9", AddedV9), ("starters-v10", AddedV10), ("starters-v11", AddedV11),
    };

    /// <summary>
    /// An expression-bodied property, so each read builds a new array. Waves reads it once during
    /// static initialisation, and because it is a property rather than a field it has a value there
    /// even though it is declared below Waves.
    /// </summary>
    private static Starter[] AddedV2 => new Starter[]
    {
        new("Shake Drums", "Shake the phone to drum: side to side plays hi-hat, snare and kick, up and down hats and clap. Tilt for a bass line. Start the tempo to lock it to a groove.",
            "Deep Bass", "Pentatonic Minor", "A",
            new[] { ("Acceleration.X", "noteonoff", 9), ("Acceleration.Z", "noteonoff", 9), ("Gyro.Roll", "noteonoff", 0) },
            true, new Dictionary<int, int[]> { [0] = new[] { 42, 38, 36 }, [1] = new[] { 42, 46, 39 } },
            true, TempoSound.Silent, false, 6, BeatStyle.Eighths, 120),
        new("Groove Shaker", "Start the tempo for a drum beat. Tilt forward and back to make it sparse or busy, left and right to play a melody, shake for claps on top.",
            "Pluck", "Pentatonic Minor", "E",
            new[] { ("Gyro.Pitch", "beatintensity", 0), ("Gyro.Roll", "noteonoff", 0), ("Acceleration.X", "noteonoff", 9) },
            true, new Dictionary<int, int[]> { [2] = new[] { 39, 37 } },
            true, TempoSound.Kick, true, 6, BeatStyle.Sixteenths, 120),
    };

    /// <summary>
    /// Although declared here, this wave sits after AddedV6 in Waves, and seeding ids follow Waves
    /// order. With four entries in All and 2+8+1+5 before it, Air Drums gets id 20 in a fresh seed.
    /// </summary>
    private static Starter[] AddedV7 => new Starter[]
    {
        new("Air Drums", "Your phone is a drumstick: point at a drum and strike. Down = kick, left = hi-hat, ahead = snare, right = tom, up = crash and ride. Harder = louder.",
            "Soft Pad", "Chromatic", "C",
            new[] { ("Stick.Hit", "noteonoff", 9), ("Stick.Force", "velocity", 9) },
            true, new Dictionary<int, int[]> { [0] = new[] { 36, 42, 38, 45, 49, 51 } },
            true, TempoSound.Silent),
        new("Hum Along", "Hum or sing – the synth plays your note in the scale, louder = more expression. Headphones keep the speaker out of the mic.",
            "Strings", "Major", "C",
            new[] { ("Mic.Pitch", "noteon", 0), ("Mic.Level", "Expression", 0) }, true, Tempo: TempoSound.Silent),
        new("Clap Beat", "Clap or knock: the drums play along, and the louder you are, the busier the beat. Start the tempo for the groove.",
            "Soft Pad", "Chromatic", "C",
            new[] { ("Mic.Clap", "noteonoff", 9), ("Mic.Level", "beatintensity", 0) },
            true, new Dictionary<int, int[]> { [0] = new[] { 39, 38, 36 } },
            true, TempoSound.Kick, true, 6, BeatStyle.Eighths, 100),
        new("Touch Synth", "Slide your finger: left/right picks the note, up/down opens the filter. Lift to stop.",
            "Saw Lead", "Pentatonic Minor", "A",
            new[] { ("Touch.X", "noteon", 0), ("Touch.Y", "FrequencyCutoff", 0) },
            Tempo: TempoSound.Silent),
    };

    /// <summary>
    /// In a fresh seed this wave starts at id 15, after All (0–3), AddedV2 (4–5), AddedV3 (6–13)
    /// and AddedV5 (14).
    /// </summary>
    private static Starter[] AddedV6 => new Starter[]
    {
        new("Arp Rider", "Start the tempo. Tilt left/right and forward/back to pick the chord the arpeggio rides on, twist for brightness.",
            "Pluck", "Natural Minor", "A",
            new[] { ("Gyro.Roll", "arpnote", 0), ("Gyro.Pitch", "arpnote", 0), ("Gyro.Jaw", "FrequencyCutoff", 0) },
            Mono: false, Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Offbeat, Bpm: 124),
        new("Beat Builder", "No notes – you build the beat. Start the tempo for the kick, then tilt forward for busier hi-hats, left/right for how loud they are, twist for snare, shake for a fill.",
            "Soft Pad", "Major", "C",
            new[] { ("Gyro.Pitch", "beatintensity", 0), ("Gyro.Roll", "beathats", 0), ("Gyro.Jaw", "beatsnare", 0), ("Acceleration.X", "beatfill", 0) },
            true, null, false, TempoSound.Kick, true, 6, BeatStyle.Sixteenths, 100),
        new("Echo Canyon", "Tilt left/right to call into the canyon, forward/back for how long the echo answers.",
            "Glass Bell", "Pentatonic Major", "D",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Gyro.Pitch", "delayamount", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 90),
        new("Deep Arp", "A low, wandering arpeggio: turn around and tilt to choose the notes. Start the tempo for a slow halftime beat.",
            "Deep Bass", "Dorian Mode", "E",
            new[] { ("Compass North", "arpnote", 0), ("Gyro.Pitch", "arpnote", 0) },
            Mono: false, Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Halftime, Bpm: 80),
        new("Shaker Party", "Start the tempo for a party beat, tilt for keys, shake for claps and cowbell on top.",
            "Square Keys", "Mixolydian Mode", "G",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Acceleration.X", "noteonoff", 9), ("Gyro.Pitch", "beatintensity", 0) },
            true, new Dictionary<int, int[]> { [1] = new[] { 39, 56 } },
            true, TempoSound.Kick, true, 6, BeatStyle.Offbeat, 118),
    };

    /// <summary>
    /// A single starter whose four camera color rows all feed arpnote. It gets its delay from
    /// StarterDelays and has no tweak.
    /// </summary>
    private static Starter[] AddedV5 => new Starter[]
    {
        new("Color Arpeggios", "Point the camera at colors: they become a chord that plays as a rippling arpeggio. More colors, richer chords – one color plays its own chord.",
            "Glass Bell", "Major", "C",
            new[] { ("Color 1", "arpnote", 0), ("Color 2", "arpnote", 0), ("Color 3", "arpnote", 0), ("Color 4", "arpnote", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 100),
    };

    /// <summary>
    /// Drum Circle's first row here already carries the pad triple that the fix pass in AddNew
    /// installs on older copies.
    /// </summary>
    private static Starter[] AddedV3 => new Starter[]
    {
        new("Night Drive", "Start the tempo for a four-on-the-floor beat. Tilt forward and back to build it up, left and right for a lead, twist to open the filter.",
            "Saw Lead", "Natural Minor", "A",
            new[] { ("Gyro.Pitch", "beatintensity", 0), ("Gyro.Roll", "noteonoff", 0), ("Gyro.Jaw", "FrequencyCutoff", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Offbeat, Bpm: 122),
        new("Style Surfer", "Start the tempo and turn around – every direction is a different beat. Tilt forward for more, left and right for keys, shake for a fill.",
            "Square Keys", "Dorian Mode", "D",
            new[] { ("Compass North", "beatstyle", 0), ("Gyro.Pitch", "beatintensity", 0), ("Gyro.Roll", "noteonoff", 0), ("Acceleration.X", "beatfill", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Eighths, Bpm: 110),
        new("Tilt Tempo", "Start the tempo: tilt forward and back to speed the shuffle up or slow it down, left and right to play a blues lick.",
            "Pluck", "Blues Minor", "E",
            new[] { ("Gyro.Pitch", "tempo", 0), ("Gyro.Roll", "noteonoff", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Shuffle, Bpm: 96),
        new("Wobble Walk", "Start the tempo for a heavy halftime beat. Tilt left and right for the wobble bass, shake to open the filter – a hard shake drops a fill.",
            "Wobble", "Natural Minor", "F",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Acceleration.Z", "FrequencyCutoff", 0), ("Acceleration.X", "beatfill", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Halftime, Bpm: 140),
        new("Drum Circle", "Only drums: shake side to side for kick, snare and tom, up and down for clap and cowbell, forward and back for hats and ride – one drum per shake.",
            "Soft Pad", "Chromatic", "C",
            new[] { ("Acceleration.X", "noteonoff", 9), ("Acceleration.Y", "noteonoff", 9), ("Acceleration.Z", "noteonoff", 9) },
            true, new Dictionary<int, int[]> { [0] = new[] { 36, 38, 45 }, [1] = new[] { 39, 56 }, [2] = new[] { 42, 46, 51 } },
            true, TempoSound.Silent, false, 6),
        new("Compass Choir", "Turn around slowly – each direction holds a string chord note. Tilt forward and back for how loud, left and right for vibrato.",
            "Strings", "Major", "G",
            new[] { ("Compass North", "noteon", 0), ("Gyro.Pitch", "Expression", 0), ("Gyro.Roll", "Modulation_Wheel", 0) },
            Tempo: TempoSound.Silent),
        new("Rain Bells", "Turn the phone in every direction to let glass bells fall like rain.",
            "Glass Bell", "Pentatonic Major", "C",
            new[] { ("Orientation.X", "noteonoff", 0), ("Orientation.Y", "velocity", 0) },
            Mono: false, Tempo: TempoSound.Silent),
        new("Magnet Drone", "A floating drone: move the phone near metal, speakers and magnets to bend the note, the filter and the resonance.",
            "Soft Pad", "Whole Tone", "C",
            new[] { ("MagneticField.X", "noteon", 0), ("MagneticField.Y", "FrequencyCutoff", 0), ("MagneticField.Z", "Resonance", 0) },
            Tempo: TempoSound.Silent),
    };

    /// <summary>
    /// The largest wave at eleven starters. In a fresh seed it takes ids 24 to 34.
    /// </summary>
    private static Starter[] AddedV8 => new Starter[]
    {
        new("Drop Zone", "Start the tempo and dance: the beat rolls while you move. Stand still – breakdown. Move again – the drop! Tilt to pick the arpeggio's chord.",
            "Saw Lead", "Natural Minor", "F",
            new[] { ("Gyro.Roll", "arpnote", 0), ("Gyro.Pitch", "arpnote", 0), ("Gyro.Jaw", "FrequencyCutoff", 0) },
            Mono: false, Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Offbeat, Bpm: 126),
        new("Walk the Beat", "Start the tempo and go for a walk: the beat follows your steps, every step is the kick. Tilt the phone for a melody. Stand still and it slows down.",
            "Pluck", "Pentatonic Major", "G",
            new[] { ("Steps.Cadence", "tempo", 0), ("Steps.Step", "noteonoff", 9), ("Gyro.Roll", "noteonoff", 0) },
            true, new Dictionary<int, int[]> { [1] = new[] { 36 } },
            true, TempoSound.Silent, true, 6, BeatStyle.Eighths, 110),
        new("Night Walk", "Phone in your hand, start the tempo and walk: your pace sets the tempo, the arpeggio drifts with the way you face.",
            "Glass Bell", "Dorian Mode", "D",
            new[] { ("Steps.Cadence", "tempo", 0), ("Compass North", "arpnote", 0), ("Gyro.Pitch", "arpnote", 0) },
            Mono: false, Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Halftime, Bpm: 90),
        new("Elevator", "Lift the phone up and down – or take the stairs: higher = higher notes (about ±3 m). Tilt to play the note again.",
            "Strings", "Major", "C",
            new[] { ("Barometer", "noteon", 0), ("Gyro.Roll", "FrequencyCutoff", 0) },
            Tempo: TempoSound.Silent),
        new("Talk Box", "Look at the screen: turn your head for the note, open your mouth to open the sound (wah!), raise your brows for more. Look away to stop.",
            "Saw Lead", "Pentatonic Minor", "A",
            new[] { ("Face.Turn", "noteon", 0), ("Face.Mouth", "FrequencyCutoff", 0), ("Face.Brows", "Resonance", 0) },
            Tempo: TempoSound.Silent),
        new("Smile Arp", "A face arpeggio: turn and tilt your head to pick the chord, smile to make it brighter. Look away and it stops.",
            "Glass Bell", "Major", "E",
            new[] { ("Face.Turn", "arpnote", 0), ("Face.Tilt", "arpnote", 0), ("Face.Smile", "FrequencyCutoff", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 100),
        new("Head Nod", "Start the tempo and nod along: nod deeper for a busier beat, turn your head for the bass line, open your mouth for a fill.",
            "Deep Bass", "Pentatonic Minor", "E",
            new[] { ("Face.Nod", "beatintensity", 0), ("Face.Turn", "noteonoff", 0), ("Face.Mouth", "beatfill", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Sixteenths, Bpm: 92),
        new("Sing Over Beat", "Start the tempo and sing or hum along – the synth follows your voice in key, and the louder you sing, the busier the beat.",
            "Soft Pad", "Major", "C",
            new[] { ("Mic.Pitch", "noteon", 0), ("Mic.Level", "beatintensity", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Halftime, Bpm: 84),
        new("Drum Jam", "Air Drums with a band: start the tempo for a soft beat and play the kit on top with the phone as your drumstick.",
            "Soft Pad", "Chromatic", "C",
            new[] { ("Stick.Hit", "noteonoff", 9), ("Stick.Force", "velocity", 9) },
            true, new Dictionary<int, int[]> { [0] = new[] { 36, 42, 38, 45, 49, 51 } },
            true, TempoSound.Kick, true, 6, BeatStyle.Shuffle, 96),
        new("Touch Arp", "Hold your finger on the pad: left/right and up/down pick the chord, the arpeggio sparkles with a rising echo. Lift to stop.",
            "Pluck", "Lydian Mode", "F",
            new[] { ("Touch.X", "arpnote", 0), ("Touch.Y", "arpnote", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 110),
        new("DJ Pad", "Start the tempo, then DJ the beat with one finger: left/right = how busy, top = breakdown (only hi-hats), bottom = the drop on the next bar. Shake for a fill.",
            "Soft Pad", "Major", "C",
            new[] { ("Touch.X", "beatintensity", 0), ("Touch.Y", "beatbreakdown", 0), ("Acceleration.X", "beatfill", 0) },
            Tempo: TempoSound.Kick, Beat: true, Snap: 6, Style: BeatStyle.Offbeat, Bpm: 124),
    };

    /// <summary>
    /// Each starter here has five rows, the most of any starter, so Write needs
    /// DropdownData.Normalize to leave at least five rows.
    /// </summary>
    private static Starter[] AddedV9 => new Starter[]
    {
        new("Weather Chimes", "The weather where you are plays along: the wind blows the chimes, warmer is brighter, more clouds give a longer echo, rain makes the beat busier. Tilt the phone to play on top.",
            "Glass Bell", "Pentatonic Major", "D",
            new[] { ("Weather.Gust", "arpnote", 0), ("Weather.Temp", "FrequencyCutoff", 0), ("Weather.Clouds", "delayamount", 0), ("Weather.Rain", "beatintensity", 0), ("Gyro.Roll", "noteonoff", 0) },
            Mono: false, Tempo: TempoSound.Silent, Beat: true, Snap: 6, Style: BeatStyle.Halftime, Bpm: 80),
        new("Night Sky", "The sky over your place plays: the time of day picks the chord, the full moon opens the sound, the aurora chance adds echo – and every plane that flies past rings a bell. Tilt to play on top.",
            "Soft Pad", "Lydian Mode", "E",
            new[] { ("Sky.Hour", "arpnote", 0), ("Sky.MoonLight", "FrequencyCutoff", 0), ("Space.Aurora", "delayamount", 0), ("Planes.Pass", "noteonoff", 0), ("Gyro.Roll", "noteonoff", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 70),
        new("Planet Pulse", "Start the tempo: every new earthquake in the world is a drum hit, bigger quakes hit harder, a busy hour makes the beat busier, the solar wind opens the sound. Tilt for a bass line.",
            "Deep Bass", "Phrygian Mode", "E",
            new[] { ("Quakes.Hit", "noteonoff", 9), ("Quakes.Mag", "velocity", 9), ("Quakes.Count", "beatintensity", 0), ("Space.Wind", "FrequencyCutoff", 0), ("Gyro.Roll", "noteonoff", 0) },
            true, new Dictionary<int, int[]> { [0] = new[] { 49 } },
            true, TempoSound.Kick, true, 6, BeatStyle.Halftime, 88),
    };

    /// <summary>
    /// A single starter. Its Air rows map to three synth targets and the delay amount.
    /// </summary>
    private static Starter[] AddedV10 => new Starter[]
    {
        new("Fresh Air", "The air where you are colours the sound: more sun (UV) is brighter, worse air gets edgier, pollen adds echo. Tilt the phone to play.",
            "Soft Pad", "Pentatonic Major", "G",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Air.UV", "FrequencyCutoff", 0), ("Air.Quality", "Resonance", 0), ("Air.Pollen", "delayamount", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 90),
    };

    /// <summary>
    /// Every starter in this wave has a StarterTweaks entry built with Samples. For these, the
    /// Preset name only sets the synth parameters, because the tweak then turns the synth off.
    /// </summary>
    private static Starter[] AddedV11 => new Starter[]
    {
        new("Grand Tilt", "A real grand piano: tilt the phone to play, tip it forward to play harder. The sound is downloaded once, then it works offline.",
            "Pluck", "Major", "C",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Gyro.Pitch", "velocity", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 90),
        new("Marimba Arp", "A wooden marimba rolls up and down: tilt to pick the chord, turn to move it. Start the tempo and play along.",
            "Pluck", "Pentatonic Major", "F",
            new[] { ("Gyro.Roll", "arpnote", 0), ("Gyro.Pitch", "arpnote", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 100),
        new("Real Wind Chimes", "Hand chimes in the wind where you are: every gust rings them. Tilt the phone to ring them yourself.",
            "Glass Bell", "Lydian Mode", "D",
            new[] { ("Weather.Gust", "arpnote", 0), ("Gyro.Roll", "noteonoff", 0) },
            Mono: false, Tempo: TempoSound.Silent, Bpm: 70),
        new("Baroque Compass", "A harpsichord that follows the compass: turn around to play the notes, like a slow baroque melody.",
            "Pluck", "Harmonic Minor", "D",
            new[] { ("Compass North", "noteon", 0), ("Gyro.Roll", "velocity", 0) },
            Tempo: TempoSound.Silent, Bpm: 80),
    };

    /// <summary>
    /// Per-starter option tweaks, applied when a starter is written.
    /// </summary>
    private static readonly Dictionary<string, Action<HostOptions>> StarterTweaks = new()
    {
        ["Arp Rider"] = o => o.Arp = new ArpSettings { Pattern = ArpPattern.UpDown, Rate = 1, Octaves = 2, Gate = 0.5 },
        ["Beat Builder"] = o => { o.Beat.Intensity = 0.8; o.Beat.Variation = 0.4; o.Beat.Kit = "Analog 808"; },
        ["Deep Arp"] = o =>
        {
            // Each arp tweak assigns a whole new ArpSettings, so any arp field not listed takes
            // the ArpSettings defaults, not the preset's values.
            o.Arp = new ArpSettings { Pattern = ArpPattern.Random, Rate = 3, Octaves = 3, Gate = 0.4 };
            o.Octave = -1;
            o.Beat.Intensity = 0.4;
        },
        ["Echo Canyon"] = o => o.Synth.Cutoff = 3500,
        ["Shaker Party"] = o => { o.Beat.Intensity = 0.7; o.Beat.Hats = 0.6; },
        ["Air Drums"] = o =>
        {
            // Air Drums and Drum Jam both set the kit name and the pad table together, so the
            // stored pads come from the same kit function the name refers to.
            o.Drums.Kit = "Analog 909";
            o.Drums.Pads = DrumSettings.Kits.Analog909();
            o.Drums.Volume = 0.9;
            o.Quantize = false;
        },
        ["Hum Along"] = o => { o.ScaleMode = ScaleMode.Snap; o.Synth.Release = 0.25; },
        ["Clap Beat"] = o =>
        {
            // Only the starting intensity is set here. Whatever the Mic.Level row does with
            // beatintensity at runtime is up to the engine, not this table.
            o.Beat.Intensity = 0.3;
            o.Quantize = false;
        },
        ["Drop Zone"] = o =>
        {
            // Drop Zone is the only starter that sets AutoBreakdown, which matches its description
            // of a breakdown when the player stands still.
            o.Beat.AutoBreakdown = true;
            o.Arp = new ArpSettings { Pattern = ArpPattern.Up, Rate = 1, Octaves = 2, Gate = 0.45 };
        },
        ["Walk the Beat"] = o =>
        {
            // Walk the Beat and Night Walk both map Steps.Cadence to tempo. Each of them sets the
            // tempo bounds to 40 and 200 bpm.
            o.TempoMinBpm = 40;
            o.TempoMaxBpm = 200;
            o.Beat.Intensity = 0.5;
            o.Quantize = false;
        },
        ["Night Walk"] = o =>
        {
            // Same tempo bounds as Walk the Beat, with a quieter intensity and the 808 beat kit.
            // The beat kit is separate from Drums.Kit, which the sound pass does not touch.
            o.TempoMinBpm = 40;
            o.TempoMaxBpm = 200;
            o.Beat.Intensity = 0.35;
            o.Beat.Kit = "Analog 808";
            o.Arp = new ArpSettings { Pattern = ArpPattern.UpDown, Rate = 1, Octaves = 2, Gate = 0.5 };
        },
        ["Talk Box"] = o => o.Synth.Resonance = 0.6,
        ["Smile Arp"] = o => o.Arp = new ArpSettings { Pattern = ArpPattern.Up, Rate = 1, Octaves = 2, Gate = 0.5 },
        ["Head Nod"] = o => { o.Beat.Intensity = 0.5; o.Beat.Kit = "Analog 808"; o.Octave = -1; },
        ["Sing Over Beat"] = o => { o.ScaleMode = ScaleMode.Snap; o.Synth.Release = 0.3; o.Beat.Intensity = 0.4; },
        ["Drum Jam"] = o =>
        {
            // The same kit and pad setup as Air Drums, plus a soft backing beat, because this
            // starter also has Beat enabled.
            o.Drums.Kit = "Analog 909";
            o.Drums.Pads = DrumSettings.Kits.Analog909();
            o.Drums.Volume = 0.9;
            o.Beat.Intensity = 0.25; o.Beat.Hats = 0.5; o.Quantize = false;
        },
        ["Touch Arp"] = o => o.Arp = new ArpSettings { Pattern = ArpPattern.Random, Rate = 1, Octaves = 3, Gate = 0.4 },
        ["DJ Pad"] = o => o.Beat.Intensity = 0.6,
        ["Grand Tilt"] = Samples("lc-grand-piano"),
        ["Marimba Arp"] = o => { Samples("lc-marimba")(o); o.Arp = new ArpSettings { Pattern = ArpPattern.UpDown, Rate = 1, Octaves = 2, Gate = 0.5 }; },
        ["Real Wind Chimes"] = Samples("lc-hand-chimes"),
        ["Baroque Compass"] = Samples("lc-harpsichord"),
    };

    /// <summary>
    /// Returns a closure so that a tweak entry can be a plain value, or can be called inside a
    /// larger lambda as Marimba Arp does. For example, Grand Tilt ends with the sampler enabled on
    /// "lc-grand-piano", OneShot and Loop false, and the synth disabled. This happens because
    /// synthToo defaults to false and the tweak runs after Write sets Synth.Enabled to true.
    /// </summary>
    private static Action<HostOptions> Samples(string set, bool kit = false, bool synthToo = false) => o =>
    {
        o.Sampler.Enabled = true;
        o.Sampler.SampleSet = set;
        o.Sampler.Channel = -1;
        // kit maps to OneShot. None of the shown entries pass kit or synthToo, so every sample
        // starter gets looping off, one-shot off and the synth off.
        o.Sampler.OneShot = kit;
        o.Sampler.Loop = false;
        o.Synth.Enabled = synthToo;
    };

    /// <summary>
    /// Factories rather than shared instances, so each patch copy gets its own DelaySettings
    /// object. Write uses this table for new copies and AddNew's delay pass uses it for old ones.
    /// Keys must match Starter.Name exactly; "Compass Bells" is defined in All.
    /// </summary>
    private static readonly Dictionary<string, Func<DelaySettings>> StarterDelays = new()
    {
        ["Compass Bells"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 4, Decay = 0.6, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Rain Bells"] = () => new DelaySettings { Enabled = true, Time = 3, Repeats = 5, Decay = 0.6, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Night Drive"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 3, Decay = 0.55, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Style Surfer"] = () => new DelaySettings { Enabled = true, Time = 5, Repeats = 3, Decay = 0.6, Type = DelayType.Rise, Target = DelayTarget.Notes },
        ["Compass Choir"] = () => new DelaySettings { Enabled = true, Time = 7, Repeats = 3, Decay = 0.5, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Color Arpeggios"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 3, Decay = 0.5, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Arp Rider"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 2, Decay = 0.45, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Echo Canyon"] = () => new DelaySettings { Enabled = true, Time = 3, Repeats = 6, Decay = 0.7, Type = DelayType.Rise, Target = DelayTarget.Notes },
        ["Deep Arp"] = () => new DelaySettings { Enabled = true, Time = 7, Repeats = 3, Decay = 0.5, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Touch Synth"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 3, Decay = 0.55, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Hum Along"] = () => new DelaySettings { Enabled = true, Time = 3, Repeats = 2, Decay = 0.4, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Groove Shaker"] = () => new DelaySettings { Enabled = true, Time = 6, Repeats = 2, Decay = 0.5, Type = DelayType.Echo, Target = DelayTarget.Drums },
        ["Drop Zone"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 2, Decay = 0.45, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Elevator"] = () => new DelaySettings { Enabled = true, Time = 7, Repeats = 3, Decay = 0.55, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Smile Arp"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 3, Decay = 0.5, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Sing Over Beat"] = () => new DelaySettings { Enabled = true, Time = 3, Repeats = 2, Decay = 0.45, Type = DelayType.Echo, Target = DelayTarget.Notes },
        ["Touch Arp"] = () => new DelaySettings { Enabled = true, Time = 1, Repeats = 4, Decay = 0.6, Type = DelayType.Rise, Target = DelayTarget.Notes },
    };

    /// <summary>
    /// The base set, seeded first with ids 0 to 3, and All[0] becomes the selected patch. These
    /// entries belong to no wave, so only SeedIfEmpty ever writes them; AddNew never adds them
    /// back.
    /// </summary>
    private static readonly Starter[] All =
    {
        new("Tilt Pad", "Tilt the phone left and right to play soft chords, forward and back for how hard.",
            "Soft Pad", "Major", "C",
            new[] { ("Gyro.Roll", "noteonoff", 0), ("Gyro.Pitch", "velocity", 0), ("Gyro.Jaw", "FrequencyCutoff", 0) },
            Tempo: TempoSound.Click),
        new("Compass Bells", "Turn around slowly – every direction rings its own bell.",
            "Glass Bell", "Pentatonic Major", "D",
            new[] { ("Compass North", "noteonoff", 0) }),
        new("Shake Pluck", "Shake and swing the phone to pluck notes.",
            "Pluck", "Pentatonic Minor", "A",
            new[] { ("Acceleration.X", "noteonoff", 0), ("Acceleration.Y", "velocity", 0), ("Acceleration.Z", "FrequencyCutoff", 0) }),
        new("Color Keys", "Point the camera at colors – each color plays a note.",
            "Square Keys", "Major", "F",
            new[] { ("Color 1", "noteonoff", 0), ("Color 2", "noteonoff", 0), ("Color 3", "noteonoff", 0) },
            Mono: false),
    };

    /// <summary>
    /// Returns true only when it wrote the full starter set. In every other case it leaves the
    /// store untouched, except for possibly writing Marker.
    /// </summary>
    public static bool SeedIfEmpty(PatchStore store, ScaleLibrary scales)
    {
        // Checked before loading the patch list, so later launches cost only one file-existence
        // test.
        if (File.Exists(Path.Combine(store.Root, Marker))) return false;
        var existing = store.LoadPatchList();
        // Two kinds of store count as empty: one with no patches, and one with exactly a single
        // patch named "Patch0" whose patchInfo.json file is missing. Anything else counts as user
        // data. For example, a lone "Patch0" that does have patchInfo.json is kept, the store is
        // marked, and new starters are left to AddNew.
        if (existing.Patches.Count != 0 &&
            !(existing.Patches.Count == 1 && existing.Patches[0].Name == "Patch0" &&
              !File.Exists(Path.Combine(store.PatchDir(existing.Patches[0].Id), "patchInfo.json"))))
        {
            // Marking here stops this check from running again. AddNew still adds any unmarked
            // waves to the user's list.
            File.WriteAllText(Path.Combine(store.Root, Marker), "");
            return false;
        }

        // The new list replaces the stored one wholesale when saved. In the placeholder case, the
        // "Patch0" entry disappears and Write overwrites whatever was stored under id 0.
        var list = new QuaneToPatchesData { Patches = new() };
        // The starters are concatenated as All first, then waves in Waves order, and the array
        // index becomes the patch id. This gives Tilt Pad 0, Color Keys 3, Shake Drums 4, and the
        // last starter of AddedV11 42.
        var all = All.Concat(Waves.SelectMany(w => w.Starters)).ToArray();
        for (int i = 0; i < all.Length; i++)
        {
            // The id equals the array index, so ids are dense and unique within this seed.
            list.Patches.Add(new PatchInfo { Id = i, Name = all[i].Name });
            Write(store, scales, i, all[i]);
        }
        //every wave is already on a phone that takes this path: record the markers
        foreach (var w in Waves) File.WriteAllText(Path.Combine(store.Root, w.Marker), "");
        //and the delay defaults are already written - nothing left for the retro pass to do
        File.WriteAllText(Path.Combine(store.Root, DelayUpdateMarker), "");
        //and the fixes below read All, which already carries the final descriptions
        File.WriteAllText(Path.Combine(store.Root, FixMarker), "");
        // Selects Tilt Pad by both id and name. This relies on All[0] having been written with id
        // 0 by the loop above.
        list.SelectedPatchId = 0;
        list.SelectedPatchName = All[0].Name;
        store.SavePatchList(list);
        // Marker is written last. If anything above throws, the marker is absent, so the next call
        // re-enters and rebuilds the list from scratch.
        File.WriteAllText(Path.Combine(store.Root, Marker), "");
        return true;
    }

    /// <summary>
    /// Seeds starter patches that do not exist yet (catch-up for phones that
    /// already ran an earlier, incomplete release). Only runs when no patch
    /// name matches, so nothing is overwritten or duplicated. True when added.
    /// </summary>
    public static bool AddNew(PatchStore store, ScaleLibrary scales)
    {
        // Set by any pass that runs, even one that ends up changing no patch.
        bool any = false;
        // Each wave is checked independently in Waves order, so a store can be missing any subset
        // of waves and get exactly those.
        foreach (var (marker, starters) in Waves)
        {
            if (File.Exists(Path.Combine(store.Root, marker))) continue;
            // Reloaded for every wave, so the ids handed out by an earlier wave in this same call
            // are seen when picking the next id.
            var list = store.LoadPatchList();
            foreach (var s in starters)
            {
                if (list.Patches.Any(p => p.Name == s.Name)) continue; //already on this phone
                // The next id is one past the current maximum, not the count, so gaps are never
                // reused. For example, ids {0, 5} give 6, and an empty list gives 0.
                int id = list.Patches.Count == 0 ? 0 : list.Patches.Max(p => p.Id) + 1;
                list.Patches.Add(new PatchInfo { Id = id, Name = s.Name });
                Write(store, scales, id, s);
            }
            // Saved once per wave, after all of that wave's patch files are written.
            store.SavePatchList(list);
            // Marked even when every starter in the wave was skipped as a duplicate name, so that
            // wave is never retried.
            File.WriteAllText(Path.Combine(store.Root, marker), "");
            any = true;
        }
        //catch-up for phones that already ran the first starter wave: add the
        //delay defaults to starter copies whose delay is still off
        if (!File.Exists(Path.Combine(store.Root, DelayUpdateMarker)))
        {
            // Only touches patches whose name has a delay factory and whose meta carries the
            // author tag that Write sets. A user patch that happens to share a starter name, but
            // has a different author, is skipped.
            foreach (var info in store.LoadPatchList().Patches)
                if (StarterDelays.TryGetValue(info.Name, out var factory) &&
                    PatchCatalog.LoadMeta(store, info.Id).Author == "QuaneTo")
                {
                    var p = store.LoadPatch(info.Id, scales);
                    // A delay that is already enabled, whether by the user or by an earlier write,
                    // keeps its settings. Only disabled delays get the starter default.
                    if (!p.Options.Delay.Enabled)
                    {
                        // Replaces the whole DelaySettings object, so any disabled-delay fields
                        // the user had set are discarded.
                        p.Options.Delay = factory();
                        store.SaveOptions(info.Id, p.Options);
                    }
                }
            // Written after the loop, so an exception while processing a patch leaves the pass to
            // run again from the start.
            File.WriteAllText(Path.Combine(store.Root, DelayUpdateMarker), "");
            any = true;
        }
        //one-time fixes to starter copies already on the device
        if (!File.Exists(Path.Combine(store.Root, FixMarker)))
        {
            // Only Drum Circle and Beat Builder copies that carry the author tag are considered.
            // The `or` pattern applies to the name, and the author test is joined with &&.
            foreach (var info in store.LoadPatchList().Patches)
                if (info.Name is "Drum Circle" or "Beat Builder" &&
                    PatchCatalog.LoadMeta(store, info.Id).Author == "QuaneTo")
                {
                    var p = store.LoadPatch(info.Id, scales);
                    // The rows are edited in place on the loaded dropdown, which is then saved
                    // whole if anything changed.
                    var rows = p.Dropdown.Rows;
                    bool changed = false;
                    // Matches only the exact old pad triple on the first row, with that row's
                    // input unchanged. A copy whose row the user has edited, or whose pads are
                    // null (which fails the property pattern), is left alone.
                    if (info.Name == "Drum Circle" && rows.Count > 0 &&
                        rows[0].Input == "Acceleration.X" && rows[0].Pads is { Count: 3 } pads && pads[0] == 36 && pads[1] == 45 && pads[2] == 47)
                    {
                        rows[0].Pads = new() { 36, 38, 45 }; //Shake side to side = kick, snare, tom, as described
                        changed = true;
                    }
                    // Runs for Drum Circle too, but the name test inside keeps it from changing
                    // anything there. On Beat Builder, every row with the retired output is
                    // remapped, not just the first one.
                    foreach (var r in rows)
                        if (info.Name == "Beat Builder" && r.Output == "beatkick")
                        {
                            r.Output = "beatintensity";
                            changed = true;
                        }
                    // Only copies that actually changed are saved and get their description
                    // refreshed. Untouched copies keep whatever description the user has.
                    if (changed)
                    {
                        store.SaveDropdown(info.Id, p.Dropdown);
                        // Loaded fresh rather than reusing the meta from the author check, which
                        // was not kept.
                        var m = PatchCatalog.LoadMeta(store, info.Id);
                        // Looked up by name across All and every wave. If no starter has that
                        // name, the meta is not saved and only the dropdown change persists.
                        var starter = All.Concat(Waves.SelectMany(w => w.Starters)).FirstOrDefault(x => x.Name == info.Name);
                        if (starter is not null) { m.Description = starter.Description; PatchCatalog.SaveMeta(store, info.Id, m); }
                    }
                }
            // Marked even if no copy matched, so this pass runs at most once per store.
            File.WriteAllText(Path.Combine(store.Root, FixMarker), "");
            any = true;
        }

        //starter copies still on the Analog 909 beat kit move to Soft & smooth
        if (!File.Exists(Path.Combine(store.Root, SoundFixMarker)))
        {
            // Unlike the passes above, this one is not limited to particular names: every
            // author-tagged copy is loaded, and only those whose beat kit has the old name are
            // saved.
            foreach (var info in store.LoadPatchList().Patches)
            {
                if (PatchCatalog.LoadMeta(store, info.Id).Author != "QuaneTo") continue;
                var p = store.LoadPatch(info.Id, scales);
                if (p.Options.Beat.Kit == "Analog 909")
                {
                    // Only Options.Beat.Kit is renamed. Drums.Kit, which Air Drums and Drum Jam
                    // set to the same kit name, is not touched.
                    p.Options.Beat.Kit = "Soft & smooth";
                    store.SaveOptions(info.Id, p.Options);
                }
            }
            File.WriteAllText(Path.Combine(store.Root, SoundFixMarker), "");
            any = true;
        }
        // True when any wave was added or any pass ran, even if every pass found nothing to
        // change.
        return any;
    }

    /// <summary>
    /// Writes the dropdown, scale, quant, options and finally the meta with the author tag. Because
    /// the meta comes last, a copy is not recognised by the later fix passes unless every earlier
    /// file was written.
    /// </summary>
    private static void Write(PatchStore store, ScaleLibrary scales, int id, Starter s)
    {
        var dd = new DropdownData();
        // Normalize runs before the rows are indexed. The loop below relies on it leaving at least
        // s.Rows.Length rows, which is five for the largest starters.
        dd.Normalize();
        // Rows past the starter's own keep whatever Normalize put there. Pads come from the
        // dictionary entry with the same row index, copied to a list, so Drum Circle row 1 gets
        // [39, 56] and rows without an entry get null. The channel int is stored as its decimal
        // string, so 9 becomes "9".
        for (int i = 0; i < s.Rows.Length; i++)
            dd.Rows[i] = new MappingRow
            {
                Input = s.Rows[i].Item1, Output = s.Rows[i].Item2, MidiChannel = s.Rows[i].Item3.ToString(),
                Pads = s.Pads != null && s.Pads.TryGetValue(i, out var p) ? p.ToList() : null
            };
        store.SaveDropdown(id, dd);
        // Stores the library's full scale and key lists, together with the starter's names as the
        // selection. Whether those names exist in the lists is not checked here.
        store.SaveScale(id, new ScaleKeyData
        {
            Scales = scales.ScaleTypes.ToList(), Keys = scales.Keys.ToList(),
            SelectedScale = s.Scale, SelectedKey = s.Key
        });
        // Snap defaults to 12 on the record, while the starters that set it use 6.
        store.SaveQuant(id, new MidiQuantData { SelectedQuantLevel = s.Snap });
        // Every starter starts in Snap scale mode with MIDI port output off. Hum Along and Sing
        // Over Beat set ScaleMode.Snap again in their tweaks.
        var opts = new HostOptions { SendToMidiPort = false, NoteonMonophonic = s.Mono, ScaleMode = ScaleMode.Snap, TempoSound = s.Tempo };
        opts.Beat.Style = s.Style;
        opts.Beat.Enabled = s.Beat;
        opts.InternalBpm = s.Bpm;
        // The delay is applied before the preset and the tweak, so a tweak that touches Delay
        // would override the table entry.
        if (StarterDelays.TryGetValue(s.Name, out var mkDelay)) opts.Delay = mkDelay();
        // If no preset has the starter's Preset name, the first preset in SynthPresets.All is used
        // instead of failing.
        var preset = SynthPresets.All.FirstOrDefault(p => p.Preset == s.Preset) ?? SynthPresets.All[0];
        opts.Synth.ApplyPreset(preset);
        // Set after ApplyPreset, so the synth starts enabled whatever the preset carries. A
        // Samples tweak that runs afterwards can still switch it off.
        opts.Synth.Enabled = true;
        opts.Drums.Enabled = s.Drums;
        if (StarterTweaks.TryGetValue(s.Name, out var tweak)) tweak(opts);    //per-starter tweaks, after the delay defaults
        // Options are saved only after the tweak has run, so the stored file already includes
        // every per-starter change.
        store.SaveOptions(id, opts);
        // The Author "QuaneTo" written here is what every later fix pass checks for before it
        // edits a copy.
        PatchCatalog.SaveMeta(store, id, new PatchMeta { Description = s.Description, Author = "QuaneTo", Published = false });
    }
}
