/*
 * Joins a live room over a socket connection, loads the room's piece into a local player, and
 * plays the relayed notes on this machine's audio thread. Network callbacks (join, watch, load,
 * events) run off the audio thread; they parse messages into Pending items on a concurrent queue
 * and swap the loaded piece in with one atomic exchange. Render drains that queue, orders items by
 * output frame, and fires each one at its frame between slices of audio. Server time is mapped to
 * local time through a smoothed offset, and local time to frames through an anchor that is kept
 * close to the running frame count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaneTo.Core.Audio;
using QuaneTo.Core.Engine;
using QuaneTo.Core.Studio;

namespace QuaneTo.Core.Listen;

/// <summary>
/// Listens to a live room that is playing somewhere else.
///
/// The room is joined by place (country, region, coordinates). The server
/// relays the room's piece and then its notes as they are played; the
/// piece is loaded into a local <c>PiecePlayer</c> and the notes are
/// played through it.
///
/// The clock is the receiver's. Every message from the room carries the
/// server's time (<c>at</c>), which is held against this machine's clock,
/// and a note is played <see cref="LatencyMs"/> after its server time, so
/// the audio callback never waits for the network.
/// </summary>
public sealed class RoomListener : IDisposable
{
    public RoomListener(string server = "https://rooms.collab.example:9501",
                        string? sampleCache = null, HttpClient? http = null)
    {
        // The sample library is built only when a cache folder is given; without it, pieces load
        // with no samples fetched.
        _sio = new SioClient(server);
        if (sampleCache is not null)
            _samples = new SampleLibrary(
                http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) },
                sampleCache, null, "https://collab.example/samples/");
        // Each connect, including a reconnect, rejoins the stored room or rewatches the stored
        // code.
        _sio.Connected += () => _ = OnConnectedAsync();
        _sio.Event += OnEvent;
    }

    public bool AcceptAnyCertificate { set => _sio.AcceptAnyCertificate = value; }

    public void Start() => _sio.Start();

    /// <summary>Join a live room by place. The room's answer arrives through
    /// <see cref="Joined"/>, failures through <see cref="Error"/>.</summary>
    public void Join(string country, string admin,
                     string? county = null, double? lat = null, double? lon = null,
                     string timeZone = "Europe/Stockholm", bool here = true)
    {
        // The join message is kept, not just sent, so a join made before connecting is sent on
        // connect and repeated after a reconnect.
        _joinJson = new JsonWriter()
            .Str("key", Key).Str("country", country).Str("admin", admin)
            .Str("county", county).Num("lat", lat).Num("lon", lon)
            .Str("tz", timeZone).Bool("here", here).ToString();
        // When not yet connected, the stored JSON is sent later by OnConnectedAsync.
        if (_sio.IsConnected) _ = JoinAsync();
    }

    /// <summary>What this listener can see right now — sent at most four
    /// times a second.</summary>
    public void Sensor(bool? here = null, double? speed = null, bool? swim = null,
                       double? creature = null, double? creatureSpeed = null,
                       double? year = null, int? objects = null, int? kind = null,
                       IEnumerable<int>? types = null, double? limit = null,
                       double? lat = null, double? lon = null,
                       double? objectDistance = null, double? visited = null,
                       double? guide = null, double? popular = null)
    {
        long now = _sw.ElapsedMilliseconds;
        // Throttles to one message per 250 ms of stopwatch time; the field's initial value of
        // -1000 lets the first call through.
        if (now - Interlocked.Read(ref _lastSensor) < 250) return;
        Interlocked.Exchange(ref _lastSensor, now);
        var m = new JsonWriter().Bool("here", here).Num("speed", speed).Bool("swim", swim)
            .Num("creature", creature).Num("creatureSpeed", creatureSpeed)
            .Num("year", year).Num("objects", objects).Num("kind", kind)
            .Ints("types", types is null ? null : types.Take(500))
            .Num("limit", limit).Num("lat", lat).Num("lon", lon)
            .Num("objectDistance", objectDistance).Num("visited", visited)
            .Num("guide", guide).Num("popular", popular);
        _sio.EmitAsync("geo_sensor", m.ToString());
    }

    /// <summary>One of the world's happenings, spoken into the room.</summary>
    public void Event(string kind) =>
        _sio.EmitAsync("geo_event", new JsonWriter().Str("kind", kind).ToString());

    /// <summary>Whether the room's music is played; the connection stays
    /// open either way.</summary>
    public bool Listening { get => _listen; set { _listen = value;
        // The room is told "on" only when a piece is loaded, even if value is true.
        _sio.EmitAsync("piece_listen", new JsonWriter().Bool("on", value && _now is not null).ToString()); } }

    /// <summary>Room volume, 0..1.</summary>
    public double Volume { get => _target; set => _target = Math.Clamp(value, 0d, 1d); }

    public void Leave()
    {
        // Clearing both stored targets stops a later reconnect or piece_gone from joining again.
        _joinJson = null;
        _watchCode = null;
        _sio.EmitAsync("geo_leave", "{}");
    }

    // ------------------------------------------------------------------
    // Network
    // ------------------------------------------------------------------

    async Task OnConnectedAsync()
    {
        // After a reconnect, rejoin or rewatch whatever was active.
        if (_joinJson is not null) await JoinAsync().ConfigureAwait(false);
        else if (_watchCode is not null) await WatchAsync(_watchCode).ConfigureAwait(false);
    }

    async Task JoinAsync()
    {
        // With nothing stored, an empty object is sent.
        var answer = await _sio.AskAsync("geo_join", _joinJson ?? "{}").ConfigureAwait(false);
        // Anything but an explicit true "ok" counts as failure; the room's "error" text is
        // reported if present.
        if (answer is null || !answer.Value.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        { Error?.Invoke(answer is { } a && a.TryGetProperty("error", out var e)
            ? e.GetString() ?? "no answer" : "no answer"); return; }
        var a2 = answer.Value;
        if (a2.TryGetProperty("kommun", out var k) && k.ValueKind == JsonValueKind.Object)
        {
            Kommun = k.TryGetProperty("id", out var kid) ? kid.GetString() : null;
            // A room transpose is clamped to -6..6 semitones, so 9 becomes 6.
            if (k.TryGetProperty("transpose", out var tr) && tr.TryGetInt32(out var t))
                Transpose = Math.Max(-6, Math.Min(6, t));
        }
        Joined?.Invoke(a2);
        // Only a 5-character code is watched, and only when it differs from the current code or no
        // piece is loaded yet, so rejoining the same room does not reload its piece.
        if (a2.TryGetProperty("code", out var code) && code.GetString() is { Length: 5 } c
            && (c != Code || _now is null))
            await WatchAsync(c).ConfigureAwait(false);
    }

    async Task WatchAsync(string code)
    {
        // Stored before the request, so a reconnect or piece_new retries this code even if the
        // request fails.
        _watchCode = code;
        var answer = await _sio.AskAsync("piece_watch", new JsonWriter().Str("code", code).ToString(),
            TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        // A reply needs both an "ok" of true and a "pieceJson" value to be loaded.
        if (answer is null || !answer.Value.TryGetProperty("ok", out var ok)
            || ok.ValueKind != JsonValueKind.True || !answer.Value.TryGetProperty("pieceJson", out var p))
        { Error?.Invoke("the room's music can't be read"); return; }
        Code = code;
        if (answer.Value.TryGetProperty("piece", out var info))
        {
            PieceTitle = info.TryGetProperty("title", out var t) ? t.GetString() : null;
            Composer = info.TryGetProperty("composer", out var c) ? c.GetString() : null;
        }
        await LoadAsync(p.GetString() ?? "").ConfigureAwait(false);
    }

    async Task LoadAsync(string pieceJson)
    {
        Piece? piece = Piece.FromJson(pieceJson);
        if (piece is null) { Error?.Invoke("the piece can't be read"); return; }
        var player = new PiecePlayer(piece, _scales);
        // A sample-loading failure is reported, but the piece is still installed and played.
        if (_samples is not null && player.SampleSets.Count > 0)
            try { await player.LoadSamplesAsync(_samples).ConfigureAwait(false); }
            catch (Exception ex) { Error?.Invoke("sounds: " + ex.Message); }
        // Ids of drum and beat tracks; their notes are kept off the transpose in OnEvent.
        var drums = new HashSet<string>(piece.Tracks.Where(t => t.Kind is TrackKind.Drums
                or TrackKind.Beat).Select(t => t.Id));
        var fresh = new Loaded { Player = player, Sources = player.Sources, Drums = drums };
        // Sources are prepared at the current rate before the swap, so the audio thread never sees
        // an unprepared source.
        foreach (var s in fresh.Sources) s.Prepare(_sampleRate);
        // Atomic swap; Render reads _now once per block, and queued events for the old piece are
        // dropped there by reference.
        var old = Interlocked.Exchange(ref _now, fresh);
        old?.Player.Stop();
        PieceChanged?.Invoke(PieceTitle ?? piece.Name, Composer);
        // Once the piece is loaded, the room is told to start sending notes if listening is on.
        if (_listen) await _sio.EmitAsync("piece_listen", new JsonWriter().Bool("on", true).ToString()).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    // scheduling
    // ------------------------------------------------------------------

    static readonly long Epoch0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Unix milliseconds at type load plus monotonic stopwatch time, so local time never jumps
    /// backward when the system clock is changed.
    /// </summary>
    double LocalMs => Epoch0 + _sw.Elapsed.TotalMilliseconds;

    void OnEvent(string name, JsonElement a)
    {
        try
        {
            switch (name)
            {
                case "piece_state":
                    if (a.TryGetProperty("at", out var at) && at.TryGetDouble(out var srv))
                    {
                        // Offset is server time minus local time; it is smoothed with weight 0.1,
                        // so a held offset of 100 and a new reading of 200 give 110.
                        double off = srv - LocalMs;
                        _offset = double.IsNaN(_offset) ? off : _offset + 0.1 * (off - _offset);
                    }
                    Theme = a.TryGetProperty("scene", out var sc) && sc.ValueKind == JsonValueKind.String
                        ? sc.GetString() : Theme;
                    // Only the first element of each array value is kept, and only if it is a
                    // number.
                    if (a.TryGetProperty("values", out var vs) && vs.ValueKind == JsonValueKind.Object)
                        foreach (var v in vs.EnumerateObject())
                            if (v.Value.ValueKind == JsonValueKind.Array && v.Value.GetArrayLength() > 0
                                && v.Value[0].TryGetDouble(out var vv))
                                _values[v.Name] = vv;
                    break;

                // Notes arrive only while a piece is loaded and listening; each queued item
                // records the piece it was meant for.
                case "piece_notes" when _now is { } nowp && _listen:
                    if (a.TryGetProperty("props", out var batch))
                        foreach (var arr in batch.EnumerateArray())
                            if (arr.TryGetProperty("at", out var sat) && arr.TryGetProperty("props", out var props))
                            {
                                // Only number and string props are kept; other JSON kinds are
                                // dropped.
                                var dict = new Dictionary<string, object?>();
                                foreach (var p in props.EnumerateObject())
                                {
                                    if (p.Value.ValueKind == JsonValueKind.Number) dict[p.Name] = p.Value.GetDouble();
                                    else if (p.Value.ValueKind == JsonValueKind.String) dict[p.Name] = p.Value.GetString();
                                }
                                _incoming.Enqueue(new Pending { ServerMs = sat.GetDouble(), Props = dict, For = nowp });
                            }
                    if (a.TryGetProperty("notes", out var notes))
                        foreach (var n in notes.EnumerateArray())
                        {
                            // Each note is an array of server time, track, channel, pitch,
                            // velocity and gate.
                            double ssat = n[0].GetDouble(), gate = n[5].GetDouble();
                            string track = n[1].GetString() ?? "";
                            int chan = n[2].GetInt32(), pitch = n[3].GetInt32(), vel = n[4].GetInt32();
                            // A track id may carry a suffix after '/'; only the part before it is
                            // matched against drum ids.
                            int bar = track.IndexOf('/');
                            // Melodic tracks follow the local transpose;
                            // drums are kits, not pitches.
                            if (!nowp.Drums.Contains(bar < 0 ? track : track[..bar]))
                                pitch = Math.Max(0, Math.Min(127, pitch + Transpose));
                            _incoming.Enqueue(new Pending { ServerMs = ssat, Track = track, Channel = chan,
                                Pitch = pitch, Velocity = vel, For = nowp });
                            // A matching note-off with velocity 0 follows after the gate, but at
                            // least 20 ms later, so very short notes still sound.
                            _incoming.Enqueue(new Pending { ServerMs = ssat + Math.Max(20, gate), Track = track,
                                Channel = chan, Pitch = pitch, Velocity = 0, For = nowp });
                        }
                    break;

                case "piece_new" when _watchCode is not null:
                    // A new piece in the watched room is loaded by watching the same code again.
                    _ = WatchAsync(_watchCode); break;
                case "piece_gone":
                    // After the piece ends, a joined room is rejoined, which picks up its next
                    // code; otherwise the code alone is watched again.
                    if (_joinJson is not null) _ = JoinAsync();
                    else if (_watchCode is not null) _ = WatchAsync(_watchCode);
                    break;
            }
        }
        catch (Exception ex) { Error?.Invoke($"{name}: {ex.Message}"); }
    }

    public void Prepare(double sampleRate)
    {
        // Stored for pieces loaded later, and passed at once to the current piece's sources.
        _sampleRate = sampleRate;
        if (_now is { } n) foreach (var s in n.Sources) s.Prepare(sampleRate);
    }

    /// <summary>Add the room's music into an interleaved buffer. Called
    /// from the audio thread; touches nothing that can block.</summary>
    public unsafe void Render(float[] interleaved, int frames, int channels)
    {
        // Scratch buffers only grow, so the audio thread does not allocate again for blocks of the
        // same or smaller size.
        if (_l.Length < frames) { _l = new float[frames]; _r = new float[frames]; }
        fixed (float* l = _l, r = _r)
        {
            // Cleared first because the pointer overload mixes sources into these buffers.
            for (int i = 0; i < frames; i++) l[i] = r[i] = 0f;
            Render(l, r, frames);
        }
        for (int i = 0; i < frames; i++)
        {
            int o = i * channels;
            // Mono gets the average of left and right; with more than two channels, only the first
            // two are written.
            if (channels == 1) interleaved[o] += 0.5f * (_l[i] + _r[i]);
            else { interleaved[o] += _l[i]; interleaved[o + 1] += _r[i]; }
        }
    }

    public unsafe void Render(float* left, float* right, int frames)
    {
        // Read once so the whole block uses one piece, even if LoadAsync swaps in another
        // meanwhile.
        var now = _now;
        double localMs = LocalMs;
        double sr = _sampleRate;
        double wallFrame = double.IsNaN(_wall0) ? double.NaN : (localMs - _wall0) * sr / 1000.0;
        // Re-anchors local time to the frame count when there is no anchor yet or the two drift
        // apart by more than a quarter second of frames (12000 at 48 kHz).
        if (double.IsNaN(_wall0) || Math.Abs(wallFrame - _frame) > 0.25 * sr)
            _wall0 = localMs - _frame * 1000.0 / sr;

        // Notes from the room arrive off this thread; each goes into a
        // frame-ordered queue, then the audio is rendered across them.
        while (_incoming.TryDequeue(out var p))
        {
            // Events for a piece that has since been replaced are dropped.
            if (!ReferenceEquals(p.For, now)) continue;
            // Without any clock reading yet, server times cannot be placed, so the event is
            // discarded.
            if (double.IsNaN(_offset)) continue;
            // Server time becomes local time plus latency and then a frame; at 48 kHz, server
            // 10000, offset 2000 and anchor 8000 give (8000 + 700 - 8000) × 48 = 33600. A late
            // event is moved to the current frame.
            long f = Math.Max(_frame, (long)Math.Round(((p.ServerMs - _offset + LatencyMs) - _wall0) * sr / 1000.0));
            p.Frame = f;
            int i = _due.Count;
            while (i > 0 && _due[i - 1].Frame > f) i--;
            _due.Insert(i, p);
        }
        // While muted or without a piece, time still advances and pending events are cleared
        // (pending note-offs are fired first so held notes are released), so nothing piles up to
        // burst out when listening resumes.
        if (now is null || !_listen)
        {
            if (now is not null)
                foreach (var d in _due)
                    if (d.Props is null && d.Velocity == 0) Fire(now, d);
            _due.Clear(); _frame += frames; return;
        }

        int off = 0;
        while (off < frames)
        {
            // Each pass renders up to the end of the block or up to the next due event, whichever
            // comes first.
            long next = _frame + (frames - off);
            int cut = 0;
            while (cut < _due.Count && _due[cut].Frame <= _frame) Fire(now, _due[cut++]);
            if (cut > 0) _due.RemoveRange(0, cut);
            if (_due.Count > 0 && _due[0].Frame < next) next = _due[0].Frame;
            // Always positive: any event at or before _frame was fired just above, and off is
            // still below frames.
            int count = (int)(next - _frame);
            if (count > 0)
            {
                // Each source mixes count frames into the buffers at offset off.
                foreach (var s in now.Sources) s.Render(left + off, right + off, count);
                off += count;
                _frame += count;
            }
        }

        // ramp toward the set volume and keep the output within range
        double k = frames / sr;
        for (int i = 0; i < frames; i++)
        {
            // The step is 3/sr per sample, so the gain closes about 63% of the gap to the target
            // in a third of a second whatever the block size.
            _gain += (_target - _gain) * Math.Min(1, 3 * k / frames);
            // Output is clamped to -1..1 after gain.
            left[i] = (float)Math.Max(-1, Math.Min(1, left[i] * _gain));
            right[i] = (float)Math.Max(-1, Math.Min(1, right[i] * _gain));
        }
    }

    /// <summary>One of the room's events, fired at its frame: either a set
    /// of values handed to the player (track levels are kept here), or a
    /// note scaled by its track's level.</summary>
    static void Fire(Loaded now, Pending p)
    {
        if (p.Props is { } props)
        {
            foreach (var (k, v) in props)
                if (k.EndsWith("/layer") && v is double d)
                    now.Level[k[..^6]] = Math.Max(0, Math.Min(1, d));
            now.Player.ApplyFrom(props);
            return;
        }
        if (p.Velocity > 0)
        {
            double level = now.Level.TryGetValue(p.Track, out var lv) ? lv : 1d;
            // A level of 0.01 or lower silences the note-on; note-offs still pass so notes are not
            // left hanging.
            if (level <= 0.01) return;
            // Velocity is scaled and kept in 1..127; 100 at level 0.5 becomes 50.
            p.Velocity = Math.Max(1, Math.Min(127, (int)Math.Round(p.Velocity * level)));
        }
        now.Player.PlayNote(p.Track, p.Channel, p.Pitch, p.Velocity);
    }

    public void Dispose()
    {
        _sio.Dispose();
        _now?.Player.Stop();
    }

    /// <summary>
    /// One loaded piece: its player, its audio sources, its drum track ids and the per-track levels
    /// set by props.
    /// </summary>
    sealed class Loaded
    {
        public Loaded() { }
        public required PiecePlayer Player;
        public required IAudioSource[] Sources;
        public required HashSet<string> Drums;
        public readonly Dictionary<string, double> Level = new();
    }
    /// <summary>
    /// One queued event, either a note (on or off) or a set of props; Frame is filled in on the
    /// audio thread.
    /// </summary>
    sealed class Pending
    {
        public Pending() { }
        public double ServerMs;
        public long Frame;
        public string Track = "";
        public int Channel, Pitch, Velocity;
        /// <summary>
        /// The piece the event was made for; Render compares it by reference with the current
        /// piece.
        /// </summary>
        public Loaded For = default!;
        public Dictionary<string, object?>? Props;
    }

    // ------------------------------------------------------------------
    // state
    // ------------------------------------------------------------------

    public string Key { get; set; } = "telrorix-heritage-hunter";
    readonly SioClient _sio;
    readonly ScaleLibrary _scales = new();
    readonly SampleLibrary? _samples;
    readonly ConcurrentQueue<Pending> _incoming = new();
    /// <summary>
    /// Pending events in frame order; touched only on the audio thread.
    /// </summary>
    readonly List<Pending> _due = new();
    /// <summary>
    /// Volatile because network threads write it and the audio thread reads it.
    /// </summary>
    volatile Loaded? _now;
    string? _joinJson, _watchCode;
    bool _listen = true;
    long _lastSensor = -1000;
    double _sampleRate = 48000;
    readonly Stopwatch _sw = Stopwatch.StartNew();
    double _offset = double.NaN;     // the room's reading − this machine's
    /// <summary>
    /// Local time in ms that corresponds to frame zero of the output frame count.
    /// </summary>
    double _wall0 = double.NaN;
    /// <summary>
    /// Output frames rendered so far, muted blocks included.
    /// </summary>
    long _frame;
    /// <summary>
    /// Gain is the applied volume; target is the volume set through Volume.
    /// </summary>
    double _gain = 1, _target = 1;
    float[] _l = Array.Empty<float>(), _r = Array.Empty<float>();
    /// <summary>
    /// Latest numeric value per name from piece_state.
    /// </summary>
    readonly ConcurrentDictionary<string, double> _values = new();
    public IReadOnlyDictionary<string, double> Values => _values;

    /// <summary>Raised when the room accepts a join.</summary>
    public event Action<JsonElement>? Joined;
    public event Action<string, string?>? PieceChanged;
    public event Action<string>? Error;

    public string? Code { get; private set; }
    public string? PieceTitle { get; private set; }
    public string? Composer { get; private set; }
    public string? Theme { get; private set; }
    public int Transpose { get; set; }
    public string? Kommun { get; private set; }

    /// <summary>True while something is audible.</summary>
    public bool Playing => _now is not null && _listen;

    /// <summary>How long after its time on the room's clock a note is
    /// played.</summary>
    public double LatencyMs { get; set; } = 700;
}
