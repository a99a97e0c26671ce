/*
 * On-screen touch controls. A virtual joystick on the lower-left part of the canvas turns a drag
 * into a direction vector. A look area collects one-finger drag deltas and two-finger pinch, twist
 * and tilt amounts. Both are built by static Create methods on a canvas and are read by polling:
 * Value on the joystick, and the Consume methods on the look area, which hand back what has built
 * up and reset it. On both, a short press that barely moves is passed on to WorldTap as a tap on
 * the world behind.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class VirtualJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    /// <summary>
    /// Value is the knob offset divided by Radius after clamping, so its length is at most 1; on
    /// mobile (Radius 80), a 40-unit drag right gives (0.5, 0) and a 200-unit drag gives (1, 0).
    /// </summary>
    public Vector2 Value { get; private set; }
    /// <summary>
    /// _origin and _downTime hold the screen position and unscaled time of the press; OnDrag
    /// measures from _origin, and both feed tap detection on release.
    /// </summary>
    RectTransform _area, _base, _knob; Vector2 _origin; float _downTime;
    const string Pref = "hh_joystick";
    Image _toggleIcon;
    GameObject _toggle;
    /// <summary>
    /// The last Covering value seen, so Update only touches the UI when it changes; it starts
    /// false, which matches the uncovered state Create builds.
    /// </summary>
    bool _room;
    bool _noTouch;
    /// <summary>
    /// Radius caps knob travel in canvas units; Rest is the base position, measured from the area's
    /// bottom-left corner, while nobody holds it.
    /// </summary>
    static float Radius => Dock.Mobile ? 80f : 110f;
    static Vector2 Rest => Dock.Mobile ? new Vector2(130, 190) : new Vector2(230, 260);

    /// <summary>Er det i det hele tatt skjermflate på denne flaten?</summary>
    public static bool HasTouch => Dock.Mobile || Touchscreen.current != null;

    void Update() // ObjectScene skjuler mens du velger en gjenstand
    {
        if (_noTouch) return; // ingen skjerm ingen bevegelse å ta av den flaten her
        bool covered = ObjectScene.Covering;
        if (covered == _room) return;
        _room = covered;
        // When uncovering on mobile, the base only comes back if Shown, so a joystick switched off
        // with the toggle stays off.
        _base.gameObject.SetActive(!covered && (!Dock.Mobile || Shown));
        _area.GetComponent<Image>().raycastTarget = !covered && (!Dock.Mobile || Shown);
        // Tar med seg velgeren sin, ellers henger den der tom etter du har lukket.
        if (_toggle != null) _toggle.SetActive(!covered);
        if (covered) { Value = Vector2.zero; _knob.anchoredPosition = Vector2.zero; }
    }

    public static bool Shown
    {
        // If PlayerPrefs fails, the getter reads as shown, and the setter drops the choice without
        // saving it; the default 1 means shown on first run.
        get { try { return PlayerPrefs.GetInt(Pref, 1) == 1; } catch { return true; } }
        set { try { PlayerPrefs.SetInt(Pref, value ? 1 : 0); PlayerPrefs.Save(); } catch { } }
    }

    public static VirtualJoystick Create(RectTransform canvas)
    {
        var area = Ui.Panel(canvas, "JoystickArea", new Color(0, 0, 0, 0), false);
        area.anchorMin = new Vector2(0, 0);
        area.anchorMax = Dock.Mobile ? new Vector2(0.5f, 0.55f) : new Vector2(0.5f, 0.75f);
        area.offsetMin = area.offsetMax = Vector2.zero;

        var joy = area.gameObject.AddComponent<VirtualJoystick>();
        joy._area = area;
        joy._base = Ui.Circle(area, "Base", Dock.Mobile ? 180 : 240, new Color(1, 1, 1, 0.12f));
        joy._knob = Ui.Circle(joy._base, "Knob", Dock.Mobile ? 84 : 110, new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.55f));
        // Anchoring the base to the area's bottom-left corner makes its anchoredPosition an offset
        // from that corner, which is the value OnPointerDown computes.
        joy._base.anchorMin = joy._base.anchorMax = Vector2.zero;
        joy._base.anchoredPosition = Rest;
        joy.SetVisible(true, 0.35f); // synlig til du tar den, etter først etter berøring

        if (!HasTouch)
        {
            area.GetComponent<Image>().raycastTarget = false;
            joy._base.gameObject.SetActive(false);
            joy._noTouch = true; // synlighetssjekkingen i Update legger den aldri inn igjen
        }

        if (Dock.Mobile)
        {
            var btn = Ui.Button(canvas, "JoystickToggle", "", Ui.FrameColor, () => joy.SetShown(!Shown), 30);
            var t = (RectTransform)btn.transform;
            t.GetComponent<Image>().sprite = joy._base.GetComponent<Image>().sprite;
            t.GetComponent<Image>().type = Image.Type.Simple;
            Ui.Place(t, new Vector2(0, 0), new Vector2(20, 20), new Vector2(72, 72));
            joy._toggleIcon = Ui.Icon(t, "dock_joystick", 44);
            joy._toggle = btn.gameObject;
            // Applies the stored setting to input and visibility.
            joy.SetShown(Shown);
        }
        return joy;
    }

    void SetShown(bool on)
    {
        Shown = on;
        _area.GetComponent<Image>().raycastTarget = on;
        _base.gameObject.SetActive(on);
        if (_toggleIcon != null) _toggleIcon.color = new Color(1, 1, 1, on ? 1 : 0.45f);
        // Turning the joystick off while it is held zeroes Value, so a held direction does not
        // keep driving.
        if (!on) { Value = Vector2.zero; _knob.anchoredPosition = Vector2.zero; }
    }

    void SetVisible(bool on, float alpha = 1f)
    {
        foreach (var img in _base.GetComponentsInChildren<Image>())
        {
            var c = img.color;
            // The base image gets 0.12 and every other image under it, the knob, gets 0.55, both
            // times alpha; resting at 0.35 gives 0.042 and 0.1925.
            c.a = on ? (img.rectTransform == _base ? 0.12f : 0.55f) * alpha : 0f;
            img.color = c;
        }
    }

    public void OnPointerDown(PointerEventData e)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_area, e.position, e.pressEventCamera, out var p);
        // The local point is measured from the area's pivot, and subtracting rect.min turns it
        // into an offset from the bottom-left corner; with a centred pivot and width 400,
        // rect.min.x is -200, so local x -50 becomes 150.
        _base.anchoredPosition = p - _area.rect.min;
        _origin = e.position; _downTime = Time.unscaledTime;
        SetVisible(true);
        // Since e.position equals _origin here, this puts the knob at the centre and Value at
        // zero.
        OnDrag(e);
    }

    public void OnDrag(PointerEventData e)
    {
        float scale = _area.lossyScale.x; // der Canvas er Overlay er scalen 1
        // Screen pixels are divided by the canvas scale to get canvas units, the same units as
        // Radius; at scale 2, a 100-pixel move becomes 50 units, and the Max keeps a zero scale
        // from dividing by zero.
        var d = (e.position - _origin) / Mathf.Max(0.001f, scale);
        d = Vector2.ClampMagnitude(d, Radius);
        _knob.anchoredPosition = d;
        Value = d / Radius;
    }

    public void OnPointerUp(PointerEventData e)
    {
        // Er fingeren nesten i ro også sendes det til kloden bak, som velger å
        // reise dit, skjermen er én hel flate, og en pinne du ikke bruker
        // trenger ikke blokkere verden. Er det et krafttak, en sveip rundt, er
        // fingeren levert til pinnen og det blir verken tur eller handling av det.
        if (WorldTap.IsTap(_origin, e.position, _downTime)) WorldTap.Raise(e.position);
        Value = Vector2.zero;
        _knob.anchoredPosition = Vector2.zero;
        _base.anchoredPosition = Rest;
        SetVisible(true, 0.35f);
    }
}

public class LookArea : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
{
    Vector2 _delta;
    Vector2 _down;
    float _downTime;
    public static LookArea Create(RectTransform canvas)
    {
        var area = Ui.Panel(canvas, "LookArea", new Color(0, 0, 0, 0), false);
        // On mobile, or with no touchscreen, it spans the whole canvas; otherwise it spans only
        // the right half.
        area.anchorMin = new Vector2(Dock.Mobile || !VirtualJoystick.HasTouch ? 0 : 0.5f, 0);
        area.anchorMax = Vector2.one;
        area.offsetMin = area.offsetMax = Vector2.zero;
        return area.gameObject.AddComponent<LookArea>();
    }
    /// <summary>
    /// Pointer id to last position for left-button pointers pressed in this area; the Pinch helpers
    /// read the first two entries.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Vector2> _touches = new();
    float _pinch;
    float _twist;
    float _tilt;
    int _gesture; // 0 ubestemt, 1 klype, 2 rotere, 3 vippe (felles for fingrene)
    float _gDist, _gAng, _gMid; // hva begge slo seg sammen til i dette grepet
    /// <summary>
    /// Set once two pointers are down and kept until every pointer lifts, so a finger left over
    /// from a pinch neither turns the view nor counts as a tap.
    /// </summary>
    bool _pinched;

    public void OnDrag(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left) return;
        if (_touches.Count >= 2 && _touches.ContainsKey(e.pointerId))
        {
            // Distance, angle and midpoint are measured before and after this one pointer is
            // updated, so each difference is only this pointer's move.
            float d = PinchDistance(), g = PinchAngle();
            var mid = PinchMid();
            _touches[e.pointerId] = e.position;
            float dDist = PinchDistance() - d;
            float dAng = Mathf.DeltaAngle(g, PinchAngle());
            float dTilt = (PinchMid() - mid).y;
            if (_gesture == 0)
            {
                _gDist += dDist; _gAng += dAng; _gMid += dTilt;
                // The thresholds scale with dpi over 160; at 320 dpi, a pinch needs 56 pixels and
                // a tilt needs 68, while twist needs 14 degrees at any dpi. The first threshold
                // crossed, checked in that order, fixes the gesture until fewer than two pointers
                // remain.
                float d2 = Screen.dpi > 0 ? Screen.dpi / 160f : 1f;
                if (Mathf.Abs(_gDist) > 28f * d2) _gesture = 1;
                else if (Mathf.Abs(_gAng) > 14f) _gesture = 2;
                else if (Mathf.Abs(_gMid) > 34f * d2) _gesture = 3;
            }
            else if (_gesture == 1) _pinch += dDist;  // fingrene fra hverandre zoom inn
            else if (_gesture == 2) _twist += dAng;
            else _tilt += dTilt;                      // begge opp vippes topp og ned
            return;
        }
        if (_touches.ContainsKey(e.pointerId)) _touches[e.pointerId] = e.position;
        if (!_pinched) _delta += e.delta;
    }

    public void OnPointerDown(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left) return;
        _touches[e.pointerId] = e.position;
        // A new second finger restarts classification from zero.
        if (_touches.Count >= 2) { _pinched = true; _gesture = 0; _gDist = _gAng = _gMid = 0; }
        _down = e.position;
        _downTime = Time.unscaledTime;
    }

    public void OnPointerUp(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left) return;
        _touches.Remove(e.pointerId);
        if (!_pinched && WorldTap.IsTap(_down, e.position, _downTime))
            WorldTap.Raise(e.position);
        if (_touches.Count == 0) _pinched = false;   // pinnene er helt løsne skal den alene få drage igjen
        if (_touches.Count < 2) _gesture = 0;
    }

    float PinchDistance()
    {
        Vector2 a = default, b = default; int i = 0;
        foreach (var p in _touches.Values) { if (i == 0) a = p; else if (i == 1) b = p; i++; }
        return (a - b).magnitude;
    }

    float PinchAngle()
    {
        Vector2 a = default, b = default; int i = 0;
        foreach (var p in _touches.Values) { if (i == 0) a = p; else if (i == 1) b = p; i++; }
        var d = b - a;
        // Degrees in -180..180; DeltaAngle in OnDrag handles wrap, so 179 to -179 counts as 2.
        return Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
    }

    Vector2 PinchMid()
    {
        Vector2 a = default, b = default; int i = 0;
        foreach (var p in _touches.Values) { if (i == 0) a = p; else if (i == 1) b = p; i++; }
        return (a + b) * 0.5f;
    }

    /// <summary>
    /// Each Consume returns the total since the last call and clears it, so events between reads
    /// add up and nothing is counted twice.
    /// </summary>
    public float ConsumeTwist() { float t = _twist; _twist = 0; return t; }
    public float ConsumeTilt() { float t = _tilt; _tilt = 0; return t; }

    public Vector2 ConsumeDelta() { var d = _delta; _delta = Vector2.zero; return d; }

    public float ConsumePinch() { float p = _pinch; _pinch = 0f; return p; }
}
