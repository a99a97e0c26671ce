/*
 * A singleton component that spawns glowing wisps on wet ground around the player, each carrying a
 * legend fetched from the server. Update starts Fetch once the timer is due and the player has
 * moved more than 800 m since the last fetch, or when there are no wisps. Fetch replaces all
 * wisps. Each frame, every wisp wanders around its home point, bobs and flickers. Within 25 m a
 * wisp tells its legend once, and within 3 m it starts Mislead, which shoves the player off
 * course.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// Lyktgubbarna: sägner som svävar över våtmarker i världen. En lyktgubbe
/// berättar sin sägen på närhåll; den som kommer för nära leds vilse.
public class Wisps : MonoBehaviour
{
    public static Wisps Instance { get; private set; }
    readonly List<Wisp> _wisps = new();
    /// <summary>
    /// Starts far away so that the first distance test passes.
    /// </summary>
    Vector2 _fetchedAt = new Vector2(9999, 9999);
    /// <summary>
    /// The first fetch cannot happen before 25 seconds of game time.
    /// </summary>
    float _nextFetch = 25f;

    class Wisp
    {
        public string Id, Title, Text, Place, Year;
        public float Km;
        public Vector3 Home, Pos, Target;
        public Transform T;
        public Transform Glow;
        public float Phase, NextWander;
        public bool Told;
    }

    public Transform Player;
    public Hud Hud;
    /// <summary>
    /// Horizontal distances in metres. WetSearch is the radius passed to WorldDecor.WetNear.
    /// </summary>
    const float TellRadius = 25f, MisleadRadius = 3f, WetSearch = 1500f;
    float _misledUntil;
    /// <summary>
    /// Static, so both materials are created on the first Build and shared by every wisp.
    /// </summary>
    static Material _core, _halo;

    void Awake() => Instance = this;

    public static Wisps Create(Transform player, Hud hud)
    {
        var w = new GameObject("Wisps").AddComponent<Wisps>();
        w.Player = player;
        w.Hud = hud;
        return w;
    }

    void Update()
    {
        if (Player == null) return;
        if (Time.time > _nextFetch)
        {
            // The timer advances before the distance test, so a player who has not moved waits
            // another 90 s. 640000 is 800 squared.
            _nextFetch = Time.time + 90f;
            var pos = new Vector2(Player.position.x, Player.position.z);
            if ((pos - _fetchedAt).sqrMagnitude > 640000f || _wisps.Count == 0) // 800 m
            {
                _fetchedAt = pos;
                StartCoroutine(Fetch());
            }
        }
        var me = Player.position;
        foreach (var w in _wisps)
        {
            if (w.T == null) continue;
            if (Time.time > w.NextWander)
            {
                // A new target is picked every 4–9 s, within 18 m of Home, and approached at 1.2
                // m/s, so a wisp stays within 18 m of Home.
                w.NextWander = Time.time + Random.Range(4f, 9f);
                var c = Random.insideUnitCircle * 18f;
                w.Target = w.Home + new Vector3(c.x, 0, c.y);
            }
            w.Pos = Vector3.MoveTowards(w.Pos, w.Target, 1.2f * Time.deltaTime);
            w.Phase += Time.deltaTime;
            w.T.position = w.Pos + Vector3.up * (1.3f + Mathf.Sin(w.Phase * 1.7f) * 0.35f);
            // Flicker ranges from 0.4 to 1.1, so the halo scale swings between about 0.64 and
            // 1.76.
            var flicker = 0.75f + 0.25f * Mathf.Sin(w.Phase * 5.3f) + 0.1f * Mathf.Sin(w.Phase * 13);
            w.Glow.localScale = Vector3.one * (1.6f * flicker);
            var d = w.Pos - me; d.y = 0; var dist = d.magnitude;
            // Told is never reset, so a wisp tells its legend only once, until a fetch replaces
            // it.
            if (!w.Told && dist < TellRadius)
            {
                w.Told = true;
                // The distance is shown only from 1 km up, rounded, so 2.6 becomes ", 3 km".
                var head = S.WispName + " · " + string.Format(S.WispTold, string.IsNullOrEmpty(w.Place) ? "?" : w.Place)
                           + (w.Km >= 1 ? ", " + Mathf.RoundToInt(w.Km) + " km" : "");
                Hud?.News(head, (string.IsNullOrEmpty(w.Title) ? "" : w.Title + ". ") + w.Text, 22f);
                Hud?.Toast(S.WispName + (string.IsNullOrEmpty(w.Title) ? "" : ": " + w.Title), 4f);
            }
            // Mislead sets _misledUntil before its first yield. That is why a second wisp in range
            // during the same frame does not start another push.
            if (dist < MisleadRadius && Time.time > _misledUntil && !Flight.Active)
                StartCoroutine(Mislead(w));
        }
    }

    IEnumerator Fetch()
    {
        // Invariant culture keeps the decimal point in the query when the locale uses a comma.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(Player.position.x, Player.position.z);
        var url = "heritage-hunter-game/wisps.php?lat=" + lat.ToString("0.0000", CultureInfo.InvariantCulture)
                  + "&lon=" + lon.ToString("0.0000", CultureInfo.InvariantCulture);
        using var req = UnityWebRequest.Get(Net.TelroRix(url));
        req.timeout = 40;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
            yield break;
        JArray arr;
        try
        {
            var j = JObject.Parse(req.downloadHandler.text);
            // On any failure the old wisps stay. _fetchedAt has already moved, though, so the next
            // attempt waits for another 800 m unless there are no wisps.
            if ((int?)j["ok"] != 1) yield break;
            arr = (JArray)j["w"];
        }
        catch { yield break; }
        foreach (var w in _wisps)
            if (w.T != null) Object.Destroy(w.T.gameObject);
        _wisps.Clear();
        var wet = WorldDecor.WetNear(Player.position, WetSearch);
        var taken = new List<Vector3>();
        foreach (var row in arr ?? new JArray())
        {
            // närmaste våtmarkspunkt utan tagna grannar
            Vector3? spot = null;
            // Takes the first wet point, in list order, that is at least 120 m from every spot
            // already taken and more than 40 m from the player.
            foreach (var p in wet)
            {
                bool near = false;
                foreach (var q in taken)
                    if ((q - p).sqrMagnitude < 120f * 120f) { near = true; break; }
                if (near) continue;
                if ((p - Player.position).sqrMagnitude > 40f * 40f) { spot = p; break; }
            }
            // Stops at the first legend without a free spot and drops the rest, so there can be
            // fewer wisps than legends.
            if (spot == null) break; // inga intressanta platser i området
            taken.Add(spot.Value);
            var w = new Wisp
            {
                Id = (string)row["id"], Title = (string)row["title"], Text = (string)row["text"],
                Place = (string)row["place"], Year = (string)row["year"],
                Km = (float?)row["km"] ?? 0,
                Home = spot.Value, Pos = spot.Value, Target = spot.Value,
                Phase = Random.value * 10f,
            };
            Build(w);
            _wisps.Add(w);
        }
        Debug.Log($"Lyktgubbar: {_wisps.Count} (sägner {arr?.Count ?? 0}, våtmarkspunkter {wet.Count})");
    }

    void Build(Wisp w)
    {
        if (_core == null)
        {
            _core = Look.Glow(new Color(1f, 0.86f, 0.55f), 3.2f);
            _halo = Look.Transparent(new Color(1f, 0.78f, 0.4f, 0.18f));
        }
        var t = new GameObject("Lyktgubbe").transform;
        t.SetParent(transform, false);
        var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The colliders are removed so the spheres are only visual.
        Destroy(core.GetComponent<Collider>());
        core.transform.SetParent(t, false);
        core.transform.localScale = Vector3.one * 0.35f;
        core.GetComponent<MeshRenderer>().sharedMaterial = _core;
        var halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(halo.GetComponent<Collider>());
        halo.transform.SetParent(t, false);
        halo.GetComponent<MeshRenderer>().sharedMaterial = _halo;
        foreach (var r in t.GetComponentsInChildren<MeshRenderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var light = t.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.8f, 0.45f);
        light.range = 9f;
        light.intensity = 1.6f;
        w.T = t;
        w.Glow = halo.transform;
    }

    IEnumerator Mislead(Wisp w)
    {
        // A 6-second cooldown before another wisp can mislead.
        _misledUntil = Time.time + 6f;
        Hud?.Toast(S.WispMisled, 3.5f);
        Haptics.Strong();
        var a = Random.insideUnitCircle.normalized;
        // The wisp jumps 30 m in a random direction. Home is unchanged, so the next wander pulls
        // it back.
        w.Target = w.Pos = w.Pos + new Vector3(a.x, 0, a.y) * 30f;
        var cc = Player.GetComponent<CharacterController>();
        // Turned 90–270° from the player's facing, so the push goes sideways to backwards: 9 m/s
        // for 1.2 s, about 10.8 m. Without a CharacterController, only the toast and haptics
        // happen.
        var wrong = Quaternion.Euler(0f, Random.Range(90f, 270f), 0f) * Player.forward;
        float t = 0f;
        while (t < 1.2f && cc != null)
        {
            t += Time.deltaTime;
            cc.Move(wrong * 9f * Time.deltaTime);
            yield return null;
        }
    }

    public int Count => _wisps.Count;
    public IEnumerable<Vector3> Positions
    {
        get { foreach (var w in _wisps) yield return w.Pos; }
    }

    /// <summary>
    /// Compares squared distances. When there are no wisps it returns false, with pos left at zero.
    /// </summary>
    public bool Nearest(Vector3 from, out Vector3 pos)
    {
        pos = Vector3.zero;
        float best = float.MaxValue;
        bool any = false;
        foreach (var w in _wisps)
        {
            var d = (w.Pos - from).sqrMagnitude;
            if (d < best) { best = d; pos = w.Pos; any = true; }
        }
        return any;
    }
}
