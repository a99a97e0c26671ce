using UnityEngine;
using UnityEngine.UI;
using TelroRix.Shared.Figures;

// Once you have found enough, your character gets a way to look for the rest:
// a rowboat, then a sail or motor boat depending on the era, then a submarine.
//
// There is no new rule here, only age and count.
[DefaultExecutionOrder(1000)]
public class Craft : MonoBehaviour
{
    public static Craft Instance { get; private set; }

    public Transform Player;
    public Hud Hud;
    // The push back towards land once you are past your range.
    public static Vector3 Drift;

    // Found this many, get the boat.
    public static int RowboatAt => HhRules.Int("HH_CraftRowboat", 50);
    public static int SailAt => HhRules.Int("HH_CraftSail", 200);
    public bool HasSail => TestMode.Finds >= SailAt;
    public static int SubAt => HhRules.Int("HH_CraftSub", 500);
    public bool HasSub => TestMode.Finds >= SubAt;
    // Below the surface in the submarine.
    public static bool Diving { get; private set; }
    public bool InWater { get; private set; }

    static bool Sailing => AmbientLife.Era < 1900;
    static float WindMs => WorldWeather.Instance != null ? WorldWeather.Instance.WindMs : 3f;

    // How fast that craft actually goes, so the chart and the log can say so.
    // Rowing is faster than walking, the sail scales with the wind (and a
    // before-1900 boat has no engine at all).
    public static float WaterSpeed
    {
        get
        {
            // Without a craft instance the walking and swimming speed is reported.
            if (Instance == null) return 0.45f;
            if (Diving) return 2.2f;
            if (!Instance.HasSail) return Instance.HasRowboat ? 1.25f : 0.45f;
            if (!Sailing) return 2.8f;
            // Sail speed follows the wind, e.g. 6 m/s gives 1.4 + 1.5 = 2.9, clamped to 1.6 to
            // 3.6.
            return Mathf.Clamp(1.4f + WindMs * 0.25f, 1.6f, 3.6f);
        }
    }
    public bool HasRowboat => TestMode.Finds >= RowboatAt;
    // How far from the place you left the land.
    float Range => HasSub ? HhRules.Int("HH_SubRange", 20000)
                   : (HasSail ? HhRules.Int("HH_SailRange", 10000)
                   : (HasRowboat ? HhRules.Int("HH_RowRange", 1500)
                   : HhRules.Int("HH_SwimRange", 150)));

    // The name that fits this boat's age, for a line that says how far it goes.
    public string CraftName => HasSub && Diving ? S.Submarine
                                : (HasSail ? (Sailing ? S.Sailboat : S.Motorboat) : S.Rowboat);

    public UnityEngine.UI.Button DiveButton => _diveBtn;
    public string DebugInfo
    {
        get
        {
            Vector3 d = Player != null ? Player.position - _lastLand : Vector3.zero;
            d.y = 0;
            return $"från land {d.magnitude:0} m av {Range:0}, vatten {_avatar != null && _avatar.Swimming}, landtid {_landTime:0.0}";
        }
    }

    Vector3 _lastLand;
    bool _haveLand;
    // How long the avatar has been on dry land.
    float _landTime;
    float _nextWarn;
    Transform _boat, _sail;
    float _nextWake;
    Vector3 _wakeAt;

    Avatar _avatar;
    Button _diveBtn;
    Text _diveLabel;

    // The picture under the surface: denser fog, darker and greener.
    float _uw;                     // 0 on the surface, 1 fully under
    bool _uwOn;
    Color _fog0, _bg0, _water0;
    float _sun0, _smooth0, _fogD0;
    CameraClearFlags _clear0;
    Light _sun;
    float _nextBubble;

    public static Craft Create(Transform player, Hud hud)
    {
        var g = new GameObject("Craft");
        var c = g.AddComponent<Craft>();
        c.Player = player;
        c.Hud = hud;
        Instance = c;
        c.BuildDiveButton();
        // Removed again in OnDestroy so the pipeline holds no handler for a destroyed craft.
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += c.OnBeginCamera;
        return c;
    }

    void Update()
    {
        if (Player == null) return;
        if (_avatar == null)
        {
            var pc = Player.GetComponent<PlayerController>();
            _avatar = pc != null ? pc.Avatar : null;
            if (_avatar == null) return;
        }
        bool water = _avatar.Swimming && !Avatar.OnDeck;
        InWater = water;
        // Leaving the water or losing the submarine ends a dive at once.
        if (Diving && (!water || !HasSub)) SetDiving(false);
        UpdateDiveButton(water);
        Vector3 p = Player.position;

        // Remember the last bit of land, so "too far" means far from the land
        // you left, not from wherever you drifted.
        _landTime = water ? 0f : _landTime + Time.deltaTime;
        // Land becomes the new anchor only after 1.5 seconds ashore, or at the first land ever
        // seen, so brushing a skerry does not reset the range.
        if (!water && (_landTime > 1.5f || !_haveLand)) { _lastLand = p; _haveLand = true; Drift = Vector3.zero; }
        else if (!water) Drift = Vector3.zero;
        else if (_haveLand)
        {
            Vector3 d = p - _lastLand; d.y = 0;
            // Distance is measured flat from the last land, ignoring height.
            float over = d.magnitude - Range;
            if (over > 0f)
            {
                // Past your range you are pushed back in, like a boom.
                Drift = -d.normalized * Mathf.Clamp(1.5f + over * 0.2f, 1.5f, 6f);
                if (Time.time > _nextWarn)
                {
                    // The warning repeats at most every eight seconds while you stay past range.
                    _nextWarn = Time.time + 8f;
                    Hud?.Toast(HasSail ? string.Format(S.CraftTooFar, CraftName)
                                 : (HasRowboat ? S.RowTooFar : S.SwimTooFar), 3.5f);
                }
            }
            else Drift = Vector3.zero;
        }

        bool boat = water && HasRowboat;
        Avatar.InBoat = boat;
        Avatar.Rowing = boat && !HasSail;  // arms pulling, not seated (no engine yet)
        // Kind 1 rowboat, 2 sail (before 1900), 3 motor before 1950, 4 later motor, 5 submarine,
        // -1 no boat.
        int kind = !boat ? -1 : Diving ? 5 : (HasSail ? (Sailing ? 2 : (AmbientLife.Era < 1950 ? 3 : 4)) : 1);
        // A change of kind throws away the old model so the right one is built below.
        if (kind != _boatKind)
        {
            // Clearing keeps a stale reference from the destroyed model out of the next frame.
            if (_boat != null) Destroy(_boat.gameObject);
            _boat = null;
            _boatKind = kind;
        }
        if (boat && _boat == null) _boat = kind == 5 ? BuildSub() : (kind == 1 ? BuildRowboat() : BuildBigBoat(kind));
        if (_boat != null)
        {
            if (_boat.gameObject.activeSelf != boat) _boat.gameObject.SetActive(boat);
            if (boat)
            {
                float motion = kind == 5 ? 0.25f : (kind == 1 ? 1f : 0.6f);
                float heel = kind == 2 ? Mathf.Clamp(WindMs * 1.6f, 2f, 16f) : 0f;  // leans with the wind
                float y = kind == 5 ? 0.9f + Mathf.Sin(Time.time * 0.7f) * 0.15f
                                    : 0.05f + Mathf.Sin(Time.time * 1.3f) * 0.05f * motion;
                _boat.position = new Vector3(p.x, y, p.z);
                _boat.rotation = Quaternion.Euler(
                    Mathf.Sin(Time.time * 0.9f) * 2f * motion, Player.eulerAngles.y,
                    Mathf.Sin(Time.time * 1.1f) * 3f * motion + heel);
                if (_sail != null) _sail.localRotation = Quaternion.Euler(0f, 25f + Mathf.Sin(Time.time * 0.3f) * 8f, 0f);
                // A stream of air runs out the back from the big tank.
                if (kind == 5 && Time.time > _nextBubble && Wrecks.Instance != null)
                {
                    _nextBubble = Time.time + 0.12f;
                    Wrecks.Instance.SpawnBubble(_boat.position - Player.forward * 4.2f +
                        Random.insideUnitSphere * 0.3f, 0.9f, 2.2f);
                }
                // Wakes need both 0.4 seconds and more than 2 m of movement, so a boat standing
                // still leaves none.
                if (kind >= 2 && kind != 5 && Time.time > _nextWake && (p - _wakeAt).sqrMagnitude > 4f)
                {   // a wake behind a sail or motor boat
                    _nextWake = Time.time + 0.4f; _wakeAt = p;
                    RoadInfo.Instance?.SpawnFoam(p - Player.forward * 4.5f, Player.forward,
                        kind == 2 ? 0.9f : 1.3f, false, 3f, 0.30f);
                }
            }
        }
        CheckUnlocks();
    }

    void BuildDiveButton()
    {
        if (Hud == null || Hud.Canvas == null) return;
        // The same round chip as the rest of the dock, full name.
        _diveBtn = global::Hud.RoundIcon(Hud.Canvas, "DiveBtn", "dock_dive",
            Palette.Hex("1F4A55"), Ui.Paper, () => SetDiving(!Diving), S.Dive);
        _diveLabel = _diveBtn.GetComponentInChildren<Text>();
        CornerRow.Add(Hud.Canvas, _diveBtn, 1);
        _diveBtn.gameObject.SetActive(false);  // shown only from the boat
    }

    void UpdateDiveButton(bool water)
    {
        if (_diveBtn == null) return;
        // The chip hides while any card or room covers the view.
        bool show = water && HasSub && !ObjectScene.IsOpen && !MuseumRoom.IsOpen && !Hud.CardOpen;
        if (_diveBtn.gameObject.activeSelf != show) _diveBtn.gameObject.SetActive(show);
        if (show && _diveLabel != null)
        {
            string t = Diving ? S.Surface : S.Dive;
            if (_diveLabel.text != t) _diveLabel.text = t;
        }
    }

    public void SetDiving(bool on)
    {
        if (on == Diving) return;
        // A dive starts only in water with a submarine; surfacing is always allowed.
        if (on && (!InWater || !HasSub)) return;
        Diving = on;
        // The character is hidden while the submarine runs.
        if (_avatar != null) _avatar.transform.localScale = on ? Vector3.one * 0.001f : Vector3.one;
        // The hint shows once per account, keyed by the session id.
        if (on && PlayerPrefs.GetInt("hh_divehint_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_divehint_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Hud?.Toast(S.SubHint, 5f);
        }
    }

    // Verification and tests enter the dive directly; the underwater work needs
    // no button positions.
    public void TestDive(bool on) { InWater = true; SetDiving(on); }

    void LateUpdate()
    {
        // Below the surface the whole scene reads green and very dark, because
        // that is what light does underwater. Faded in over about a second so
        // the surface does not snap when you cross it.
        _uw = Mathf.MoveTowards(_uw, Diving ? 1f : 0f, Time.deltaTime * 1.2f);
        // Once fully surfaced the saved scene values are put back a single time.
        if (_uw <= 0f)
        {
            if (_uwOn) RestoreSurface();
            return;
        }
        var cam = Camera.main;
        // Surface values are captured only on the first underwater frame, so later frames lerp
        // from the real surface look and not from a tinted one.
        if (!_uwOn)
        {
            _uwOn = true;
            _fog0 = RenderSettings.fogColor;
            _fogD0 = RenderSettings.fogDensity;
            if (cam != null) { _bg0 = cam.backgroundColor; _clear0 = cam.clearFlags; }
            _water0 = Look.Water != null ? Look.Water.GetColor("_BaseColor") : Color.blue;
            _smooth0 = Look.Water != null ? Look.Water.GetFloat("_Smoothness") : 0.92f;
            if (_sun == null)
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { _sun = l; break; }
            _sun0 = _sun != null ? _sun.intensity : 1f;
        }
        // A dark sea green.
        var seabed = Palette.Hex("1E4B52");
        RenderSettings.fogColor = Color.Lerp(_fog0, seabed, _uw);
        // This lerps from the saved surface density towards 0.03, and is restored on surfacing.
        RenderSettings.fogDensity = Mathf.Lerp(_fogD0, 0.03f, _uw);
        if (cam != null)
        {
            cam.backgroundColor = Color.Lerp(_bg0, seabed, _uw);
            // Hard clear, not a skybox.
            cam.clearFlags = _uw > 0.3f ? CameraClearFlags.SolidColor : _clear0;
        }
        Seabed();
        if (_sun != null) _sun.intensity = Mathf.Lerp(_sun0, _sun0 * 0.45f, _uw);
    }

    void OnDestroy()
    {
        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        // Diving is static, so it is reset with the instance or a new craft would start submerged.
        if (Instance == this) { Instance = null; Diving = false; }
    }
    // Re-assert the underwater colour of the water right before the main
    // camera draws.
    void OnBeginCamera(UnityEngine.Rendering.ScriptableRenderContext ctx, Camera c)
    {
        // The water colour is set again just before the main camera draws, so it holds underwater.
        if (_uw <= 0f || c != Camera.main) return;
        Seabed();
    }
    void Seabed()
    {
        if (Look.Water == null) return;
        Look.Water.SetColor("_BaseColor", Color.Lerp(_water0, Palette.Hex("6B6A4A"), _uw));
        Look.Water.SetFloat("_Smoothness", Mathf.Lerp(_smooth0, 0.12f, _uw));
    }

    void RestoreSurface()
    {
        _uwOn = false;
        RenderSettings.fogColor = _fog0;
        RenderSettings.fogDensity = _fogD0;
        var cam = Camera.main;
        if (cam != null) { cam.backgroundColor = _bg0; cam.clearFlags = _clear0; }
        if (Look.Water != null) { Look.Water.SetColor("_BaseColor", _water0); Look.Water.SetFloat("_Smoothness", _smooth0); }
        if (_sun != null) _sun.intensity = _sun0;
    }

    Transform BuildSub()
    {
        // A submarine of the era.
        return FigureBuilder.Build(VehicleFigures.Submarine(AmbientLife.Era), null, true).Root;
    }
    void CheckUnlocks()
    {
        // Under test mode with a set count there is no banner to show.
        if (!SmallFinds.TotalLoaded || !Session.LoggedIn || (TestMode.On && TestMode.CraftFinds >= 0)) return;
        // Highest tier is checked first, and a higher unlock also marks the lower ones, so
        // reaching a big count at once gives one banner, not three.
        if (SmallFinds.Total >= SubAt &&
            PlayerPrefs.GetInt("hh_unlock_sub_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_unlock_sub_" + Session.Cid, 1);
            PlayerPrefs.SetInt("hh_unlock_sail_" + Session.Cid, 1);
            PlayerPrefs.SetInt("hh_unlock_rowboat_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, S.Submarine), Palette.Yellow);
            Hud?.Toast(S.SubHint, 5f);
        }
        else if (SmallFinds.Total >= SailAt &&
            PlayerPrefs.GetInt("hh_unlock_sail_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_unlock_sail_" + Session.Cid, 1);
            PlayerPrefs.SetInt("hh_unlock_rowboat_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked,
                Sailing ? S.Sailboat : S.Motorboat), Palette.Yellow);
            Hud?.Toast(S.SailHint, 5f);
        }
        else if (SmallFinds.Total >= RowboatAt &&
            PlayerPrefs.GetInt("hh_unlock_rowboat_" + Session.Cid, 0) == 0)
        {
            PlayerPrefs.SetInt("hh_unlock_rowboat_" + Session.Cid, 1);
            PlayerPrefs.Save();
            Celebrate.Instance?.Banner(string.Format(S.CraftUnlocked, S.Rowboat), Palette.Yellow);
            Hud?.Toast(S.RowboatHint, 5f);
        }
    }

    // Test only: build one craft type (1 rowboat, 2 sail, 3 pre-1950 motor,
    // 4 later motor, 5 submarine) and return it for inspection.
    public Transform TestBuild(int kind) =>
        kind == 5 ? BuildSub() : (kind == 1 ? BuildRowboat() : BuildBigBoat(kind));

    Transform BuildRowboat()
    {
        return FigureBuilder.Build(VehicleFigures.Rowboat(), null, true).Root;
    }

    int _boatKind = -1;

    Transform BuildBigBoat(int kind)
    {
        FigureBuilder.Built b = FigureBuilder.Build(VehicleFigures.Boat(kind), null, true);
        // The sail reference stays from the last big boat; a boat without a sail sets it to what
        // Find returns.
        _sail = b.Find("Sail");
        return b.Root;
    }
}
