/*
 * Shows roadworks and ferry routes near the player, fetched from a web service as lat/lon data and
 * placed in the local world frame. Update refetches the data periodically or after a long move,
 * builds or removes era-styled roadwork models by distance, moves ferry boats along their routes
 * by real wall-clock time against each departure, and runs the player's own ferry ride. Ferry
 * route geometry does not come from the fetch: tile code stores ferry lines in the static
 * FerryLines cache, and StepFerry later matches each fetched ferry to the nearest cached line.
 * Foam patches spawned behind boats and in wind are aged and faded every frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Vägarbeten och färjor i världen här och nu.</summary>
public class RoadInfo : MonoBehaviour
{
    /// <summary>
    /// Update does nothing while Player is null; UpdateRide, Disembark and TestBoard read
    /// components from it.
    /// </summary>
    public Transform Player;
    public Hud Hud;

    /// <summary>
    /// Rebuilt from scratch on every successful Fetch, so each work's Told flag and model last only
    /// until the next fetch.
    /// </summary>
    readonly List<Work> _works = new();
    readonly List<Ferry> _ferries = new();
    /// <summary>
    /// Starts far away so the distance test in Update fires a fetch on the first frame.
    /// </summary>
    Vector3 _fetchedAt = new(1e9f, 0, 1e9f);
    /// <summary>
    /// Game time of the next periodic refetch; moved 300 s ahead each time a fetch starts.
    /// </summary>
    float _nextFetch = 30f;
    /// <summary>
    /// Cooldown end for Stumbles; a stumble blocks the next one for 4 s.
    /// </summary>
    float _nextStumble;

    // Egen båtfärd
    Ferry _rideF; long _rideT; bool _rideFromA; string _rideTo; bool _riding; float _nextOffer;
    /// <summary>
    /// Set while a ride offer is on the HUD, so the prompt is hidden once no ferry end is in reach.
    /// </summary>
    string _offered;

    /// <summary>
    /// Creates a new GameObject carrying this component and wires in the player and HUD.
    /// </summary>
    public static RoadInfo Create(Transform player, Hud hud)
    {
        var go = new GameObject("RoadInfo");
        var r = go.AddComponent<RoadInfo>(); r.Player = player; r.Hud = hud; return r;
    }

    /// <summary>
    /// Ferry polylines per tile key, in local XZ stored as Vector2 (y holds z). All reads and
    /// writes go through lock(FerryLines).
    /// </summary>
    static readonly Dictionary<(int, int), List<Vector2[]>> FerryLines = new();

    /// <summary>
    /// Collects every line feature of class "ferry" from the tile's "transportation" layer and
    /// converts each ring's tile coordinates to local coordinates. It returns an empty list when
    /// the layer is missing.
    /// </summary>
    public static List<Vector2[]> FerryLinesFromTile(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y)
    {
        var res = new List<Vector2[]>();
        if (!layers.TryGetValue("transportation", out var tl)) return res;
        foreach (var f in tl.Features)
        {
            if (f.Type != MvtGeomType.LineString || f.GetString("class") != "ferry") continue;
            foreach (var ring in f.Rings)
            {
                // A single point cannot form a route segment.
                if (ring.Count < 2) continue;
                var pts = new Vector2[ring.Count];
                for (int k = 0; k < ring.Count; k++)
                {
                    var (lx, lz) = frame.TilePointToLocal(z, x, y, ring[k].X, ring[k].Y, tl.Extent);
                    pts[k] = new Vector2((float)lx, (float)lz);
                }
                res.Add(pts);
            }
        }
        return res;
    }

    public static void SetFerryLines((int, int) tile, List<Vector2[]> lines)
    {
        lock (FerryLines)
        {
            // A null or empty list removes the tile entry, so tiles without ferries leave no key
            // behind.
            if (lines == null || lines.Count == 0) FerryLines.Remove(tile);
            else FerryLines[tile] = lines;
        }
    }

    public static void RemoveTile((int, int) tile)
    {
        lock (FerryLines) FerryLines.Remove(tile);
    }

    void Update()
    {
        if (Player == null) return;
        // Refetches after 300 s or after moving more than 2000 m horizontally or vertically
        // (4,000,000 is 2000 squared).
        if (Time.time > _nextFetch || (Player.position - _fetchedAt).sqrMagnitude > 4_000_000f)
        {
            // The timer and position are reset before the coroutine runs, so a slow or failed
            // request is not restarted every frame.
            _nextFetch = Time.time + 300f;
            _fetchedAt = Player.position;
            StartCoroutine(Fetch());
        }

        // Work models and boats are rebuilt when this era value changes, because each era has its
        // own look.
        int era = AmbientLife.Era;
        var pp = Player.position;
        Stumbles(pp);
        foreach (var w in _works)
        {
            var d = w.Pos - pp; d.y = 0;
            // Models exist only within 600 m horizontally; farther ones are destroyed and rebuilt
            // when the player returns.
            bool near = d.sqrMagnitude < 600f * 600f;
            // Era starts at -1 in Fetch, so a work gets built on its first frame within range.
            if (near && (w.T == null || w.Era != era))
            {
                if (w.T != null) Destroy(w.T.gameObject);
                w.T = BuildWork(w, era); w.Era = era;
            }
            else if (!near && w.T != null) { Destroy(w.T.gameObject); w.T = null; }

            // The toast is shown once per work entry, within 25 m, with the description added only
            // when it is not empty.
            if (!w.Told && d.sqrMagnitude < 25f * 25f)
            {
                w.Told = true;
                Hud?.Toast(w.Type + (string.IsNullOrEmpty(w.Desc) ? "" : ": " + w.Desc), 4f);
            }
        }

        foreach (var f in _ferries)
            StepFerry(f, era, pp);
        // Runs after StepFerry has resolved each ferry's Line, Len and EndA, which the offer and
        // ride logic need.
        UpdateRide(pp);

        UpdateFoam();
        Look.AnimateWater(Time.time, WorldWeather.Instance != null ? WorldWeather.Instance.WindMs : 3f, 225f);
    }

    void Stumbles(Vector3 pp)
    {
        // No stumbling while flying or standing on a ferry deck.
        if (Time.time < _nextStumble || Flight.Active || Avatar.OnDeck) return;
        var pc = Player.GetComponent<PlayerController>();
        var av = pc != null ? pc.Avatar : null;
        // Only a walking avatar moving at 1.2 or more trips; swimming or slow movement is ignored.
        if (av == null || av.Swimming || av.Speed < 1.2f) return;
        foreach (var w in _works)
        {
            if (w.T == null || !w.T.gameObject.activeSelf) continue;
            var d = pp - w.Pos; d.y = 0;
            // Uses a 3 m horizontal radius around the work's position rather than its collider,
            // and only for works whose model is built and active.
            if (d.magnitude > 3f) continue;
            _nextStumble = Time.time + 4f;
            av.Stumble();
            Debug.Log("Snubblade vid vägbygget: " + w.Type);
            Celebrate.WorldBurst(pp + Vector3.up * 0.3f, Palette.Hex("A89A86"), 22, 2.2f);
            // Pushes away from the work. When the player stands almost exactly on its position the
            // direction would be degenerate, so the push goes backwards instead.
            StartCoroutine(PushBack(pc, d.sqrMagnitude > 0.01f ? d.normalized : -Player.forward));
            break;
        }
    }

    /// <summary>
    /// Takes player control away for about 0.9 s: for 0.5 s the CharacterController moves 3.5 m/s
    /// along dir with a small downward pull, then a 0.4 s pause before control returns.
    /// </summary>
    IEnumerator PushBack(PlayerController pc, Vector3 dir)
    {
        var cc = pc.GetComponent<CharacterController>();
        pc.enabled = false;
        float t = 0;
        while (t < 0.5f)
        {
            t += Time.deltaTime;
            if (cc != null) cc.Move(dir * (3.5f * Time.deltaTime) + Vector3.down * (2f * Time.deltaTime));
            yield return null;
        }
        yield return new WaitForSeconds(0.4f);
        if (pc != null) pc.enabled = true;
    }

    /// <summary>m/s</summary>
    float FerrySpeed => AmbientLife.Era >= 1880 ? (AmbientLife.Era >= 1950 ? 4f : 3f) : 1.5f;

    /// <summary>
    /// Wind speed scaled so that 9 m/s gives 1, clamped to 0.2..1.2. With no weather instance, 3
    /// m/s gives 0.33.
    /// </summary>
    static float WindAmp => Mathf.Clamp((WorldWeather.Instance != null ? WorldWeather.Instance.WindMs : 3f) / 9f, 0.2f, 1.2f);

    /// <summary>
    /// Rocking scale per era; the older eras get the larger value and so rock more.
    /// </summary>
    float BoatSize => AmbientLife.Era >= 1880 ? (AmbientLife.Era >= 1950 ? 0.7f : 1.3f) : 2.2f;

    /// <summary>
    /// Returns heave as an up offset and roll/pitch as tilt, from summed sines with phase ph so
    /// boats are out of step. Example: wind 9 m/s in era 1900 gives a = 1 × 1.3; roll peaks near
    /// (2.5 + 0.6) × 1.3 ≈ 4° and heave near 0.29 m.
    /// </summary>
    Vector3 Wave(float t, float ph, out Quaternion tilt)
    {
        float a = WindAmp * BoatSize;
        float roll = Mathf.Sin(t * 0.9f + ph) * 2.5f * a + Mathf.Sin(t * 2.1f + ph * 1.7f) * 0.6f * a;
        float pitch = Mathf.Sin(t * 0.6f + ph * 0.5f) * 1.6f * a;
        tilt = Quaternion.Euler(pitch, 0, roll);
        return Vector3.up * (Mathf.Sin(t * 0.8f + ph) * 0.22f * a);
    }

    /// <summary>
    /// Template material for foam. Each patch changes its renderer's material, which gives that
    /// renderer its own copy; UpdateFoam destroys that copy with the patch.
    /// </summary>
    static Material _foamMat;

    /// <summary>
    /// Places a flat, collider-less cylinder just above water level, oriented along dir. Whitecaps
    /// ignore width and life and use a fixed size and a 2.5 s life.
    /// </summary>
    public void SpawnFoam(Vector3 at, Vector3 dir, float width, bool whitecap, float life = 7f, float alpha = 0.55f)
    {
        if (_foamMat == null) _foamMat = Look.Transparent(new Color(1f, 1f, 1f, 0.55f));
        var f = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        Destroy(f.GetComponent<Collider>());
        f.layer = PlaceMarker.WorldOnlyLayer;
        f.transform.SetParent(transform, false);
        f.transform.position = new Vector3(at.x, 0.06f, at.z);
        f.transform.rotation = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : Quaternion.identity;
        f.transform.localScale = whitecap ? new Vector3(1.2f, 0.01f, 0.5f) : new Vector3(width, 0.01f, width * 0.6f);
        var r = f.GetComponent<MeshRenderer>();
        r.material = _foamMat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.material.SetColor("_BaseColor", new Color(1, 1, 1, alpha));
        // Grow is added to the scale per second, so wake patches widen in proportion to their
        // width.
        _foam.Add(new Foam { T = f.transform, Born = Time.time, Life = whitecap ? 2.5f : life, Alpha = alpha,
            Grow = whitecap ? new Vector3(0.4f, 0f, 0.2f) : new Vector3(width * 0.35f, 0f, width * 0.15f) });
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not skip entries. Alpha fades linearly to zero over Life;
    /// for example, 0.55 with life 7 is 0.275 at 3.5 s.
    /// </summary>
    void UpdateFoam()
    {
        for (int i = _foam.Count - 1; i >= 0; i--)
        {
            var w = _foam[i]; float a = Time.time - w.Born;
            // Patches whose object is gone are dropped from the list as well as expired ones.
            if (w.T == null || a > w.Life) { if (w.T != null) { Destroy(w.T.GetComponent<MeshRenderer>().material); Destroy(w.T.gameObject); } _foam.RemoveAt(i); continue; }
            w.T.localScale += w.Grow * Time.deltaTime;
            w.T.GetComponent<MeshRenderer>().material.SetColor("_BaseColor", new Color(1, 1, 1, w.Alpha * (1 - a / w.Life)));
        }
    }

    /// <summary>
    /// Runs a two-phase ride state machine. While _rideF is set and the departure time is still
    /// ahead, it shows a waiting prompt; once the time has passed, it places the player on the
    /// route by elapsed real time. Without a ride, it offers departures at nearby ferry ends.
    /// </summary>
    void UpdateRide(Vector3 pp)
    {
        var pc = Player.GetComponent<PlayerController>();
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (_rideF != null)
        {
            var f = _rideF;
            // The prompt is refreshed once a second so the departure time, shown in local HH:mm,
            // stays on screen with its cancel action.
            if (now < _rideT)
            {
                if (Time.time > _nextOffer) { _nextOffer = Time.time + 1f;
                    Hud?.ShowAction(string.Format(S.FerryWaiting, System.DateTimeOffset.FromUnixTimeSeconds(_rideT).ToLocalTime().ToString("HH:mm")) + " · " + S.FerryCancel, CancelRide); }
                return;
            }
            // Boarding happens once, at the first frame past departure: control goes off and the
            // avatar is flagged on deck.
            if (!_riding)
            {
                _riding = true;
                if (pc != null) pc.enabled = false;
                Avatar.OnDeck = true;          // avataren står kvar i båten
                Hud?.HideAction();
            }
            // Distance travelled is elapsed seconds since departure times the era speed; example:
            // 100 s at 3 m/s is 300 m along the route.
            float s = (float)(System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - _rideT) * FerrySpeed;
            if (s >= f.Len) { Disembark(); return; }
            // Along measures from Line[0], so a trip from the other end is mirrored as Len − s.
            var pos = Along(f.Line, _rideFromA ? s : f.Len - s, out var d);
            var pb = Wave(Time.time, f.Name.Length, out var tl);
            // 1.6 m above the route plus the same wave as the boats, using the name length as
            // phase.
            Player.position = pos + Vector3.up * 1.6f + pb;
            if (d.sqrMagnitude > 0.01f) Player.rotation = Quaternion.LookRotation(_rideFromA ? d : -d) * tl;
            return;
        }

        // Offers are scanned once a second, not every frame.
        if (Time.time < _nextOffer) return;
        _nextOffer = Time.time + 1f;
        foreach (var f in _ferries)
        {
            if (f.Line == null || f.Dep.Count == 0) continue;
            var a = f.Line[0]; var b = f.Line[^1];
            // Horizontal distances to both route ends; only within 40 m of either end, and not
            // while flying, is a ride offered.
            float da = (new Vector3(a.x, pp.y, a.z) - pp).magnitude;
            float db = (new Vector3(b.x, pp.y, b.z) - pp).magnitude;
            if (Mathf.Min(da, db) > 40f || Flight.Active) continue;
            // Line[0] is treated as the EndA end, so being nearer to it means leaving from EndA.
            bool fromA = da < db;
            // Finds the departure-port name for the end the player stands at; OtherEnd supplies
            // the name of the far end.
            string dest = fromA ? f.EndA : OtherEnd(f);
            foreach (var dep in f.Dep)
            {
                // The first departure from that port that is not more than 20 s past is offered.
                if (dep.From != dest || dep.T < now - 20) continue;
                string key = f.Name + dep.T;
                Hud?.ShowAction(string.Format(S.FerryTake, dep.To), () =>
                {
                    // Accepting records the ride. Setting _nextOffer to 0 makes the waiting prompt
                    // appear on the very next frame.
                    _rideF = f; _rideT = dep.T; _rideFromA = fromA; _rideTo = dep.To; _riding = false; _nextOffer = 0;
                });
                _offered = key; return;
            }
        }
        // Reached only when no ferry produced an offer this pass.
        if (_offered != null) { _offered = null; Hud?.HideAction(); }
    }

    /// <summary>
    /// Returns the first departure port that differs from EndA, or null when every departure leaves
    /// from EndA.
    /// </summary>
    static string OtherEnd(Ferry f)
    {
        foreach (var d in f.Dep) if (d.From != f.EndA) return d.From;
        return null;
    }

    /// <summary>
    /// Drops the ride in either phase and gives control back.
    /// </summary>
    void CancelRide()
    {
        _rideF = null; _riding = false; Avatar.OnDeck = false; Hud?.HideAction();
        var pc = Player.GetComponent<PlayerController>();
        if (pc != null) pc.enabled = true;
    }

    /// <summary>
    /// Puts the player on land near the arrival end. It samples road segments within 600 m every 5
    /// m and keeps the closest sample whose downward ray hits nothing on layer 27. If none
    /// qualifies, the route end itself is used.
    /// </summary>
    void Disembark()
    {
        var f = _rideF;
        // The arrival end is the opposite of the departure end: Line[^1] when leaving from A.
        var end = _rideFromA ? f.Line[^1] : f.Line[0];
        var at = end;
        float best = float.MaxValue;
        var roads = new List<(Vector3 A, Vector3 B)>();
        RoadGraph.SegmentsNear(end, 600f, roads, 600);
        foreach (var (A, B) in roads)
        {
            float len = Vector3.Distance(A, B);
            for (float t = 0; t <= len; t += 5f)
            {
                var q = Vector3.Lerp(A, B, len > 0 ? t / len : 0);
                float d = (q - end).sqrMagnitude;
                // Samples that are farther than the best so far skip the raycast.
                if (d >= best || Physics.Raycast(q + Vector3.up * 5, Vector3.down, 10f, 1 << 27,
                    QueryTriggerInteraction.Ignore)) continue;
                best = d; at = q;
            }
        }
        Avatar.OnDeck = false;
        var cc = Player.GetComponent<CharacterController>();
        // The controller is switched off around the teleport, as Unity's CharacterController can
        // override a direct position change.
        if (cc != null) cc.enabled = false;
        Player.position = at + Vector3.up * 1f;
        if (cc != null) cc.enabled = true;
        var pc = Player.GetComponent<PlayerController>();
        if (pc != null) pc.enabled = true;
        Hud?.Toast(string.Format(S.FerryArrived, _rideTo), 4f);
        _rideF = null; _riding = false;
    }

    /// <summary>
    /// Moves the player to the start of the ferry whose Line[0] is nearest and starts a ride at
    /// once. It returns false when no ferry has a line and departures, or when no departure from
    /// EndA is within the last 600 s or later.
    /// </summary>
    public bool TestBoard(Vector3 from, out string info)
    {
        info = null;
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Ferry best = null; float b = float.MaxValue;
        foreach (var f in _ferries)
        {
            if (f.Line == null || f.Dep.Count == 0) continue;
            // Only the Line[0] end is compared, since the ride is always started from A.
            float d = (f.Line[0] - from).sqrMagnitude;
            if (d < b) { b = d; best = f; }
        }
        if (best == null) return false;
        // Takes the first matching departure in list order.
        foreach (var dep in best.Dep)
        {
            // från A:s ände, inte en passerande tur som kommer rakt emot en
            if (dep.From != best.EndA || dep.T < now - 600) continue;
            var cc = Player.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            Player.position = best.Line[0] + Vector3.up * 1f;
            if (cc != null) cc.enabled = true;
            // Setting the departure 20 s in the past makes UpdateRide board on its next frame,
            // with the boat already 20 s × speed along.
            _rideF = best; _rideT = now - 20; _rideFromA = true; _rideTo = dep.To; _riding = false;
            info = $"{best.Name}: {dep.From} → {dep.To}, {best.Len:0} m";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Requests roadworks and ferries for the player's lat/lon, formatted with invariant culture
    /// and four decimals. Any transport failure, a parse error or a reply whose "ok" is not 1 ends
    /// the coroutine and keeps the old lists.
    /// </summary>
    IEnumerator Fetch()
    {
        // The coordinates are taken when the request starts, not when the reply arrives.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(Player.position.x, Player.position.z);
        var inv = CultureInfo.InvariantCulture;
        using var req = UnityWebRequest.Get(Net.TelroRix($"heritage-hunter-game/roadinfo.php?lat={lat.ToString("0.0000", inv)}&lon={lon.ToString("0.0000", inv)}"));
        req.timeout = 40;
        yield return req.SendWebRequest();
        // req is disposed by the using declaration when the coroutine ends, including on early
        // yield break.
        if (req.result != UnityWebRequest.Result.Success) yield break;
        JObject j;
        LocalFrame frame;
        try { j = JObject.Parse(req.downloadHandler.text); if ((int?)j["ok"] != 1) yield break; }
        catch { yield break; }
        frame = GameBootstrap.Frame;

        foreach (var w in _works) if (w.T != null) Destroy(w.T.gameObject);
        _works.Clear();
        // Each work is an array [lat, lon, type, description]; a missing "works" key yields an
        // empty list.
        foreach (JArray w in (JArray)j["works"] ?? new JArray())
        {
            var (lx, lz) = frame.ToLocal((double)w[0], (double)w[1]);
            var raw = new Vector3((float)lx, 0, (float)lz);
            // Snapped to a street within 25 m when one is found; otherwise the raw position is
            // kept.
            _works.Add(new Work
            {
                Pos = RoadGraph.SnapToStreet(raw, 25f, out var at) ? at : raw,
                Type = (string)w[2], Desc = (string)w[3],
                Era = -1,
            });
        }

        foreach (var f in _ferries)
            foreach (var b in f.Boats) if (b != null) Destroy(b.gameObject);
        _ferries.Clear();
        // Each ferry has a midpoint, a name and "dep" arrays [unix seconds, from, to]. Line stays
        // null until StepFerry resolves it.
        foreach (JObject f in (JArray)j["ferries"] ?? new JArray())
        {
            var (lx, lz) = frame.ToLocal((double)f["lat"], (double)f["lon"]);
            var fer = new Ferry { Name = (string)f["name"], Mid = new Vector3((float)lx, 0, (float)lz) };
            foreach (JArray d in (JArray)f["dep"] ?? new JArray())
                fer.Dep.Add(((long)d[0], (string)d[1], (string)d[2]));
            _ferries.Add(fer);
        }
        Debug.Log($"Vägarbeten {_works.Count}, färjeleder {_ferries.Count}");
    }

    /// <summary>
    /// Finds the cached ferry line that holds the vertex nearest to mid, searching every tile. The
    /// starting bound of 4,000,000 limits this to 2000 m, and null is returned when nothing is that
    /// close.
    /// </summary>
    static Vector3[] FindLine(Vector3 mid)
    {
        Vector2[] best = null; float bd = 4_000_000f;
        var m = new Vector2(mid.x, mid.z);
        lock (FerryLines)
            foreach (var t in FerryLines.Values)
                foreach (var l in t)
                    foreach (var p in l)
                    {
                        float d = (p - m).sqrMagnitude;
                        if (d >= bd) continue;
                        bd = d; best = l;
                    }
        if (best == null) return null;
        var r = new Vector3[best.Length];
        // Vector2.y becomes z, with water height 0.
        for (int i = 0; i < best.Length; i++) r[i] = new Vector3(best[i].x, 0, best[i].y);
        return r;
    }

    /// <summary>
    /// Returns the point at distance s along the polyline and that segment's direction, by
    /// subtracting segment lengths until s fits. Example: segments 10 and 20 with s = 15 gives 5 m
    /// into the second, 25% along it.
    /// </summary>
    static Vector3 Along(Vector3[] line, float s, out Vector3 dir)
    {
        dir = Vector3.forward;
        for (int i = 1; i < line.Length; i++)
        {
            float seg = Vector3.Distance(line[i - 1], line[i]);
            // The last segment takes any remainder, and Clamp01 holds the point at the end when s
            // exceeds the total.
            if (s <= seg || i == line.Length - 1)
            {
                dir = (line[i] - line[i - 1]).normalized;
                return Vector3.Lerp(line[i - 1], line[i], Mathf.Clamp01(seg > 0 ? s / seg : 0));
            }
            s -= seg;
        }
        return line[^1];
    }

    /// <summary>
    /// Positions one boat per active voyage of a ferry by comparing wall-clock time against each
    /// departure. It also spawns wake and whitecap foam near the player. Line, Len and EndA are
    /// resolved lazily here the first time the ferry is within range.
    /// </summary>
    void StepFerry(Ferry f, int era, Vector3 pp)
    {
        var d0 = f.Mid - pp;
        // Beyond 4 km of the midpoint, boats are hidden but kept, and line lookup waits.
        if (d0.sqrMagnitude > 4_000f * 4_000f)
        {
            foreach (var b in f.Boats) if (b != null) b.gameObject.SetActive(false);
            return;
        }
        // If no cached line is near yet, the lookup is retried every frame until tiles provide
        // one.
        if (f.Line == null)
        {
            f.Line = FindLine(f.Mid);
            if (f.Line == null) return;
            f.Len = 0; for (int i = 1; i < f.Line.Length; i++) f.Len += Vector3.Distance(f.Line[i - 1], f.Line[i]);
            // EndA is the port of the first departure listed, and it is assumed to lie at Line[0].
            if (f.Dep.Count > 0) f.EndA = f.Dep[0].From;
        }
        // Boats are destroyed on an era change and rebuilt below in the new style.
        if (f.Era != era)
        {
            foreach (var b in f.Boats) if (b != null) Destroy(b.gameObject);
            f.Boats.Clear();
            f.Era = era;
        }

        // The same per-era speeds as FerrySpeed, but from the era value passed in.
        float speed = era < 1880 ? 1.5f : era < 1950 ? 3f : 4f;
        float dur = f.Len / speed;
        double now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        var voyages = new List<(float S, bool FromA)>();
        (long T, string From, string To) last = default;
        bool any = false;
        foreach (var dep in f.Dep)
        {
            // A departure is under way for Len/speed seconds. Example: Len 600 at 3 m/s lasts 200
            // s, and 50 s after departure the boat is 150 m out.
            if (dep.T <= now && now < dep.T + dur) voyages.Add(((float)(now - dep.T) * speed, dep.From == f.EndA));
            if (dep.T <= now) { last = dep; any = true; }
        }
        // The player's own ride is shown as a boat too, unless a scheduled voyage in the same
        // direction is already within 8 m of it.
        if (_rideF != null && _riding && _rideF.Name == f.Name)
        {
            float s = (float)(now - _rideT) * speed;
            bool dup = false;
            foreach (var v in voyages) if (v.FromA == _rideFromA && Mathf.Abs(v.S - s) < 8f) dup = true;
            if (!dup && s >= 0 && s < f.Len)
                voyages.Add((s, _rideFromA));
        }
        // With nothing under way, one boat waits at the arrival end of the last past trip. If no
        // departure has passed yet, it waits at Line[0].
        if (voyages.Count == 0)
            voyages.Add((any ? f.Len : 0f, !any || last.From == f.EndA));

        // Boats are only added, never removed here; extra ones are hidden below.
        while (f.Boats.Count < voyages.Count)
        {
            var b = BuildFerry(era); f.Boats.Add(b);
        }
        for (int i = 0; i < f.Boats.Count; i++)
        {
            var b = f.Boats[i];
            if (i >= voyages.Count) { b.gameObject.SetActive(false); continue; }
            b.gameObject.SetActive(true);
            // S counts from the departure port, so trips from the other end are mirrored to Len −
            // S from Line[0].
            float s = voyages[i].FromA ? voyages[i].S : f.Len - voyages[i].S;
            var pos = Along(f.Line, Mathf.Clamp(s, 0, f.Len), out var d);
            if (!voyages[i].FromA) d = -d;
            // The phase differs per boat index and per ferry name length so boats do not rock in
            // step.
            float ph = i * 1.9f + f.Name.Length;
            var pb = Wave(Time.time, ph, out var tl);
            b.position = pos + pb;
            if (d.sqrMagnitude > 0.01f) b.rotation = Quaternion.LookRotation(d) * tl;

            // Skum efter akter under gång, vita skum när det blåser
            bool under = voyages[i].S > 1 && voyages[i].S < f.Len - 1;
            d0 = pos - pp;
            // Foam spawns only within 700 m, at most every 0.45 s per boat.
            if (d0.sqrMagnitude < 700f * 700f && (!_nextFoam.TryGetValue(b, out float next) || Time.time > next))
            {
                _nextFoam[b] = Time.time + 0.45f;
                // Wake width and the stern offset grow with the era's boat size; no wake is left
                // while within 1 m of either end.
                float w = era >= 1950 ? 10f : era >= 1880 ? 7f : 4f;
                if (under) SpawnFoam(pos - d * (era >= 1950 ? 20f : era >= 1880 ? 12f : 5f), d, w, false);
                // Whitecaps begin when WindAmp passes 0.65, which is about 5.9 m/s of wind,
                // scattered up to 40 m from the boat.
                if (WindAmp > 0.65f)
                {
                    var off = Random.insideUnitCircle * 40f;
                    SpawnFoam(pos + new Vector3(off.x, 0, off.y), Random.insideUnitSphere, 1, true);
                }
            }
        }
    }

    /// <summary>
    /// Materials are cached by hex string, so all models of a color share one instance.
    /// </summary>
    static Material M(string hex, float s = 0.2f)
    {
        if (!Mats.TryGetValue(hex, out var m)) Mats[hex] = m = Look.Solid(Palette.Hex(hex), s);
        return m;
    }
    static readonly Dictionary<string, Material> Mats = new();

    /// <summary>
    /// Builds a visual-only part: no collider, world-only layer, no shadows, and a shared material
    /// so no copy is made.
    /// </summary>
    static Transform P(PrimitiveType t, Transform parent, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
    {
        var g = GameObject.CreatePrimitive(t);
        Destroy(g.GetComponent<Collider>());
        g.layer = PlaceMarker.WorldOnlyLayer;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localScale = scale;
        g.transform.localRotation = Quaternion.Euler(euler);
        var r = g.GetComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return g.transform;
    }

    /// <summary>
    /// Builds the era's roadwork model under this object at the work's position. It adds one box
    /// collider that covers the whole model.
    /// </summary>
    Transform BuildWork(Work w, int era)
    {
        var root = new GameObject("Vägarbete").transform;
        root.SetParent(transform, false);
        root.position = w.Pos;
        {
            // Cross(up, along) is horizontal and across the street, so the model's local x axis
            // lies along the road and the parts spread on x line up with it.
            if (RoadGraph.SnapToStreet(w.Pos, 25f, out _, out var along) && along.sqrMagnitude > 0.01f)
                root.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, along));
        }

        // The thresholds 1950 and 1880 pick the same three eras used for ferry speed and boat
        // size.
        if (era >= 1950)
        {
            for (int k = -1; k <= 1; k++)
                P(PrimitiveType.Cube, root, new Vector3(k * 1.3f, 0.9f, 0), new Vector3(1.2f, 0.25f, 0.06f),
                    M(k == 0 ? "C8352E" : "EEEAE2"));
            P(PrimitiveType.Cube, root, new Vector3(-2f, 0.45f, 0), new Vector3(0.08f, 0.9f, 0.08f), M("2E2F31"));
            P(PrimitiveType.Cube, root, new Vector3(2f, 0.45f, 0), new Vector3(0.08f, 0.9f, 0.08f), M("2E2F31"));
            for (int i = 0; i < 3; i++)
                P(PrimitiveType.Cylinder, root, new Vector3(-1.5f + i * 1.5f, 0.3f, 1.2f), new Vector3(0.35f, 0.3f, 0.35f), M("D9772B"));
            P(PrimitiveType.Sphere, root, new Vector3(2f, 1.05f, 0), Vector3.one * 0.2f, Look.Glow(new Color(1, .75f, .2f), 2f));
        }
        else if (era >= 1880)
        {
            for (int k = -1; k <= 1; k += 2)
            {
                P(PrimitiveType.Cube, root, new Vector3(k * 1.6f, 0.45f, 0.25f), new Vector3(0.08f, 0.9f, 0.08f), M("6B5440"), new Vector3(15, 0, 0));
                P(PrimitiveType.Cube, root, new Vector3(k * 1.6f, 0.45f, -0.25f), new Vector3(0.08f, 0.9f, 0.08f), M("6B5440"), new Vector3(-15, 0, 0));
            }
            P(PrimitiveType.Cube, root, new Vector3(0, 0.9f, 0), new Vector3(3.6f, 0.18f, 0.08f), M("C9B9A0"));
            P(PrimitiveType.Cube, root, new Vector3(1.6f, 1.15f, 0), new Vector3(0.18f, 0.25f, 0.18f), Look.Glow(new Color(1, .7f, .35f), 1.6f));
            P(PrimitiveType.Sphere, root, new Vector3(0, 0.3f, 1.6f), new Vector3(2.2f, 0.8f, 1.6f), M("8A8274"));
        }
        else
        {
            P(PrimitiveType.Cylinder, root, new Vector3(0, 0.7f, 0), new Vector3(0.25f, 2f, 0.25f), M("5A4A3C"), new Vector3(0, 0, 90));
            P(PrimitiveType.Cube, root, new Vector3(-1.8f, 0.4f, 0), new Vector3(0.2f, 0.8f, 0.2f), M("5A4A3C"));
            P(PrimitiveType.Cube, root, new Vector3(1.8f, 0.4f, 0), new Vector3(0.2f, 0.8f, 0.2f), M("5A4A3C"));
            P(PrimitiveType.Sphere, root, new Vector3(-0.8f, 0.35f, 1.5f), new Vector3(2f, 0.9f, 1.5f), M("8A8274"));

            var man = new GameObject("Arbetare").transform;
            man.SetParent(root, false);
            man.localPosition = new Vector3(1f, 0, 1.4f);
            P(PrimitiveType.Cube, man, new Vector3(0, 0.45f, 0), new Vector3(0.3f, 0.9f, 0.2f), M("3F4246"));
            P(PrimitiveType.Cube, man, new Vector3(0, 1.2f, 0), new Vector3(0.42f, 0.65f, 0.26f), M("6A6158"));
            P(PrimitiveType.Sphere, man, new Vector3(0, 1.66f, 0), new Vector3(0.26f, 0.28f, 0.26f), M("C9B8A6"));
            P(PrimitiveType.Cylinder, man, new Vector3(0.32f, 0.9f, 0.1f), new Vector3(0.05f, 0.7f, 0.05f), M("6B5440"), new Vector3(20, 0, 0));
        }

        // The collider sits on the root, so the player bumps into the site as a whole, separate
        // from the stumble check.
        var col = root.gameObject.AddComponent<BoxCollider>();
        col.center = new Vector3(0, 0.8f, 0.4f);
        col.size = new Vector3(4.2f, 1.6f, 2.4f);
        return root;
    }

    /// <summary>
    /// Builds a collider-less boat model for the era. StepFerry positions it every frame.
    /// </summary>
    Transform BuildFerry(int era)
    {
        var root = new GameObject("Vägfärja").transform;
        root.SetParent(transform, false);

        if (era >= 1950)
        {
            P(PrimitiveType.Cube, root, new Vector3(0, 0.6f, 0), new Vector3(12f, 1.6f, 40f), M("EEEAE2"));
            P(PrimitiveType.Cube, root, new Vector3(0, 1.45f, 0), new Vector3(11.4f, 0.1f, 38f), M("5E6670"));
            P(PrimitiveType.Cube, root, new Vector3(5f, 4f, 0), new Vector3(1.8f, 5f, 8f), M("D9D6CF"));
            P(PrimitiveType.Cube, root, new Vector3(5f, 6.8f, 0), new Vector3(2.2f, 0.6f, 4f), M("C8352E"));
        }
        else if (era >= 1880)
        {
            P(PrimitiveType.Cube, root, new Vector3(0, 0.6f, 0), new Vector3(8f, 1.6f, 24f), M("2E2F31"));
            P(PrimitiveType.Cube, root, new Vector3(0, 2f, -2f), new Vector3(5f, 1.6f, 8f), M("CFC8BA"));
            P(PrimitiveType.Cylinder, root, new Vector3(0, 4.2f, -2f), new Vector3(1.2f, 1.6f, 1.2f), M("2E2F31"));
            for (int i = 0; i < 3; i++)
                P(PrimitiveType.Sphere, root, new Vector3(0, 6.5f + i * 1.4f, -2.5f - i * 1.2f), Vector3.one * (1.4f + i * 0.6f), M("B9B6B0"));
        }
        else
        {
            P(PrimitiveType.Cube, root, new Vector3(0, 0.3f, 0), new Vector3(5f, 0.6f, 9f), M("5A4A3C"));
            P(PrimitiveType.Cube, root, new Vector3(0, 0.9f, 2.6f), new Vector3(5f, 0.5f, 0.1f), M("6B5440"));
            P(PrimitiveType.Cube, root, new Vector3(0, 0.9f, -2.6f), new Vector3(5f, 0.5f, 0.1f), M("6B5440"));
            P(PrimitiveType.Cube, root, new Vector3(0, 1.3f, 0.6f), new Vector3(0.5f, 0.6f, 1.6f), M("5A4A3E"));
            P(PrimitiveType.Cube, root, new Vector3(0, 1.1f, -1.4f), new Vector3(1.4f, 0.5f, 2f), M("6B5D4F"));
            P(PrimitiveType.Cube, root, new Vector3(1.8f, 1.4f, 3.5f), new Vector3(0.3f, 0.9f, 0.2f), M("3F4246"));
        }
        return root;
    }

    /// <summary>
    /// Told suppresses repeated toasts. Era holds the era the model was built for, starting at -1
    /// from Fetch.
    /// </summary>
    class Work { public Vector3 Pos; public string Type, Desc; public Transform T; public bool Told; public int Era; }
    /// <summary>
    /// Len is the summed polyline length in metres. EndA is the name of the Line[0] port, and Era
    /// starts at -1 so boats are built on the first step.
    /// </summary>
    class Ferry { public string Name; public Vector3 Mid; public Vector3[] Line; public float Len; public string EndA;
        public List<(long T, string From, string To)> Dep = new(); public List<Transform> Boats = new(); public int Era = -1; }

    /// <summary>
    /// Born and Life are in game seconds; Grow is the scale added per second.
    /// </summary>
    class Foam { public Transform T; public float Born, Life; public Vector3 Grow; public float Alpha = 0.55f; }
    readonly List<Foam> _foam = new();
    /// <summary>
    /// Next allowed foam time per boat transform.
    /// </summary>
    readonly Dictionary<Transform, float> _nextFoam = new();

    /// <summary>
    /// Set in Awake, so the most recently woken instance wins.
    /// </summary>
    public static RoadInfo Instance { get; private set; }
    void Awake() { Instance = this; }

    /// <summary>
    /// Finds the work nearest to from in 3D. It returns false when there are none, and also when
    /// the nearest work's description is null.
    /// </summary>
    public bool NearestWork(Vector3 from, out Vector3 pos, out string desc)
    {
        pos = default; desc = null;
        float b = float.MaxValue;
        foreach (var w in _works)
        {
            float d = (w.Pos - from).sqrMagnitude;
            if (d < b) { b = d; pos = w.Pos; desc = w.Desc; }
        }
        return desc != null;
    }

    /// <summary>
    /// Only boats that exist and are active count, so ferries beyond 4 km or without a built boat
    /// are skipped.
    /// </summary>
    public bool NearestFerry(Vector3 from, out Vector3 pos, out string name)
    {
        pos = default; name = null;
        float b = float.MaxValue;
        foreach (var f in _ferries) foreach (var bt in f.Boats)
        {
            if (bt == null || !bt.gameObject.activeSelf) continue;
            float d = (bt.position - from).sqrMagnitude;
            if (d < b) { b = d; pos = bt.position; name = f.Name; }
        }
        return name != null;
    }

    /// <summary>
    /// True only after departure has been reached and the player is aboard, not while waiting for
    /// the boat.
    /// </summary>
    public bool Riding { get => _riding; }
}
