/*
 * Spawns collectible finds for each map tile from server JSON, animates them every frame, collects
 * them when the player walks close, and uploads the collected ids in batches. Create sets the
 * static Instance. Load waits for that Instance, for places to finish loading and for a startup
 * delay, then runs one tile fetch at a time; FetchTile retries on overload codes and Add turns
 * each entry into a Find with a coin under the tile. Update spins the coins, pulls nearby ones
 * toward the player, sets the dowsing strength and calls Pick. Pick records the id in the static
 * TakenIds set, queues it for Send and flies the coin to the backpack. Wells, manholes and springs
 * become Portals instead of finds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using UnityEngine;

using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;

using TelroRix.Shared.Figures;

// Small finds in the world. The server delivers them per tile and keeps track of what the player has picked.
public class SmallFinds : MonoBehaviour
{
    /// <summary>
    /// Ids of collected finds, shared by all instances. LoadMine fills it from the server and Pick
    /// adds local picks; Add, Collect and HideTaken consult it so a find is not shown twice.
    /// </summary>
    static readonly HashSet<string> TakenIds = new HashSet<string>();
    /// <summary>
    /// Server count of stored finds; Send raises it by the number the server reports as stored.
    /// </summary>
    public static int Total;
    public static bool TotalLoaded;
    /// <summary>
    /// Points shown for each pick. It starts at 1 until LoadMine replaces it, and FlyToPack
    /// receives it only for picks that are queued for upload.
    /// </summary>
    static int _points = 1;
    public static bool TestNoSend;        // test mode: nothing is sent to the server
    public Transform Player;
    public PlaceManager Places;
    public static SmallFinds Instance { get; private set; }
    /// <summary>
    /// Read from the rules on every access, with 6 as the default; MagnetRadius extends it by 5 m,
    /// so 11 m by default.
    /// </summary>
    static float PickRadius { get { return HhRules.Int("HH_FindPickRadius", 6); } }
    static float MagnetRadius { get { return PickRadius + 5f; } }
    /// <summary>
    /// With the default 25 and the flashlight on, this gives 25 × 1.6 = 40 m.
    /// </summary>
    static float DowseRadius { get { return HhRules.Int("HH_DowseRadius", 25) * (Flashlight.On ? 1.6f : 1f); } }
    static bool _mineLoaded;   // the player's already collected finds have been loaded
    const float NearPlaceMeters = 12f;   // no find is shown within 12 m of a place

    static Material _gold, _goldGlow, _stone, _green, _ghost;
    /// <summary>
    /// Realtime after which Update may start LoadMine again; Start sets the first try 12 s after
    /// startup.
    /// </summary>
    float _nextMine;
    /// <summary>
    /// Static, so only one tile fetch runs at a time across every Load coroutine.
    /// </summary>
    static bool _tileBusy;
    /// <summary>
    /// Load holds tile fetches back until this realtime, 8 s after Start.
    /// </summary>
    float _startAt;
    Avatar _avatar;

    /// <summary>
    /// One find. Coin is the spinning coin, and its parent is the spot that holds the model for the
    /// kind. Pick sets Coin to null, and Update then drops the entry.
    /// </summary>
    class Find
    {
        public string Id, Kind, Title, Sub;
        public int Year;
        public Vector3 Pos;
        public Transform Coin;
        public bool Taken;
        /// <summary>
        /// Random value from 0 to 10 that offsets each coin's spin and bob so coins do not move in
        /// step.
        /// </summary>
        public float Phase;
    }
    /// <summary>
    /// Update removes entries whose Coin is gone, either picked or destroyed together with an
    /// unloaded tile.
    /// </summary>
    readonly List<Find> _active = new List<Find>();
    /// <summary>
    /// Picked finds waiting for upload; Send takes up to 25 from the front.
    /// </summary>
    readonly List<Find> _queue = new List<Find>();
    readonly List<(Transform hole, string title, string sub)> _underSpots = new List<(Transform, string, string)>();
    /// <summary>
    /// Maps an under find's id to its optional sub label, which IsMidden reads.
    /// </summary>
    readonly Dictionary<string, string> _subs = new Dictionary<string, string>();
    readonly List<Portal> _portals = new List<Portal>();
    public struct Portal { public Vector3 Pos; public string Kind, Id; public bool Old; public Transform Holder; }
    public List<Portal> Portals
    {
        // Drops portals whose holder was destroyed with its tile, then returns the live internal
        // list rather than a copy.
        get { _portals.RemoveAll(p => p.Holder == null); return _portals; }
    }
    public List<(Transform hole, string title, string sub)> UnderSpots
    {
        // Prunes spots destroyed with their tile before returning the internal list.
        get { _underSpots.RemoveAll(u => u.hole == null); return _underSpots; }
    }
    float _nextSend;
    bool _sending;

    /// <summary>
    /// Builds the component on a new object and publishes it as Instance, which Load waits for.
    /// </summary>
    public static SmallFinds Create(Transform player, PlaceManager places)
    {
        var go = new GameObject("SmallFinds");
        var sf = go.AddComponent<SmallFinds>();
        sf.Player = player;
        sf.Places = places;
        Instance = sf;
        return sf;
    }

    void Start()
    {
        _nextMine = Time.realtimeSinceStartup + 12f;
        _startAt = Time.realtimeSinceStartup + 8f;
    }

    /// <summary>
    /// Needs a login. On ok == 1 it reads points, total and taken ids. A parse exception is
    /// swallowed, so _mineLoaded stays false and Update retries 30 s later.
    /// </summary>
    public static IEnumerator LoadMine()
    {
        if (!Session.LoggedIn) yield break;
        using (var www = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/smallfinds.php?mine=1")))
        {
            www.timeout = 30;
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) yield break;
            try
            {
                var o = JObject.Parse(www.downloadHandler.text);
                if ((int?)o["ok"] != 1) yield break;
                if (o["pts"] != null) _points = Mathf.Max(0, (int)o["pts"]);
                // pts_online overrides pts: 2.4 gives 2, 0.3 is raised to 1, and 0 or below gives
                // 0.
                if (o["pts_online"] != null) { float pt = (float)o["pts_online"]; _points = pt > 0 ? Mathf.Max(1, Mathf.RoundToInt(pt)) : 0; }
                if (o["total"] != null) { Total = (int)o["total"]; TotalLoaded = true; }
                // A missing ids field acts as an empty array.
                foreach (var id in (JArray)o["ids"] ?? new JArray()) TakenIds.Add((string)id);
                _mineLoaded = true;
            }
            catch { }
        }
        // Reached after a parse or after a swallowed exception, but not after a failed request or
        // ok != 1.
        Instance?.HideTaken();
    }
    /// <summary>
    /// Destroys the coins of active finds that are now known to be taken; Update removes those
    /// entries on the next frame.
    /// </summary>
    void HideTaken()
    {
        foreach (var f in _active) if (!f.Taken && TakenIds.Contains(f.Id))
            {
                f.Taken = true;
                if (f.Coin != null) Destroy(f.Coin.gameObject);
            }
    }

    /// <summary>
    /// Polls up to 60 times every 0.5 s (30 s) for Instance, then waits for places and the start
    /// delay, then waits for the busy flag. It gives up if the tile is destroyed while waiting.
    /// </summary>
    public static IEnumerator Load(int x, int y, GameObject tile)
    {
        for (float waited = 0; Instance == null && waited < 30f; waited += 0.5f)
            yield return new WaitForSeconds(0.5f);
        if (Instance == null) yield break;
        // When Places is null this wait is skipped.
        while (Instance != null && Instance.Places != null && (Instance.Places.Loading || Time.realtimeSinceStartup < Instance._startAt))
            yield return new WaitForSeconds(1f);
        while (_tileBusy)
        {
            if (tile == null) yield break;
            yield return new WaitForSeconds(0.5f);
        }
        if (tile == null) yield break;
        if (Instance == null) yield break;
        _tileBusy = true;
        // finally clears the flag when FetchTile finishes or throws, so later tiles are not
        // blocked.
        try { yield return Instance.FetchTile(x, y, tile); }
        finally { _tileBusy = false; }
    }

    /// <summary>
    /// Up to eight requests. A success only counts if the body starts with '{'. A successful
    /// non-JSON reply has code 200, which is not a retry code, so it is logged and abandoned.
    /// </summary>
    IEnumerator FetchTile(int x, int y, GameObject tile)
    {
        // long timeout, because the server builds the tile on the first request;
        // on 503/429/502/504 we wait and retry, at most eight times
        string body = null;
        for (int attempt = 0; attempt < 8 && body == null; attempt++)
        {
            if (tile == null) yield break;
            using (var www = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/smallfinds.php?under=1&x=" + x + "&y=" + y)))
            {
                www.timeout = 90;
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success && (www.downloadHandler.text ?? "").TrimStart().StartsWith("{"))
                {
                    body = www.downloadHandler.text;
                    break;
                }
                if (www.responseCode == 503 || www.responseCode == 429 || www.responseCode == 502
                    || www.responseCode == 504)
                    yield return new WaitForSeconds(8f + attempt * 8f + Random.Range(0f, 5f));
                else
                {
                    Debug.LogWarning("Småfynd " + x + "," + y + ": " + www.responseCode + " " + www.error);
                    yield break;
                }
            }
        }
        if (body == null) Debug.LogWarning("Småfynd " + x + "," + y + ": servern svarade inte");
        if (tile == null) yield break;
        if (body == null) yield break;
        Add(body, tile, x, y);
    }

    /// <summary>
    /// Each entry is an array of two coordinates, converted by frame.ToLocal to local x,z, followed
    /// by kind, title, year, id and an optional sub. The year becomes 0 unless it is an integer. A
    /// malformed entry is skipped by the inner catch.
    /// </summary>
    void Add(string text, GameObject tile, int x, int y)
    {
        JArray arr;
        try
        {
            var o = JObject.Parse(text);
            if ((int?)o["ok"] != 1) return;
            arr = (JArray)o["f"];
        }
        catch (System.Exception e) { Debug.LogWarning("Småfynd " + x + "," + y + ": " + e.Message); return; }
        if (arr == null || arr.Count == 0) return;
        EnsureMaterials();
        // All coins hang under the tile, so they disappear when the tile is destroyed.
        var holder = new GameObject("SmallFinds").transform;
        holder.SetParent(tile.transform, false);
        var frame = GameBootstrap.Frame;
        int made = 0;
        foreach (var t in arr)
        {
            try
            {
                var a = (JArray)t;
                var (lx, lz) = frame.ToLocal((double)a[0], (double)a[1]);
                var f = new Find
                {
                    Pos = new Vector3((float)lx, 0, (float)lz),
                    Kind = (string)a[2], Title = (string)a[3],
                    Year = a[4].Type == JTokenType.Integer ? (int)a[4] : 0,
                    Id = (string)a[5],
                    Phase = Random.value * 10f,
                    Sub = ((JArray)a).Count > 6 ? (string)a[6] : null
                };
                if (string.IsNullOrEmpty(f.Id)) continue;
                // Portals are built even for taken ids or ids near places.
                if (IsPortal(f.Kind)) { AddPortal(holder, f); continue; }
                if (TakenIds.Contains(f.Id) || NearPlace(f.Pos)) continue;
                // house: on the street outside the door, not in the middle of the building
                if (f.Kind == "house" && RoadGraph.SnapToStreet(f.Pos, 45f, out var on))
                {
                    var off = f.Pos - on; off.y = 0;
                    f.Pos = on + Vector3.ClampMagnitude(off * 0.3f, 3f);
                }
                f.Coin = BuildCoin(holder, f);
                if (f.Kind == "under")
                {
                    // Stores the spot, which is the coin's parent, so the whole under marker can
                    // be found.
                    _underSpots.Add((f.Coin.parent, f.Title ?? "", f.Id));
                    if (f.Sub != null) _subs[f.Id] = f.Sub;
                }
                _active.Add(f);
                made++;
            }
            catch { }
        }
        Debug.Log("Småfynd " + x + "," + y + ": " + made + " av " + arr.Count);
    }

    /// <summary>
    /// Compares flat squared distance with 12² = 144 against every place marker.
    /// </summary>
    bool NearPlace(Vector3 p)
    {
        if (Places == null) return false;
        foreach (var m in Places.Markers)
        {
            if (m == null) continue;
            var d = m.transform.position - p;
            d.y = 0;
            if (d.sqrMagnitude < NearPlaceMeters * NearPlaceMeters) return true;
        }
        return false;
    }

    // Years of the finds in the area
    public void YearsNear(Vector3 p, float r, List<int> into)
    {
        into.Clear();
        foreach (var f in _active)
            if (f.Year >= 800 && f.Year <= 2030)
            {
                var d = f.Pos - p; d.y = 0;
                if (d.sqrMagnitude < r * r) into.Add(f.Year);
            }
    }

    // How many are left to find
    public int ActiveCount
    {
        get
        {
            int n = 0;
            foreach (var f in _active) if (!f.Taken && f.Coin != null) n++;
            return n;
        }
    }

    // Nearest remaining find
    public bool Nearest(Vector3 from, out Vector3 pos, out string label)
    {
        pos = default; label = null;
        var min = float.MaxValue;
        foreach (var f in _active)
        {
            if (f.Taken || f.Coin == null) continue;
            var d = (f.Pos - from).sqrMagnitude;
            if (d >= min) continue;
            min = d; pos = f.Pos;
            label = f.Kind + " " + Label(f);
        }
        return label != null;
    }

    /// <summary>
    /// _gold serves as the created-once flag for the five materials.
    /// </summary>
    static void EnsureMaterials()
    {
        if (_gold != null) return;
        _gold = Look.Lit(Palette.Yellow, Palette.Yellow * 0.6f, 0.8f);
        _goldGlow = Look.Glow(Palette.YellowLight, 1.6f);
        _stone = Look.Solid(Palette.Hex("8C8577"), 0.15f, 0f);
        _green = Look.Lit(Palette.Green, Palette.Green * 0.5f, 0.5f);
        _ghost = Look.Transparent(new Color(0.78f, 0.86f, 1f, 0.22f));
    }

    /// <summary>
    /// Removes the collider so finds have no physics, turns shadows off, and uses sharedMaterial so
    /// every find shares the same material instances.
    /// </summary>
    static Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material m)
    {
        var go = GameObject.CreatePrimitive(type);
        Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = m;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go.transform;
    }

    /// <summary>
    /// Places a spot at the world position, adds a model for the kind (unknown kinds get none), and
    /// hangs the coin above it at CoinHeight. The two discs are turned 90° on x so they stand
    /// upright.
    /// </summary>
    Transform BuildCoin(Transform root, Find f)
    {
        var spot = new GameObject("Find " + f.Kind).transform;
        spot.SetParent(root, false);
        spot.position = f.Pos;
        switch (f.Kind)
        {
            case "fornl":
            case "stone":
            case "boundary":
            case "milestone":
                Prim(PrimitiveType.Sphere, spot, new Vector3(0, 0.2f, 0), new Vector3(1.1f, 0.45f, 0.9f), _stone);
                break;
            case "runestone":
                Prim(PrimitiveType.Cube, spot, new Vector3(0, 1f, 0), new Vector3(0.9f, 2f, 0.3f), _stone);
                break;
            case "torp":
                Prim(PrimitiveType.Cube, spot, new Vector3(0, 1.6f, 0), new Vector3(6f, 3.2f, 4.5f), _ghost);
                // A cube rotated 45° on z and scaled to 3.4 × 3.4 shows a diamond cross section,
                // whose top half reads as a gable roof.
                var roof = Prim(PrimitiveType.Cube, spot, new Vector3(0, 3.6f, 0), new Vector3(4.6f, 0.25f, 4.8f), _ghost);
                roof.localRotation = Quaternion.Euler(0, 0, 45f);
                roof.localScale = new Vector3(3.4f, 3.4f, 4.8f);
                break;
            case "tree":
                Prim(PrimitiveType.Cylinder, spot, new Vector3(0, 0.05f, 0), new Vector3(3.2f, 0.02f, 3.2f), _green);
                break;
            case "under":
                Prim(PrimitiveType.Sphere, spot, new Vector3(0, 0.15f, 0), new Vector3(1.2f, 0.35f, 1f), _stone);
                break;
        }
        var coin = new GameObject("Coin").transform;
        coin.SetParent(spot, false);
        coin.localPosition = new Vector3(0, CoinHeight(f.Kind), 0);
        Prim(PrimitiveType.Cylinder, coin, Vector3.zero, new Vector3(0.75f, 0.05f, 0.75f), _gold).localRotation = Quaternion.Euler(90f, 0, 0);
        Prim(PrimitiveType.Cylinder, coin, Vector3.zero, new Vector3(0.42f, 0.07f, 0.42f), f.Kind == "tree" ? _green : _goldGlow).localRotation = Quaternion.Euler(90f, 0, 0);
        coin.gameObject.layer = PlaceMarker.WorldOnlyLayer;
        foreach (Transform c in coin) c.gameObject.layer = PlaceMarker.WorldOnlyLayer;
        // Under spots move wholly to layer 25, which overrides the coin layer set just above.
        if (f.Kind == "under") SetLayer(spot, 25);
        return coin;
    }

    static int WellEra(Find f)
    {
        // A year of 0 or below falls back to AmbientLife.Era when choosing the well model.
        return f.Year <= 0 ? AmbientLife.Era : f.Year;
    }

    static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        foreach (Transform c in t) SetLayer(c, layer);
    }

    /// <summary>
    /// A recorded sub decides the result. Without one, the title is searched case-insensitively. A
    /// null id looks up the empty key.
    /// </summary>
    public bool IsMidden(string id, string title)
    {
        if (!_subs.TryGetValue(id ?? "", out var sub))
            return (title ?? "").IndexOf("Stadslager", System.StringComparison.OrdinalIgnoreCase) >= 0;
        return sub == "midden";
    }

    // Test find without the server
    public void AddTest(Vector3 pos, string kind, string id, string title, int year = 0)
    {
        EnsureMaterials();
        var f = new Find { Id = id, Kind = kind, Title = title, Year = year, Pos = pos, Phase = Random.value * 10f };
        if (IsPortal(kind)) { AddPortal(transform, f); return; }
        f.Coin = BuildCoin(transform, f);
        if (kind == "under") _underSpots.Add((f.Coin.parent, title ?? "", id));
        _active.Add(f);
    }

    /// <summary>
    /// Marks the portal as old by asking WellRules. Wells get a figure for their era, springs get a
    /// stone rim with water, and any other kind gets two iron discs. Spring and iron materials are
    /// created on first use.
    /// </summary>
    void AddPortal(Transform root, Find f)
    {
        var go = new GameObject("Portal " + f.Kind).transform;
        go.SetParent(root, false);
        go.position = f.Pos;
        var old = WellRules.IsOld(f.Kind, f.Id, f.Year);
        if (f.Kind == "well") FigureBuilder.Build(WellFigures.Well(WellEra(f)), go, true, PlaceMarker.WorldOnlyLayer);
        else if (f.Kind == "spring")
        {
            // spring: a stone rim with the water inside
            Prim(PrimitiveType.Cylinder, go, new Vector3(0, 0.12f, 0), new Vector3(1.8f, 0.12f, 1.8f), _stone);
            Prim(PrimitiveType.Cylinder, go, new Vector3(0, 0.25f, 0), new Vector3(1.4f, 0.02f, 1.4f),
                _pWater ?? (_pWater = Look.Solid(Palette.Hex("2B3A40"), 0.9f, 0f)));
        }
        else
        {
            if (_pIron == null) { _pIron = Look.Solid(Palette.Hex("3A3936"), 0.45f, 0.6f); _pIron2 = Look.Solid(Palette.Hex("4A4843"), 0.3f, 0.6f); }
            Prim(PrimitiveType.Cylinder, go, new Vector3(0, 0.03f, 0), new Vector3(0.9f, 0.02f, 0.9f), _pIron);
            Prim(PrimitiveType.Cylinder, go, new Vector3(0, 0.05f, 0), new Vector3(0.6f, 0.01f, 0.6f), _pIron2);
        }
        _portals.Add(new Portal { Pos = f.Pos, Kind = f.Kind, Id = f.Id, Old = old, Holder = go });
    }
    public static bool IsPortal(string kind) { return kind == "well" || kind == "manhole" || kind == "spring"; }

    /// <summary>
    /// Also the base height that Update bobs around.
    /// </summary>
    static float CoinHeight(string kind)
    {
        switch (kind)
        {
            case "memorial":
            case "art":
                return 3.6f;
            case "fountain":
                return 2.6f;
            case "runestone":
                return 2.9f;
            case "torp":
                return 5.4f;
            case "house":
            case "plaque":
                return 2.2f;
            default:
                return 1.4f;
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip entries.
    /// </summary>
    void Update()
    {
        if (Player == null) return;
        if (_avatar == null)
        {
            var con = Player.GetComponent<PlayerController>();
            _avatar = con != null ? con.Avatar : null;
        }
        float best = float.MaxValue;
        if (!_mineLoaded && Session.LoggedIn && Time.realtimeSinceStartup > _nextMine)
        {
            _nextMine = Time.realtimeSinceStartup + 30f;   // try again in a while if loading fails
            StartCoroutine(LoadMine());
        }
        var p = Player.position;
        var t = Time.time;
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var f = _active[i];
            if (f.Coin == null) { _active.RemoveAt(i); continue; }
            if (f.Taken) continue;
            // Spins at 90°/s, and Phase × 36 spreads the start angles over 0–360°.
            f.Coin.localRotation = Quaternion.Euler(0, (t * 90f + f.Phase * 36f) % 360f, 0);
            // Bobs ±0.15 m at 2 rad/s.
            var h = new Vector3(0, CoinHeight(f.Kind) + Mathf.Sin(t * 2f + f.Phase) * 0.15f, 0);
            var d = f.Pos - p; d.y = 0;
            float dist = d.magnitude;
            if (dist < MagnetRadius && dist > PickRadius)
            {
                // With the defaults 6 and 11, a distance of 8.5 gives pull = 1 − 2.5/5 = 0.5. The
                // coin then moves 17.5% of the way toward the player and dips 0.15 m.
                float pull = 1f - (dist - PickRadius) / (MagnetRadius - PickRadius);
                var to = p - f.Pos; to.y = 0;
                // slight pull toward the player and a dip toward the ground
                h += to * (pull * 0.35f) - Vector3.up * pull * 0.3f;
            }
            f.Coin.localPosition = h;
            // Only finds in the current world count: under finds in the underworld, all others on
            // the surface.
            if (dist < best && (f.Kind == "under") == Underworld.Active) best = dist;
            // Picking is blocked while flying.
            if (dist <= PickRadius && !Flight.Active && (f.Kind == "under") == Underworld.Active) Pick(f);
        }
        // Dowse is 1 within PickRadius and falls linearly to 0 at DowseRadius. With 6 and 25, a
        // best of 15.5 gives 1 − 9.5/19 = 0.5.
        if (_avatar != null) _avatar.Dowse = best < DowseRadius ? 1f - (Mathf.Max(best, PickRadius) - PickRadius) / (DowseRadius - PickRadius) : 0f;
        // At most one upload runs at a time, spaced by _nextSend.
        if (_queue.Count > 0 && !_sending && Time.realtimeSinceStartup > _nextSend)
            StartCoroutine(Send());
    }

    public static bool IsTaken(string id)
    {
        return TakenIds.Contains(id);
    }

    // Picks a find directly, without it having been loaded on a tile
    public void Collect(string id, string kind, string title, int year, Vector3 pos)
    {
        if (string.IsNullOrEmpty(id) || TakenIds.Contains(id)) return;
        EnsureMaterials();
        var f = new Find { Id = id, Kind = kind, Title = title, Year = year, Pos = pos };
        f.Coin = BuildCoin(transform, f);
        var holder = f.Coin.parent;
        Pick(f);
        if (holder != null) Destroy(holder.gameObject);
    }

    /// <summary>
    /// Detaches the coin while keeping its world pose, so the flight survives an unload of the
    /// tile. Points are 0 when the pick is not uploaded.
    /// </summary>
    void Pick(Find f)
    {
        if (f.Kind == "under") Underworld.Instance?.Knock(f.Pos, f.Id);
        f.Taken = true;
        TakenIds.Add(f.Id);
        bool send = Session.LoggedIn && !TestNoSend;
        if (send) _queue.Add(f);
        var coin = f.Coin;
        coin.SetParent(null, true);
        f.Coin = null;
        _avatar?.Tap();
        StartCoroutine(FlyToPack(coin, Label(f), send ? _points : 0,
            f.Kind == "tree" ? Palette.Green : Palette.Yellow));
    }

    static Material _pWater, _pIron, _pIron2;

    // The coin flies in an arc to the backpack.
    IEnumerator FlyToPack(Transform coin, string line, int pts, Color color)
    {
        var from = coin.position;
        var s0 = coin.localScale;
        yield return new WaitForSeconds(0.12f);   // short pause before it flies
        float t = 0, dur = 0.55f;
        while (t < 1f && coin != null)
        {
            t += Time.deltaTime / dur;
            var k = Mathf.SmoothStep(0, 1, t);
            var to = _avatar != null ? _avatar.BackpackPoint : Player.position + Vector3.up * 1.3f;
            // top of the arc above the midpoint
            var mid = Vector3.Lerp(from, to, 0.5f) + Vector3.up * 2.2f;
            var pos = Vector3.Lerp(Vector3.Lerp(from, mid, k), Vector3.Lerp(mid, to, k), k);
            coin.position = pos;
            coin.localScale = s0 * Mathf.Lerp(1f, 0.35f, k);
            coin.Rotate(0, 900f * Time.deltaTime, 0, Space.World);
            yield return null;
        }
        var at = _avatar != null ? _avatar.BackpackPoint : coin != null ? coin.position : from;
        if (coin != null) Destroy(coin.gameObject);
        Celebrate.Instance?.SmallFind(at, pts, line, color);
    }

    // The line shown when the find is picked.
    static string Label(Find f)
    {
        var k = S.FindKind(f.Kind);
        var title = f.Title ?? "";

        string s;
        if (f.Kind == "house") s = f.Year > 0 ? k + " · " + string.Format(S.FindBuilt, f.Year) : k;
        else if (title == "") s = k;   // untitled
        else if (f.Kind == "fornl" || (f.Kind == "runestone" && title == "Runristning")) s = title;
        else s = k + " · " + title;
        if (f.Year > 0 && f.Kind != "house") s += " · " + f.Year;
        return s;
    }

    /// <summary>
    /// Sends up to 25 finds as id|lat|lon joined by ';'. Coordinates use six decimals in the
    /// invariant culture, so a comma-decimal locale does not corrupt the list.
    /// </summary>
    IEnumerator Send()
    {
        _sending = true;
        try
        {
            var batch = _queue.GetRange(0, Mathf.Min(25, _queue.Count));
            var sb = new StringBuilder();
            var frame = GameBootstrap.Frame;
            foreach (var f in batch)
            {
                var (lat, lon) = frame.ToLatLon(f.Pos.x, f.Pos.z);
                if (sb.Length > 0) sb.Append(';');
                sb.Append(f.Id).Append('|').Append(lat.ToString("0.000000", CultureInfo.InvariantCulture))
                  .Append('|').Append(lon.ToString("0.000000", CultureInfo.InvariantCulture));
            }
            var form = new WWWForm();
            form.AddField("finds", sb.ToString());
            using (var www = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/smallfinds.php"), form))
            {
                www.timeout = 20;
                yield return www.SendWebRequest();
                // A 429 keeps the queue and retries after 8 s, instead of the 15 s used for other
                // failures.
                if (www.responseCode == 429) { _nextSend = Time.realtimeSinceStartup + 8; yield break; }
                if (www.result != UnityWebRequest.Result.Success)
                {
                    _nextSend = Time.realtimeSinceStartup + 15;
                    Debug.LogWarning("småfynd: " + www.error);
                }
                else
                {
                    // Removing from the front is correct because Pick only appends at the end.
                    _queue.RemoveRange(0, batch.Count);
                    try { var o = JObject.Parse(www.downloadHandler.text); Debug.Log("småfynd sparade: " + (int?)o["stored"] + " av " + batch.Count); Total += (int?)o["stored"] ?? 0; if (o["score"] != null && (int)o["score"] > 0) { Progress.Score = (int)o["score"]; Progress.Changed?.Invoke(); } }
                    catch { }
                }
            }
        }
        finally
        {
            _sending = false;
            // Enforces at least 5 s between uploads and always releases _sending, even if an
            // exception occurs.
            if (_nextSend < Time.realtimeSinceStartup + 5f) _nextSend = Time.realtimeSinceStartup + 5;
        }
    }
}
