using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stegmarkörer i världen: numrerade fyrar, en linje längs vägen och en pil
/// som alltid pekar mot nästa stopp.
/// </summary>
public class GuidePath : MonoBehaviour
{
    static GuidePath _inst;

    static readonly Color Turq = Palette.Primary;      // linjen i appens färg
    static readonly Color Dim = new Color(0.55f, 0.6f, 0.62f);  // passerade stopp
    // Sjökortsblå — kartans linje och ikoner
    static readonly Color MapColor = Palette.Roslagen0;

    const int WorldLayer = 29;   // världsmarkörer
    const int MapLayer = 30;     // syns på kartan

    public struct StopInfo
    {
        public double Lat;
        public double Lon;
        public bool Visited;
    }

    class Beacon
    {
        public Transform Root;
        public Transform Pillar, Ring, Icon;
        public TextMesh Num;
        public Vector3 Pos;
        public bool Visited;
    }
    readonly List<Beacon> _beacons = new List<Beacon>();

    Transform _arrow, _player;

    /// <summary>Visar markörerna; nextIndex = första ej besökta stoppet.</summary>
    public static void Show(Transform player, IList<StopInfo> stops, int nextIndex)
    {
        // Nothing is built without a coordinate frame, because every stop position comes from
        // Frame.ToLocal.
        if (GameBootstrap.Frame == null || stops == null) return;
        // There is one shared instance. Show reuses it and rebuilds its contents instead of
        // stacking new ones.
        if (_inst == null) _inst = new GameObject("GuidePath").AddComponent<GuidePath>();
        _inst._player = player;
        _inst.Build(stops);
        _inst.SetNext(nextIndex);
    }

    /// <summary>Uppdaterar vilka stopp som är besökta.</summary>
    public static void Refresh(IList<StopInfo> stops, int nextIndex)
    {
        if (_inst == null || stops == null) return;
        // Beacons are indexed the same way as stops, so a change in stop count forces a full
        // rebuild before the Visited flags are copied by index.
        if (stops.Count != _inst._beacons.Count) _inst.Build(stops);
        for (int i = 0; i < stops.Count; i++) _inst._beacons[i].Visited = stops[i].Visited;
        _inst.SetNext(nextIndex);
    }

    public static void Hide()
    {
        if (_inst != null) Destroy(_inst.gameObject);
        // This is cleared even when there was nothing to destroy, so the next Show always starts a
        // new instance.
        _inst = null;
    }

    void Build(IList<StopInfo> stops)
    {
        // Old markers are destroyed first. The line renderers and the arrow are kept and reused
        // below.
        foreach (var b in _beacons) if (b.Root != null) Destroy(b.Root.gameObject);
        _beacons.Clear();

        var pts = new List<Vector3>();
        for (int i = 0; i < stops.Count; i++)
        {
            var loc = GameBootstrap.Frame.ToLocal(stops[i].Lat, stops[i].Lon);
            var p = new Vector3((float)loc.Item1, 0f, (float)loc.Item2);
            // Route points are lifted 0.25 m, the same height passed to RoadGraph.Route, so the
            // straight fallback legs and the routed legs line up.
            pts.Add(p + Vector3.up * 0.25f);

            var root = new GameObject("Stop" + (i + 1)).transform;
            root.SetParent(transform, false);
            root.position = p;

            var b = new Beacon { Root = root, Pos = p, Visited = stops[i].Visited };

            // Ljuspelare som syns över träden
            b.Pillar = Avatar.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 20f, 0),
                new Vector3(1.2f, 20f, 1.2f),
                Look.Transparent(new Color(Turq.r, Turq.g, Turq.b, 0.45f)));
            b.Pillar.gameObject.layer = WorldLayer;
            Destroy(b.Pillar.GetComponent<Collider>());

            // Markeringsring på marken
            b.Ring = Avatar.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 0.08f, 0),
                new Vector3(8f, 0.04f, 8f), Look.Glow(Turq, 1.4f));
            Destroy(b.Ring.GetComponent<Collider>());

            // Stopp-nummer i luften (TextMesh är säkrare än Canvas i världen)
            var go = new GameObject("Num");
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0, 12f, 0);
            go.layer = WorldLayer;
            var tm = go.AddComponent<TextMesh>();
            tm.font = Ui.Font;
            go.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            tm.text = (i + 1).ToString();
            tm.fontSize = 96;
            tm.characterSize = 0.22f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.fontStyle = FontStyle.Bold;
            tm.color = Color.white;
            b.Num = tm;

            // Ikon högt ovanför stoppet, på kartlagret
            b.Icon = Avatar.Prim(PrimitiveType.Cylinder, root, new Vector3(0, 84f, 0),
                new Vector3(12f, 0.1f, 12f), Look.Glow(MapColor, 1f));
            b.Icon.gameObject.layer = MapLayer;
            Destroy(b.Icon.GetComponent<Collider>());

            _beacons.Add(b);
        }

        // Lines are created only once and survive rebuilds. Build only replaces their points.
        if (_line == null) _line = NewLine("Path", Look.Glow(Turq, 1.2f), 1.1f);
        if (_lineDone == null) _lineDone = NewLine("PathDone", Look.Glow(Dim, 0.8f), 0.7f);
        _allPts = pts;

        if (_mapLine == null)
        {
            _mapLine = NewLine("MapPath", Look.Glow(MapColor, 1f), 9f);
            _mapLine.gameObject.layer = MapLayer;
        }
        BuildLegs();

        if (_arrow == null)
        {
            // Pil: två platta prismor som bildar en V, pekande i +Z
            _arrow = new GameObject("GuideArrow").transform;
            _arrow.SetParent(transform, false);
            Avatar.Prim(PrimitiveType.Cube, _arrow, new Vector3(-0.45f, 0, -0.2f),
                new Vector3(0.35f, 0.06f, 1.5f), Look.Glow(Turq, 1.6f), new Vector3(0, 35, 0));
            Avatar.Prim(PrimitiveType.Cube, _arrow, new Vector3(0.45f, 0, -0.2f),
                new Vector3(0.35f, 0.06f, 1.5f), Look.Glow(Turq, 1.6f), new Vector3(0, -35, 0));
            foreach (var c2 in _arrow.GetComponentsInChildren<Collider>()) Destroy(c2);
            _arrow.gameObject.layer = WorldLayer;
            foreach (Transform ch in _arrow) ch.gameObject.layer = WorldLayer;
        }

    }

    UnityEngine.LineRenderer _mapLine;

    // Benen stopp→stopp, sparade per ben; byggs om när vägnätet ändras
    // (RoadGraph.Version).
    int _roadVersion = -1;
    readonly List<List<Vector3>> _legs = new List<List<Vector3>>();

    // Vägen följer vägnätet; ett ben som inte hittar väg rätas ut.
    void BuildLegs()
    {
        // The version is stored before routing so that UpdateRoute rebuilds the legs only after
        // the road graph changes again.
        _roadVersion = RoadGraph.Version;
        _legs.Clear();
        // Leg i runs from stop i to stop i+1, so n stops give n-1 legs and a single stop gives
        // none.
        for (int i = 0; i + 1 < _allPts.Count; i++)
        {
            var leg = RoadGraph.Route(_allPts[i], _allPts[i + 1], 0.25f)
                      ?? new List<Vector3> { _allPts[i], _allPts[i + 1] };
            _legs.Add(leg);
        }
        var all = Join(_legs, 0, _legs.Count);
        // With one stop the list gets a point, but the map line stays hidden below because it
        // needs at least two.
        if (all.Count == 0 && _allPts.Count == 1) all.Add(_allPts[0]);
        var pts = new Vector3[all.Count];
        for (int i = 0; i < all.Count; i++)
            pts[i] = new Vector3(all[i].x, 83f, all[i].z);
        // A LineRenderer with fewer than two points draws nothing useful, so it is emptied
        // instead.
        _mapLine.positionCount = pts.Length >= 2 ? pts.Length : 0;
        if (pts.Length >= 2) _mapLine.SetPositions(pts);
    }

    static List<Vector3> Join(List<List<Vector3>> legs, int from, int to)
    {
        var all = new List<Vector3>();
        for (int i = Mathf.Max(0, from); i < to && i < legs.Count; i++)
            foreach (var p in legs[i])
                if (all.Count == 0 || (all[all.Count - 1] - p).sqrMagnitude > 0.01f) all.Add(p);
        return all;
    }

    UnityEngine.LineRenderer _line, _lineDone;

    // Avklarade ben ritas grå; framåt ritas vägen från spelaren till nästa
    // stopp (_approach) och vidare längs resten av benen.
    void DrawLines()
    {
        // Legs 0 to _next-2 count as done. For example, with _next = 3 legs 0 and 1 are grey. Leg
        // 2, which leads into stop 3, is replaced by the player's own approach. A negative _next
        // means every leg is done.
        int done = _next < 0 ? _legs.Count : _next - 1;

        // Avklarad sträcka
        var all = Join(_legs, 0, done);

        // Vägen fram till nästa stopp och vidare
        var fwd = new List<Vector3>();
        if (_next >= 0 && _next < _allPts.Count)
        {
            // Without a computed approach, a straight line from the player's ground point to the
            // next stop stands in until routing succeeds.
            if (_approach != null) fwd.AddRange(_approach);
            else if (_player != null)
            {
                fwd.Add(new Vector3(_player.position.x, 0.25f, _player.position.z));
                fwd.Add(_allPts[_next]);
            }
            foreach (var p in Join(_legs, _next, _legs.Count))
                if (fwd.Count == 0 || (fwd[fwd.Count - 1] - p).sqrMagnitude > 0.01f) fwd.Add(p);
        }

        // Förbrukad sträcka (grå)
        _lineDone.positionCount = all.Count >= 2 ? all.Count : 0;
        if (all.Count >= 2) _lineDone.SetPositions(all.ToArray());

        _line.positionCount = fwd.Count >= 2 ? fwd.Count : 0;
        if (fwd.Count >= 2) _line.SetPositions(fwd.ToArray());
    }

    // Vägen från spelaren fram till nästa stopp — omräknas när spelaren
    // kommit en bit eller när vägnätet ändrats.
    List<Vector3> _approach;
    Vector3 _approachFrom;
    float _nextRoute;

    // Räknas om högst var 1,5 s; bygger om benen om vägnätet fått ny version.
    void UpdateRoute()
    {
        if (_player == null || Time.time < _nextRoute) return;
        // Routing runs at most every 1.5 s, because RoadGraph.Route is called per player position.
        _nextRoute = Time.time + 1.5f;
        bool vägarna = RoadGraph.Version != _roadVersion;
        if (vägarna) BuildLegs();
        // When no next stop is valid, the approach is cleared and the lines redrawn only once, or
        // again after a road change.
        if (_next < 0 || _next >= _allPts.Count) { if (_approach != null || vägarna) { _approach = null; DrawLines(); } return; }

        var from = _player.position;
        // 64 is 8 m squared. A new road version always forces a reroute, however little the player
        // has moved.
        if (!vägarna && _approach != null && (from - _approachFrom).sqrMagnitude < 64f) return;   // 8 m från förra räkningen — men ny väg först

        _approachFrom = from;
        _approach = RoadGraph.Route(from, _allPts[_next], 0.25f);
        DrawLines();
    }

    UnityEngine.LineRenderer NewLine(string name, UnityEngine.Material m, float width)
    {
        // Världskoordinater; 90° runt X lägger linjen platt mot marken.
        var lr = new GameObject(name).AddComponent<UnityEngine.LineRenderer>();
        lr.transform.SetParent(transform, false);
        lr.sharedMaterial = m;
        lr.widthMultiplier = width;
        lr.numCornerVertices = 4;
        lr.alignment = UnityEngine.LineAlignment.TransformZ;
        // TransformZ alignment together with this 90° tilt makes the line face up, flat on the
        // ground.
        lr.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        lr.useWorldSpace = true;
        lr.gameObject.layer = WorldLayer;
        return lr;
    }

    int _next = -1;
    List<Vector3> _allPts = new List<Vector3>();

    void SetNext(int next)
    {
        _next = next;
        // Zeroing the timer makes the next LateUpdate reroute toward the new stop immediately.
        _approach = null;
        _nextRoute = 0;
        DrawLines();
        for (int i = 0; i < _beacons.Count; i++)
        {
            var b = _beacons[i];
            var c = b.Visited ? Dim : Turq;
            // Reading .material gives each renderer its own material instance, so one beacon's
            // color does not change the others.
            b.Ring.GetComponent<Renderer>().material.SetColor("_BaseColor", c * (b.Visited ? 0.8f : 1.4f));
            b.Pillar.GetComponent<Renderer>().material.SetColor("_BaseColor", new Color(c.r, c.g, c.b, b.Visited ? 0.15f : 0.45f));
            b.Icon.GetComponent<Renderer>().material.SetColor("_BaseColor", b.Visited ? Dim : MapColor);
            b.Num.color = b.Visited ? new Color(1, 1, 1, 0.6f) : Color.white;
        }
    }

    void LateUpdate()
    {
        var cam = Camera.main;
        float t = Time.time;

        for (int i = 0; i < _beacons.Count; i++)
        {
            var b = _beacons[i];
            // The rotation points from the camera toward the text, so the number reads the right
            // way round from any side.
            if (cam != null) b.Num.transform.rotation = Quaternion.LookRotation(
                b.Num.transform.position - cam.transform.position);

            // Nästa stopp pulserar
            float s = (i == _next) ? 1f + 0.12f * Mathf.Sin(t * 3f) : 1f;
            b.Pillar.localScale = new Vector3(1.2f * s, 20f, 1.2f * s);
            b.Ring.localScale = new Vector3(8f * s, 0.04f, 8f * s);
        }

        UpdateRoute();

        // Pilen: var frame — nästa stopp kan ligga i andra änden av världen,
        // och vägvisaren ska ändå peka dit.
        if (_arrow == null) return;
        bool visa = _player != null && _next >= 0 && _next < _beacons.Count
                    && !ObjectScene.IsOpen;
        if (visa)
        {
            var dir = _beacons[_next].Pos - _player.position;
            dir.y = 0;
            // The check uses horizontal distance only. Within 12 m the beacon itself is enough, so
            // the arrow hides.
            visa = dir.magnitude > 12f;   // framme under markören — stopp räcker som indikation
            if (visa)
            {
                // Riktningen mot första punkten längs vägen som ligger mer än
                // 7 m bort; utan väg pekar pilen rakt på stoppet.
                var d = dir.normalized;
                if (_approach != null)
                    foreach (var q in _approach)
                    {
                        var to = q - _player.position; to.y = 0;
                        if (to.magnitude > 7f) { d = to.normalized; break; }
                    }

                // The arrow floats 3.2 m ahead of the player toward the chosen direction, just
                // above the ground.
                _arrow.position = _player.position + d * 3.2f + Vector3.up * 0.12f;
                _arrow.rotation = Quaternion.LookRotation(d);
                float p = 1f + 0.08f * Mathf.Sin(t * 4f);
                _arrow.localScale = new Vector3(p, 1f, p);
            }
        }
        // Active state is set only on change, to avoid redundant SetActive calls each frame.
        if (_arrow.gameObject.activeSelf != visa) _arrow.gameObject.SetActive(visa);
    }
}
