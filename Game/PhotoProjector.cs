/*
 * Finds the nearest archive photo of a facade or street within reach of the player, vets it in the
 * background, and on request projects it as a large translucent canvas with a light beam, drifting
 * dust and film grain coming from the avatar's staff tip. Update runs the animation every frame
 * and rescans for a candidate every half second: FindPhoto picks a marker, Check downloads and
 * classifies its image, and Toggle starts Show. Show downloads or reuses the prefetched texture,
 * loads any saved pose, places the canvas with UsePose or Aim, and builds the scene objects.
 * Rebuild and RebuildBeam regenerate geometry from _target, _normal, _w, _h, _roll and _open, and
 * Clear tears it all down once the canvas has closed. An adjust mode lets the player drag, scale,
 * roll and turn the canvas, and SavePose posts the result so later shows of the same image reuse
 * it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// Fotoprojektorn: när spelaren står nära en gammal byggnad visas arkivfotot
/// som en stor upprätt duk på fasaden, med en dammstråle från staven och filmkorn.
/// </summary>
public class PhotoProjector : MonoBehaviour
{
    /// <summary>
    /// Search radius in metres; also the starting best score in FindPhoto, so a marker must score
    /// strictly below it to be chosen.
    /// </summary>
    const float Near = 45f;                 // så här nära ska spelaren stå, metrar
    const int   GX = 28, GY = 20;

    Hud _hud;
    PlayerController _player;
    PlaceManager _places;
    Button _btn;
    /// <summary>
    /// _candidate is the marker the button would show; _shown is the marker currently projected,
    /// and a non-null _shown is what drives _open towards 1.
    /// </summary>
    PlaceMarker _candidate, _shown;
    /// <summary>
    /// Created together in Show and destroyed in Clear; _grain renders the same mesh as _surface.
    /// </summary>
    GameObject _surface, _beam, _grain;
    Material _grainMat;
    /// <summary>
    /// Generated once and kept across shows; Clear destroys the grain material but not this
    /// texture.
    /// </summary>
    static Texture2D _grainTex;
    float _nextGrain;
    ParticleSystem _dust;
    Material _surfMat, _beamMat;
    Texture2D _tex;
    /// <summary>
    /// Rebuild and RebuildBeam turn this into an eased scale, ease = 1 - (1 - _open)².
    /// </summary>
    float _open;                            // 0 stängd …1 utfälld
    /// <summary>
    /// _origin is the beam apex, _target the canvas centre in world space, and _normal the
    /// horizontal direction the canvas faces, pointing away from the wall towards the viewer.
    /// </summary>
    Vector3 _origin, _target, _normal = Vector3.back;
    float _w, _h;                           // bredd och höjd, meter
    /// <summary>
    /// Every assignment clamps the roll to ±45°, except TestAdjust, which sets it as given.
    /// </summary>
    float _roll;                            // duken vrids kring sin egen mitt, grader
    /// <summary>
    /// Time of the next candidate scan; Check resets it to 0 so the scan runs on the very next
    /// frame.
    /// </summary>
    float _next;
    /// <summary>
    /// True while Show is downloading; it holds _open at 0 and hides the adjust button.
    /// </summary>
    bool _busy;

    // passa in-läget
    Button _adjBtn, _cancelBtn;
    RectTransform _hint;
    /// <summary>
    /// _grabbing means a pointer currently holds the canvas; _saving keeps two SavePose requests
    /// from overlapping.
    /// </summary>
    bool _adjusting, _grabbing, _saving;
    /// <summary>
    /// Touch count from the previous frame, used to tell the first frame of a gesture from its
    /// continuation.
    /// </summary>
    int _fingers;
    Vector2 _prevA, _prevB;
    /// <summary>
    /// Offset from the pointer's hit point to the canvas centre, so a grabbed canvas does not jump
    /// to centre on the pointer.
    /// </summary>
    Vector3 _grabOffset;
    /// <summary>
    /// Snapshot taken by ToggleAdjust and restored by CancelAdjust.
    /// </summary>
    Vector3 _t0, _n0;
    float _w0, _h0, _r0;
    /// <summary>
    /// Normalised image URL used as the key for loading and saving the pose.
    /// </summary>
    string _imgKey;
    bool _avatarHidden;
    /// <summary>
    /// Per-image caches keyed by URL: _modern images never get a button, _oldOk images have passed
    /// Check, and _failed maps an image to the time when a new download may be tried.
    /// </summary>
    readonly HashSet<string> _modern = new HashSet<string>();
    readonly HashSet<string> _oldOk = new HashSet<string>();
    readonly Dictionary<string, float> _failed = new Dictionary<string, float>();
    bool _besideAction;
    /// <summary>
    /// Image that Check is working on; Update starts at most one Check at a time.
    /// </summary>
    string _checking;
    /// <summary>
    /// Last vetted download kept so Show can skip a second fetch; Show takes ownership and clears
    /// both fields.
    /// </summary>
    string _preImg;
    Texture2D _preTex;
    /// <summary>
    /// -1 means no camera state is saved; FaceIt stores the original pitch and distance once, and
    /// Stop restores them.
    /// </summary>
    float _camPitch = -1f, _camDist;

    /// <summary>
    /// Pose as stored on the server: centre as latitude and longitude plus height y, size in
    /// metres, heading of the normal in degrees from Atan2(x, z), and roll.
    /// </summary>
    [System.Serializable] class Pose { public double lat, lon; public float y, w, h, heading, roll; }
    /// <summary>
    /// ok == 1 marks success; Show also requires w and h above 0.1 m before it trusts the pose.
    /// </summary>
    [System.Serializable] class PoseReply { public int ok; public Pose pose; public int first; public string error; }

    /// <summary>Namn som inte visar en fasad — fotoknappen ska inte tändas för dem.</summary>
    static readonly string[] Skip =
    {
        "interiör", "interior", "inredning", "flygfoto", "flygbild", "vy över",
        "utsikt", "panorama", "porträtt", "portrait", "karta", "aerial",
        "föremål", "inventarie", "altare", "orgel", "predikstol", "detalj",
        "holmen", "stadsdel", "socken", "församling", "kommun", "län", "landskap"
    };
    /// <summary>Namnets ord för fasad, torg, gata och bebyggelse.</summary>
    static readonly string[] FacadeWords =
    {
        "fasad", "exteriör", "exterior", "gatuvy", "gata", "gatan", "gränd",
        "torget", "torg", "hus", "gård", "kyrka", "slott", "byggnad", "port",
        "kvarter", "butik", "hörn", "facade", "street"
    };
    /// <summary>
    /// Matches whole-word four-digit years from 1500 to 2099; ModernYear treats any of them at or
    /// after 1960 as modern.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Year =
        new System.Text.RegularExpressions.Regex(@"\b(1[5-9]\d\d|20\d\d)\b");

    /// <summary>
    /// Shared scratch list for OverButton, cleared on each call so no new list is allocated per
    /// frame.
    /// </summary>
    static readonly List<RaycastResult> _hits = new List<RaycastResult>();

    public static PhotoProjector Instance { get; private set; }
    /// <summary>
    /// False while no instance exists, so callers need no null check.
    /// </summary>
    public static bool Adjusting => Instance != null && Instance._adjusting;

    /// <summary>
    /// Builds the component, registers it as the singleton and creates its UI; a second call
    /// replaces Instance.
    /// </summary>
    public static PhotoProjector Create(Hud hud, PlayerController player, PlaceManager places)
    {
        var p = new GameObject("PhotoProjector").AddComponent<PhotoProjector>();
        p._hud = hud;
        p._player = player;
        p._places = places;
        Instance = p;
        p.BuildButton();
        return p;
    }

    void BuildButton()
    {
        // Mobile gets a round icon and desktop a wide labelled button; both start hidden and
        // Update decides visibility.
        if (Dock.Mobile)
        {
            _btn = Hud.RoundIcon(_hud.Canvas, "PhotoBtn", "dock_photo", Ui.Paper, Ui.Ink, Toggle);
            PlacePhotoButton();
        }
        else BuildWideButton();
        _btn.gameObject.SetActive(false);
        BuildAdjustUi();
    }

    void PlacePhotoButton()
    {
        if (!Dock.Mobile || _btn == null) return;
        // Records the state it placed for, so Update only moves the button again when the action
        // button's visibility changes.
        _besideAction = _hud.ActionVisible;
        // Shifted 380 units right of centre when the action button is visible, otherwise centred.
        float x = _besideAction ? 380f : 0f;
        Ui.Place(_btn.transform, new Vector2(0.5f, 0f), new Vector2(x, 340f), new Vector2(120, 120));
    }

    void BuildWideButton()
    {
        // Anchored bottom right with the label auto-sized between 20 and 32 so longer translations
        // still fit.
        _btn = Ui.Button(_hud.Canvas, "PhotoBtn", "", Palette.Primary, Toggle);
        var r = (RectTransform)_btn.transform;
        Ui.Place(r, new Vector2(1, 0), new Vector2(-24, 560), new Vector2(280, 100));
        Ui.Icon(r, "dock_photo", 60, new Vector2(-88, 0));
        var title = Ui.Label(r, "Text", S.PhotoShow, 32, Color.white, TextAnchor.MiddleLeft);
        title.fontStyle = FontStyle.Bold;
        title.raycastTarget = false;
        title.rectTransform.anchorMin = Vector2.zero;
        title.rectTransform.anchorMax = Vector2.one;
        title.rectTransform.offsetMin = new Vector2(96, 0);
        title.rectTransform.offsetMax = new Vector2(-12, 0);
        title.resizeTextForBestFit = true;
        title.resizeTextMinSize = 20;
        title.resizeTextMaxSize = 32;
    }

    void BuildAdjustUi()
    {
        // Adjust button sits above the photo button and the cancel button above that; all three
        // controls start hidden and Update toggles them.
        _adjBtn = Ui.Button(_hud.Canvas, "PhotoAdjustBtn", S.PhotoAdjust, Palette.Roslagen1, ToggleAdjust, 30, null, true);
        Ui.Place((RectTransform)_adjBtn.transform, new Vector2(1, 0), new Vector2(-24, 676), new Vector2(280, 96));
        _adjBtn.gameObject.SetActive(false);

        _cancelBtn = Ui.Button(_hud.Canvas, "PhotoCancelBtn", S.Cancel, Palette.ButtonDark, CancelAdjust, 28);
        Ui.Place((RectTransform)_cancelBtn.transform, new Vector2(1, 0), new Vector2(-24, 788), new Vector2(280, 86));
        _cancelBtn.gameObject.SetActive(false);

        _hint = Ui.Panel(_hud.Canvas, "PhotoAdjustHint", Palette.PanelDark, true);
        Ui.Place(_hint, new Vector2(0.5f, 1), new Vector2(0, Dock.Mobile ? -300 : -150), new Vector2(Dock.Mobile ? 940 : 1000, 96));
        var hintText = Ui.Label(_hint, "Text",
            Dock.Mobile ? S.PhotoAdjustHintTouch : S.PhotoAdjustHintKeys, 30, Color.white, TextAnchor.MiddleCenter);
        Ui.Stretch(hintText.rectTransform, 16);
        hintText.resizeTextForBestFit = true;
        hintText.resizeTextMinSize = 18;
        hintText.resizeTextMaxSize = 30;
        hintText.raycastTarget = false;
        // Neither hint panel nor text takes raycasts, so the hint never intercepts pointer input
        // meant for the canvas.
        _hint.GetComponent<Image>().raycastTarget = false;
        _hint.gameObject.SetActive(false);
    }

    void Update()
    {
        // Any open overlay counts as busy: the P key is ignored, the adjust controls hide and the
        // candidate is cleared.
        bool busy = ObjectScene.IsOpen || _hud.CardOpen
                 || GameBootstrap.Instance?.TravelMap != null && GameBootstrap.Instance.TravelMap.IsOpen;

        var k = Keyboard.current;
        // P toggles the projection unless an input field has focus.
        if (!busy && k != null && k.pKey.wasPressedThisFrame && !UiTyping()) Toggle();

        // Runs before the visibility checks so a cancel in this frame is reflected by them at
        // once.
        if (_adjusting) UpdateAdjust();

        // passa in-knappen syns bara när duken visas
        bool pick = _shown != null && !_busy && _surface != null && !busy;
        // SetActive is only called when the state actually changes.
        if (_adjBtn.gameObject.activeSelf != pick) _adjBtn.gameObject.SetActive(pick);
        if (_cancelBtn.gameObject.activeSelf != (_adjusting && pick)) _cancelBtn.gameObject.SetActive(_adjusting && pick);
        if (_hint.gameObject.activeSelf != (_adjusting && pick)) _hint.gameObject.SetActive(_adjusting && pick);

        // Moves _open by 1/0.6 per second, so opening or closing takes 0.6 s; the canvas geometry
        // is only rebuilt while it is changing.
        float want = _shown != null && !_busy ? 1f : 0f;
        if (!Mathf.Approximately(_open, want))
        {
            _open = Mathf.MoveTowards(_open, want, Time.deltaTime / 0.6f);
            if (_surface != null) Rebuild();
            // Once fully closed with nothing shown, all scene objects are destroyed.
            if (_open <= 0f && _shown == null) Clear();
        }

        // dammstrålens ljus flimrar
        if (_beamMat != null)
        {
            // Beam alpha is 0.055 × _open, scaled between 0.8 and 1.0 by Perlin flicker; at _open
            // = 1 and flicker 0.5 it is 0.0495.
            float flicker = Mathf.PerlinNoise(Time.time * 7f, 0.3f);
            float beamA = 0.055f * _open * (0.8f + 0.2f * flicker);
            _beamMat.SetColor("_BaseColor", new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, beamA));
            // filmkornet hoppar 18 gånger i sekunden
            if (_grainMat != null && Time.time > _nextGrain)
            {
                // The grain offset jumps every 1/18 s, about 55 ms; each jump has a 4% chance of
                // an extra 0.08 alpha flash.
                _nextGrain = Time.time + 1f / 18f;
                _grainMat.SetTextureOffset("_BaseMap", new Vector2(Random.value, Random.value));
                _grainMat.SetColor("_BaseColor",
                    new Color(1f, 1f, 1f, 0.12f * _open + (Random.value < 0.04f ? 0.08f : 0f)));
            }
            // duken flimrar svagt i färg och genomskinlighet
            if (_surfMat != null)
                _surfMat.SetColor("_BaseColor", new Color(0.94f + 0.06f * flicker, 1f, 1f, 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 11f, 1.7f)));
        }
        // strålen följer stavspetsen; bygg om bara när den rör sig
        if (_shown != null && _player != null && _player.Avatar != null)
        {
            var tip = _player.Avatar.StaffTip;
            // Beam geometry is rebuilt only when the tip has moved more than 0.1 m (squared 0.01).
            if ((tip - _origin).sqrMagnitude > 0.01f) { _origin = tip; RebuildBeam(); }
            // Walking more than 90 m from the canvas turns the projection off.
            if (Vector3.Distance(_player.transform.position, _target) > 90f) Stop();
        }

        // är kameran för nära figuren — göm figuren
        bool hide = false;
        // While a photo is shown, the avatar hides when the camera is within 4.5 m of a point 1.2
        // m above the player; particle renderers are left on.
        if (_shown != null && Camera.main != null && _player != null)
            hide = Vector3.Distance(Camera.main.transform.position, _player.transform.position + Vector3.up * 1.2f) < 4.5f;
        if (hide != _avatarHidden && _player != null)
        {
            _avatarHidden = hide;
            foreach (var r in _player.GetComponentsInChildren<Renderer>())
                if (r is not ParticleSystemRenderer) r.enabled = !hide;
        }

        // Everything below runs at most twice per second.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        _candidate = busy ? null : FindPhoto();

        // bilden granskas först — knappen tänds när den visat sig vara ett gammalt foto
        if (_candidate != null && !_oldOk.Contains(_candidate.Place.Image))
        {
            // An image not yet vetted starts Check, if none is running, and gets no button until
            // Check has passed it.
            if (_checking == null) StartCoroutine(Check(_candidate.Place.Image));
            _candidate = null;
        }

        // The button also stays visible while a photo is shown, so it can switch the photo off,
        // but hides behind popups.
        bool want2 = !busy && (_candidate != null || _shown != null) && !Ui.PopupOpen(_hud.Canvas);
        if (_btn.gameObject.activeSelf != want2) _btn.gameObject.SetActive(want2);
        if (Dock.Mobile && _besideAction != _hud.ActionVisible) PlacePhotoButton();
    }

    static bool UiTyping() =>
        EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>() != null;

    /// <summary>Närmaste gamla foto av en fasad eller gata inom räckhåll.</summary>
    PlaceMarker FindPhoto()
    {
        // Scores each eligible marker by horizontal distance times a weight: uploads 1, streets
        // 0.7, facades 0.9. A facade at 30 m scores 27 and a street at 35 m scores 24.5, so the
        // street wins.
        if (_places == null || _player == null) return null;
        PlaceMarker best = null;
        float bestD = Near;
        var p = _player.transform.position;
        foreach (var m in _places.Markers)
        {
            if (m == null || m.Place == null) continue;
            if (m.Kind != PlaceKind.Photo && m.Kind != PlaceKind.Upload) continue; // moderna bilder hamnar inte på fasader i spelet
            if (_modern.Contains(m.Place.Image)) continue;                               // färgfoto — ingen knapp
            // The ?? "" keeps a null image from throwing on the lookup; a failed image is skipped
            // until its retry time.
            if (_failed.TryGetValue(m.Place.Image ?? "", out float retryAt) && Time.time < retryAt) continue; // försök igen efter en stund
            if (string.IsNullOrEmpty(m.Place.Image)) continue;
            // Height is ignored, so distance is measured on the ground plane.
            var off = m.transform.position - p; off.y = 0;
            if (off.magnitude > Near) continue;
            // inte till ett interiörfoto — bara en fasad eller en gata finns att projicera på
            string nm = (m.Place.Name ?? "").ToLowerInvariant();
            // Names are lowercased and matched by substring, so a skip word or a year from 1960 on
            // anywhere in the name excludes the marker.
            bool modern = ModernYear(nm);
            foreach (var s in Skip) if (nm.Contains(s)) { modern = true; break; }
            if (modern) continue;
            float w;
            if (m.Kind == PlaceKind.Upload) w = 1f; // upptäckare ska kunna projicera sin egen bild
            else
            {
                // ground is whatever GroundNames.StreetNear reports for this name and position
                // with 70; a non-upload marker needs either that or a facade word.
                bool ground = GroundNames.StreetNear(nm, m.transform.position, 70f);
                bool facade = false;
                foreach (var word in FacadeWords) if (nm.Contains(word)) { facade = true; break; }
                if (!ground && !facade) continue;
                w = ground ? 0.7f : 0.9f; // en gatuvy slår en fasad som ligger lika nära
            }
            float d = off.magnitude * w;
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    static bool ModernYear(string name)
    {
        // Any qualifying year counts, so a name with both 1910 and 1965 is treated as modern.
        foreach (Match m in Year.Matches(name))
            if (int.Parse(m.Value) >= 1960) return true;
        return false;
    }

    /// <summary>Hämtar bilden i förväg och avgör om den är ett nutida färgfoto — då får den ingen knapp.</summary>
    IEnumerator Check(string img)
    {
        // The result lands in exactly one cache: _failed, _modern or _oldOk with a kept prefetch.
        _checking = img;
        Texture2D raw = null;
        using (var req = UnityWebRequestTexture.GetTexture(Net.Image(img)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) raw = DownloadHandlerTexture.GetContent(req);
        }
        // A failed download is blocked for 60 s, during which FindPhoto skips the marker.
        if (raw == null)
        {
            // pröva igen om en stund — ett enstaka fel ska inte låsa bilden för evigt
            _failed[img] = Time.time + 60f;
            Debug.Log("Foto på fasad: kunde inte hämta " + img);
        }
        else if (raw.isReadable && IsModernColor(raw))
        {
            _modern.Add(img);
            Destroy(raw);
            Debug.Log("Foto på fasad: nutida färgfoto, ingen knapp " + img);
        }
        else
        {
            _oldOk.Add(img);
            // Only one prefetched texture is kept; an older one is destroyed before the new one
            // replaces it.
            if (_preTex != null) Destroy(_preTex);
            _preTex = raw;
            _preImg = img;
        }
        _checking = null;
        // Forces the next Update to rescan so the button can appear without waiting half a second.
        _next = 0;
    }

    /// <summary>Svartvitt gammalt tryck mot ett färgfoto — avgörs på pixlarnas färgmättnad, inte deras ljus.</summary>
    static bool IsModernColor(Texture2D t)
    {
        // glest urval är bra nog för en stor bild — alla pixlar skulle frysa tabletten en stund
        var px = t.GetPixels32();
        // Samples every 97th pixel and skips dark ones (max channel below 25) whose hue is
        // unreliable.
        long n = 0;
        double sat = 0;
        for (int i = 0; i < px.Length; i += 97)
        {
            var c = px[i];
            int mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b)), mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            if (mx < 25) continue;
            // Saturation is (max - min) / max: a pixel of (200, 150, 100) gives 0.5, any grey
            // gives 0.
            sat += (mx - mn) / (double)mx;
            n++;
        }
        // Colour when the mean saturation exceeds 0.28; an image of only dark pixels counts as not
        // colour.
        return n > 0 && sat / n > 0.28;
    }

    public bool HasPhoto => _candidate != null;
    public bool Showing  => _surface != null;

    public void Toggle()
    {
        Debug.Log("Foto på fasad: " + (_shown != null ? "släcker" : _candidate != null
            ? "visar " + _candidate.Place.Name : "inget foto i närheten"));
        // A second press stops; _open then eases to 0 and Update calls Clear.
        if (_shown != null) { Stop(); return; }
        // Ignored while a previous Show is still downloading.
        if (_candidate != null && !_busy) StartCoroutine(Show(_candidate));
    }

    void Stop()
    {
        // Leaving while adjusting throws away unsaved changes, and the camera goes back to the
        // state FaceIt saved, if any.
        if (_adjusting) CancelAdjust();
        var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
        if (cam != null && _camPitch >= 0f) { cam.Pitch = _camPitch; cam.Distance = _camDist; }
        _camPitch = -1f;
        _shown = null;
    }

    IEnumerator Show(PlaceMarker m)
    {
        // While busy, Update keeps _open at 0 and hides the adjust button.
        _busy = true;

        // fullupplösning — förhämtad om den redan finns
        Texture2D raw = null;
        // The prefetched texture is used only for the same image and is handed over, so Check will
        // not destroy it later.
        if (_preTex != null && _preImg == m.Place.Image)
        {
            raw = _preTex;
            _preTex = null;
            _preImg = null;
        }
        else using (var req = UnityWebRequestTexture.GetTexture(Net.Image(m.Place.Image)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) raw = DownloadHandlerTexture.GetContent(req);
        }
        // A failed download here is not added to _failed, so the button stays and the player can
        // retry at once.
        if (raw == null)
        {
            _busy = false;
            Debug.LogWarning("Foto på fasad: bilden gick inte att hämta " + m.Place.Image);
            _hud.Toast(S.ChatFailed, 2f);
            yield break;
        }

        // nutida färgfoto — ser fel ut mitt i projektorns fläck
        if (raw.isReadable && IsModernColor(raw))
        {
            Debug.Log("Foto på fasad: hoppar över färgfoto " + m.Place.Name);
            _modern.Add(m.Place.Image);
            Destroy(raw);
            _busy = false;
            _candidate = FindPhoto();   // kan finnas ett gammalt bara ett par meter bakom
            // The guard keeps Show from starting again on the same marker.
            if (_candidate != null && _candidate != m)
            {
                Debug.Log("Foto på fasad: visar i stället " + _candidate.Place.Name);
                StartCoroutine(Show(_candidate));
            }
            else Debug.Log("Foto på fasad: inget annat foto i närheten");
            yield break;
        }

        // inpassningen gäller bilden, inte eventet — varje ny hämtning av samma bild får den gamla formen igen
        _imgKey = ImageKey(m.Place.Image);
        Pose saved = null;
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/photopose.php?img=" + UnityWebRequest.EscapeURL(_imgKey))))
        {
            req.timeout = 10;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                PoseReply r = null;
                try { r = JsonUtility.FromJson<PoseReply>(req.downloadHandler.text); } catch { }
                // Parse errors are swallowed and a pose with a size of 0.1 m or less is ignored;
                // either way Aim places the canvas instead.
                if (r != null && r.ok == 1 && r.pose != null && r.pose.w > 0.1f && r.pose.h > 0.1f) saved = r.pose;
            }
            else Debug.Log("Foto på fasad: ingen sparad inpassning (" + req.responseCode + ")");
        }

        // Removes a canvas that may still be closing from the last show before new objects are
        // built.
        Clear();
        // Must come before Aim, which reads _tex for the aspect ratio; the raw download is no
        // longer needed after this.
        _tex = Prepare(raw);
        Destroy(raw);
        _shown = m;
        GameEvents.RaisePhotoShown();
        if (saved != null) UsePose(saved);
        else Aim(m);

        // duken: halvgenomskinlig, zoomad mot mitten medan den fälls ut
        _surfMat = Look.Transparent(Color.white);
        _surfMat.SetTexture("_BaseMap", _tex);
        // Render queue 3010 puts the photo after ordinary transparent objects; the grain at 3011
        // draws on top of it.
        _surfMat.renderQueue = 3010;
        _surface = new GameObject("HistPhoto");
        _surface.layer = PlaceMarker.WorldOnlyLayer;
        // Starts empty; Rebuild fills it as _open grows.
        _surface.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "HistPhoto" };
        var sr = _surface.AddComponent<MeshRenderer>();
        sr.sharedMaterial = _surfMat;
        sr.shadowCastingMode = ShadowCastingMode.Off;

        // dammstrålen från stavspetsen ut mot fotot
        _beamMat = Look.Transparent(new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0));
        _beam = new GameObject("PhotoBeam");
        _beam.layer = PlaceMarker.WorldOnlyLayer;
        _beam.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "PhotoBeam" };
        var br = _beam.AddComponent<MeshRenderer>();
        br.sharedMaterial = _beamMat;
        br.shadowCastingMode = ShadowCastingMode.Off;

        _dust = MakeDust();

        // filmkorn i duken — ett lager ovanpå bilden
        if (_grainTex == null) _grainTex = MakeGrain();
        _grainMat = Look.Transparent(new Color(1, 1, 1, 0.16f));
        _grainMat.SetTexture("_BaseMap", _grainTex);
        _grainMat.SetTextureScale("_BaseMap", new Vector2(5, 3.5f));
        _grainMat.renderQueue = 3011; // ovanpå fotot
        _grain = new GameObject("FilmGrain");
        _grain.layer = PlaceMarker.WorldOnlyLayer;
        // The grain reuses the canvas mesh, so every Rebuild moves it too, and Clear destroys that
        // mesh only once, through _surface.
        _grain.AddComponent<MeshFilter>().sharedMesh = _surface.GetComponent<MeshFilter>().sharedMesh;
        var gr = _grain.AddComponent<MeshRenderer>();
        gr.sharedMaterial = _grainMat;
        gr.shadowCastingMode = ShadowCastingMode.Off;

        // Restarts the unfold from closed; clearing _busy lets Update drive _open towards 1.
        _open = 0;
        _busy = false;
        _hud.Toast(m.Place.Name, 3f);
        Debug.Log($"Foto på fasad: {m.Place.Name} ({_w:0.0}×{_h:0.0} m, {Vector3.Distance(_origin, _target):0} m bort)");
    }

    /// <summary>Siktar duken mot fasaden framför spelaren och ger den bildens format.</summary>
    void Aim(PlaceMarker m)
    {
        // The beam starts at the staff tip, or 2 m above the player when there is no avatar; the
        // aim point is the marker at a height of 1.6 m.
        _origin = _player.Avatar != null ? _player.Avatar.StaffTip : _player.transform.position + Vector3.up * 2f;
        var st = m.transform.position;
        var center = new Vector3(st.x, 1.6f, st.z);
        var dir = center - _origin;
        float d = dir.magnitude;
        _target = center;
        _roll = 0;

        // normalen: väggens om strålen träffar en, annars mot spelaren
        var horiz = new Vector3(dir.x, 0f, dir.z).normalized;
        var eye = new Vector3(_origin.x, 1.6f, _origin.z);
        _normal = -horiz;
        bool on_wall = false;
        // Casts horizontally at 1.6 m towards the marker, up to min(d + 20, 30) m against mask 1
        // << 26. A hit puts the target on the wall with its flattened normal; a miss places it
        // min(d, 18) m out, facing the player.
        if (Physics.Raycast(eye, horiz, out var hit, Mathf.Min(d + 20f, 30f), 1 << 26, QueryTriggerInteraction.Ignore))
        {
            _target = hit.point;
            var n = hit.normal; n.y = 0;
            if (n.sqrMagnitude > 0.01f) { _normal = n.normalized; on_wall = true; }
        }
        else _target = eye + horiz * Mathf.Min(d, 18f);

        // formatet kommer först — höjden mäts mot den bilden ska ha
        float meters = Mathf.Max(4f, Vector3.Distance(_origin, _target));
        float aspect = (float)_tex.width / _tex.height;
        _h = Mathf.Clamp(meters * 0.75f, 6f, 12f);
        _w = _h * aspect;
        _target.y = Mathf.Max(1.6f, _h * 0.5f + 0.15f);

        // träffade strålen en vägg passas duken in efter den
        if (on_wall) FitToFacade(aspect, 1.6f);

        FaceIt(meters);
    }

    /// <summary>Figuren blickar mot fasaden och kameran följer med, så att bilden syns.</summary>
    void FaceIt(float d)
    {
        // Turns the player, and the camera yaw, towards the canvas; pitch goes to 14° and distance
        // to clamp(0.8d + 4, 9, 18), so d = 10 gives 12 m.
        var to = _target - _player.transform.position;
        to.y = 0;
        if (to.sqrMagnitude > 0.1f) _player.transform.rotation = Quaternion.LookRotation(to);
        var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
        if (cam != null && to.sqrMagnitude > 0.1f)
        {
            cam.Yaw = Quaternion.LookRotation(to).eulerAngles.y;
            // Saved only on the first call, so repeated shows never overwrite the player's
            // original camera.
            if (_camPitch < 0f) { _camPitch = cam.Pitch; _camDist = cam.Distance; }
            cam.Pitch = 14f;
            cam.Distance = Mathf.Clamp(d * 0.8f + 4f, 9f, 18f);
        }
    }

    /// <summary>
    /// Duken blir så stor som fasaden rymmer och placeras på den, så att den inte
    /// hänger ut i tomma luften bredvid huset.
    /// </summary>
    void FitToFacade(float aspect, float eye)
    {
        // Roll is left out so the extents are measured along the true horizontal.
        Frame(out var right, out _, false);
        var at = new Vector3(_target.x, 0f, _target.z);
        int mask = 1 << 26;

        // hur långt åt vänster och höger fasaden sträcker sig från den punkt spelaren siktar på
        float Extent(Vector3 along)
        {
            // Steps out in 0.5 m increments up to 30 m, casting back at the wall from 1 m in
            // front. It stops at a miss or at a surface whose normal differs by about 37° or more
            // (dot below 0.8), and returns the last good step.
            for (float i = 0.5f; i <= 30f; i += 0.5f)
            {
                var p = new Vector3(_target.x, eye, _target.z) + along * i + _normal * 1f;
                if (!Physics.Raycast(p, -_normal, out var hit, 2f, mask, QueryTriggerInteraction.Ignore))
                    return i - 0.5f; // väggen tar slut
                if (Vector3.Dot(hit.normal, _normal) < 0.8f) return i - 0.5f; // en vägg åt ett annat håll
            }
            return 30f;
        }

        // hur högt upp fasaden går
        float q = 12f;
        // Casts down from 120 m above a point 0.3 m inside the wall to find its top; with no hit
        // the height stays 12 m, and the result is at least 2.5 m.
        if (Physics.Raycast(at - _normal * 0.3f + Vector3.up * 120f, Vector3.down, out var roof, 125f, mask, QueryTriggerInteraction.Ignore))
            q = Mathf.Max(2.5f, roof.point.y);

        float left = Extent(-right), rightE = Extent(right);
        // Leaves 0.4 m at each side, 0.15 m at the bottom and 0.3 m at the top, each at least 2 m.
        float width = Mathf.Max(2f, left + rightE - 0.8f);
        float height = Mathf.Max(2f, q - 0.15f - 0.3f);

        // så stor som ryms, i bildens format
        float h = Mathf.Min(12f, height);
        float w = h * aspect;
        if (w > width) { w = width; h = w / aspect; }
        _w = w; _h = h;

        // mitten, clampad så att kanterna håller sig på fasaden
        float shift = Mathf.Clamp(0f, -left + 0.4f + w * 0.5f, rightE - 0.4f - w * 0.5f);
        // When the canvas is wider than that range, it is centred between the two measured ends
        // instead.
        if (-left + 0.4f + w * 0.5f > rightE - 0.4f - w * 0.5f) shift = (rightE - left) * 0.5f; // bredare än väggen
        var center = at + right * shift;
        // Applied in order, so the last clamp wins: the bottom edge stays at least 0.15 m above
        // ground even if that pushes the top above the roof.
        var t = Mathf.Max(eye, _h * 0.5f + 0.15f);                  // aldrig under ögonhöjd
        t = Mathf.Min(t, q - 0.3f - _h * 0.5f);                     // och inte över taket
        t = Mathf.Max(t, _h * 0.5f + 0.15f);                        // men aldrig ner i marken
        _target = new Vector3(center.x, t, center.z);

        Debug.Log($"Foto på fasad: fasaden {left + rightE:0.0} m bred, {q:0.0} m hög → duk {w:0.0}×{h:0.0} m");
    }

    /// <summary>
    /// Bildens egna färger hålls, lätt tonade mot grundfärgen. Kanterna mjuknar ut, och ett
    /// tunt ljust streck i grundfärgen ramar in fotot.
    /// </summary>
    static Texture2D Prepare(Texture2D src)
    {
        // högst 1024 px bred, så att stora bilder inte fastnar på tabletten
        int w = Mathf.Min(1024, src.width);
        // Scales to at most 1024 px wide while keeping the aspect ratio: 3000 × 2000 becomes 1024
        // × 683.
        int h = Mathf.Max(1, Mathf.RoundToInt(w * (src.height / (float)src.width)));
        var rt = RenderTexture.GetTemporary(w, h, 0);
        Graphics.Blit(src, rt);
        // The previous active render target is restored so other rendering is not left reading
        // from rt.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        // Built with mipmaps; Apply(true, true) at the end generates them and drops the CPU copy.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Clamp;
        t.name = "HistPhotoTex";
        t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var px = t.GetPixels32();
        var ochre = Palette.Primary;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // rim is 0 at the nearest edge and 1 at the centre; fade reaches full at rim 0.025,
            // and the frame line peaks at rim 0.03 and is gone 0.02 either side.
            float fx = x / (float)(w - 1), fy = y / (float)(h - 1);
            float rim = Mathf.Min(Mathf.Min(fx, 1 - fx), Mathf.Min(fy, 1 - fy)) * 2f;
            float fade = Mathf.SmoothStep(0f, 1f, rim / 0.025f);     // mjukt ut mot kanten
            float line = Mathf.Clamp01(1f - Mathf.Abs(rim - 0.03f) / 0.02f); // det tunna strecket

            // mörkare mot kanten — bildens egen vinjett
            var c = px[y * w + x];
            float k = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            // Darkens to 62% at the edge, rising to full brightness at rim 0.45.
            float lift = Mathf.Lerp(0.62f, 1f, Mathf.SmoothStep(0f, 1f, rim / 0.45f));
            k *= lift; g *= lift; b *= lift;
            // tonas mot grundfärgen
            float mean = k * 0.3f + g * 0.59f + b * 0.11f;
            k = Mathf.Lerp(k, mean * ochre.r * 1.25f, 0.22f);
            g = Mathf.Lerp(g, mean * ochre.g * 1.15f, 0.22f);
            b = Mathf.Lerp(b, mean * ochre.b * 1.15f, 0.22f);
            // Brightens 6% with a small offset and adds the frame line in the primary colour,
            // clamped to 0–1.
            k = Mathf.Clamp01(k * 1.06f + 0.04f + line * ochre.r * 0.6f);
            g = Mathf.Clamp01(g * 1.06f + 0.05f + line * ochre.g * 0.6f);
            b = Mathf.Clamp01(b * 1.06f + 0.05f + line * ochre.b * 0.6f);
            // Alpha is clamp(fade + 0.5 × line) × 0.94, so even the centre lets a little of the
            // wall through.
            px[y * w + x] = new Color32((byte)(k * 255f), (byte)(g * 255f), (byte)(b * 255f),
                                        (byte)(Mathf.Clamp01(fade + line * 0.5f) * 0.94f * 255f));
        }
        t.SetPixels32(px);
        t.Apply(true, true);
        return t;
    }

    /// <summary>Duken och dammstrålen växer ut av fotot.</summary>
    void Rebuild()
    {
        // The mesh is cleared first so a closed canvas renders nothing.
        var mesh = _surface.GetComponent<MeshFilter>().sharedMesh;
        mesh.Clear();

        // Eases out: _open 0.5 gives ease 0.75.
        float ease = 1f - (1f - _open) * (1f - _open); // glider ut medan den fälls ut
        if (ease <= 0.001f) { RebuildBeam(); return; }  // duken syns ännu inte
        float hw = _w * 0.5f * ease, hh = _h * 0.5f * ease;

        Frame(out var right, out var up);
        // Pushed 5 cm off the wall towards the viewer so the canvas does not flicker against the
        // facade surface.
        var p = _target + _normal * 0.05f;
        mesh.vertices = new[]
        {
            p - right * hw - up * hh, p + right * hw - up * hh,
            p + right * hw + up * hh, p - right * hw + up * hh,
        };
        // bildutsnittet växer från mitten i takt med duken
        float z = 0.5f * ease;
        mesh.uv = new[] { new Vector2(0.5f - z, 0.5f - z), new Vector2(0.5f + z, 0.5f - z),
                          new Vector2(0.5f + z, 0.5f + z), new Vector2(0.5f - z, 0.5f + z) };
        // Winding makes the quad face along _normal, towards the viewer.
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        RebuildBeam();
    }

    /// <summary>Dukens höger- och uppriktning, om så önskas vridna kring normalen.</summary>
    void Frame(out Vector3 right, out Vector3 up, bool withRoll = true)
    {
        // right = up × -normal; a normal of (0, 0, -1) gives right = (1, 0, 0). The fallback
        // covers a vertical normal.
        up = Vector3.up;
        right = Vector3.Cross(Vector3.up, -_normal).normalized;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;
        if (withRoll && Mathf.Abs(_roll) > 0.01f)
        {
            // Roll turns right and up about the viewing axis, tilting the canvas within its own
            // plane.
            var twist = Quaternion.AngleAxis(_roll, -_normal);
            right = twist * right;
            up = twist * up;
        }
    }

    /// <summary>Samma bild ger samma nyckel oavsett hur länken skrevs.</summary>
    static string ImageKey(string url)
    {
        // Protocol-relative links get https:, root-relative paths get a fixed archive host
        // prepended, and http becomes https; anything else is returned unchanged.
        if (string.IsNullOrEmpty(url)) return url;
        if (url.StartsWith("//")) return "https:" + url;
        if (url.StartsWith("/")) return "https://www.heritage-archive.example" + url;
        if (url.StartsWith("http://")) return "https://" + url.Substring(7);
        return url;
    }

    /// <summary>Använder en sparad inpassning.</summary>
    void UsePose(Pose p)
    {
        // The stored pose is used as it is, without fitting to a facade; heading 90° gives the
        // normal (1, 0, 0), the inverse of the Atan2 in SavePose.
        _origin = _player.Avatar != null ? _player.Avatar.StaffTip : _player.transform.position + Vector3.up * 2f;
        var (x, z) = GameBootstrap.Frame.ToLocal(p.lat, p.lon);
        _target = new Vector3((float)x, p.y, (float)z);
        float a = p.heading * Mathf.Deg2Rad;
        _normal = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
        _w = p.w; _h = p.h; _roll = Mathf.Clamp(p.roll, -45f, 45f);
        Debug.Log($"Foto på fasad: sparad inpassning ({_w:0.0}×{_h:0.0} m, vriden {_roll:0}°)");
        FaceIt(Mathf.Max(4f, Vector3.Distance(_origin, _target)));
    }

    // ────────────── passa in ──────────────

    void ToggleAdjust()
    {
        // A second press saves; the first snapshots the pose for Cancel and stops the player
        // walking so input goes to the canvas.
        if (_shown == null || _surface == null) return;
        if (_adjusting) { StartCoroutine(SavePose()); return; }
        _adjusting = true;
        _grabbing = false;
        _fingers = 0;
        _t0 = _target; _n0 = _normal; _w0 = _w; _h0 = _h; _r0 = _roll;
        _player.StopWalk();
        Ui.SetText(_adjBtn, S.PhotoSave);
        Debug.Log("Foto på fasad: passar in");
    }

    /// <summary>Låter testet stega duken i världen — samma rörelser som fingrarna.</summary>
    public void TestAdjust(float right, float up, float scale, float roll)
    {
        // Enters adjust mode if needed, then moves along the unrolled right axis and world up;
        // Scale limits each call to a factor of 0.8–1.25.
        if (_surface == null) { Debug.Log("Foto på fasad: inget att passa in"); return; }
        if (!_adjusting) ToggleAdjust();
        Frame(out var cam, out _, false);
        _target += cam * right + Vector3.up * up;
        Scale(scale);
        _roll = roll;
        Rebuild();
    }
    /// <summary>Låter testet trycka på samma knapp som fingret.</summary>
    public void TestSave() { StartCoroutine(SavePose()); }

    public void CancelAdjust()
    {
        // Restores the snapshot from ToggleAdjust and rebuilds so the canvas snaps back at once.
        if (!_adjusting) return;
        _target = _t0; _normal = _n0; _w = _w0; _h = _h0; _roll = _r0;
        EndAdjust();
        if (_surface != null) Rebuild();
    }

    void EndAdjust()
    {
        _adjusting = false;
        _grabbing = false;
        Ui.SetText(_adjBtn, S.PhotoAdjust);
    }

    void UpdateAdjust()
    {
        // Touch takes priority over mouse; keyboard input is read in both cases.
        var cam = Camera.main;
        if (cam == null || _surface == null) return;
        bool moved = false;

        // bara fingrar som trycker just nu räknas
        int n = 0;
        // Only the first two pressed touches are used, in the order the touchscreen lists them.
        Vector2 fa = default, fb = default;
        var ts = Touchscreen.current;
        if (ts != null)
            foreach (var t in ts.touches)
                if (t.press.isPressed) { if (n == 0) fa = t.position.ReadValue(); else if (n == 1) fb = t.position.ReadValue(); n++; }

        if (n >= 2)
        {
            // Pinch and twist are only measured when the previous frame also had two fingers; the
            // first frame just starts a grab at the midpoint.
            if (_fingers == 2)
            {
                float dist = (_prevA - _prevB).magnitude;
                float now = (fa - fb).magnitude;
                // Fingers 200 px apart moving to 250 px give 1.25; below 20 px apart the ratio is
                // too jumpy and is skipped.
                if (dist > 20f) Scale(now / dist);   // nyp ändrar storleken
                // The change in angle of the line between the fingers adds to the roll.
                _roll = Mathf.Clamp(_roll + Vector2.SignedAngle(_prevB - _prevA, fb - fa), -45f, 45f);
                if (_grabbing) DragTo(cam, (fa + fb) * 0.5f);
            }
            else _grabbing = !OverButton((fa + fb) * 0.5f) && BeginGrab(cam, (fa + fb) * 0.5f);
            _prevA = fa; _prevB = fb; _fingers = 2;
            moved = true;
        }
        else if (n == 1)
        {
            // The first frame of a one-finger touch tries a grab, and later frames drag; going
            // from two fingers to one grabs again, so the canvas does not jump.
            if (_fingers != 1) _grabbing = !OverButton(fa) && BeginGrab(cam, fa);
            else if (_grabbing) { DragTo(cam, fa); moved = true; }
            _fingers = 1;
        }
        else
        {
            // Lifting all fingers drops the grab, then the mouse is handled the same way.
            if (_fingers > 0) _grabbing = false;
            _fingers = 0;
            var ms = Mouse.current;
            if (ms != null)
            {
                var p = ms.position.ReadValue();
                if (ms.leftButton.wasPressedThisFrame) _grabbing = !OverButton(p) && BeginGrab(cam, p);
                else if (ms.leftButton.isPressed && _grabbing) { DragTo(cam, p); moved = true; }
                if (!ms.leftButton.isPressed) _grabbing = false;
                float sy = ms.scroll.ReadValue().y;                       // scrollhjulet ändrar storleken
                // sy = 120 gives e^0.144 ≈ 1.155; the clamp caps a single wheel jump.
                if (Mathf.Abs(sy) > 0.01f) { Scale(Mathf.Exp(Mathf.Clamp(sy, -240f, 240f) * 0.0012f)); moved = true; }
            }
        }

        var k = Keyboard.current;
        if (k != null && !UiTyping())
        {
            float dt = Time.deltaTime;
            // Q and E roll at 15° per second; Z and X turn the facing about the vertical at 20°
            // per second.
            if (k.qKey.isPressed) { _roll = Mathf.Clamp(_roll + 15f * dt, -45f, 45f); moved = true; }
            if (k.eKey.isPressed) { _roll = Mathf.Clamp(_roll - 15f * dt, -45f, 45f); moved = true; }
            if (k.zKey.isPressed) { _normal = Quaternion.AngleAxis(-20f * dt, Vector3.up) * _normal; moved = true; }
            if (k.xKey.isPressed) { _normal = Quaternion.AngleAxis(20f * dt, Vector3.up) * _normal; moved = true; }
            // Returns early because CancelAdjust has already rebuilt the canvas.
            if (k.escapeKey.wasPressedThisFrame) { CancelAdjust(); return; }
            if (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) { StartCoroutine(SavePose()); return; }
        }

        if (moved) Rebuild();
    }

    /// <summary>Greppar duken där pekaren träffar dess plan.</summary>
    bool BeginGrab(Camera cam, Vector2 screen)
    {
        // Fails when the ray runs parallel to or away from the canvas plane, or meets it more than
        // 200 m away.
        var ray = cam.ScreenPointToRay(screen);
        var plane = new Plane(_normal, _target);
        if (!plane.Raycast(ray, out var d) || d > 200f) return false;
        _grabOffset = _target - ray.GetPoint(d);
        return true;
    }

    /// <summary>
    /// Flyttar duken i dess eget plan, högst fyra meter per ruta och inte längre bort
    /// än 60 m från spelaren.
    /// </summary>
    void DragTo(Camera cam, Vector2 screen)
    {
        var ray = cam.ScreenPointToRay(screen);
        var plane = new Plane(_normal, _target);
        if (!plane.Raycast(ray, out var d) || d > 200f) return;
        // Each frame moves at most 4 m, keeps the centre 0.3–60 m high, and rejects a move more
        // than 60 m from the player horizontally, leaving the canvas where it was.
        var wanted = ray.GetPoint(d) + _grabOffset;
        var dx = Vector3.ClampMagnitude(wanted - _target, 4f); // högst fyra meter per ruta
        var t = _target + dx;
        t.y = Mathf.Clamp(t.y, 0.3f, 60f);
        var to = new Vector3(t.x - _player.transform.position.x, 0, t.z - _player.transform.position.z);
        if (to.magnitude > 60f) return;                  // för långt från spelaren
        _target = t;
    }

    /// <summary>Ändrar storleken i bildens format: höjden mellan 0,8 och 40 m, bredden högst 58 m.</summary>
    void Scale(float f)
    {
        // Factor clamped to 0.8–1.25 per call and height to 0.8–40 m, ratio kept; from 9 × 6 m, f
        // = 2 gives 11.25 × 7.5 m. A width above 58 m is capped and the height follows it.
        if (f <= 0f || float.IsNaN(f)) return;
        float ratio = _w / Mathf.Max(0.01f, _h);
        float h = Mathf.Clamp(_h * Mathf.Clamp(f, 0.8f, 1.25f), 0.8f, 40f);
        float w = h * ratio;
        if (w > 58f) { w = 58f; h = w / ratio; }
        _w = w; _h = h;
    }

    /// <summary>Ligger punkten över en knapp eller annan klickbar kontroll?</summary>
    static bool OverButton(Vector2 screen)
    {
        // True when any UI hit has a Selectable in its parents, so presses on buttons never grab
        // the canvas.
        var es = EventSystem.current;
        if (es == null) return false;
        _hits.Clear();
        es.RaycastAll(new PointerEventData(es) { position = screen }, _hits);
        foreach (var h in _hits)
            if (h.gameObject.GetComponentInParent<Selectable>() != null) return true;
        return false;
    }

    IEnumerator SavePose()
    {
        // Ignored while a save is in flight or nothing is shown.
        if (_saving || _shown == null) yield break;
        _saving = true;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Converts the centre back to latitude and longitude; the heading is the inverse of
        // UsePose's sin/cos.
        var (lat, lon) = GameBootstrap.Frame.ToLatLon(_target.x, _target.z);
        float heading = Mathf.Atan2(_normal.x, _normal.z) * Mathf.Rad2Deg;
        var f = new WWWForm();
        f.AddField("img", _imgKey);
        // Invariant culture keeps a decimal point whatever the device locale; seven decimals on
        // the coordinates.
        f.AddField("lat", lat.ToString("0.0000000", inv));
        f.AddField("lon", lon.ToString("0.0000000", inv));
        f.AddField("y", _target.y.ToString("0.000", inv));
        f.AddField("w", _w.ToString("0.000", inv));
        f.AddField("h", _h.ToString("0.000", inv));
        f.AddField("heading", heading.ToString("0.00", inv));
        f.AddField("roll", _roll.ToString("0.00", inv));
        using (var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/photopose.php"), f))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            PoseReply r = null;
            // The body is parsed whatever the result; a parse error leaves r null and counts as
            // failure.
            try { r = JsonUtility.FromJson<PoseReply>(req.downloadHandler.text); } catch { }
            // Only a confirmed save ends adjust mode; on 401 or another error the player stays in
            // adjust mode and can try again.
            if (req.result == UnityWebRequest.Result.Success && r != null && r.ok == 1)
            {
                Debug.Log($"Foto på fasad: inpassning sparad ({_w:0.0}×{_h:0.0} m, vriden {_roll:0}°, först {r.first})");
                EndAdjust();
                _hud.Toast(S.PhotoSaved, 3f);
            }
            else if (req.responseCode == 401)
            {
                Debug.Log("Foto på fasad: spara kräver inloggning");
                _hud.Toast(S.Login, 2.5f);
            }
            else
            {
                Debug.LogWarning("Foto på fasad: kunde inte spara (" + req.responseCode + " " + req.error + ")");
                _hud.Toast(S.ChatFailed, 2.5f);
            }
        }
        _saving = false;
    }

    /// <summary>Fint korn: glesa ljusa prickar och två lodräta repor.</summary>
    static Texture2D MakeGrain()
    {
        // Point filtering keeps grains sharp, and the fixed seed gives the same pattern every run.
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Point; // skarpa korn utan utsmetning
        t.name = "FilmGrain";
        var px = new Color32[128 * 128];
        var rng = new System.Random(5);
        for (int i = 0; i < px.Length; i++)
        {
            int v = rng.Next(256);
            // mestadels genomskinligt — bara de ljusaste prickarna syns
            byte a = (byte)(v > 200 ? (v - 200) * 4 : 0);
            px[i] = new Color32(255, 255, 255, a);
        }
        // två repor längs hela bilden
        foreach (int x in new[] { 37, 101 })
            for (int y = 0; y < 128; y++)
                if (rng.NextDouble() < 0.85) px[y * 128 + x] = new Color32(255, 255, 255, 140);
        // Each of the two scratch columns is set to alpha 140 on about 85% of its rows.
        t.SetPixels32(px);
        // No mipmaps, and the CPU copy is dropped since the pixels are never read again.
        t.Apply(false, true);
        return t;
    }

    /// <summary>Små dammpartiklar som driver längs strålen.</summary>
    ParticleSystem MakeDust()
    {
        var go = new GameObject("BeamDust");
        go.layer = PlaceMarker.WorldOnlyLayer;
        var ps = go.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared so it is configured while idle and only starts at
        // Play below.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true; main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 1f, 0.98f, 0.9f),
                                                           new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.7f));
        main.maxParticles = Dock.Mobile ? 120 : 260;
        main.simulationSpace = ParticleSystemSimulationSpace.World; // partiklarna stannar i världen i stället för att åka med
        var emission = ps.emission;
        emission.rateOverTime = Dock.Mobile ? 30 : 60;
        var shape = ps.shape;
        // The cone's angle and length are set each frame by PlaceDust to span the beam.
        shape.shapeType = ParticleSystemShapeType.ConeVolume;
        var noise = ps.noise;
        noise.enabled = true; noise.strength = 0.15f; noise.frequency = 0.4f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // Particles fade in to full by a quarter of their life, ease to 0.8 at 70% and fade out at
        // the end.
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                  new[] { new GradientAlphaKey(0f, 0), new GradientAlphaKey(1f, 0.25f),
                          new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = g;
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Look.Particles(new Color(0.9f, 1f, 1f, 1f));
        // Caps on-screen size so particles near the camera stay small specks.
        r.maxParticleSize = 0.006f;

        ps.Play();
        return ps;
    }

    /// <summary>Dammkonen från stavspetsen mot fotot.</summary>
    void PlaceDust(float k)
    {
        // Example: a 10 × 7.5 m canvas 12 m away at k = 1 gives a cone angle of atan2(4.5, 12) ≈
        // 20.6°; emission scales with k, so no dust leaves a closed beam.
        if (_dust == null) return;
        var t = _dust.transform;
        t.position = _origin;
        t.rotation = Quaternion.LookRotation(_target - _origin);
        float d = Vector3.Distance(_origin, _target);
        var shape = _dust.shape;
        shape.angle = Mathf.Atan2(Mathf.Max(_w, _h) * 0.45f * Mathf.Max(0.05f, k), d) * Mathf.Rad2Deg;
        shape.length = d * 0.95f;
        shape.radius = 0.05f;
        var emission = _dust.emission;
        emission.rateOverTimeMultiplier = (Dock.Mobile ? 30 : 60) * k;
    }

    /// <summary>Från stavspetsen till fotots hörn — en pyramid.</summary>
    void RebuildBeam()
    {
        // A pyramid with its apex at the staff tip and the canvas corners as its base, four side
        // faces and no base face.
        if (_beam == null) return;
        var mesh = _beam.GetComponent<MeshFilter>().sharedMesh;
        mesh.Clear();
        float ease = 1f - (1f - _open) * (1f - _open);
        // A closed canvas leaves the mesh empty so no beam is drawn.
        if (ease <= 0.001f) return;
        Frame(out var right, out var up);
        var c = new[]
        {
            _target + (-right * _w - up * _h) * 0.5f * ease, _target + (right * _w - up * _h) * 0.5f * ease,
            _target + (right * _w + up * _h) * 0.5f * ease,  _target + (-right * _w + up * _h) * 0.5f * ease,
        };
        var v = new[] { _origin, c[0], c[1], c[2], c[3] };
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1 };
        mesh.RecalculateBounds();
        PlaceDust(ease);
    }

    void Clear()
    {
        // Destroys the meshes and materials created in Show along with their objects; the shared
        // grain texture and any prefetched texture stay.
        if (_surface != null)
        {
            Destroy(_surface.GetComponent<MeshFilter>().sharedMesh);
            Destroy(_surface);
        }
        if (_beam != null)
        {
            Destroy(_beam.GetComponent<MeshFilter>().sharedMesh);
            Destroy(_beam);
        }
        if (_dust != null) { Destroy(_dust.GetComponent<ParticleSystemRenderer>().sharedMaterial); Destroy(_dust.gameObject); _dust = null; }
        if (_grain != null) { Destroy(_grain); _grain = null; }
        if (_grainMat != null) { Destroy(_grainMat); _grainMat = null; }
        if (_surfMat != null) Destroy(_surfMat);
        if (_beamMat != null) Destroy(_beamMat);
        if (_tex != null) Destroy(_tex);
        _surface = _beam = null;
        _surfMat = _beamMat = null;
        _tex = null;
    }
}
