using System;
using System.Collections.Generic;
using System.Linq;
using QuaneTo.Core.Meanings;

namespace QuaneTo.Core.Studio;

// =====================================================================
// AUTO ARRANGER
//
// While QuaneTo is listening, this decides which instrument layers make up
// the song - so it builds and breaks down by itself instead of needing someone
// to switch tracks on by hand.
//
// Every layer has a meaning profile, and a layer wants to be in the mix in
// proportion to how well its profile matches the current meanings. Loops are
// matched on the tags of their descriptors instead.
//
// Changes land on the seam between one round and the next, duck into place
// rather than switching, and are rate limited for stability: a layer stays at
// least MinRoundsIn rounds once in and MinRoundsOut rounds once out, and the set
// moves by at most MaxChanges a round - or MaxChangesAtTheme for a new theme.
//
// Drums are not a layer but a level 1-5, driven by the drums.complexity
// component. The level is first set when the arranger starts
// (ChooseDrums(start: true)), so starting is never a drum change; afterwards it
// steps by one only when the position is clearly past a border, and only when
// the arrangement is reconsidered.
// =====================================================================

/// <summary>
/// Decides which arranged layers play, and at which drum level.
/// </summary>
public sealed class Arranger
{
    private readonly MeaningCatalog _cat;
    private int _barsSinceChoice;
    private int _roundsSinceChange;
    private bool _started;
    private readonly Dictionary<string, State> _layers = new();

    private sealed class State
    {
        public bool On;
        public int Rounds;
        public long ChangedAt = long.MinValue;
    }

    /// <summary>Tracks the user has taken for themselves are never decided.</summary>
    public HashSet<string> Manual { get; } = new();

    public IReadOnlyList<string> LastChanges { get; private set; } = [];

    /// <summary>
    /// The drum complexity as a level 1-5 - chosen from the drums.complexity
    /// component, and only stepping when the arrangement is reconsidered.
    /// </summary>
    public int DrumLevel { get; private set; } = 3;

    public Arranger(MeaningCatalog? catalog = null) => _cat = catalog ?? MeaningCatalog.Default;

    /// <summary>Fresh layers, bars and round counts (switching tunes starts a new song).</summary>
    public void Reset()
    {
        _layers.Clear();
        _barsSinceChoice = 0;
        _started = false;
        LastChanges = [];
        DrumLevel = 3;
    }

    /// <summary>Bars since anything was last chosen (the thematic cadence).</summary>
    public int BarsSinceChoice => _barsSinceChoice;

    /// <summary>
    /// Maps a position in -1..1 to a drum level 1-5.
    /// </summary>
    public static int DrumLevelFor(double pos) =>
        Math.Clamp(1 + (int)Math.Floor((pos + 1) / 2 * 5), 1, 5);

    /// <summary>Choose the level for the drums.complexity position. On start the
    /// level is taken as it is; afterwards it steps by one only when the position
    /// is past the next border by the hysteresis.</summary>
    private void ChooseDrums(double[] meanings, bool start)
    {
        // Without a drums.complexity component the level is left as it is; the method returns
        // before reading the hysteresis.
        if (!_cat.Components.TryGetValue("drums.complexity", out var axis)) return;   // old resources: keep the level
        var pos = MeaningCatalog.Position(axis, meanings);
        var half = _cat.Arranger.DrumHysteresis;                          // move only clearly past a border
        if (start) { DrumLevel = DrumLevelFor(pos); return; }     // starting is never a change
        // The upward test shifts the position down by the hysteresis, so a step to the next level
        // needs the position past that border by at least this margin. With a hysteresis of 0.1, a
        // position of 0.25 from level 3 tests 0.15, which is still level 3, so there is no change.
        // The level moves by one step per call, never more.
        if (DrumLevelFor(pos - half) > DrumLevel) { DrumLevel++; return; }  // towards five
        // This is the mirror of the upward test. It only runs when no upward step was taken, so
        // one call never moves the level both ways.
        if (DrumLevelFor(pos + half) < DrumLevel) { DrumLevel--; return; }  // towards one
    }

    /// <summary>The playback clock (ticks) - the owner sets this to the transport.</summary>
    public long Now { get; set; }

    /// <summary>0..1 level the arranged tracks are played at - fading in or out.</summary>
    public double Level(Track t, int ticksPerBar) => LevelAt(t, Now, ticksPerBar);

    /// <summary>The level at an explicit clock - what an offline render needs, since the transport clock is the wrong time there.</summary>
    public double LevelAt(Track t, long now, int ticksPerBar)
    {
        // Tracks that are not arranged, manual tracks and layers not yet seen by RoundEnd always
        // play at full level.
        if (!IsArranged(t) || Manual.Contains(t.Id) || !_layers.TryGetValue(t.Id, out var s)) return 1;
        // The fade length is at least one bar, so the division below never divides by zero. For
        // example, 2 fade bars at 480 ticks per bar gives 960 ticks.
        var fade = (long)Math.Max(1, _cat.Arranger.FadeBars) * ticksPerBar;
        // ChangedAt at its minimum marks a layer set by the first grouping, which counts as fully
        // faded. A clock earlier than ChangedAt clamps to 0.
        var c = s.ChangedAt == long.MinValue ? 1 : Math.Clamp((double)(now - s.ChangedAt) / fade, 0, 1);
        // A layer coming in starts at 0.35 and rises to 1. A layer going out falls from 1 to 0.
        // Halfway through the fade, a new layer sits at 0.675.
        return s.On ? 0.35 + 0.65 * c : 1 - c;        // new layers duck in, they don't switch in hard
    }

    /// <summary>Is this track part of the arranged set right now?</summary>
    public bool Plays(Track t) => !IsArranged(t) || Manual.Contains(t.Id) || !_layers.TryGetValue(t.Id, out var s1) || s1.On;

    /// <summary>
    /// Loops marked as fills are left out of the arrangement and so always play.
    /// </summary>
    public static bool IsArranged(Track t) => t.Layer != null ||
        (t.Kind == TrackKind.Loop && t.Loop != null && !IsFill(t));

    public static bool IsFill(Track t) => t.Kind == TrackKind.Loop && t.Loop?.Descriptors.Contains("Fill") == true;

    private bool IsBase(Track t) => _cat.Arranger.Base.Contains(t.Layer) ||
        (t.Kind == TrackKind.Loop && t.Loop?.Category == "Bass");

    /// <summary>One bar of listening has passed (the caller decides what a bar is).</summary>
    public void Bar() => _barsSinceChoice++;

    /// <summary>
    /// A full round through the arranged layers has just ended (the seam between
    /// rounds, and only when whatever plays next is a fresh grouping). Chooses
    /// the next grouping. Returns true if anything changed.
    /// </summary>
    public bool RoundEnd(Piece piece, double[] meanings, bool themeChanged)
    {
        var a = _cat.Arranger;
        var arranged = piece.Tracks.Where(t => IsArranged(t) && !Manual.Contains(t.Id)).ToList();
        // Drop the state of tracks that left the piece or became manual, so they cannot count
        // towards on/off totals.
        foreach (var id in _layers.Keys.Where(id => arranged.All(t => t.Id != id)).ToList()) _layers.Remove(id);
        foreach (var t in arranged)
            if (!_layers.ContainsKey(t.Id))
                _layers[t.Id] = new State { On = false, Rounds = a.MinRoundsOut };

        if (_started)
        {
            // Counting happens only after the first grouping, so the round that makes the first
            // grouping does not age any layer.
            foreach (var s in _layers.Values) s.Rounds++;
            _roundsSinceChange++;
        }

        // A chord track without a layer is written harmony, and it counts as a base. With one
        // present, the rule about keeping a base layer never binds.
        var written = piece.Tracks.Any(t => t.Kind == TrackKind.Chords && t.Layer == null);
        bool WouldStillBe(IEnumerable<Track> set) => written || set.Any(IsBase);
        var changes = new List<string>();

        if (!_started)
        {
            // First grouping: without a written chord track the best base layer
            // comes first, then the best of the rest.
            _started = true;
            // The start resets the eight-bar cadence, so the first reconsideration comes eight
            // bars later at the earliest.
            _barsSinceChoice = 0;
            ChooseDrums(meanings, start: true);                      // the level the arranger starts from
            // The target is the rounded-up midpoint of the min and max layers, capped at the
            // number of arranged tracks. For example, min 2 and max 5 gives 4.
            var target = arranged.Count == 0 ? 0 : Math.Clamp((a.MinLayers + a.MaxLayers + 1) / 2, 1, arranged.Count);
            var first = Ranked(arranged, meanings, onlyBase: !written);
            // Without written chords the best base layer leads the order. The full ranking
            // follows, and repeats are skipped by the On check below.
            var order = first.Take(written ? 0 : 1).Concat(Ranked(arranged, meanings, onlyBase: false));
            foreach (var t in order)
            {
                // Layers that are already on count towards the target, including a base that was
                // first in the order.
                if (_layers.Values.Count(x => x.On) >= target) break;
                var s = _layers[t.Id];
                if (s.On) continue;
                s.On = true;
                s.Rounds = 0;
                s.ChangedAt = long.MinValue;   // present at full level from round one
            }
            // The first grouping reports no changes and returns false, even though layers were
            // switched on.
            LastChanges = Array.Empty<string>();
            return false;
        }

        // Without a theme change the arrangement and the drums are reconsidered
        // at most every eight bars.
        if (!themeChanged && _barsSinceChoice < 8) return false;

        _barsSinceChoice = 0;
        var oldLevel = DrumLevel; ChooseDrums(meanings, start: false);  // the drums step when the layers are reconsidered
        if (DrumLevel != oldLevel) changes.Add($"Drums {oldLevel} → {DrumLevel}");
        // Each loop pass toggles at most one layer, so the cap bounds how many layers change this
        // round.
        var cap = themeChanged ? a.MaxChangesAtTheme : a.MaxChanges;
        for (var n = 0; n < cap && arranged.Count > 0; n++)
        {
            var on = arranged.Where(t => _layers[t.Id].On).ToList();
            var off = arranged.Where(t => !_layers[t.Id].On).ToList();
            // Nothing is addable once the on count reaches MaxLayers, or the number of arranged
            // tracks if that is smaller.
            var addable = off.Where(t => _layers[t.Id].Rounds >= a.MinRoundsOut
                && on.Count < Math.Min(a.MaxLayers, arranged.Count)).ToList();
            var removable = on.Where(t => _layers[t.Id].Rounds >= a.MinRoundsIn
                && on.Count > Math.Min(a.MinLayers, arranged.Count) && WouldStillBe(on.Where(x => x != t).ToList())).ToList();
            var bestAdd = addable.Count == 0 ? null : addable.OrderByDescending(t => Score(t, meanings))
                .ThenByDescending(t => _layers[t.Id].Rounds).ThenBy(arranged.IndexOf).First();
            var worstRemove = removable.Count == 0 ? null : removable.OrderBy(t => Score(t, meanings))
                .ThenByDescending(t => _layers[t.Id].Rounds).ThenBy(arranged.IndexOf).First();

            Track? toggle = null;
            var add = false;
            // When no base is present and none can be added, add is set but toggle stays null, so
            // the loop ends below.
            if (!WouldStillBe(on))
            {
                // Never drop below something to build from - bring in the best base layer.
                var base_ = addable.Where(IsBase).OrderByDescending(t => Score(t, meanings)).FirstOrDefault();
                if (base_ != null) toggle = base_;
                add = true;
            }
            else if (on.Count < Math.Min(a.MinLayers, arranged.Count)) { toggle = bestAdd; add = true; }
            else if (on.Count > a.MaxLayers) toggle = worstRemove;
            else
            {
                var addScore = bestAdd == null ? double.MinValue : Score(bestAdd, meanings);
                // Removal gains the negated score, so a badly fitting layer with a negative score
                // is worth removing.
                var removeScore = worstRemove == null ? double.MinValue : -Score(worstRemove, meanings);
                // Stop once neither move beats MinGain. This keeps layers from flapping when the
                // scores are small.
                if (addScore <= a.MinGain && removeScore <= a.MinGain) break;
                // When gains are equal, the move goes towards the middle of the layer range: add
                // when below it, remove otherwise.
                add = addScore > removeScore || (addScore == removeScore && on.Count < (a.MinLayers + a.MaxLayers) / 2.0);
                toggle = add ? bestAdd : worstRemove;
            }
            if (toggle == null) break;

            var s = _layers[toggle.Id];
            s.On = add;
            s.Rounds = 0;
            s.ChangedAt = Now;
            // The change text uses the layer's catalog label when there is one, and the track name
            // otherwise.
            changes.Add($"{(toggle.Layer != null ? _cat.Layers.GetValueOrDefault(toggle.Layer)?.Label : null) ?? toggle.Name} {(s.On ? "in" : "out")}");
        }

        if (changes.Count > 0) _roundsSinceChange = 0;
        LastChanges = changes;
        return changes.Count > 0;
    }

    private IEnumerable<Track> Ranked(List<Track> tracks, double[] meanings, bool onlyBase)
    {
        var scored = new List<(Track t, double score, int order)>();
        for (var n = 0; n < tracks.Count; n++)
        {
            if (onlyBase && !IsBase(tracks[n])) continue;
            scored.Add((tracks[n], Score(tracks[n], meanings), n));
        }
        // The sort is stable by original index, so equal scores keep the piece's track order.
        return scored.OrderByDescending(x => x.score).ThenBy(x => x.order).Select(x => x.t).ToList();
    }

    /// <summary>
    /// How well a layer fits what the music wants right now, plus a fatigue
    /// term: playing layers lose and resting layers gain with the rounds they
    /// have been that way.
    /// </summary>
    public double Score(Track t, double[] meanings)
    {
        double score = 0;
        if (t.Kind == TrackKind.Loop && t.Loop != null)
        {
            var tags = _cat.LoopTags(t.Loop.Descriptors);
            // The loop stops at the shorter of the two arrays, so a length mismatch adds nothing
            // past either end.
            for (var k = 0; k < tags.Length && k < meanings.Length; k++) score += tags[k] * meanings[k];
        }
        else if (_cat.Arranger.Profiles.TryGetValue(t.Layer ?? "", out var profile))
            foreach (var (axis, dir) in profile) score += dir * meanings[axis];
        // Fatigue grows with the rounds in the current state, capped by the rounds since the last
        // change. For example, with Fatigue 0.05, 6 rounds on, and 3 since the last change, the
        // score drops by 0.15.
        if (_layers.TryGetValue(t.Id, out var s)) score += (s.On ? -1 : 1) * _cat.Arranger.Fatigue * Math.Min(s.Rounds, _roundsSinceChange);
        return score;
    }
}
