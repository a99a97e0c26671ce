/*
 * Turns gamepad, keyboard and remote-control input into either UI focus navigation or movement
 * values, without a mouse. Each frame Update reads and sums all pads and keyboards, merges remote
 * messages queued by OnRemote, and then uses FindScope to decide whether a modal panel is open.
 * When one is, the code picks a focus target from the visible selectables, moves it by direction,
 * and submits or closes; otherwise it writes Move, Steer, Look, Zoom and Sprint on Tv. Remote
 * flags set between frames are consumed and cleared by the next Update, and UGUI's own navigation
 * events are switched off every frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;

// Gamepad, fjärrkontroll och piltangenter för tv-läget – allt utan mus.
//
// När en dialog är öppen navigeras den: fokus sätts på knappar, reglage och fält.
// När inget är öppet styr dpad / pilarna spelfiguren och fokus skapas först när en
// dialog öppnas.
public class TvNav : MonoBehaviour
{
    public static TvNav Instance { get; private set; }
    /// <summary>
    /// Starts at -1 so that the first LogDevices call always logs, even when no devices are
    /// present.
    /// </summary>
    int _deviceCount = -1;
    /// <summary>
    /// The first three hold the time of the last accepted press for Once, one per logical button;
    /// _padDirAt is when the pad's dpad or stick last passed 0.5.
    /// </summary>
    float _tSouth = -1, _tBack = -1, _tMenu = -1, _padDirAt = -1;

    // Testkommandon, hämtade ur temporaryCachePath/tvremote.txt.
    // Varje rad är ett OnRemote-meddelande; "wait|<sek>" pausar mellan rader.
    readonly Queue<string> _cmds = new Queue<string>();

    /// <summary>
    /// Logs the device list only when the device count changes, so a device swapped for another of
    /// the same count goes unlogged.
    /// </summary>
    void LogDevices()
    {
        if (InputSystem.devices.Count == _deviceCount) return;
        _deviceCount = InputSystem.devices.Count;
        var names = new List<string>();
        foreach (var d in InputSystem.devices) names.Add($"{d.layout} \"{d.displayName}\"");
        Debug.Log("[Tv] enheter: " + string.Join(", ", names));
    }

    float _cmdPoll, _cmdWait;
    void PollCommands()
    {
        // Test commands are read only in debug builds.
        if (!Debug.isDebugBuild) return;
        if (Time.unscaledTime >= _cmdPoll)
        {
            // The file is checked at most every 0.5 s of unscaled time, and it is deleted after
            // reading so that each batch is queued only once.
            _cmdPoll = Time.unscaledTime + 0.5f;
            try
            {
                var path = System.IO.Path.Combine(Application.temporaryCachePath, "tvremote.txt");
                if (System.IO.File.Exists(path))
                {
                    foreach (var l in System.IO.File.ReadAllLines(path))
                        if (l.Trim().Length > 0) _cmds.Enqueue(l.Trim());
                    System.IO.File.Delete(path);
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[Tv] testkommandon: " + e.Message); }
        }
        // Lines run back to back until one sets a wait; a "wait|2" line stops the loop for 2 s,
        // while a wait line whose number fails to parse goes to OnRemote like any other line.
        while (_cmds.Count > 0 && Time.unscaledTime >= _cmdWait)
        {
            var line = _cmds.Dequeue();
            if (line.StartsWith("wait|") &&
                float.TryParse(line.Substring(5), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float sec))
            {
                _cmdWait = Time.unscaledTime + sec;
                return;
            }
            OnRemote(line);
            // Navigering tar en bildruta – vänta innan nästa rad.
            if (!line.StartsWith("pan")) { _cmdWait = Time.unscaledTime + 0.3f; return; }
        }
    }

    // Meddelanden från fjärrkontrollen: knappar, riktningar och "pan|x|y".
    public void OnRemote(string msg)
    {
        // Only sets flags and a direction; the effect comes from the next Update, which reads and
        // then clears them, so two directions arriving before that frame leave just the last.
        switch (msg)
        {
            case "select": _rSelect = true; break;
            case "menu": _rMenu = true; break;
            case "play": _rPlay = true; break;
            case "up": _rDir = Vector2Int.up; break;
            case "down": _rDir = Vector2Int.down; break;
            case "left": _rDir = Vector2Int.left; break;
            case "right": _rDir = Vector2Int.right; break;
            default:
                // Analogen från en inkopplad handkontroll: sticken.
                var q = msg.Split('|');
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // "pan|0.5|-1" sets _pan to (0.5, -1), parsed with the invariant culture so a
                // decimal point works in any locale; the value persists until another pan line
                // arrives.
                if (q.Length == 3 && q[0] == "pan" &&
                    float.TryParse(q[1], System.Globalization.NumberStyles.Float, inv, out float px) &&
                    float.TryParse(q[2], System.Globalization.NumberStyles.Float, inv, out float py))
                    _pan = new Vector2(px, py);
                break;
        }
        // Pan messages are left out of the log because they can come in rapid bursts.
        if (msg != null && !msg.StartsWith("pan")) Debug.Log("[Tv] fjärrkontroll: " + msg);
    }

    Vector2 _pan;

    /// <summary>
    /// Returns true for a press that comes more than 0.2 s after the previous one; a press inside
    /// that window is dropped and also restarts the window, so fast repeated presses keep being
    /// ignored.
    /// </summary>
    static bool Once(ref float last, bool pressed)
    {
        if (!pressed) return false;
        // Tryck som kommer inom 0,2 s från det förra räknas inte.
        if (Time.unscaledTime - last < 0.2f) { last = Time.unscaledTime; return false; }
        last = Time.unscaledTime;
        return true;
    }
    bool _rSelect, _rMenu, _rPlay;
    Vector2Int _rDir = Vector2Int.zero;

    /// <summary>
    /// Does nothing unless Tv.Active is set, and keeps a single instance that survives scene loads.
    /// </summary>
    public static void Create()
    {
        if (!Tv.Active || Instance != null) return;
        var go = new GameObject("TvNav");
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<TvNav>();
    }

    /// <summary>
    /// _focusScale holds the focused object's original scale so SetFocus can put it back; _ring is
    /// the outline added to mark the focus.
    /// </summary>
    UnityEngine.UI.Selectable _focus;
    UnityEngine.UI.Outline _ring;
    Vector3 _focusScale;
    bool _hudMode;
    float _repeatAt;
    Vector2Int _heldDir;
    Transform _scope;
    bool _keyNavScope;

    void Start()
    {
        // Caps the frame rate at 60.
        Application.targetFrameRate = 60;
        InputSystem.onAnyButtonPress.Call(c => Debug.Log("[Tv] knapp: " + c.path));
    }

    struct Pad
    {
        public Vector2 stick, dpad, look;
        public float zoom;
        public bool south, east, north, west, start, select, stickPress;
        public bool escape;
    }

    // Dödzon: små utslag räknas som noll, resten skalas om till 0–1.
    static float Dz(float v, float dz = 0.2f) =>
        Mathf.Abs(v) < dz ? 0 : Mathf.Sign(v) * Mathf.InverseLerp(dz, 1, Mathf.Abs(v));
    /// <summary>
    /// A vector below the dead zone becomes zero; otherwise its direction is kept and its length
    /// rescaled, e.g. a magnitude of 0.6 with dz 0.2 gives InverseLerp(0.2, 1, 0.6) = 0.5.
    /// </summary>
    static Vector2 Dz(Vector2 v, float dz = 0.2f) =>
        v.magnitude < dz ? Vector2.zero : v.normalized * Mathf.InverseLerp(dz, 1, Mathf.Min(1, v.magnitude));

    Pad Read()
    {
        var r = new Pad();

        // Values from every connected pad are added together and the buttons ORed, so any pad can
        // drive the game; the sums are clamped at the end.
        foreach (var pad in Gamepad.all)
        {
            r.stick += pad.leftStick.ReadValue();
            r.dpad += pad.dpad.ReadValue();
            r.look += pad.rightStick.ReadValue();
            r.zoom += pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue()
                      + (pad.rightShoulder.isPressed ? 1 : 0) - (pad.leftShoulder.isPressed ? 1 : 0);
            r.south |= pad.buttonSouth.wasPressedThisFrame;
            r.east |= pad.buttonEast.wasPressedThisFrame;
            r.north |= pad.buttonNorth.wasPressedThisFrame;
            r.west |= pad.buttonWest.wasPressedThisFrame;
            r.start |= pad.startButton.wasPressedThisFrame;
            r.select |= pad.selectButton.wasPressedThisFrame;
            // Unlike the other buttons this is held state, not a press this frame.
            r.stickPress |= pad.leftStickButton.isPressed;
        }

        foreach (var dev in InputSystem.devices)
        {
            var k = dev as Keyboard;
            if (k == null || !k.enabled) continue;

            var arrows = Vector2.zero;
            if (k.upArrowKey.isPressed) arrows.y += 1;
            if (k.downArrowKey.isPressed) arrows.y -= 1;
            if (k.rightArrowKey.isPressed) arrows.x += 1;
            if (k.leftArrowKey.isPressed) arrows.x -= 1;
            r.dpad += arrows;

            // Catches a tap that went down and up between two frames, which isPressed misses; it
            // is passed on as a one-step remote direction.
            if (arrows == Vector2.zero)
            {
                if (k.upArrowKey.wasPressedThisFrame) _rDir = Vector2Int.up;
                else if (k.downArrowKey.wasPressedThisFrame) _rDir = Vector2Int.down;
                else if (k.rightArrowKey.wasPressedThisFrame) _rDir = Vector2Int.right;
                else if (k.leftArrowKey.wasPressedThisFrame) _rDir = Vector2Int.left;
            }

            // Space counts as select only while navigating, and Backspace counts as back only when
            // KeyNav is not typing.
            r.south |= k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame
                       || (Tv.Navigating && k.spaceKey.wasPressedThisFrame);
            r.east |= k.escapeKey.wasPressedThisFrame
                      || (k.backspaceKey.wasPressedThisFrame && !KeyNav.Typing);
            r.escape |= k.escapeKey.wasPressedThisFrame;
            r.west |= k.tabKey.wasPressedThisFrame;
        }

        // Clamping keeps the sum of several pads, or of a diagonal arrow pair, no longer than 1.
        r.stick = Vector2.ClampMagnitude(r.stick, 1);
        r.dpad = Vector2.ClampMagnitude(r.dpad, 1);
        r.look = Vector2.ClampMagnitude(r.look, 1);
        r.zoom = Mathf.Clamp(r.zoom, -1, 1);
        return r;
    }

    void Update()
    {
        LogDevices();
        PollCommands();

        var pad = Read();

        // Handkontrollen tar fjärrkontrollens plats: är den i bruk fortsätts
        // navigeringen därifrån, men rörs den inte väljer fjärrens knappar.
        if (pad.dpad.magnitude > 0.5f || pad.stick.magnitude > 0.5f)
            _padDirAt = Time.unscaledTime;

        // The pad's start button means back while navigating and menu otherwise.
        bool South = Once(ref _tSouth, pad.south || _rSelect);
        bool Back = Once(ref _tBack, pad.east || (pad.start && Tv.Navigating) || _rMenu);
        bool Menu = Once(ref _tMenu, pad.north || pad.west || (pad.start && !Tv.Navigating) || _rPlay);

        // A remote direction is ignored until the pad's dpad or stick has been idle for 0.3 s, so
        // both sources do not step at once.
        var Dir = Time.unscaledTime - _padDirAt > 0.3f ? _rDir : Vector2Int.zero;
        // Remote flags last exactly one frame.
        _rSelect = _rMenu = _rPlay = false;
        _rDir = Vector2Int.zero;

        if (South) Tv.Pressed?.Invoke("select");
        if (Back) Tv.Pressed?.Invoke("back");
        if (Menu) Tv.Pressed?.Invoke("menu");
        if (Dir != Vector2Int.zero || pad.dpad.magnitude > 0.5f) Tv.Pressed?.Invoke("dir");

        // menu is true for any modal scope, and also for the HUD mode entered from play.
        var scope = FindScope(out var close, out bool modal);
        bool menu = modal || _hudMode;
        if (!menu) _hudMode = false;

        if (menu)
        {
            _scope = scope;
            Tv.Look = Tv.Steer = Tv.Move = Vector2.zero;
            Tv.Zoom = 0;
            Tv.Sprint = false;

            var list = Candidates(scope);
            // Focus is reset whenever the focused object has left the candidate list, e.g. after a
            // panel closes.
            if (_focus == null || !list.Contains(_focus)) SetFocus(Default(list, close));

            // Held dpad, stick and pan directions go through the repeat timing, while a remote
            // direction steps exactly once.
            Navigate(list, pad.dpad + pad.stick + _pan);
            if (Dir != Vector2Int.zero) Step(list, Dir);

            if (South && _focus != null) Submit(_focus);
            else if (Back)
            {
                // Back is tried in order: leave HUD mode, then KeyNav's escape, then click the
                // scope's close button; focus is cleared first so the outline and scale are
                // restored before the panel changes.
                if (_hudMode && !modal) { _hudMode = false; SetFocus(null); }
                else if (_keyNavScope && KeyNav.Escape != null) { SetFocus(null); KeyNav.Escape(); }
                else if (close != null && close.gameObject.activeInHierarchy) { SetFocus(null); close.onClick.Invoke(); }
            }
            else if (Menu && _hudMode && !modal) { _hudMode = false; SetFocus(null); }
        }
        else
        {
            SetFocus(null);
            Tv.Move = Dz(pad.stick, 0.2f);
            if (Dir != Vector2Int.zero)
            {
                // A remote direction in play is held as steering for 0.6 s when vertical and 0.35
                // s when horizontal.
                _nudge = Dir;
                _nudgeUntil = Time.unscaledTime + (Dir.y != 0 ? 0.6f : 0.35f);
            }
            var dir = Vector2.ClampMagnitude(pad.dpad + _pan + (Time.unscaledTime < _nudgeUntil ? _nudge : Vector2.zero), 1);
            // Each axis gets its own 0.15 dead zone, so a small diagonal drift does not steer
            // sideways.
            Tv.Steer = new Vector2(Dz(dir.x, 0.15f), Dz(dir.y, 0.15f));
            Tv.Look = Dz(pad.look, 0.2f);
            Tv.Zoom = Dz(pad.zoom, 0.1f);
            Tv.Sprint = pad.stickPress;

            // Valknappen trycker på spelets handlingsknapp; finns ingen öppnas menyläget.
            if (South)
            {
                // Reaches the action button through GameBootstrap's Hud; when it is missing,
                // inactive or not interactable, select enters HUD mode instead.
                var act = GameBootstrap.Instance != null && GameBootstrap.Instance.Hud != null
                    ? GameBootstrap.Instance.Hud.ActionButton : null;
                if (act != null && act.gameObject.activeInHierarchy && act.interactable) act.onClick.Invoke();
                else _hudMode = true;
            }
            else if (Menu) _hudMode = true;
        }

        // UGUI:s egen navigering stängs av – den sköts här.
        Tv.Navigating = menu || _hudMode;
        var now = EventSystem.current;
        // Set every frame because the event system can be replaced or reset.
        if (now != null && now.sendNavigationEvents) now.sendNavigationEvents = false;
    }

    // ── Scope ────────────────────────────────────────────────────────────────

    Transform FindScope(out UnityEngine.UI.Button close, out bool modal)
    {
        // The outputs are reset first so every early return leaves them defined.
        close = null;
        modal = false;
        _keyNavScope = false;

        Canvas top = null;
        // Picks the root canvas with the highest sortingOrder among those that are active and
        // contain an active selectable; on a tie the first one found wins.
        foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            if (c.isRootCanvas && c.isActiveAndEnabled && c.GetComponentInChildren<Selectable>(false) != null)
                if (top == null || c.sortingOrder > top.sortingOrder) top = c;
        if (top == null) return null;

        var game = GameBootstrap.Instance != null && GameBootstrap.Instance.Hud != null
            ? GameBootstrap.Instance.Hud.Canvas : null;
        var canvas = top.transform;
        // Any top canvas other than the game HUD canvas counts as modal.
        modal = game == null || top.transform != game;

        // En panel som KeyNav byggt de senaste bildrutorna är hela omfånget.
        if (KeyNav.Panel != null && KeyNav.Frame >= Time.frameCount - 2 &&
            KeyNav.Panel.gameObject.activeInHierarchy && KeyNav.Panel.IsChildOf(top.transform))
        {
            modal = true;
            _keyNavScope = true;
            canvas = KeyNav.Panel;
            close = FindClose(canvas);
            return canvas;
        }
        // Takes the last visible, interactable button named CloseX in hierarchy order, and its
        // parent panel becomes the scope.
        UnityEngine.UI.Button bestClose = null;
        foreach (var b in top.GetComponentsInChildren<UnityEngine.UI.Button>(false))
            if (b.name == "CloseX" && b.interactable && Visible(b)) bestClose = b;

        if (bestClose != null && bestClose.transform.parent != null)
        {
            modal = true;
            close = bestClose;
            canvas = bestClose.transform.parent;
        }

        return canvas;
    }

    /// <summary>
    /// Only a CloseX that is a direct child of the panel counts.
    /// </summary>
    static UnityEngine.UI.Button FindClose(Transform panel)
    {
        foreach (var b in panel.GetComponentsInChildren<UnityEngine.UI.Button>(false))
            if (b.name == "CloseX" && b.transform.parent == panel) return b;
        return null;
    }

    // Synlig om den går att välja, syns och ligger på skärmen.
    static bool Visible(Selectable s)
    {
        if (!s.IsInteractable() || !s.isActiveAndEnabled) return false;
        var g = s.targetGraphic;
        // A target graphic that is disabled or nearly transparent (inherited alpha under 0.05)
        // makes the selectable unfocusable.
        if (g != null && (!g.enabled || g.canvasRenderer.GetInheritedAlpha() < 0.05f)) return false;

        var corners = new Vector3[4];
        ((RectTransform)s.transform).GetWorldCorners(corners);
        // The world corners are compared with the screen rectangle, and anything 2 units or
        // smaller in either direction is rejected.
        var r = new Rect(corners[0], corners[2] - corners[0]);
        return r.width > 2 && r.height > 2 && r.Overlaps(new Rect(0, 0, Screen.width, Screen.height));
    }

    readonly List<Selectable> _list = new List<Selectable>();

    List<Selectable> Candidates(Transform scope)
    {
        // The same list instance is reused and refilled on every call, so a caller must not keep
        // it past the next call.
        _list.Clear();
        if (scope == null) return _list;
        foreach (var s in scope.GetComponentsInChildren<Selectable>(false))
        {
            // Rullningslister får inget fokus.
            if (s is Scrollbar) continue;
            if (Visible(s)) _list.Add(s);
        }
        return _list;
    }

    // Mitten av knappen i världskoordinater.
    static Vector2 Center(Selectable s)
    {
        var corners = new Vector3[4];
        ((RectTransform)s.transform).GetWorldCorners(corners);
        return (corners[0] + corners[2]) * 0.5f;
    }

    /// <summary>
    /// Picks the top-left item; vertical position weighs four times horizontal, e.g. centers (100,
    /// 500) and (300, 500) score -1900 and -1700, so the first wins.
    /// </summary>
    Selectable Default(List<Selectable> list, UnityEngine.UI.Button close)
    {
        Selectable best = null;
        float bestScore = float.MaxValue;
        foreach (var s in list)
        {
            // Stängknappen bara om det inte finns något annat att börja med.
            if (s == close && list.Count > 1) continue;
            var p = Center(s);
            var score = -p.y * 4 + p.x;   // uppe till vänster
            if (score < bestScore) { bestScore = score; best = s; }
        }
        return best;
    }

    // ── Rörelse och val ──────────────────────────────────────────────────────

    // Hållna pilar upprepas: första gången efter 0.4 s, därefter var 0.16 s.
    void Navigate(List<Selectable> list, Vector2 input)
    {
        Vector2Int dir = Vector2Int.zero;
        if (input.magnitude > 0.5f)
        {
            // The dominant axis wins, so a diagonal input moves in one direction only.
            dir = Mathf.Abs(input.x) > Mathf.Abs(input.y)
                ? new Vector2Int((int)Mathf.Sign(input.x), 0)
                : new Vector2Int(0, (int)Mathf.Sign(input.y));
        }

        // Releasing the input resets the held direction, so the next press steps at once.
        if (dir == Vector2Int.zero) { _heldDir = dir; return; }
        if (dir == _heldDir && Time.unscaledTime < _repeatAt) return;

        // The first step is immediate, the second comes after 0.4 s, and later steps every 0.16 s
        // while the same direction is held.
        _repeatAt = Time.unscaledTime + (dir == _heldDir ? 0.16f : 0.4f);
        _heldDir = dir;

        Step(list, dir);
    }

    void Step(List<Selectable> list, Vector2Int dir)
    {
        // With no current focus, a direction only sets the default item.
        if (_focus == null) { SetFocus(Default(list, null)); return; }

        var from = Center(_focus);
        var want = new Vector2(dir.x, dir.y);
        Selectable best = null;
        float bestScore = float.MaxValue;

        foreach (var s in list)
        {
            if (s == _focus) continue;
            var delta = Center(s) - from;
            var along = Vector2.Dot(delta, want);
            // Only items more than 4 units ahead in the wanted direction count.
            if (along <= 4) continue;
            var across = Mathf.Abs(delta.x * want.y - delta.y * want.x);
            // Going right from the focus, an item at (+100, 0) scores 100, while one at (+40, +30)
            // scores 40 + 75 = 115, so the straight-ahead item wins.
            var score = along + across * 2.5f;   // avvikelse i sidled väger tyngre
            if (score < bestScore) { bestScore = score; best = s; }
        }
        if (best != null) SetFocus(best);
    }

    void Submit(Selectable s)
    {
        var es = EventSystem.current;
        if (es == null) return;

        // An InputField is selected and activated for typing rather than sent a submit event.
        if (s is InputField input)
        {
            es.SetSelectedGameObject(input.gameObject);
            input.ActivateInputField();
            return;
        }
        ExecuteEvents.Execute(s.gameObject, new BaseEventData(es),
            ExecuteEvents.submitHandler);
    }

    void SetFocus(Selectable s)
    {
        // Re-focusing the same object is a no-op, so the scale is not enlarged twice.
        if (_focus == s) return;
        if (_focus != null)
        {
            // The previous item's original scale is restored and its outline removed before the
            // new one is marked.
            _focus.transform.localScale = _focusScale;
            if (_ring != null) Destroy(_ring);
        }
        _ring = null;
        _focus = s;
        if (s == null) return;

        _focusScale = s.transform.localScale;
        s.transform.localScale = _focusScale * 1.08f;

        // En markering i samma färg syns inte, och målytan kan redan vara ljus.
        var host = s.targetGraphic != null ? s.targetGraphic.gameObject : s.gameObject;
        var fill = s.targetGraphic != null ? s.targetGraphic.color : Color.white;
        // Weighted luminance decides the ring colour, e.g. a fill of (0.2, 0.4, 0.6) gives 0.06 +
        // 0.236 + 0.066 = 0.362, below 0.45, so the ring is white.
        var dark = 0.3f * fill.r + 0.59f * fill.g + 0.11f * fill.b < 0.45f;

        _ring = host.AddComponent<Outline>();
        _ring.effectColor = dark ? Color.white : Palette.Roslagen0;
        _ring.effectDistance = new Vector2(7, -7);
        _ring.useGraphicAlpha = false;
    }


    /// <summary>
    /// _nudge is the remote direction that is held as steering until _nudgeUntil.
    /// </summary>
    Vector2 _nudge; float _nudgeUntil;
}
