/*
 * Runs the player's flight mode. One component is made through Create; it shows a take-off/land
 * button and, once enough finds are reached, lifts the player to a set altitude in a balloon
 * pushed by the wind or in a plane that turns toward the walk stick. The static Velocity gives
 * callers a per-frame movement vector built from static state (heading, landing, chase speed) that
 * SetFlying, DockStep and Touchdown change. Each frame, Update rebuilds the craft model when the
 * era style changes and poses it on the player; in a plane it also runs DockStep against the
 * nearest live aircraft. Sightings and docks go through the Meet coroutine, which looks up a
 * route, shows toasts, saves a local log and, for docks only, posts the meeting to the server with
 * retries.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelroRix.Shared;
using TelroRix.Shared.Figures;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Flying: a balloon that drifts with the wind and, with more finds, a plane
/// that steers on its own heading. Third-person while flying, with an optional
/// first-person view from the craft.
/// </summary>
[DefaultExecutionOrder(1001)]
public class Flight : MonoBehaviour
{
    /// <summary>
    /// Set by Create and cleared in OnDestroy only while it still points at the dying component.
    /// </summary>
    public static Flight Instance { get; private set; }
    /// <summary>
    /// Unlock thresholds come from HhRules, with defaults 750 and 1000 finds.
    /// </summary>
    public static int BalloonAt => HhRules.Int("HH_CraftBalloon", 750);
    public static int PlaneAt => HhRules.Int("HH_CraftPlane", 1000);
    /// <summary>
    /// With the defaults and 800 finds, HasBalloon is true and HasPlane is false, so SetFlying
    /// chooses the balloon.
    /// </summary>
    public static bool HasBalloon => TestMode.Finds >= BalloonAt;
    public static bool HasPlane => TestMode.Finds >= PlaneAt;
    /// <summary>
    /// Target altitudes and plane cruise speed are stored as ints in the rules and read as floats.
    /// </summary>
    static float BalloonHeight => HhRules.Int("HH_BalloonHeight", 120);
    static float PlaneHeight => HhRules.Int("HH_PlaneHeight", 220);
    static float PlaneSpeed => HhRules.Int("HH_PlaneSpeed", 40);
    /// <summary>Ground render reach in world tiles, capped at 3.</summary>
    public static int Tiles => Mathf.Clamp(HhRules.Int("HH_FlightTiles", 2), 1, 3);
    /// <summary>
    /// Static so that the static Velocity can read them; IsPlane is fixed at take-off for the whole
    /// flight.
    /// </summary>
    public static bool Active { get; private set; }
    public static bool IsPlane { get; private set; }

    public Transform Player;
    public Hud Hud;

    Button _flyBtn, _viewBtn;
    Text _flyLabel;
    Transform _craft, _prop, _eye, _pilot;
    /// <summary>
    /// -1 means no craft is built, which makes the first active Update build one.
    /// </summary>
    int _craftStyle = -1;
    bool _view;
    /// <summary>
    /// The camera distance and pitch in use before take-off; Touchdown restores them only when
    /// _camDist is above zero.
    /// </summary>
    float _camDist, _camPitch;
    Avatar _avatar;
    /// <summary>
    /// While true, Velocity aims below the ground and Touchdown runs once the caller reports
    /// grounded.
    /// </summary>
    static bool _landing;
    static float _chase; // >0: chasing a docking target at this speed
    /// <summary>
    /// _nextLog spaces balloon sighting checks 2 s apart. _waggle counts down the seconds of a wing
    /// wobble. _stuckT counts time spent hovering during a landing. _lastY holds the previous
    /// frame's height.
    /// </summary>
    float _nextLog, _waggle, _stuckT, _lastY;
    /// <summary>
    /// Hex ids already greeted; HashSet.Add returning false keeps each aircraft from being reported
    /// twice.
    /// </summary>
    readonly HashSet<string> _met = new HashSet<string>();
    /// <summary>
    /// Hex ids already docked, which DockStep skips as targets.
    /// </summary>
    readonly HashSet<string> _docked = new HashSet<string>();
    string _dockId;                    // aircraft currently being docked
    /// <summary>
    /// Seconds of docking progress toward _dockId, compared with DockSeconds.
    /// </summary>
    float _dockT;
    Transform _ring;
    Material _ringMat;

    /// <summary>Wind speed and direction, with calm defaults when there is no weather.</summary>
    static float WindMs => WorldWeather.Instance != null ? WorldWeather.Instance.WindMs : 3f;
    /// <summary>
    /// With no WorldWeather, the wind defaults to 3 m/s from 225 degrees.
    /// </summary>
    static float WindFrom => WorldWeather.Instance != null ? WorldWeather.Instance.WindFromDeg : 225f;

    public UnityEngine.UI.Button FlyButton => _flyBtn;

    public static Flight Create(Transform player, Hud hud)
    {
        // Instance is assigned before BuildButtons, and Player and Hud are set first because the
        // button callbacks and Update depend on them.
        var go = new GameObject("Flight");
        var f = go.AddComponent<Flight>();
        f.Player = player;
        f.Hud = hud;
        Instance = f;
        f.BuildButtons();
        return f;
    }

    /// <summary>Per-frame velocity: wind drift, steered by the walk stick.</summary>
    public static Vector3 Velocity(Vector3 move, Vector2 input, Vector3 pos, bool grounded)
    {
        float dt = Time.deltaTime;
        Vector3 drift;
        if (IsPlane)
        {
            if (input.sqrMagnitude > 0.01f && move.sqrMagnitude > 0.01f)
                _heading = Vector3.RotateTowards(_heading, move.normalized, 1f * dt, 0);
            // No stick input gives 65% of cruise and full stick gives 100%; with the default 40
            // that is 26 to 40.
            float cruise = Mathf.Lerp(PlaneSpeed * 0.65f, PlaneSpeed, Mathf.Clamp01(input.magnitude));
            // A docking chase can only raise the speed, never lower it below cruise.
            if (_chase > cruise) cruise = _chase;
            // Landing overrides the speed by height: at y = 20 the factor is 0.5, giving a lerp
            // from 6 to 20, which is 13.
            if (_landing) cruise = Mathf.Lerp(6f, PlaneSpeed * 0.5f, Mathf.Clamp01(pos.y / 40f));
            drift = _heading * cruise;
        }
        else
        {
            // WindFrom + 180 turns the "from" bearing into the direction of travel, so the default
            // wind from 225 pushes the balloon toward yaw 45. The speed is clamped to between 1
            // and 12.
            drift = Quaternion.Euler(0, WindFrom + 180f, 0) * Vector3.forward * Mathf.Clamp(WindMs, 1f, 12f);
            // The stick adds at most 3 on top of the wind drift, so steering only nudges the
            // balloon.
            if (input.sqrMagnitude > 0.01f && move.sqrMagnitude > 0.01f)
                drift += move.normalized * Mathf.Clamp01(input.magnitude) * 3f;
            // Slow the balloon near the ground while landing.
            if (_landing && pos.y < 6f) drift *= 0.25f;
        }

        // While landing, the target of -5 keeps the vertical speed negative even at y = 0 (giving
        // -2.5), so the craft keeps sinking until it is grounded.
        float want = _landing ? -5f : (IsPlane ? PlaneHeight : BalloonHeight);
        float rise = IsPlane ? 8f : 3f;              // gentle climb while flying
        float fall = IsPlane ? 7f : 2.5f;
        // Proportional climb: a balloon at 100 wanting 120 asks for 10, which is clamped to the
        // rise limit of 3.
        float vy = Mathf.Clamp((want - pos.y) * 0.5f, -fall, rise);
        // Touchdown is triggered from this static query, through Instance, on the first grounded
        // frame of a landing.
        if (_landing && grounded) Instance?.Touchdown();
        return new Vector3(drift.x, vy, drift.z);
    }

    public void SetFlying(bool on)
    {
        if (on)
        {
            // Take-off is refused when already flying, when the balloon is locked, or while
            // Craft.Diving or Avatar.OnDeck is set.
            if (Active || !HasBalloon || Craft.Diving || Avatar.OnDeck) return;
            Active = true;
            _landing = false;
            // The plane is used whenever it is unlocked.
            IsPlane = HasPlane;
            // The heading is the player's facing flattened to the ground plane; a near-vertical
            // facing falls back to world forward.
            _heading = Player.forward; _heading.y = 0;
            _heading = _heading.sqrMagnitude > 0.01f ? _heading.normalized : Vector3.forward;
            var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
            if (cam != null)
            {
                _camDist = cam.Distance; _camPitch = cam.Pitch;
                cam.Distance = IsPlane ? 38f : 30f;
                cam.Pitch = 16f;                     // near the horizon — fly roughly level
            }
            // The flight hint is shown only once for each Session.Cid, tracked by a PlayerPrefs
            // flag.
            if (PlayerPrefs.GetInt("hh_flyhint_" + Session.Cid, 0) == 0)
            {
                PlayerPrefs.SetInt("hh_flyhint_" + Session.Cid, 1);
                PlayerPrefs.Save();
                Hud?.Toast(IsPlane ? S.PlaneHint : S.BalloonHint, 5f);
            }
        }
        else if (Active) _landing = true;            // flies down; Touchdown on the ground
    }

    void Touchdown()
    {
        // Guards against a second call, since both Velocity and the stuck timer in Update can land
        // the craft.
        if (!Active) return;
        Active = false; _landing = false;
        // Active is already false here, so SetView clears the first-person camera override and
        // shows the pilot again.
        SetView(false);
        // Resetting the style to -1 makes the next flight build a fresh craft.
        if (_craft != null) { Destroy(_craft.gameObject); _craft = null; _craftStyle = -1; }
        if (_avatar != null) _avatar.transform.localScale = Vector3.one;
        var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
        if (cam != null && _camDist > 0) { cam.Distance = _camDist; cam.Pitch = _camPitch; }
        // Land on the nearest street.
        Vector3 pos = Player.position;
        // Snaps to a street only when the landing stopped more than 2.5 above the ground, as the
        // stuck timer allows, searching within 200.
        if (pos.y > 2.5f && RoadGraph.SnapToStreet(pos, 200f, out var want))
        {
            // The CharacterController is disabled around the move so that it does not override the
            // direct position change.
            var cc = Player.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            Player.position = new Vector3(want.x, 1f, want.z);
            if (cc != null) cc.enabled = true;
        }
    }

    void BuildButtons()
    {
        // Without a HUD canvas no buttons exist; Update then skips all button handling because
        // _flyBtn is null.
        if (Hud == null || Hud.Canvas == null) return;
        _flyBtn = Hud.RoundIcon(Hud.Canvas, "FlyBtn", "dock_fly", Palette.Hex("5A3A22"), Ui.Paper,
            () => SetFlying(!Active), S.TakeOff);
        _flyLabel = _flyBtn.GetComponentInChildren<Text>();
        // Slot 3 in the corner row for fly and slot 2 for view; both start hidden until Update
        // decides to show them.
        CornerRow.Add(Hud.Canvas, _flyBtn, 3);
        _flyBtn.gameObject.SetActive(false);
        _viewBtn = Hud.RoundIcon(Hud.Canvas, "ViewBtn", "dock_view", Palette.Hex("5A3A22"), Ui.Paper,
            () => SetView(!_view), S.FlightView);
        CornerRow.Add(Hud.Canvas, _viewBtn, 2);
        _viewBtn.gameObject.SetActive(false);
    }

    void SetView(bool on)
    {
        // First-person view holds only while flying and only when the current craft has an Eye.
        _view = on && Active && _eye != null;
        FollowCamera.Override = _view ? _eye : null;
        // The pilot model is hidden in first person so it does not block the eye camera.
        if (_pilot != null) _pilot.gameObject.SetActive(!_view);
    }

    public void TestView(bool on) => SetView(on);

    void Update()
    {
        if (Player == null) return;
        // The avatar is looked up lazily from PlayerController, since it may not exist when Create
        // runs.
        if (_avatar == null)
        {
            var ctl = Player.GetComponent<PlayerController>();
            _avatar = ctl != null ? ctl.Avatar : null;
        }
        bool blocked = ObjectScene.IsOpen || MuseumRoom.IsOpen || (Hud != null && Hud.CardOpen);
        if (_flyBtn != null)
        {
            // The fly button follows unlock and blocking state every frame. Activity is changed
            // only when it differs, and the label only when its text differs.
            bool show = HasBalloon && !blocked && !Craft.Diving && !Avatar.OnDeck;
            if (_flyBtn.gameObject.activeSelf != show) _flyBtn.gameObject.SetActive(show);
            if (show && _flyLabel != null)
            {
                string t = Active ? S.Land : S.TakeOff;
                if (_flyLabel.text != t) _flyLabel.text = t;
            }
            bool viewShow = Active && !blocked;
            if (_viewBtn.gameObject.activeSelf != viewShow) _viewBtn.gameObject.SetActive(viewShow);
        }
        CheckUnlocks();
        if (!Active) return;

        // Planes take style 1 before 1935, 2 before 1965 and 3 after that; balloons take 4 before
        // 1900 and 5 after. An era of 1950 gives plane style 2.
        int style = IsPlane ? (AmbientLife.Era < 1935 ? 1 : AmbientLife.Era < 1965 ? 2 : 3)
                            : (AmbientLife.Era < 1900 ? 4 : 5);
        if (style != _craftStyle)
        {
            if (_craft != null) Destroy(_craft.gameObject);
            _craft = IsPlane ? BuildPlane(style) : BuildBalloon(style);
            _craftStyle = style;
            // Rebuilding replaced _eye, so an active first-person view is re-pointed at the new
            // one.
            if (_view) SetView(true);
        }

        Vector3 p = Player.position;
        if (IsPlane)
        {
            // Hide the avatar while flying the plane.
            if (_avatar != null) _avatar.transform.localScale = Vector3.one * 0.001f;
            // The craft always points where it flies, banked by how far
            // it is turning — a smooth arc, not a sawtooth bank.
            float bank = Mathf.Clamp(Vector3.SignedAngle(Player.forward, _heading, Vector3.up) * 0.8f, -30f, 30f);
            // The waggle adds a ±25° sine wobble while its timer counts down.
            if (_waggle > 0f) { _waggle -= Time.deltaTime; bank += Mathf.Sin(_waggle * 9f) * 25f; }
            _craft.SetPositionAndRotation(p + Vector3.up * 0.6f,
                Quaternion.LookRotation(_heading) * Quaternion.Euler(0f, 0f, -bank));
            // Spins the propeller at 1600 degrees per second about its own axis.
            if (_prop != null) _prop.Rotate(0f, 0f, 1600f * Time.deltaTime, Space.Self);
        }
        else
        {
            // Hide the avatar in the balloon only in first-person view.
            if (_avatar != null) _avatar.transform.localScale = _view ? Vector3.one * 0.001f : Vector3.one;
            // A slow yaw with a gentle sway.
            _craft.SetPositionAndRotation(p + Vector3.up * -0.1f,
                Quaternion.Euler(0f, Time.time * 4f, 0f)
                * Quaternion.Euler(Mathf.Sin(Time.time * 0.7f) * 1.5f, 0f, Mathf.Sin(Time.time * 0.5f) * 1.5f));
        }
        // Touchdown must never deadlock: if the avatar cannot settle, land anyway.
        if (_landing)
        {
            // Time counts only while the craft is above 2.5 and its height changed by less than
            // 0.02 since the last frame. Any movement or a low height resets it, and after 2 s
            // Touchdown is forced.
            _stuckT = p.y > 2.5f && Mathf.Abs(_lastY - p.y) < 0.02f ? _stuckT + Time.deltaTime : 0f;
            if (_stuckT > 2f) { _stuckT = 0f; Touchdown(); }
        }
        _lastY = p.y;
        // Docking runs only in the plane; balloon flights use the sighting check below.
        if (IsPlane) DockStep(p);
        if (!IsPlane && Time.time > _nextLog && LiveTraffic.Instance != null)
        {
            _nextLog = Time.time + 2f;
            if (LiveTraffic.Instance.NearestPlane(p, IsPlane ? 1500f : 1000f,
                out string hex, out string call, out string model, out int alt, out _)
                && _met.Add(hex))
            {
                _waggle = 2.2f;                                   // wave at the plane you flew past
                StartCoroutine(Meet(hex, call, model, alt, p));
            }
        }
    }

    /// <summary>
    /// Docking range and hold time, with defaults of 250 m and 4 s.
    /// </summary>
    static float DockMeters => HhRules.Int("HH_DockMeters", 250);
    static float DockSeconds => HhRules.Int("HH_DockSeconds", 4);

    /// <summary>Docking with the nearest live aircraft: flying towards it lets
    /// the plane speed up to chase it; staying within range fills the ring,
    /// and once it is full the meeting is logged and reported.</summary>
    void DockStep(Vector3 p)
    {
        // The chase speed is cleared every frame, so it lasts only while the chase condition
        // holds.
        _chase = 0f;
        Vector3 targetVel = Vector3.zero;
        Transform targetPose = null;
        float targetDist = 0;
        // Targets the nearest aircraft within 3000, unless it is already docked, in which case hex
        // becomes null.
        if (LiveTraffic.Instance != null &&
            LiveTraffic.Instance.NearestPlane(p, 3000f, out string hex, out _, out _, out _, out targetDist) &&
            !_docked.Contains(hex))
            LiveTraffic.Instance.PlaneInfo(hex, out targetVel, out targetPose);
        else hex = null;
        // Switching to a new target restarts its docking progress at zero.
        if (hex != _dockId) { _dockId = hex; _dockT = 0f; }
        if (hex == null || targetPose == null)
        {
            if (_ring != null) _ring.gameObject.SetActive(false);
            return;
        }
        LiveTraffic.Instance.PlanePos(hex, out Vector3 aircraft);
        Vector3 toAircraft = aircraft - p; toAircraft.y = 0;
        // The plane counts as chasing only when the aircraft lies within 35° of its heading on the
        // ground plane.
        bool runningAfter = toAircraft.sqrMagnitude > 1f && Vector3.Angle(_heading, toAircraft) < 35f;
        // Chase speed is 108% of the target's speed plus 5, capped at 140; a target at 100 gives
        // 113.
        if (runningAfter) _chase = Mathf.Min(targetVel.magnitude * 1.08f + 5f, 140f);
        // Progress grows inside range and drains at half speed outside it, so 2 s out of range
        // costs 1 s.
        _dockT = targetDist < DockMeters ? _dockT + Time.deltaTime : Mathf.Max(0f, _dockT - Time.deltaTime * 0.5f);
        // Built once and reused: 16 bars placed on a circle of radius 12 around the local z axis,
        // with their colliders removed.
        if (_ring == null)
        {
            _ringMat = Look.Glow(new Color(0.3f, 0.85f, 0.9f), 1.6f);
            _ring = new GameObject("DockRing").transform;
            for (int i = 0; i < 16; i++)
            {
                var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(bar.GetComponent<Collider>());
                bar.transform.SetParent(_ring, false);
                float ang = i / 16f * Mathf.PI * 2f;
                bar.transform.localPosition = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 12f;
                bar.transform.localRotation = Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg);
                bar.transform.localScale = new Vector3(0.6f, 4.6f, 0.6f);
                bar.GetComponent<MeshRenderer>().sharedMaterial = _ringMat;
            }
        }
        _ring.gameObject.SetActive(true);
        float f = Mathf.Clamp01(_dockT / DockSeconds);
        _ring.position = targetPose.position;
        _ring.rotation = Quaternion.LookRotation(targetPose.forward.sqrMagnitude > 0.01f ? targetPose.forward : Vector3.forward);
        // The ring shrinks from scale 1.6 to 0.8 as progress fills and pulses by 4%.
        _ring.localScale = Vector3.one * Mathf.Lerp(1.6f, 0.8f, f) * (1f + Mathf.Sin(Time.time * 6f) * 0.04f);
        // The emission shifts from cyan to gold and brightens from 1.2 to 3.2 as progress fills.
        _ringMat.SetColor("_EmissionColor", Color.Lerp(new Color(0.3f, 0.85f, 0.9f), new Color(1f, 0.85f, 0.3f), f) * (1.2f + f * 2f));
        if (_dockT >= DockSeconds)
        {
            _docked.Add(hex);
            _dockT = 0f;
            _waggle = 2.5f;
            _ring.gameObject.SetActive(false);
            // The nearest plane is queried again to get its callsign, model and altitude for the
            // report.
            LiveTraffic.Instance.NearestPlane(p, 3000f, out string h2, out string c2, out string m2, out int a2, out _);
            StartCoroutine(Meet(hex, c2, m2, a2, p, true));
        }
    }

    IEnumerator Meet(string id, string call, string model, int altFt, Vector3 p, bool docked = false)
    {
        // Without a callsign, the upper-cased hex id names the aircraft.
        string who = string.IsNullOrEmpty(call) ? id.ToUpperInvariant() : call;
        string route = "";
        // Only callsigns of 2–8 upper-case letters or digits are put into the route query URL.
        if (!string.IsNullOrEmpty(call) && Regex.IsMatch(call, "^[A-Z0-9]{2,8}$"))
        {
            using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/route.php?cs=" + call)))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                // A failed or unparsable reply leaves the route empty instead of stopping the
                // report.
                try
                {
                    var r = JsonUtility.FromJson<RouteReply>(req.downloadHandler.text);
                    if (r != null && r.ok == 1 && !string.IsNullOrEmpty(r.from) && !string.IsNullOrEmpty(r.to))
                        route = r.from + " → " + r.to;
                }
                catch { }
            }
        }
        // Altitude goes from feet to metres, rounded to tens: 35000 ft is 10668 m, shown as 10670
        // m.
        string stamp = who + (string.IsNullOrEmpty(model) ? "" : " · " + model) + (altFt <= 0 ? "" : " · " + (Mathf.RoundToInt(altFt * 0.3048f / 10f) * 10) + " m") + (route == "" ? "" : " · " + route);
        Hud?.Toast(string.Format(S.FlightMet, stamp), 4f);
        Hud?.News(S.FlightLog, stamp, 15f);
        SaveLog(who, model, altFt, p, route);
        Debug.Log("Flyglogg: " + stamp);
        // Only docks are posted, and only when logged in and the id is six hex digits.
        if (!docked || !Session.LoggedIn || id == null || !Regex.IsMatch(id, "^[0-9a-fA-F]{6}$")) yield break;
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(p.x, p.z);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var form = new WWWForm();
        // Invariant culture keeps a decimal point in the coordinates whatever the device locale.
        form.AddField("hex", id.ToLowerInvariant()); form.AddField("call", call ?? "");
        form.AddField("lat", lat.ToString("0.000000", inv)); form.AddField("lon", lon.ToString("0.000000", inv));
        // Up to four tries. A 429 reply waits 6, 10, 14 or 18 s before retrying; any other reply
        // ends the loop after it is handled.
        for (int tries = 0; tries < 4; tries++)
        {
            using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/airmeet.php"), form))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.responseCode == 429) { yield return new WaitForSeconds(6f + tries * 4f); continue; }
                AirMeetReply r = null;
                try { r = JsonUtility.FromJson<AirMeetReply>(req.downloadHandler.text); } catch { }
                Debug.Log("Dockning " + id + ": " + (r != null ? r.ok + "/" + r.stored + "/" + r.pts + " " + r.reason + r.error : req.responseCode + " " + req.error));
                // The reward and the score update happen only when the server reports the meeting
                // as stored.
                if (r != null && r.ok == 1 && r.stored == 1)
                {
                    Celebrate.Instance?.SmallFind(Player.position + Vector3.up * 2f, r.pts, stamp, Palette.Hex("4FB3BF"));
                    if (r.score > 0) { Progress.Score = r.score; Progress.Changed?.Invoke(); }
                }
                yield break;
            }
        }
    }

    void LateUpdate()
    {
        if (!Active) return;
        // Thin the fog and extend the view distance while airborne.
        RenderSettings.fogDensity *= 0.3f;
        var cam = Camera.main;
        // The far clip plane is raised to at least 4000 while flying.
        if (cam != null && cam.farClipPlane < 4000f) cam.farClipPlane = 4000f;
    }

    void OnDestroy()
    {
        // Clears the static flight state only if this is still the registered instance.
        if (Instance == this) { Instance = null; Active = false; FollowCamera.Override = null; }
    }

    /// <summary>
    /// Shared by Velocity and DockStep; kept unit length and horizontal by SetFlying and
    /// RotateTowards.
    /// </summary>
    static Vector3 _heading = Vector3.forward;

    /// <summary>
    /// Field names must match the JSON keys, because JsonUtility maps fields by name.
    /// </summary>
    [System.Serializable] class AirMeetReply { public int ok, stored, pts, score; public string error, reason; }
    [System.Serializable] class RouteReply { public int ok; public string from, to, airline; }
    /// <summary>
    /// t is in Unix seconds UTC.
    /// </summary>
    [System.Serializable] class LogEntry { public long t; public string call, model, route; public int altFt; public double lat, lon; }
    [System.Serializable] class LogList { public List<LogEntry> e = new List<LogEntry>(); }

    /// <summary>Keeps the last 100 aircraft met, per logged-in player.</summary>
    static void SaveLog(string call, string model, int altFt, Vector3 p, string route)
    {
        if (!Session.LoggedIn) return;
        string key = "hh_flightlog_" + Session.Cid;
        LogList log;
        // An unreadable stored log or a null result starts a fresh list.
        try { log = JsonUtility.FromJson<LogList>(PlayerPrefs.GetString(key, "")) ?? new LogList(); }
        catch { log = new LogList(); }
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(p.x, p.z);
        log.e.Add(new LogEntry { t = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(), call = call, model = model,
            route = route, altFt = altFt,
            lat = lat, lon = lon });
        // Trims the oldest entries: at 101 entries the first one is removed.
        if (log.e.Count > 100) log.e.RemoveRange(0, log.e.Count - 100);
        PlayerPrefs.SetString(key, JsonUtility.ToJson(log));
        PlayerPrefs.Save();
    }

    public static int LogCount
    {
        get
        {
            if (!Session.LoggedIn) return 0;
            // Any parse failure or missing list counts as zero.
            try { return JsonUtility.FromJson<LogList>(PlayerPrefs.GetString("hh_flightlog_" + Session.Cid, ""))?.e?.Count ?? 0; }
            catch { return 0; }
        }
    }

    /// <summary>Announces the balloon and the plane once each when they are unlocked.</summary>
    void CheckUnlocks()
    {
        // Waits until the find totals have loaded and the player is logged in, and stays silent
        // while TestMode forces a craft find count.
        if (!SmallFinds.TotalLoaded || !Session.LoggedIn || (TestMode.On && TestMode.CraftFinds >= 0)) return;
        // The plane is checked first and also sets the balloon flag, so a jump straight past both
        // thresholds shows only the plane banner.
        if (HasPlane && PlayerPrefs.GetInt("hh_unlock_plane_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_unlock_plane_" + Session.Cid, 1);
            PlayerPrefs.SetInt("hh_unlock_balloon_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, S.Plane), Palette.Yellow);
            Hud?.Toast(S.PlaneHint, 5f);
        }
        else if (HasBalloon && PlayerPrefs.GetInt("hh_unlock_balloon_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_unlock_balloon_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, S.Balloon), Palette.Yellow);
            Hud?.Toast(S.BalloonHint, 5f);
        }
    }

    /// <summary>
    /// Style numbers below 4 are plane styles.
    /// </summary>
    public Transform TestBuild(int style) => style < 4 ? BuildPlane(style) : BuildBalloon(style);

    Transform BuildBalloon(int style)
    {
        var built = FigureBuilder.Build(VehicleFigures.Balloon(style), null, true);
        // Balloons have no pilot or propeller, so Update skips the spin and SetView has nothing to
        // hide.
        _pilot = null; _prop = null;
        // Eye may be missing, in which case SetView refuses first person.
        _eye = built.Find("Eye");
        return built.Root;
    }

    Transform BuildPlane(int style)
    {
        var built = FigureBuilder.Build(VehicleFigures.Plane(style), null, true);
        _pilot = built.Find("Pilot");
        _prop = built.Find("Propeller");
        _eye = built.Find("Eye");
        return built.Root;
    }
}
