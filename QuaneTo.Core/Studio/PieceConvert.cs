using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Model;
namespace QuaneTo.Core.Studio
{
    /// <summary>
    /// Conversions between pieces, MIDI files (<see cref="MidiFileData"/>)
    /// and patches (<see cref="QuaneTo.Core.Engine.PatchBundle"/>) – in both
    /// directions.<br /><br />
    /// <see cref="ScenePatch"/> makes the patch a role runs in one scene of a
    /// piece; <see cref="RolePatch"/> is what someone who is <i>playing</i> one
    /// part of a piece uses as their own patch (the role's motions only) and
    /// <see cref="AllPatches"/> lists every role×scene combination whose patch
    /// has an active row.
    /// </summary>
    public static class PieceConvert
    {
        /// <summary>
        /// Builds a piece from a MIDI file: tempo, meter, key, one track per
        /// note-bearing track and one scene per marker (a single scene when
        /// the file has no markers)
        /// </summary>
        public static Piece FromMidi(MidiFileData midi, string name)
        {
            var p = new Piece { Name = name };
            if (midi.Tempos.Count > 0) p.Bpm = midi.Tempos[0].Bpm;
            if (midi.TimeSignatures.Count > 0)
            {
                var (_, num, den) = midi.TimeSignatures[0];
                // Meter is stored as quarter beats per bar: 6/8 gives 6 * 4 / 8 = 3 and 7/8 gives
                // 3.5, which rounds to 4. The Max guards keep a zero denominator from dividing and
                // keep the result at least 1.
                p.BeatsPerBar = Math.Max(1, (int)Math.Round(num * 4.0 / Math.Max(1, den)));
            }

            if (midi.KeySignatures.Count > 0)
            {
                var (_, fifths, minor) = midi.KeySignatures[0];
                // Circle-of-fifths position to pitch class: each fifth adds 7 semitones, so fifths
                // = 2 gives 14 % 12 = 2 (D) and fifths = -1 gives -7 % 12 = -7, then +12 = 5 (F).
                // The extra +12 and % 12 keep negative counts in 0..11.
                var pc = (fifths * 7 % 12 + 12) % 12;          // pitch class of the tonic
                // A minor key signature names its relative major, so the tonic lies 9 semitones up
                // (three down): fifths = 0 with minor gives A, fifths = -1 with minor gives D.
                p.Key = KeyNames[minor ? (pc + 9) % 12 : pc];
                p.Scale = minor ? "Natural Minor" : "Major";
            }

            foreach (var t in midi.Tracks.Where(t => t.Notes.Count > 0))
                p.Tracks.Add(TrackFrom(t, midi.Ppq, UniqueId(p.Tracks.Select(x => x.Id), Slug(t.Name, "track"))));

            var bars = Math.Max(1, p.Bars);
            // Markers are snapped to the nearest bar; markers at or past the last bar are dropped,
            // since they could not start a scene.
            var marks = midi.Markers
                            .Select(m => ((int)Math.Round((double)Rescale(m.Tick, midi.Ppq) / p.TicksPerBar), m.Name))
                            .Where(m => m.Item1 < bars)
                            .GroupBy(m => m.Item1)
                            .Select(g => g.First())                       // first label per bar wins
                            .OrderBy(m => m.Item1).ToList();
            // A scene always has to start at bar 0. A file with no markers gets one scene named
            // "A", and a file whose first marker comes later gets a "Start" scene in front of it.
            if (marks.Count == 0 || marks[0].Item1 > 0)                   // nothing at the start
                marks.Insert(0, (0, marks.Count == 0 ? "A" : "Start"));

            for (var i = 0; i < marks.Count; i++)
            {
                var from = marks[i].Item1;
                // The last scene runs to the piece's end. Scene lengths are held at least 1 bar,
                // so a later marker at the same bar cannot give a zero-length scene.
                var to = i + 1 < marks.Count ? marks[i + 1].Item1 : bars;
                var scene = new Scene
                {
                    Id = UniqueId(p.Scenes.Select(x => x.Id), Slug(marks[i].Item2, "scene")),
                    Name = marks[i].Item2,
                    From = from,
                    Bars = Math.Max(1, to - from)
                };
                // The tempo in force where the scene begins is the last tempo event at or before
                // its first tick. Only tempos that differ from the piece tempo by more than 0.01
                // are stored on the scene.
                var bpm = midi.Tempos.Where(x => Rescale(x.Tick, midi.Ppq) <= from * (long)p.TicksPerBar)
                              .Select(x => x.Bpm).DefaultIfEmpty(p.Bpm).Last();
                if (Math.Abs(bpm - p.Bpm) > 0.01) scene.Bpm = bpm;
                scene.Chords = DetectChords(p, from, scene.Bars);
                p.Scenes.Add(scene);
            }

            p.Performance.Order = p.Scenes.Select(s => new Cue { Scene = s.Id }).ToList();
            return p;
        }

        /// <summary>
        /// One MIDI track becomes track data in piece time: at 24 ticks per
        /// quarter
        /// </summary>
        public static Track TrackFrom(MidiTrackData t, int ppq, string id)
        {
            var kind = GuessKind(t);
            var track = new Track { Id = id, Name = t.Name.Length > 0 ? t.Name : kind.ToString(), Kind = kind, FollowScale = kind is not (TrackKind.Drums or TrackKind.Bass), Channel = t.Channel };
            foreach (var n in t.Notes)
                track.Notes.Add(new Note(Rescale(n.Tick, ppq), (int)Math.Max(1L, Rescale(n.Len, ppq)), n.Pitch, n.Velocity));
            return track;
        }

        /// <summary>
        /// Converts file ticks to piece ticks at 24 per quarter: at ppq 480, tick 960 (two
        /// quarters) becomes 48. A ppq of zero or below is treated as 1 so the division never
        /// fails.
        /// </summary>
        private static long Rescale(long tick, int ppq) => (long)Math.Round(tick * 24.0 / Math.Max(1, ppq));

        private static TrackKind GuessKind(MidiTrackData t)
        {
            var name = t.Name.ToLowerInvariant();
            // Channel index 9 is the General MIDI percussion channel, so it counts as drums
            // whatever the track is named.
            if (t.Channel == 9 || name.Contains("drum") || name.Contains("trum") || name.Contains("beat") || name.Contains("perc")) return TrackKind.Drums;
            if (name.Contains("bass") || name.Contains("bas ")) return TrackKind.Bass;
            if (name.Contains("arp")) return TrackKind.Arp;
            if (name.Contains("chord") || name.Contains("ackord") || name.Contains("pad")) return TrackKind.Chords;
            if (name.Contains("melod") || name.Contains("lead")) return TrackKind.Melody;
            // no name hint: if most ticks carry several notes it is harmony,
            // otherwise a low line is a bass and a high one a melody
            if (t.Notes.GroupBy(n => n.Tick).Average(g => g.Count()) >= 2.5) return TrackKind.Chords;
            // Pitch 50 splits low from high; a track whose average pitch is below it is taken as
            // bass.
            return t.Notes.Average(n => n.Pitch) < 50 ? TrackKind.Bass : TrackKind.Melody;
        }

        /// <summary>
        /// The chord symbol that covers each of a scene's bars.<br />
        /// Pitch-class weights of the chord tracks' notes in the bar, with
        /// the lowest note as the bass.<br />
        /// A bar with no chord of its own borrows the previous one; bars at
        /// the start without a chord take the first chord found. When the
        /// list repeats, only its shortest repeating period is returned.
        /// <see langword="null"/> when the piece has no chord track or no
        /// bar yields a chord
        /// </summary>
        private static List<string> DetectChords(Piece p, int fromBar, int bars)
        {
            var tracks = p.Tracks.Where(t => t.Kind == TrackKind.Chords).ToList();
            if (tracks.Count == 0) return null;

            var names = new List<string>();
            for (var bar = fromBar; bar < fromBar + bars; bar++)
            {
                var t0 = (long)bar * p.TicksPerBar;
                var t1 = t0 + p.TicksPerBar;
                var w = new double[12];
                int? bass = null;
                foreach (var n in tracks.SelectMany(t => t.Notes).Where(n => n.Tick < t1 && n.Tick + n.Len > t0))
                {
                    // Each pitch class is weighted by how many ticks its notes cover inside this
                    // bar. A note that spans the bar line counts only for the part that falls
                    // inside the bar.
                    w[n.Pitch % 12] += Math.Min(t1, n.Tick + n.Len) - Math.Max(t0, n.Tick);
                    if (bass == null || n.Pitch < bass) bass = n.Pitch;
                }
                // An undetected chord repeats the previous bar's symbol. An empty string marks a
                // bar before any chord was found, and those bars are filled just below.
                names.Add(ChordSymbol.Detect(w, bass is null ? null : bass % 12)?.ToString() ?? (names.Count > 0 ? names[^1] : ""));
            }
            if (names.All(c => c == "")) return null;
            for (var i = 0; i < names.Count && names[i] == ""; i++) names[i] = names.First(c => c != "");   // leading bars without a chord take the first chord

            // Returns the shortest prefix that tiles the whole list: C, G, C, G gives C, G. The
            // period has to divide the count, so C, G, C stays as it is.
            for (var period = 1; period <= names.Count / 2; period++)
                if (names.Count % period == 0 && names.Select((c, i) => c == names[i % period]).All(x => x))
                    return names.Take(period).ToList();
            return names;
        }

        // ========================================================================
        // Piece → DAW file
        // ========================================================================

        /// <summary>
        /// The whole piece as a MIDI file at 24 ticks per quarter: tempo
        /// (plus a change at each scene whose tempo differs from the one before), meter, key,
        /// one marker per scene and one track per piece track
        /// </summary>
        public static MidiFileData ToMidi(Piece p)
        {
            var data = new MidiFileData { Ppq = 24 };
            data.Tempos.Add((0, p.Bpm));
            var currentBpm = p.Bpm;
            foreach (var s in p.Scenes.OrderBy(s => s.From))
            {
                var sceneBpm = s.Bpm ?? p.Bpm;
                if (sceneBpm != currentBpm) data.Tempos.Add((s.From * (long)p.TicksPerBar, sceneBpm));
                currentBpm = sceneBpm;
            }
            data.TimeSignatures.Add((0, p.BeatsPerBar, 4));
            // An unknown key name falls back to index 0.
            var pc = Math.Max(0, Array.IndexOf(KeyNames, p.Key));
            var minor = p.Scale.Contains("Minor") || p.Scale.StartsWith("Aeolian");
            var major = minor ? (pc + 3) % 12 : pc;          // tonic of a minor scale as its relative major
            // Finds the number of fifths in -6..6 whose pitch class equals the major tonic; G (7)
            // gives 1 and F (5) gives -1. F# is reached at 6 before Gb at -6 would be.
            var fifths = Enumerable.Range(-6, 13).First(x => ((x * 7 % 12) + 12) % 12 == major);
            data.KeySignatures.Add((0, fifths, minor));
            foreach (var s in p.Scenes.OrderBy(s => s.From)) data.Markers.Add((s.From * (long)p.TicksPerBar, s.Name));
            foreach (var t in p.Tracks)
            {
                var track = new MidiTrackData { Name = t.Name };
                track.Notes.AddRange(t.Notes.Select(n => new MidiNote(n.Tick, n.Len, n.Pitch, n.Velocity, t.MidiChannel)));
                data.Tracks.Add(track);
            }
            return data;
        }

        // ========================================================================
        // Piece → app
        // ========================================================================

        /// <summary>
        /// The patch <paramref name="role"/> runs in <paramref name="scene"/>:
        /// a copy of the piece's base patch with the scene's key, scale and
        /// tempo, where the scene's fixed controls take precedence. It gets one
        /// row per open voice the role plays and one per control steered by
        /// the role or by unassigned phone or internet input. Every row
        /// carries its track's MIDI channel.
        /// </summary>
        public static PatchBundle ScenePatch(Piece piece, Scene scene, Role role)
        {
            // The base patch is deep-copied through a JSON round trip, so later edits to this
            // patch never change piece.Base.
            var patch = JsonSerializer.Deserialize<PatchBundle>(JsonSerializer.Serialize(piece.Base, Opts), Opts)!;
            patch.Name = $"{piece.Name} – {scene.Name} – {role.Name}";
            patch.Meta.Description = $"Part of the piece {piece.Name}";
            if (piece.Composer.Length > 0) patch.Meta.Author = piece.Composer;

            // Priority is a fixed control in the scene first, then the scene's own value, then the
            // piece's value.
            patch.Scale.SelectedKey = Fixed(piece, scene, "key")?.Choice ?? scene.Key ?? piece.Key;
            patch.Scale.SelectedScale = Fixed(piece, scene, "scale")?.Choice ?? scene.Scale ?? piece.Scale;
            patch.Options.InternalBpm = Fixed(piece, scene, "tempo")?.Value ?? scene.Bpm ?? piece.Bpm;
            if (Fixed(piece, scene, "beat.on")?.Choice is { } beat) patch.Options.Beat.Enabled = beat == "on";
            if (Fixed(piece, scene, "beatintensity")?.Value is { } intensity)
                patch.Options.Beat.Intensity = Math.Clamp(intensity / 127, 0, 1);

            var rows = new List<MappingRow>();

            // which motion plays which voice on which track in this scene …
            foreach (var v in scene.OpenVoices.Where(v => v.Role == role.Id))
            {
                var t = piece.TrackById(v.Track);
                if (t == null) continue;
                var output = t.Kind == TrackKind.Arp ? "arpnote" : "noteonoff";
                // When no input is given, the voice uses the role's first input, and "Gyro.Roll"
                // if the role has no inputs.
                var input = v.Input ?? role.Inputs.FirstOrDefault() ?? "Gyro.Roll";
                rows.Add(new MappingRow { Input = input, Output = output, MidiChannel = t.MidiChannel.ToString(),
                                          Pads = t.Kind == TrackKind.Drums ? v.Pads : null });
                if (t.Kind == TrackKind.Arp && t.Arp != null) patch.Options.Arp = t.Arp.Clone();
                if (role.Sound == RoleSound.OwnDevice && t.Sound != null)
                {
                    // When a sample set is named, the sampler is switched on and the synth off so
                    // that only one source sounds. Without a sample set, the track's sound object
                    // replaces the synth directly.
                    if (!string.IsNullOrEmpty(t.Sound.SampleSet))     // a sample kit beats the synth row
                    {
                        patch.Options.Sampler = t.Sound.Clone();
                        patch.Options.Sampler.Enabled = true;
                        patch.Options.Synth.Enabled = false;
                    }
                    else patch.Options.Synth = t.Sound;
                }
            }
            // … and the scene's controls taken over by this role's motions
            foreach (var c in piece.ControlsIn(scene).Select(x => x.Control)
                                   .Where(c => !c.IsFixed && ((c.Role == role.Id) || (c.Role == null && c.Source is InputSource.Phones or InputSource.Internet))))
            {
                var target = ControlTargets.Find(c.Target);
                if (target?.Output == null) continue;
                rows.Add(new MappingRow { Input = c.Input, Output = target.Output, MidiChannel = (piece.TrackById(c.Track)?.MidiChannel ?? 0).ToString() });
                if (c.Target == "tempo" && c.Range is [var lo, var hi])
                {
                    patch.Options.TempoMinBpm = lo;
                    patch.Options.TempoMaxBpm = hi;
                }
            }

            // At most 20 rows are kept, counting voice rows before control rows.
            patch.Mapping = new DropdownData { Rows = rows.Take(20).ToList() };
            patch.Mapping.Normalize();
            return patch;
        }

        /// <summary>
        /// The patch a device uses to <i>play a part</i> in this piece: the
        /// home scene's key, scale and tempo, all sound sources switched off
        /// and one velocity row per motion of the role (see
        /// <see cref="RoleInputs"/>)
        /// </summary>
        public static PatchBundle RolePatch(Piece piece, Role role)
        {
            var home = piece.HomeScene;
            var patch = JsonSerializer.Deserialize<PatchBundle>(JsonSerializer.Serialize(piece.Base, Opts), Opts)!;
            patch.Name = $"{(piece.Name.Length > 0 ? piece.Name : "Piece")} – {role.Name}";
            patch.Meta.Description = $"You are {role.Name} in {(piece.Name.Length > 0 ? piece.Name : "the piece")}";
            patch.Meta.Author = piece.Composer;
            patch.Scale.SelectedKey = home?.Key ?? piece.Key;
            patch.Scale.SelectedScale = home?.Scale ?? piece.Scale;
            patch.Options.InternalBpm = home?.Bpm ?? piece.Bpm;
            // A part-playing device sends motion data only, so every local sound source and the
            // tempo sound are off.
            patch.Options.Synth.Enabled = false;
            patch.Options.Sampler.Enabled = false;
            patch.Options.Drums.Enabled = false;
            patch.Options.Beat.Enabled = false;
            patch.Options.Delay.Enabled = false;
            patch.Options.TempoSound = TempoSound.Silent;
            patch.Options.ShowSoundControls = false;

            var inputs = RoleInputs(piece, role);
            patch.Mapping = new DropdownData { Rows = inputs.Select(i => new MappingRow { Input = i, Output = "velocity", MidiChannel = "0" })
                                                            .Take(20).ToList() };
            patch.Mapping.Normalize();
            return patch;
        }

        /// <summary>
        /// The motions a role's device should show: its own inputs plus those
        /// of the controls and open voices the piece assigns to it; only
        /// known phone motions remain
        /// </summary>
        public static List<string> RoleInputs(Piece piece, Role role)
        {
            var list = new List<string>(role.Inputs);
            void Add(string? i) { if (PhoneMotion(i) && !list.Contains(i!)) list.Add(i!); }
            foreach (var c in piece.Controls.Concat(piece.Scenes.SelectMany(s => s.Controls))
                                   .Where(c => c.Role == role.Id || (c.Role == null && c.Source == InputSource.Phones)))
                Add(c.Input);
            foreach (var v in piece.Scenes.SelectMany(s => s.OpenVoices).Where(v => v.Role == role.Id)) Add(v.Input);
            // Filters once more because role.Inputs is copied as it is, and it may hold entries
            // that are not phone motions.
            return list.Where(PhoneMotion).ToList();
        }

        /// <summary>
        /// Only fixed controls that apply to the whole scene count here; a control tied to a track
        /// is ignored.
        /// </summary>
        private static Control Fixed(Piece p, Scene s, string target) =>
            p.ControlsIn(s).Select(x => x.Control).FirstOrDefault(c => c.IsFixed && c.Target == target && c.Track == null);

        /// <summary>
        /// Every role×scene combination that is worth a patch file: patches
        /// with at least one active row, in scene order
        /// </summary>
        public static IEnumerable<PatchBundle> AllPatches(Piece piece)
        {
            foreach (var s in piece.Scenes)
                foreach (var r in piece.Roles)
                {
                    var patch = ScenePatch(piece, s, r);
                    // Patches with no active row are skipped, since a role that does nothing in a
                    // scene needs no file.
                    if (patch.Mapping.Rows.Any(x => x.IsActive)) yield return patch;
                }
        }

        // ========================================================================
        // App → piece
        // ========================================================================

        /// <summary>
        /// Adds a patch as a new eight-bar scene at the end of the piece: its
        /// active rows with note outputs become open voices on an empty track
        /// of matching kind and channel (or a new one), the remaining rows
        /// with a known control target become controls. Its scale and tempo
        /// are the scene's, every row's input joins the role, and the role
        /// joins the piece when it isn't part of it yet
        /// </summary>
        public static Scene AddPatchAsScene(Piece piece, PatchBundle patch, Role role)
        {
            if (piece.RoleById(role.Id) == null) piece.Roles.Add(role);
            // The first scene added also becomes the piece's base patch, which later scene patches
            // are copied from.
            if (piece.Scenes.Count == 0)
                piece.Base = JsonSerializer.Deserialize<PatchBundle>(JsonSerializer.Serialize(patch, Opts), Opts)!;
            var scene = new Scene
            {
                Id = UniqueId(piece.Scenes.Select(s => s.Id), Slug(patch.Name, "scene")),
                Name = patch.Name,
                From = piece.Bars, Bars = 8,
                Key = patch.Scale.SelectedKey,
                Scale = patch.Scale.SelectedScale,
                Bpm = patch.Options.InternalBpm
            };
            foreach (var row in patch.Mapping.Rows.Where(r => r.IsActive))
            {
                if (!role.Inputs.Contains(row.Input)) role.Inputs.Add(row.Input);
                if (VoiceOutputs.Contains(row.Output))
                {
                    var kind = row.IsDrums ? TrackKind.Drums : row.Output == "arpnote" ? TrackKind.Arp : TrackKind.Melody;
                    // An existing track is reused only when it is still empty and has the same
                    // kind and channel. A track that already holds notes is never given a motion
                    // voice.
                    var track = piece.Tracks.FirstOrDefault(t => t.Kind == kind && t.MidiChannel == row.Channel && t.Notes.Count == 0);
                    if (track == null)
                    {
                        track = new Track { Id = UniqueId(piece.Tracks.Select(t => t.Id), kind.ToString().ToLowerInvariant()), Name = kind.ToString(),
                                            Kind = kind, Channel = row.Channel, FollowScale = kind is not TrackKind.Drums };
                        // A new arpeggio track takes the first chord track as its source, or none
                        // when the piece has no chord track.
                        if (kind == TrackKind.Arp) track.Source = piece.Tracks.FirstOrDefault(t => t.Kind == TrackKind.Chords)?.Id;
                        piece.Tracks.Add(track);
                    }
                    scene.OpenVoices.Add(new OpenVoice { Track = track.Id, Role = role.Id, Input = row.Input, Pads = row.Pads?.ToList() });
                }
                else if (ControlTargets.ForOutput(row.Output) is { } target)
                {
                    // Only phone inputs belong to the role. Any other source leaves the control
                    // unassigned.
                    var c = new Control { Target = target.Name, Role = Sensors.SourceOf(row.Input) == InputSource.Phones ? role.Id : null, Input = row.Input,
                                          When = target.Kind == ControlKind.Choice ? ControlTiming.Bar : ControlTiming.WhileHolding };
                    if (target.Kind == ControlKind.Range)
                        c.Range = target.Name == "tempo" ? new[] { patch.Options.TempoMinBpm, patch.Options.TempoMaxBpm } : new[] { target.Min, target.Max };
                    else c.Choices = target.Name switch { "scale" => AllScales.Value.ScaleTypes.ToList(), "key" => KeyNames.ToList(),
                                                          "quant" => MidiQuantData.Levels.Select(l => l.ToString()).ToList(), "beatstyle" => PortableShims.GetNames<BeatStyle>().ToList(), _ => new List<string>() };
                    scene.Controls.Add(c);
                }
            }
            piece.Scenes.Add(scene);
            return scene;
        }

        private static string Slug(string text, string fallback)
        {
            // Every character that is not a letter or digit becomes a dash, and dashes are trimmed
            // from the ends: "Verse 1!" gives "verse-1".
            var s = new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            while (s.Contains("--")) s = s.Replace("--", "-");
            return s.Length > 0 ? s : fallback;
        }

        private static string UniqueId(IEnumerable<string> taken, string id)
        {
            var used = taken.ToHashSet();
            if (!used.Contains(id)) return id;
            // Numbering begins at 2, so a taken "intro" becomes "intro-2", then "intro-3".
            for (var i = 2; ; i++)
                if (!used.Contains($"{id}-{i}")) return $"{id}-{i}";
        }

        private static readonly string[] KeyNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        private static readonly JsonSerializerOptions Opts = new(JsonSerializerDefaults.Web);
        private static readonly Lazy<ScaleLibrary> AllScales = new(() => new ScaleLibrary());
        private static readonly string[] VoiceOutputs = { "noteon", "noteonoff", "arpnote" };
        private static bool PhoneMotion(string? i) => !string.IsNullOrEmpty(i) && Inputs.All.Contains(i) && Sensors.SourceOf(i) == InputSource.Phones;
    }
}
