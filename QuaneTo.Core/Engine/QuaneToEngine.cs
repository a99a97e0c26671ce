using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Midi;
using QuaneTo.Core.Model;

namespace QuaneTo.Core.Engine;

public sealed class QuaneToEngine : IDisposable
{
    readonly PatchStore _store;
    readonly IMidiBackend _midi;
    readonly Log _log;
    readonly Func<int, int, int> _scaleSteps;
    readonly Action<int, int> _beatHit;
    string? _loadedLoop;
    long _lastTempoChanged;
    bool _roomPlaying;
    RoomTimeline? _roomTimeline;
    ClockSync _roomSync;
    long _messagesIn;
    long _midiOut;
    readonly Timer _idleTimer;
    const int DrumMoveThreshold = 8;
    public TempoClock Clock { get; }
    public IMidiBackend Midi { get { return _midi; } }

    /// <summary>Extra instruments (synth, plug-ins) that receive everything
    /// the phones do, through the same mapping and scale logic. Registered
    /// by the platform, which knows what an instrument is.</summary>
    IMidiSink[] _sinks = Array.Empty<IMidiSink>();
    public PatchStore Store { get { return _store; } }

    // Stored as an immutable array under a lock so adding an instrument never
    // races the realtime path (ProcessSensor, the tempo tick) iterating it.
    public void AddSink(IMidiSink sink)
    {
        lock (_lock)
            if (!_sinks.Contains(sink)) _sinks = _sinks.Append(sink).ToArray();
    }

    public void RemoveSink(IMidiSink sink)
    {
        lock (_lock) _sinks = _sinks.Where(x => x != sink).ToArray();
    }

    /// <summary>Latency now: direct MIDI, no clock pacing. Drives whether
    /// pads play our built-in kit.</summary>
    public bool IsDirect
    {
        // Direct when neither quantize nor a room applies, when no clock runs, or when the quant
        // level is 0 or less.
        get { return !(Patch.Options.Quantize || InRoom)
                  || !Clock.IsRunning || Patch.Quant.SelectedQuantLevel <= 0; }
    }
    readonly ScaleLibrary _scales = new();
    public ScaleLibrary Scales { get { return _scales; } }
    public ChordTracker Chords { get; } = new();
    public MidiScheduler Scheduler { get; } = new();
    public ActivityMonitor Activity { get; } = new();
    public Metronome Metronome { get; } = new();
    public DrumMachine Drums { get; } = new(new DrumSettings());
    public DrumMachine BeatDrums { get; } = new(new DrumSettings
        { Kit = "Soft & smooth", Pads = DrumSettings.Kits.Soft() });
    public BeatGenerator Beat { get; } = new();
    public Arpeggiator Arp { get; } = new();
    public Func<string, DecodedAudio> LoopDecoder { get; set; } = WavReader.Read;

    /// <summary>Room follow: while a room's timeline is applied, the drums
    /// this host plays are the room's, and so is the groove.</summary>
    public RoomSound? RoomSound
    {
        get { return _room; }
        set { _room = value; ApplyPatchSideEffects(); Changed?.Invoke(); }
    }
    RoomSound? _room;

    DrumSettings DrumOpts { get { return _room?.Drums ?? Patch.Options.Drums; } }
    BeatSettings BeatOpts { get { return _room?.Beat ?? Patch.Options.Beat; } }
    DelaySettings DelayOpts { get { return _room?.Delay ?? Patch.Options.Delay; } }
    public InstrumentSettings SynthSettings { get { return Patch.Options.Synth; } }
    /// <summary>Our own kit or the beat plays channel 10: phones there are
    /// then treated as drum pads.</summary>
    public bool DrumChannelInUse { get { return DrumOpts.Enabled || BeatOpts.Enabled; } }
    /// <summary>May this output drive the shared MIDI ports right now?
    /// Null lets every output play.</summary>
    public Func<string, bool>? MayPlay { get; set; }

    public bool InRoom { get; private set; }

    public void FollowRoom(RoomTimeline timeline, ClockSync sync)
    {
        InRoom = true;
        _roomTimeline = timeline;
        _roomSync = sync;
        Clock.StartFollowing(timeline, sync, ApplyRoom, () => OutputLatencyMs);
        ApplyRoomNow();
    }

    /// <summary>Set by the platform hosts: their output latency. Feeds the
    /// clock's own estimate (which cannot see it) and explains the gap the
    /// drift display keeps showing to anyone trying to tune against it.</summary>
    public double OutputLatencyMs { get; set; }

    // In a room the transport is the room's: ask for it instead of
    // starting or stopping our own metronome.
    public event Action<bool>? RoomTransportRequested;
    public void ToggleTempo()
    {
        if (InRoom) RoomTransportRequested?.Invoke(!RoomPlayingWanted);
        else if (TempoRunning) StopTempo();
        else StartTempo();
    }

    void ApplyRoom(RoomTimeline.Settings s)
    {
        if (_roomPlaying != s.Playing)
        {
            _roomPlaying = s.Playing;
            if (!s.Playing) { Metronome.OnClockStopped(); Beat.Reset(); }
            Changed?.Invoke();
        }
        // A host may run a plainer groove; both must agree on the key and
        // scale, or this one's notes and the room's drums fight.
        SetKey(s.Key, false);
        SetScale(s.Scale, false);
        if (Patch.Quant.SelectedQuantLevel != s.Quant) SetQuant(s.Quant, false);
    }

    void ApplyRoomNow()
    {
        if (!InRoom) return;
        // The room's settings are looked up at this host's current moment, converted to server
        // time.
        var s = _roomTimeline?.At(_roomSync.ToServer(MidiScheduler.ToMs(MidiScheduler.Now)));
        if (s != null) ApplyRoom(s);
    }

    public void LeaveRoom()
    {
        if (!InRoom) return;
        InRoom = false;
        _roomPlaying = false;
        MayPlay = null;
        // Panic comes after the clock stops, so no tick can queue new notes behind the reset.
        Clock.StopInternal(true);
        Panic();
        // The local patch is reloaded from disk, discarding the key, scale and quant the room
        // imposed without saving.
        lock (_lock) Patch = _store.LoadPatch(PatchId, _scales);
        _room = null;
        ApplyPatchSideEffects();
        Changed?.Invoke();
    }
    public QuaneToPatchesData PatchList { get; private set; } = null!;
    public PatchStore.Patch Patch { get; private set; } = null!;
    public int PatchId { get { return PatchList.SelectedPatchId; } }
    public event Action? Changed;
    int _cardVersion;
    public int CardVersion { get { return Thread.VolatileRead(ref _cardVersion); } }
    readonly object _lock = new();

    // Per-client bookkeeping: mono notes are keyed by client, then row;
    // held notes by client.
    public long MessagesIn { get { return Interlocked.Read(ref _messagesIn); } }
    public long MidiOut { get { return Interlocked.Read(ref _midiOut); } }

    readonly int[] _selectedCc = Enumerable.Repeat(1, 16).ToArray();
    readonly int[,] _lastCc = new int[16, 128];
    readonly int[] _lastProgram = Enumerable.Repeat(-1, 16).ToArray();
    readonly Dictionary<string, Dictionary<int, (int Ch, int Note)>> _monoNotes = new();
    readonly Dictionary<string, HashSet<(int Ch, int Note)>> _heldNotes = new();
    readonly Dictionary<string, long> _lastSeen = new();
    readonly bool[] _sounding = new bool[2048]; // channel * 128 + note
    readonly object _pendingLock = new();
    List<Pending> _pending = new();
    readonly int[] _drumLast = Enumerable.Repeat(-1000, 64).ToArray();
    readonly int[] _lastRowValue = Enumerable.Repeat(-1, 64).ToArray();
    long _lastMotion = MidiScheduler.Now;
    double _liveDelayDecay = -1;
    internal static readonly Dictionary<int, (string Input, int Index)[]> Slots = new()
    {
        [1]  = new[] { ("Compass North", 0) },
        [7]  = new[] { ("MagneticField.X", 0), ("MagneticField.Y", 1), ("MagneticField.Z", 2) },
        [2]  = new[] { ("Gyro.X", 0), ("Gyro.Y", 1), ("Gyro.Z", 2), ("Gyro.Pitch", 3), ("Gyro.Roll", 4), ("Gyro.Jaw", 5) },
        [11] = new[] { ("Orientation.W", 0), ("Orientation.X", 1), ("Orientation.Y", 2), ("Orientation.Z", 3) },
        [9]  = new[] { ("Acceleration.X", 0), ("Acceleration.Y", 1), ("Acceleration.Z", 2) },
        [5]  = new[] { ("Latitude", 0), ("Longitude", 1), ("Altitude", 2), ("Speed", 3), ("Course", 4) },
        [8]  = new[] { ("Barometer", 0) },
        [13] = new[] { ("Mic.Level", 0), ("Mic.Pitch", 1), ("Mic.Clap", 2) },
        [14] = new[] { ("Touch.X", 0), ("Touch.Y", 1) },
        [15] = new[] { ("Stick.Hit", 0), ("Stick.Force", 1) },
        [16] = new[] { ("Steps.Cadence", 0), ("Steps.Step", 1) },
        [18] = new[] { ("Weather.Temp", 0), ("Weather.Wind", 1), ("Weather.WindDir", 2), ("Weather.Clouds", 3), ("Weather.Rain", 4), ("Weather.Humidity", 5), ("Weather.Pressure", 6), ("Weather.Sun", 7), ("Weather.Gust", 8) },
        [19] = new[] { ("Sky.Hour", 0), ("Sky.Day", 1), ("Sky.Sun", 2), ("Sky.MoonLight", 3), ("Sky.Moon", 4) },
        [20] = new[] { ("Air.Quality", 0), ("Air.UV", 1), ("Air.Dust", 2), ("Air.Ozone", 3), ("Air.Pollen", 4) },
        [21] = new[] { ("Planes.Count", 0), ("Planes.Near", 1), ("Planes.Height", 2), ("Planes.Speed", 3), ("Planes.Pass", 4) },
        [22] = new[] { ("Space.Kp", 0), ("Space.Wind", 1), ("Space.Bz", 2), ("Space.Aurora", 3) },
        [23] = new[] { ("Quakes.Hit", 0), ("Quakes.Mag", 1), ("Quakes.Biggest", 2), ("Quakes.Count", 3), ("Quakes.Near", 4) },
        [24] = new[] { ("Sea.Level", 0), ("Sea.Rise", 1) },
        [25] = new[] { ("Bikes.InUse", 0), ("Bikes.Free", 1), ("Bikes.Moves", 2), ("Bikes.Hit", 3), ("Bikes.Near", 4) },
        [26] = new[] { ("Power.Price", 0), ("Power.Day", 1), ("Power.Next", 2) },
        [27] = new[] { ("ISS.Near", 0), ("ISS.Up", 1), ("ISS.Sun", 2), ("ISS.Pass", 3), ("ISS.Lat", 4) },
        [28] = new[] { ("Plates.Speed", 0), ("Plates.Direction", 1), ("Plates.Up", 2), ("Plates.Day", 3) },
        [29] = new[] { ("Carbon.CO2", 0), ("Carbon.Season", 1), ("Carbon.Rise", 2), ("Carbon.Methane", 3) },
        [30] = new[] { ("Warming.Air", 0), ("Warming.Year", 1), ("Warming.Sea", 2) },
        [31] = new[] { ("Ice.Arctic", 0), ("Ice.ArcticGap", 1), ("Ice.Antarctic", 2), ("Ice.AntarcticGap", 3) },
        [32] = new[] { ("Clock.Deadline", 0), ("Clock.Renewables", 1), ("Clock.News", 2) },
        [33] = new[] { ("Grid.Renewables", 0), ("Grid.Wind", 1), ("Grid.Solar", 2), ("Grid.Fossil", 3) },
        [35] = new[] { ("Move.Ships", 0), ("Move.ShipSpeed", 1), ("Move.Trains", 2), ("Move.TrainSpeed", 3), ("Move.Roads", 4), ("Move.RoadSpeed", 5), ("Move.Air", 6) },
        [34] = new[] { ("Pulse.Frequency", 0), ("Pulse.Sun", 1), ("Pulse.Britain", 2), ("Pulse.Change", 3), ("Pulse.Emitted", 4), ("Pulse.Tonnes", 5) },
        [17] = new[] { ("Face.Turn", 0), ("Face.Nod", 1), ("Face.Tilt", 2), ("Face.Mouth", 3), ("Face.Smile", 4), ("Face.Brows", 5) },
    };

    public QuaneToEngine(PatchStore store, IMidiBackend midi, Log log)
    {
        _store = store;
        _midi = midi;
        _log = log;
        Clock = new TempoClock(log);
        Clock.Tick += OnTick;
        AddSink(Drums);
        _scaleSteps = (note, steps) =>
        {
            // Steps up the scale one note at a time. A note that cannot rise stays where it is.
            for (int i = 0; i < steps; i++) note = ScaleStep(note, 1);
            return note;
        };
        _beatHit = (note, vel) =>
        {
            byte[] msg = [0x99, (byte)note, (byte)vel];
            BeatDrums.Hit(note, vel);
            if (Patch.Options.SendToMidiPort)
            {
                try { _midi.Send(msg); } catch (Exception ex) { _log.Error("midi", ex.Message); }
                // The beat's own note-off is fixed at 60 ms and bypasses the sinks and the
                // sounding table.
                Scheduler.After(60, () => { try { _midi.Send(NoteOff(9, note)); } catch { } });
            }
            Activity.Sent(msg, -1);
        };
        Clock.StateChanged += () =>
        {
            if (!Clock.IsRunning) { FlushPending(); Metronome.OnClockStopped(); Beat.Reset(); }
            Changed?.Invoke();
        };
        Chords.Changed += () => Changed?.Invoke();
        _midi.Received += OnMidiIn;
        ResetDedupe();
        _idleTimer = new Timer(_ =>
        {
            try { ReleaseIdle(); } catch (Exception ex) { _log.Error("engine", ex.Message); }
        }, null, 250, 250);
        PatchList = _store.LoadPatchList();
        // Guarantees at least one patch, because other code reads Patches[0].
        if (PatchList.Patches.Count == 0) PatchList.Patches.Add(new PatchInfo { Id = 0, Name = "Patch0" });
        if (!PatchList.Patches.Any(p => p.Id == PatchList.SelectedPatchId)) PatchList.SelectedPatchId = PatchList.Patches[0].Id;
        Patch = _store.LoadPatch(PatchId, _scales);
        ApplyPatchSideEffects();
        _log.Info("engine", $"patch {PatchId} '{PatchList.SelectedPatchName}' loaded ({Patch.Dropdown.Rows.Count(r => r.IsActive)} active rows)");
    }

    // One table: every module's output lands through the same switch, and
    // color notes arrive as five synthetic inputs instead of one decode.
    static readonly (string, int)[] Empty = Array.Empty<(string, int)>();
    public static (int Type, int Index)? SlotOf(string input)
    {
        foreach (var (type, slots) in Slots)
            foreach (var (name, index) in slots)
                if (name == input) return (type, index);
        return null;
    }

    /// <summary>Every input this message carries, with its value.</summary>
    public static IEnumerable<(string Input, int Value)> InputValues(SensorMessage m)
    {
        if (m.SensorType == 6)
        {
            var colors = m.MidiNoteColorData ?? new List<SensorMessage.ColorNote>();
            for (int i = 0; i < colors.Count && i < 5; i++)
                yield return ($"Color {i + 1}", Math.Clamp(colors[i].MidiNumber, 0, 127));
            yield break;
        }
        var values = m.MidiValues ?? Array.Empty<int>();
        foreach (var (input, index) in Slots.GetValueOrDefault(m.SensorType, Empty))
            if (index < values.Length) yield return (input, Math.Clamp(values[index], 0, 127));
    }

    public void ProcessSensor(string clientId, SensorMessage m)
    {
        Interlocked.Increment(ref _messagesIn);
        lock (_lock) _lastSeen[clientId] = MidiScheduler.Now;
        var values = m.MidiValues ?? Array.Empty<int>();

        // Each matched row carries its own MIDI channel and the value of the
        // input that triggered it.
        var hits = new List<(string Output, int Value, int Ch, int Row)>(4);
        List<MappingRow> rows;
        lock (_lock) rows = Patch.Dropdown.Rows;
        // A module that gates its own signal (microphone noise gate, touch
        // lift-off, face lost) reports the gate after its inputs: while it
        // is 0 the phone sent no data, and release-toward-zero rows must end
        // held notes instead of holding them until the next touch.
        bool gateOpen = true;
        (int Kind, int Index)? gated =
            m.SensorType == 13 ? (13, 3)   // microphone
          : m.SensorType == 14 ? (14, 2)   // touch pad
          : m.SensorType == 17 ? (17, 6)   // face
          : null;
        // If the message is too short to carry the gate value, the gate is treated as open.
        if (gated != null) gateOpen = values.Length <= gated.Value.Index || values[gated.Value.Index] > 0;
        if (gated != null && !gateOpen) ReleaseHeld(clientId);

        void Match(string input, int value)
        {
            for (int r = 0; r < rows.Count; r++)
            {
                var cc = rows[r];
                if (!cc.IsActive || cc.Input != input) continue;
                if (!gateOpen && cc.Output is ("noteon" or "noteonoff" or "arpnote")) continue;
                // Hit inputs report 0 between hits. Matching them would fire a note for no hit.
                if (input is "Mic.Clap" or "Stick.Hit" or "Steps.Step" && value <= 0) continue;
                int ch = Math.Clamp(value, 0, 127);
                hits.Add((cc.Output, ch, cc.Channel, r));
                Activity.Sensor(r, ch);
            }
        }

        if (m.SensorType == 6)
        {
            var colors = m.MidiNoteColorData ?? new List<SensorMessage.ColorNote>();
            for (int i = 0; i < colors.Count && i < 5; i++)
                Match($"Color {i + 1}", colors[i].MidiNumber);
        }
        else foreach (var (input, index) in Slots.GetValueOrDefault(m.SensorType, Empty))
                if (index < values.Length) Match(input, values[index]);

        TrackMotion(hits);

        IsolateDrums(hits);
        if (hits.Count == 0) return;
        // A velocity row sets the velocity of this message's notes.
        int c = 127;
        // Only the first velocity row counts. Velocity is at least 1, because a note-on with
        // velocity 0 would be read as an off.
        foreach (var hit in hits) if (hit.Output == "velocity") { c = Math.Clamp(hit.Value, 1, 127); break; }
        // A ccnr row picks the controller for its channel before the ccvalue rows of the same
        // message are sent.
        foreach (var hit in hits) if (hit.Output == "ccnr") _selectedCc[hit.Ch] = NearestCc(hit.Value);

        var opts = Patch.Options;
        var gate = MayPlay;
        // Every effect of a message passes through the gate, including tempo, scale and beat
        // controls, not just notes.
        foreach (var hit in hits.Where(hit => gate == null || gate(hit.Output)))
        {
            switch (hit.Output)
            {
                case "noteon":
                {
                    // Mono holds one note per row: the same note is not
                    // struck again; a new note ends the old one.
                    var note = FitRow(hit.Value, hit.Row, hit.Ch);
                    if (note == null) continue;
                    if (opts.NoteonMonophonic)
                    {
                        var memory = MonoFor(clientId);
                        // A repeat of the same note on the same row is skipped, so a steady sensor
                        // value does not retrigger.
                        if (memory.TryGetValue(hit.Row, out var prev) && prev.Note == note && prev.Ch == hit.Ch) continue;
                        if (memory.TryGetValue(hit.Row, out prev)) { Emit(NoteOff(prev.Ch, prev.Note), true, row: hit.Row); Held(clientId).Remove(prev); }
                        memory[hit.Row] = (hit.Ch, note.Value);
                    }
                    Emit(NoteOnMsg(hit.Ch, note.Value, c), true, row: hit.Row);
                    Held(clientId).Add((hit.Ch, note.Value));
                    continue;
                }
                case "noteoff":
                {
                    var note = FitRow(hit.Value, hit.Row, hit.Ch);
                    if (note == null) continue;
                    Emit(NoteOff(hit.Ch, note.Value), true, row: hit.Row);
                    Held(clientId).Remove((hit.Ch, note.Value));
                    continue;
                }
                case "noteonoff":
                {
                    var note = FitRow(hit.Value, hit.Row, hit.Ch);
                    if (note == null) continue;
                    // A note-on with its own off is never cancelled in a batch. Its length is at
                    // least 10 ms.
                    Emit(NoteOnMsg(hit.Ch, note.Value, c), true, Math.Max(10, opts.NoteLengthMs), hit.Row);
                    continue;
                }
                // ccvalue sends to the controller a ccnr row chose:
                case "ccvalue":
                    SendCc(hit.Ch, _selectedCc[hit.Ch], hit.Value, hit.Row);
                    continue;
                case "Resonance" or "Modulation_Wheel" or "Expression" or "FrequencyCutoff":
                    SendCc(hit.Ch, Outputs.FixedCc(hit.Output)!.Value, hit.Value, hit.Row);
                    continue;
                case "quant": SetQuant(Pick(MidiQuantData.Levels, hit.Value), false); continue;
                case "scale": SetScale(Pick(_scales.ScaleTypes, hit.Value), false); continue;
                case "scalekey": SetKey(Pick(_scales.Keys, hit.Value), false); continue;
                case "tempo": SetTempoFromSensor(hit.Value); continue;
                case "beatintensity": Beat.SensorIntensity(hit.Value); continue;
                case "beatvariation": Beat.SensorVariation(hit.Value); continue;
                case "beatswing": Beat.SensorSwing(hit.Value); continue;
                case "beatfill": Beat.SensorFill(hit.Value); continue;
                case "beatstyle": Beat.SensorStyle(hit.Value); continue;
                case "beatkick": Beat.SensorKick(hit.Value); continue;
                case "beatsnare": Beat.SensorSnare(hit.Value); continue;
                case "beathats": Beat.SensorHats(hit.Value); continue;
                case "beatbreakdown": Beat.SensorBreakdown(hit.Value); continue;
                // INSTRUMENTS
                case "arpnote":
                {
                    var note = FitRow(hit.Value, hit.Row, hit.Ch);
                    if (note == null) continue;
                    Arp.Set(hit.Row, note.Value, hit.Ch, c);
                    // Off-beat notes need a pulse: an internal metronome runs,
                    // though never over an external Live one (double tempo).
                    if (!Clock.IsRunning && Clock.Mode != ClockMode.External) StartTempo();
                    continue;
                }
                case "delayamount":
                    // The phone's own knob, zero to full, overrides the
                    // panel's delay stages for this host while playing.
                    _liveDelayDecay = 0.15 + 0.8 * Math.Clamp(hit.Value, 0, 127) / 127.0;
                    continue;
                case "midipatch":
                    // Per-channel latch: a program change goes out only when
                    // the program changes; sending it on every tap can make an instrument reset.
                    if (_lastProgram[hit.Ch] == hit.Value) continue;
                    _lastProgram[hit.Ch] = hit.Value;
                    SendNow([(byte)(0xC0 | hit.Ch), (byte)hit.Value], hit.Row);
                    continue;
            }
        }
    }

    /// <summary>End every note a client was holding. A patch built on a
    /// gated input (a touch pad's level, the microphone's level) relies on
    /// the gate to close; without it the notes ring until panic.</summary>
    void ReleaseHeld(string clientId)
    {
        HashSet<(int Ch, int Note)> held;
        // Mono memory is dropped as well, so after the gate reopens the same note strikes again
        // instead of counting as a repeat.
        lock (_lock) { _monoNotes.Remove(clientId); if (!_heldNotes.Remove(clientId, out held!)) return; }
        foreach (var (ch, note) in held) SendNow(NoteOff(ch, note));
    }

    /// <summary>End the held notes of a phone that has left the group.</summary>
    public void ClientGone(string clientId)
    {
        HashSet<(int Ch, int Note)> held;
        lock (_lock)
        {
            _monoNotes.Remove(clientId);
            _lastSeen.Remove(clientId);
            if (!_heldNotes.Remove(clientId, out held!)) return;
        }
        foreach (var (ch, note) in held) SendNow(NoteOff(ch, note));
    }

    /// <summary>A phone can vanish without saying goodbye (killed app, lost
    /// signal) and leave notes stranded, because only its next message ever
    /// prompted a release. A phone this host has not heard from within the
    /// window is presumed gone: its held notes are ended, as if it had left
    /// the group.</summary>
    void ReleaseIdle()
    {
        int idleMs = Patch.Options.ReleaseIdleMs;
        if (idleMs <= 0) return;
        long cutoff = MidiScheduler.Now - MidiScheduler.FromMs(idleMs);
        List<(int Ch, int Note)> stuck = null!;
        int phones = 0;
        lock (_lock)
        {
            if (_heldNotes.Count == 0) return;
            List<string> idle = null!;
            foreach (var (id, held) in _heldNotes)
                if (held.Count > 0 && _lastSeen.GetValueOrDefault(id) < cutoff) (idle ??= new()).Add(id);
            if (idle == null) return;
            foreach (var id in idle)
            {
                (stuck ??= new()).AddRange(_heldNotes[id]);
                _heldNotes.Remove(id);
                _monoNotes.Remove(id);
                phones++;
            }
        }
        // The note-offs are sent outside the lock so that MIDI I/O never blocks the realtime path.
        foreach (var (ch, note) in stuck) SendNow(NoteOff(ch, note));
        _log.Info("engine", $"released {stuck.Count} held note(s) of {phones} phone(s) that stopped sending");
    }

    Dictionary<int, (int Ch, int Note)> MonoFor(string id)
    { lock (_lock) { if (!_monoNotes.TryGetValue(id, out var m)) _monoNotes[id] = m = new(); return m; } }
    HashSet<(int Ch, int Note)> Held(string id)
    { lock (_lock) { if (!_heldNotes.TryGetValue(id, out var h)) _heldNotes[id] = h = new(); return h; } }

    /// <summary>While our kit holds channel 10, only the strongest drum
    /// movement plays; the other moving pads are absorbed.
    /// Touch pads (continuous levels) are unaffected.</summary>
    void IsolateDrums(List<(string Output, int Value, int Ch, int Row)> hits)
    {
        if (!DrumChannelInUse) return;
        // Only the strongest competes, or a shake would strike every pad at once.
        int best = -1, bestMove = 0, moving = 0;
        for (int i = 0; i < hits.Count; i++)
        {
            var h = hits[i];
            if (!IsMovementDrum(h.Output, h.Ch, h.Row)) continue;
            // _drumLast starts at -1000, so a pad's first value always counts as movement.
            int move = Math.Abs(h.Value - _drumLast[h.Row]);
            if (move < DrumMoveThreshold) continue;
            moving++;
            if (move > bestMove) { bestMove = move; best = i; }
        }
        // With fewer than two moving pads nothing is absorbed, and the single moving one is left
        // for FitRow's own threshold check.
        if (moving < 2) return;
        for (int i = hits.Count - 1; i >= 0; i--)
        {
            if (i == best) continue;
            var h = hits[i];
            if (!IsMovementDrum(h.Output, h.Ch, h.Row)) continue;
            if (Math.Abs(h.Value - _drumLast[h.Row]) < DrumMoveThreshold) continue;
            // Storing the absorbed value means this pad's next strike needs fresh movement from
            // here, not from before the shake.
            _drumLast[h.Row] = h.Value; // absorb it without playing
            hits.RemoveAt(i);
        }
    }

    bool IsMovementDrum(string output, int ch, int row)
    {
        if (output != "noteonoff" || ch != 9 || (uint)row >= (uint)Patch.Dropdown.Rows.Count
            || (uint)row >= (uint)_drumLast.Length) return false;
        string input = Patch.Dropdown.Rows[row].Input ?? "";
        return input != "Mic.Clap" && input != "Stick.Hit" && input != "Steps.Step"
            && !input.StartsWith("Touch.");
    }

    /// <summary>Drum pads play the pad's own note, straight from the
    /// movement magnitude: no step rounding and no snapping to scale, so
    /// two pads mapped to a scale still play the right drum sounds. Other
    /// notes snap to the scale and follow the octave setting.</summary>
    int? FitRow(int value, int row, int ch)
    {
        // Only rows that exist and whose index fits the 64-entry _drumLast array take the drum
        // path. Rows beyond 63 fall through to scale fitting.
        if (ch == 9 && DrumChannelInUse && (uint)row < (uint)Patch.Dropdown.Rows.Count
                    && (uint)row < (uint)_drumLast.Length)
        {
            // Re-arm needs real movement (the old "noise filter"): small
            // jitter around a pad's last value never strikes it again.
            string input = Patch.Dropdown.Rows[row].Input ?? "";
            // Hit-style inputs and touch pads strike on every value, so only continuous movement
            // inputs need the re-arm distance.
            if (input != "Mic.Clap" && input != "Stick.Hit" && input != "Steps.Step"
                && !input.StartsWith("Touch.")
                && Math.Abs(value - _drumLast[row]) < DrumMoveThreshold) return null;
            // The last value is stored only when the pad plays, so jitter is always measured from
            // the last strike.
            _drumLast[row] = value;
            return Patch.Dropdown.Rows[row].DrumNote(value);
        }
        var note = Fit(value);
        if (note == null) Activity.Outcome(row, ActivityKind.Filtered, 0x90 | ch, Math.Clamp(value, 0, 127), 0);
        else if (Patch.Options.Octave != 0) { int n = note.Value + 12 * Math.Clamp(Patch.Options.Octave, -2, 2); while (n > 127) n -= 12; while (n < 0) n += 12; note = n; }
        return note;
    }

    /// <summary>Snap to the chord (when live) or the selected scale. Scale mode
    /// CLIP drops out-of-scale notes, GLIDE rounds to the nearest.</summary>
    public int? Fit(int note)
    {
        note = Math.Clamp(note, 0, 127);
        var mask = Chords.Current ?? _scales.Mask(Patch.Scale.SelectedScale, Patch.Scale.SelectedKey);
        // A live chord held on the master keyboard overrides the patch's scale and key.
        if (mask[note % 12]) return note;
        // With scale mode off, an out-of-scale note is dropped rather than moved, and null reports
        // it as filtered.
        if (Patch.Options.ScaleMode == ScaleMode.Off) return null;
        // Searches outward one semitone at a time; on a tie the lower note wins because it is
        // tested first. For example, 61 in C major returns 60.
        for (int d = 1; d < 12; d++)
        {
            if (note - d >= 0 && mask[(note - d) % 12]) return note - d;
            if (note + d <= 127 && mask[(note + d) % 12]) return note + d;
        }
        return null;
    }

    static int NearestCc(int v) => PortableShims.MinBy(Outputs.CcNumbers, c => Math.Abs(c - v));
    /// <summary>
    /// Maps 0–127 across the list evenly. For example, with 5 entries, a value of 64 gives round(64
    /// / 127 * 4) = round(2.02), which is index 2.
    /// </summary>
    static T Pick<T>(IReadOnlyList<T> list, int v) => list[(int)Math.Round(v / 127.0 * (list.Count - 1))];

    static byte[] NoteOnMsg(int ch, int note, int vel) => [(byte)(0x90 | ch), (byte)note, (byte)vel];
    static byte[] NoteOff(int ch, int note) => [(byte)(0x80 | ch), (byte)note, 0];

    void SendCc(int ch, int cc, int value, int row)
    {
        // A repeated value on the same channel and controller is not sent again. ResetDedupe sets
        // every slot to -1 so the next value always goes out.
        lock (_lastCc) { if (_lastCc[ch, cc] == value) return; _lastCc[ch, cc] = value; }
        Emit([(byte)(0xB0 | ch), (byte)cc, (byte)value], Patch.Options.QuantizeCc, row: row);
    }

    /// <summary>Everything this host plays, by any path (network, beat,
    /// echo), is offered here for the instrument group to share. Set only
    /// by the platform that owns the group.</summary>
    public event Action<byte[]>? LocalOut;

    /// <summary>Play what another host of this group played, exactly as
    /// it was delivered: no mapping, no quantize, no echo of it back.</summary>
    public void PlayRemote(byte[] msg)
    {
        SendNow(msg, remote: true);
    }

    void Emit(byte[] msg, bool quantizable, int offAfterMs = 0, int row = -1)
    {
        // A queued message waits for FlushPending. It is sent directly when quantize is off or no
        // clock pulse is running.
        if (quantizable && !IsDirect)
        {
            lock (_pendingLock) _pending.Add(new Pending(msg, offAfterMs, row));
            if (row >= 0 && msg.Length > 2) Activity.Outcome(row, ActivityKind.Queued, msg[0], msg[1], msg[2]);
        }
        else Deliver(new Pending(msg, offAfterMs, row));
    }
    void Deliver(Pending p)
    {
        // OutputDelayMs shifts every delivery, including quantized batches and arp steps, but not
        // echoes or remote messages.
        int delay = Patch.Options.OutputDelayMs;
        if (delay > 0) Scheduler.After(delay, () => DeliverNow(p));
        else DeliverNow(p);
    }
    void DeliverNow(Pending p)
    {
        SendNow(p.Message, p.Row);
        // The same moment again, shifted and decaying, turns a note into a
        // ping-pong of that note.
        if (p.Row >= 0) Echo(p.Message);
        if (p.OffAfterMs > 0)
        {
            var off = NoteOff(p.Message[0] & 0x0F, p.Message[1]);
            Scheduler.After(p.OffAfterMs, () => SendNow(off));
        }
    }

    void SendNow(byte[] msg, int row = -1, bool remote = false)
    {
        Interlocked.Increment(ref _midiOut);
        // Masking with 0xE0 matches both 0x8n and 0x9n status bytes. A note-on with velocity 0
        // counts as an off, so the slot is cleared for it as well. The index is channel * 128 +
        // note, e.g. channel 2, note 60 gives 316.
        if (msg.Length > 2 && (msg[0] & 0xE0) == 0x80) // note on/off: remember what still sounds
            _sounding[(msg[0] & 0x0F) * 128 + (msg[1] & 127)] = (msg[0] & 0xF0) == 0x90 && msg[2] > 0;
        if (Patch.Options.SendToMidiPort)
        {
            try { _midi.Send(msg); } catch (Exception ex) { _log.Error("midi", ex.Message); }
        }
        foreach (var sink in _sinks)
        {
            try { sink.Send(msg); } catch (Exception ex) { _log.Error("instrument", ex.Message); }
        }
        Activity.Sent(msg, row);
        // Messages that came from another host are not offered back to the group, or two hosts
        // would bounce the same note between them forever.
        if (!remote) LocalOut?.Invoke(msg);
    }

    void OnTick(long tick)
    {
        var step = Arp.OnTick(tick, _scaleSteps);
        if (step != null)
        {
            var (note, ch, vel, defMs) = step.Value;
            double bpm = Clock.Bpm > 0 ? Clock.Bpm : Patch.Options.InternalBpm;
            // One clock tick is a 24th of a beat. At 120 BPM that is 500 / 24 ≈ 20.8 ms, so an arp
            // step length of 6 ticks lasts about 125 ms. The tempo is floored at 20 BPM to keep
            // the length finite.
            double ms = 60000.0 / Math.Max(20, bpm) / 24;
            int row = ArpRow();
            Deliver(new Pending([(byte)(0x90 | ch), (byte)note, (byte)vel], (int)Math.Max(10, defMs * ms), row));
        }

        // BEAT GENERATOR: clock-driven, and paused during a breakdown while
        // the internal metronome keeps the tempo going.
        if (Clock.Source == ClockSourceState.Internal)
        {
            if (!InRoom || _roomPlaying)
            {
                bool beat = BeatOpts.Enabled;
                if (beat)
                {
                    // Stillness is checked once per beat, on every 24th tick, not on every tick.
                    if (tick % 24 == 0) CheckStillness();
                    Beat.OnTick(tick, _beatHit);
                }
                // The beat's pads sound through its own instrument; the
                // metronome steps back then, but keeps gliding on the tempo slider.
                Metronome.Muted = beat && Beat.HoldsTempoSound;
                Metronome.OnTick(tick, Clock.Bpm);
            }
        }

        int level = Patch.Quant.SelectedQuantLevel;
        // Quantized messages leave only on ticks that are a multiple of the level, e.g. level 6
        // flushes at ticks 0, 6, 12. A level of 0 or less never flushes here; IsDirect already
        // sends everything straight through at those levels.
        if (level <= 0 || tick % level != 0) return;
        FlushPending();
    }

    /// <summary>Send everything waiting at the next beat. A note and its own
    /// off arriving in the same batch would not sound at all, so both are
    /// dropped. A lone off (an explicit noteoff row) still follows its note,
    /// at the very next beat.</summary>
    void FlushPending()
    {
        List<Pending> batch;
        lock (_pendingLock)
        {
            if (_pending.Count == 0) return;
            // The list is swapped out under the lock and processed outside it, so Emit can keep
            // queueing for the next beat while this batch is delivered.
            batch = _pending;
            _pending = new List<Pending>();
        }
        DropSilent(batch);
        foreach (var p in batch) Deliver(p);
    }

    /// <summary>
    /// Removal runs from the highest index down so earlier indices stay valid. The list is sorted
    /// first because the on and off indices are recorded in pairs, not in order.
    /// </summary>
    static void DropSilent(List<Pending> batch)
    {
        if (batch.Count < 2) return;
        Dictionary<int, int>? pendingOn = null;
        List<int>? dropped = null;
        for (int i = 0; i < batch.Count; i++)
        {
            var msg = batch[i].Message;
            if (msg.Length < 3) continue;
            int kind = msg[0] & 0xF0, key = (msg[0] & 0x0F) * 128 + (msg[1] & 127);
            if (kind == 0x90 && msg[2] > 0)
            {
                // Only the latest unpaired note-on per channel and note is remembered. An off, or
                // a note-on with velocity 0, cancels that one note-on and is dropped with it.
                if (batch[i].OffAfterMs == 0) (pendingOn ??= new())[key] = i; // notes with their own off are never cancelled
            }
            else if ((kind == 0x80 || kind == 0x90) && pendingOn != null
                  && pendingOn.Remove(key, out int on)) { (dropped ??= new()).Add(on); dropped.Add(i); }
        }
        if (dropped == null) return;
        dropped.Sort();
        for (int d = dropped.Count - 1; d >= 0; d--) batch.RemoveAt(dropped[d]);
    }

    // Inbound MIDI: clock, song position, and chord tracking of live playing on a master keyboard
    void OnMidiIn(MidiInputEvent e)
    {
        // Status bytes from 0xF8 up are realtime messages for the clock. The song position is a
        // 14-bit value, low byte first.
        if (e.Status >= 0xF8) { Clock.OnMidiRealtime(e.Status, e.Timestamp); return; }
        if (e.Status == 0xF2) { Clock.OnSongPosition(e.Data1 | (e.Data2 << 7)); return; } // song position pointer
        switch (e.Kind)
        {
            case 0x90 when e.Data2 > 0: Chords.NoteOn(e.Data1); break;
            case 0x80 or 0x90: Chords.NoteOff(e.Data1); break;
        }
    }

    public void Panic()
    {
        lock (_pendingLock) _pending.Clear();
        Scheduler.Clear();
        lock (_lock) { _monoNotes.Clear(); _heldNotes.Clear(); }
        // Explicit offs go first for every note this host knows still sounds, for instruments that
        // ignore the channel-mode messages after them.
        for (int i = 0; i < _sounding.Length; i++)
            if (_sounding[i]) SendNow(NoteOff(i / 128, i % 128)); // notes still down on the instrument
        for (int ch = 0; ch < 16; ch++)
        {
            SendNow([(byte)(0xB0 | ch), 120, 0]);          // all sound off
            SendNow([(byte)(0xB0 | ch), 123, 0]);          // all notes off
            SendNow([(byte)(0xB0 | ch), 64, 0]);           // sustain off
            SendNow([(byte)(0xB0 | ch), 121, 0]);          // reset controllers
        }
        ResetDedupe();
        Chords.Clear();
        Activity.ClearNotes();
        _log.Info("engine", "MIDI reset: all notes off, controllers reset");
    }
    void ResetDedupe()
    {
        lock (_lastCc) for (int ch = 0; ch < 16; ch++) for (int cc = 0; cc < 128; cc++) _lastCc[ch, cc] = -1;
        Array.Fill(_lastProgram, -1);
    }

    public void SelectPatch(int id, string? rename = null)
    {
        // The arp is cleared before the patch changes, so it cannot go on stepping notes from the
        // old patch's rows.
        Arp.Clear();
        lock (_lock)
        {
            var info = PatchList.Patches.FirstOrDefault(p => p.Id == id);
            if (info == null) PatchList.Patches.Add(info = new PatchInfo { Id = id, Name = rename ?? $"Patch{id}" });
            if (!string.IsNullOrWhiteSpace(rename)) info.Name = rename.Trim();
            PatchList.SelectedPatchId = id;
            PatchList.SelectedPatchName = info.Name;
            _store.SavePatchList(PatchList);
            Patch = _store.LoadPatch(id, _scales);
        }
        // The card version is bumped before Panic, so anyone watching refreshes even if the reset
        // throws.
        Interlocked.Increment(ref _cardVersion);
        Panic();
        ApplyPatchSideEffects(sendProgram: true);
        ApplyRoomNow();
        _log.Info("engine", $"patch {id} '{PatchList.SelectedPatchName}' selected");
        Changed?.Invoke();
    }

    public void RenamePatch(int id, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        lock (_lock)
        {
            var info = PatchList.Patches.FirstOrDefault(p => p.Id == id);
            if (info == null) return;
            info.Name = name.Trim();
            if (id == PatchId) PatchList.SelectedPatchName = info.Name;
            _store.SavePatchList(PatchList);
        }
        Interlocked.Increment(ref _cardVersion);
        Changed?.Invoke();
    }

    public int DuplicatePatch(int id, string? name)
    {
        int newId;
        lock (_lock)
        {
            // The new id is one above the highest existing id, so deleted ids are never reused
            // while a higher one exists.
            newId = PatchList.Patches.Max(p => p.Id) + 1;
            var src = _store.PatchDir(id);
            var dst = _store.PatchDir(newId);
            Directory.CreateDirectory(dst);
            if (Directory.Exists(src))
                foreach (var f in Directory.GetFiles(src))
                    File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            var loops = Path.Combine(src, "loops");
            if (Directory.Exists(loops))
            {
                Directory.CreateDirectory(Path.Combine(dst, "loops"));
                foreach (var f in Directory.GetFiles(loops))
                    File.Copy(f, Path.Combine(dst, "loops", Path.GetFileName(f)), true);
            }
            // The copy is private until its author publishes the new name.
            var meta = PatchCatalog.LoadMeta(_store, newId);
            // The source is cleared so that the copy is not tied to the patch it came from.
            meta.Published = false; meta.Source = "";
            PatchCatalog.SaveMeta(_store, newId, meta);
            PatchList.Patches.Add(new PatchInfo { Id = newId, Name = string.IsNullOrWhiteSpace(name) ? $"Patch{newId}" : name.Trim() });
            _store.SavePatchList(PatchList);
        }
        SelectPatch(newId);
        return newId;
    }

    // Removes a patch and its whole folder, loops included; the last patch
    // always stays.
    public bool DeletePatch(int id)
    {
        bool wasSelected;
        lock (_lock)
        {
            // There is always at least one patch, because Patches[0] is read on selection and
            // reload.
            if (PatchList.Patches.Count <= 1) return false;
            var info = PatchList.Patches.FirstOrDefault(p => p.Id == id);
            if (info == null) return false;
            PatchList.Patches.Remove(info);
            wasSelected = id == PatchId;
            if (wasSelected) { PatchList.SelectedPatchId = PatchList.Patches[0].Id; PatchList.SelectedPatchName = PatchList.Patches[0].Name; }
            _store.SavePatchList(PatchList);
            try { Directory.Delete(_store.PatchDir(id), true); }
            catch (Exception ex) { _log.Warn("patch", $"could not delete patch folder {id}: {ex.Message}"); }
        }
        _log.Info("engine", $"patch {id} deleted");
        if (wasSelected) SelectPatch(PatchList.SelectedPatchId);
        else { Interlocked.Increment(ref _cardVersion); Changed?.Invoke(); }
        return true;
    }

    // Re-reads the patch list and the current patch from disk: the desktop host edits the shared folders.
    public void ReloadFromStore()
    {
        lock (_lock)
        {
            int id = PatchId;
            PatchList = _store.LoadPatchList();
            // If the selected patch disappeared on disk, the first patch is selected instead. This
            // relies on the stored list being non-empty.
            if (PatchList.Patches.All(p => p.Id != id)) id = PatchList.Patches[0].Id;
            PatchList.SelectedPatchId = id;
            Patch = _store.LoadPatch(id, _scales);
        }
        Interlocked.Increment(ref _cardVersion);
        ApplyPatchSideEffects();
        ApplyRoomNow();
        Changed?.Invoke();
    }

    public int AddPatch(string name)
    {
        int id;
        // With an empty list the first id is 0, matching the default patch the constructor
        // creates.
        lock (_lock) id = PatchList.Patches.Count == 0 ? 0 : PatchList.Patches.Max(p => p.Id) + 1;
        SelectPatch(id, string.IsNullOrWhiteSpace(name) ? $"Patch{id}" : name);
        return id;
    }


    void ApplyPatchSideEffects(bool sendProgram = false)
    {
        Chords.Latch = Patch.Options.ChordLatch;
        Clock.Mode = Patch.Options.ClockMode;
        ApplyTempo();
        Drums.Settings = DrumOpts;
        var beat = BeatOpts;
        BeatDrums.Settings = new DrumSettings
        {
            Enabled = beat.Enabled, Kit = beat.Kit, Volume = beat.Volume,
            Pads = DrumSettings.Kits.ByName(beat.Kit)
        };
        Beat.Settings = beat;
        _liveDelayDecay = -1;
        Arp.Settings = Patch.Options.Arp;
        foreach (var input in Patch.Options.MidiInputs) _midi.ConnectInput(input, true);
        var o = Patch.Options.MidiOutput;
        // The stored output is only selected if the backend currently offers it. Otherwise the
        // present selection stays.
        if (!string.IsNullOrEmpty(o) && _midi.Outputs.Contains(o)) _midi.SelectedOutput = o;
        ResetDedupe();
        // Sends on channel 1 only, and only for program numbers above 0.
        if (sendProgram && Patch.Program.SelectedPatch > 0) SendNow([0xC0, (byte)Math.Clamp(Patch.Program.SelectedPatch, 0, 127)]);
    }

    public void UpdateRow(int index, string type, string value)
    {
        lock (_lock)
        {
            var rows = Patch.Dropdown.Rows;
            if (index < 0 || index >= rows.Count) return;
            var row = rows[index].Clone();
            switch (type)
            {
                case "input":          row.Input = value; break;
                case "output":         row.Output = value; break;
                case "midichannel":    row.MidiChannel = value; break;
                case "pads":           // e.g. "49,50,51,52" (take-over row)
                    row.Pads = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => int.TryParse(x, out int n) ? n : -1).Where(n => n is >= 0 and <= 127).Distinct().ToList();
                    break;
                default: return;
            }
            // A new list is built and swapped in, so a ProcessSensor already holding the old rows
            // iterates a stable copy.
            rows = [.. rows]; rows[index] = row; Patch.Dropdown.Rows = rows;
            _store.SaveDropdown(PatchId, Patch.Dropdown);
        }
        Interlocked.Increment(ref _cardVersion);
        Changed?.Invoke();
    }

    /// <summary>Everything a patch card shows about the current patch:
    /// id, name, summary, version, sensors.</summary>
    public PatchSummary CurrentSummary()
    {
        lock (_lock)
        {
            var info = PatchList.Patches.FirstOrDefault(p => p.Id == PatchId)
                       ?? new PatchInfo { Id = PatchId, Name = PatchList.SelectedPatchName };
            return PatchCatalog.Summary(_store, info) with { Sensors = PatchSensors.Of(Patch.Dropdown) };
        }
    }

    /// <summary>Change this patch's published metadata (name, author, tags,
    /// visibility, source) and persist it. Bumps CardVersion so a remote UI
    /// showing the cards refreshes.</summary>
    public void UpdateMeta(Action<PatchMeta> change)
    {
        lock (_lock)
        {
            var meta = PatchCatalog.LoadMeta(_store, PatchId);
            change(meta);
            PatchCatalog.SaveMeta(_store, PatchId, meta);
        }
        Interlocked.Increment(ref _cardVersion);
        Changed?.Invoke();
    }

    public void SetProgram(int program)
    {
        lock (_lock)
        {
            Patch.Program.SelectedPatch = program;
            _store.SaveProgram(PatchId, Patch.Program);
        }
        SendNow([0xC0, (byte)Math.Clamp(program, 0, 127)]);
        Changed?.Invoke();
    }

    public void SetQuant(int level, bool save = true)
    {
        // This is checked before the lock, so a value equal to the current one neither saves nor
        // raises Changed.
        if (Patch.Quant.SelectedQuantLevel == level) return;
        lock (_lock)
        {
            Patch.Quant.SelectedQuantLevel = level;
            if (save) _store.SaveQuant(PatchId, Patch.Quant);
        }
        Changed?.Invoke();
    }

    public void SetScale(string scale, bool save = true)
    {
        if (!_scales.ScaleTypes.Contains(scale) || Patch.Scale.SelectedScale == scale) return;
        lock (_lock)
        {
            Patch.Scale.SelectedScale = scale;
            if (save) _store.SaveScale(PatchId, Patch.Scale);
        }
        Changed?.Invoke();
    }

    public void SetKey(string key, bool save = true)
    {
        if (!_scales.Keys.Contains(key) || Patch.Scale.SelectedKey == key) return;
        lock (_lock)
        {
            Patch.Scale.SelectedKey = key;
            if (save) _store.SaveScale(PatchId, Patch.Scale);
        }
        Changed?.Invoke();
    }

    public void SetMidiOutput(string name)
    {
        _midi.SelectedOutput = name;
        lock (_lock)
        {
            Patch.Options.MidiOutput = name;
            _store.SaveOptions(PatchId, Patch.Options);
        }
        Changed?.Invoke();
    }

    public void UpdateOptions(Action<HostOptions> change)
    {
        lock (_lock)
        {
            change(Patch.Options);
            _store.SaveOptions(PatchId, Patch.Options);
        }
        ApplyPatchSideEffects();
        Changed?.Invoke();
    }

    int ArpRow()
    {
        var rows = Patch.Dropdown.Rows;
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].IsActive && rows[i].Output == "arpnote") return i;
        return -1;
    }

    // Movement across all rows keeps the beat going; a still group drops
    // into a breakdown, and strong movement brings the beat back.
    void TrackMotion(List<(string Output, int Value, int Ch, int Row)> hits)
    {
        int motion = 0;
        foreach (var hit in hits)
        {
            if ((uint)hit.Row >= (uint)_lastRowValue.Length) continue;
            // A row's first value only sets its baseline (-1 means unseen), so a phone joining
            // does not register as a burst of motion.
            if (_lastRowValue[hit.Row] >= 0) motion += Math.Abs(hit.Value - _lastRowValue[hit.Row]);
            _lastRowValue[hit.Row] = hit.Value;
        }
        // A total change of 8 or more counts as motion and delays the breakdown. A change of 20 or
        // more also ends a breakdown that is running.
        if (motion >= 8) _lastMotion = MidiScheduler.Now;
        if (motion >= 20 && BeatOpts.AutoBreakdown && Beat.InBreakdown) Beat.Drop();
    }

    void CheckStillness()
    {
        if (!BeatOpts.AutoBreakdown || !BeatOpts.Enabled || Beat.InBreakdown) return;
        // A breakdown starts after 2.5 s with no motion.
        if (MidiScheduler.Now - _lastMotion > MidiScheduler.FromMs(2500)) Beat.Breakdown();
    }

    void Echo(byte[] msg)
    {
        var delay = DelayOpts;
        if (!delay.Enabled || msg.Length < 3 || (msg[0] & 0xF0) != 0x90 || msg[2] == 0) return;
        int ch = msg[0] & 0x0F;
        bool drum = ch == 9 && DrumChannelInUse;
        if (delay.Target == DelayTarget.Notes && drum || delay.Target == DelayTarget.Drums && !drum) return;
        double bpm = Clock.IsRunning && Clock.Bpm > 0 ? Clock.Bpm : Patch.Options.InternalBpm;
        // A step is the delay's beat count at the current tempo, e.g. 0.5 beats at 120 BPM is 250
        // ms. The note length is then capped at 80% of that, 200 ms, so one echo ends before the
        // next.
        double stepMs = 60000.0 / Math.Clamp(bpm, 20, 300) * delay.Beats;
        // The phone's live knob (set by delayamount) wins over the panel's decay until
        // ApplyPatchSideEffects resets it to -1.
        double decay = Math.Clamp(_liveDelayDecay >= 0 ? _liveDelayDecay : delay.Decay, 0.05, 0.95);
        int lengthMs = (int)Math.Max(10, Math.Min(Patch.Options.NoteLengthMs, stepMs * 0.8));
        int note = msg[1], root = msg[1];
        double vel = msg[2];
        for (int i = 1; i <= Math.Clamp(delay.Repeats, 1, 8); i++)
        {
            vel *= decay;
            // The velocity shrinks by the decay each repeat. For example, 100 with a decay of 0.5
            // gives 50, 25, 12 and 6, then stops below 4, even if more repeats are set.
            if (vel < 4) break;
            if (!drum)
                note = delay.Type switch
                {
                    DelayType.Rise => ScaleStep(note, 1),
                    DelayType.Fall => ScaleStep(note, -1),
                    DelayType.Octave => Math.Clamp(root + (i % 2 == 1 ? 12 : 0), 0, 127),
                    _ => note,
                };
            byte[] echo = [(byte)(0x90 | ch), (byte)note, (byte)Math.Clamp((int)vel, 1, 127)];
            // Each repeat i is scheduled at i whole steps after the original. The echo goes
            // straight to DeliverNow with row -1, so it is neither quantized, nor delayed again by
            // OutputDelayMs, nor echoed itself.
            Scheduler.After(stepMs * i, () => DeliverNow(new Pending(echo, lengthMs, -1)));
        }
    }

    /// <summary>The next note of the chord or scale in the given direction,
    /// or the note itself when none lies within an octave.</summary>
    int ScaleStep(int note, int dir)
    {
        var mask = Chords.Current ?? _scales.Mask(Patch.Scale.SelectedScale, Patch.Scale.SelectedKey);
        // Searches at most one octave. A note at the 0 or 127 edge, or with no mask note within
        // reach, comes back unchanged, so a rise or fall echo can repeat the same pitch.
        for (int d = 1; d <= 12; d++)
        {
            int n = note + dir * d;
            if (n < 0 || n > 127) break;
            if (mask[n % 12]) return n;
        }
        return note;
    }

    public void StartTempo()
    {
        _lastMotion = MidiScheduler.Now;
        if (InRoom) return;
        Clock.StartInternal(Patch.Options.InternalBpm);
    }

    public void StopTempo()
    {
        if (!InRoom) Clock.StopInternal(true);
    }

    public bool TempoRunning
    {
        get { return InRoom ? RoomPlayingWanted : Clock.Source == ClockSourceState.Internal; }
    }

    bool RoomPlayingWanted { get { return _roomTimeline?.Latest?.Playing ?? _roomPlaying; } }

    public void SetTempo(double bpm)
    {
        bpm = Math.Clamp(bpm, 20, 300);
        UpdateOptions(o => o.InternalBpm = bpm);
        if (!InRoom) Clock.SetInternalBpm(bpm);
    }

    // A sensor glides the tempo toward its target a third of the way at a
    // time; small jitter away from the ends is ignored.
    void SetTempoFromSensor(int value)
    {
        var o = Patch.Options;
        double lo = Math.Min(o.TempoMinBpm, o.TempoMaxBpm);
        double hi = Math.Max(o.TempoMinBpm, o.TempoMaxBpm);
        double target = lo + (hi - lo) * Math.Clamp(value, 0, 127) / 127.0;
        // Near the target, small changes are ignored, but the two end values always apply, so the
        // tempo can reach its limits.
        if (Math.Abs(target - o.InternalBpm) < 1.5 && value > 0 && value < 127) return;
        // Moves a third of the way unless within 3 BPM. For example, going from 100 to 130 gives
        // 110, then about 117, then 121.
        double bpm = Math.Round(Math.Abs(target - o.InternalBpm) < 3 ? target : o.InternalBpm + (target - o.InternalBpm) / 3);
        // If a third of the way rounds to no change, it jumps straight to the target so the glide
        // cannot stall.
        if (Math.Abs(o.InternalBpm - bpm) < 0.5) bpm = Math.Round(target);
        if (Math.Abs(o.InternalBpm - bpm) < 0.5) return;
        // The tempo is written to the options without saving, so sensor tempo is not persisted to
        // the patch.
        o.InternalBpm = bpm;
        Clock.SetInternalBpm(bpm);
        long now = MidiScheduler.Now;
        // Changed is raised at most once per 100 ms, because a sensor can drive the tempo on every
        // message.
        if (now - Interlocked.Read(ref _lastTempoChanged) > MidiScheduler.FromMs(100))
        {
            Interlocked.Exchange(ref _lastTempoChanged, now);
            Changed?.Invoke();
        }
    }

    void ApplyTempo()
    {
        var o = Patch.Options;
        Metronome.Sound = RoomSound?.TempoSound ?? o.TempoSound;
        Metronome.Volume = (float)(RoomSound?.TempoVolume ?? o.TempoVolume);
        if (Clock.Source == ClockSourceState.Internal) Clock.SetInternalBpm(o.InternalBpm);
        string? path = LoopPath(o.LoopFile);
        // The loop is decoded only when its path changes. Otherwise only its tempo is updated.
        // ReloadLoop forces a decode by clearing the path.
        if (path != _loadedLoop)
        {
            _loadedLoop = path;
            DecodedAudio? audio = null;
            if (path != null)
            {
                try { audio = LoopDecoder(path); }
                catch (Exception ex) { _log.Error("tempo", "could not read loop " + o.LoopFile + ": " + ex.Message); }
                if (audio == null) _log.Warn("tempo", "loop " + o.LoopFile + " could not be read (format?)");
                else _log.Info("tempo", $"loop {o.LoopFile}: {audio.L.Length / (double)audio.Rate:0.0} s at {o.LoopBpm} BPM");
            }
            Metronome.SetLoop(audio, o.LoopBpm);
            return;
        }
        Metronome.LoopBpm = o.LoopBpm;
    }

    public string LoopDir { get { return PatchTransfer.LoopDir(_store, PatchId); } }

    public void ReloadLoop()
    {
        _loadedLoop = null;
        ApplyTempo();
    }

    string? LoopPath(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        // Only the file name is kept, so a stored loop always resolves inside this patch's loop
        // folder.
        string path = Path.Combine(LoopDir, Path.GetFileName(file));
        return File.Exists(path) ? path : null;
    }

    /// <summary>Import a WAV: keeps a copy inside this patch (it travels
    /// with the patch), guesses its tempo when none is given, and applies it.</summary>
    public double? ImportLoop(string sourcePath, double loopBpm = 0)
    {
        DecodedAudio audio;
        try { audio = LoopDecoder(sourcePath); }
        catch (Exception ex) { _log.Error("tempo", "could not read loop: " + ex.Message); return null; }
        // Audio shorter than 0.1 s is rejected.
        if (audio == null || audio.L.Length < audio.Rate / 10) return null;
        if (loopBpm <= 0) loopBpm = GuessLoopBpm(audio.L.Length / (double)audio.Rate);
        Directory.CreateDirectory(LoopDir);
        string name = Path.GetFileName(sourcePath);
        string dest = Path.Combine(LoopDir, name);
        // Copying a file onto itself is skipped when the loop is re-imported from its own folder.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(dest), StringComparison.Ordinal))
            File.Copy(sourcePath, dest, true);
        _loadedLoop = dest;
        Metronome.SetLoop(audio, loopBpm);
        UpdateOptions(o => { o.LoopFile = name; o.LoopBpm = loopBpm; o.TempoSound = TempoSound.Loop; });
        _log.Info("tempo", $"loop {name} imported: {audio.L.Length / (double)audio.Rate:0.00} s, {loopBpm:0.#} BPM");
        return loopBpm;
    }

    // Guess the tempo a loop fits: of the typical loop lengths (1-16 bars
    // at 4/4), take the one whose tempo lies nearest 120 BPM.
    public static double GuessLoopBpm(double seconds)
    {
        // A zero or negative length returns 120 rather than dividing by zero.
        if (seconds <= 0) return 120;
        double best = 120, bestErr = double.MaxValue;
        foreach (double bars in new[] { 1, 2, 4, 8, 16 })
        {
            // Assumes 4/4. For example, a 2 s loop gives 120 BPM for 1 bar, 240 for 2, and 480 for
            // 4. The log error treats doubling and halving as equal distances from 120.
            double bpm = bars * 4 * 60 / seconds;
            double err = Math.Abs(Math.Log(bpm / 120));
            if (err < bestErr) { bestErr = err; best = bpm; }
        }
        return Math.Round(best, 1);
    }

    public MidiOutputData OutputData() => new() { MidiOutputs = _midi.Outputs.ToList(), SelectedMidiOutput = _midi.SelectedOutput };

    public void Dispose()
    {
        _idleTimer.Dispose();
        Clock.Dispose();
        Scheduler.Dispose();
    }

    readonly record struct Pending(byte[] Message, int OffAfterMs, int Row);
}
