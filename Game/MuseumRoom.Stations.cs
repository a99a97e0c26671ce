using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Museets grund: öppna och stäng, stationerna, kameran och skylten med texten.</summary>
public partial class MuseumRoom : MonoBehaviour
{
    // Stora salen är 18 × RoomD, passagen DoorW × DoorH i väggen vid z −8, hallen bakom HallW × 10.
    const float DoorW = 2.4f, DoorH = 2.8f, RoomH = 5.2f, RoomD = 16f, HallW = 12f, HallH = 4.6f;

    public static MuseumRoom Instance { get; private set; }
    public static bool IsOpen => Instance != null && Instance._open;

    bool _open, _busy, _dragging, _pressUi, _textHidden;
    int _station, _signIdx, _imgIdx;
    float _yaw, _yawTo, _pitch, _pitchTo, _pinch;
    Vector3 _eye, _eyeTo;
    Vector2 _pressPos;
    Transform _room;
    RectTransform _panel, _photoFrame;
    Text _title, _body, _counter, _photoLabel;
    RawImage _photo;
    Button _back, _more, _prev, _next;
    Action _moreAction;
    string _moreUrl;
    Hud _hud;

    // Same test as the object room: a near-square canvas counts as portrait.
    bool Portrait => _hud.Canvas.rect.width <= _hud.Canvas.rect.height * 1.1f;

    public static void Open() => OpenAt(null);

    /// <summary>Opens the museum at a station named as in St, e.g. "Collections"; an unknown name opens the overview.</summary>
    public static void OpenAt(string station)
    {
        var hud = GameBootstrap.Instance?.Hud;
        if (hud == null || IsOpen) return;
        if (Instance == null)
        {
            Instance = new GameObject("MuseumRoom").AddComponent<MuseumRoom>();
            Instance._hud = hud;
            Instance.BuildUi();
        }
        int at = Enum.TryParse(station, out St s) ? Array.IndexOf(Order, s) : 0;
        Instance.StartCoroutine(Instance.Enter(Mathf.Max(0, at)));
    }

    IEnumerator Enter(int station)
    {
        // Busy through the first frame, so the click that opened the room is not taken as a tap in it.
        _busy = true;
        _open = true;
        _d = new Data();
        _towns.Clear();
        _full.Clear();
        _signCase = -1;
        _hud.CloseCard();
        _hud.HideAction();
        var gb = GameBootstrap.Instance;
        gb.Player.enabled = false;
        gb.Cam.enabled = false;
        var cam = Camera.main;
        if (cam != null)
        {
            _far = cam.farClipPlane;
            // The room lies 2600 below the world, well past this.
            cam.farClipPlane = 300f;
        }
        _panel.gameObject.SetActive(true);
        Rebuild();
        Go(station);
        SnapCamera();
        yield return null;
        _busy = false;
        StartCoroutine(Load());
    }

    public void Close()
    {
        if (!_open || _busy) return;
        // Back from a sign goes to its station first.
        if (_signCase >= 0) { CloseSign(); return; }
        StopAllCoroutines();
        _open = false;
        if (_room != null) Destroy(_room.gameObject);
        foreach (var t in _tex.Values) if (t != null) Destroy(t);
        _tex.Clear();
        _panel.gameObject.SetActive(false);
        _photoFrame.gameObject.SetActive(false);
        _back.gameObject.SetActive(false);
        var cam = Camera.main;
        if (cam != null) cam.farClipPlane = _far;
        var gb = GameBootstrap.Instance;
        if (gb != null) { gb.Player.enabled = true; gb.Cam.enabled = true; }
    }

    /// <summary>Builds the room again from what is known; what the device holds itself is read anew.</summary>
    void Rebuild()
    {
        if (!_open) return;
        _d.LoggedIn = Session.LoggedIn;
        _d.Trips = TripHistory.Load();
        _d.Trophies = HhCollections.Sets.Where(s => s.Total > 0 && s.Found >= s.Total).Select(HhCollections.SetName).ToList();
        // Claims are placed where their place is loaded; the rest are scattered on the table.
        _d.ClaimPos = (GameBootstrap.Instance?.Places?.Places ?? new List<HhPlace>())
            .Where(p => p != null && p.HasPosition && Progress.HasClaim(p)).Select(p => (p.Latitude, p.Longitude)).ToList();
        BuildRoom();
        if (_signCase >= 0) ShowSign(); else ShowStation();
    }

    void Go(int station)
    {
        // Wraps both ways, so stepping past the last station comes round to the first.
        _station = (station % Order.Length + Order.Length) % Order.Length;
        var v = View(Order[_station]);
        SetView(v.Item1, v.Item2);
        if (_textHidden) ToggleText();
        ShowStation();
    }

    // Where the eye stands and what it looks at, for each station, in the room's own frame.
    static (Vector3 pos, Vector3 look) View(St s) => s switch
    {
        St.Cases or St.Collections => (new Vector3(-3f, 2.2f, 0.8f), new Vector3(-7.6f, 1.3f, 0.8f)),
        St.Trophies => (new Vector3(-5.6f, 1.8f, 4.6f), new Vector3(-5.6f, 1.4f, 7.5f)),
        St.Claims => (new Vector3(0f, 3.2f, -2.6f), new Vector3(0f, 0.9f, 0f)),
        St.Trips => (new Vector3(0f, 2.6f, 2.6f), new Vector3(0f, 2.75f, 7.88f)),
        St.Staffs => (new Vector3(5.7f, 1.7f, 4.9f), new Vector3(5.7f, 1.1f, 7.4f)),
        St.Badges => (new Vector3(4.2f, 2.6f, 3.2f), new Vector3(8.88f, 2.6f, 3.2f)),
        St.Chest => (new Vector3(-3.4f, 2.1f, 1.2f), new Vector3(-3.4f, 0.5f, 3.6f)),
        St.Toplist => (new Vector3(5.6f, 2.4f, -3.4f), new Vector3(8.88f, 2.4f, -3.4f)),
        St.Areas => (new Vector3(-4.6f, 2.4f, -4.2f), new Vector3(-4.6f, 2.4f, -7.88f)),
        St.Notes => (new Vector3(4.6f, 2.4f, -4.2f), new Vector3(4.6f, 2.4f, -7.88f)),
        St.Crafts => (new Vector3(0f, 2.2f, -9.6f), new Vector3(0f, 0.6f, -13.4f)),
        St.Flight => (new Vector3(-2.4f, 2.4f, -12.6f), new Vector3(-5.88f, 2.3f, -12.6f)),
        St.Wrecks => (new Vector3(0f, 2.4f, -14f), new Vector3(0f, 2.4f, -17.88f)),
        _ => (new Vector3(0f, 2.6f, -6.5f), new Vector3(0f, 1.6f, 4f)),
    };

    // Portrait: the panel spans the width at the bottom; landscape: a card _textW wide at the left.
    void SetBody(string text)
    {
        _body.text = text;
        var area = _hud.Canvas.rect;
        bool p = Portrait;
        _panelH = p ? Mathf.Clamp(area.height * 0.4f, 600f, 900f) : Mathf.Clamp(area.height - 300f, 500f, 1000f);
        Ui.Place(_panel, p ? new Vector2(0.5f, 0f) : new Vector2(0f, 0.5f), p ? new Vector2(0f, -30f) : new Vector2(40f, 0f),
            new Vector2(p ? area.width + 4f : _textW, _panelH));
    }

    void ToggleText()
    {
        _textHidden = !_textHidden;
        _panel.gameObject.SetActive(!_textHidden);
    }

    void BuildUi()
    {
        var canvas = _hud.Canvas;
        _panel = Ui.Framed(canvas, "MuseumPanel");
        Ui.Popup(_panel, ToggleText, false);
        _title = Ui.Label(_panel, "Title", "", 44, Palette.Roslagen0);
        Span(_title.rectTransform, 1f, 1f, -140f, -30f, 110f);
        _body = Ui.Label(_panel, "Body", "", 30, Palette.Roslagen0, TextAnchor.UpperLeft);
        Span(_body.rectTransform, 0f, 1f, 250f, -150f);
        // Long lists shrink to fit the card rather than run past it.
        _body.resizeTextForBestFit = true;
        _body.resizeTextMinSize = 16;
        _body.resizeTextMaxSize = 30;
        _body.verticalOverflow = VerticalWrapMode.Truncate;
        _more = Ui.Button(_panel, "More", S.ReadMore, Palette.Roslagen1, () =>
        {
            if (_moreAction != null) _moreAction();
            else if (!string.IsNullOrEmpty(_moreUrl)) Application.OpenURL(_moreUrl);
        }, 32);
        Span((RectTransform)_more.transform, 0f, 0f, 146f, 234f);
        _prev = Ui.Button(_panel, "Prev", "‹", Palette.Primary, () => Step(-1), 48);
        Ui.Place((RectTransform)_prev.transform, new Vector2(0f, 0f), new Vector2(32f, 40f), new Vector2(130f, 96f));
        _next = Ui.Button(_panel, "Next", "›", Palette.Primary, () => Step(1), 48);
        Ui.Place((RectTransform)_next.transform, new Vector2(1f, 0f), new Vector2(-32f, 40f), new Vector2(130f, 96f));
        _counter = Ui.Label(_panel, "Counter", "", 30, Palette.Roslagen2, TextAnchor.MiddleCenter);
        Ui.Place(_counter.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(240f, 96f));
        _panel.gameObject.SetActive(false);

        // The exhibit's photos; a tap shows the next one.
        _photoFrame = Ui.Panel(canvas, "MuseumPhoto", Palette.Hex("2B2620"));
        _photoFrame.gameObject.AddComponent<Button>().onClick.AddListener(() => { _imgIdx++; ShowPhoto(); });
        _photo = new GameObject("Photo", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        _photo.rectTransform.SetParent(_photoFrame, false);
        _photo.raycastTarget = false;
        Ui.Stretch(_photo.rectTransform, 12f);
        _photoLabel = Ui.Label(_photoFrame, "Count", "", 26, Color.white, TextAnchor.LowerRight);
        Ui.Stretch(_photoLabel.rectTransform, 20f);
        _photoFrame.gameObject.SetActive(false);

        _back = Hud.RoundIcon(canvas, "MuseumBack", "dock_back", Ui.Paper, Ui.Ink, Close, null);
        float pad = Dock.Mobile ? 40f : 24f, size = Dock.Mobile ? 120f : 110f;
        Ui.Place((RectTransform)_back.transform, new Vector2(0f, 1f), new Vector2(pad, -pad), new Vector2(size, size));
        _back.gameObject.SetActive(false);
    }

    // Across the panel with a 32 margin (110 on the right of the title, clear of the close button);
    // y0/y1 are the vertical anchors, bottom/top the offsets from them.
    static void Span(RectTransform rt, float y0, float y1, float bottom, float top, float right = 32f)
    {
        rt.anchorMin = new Vector2(0f, y0);
        rt.anchorMax = new Vector2(1f, y1);
        rt.offsetMin = new Vector2(32f, bottom);
        rt.offsetMax = new Vector2(-right, top);
    }
}
