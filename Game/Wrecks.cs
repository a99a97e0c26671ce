/*
 * Keeps one wreck per id, each with a tilted hull model that is shown only while Craft.Diving is
 * true. Wrecks come from wreck places among the loaded places and their cluster stories, or from
 * AddTest. Update rescans every two seconds. Each frame it marks an unfound wreck as found once a
 * diving player is within 12 units horizontally, and otherwise lets wet wrecks within 250 units
 * send up a bubble every 0.4 seconds. Create sets Instance and the shared materials that Add and
 * Bubble use.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Models;
using UnityEngine;

/// Vraken på botten: fartygs- och båtlämningarna bland platserna, och testvrak. De syns när man
/// dyker, bubblor visar var de ligger, och ett vrak räknas som hittat när ubåten når fram.
public class Wrecks : MonoBehaviour
{
    public static Wrecks Instance { get; private set; }
    public Transform Player;
    public Hud Hud;
    const float FindRadius = 12f, BubbleRange = 250f;

    /// <summary>
    /// Wet starts false and, once a raycast finds water, stays true; Place is null for test wrecks.
    /// </summary>
    class Wreck { public string Id, Name; public Vector3 Pos; public bool Wet; public HhPlace Place; public Transform Visual; }
    readonly Dictionary<string, Wreck> _wrecks = new Dictionary<string, Wreck>();
    /// <summary>
    /// Ids in _found survive a frame change and a rebuild of the same id; _taken holds ids already
    /// handed out by TakeNear.
    /// </summary>
    readonly HashSet<string> _found = new HashSet<string>(), _taken = new HashSet<string>();
    /// <summary>
    /// The frame seen by the last Scan, compared by reference to detect a new trip.
    /// </summary>
    object _frame;
    float _nextScan, _nextBubble;
    static Material _wood, _iron, _bubble;

    public int Count => _wrecks.Count;

    public static Wrecks Create(Transform player, Hud hud)
    {
        var w = new GameObject("Wrecks").AddComponent<Wrecks>();
        w.Player = player;
        w.Hud = hud;
        Instance = w;
        // Materials are static, so they are built once and shared by every instance.
        if (_wood == null)
        {
            _wood = Look.Solid(Palette.Hex("3E3428"), 0.2f, 0f);
            _iron = Look.Solid(Palette.Hex("4A4440"), 0.3f, 0.4f);
            _bubble = Look.Transparent(new Color(0.85f, 0.95f, 1f, 0.35f));
        }
        return w;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void Update()
    {
        if (Player == null || GameBootstrap.Frame == null) return;
        if (Time.time > _nextScan) { _nextScan = Time.time + 2f; Scan(); }
        Vector3 me = Player.position;
        bool bubble = Time.time > _nextBubble;
        if (bubble) _nextBubble = Time.time + 0.4f;
        foreach (var w in _wrecks.Values)
        {
            if (w.Visual.gameObject.activeSelf != Craft.Diving) w.Visual.gameObject.SetActive(Craft.Diving);
            if (IsFound(w)) continue;
            // Zeroing y makes every distance horizontal, so the player's depth does not matter.
            Vector3 d = w.Pos - me; d.y = 0;
            // Bubbles come only when the wreck is not being found. A diving player 10 units away
            // finds it, while a player on the surface 10 units away sees bubbles if it is wet.
            if (Craft.Diving && d.magnitude < FindRadius) Found(w);
            else if (bubble && w.Wet && d.magnitude < BubbleRange)
                SpawnBubble(w.Pos + new Vector3(Random.Range(-1.5f, 1.5f), 0.1f, Random.Range(-1.5f, 1.5f)), 0.3f, 1.6f);
        }
    }

    // Wreck places among the loaded places get a wreck on the bottom; water is checked again
    // until it has loaded under them.
    void Scan()
    {
        // A trip starts a new frame, and every position with it.
        if (_frame != null && _frame != GameBootstrap.Frame)
        {
            // Test wrecks are cleared too, and they are not re-added by Scan.
            foreach (var w in _wrecks.Values) Destroy(w.Visual.gameObject);
            _wrecks.Clear();
        }
        _frame = GameBootstrap.Frame;
        var places = GameBootstrap.Instance?.Places?.Places;
        if (places != null)
            foreach (var p in places.Where(x => x != null).SelectMany(x => x.ClusterStories is { Count: > 0 } ? x.ClusterStories : new List<HhPlace> { x }))
            {
                // A place is keyed by StoryId, then Name, then an empty string, so a key already
                // present is skipped and each place is built once.
                if (p == null || !p.HasPosition || !PlaceManager.IsWreckPlace(p) || _wrecks.ContainsKey(p.StoryId ?? p.Name ?? "")) continue;
                var (x, z) = GameBootstrap.Frame.ToLocal(p.Latitude, p.Longitude);
                // Year 0 gives every place wreck the wood material.
                Add(new Vector3((float)x, 0f, (float)z), p.StoryId ?? p.Name ?? "", p.Name, 0, p);
            }
        // The ray runs from 5 units above Pos to 5 below, hits only the water layer and ignores
        // triggers.
        foreach (var w in _wrecks.Values)
            if (!w.Wet) w.Wet = Physics.Raycast(w.Pos + Vector3.up * 5f, Vector3.down, 10f, 1 << TileWorld.WaterLayer, QueryTriggerInteraction.Ignore);
    }

    void Add(Vector3 pos, string id, string name, int year, HhPlace place)
    {
        // Rebuilding an id replaces its visual, but its found and taken state stays.
        if (_wrecks.TryGetValue(id, out var old)) Destroy(old.Visual.gameObject);
        // A hull lying tilted on the bottom, with a broken mast; iron from 1880 on, wood before.
        var v = new GameObject("Vrak " + name).transform;
        v.SetParent(transform, false);
        v.position = new Vector3(pos.x, 0.05f, pos.z);
        v.rotation = Quaternion.Euler(6f, Random.Range(0f, 360f), 14f);
        var m = year >= 1880 ? _iron : _wood;
        Avatar.RBox(v, new Vector3(0f, 0.5f, 0f), new Vector3(3.4f, 1.2f, 12f), 0.5f, m);
        Avatar.Prim(PrimitiveType.Cube, v, new Vector3(0f, 1.15f, -1f), new Vector3(3f, 0.1f, 7f), m, new Vector3(0f, 0f, -4f));
        Avatar.Prim(PrimitiveType.Cylinder, v, new Vector3(0.6f, 2.4f, 1.5f), new Vector3(0.22f, 1.6f, 0.22f), m, new Vector3(0f, 0f, 35f));
        v.gameObject.SetActive(Craft.Diving);
        // A wreck without a name falls back to the localized kind label.
        _wrecks[id] = new Wreck { Id = id, Name = string.IsNullOrEmpty(name) ? S.FindKind("wreck") : name, Pos = pos, Place = place, Visual = v };
    }

    /// <summary>A test wreck from the server's test objects; one without a title is named by its text.</summary>
    public void AddTest(Vector3 pos, string id, string name, string text, int year)
    {
        Add(pos, id, string.IsNullOrEmpty(name) ? text : name, year, null);
    }

    void Found(Wreck w)
    {
        _found.Add(w.Id);
        // A wreck with a place is handed to place discovery, and only placeless wrecks show their
        // own toast.
        if (w.Place != null) GameBootstrap.Instance?.Places?.DiscoverFromDepth(w.Place, w.Pos);
        else Hud?.Toast(S.FindKind("wreck") + ": " + w.Name, 3f);
    }

    /// <summary>
    /// A place wreck also counts as found once its place is discovered some other way.
    /// </summary>
    bool IsFound(Wreck w) => _found.Contains(w.Id) || w.Place != null && PlaceManager.IsDiscovered(w.Place);
    public bool IsFound(string id) => id != null && _wrecks.TryGetValue(id, out var w) && IsFound(w);

    public bool Nearest(Vector3 from, out Vector3 pos, out string name) => Near(from, false, out pos, out name) != null;
    public bool NearestWet(Vector3 from, out Vector3 pos, out string name) => Near(from, true, out pos, out name) != null;
    public string NearestId(Vector3 from) => Near(from, false, out _, out _)?.Id;

    Wreck Near(Vector3 from, bool wet, out Vector3 pos, out string name)
    {
        Wreck best = null;
        float min = float.MaxValue;
        foreach (var w in _wrecks.Values)
        {
            Vector3 d = w.Pos - from; d.y = 0;
            // Squared distances avoid square roots. On a tie the first wreck in dictionary order
            // wins, and with wet set, dry wrecks are skipped.
            if ((!wet || w.Wet) && d.sqrMagnitude < min) { min = d.sqrMagnitude; best = w; }
        }
        // With no match, pos is the zero vector, name is null and the method returns null.
        pos = best != null ? best.Pos : default;
        name = best?.Name;
        return best;
    }

    /// <summary>The id of a wreck within r that has not been taken before, now taken; null when none.</summary>
    public string TakeNear(Vector3 p, float r)
    {
        foreach (var w in _wrecks.Values)
        {
            Vector3 d = w.Pos - p; d.y = 0;
            // This returns the first match in dictionary order, not the nearest. With r = 5, a
            // wreck 4 units away (16 < 25) is taken once, and after that Add returns false.
            if (d.sqrMagnitude < r * r && _taken.Add(w.Id)) return w.Id;
        }
        return null;
    }

    public void ForEachVisual(System.Action<Transform, Vector3> visit)
    {
        // Every wreck is visited, found or not, and whether its visual is active or not.
        foreach (var w in _wrecks.Values) visit(w.Visual, w.Pos);
    }

    /// <summary>A bubble of the given size that rises and shrinks away over its life in seconds.</summary>
    public void SpawnBubble(Vector3 at, float size, float life) => StartCoroutine(Bubble(at, size, life));

    IEnumerator Bubble(Vector3 at, float size, float life)
    {
        // The bubble is parented to this object, so it goes away with it.
        var b = Avatar.Prim(PrimitiveType.Sphere, transform, at, Vector3.one * size, _bubble);
        for (float t = 0f; t < life; t += Time.deltaTime)
        {
            b.position += Vector3.up * (1.5f * Time.deltaTime);
            // With size 0.3 and life 1.6, the scale is 0.15 at t = 0.8, and over its whole life
            // the bubble rises about 2.4 units.
            b.localScale = Vector3.one * (size * (1f - t / life));
            yield return null;
        }
        Destroy(b.gameObject);
    }
}
