/*
 * Renders a top-down view of the ground around the player into a render texture and shows it in a
 * UI panel that switches between a small corner box and a large centred modal view. Create runs
 * Build, which sets up a straight-down orthographic camera, a pulsing player pin on the map-only
 * layer, and the panel with its zoom, expand, history-layer and hint controls; LateUpdate needs
 * the camera and pin that Build makes. Each frame LateUpdate follows the player, eases the camera
 * size toward the zoom target and rescales icons to match. Taps on the image arrive through
 * MapTapArea at OnTap, which either opens the small map or turns the tap into a ground position
 * for the place system. Render-pipeline callbacks switch fog off only while the map camera draws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public Transform Player;
    public TileWorld World;

    Camera _cam;
    RenderTexture _rt;
    RectTransform _panel;
    Transform _playerIcon;
    /// <summary>
    /// _visible is the user's on/off setting, while _suppressed hides the map without changing that
    /// setting; Apply combines the two.
    /// </summary>
    bool _big, _suppressed;
    bool _visible = true;
    float _size = 120f;
    readonly List<Button> _typeBtns = new List<Button>();
    /// <summary>
    /// Bounds for _size, the target orthographic half-height that LateUpdate eases the camera
    /// toward.
    /// </summary>
    const float MinSize = 40f, MaxSize = 1800f;

    public bool Visible => _visible;
    public void SetVisible(bool v)
    {
        _visible = v;
        // Hiding while expanded drops back to the small layout first, so the panel is not left
        // modal and oversized.
        if (!v && _big) { _big = false; Layout(); }
        Apply();
    }
    public void Suppress(bool s) { _suppressed = s; Apply(); }
    void Apply()
    {
        var show = _visible && !_suppressed;
        if (_panel != null) _panel.gameObject.SetActive(show);
        // Disabling the camera as well stops it from rendering into the texture while nobody can
        // see it.
        if (_cam != null) _cam.enabled = show;
    }
    bool _fog;
    RectTransform _img;
    RectTransform _histChip;
    RectTransform _types;
    GameObject _histBtn;
    Text _histText;
    Button _close;
    Text _hint;
    RectTransform _hintBg;
    Vector2 _lastTapPos;

    public static Minimap Create(RectTransform canvas, Transform player, TileWorld world)
    {
        var go = new GameObject("Minimap");
        var m = go.AddComponent<Minimap>();
        m.Player = player; m.World = world;
        m.Build(canvas);
        return m;
    }

    void Build(RectTransform canvas)
    {
        var rtd = new RenderTextureDescriptor(768, 768, RenderTextureFormat.Default, 16) { msaaSamples = 2 };
        // Asks whether 2× MSAA is supported; the texture below uses the smaller of 2 and that
        // answer, and at least 1.
        int msaa = Mathf.Max(1, SystemInfo.GetRenderTextureSupportedMSAASampleCount(rtd));
        _rt = new RenderTexture(768, 768, 16) { name = "MinimapRT", antiAliasing = Mathf.Min(2, msaa) };

        _cam = new GameObject("MapCamera").AddComponent<Camera>();
        _cam.transform.SetParent(transform, false);
        _cam.orthographic = true;
        _cam.orthographicSize = _size;
        // A 90° pitch points the camera straight down, so the top of the image is world +Z, which
        // OnTap's conversion depends on.
        _cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        _cam.clearFlags = CameraClearFlags.SolidColor;
        _cam.backgroundColor = Palette.Hex("E0EFEF");
        // The map skips world-only objects, and the main camera below skips map-only ones, so the
        // pin and map decorations appear only on the map.
        _cam.cullingMask = ~(1 << PlaceMarker.WorldOnlyLayer);
        // LateUpdate holds the camera at y=200, so a 400 far plane reaches well below ground
        // level.
        _cam.nearClipPlane = 1f; _cam.farClipPlane = 400f;
        _cam.targetTexture = _rt;
        var urp = _cam.GetUniversalAdditionalCameraData();
        urp.renderShadows = false;
        urp.renderPostProcessing = false; // no bloom on this
        if (Camera.main != null) Camera.main.cullingMask &= ~(1 << PlaceMarker.MapOnlyLayer); // MapOnly stays off there

        // YOUR PIN — a diamond over a white disc and a glowing dot
        _playerIcon = new GameObject("PlayerMapIcon").transform;
        _playerIcon.SetParent(transform, false);
        var g = Look.Glow(Palette.Roslagen0, 1.0f);
        Avatar.Prim(PrimitiveType.Cube,    _playerIcon, new Vector3(0, 0,    0.45f), new Vector3(0.8f, 0.10f,0.8f), g, new Vector3(0, 45, 0));
        Avatar.Prim(PrimitiveType.Cylinder,_playerIcon, new Vector3(0, -0.02f,0), new Vector3(1.5f, 0.10f,1.5f), Look.Glow(Color.white,1), default);
        Avatar.Prim(PrimitiveType.Cylinder,_playerIcon, Vector3.zero,             new Vector3(1.15f,0.12f,1.15f), Look.Glow(Palette.Primary * 0.8f,1), default).localPosition = new Vector3(0,0.05f,0);
        // Every part of the pin goes on the map-only layer and casts no shadow.
        foreach (var r in _playerIcon.GetComponentsInChildren<Renderer>())
        { r.gameObject.layer = PlaceMarker.MapOnlyLayer; r.shadowCastingMode = ShadowCastingMode.Off; }

        _panel = Ui.Panel(canvas, "Map", Ui.FrameColor, true);
        var img = new GameObject("MapImage", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        img.rectTransform.SetParent(_panel, false);
        Ui.Stretch(img.rectTransform, 10);
        img.texture = _rt;
        img.raycastTarget = true;
        _img = img.rectTransform;
        img.gameObject.AddComponent<MapTapArea>().Map = this;

        // The zoom factors are near inverses (0.6 × 1.66 ≈ 1), so in then out returns close to the
        // previous size, e.g. 120 → 72 → 119.5.
        Ui.Place((RectTransform)Ui.Button(_panel, "ZoomIn",  "+", Palette.Roslagen1, () => Zoom(0.6f), 48).transform,  new Vector2(1,0), new Vector2(-26, 26), new Vector2(80, 80));
        Ui.Place((RectTransform)Ui.Button(_panel, "ZoomOut", "-", Palette.Roslagen1, () => Zoom(1.66f), 60).transform,    new Vector2(1,0), new Vector2(-120,26), new Vector2(80, 80));
        Ui.Place((RectTransform)Ui.Button(_panel, "Toggle",  "□", Palette.Primary,   ToggleBig, 40).transform,          new Vector2(0,0), new Vector2(26, 26),  new Vector2(80, 80));
        // The close button does something only while expanded.
        _close = Ui.Popup(_panel, () => { if (_big) ToggleBig(); }, false);
        // Layout sets Modal on this to follow the expanded state, and null-checks it.
        _popIn = _panel.GetComponent<PopIn>();
        _close.gameObject.SetActive(false);
        // the hint sits on its own dim band at the BOTTOM of the map (not over the
        // corner the close button lives in)
        var hb = Ui.Panel(_panel, "HintBg", new Color(0.08f, 0.14f, 0.2f, 0.78f), true);
        hb.GetComponent<Image>().raycastTarget = false;
        Ui.Place(hb, new Vector2(0.5f, 0), new Vector2(0, 110), new Vector2(720, 64));
        _hint = Ui.Label(hb, "Hint", S.MapTapHint, 28, Color.white, TextAnchor.MiddleCenter);
        _hint.raycastTarget = false;
        Ui.Stretch(_hint.rectTransform, 8);
        _hintBg = hb;
        hb.gameObject.SetActive(false);

        var hist = Ui.Button(_panel, "History", "", Palette.Roslagen1, ToggleTypes, 30);
        Ui.Place((RectTransform)hist.transform, new Vector2(0, 0), new Vector2(120, 26), new Vector2(80, 80));
        Ui.Icon((RectTransform)hist.transform, "dock_history", 50, default);
        _histBtn = hist.gameObject;
        // On mobile ToggleBig later shows this button only in the big view.
        _histBtn.SetActive(!Dock.Mobile); // PC has the history tools always-on
        _histChip = Ui.Panel(_panel, "HistChip", new Color(0.36f, 0.25f, 0.13f, 0.85f), true);
        _histChip.GetComponent<Image>().raycastTarget = false;
        Ui.Place(_histChip, new Vector2(0, 1), new Vector2(26, -26), new Vector2(190, 50));
        _histText = Ui.Label(_histChip, "Year", "", 28, Color.white, TextAnchor.MiddleCenter);
        _histText.fontStyle = FontStyle.Bold;
        _histText.raycastTarget = false;
        Ui.Stretch(_histText.rectTransform, 0);
        RefreshHist();
        // Unsubscribed in OnDestroy so a destroyed map is not called back.
        HistoricGround.Changed += RefreshHist;

        var n = Ui.Label(_panel, "North", "N", 34, Palette.Roslagen0, TextAnchor.UpperCenter);
        n.fontStyle = FontStyle.Bold;
        Ui.Place(n.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -20), new Vector2(60, 50));

        Layout();
        // The swipe works only while small (last argument); it hides the map, stores the dock
        // preference as 0 (ignoring PlayerPrefs failures), then refreshes the dock.
        SwipeAway.Add(_panel, () =>
        {
            SetVisible(false);
            try { PlayerPrefs.SetInt("hh_dock_map2", 0); PlayerPrefs.Save(); } catch {}
            Dock.Instance?.Refresh();
        }, () => !_big);
        // These callbacks fire for every camera, which is why OnBegin and OnEnd compare against
        // _cam.
        RenderPipelineManager.beginCameraRendering += OnBegin;
        RenderPipelineManager.endCameraRendering   += OnEnd;
    }

    void OnDestroy()
    {
        HistoricGround.Changed -= RefreshHist;
        RenderPipelineManager.beginCameraRendering -= OnBegin;
        RenderPipelineManager.endCameraRendering   -= OnEnd;
        // The texture was created here, so it is released when the map goes.
        if (_rt != null) _rt.Release();
    }

    // the map only sees the ground — turn the horizon fog off just for its render
    // (and push the map-only decoration layer)
    void OnBegin(ScriptableRenderContext ctx, Camera c)
        { if (c == _cam) { _fog = RenderSettings.fog; RenderSettings.fog = false; Look.MapStyle(true); } }

    /// <summary>
    /// Restores the fog value OnBegin saved for this same camera and switches the map style back
    /// off.
    /// </summary>
    void OnEnd(ScriptableRenderContext ctx, Camera c)
        { if (c == _cam) { RenderSettings.fog = _fog; Look.MapStyle(false); } }

    /// <summary>
    /// Only sets the target; LateUpdate eases the camera there. E.g. 1500 × 1.66 clamps to 1800.
    /// </summary>
    public void Zoom(float factor) { _size = Mathf.Clamp(_size * factor, MinSize, MaxSize); }

    void ToggleTypes()
    {
        // The layer list is built the first time it is opened, 74 px per entry plus 20, e.g. 3
        // layers → 242 px tall.
        if (_types == null)
        {
            _types = Ui.Panel(_panel, "MapTypes", new Color(0.08f, 0.14f, 0.2f, 0.9f), true);
            int total = HistoricGround.Layers.Length;
            Ui.Place(_types, new Vector2(0, 0), new Vector2(120, 120), new Vector2(300, 20 + total * 74));
            for (int i = 0; i < total; i++)
            {
                // Copied per iteration so each button's callback selects its own layer.
                int idx = i;
                // Entry 0 takes the dock's map label instead of a historic label.
                var lbl = i == 0 ? S.DockMap : HistoricGround.Labels[i];
                var b = Ui.Button(_types, "Type" + i, lbl, Ui.FrameColor, () =>
                {
                    HistoricGround.Instance?.Select(idx);
                    _types.gameObject.SetActive(false);
                }, 30);
                Ui.Place((RectTransform)b.transform, new Vector2(0.5f, 1), new Vector2(0, -10 - i * 74), new Vector2(276, 64));
                _typeBtns.Add(b);
            }
            _types.gameObject.SetActive(false);
        }
        bool show = !_types.gameObject.activeSelf;
        _types.gameObject.SetActive(show);
        if (show)
        {
            _types.SetAsLastSibling();
            for (int i = 0; i < _typeBtns.Count; i++)
                _typeBtns[i].GetComponent<Image>().color = HistoricGround.Layer == HistoricGround.Layers[i] ? Palette.Primary : Ui.FrameColor;
        }
    }

    void RefreshHist()
    {
        // Guards against the event arriving before the chip exists.
        if (_histChip == null) return;
        var lbl = HistoricGround.Label;
        // An empty label hides the chip.
        _histChip.gameObject.SetActive(lbl != "");
        _histText.text = lbl;
    }

    public void ToggleBig()
    {
        _big = !_big;
        // opening the map force-shows it (incl. on PC where it's boxed off by default) so you
        // can actually see it — closing puts it back down if it was forced up from hidden.
        if (_big && !_visible) { _visible = true; _shownForBig = true; Apply(); }
        else if (!_big && _shownForBig) { _shownForBig = false; _visible = false; Apply(); }
        _close.gameObject.SetActive(_big);
        _hintBg.gameObject.SetActive(_big);
        // the past button lives with the close ✕ — together in the big map's corner, hidden
        // there in the small. (PC has the past-year tools out anyway.)
        if (Dock.Mobile && _histBtn != null) _histBtn.SetActive(_big);
        if (!_big && Dock.Mobile && _types != null) _types.gameObject.SetActive(false);
        // Drawing last puts the expanded panel above sibling UI.
        if (_big) _panel.SetAsLastSibling();
        Layout();
    }
    bool _shownForBig;

    /// Map tap routing (the hit-area calls this): small map → open it; big map →
    /// pass the tapped ground spot on, flagging a double-tap.
    float _lastTap = -10f;
    PopIn _popIn;
    public void OnTap(Vector2 screen, Camera eventCam)
    {
        if (!_big) { ToggleBig(); return; }
        // Taps that can't be mapped into the image rectangle are ignored.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_img, screen, eventCam, out var loc)) return;
        var r = _img.rect;
        // u and v run from 0 to 1 across the image, left to right and bottom to top.
        float u = (loc.x - r.xMin) / r.width, v = (loc.y - r.yMin) / r.height;
        float half = _cam.orthographicSize;
        var camPos = _cam.transform.position;
        // orthographic camera looking straight down: map plane = XZ, north = +Z (top)
        var world = new Vector3(camPos.x + (u - 0.5f) * 2f * half * _cam.aspect, 0f,
                                camPos.z + (v - 0.5f) * 2f * half);
        // A double-tap is a second tap within 0.45 s and 90 px of the previous one.
        bool dbl = Time.unscaledTime - _lastTap < 0.45f && (screen - _lastTapPos).magnitude < 90f;
        // After a double-tap the timer resets, so a third quick tap starts a new pair instead of
        // counting as another double.
        _lastTap = dbl ? -10f : Time.unscaledTime;
        _lastTapPos = screen;
        // The pick radius is 1.4 times the current on-map icon size, so it follows the zoom.
        GameBootstrap.Instance?.Places?.MapTap(world, PlaceMarker.MapIconSize * 1.4f, dbl);
    }
    public bool IsBig => _big;
    public RectTransform ImageRect => _img;
    /// <summary>
    /// Gives (zero, 0) before the camera exists.
    /// </summary>
    public (Vector3 center, float half) View
        => _cam != null ? (_cam.transform.position, _cam.orthographicSize) : (Vector3.zero, 0f);

    void Layout()
    {
        if (_popIn != null) _popIn.Modal = _big;
        if (_big)
        {
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.pivot = new Vector2(0.5f, 0.5f);
            _panel.anchoredPosition = Dock.Mobile ? new Vector2(0, -60) : Vector2.zero;
            _panel.sizeDelta = new Vector2(1500, 1500);
            // Expanding raises the zoom to at least 400 so the big view shows a wider area;
            // shrinking leaves it as is.
            if (_size < 400) _size = 400;
        }
        else Ui.Place(_panel, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(Dock.MapSize, Dock.MapSize));
    }

    void LateUpdate()
    {
        if (Player == null) return;
        if (_big)
        {
            var par = (RectTransform)_panel.parent;
            // BIG bound to what the screen actually has — keep the hint + close clear on both ends.
            float side = 16f;                     // a little screen-edge margin
            float fitH = par.rect.width - side * 2f;
            // 520 px of height is kept free for the hint band and close button.
            float fitV = par.rect.height - 520f;
            // E.g. mobile with a 1080×1920 parent: fitH 1048, fitV 1400, so the side is 1048; on
            // PC it is 90% of the shorter side. This replaces Layout's 1500 every frame.
            float d = Dock.Mobile ? Mathf.Min(fitH, fitV) : Mathf.Min(par.rect.width, par.rect.height) * 0.9f;
            _panel.sizeDelta = new Vector2(d, d);
        }
        // Exponential ease that does not depend on frame rate: at 60 fps each frame closes about
        // 15% of the remaining gap.
        _cam.orthographicSize = Mathf.Lerp(_cam.orthographicSize, _size, 1f - Mathf.Exp(-10f * Time.deltaTime));
        var p = Player.position;
        _cam.transform.position = new Vector3(p.x, 200f, p.z);
        // span grows with zoom, e.g. size 120 gives 6.67, so the pin's scale is about 13.3,
        // pulsing ±12%, and keeps a steady on-screen size.
        float span = _cam.orthographicSize / 18f;
        _playerIcon.position = new Vector3(p.x, 90f, p.z);
        _playerIcon.rotation = Quaternion.Euler(0f, Player.eulerAngles.y, 0f);
        float pulse = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 4f);
        _playerIcon.localScale = Vector3.one * span * 2f * pulse;
        PlaceMarker.MapIconSize = span * 0.9f; // places & markers keep a constant on-screen size

        if (World != null)
            World.Radius = Mathf.Max(_cam.orthographicSize > 700f ? 2 : 1, Flight.Active ? Flight.Tiles : 1);
    }
}

/// Hit-area on the map image; forwards clicks that aren't drags to the minimap.
public class MapTapArea : MonoBehaviour, IPointerClickHandler
{
    public Minimap Map;
    public void OnPointerClick(PointerEventData e)
    {
        // Clicks that ended a drag are dropped so swipes and pans don't count as taps.
        if (!e.dragging) Map?.OnTap(e.position, e.pressEventCamera);
    }
}
