/*
 * Reports the local player's position to presence.php and pulls nearby players from it on a fixed
 * cycle, then shows each one as a translucent avatar that glides toward a position extrapolated
 * from its last two samples. Start drives the loop and calls Report before Fetch each round. Fetch
 * creates, updates and retires entries in _remotes. Update reads that dictionary every frame to
 * move the avatars, and Nearest searches it. In-game players and app walkers share the dictionary
 * under opposite-signed keys, so one id can appear as both.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

// Andra inloggade spelare i närheten (presence.php): den egna positionen
// rapporteras och de andras hämtas var 15:e sekund. Varje annan spelare
// visas som ett tecken med namn och ikon som glider mot sin beräknade position.
public class OnlinePlayers : MonoBehaviour
{
    public static OnlinePlayers Instance { get; private set; }

    public Transform Player;

    const float Interval = 15f;
    /// <summary>
    /// Keyed by the player id for in-game players and by the negated id for app walkers, while
    /// Remote.Id keeps the id as the server sent it.
    /// </summary>
    readonly Dictionary<int, Remote> _remotes = new Dictionary<int, Remote>();
    Vector3 _lastReported = new Vector3(0, 0, 0);
    /// <summary>
    /// Starting far in the past makes the first Report send at once and gives it a speed of 0,
    /// since more than 120 s appear to have passed.
    /// </summary>
    float _lastReportTime = -999;

    class Remote
    {
        public int Id;
        public Transform T;
        public Avatar A;
        public TextMesh Label;
        public Transform Icon;
        /// <summary>
        /// Last and LastTime are the latest fetched position and when it arrived, and Vel
        /// extrapolates from there. Missing counts consecutive fetches without this player.
        /// </summary>
        public Vector3 Last, Vel; public float LastTime; public int Missing; public string Name; public bool App;
    }

    /// <summary>
    /// Field names must match the JSON keys, since JsonUtility maps by name; App is 1 for walkers
    /// using the app.
    /// </summary>
    [System.Serializable] class Item { public int Id; public int App; public string Name; public int Level; public double Latitude, Longitude; }
    [System.Serializable] class Reply { public int ok; public Item[] players; }

    void Awake() { Instance = this; }

    // Det närmaste tecknet inom radien (id, namn), utom ens eget.
    public bool Nearest(Vector3 p, float radius, out int id, out string name)
    {
        id = 0;
        name = null;
        // Compares squared horizontal distances against the squared radius, and each closer hit
        // shrinks the bound. The strict less-than leaves a player exactly on the edge out.
        float best = radius * radius;
        foreach (Remote r in _remotes.Values)
        {
            if (r == null || r.T == null || r.Id == Session.Cid) continue;
            Vector3 d = r.T.position - p;
            d.y = 0;
            if (d.sqrMagnitude < best)
            {
                best = d.sqrMagnitude;
                id = r.Id;
                name = r.Name;
            }
        }
        // Stays false when nothing is in range, e.g. with radius 5 and the nearest player 6 m
        // away.
        return id > 0;
    }

    IEnumerator Start()
    {
        // Checked only once, so logging in later does not start the loop for this instance.
        if (!Session.LoggedIn) yield break;
        while (true)
        {
            if (Player != null && GameBootstrap.Frame != null)
            {
                yield return Report();
                yield return Fetch();
            }
            // The wait comes after both requests, so a round takes 15 s plus request time.
            yield return new WaitForSeconds(Interval);
        }
    }

    // Skickar positionen om man rört sig minst 2 m eller om det gått en minut.
    IEnumerator Report()
    {
        Vector3 p = Player.position;
        float dist = (p - _lastReported).magnitude;
        // For example, moving 1 m within 30 s sends nothing, while a player standing still still
        // sends once a minute.
        if (dist < 2f && Time.time - _lastReportTime < 60f) yield break;
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(p.x, p.z);
        Vector3 fwd = Player.forward;
        // Compass bearing measured clockwise from +z: forward (1,0,0) gives 90, and (-1,0,0) gives
        // -90 + 360 = 270.
        float heading = (Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg + 360) % 360;
        // Average speed since the last successful report, divided by at least 1 s; e.g. 30 m after
        // 15 s gives 2.0, and gaps of 120 s or more send 0.
        float speed = Time.time - _lastReportTime < 120 ? dist / Mathf.Max(1, Time.time - _lastReportTime) : 0;
        WWWForm f = new WWWForm();
        f.AddField("lat", lat.ToString("0.000000", CultureInfo.InvariantCulture));
        f.AddField("lon", lon.ToString("0.000000", CultureInfo.InvariantCulture));
        f.AddField("course", heading.ToString("0", CultureInfo.InvariantCulture));
        f.AddField("speed", speed.ToString("0.0", CultureInfo.InvariantCulture));
        using (UnityWebRequest req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/presence.php"), f))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Only a delivered post moves the baseline, so after a failure the next round measures
            // distance and time from the last delivered position.
            if (req.result == UnityWebRequest.Result.Success) { _lastReported = p; _lastReportTime = Time.time; }
            else Debug.LogWarning("presence POST: " + req.error);
        }
    }

    IEnumerator Fetch()
    {
        Vector3 c = Player.position;
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(c.x, c.z);
        // The query position is rounded to four decimals, coarser than the six used when
        // reporting.
        string url = Net.TelroRix("heritage-hunter-game/presence.php?lat="
            + lat.ToString("0.0000", CultureInfo.InvariantCulture) + "&lon="
            + lon.ToString("0.0000", CultureInfo.InvariantCulture));
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("presence GET: " + req.error); yield break; }
            Reply r = null;
            try { r = JsonUtility.FromJson<Reply>(req.downloadHandler.text); } catch { }
            // Malformed JSON or a reply without players leaves every entry untouched, so nothing
            // ages toward removal that round.
            if (r == null || r.players == null) yield break;

            HashSet<int> seen = new HashSet<int>();
            foreach (Item it in r.players)
            {
                bool app = it.App == 1;
                if (!app && it.Id == Session.Cid) continue;   // sig själv i spelet visas inte
                if (app && LivePlayers.Shows(it.Id)) continue;   // visas redan av LivePlayers
                int key = app ? -it.Id : it.Id;        // appvandrare får negativ nyckel
                seen.Add(key);
                var (x, z) = GameBootstrap.Frame.ToLocal(it.Latitude, it.Longitude);
                Vector3 pos = new Vector3((float)x, 0, (float)z);
                Remote rem;
                if (!_remotes.TryGetValue(key, out rem))
                {
                    // In-game players get their name plus " · " and S.Online, or S.Online alone
                    // when unnamed. App walkers get their name or S.Online, and one's own app
                    // presence gets S.YouOnSite. The label keeps this text even if the name
                    // changes later.
                    string nm = !app ? (!string.IsNullOrEmpty(it.Name) ? it.Name + " · " + S.Online : S.Online)
                              : it.Id != Session.Cid ? (!string.IsNullOrEmpty(it.Name) ? it.Name : S.Online)
                              : S.YouOnSite;
                    rem = Spawn(it.Id, nm, it.Level, pos, app);
                    _remotes[key] = rem;
                }
                else
                {
                    // Speed between two fetches, e.g. 60 m over 15 s is 4 m/s. Jumps over 300 m
                    // count as a relocation and give zero velocity, and other results are clamped
                    // to 8 m/s.
                    float dt = Mathf.Max(1, Time.time - rem.LastTime);
                    rem.Vel = (pos - rem.Last).magnitude > 300 ? Vector3.zero : Vector3.ClampMagnitude((pos - rem.Last) / dt, 8); // hastighet sedan förra posten
                }
                rem.Last = pos;
                rem.LastTime = Time.time;
                rem.Missing = 0;
                // Name is refreshed for Nearest on each fetch, but the label text set in Spawn is
                // not.
                rem.Name = it.Name;
                rem.App = app;
            }
            // Den som saknats i två hämtningar i rad tas bort.
            List<int> drop = new List<int>();
            foreach (KeyValuePair<int, Remote> kv in _remotes)
                if (!seen.Contains(kv.Key) && ++kv.Value.Missing >= 2) drop.Add(kv.Key);
            foreach (int id in drop) { Destroy(_remotes[id].T.gameObject); _remotes.Remove(id); }
        }
    }

    /// <summary>
    /// Builds the avatar with a translucent tint, a floating head sphere with a tilted glowing
    /// ring, a label on the world-only layer, and a large glowing disc 85 units up on the map-only
    /// layer. That disc becomes Remote.Icon.
    /// </summary>
    Remote Spawn(int id, string name, int level, Vector3 pos, bool app = false)
    {
        GameObject go = new GameObject("Online " + id);
        go.transform.SetParent(transform, false);
        go.transform.position = pos;
        Avatar av = Avatar.Build(go.transform, level);
        UserTag.Add(go, name, level, !app, Levels.Name(level) + "\n" + (app ? S.SceneUserOnSiteInfo : S.SceneUserOnlineInfo), id);

        Material m = Look.Transparent(new Color(Palette.Rare.r, Palette.Rare.g, Palette.Rare.b, 0.55f));
        foreach (MeshRenderer mr in av.GetComponentsInChildren<MeshRenderer>()) mr.sharedMaterial = m;
        Transform icon = Avatar.Prim(PrimitiveType.Sphere, go.transform, new Vector3(0, 2.75f, 0), Vector3.one * 0.36f,
            Look.Lit(Palette.Roslagen2, Palette.Primary * 0.4f, 0.8f), default);
        Avatar.Prim(PrimitiveType.Cylinder, icon, Vector3.zero, new Vector3(1.25f, 0.02f, 1.25f), Look.Glow(Palette.Green3, 1.2f), new Vector3(70, 0, 0));
        Transform gateIcon = Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 85, 0), new Vector3(5f, 0.1f, 5f), Look.Glow(Palette.Rare), default);
        gateIcon.gameObject.layer = PlaceMarker.MapOnlyLayer;
        var bg = new GameObject("Label");
        bg.transform.SetParent(go.transform, false);
        bg.transform.localPosition = new Vector3(0, 3.1f, 0);
        TextMesh tm = bg.AddComponent<TextMesh>();
        tm.font = Ui.Font; bg.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        bg.layer = PlaceMarker.WorldOnlyLayer;
        tm.text = name;
        tm.characterSize = 0.07f;
        tm.fontSize = 48;
        tm.anchor = TextAnchor.LowerCenter;
        tm.color = Palette.Rare;
        // LastTime starts now, so the first velocity on the next fetch is measured from spawn
        // time.
        return new Remote { Id = id, T = go.transform, A = av, Label = tm, Icon = gateIcon, Last = pos, LastTime = Time.time };
    }

    void Update()
    {
        Camera cam = Camera.main;
        foreach (Remote r in _remotes.Values)
        {
            // Extrapolation stops after 22.5 s, so a silent player drifts at most 22.5 s times Vel
            // past its last fix, e.g. 180 m at the 8 m/s cap.
            Vector3 target = r.Last + r.Vel * Mathf.Min(Time.time - r.LastTime, 22.5f);   // prognosen går högst en och en halv intervallängd fram
            Vector3 to = target - r.T.position; to.y = 0;
            float d = to.magnitude;
            // Snapping also skips the animation speed, icon scale and label turning for that
            // frame.
            if (d > 200) r.T.position = target;   // för långt bort — flytta direkt
            else
            {
                // Speed is recomputed each frame as d/1.5, so the gap shrinks smoothly until it is
                // under 2.25, where the 1.5 floor takes over. For example, 30 away starts at 20,
                // while the avatar animation is capped at 6.
                float speed = Mathf.Max(1.5f, d / 1.5f);
                bool walking = d > 0.2f;
                if (walking)
                {
                    // The step never exceeds the remaining distance, so the avatar stops on the
                    // target instead of overshooting.
                    r.T.position += to / d * Mathf.Min(d, speed * Time.deltaTime);
                    r.T.rotation = Quaternion.Slerp(r.T.rotation, Quaternion.LookRotation(to), 6 * Time.deltaTime);
                }
                r.A.Speed = walking ? Mathf.Min(speed, 6) : 0;
                // Reapplied every frame so the map disc follows changes to
                // PlaceMarker.MapIconSize.
                r.Icon.localScale = new Vector3(PlaceMarker.MapIconSize * 0.8f, 0.1f, PlaceMarker.MapIconSize * 0.8f);
                // Points the label's forward axis away from the camera along the view line, the
                // orientation in which TextMesh text reads unmirrored.
                if (cam != null) r.Label.transform.rotation = Quaternion.LookRotation(r.Label.transform.position - cam.transform.position);
            }
        }
    }

    public void Reset()
    {
        // _lastReported is kept, but clearing the report time makes the next Report send
        // regardless of distance.
        foreach (Remote r in _remotes.Values) Destroy(r.T.gameObject);
        _remotes.Clear();
        _lastReportTime = -999;
    }
}
