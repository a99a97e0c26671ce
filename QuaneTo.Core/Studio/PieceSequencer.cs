using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Meanings;

namespace QuaneTo.Core.Studio;

/// Turns a piece and its mix into the notes to play, and answers what each note
/// should sound like. The song and the mix are never touched.
public sealed class PieceSequencer
{
    public const int PeriodBars = 8;
    public const int PhraseBars = 4;

    readonly Piece _piece;
    readonly ControlMixer _mix;
    readonly ScaleLibrary _scales;
    readonly Dictionary<(string, string, string?), Harmony> _harmonies = new();
    readonly MeaningCatalog _cat = MeaningCatalog.Default;
    readonly double[] _meanings = new double[MeaningCatalog.Default.Count];
    double[] _meaningsShown = new double[MeaningCatalog.Default.Count];
    long _meaningsSlot = long.MinValue;
    readonly Dictionary<string, int> _inputsNow = new();
    readonly Dictionary<string, (long Bar, double Value)> _latched = new();
    readonly object _meaningLock = new();
    /// A part's fixed id, cached: this runs for every note of every pass.
    readonly Dictionary<(string, string), string> _partIds = new();
    readonly int[] _chord = new int[16];
    readonly Dictionary<string, int[]> _voices = new();
    readonly Dictionary<string, int> _counterLast = new();

    public PieceSequencer(Piece piece, ControlMixer mixer, ScaleLibrary scales)
    {
        _piece = piece;
        _mix = mixer;
        _scales = scales;
    }

    public Piece Piece => _piece;

    Harmony Harmony(string key, string scale, string? chord)
    {
        // Locked because Harmony is reached both from rendering and from the public query methods.
        lock (_harmonies)
        {
            if (_harmonies.TryGetValue((key, scale, chord), out var made)) return made;
            made = new Harmony(_scales, key, scale, ChordSymbol.Parse(chord));
            // The cache is emptied whole once it passes 512 entries, keeping its size bounded
            // however many chords a piece visits.
            if (_harmonies.Count > 512) _harmonies.Clear();
            _harmonies[(key, scale, chord)] = made;
            return made;
        }
    }

    public Harmony WrittenHarmony(long tick)
    {
        var scene = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
        return Harmony(scene?.Key ?? _piece.Key, scene?.Scale ?? _piece.Scale, null);
    }

    public Harmony HarmonyAt(long tick)
    {
        var bar = (int)(tick / _piece.TicksPerBar);
        if (_piece.SceneAt(bar) is not { } scene) return Harmony(_piece.Key, _piece.Scale, null);
        var key = ChoiceAt(scene, "key", null, tick) ?? scene.Key ?? _piece.Key;
        var scale = ChoiceAt(scene, "scale", null, tick) ?? ModeFor(scene.Scale ?? _piece.Scale, Pos("harmony.mode", null, tick));
        // A key or scale chosen by a control that the scale library does not know falls back to
        // the scene's, then the piece's.
        if (!_scales.ScaleTypes.Contains(scale)) scale = scene.Scale ?? _piece.Scale;
        if (!_scales.Keys.Contains(key)) key = scene.Key ?? _piece.Key;
        var chord = scene.ChordAt(bar - scene.From);
        var chords = ChoiceAt(scene, "chords", null, tick);
        if (chords is not null)
        {
            var line = chords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A chords choice is a space-separated line cycled by bar within the scene: for three
            // chords, the fourth bar uses the first again.
            if (line.Length > 0) chord = line[(bar - scene.From) % line.Length];
        }
        if (_piece.Meanings && !string.IsNullOrEmpty(chord))
            chord = Functional(scene, bar, chord, key, scene.Scale ?? _piece.Scale, scale, tick);
        return Harmony(key, scale, string.IsNullOrEmpty(chord) ? null : chord);
    }

    /// Reharmonizes a written chord by harmony.function. Where the scale changed,
    /// the chord becomes the new scale's triad on the same step. With enough
    /// pressure, the last bar of each period (and of the scene) closes on the
    /// tonic, the bar before it and the period's fourth bar take the dominant, and
    /// its second and sixth bars may borrow the next chord's secondary dominant.
    /// In core bars a new chord is used only where the melody fits it.
    string? Functional(Scene s, int bar, string chordName, string key, string writtenScale, string scale, long tick)
    {
        var given = ChordSymbol.Parse(chordName);
        if (given is null) return chordName;
        var wh = Harmony(key, writtenScale, null);
        var nh = Harmony(key, scale, null);
        ChordSymbol stepChord = given;
        int homeStep = -1;
        // A written root that is a plain step of a seven-step written scale gives homeStep;
        // anything else leaves it -1, so the chord is never remapped by step.
        var (degree, _, accidental) = wh.Degree(48 + given.Root);
        if (accidental == 0 && wh.Steps.Length == 7) homeStep = degree;
        if (homeStep >= 0 && scale != writtenScale && nh.Steps.Length == 7)
            stepChord = Triad(nh, homeStep, given.Quality.Contains('7'));
        var pressure = Pos("harmony.function", null, tick);
        // Low pressure, or a new scale without seven steps, keeps only the step remap.
        if (pressure <= 0.2 || nh.Steps.Length != 7) return stepChord.ToString();
        // Core: the new chord stays only where the melody fits it.
        string Keep(ChordSymbol q) => s.InCore(bar - s.From) && !HoldsCore(s, bar, q, nh, wh)
            ? stepChord.ToString() : q.ToString();
        var off = bar - s.From;
        // off counts bars from the scene start; the eighth bar of each period, and the scene's
        // last bar, are cadences.
        var cadence = off % PeriodBars == PeriodBars - 1 || off == s.Bars - 1;
        // The scene's second-to-last bar counts as pre-dominant only when the scene has at least
        // two bars.
        var preDom = !cadence && (off % PeriodBars == PeriodBars - 2 || s.Bars >= 2 && off == s.Bars - 2);
        // The dominant root is seven semitones above the key; above 0.5 pressure it takes a
        // seventh.
        var dom = new ChordSymbol((nh.Key + 7) % 12, pressure > 0.5 ? "7" : "");
        if (cadence) return Keep(Triad(nh, 0, false));
        if (preDom || off % PeriodBars == 3) return Keep(dom);
        // A minor chord on the fifth step gives way to the dominant.
        if (homeStep == 4 && stepChord.Quality.StartsWith('m')) return Keep(dom);
        // The secondary dominant of the next bar's chord.
        if (pressure > 0.6 && (off % PeriodBars == 1 || off % PeriodBars == 5)
            && bar + 1 < s.From + s.Bars)
        {
            // Looks up the next bar's already reharmonized chord.
            var next = HarmonyAt((bar + 1) * (long)_piece.TicksPerBar).Chord;
            // No secondary dominant toward the same root, the tonic, or the chord being replaced.
            if (next is not null && next.Root != given.Root && next.Root != nh.Key % 12 && next.Root != stepChord.Root)
                return Keep(new ChordSymbol((next.Root + 7) % 12, "7"));
        }
        return stepChord.ToString();
    }

    /// Whether every melody note on the bar's half-bar grid, remapped into the
    /// current harmony, is a tone of c.
    bool HoldsCore(Scene s, int bar, ChordSymbol c, Harmony now, Harmony written)
    {
        var raised = c.Mask();
        var t0 = (long)bar * _piece.TicksPerBar;
        var t1 = t0 + _piece.TicksPerBar;
        foreach (var t in _piece.Tracks)
        {
            if (t.Kind != TrackKind.Melody) continue;
            foreach (var n in t.Notes)
            {
                // Only notes on the 48-tick grid inside this bar are checked.
                if (n.Tick < t0 || n.Tick >= t1 || n.Tick % 48 != 0) continue;
                var p = now.Remap(n.Pitch, written);
                // Negative remapped pitches are folded into 0..11 before the lookup.
                if (!raised[((p % 12) + 12) % 12]) return false;
            }
        }
        return true;
    }

    bool InCore(Scene? s, long tick) => _piece.Meanings && s is not null && s.InCore((int)(tick / _piece.TicksPerBar) - s.From);

    static ChordSymbol Triad(Harmony h, int step, bool seventh)
    {
        var root = h.Pitch(step, 4);
        var i3 = h.Pitch(step + 2, 4) - root;
        var i5 = h.Pitch(step + 4, 4) - root;
        var i7 = h.Pitch(step + 6, 4) - root;
        // Any other third and fifth fall back to a major quality.
        var q = i3 == 3 && i5 == 7 ? "m" : i3 == 4 && i5 == 7 ? "" : i3 == 3 && i5 == 6 ? "dim" : i3 == 4 && i5 == 8 ? "aug" : "";
        if (seventh) q = (q, i7) switch
        {
            ("", 10) => "7",
            ("", 11) => "maj7",
            ("m", 10) => "m7",
            ("m", 11) => "mmaj7",
            ("dim", 10) => "m7b5",
            ("dim", 9) => "dim7",
            _ => q,
        };
        // Folded to 0..11 so a negative pitch from Pitch still gives a valid root.
        return new ChordSymbol(((root % 12) + 12) % 12, q);
    }

    /// The chord the piece writes at this tick, or null outside every scene.
    string? WrittenChord(long tick)
    {
        var bar = (int)(tick / _piece.TicksPerBar);
        var scene = _piece.SceneAt(bar);
        return scene?.ChordAt(bar - scene.From);
    }

    bool Altered(long tick, out Harmony now)
    {
        now = HarmonyAt(tick);
        if (!_piece.Meanings || now.Chord is null) return false;
        var written = ChordSymbol.Parse(WrittenChord(tick));
        // A written chord that does not parse, or differs in root or quality, counts as altered.
        return written is null || written.Root != now.Chord.Root || written.Quality != now.Chord.Quality;
    }

    /// Nearest chord tone below or above, so an added voice agrees with what is
    /// sounding; a pitch the chord already holds is left alone.
    static int Snap(Harmony h, int pitch)
    {
        if (h.Chord is not { } c) return pitch;
        var raised = c.Mask();
        // Searches up to five semitones each way, lower first at each distance; a pitch the chord
        // holds returns at d = 0.
        for (int d = 0; d <= 5; d++)
        {
            if (raised[((pitch - d) % 12 + 12) % 12]) return pitch - d;
            if (raised[((pitch + d) % 12 + 12) % 12]) return pitch + d;
        }
        return pitch;
    }

    /// Colour controls act on the voicing only: harmony.warmth bends the third,
    /// harmony.color adds upper tones. Left alone on a period's last bar and a
    /// scene's last bar.
    int Colour(Track t, long tick, int[] chord, int n)
    {
        // Add skips tones already present and stops at the buffer's end.
        void Add(int p) { if (n < chord.Length && Array.IndexOf(chord, p, 0, n) < 0) chord[n++] = p; }
        if (!_piece.Meanings || n == 0) return n;
        var bar = (int)(tick / _piece.TicksPerBar);
        // A period's eighth bar or a scene's last bar is left uncoloured.
        if (_piece.SceneAt(bar) is { } here && ((bar - here.From) % PeriodBars == 7 || bar - here.From == here.Bars - 1)) return n;
        var color = Pos("harmony.color", t, tick);
        var warmth = Pos("harmony.warmth", t, tick);
        var now = HarmonyAt(tick);
        var root = chord[0];
        if (warmth < -0.4)
            for (int i = 0; i < n; i++)
                if (chord[i] == now.Move(root, 2))
                    chord[i] = now.Move(root, warmth < -0.7 ? 1 : 3);
        if (color > 0.15) Add(now.Move(root, 6));
        if (color > 0.4) Add(now.Move(root, 8));
        // A chord holding a minor third above its root takes a seventh-step tone; otherwise the
        // ninth-step position.
        var triad = Array.IndexOf(chord, root + 3, 0, n) >= 0;
        if (color > 0.65) Add(now.Move(root, triad ? 10 : 12));
        // Over a root seven semitones above the key, the flat ninth is added at the top.
        if (color > 0.85 && ((root - now.Key) % 12 + 12) % 12 == 7) Add(root + 13);
        if (color <= 0.15 && warmth > 0.4) Add(warmth > 0.6 ? now.Move(root, 8) : now.Move(root, 5));
        // Sorted so chord[0] stays the lowest tone for the callers that read it as root.
        Array.Sort(chord, 0, n);
        return n;
    }

    public double BpmAt(long tick)
    {
        var s = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
        if (s is not null && ValueAt(s, "tempo", null, tick) is { } v) return v;
        // Without a tempo control, a tempo position of ±1 moves the scene's bpm by ±10%.
        return (s?.Bpm ?? _piece.Bpm) * (1 + 0.1 * Pos("tempo", null, tick));
    }

    /// Per-track property values in effect this bar, keyed "track/property".
    /// Controls reaching this bar's scene combine per their rules. With meanings
    /// on, a track with no filter controls gets its filter and edge positions.
    public Dictionary<string, object> PropertiesAt(long tick)
    {
        var result = new Dictionary<string, object>();
        var s = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
        if (s is null) return result;
        Dictionary<string, Combiner>? numbers = null;
        foreach (var (owner, c) in _piece.ControlsIn(s))
        {
            var t = ControlTargets.Find(c.Target);
            if (t is null) continue;
            var key = c.PropertyKey;
            if (t.Kind == ControlKind.Range)
            {
                // A control the mix gives no value for is skipped, so it neither starts nor joins
                // a combination.
                if (_mix.Value(owner, c, tick, _piece.TicksPerBar) is not { } v) continue;
                numbers ??= new Dictionary<string, Combiner>();
                numbers[key] = numbers.TryGetValue(key, out var prev)
                    ? prev.Add(c, v) : Combiner.Start(c, v);
            }
            else if (_mix.Choice(owner, c, tick, _piece.TicksPerBar) is { } word) result[key] = word;
        }
        if (numbers != null)
            foreach (var (key, agg) in numbers) result[key] = agg.Result;
        if (_piece.Meanings)
            foreach (var track in _piece.Tracks)
            {
                // A control for the whole mix, keyed without a track, also counts as a filter
                // control for every track.
                if (!result.ContainsKey($"{track.Id}/FrequencyCutoff") && !result.ContainsKey("FrequencyCutoff"))
                    result[$"{track.Id}/~filter"] = Pos("filter.cutoff", track, tick);
                if (!result.ContainsKey($"{track.Id}/Resonance") && !result.ContainsKey("Resonance"))
                    result[$"{track.Id}/~edge"] = Pos("filter.resonance", track, tick);
            }
        return result;
    }

    /// What each control is heard doing, keyed by the property it drives.
    /// Numbers for one property combine per their rules; anything else is kept
    /// as heard.
    public Dictionary<string, object> HeardAt(long tick)
    {
        var result = new Dictionary<string, object>();
        var s = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
        if (s is null) return result;
        Dictionary<string, Combiner>? numbers = null;
        foreach (var (owner, c) in _piece.ControlsIn(s))
        {
            if (_mix.Heard(owner, c) is not { } heard) continue;
            if (heard is double v)
            {
                numbers ??= new Dictionary<string, Combiner>();
                numbers[c.PropertyKey] = numbers.TryGetValue(c.PropertyKey, out var prev)
                    ? prev.Add(c, v) : Combiner.Start(c, v);
            }
            else result[c.PropertyKey] = heard;
        }
        if (numbers != null)
            foreach (var (key, agg) in numbers) result[key] = agg.Result;
        return result;
    }

    /// The open voice this bar's scene lists for a track, or null.
    public OpenVoice? OpenVoiceAt(string track, long tick) =>
        _piece.SceneAt((int)(tick / _piece.TicksPerBar))?.OpenVoices.FirstOrDefault(v => v.Track == track);

    /// The control for a target and track: the scene's own first, else the
    /// whole piece's.
    (Scene owner, Control c)? Find(Scene s, string target, string? track)
    {
        foreach (var c in s.Controls)
            if (c.Target == target && c.Track == track) return (s, c);
        foreach (var c in _piece.Controls)
            if (c.Target == target && c.Track == track) return (_piece.WholePiece, c);
        return null;
    }

    /// The scene's controls for a target and track, combined per their rule;
    /// the whole piece's only where the scene has none.
    double? ValueAt(Scene s, string target, string? track, long tick)
    {
        Combiner? acc = null;
        var found = false;
        void Take(Scene owner, Control c)
        {
            if (c.Target != target || c.Track != track) return;
            found = true;
            if (_mix.Value(owner, c, tick, _piece.TicksPerBar) is { } v)
                acc = acc is { } a ? a.Add(c, v) : Combiner.Start(c, v);
        }
        foreach (var c in s.Controls) Take(s, c);
        // The whole piece's controls are read only when the scene has none for this target and
        // track, even if the scene's give no value.
        if (!found) foreach (var c in _piece.Controls) Take(_piece.WholePiece, c);
        return acc is { } res ? res.Result : null;
    }

    string? ChoiceAt(Scene s, string target, string? track, long tick) =>
        Find(s, target, track) is var (owner, c) ? _mix.Choice(owner, c, tick, _piece.TicksPerBar) : null;

    /// Whether a track sounds on this bar: not where the scene leaves it out,
    /// a control turns it off, or the scene holds an open voice for it.
    bool TrackOn(Scene? s, Track t, long tick)
    {
        if (s is null) return true;
        if (!s.Plays(t.Id) || ChoiceAt(s, "on", t.Id, tick) == "off") return false;
        foreach (var v in s.OpenVoices)
            if (v.Track == t.Id) return false;
        return true;
    }

    /// The meanings at `tick`, as the sequencer applies them: the measurements
    /// of the mix, overridden for any the author set by hand. All zero when
    /// meanings are off.
    public double[] MeaningsAt(long tick)
    {
        // A fresh all-zero array with one slot per meaning.
        if (!_piece.Meanings) return new double[_meanings.Length];
        lock (_meaningLock)
        {
            UpdateMeanings(tick, force: true);
            return (double[])_meanings.Clone();
        }
    }

    /// The meanings last measured. Display only: the app's meaning bars.
    public double[] MeaningsNow { get { lock (_meaningLock) return (double[])_meaningsShown.Clone(); } }

    /// The track's type as the component table names it: its layer for a
    /// layer track, else by what the track carries. Null where nothing applies.
    public static string? TrackType(Track t) => t.Layer ?? t.Kind switch
    {
        TrackKind.Melody => "melody",
        TrackKind.Chords => "comp",
        TrackKind.Bass => "bass",
        TrackKind.Arp => "arp",
        TrackKind.Beat or TrackKind.Drums => "drums",
        _ => null,
    };

    /// A meanings position, -1..1. Zero where meanings are off, the component
    /// is unknown, or it does not apply to the track. Held per beat, bar or
    /// phrase according to the component's level.
    public double Pos(string component, Track? t, long tick)
    {
        if (!_piece.Meanings || !_cat.Components.TryGetValue(component, out var c)) return 0;
        if (t != null && !c.AppliesTo(TrackType(t))) return 0;
        // Beats are 24 ticks; a phrase is PhraseBars bars.
        long level = c.Level switch
        {
            "beat" => tick / 24,
            "bar" => tick / _piece.TicksPerBar,
            "phrase" => tick / (_piece.TicksPerBar * PhraseBars),
            _ => -1,
        };
        lock (_meaningLock)
        {
            // Latched per moment: one read must agree with itself.
            if (level >= 0 && _latched.TryGetValue(component, out var hit) && hit.Bar == level) return hit.Value;
            UpdateMeanings(tick);
            var v = MeaningCatalog.Position(c, _meanings);
            if (level >= 0) _latched[component] = (level, v);
            return v;
        }
    }

    void UpdateMeanings(long tick, bool force = false)
    {
        // Measurements are refreshed at most once per four ticks unless forced.
        if (!force && tick / 4 == _meaningsSlot) return;
        _meaningsSlot = tick / 4;
        PortableShims.Clear(_meanings);
        _mix.InputsNow(_inputsNow);
        foreach (var (source, value) in _inputsNow) _cat.Add(source, value, _meanings);
        for (int i = 0; i < _meanings.Length; i++)
            _meanings[i] = _mix.MeaningManual(_cat.Meanings[i].Id) ?? Math.Clamp(_meanings[i], -1, 1);
        // The display copy is filled under the same lock, so MeaningsNow never sees a half-written
        // set.
        Array.Copy(_meanings, _meaningsShown, _meanings.Length);
    }

    /// Arp rates in ticks, from slowest to fastest; rhythm.subdivision moves
    /// along them from the written rate.
    static readonly int[] Subdivisions = { 24, 12, 8, 6, 4 };

    /// Modes from darkest to brightest; harmony.mode moves along them from the
    /// written scale.
    public static readonly string[] Modes =
    {
        "Phrygian Mode", "Natural Minor", "Dorian Mode", "Mixolydian Mode", "Major", "Lydian Mode",
    };

    public static string ModeFor(string written, double pos)
    {
        int i = Array.IndexOf(Modes, written);
        // A scale not in Modes, or a zero position, keeps the written scale.
        if (i < 0 || pos == 0) return written;
        // Steps left toward the bright end for a positive pos, toward the dark end for a negative
        // one.
        int avail = pos > 0 ? Modes.Length - 1 - i : i;
        // rungs is |pos| times the steps available toward that end, capped at 2.5, rounded away
        // from zero, so it never runs past either end. Example: from "Dorian Mode" (index 2) with
        // pos 0.5, avail is 3, 0.5 * 2.5 = 1.25 rounds to 1, giving "Mixolydian Mode"; with pos
        // 1.0, 2.5 rounds to 3, giving "Lydian Mode".
        int rungs = (int)Math.Round(Math.Abs(pos) * Math.Min(2.5, avail), MidpointRounding.AwayFromZero);
        return Modes[i + Math.Sign(pos) * rungs];
    }

    static readonly ArpPattern[] Patterns =
        { ArpPattern.Up, ArpPattern.UpDown, ArpPattern.Down, ArpPattern.Random };

    static ArpPattern PatternFor(ArpPattern written, double pos)
    {
        int i = Array.IndexOf(Patterns, written);
        return i >= 0 && pos != 0 ? Patterns[Math.Clamp(i + (int)Math.Round(1.5 * pos), 0, Patterns.Length - 1)] : written;
    }

    static readonly Comparison<SeqNote> ByTickAndPitch = (a, b) =>
        a.Tick == b.Tick ? a.Pitch.CompareTo(b.Pitch) : a.Tick.CompareTo(b.Tick);

    /// A per-track value from this bar's scene: the track's own control first,
    /// else one covering every track; null where none applies.
    public double? SoundControl(Track t, string target, long tick)
    {
        var s = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
        return s is null ? null : ValueAt(s, target, t.Id, tick) ?? ValueAt(s, target, null, tick);
    }

    /// All notes in [from, to), ordered by tick.
    public List<SeqNote> Render(long from, long to)
    {
        var list = new List<SeqNote>();
        Render(from, to, list);
        return list;
    }

    /// The same notes into `list` (cleared first), for the callback that runs in
    /// real time without a new list per call.
    public void Render(long from, long to, List<SeqNote> list)
    {
        list.Clear();
        if (to <= from) return;
        foreach (var track in _piece.Tracks)
        {
            // Layer and arp tracks make their own notes.
            if (track.Kind == TrackKind.Layer) { RenderLayer(track, from, to, list); continue; }
            if (track.Kind == TrackKind.Arp) { RenderArp(track, from, to, list); continue; }
            if (track.Kind == TrackKind.Melody && _piece.Meanings) Fill(track, from, to, list);
            var drums = _piece.Meanings && track.Kind is TrackKind.Beat or TrackKind.Drums;
            if (drums) DrumFill(track, from, to, list);
            foreach (var note in track.Notes)
            {
                // Drum notes just outside the range still count: their extra
                // touches may fall inside it.
                bool written = note.Tick >= from && note.Tick < to;
                // Drum notes up to half a bar before the range, or six ticks after it, are still
                // looked at: Vary may place a touch up to half a bar after a note, and a snare
                // touch six ticks before one.
                if (!written && !(drums && note.Tick >= from - _piece.TicksPerBar / 2 && note.Tick < to + 6)) continue;
                var from_scene = _piece.SceneAt((int)(note.Tick / _piece.TicksPerBar));
                if (!TrackOn(from_scene, track, note.Tick)) continue;
                if (drums)
                {
                    // The level decides which parts play; in a fill's second half
                    // only the kick stays under the toms.
                    var part = DrumParts.Of(note.Pitch);
                    var (level, thin) = DrumsAt(from_scene, note.Tick);
                    // In a fill bar's second half every part but the kick is dropped so the toms
                    // from DrumFill stand alone.
                    if (!DrumParts.Plays(level, part) || (thin && part != "kick" && note.Tick % _piece.TicksPerBar >= FillFrom)) continue;
                    var pitch = note.Pitch;
                    var wobble = InCoreBar(from_scene, note.Tick) ? 0 : Pos("beat.variation", track, note.Tick);
                    // The bar's last closed hi-hat opens.
                    if (wobble > 0.6 && part == "hihat" && pitch == 42 && note.Tick % _piece.TicksPerBar == _piece.TicksPerBar - 12)
                        pitch = 46;
                    // The written hit plays as written; variation only adds touches.
                    if (written && Shape(track, from_scene, note.Tick, pitch, note.Velocity, note.Len, isWritten: true) is { } hit)
                        list.Add(hit with { Track = PartId(track, part) });
                    if (wobble > 0.2) Vary(track, from_scene!, note, part, level, wobble, from, to, list);
                    continue;
                }
                if (Shape(track, from_scene, note.Tick, note.Pitch, note.Velocity, note.Len, isWritten: written) is { } shaped)
                    list.Add(shaped);
            }
        }
        // Tracks append out of order and touches fall between written notes, so one sort at the
        // end gives the ordering callers expect.
        if (list.Count > 1) list.Sort(ByTickAndPitch);
    }

    /// Passing notes for a melody: between consecutive notes at least a beat and
    /// three semitones apart, a step from the first toward the next at the
    /// midpoint. Not in core bars, nor where melody density is low.
    void Fill(Track t, long from, long to, List<SeqNote> list)
    {
        foreach (var a in t.Notes)
        {
            Note? next = null;
            foreach (var n in t.Notes)
                if (n.Tick > a.Tick && (next is null || n.Tick < next.Tick)) next = n;
            if (next is null) continue;
            var gap = next.Tick - a.Tick;
            var mid = a.Tick + gap / 2;
            // Filled only where the midpoint is in range, the gap is at least a beat of 24 ticks,
            // the first note ends by the midpoint and the leap is at least three semitones.
            if (mid < from || mid >= to || gap < 24 || a.Len > gap / 2
                || Math.Abs(next.Pitch - a.Pitch) < 3) continue;
            if (InCore(_piece.SceneAt((int)(mid / _piece.TicksPerBar)), mid)) continue;
            if (Pos("melody.density", t, mid) <= 0.3) continue;
            var scene = _piece.SceneAt((int)(mid / _piece.TicksPerBar));
            if (scene is null || !TrackOn(scene, t, mid)) continue;
            var now = HarmonyAt(mid);
            var pitch = now.Remap(a.Pitch, WrittenHarmony(a.Tick));
            pitch = now.Move(pitch, Math.Sign(next.Pitch - a.Pitch));
            // The passing note is 80% as loud and lasts half the gap, at most 24 ticks.
            if (Shape(t, scene, mid, pitch, (int)(a.Velocity * 0.8), (int)Math.Min(gap / 2, 24), isWritten: false) is { } s)
                list.Add(s);
        }
    }

    /// The bar's drum level and whether it ends in a fill, from whoever renders.
    /// Unset, the level follows drums.complexity and the last bar of each period
    /// or scene fills from level 5 up.
    public Func<Scene, long, (int Level, bool Fill)>? Drums { get; set; }

    /// Where in the bar a fill starts: its second half.
    int FillFrom => _piece.TicksPerBar / 2;

    (int Level, bool Fill) DrumsAt(Scene? s, long tick)
    {
        if (s is not null && Drums is not null) return Drums(s, tick);
        var bar = (int)(tick / _piece.TicksPerBar);
        bool fill = s is not null && ((bar - s.From) % PeriodBars == PeriodBars - 1 || bar == s.From + s.Bars - 1);
        var level = Arranger.DrumLevelFor(Pos("drums.complexity", null, tick));
        return (level, level >= 5 && fill);
    }

    /// A drum part's track id, built once per part.
    string PartId(Track t, string part) =>
        _partIds.TryGetValue((t.Id, part), out var id) ? id
        : _partIds[(t.Id, part)] = t.Id + "/" + part;

    bool InCoreBar(Scene? s, long tick) => _piece.Meanings && s is not null && s.InCore((int)(tick / _piece.TicksPerBar) - s.From);

    /// Extra touches by variation: a hi-hat between eighths, a snare a sixteenth
    /// early, a kick just before the half bar. Adds, never changes, and only
    /// where the track holds no hit of that part there and the level allows it.
    void Vary(Track t, Scene s, Note n, string part, int level, double v, long from, long to, List<SeqNote> list)
    {
        var bpb = _piece.TicksPerBar;
        if (part == "hihat" && n.Tick % 12 == 0 && Noise(1) < v)
            Touch(n.Tick + 6, 42, (int)(n.Velocity * 0.55), "hihat");
        if (part == "snare" && v > 0.4 && Noise(2) < v) Touch(n.Tick - 6, 38, 32, "snare");
        if (part == "kick" && v > 0.75 && n.Tick % bpb == 0 && Noise(3) < v)
            Touch(n.Tick + bpb / 2 - 6, 36, (int)(n.Velocity * 0.8), "kick");
        // Noise is a fixed fraction in [0, 1) per track, tick and salt, so the same touches come
        // back every pass.
        double Noise(int salt) => (ControlMixer.Hash(t.Id, n.Tick * 7 + salt) & 0xFFFF) / 65536.0;
        void Touch(long tick, int pitch, int vel, string p)
        {
            // Touches outside the range are dropped; Render calls for every nearby note, so each
            // range adds only its own touches.
            if (tick < from || tick >= to || !DrumParts.Plays(level, p)
                || t.Notes.Any(x => x.Tick == tick && DrumParts.Of(x.Pitch) == p)) return;
            list.Add(new SeqNote(tick, PartId(t, p), t.MidiChannel, pitch, Math.Clamp(vel, 1, 127), 3));
        }
    }

    /// A tom fill over the second half of a fill bar, falling from high to floor
    /// tom and growing louder.
    void DrumFill(Track t, long from, long to, List<SeqNote> list)
    {
        var bpb = _piece.TicksPerBar;
        int[] tom = { 50, 50, 47, 47, 45, 45, 45, 45 };
        // Starts on the six-tick grid at or below from and skips ticks before from.
        for (long tick = from - from % 6; tick < to; tick += 6)
        {
            if (tick < from || tick % bpb < FillFrom) continue;
            var s = _piece.SceneAt((int)(tick / bpb));
            if (s is null || !TrackOn(s, t, tick) || !DrumsAt(s, tick).Fill) continue;
            // k counts six-tick steps into the fill: pitches follow the tom table (clamped at its
            // last entry) and velocity rises 4 per step from 70.
            var k = (int)((tick % bpb - FillFrom) / 6);
            list.Add(new SeqNote(tick, PartId(t, "toms"), t.MidiChannel, tom[Math.Min(k, tom.Length - 1)],
                    70 + 4 * k, 5));
        }
    }

    /// One note as it sounds: following the scale, varied, thinned by density,
    /// moved by octave and scaled by velocity. Null where density drops it.
    SeqNote? Shape(Track t, Scene? s, long tick, int pitch, int velocity, int len, bool isWritten = true)
    {
        // Downbeat notes skip variation and density thinning.
        bool kitPart = tick % _piece.TicksPerBar == 0; // the bar's downbeat is never varied or thinned
        bool follow = isWritten && t.FollowScale && t.Kind is not (TrackKind.Beat or TrackKind.Drums);
        if (follow)
        {
            var now = HarmonyAt(tick);
            pitch = now.Remap(pitch, WrittenHarmony(tick));
            bool core = t.Kind == TrackKind.Melody && InCore(s, tick);
            if (s is not null && !kitPart && !core)
            {
                var vx = ValueAt(s, "variation", t.Id, tick) ?? Math.Max(0, Pos("melody.variation", t, tick));
                if (vx > 0)
                {
                    var hash = ControlMixer.Hash(t.Id, (tick * 131 + pitch) * 4 + 1);
                    // A step or two along the scale, never an octave.
                    if ((hash & 0xFFFF) / 65536.0 < vx)
                        pitch = now.Move(pitch, ((hash >> 16) & 3) switch { 0 => -2, 1 => -1, 2 => 1, _ => 2 });
                }
            }
            // Outside core bars a reharmonized chord pulls notes to its tones: every note for
            // chords and bass, only half-bar-grid notes for other tracks.
            if (!core && Altered(tick, out var alt)
                && (t.Kind is TrackKind.Chords or TrackKind.Bass || tick % 48 == 0))
                pitch = Snap(alt, pitch);
        }
        if (s is not null)
        {
            // Written melody notes in core bars are never thinned; added notes always may be.
            if (!kitPart && (!isWritten || t.Kind != TrackKind.Melody || !InCore(s, tick)))
            {
                // Without a density control, only negative melody.density thins: at -1 density is
                // 0.2, so about four in five notes drop.
                var density = ValueAt(s, "density", t.Id, tick) ?? (1 + 0.8 * Math.Min(0, Pos("melody.density", t, tick)));
                // A note is kept where its hash fraction falls below density, so thinning is
                // stable from pass to pass.
                if (density < 1 && (ControlMixer.Hash(t.Id, (tick * 131 + pitch) * 4 + 2) & 0xFFFF) / 65536.0 >= density)
                    return null;
            }
            // melody.register of ±1 gives 1.5 rounded to ±2 octaves; ±0.3 rounds to zero.
            var oct = ValueAt(s, "octave", t.Id, tick) ?? Math.Round(1.5 * Pos("melody.register", t, tick));
            // Drum pitches choose the instrument, so octave shifts never apply to them.
            if (oct != 0 && t.Kind is not (TrackKind.Beat or TrackKind.Drums)) pitch += 12 * (int)Math.Round(oct);
            if (ValueAt(s, "velocity", t.Id, tick) is { } dyn) velocity = (int)Math.Round(dyn);
            else if (Pos("velocity", t, tick) is var vp && vp != 0)
                velocity = (int)Math.Round(velocity * (1 + 0.35 * vp));
        }
        return new SeqNote(tick, t.Id, t.MidiChannel, Math.Clamp(pitch, 0, 127), Math.Clamp(velocity, 1, 127), len);
    }

    /// Arpeggiator: notes derive from the chord at each step, cycling per pattern
    /// across octaves. `arp.rate`, `arp.octaves`, `arp.pattern` and `arp.gate` act
    /// over the track's own settings; velocity follows the layer level.
    void RenderArp(Track t, long from, long to, List<SeqNote> list)
    {
        var baseArp = t.Arp ?? _piece.Base.Options.Arp;
        // Walks every tick so a rate change mid-range takes effect exactly where it falls.
        for (long tick = from; tick < to; tick++)
        {
            var s = _piece.SceneAt((int)(tick / _piece.TicksPerBar));
            if (s is null || !TrackOn(s, t, tick) || !LayerPlays(t, tick)) continue;
            int rate = ArpRate(s, t, tick, baseArp);
            if (tick % rate != 0) continue;
            int n = ChordAt(t, tick, _chord);
            if (n == 0) continue;
            // Octaves stay within 1..4 whether they come from a control or from the meanings
            // position.
            int octs = Math.Clamp((int)Math.Round(ValueAt(s, "arp.octaves", t.Id, tick) ?? (baseArp.Octaves + Math.Round(1.5 * Pos("arp.octaves", t, tick)))), 1, 4);
            var pattern = Enum.TryParse<ArpPattern>(ChoiceAt(s, "arp.pattern", t.Id, tick), true, out var chosen) ? chosen : PatternFor(baseArp.Pattern, Pos("arp.pattern", t, tick));
            double gate = ValueAt(s, "arp.gate", t.Id, tick) ?? Math.Clamp(baseArp.Gate + 0.35 * Pos("arp.gate", t, tick), 0.1, 1);
            int total = n * octs;
            long step = tick / rate;
            int idx = pattern switch
            {
                ArpPattern.Down => total - 1 - (int)(step % total),
                ArpPattern.UpDown when total > 1 => PingPong(step, total),
                ArpPattern.Random => (int)(ControlMixer.Hash(t.Id, step * 4 + 3) % (uint)total),
                _ => (int)(step % total),
            };
            // idx counts across octaves: with 3 chord tones, idx 4 is the second tone an octave
            // up.
            int pitch = _chord[idx % n] + 12 * (idx / n);
            // The gate is clamped again here because an arp.gate control value bypasses the clamp
            // above; the length is never below one tick.
            int len = Math.Max(1, (int)Math.Round(rate * Math.Clamp(gate, 0.1, 1)));
            int vel = (int)Math.Round(96 * LayerGain(t, tick));
            if (vel > 0 && Shape(t, s, tick, pitch, vel, len, isWritten: false) is { } shaped)
                list.Add(shaped);
        }
    }

    /// The arp step for this tick: a named rate wins; otherwise the written rate,
    /// moved along Subdivisions by rhythm.subdivision where it is one of them.
    int ArpRate(Scene s, Track t, long tick, ArpSettings baseArp)
    {
        var name = ChoiceAt(s, "arp.rate", t.Id, tick);
        var named = ArpSettings.Rates.FirstOrDefault(r => r.Name == name);
        // A default entry from FirstOrDefault has Ticks 0, so an unknown or missing name falls
        // through.
        if (named.Ticks > 0) return named.Ticks;
        var i = Array.IndexOf(Subdivisions, baseArp.RateTicks);
        var x = i < 0 ? 0 : Pos("rhythm.subdivision", t, tick);
        // x of 0.5 moves one rung (2 * 0.5 = 1), x of 1 two rungs; a written rate outside
        // Subdivisions is never moved.
        return x == 0 ? baseArp.RateTicks
            : Subdivisions[Math.Clamp(i + (int)Math.Round(2 * x), 0, Subdivisions.Length - 1)];
    }

    static int PingPong(long step, int total)
    {
        // One up-and-down cycle visits the ends once: for total 4 the period is 6 and indexes run
        // 0,1,2,3,2,1. The caller guards total > 1, since total 1 would make the period zero.
        int period = 2 * total - 2;
        int x = (int)(step % period);
        return x < total ? x : period - x;
    }

    /// A layer track's level at a tick: zero silences it, otherwise it scales
    /// layer and arp velocities. `AllLayerNotes` ignores it, for audition.
    public Func<Track, long, double>? LayerLevel { get; set; }
    public bool AllLayerNotes { get; set; }

    public bool LayerPlays(Track t, long tick) =>
        t.Layer is null || LayerLevel is null || AllLayerNotes || LayerLevel(t, tick) > 0;

    double LayerGain(Track t, long tick) =>
        t.Layer is not null && LayerLevel is not null && !AllLayerNotes ? LayerLevel(t, tick) : 1;

    /// <summary>
    /// True for k of n slots spread as evenly as integer division allows: i is a hit where
    /// floor(i*k/n) steps up to the next slot. k of 0 gives no hits.
    /// </summary>
    static bool Euclid(int i, int k, int n) => k > 0 && i * k / n != (i + 1) * k / n;

    /// Leads a chord into this layer's held voices: each voice moves to the chord
    /// tone nearest its last pitch, kept between 24 and 108, and the voices are
    /// sorted low to high.
    int Lead(string key, int[] chord, int n, int center, int count)
    {
        if (!_voices.TryGetValue(key, out var voice)) _voices[key] = voice = new int[8];
        // At most two voices beyond the chord's notes, and never more than the eight held per
        // layer.
        count = Math.Min(Math.Min(count, n + 2), voice.Length);
        for (int i = 0; i < count; i++)
        {
            int target = chord[i % n] % 12;
            // A voice not yet played starts spread four semitones apart around center.
            int cur = voice[i] > 0 ? voice[i] : center + (i - count / 2) * 4;
            // Moves to the octave of target nearest the voice's last pitch, so voices move by less
            // than a tritone where the clamp allows.
            int moved = target + 12 * (int)Math.Round((cur - target) / 12.0);
            voice[i] = Math.Clamp(moved, 24, 108);
        }
        // Sorting after the move keeps voices ordered low to high for the caller, even when two
        // voices cross.
        Array.Sort(voice, 0, count);
        return count;
    }

    void RenderLayer(Track t, long from, long to, List<SeqNote> list)
    {
        var bpb = _piece.TicksPerBar;
        const int Step = 24;
        var src = _piece.TrackById(t.Source);
        for (long tick = from; tick < to; tick++)
        {
            bool bar = tick % bpb == 0, eighths = tick % Step == 0;
            // Only ticks on the six-tick grid can carry layer notes; the rest are skipped before
            // any scene lookup.
            if (!eighths && tick % 6 != 0) continue;
            var s = _piece.SceneAt((int)(tick / bpb));
            if (s is null || !TrackOn(s, t, tick) || !LayerPlays(t, tick)) continue;
            switch (t.Layer)
            {
                case "drone" when bar:
                {
                    int root = 36 + HarmonyAt(tick).Key - (Pos("bass.register", t, tick) > 0.4 ? 12 : 0);
                    var acc = Pos("drone.intervals", t, tick);
                    Touch(root, 70, bpb);
                    if (acc > -0.5) Touch(root + 7, 60, bpb);
                    if (acc > 0) Touch(root + 12, 55, bpb);
                    if (acc > 0.5) Touch(root + 14, 50, bpb);
                    break;
                }
                case "pad" when bar:
                {
                    int n = ChordAt(t, tick, _chord);
                    if (n == 0) break;
                    var v = Pos("harmony.voicing", t, tick);
                    int c = Lead(t.Id, _chord, n, 62, n + (v > 0.3 ? 1 : 0));
                    var voice = _voices[t.Id];
                    // With voicing above 0.6 the lowest voice drops an octave and the highest
                    // rises one, opening the spread.
                    for (int i = 0; i < c; i++) Touch(voice[i] - (v > 0.6 && i == 0 ? 12 : 0) + (v > 0.6 && i == c - 1 ? 12 : 0), 58, bpb);
                    break;
                }
                case "bass" when eighths:
                {
                    int n = ChordAt(t, tick, _chord);
                    if (n == 0) break;
                    // Root pitch class from the lowest chord note, placed in the octave from 36,
                    // an octave lower when bass.register passes 0.4.
                    int root = 36 + (_chord[0] % 12 + 12) % 12 - (Pos("bass.register", t, tick) > 0.4 ? 12 : 0);
                    int beat = (int)(tick % bpb / Step);
                    var mot = Pos("bass.motion", t, tick);
                    var c = HarmonyAt(tick);
                    if (beat == 0) Touch(root, 95, mot > 0.3 ? Step : 2 * Step);
                    else if (beat == 2 && mot > -0.2) Touch(root + 7, 80, mot > 0.3 ? Step : 2 * Step);
                    else if (beat % 2 == 1 && mot > 0.3)
                        Touch(c.Move(root, beat == 1 ? 1 : -1), 72, Step);
                    break;
                }
                case "pluck":
                {
                    int n = ChordAt(t, tick, _chord);
                    // Pluck has no guard in its case, so it runs at every tick that reaches here:
                    // every sixth tick.
                    int slot = (int)(tick % bpb / 6), slots = bpb / 6;
                    // Hits per bar run from 3 at density -1 to 3 + slots/2 at +1; with 96-tick
                    // bars, 16 slots, that is 3 to 11.
                    int ones = 3 + (int)Math.Round((Pos("rhythm.density", t, tick) + 1) / 2 * (slots / 2));
                    if (n > 0 && Euclid(slot, ones, slots))
                        Touch(_chord[slot % n] + 12, 75, 4);
                    break;
                }
                case "stabs" when tick % 12 == 0:
                {
                    int n = ChordAt(t, tick, _chord);
                    int slot = (int)(tick % bpb / 12), slots = bpb / 12;
                    // Same spread on the twelve-tick grid, starting from 2 hits.
                    int ones = 2 + (int)Math.Round((Pos("rhythm.density", t, tick) + 1) / 2 * (slots / 2));
                    int start = Pos("rhythm.syncopation", t, tick) > 0.3 ? 1 : 0;
                    // With syncopation the pattern is shifted one slot later, so its first hit
                    // leaves the downbeat.
                    if (n > 0 && slot >= start && Euclid((slot + slots - start) % slots, ones, slots))
                    {
                        var c = Lead(t.Id, _chord, n, 64, Math.Min(n, 4));
                        var voice = _voices[t.Id];
                        for (int i = 0; i < c; i++) Touch(voice[i], 90, 5);
                    }
                    break;
                }
                case "second" or "octave": // a tone with each note of the source melody
                    if (src is null) break;
                    foreach (var h in src.Notes)
                        if (h.Tick == tick && Shape(src, s, tick, h.Pitch, h.Velocity, h.Len, isWritten: true) is { } n)
                            Touch(t.Layer == "octave" ? n.Pitch + 12 : HarmonyAt(tick).Move(n.Pitch, -2), (int)(n.Velocity * (t.Layer == "octave" ? 0.7 : 0.8)), n.Len);
                    break;
                case "counter" when src is not null && tick % (bpb / 2) == 0:
                {
                    int melody = -1; // the melody note sounding now: the line it answers
                    foreach (var h in src.Notes)
                        if (h.Tick <= tick && h.Tick + h.Len > tick) melody = h.Pitch;
                    var th = ThemeChord(tick, _chord);
                    if (melody < 0 || th == 0) break;
                    // Before the first half bar played, the line starts from 55.
                    int last = _counterLast.TryGetValue(t.Id, out var lt) ? lt : 55;
                    int prev = _counterLast.TryGetValue(t.Id + "/m", out var pm) ? pm : melody;
                    // The counter line moves against the melody: up when it falls, down when it
                    // rises.
                    int motion = melody > prev ? -1 : melody < prev ? 1 : 0; // contrary
                    int best = last, bd = int.MaxValue;
                    for (int pc = 3; pc <= 5; pc++) // the chord's own notes between C3 and G4
                        for (int i = 0; i < th; i++)
                        {
                            int cand = _chord[i] % 12 + 12 * pc;
                            // Candidates stay between 48 and 67 and, when the melody moved, go the
                            // contrary way or hold;
                            if (cand < 48 || cand > 67 || motion != 0 && Math.Sign(cand - last) != motion && cand != last) continue;
                            int d = Math.Abs(cand - last);
                            if (d < bd) { best = cand; bd = d; }
                        }
                    // The melody pitch is kept under a separate "/m" key so the next half bar can
                    // tell its direction.
                    _counterLast[t.Id] = best;
                    _counterLast[t.Id + "/m"] = melody;
                    Touch(best, 65, bpb / 2);
                    break;
                }
            }
            void Touch(int pitch, int vel, int len)
            {
                vel = (int)Math.Round(vel * LayerGain(t, tick));
                if (vel > 0 && Shape(t, s, tick, pitch, vel, len, isWritten: false) is { } shaped)
                    list.Add(shaped);
            }
        }
    }

    /// The chord an arp or layer plays at this tick: from its source track, then
    /// coloured by the colour controls.
    int ChordAt(Track arp, long tick, int[] into) => Colour(arp, tick, into, ChordFrom(arp.Source, tick, into));

    /// The chord the counter line answers: the first chords track's when the
    /// piece has one, else the harmony's own chord.
    int ThemeChord(long tick, int[] into)
    {
        foreach (var t in _piece.Tracks)
            if (t.Kind == TrackKind.Chords) return ChordFrom(t.Id, tick, into);
        return ChordFrom(null, tick, into); // no chords track: the harmony's chord
    }

    int ChordFrom(string? source, long tick, int[] into)
    {
        int n = 0;
        // A reharmonized chord replaces the source track entirely.
        if (Altered(tick, out var alt))
        {
            foreach (var c in alt.ChordNotes(3)) if (n < into.Length) into[n++] = c;
            Array.Sort(into, 0, n);
            return n;
        }
        var track = _piece.TrackById(source);
        if (track is not null)
        {
            var now = HarmonyAt(tick);
            var written = WrittenHarmony(tick);
            foreach (var nt in track.Notes)
            {
                // Source notes sounding at this tick, remapped into the current harmony, without
                // duplicates.
                if (nt.Tick <= tick && nt.Tick + nt.Len > tick)
                {
                    int p = now.Remap(nt.Pitch, written);
                    bool dup = false;
                    for (int i = 0; i < n; i++) if (into[i] == p) { dup = true; break; }
                    if (!dup && n < into.Length) into[n++] = p;
                }
            }
        }
        // A source that is silent or missing falls back to the harmony's own chord.
        if (n == 0) foreach (var c in HarmonyAt(tick).ChordNotes(4)) if (n < into.Length) into[n++] = c;
        Array.Sort(into, 0, n);
        return n;
    }

    /// Several controls driving one number, combined per their rule.
    public readonly record struct Combiner(CombineRule Rule, int N, double Sum, double Max, double Min, double Moved, double Lo, double Hi)
    {
        static (double Lo, double Hi) Span(Control c, double v)
        {
            var range = c.Range;
            if (range is not null && range.Length == 2)
                return (Math.Min(range[0], range[1]), Math.Max(range[0], range[1]));
            // A control without a two-value range spans only its own value.
            return (v, v);
        }

        public static Combiner Start(Control c, double v)
        {
            var (lo, hi) = Span(c, v);
            return new Combiner(c.Combine, 1, v, v, v, v - lo, lo, hi);
        }

        public Combiner Add(Control c, double v)
        {
            var (lo, hi) = Span(c, v);
            return this with
            {
                N = N + 1,
                Sum = Sum + v,
                Max = Math.Max(Max, v),
                Min = Math.Min(Min, v),
                Moved = Moved + (v - lo),
                Lo = Math.Min(Lo, lo),
                Hi = Math.Max(Hi, hi),
            };
        }

        /// <summary>
        /// A single control returns its value unchanged. For Sum, each control's distance above its
        /// low end is added to the lowest low end and clamped to the widest span: ranges 0..1 at
        /// 0.3 and 0..1 at 0.5 give 0.8; at 0.7 and 0.6 they give 1.
        /// </summary>
        public double Result => N == 1 ? Sum : Rule switch
        {
            CombineRule.Sum => Math.Clamp(Lo + Moved, Lo, Hi),
            CombineRule.Highest => Max,
            CombineRule.Lowest => Min,
            _ => Sum / N,
        };
    }
}
