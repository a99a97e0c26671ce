/*
 * Plays a piece in real time. A background clock thread calls Step once per tick, at 24 ticks per
 * beat. Under one lock, Step advances the playhead and renders the sequencer's notes for that
 * tick. It sends each note to its track's PolyInstrument or to the shared drum machine, and queues
 * the note's release in a pending note-off list. Load rebuilds the synths, the loop players and
 * the Sources array from a piece. LoadSamplesAsync and LoadLoopsAsync then fill in sample sets and
 * decoded loop audio, and a load generation counter drops results meant for a piece that has since
 * been replaced. In theme form, StepThemes keeps the playhead inside the current scene, and
 * NextAfter decides at each scene end whether to stay or move on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Loops;
using QuaneTo.Core.Meanings;

namespace QuaneTo.Core.Studio
{
    /// <summary>Plays a piece. Every layer is a tonal synth on its own channel; drums go to the
    /// drum machine.</summary>
    public sealed class PiecePlayer : IDisposable
    {
        /// <summary>
        /// PeriodBars is the least number of bars a theme plays before NextAfter will consider
        /// leaving it. MaxThemeBars is the longest a theme stays when the piece sets no ThemeBars
        /// of its own.
        /// </summary>
        public const int PeriodBars = 8, MaxThemeBars = 32;
        /// <summary>
        /// The largest change in any single meaning value since a theme started that forces a theme
        /// change once PeriodBars have passed.
        /// </summary>
        public const double ThemeMove = 0.6;

        private readonly ScaleLibrary _scales;
        private readonly DrumMachine _drums;
        /// <summary>
        /// Bumped by every Load. LoadSamplesAsync captures it before awaiting and compares it
        /// afterwards, so a download that finishes after a newer Load does not touch the new
        /// synths.
        /// </summary>
        private int _loadGen;
        private Thread? _thread;
        private readonly object _lock = new();
        /// <summary>
        /// One synth per track id, built by Load for every non-drum track and every track that
        /// names a sample set. Every key here also has an entry in _presets.
        /// </summary>
        private readonly Dictionary<string, PolyInstrument> _synths = new();
        private readonly Dictionary<string, LoopInstrument> _loops = new();
        /// <summary>
        /// Notes now sounding. Each entry holds the tick at which the note must be released, with
        /// the track, channel and pitch needed to release it.
        /// </summary>
        private readonly List<(long Off, string Track, int Channel, int Pitch)> _offs = new();
        /// <summary>
        /// The preset name each synth currently uses. Apply and ChooseLayerSounds compare against
        /// it so that they swap settings only when the name really changes.
        /// </summary>
        private readonly Dictionary<string, string> _presets = new();
        private readonly HashSet<string> _soloTracks = new(), _muteTracks = new();
        /// <summary>
        /// Per-track property keys, built once per track id. The CC names come first, in Ccs order,
        /// then patch, volume, ~filter and ~edge, so Apply finds them at Ccs.Length plus 0 to 3.
        /// </summary>
        private readonly Dictionary<string, string[]> _keys = new();
        /// <summary>
        /// Sample sets already resolved, keyed by set id. Load does not clear this, so a reloaded
        /// piece reuses sets that were fetched earlier.
        /// </summary>
        private readonly Dictionary<string, SampleSet> _sets = new();
        /// <summary>
        /// The last glided controller value per track and CC, together with the integer last sent.
        /// Glide uses it to move gradually and to skip repeated sends. Load clears it.
        /// </summary>
        private readonly Dictionary<(string Track, int Cc), (double Value, int Sent)> _ccNow = new();
        public IAudioSource[] Sources { get; private set; } = Array.Empty<IAudioSource>();
        public IReadOnlyList<string> SampleSets { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// False while any sample set the piece needs is not yet in _sets; Play refuses to start in
        /// that state.
        /// </summary>
        public bool SamplesReady { get; private set; } = true;
        public string? SampleStatus { get; private set; }
        private Scene? _theme;
        private int _themeBars;
        /// <summary>
        /// Counts returns to the first scene; NextAfter uses it to rotate through the other scenes
        /// in turn.
        /// </summary>
        private int _themeTurn;
        private bool _nextTheme;
        /// <summary>
        /// The scene whose first bar ArrangeAt last handled, used to tell the arranger whether the
        /// scene has changed since the last round.
        /// </summary>
        private Scene? _roundScene;
        private bool _levels;
        /// <summary>
        /// Meaning values snapshotted when the current theme started; NextAfter measures drift
        /// against them.
        /// </summary>
        private double[] _themeMeanings = { };
        /// <summary>Input states at the start of the theme, and again now. Compared, not latched.</summary>
        private readonly Dictionary<string, int> _eventsAt = new(), _eventsNow = new(), _callsNow = new();
        public Arranger Arranger { get; } = new Arranger(null);
        /// <summary>
        /// How many controller steps a meaning position of 1 adds to the base cutoff or resonance.
        /// For example, a position of 0.5 adds 20.
        /// </summary>
        public const double MeaningCcSpan = 40;
        private bool _autoMix = true;
        /// <summary>
        /// The tick the previous advance ended on. A segment from Playhead.Advance that starts
        /// anywhere else means a jump or a loop wrap. The value starts at -1 so that the first
        /// segment always counts as a jump.
        /// </summary>
        private long _next = -1;
        private volatile bool _playing;
        /// <summary>
        /// A reused buffer that Sequencer.Render fills with one tick's notes.
        /// </summary>
        private readonly List<SeqNote> _tickNotes = new(64);
        private readonly PreviewSlot _previewSlot = new();

        public Piece Piece { get; private set; }
        public ControlMixer Mixer { get; }
        public PieceSequencer Sequencer { get; private set; }
        public PiecePlayhead Playhead { get; private set; }
        public bool Playing => _playing;
        public double Bpm { get; private set; }

        public event Action<SeqNote>? NotePlayed;

        public PiecePlayer(Piece piece, ScaleLibrary scales, ControlMixer? mixer = null)
        {
            _scales = scales;
            Mixer = mixer ?? new ControlMixer();
            _drums = new DrumMachine(new DrumSettings { Enabled = true });
            Piece = piece;
            // Sequencer and Playhead are set before Load because Load reads Playhead.Tick and
            // Playhead.Loop, and SoundFor reads Sequencer.MeaningsNow.
            Sequencer = new PieceSequencer(piece, Mixer, scales);
            Playhead = new PiecePlayhead(piece);
            Load(piece);
        }

        // ---------------------------------------------------------------- loading

        public void Load(Piece piece)
        {
            // The whole rebuild runs under the lock, so the clock thread never steps a half-built
            // player.
            lock (_lock)
            {
                AllOff();
                // The old position and loop are carried into the new piece so that playback
                // resumes in the same place.
                var at = Playhead.Tick;
                var loop = Playhead.Loop;
                Piece = piece;
                Sequencer = new PieceSequencer(piece, Mixer, _scales);
                WireArranger();
                Playhead = new PiecePlayhead(piece) { Loop = loop };
                // The seek goes by bar, and the old tick is divided by the new piece's
                // TicksPerBar. For example, tick 1000 at 96 ticks per bar seeks to bar 10, which
                // drops the part-bar remainder.
                Playhead.Seek((int)(at / piece.TicksPerBar));
                _synths.Clear();
                _presets.Clear();
                _ccNow.Clear();
                // Solo, mute and manual marks survive a reload only for ids that the new piece
                // still has as tracks.
                _soloTracks.RemoveWhere(id => piece.TrackById(id) == null);
                _muteTracks.RemoveWhere(id => piece.TrackById(id) == null);
                Arranger.Manual.RemoveWhere(id => piece.TrackById(id) == null);
                // Clearing the theme makes StepThemes pick the scene at the playhead afresh on its
                // next step.
                _theme = default;
                foreach (var t in piece.Tracks)
                {
                    var sampled = !string.IsNullOrEmpty(t.Sound?.SampleSet);
                    // Drum kinds play on the drum machine unless they name a sample set.
                    var drum = t.Kind is TrackKind.Drums or TrackKind.Beat;
                    // Drum and beat tracks without a sample set get no synth; On falls through to
                    // the drum machine for them.
                    if (!drum || sampled)
                    {
                        var s = SoundFor(t);
                        var synth = new PolyInstrument(t.Name, sampled, s);
                        // A set fetched before this Load is attached at once. Otherwise the
                        // sampler waits for LoadSamplesAsync to supply it.
                        if (sampled && _sets.TryGetValue(s.SampleSet, out var downloaded))
                            synth.Samples = downloaded;
                        _synths[t.Id] = synth;
                        _presets[t.Id] = s.Preset;
                    }
                }
                var wanted = new List<string>();
                wanted.AddRange(piece.Tracks
                    .Select(t => t.Sound?.SampleSet)
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => x!)
                    .Distinct());
                // The distinct sample-set ids this piece names, which LoadSamplesAsync works
                // through.
                SampleSets = wanted;
                // A piece that names no sets is ready at once, because All over an empty list is
                // true.
                SamplesReady = SampleSets.All(_sets.ContainsKey);
                SampleStatus = SamplesReady ? null : "Sounds not loaded yet";
                _loadGen++;

                // The piece's drum options are cloned so that forcing Enabled on does not alter
                // the piece itself.
                var drums = piece.Base.Options.Drums.Clone();
                drums.Enabled = true;
                _drums.Settings = drums;
                _loops.Clear();
                foreach (var t in piece.Tracks)
                {
                    // Only loop tracks with a non-empty file path get a LoopInstrument; their
                    // audio arrives later through LoadLoopsAsync.
                    if (t.Kind != TrackKind.Loop || t.Loop is not { Path.Length: > 0 } info) continue;
                    _loops[t.Id] = new LoopInstrument(t.Name, info);
                }
                // The drum machine and the preview slot are always sources.
                Sources = _synths.Values.Cast<IAudioSource>().Concat(_loops.Values)
                    .Append(_drums).Append(_previewSlot).ToArray();
                // Sources is replaced as a new array rather than edited, so a reader holding the
                // old array keeps a complete set.
                Bpm = Sequencer.BpmAt(Playhead.Tick);
            }
        }

        /// <summary>
        /// Chooses a track's synth settings in this order. A layer track without its own sound
        /// takes the preset whose meaning is nearest. Next comes the track's own sound, then the
        /// piece's house synth if enabled, then a default preset by track kind. Each result is a
        /// clone with Enabled on and Channel -1.
        /// </summary>
        private InstrumentSettings SoundFor(Track t)
        {
            if (t.Layer != null && t.Sound == null)
            {
                var nearest = MeaningCatalog.Default.Nearest(t.Layer, Sequencer.MeaningsNow, null);
                var found = nearest == null ? null : SynthPresets.Find(nearest);
                if (found != null)
                {
                    var c = found.Clone();
                    c.Enabled = true;
                    c.Channel = -1;        // each layer its own channel
                    return c;
                }
            }
            var syn = t.Sound?.Clone();
            if (syn == null)
            {
                // The house synth is used only while the piece's synth options are enabled;
                // otherwise the fallback goes by track kind.
                var house = Piece.Base.Options.Synth.Enabled ? Piece.Base.Options.Synth.Clone() : null;
                if (house == null)
                {
                    var preset = t.Kind switch
                    {
                        TrackKind.Chords => "Soft Pad",
                        TrackKind.Bass => "Deep Bass",
                        TrackKind.Arp => "Pluck",
                        _ => "Smooth Lead",
                    };
                    // If the named kind preset is not found, the built-in default synth is used,
                    // so this method always returns settings.
                    house = SynthPresets.Find(preset)?.Clone() ?? InstrumentSettings.DefaultSynth();
                }
                syn = house;
            }
            syn.Enabled = true;
            syn.Channel = -1;          // its own channel
            return syn;
        }

        /// <summary>
        /// Looks up the synth under the lock, because Load may replace the dictionary's contents
        /// from another thread.
        /// </summary>
        public PolyInstrument? SynthOf(string track) { lock (_lock) return _synths.GetValueOrDefault(track); }

        public async System.Threading.Tasks.Task LoadSamplesAsync(SampleLibrary library,
            Action<string?>? status = null, CancellationToken ct = default)
        {
            int gen;
            List<string> wanted;
            // The generation and the list of missing sets are read together under the lock.
            // Downloading then runs unlocked, so playback keeps going meanwhile.
            lock (_lock) { gen = _loadGen; wanted = SampleSets.Where(id => !_sets.ContainsKey(id)).ToList(); }

            void Status(string? text) { SampleStatus = text; status?.Invoke(text); }

            // With nothing to fetch, the status is cleared only if no newer Load has run since the
            // snapshot.
            if (wanted.Count == 0) { lock (_lock) if (gen == _loadGen) { SamplesReady = true; Status(null); } return; }

            Status($"Downloading sounds… ({wanted.Count} set{(wanted.Count == 1 ? "" : "s")})");
            // All missing sets are prefetched in one call before they are resolved one at a time.
            await library.PrefetchAsync(wanted, ct);

            var missing = new List<string>();
            for (int i = 0; i < wanted.Count; i++)
            {
                Status($"Loading sounds… {i + 1} of {wanted.Count}");
                SampleSet? set = null;
                // A failure while resolving one set is swallowed unless cancellation was
                // requested. On cancellation, the filter lets the exception escape and end the
                // whole load.
                try { set = await library.Resolve(wanted[i]!, ct: ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { /* one unavailable set is not the whole piece's sound */ }
                // Resolved sets are cached even if a newer Load has run, so a later load can still
                // reuse them.
                if (set != null) lock (_lock) _sets[wanted[i]!] = set; else missing.Add(wanted[i]!);
            }

            lock (_lock)
            {
                if (gen != _loadGen) return;            // a new piece has replaced this one
                foreach (var t in Piece.Tracks)
                {
                    var id = t.Sound?.SampleSet;
                    if (id == null || id.Length == 0) continue;
                    if (!_sets.TryGetValue(id, out var s)) continue;
                    // Only sampler synths take the new samples. Their notes are cut first so that
                    // no voice keeps playing from the old set.
                    if (_synths.TryGetValue(t.Id, out var synth) && synth.IsSampler)
                    { synth.AllNotesOff(); synth.Samples = s; }
                }
                // Ready is set even when some sets were not found. Play can then start, and the
                // tracks without a set stay silent.
                SamplesReady = true;
            }
            // The final status is reported outside the lock, and it names every set that could not
            // be resolved.
            Status(missing.Count == 0 ? null : "Sound" + (missing.Count == 1 ? "" : "s") + " not found: "
                + string.Join(", ", missing) + " – those tracks are silent");
        }

        public bool IsSoloed(string track) { lock (_lock) return _soloTracks.Contains(track); }
        public bool IsMuted(string track) { lock (_lock) return _muteTracks.Contains(track); }
        public bool Audible(string track) { lock (_lock) return AudibleLocked(track); }
        /// <summary>
        /// Solo and mute both mark the track as manual for the arranger and at once release any
        /// sounding notes that are no longer audible.
        /// </summary>
        public void SoloTrack(string track, bool on)
        {
            lock (_lock)
            {
                if (on) _soloTracks.Add(track); else _soloTracks.Remove(track);
                ManualChanged(track);
                SilenceInaudible();
            }
        }
        public void MuteTrack(string track, bool on)
        {
            lock (_lock)
            {
                if (on) _muteTracks.Add(track); else _muteTracks.Remove(track);
                ManualChanged(track);
                SilenceInaudible();
            }
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not skip the entry after the one removed.
        /// </summary>
        private void SilenceInaudible()
        {
            for (int i = _offs.Count - 1; i >= 0; i--)
            {
                if (AudibleLocked(_offs[i].Track)) continue;
                Off(_offs[i].Track, _offs[i].Channel, _offs[i].Pitch);
                _offs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Expects the lock to be held. A plain track id is audible when it is not muted and either
        /// nothing is soloed or it is soloed itself.
        /// </summary>
        private bool AudibleLocked(string track)
        {
            if (track.IndexOf('/') < 0)
                return !_muteTracks.Contains(track) && (_soloTracks.Count == 0 || _soloTracks.Contains(track));
            // An id containing a slash is a drum part. It is muted if either the part or its
            // owning track is muted, and soloing either one makes it audible.
            var owner = DrumParts.TrackOf(track);
            return !_muteTracks.Contains(track) && !_muteTracks.Contains(owner)
                && (_soloTracks.Count == 0 || _soloTracks.Contains(track) || _soloTracks.Contains(owner));
        }

        /// <summary>The theme playing right now, or null between them.</summary>
        public Scene? Theme { get { lock (_lock) return _theme; } }
        public event Action<Scene>? ThemeChanged;

        /// <summary>
        /// Only sets a flag; NextAfter honours it at the next scene end after PeriodBars.
        /// </summary>
        public void NextTheme() { lock (_lock) _nextTheme = true; }

        /// <summary>
        /// Advances by the given number of ticks in theme form, one scene at a time. Each pass ends
        /// at the current scene's last tick at the latest, so the choice of the next theme happens
        /// exactly on the boundary. Step calls this only when the piece has at least one scene.
        /// </summary>
        private void StepThemes(long ticks)
        {
            int perBar = Piece.TicksPerBar;
            while (ticks > 0)
            {
                // A new theme is picked when none is playing or the playhead lies outside the
                // current one, for example after a seek or a Load.
                if (_theme == null || Playhead.Tick < (long)_theme.From * perBar
                    || Playhead.Tick >= (long)(_theme.From + _theme.Bars) * perBar)
                {
                    var at = Piece.SceneAt((int)(Playhead.Tick / perBar));
                    if (at == null)
                    {
                        // Bars outside every scene fall back to the first scene, and the playhead
                        // jumps to its start.
                        at = Piece.Scenes[0];
                        Playhead.Seek(at.From);
                    }
                    StartTheme(at);
                }
                var theme = _theme!;
                // Looping the playhead on the scene's bars keeps Advance inside it. A scene of
                // zero bars is treated as one bar long.
                Playhead.Loop = (theme.From, Math.Max(1, theme.Bars));
                long end = (long)(theme.From + Math.Max(1, theme.Bars)) * perBar;
                // The step is capped at the scene end. For example, with 10 ticks requested and 4
                // left in the scene, 4 are played now and the other 6 in the next pass.
                long step = Math.Min(ticks, end - Playhead.Tick);
                foreach (var (from, to) in Playhead.Advance(step))
                {
                    // A segment that does not follow on from the last one means the playhead
                    // jumped, so held notes are released rather than left hanging.
                    if (from != _next) ReleaseAll();
                    for (long k = from; k < to; k++) PlayTick(k);
                    _next = to;
                }
                ticks -= step;
                // At the scene end the bars played are counted up and the playhead returns to the
                // start of the chosen scene. When the same scene is chosen again, StartTheme is
                // skipped, so _themeBars keeps growing.
                if (Playhead.Tick >= end)
                {
                    _themeBars += Math.Max(1, theme.Bars);
                    var next = NextAfter(theme);
                    Playhead.Seek(next.From);
                    if (next != theme) StartTheme(next);
                }
            }
        }

        /// <summary>
        /// Resets the per-theme counters and the next-theme request. It also snapshots the meanings
        /// and the input values that NextAfter and EventSince compare against. ThemeChanged is
        /// raised only for a different scene, on the caller's thread and with the lock held.
        /// </summary>
        private void StartTheme(Scene theme)
        {
            var changed = theme != _theme;
            _theme = theme;
            _themeBars = 0;
            _nextTheme = false;
            _themeMeanings = Sequencer.MeaningsAt(Playhead.Tick);
            // This snapshot is the baseline that EventSince compares the current inputs against.
            Mixer.InputsNow(_eventsAt);
            if (changed) ThemeChanged?.Invoke(theme);
        }

        /// <summary>
        /// Decides which scene plays after the current one ends. A change needs at least two scenes
        /// and at least PeriodBars played. Then it needs a request, an event input change, a change
        /// in the called scene, meaning drift of ThemeMove or more, or the longest stay being
        /// reached.
        /// </summary>
        private Scene NextAfter(Scene current)
        {
            var scenes = Piece.Scenes;
            // With a single scene, or too few bars played, the current theme always repeats.
            if (scenes.Count < 2 || _themeBars < PeriodBars) return current;

            var called = CalledTheme();
            // A called scene that differs from the current one counts as a request. This also
            // covers a call being released, when nothing is called now but the current scene has a
            // call.
            var asked = _nextTheme || EventSince() || called != current && (called != null || current.Call != null);
            var now = Sequencer.MeaningsAt(Playhead.Tick);
            double moved = 0;
            // Drift is the largest absolute change of any one meaning. For example, values going
            // from 0.2 to 0.9 give 0.7, which is at least 0.6 and so forces a change.
            for (int i = 0; i < now.Length && i < _themeMeanings.Length; i++)
                moved = Math.Max(moved, Math.Abs(now[i] - _themeMeanings[i]));
            // A piece's own ThemeBars is raised to at least PeriodBars. For example, a ThemeBars
            // of 4 still stays 8 bars.
            int longest = Piece.ThemeBars is int bars ? Math.Max(PeriodBars, bars) : MaxThemeBars;
            if (!asked && moved < ThemeMove && _themeBars < longest) return current;

            // A called scene wins. Otherwise play returns to the first scene between all the
            // others.
            if (called != null && called != current) return called;
            var first = scenes[0];
            if (current != first) return first;
            _themeTurn++;
            // The counter rotates through scenes 1 to Count-1. With four scenes, turns 1, 2, 3 and
            // 4 pick scenes 1, 2, 3 and then 1 again, so the order heard is first, second, first,
            // third, first, fourth.
            return scenes[1 + (_themeTurn - 1) % (scenes.Count - 1)];
        }

        /// <summary>The scene whose call input is held highest above its threshold, if any.</summary>
        private Scene? CalledTheme()
        {
            Scene? best = null;
            double strongest = -1;
            // Inputs are read at most once per call, and only if some scene has a call input.
            bool read = false;
            foreach (var s in Piece.Scenes)
            {
                var call = s.Call;
                if (call is not { Input.Length: > 0 }) continue;
                if (!read)
                {
                    Mixer.InputsNow(_callsNow);
                    read = true;
                }
                if (!_callsNow.TryGetValue(call.Input, out var value) || value < call.Above) continue;
                // Strength is the share of the range above the threshold. For example, a threshold
                // of 100 and a value of 110 give 11 / 28, about 0.39, while a threshold of 0 and a
                // value of 64 give 65 / 128, about 0.51.
                double strength = (double)(value - call.Above + 1) / Math.Max(1, 128 - call.Above);
                // The comparison is strict, so on a tie the earlier scene in the list keeps the
                // call.
                if (strength > strongest)
                {
                    strongest = strength;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Reports whether any input that the catalog marks with a next, good or shock event has a
        /// value different from the theme-start snapshot. An input that was absent at the start
        /// also counts.
        /// </summary>
        private bool EventSince()
        {
            Mixer.InputsNow(_eventsNow);
            var catalog = MeaningCatalog.Default;
            foreach (var (input, value) in _eventsNow)
            {
                if (!catalog.Inputs.TryGetValue(input, out var meaning)
                    || meaning.Event is not ("next" or "good" or "shock")) continue;
                if (!_eventsAt.TryGetValue(input, out var at) || at != value) return true;
            }
            return false;
        }

        public bool AutoMix
        {
            get => _autoMix;
            // Both settings rewire the sequencer under the lock, so the change applies from the
            // next rendered tick.
            set { lock (_lock) { _autoMix = value; WireArranger(); } }
        }

        public bool ArrangeAsLevels
        {
            get => _levels;
            set { lock (_lock) { _levels = value; WireArranger(); } }
        }

        /// <summary>
        /// Installs the arranger hooks on the current sequencer. Load calls it after creating each
        /// new sequencer, because the hooks live on the sequencer object.
        /// </summary>
        private void WireArranger()
        {
            Sequencer.LayerLevel = _autoMix
                ? new Func<Track, long, double>((t, _) => Arranger.Level(t, Piece.TicksPerBar))
                : null;
            Sequencer.Drums = (s, tick) =>
            {
                int bar = (int)(tick / Piece.TicksPerBar);
                // A drum fill plays only on the scene's last bar, with drum level 5 or more and at
                // least 7 bars since the arranger's last choice. For example, a scene at bar 16 of
                // 8 bars fills on bar 23.
                bool fill = Arranger.DrumLevel >= 5 && bar == s.From + s.Bars - 1 && Arranger.BarsSinceChoice >= 7;
                return (Arranger.DrumLevel, fill);
            };
            Sequencer.AllLayerNotes = _levels;
        }

        public event Action<string>? AutoMixChanged;

        /// <summary>
        /// Runs at every bar start. The arranger counts every bar, but a round ends only on the
        /// first bar of a scene. The changed flag is false for the first scene seen after
        /// construction.
        /// </summary>
        private void ArrangeAt(long tick)
        {
            Arranger.Bar();
            int bar = (int)(tick / Piece.TicksPerBar);
            var scene = Piece.SceneAt(bar);
            if (scene == null || bar != scene.From) return;
            var changed = _roundScene != null && _roundScene != scene;
            _roundScene = scene;
            if (Arranger.RoundEnd(Piece, Sequencer.MeaningsAt(tick), changed))
                AutoMixChanged?.Invoke(string.Join(", ", Arranger.LastChanges));
        }

        /// <summary>
        /// A track stays in the arranger's manual set for as long as it is muted or soloed, and
        /// leaves it when both are cleared.
        /// </summary>
        private void ManualChanged(string track)
        {
            if (_muteTracks.Contains(track) || _soloTracks.Contains(track))
            {
                Arranger.Manual.Add(track);
                return;
            }
            Arranger.Manual.Remove(track);
        }

        // ---------------------------------------------------------------- transport

        public bool Play()
        {
            // Starting needs every sample set loaded; otherwise this returns false and nothing
            // runs.
            if (_playing) return true;
            if (!SamplesReady) return false;
            _playing = true;
            // The clock thread is a background thread, so it does not keep the process alive, and
            // it gets the highest priority for steadier timing.
            _thread = new Thread(Run) { IsBackground = true, Name = "Studio clock", Priority = ThreadPriority.Highest };
            _thread.Start();
            return true;
        }

        public void Stop()
        {
            // Clearing the flag ends Run's loop. The join waits at most half a second, then
            // whatever was sounding is released.
            _playing = false;
            _thread?.Join(500);
            _thread = null;
            lock (_lock) AllOff();
        }

        public void Seek(int bar)
        {
            lock (_lock)
            {
                AllOff();
                Playhead.Seek(bar);
                // Notes are silenced before the jump, and the mixer is reset along with it.
                Mixer.Reset();
            }
        }

        public void LoopAll()
        {
            // Loops the whole piece. A piece of zero bars is still given one bar.
            lock (_lock) Playhead.Loop = (0, Math.Max(1, Piece.Bars));
        }

        public void LoopScene(Scene? s)
        {
            lock (_lock)
            {
                if (s == null)
                {
                    Playhead.Loop = null;
                    return;
                }
                Playhead.LoopScene(s);
            }
        }

        /// <summary>
        /// The clock loop. It sleeps while more than 1.5 ms early, leaving about 1 ms for the spin
        /// wait, then spins until the tick is due. Bpm is re-read on every pass, so tempo changes
        /// apply from the next tick.
        /// </summary>
        private void Run()
        {
            var clock = Stopwatch.StartNew();
            double due = 0;
            while (_playing)
            {
                // At 24 ticks per beat, 120 BPM gives 60000 / 120 / 24, about 20.8 ms per tick.
                // Tempos are clamped to 20 to 400 BPM.
                double tickMs = 60000d / Math.Clamp(Bpm, 20, 400) / 24;
                double wait = due - clock.Elapsed.TotalMilliseconds;
                if (wait > 1.5)
                {
                    Thread.Sleep((int)(wait - 1));
                    continue;
                }
                while (clock.Elapsed.TotalMilliseconds < due) Thread.SpinWait(50);
                // Step returns false only when a non-theme piece reaches its end; playback then
                // stops and all notes are released.
                if (!Step(1))
                {
                    _playing = false;
                    lock (_lock) AllOff();
                    break;
                }
                due += tickMs;
                // Too far behind to catch up: start counting from now.
                if (clock.Elapsed.TotalMilliseconds - due > 200) due = clock.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Advances playback by a number of ticks under the lock. In theme form it never reports an
        /// end. Otherwise it returns false at the end, and Advance may yield several segments when
        /// a loop wraps.
        /// </summary>
        public bool Step(long ticks)
        {
            lock (_lock)
            {
                if (Piece.Form == PieceForm.Themes && Piece.Scenes.Count > 0)
                {
                    StepThemes(ticks);
                    return true;
                }
                if (Playhead.AtEnd) return false;
                foreach (var (from, to) in Playhead.Advance(ticks))
                {
                    if (from != _next) ReleaseAll();
                    for (long k = from; k < to; k++) PlayTick(k);
                    _next = to;
                }
                return true;
            }
        }

        /// <summary>
        /// Plays one tick. The order matters. Notes due by this tick are released first, so a note
        /// ending where another starts is off before the new one sounds. Bar, beat and four-tick
        /// updates follow, and then this tick's notes sound.
        /// </summary>
        private void PlayTick(long tick)
        {
            for (int i = _offs.Count - 1; i >= 0; i--)
            {
                if (_offs[i].Off > tick) continue;
                Off(_offs[i].Track, _offs[i].Channel, _offs[i].Pitch);
                _offs.RemoveAt(i);
            }
            // Ticks the arranger's clock once per played tick, including ticks played after a
            // jump.
            Arranger.Now++;
            if (tick % Piece.TicksPerBar == 0) ArrangeAt(tick);
            // Tempo and loop triggers update only on bar starts that are also beat starts. On
            // other beats, auto mix only fades loops that are already playing.
            if (tick % Piece.TicksPerBar == 0 && tick % 24 == 0)
            {
                Bpm = Sequencer.BpmAt(tick);
                LoopsAt(tick);
            }
            else if (tick % 24 == 0 && _autoMix && _loops.Count > 0)
                LoopFades();
            if (tick % 24 == 0) ApplyProperties(tick);
            // The cutoff and resonance glide is updated every 4 ticks, that is 6 times per beat.
            if (tick % 4 == 0) ApplySound(tick);

            Sequencer.Render(tick, tick + 1, _tickNotes);
            foreach (var n in _tickNotes)
            {
                if (!AudibleLocked(n.Track)) continue;
                // A repeated pitch on the same track first releases the old note and drops its
                // entry. A single note-off entry then remains, and the old release cannot cut the
                // new note short.
                for (int i = _offs.Count - 1; i >= 0; i--)
                {
                    if (_offs[i].Track != n.Track || _offs[i].Pitch != n.Pitch) continue;
                    Off(n.Track, _offs[i].Channel, n.Pitch);
                    _offs.RemoveAt(i);
                }
                On(n.Track, n.Channel, n.Pitch, n.Velocity);
                // The release is scheduled Len ticks ahead. NotePlayed is raised on the clock
                // thread with the lock held.
                _offs.Add((tick + n.Len, n.Track, n.Channel, n.Pitch));
                NotePlayed?.Invoke(n);
            }
        }

        /// <summary>
        /// A note goes to the track's own synth, or else to the synth of the drum part's owning
        /// track. MIDI channel index 9 is the drum channel, and it goes to the drum machine unless
        /// that synth is a sampler.
        /// </summary>
        private void On(string track, int channel, int pitch, int velocity)
        {
            if ((_synths.TryGetValue(track, out var synth) || _synths.TryGetValue(DrumParts.TrackOf(track), out synth))
                && (synth.IsSampler || channel != 9))
            {
                synth.Note(pitch, velocity, channel);
                return;
            }
            // A MIDI note-on on the drum channel. The drum machine gets no matching note-off from
            // Off.
            _drums.Send(new byte[] { 0x99, (byte)pitch, (byte)velocity });
        }

        /// <summary>
        /// A velocity of 0 or less releases the note. Nothing is added to the note-off list, so the
        /// caller must send the release itself.
        /// </summary>
        public void PlayNote(string track, int channel, int pitch, int velocity)
        {
            lock (_lock)
            {
                if (velocity > 0)
                {
                    On(track, channel, pitch, velocity);
                    return;
                }
                Off(track, channel, pitch);
            }
        }

        public event Action<long, IReadOnlyDictionary<string, object>>? PropertiesApplied;

        /// <summary>
        /// Applies properties unsmoothed, so cutoff and resonance jump to their values and the
        /// ~filter and ~edge offsets take effect.
        /// </summary>
        public void ApplyFrom(IReadOnlyDictionary<string, object> props)
        {
            lock (_lock) Apply(props, false);
        }

        /// <summary>
        /// Releases with a zero-velocity note-on. Notes routed to the drum machine get nothing
        /// here.
        /// </summary>
        private void Off(string track, int channel, int pitch)
        {
            if ((_synths.TryGetValue(track, out var synth) || _synths.TryGetValue(DrumParts.TrackOf(track), out synth))
                && (synth.IsSampler || channel != 9))
                synth.Note(pitch, 0, channel);
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while the clock thread keeps changing the
        /// list.
        /// </summary>
        public IReadOnlyList<(long Off, string Track, int Pitch)> Sounding
        {
            get { lock (_lock) return _offs.Select(o => (o.Off, o.Track, o.Pitch)).ToList(); }
        }

        /// <summary>
        /// Unlike AllOff, this releases only the notes in the list and leaves loops and other synth
        /// voices untouched.
        /// </summary>
        private void ReleaseAll()
        {
            foreach (var o in _offs) Off(o.Track, o.Channel, o.Pitch);
            _offs.Clear();
        }

        // ---------------------------------------------------------------- loops

        public async Task<bool> PreviewAsync(LoopInfo? info)
        {
            // Stopping any running preview comes first, so a null info simply ends the preview.
            _previewSlot.Loop?.Stop();
            if (info == null) return true;
            DecodedAudio? audio;
            // Decoded audio is cached by path in a static cache shared by every player, which is
            // guarded by locking the cache itself.
            lock (_decoded) _decoded.TryGetValue(info.Path, out audio);
            if (audio == null)
                audio = await Task.Run(() =>
                {
                    try { return LoopDecoder(info.Path); }
                    catch { return null; }
                });
            if (audio == null) return false;
            lock (_decoded)
            {
                // Once the cache holds more than 64 files, it is emptied entirely before the new
                // entry is added.
                if (_decoded.Count > 64) _decoded.Clear();
                _decoded[info.Path] = audio;
            }
            var loop = new LoopInstrument("preview", info);
            // The loop is prepared at the preview slot's current rate, because it is not yet in
            // the slot when audio calls Prepare.
            loop.Prepare(_previewSlot.Rate);
            int shift = 0;
            if (info.Tonal && info.Key is int key)
            {
                // The shift moves the loop's key to the harmony the shorter way round. For
                // example, harmony key 2 and loop key 9 give (-7 mod 12) = 5, so the shift is +5;
                // a result of 7 becomes -5.
                int up = ((Sequencer.HarmonyAt(Playhead.Tick).Key - key) % 12 + 12) % 12;
                shift = up > 6 ? up - 12 : up;
            }
            loop.SetSource(audio);
            loop.Want(Bpm, shift);
            // Waits up to 100 × 20 ms, two seconds, for the loop to get ready, then triggers it
            // whether ready or not.
            for (int i = 0; i < 100 && !loop.Ready; i++) await Task.Delay(20);
            loop.Trigger(0);
            // The slot swap is a single volatile write, so the audio side sees either the old loop
            // or the new one.
            _previewSlot.Loop = loop;
            return true;
        }

        public LoopInstrument? LoopOf(string track) { lock (_lock) return _loops.GetValueOrDefault(track); }

        /// <summary>Decodes every loop track's file; returns the names of those that could not be read.</summary>
        public async Task<IReadOnlyList<string>> LoadLoopsAsync()
        {
            List<(string Track, LoopInstrument Loop)> loops;
            // The loop list is copied under the lock, so decoding can run unlocked while playback
            // continues.
            lock (_lock) loops = _loops.Select(x => (x.Key, x.Value)).ToList();
            var missing = new List<string>();
            foreach (var (track, loop) in loops)
            {
                var path = loop.Info.Path;
                DecodedAudio? audio;
                lock (_decoded) _decoded.TryGetValue(path, out audio);
                if (audio == null)
                {
                    // A missing file or a decode that throws both leave the loop without audio and
                    // add its name to the returned list.
                    audio = File.Exists(path)
                        ? await Task.Run(() =>
                        {
                            try { return LoopDecoder(path); }
                            catch { return null; }
                        })
                        : null;
                    if (audio == null)
                    {
                        missing.Add(loop.Info.Name);
                        continue;
                    }
                    lock (_decoded)
                    {
                        if (_decoded.Count > 64) _decoded.Clear();
                        _decoded[path] = audio;
                    }
                }
                loop.SetSource(audio);
                lock (_lock)
                {
                    var t = Piece.TrackById(track);
                    // Tempo and key shift are set only if the track still exists in the current
                    // piece.
                    if (t != null) loop.Want(Bpm, LoopShift(t, Playhead.Tick));
                }
            }
            return missing;
        }

        /// <summary>Semitones that bring a tonal loop's key to the harmony at the tick, the shorter way round.</summary>
        private int LoopShift(Track t, long tick)
        {
            if (t.Loop is not { Tonal: true, Key: int key }) return 0;
            // For example, harmony key 0 and loop key 7 give (-7 mod 12) = 5, a shift of +5. A
            // result of 6 stays +6 instead of becoming -6.
            int up = ((Sequencer.HarmonyAt(tick).Key - key) % 12 + 12) % 12;
            return up <= 6 ? up : up - 12;
        }

        /// <summary>
        /// Runs at bar starts. Each loop stops if its track is gone, no scene covers the bar, the
        /// scene does not play it, or it is inaudible. The others follow tempo, key and level.
        /// </summary>
        private void LoopsAt(long tick)
        {
            if (_loops.Count == 0) return;
            int bar = (int)(tick / Piece.TicksPerBar);
            foreach (var (id, loop) in _loops)
            {
                var t = Piece.TrackById(id);
                var scene = Piece.SceneAt(bar);
                if (t == null || scene == null || !scene.Plays(id) || !AudibleLocked(id))
                {
                    loop.Stop();
                    continue;
                }
                loop.Want(Bpm, LoopShift(t, tick));
                // Fill loops play only on a scene's last bar after 7 or more bars since the
                // arranger's last choice; any other bar stops them.
                if (Arranger.IsFill(t))
                {
                    if (bar == scene.From + scene.Bars - 1 && Arranger.BarsSinceChoice >= 7) loop.Trigger(0);
                    else loop.Stop();
                    continue;
                }
                // Without auto mix, loops play at full level; either way the gain is 0.8 times the
                // level.
                double level = _autoMix ? Arranger.Level(t, Piece.TicksPerBar) : 1;
                loop.Gain = (float)(0.8 * level);
                if (level <= 0)
                {
                    loop.Stop();
                    continue;
                }
                int length = Math.Max(1, loop.Info.Bars);
                // The loop position is the bar offset in the scene, modulo the loop's length in
                // bars. For example, a 4-bar loop in a scene from bar 16 at bar 22 gives position
                // 2, so a stopped loop restarts halfway, at 0.5. The double modulo keeps the
                // position non-negative.
                int pos = ((bar - scene.From) % length + length) % length;
                if (pos == 0) loop.Trigger(0);
                else if (!loop.Playing) loop.Trigger((double)pos / length);
            }
        }

        /// <summary>
        /// Runs on beats between bar starts. It only changes the gain of playing arranged loops and
        /// stops them at zero; restarts happen only in LoopsAt.
        /// </summary>
        private void LoopFades()
        {
            foreach (var (id, loop) in _loops)
            {
                var t = Piece.TrackById(id);
                if (t == null || !Arranger.IsArranged(t) || !loop.Playing) continue;
                double level = Arranger.Level(t, Piece.TicksPerBar);
                loop.Gain = (float)(0.8 * level);
                if (level <= 0) loop.Stop();
            }
        }

        /// <summary>
        /// Clears the note-off list and cuts all synth voices and loops. The drum machine and the
        /// preview slot are not touched.
        /// </summary>
        private void AllOff()
        {
            _offs.Clear();
            foreach (var s in _synths.Values) s.AllNotesOff();
            foreach (var l in _loops.Values) l.Stop();
        }

        // ---------------------------------------------------------------- sound

        /// <summary>Raised when a layer takes up another preset: the track's id and the preset's name.</summary>
        public event Action<string, string>? LayerSoundChanged;

        /// <summary>
        /// Every four bars when meanings are on, re-picks the preset for each layer track that has
        /// no sound of its own and no sampler. The current preset name is passed in so the catalog
        /// can weigh it.
        /// </summary>
        private void ChooseLayerSounds()
        {
            var catalog = MeaningCatalog.Default;
            var meanings = Sequencer.MeaningsAt(Playhead.Tick);
            foreach (var t in Piece.Tracks)
            {
                if (t.Layer == null || t.Sound != null || !_synths.TryGetValue(t.Id, out var synth) || synth.IsSampler) continue;
                var current = _presets.GetValueOrDefault(t.Id);
                var name = catalog.Nearest(t.Layer, meanings, current);
                if (name == null || name == current) continue;
                var preset = SynthPresets.Find(name);
                if (preset == null) continue;
                var s = preset.Clone();
                s.Enabled = true;
                s.Channel = -1;
                // The old volume is kept, so changing preset does not jump the track's level.
                s.Volume = synth.Settings.Volume;
                synth.Settings = s;
                _presets[t.Id] = name;
                LayerSoundChanged?.Invoke(t.Id, name);
            }
        }

        /// <summary>
        /// Maps the cutoff in Hz to a controller value over ten octaves from 20 Hz. For example, 20
        /// Hz gives 0, 640 Hz gives 127 × 5 / 10 = 63.5, and 20480 Hz gives 127. Higher cutoffs
        /// exceed 127 and are clamped where they are sent.
        /// </summary>
        private static double CutoffCc(InstrumentSettings s) =>
            127d * PortableShims.Log2(Math.Max(20d, s.Cutoff) / 20d) / 10d;

        /// <summary>
        /// Every 4 ticks, sets the glide targets for cutoff (CC 74) and resonance (CC 71). An
        /// explicit sound control from the sequencer wins. Otherwise, when meanings are on, the
        /// target is the base value plus 40 times the meaning position. Without either, the
        /// controller is left alone.
        /// </summary>
        private void ApplySound(long tick)
        {
            foreach (var t in Piece.Tracks)
            {
                if (!_synths.TryGetValue(t.Id, out var synth)) continue;
                Glide(t, synth, 74, Sequencer.SoundControl(t, "FrequencyCutoff", tick)
                    ?? (Piece.Meanings
                        ? CutoffCc(synth.Settings) + MeaningCcSpan * Sequencer.Pos("filter.cutoff", t, tick)
                        : default(double?)));
                Glide(t, synth, 71, Sequencer.SoundControl(t, "Resonance", tick)
                    ?? (Piece.Meanings
                        ? synth.Settings.Resonance * 127d + MeaningCcSpan * Sequencer.Pos("filter.resonance", t, tick)
                        : default(double?)));
            }
        }

        /// <summary>Moves a controller a third of the way to its target; sends only when the value changes.</summary>
        private void Glide(Track t, PolyInstrument synth, int cc, double? target)
        {
            if (target is not double want) return;
            want = Math.Clamp(want, 0, 127);
            var key = (t.Id, cc);
            // The first value for a key is sent as it is. After that, each call moves a third of
            // the remaining gap. For example, from 60 towards 90 the values are 70, about 76.7,
            // then about 81.1.
            double now = _ccNow.TryGetValue(key, out var last) ? last.Value + (want - last.Value) / 3 : want;
            int sent = (int)Math.Round(now);
            // Only a change in the rounded value is sent. The ContainsKey test makes sure the very
            // first value goes out even when it rounds to the default Sent of 0.
            if (last.Sent != sent || !_ccNow.ContainsKey(key))
                synth.Send(new byte[] { 0xB0, (byte)cc, (byte)sent });
            _ccNow[key] = (now, sent);
        }

        /// <summary>
        /// Runs on every beat. It updates the tempo, re-picks layer sounds every four bars, applies
        /// the sequencer's properties smoothed, and then reports them.
        /// </summary>
        private void ApplyProperties(long tick)
        {
            Bpm = Sequencer.BpmAt(tick);
            if (Piece.Meanings && tick % (Piece.TicksPerBar * 4) == 0) ChooseLayerSounds();
            var props = Sequencer.PropertiesAt(tick);
            // With auto mix on, each arranged track's level is added under "<id>/layer". Apply
            // reads no such key, so only PropertiesApplied listeners see it.
            if (_autoMix)
                foreach (var t in Piece.Tracks)
                    if (Arranger.IsArranged(t))
                        props[t.Id + "/layer"] = Arranger.Level(t, Piece.TicksPerBar);
            Apply(props, true);
            PropertiesApplied?.Invoke(tick, props);
        }

        /// <summary>
        /// For each synth, a track-specific key beats the global property of the same name. CC
        /// values are rounded and clamped to 0 to 127. Patch and volume settings are replaced only
        /// when they really change.
        /// </summary>
        private void Apply(IReadOnlyDictionary<string, object> props, bool smoothed = false)
        {
            foreach (var (id, synth) in _synths)
            {
                // Builds the track's key array the first time the track is seen and reuses it on
                // every later call.
                if (!_keys.TryGetValue(id, out var keys))
                    _keys[id] = keys = Ccs.Select(x => id + "/" + x.Name)
                        .Concat(new[] { id + "/patch", id + "/volume", id + "/~filter", id + "/~edge" })
                        .ToArray();

                for (int i = 0; i < Ccs.Length; i++)
                {
                    // Cutoff and resonance glide in ApplySound.
                    if (smoothed && Ccs[i].Cc is 71 or 74) continue;
                    // A key counts only when its value is a double; other value types are ignored.
                    if ((props.GetValueOrDefault(keys[i]) ?? props.GetValueOrDefault(Ccs[i].Name)) is double value)
                        synth.Send(new byte[] { 0xB0, (byte)Ccs[i].Cc, (byte)Math.Clamp((int)Math.Round(value), 0, 127) });
                }
                // The ~filter and ~edge offsets apply only to unsmoothed calls. For example, a
                // base cutoff value of 63.5 and ~filter of 0.5 send round(83.5) = 84.
                if (!smoothed && props.GetValueOrDefault(keys[Ccs.Length + 2]) is double filter)
                    synth.Send(new byte[] { 0xB0, 74,
                        (byte)Math.Clamp((int)Math.Round(CutoffCc(synth.Settings) + MeaningCcSpan * filter), 0, 127) });
                if (!smoothed && props.GetValueOrDefault(keys[Ccs.Length + 3]) is double edge)
                    synth.Send(new byte[] { 0xB0, 71,
                        (byte)Math.Clamp((int)Math.Round(synth.Settings.Resonance * 127d + MeaningCcSpan * edge), 0, 127) });

                // Patches change only on non-sampler synths, for a name that differs from the
                // current one and that SynthPresets can find. Every synth has a _presets entry
                // from Load, so the lookup does not miss.
                if (!synth.IsSampler
                    && (props.GetValueOrDefault(keys[Ccs.Length]) ?? props.GetValueOrDefault("patch")) is string patch
                    && patch != _presets[id])
                {
                    var preset = SynthPresets.Find(patch);
                    if (preset != null)
                    {
                        var s = preset.Clone();
                        s.Enabled = true;
                        s.Channel = -1;
                        s.Volume = synth.Settings.Volume;
                        synth.Settings = s;
                        _presets[id] = patch;
                    }
                }

                // Volume changes smaller than 0.005 are ignored, so the settings are not rebuilt
                // on every beat for the same level.
                if ((props.GetValueOrDefault(keys[Ccs.Length + 1]) ?? props.GetValueOrDefault("volume")) is double volume
                    && Math.Abs(volume - synth.Settings.Volume) > 0.005)
                {
                    var s = synth.Settings.Clone();
                    s.Volume = Math.Clamp(volume, 0, 1);
                    synth.Settings = s;
                }
            }
        }

        /// <summary>
        /// Disposing only stops playback.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Decodes a loop file from its path. It is static, so replacing it affects every player.
        /// </summary>
        public static Func<string, DecodedAudio> LoopDecoder { get; set; } = WavReader.Read;

        /// <summary>
        /// Shared by all players, keyed by file path, and accessed only while locked on itself.
        /// </summary>
        private static readonly Dictionary<string, DecodedAudio> _decoded = new();

        /// <summary>
        /// Property names with their MIDI controller numbers. CC 74 and 71 are the two that
        /// ApplySound glides.
        /// </summary>
        private static readonly (string Name, int Cc)[] Ccs =
        {
            ("FrequencyCutoff", 74),
            ("Resonance", 71),
            ("Modulation_Wheel", 1),
            ("Expression", 11),
        };

        /// <summary>The source a previewed loop plays through, swapped without touching the mix.</summary>
        private sealed class PreviewSlot : IAudioSource
        {
            /// <summary>
            /// Volatile, so the audio thread sees a newly swapped loop without taking a lock.
            /// </summary>
            public volatile LoopInstrument? Loop;
            /// <summary>
            /// 48000 until the audio side calls Prepare with its real rate.
            /// </summary>
            private double _sr = 48000;

            public double Rate => _sr;

            /// <summary>
            /// Records the rate for later previews and passes it on to whatever loop is already in
            /// the slot.
            /// </summary>
            public void Prepare(double sampleRate)
            {
                _sr = sampleRate;
                Loop?.Prepare(sampleRate);
            }

            /// <summary>
            /// With no loop in the slot, nothing is rendered.
            /// </summary>
            public unsafe void Render(float* left, float* right, int frames) => Loop?.Render(left, right, frames);
        }
    }
}
