/*
 * Polls a server every 30 seconds for users active within the last Minutes minutes. Each position
 * is snapped to a coarse grid, and users more than 6 km from the local frame origin are dropped.
 * One avatar per user id is kept in _live. Fetch creates, moves or destroys avatars and sets each
 * entry's target and velocity. Update glides every avatar toward its extrapolated target or, when
 * it is still, toward a random nearby wander point. The static _shown set mirrors the keys of
 * _live after each successful fetch, so other code can call Shows(id) without a reference to this
 * component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// Besökarna som just nu spelar i närheten (TelroRix).
/// Hämtas var 30:e sekund ur getAllClaimersAndDiscoveres.php med activeusers=1 och
/// visas som små avatarer med en grön lampa ovanpå och en namnetikett
/// (namn · nivå · senast på plats).
public class LivePlayers : MonoBehaviour
{
    public Transform Player;

    public int Count => _live.Count;

    /// <summary>
    /// Compares by the id's decimal string, because the keys come from the JSON as strings. The set
    /// is static, so every instance shares it, and it holds the ids from the latest successful
    /// fetch.
    /// </summary>
    public static bool Shows(int id) => _shown.Contains(id.ToString());
    static readonly HashSet<string> _shown = new HashSet<string>();

    /// <summary>
    /// Sent as minutesusers in every request; a change applies from the next poll.
    /// </summary>
    public int Minutes = 240;        // hur många minuter bakåt en spelare räknas som aktiv
    const float Poll = 30f;
    /// <summary>
    /// Grid steps in degrees; the longitude step is twice the latitude step.
    /// </summary>
    const double GridLat = 0.00045;
    const double GridLon = 0.0009;

    IEnumerator Start()
    {
        // Each Fetch runs to completion as a nested coroutine before the 30-second wait starts, so
        // polls never overlap.
        while (true)
        {
            yield return Fetch();
            yield return new WaitForSeconds(Poll);
        }
    }

    /// Nollställ: alla avatarer bort och hämtningen börjar om.
    public void Reset()
    {
        // Avatars whose transform is already destroyed are skipped.
        foreach (var L in _live.Values)
            if (L.T != null) Destroy(L.T.gameObject);
        _live.Clear();
        _shown.Clear();
        // Stopping first ends the running loop and any fetch in progress, so only the new loop
        // polls, and it fetches at once without waiting.
        StopAllCoroutines();
        StartCoroutine(Start());
    }

    IEnumerator Fetch()
    {
        string url = Net.TelroRix($"api/getAllClaimersAndDiscoveres.php?activeusers=1"
            + $"&minutesusers={Minutes}&addvasen=0&shownames=1");
        using (var req = UnityEngine.Networking.UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();
            // After a failed request or an unparsable body, the current avatars stay as they are
            // until the next poll.
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) { Debug.LogWarning("LivePlayers: " + req.error); yield break; }
            JArray arr;
            try { arr = JObject.Parse(req.downloadHandler.text)["CurrentUsers"] as JArray; }
            catch { yield break; }

            var seen = new HashSet<string>();
            var frame = GameBootstrap.Frame;
            // A missing CurrentUsers array counts as empty, so every existing avatar is removed
            // below.
            foreach (var g in arr ?? new JArray())
            {
                // Entries with unparsable coordinates, a position too far away, or an empty or
                // zero id are never added to seen, so any avatar they already had is removed as
                // gone.
                if (!double.TryParse((string)g["ULatitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double la) ||
                    !double.TryParse((string)g["ULongitude"], NumberStyles.Float, CultureInfo.InvariantCulture, out double lo))
                    continue;
                // Positionen avrundas till ett grovt rutnät innan den visas.
                la = Math.Round(la / GridLat) * GridLat;
                // Example: latitude 59.33312 / 0.00045 = 131851.38, which rounds to 131851, giving
                // 59.33295; nearby users collapse onto the same grid point.
                lo = Math.Round(lo / GridLon) * GridLon;
                var local = frame.ToLocal(la, lo);
                double x = local.Item1, z = local.Item2;
                // 3.6e7 is 6000 squared; e.g. x=4000, z=5000 gives 4.1e7, so that user is skipped.
                if (x * x + z * z > 3.6e7) continue; // längre bort än 6 km

                string id = (string)g["Id"] ?? "";
                if (id == "" || id == "0") continue;
                string name = (string)g["Name"];
                if (string.IsNullOrEmpty(name) || name == "Hidden") name = "TelroRix-spelare";
                // The logged-in user's own entry is found by comparing its id with the session id
                // as text.
                bool isMe = Session.LoggedIn && id == Session.Cid.ToString();
                if (isMe) name = S.YouOnSite;
                int level = (int?)g["Level"] ?? 0;
                string ago = MinutesAgo((string)g["LocTimeStamp"]);
                seen.Add(id);

                if (!_live.TryGetValue(id, out var L))
                {
                    _live[id] = L = Spawn(id, name, level);
                    // The translucent own-colour material is applied only when the avatar is first
                    // created.
                    if (isMe && L.A != null)
                    {
                        Material own = Look.Transparent(new Color(Palette.Success.r, Palette.Success.g, Palette.Success.b, 0.5f));
                        foreach (var mr in L.A.GetComponentsInChildren<MeshRenderer>())
                            mr.sharedMaterial = own;
                    }
                }

                var pos = new Vector3((float)x, 0f, (float)z);
                // FreeSpot may move the point. When it returns null the raw point is used and
                // Settled stays false, so Update keeps retrying once a second.
                var free = PlaceMarker.FreeSpot(pos);
                if (free.HasValue) pos = free.Value;
                // The first sighting places the avatar directly, with no movement.
                if (!L.Placed)
                {
                    L.T.position = pos;
                    L.Target = pos;
                    L.Wander = pos;
                    L.Placed = true;
                }
                else if ((pos - L.Target).sqrMagnitude > 1f)
                {
                    // The jump since the previous target is spread over the elapsed time, taken as
                    // at least 1 s: 60 units in 30 s gives 2 units/s. A jump over 400 units gives
                    // zero velocity, and speeds above 15 units/s are clamped.
                    float dt = Mathf.Max(1f, Time.time - L.LastTime);
                    L.Vel = (pos - L.Target).magnitude > 400f ? Vector3.zero
                        : Vector3.ClampMagnitude((pos - L.Target) / dt, 15f);
                    L.Target = pos;
                    L.Wander = pos;
                }
                else L.Vel = Vector3.zero;
                L.Settled = free.HasValue;
                L.LastTime = Time.time;
                L.Label.text = name + " · " + Levels.Name(level) + "\n" + S.OnSite + ago;
            }

            // Removals are collected first because _live cannot be changed while its keys are
            // being enumerated.
            var gone = new List<string>();
            foreach (var key in _live.Keys)
                if (!seen.Contains(key)) gone.Add(key);
            foreach (string key in gone)
            {
                Destroy(_live[key].T.gameObject);
                _live.Remove(key);
            }
            // _shown is rebuilt from _live only after a successful fetch.
            _shown.Clear();
            foreach (string key in _live.Keys)
                _shown.Add(key);
            Debug.Log($"LivePlayers: {_live.Count} på plats i närheten");
        }
    }

    /// Tidsstämpel → " · N min sedan" eller " · nu"; tom om den inte går att tolka.
    static string MinutesAgo(string ts)
    {
        // An unparsable timestamp gives an empty suffix; the time is read as local and compared
        // with the local now.
        if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t))
            return "";
        // Minutes are truncated, so 17.8 gives " · 17 min sedan". Anything under 2 minutes,
        // including future times, reads as now.
        int m = (int)(DateTime.Now - t).TotalMinutes;
        return m >= 2 ? $" · {m} min sedan" : " · nu";
    }

    /// En liten avatar med en grön lampa och en klarvit prick ovanpå.
    Live Spawn(string id, string name, int level)
    {
        // The avatar is parented under this component, so destroying the root removes its pin,
        // ring, label and map icon together.
        var go = new GameObject("OnSite " + name);
        go.transform.SetParent(transform, false);
        var avatar = Avatar.Build(go.transform, level);
        // A non-numeric id leaves bid at 0 for the tag.
        int.TryParse(id, out int bid);
        UserTag.Add(go, name, level, false, Levels.Name(level) + "\n" + S.SceneUserOnSiteInfo, bid);
        var pin = new GameObject("Pin").transform;
        pin.SetParent(go.transform, false);
        pin.localPosition = new Vector3(0, 2.75f, 0);
        Material Grön = Look.Lit(Palette.Success, Palette.Success * 0.6f, 0.6f);
        Avatar.Prim(PrimitiveType.Sphere, pin, new Vector3(0, 0.22f, 0),
            Vector3.one * 0.34f, Grön);
        Avatar.Prim(PrimitiveType.Cylinder, pin,  new Vector3(0, -0.02f, 0),
            new Vector3(0.12f, 0.2f, 0.12f),  Grön);
        Avatar.Prim(PrimitiveType.Sphere, pin, new Vector3(0, 0.24f, 0.13f),
            Vector3.one * 0.12f, Look.Solid(Color.white, 0.3f));
        // Genomskinlig grön ring vid fötterna.
        Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 0.03f, 0), new Vector3(2.2f, 0.01f,
             2.2f),
               Look.Transparent(new Color(Palette.Success.r, Palette.Success.g, Palette.Success.b,
            0.35f))).gameObject.layer = PlaceMarker.WorldOnlyLayer;

        // The label shares the world-only layer with the foot ring; the map icon below gets the
        // map-only layer.
        var lbl = new GameObject("Label"); lbl.layer = PlaceMarker.WorldOnlyLayer;
        lbl.transform.SetParent(go.transform, false);
        lbl.transform.localPosition = new Vector3(0, 3.5f, 0);
        var tm = lbl.AddComponent<TextMesh>();
        tm.font = Ui.Font;
        lbl.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        tm.characterSize = 0.07f;  tm.fontSize = 48;
        tm.anchor = TextAnchor.LowerCenter; tm.alignment = TextAlignment.Center;
        tm.color = Palette.Green0;

        // Kartikonen högt ovanför spelaren.
        var ring = Avatar.Prim(PrimitiveType.Sphere, go.transform, new Vector3(0, 86f, 0),
            new Vector3(5f, 0.1f, 5f), Look.Glow(Palette.Success, 1f));
        // Its scale is overwritten every frame in Update from PlaceMarker.MapIconSize.
        ring.gameObject.layer = PlaceMarker.MapOnlyLayer;
        return new Live { Id = id, T = go.transform, Label = tm, MapIcon = ring, Name = name,
             Level = level, A = avatar };
    }

    void Update()
    {
        var cam = Camera.main;
        foreach (var L in _live.Values)
        {
            // Entries whose object was destroyed elsewhere are skipped; Fetch removes them only
            // when their id disappears.
            if (L.T == null) continue;
            L.MapIcon.localScale = new Vector3(PlaceMarker.MapIconSize, 0.1f, PlaceMarker.MapIconSize);
            if (cam != null)
                L.Label.transform.rotation = Quaternion.LookRotation(L.Label.transform.position - cam.transform.position);
            // Unsettled avatars retry FreeSpot at most once per second. A spot found more than 0.1
            // units away moves the target, the wander point and the avatar there at once.
            if (!L.Settled && Time.time > L.NextSettle) { L.NextSettle = Time.time + 1; var s = PlaceMarker.FreeSpot(L.Target);
                if (s != null) { L.Settled = true; if ((s.Value - L.Target).sqrMagnitude > 0.01f) { L.Target = s.Value; L.Wander = s.Value; L.T.position = s.Value; } } }
            // Target plus velocity times the time since the last poll, capped at 30 s so a stalled
            // poll cannot carry the avatar far.
            var B2 = L.Target + L.Vel * Mathf.Min(Time.time - L.LastTime, Poll);
            // Only stationary avatars wander. Every 5–11 s a point within 6 units of the target is
            // tried, and it is used only if PlaceMarker.Ground accepts it.
            if (L.Vel == Vector3.zero && Time.time > L.NextWander) { L.NextWander = Time.time + UnityEngine.Random.Range(5f, 11f);
                var o = UnityEngine.Random.insideUnitCircle * 6f; var c = L.Target + new Vector3(o.x, 0, o.y);
                if (PlaceMarker.Ground(c, out bool bf) && !bf) L.Wander = c; }
            var Dest2 = L.Vel == Vector3.zero ? L.Wander : B2;
            var d = Dest2 - L.T.position; d.y = 0; var dist = d.magnitude;
            // Beyond 300 units the avatar jumps. Otherwise it walks at half the distance per
            // second, kept between 1.3 and 12: 10 units away gives 5 units/s, 40 away gives 12.
            if (dist > 300f) L.T.position = Dest2;
            else if (dist > 0.25f) { float s = Mathf.Max(1.3f, Mathf.Min(dist / 2f, 12f));
                L.T.position += d / dist * Mathf.Min(dist, s * Time.deltaTime);
                L.T.rotation = Quaternion.Slerp(L.T.rotation, Quaternion.LookRotation(d), 5 * Time.deltaTime);
                // The walking speed is passed to the avatar on each moving frame, and 0 is passed
                // once it is within 0.25 units.
                if (L.A != null) L.A.Speed = s; }
            else if (L.A != null) L.A.Speed = 0;
            // The pin is looked up by name every frame and spun at 60 degrees per second.
            var pin = L.T.Find("Pin");
            if (pin != null) pin.localRotation = Quaternion.Euler(0, Time.time * 60f, 0);
        }
    }

    // Id → spelare på plats.
    readonly Dictionary<string, Live> _live = new Dictionary<string, Live>();

    /// <summary>
    /// Per-user state. Target is the last polled position, Vel the velocity estimated between
    /// polls, and Wander the current idle destination. LastTime is when a poll last saw the user;
    /// NextWander and NextSettle throttle the wander picks and free-spot retries.
    /// </summary>
    class Live
    {
        public string Id;
        public Transform T;
        public TextMesh Label;
        public Transform MapIcon;
        public string Name;
        public int Level;
        public Avatar A;
        public Vector3 Target, Vel, Wander;
        public float LastTime, NextWander, NextSettle;
        public bool Placed, Settled;
    }
}
