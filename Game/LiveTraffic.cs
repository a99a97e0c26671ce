/*
 * Keeps three live sets of moving vehicles around the player (ships, aircraft and transit
 * vehicles), each fed by its own coroutine that polls a web service near the player's latitude and
 * longitude. Each response is parsed into Mover records through Upsert, and entries missing from
 * later responses are dropped by Prune after a grace period. Every frame, Update moves each record
 * along its velocity and fades out position jumps through its Error offset. It builds a figure
 * only once the vehicle comes within a display distance, and hides it again beyond that. Ship
 * sizes and names come from a second, per-vessel request queued the first time a vessel appears.
 * Nothing moves until Player is set, as Create does.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Figures;
using TelroRix.Shared.Geo;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// LIVE trafik runt spelaren: AIS-fartyg från Digitraffic, ADS-B-luftfarkoster från adsb.lol
/// (eller via air.php-proxyn) och kollektivtrafik via transit.php. Fartygstyp och mått hämtas
/// en gång per fartyg i bakgrunden; kollektivtrafiken följer gatunätet när en gata finns nära.
/// </summary>
public class LiveTraffic : MonoBehaviour
{
    public static LiveTraffic Instance { get; private set; }
    /// <summary>
    /// Sets the singleton on wake; if several components exist, the last one to wake is the one
    /// Instance holds.
    /// </summary>
    void Awake() => Instance = this;

    public int ShipCount => _ships.Count;
    public int PlaneCount => _planes.Count;
    /// <summary>Horisontellt avstånd (meter) till närmaste flygplan.</summary>
    public bool NearestPlane(Vector3 from, out float dist)
    {
        // With no planes, this returns false and dist stays at float.MaxValue.
        dist = float.MaxValue;
        bool any = false;
        foreach (var p in _planes.Values)
        {
            // Zeroing y measures only ground distance, so flight height does not count.
            var d = p.Pos - from; d.y = 0f;
            float s = d.magnitude;
            if (s < dist) { dist = s; any = true; }
        }
        return any;
    }

    public Transform Player;
    private const float ShipRadiusKm = 12f;
    /// <summary>
    /// Display distances in meters, compared against horizontal distance in Step; a vehicle farther
    /// away keeps moving but has no active figure.
    /// </summary>
    private const float ShowShipMeters = 3000f;
    private const float PlaneRadiusNm = 20f;
    private const float ShowPlaneMeters = 30000f;
    private const float ShipPoll = 20f;
    private const float PlanePoll = 30f;
    /// <summary>
    /// Caps on entries per set; Upsert ignores new ids once a cap is reached, while ids already
    /// present keep updating.
    /// </summary>
    private const int MaxShips = 40;
    private const int MaxPlanes = 12;
    private const string DigitrafficUser = "TelroRix Heritage Hunter/1.0 (telrorix.se)";
    private const int MaxTransit = 50;
    private const float ShowTransitMeters = 900f;

    private readonly Dictionary<string, Mover> _ships = new();
    private readonly Dictionary<string, Mover> _planes = new();
    private readonly Queue<string> _infoQueue = new();
    private readonly Dictionary<string, Mover> _transit = new();
    /// <summary>
    /// Static, so sizes and names fetched once per vessel id outlive any single instance; transit
    /// ferries also write here under their "t"-prefixed ids.
    /// </summary>
    private static readonly Dictionary<string, (float Length, float Width, int ShipType)> ShipInfo = new();
    private static readonly Dictionary<string, (string Name, string Destination)> ShipNames = new();
    /// <summary>
    /// Seconds of the current 429 backoff for aircraft requests; a successful request resets it to
    /// 0.
    /// </summary>
    private float _planeBackoff;
    /// <summary>
    /// Once set, every later aircraft request goes through the proxy for the rest of the
    /// component's life.
    /// </summary>
    private bool _planeProxy;
    private static Material _shadowMat;
    /// <summary>
    /// Directional light used for aircraft shadows, looked up lazily in PlaceShadow.
    /// </summary>
    private static Light _sun;

    public static LiveTraffic Create(Transform player)
    {
        var go = new GameObject("LiveTraffic");
        var lt = go.AddComponent<LiveTraffic>();
        lt.Player = player;
        return lt;
    }

    void Start()
    {
        // Four independent loops; each begins with its own delay, so the requests do not all fire
        // on the first frame.
        StartCoroutine(TransitLoop());
        StartCoroutine(ShipLoop());
        StartCoroutine(ShipInfoLoop());
        StartCoroutine(PlaneLoop());
    }

    IEnumerator TransitLoop()
    {
        yield return new WaitForSeconds(20);
        while (true)
        {
            var (lat, lon) = PlayerLatLon();
            // 60 s is used when the request fails with anything other than 400 or when parsing
            // throws; on success the wait comes from UpdateTransit.
            float wait = 60f;
            // Inv formats with a dot as the decimal separator, so the query does not depend on the
            // device's culture.
            using (var req = UnityWebRequest.Get(Net.TelroRix($"heritage-hunter-game/transit.php?lat={Inv(lat)}&lon={Inv(lon)}&r=2500")))
            {
                req.timeout = 40;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { wait = UpdateTransit(req.downloadHandler.text); }
                    catch (System.Exception e) { Debug.LogWarning($"Kollektivtrafik: {e.Message}"); }
                }
                else if (req.responseCode != 400) Debug.LogWarning($"Kollektivtrafik: {req.responseCode} {req.error}");
                else wait = 300f;   // 400 — kolla inte ofta
            }
            yield return new WaitForSeconds(wait);
        }
    }

    float UpdateTransit(string json)
    {
        var root = JObject.Parse(json);
        // If ok is not 1 or op is missing or null, the current transit set is left untouched and
        // the next poll waits 300 s.
        if (root["ok"]?.Value<int?>() != 1 || root["op"] == null || root["op"].Type == JTokenType.Null) return 300f;
        // next is read as seconds until the server's next data, defaulting to 60.
        float ahead = root["next"]?.Value<float?>() is { } n ? n : 60f;
        var frame = GameBootstrap.Frame;
        var seen = new HashSet<string>();
        // Each vehicle is a positional array: 0 latitude, 1 longitude, 2 course, 3 speed, 5 id and
        // 6 a distance in meters; index 4 is not read. The "t" prefix keeps these ids apart from
        // vessel ids in the shared ShipInfo table.
        foreach (JArray v in (JArray)root["v"] ?? new JArray())
        {
            string id = "t" + (string)v[5];
            var (lx, lz) = frame.ToLocal((double)v[0], (double)v[1]);
            float course = (float)v[2];
            float sog = (float)v[3];
            float meters = (float)v[6];
            if (sog <= 0) sog = 0f;
            // A negative course gives a zero direction vector, so the vehicle stands still and its
            // heading is stored as 0.
            var headingVec = course >= 0f ? Quaternion.Euler(0, course, 0) * Vector3.forward : Vector3.zero;
            var pos = new Vector3((float)lx, 0, (float)lz);
            // Pushes the position ahead along its course by speed × min(meters, 600) × 0.6; for
            // example, speed 5 with meters 200 gives 5 × 200 × 0.6 = 600 units ahead.
            pos += headingVec * sog * Mathf.Min(meters, 600f) * 0.6f;
            Upsert(_transit, id, pos, headingVec * sog, course >= 0f ? course : 0f, 0, MaxTransit);
            seen.Add(id);
        }
        // Vehicles missing from this response stay for PlanePoll seconds after their last
        // sighting.
        Prune(_transit, seen, PlanePoll);
        // Adds 5 s and keeps the result within 60–600; next 20 gives 60, next 100 gives 105 and
        // next 900 gives 600.
        return Mathf.Clamp(ahead + 5f, 60f, 600);
    }

    /// <summary>Förankrar ett fordon på närmaste gata inom 18 m och låter det följa gatans riktning.</summary>
    static void FollowStreet(Mover m, float dt)
    {
        // Speed is kept, so snapping changes only the direction of travel, never how fast the
        // vehicle goes.
        float speed = m.Vel.magnitude;
        if (speed < 0.2f) return;                    // stillastående fordon följer ingen gata
        // Any hit sets Type to 0, whatever it was before; with no street within 18 m, only Type 0
        // turns into 2, and other types keep their value.
        if (RoadGraph.SnapToStreet(m.Pos, 18f, out var p, out var dir))
        {
            if (Vector3.Dot(dir, m.Vel) < 0) dir = -dir;   // fortsätt åt samma håll som det redan rörde sig
            // Turns toward the street direction and pulls toward the snapped point at rates scaled
            // by dt; at 60 fps that is about 5 % of the turn and 2.5 % of the gap per frame.
            m.Vel = Vector3.Slerp(m.Vel.normalized, dir, Mathf.Clamp01(dt * 3f)) * speed;
            m.Pos = Vector3.Lerp(m.Pos, new Vector3(p.x, 0, p.z), Mathf.Clamp01(dt * 1.5f));
            m.Heading = Quaternion.LookRotation(m.Vel).eulerAngles.y;
            m.Type = 0;
        }
        else if (m.Type == 0)
        {
            m.Type = 2;                               // ingen gata i närheten
        }
    }

    (double lat, double lon) PlayerLatLon()
    {
        // Without a player, positions are taken from the local origin.
        var p = Player != null ? Player.position : Vector3.zero;
        return GameBootstrap.Frame.ToLatLon(p.x, p.z);
    }
    static string Inv(double v) => v.ToString("0.0000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Decompresses the body itself when it begins with the gzip magic bytes; otherwise the
    /// handler's own text is returned.
    /// </summary>
    static string Text(UnityWebRequest req)
    {
        var raw = req.downloadHandler.data;
        if (raw != null && raw.Length > 2 && raw[0] == 0x1f && raw[1] == 0x8b)
            using (var g = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress))
            using (var r = new System.IO.StreamReader(g, System.Text.Encoding.UTF8)) return r.ReadToEnd();
        return req.downloadHandler.text;
    }

    // ---------------- AIS från Digitraffic ----------------
    IEnumerator ShipLoop()
    {
        yield return new WaitForSeconds(15);
        while (true)
        {
            var (lat, lon) = PlayerLatLon();
            // Queries vessel locations around the player's position.
            using (var req = UnityWebRequest.Get(
                "https://meri.digitraffic.fi/api/ais/v1/locations" +
                "?latitude=" + Inv(lat) + "&longitude=" + Inv(lon) + "&radius=" + MaxPlanes))
            {
                // The Digitraffic-User header identifies this client on every request to the
                // service.
                req.SetRequestHeader("Digitraffic-User", DigitrafficUser);
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { UpdateShips(Text(req)); }
                    catch (System.Exception e) { Debug.LogWarning($"Fartyg: {e.Message}"); }
                }
                else Debug.LogWarning($"Fartyg: {req.responseCode} {req.error}");
            }
            // Ships are polled every 20 s whether the last request succeeded or not.
            yield return new WaitForSeconds(20);
        }
    }

    void UpdateShips(string json)
    {
        var root = JObject.Parse(json);
        var frame = GameBootstrap.Frame;
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var seen = new HashSet<string>();
        var features = (JArray)root["features"] ?? new JArray();
        foreach (var f in features)
        {
            var props = f["properties"];
            if (props == null) continue;
            // A missing timestamp becomes 0, which always fails the 15-minute age check below.
            long ts = props["timestampExternal"]?.Value<long?>() ?? 0;
            if (now - ts > 15 * 60 * 1000) continue;   // äldre än 15 min
            var coords = (JArray)f["geometry"]?["coordinates"];
            if (coords == null || coords.Count < 2) continue;
            string id = (string)props["mmsi"];
            var (lx, lz) = frame.ToLocal((double)coords[1], (double)coords[0]);   // [lon, lat]
            float sog = props["sog"]?.Value<float?>() ?? 0;                       // knop
            if (sog > 60) continue;                                               // AIS-stök
            float cog = props["cog"]?.Value<float?>() ?? 0;
            // Heading values of 360 or more are not valid angles, so the course over ground is
            // used in their place.
            float heading = props["heading"]?.Value<float?>() is { } h && h < 360 ? h : cog;
            // Under 0.3 knots counts as stationary; 0.5144 converts knots to m/s, so 10 kn becomes
            // 5.144 m/s.
            var vel = sog > 0.3f ? Quaternion.Euler(0, cog, 0) * Vector3.forward * (sog * 0.5144f) : Vector3.zero;
            float age = (now - ts) / 1000f;                // extrapolera till nu
            // Moves the report forward to now; a fix 60 s old at 5 m/s lands 300 m farther along
            // the course.
            var pos = new Vector3((float)lx, 0, (float)lz) + vel * age;
            Upsert(_ships, id, pos, vel, heading, 0f, MaxShips);
            seen.Add(id);
            // längd och mått hämtas en gång per fartyg
            if (!ShipInfo.ContainsKey(id) && !_infoQueue.Contains(id)) _infoQueue.Enqueue(id);
        }
        // Ships missing from a response survive 120 s after their last sighting.
        Prune(_ships, seen, 120f);
    }

    IEnumerator ShipInfoLoop()
    {
        while (true)
        {
            // When the queue is empty it checks again every 2 s.
            if (_infoQueue.Count == 0) { yield return new WaitForSeconds(2); continue; }
            string id = _infoQueue.Dequeue();
            // Ids whose ship was pruned meanwhile are skipped without waiting, so stale entries
            // drain at once.
            if (!_ships.ContainsKey(id)) continue;
            if (ShipInfo.ContainsKey(id)) continue;
            using (var req = UnityWebRequest.Get("https://meri.digitraffic.fi/api/ais/v1/vessels/" + id))
            {
                req.SetRequestHeader("Digitraffic-User", DigitrafficUser);
                req.timeout = 20;
                yield return req.SendWebRequest();
                // standard: 20 × 6 m, okänd typ
                float length = 20f, width = 6f; int shipType = 0;
                // A failed request or a failed parse still stores the defaults below, so each
                // vessel is requested at most once.
                if (req.result == UnityWebRequest.Result.Success)
                    try
                    {
                        var j = JObject.Parse(Text(req));
                        int a = j["referencePointA"]?.Value<int?>() ?? 0, b = j["referencePointB"]?.Value<int?>() ?? 0;
                        int c = j["referencePointC"]?.Value<int?>() ?? 0, d = j["referencePointD"]?.Value<int?>() ?? 0;
                        // Length is A+B and width C+D; sums outside 4–449 m or 2–69 m keep the 20
                        // × 6 m defaults.
                        if (a + b > 3 && a + b < 450) length = a + b;     // 0 eller skräp
                        if (c + d > 1 && c + d < 70) width = c + d;
                        shipType = j["shipType"]?.Value<int?>() ?? 0;
                        ShipNames[id] = ((j["name"]?.Value<string>() ?? "").Trim(), (j["destination"]?.Value<string>() ?? "").Trim());
                    }
                    catch { }
                ShipInfo[id] = (length, width, shipType);
                // redan ritad — byggs om med de nya måtten
                if (_ships.TryGetValue(id, out var m) && m.T != null) { Destroy(m.T.gameObject); m.T = null; m.Built = false; }
            }
            yield return new WaitForSeconds(2);
        }
    }

    // ---------------- ADS-B från adsb.lol ----------------
    IEnumerator PlaneLoop()
    {
        yield return new WaitForSeconds(18);
        while (true)
        {
            var (lat, lon) = PlayerLatLon();
            // webbversionen och proxyläget går via air.php
            string url = Net.IsWeb || _planeProxy
                ? Net.TelroRix($"heritage-hunter-game/air.php?lat={Inv(lat)}&lon={Inv(lon)}")
                : $"https://api.adsb.lol/v2/point/{Inv(lat)}/{Inv(lon)}/{(int)PlaneRadiusNm}";
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { UpdatePlanes(req.downloadHandler.text); }
                    catch (System.Exception e) { Debug.LogWarning($"Flyg: {e.Message}"); }
                }
                else Debug.LogWarning($"Flyg: {req.responseCode} {req.error}");
                // The first 429 from the direct service switches to the proxy for good, and the
                // next attempt comes after only 5 s.
                if (req.responseCode == 429 && !_planeProxy && !Net.IsWeb)
                {
                    // 429 direkt från adsb.lol: byt till proxyn
                    _planeProxy = true;
                    yield return new WaitForSeconds(5);
                    continue;
                }
                // 429 även via proxyn: backoff 60→180→420→900 s
                if (req.responseCode == 429)
                {
                    // Doubles the backoff and adds 60, with a cap of 900.
                    _planeBackoff = Mathf.Min(_planeBackoff * 2f + 60f, 900f);
                    yield return new WaitForSeconds(_planeBackoff);
                    continue;
                }
                // Only a success clears the backoff; other errors keep it and wait the normal
                // PlanePoll.
                if (req.result == UnityWebRequest.Result.Success) _planeBackoff = 0f;
            }
            yield return new WaitForSeconds(PlanePoll);
        }
    }

    void UpdatePlanes(string json)
    {
        var root = JObject.Parse(json);
        var frame = GameBootstrap.Frame;
        var seen = new HashSet<string>();
        var ac = (JArray)root["ac"] ?? new JArray();
        foreach (var a in ac)
        {
            if (a["lat"] == null || a["lon"] == null) continue;
            var alt = a["alt_baro"];
            // A string alt_baro means the aircraft is reported on the ground.
            if (alt != null && alt.Type == JTokenType.String) continue;   // "ground"
            // Geometric altitude is preferred over barometric, in feet.
            float altf = a["alt_geom"]?.Value<float?>() ?? a["alt_baro"]?.Value<float?>() ?? 0;
            if (altf < 300f) continue;                                    // på eller nära marken
            string id = (string)a["hex"];
            var (lx, lz) = frame.ToLocal((double)a["lat"], (double)a["lon"]);
            float kt = a["gs"]?.Value<float?>() ?? 0;
            float track = a["track"]?.Value<float?>() ?? a["true_heading"]?.Value<float?>() ?? 0;
            // seen_pos is how many seconds old the position is; the aircraft is moved forward by
            // that time at its current velocity.
            float seenPos = a["seen_pos"]?.Value<float?>() ?? 0;
            var vel = Quaternion.Euler(0, track, 0) * Vector3.forward * (kt * 0.5144f);
            // Square root compresses altitude into scene height: 10 000 ft gives 110 + 100 × 3 =
            // 410, and 36 000 ft gives about 679.
            float y = 110f + Mathf.Sqrt(altf) * 3f;
            var pos = new Vector3((float)lx, y, (float)lz) + vel * seenPos;
            Upsert(_planes, id, pos, vel, track, y, MaxPlanes);
            // TryGetValue is needed because Upsert may have refused a new aircraft at the
            // MaxPlanes cap.
            if (_planes.TryGetValue(id, out var m))
            {
                // Type 1 marks aircraft above 24 000 ft.
                m.Type = altf > 24000 ? 1 : 0;
                m.Call = ((string)a["flight"] ?? "").Trim();
                m.Model = ((string)a["t"] ?? "").Trim();
                m.AltFt = (int)altf;
                // kategori A3–A6 = stora plan; utan kategori räknas högt flygande som stora
                string category = (string)a["category"] ?? "";
                // && binds tighter than ||, so an empty category counts as big only above 15 000
                // ft.
                m.Big = category == "A3" || category == "A4" || category == "A5" || category == "A6" ||
                        category == ""   && altf > 15000;
            }
            seen.Add(id);
        }
        // Aircraft missing from a response survive 40 s.
        Prune(_planes, seen, 40f);
    }

    void Upsert(Dictionary<string, Mover> set, string id, Vector3 pos, Vector3 vel, float heading, float y, int max)
    {
        if (!set.TryGetValue(id, out var m))
        {
            // At the cap, a new id is dropped without notice and is offered again on the next
            // poll.
            if (set.Count >= max) return;
            m = new Mover { Id = id, Pos = pos };
            set[id] = m;
        }
        else m.Error += m.Pos - pos;   // hoppet mot den nya positionen jämnas ut i Step
        m.Pos = pos; m.Vel = vel; m.Heading = heading; m.Y = y; m.SeenAt = Time.time;
    }

    void Prune(Dictionary<string, Mover> set, HashSet<string> seen, float keepSeconds)
    {
        var drop = new List<string>();
        foreach (var kv in set)
            if (!seen.Contains(kv.Key) && Time.time - kv.Value.SeenAt > keepSeconds) drop.Add(kv.Key);
        foreach (var k in drop)
        {
            if (set[k].T != null) Destroy(set[k].T.gameObject);
            if (set[k].Shadow != null) Destroy(set[k].Shadow.gameObject);
            set.Remove(k);
        }
    }

    /// <summary>Närmaste farkost: position och en informationsrad.</summary>
    public bool NearestPlane(Vector3 from, out Vector3 pos, out string info) => Nearest(_planes, from, out pos, out info);
    public bool NearestShip(Vector3 from, out Vector3 pos, out string info) => Nearest(_ships, from, out pos, out info);
    /// <summary>Antal flygplan som just nu syns i någon kamera.</summary>
    public int VisiblePlanes { get { int n = 0; foreach (var p in _planes.Values) if (p.T != null && p.T.gameObject.activeInHierarchy) foreach (var r in p.T.GetComponentsInChildren<MeshRenderer>()) if (r.isVisible) { n++; break; } return n; } }
    public int TransitCount => _transit.Count;
    public bool NearestTransit(Vector3 from, out Vector3 pos, out string info) => Nearest(_transit, from, out pos, out info, moving: true);

    /// <summary>Färdriktningen för kollektivtrafikfordonet närmast en punkt.</summary>
    public Vector3 TransitDirection(Vector3 near)
    {
        Mover best = null; float bd = float.MaxValue;
        foreach (var m in _transit.Values)
        {
            float d = (m.Pos + m.Error - near).sqrMagnitude;
            if (d < bd) { bd = d; best = m; }
        }
        // Falls back to world forward when there is no transit vehicle or the nearest one moves
        // slower than 0.1 m/s.
        return best != null && best.Vel.sqrMagnitude > 0.01f ? best.Vel.normalized : Vector3.forward;
    }
    bool Nearest(Dictionary<string, Mover> set, Vector3 from, out Vector3 pos, out string info, bool moving = false)
    {
        pos = default; info = null;
        float bd = float.MaxValue;
        foreach (var m in set.Values)
        {
            // With moving set, vehicles under 2 m/s are ignored.
            if (moving && m.Vel.magnitude < 2f) continue;
            var d = (m.Pos - from).sqrMagnitude;
            if (d < bd)
            {
                // The match is picked by raw Pos, while the reported position includes Error, the
                // same point that is drawn.
                bd = d; pos = m.Pos + m.Error;
                // The info line holds id, Type, known size and ship type (or "?") and speed in
                // m/s.
                info = $"{m.Id} typ{m.Type} {(ShipInfo.TryGetValue(m.Id, out var si) ? $"{si.Length}x{si.Width} typ {si.ShipType}" : "?")} {m.Vel.magnitude:0.0} m/s";
            }
        }
        return info != null;
    }

    void Update()
    {
        // Without a player nothing moves, and no figures are built or placed.
        if (Player == null) return;
        float dt = Time.deltaTime;
        // kollektivtrafiken förankras på gatan innan den flyttas
        foreach (var m in _transit.Values) FollowStreet(m, dt);
        // Transit passes ship: true so its figures sit on the ground instead of the compressed
        // sky.
        Step(_transit, dt, ShowTransitMeters, ship: true, transit: true);
        Step(_ships, dt, ShowShipMeters, ship: true);
        Step(_planes, dt, ShowPlaneMeters, ship: false);
    }

    /// <summary>Närmaste flygplan inom gränsen, med anropssignal, modell och höjd.</summary>
    public bool NearestPlane(Vector3 from, float maxDist, out string id, out string call, out string model, out int altFt, out float dist)
    {
        // dist starts at maxDist, so only aircraft closer than that limit can be returned.
        id = call = model = null; altFt = 0; dist = maxDist;
        foreach (var m in _planes.Values)
        {
            var d = m.Pos + m.Error - from; d.y = 0;
            var s = d.magnitude;
            if (s < dist) { dist = s; id = m.Id; call = m.Call; model = m.Model; altFt = m.AltFt; }
        }
        return id != null;
    }

    /// <summary>Flygplanets hastighet och dess ritade objekt.</summary>
    public bool PlaneInfo(string id, out Vector3 vel, out Transform drawn)
    {
        vel = Vector3.zero; drawn = null;
        if (id == null || !_planes.TryGetValue(id, out var m)) return false;
        vel = m.Vel; drawn = m.T;
        return true;
    }
    /// <summary>Flygplanets senaste utjämnade position.</summary>
    public bool PlanePos(string id, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (id == null || !_planes.TryGetValue(id, out var m)) return false;
        pos = m.Pos + m.Error;
        return true;
    }

    /// <summary>Trycker ihop avstånd bortom 250 m så att avlägsna plan syns på himlen nära spelaren.</summary>
    static Vector3 SkyPos(Vector3 real, Vector3 player, float y)
    {
        var d = real - player; d.y = 0;
        float s = d.magnitude;
        // Distances up to 250 m are kept; beyond that they grow with the square root. 10 250 m
        // becomes 250 + 100 × 8 = 1050, and 30 000 m becomes about 1630.
        float x = s < 250 ? s : 250 + Mathf.Sqrt(s - 250) * 8;
        var o = player + (s > 0.01f ? d / s * x : Vector3.zero);
        return new Vector3(o.x, y, o.z);
    }

    void Step(Dictionary<string, Mover> set, float dt, float show, bool ship, bool transit = false)
    {
        Vector3 player = Player.position;
        foreach (var m in set.Values)
        {
            m.Pos += m.Vel * dt;
            // Error shrinks by the larger of 2 and half its length per second, so a 10 m offset
            // starts closing at 5 m/s and a small one at 2 m/s.
            m.Error = Vector3.MoveTowards(m.Error, Vector3.zero, Mathf.Max(2f, m.Error.magnitude * 0.5f) * dt);
            var pos = m.Pos + m.Error;
            var delta = pos - player; delta.y = 0;
            bool near = delta.sqrMagnitude < show * show;
            // When AmbientLife.Era has changed since the figure was built, the figure and its
            // shadow are torn down so the next step builds them for the new era.
            if (near && m.Built && m.BuiltEra != AmbientLife.Era)   // ny era: bygg om
            {
                if (m.T != null) Destroy(m.T.gameObject);
                if (m.Shadow != null) Destroy(m.Shadow.gameObject);
                m.T = null; m.Shadow = null; m.Built = false;
            }
            if (near && !m.Built)
            {
                m.T = transit ? BuildTransit(m) : ship ? BuildShip(m) : BuildPlane(m);
                m.Built = true; m.BuiltEra = AmbientLife.Era;
            }
            if (m.T == null) continue;
            // Figures are switched on and off rather than destroyed, so coming back into range
            // costs no rebuild.
            if (m.T.gameObject.activeSelf != near) m.T.gameObject.SetActive(near);
            if (!near && m.Shadow != null && m.Shadow.gameObject.activeSelf) m.Shadow.gameObject.SetActive(false);
            if (!near) continue;
            // Ships and transit sit at y 0; aircraft are drawn at their compressed sky position,
            // at their Y height.
            m.T.position = ship ? new Vector3(pos.x, 0, pos.z) : SkyPos(pos, player, m.Y);
            if (m.Shadow != null) PlaceShadow(m);
            // visa fartygets namn när det kommer nära
            if (ship && !transit && !m.Greeted && delta.sqrMagnitude < 150f * 150f) Greet(m);
            var target = Quaternion.Euler(0, m.Heading, 0);
            // Turns at most 120°/s for transit and 20°/s for ships and aircraft.
            m.T.rotation = Quaternion.RotateTowards(m.T.rotation, target, (transit ? 120f : 20f) * dt);
        }
    }

    /// <summary>
    /// Builds a standalone figure for given sizes and type, registering them in ShipInfo under a
    /// test id first.
    /// </summary>
    public Transform TestShip(float len, float wid, int type)
    {
        string id = "test" + len + "_" + type;
        ShipInfo[id] = (len, wid, type);
        return BuildShip(new Mover { Id = id });
    }
    /// <summary>
    /// The mover is placed far below the scene, away from the water surface the raycast in
    /// BuildTransit looks for.
    /// </summary>
    public Transform TestTransit(bool rail) => BuildTransit(new Mover { Id = "testT" + rail, Type = rail ? 1 : 0, Pos = new Vector3(0, -500, 0) });
    public Transform TestAirship(bool big) => BuildPlane(new Mover { Id = "testA" + big, Big = big });

    /// <summary>Bygger fartygsfiguren efter kända mått och typ (standard 20 × 6 m).</summary>
    Transform BuildShip(Mover m)
    {
        float len = 20, wid = 6;
        int type = 0;
        if (ShipInfo.TryGetValue(m.Id, out var si)) { len = si.Length; wid = si.Width; type = si.ShipType; }
        // Unknown vessels fall back to 20 × 6 m and type 0.
        var go = FigureBuilder.Build(VehicleFigures.Ship(AmbientLife.Era, len, wid, type), transform, true, PlaceMarker.WorldOnlyLayer).Root;
        go.name = "Ship " + m.Id;
        go.rotation = Quaternion.Euler(0, m.Heading, 0);
        return go;
    }

    /// <summary>Bygger ett kollektivtrafikfordon; utanför gatunätet och över vatten blir det en färja.</summary>
    Transform BuildTransit(Mover m)
    {
        bool onWater = Physics.Raycast(m.Pos + Vector3.up * 5, Vector3.down, 10f, 1 << 27, QueryTriggerInteraction.Ignore);   // vattenytan
        // Only vehicles off the street grid (Type not 0) over water become a ferry, drawn as a
        // ship with fixed 24 × 6 m dimensions written into ShipInfo.
        if (m.Type != 0 & onWater)
        {
            var ferry = new Mover { Id = m.Id, Heading = m.Heading };
            ShipInfo[m.Id] = (24f, 6f, 60);
            return BuildShip(ferry);
        }
        // The figure variant depends only on whether Type is nonzero.
        var go = FigureBuilder.Build(VehicleFigures.Transit(AmbientLife.Era, m.Type != 0), transform, true, PlaceMarker.WorldOnlyLayer).Root;
        go.name = "Transit " + m.Id;
        go.rotation = Quaternion.Euler(0, m.Heading, 0);
        return go;
    }

    /// <summary>Bygger luftfarkosten och en platt skugga som läggs på marken i solens riktning.</summary>
    Transform BuildPlane(Mover m)
    {
        // One shared shadow material is created lazily and reused by every aircraft.
        if (_shadowMat == null) _shadowMat = Look.Transparent(new Color(0, 0, 0, 0.22f));
        var go = FigureBuilder.Build(VehicleFigures.Airship(AmbientLife.Era, m.Big, out float len, out float wid), transform, true, PlaceMarker.WorldOnlyLayer).Root;
        go.name = "Luftfarkost " + m.Id;
        go.rotation = Quaternion.Euler(0, m.Heading, 0);
        var sh = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        // The collider is removed so the flat shadow disc takes no part in physics.
        Destroy(sh.GetComponent<Collider>());
        sh.layer = PlaceMarker.WorldOnlyLayer;
        sh.transform.SetParent(transform, false);
        // Scaled to the footprint that VehicleFigures.Airship reports for the figure it built.
        sh.transform.localScale = new Vector3(wid, 0.02f, len);
        var mr = sh.GetComponent<MeshRenderer>();
        mr.sharedMaterial = _shadowMat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        m.Shadow = sh.transform;
        return go;
    }

    /// <summary>Kastar fordonets skugga på marken i solens riktning; solen räknas aldrig lägre än en viss vinkel
    /// och skuggan döljs när solen är svag.</summary>
    void PlaceShadow(Mover m)
    {
        if (_sun == null)
        {
            _sun = RenderSettings.sun;
            if (_sun == null)
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { _sun = l; break; }
        }
        var p = m.T.position;
        var s = _sun != null ? _sun.transform.forward : Vector3.down;
        // Clamps the sun so its ray falls at least 0.15 downward, which keeps the projection below
        // from dividing by near zero.
        if (s.y > -0.15f) s = new Vector3(s.x, -0.15f, s.z).normalized;
        // Follows the sun ray from the aircraft down to y 0. At height 410 with s.y −0.15, the ray
        // runs about 2733 units, more than 2500, so the next line puts the shadow straight below
        // instead.
        var foot = p + s * (p.y / -s.y);
        if ((foot - p).sqrMagnitude > 2500f * 2500f) foot = new Vector3(p.x, 0, p.z);   // aldrig kilometerlånga skuggor
        m.Shadow.position = new Vector3(foot.x, 0.08f, foot.z);
        m.Shadow.rotation = Quaternion.Euler(0, m.T.eulerAngles.y, 0);
        // The shadow is hidden when the figure is inactive or the sun's intensity is at or below
        // 0.1.
        bool show = m.T.gameObject.activeSelf && (_sun == null || _sun.intensity > 0.1f);
        if (m.Shadow.gameObject.activeSelf != show) m.Shadow.gameObject.SetActive(show);
    }

    /// <summary>Visar fartygets namn och destination när det kommer nära spelaren.</summary>
    void Greet(Mover m)
    {
        // Greeted is set before the lookup, so a vessel whose name arrives later is never
        // announced.
        m.Greeted = true;
        if (!ShipNames.TryGetValue(m.Id, out var ni) || string.IsNullOrEmpty(ni.Name)) return;
        FindFirstObjectByType<Hud>()?.Toast(ni.Name + (string.IsNullOrEmpty(ni.Destination) ? "" : " → " + ni.Destination), 4f);
    }

    /// <summary>
    /// Mutable state for one tracked vehicle, shared by the network updates and the per-frame
    /// steps. Type means different things per set: for transit 0 is on a street and 2 is off it,
    /// and for aircraft 1 is high altitude.
    /// </summary>
    class Mover
    {
        public string Id;
        public Transform T;     // ritad figur
        public Vector3 Pos, Vel = Vector3.zero;
        public float Heading;
        public float Y;         // flygnivån i spelets skala
        public float SeenAt;
        public Vector3 Error = Vector3.zero;   // skillnad mot förra positionen som jämnas ut gradvis
        public Transform Shadow;
        public float Length = 20f, Width = 6f;
        public bool Big;
        public bool Greeted;
        /// <summary>
        /// Era the figure was built for, compared against AmbientLife.Era in Step.
        /// </summary>
        public int BuiltEra;
        public int Type;
        /// <summary>
        /// Set when a build was attempted near the player; clearing it together with T forces a
        /// rebuild.
        /// </summary>
        public bool Built;
        public string Call, Model;
        public int AltFt;
    }
}
