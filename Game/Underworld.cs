/*
 * Runs a below-ground mode in which wells act as portals. Update scans for the nearest portal four
 * times a second and toggles three corner buttons. GoDown and GoUp run as coroutines that share
 * the _busy flag and the static Active flag. GoDown fades out, builds a Y-mirrored copy of the
 * world overhead plus floor, shafts, rats, streams and wreck copies on one dedicated layer, and
 * points the main camera at that layer alone. Update then drains the lantern time in _left until
 * GoUp restores everything. Coroutines post to or poll one server endpoint for offerings, oil,
 * knocks and shared state, while PlayerPrefs holds per-day flags and offline oil.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Figures;
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Models;
using TelroRix.Shared.World;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Underjorden: brunnarna i världen är portar. Går man ner hamnar man i en grotta under
/// orten, där världen ovanför speglas i taket. Lyktoljan räcker en begränsad tid.
/// </summary>
public class Underworld : MonoBehaviour
{
    /// <summary>
    /// Create removes this layer from the culling mask of every camera that exists at that moment,
    /// and GoDown gives the main camera only this layer. Each object built for below ground is
    /// moved onto it, so the two worlds are never drawn together.
    /// </summary>
    public const int Layer = 25;                // egen värld: bara den syns där nere

    /// <summary>
    /// Becomes true only after the mirror and content exist, and becomes false as soon as GoUp's
    /// fade-out ends. Coroutines that finish late (CheckCats, CheckStreams) check it, and Knock
    /// checks it, so they do nothing once the player is back above ground.
    /// </summary>
    public static bool Active { get; private set; }
    public static Underworld Instance { get; private set; }

    public Transform Player;
    public Hud Hud;
    /// <summary>
    /// Created in BuildUi; when there is no canvas they stay null and Update returns at its first
    /// check, so the whole feature stays idle.
    /// </summary>
    Button _down, _up, _offer;
    Transform _sky, _floor, _shafts;
    /// <summary>
    /// Every renderer under the player paired with its original layer, filled in GoDown and written
    /// back in GoUp.
    /// </summary>
    readonly List<(Renderer r, int layer)> _playerLayers = new List<(Renderer, int)>();
    /// <summary>
    /// Directional lights with the intensity they had before GoDown dimmed them, restored one by
    /// one in GoUp.
    /// </summary>
    readonly List<(Light l, float intensity)> _lights = new List<(Light, float)>();
    Light _lantern;
    /// <summary>
    /// Height of the mirrored ceiling. The shaft cylinders use SkyY * 0.5 both as centre height and
    /// as Y scale; a unit cylinder is two units tall, so each shaft spans from 0 to 46.
    /// </summary>
    const float SkyY = 46f;
    /// <summary>
    /// Horizontal radius in metres within which a portal counts as reachable and its buttons
    /// appear.
    /// </summary>
    const float NearPortal = 3.5f;
    Image _fade;

    float _left;              // sekunder lyktolja kvar
    /// <summary>
    /// Time.time of the next portal scan; Update pushes it 0.25 s ahead so the scan runs about four
    /// times a second.
    /// </summary>
    float _nextCheck;
    /// <summary>
    /// Used as a flag: it is set to 1 after the low-oil warning and reset to 0 in GoDown, so the
    /// warning fires once per trip.
    /// </summary>
    float _warned;
    /// <summary>
    /// Where the player went down, or the player position when no portal was near. GoUp(_entry)
    /// brings the player back beside it when the oil runs out.
    /// </summary>
    Vector3 _entry;
    /// <summary>
    /// The nearest portal within NearPortal, or null when none is near, the scan was blocked, or
    /// the feature is closed.
    /// </summary>
    SmallFinds.Portal? _here;
    /// <summary>
    /// Main camera culling mask, background and clear flags captured in GoDown and written back in
    /// GoUp.
    /// </summary>
    int _savedMask;
    Color _savedBg;
    CameraClearFlags _savedClear;
    static float LanternSec => HhRules.Int("HH_UnderLanternSec", 180); // 3 min under jorden som standard
    /// <summary>
    /// Also used as the default amount in PostOffer's toast when the server reply carries no
    /// positive oil_added.
    /// </summary>
    static float OfferSec => HhRules.Int("HH_UnderOfferSec", 60);      // en slant i brunnen = den tiden till

    /// <summary>
    /// Registers the singleton, hides the underworld layer from all current cameras, builds the
    /// buttons, and starts two coroutines that live as long as the component. The hud may be null;
    /// BuildUi then does nothing.
    /// </summary>
    public static Underworld Create(Transform player, Hud hud)
    {
        var u = new GameObject("Underworld").AddComponent<Underworld>();
        Instance = u;
        u.Player = player;
        u.Hud = hud;
        // ingen kamera ser underjorden förrän man går ner
        foreach (var cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
            cam.cullingMask &= ~(1 << Layer);
        // Must run after Player and Hud are assigned, because the button callbacks and the canvas
        // lookup read them.
        u.BuildUi();
        u.StartCoroutine(u.AppTicketCheck());
        u.StartCoroutine(u.KnockWatch());
        return u;
    }

    /// <summary>
    /// All three buttons start hidden and are shown only by Update. The fade panel is a fully
    /// transparent black overlay that Fade animates; raycastTarget is off so it never blocks
    /// clicks, and it is set as the last sibling so it covers everything drawn before it.
    /// </summary>
    void BuildUi()
    {
        if (Hud == null || Hud.Canvas == null) return;

        _down = Hud.RoundIcon(Hud.Canvas, "WellDownBtn", "dock_well_down", Palette.Hex("34403E"),
            Ui.Paper, () => StartCoroutine(GoDown()), S.WellDown);
        _up = Hud.RoundIcon(Hud.Canvas, "WellUpBtn", "dock_well_up", Palette.Hex("34403E"),
            Ui.Paper, () => StartCoroutine(GoUp(Player.position)), S.WellUp);
        _offer = Hud.RoundIcon(Hud.Canvas, "WellOfferBtn", "dock_coin", Palette.Hex("B08D57"),
            Ui.Paper, Offer, S.WellOffer);
        foreach (var b in new Button[] { _down, _up, _offer })
        {
            CornerRow.Add(Hud.Canvas, b, 4);
            b.gameObject.SetActive(false);
        }
        _fade = Ui.Panel(Hud.Canvas, "UnderFade", new Color(0, 0, 0, 0), false).GetComponent<Image>();
        Ui.Stretch((RectTransform)_fade.transform);
        _fade.raycastTarget = false;
        _fade.transform.SetAsLastSibling();
    }

    void Update()
    {
        // No player or no UI means nothing to drive; this also stops the portal scan when BuildUi
        // found no canvas.
        if (Player == null || _down == null) return;

        if (Active)
        {
            if (!TestMode.On)   // testläget har obegränsat med tid
                _left -= Time.deltaTime * (Flashlight.On ? 0.5f : 1f);  // ficklampan halverar förbrukningen
            // Brightness falls only in the last 40 s of oil. For example, _left = 20 gives Lerp at
            // 0.5, which is 1.6, then a Perlin flicker scales it by 0.9 to 1.0.
            if (_lantern != null) _lantern.intensity = Mathf.Lerp(0.4f, 2.6f, Mathf.Clamp01(_left / 40f)) * (0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 6f, 0));
            if (_left < 30 && _warned < 1) { _warned = 1; Hud?.Toast(S.UnderLanternLow, 3f); }
            // The _busy check keeps this from starting a new GoUp each frame while the fade-out is
            // running. GoUp returns to the entry point, not to the current position.
            if (_left <= 0 && !_busy) { Hud?.Toast(S.UnderLanternOut, 3.5f); StartCoroutine(GoUp(_entry)); }
            // The floor is a finite 900 m square, so it is slid under the player on x and z each
            // frame and never runs out.
            if (_floor != null) _floor.position = new Vector3(Player.position.x, 0.03f, Player.position.z);
            if (Deep) UpdateCreatures();
            UpdateContent();
        }

        // Everything below this line runs only on the 0.25 s tick, both above and below ground.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.25f;

        // Cleared before the scan, so any blocking state (busy, flying, climbing, diving, an open
        // scene or museum) hides all three buttons on the next tick.
        _here = null;
        var sf = SmallFinds.Instance;
        if (!_busy && sf != null && !Flight.Active && !Ladder.Climbing && !Craft.Diving && !ObjectScene.IsOpen && !MuseumRoom.IsOpen)
        {
            // Start with the reach radius as the best distance, so only portals closer than 3.5 m
            // horizontally can win; on ties the earlier portal in the list stays.
            float best = NearPortal;
            Vector3 p = Player.position;
            foreach (var po in sf.Portals)
            {
                var d = po.Pos - p;
                d.y = 0;
                if (d.magnitude < best) { best = d.magnitude; _here = po; }
            }
        }

        // Stängd funktion: inga brunnar ovan jord. Medan man är nere sitter man kvar.
        bool unlocked = Active || HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Underworld);
        // While the player is below, Active keeps this true even if the feature gate closes, so
        // the up button stays usable.
        if (!unlocked) _here = null;

        // Hint visuals above old wells are refreshed only above ground; below ground they stay as
        // they were.
        if (!Active && unlocked) UpdateHints();
        bool at = _here.HasValue;
        Show(_down, at && !Active);
        Show(_up, at && Active);
        // The offer button appears only at old wells not yet offered at today. The && chain checks
        // HasValue first, so _here.Value is never read when it is null.
        Show(_offer, at && !Active && _here.Value.Old && !OfferedToday(_here.Value.Id));
    }

    /// <summary>
    /// Calls SetActive only on a real change, which avoids toggling the object on every tick.
    /// </summary>
    static void Show(Button b, bool on)
    {
        if (b != null && b.gameObject.activeSelf != on) b.gameObject.SetActive(on);
    }

    /// <summary>
    /// The key includes the local date as yyyyMMdd, so each well's offered flag rolls over at local
    /// midnight. Well id w7 gives hh_offer_w7_ followed by the eight-digit date.
    /// </summary>
    static string OfferKey(string id) => "hh_offer_" + id + "_" + System.DateTime.Now.ToString("yyyyMMdd");
    static bool OfferedToday(string id)
    {
        // In test mode the flag is ignored, so the offer button keeps reappearing.
        if (TestMode.On) return false;
        // A PlayerPrefs failure counts as not offered, which shows the button rather than hiding
        // it.
        try { return PlayerPrefs.GetInt(OfferKey(id), 0) == 1; } catch { return false; }
    }

    // Inloggad går slanten till servern; annars blir den lyktolja till nästa nedstigning.
    void Offer()
    {
        // Offer is only reachable through the button or TestOffer; without a portal in reach there
        // is nothing to offer to.
        if (!_here.HasValue) return;
        var dto = _here.Value;
        // The flag is written before any network result, so the button disappears for the day even
        // if the post later fails.
        PlayerPrefs.SetInt(OfferKey(dto.Id), 1);
        StartCoroutine(DropCoin(dto.Pos));
        if (Session.LoggedIn) StartCoroutine(PostOffer(dto));
        else
        {
            // The offline bonus adds up across offerings at different wells and is spent in full
            // on the next descent. Two offerings at the default 60 s add 120 s.
            PlayerPrefs.SetFloat("hh_lantern_bonus", PlayerPrefs.GetFloat("hh_lantern_bonus", 0f) + OfferSec);
            Hud?.Toast(string.Format(S.WellOffered, Mathf.RoundToInt(OfferSec)), 3.5f);
        }
    }

    /// <summary>
    /// Sends the well id and its position as latitude and longitude with six decimals. Invariant
    /// culture keeps the decimal separator a dot. The toast is shown after the request whether or
    /// not the reply parsed.
    /// </summary>
    IEnumerator PostOffer(SmallFinds.Portal po)
    {
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(po.Pos.x, po.Pos.z);
        var form = new WWWForm();
        form.AddField("action", "offer");
        form.AddField("id", po.Id);
        form.AddField("src", "hh");
        form.AddField("lat", lat.ToString("0.000000", CultureInfo.InvariantCulture));
        form.AddField("lon", lon.ToString("0.000000", CultureInfo.InvariantCulture));
        // Defaults used when the reply is missing or unreadable: the configured offer time and
        // "not already offered".
        int add = Mathf.RoundToInt(OfferSec); bool already = false;
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/underworld.php"), form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            try
            {
                var w = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}");
                // Casting a missing token to int? gives null, and null > 0 is false, so add keeps
                // its default unless the server reports a positive amount.
                if ((int?)w["oil_added"] > 0) add = (int)w["oil_added"];
                // server: dagstaket har redan gett - visa vad brunnen har, dra inget mer
                already = req.responseCode == 409 || (string)w["error"] == "offered";
                Debug.Log("Underjorden: offer " + po.Id + " → " + req.responseCode + " olja " + (int?)w["oil"]);
            }
            catch { Debug.LogWarning("Underjorden: offer " + req.responseCode + " " + req.error); }
        }
        Hud?.Toast(already ? S.WellOfferedAlready : string.Format(S.WellOffered, add), 3.5f);
    }

    // Lyktolja som servern har sparat åt spelaren läggs till när man går ner.
    IEnumerator UseOil()
    {
        // Logged-out players get no server oil; their offline offerings were already added from
        // PlayerPrefs in GoDown.
        if (!Session.LoggedIn) yield break;
        var f = new WWWForm();
        f.AddField("action", "useoil");
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/underworld.php"), f))
        {
            req.timeout = 10;
            yield return req.SendWebRequest();
            try
            {
                var w = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}");
                // A reply without "oil" adds 0. A failed request throws inside the try and leaves
                // _left unchanged.
                int add = (int?)w["oil"] ?? 0;
                _left += add;
                Debug.Log("Underjorden: lyktolja " + add + " s");
            }
            catch { Debug.LogWarning("Underjorden: useoil " + req.responseCode + " " + req.error); }
        }
    }

    // slanten flyger i en båge ner i brunnen
    IEnumerator DropCoin(Vector3 at)
    {
        // The coin is a flattened gold cylinder that starts 1.6 m above the player.
        var coin = Avatar.Prim(PrimitiveType.Cylinder, null, Player.position + Vector3.up * 1.6f, new Vector3(0.3f, 0.02f, 0.3f),
            Look.Lit(Palette.Hex("E3C35A"), Palette.Hex("E3C35A") * 0.6f, 0.8f));
        Vector3 from = coin.position, to = at + Vector3.up * 0.3f;
        // t advances 1.6 per second, so the flight takes about 0.625 s.
        for (float t = 0; t < 1f; t += Time.deltaTime * 1.6f)
        {
            // A straight lerp plus a sine lift gives an arc that is 1.2 m high at t = 0.5, with
            // two full flips over the flight.
            coin.position = Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 1.2f;
            coin.rotation = Quaternion.Euler(t * 720f, 0, 0);
            yield return null;
        }
        Destroy(coin.gameObject);
    }

    /// <summary>
    /// Animates the overlay alpha from its current value, so a fade started mid-way continues
    /// smoothly. It uses unscaled time, so it also runs when the time scale is zero.
    /// </summary>
    IEnumerator Fade(float to, float sec)
    {
        float from = _fade != null ? _fade.color.a : 0;
        for (float t = 0; t < 1f; t += Time.unscaledDeltaTime / sec)
        {
            if (_fade != null) _fade.color = new Color(0, 0, 0, Mathf.Lerp(from, to, t));
            yield return null;
        }
        // The loop ends before t reaches 1, so the target alpha is set exactly at the end.
        if (_fade != null) _fade.color = new Color(0, 0, 0, to);
    }

    /// <summary>
    /// Test hooks. _testDeep decides Deep only when no portal is in reach; otherwise the portal's
    /// Old flag wins.
    /// </summary>
    public void TestDown(bool deep = false) { _testDeep = deep; StartCoroutine(GoDown()); }
    bool _testDeep;
    public int AwakeCount => _awake.Count;
    public void TestUp() { StartCoroutine(GoUp(Player.position)); }
    public void TestOffer() { Offer(); }
    public bool OfferShown => _offer != null && _offer.gameObject.activeSelf;
    public bool DownShown => _down != null && _down.gameObject.activeSelf;
    bool _busy;

    /// <summary>
    /// Order matters here. Fade out, build the scene, switch camera, lights and player layers, set
    /// the oil, wait for server oil, then fade in and wake creatures. _busy stays true throughout,
    /// so the buttons, GoUp and a second GoDown cannot run in between.
    /// </summary>
    IEnumerator GoDown()
    {
        // Ignored when already below or during another transition.
        if (Active || _busy) yield break;
        _busy = true;
        _knockToldThisTrip = false;
        // Update keeps rewriting _here every 0.25 s while this coroutine yields, so the portal is
        // copied now for the descend post later.
        var here = _here;
        // gamla brunnar leder till djupet, där sägnernas väsen vaknar
        _entry = _here.HasValue ? _here.Value.Pos : Player.position;
        // Old wells lead to the deep, which sets the darker violet look and wakes creatures after
        // the fade-in.
        Deep = _here.HasValue ? _here.Value.Old : _testDeep;

        yield return Fade(1, 0.6f);
        // BuildMirror and BuildContent run back to back with no yield, so no frame sees half-built
        // content; both centre on the current player position.
        BuildMirror();
        BuildContent();

        // Set before _left is assigned. No yield lies between here and the oil line below, so
        // Update never drains an unset value.
        Active = true;
        var cam = Camera.main;
        if (cam != null)
        {
            _savedMask = cam.cullingMask;
            _savedBg = cam.backgroundColor;
            _savedClear = cam.clearFlags;
            // The camera now sees only the underworld layer; the player becomes visible again
            // because their renderers are moved onto it next.
            cam.cullingMask = 1 << Layer;                 // bara spegelvärlden från och med nu
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Deep ? new Color(0.06f, 0.03f, 0.09f) : new Color(0.02f, 0.03f, 0.05f);
        }
        _playerLayers.Clear();
        foreach (var r in Player.GetComponentsInChildren<Renderer>(true))     // byt värld: spelaren syns bara i brunnen
        {
            _playerLayers.Add((r, r.gameObject.layer));
            r.gameObject.layer = Layer;
        }
        // solen dämpas nere; egna lyktan är det som lyser
        _lights.Clear();
        foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.type == LightType.Directional) { _lights.Add((l, l.intensity)); l.intensity = 0.12f; }
        _lantern = new GameObject("Lantern").AddComponent<Light>();
        _lantern.type = LightType.Point;
        _lantern.range = 16f;
        _lantern.color = Deep ? new Color(0.85f, 0.75f, 1f) : new Color(1f, 0.78f, 0.45f);
        _lantern.intensity = 2.6f;
        // Parented to the player so it moves with them; GoUp destroys it.
        _lantern.transform.SetParent(Player, false);
        _lantern.transform.localPosition = new Vector3(0.3f, 2.1f, 0.4f);   // framför bröstet

        // Collisions between the player's layer and layer 26 are switched off for the trip, and
        // GoUp switches them back on.
        UnityEngine.Physics.IgnoreLayerCollision(Player.gameObject.layer, 26, true);
        // kartan och platsernas pilar hör till världen ovan
        GameBootstrap.Instance?.Map?.Suppress(true);
        if (GameBootstrap.Instance?.Places) GameBootstrap.Instance.Places.enabled = false;
        Hud?.HideAction();

        // The offline bonus is consumed and zeroed, so it counts once. With the default 180 s and
        // one offline offering of 60 s, the trip starts at 240 s.
        _left = LanternSec + PlayerPrefs.GetFloat("hh_lantern_bonus", 0f);   // slantar som offrats utan inloggning lyser nu
        PlayerPrefs.SetFloat("hh_lantern_bonus", 0);
        // Server oil and the descend reply can both raise _left before the fade-in. Meanwhile
        // Update drains, but _busy blocks the out-of-oil GoUp.
        yield return UseOil();
        // Uses the snapshot from the start, so the post names the well actually entered.
        if (here.HasValue && Session.LoggedIn) yield return Post("descend", here.Value.Id, here.Value.Pos);

        // The warning flag is reset only after every top-up, so the low-oil warning is judged
        // against the final amount.
        _warned = 0;
        yield return Fade(0, 0.8f);
        if (Deep) WakeCreatures();
        Hud?.Toast(Deep ? S.DeepEnter : string.Format(S.UnderEnter, Mathf.RoundToInt(_left)), 4f);
        _busy = false;
    }

    /// <summary>
    /// at is the point to surface beside: the well entered for an out-of-oil return, or the
    /// player's own position when the up button is used.
    /// </summary>
    IEnumerator GoUp(Vector3 at)
    {
        if (!Active || _busy) yield break;
        _busy = true;
        yield return Fade(1, 0.6f);

        // Cleared right after the fade-out, so Update stops draining oil and updating content or
        // creatures before the teardown below.
        Active = false;
        var cam = Camera.main;
        if (cam != null)
        {
            cam.cullingMask = _savedMask;
            cam.clearFlags = _savedClear;
            cam.backgroundColor = _savedBg;
        }
        // Renderers destroyed during the trip are skipped; the rest get back their original
        // layers.
        foreach (var (r, layer) in _playerLayers) if (r != null) r.gameObject.layer = layer;   // ovan igen
        foreach (var (l, intensity) in _lights) if (l != null) l.intensity = intensity;
        if (_lantern != null) Destroy(_lantern.gameObject);
        if (_sky != null) Destroy(_sky.gameObject);
        if (_floor != null) Destroy(_floor.gameObject);
        if (_shafts != null) Destroy(_shafts.gameObject);
        // Rats, cats, streams and wreck copies all live under _extras, so destroying it removes
        // them; the lists are then only cleared. _copiedWrecks is reset in BuildContent instead.
        if (_extras != null) Destroy(_extras.gameObject);
        _rats.Clear();
        _streams.Clear();
        // An open riddle panel is closed too; otherwise it would stay on the canvas above ground.
        if (_riddle != null) { Destroy(_riddle.gameObject); _riddle = null; }
        foreach (var a in _awake) if (a.Root != null) Destroy(a.Root.gameObject);
        _awake.Clear();
        Deep = false;
        UnityEngine.Physics.IgnoreLayerCollision(Player.gameObject.layer, 26, false);
        GameBootstrap.Instance?.Map?.Suppress(false);
        if (GameBootstrap.Instance?.Places) GameBootstrap.Instance.Places.enabled = true;

        var pc = Player.GetComponent<PlayerController>();
        // The player is placed 1.6 m from at, on the side they were on. With the player at
        // (10,0,0) and at at (0,0,0) the spot is (1.6,0,0). When the two nearly coincide,
        // Vector3.back is used.
        var dir = Player.position - at;
        dir.y = 0;
        var spot = at + (dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.back) * 1.6f;
        // Warp goes through the controller when there is one; otherwise the transform is moved
        // directly.
        if (pc != null) pc.Warp(spot); else Player.position = spot;

        yield return Fade(0, 0.8f);
        _busy = false;
    }

    // --- innehållet nere: vrak, råttsvärmar och gömda bäckar -------

    const float ContentRadius = 900f;
    /// <summary>
    /// Parent for everything BuildContent, CopyWrecks and BuildCat create, so GoUp can remove it in
    /// one step.
    /// </summary>
    Transform _extras;
    /// <summary>
    /// Time.time of the next wreck check in UpdateContent, pushed 0.5 s ahead each time.
    /// </summary>
    float _nextWreck;
    /// <summary>
    /// Static, so the rat and stream materials are built once and shared by every later trip.
    /// </summary>
    static Material _ratMat, _streamMat, _wetMat, _streamDim;
    readonly List<Rat> _rats = new List<Rat>();
    /// <summary>
    /// Starts well in the past, so the first bite can land at once; afterwards bites are at least 3
    /// s apart across all rats.
    /// </summary>
    float _ratHitAt = -10f;
    readonly List<StreamRun> _streams = new List<StreamRun>();
    const float StreamNear = 4f;          // så nära linjen räknas man gå längs bäcken
    const float StreamMapMeters = 40f;    // så långt längs bäcken innan den är kartlagd
    /// <summary>
    /// Flat position from the previous frame; UpdateStreams measures each step from it.
    /// </summary>
    Vector3 _lastStreamPos;

    /// <summary>
    /// C is the swarm centre at ground level, R the circle radius, Ang the current angle in
    /// radians, Spd a signed speed along the circle, and Midden the heap id the swarm belongs to.
    /// </summary>
    class Rat { public Transform T; public Vector3 C; public float R, Ang, Spd; public string Midden; }
    /// <summary>
    /// One tracked stream: points flattened to y = 0, metres walked along it so far, and whether it
    /// has been mapped today.
    /// </summary>
    class StreamRun { public string Id, Name; public LineRenderer L; public Vector3[] P; public float Walked; public bool Mapped; }

    static float RatSec => HhRules.Int("HH_UnderRatSec", 15);       // råtta som biter = en stund lykta
    /// <summary>
    /// Content is gathered once per descent around the player's current position: wreck copies, rat
    /// swarms at nearby middens, and hidden streams. The server checks for cats and lit streams
    /// then run only when logged in and the co-op feature is open.
    /// </summary>
    void BuildContent()
    {
        _extras = new GameObject("UnderContent").transform;
        Vector3 p = Player.position;
        // Squared radius, so distances are compared without square roots.
        float r2 = ContentRadius * ContentRadius;

        if (_ratMat == null)
        {
            _ratMat = Look.Solid(new Color(0.16f, 0.13f, 0.11f), 0.35f, 0f);
            _streamMat = Look.Glow(new Color(0.35f, 0.75f, 1f), 1.6f);
            _streamDim = Look.Transparent(new Color(0.25f, 0.45f, 0.6f, 0.35f));
            _wetMat = Look.Transparent(new Color(0.12f, 0.3f, 0.45f, 0.14f));
        }

        // vraken i världen kopieras ner
        _copiedWrecks.Clear();
        WreckCount = 0;
        int wr = CopyWrecks();

        // Råttsvärmar kring ouppgrävda sophögar i närheten
        int rats = 0;
        if (SmallFinds.Instance != null)
            foreach (var (tr, kind, id) in SmallFinds.Instance.UnderSpots)
            {
                if (tr == null) continue;
                Vector3 g = tr.position - p;
                if (g.sqrMagnitude > r2) continue;
                // Only spots that SmallFinds still reports as middens get a swarm.
                if (!SmallFinds.Instance.IsMidden(id, kind)) continue;
                Vector3 c = tr.position; c.y = 0;
                // Eight rats per midden with mixed radius, start angle, direction and speed. For i
                // = 5: R = 1.5 + 1 * 0.9 = 2.4, Ang = 4.0, Spd = -(1.4 + 2 * 0.5) = -2.4.
                for (int i = 0; i < 8; i++)
                {
                    var rat = new GameObject("Råtta").transform;
                    rat.SetParent(_extras, false);
                    // en råtta: kropp, huvud, svans
                    Avatar.Prim(PrimitiveType.Capsule, rat, new Vector3(0, 0.12f, 0), new Vector3(0.16f, 0.16f, 0.32f), _ratMat, new Vector3(90, 0, 0));
                    Avatar.Prim(PrimitiveType.Sphere, rat, new Vector3(0, 0.14f, 0.24f), new Vector3(0.12f, 0.11f, 0.14f), _ratMat);
                    Avatar.Prim(PrimitiveType.Cylinder, rat, new Vector3(0, 0.08f, -0.36f), new Vector3(0.02f, 0.2f, 0.02f), _ratMat, new Vector3(80, 0, 0));
                    // The prims are created without an explicit layer, so each child is moved onto
                    // the underworld layer to stay visible.
                    foreach (var t in rat.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                    _rats.Add(new Rat { T = rat, C = c, R = 1.5f + (i % 4) * 0.9f, Ang = i * 0.8f, Spd = (i % 2 == 0 ? 1 : -1) * (1.4f + (i % 3) * 0.5f), Midden = id });
                }
                // This counts swarms, not rats, for the log line.
                rats++;
            }

        // Gömda bäckar: blå linjer på golvet; bäckar med id är dämpade tills någon tänt dem
        int runs = 0;
        foreach (var kv in TileWorld.HiddenStreamTiles)
            foreach (var s in kv.Value)
            {
                // A line needs at least two points.
                if (s.Points == null || s.Points.Length < 2) continue;
                var a0 = s.Points[0];
                // Only the first point is tested, against 1.5 times the squared radius, which is a
                // reach of about 1102 m. Stream points hold local x in X and local z in Y.
                if ((a0.X - p.x) * (a0.X - p.x) + (a0.Y - p.z) * (a0.Y - p.z) > r2 * 1.5f) continue;
                var go = new GameObject("Gömd bäck " + s.Name);
                go.transform.SetParent(_extras, false);
                go.layer = Layer;
                var lr = go.AddComponent<LineRenderer>();
                // Streams without an id are drawn bright and never tracked. Streams with an id
                // start dim, and only CheckStreams switches them to the bright material.
                lr.sharedMaterial = string.IsNullOrEmpty(s.Id) ? _streamMat : _streamDim;
                lr.widthMultiplier = 1.1f;
                lr.numCapVertices = 3;
                lr.useWorldSpace = true;
                lr.positionCount = s.Points.Length;
                for (int i = 0; i < s.Points.Length; i++)
                    lr.SetPosition(i, new Vector3(s.Points[i].X, 0.08f, s.Points[i].Y));
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (!string.IsNullOrEmpty(s.Id))
                {
                    var pts = new Vector3[s.Points.Length];
                    // Flattened to y = 0 so distances match the flat player position used in
                    // UpdateStreams.
                    for (int i = 0; i < pts.Length; i++) pts[i] = new Vector3(s.Points[i].X, 0f, s.Points[i].Y);
                    _streams.Add(new StreamRun { Id = s.Id, Name = s.Name, L = lr, P = pts,
                        Mapped = PlayerPrefs.GetInt(StreamKey(s.Id), 0) == 1 });
                }
                runs++;
            }

        Debug.Log("Underjorden: vrak " + wr + ", råttsvärmar " + rats + ", gömda bäckar " + runs);
        // All server-facing extras below (cats, streams, wreck exploring, knocks) depend on the
        // co-op feature gate.
        bool gened = HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Coop);
        if (rats > 0 && Session.LoggedIn && gened) StartCoroutine(CheckCats());
        // Seeding with the current position keeps the first UpdateStreams step from measuring from
        // a stale point.
        _lastStreamPos = new Vector3(p.x, 0, p.z);
        if (_streams.Count > 0 && Session.LoggedIn && gened) StartCoroutine(CheckStreams());
        ContentLog = "vrak " + wr + ", råttsvärmar " + rats + ", gömda bäckar " + runs;
    }

    public string ContentLog { get; private set; }
    public int WreckCount { get; private set; }
    // vrak som redan kopierats ner
    readonly HashSet<Transform> _copiedWrecks = new HashSet<Transform>();

    // kopiorna är bara prydnad: inga colliders, inga skript
    int CopyWrecks()   // kopierar vrak inom räckhåll som inte redan kopierats
    {
        // Without a content parent or the wrecks source there is nothing to copy into or from.
        if (_extras == null || Wrecks.Instance == null) return 0;
        Vector3 p = Player.position;
        int n = 0;
        const float range = 900f;
        Wrecks.Instance.ForEachVisual((tr, pos) =>
        {
            // Already-copied wrecks and wrecks more than 900 m away are skipped.
            if (!_copiedWrecks.Contains(tr))
            {
                var d0 = pos - p; if (d0.sqrMagnitude > range * range) return;
            }
            else return;
            _copiedWrecks.Add(tr);
            // Instantiate keeps world placement; colliders and scripts are then removed, the copy
            // is flattened to the floor, and a 22 m wet disc is laid beneath it.
            var go = Instantiate(tr.gameObject, _extras, true);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(mb);
            go.transform.position = new Vector3(pos.x, 0.05f, pos.z);
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            go.SetActive(true);
            Avatar.Prim(PrimitiveType.Cylinder, _extras, new Vector3(pos.x, 0.06f, pos.z), new Vector3(22f, 0.01f, 22f), _wetMat)
                .gameObject.layer = Layer;                                          // vattenskär under
            n++;
        });
        // Counted across the whole trip, since CopyWrecks also runs repeatedly from UpdateContent.
        WreckCount += n;
        return n;
    }

    /// <summary>
    /// Runs each frame below ground: stream walking, rat orbits and bites, and a half-second check
    /// for wrecks close enough to count as explored.
    /// </summary>
    void UpdateContent()
    {
        Vector3 p = Player.position;
        float dt = Time.deltaTime;
        UpdateStreams(p);
        foreach (var r in _rats)
        {
            if (r.T == null) continue;
            // Dividing by the radius turns Spd into roughly metres per second along the circle;
            // the radius is clamped to at least 0.5. R = 1.5 with Spd = 1.4 gives about 0.93
            // rad/s.
            r.Ang += r.Spd * dt / Mathf.Max(0.5f, r.R);
            Vector3 at = r.C + new Vector3(Mathf.Cos(r.Ang), 0, Mathf.Sin(r.Ang)) * r.R;
            Vector3 move = at - r.T.position;
            r.T.position = at;
            // Rats face the direction of their motion; very small moves keep the old rotation to
            // avoid a zero look vector.
            if (move.sqrMagnitude > 0.0001f) r.T.rotation = Quaternion.LookRotation(move);
            Vector3 away = at - p; away.y = 0;          // råttan som biter spelaren
            // A rat within 0.9 m bites, at most once every 3 s for all rats together.
            if (away.magnitude < 0.9f && Time.time - _ratHitAt > 3f)
            {
                _ratHitAt = Time.time;
                // A bite never leaves less than 5 s. _left = 12 with a 15 s bite gives 5 instead
                // of -3, and a value already below 5 is raised to 5.
                _left = Mathf.Max(5f, _left - RatSec);
                Hud?.Toast(string.Format(S.UnderRats, Mathf.RoundToInt(RatSec)), 2.5f);
            }
        }
        // vrak man går förbi räknas som utforskade
        if (Time.time > _nextWreck)
        {
            _nextWreck = Time.time + 0.5f;
            // A non-empty id within 8 m is posted as explored and knocked, but only when logged in
            // and co-op is open.
            string n = Wrecks.Instance?.TakeNear(p, 8f);
            if (!string.IsNullOrEmpty(n) && Session.LoggedIn && HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Coop))
            {
                StartCoroutine(Post("explore", n, p));
                Knock(p, "wreck:" + n);
            }
            // This runs only when the half-second check lands on a frame number divisible by four,
            // so wreck copying refreshes on some checks, not all.
            if (Time.frameCount % 4 == 0) CopyWrecks();   // nya vrak inom räckhåll kopieras ner
        }
    }

    /// <summary>
    /// Shared poster for descend, explore, catseen and walk. A null id is sent as empty, the town
    /// is sent as area when known, and coordinates are sent only when a position is given. Only the
    /// descend reply is read further.
    /// </summary>
    IEnumerator Post(string action, string id, Vector3? at)
    {
        var f = new WWWForm();
        f.AddField("action", action);
        f.AddField("id", id ?? "");
        f.AddField("src", "hh");
        string town = GameBootstrap.Instance?.Places?.Town;
        if (!string.IsNullOrEmpty(town)) f.AddField("area", town);
        if (at != null)
        {
            var (lat, lon) = GameBootstrap.Frame.ToLatLon(at.Value.x, at.Value.z);
            f.AddField("lat", lat.ToString("0.000000", CultureInfo.InvariantCulture));
            f.AddField("lon", lon.ToString("0.000000", CultureInfo.InvariantCulture));
        }
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/underworld.php"), f))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            Newtonsoft.Json.Linq.JObject w = null;
            // A failed parse leaves w null, which logs the status and stops.
            try { w = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}"); } catch { }
            Debug.Log("Underjorden: " + action + " " + id + " → " + req.responseCode + " " + (w != null ? w.ToString(Newtonsoft.Json.Formatting.None) : ""));
            if (w == null || action != "descend") yield break;
            int oilBonus = (int?)w["oil_bonus"] ?? 0;
            var open = w["open"] as Newtonsoft.Json.Linq.JObject;
            // When another player or folk opened this well, the oil bonus is added and the opener
            // is named. A missing "by" falls back to the folk label.
            if (open != null && oilBonus > 0)
            {
                _left += oilBonus;
                string by = (string)open["by"];
                string who = !string.IsNullOrEmpty(by) ? by : Folk((string)open["folk"]);
                Hud?.Toast(string.Format(S.WellOpenedBy, who, oilBonus), 4f);
            }
        }
    }

    // --- knackningar: spår som andra spelare kan besvara ------------------------
    bool _knockToldThisTrip;

    /// <summary>
    /// A no-op above ground, when logged out, or with co-op closed, so callers need no checks of
    /// their own.
    /// </summary>
    public void Knock(Vector3 at, string obj)
    {
        if (!Session.LoggedIn || !Active || !HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Coop)) return;
        StartCoroutine(PostKnock(at, obj));
    }

    IEnumerator PostKnock(Vector3 at, string obj)
    {
        var f = new WWWForm();
        f.AddField("action", "knock");
        f.AddField("obj", obj ?? "");
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(at.x, at.z);
        f.AddField("lat", lat.ToString("0.000000", CultureInfo.InvariantCulture));
        f.AddField("lon", lon.ToString("0.000000", CultureInfo.InvariantCulture));
        string town = GameBootstrap.Instance?.Places?.Town;
        if (!string.IsNullOrEmpty(town)) f.AddField("area", town);
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/underworld.php"), f))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            Debug.Log("Underjorden: knock " + obj + " → " + req.responseCode);
            // Only a 200 reply stores the spot for KnockWatch and may show the sent toast; the
            // toast appears once per trip because GoDown resets the flag.
            if (req.responseCode == 200)
            {
                RememberKnock(lat, lon);
                if (!_knockToldThisTrip) { _knockToldThisTrip = true; Hud?.Toast(S.KnockSent, 4f); }
            }
        }
    }

    // egna knackningar: högst fem platser, en vecka bakåt, den nyaste först
    const string KnockPref = "hh_myknocks";            // "lat,lon,unixsek;…"
    const string KnockSeenPref = "hh_knocks_seen";     // knack-id:n vars svar redan visats

    /// <summary>
    /// Rebuilds the stored list. It drops malformed rows, rows older than 604800 s (seven days),
    /// and rows within 0.002 latitude and 0.004 longitude of the new spot, so the same place is not
    /// listed twice. The new row is put first and the list is cut to five. An empty pref splits to
    /// one empty part, which is skipped.
    /// </summary>
    static void RememberKnock(double lat, double lon)
    {
        var rows = new List<string>();
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        try
        {
            foreach (string part in (PlayerPrefs.GetString(KnockPref, "") ?? "").Split(';'))
            {
                var x = part.Split(',');
                if (x.Length != 3 || !long.TryParse(x[2], out long t0) || now - t0 > 7 * 86400L) continue;
                double lo = double.Parse(x[0], CultureInfo.InvariantCulture), lb = double.Parse(x[1], CultureInfo.InvariantCulture);
                if (Mathf.Abs((float)(lo - lat)) < 0.002f && Mathf.Abs((float)(lb - lon)) < 0.004f) continue;
                rows.Add(part);
            }
        }
        catch { rows.Clear(); }
        // Stored with five decimals. KnockWatch sends these strings back as they are.
        rows.Insert(0, lat.ToString("0.00000", CultureInfo.InvariantCulture) + "," + lon.ToString("0.00000", CultureInfo.InvariantCulture) + "," + now);
        if (rows.Count > 5) rows.RemoveRange(5, rows.Count - 5);
        try { PlayerPrefs.SetString(KnockPref, string.Join(";", rows)); PlayerPrefs.Save(); } catch { }
    }

    // Var tredje minut: har någon besvarat en av mina knackningar?
    IEnumerator KnockWatch()
    {
        yield return new WaitForSeconds(30f);
        while (true)
        {
            if (Session.LoggedIn && !TestMode.On && HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Coop))
            {
                string mine = "";
                try { mine = PlayerPrefs.GetString(KnockPref, ""); } catch { }
                foreach (string part in mine.Split(';'))
                {
                    var x = part.Split(',');
                    if (x.Length != 3) continue;
                    using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=knocks&lat=" + x[0] + "&lon=" + x[1])))
                    {
                        req.timeout = 15;
                        yield return req.SendWebRequest();
                        if (req.responseCode != 200) continue;
                        Newtonsoft.Json.Linq.JArray arr;
                        try { arr = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}")["knocks"] as Newtonsoft.Json.Linq.JArray; }
                        catch { continue; }
                        if (arr == null) continue;
                        string seen = "";
                        try { seen = PlayerPrefs.GetString(KnockSeenPref, ""); } catch { }
                        foreach (var k in arr)
                        {
                            // Only the player's own knocks with an "answered" object count, and
                            // each knock id is reported once.
                            if ((int?)k["mine"] != 1) continue;          // bara egna knackningar
                            var answered = k["answered"] as Newtonsoft.Json.Linq.JObject;
                            if (answered == null) continue;
                            string id = (string)k["id"];
                            // Wrapping both sides in commas makes the match exact. With seen =
                            // "a,b", ",a,b," contains ",b,", but an id "ab" does not match.
                            if (string.IsNullOrEmpty(id) || ("," + seen + ",").Contains("," + id + ",")) continue;
                            // New ids go at the front. Past 600 characters the list is cut back at
                            // the last comma before index 600, dropping the oldest ids whole.
                            seen = id + (seen.Length > 0 ? "," + seen : "");
                            if (seen.Length > 600) seen = seen.Substring(0, seen.LastIndexOf(',', 600));
                            try { PlayerPrefs.SetString(KnockSeenPref, seen); PlayerPrefs.Save(); } catch { }
                            // Falls back to a fixed name when the reply does not say who answered.
                            Hud?.Toast(string.Format(S.KnockAnswered, (string)answered["by"] ?? "TelroRix"), 4.5f);
                            yield return new WaitForSeconds(5f);          // fler svar i samma runda: en i taget
                        }
                        yield return new WaitForSeconds(1f);
                    }
                }
            }
            yield return new WaitForSeconds(180f);
        }
    }

    // Efter inloggning: meddela om dagens biljett från appen har kommit.
    IEnumerator AppTicketCheck()
    {
        // Polls login every 5 s for up to 300 s; a player still logged out then is never checked.
        float until = Time.time + 300f;
        while (!Session.LoggedIn && Time.time < until) yield return new WaitForSeconds(5f);
        if (!Session.LoggedIn) yield break;
        yield return new WaitForSeconds(8f);
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=me")))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            int appToday = 0;
            // A missing or unreadable app_today counts as 0. GameState.AppTicketToday decides
            // whether the toast shows.
            try { appToday = (int?)Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}")["app_today"] ?? 0; } catch { }
            if (GameState.AppTicketToday(appToday))
                Hud?.Toast(S.TicketApp, 4f);
        }
    }

    /// <summary>
    /// The folk name plus a translated label in parentheses, used wherever the server gives a folk
    /// key instead of a player name.
    /// </summary>
    static string Folk(string key) => FolkName(key) + " (" + GeoLang.T(ContentLabel.LangKey(ContentLabel.Kind.Spel), "Spel") + ")";
    static string FolkName(string key)
    {
        // An unknown key gives "?".
        switch (key) { case "wellwife": return S.FolkWellwife; case "cat": return S.FolkCat;
            case "pilot": return S.FolkPilot; case "village": return S.FolkVillage; }
        return "?";
    }

    // --- katten: vaktar sophögar som någon annan redan har tagit ----
    IEnumerator CheckCats()
    {
        var ids = new HashSet<string>();
        foreach (var r in _rats) if (!string.IsNullOrEmpty(r.Midden)) ids.Add(r.Midden);
        if (ids.Count == 0) yield break;
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=state&ids=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(string.Join(",", ids)))))
        {
            req.timeout = 15; yield return req.SendWebRequest();
            Newtonsoft.Json.Linq.JObject wells = null;
            try { wells = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}")["wells"] as Newtonsoft.Json.Linq.JObject; } catch { }
            if (wells == null || !Active) yield break;
            foreach (string id in ids)
            {
                var cat = wells[id]?["cat"] as Newtonsoft.Json.Linq.JObject;
                if (cat == null) continue;
                Vector3 post = Vector3.zero; bool had = false;
                // Every rat of a swarm shares the same centre C, so post ends up as that centre.
                // Setting T to null makes UpdateContent skip these entries.
                foreach (var r in _rats) if (r.Midden == id && r.T != null) { post = r.C; had = true; Destroy(r.T.gameObject); r.T = null; }
                if (!had) continue;
                BuildCat(post);
                string by = (string)cat["by"];
                Hud?.Toast(string.Format(S.CatGuards, string.IsNullOrEmpty(by) ? Folk((string)cat["folk"]) : by), 3.5f);
                // A catseen post is sent only when a named player set the cat, not for folk cats.
                if (!string.IsNullOrEmpty(by)) StartCoroutine(Post("catseen", id, null));
            }
        }
    }

    /// <summary>
    /// Same daily scheme as OfferKey, so a mapped stream can be walked and mapped again the next
    /// day.
    /// </summary>
    static string StreamKey(string id) => "hh_stream_" + id + "_" + System.DateTime.Now.ToString("yyyyMMdd");

    // bäckar som någon annan redan har tänt lyser klart
    IEnumerator CheckStreams()
    {
        var ids = new List<string>();
        // Streams can share an id, so duplicates are removed, and at most 60 ids go into one
        // request.
        foreach (var s in _streams) if (!ids.Contains(s.Id)) ids.Add(s.Id);
        if (ids.Count > 60) ids.RemoveRange(60, ids.Count - 60);
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=state&ids=" + UnityWebRequest.EscapeURL(string.Join(",", ids)))))
        {
            req.timeout = 15; yield return req.SendWebRequest();
            Newtonsoft.Json.Linq.JObject wells = null;
            try { wells = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}")["wells"] as Newtonsoft.Json.Linq.JObject; } catch { }
            if (wells == null || !Active) yield break;
            bool told = false;
            foreach (var s in _streams)
            {
                if (s.L == null) continue;
                var lit = wells[s.Id]?["lit"] as Newtonsoft.Json.Linq.JObject;
                if (lit == null) continue;
                // A lit stream switches to the bright material, but only the first one found gets
                // a toast, to avoid a burst of messages.
                s.L.sharedMaterial = _streamMat;
                if (told) continue;
                told = true;
                string by = (string)lit["by"];
                Hud?.Toast(string.Format(S.StreamLitBy, !string.IsNullOrEmpty(by) ? by : Folk((string)lit["folk"]),
                    string.IsNullOrEmpty(s.Name) ? S.HiddenStream : s.Name), 4f);
            }
        }
    }

    // den som går längs en gömd bäck tillräckligt långt kartlägger den
    void UpdateStreams(Vector3 p)
    {
        if (_streams.Count == 0) return;
        var flat = new Vector3(p.x, 0, p.z);
        // Steps are capped at 3 m, so a warp or teleport counts for little. At a steady 1.5 m/s
        // along a stream, mapping takes about 27 s.
        float step = Mathf.Min((flat - _lastStreamPos).magnitude, 3f);
        _lastStreamPos = flat;
        // Tiny moves are ignored, but _lastStreamPos was already updated, so standing still never
        // adds distance.
        if (step <= 0.01f) return;
        foreach (var s in _streams)
        {
            if (s.Mapped || s.P == null || DistToLine(flat, s.P) > StreamNear) continue;
            s.Walked += step;
            if (s.Walked < StreamMapMeters) continue;
            s.Mapped = true;
            try { PlayerPrefs.SetInt(StreamKey(s.Id), 1); PlayerPrefs.Save(); } catch { }
            if (Session.LoggedIn && HhFeatures.Open(TelroRix.Shared.Game.FeatureGate.Feature.Coop)) StartCoroutine(Post("walk", s.Id, null));
            Hud?.Toast(string.Format(S.StreamMapped, string.IsNullOrEmpty(s.Name) ? S.HiddenStream : s.Name), 3.5f);
        }
    }

    /// <summary>
    /// Shortest distance from q to a polyline: project q onto each segment, clamp to its ends, keep
    /// the minimum. For a = (0,0,0), b = (10,0,0), q = (4,0,3): t = 0.4, d = 3. A single point
    /// gives float.MaxValue.
    /// </summary>
    static float DistToLine(Vector3 q, Vector3[] pts)
    {
        float best = float.MaxValue;
        for (int i = 1; i < pts.Length; i++)
        {
            Vector3 a = pts[i - 1];
            Vector3 ab = pts[i] - a;
            // Zero-length segments measure to their start point instead of dividing by zero.
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(q - a, ab) / ab.sqrMagnitude) : 0f;
            float d = (a + ab * t - q).magnitude;
            if (d < best) best = d;
        }
        return best;
    }

    // vaktkatten: kropp, huvud, spetsiga öron och svans
    void BuildCat(Vector3 at)
    {
        var cat = new GameObject("Katt").transform;
        cat.SetParent(_extras, false);
        cat.position = at;
        var fur = Look.Solid(new Color(0.85f, 0.55f, 0.25f), 0.3f, 0f);
        Avatar.Prim(PrimitiveType.Capsule, cat, new Vector3(0, 0.22f, 0), new Vector3(0.28f, 0.22f, 0.28f), fur);
        Avatar.Prim(PrimitiveType.Sphere, cat, new Vector3(0, 0.5f, 0.08f), new Vector3(0.2f, 0.18f, 0.2f), fur);
        Avatar.Prim(PrimitiveType.Cube, cat, new Vector3(-0.06f, 0.62f, 0.08f), new Vector3(0.05f, 0.08f, 0.03f), fur, new Vector3(0, 0, 15));  // öron är spetsiga med höjden
        Avatar.Prim(PrimitiveType.Cube, cat, new Vector3(0.06f, 0.62f, 0.08f), new Vector3(0.05f, 0.08f, 0.03f), fur, new Vector3(0, 0, -15));
        Avatar.Prim(PrimitiveType.Cylinder, cat, new Vector3(0, 0.12f, -0.22f), new Vector3(0.04f, 0.18f, 0.04f), fur, new Vector3(60, 0, 0));
        foreach (var t in cat.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
    }

    // --- gamla brunnar i närheten visar hur många väsen som väntar därnere ---

    static Material _mist, _spark;
    /// <summary>
    /// Caps both the sparks shown above a well and the number of creatures woken in the deep.
    /// </summary>
    const int MaxAwake = 6;

    /// <summary>
    /// For each old well within 140 m, counts the undiscovered depth places nearby and shows mist
    /// plus one spark per waiting creature. A count is kept for 60 s before it is recomputed, and
    /// wells that left the range lose their visuals and entries.
    /// </summary>
    void UpdateHints()
    {
        var sf = SmallFinds.Instance;
        if (sf == null) return;
        Vector3 p = Player.position;
        var keep = new HashSet<string>();
        foreach (var po in sf.Portals)
        {
            if (!po.Old) continue;
            var d = po.Pos - p;
            d.y = 0;
            if (d.sqrMagnitude > 19600f) continue;   // inom 140 m
            keep.Add(po.Id);
            if (_hints.TryGetValue(po.Id, out var h) && Time.time - h.At < 60f) continue;
            // When the entry is stale, its old visual is destroyed before the new count replaces
            // it.
            if (h != null && h.T != null) Destroy(h.T.gameObject);
            int n = Mathf.Min(MaxAwake, CountWaiting(po.Pos));
            h = _hints[po.Id] = new Hint { N = n, At = Time.time };   // siffran beräknas en gång i minuten, inte per bildruta
            Debug.Log("Underjorden: " + po.Id + " – " + n + " väsen lurar");
            // A zero count is still stored, so the well is not recounted every tick; it just gets
            // no visual.
            if (n == 0) continue;
            if (_mist == null)
            {
                _mist = Look.Transparent(new Color(0.62f, 0.45f, 0.9f, 0.16f));
                _spark = Look.Glow(new Color(0.78f, 0.62f, 1f), 2.2f);
            }
            h.T = new GameObject("Lurar").transform;
            h.T.position = po.Pos;

            // en dimma och en gnista per väsen som väntar därnere
            Avatar.Prim(PrimitiveType.Sphere, h.T, new Vector3(0, 1f, 0), new Vector3(1.8f, 0.7f, 1.8f), _mist).gameObject.layer = PlaceMarker.WorldOnlyLayer;
            for (int k = 0; k < n; k++)
            {
                // Sparks are spaced evenly on a 0.9 m circle; n = 4 puts them 90 degrees apart.
                float ang = k * Mathf.PI * 2f / n;
                Avatar.Prim(PrimitiveType.Sphere, h.T, new Vector3(Mathf.Cos(ang) * 0.9f, 1.4f, Mathf.Sin(ang) * 0.9f), Vector3.one * 0.12f, _spark).gameObject.layer = PlaceMarker.WorldOnlyLayer;
            }
        }
        var drop = new List<string>();
        foreach (var kv in _hints)
        {
            if (keep.Contains(kv.Key)) continue;
            if (kv.Value.T != null) Destroy(kv.Value.T.gameObject);
            drop.Add(kv.Key);
        }
        foreach (var id in drop) _hints.Remove(id);
    }

    readonly Dictionary<string, Hint> _hints = new Dictionary<string, Hint>();
    class Hint { public Transform T; public int N; public float At; }

    /// <summary>
    /// Hints spin at 25 degrees per second and pulse by about 6 % over roughly 3.7 s. Below ground
    /// they are left still.
    /// </summary>
    void LateUpdate()
    {
        if (Active) return;
        float t = Time.time;
        foreach (var h in _hints.Values)
        {
            if (h?.T == null) continue;
            h.T.rotation = Quaternion.Euler(0, t * 25f, 0);
            h.T.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(t * 1.7f));   // andning, inte trängsel
        }
    }

    /// <summary>
    /// Counts undiscovered depth places within DeepRadius of a well. Zero comes back when places or
    /// the coordinate frame are missing.
    /// </summary>
    int CountWaiting(Vector3 at)
    {
        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        var frame = GameBootstrap.Frame;
        if (pm == null || frame == null) return 0;
        float r2 = DeepRadius * DeepRadius;
        int n = 0;
        foreach (var pl in pm.Places)
        {
            if (pl == null || !pl.HasPosition || PlaceManager.IsDiscovered(pl) || !InDepth(pl)) continue;
            // ToLocal gives local x and z as the pair (x, y).
            var (x, y) = frame.ToLocal(pl.Latitude, pl.Longitude);
            float dx = (float)x - at.x, dz = (float)y - at.z;
            if (dx * dx + dz * dz <= r2) n++;
        }
        return n;
    }

    // --- djupet: under jorden väntar sägnernas väsen -------------

    public static bool Deep { get; private set; }

    // väsen, personer och folkmusik hör till djupet
    static bool InDepth(HhPlace pl)
    {
        var kind = PlaceKinds.FromItemType(pl.ItemType);
        if (kind == PlaceKind.Creature || kind == PlaceKind.Person) return true;
        string type = (pl.ItemType?.ItemName ?? "").ToLowerInvariant();
        if (kind == PlaceKind.Sound)
            return type.StartsWith("musik") || type.Contains("visa") || type.Contains("spelman")
                || (pl.ProviderName ?? "").IndexOf("Musikverket", StringComparison.OrdinalIgnoreCase) >= 0;
        return false;
    }

    // --- väsen vaknar medan man är nere: de ställer en gåta om sig själva ----

    static float DeepRadius => HhRules.Int("HH_DeepRadius", 15000);
    /// <summary>
    /// Scans every depth place, keeping the total and nearest distance for the log, and collects
    /// those within DeepRadius. Undiscovered places come first, then nearer ones, and at most six
    /// are spawned around the player with a name bubble.
    /// </summary>
    void WakeCreatures()
    {
        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        var frame = GameBootstrap.Frame;
        if (pm == null || frame == null) return;
        Vector3 p = Player.position;
        var near = new List<(HhPlace pl, float d2)>();
        _seenCreatures = 0; _nearestCreature = float.MaxValue;
        float r2all = DeepRadius * DeepRadius;
        foreach (var pl in pm.Places)
        {
            if (pl == null || !pl.HasPosition || !InDepth(pl)) continue;
            var (x, y) = frame.ToLocal(pl.Latitude, pl.Longitude);
            float dx = (float)x - p.x, dz = (float)y - p.z;
            float d2 = dx * dx + dz * dz;
            _seenCreatures++;
            if (d2 < _nearestCreature) _nearestCreature = d2;
            if (d2 > r2all) continue;
            near.Add((pl, d2));
        }
        Debug.Log("Underjorden: väsen i platslistan " + _seenCreatures + ", närmaste " + Mathf.RoundToInt(Mathf.Sqrt(_nearestCreature)) + " m (av " + pm.Places.Count + " platser)");
        // Discovered places sort after undiscovered ones, so already known places wake only when
        // slots are left over.
        near.Sort((a, b) =>
        {
            bool da = PlaceManager.IsDiscovered(a.pl), db = PlaceManager.IsDiscovered(b.pl);
            return da == db ? a.d2.CompareTo(b.d2) : (da ? 1 : -1);   // okända först, sen närmast
        });
        for (int i = 0; i < near.Count && i < MaxAwake; i++)
        {
            var pl = near[i].pl;
            // The angle step uses the number actually spawned, so three creatures sit 120 degrees
            // apart; the 0.4 rad offset moves the ring off the x axis.
            float ang = i * Mathf.PI * 2f / Mathf.Min(MaxAwake, near.Count) + 0.4f;
            // en ring runt spelaren, varje väsen lite längre bort
            var spot = p + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * (14f + 6f * i);
            var root = new GameObject("Awake " + pl.Name).transform;
            root.position = spot;
            string lore = pl.Name + " " + pl.Description;
            // Anything not a creature, including depth sounds, is built as a historic person.
            bool person = PlaceKinds.FromItemType(pl.ItemType) != PlaceKind.Creature;
            FigureBuilder.Build(person ? PeopleFigures.HistoricPerson(lore) : PeopleFigures.Creature(lore), root, true, Layer)
                .Root.gameObject.AddComponent<FigureLife>().Init(person);
            // Every child is moved onto the underworld layer so the figure is visible to the
            // restricted camera.
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            var line = new GameObject("Line").AddComponent<TextMesh>();
            line.transform.SetParent(root, false);
            line.transform.localPosition = new Vector3(0, 2.9f, 0);
            line.gameObject.layer = Layer;
            line.font = Ui.Font;
            line.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            line.fontSize = 48;
            line.characterSize = 0.035f;
            line.anchor = TextAnchor.LowerCenter;
            line.alignment = TextAlignment.Center;
            line.color = new Color(0.92f, 0.86f, 1f);
            // The bubble shows the first saga sentence, wrapped at 34 characters per line.
            line.text = Wrap(SagaLine(pl), 34);
            _awake.Add(new Awake { P = pl, Root = root, Bubble = line, Speed = 0.9f + 0.25f * i });
        }
        Debug.Log("Underjorden: sägnernas djup, " + _awake.Count + " väsen vakna");
    }

    static float RiddleSec => HhRules.Int("HH_DeepRiddleSec", 20);   // rätt svar ger så mycket lykta
    RectTransform _riddle;

    // Gåtan: vem är jag? Tre namn att välja på.
    void OpenRiddle(Awake a)
    {
        var others = new List<string>();
        foreach (var o in _awake)
            if (o != a && !string.IsNullOrEmpty(o.P.Name)) others.Add(o.P.Name);
        var pm = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        if (others.Count < 2 && pm != null)       // för få väsen runt omkring: ta fler namn ur platslistan
            foreach (var o in pm.Places)
                if (o != null && InDepth(o) && !string.IsNullOrEmpty(o.Name)
                    && o.Name != a.P.Name && !others.Contains(o.Name))
                { others.Add(o.Name); if (others.Count >= 8) break; }

        var choices = DepthRiddle.Choices(a.P.Name, others, 3);

        var host = Hud.Canvas;
        // Width is 900 (760 on mobile) but never wider than the canvas minus side margins. Height
        // is 150 plus 96 per choice, so three choices give 438.
        float w = Mathf.Min(Dock.Mobile ? 760f : 900f, host.rect.width - (Dock.Mobile ? 40f : 24f) * 2);
        _riddle = Ui.Framed(host, "Riddle");
        float rh = 150 + choices.Count * 96;
        Ui.Place(_riddle, new Vector2(0.5f, 0.5f), new Vector2(0, Dock.Mobile ? -40 : 0), new Vector2(w, rh));
        var head = Ui.Label(_riddle, "Title", S.RiddleWho, 44, Ui.Teal);
        Ui.Title(head);
        head.rectTransform.anchorMin = new Vector2(0, 1); head.rectTransform.anchorMax = new Vector2(1, 1);
        head.rectTransform.pivot = new Vector2(0.5f, 1); head.rectTransform.offsetMin = new Vector2(24, -70); head.rectTransform.offsetMax = new Vector2(-24, -18);
        // namnet döljs i sägnen, annars vore gåtan löst
        string cut = DepthRiddle.Hide(SagaLine(a.P), a.P.Name);

        // When hiding the name leaves only quotes, dots, ellipses and spaces, the item type is
        // shown as the clue instead.
        if (cut.Trim(' ', '”', '…', '.').Length == 0) cut = a.P.ItemType?.ItemName ?? "";   // inget kvar av sägnen: typen i stället
        var line = Ui.Label(_riddle, "Line", cut, 28, Ui.Muted);
        line.rectTransform.anchorMin = new Vector2(0, 1); line.rectTransform.anchorMax = new Vector2(1, 1);
        line.rectTransform.pivot = new Vector2(0.5f, 1); line.rectTransform.offsetMin = new Vector2(28, -140); line.rectTransform.offsetMax = new Vector2(-28, -74);
        line.resizeTextForBestFit = true;        // långa sägner krymper i steg så att de ryms
        line.resizeTextMinSize = 20; line.resizeTextMaxSize = 28;
        line.verticalOverflow = VerticalWrapMode.Truncate;

        for (int i = 0; i < choices.Count; i++)
        {
            string name = choices[i];
            // name is declared inside the loop, so each button's callback answers with its own
            // choice.
            var b = Ui.Button(_riddle, "Answer" + i, name, Ui.Teal, () => Answer(a, name), 34, Ui.Paper, false);
            // Buttons stack from 150 px below the top in 96 px steps, each 80 px tall and 56 px
            // narrower than the panel.
            Ui.Place((RectTransform)b.transform, new Vector2(0.5f, 1), new Vector2(0, -150 - i * 96), new Vector2(w - 56, 80));
            var bl = b.GetComponentInChildren<Text>();
            if (bl != null) { bl.resizeTextForBestFit = true; bl.resizeTextMinSize = 20; bl.resizeTextMaxSize = 34; }
        }
        _riddle.SetAsLastSibling();
    }

    /// <summary>
    /// Closes the panel first. A right answer discovers the place at the creature's position, adds
    /// oil, knocks and toasts the type. A wrong answer sends the creature away. Talked stays true
    /// either way, so the same creature never asks again.
    /// </summary>
    void Answer(Awake a, string chosen)
    {
        if (_riddle != null) { Destroy(_riddle.gameObject); _riddle = null; }
        if (chosen == a.P.Name)
        {
            GameBootstrap.Instance?.Places?.DiscoverFromDepth(a.P, a.Root != null ? a.Root.position : Player.position);
            _left += RiddleSec;        // rätt svar ger lykta
            Knock(Player.position, "saga");
            // typen visas som platsens egen, annars väsen eller person
            var visKind = TelroRix.Shared.Game.PlaceKinds.FromItemType(a.P.ItemType);
            // The place's own item name is shown when it has one; otherwise the kind decides
            // between creature and person.
            string visType = !string.IsNullOrEmpty(a.P.ItemType?.ItemName)
                ? a.P.ItemType.ItemName
                : visKind == TelroRix.Shared.Game.PlaceKind.Creature ? S.KindCreature : S.KindPerson;
            Hud?.Toast(visType + ": " + a.P.Name + " · " + string.Format(S.RiddleRight, Mathf.RoundToInt(RiddleSec)), 3.5f);
        }
        else
        {
            a.Leaving = true;           // väsenet drar sig tillbaka
            Hud?.Toast(string.Format(S.RiddleWrong, a.P.Name), 3f);
        }
    }

    // första meningen ur platsens beskrivning, inom citattecken
    static string SagaLine(HhPlace p)
    {
        // Line breaks become spaces. An empty description returns the bare name without quotes.
        string t = (p.Description ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (t.Length == 0) return p.Name ?? "";
        int cut = t.IndexOf(". ", StringComparison.Ordinal);
        // The text is cut at the first ". " only when it falls between index 21 and 139. A cut at
        // 50 keeps 51 characters including the full stop.
        if (cut > 20 && cut < 140) t = t.Substring(0, cut + 1);   // en mening räcker
        // Anything still longer than 110 characters is cut to 107 plus an ellipsis.
        if (t.Length > 110) t = t.Substring(0, 107).TrimEnd() + "…";
        return "”" + t + "”";
    }

    /// <summary>
    /// Greedy word wrap: a word that would pass the width starts a new line, and a word longer than
    /// the width stays whole on its own line. With width 6, "aaaa bbbb" becomes two lines.
    /// </summary>
    static string Wrap(string s, int width)
    {
        var sb = new System.Text.StringBuilder();
        int col = 0;
        foreach (var word in s.Split(' '))
        {
            if (col > 0 && col + word.Length > width) { sb.Append('\n'); col = 0; }   // orden får inte splittas
            else if (col > 0) { sb.Append(' '); col++; }
            sb.Append(word);
            col += word.Length;
        }
        return sb.ToString();
    }

    readonly List<Awake> _awake = new List<Awake>();
    /// <summary>
    /// P is the place the creature stands for. Talked means its riddle has been asked, and Leaving
    /// means it now retreats. Speed is set per slot in WakeCreatures.
    /// </summary>
    class Awake { public HhPlace P; public Transform Root; public TextMesh Bubble; public bool Talked, Leaving; public float Speed; }

    /// <summary>
    /// Each creature walks toward the player until it is 3 m away, turns to face them, and shows
    /// its bubble within 10 m. Within 4.5 m, and when no other riddle is open, it asks its riddle
    /// once. Leaving creatures back away at 1.5 times their speed.
    /// </summary>
    void UpdateCreatures()
    {
        var cam = Camera.main;
        Vector3 p = Player.position;
        foreach (var a in _awake)
        {
            if (a.Root == null) continue;
            var to = p - a.Root.position;
            to.y = 0;
            float d = to.magnitude;
            if (a.Leaving)                       // drar sig bort från spelaren
            {
                a.Root.position -= to.normalized * a.Speed * 1.5f * Time.deltaTime;
                continue;
            }
            // The step is limited to the distance left to 3 m, so a creature stops at the ring
            // instead of overshooting.
            if (d > 3f) a.Root.position += to.normalized * Mathf.Min(d - 3f, a.Speed * Time.deltaTime);
            if (d > 0.1f) a.Root.rotation = Quaternion.Slerp(a.Root.rotation, Quaternion.LookRotation(to), 4f * Time.deltaTime);
            // texten syns bara på nära håll och vänds alltid mot kameran
            if (a.Bubble != null)
            {
                bool near = d < 10f;
                if (a.Bubble.gameObject.activeSelf != near) a.Bubble.gameObject.SetActive(near);
                // The rotation looks from the camera toward the text, so the TextMesh faces the
                // reader the right way round.
                if (near && cam != null) a.Bubble.transform.rotation = Quaternion.LookRotation(a.Bubble.transform.position - cam.transform.position);
            }
            if (!a.Talked && d < 4.5f && _riddle == null)   // nära nog: gåtan öppnas
            {
                a.Talked = true;
                OpenRiddle(a);
            }
        }
    }

    /// <summary>
    /// Only read by the log line in WakeCreatures; reset on each wake.
    /// </summary>
    int _seenCreatures; float _nearestCreature;   // för diagnostikraden i WakeCreatures

    // --- spegeln: världen ovan, upp och ner i taket ------------------------

    void BuildMirror()
    {
        var world = GameBootstrap.Instance != null ? GameBootstrap.Instance.World : null;

        _sky = new GameObject("MirrorSky").transform;
        _sky.gameObject.SetActive(false);
        _sky.position = new Vector3(0, SkyY, 0);
        _sky.localScale = new Vector3(1, -1, 1);          // spegla i Y
        if (world != null)
            foreach (Transform t in world.transform)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                var copy = Instantiate(t.gameObject, _sky, false);
                copy.transform.localPosition = t.position;
                copy.transform.localRotation = t.rotation;
                foreach (var c in copy.GetComponentsInChildren<Collider>(true)) DestroyImmediate(c);
                foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
                foreach (var tr in copy.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = Layer;
            }

        _sky.gameObject.SetActive(true);

        // grottans mörka golv följer spelaren
        _floor = Avatar.Prim(PrimitiveType.Cube, null, new Vector3(Player.position.x, 0.03f, Player.position.z),
            new Vector3(ContentRadius, 0.02f, ContentRadius), Look.Solid(new Color(0.03f, 0.045f, 0.06f), 0.7f, 0.1f)).transform;
        _floor.gameObject.layer = Layer;

        // ljusschakt från varje brunn upp mot taket, med en lysande skiva på golvet
        _shafts = new GameObject("WellShafts").transform;
        var shaft = Look.Transparent(new Color(0.75f, 0.9f, 1f, 0.18f));
        var disc = Look.Glow(new Color(0.75f, 0.9f, 1f), 1.4f);
        if (SmallFinds.Instance != null)
            foreach (var po in SmallFinds.Instance.Portals)
            {
                Avatar.Prim(PrimitiveType.Cylinder, _shafts, po.Pos + Vector3.up * SkyY * 0.5f,
                    new Vector3(1.4f, SkyY * 0.5f, 1.4f), shaft).gameObject.layer = Layer;
                Avatar.Prim(PrimitiveType.Cylinder, _shafts, po.Pos + Vector3.up * 0.06f,
                    new Vector3(2.2f, 0.02f, 2.2f), disc).gameObject.layer = Layer;
            }
    }
}
