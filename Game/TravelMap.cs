/*
 * Builds a travel picker: a hidden popup whose map area shows a top-down render of vector tiles,
 * with city buttons, a place search, a trip-history list, an info line and Go and Home buttons.
 * Open lays out and scales the panel, and on the first call starts BuildMap, which loads tiles,
 * meshes them on a separate layer, aims an orthographic camera at them and places the city
 * markers. City buttons, map clicks, search rows and history rows all end in Select, which Go
 * hands to OnTravel. Positions convert between viewport, scene and lat/lon through the shared
 * LocalFrame, Root and Scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UiButton = UnityEngine.UI.Button;

/// <summary>
/// Travel panel with a live Europe map and named cities. A separate orthographic camera
/// (<see cref="MapLayer"/> only) looks straight down at a tile scene and is projected onto a RawImage
/// placed in the UI, so it scrolls with the page like a normal element. Cities are UI buttons over
/// the image — exact on every platform and a real click target (no picking needed).
/// </summary>
public class TravelMap : MonoBehaviour
{
    /// <summary>
    /// The map meshes use this layer. The map camera draws only this layer, and BuildMap removes it
    /// from every other camera that exists at that time.
    /// </summary>
    public const int MapLayer = 28;
    private const int Z = 4;
    /// <summary>
    /// Scene units per map-frame unit. The tile root is scaled by this value, and every conversion
    /// between lat/lon and world position multiplies or divides by it in OnMapClick, SelectCustom
    /// and BuildMap.
    /// </summary>
    private const float Scale = 0.001f;
    /// <summary>
    /// World origin of the map scene, at y −30000. The map camera sits 500 units above it.
    /// </summary>
    private static readonly Vector3 Root = new(0, -30000, 0);

    /// <summary>
    /// Raised by the Go button with the current selection, and only when that selection is not
    /// null.
    /// </summary>
    public System.Action<Destination> OnTravel;
    public System.Action OnHome;

    RectTransform _panel, _mapRect;
    RawImage _mapImage;
    Text _info;
    UiButton _go;
    Camera _cam;
    RenderTexture _rt;
    LocalFrame _frame;
    /// <summary>
    /// One entry per destination in Travel.All: the destination, its anchored hit area, its dot
    /// image and its name label. BuildMap fills this list once.
    /// </summary>
    readonly List<(Destination d, RectTransform pos, Image dot, Text label)> _cities = new();
    Transform _root;
    /// <summary>
    /// Set at the very start of BuildMap, so another Open while the map is still loading does not
    /// start a second build.
    /// </summary>
    bool _built;

    Destination _selected;
    Text _title, _ph;
    RectTransform _divider, _inputBg, _mapFrame, _btnRow;
    UiButton _sbtn, _hbtn;
    InputField _search;
    RectTransform _pick, _results;
    /// <summary>
    /// Last laid-out panel size. The defaults match the size set in BuildUi, and Open divides the
    /// canvas size by these to get the fit scale.
    /// </summary>
    float _panelW = 1500, _panelH = 1720;

    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;
    /// <summary>
    /// Becomes true only after BuildMap has placed the city markers.
    /// </summary>
    public bool Ready { get; private set; }

    /// <summary>
    /// Selects the city with this id and marks its dot and label as highlighted. An id with no
    /// marker does nothing, and so does any id before the map is built. The highlight lasts until
    /// RefreshCities repaints the markers.
    /// </summary>
    public void SelectById(string id)
    {
        foreach (var c in _cities)
            if (c.d.Id == id) { Select(c.d); c.dot.color = Palette.Legendary; c.label.fontStyle = FontStyle.Bold; }
    }

    /// <summary>
    /// Builds the panel under the given canvas, hidden. The map itself loads on the first Open.
    /// </summary>
    public static TravelMap Create(RectTransform canvas)
    {
        var go = new GameObject("TravelMap");
        var m = go.AddComponent<TravelMap>();
        m.BuildUi(canvas);
        return m;
    }

    // Portrait-first. Desktop stays a wide 1500px card; narrower windows only clamp it so the map
    // does not block the text.
    const float MobileWidth = 1000;

    /// <summary>
    /// Creates every UI element once, with provisional sizes. Layout repositions them on each Open,
    /// and the panel ends inactive.
    /// </summary>
    void BuildUi(RectTransform canvas)
    {
        _panel = Ui.Framed(canvas, "TravelPanel");
        _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
        _panel.sizeDelta = new Vector2(1500, 1720);
        Ui.Popup(_panel, Close);

        _title = Ui.Label(_panel, "Title", S.TravelTitle, 54, Ui.Ink, TextAnchor.MiddleCenter);
        _title.fontStyle = FontStyle.Bold;
        Ui.Fit(_title, 34);

        _divider = Ui.Divider(_panel, new Vector2(0.5f, 1), new Vector2(0, -118), 900);

        // Search is a row: query input, then the search and history buttons.
        var inputBg = _inputBg = Ui.Panel(_panel, "Search", Color.white, true);
        _search = inputBg.gameObject.AddComponent<InputField>();
        // no overlay box above the keyboard
        _search.shouldHideMobileInput = true;
        Ui.StyleInput(_search);
        var text = Ui.Label(inputBg, "Text", "", 36, Ui.Ink, TextAnchor.MiddleLeft);
        Ui.Stretch(text.rectTransform, 14);
        text.supportRichText = false;
        _ph = Ui.Label(inputBg, "Placeholder", S.TravelSearchHint, 34, Palette.Gray3, TextAnchor.MiddleLeft);
        var ph = _ph;
        Ui.Stretch(ph.rectTransform, 14);
        ph.fontStyle = FontStyle.Italic;
        _search.textComponent = text;
        _search.placeholder = ph;
        // onEndEdit also fires when focus leaves the field, so the search runs only when
        // SubmitPressed sees a real submit.
        _search.onEndEdit.AddListener(q => { if (SubmitPressed()) StartCoroutine(Search(q)); });
        _sbtn = Ui.Fit(Ui.Button(_panel, "SearchBtn", S.TravelSearch, Palette.Primary,
            () => StartCoroutine(Search(_search.text)), 32), 20);
        _hbtn = Ui.Fit(Ui.Button(_panel, "HistoryBtn", S.TravelHistory, Palette.Roslagen2,
            ShowHistory, 30), 20);

        var mapFrame = _mapFrame = Ui.Panel(_panel, "MapFrame", Ui.FrameColor, false);
        Ui.Place(mapFrame, new Vector2(0.5f, 1), new Vector2(0, -232), new Vector2(1000, 1170));
        _mapImage = new GameObject("MapImage", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        _mapRect = _mapImage.rectTransform;
        _mapRect.SetParent(mapFrame, false);
        Ui.Stretch(_mapRect, 8);
        _mapImage.color = Palette.Hex("E0EFEF");                // Dawn plains until the render arrives
        // Clicks on the image arrive as UV coordinates within it, and OnMapClick turns them into a
        // lat/lon.
        _mapImage.gameObject.AddComponent<MapClick>().OnClick = OnMapClick;

        // Marker for a custom point. It stays hidden until SelectCustom places it.
        _pick = Ui.Circle(_mapRect, "Pick", 30, Palette.Legendary);
        _pick.gameObject.SetActive(false);

        // search results, overlaid at the top of the map while a query is open
        _results = Ui.Panel(mapFrame, "Results", new Color(1, 1, 1, 0.97f), true);
        Ui.Place(_results, new Vector2(0.5f, 1), new Vector2(0, -12), new Vector2(960, 10));
        _results.gameObject.SetActive(false);

        _info = Ui.Label(_panel, "Info", "", 34, Ui.Ink, TextAnchor.MiddleCenter);
        Ui.Fit(_info, 22);
        // Go does nothing without a selection, and UpdateInfo also disables it in that case.
        _go = Ui.Button(_panel, "Go", S.TravelGo, Palette.Primary,
            () => { if (_selected != null) OnTravel?.Invoke(_selected); }, 36);
        var home = Ui.Button(_panel, "Home", S.TravelHome, Palette.Roslagen2, () => OnHome?.Invoke(), 36);
        _btnRow = Ui.Row(_panel, new Vector2(0.5f, 1), 0, 1000, Ui.BtnH, _go, home);

        _panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stacks everything top to bottom with a running offset t, then sets the panel height to the
    /// total. Example on a landscape canvas: width 1500, pad 60, content width 1380, search input
    /// 1380 − 240 − 280 − 32 = 828 wide, map 1380 × 1614.6.
    /// </summary>
    void Layout(Rect canvas)
    {
        // Portrait means width below 90% of height: a 1080 × 1920 canvas counts as mobile, a 1920
        // × 1080 canvas does not.
        bool mobile = canvas.width < canvas.height * 0.9f;       // portrait window: phone-style top to bottom
        float w = mobile ? MobileWidth : 1500, pad = mobile ? Ui.Pad : 60f, y = 102f, ww = w - 2 * pad;
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -16), new Vector2(w - 2 * y, 86));
        float t = 108;
        Ui.Place(_divider, new Vector2(0.5f, 1), new Vector2(0, -t), new Vector2(ww, 2));
        _divider.pivot = new Vector2(0.5f, 0.5f);
        t += 18;
        float rowH = Ui.RowH;
        float hw = mobile ? 190f : 240f;
        float swW = mobile ? 230f : 280f;
        float iw = ww - hw - swW - 32f;
        // Row order from left to right: input, search button (hw wide), history button (swW wide),
        // with 16 px gaps between them.
        Ui.Place(_inputBg, new Vector2(0, 1), new Vector2(pad, -t), new Vector2(iw, rowH));
        Ui.Place(_sbtn.transform, new Vector2(0, 1), new Vector2(pad + iw + 16, -t), new Vector2(hw, rowH));
        Ui.Place(_hbtn.transform, new Vector2(0, 1), new Vector2(pad + iw + hw + 32, -t), new Vector2(swW, rowH));
        // The placeholder is locked against MobileText and kept on one line, so the font loop
        // below alone decides its size.
        var mob = _ph.GetComponent<MobileText>(); if (mob != null) mob.Locked = true;
        _ph.horizontalOverflow = HorizontalWrapMode.Overflow;
        _ph.verticalOverflow = VerticalWrapMode.Truncate;
        _ph.resizeTextForBestFit = false;
        var txtSize = new Vector2(iw - 28f, rowH - 16f);
        int font = 34;
        // Steps the placeholder font down from 34 until the hint fits on one line inside the
        // input. The loop exits at 18 without measuring it, so 18 is used even if the hint still
        // overflows.
        while (font > 18)
        {
            var s = _ph.GetGenerationSettings(txtSize); s.fontSize = font;
            s.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The generator measures in pixels, so dividing by pixelsPerUnit makes the width
            // comparable to the rect size.
            float pw = _ph.cachedTextGeneratorForLayout.GetPreferredWidth(_ph.text, s) / Mathf.Max(0.01f, _ph.pixelsPerUnit);
            if (pw <= txtSize.x) break;
            font--;
        }
        _ph.fontSize = font;
        t += rowH + 16;
        float mapW = ww;
        // The 1.17 height ratio matches the 1000 × 1170 frame set in BuildUi.
        float mapH = mapW * 1.17f;
        Ui.Place(_mapFrame, new Vector2(0.5f, 1), new Vector2(0, -t), new Vector2(ww, mapH));
        t += mapH + 16;
        float infoH = mobile ? 150f : 110f;
        Ui.Place(_info.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -t), new Vector2(ww, infoH));
        t += infoH + 16;
        Ui.Place(_btnRow, new Vector2(0.5f, 1), new Vector2(0, -t), new Vector2(mobile ? ww : 1120, Ui.BtnH));
        t += Ui.BtnH + pad;
        _panel.sizeDelta = new Vector2(w, t);
        _panelH = t; _panelW = w;
    }

    /// <summary>
    /// Puts each city name to the right of its dot, otherwise to the left, otherwise hides it, so
    /// no label covers a dot or an earlier label. Positions are pixels from the map's lower-left
    /// corner: each marker's anchor times the map size.
    /// </summary>
    void LayoutLabels()
    {
        var bounds = _mapRect.rect;
        // Skips while the map rect has no usable size yet.
        if (bounds.width < 10) return;
        var placed = new List<Rect>();
        // Every dot's 36 px box is reserved before any label is placed, so labels avoid all dots,
        // not only the ones handled earlier.
        foreach (var c in _cities) { Vector2 p = new(c.pos.anchorMin.x * bounds.width, c.pos.anchorMin.y * bounds.height); placed.Add(new Rect(p.x - 18, p.y - 18, 36, 36)); }
        var order = new List<(Destination d, RectTransform pos, Image dot, Text label)>(_cities);
        var cur = GameBootstrap.Current;                          // you are here: placed first
        // Moves the current place to the front so its label wins any clash. In CompareTo, true
        // ranks above false, which is why b is compared with a.
        if (cur != null) order.Sort((a, b) => (b.d.Id == cur.Id).CompareTo(a.d.Id == cur.Id));
        foreach (var c in order)
        {
            var lbl = c.label;
            // Best fit with the minimum and maximum both equal to the current size cannot change
            // the font size.
            lbl.resizeTextForBestFit = true; lbl.resizeTextMinSize = lbl.resizeTextMaxSize = lbl.fontSize;
            float lw = lbl.preferredWidth + 6, lh = 36;
            Vector2 p = new(c.pos.anchorMin.x * bounds.width, c.pos.anchorMin.y * bounds.height);
            var own = new Rect(p.x - 18, p.y - 18, 36, 36);
            // Candidate boxes start 22 px from the dot centre and are centred vertically on it.
            Rect right = new(p.x + 22, p.y - lh / 2, lw, lh), left = new(p.x - 22 - lw, p.y - lh / 2, lw, lh);
            lbl.gameObject.SetActive(true);
            if (Fits(right, own)) { SetLabel(lbl, false); placed.Add(right); }
            else if (Fits(left, own)) { SetLabel(lbl, true); placed.Add(left); }
            else lbl.gameObject.SetActive(false);
        }
        // A box fits when it stays within the map's width and misses every reserved box grown by 3
        // px on each side, ignoring the city's own dot. Height is not checked.
        bool Fits(Rect r, Rect own)
        {
            if (r.xMin < 0 || r.xMax > bounds.width) return false;
            foreach (var p in placed) if (p != own && r.Overlaps(new Rect(p.x - 3, p.y - 3, p.width + 6, p.height + 6))) return false;
            return true;
        }
    }

    /// <summary>
    /// Pins the label to the marker centre, 26 px right or left, with pivot and alignment set so
    /// the text grows away from the dot.
    /// </summary>
    static void SetLabel(Text lbl, bool left)
    {
        var r = lbl.rectTransform;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        r.pivot = new Vector2(left ? 1 : 0, 0.5f);
        r.anchoredPosition = new Vector2(left ? -26 : 26, 0);
        lbl.alignment = left ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
    }

    /// <summary>
    /// Layout and scaling run before LayoutLabels, which reads the map rect. The selection is
    /// cleared on every open.
    /// </summary>
    public void Open(Destination current)
    {
        _panel.gameObject.SetActive(true);          // first, so the first open paints
        var canvas = ((RectTransform)_panel.parent).rect;
        Layout(canvas);
        // The panel is only ever scaled down, to at most 96% of the canvas in each direction. For
        // example, a panel 2400 tall on a canvas 1920 tall gets 1920 × 0.96 / 2400 = 0.768.
        float fit = Mathf.Min(1, canvas.height * 0.96f / _panelH, canvas.width * 0.96f / _panelW);
        _panel.localScale = Vector3.one * fit;
        LayoutLabels();
        _selected = null;
        // The first open starts the map build. Later opens only recolour the existing markers.
        if (!_built) StartCoroutine(BuildMap());
        RefreshCities(current);
        UpdateInfo();
    }

    public void Close() => _panel.gameObject.SetActive(false);

    // arbitrary point: reverse-project to lat/lon and select it
    void OnMapClick(Vector2 uv)
    {
        // Clicks arriving before BuildMap has created the camera are ignored.
        if (_cam == null) return;
        // Depth 500 is the camera's height above Root, so the point lands on the map plane.
        Vector3 w = _cam.ViewportToWorldPoint(new Vector3(uv.x, uv.y, 500f));
        // Undoes Root and Scale to get map-frame coordinates for LocalFrame.
        double x = (w.x - Root.x) / Scale, z = (w.z - Root.z) / Scale;
        var (lat, lon) = _frame.ToLatLon(x, z);
        // Invariant culture keeps a dot as the decimal sign in the generated name.
        SelectCustom(string.Format(CultureInfo.InvariantCulture, S.TravelPoint, lat, lon), lat, lon);
    }

    // one place for both the map click and the search results
    void SelectCustom(string name, double lat, double lon)
    {
        _results.gameObject.SetActive(false);
        Select(GameBootstrap.Custom(name, lat, lon));
        if (_cam != null)
        {
            var (x, z) = _frame.ToLocal(lat, lon);
            Vector3 p = _cam.WorldToViewportPoint(Root + new Vector3((float)x * Scale, 0, (float)z * Scale));
            _pick.anchorMin = _pick.anchorMax = new Vector2(Mathf.Clamp01(p.x), Mathf.Clamp01(p.y));
            _pick.anchoredPosition = Vector2.zero;
            _pick.gameObject.SetActive(true);
            _pick.SetAsLastSibling();
        }
    }

    // geocoding, online only (explicit (de)serialisation: this runs in the WebGL build too)
    IEnumerator Search(string q)
    {
        if (string.IsNullOrWhiteSpace(q)) yield break;
        string url = "https://nominatim.openstreetmap.org/search?format=jsonv2&limit=5&accept-language=sv&q=" + UnityWebRequest.EscapeURL(q.Trim());
        using (var req = UnityWebRequest.Get(url))
        {
            // A User-Agent header is set only outside web builds.
            if (!Net.IsWeb) req.SetRequestHeader("User-Agent", "TelroRixHeritageHunter/0.1 (prototype; heritagehunter.example)");
            yield return req.SendWebRequest();
            // On failure only the info line changes; earlier result rows stay as they were.
            if (req.result != UnityWebRequest.Result.Success) { _info.text = S.TravelSearchFailed; yield break; }
            var arr = JArray.Parse(req.downloadHandler.text);
            // Old rows are removed only after a successful reply.
            for (int i = _results.childCount - 1; i >= 0; i--) Destroy(_results.GetChild(i).gameObject);
            if (arr.Count == 0) { _info.text = S.TravelSearchNone; yield break; }
            int n = 0;
            foreach (var r in arr)
            {
                string full = (string)r["display_name"];
                double lat = double.Parse((string)r["lat"], CultureInfo.InvariantCulture);
                double lon = double.Parse((string)r["lon"], CultureInfo.InvariantCulture);
                // Names longer than 70 characters are cut to 69 plus an ellipsis.
                string line = full.Length > 70 ? full.Substring(0, 69) + "…" : full;
                string title = TravelTitle(full);
                var b = Ui.Button(_results, "R" + n, line, new Color(0, 0, 0, 0),
                    () => SelectCustom(title, lat, lon), 30, Ui.Ink);
                // Rows stack 70 px apart, starting 10 px below the top. The panel height becomes
                // 20 + 70 per row, so five rows give 370.
                Ui.Place(b.transform, new Vector2(0.5f, 1), new Vector2(0, -10 - n * 70), new Vector2(930, 64));
                b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                n++;
            }
            _results.sizeDelta = new Vector2(960, 20 + n * 70);
            _results.gameObject.SetActive(true);
            _results.SetAsLastSibling();                      // on top of the map
        }
    }

    // short name for the status message: the road/park/lake with its house number when there is one,
    // otherwise the first part of the address.
    static string TravelTitle(string displayName)
    {
        // Example: "12, Main Street, Town" becomes "Main Street 12". A first part longer than six
        // characters, not starting with a digit, or with nothing after it is returned as it is,
        // and null gives an empty title.
        var p = (displayName ?? "").Split(',');
        string a = p[0].Trim();
        return a.Length > 0 && a.Length <= 6 && char.IsDigit(a[0]) && p.Length > 1 ? p[1].Trim() + " " + a : a;
    }

    /// <summary>What history can be repeated here: home and every past trip, newest first.</summary>
    public void ShowHistory()
    {
        // Reuses the results panel for up to 12 trips from TripHistory.Load. With no trips, the
        // panel hides and the info line says so.
        for (int i = _results.childCount - 1; i >= 0; i--) Destroy(_results.GetChild(i).gameObject);
        var trips = TripHistory.Load();
        if (trips.Count == 0) { _results.gameObject.SetActive(false); _info.text = S.TravelHistoryEmpty; return; }
        int n = 0;
        foreach (var raw in trips)
        {
            if (n >= 12) break;
            var trip = raw;                               // own closure per row
            string line = trip.name + (string.IsNullOrEmpty(trip.country) ? "" : ", " + trip.country);
            if (line.Length > 58) line = line.Substring(0, 57) + "…";
            // The name is cut before the time is appended, so the time always shows.
            line = line + "   ·  " + TripHistory.When(trip);
            var b = Ui.Button(_results, "H" + n, line, new Color(0, 0, 0, 0), () => SelectTrip(trip), 30, Ui.Ink);
            Ui.Place(b.transform, new Vector2(0.5f, 1), new Vector2(0, -10 - n * 70), new Vector2(930, 64));
            b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            n++;
        }
        _results.sizeDelta = new Vector2(960, 20 + n * 70);
        _results.gameObject.SetActive(true);
        _results.SetAsLastSibling();
    }

    /// <summary>
    /// Home and custom trips have no city marker, so they go through SelectCustom to place the pick
    /// marker; Select then replaces that custom destination with the trip's own. Any other trip
    /// hides the overlays and selects its marker by id.
    /// </summary>
    void SelectTrip(TripHistory.Trip t)
    {
        var d = TripHistory.ToDestination(t);
        if (d.Id == "custom" || d.Id == "home") { SelectCustom(d.Name, d.Lat, d.Lon); Select(d); return; }
        _results.gameObject.SetActive(false);
        _pick.gameObject.SetActive(false);                // fixed destinations have their own place on the map
        SelectById(d.Id);
    }

    /// <summary>
    /// Recolours the markers: the current place gets the highlight colour and a bold label,
    /// reachable cities the primary colour, locked ones grey. Debug builds and demo free travel
    /// count every city as reachable.
    /// </summary>
    void RefreshCities(Destination current)
    {
        int level = Levels.FromXp(GameState.Xp);
        foreach (var c in _cities)
        {
            bool ok = c.d.MinLevel <= level || Debug.isDebugBuild || GameBootstrap.DemoFreeTravel;
            bool wherever = current != null && c.d.Id == current.Id;     // you are here
            c.dot.color = wherever ? Palette.Legendary : ok ? Palette.Primary : Palette.Gray3;
            c.label.color = ok ? Ui.Ink : Palette.Gray3;
            c.label.fontStyle = wherever ? FontStyle.Bold : FontStyle.Normal;
        }
    }

    /// <summary>
    /// Every selection path ends here.
    /// </summary>
    void Select(Destination d) { _selected = d; UpdateInfo(); }

    /// <summary>
    /// Writes the selection and ticket line and sets whether Go works. A city above the player's
    /// level blocks Go, except in debug builds or demo free travel. The level note is shown
    /// everywhere except demo mode, with an extra test note when a debug build unlocks the city.
    /// </summary>
    void UpdateInfo()
    {
        int level = Levels.FromXp(GameState.Xp);
        var cost = GameBootstrap.DemoFreeTravel ? S.TravelDemoFree : string.Format(S.TravelTickets, GameState.Tickets, GameState.FreeTripAvailable ? S.Yes : S.No);
        if (_selected == null) { _info.text = S.TravelPick + "\n" + cost; _go.interactable = false; return; }
        bool locked = _selected.MinLevel > level;
        bool testUnlocked = locked && (Debug.isDebugBuild || GameBootstrap.DemoFreeTravel);
        var lockText = locked && GameBootstrap.DemoFreeTravel == false ? "  ·  " + string.Format(S.TravelNeedsLevel, Levels.Name(_selected.MinLevel)) + (testUnlocked ? " " + S.TravelTestUnlocked : "") : "";
        _info.text = _selected.Name + ", " + _selected.Country + "  →  " + _selected.Arrival + lockText + "\n" + cost;
        _go.interactable = !locked || testUnlocked;
    }

    /// <summary>
    /// Runs once. It sets up the frame and root, reads cached tiles or downloads them, and meshes
    /// them. Then it creates the render texture and camera, and only after that the city markers,
    /// because their placement needs the camera.
    /// </summary>
    IEnumerator BuildMap()
    {
        _built = true;
        // Map frame at 52° N, 12° E. Every lat/lon conversion in this class goes through it.
        _frame = new LocalFrame(52d, 12d);
        _root = new GameObject("EuropeMap").transform;
        _root.position = Root;
        _root.localScale = Vector3.one * Scale;

        var dawn = Look.Glow(Palette.Hex("E0EFEF"));
        Avatar.Prim(PrimitiveType.Quad, _root, new Vector3(0, -50, 0), new Vector3(8000000, 8000000, 1), dawn, new Vector3(90, 0, 0))
            .gameObject.layer = MapLayer;                               // below everything, huge
        var water = Look.Glow(Palette.Hex("316B80"));                   // Fjord
        var green = Look.Glow(Palette.Hex("CBDFDA"));
        var land = Look.Glow(Color.white);

        string url = "https://tiles.openfreemap.org/planet/20261101_080013_pt/{z}/{x}/{y}.pbf";
        // The tile URL template comes from the service's tile JSON. If that request fails or the
        // reply has no tiles entry, the built-in template is kept.
        using (var tj = UnityWebRequest.Get("https://tiles.openfreemap.org/planet"))
        {
            yield return tj.SendWebRequest();
            if (tj.result == UnityWebRequest.Result.Success)
                url = (string)JObject.Parse(tj.downloadHandler.text)["tiles"]?[0] ?? url;
        }

        // Zoom-4 tiles with x from 7 to 9 and y from 3 to 6, twelve tiles in all.
        for (int ty = 3; ty <= 6; ty++)
        for (int tx = 7; tx <= 9; tx++)
        {
            byte[] bytes = null;
            // Tiles are cached on disk by zoom, x and y, and read from there first.
            string cached = Path.Combine(Tv.DataDir, "tiles", "4", tx.ToString(), ty + ".pbf");
            if (File.Exists(cached)) bytes = File.ReadAllBytes(cached);
            else
            {
                using var req = UnityWebRequest.Get(url.Replace("{z}", "4").Replace("{x}", tx.ToString()).Replace("{y}", ty.ToString()));
                yield return req.SendWebRequest();
                // A failed download skips that tile, and the map is built from the rest.
                if (req.result != UnityWebRequest.Result.Success) continue;
                bytes = req.downloadHandler.data;
                // Caching is best effort: write errors are ignored.
                try { Directory.CreateDirectory(Path.GetDirectoryName(cached)); File.WriteAllBytes(cached, bytes); } catch (Exception) { }
            }
            var t = ty;
            (TileMeshes m, MeshData road) res = default;
            bool ok = false;
            // Copies of the loop values for the lambda passed to Work.Run.
            int zC = 4, xC = tx, yC = t;
            // Parsing and mesh building run inside Work.Run. The second callback stores the result
            // and sets ok.
            yield return Work.Run(() =>
            {
                var layers = MvtReader.Read(bytes);
                return (TileMeshBuilder.Build(layers, _frame, zC, xC, yC), TileMeshBuilder.Boundaries(layers, _frame, zC, xC, yC, 4000d));
            }, r => { res = r; ok = true; });
            if (!ok) continue;                          // worker error: skip tile, keep going
            Part(res.m.Water, water);
            Part(res.m.Green, green);
            // The boundary lines are drawn with the land material.
            Part(res.road, land);
        }

        // camera over the block, looking straight down with north up
        Rect bounds = _mapRect.rect;
        // The texture matches the map rect in pixels, at least 256 each way, with a 16-bit depth
        // buffer and 4× antialiasing.
        var rt = _rt = new RenderTexture(Mathf.Max(256, (int)bounds.width), Mathf.Max(256, (int)bounds.height), 16) { antiAliasing = 4, name = "EuropeRT" };
        var cam = _cam = new GameObject("EuropeCamera").AddComponent<Camera>();
        cam.orthographic = true;
        cam.transform.rotation = Quaternion.Euler(90, 0, 0);
        cam.cullingMask = 1 << MapLayer;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Palette.Hex("316B80");           // Fjord
        cam.nearClipPlane = 1;
        cam.farClipPlane = 2000;
        cam.targetTexture = rt;
        var uacd = cam.GetUniversalAdditionalCameraData();
        uacd.renderShadows = false;
        uacd.renderPostProcessing = false;
        if (Camera.main != null) Camera.main.cullingMask &= ~(1 << MapLayer);     // off the gameplay camera
        foreach (var other in FindObjectsByType<Camera>(FindObjectsSortMode.None))   // and off every other camera: HUD, menu
            if (other != cam) other.cullingMask &= ~(1 << MapLayer);

        // Area shown: 35.5° to 66° N, 11° W to 32° E.
        var (mnLat, mxLat) = (35.5, 66d);
        var (mnLon, mxLon) = (-11d, 32d);
        var (x0, z0) = _frame.ToLocal(mnLat, mnLon);
        var (x1, z1) = _frame.ToLocal(mxLat, mxLon);
        // Camera at the centre of that area, 500 units above Root, which lies inside its 1 to 2000
        // clip range.
        var center = Root + new Vector3((float)(x0 + x1) / 2 * Scale, 500, (float)(z0 + z1) / 2 * Scale);
        float halfN = (float)(z1 - z0) / 2 * Scale, halfE = (float)(x1 - x0) / 2 * Scale;
        // Fit the whole block for the widget's aspect (the render texture has the same aspect), so the
        // map never squashes. Clicks map by UV.
        cam.aspect = bounds.width / bounds.height;
        // Orthographic size is half the view height. Taking the larger of the north–south
        // half-extent and the east–west half-extent divided by the aspect keeps the whole area
        // visible.
        cam.orthographicSize = Mathf.Max(halfN, halfE / cam.aspect);
        cam.transform.position = center;
        _mapImage.texture = rt;
        _mapImage.color = Color.white;
        RenderPipelineManager.beginCameraRendering += OnBegin;         // fog is global state: keep it off for this camera
        RenderPipelineManager.endCameraRendering += OnEnd;
        // Draws a first frame right away. After that, LateUpdate enables the camera only while the
        // panel is open.
        cam.Render();

        foreach (var d in Travel.All)
        {
            var d1 = d;
            var (lx, lz) = _frame.ToLocal(d.Lat, d.Lon);
            // Each destination's viewport position becomes its marker's anchor, so markers stay in
            // place when the image is resized.
            Vector3 vp = cam.WorldToViewportPoint(Root + new Vector3((float)lx * Scale, 0, (float)lz * Scale));

            var pos = Ui.Panel(_mapRect, "City " + d.Name, new Color(0, 0, 0, 0), false);     // hit area: 64 px
            pos.anchorMin = pos.anchorMax = new Vector2(vp.x, vp.y);
            pos.pivot = new Vector2(0.5f, 0.5f);
            pos.sizeDelta = new Vector2(64, 64);
            pos.gameObject.AddComponent<UiButton>().onClick.AddListener(() => Select(d1));
            var ring = Ui.Circle(pos, "Ring", 34, Color.white);             // white halo: sits on green and water alike
            var dot = Ui.Circle(pos, "Dot", 26, Palette.Primary);
            var lbl = Ui.Label(pos, "Name", d.Name.Split('–')[0].Trim(), 28, Ui.Ink, TextAnchor.MiddleLeft);   // short name: drop the tail after the dash
            lbl.fontStyle = FontStyle.Bold;
            var halo = lbl.gameObject.AddComponent<Outline>();
            halo.effectColor = new Color(1, 1, 1, 0.85f); halo.effectDistance = new Vector2(2, -2);   // legible over any colour, esp. the dark green
            Ui.Place(lbl.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(26, 0), new Vector2(300, 40));   // right of the dot by default
            lbl.rectTransform.pivot = new Vector2(0, 0.5f);
            _cities.Add((d, pos, dot.GetComponent<Image>(), lbl));
        }

        // Markers are coloured for the current place before the labels are placed.
        RefreshCities(GameBootstrap.Current);
        LayoutLabels();                                 // layout is known by now
        Ready = true;
    }

    /// <summary>
    /// Turns one mesh part into a GameObject on the map layer under the map root. Empty parts are
    /// skipped.
    /// </summary>
    void Part(MeshData d, Material mat)
    {
        if (d.VertexCount == 0) return;
        var go = new GameObject("part") { layer = MapLayer };
        go.transform.SetParent(_root, false);
        int n = d.VertexCount;
        var v = new Vector3[n];
        // Positions are flat x, y, z triples, and the height is multiplied by 1000.
        for (int i = 0; i < n; i++) v[i] = new Vector3(d.Positions[i * 3], d.Positions[i * 3 + 1] * 1000, d.Positions[i * 3 + 2]);
        // 16-bit indices address at most 65 535 vertices, so larger parts switch to 32-bit
        // indices.
        var mesh = new Mesh { indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        mesh.vertices = v;
        mesh.SetTriangles(d.Triangles, 0);
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
    }

    bool _fog;
    /// <summary>
    /// Saves the global fog setting and turns fog off only for the map camera; OnEnd restores it.
    /// </summary>
    void OnBegin(ScriptableRenderContext ctx, Camera c) { if (c == _cam) { _fog = RenderSettings.fog; RenderSettings.fog = false; } }
    void OnEnd(ScriptableRenderContext ctx, Camera c) { if (c == _cam) RenderSettings.fog = _fog; }

    // render only while the panel is open
    void LateUpdate() { if (_cam != null) _cam.enabled = IsOpen; }

    /// <summary>
    /// Unhooks the static render callbacks and releases the render texture.
    /// </summary>
    void OnDestroy()
    {
        RenderPipelineManager.beginCameraRendering -= OnBegin;
        RenderPipelineManager.endCameraRendering -= OnEnd;
        if (_rt != null) _rt.Release();
    }

    /// <summary>
    /// True when the touch keyboard reports Done, or when Enter or numpad Enter was pressed this
    /// frame or is still held.
    /// </summary>
    bool SubmitPressed()
    {
        if (_search != null && _search.touchScreenKeyboard != null && _search.touchScreenKeyboard.status == TouchScreenKeyboard.Status.Done) return true;
        var kb = Keyboard.current;
        return kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.enterKey.isPressed || kb.numpadEnterKey.isPressed);
    }
}
