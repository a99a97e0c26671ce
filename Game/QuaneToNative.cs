/*
 * Hosts a single room listener whose live audio is rendered inside the game's own audio output.
 * Init creates one persistent object with a looping AudioSource, and OnAudioFilterRead asks the
 * listener to fill each buffer. Game commands arrive as JSON through the static Post and become
 * listener calls. Listener events become JSON, wait in a ConcurrentQueue, and are delivered in
 * Update to the MusicDirector object as OnLc. Update also acts as a watchdog: if no joined message
 * arrives within 60 s of Open, the listener is closed and reopened after a growing delay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using QuaneTo.Core.Listen;

/// Levande ljud på telefonerna: QuaneTo-klienten körs i processen och ljudet renderas
/// i Unitys egen ljudgrafs callback (OnAudioFilterRead), så liveljudet är en del av mixen.
/// Spelet skickar kommandon via Post(json). Svaren går som "OnLc" till MusicDirector.
[RequireComponent(typeof(AudioSource))]
public class QuaneToNative : MonoBehaviour
{
    static QuaneToNative _inst;
    /// <summary>
    /// Retry delays in seconds, indexed by the failure count and staying at the last value once the
    /// count runs past the end.
    /// </summary>
    static readonly float[] Backoff = { 60f, 120f, 300f, 600f };

    bool _joined;
    JObject _lastJoined;
    /// <summary>
    /// _joinBy is the realtime deadline for a joined message after Open; _retryAt is when to
    /// reopen, with 0 meaning no retry is pending.
    /// </summary>
    float _joinBy;
    float _retryAt;
    int _fails;
    RoomListener _room;
    /// <summary>
    /// Highest absolute sample since the last level log; written by the audio callback and reset in
    /// Update.
    /// </summary>
    float _peak;
    float _nextLevelLog;
    /// <summary>
    /// Messages for the game, filled by the listener event handlers and by Post, and drained on the
    /// main thread in Update.
    /// </summary>
    readonly ConcurrentQueue<string> _toGame = new ConcurrentQueue<string>();
    /// <summary>
    /// Guards _lastJoined, which the joined and piece-changed handlers share.
    /// </summary>
    readonly object _lock = new object();

    public static bool Supported => true;

    public static void Init(string url)
    {
        // A second call does nothing, so the static members always refer to one instance.
        if (!Supported || _inst != null) return;
        var go = new GameObject("QuaneToNative");
        // Survives scene loads, so the live audio keeps playing across scenes.
        DontDestroyOnLoad(go);
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.spatialBlend = 0f;
        src.loop = true;
        _inst = go.AddComponent<QuaneToNative>();
        _inst.Open();
        src.Play();
    }

    void Open()
    {
        try
        {
            // The listener gets its own folder under the temporary cache.
            var mem = System.IO.Path.Combine(Application.temporaryCachePath, "quaneto");
            System.IO.Directory.CreateDirectory(mem);
            var server = RoomServer;
            // Without an override the built-in server is used and no custom HttpClient is passed.
            var room = new RoomListener(server ?? "https://rooms.sessionhost.example:9501", mem,
                server == null ? null : new System.Net.Http.HttpClient(new ToRoomServer(server)));

            room.Joined += j =>
            {
                try
                {
                    // The event payload is copied as raw JSON and tagged with type and op so
                    // Update can recognise it. A copy is kept for piece changes, and malformed
                    // payloads are dropped.
                    JObject m = JObject.Parse(j.GetRawText());
                    m["type"] = "lc-geo"; m["op"] = "joined";
                    lock (_lock) _lastJoined = m;
                    _toGame.Enqueue(m.ToString(Formatting.None));
                }
                catch { }
            };
            room.PieceChanged += (title, composer) =>
            {
                JObject m;
                // Resends the last joined message with the piece added, cloned so the stored copy
                // stays unchanged; before any join a bare joined message is used. Because it
                // carries op joined, Update also counts it as a join.
                lock (_lock) m = _lastJoined != null ? (JObject)_lastJoined.DeepClone()
                    : new JObject { ["type"] = "lc-geo", ["op"] = "joined" };
                m["piece"] = new JObject { ["title"] = title, ["composer"] = composer };
                _toGame.Enqueue(m.ToString(Formatting.None));
            };
            room.Error += msg => _toGame.Enqueue(new JObject
                { ["op"] = "error", ["error"] = msg }.ToString(Formatting.None));

            // Prepared at Unity's output rate so the rendered frames match the buffers passed to
            // OnAudioFilterRead.
            room.Prepare(AudioSettings.outputSampleRate);
            room.Start();
            _room = room;
            // Starts the 60-second join watchdog that Update checks.
            _joined = false; _joinBy = Time.realtimeSinceStartup + 60f;
            _toGame.Enqueue("{\"type\":\"lc-geo\",\"op\":\"ready\"}");
        }
        catch (Exception e)
        {
            Debug.LogWarning("QuaneTo: " + e.Message);
            // A failed start leaves _room null; with _retryAt at zero, Update schedules no retry.
            _toGame.Enqueue("{\"op\":\"error\",\"error\":\"start\"}");
        }
    }

    /// Lokal rumsserver: starta spelet med -hhroom http://127.0.0.1:5080/ eller skriv
    /// adressen (bara adressen) i filen room-server.txt i Application.temporaryCachePath.
    /// Saknas båda används produktionsservern.
    static string RoomServer
    {
        get
        {
            var argv = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so the flag always has a following value.
            for (int i = 0; i < argv.Length - 1; i++)
                if (argv[i] == "-hhroom") return argv[i + 1];
            try
            {
                string f = System.IO.Path.Combine(Application.temporaryCachePath, "room-server.txt");
                if (System.IO.File.Exists(f))
                {
                    string u = System.IO.File.ReadAllText(f).Trim();
                    // An empty or whitespace-only file is ignored, and read errors fall through to
                    // null.
                    if (u.Length > 0) return u;
                }
            }
            catch { }
            return null;
        }
    }

    /// Biblioteket hämtar ljuden från sin egen adress; med en lokal rumsserver går
    /// hämtningarna dit i stället, med Host kvar.
    sealed class ToRoomServer : System.Net.Http.DelegatingHandler
    {
        readonly Uri _to;
        public ToRoomServer(string to) : base(new System.Net.Http.HttpClientHandler()) { _to = new Uri(to); }
        protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage m, System.Threading.CancellationToken ct)
        {
            // The original authority goes into Host before the URI is rewritten. Scheme, host and
            // port change while path and query stay, so a request for /a/b reaches the same path
            // on the room server.
            m.Headers.Host = m.RequestUri.Authority;
            m.RequestUri = new UriBuilder(m.RequestUri) { Scheme = _to.Scheme, Host = _to.Host, Port = _to.Port }.Uri;
            return base.SendAsync(m, ct);
        }
    }

    void Close()
    {
        // _room is cleared first so Post and the audio callback stop using the listener. Failures
        // are ignored so that both Leave and Dispose are attempted.
        var r = _room; _room = null;
        if (r != null)
        {
            try { r.Leave(); } catch { }
            try { r.Dispose(); } catch { }
        }
    }

    // ---- från spelet ----
    /// Spel-API:
    ///   ut {op:"ready"}
    ///      {op:"joined", piece:{title,composer}, …}
    ///      {op:"listening", on}
    ///      {op:"error", error}
    ///   in {op:"join", country, admin, county, lat, lon, tz, here}
    ///      {op:"sensor", here, speed, swim, creature, creatureSpeed, year, objects, kind, types, limit, …}
    ///      {op:"event", kind}
    ///      {op:"listen", on}  {op:"volume", volume}
    public static void Post(string json)
    {
        // Commands are dropped while no listener is open, such as between a timeout and its retry.
        var r = _inst?._room;
        if (r == null) return;
        try
        {
            var o = JObject.Parse(json);
            switch ((string)o["op"])
            {
                case "join":
                    // Missing fields fall back to defaults, while lat and lon stay null when
                    // absent.
                    r.Join((string)o["country"] ?? "SE", (string)o["admin"] ?? "",
                        (string)o["county"], D(o["lat"]), D(o["lon"]),
                        (string)o["tz"] ?? "Europe/Stockholm", (bool?)o["here"] ?? true);
                    break;
                case "sensor":
                    List<int> types = null;
                    // types is passed only when it is a JSON array, and is null otherwise.
                    if (o["types"] is JArray ta)
                    {
                        types = new List<int>();
                        foreach (var t in ta) types.Add((int)t);
                    }
                    // Pos drops negative values and, unless zero is allowed, zero.
                    r.Sensor((bool?)o["here"], D(o["speed"]),
                        (bool?)o["swim"], D(o["creature"]), D(o["creatureSpeed"]),
                        Pos(o["year"]), (int?)o["objects"], (int?)o["kind"], types,
                        Pos(o["limit"], true),
                        D(o["lat"]), D(o["lon"]),
                        Pos(o["objectDistance"], true), Pos(o["visited"], true),
                        Pos(o["guide"], true), Pos(o["popular"], true));
                    break;
                case "event":
                    r.Event((string)o["kind"] ?? "find");
                    break;
                case "listen":
                    { bool on = (bool?)o["on"] ?? false;
                      r.Listening = on;
                      // The listen state is echoed back to the game through the same queue.
                      _inst._toGame.Enqueue(new JObject { ["op"] = "listening", ["on"] = on }.ToString(Formatting.None)); }
                    break;
                case "volume":
                    // A missing volume sets full volume 1.0.
                    r.Volume = D(o["volume"]) ?? 1.0;
                    break;
            }
        }
        catch (Exception e) { Debug.LogWarning("QuaneTo: " + e.Message); }
    }

    /// <summary>
    /// Absent or JSON null tokens give null. Other tokens are converted to double, and a
    /// non-numeric one throws, which Post catches and logs.
    /// </summary>
    static double? D(JToken t) =>
        t != null && t.Type != JTokenType.Null ? (double?)(double)t : null;

    /// Bara positiva värden (noll tillåts med zeroOk), annars null.
    static double? Pos(JToken t, bool zeroOk = false)
    {
        var v = D(t);
        // Examples: -3 gives null; 0 gives null unless zeroOk is set; 5 gives 5.
        if (v.HasValue && !(v.Value < 0) && (zeroOk || v.Value != 0)) return v;
        return null;
    }

    void Update()
    {
        while (_toGame.TryDequeue(out var json))
        {
            // Messages are compact JSON, so the substring match finds any joined message. A match
            // ends the watchdog and resets the backoff.
            if (json.Contains("\"op\":\"joined\""))
            {
                _joined = true; _fails = 0;
            }
            // The director is looked up by name for each message; if it is absent, the message is
            // dropped.
            var go = GameObject.Find("MusicDirector");
            if (go != null) go.SendMessage("OnLc", json, SendMessageOptions.DontRequireReceiver);
        }

        float now = Time.realtimeSinceStartup;
        // Close sets _room to null, so this fires only once per attempt.
        if (_room != null && !_joined && now > _joinBy)
        {
            // Ingen `joined` i tid: stäng och försök igen med växande väntetid.
            Close();
            // Example: the first timeout waits 60 s, the second 120, the third 300, and every
            // later one 600.
            _retryAt = now + Backoff[Mathf.Min(_fails, Backoff.Length - 1)];
            _fails++;
            Debug.LogWarning("QuaneTo svarar inte – nytt försök om " + Mathf.RoundToInt(_retryAt - now) + " s");
            var go = GameObject.Find("MusicDirector");
            if (go != null) go.SendMessage("OnLc", "{\"op\":\"error\",\"error\":\"timeout\"}", SendMessageOptions.DontRequireReceiver);
        }
        if (_room == null && _retryAt > 0 && now > _retryAt)
        { _retryAt = 0; Open(); }
        if (_room != null && now > _nextLevelLog)
        {
            // Every 30 s the playing state, peak level and piece title are logged, and the peak
            // starts over.
            _nextLevelLog = now + 30;
            Debug.Log($"QuaneTo ljud: spelar={_room.Playing} topp={_peak:0.000} stycke={_room.PieceTitle}");
            _peak = 0f;
        }
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        // Runs on the audio thread. The local copy keeps one listener for the whole call even if
        // Close clears _room in the meantime.
        var r = _room;
        if (r == null || channels <= 0) return;
        // data is interleaved, so frames are its length divided by channels: 2048 floats in stereo
        // make 1024 frames.
        try { r.Render(data, data.Length / channels, channels); }
        catch { }
        float peak = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float a = Math.Abs(data[i]);
            if (a > peak) peak = a;
        }
        if (peak > _peak) _peak = peak;
    }

    void OnDestroy() { Close(); }
    /// <summary>
    /// Either hook may run first; the second Close finds _room null and does nothing.
    /// </summary>
    void OnApplicationQuit() { Close(); }
}
