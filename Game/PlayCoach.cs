/*
 * Shows a one-step-at-a-time tutorial card for the current control scheme. Create decides whether
 * to run at all and Build fills the step list and lays out the hidden card. Update waits for the
 * start delay and a free screen, then calls Next. Next records baselines (player position, camera
 * yaw, distance) that the step predicates compare against, and shows the next ask. After the last
 * step it stores a per-scheme flag and destroys itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Corner coach for beginner players.
///
/// PlayCoach watches the actual world and asks one thing at a time: now walk, now turn,
/// now zoom, now open a thing. The next ask appears only when the last one happened or
/// after a while. Once every step has been shown the coach switches itself off and
/// remembers that for this control scheme. Capture and demo runs never see it unless
/// -hhcoach is given.</summary>
public class PlayCoach : MonoBehaviour
{
    /// <summary>
    /// One ask: the control to use, what it does, and a predicate that Update polls each frame.
    /// </summary>
    struct Step
    {
        public string Key;
        public string What;
        public Func<bool> Done;
    }

    readonly List<Step> _steps = new List<Step>();
    /// <summary>
    /// A value of -1 means no ask has been shown yet. OnPressed ignores remote presses until then.
    /// </summary>
    int _i = -1;
    Hud _hud;
    Transform _player;
    RectTransform _card;
    Text _key, _what, _count;
    // An ask leaves on its own after this long
    const float StepTimeout = 40f;
    float _stepAt, _startAt;
    /// <summary>
    /// These baselines are refreshed in Next, so each predicate measures change since its own ask
    /// appeared.
    /// </summary>
    Vector3 _p0; float _yaw0, _dist0;
    HelpPanel _help;
    /// <summary>
    /// This is cleared in Next, so a press made during one ask can't complete the following one.
    /// </summary>
    readonly HashSet<string> _pressed = new HashSet<string>();
    public static void Create(Hud hud, Transform player)
    {
        // The -hhcoach flag overrides both the capture/demo skip and the already-finished flag.
        bool on = Array.IndexOf(AutoShot.AllArgs(), "-hhcoach") >= 0;
        if (!on && (AutoShot.Requested || DemoTour.Requested)) return;
        // If PlayerPrefs throws, the coach simply runs.
        try { if (!on && UnityEngine.PlayerPrefs.GetInt(PrefKey, 0) == 1) return; } catch { }
        var g = new GameObject("PlayCoach").AddComponent<PlayCoach>();
        g._hud = hud; g._player = player; g._startAt = Time.time + 4f; g.Build();
    }

    // Which control scheme this screen uses
    static string Platform => Tv.Active ? "tv" : Dock.Mobile ? "touch" : "keys";
    /// <summary>
    /// The key is per control scheme, so finishing on keys still shows the coach on touch or TV.
    /// </summary>
    static string PrefKey => "hh_coach_v1_" + Platform;
    static string T(string k, string def) => GeoLang.T("HH_" + k, def);

    void Build()
    {
        var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
        // Flat drops height, so only horizontal travel counts. For example, 3 m sideways and 4 m
        // forward is 5 m, which is not yet more than 5.
        Func<bool> walked = () => _player != null && Flat(_player.position - _p0) > 5f;
        // DeltaAngle handles wrap-around. A baseline of 350 and a yaw of 20 give 30, not 330, so
        // the step isn't done yet.
        Func<bool> turned = () => cam != null && Mathf.Abs(Mathf.DeltaAngle(cam.Yaw, _yaw0)) > 35f;
        Func<bool> zoomed = () => cam != null && Mathf.Abs(cam.Distance - _dist0) > 2.5f;
        Func<bool> opened = () => ObjectScene.IsOpen || (_hud != null && _hud.CardOpen);

        if (Tv.Active)
        {
            Add(T("TvWalk", "Touchyta / spak"), T("TvWalkDo", "Gå – åt sidan vrider"), walked);
            Add(T("TvMenu", "Play/Paus / Y"), T("TvMenuDo", "Spelets knappar"), () => _pressed.Contains("menu"));
            Add(T("TvArrows", "Pilarna / styrkorset"), T("TvArrowsDo", "Flytta markeringen"), () => _pressed.Contains("dir"));
            Add(T("TvBack", "Menu / B"), T("TvBackDo", "Tillbaka – stänger rutan"), () => _pressed.Contains("back"));
            // Opening something also satisfies the select ask.
            Add(T("TvSelect", "Klick / A"), T("TvSelectDo", "Platsens knapp (Erövra …)"), () => _pressed.Contains("select") || opened());
            Tv.Pressed += OnPressed;
        }
        else if (Dock.Mobile)
        {
            Add(T("TouchWalkTap", "Tryck på marken"), T("TouchWalkTapDo", "Gå dit (långt bort = springa)"), walked);
            Add(T("TouchDragAny", "Dra med ett finger"), T("TouchDragDo", "Vrida och luta kameran"), turned);
            Add(T("TouchPinch", "Två fingrar"), T("TouchPinchDo", "Nyp för att zooma"), zoomed);
            Add(T("TouchObjectTap", "Tryck på ett föremål"), T("TouchObjectTapDo", "Gå dit och öppna det"), opened);
        }
        else
        {
            Add(T("KeysWalk", "W A S D / pilar"), T("KeysWalkDo", "Gå"), walked);
            Add(T("KeysMouse", "Höger musknapp"), T("KeysMouseDo", "Dra för att vrida och luta"), turned);
            Add(T("KeysScroll", "Scrollhjul"), T("KeysScrollDo", "Zooma"), zoomed);
            Add(T("KeysClick", "Klicka"), T("KeysClickDo", "Öppna föremål och spelare"), opened);
        }

        var parent = _hud.Canvas;
        float wide = Dock.Mobile ? 720 : 860;
        // Clamps the card to the canvas minus side margins. For example, an 800-wide canvas with
        // keys gives min(860, 800 − 48) = 752.
        float width = Mathf.Min(wide, parent.rect.width - 2f * (Dock.Mobile ? 40 : 24));
        _card = Ui.Framed(parent, "PlayCoach");
        Ui.Place(_card, new Vector2(0.5f, 0), new Vector2(0, Dock.Mobile ? 300 : Tv.Active ? 120 : 60), new Vector2(width, 170));
        // The card stops catching raycasts, so taps and clicks pass through it to the world.
        foreach (var g in _card.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;

        _count = Ui.Label(_card, "Count", "", 26, Ui.Muted, TextAnchor.UpperRight);
        Place(_count.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(24, -50), new Vector2(-24, -14));
        _key = Ui.Label(_card, "Key", "", 44, Ui.Teal, TextAnchor.MiddleLeft);
        Ui.Title(_key);
        Place(_key.rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(28, -92), new Vector2(-90, -24));
        _what = Ui.Label(_card, "What", "", 34, Ui.Ink, TextAnchor.UpperLeft);
        Place(_what.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(28, 16), new Vector2(-28, -94));
        foreach (var t in new[] { _key, _what, _count })
        {
            // Best fit may shrink text down to 20 but never above its set size.
            t.resizeTextForBestFit = true; t.resizeTextMinSize = 20; t.resizeTextMaxSize = t.fontSize;
            t.verticalOverflow = VerticalWrapMode.Truncate;
        }
        _card.gameObject.SetActive(false);
    }

    static void Place(RectTransform rt, Vector2 min, Vector2 max, Vector2 offMin, Vector2 offMax)
    {
        rt.anchorMin = min; rt.anchorMax = max; rt.offsetMin = offMin; rt.offsetMax = offMax;
    }

    static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
    void Add(string key, string what, Func<bool> done)
    {
        _steps.Add(new Step { Key = key, What = what, Done = done });
    }

    /// <summary>
    /// Presses count only once an ask is showing.
    /// </summary>
    void OnPressed(string b) { if (_i >= 0) _pressed.Add(b); }
    void OnDestroy() { Tv.Pressed -= OnPressed; }

    /// <summary>While anything is open or the places are still loading, the first ask
    /// waits here.</summary>
    bool Busy()
    {
        var gb = GameBootstrap.Instance;
        return gb == null || gb.Places == null || gb.Places.Loading || Underworld.Active || MuseumRoom.IsOpen
               || (_help != null && _help.IsOpen) || ControlWizard.Instance != null && ControlWizard.Instance.IsOpen;
    }

    void Update()
    {
        if (_card == null) return;
        if (_i < 0)
        {
            // HelpPanel is looked up lazily until one exists.
            if (_help == null) _help = FindFirstObjectByType<HelpPanel>();
            if (Time.time < _startAt || Busy()) return;
            Next();
            return;
        }
        // The ask hides in the museum room and on the Underworld stage
        bool stand = MuseumRoom.IsOpen || Underworld.Active;
        // The card is toggled only when its state differs. While hidden, predicates and the
        // timeout keep running.
        if (_card.gameObject.activeSelf == stand) _card.gameObject.SetActive(!stand);
        var s = _steps[_i];
        bool done = false;
        // A predicate that throws counts as not done.
        try { done = s.Done(); } catch { }
        // a step left undone this long gives way to the next
        if (done || Time.time - _stepAt > StepTimeout) Next();
    }

    void Next()
    {
        _i++;
        // The presses are cleared before the bounds check, so a finished coach also starts clean.
        _pressed.Clear();
        if (_i >= _steps.Count)
        {
            // The finished flag is saved before teardown. The card lives under the HUD canvas, not
            // under this object, so it must be destroyed separately.
            try { UnityEngine.PlayerPrefs.SetInt(PrefKey, 1); UnityEngine.PlayerPrefs.Save(); } catch { }
            Destroy(_card.gameObject); Destroy(gameObject); return;
        }
        var cam = GameBootstrap.Instance != null ? GameBootstrap.Instance.Cam : null;
        _p0 = _player != null ? _player.position : Vector3.zero;
        _yaw0 = cam != null ? cam.Yaw : 0; _dist0 = cam != null ? cam.Distance : 0;
        _stepAt = Time.time;
        _key.text = _steps[_i].Key;
        // Newlines become spaces, so the text wraps only by width.
        _what.text = _steps[_i].What.Replace("\n", " ");
        _count.text = (_i + 1) + " / " + _steps.Count;
        _card.gameObject.SetActive(true);
        // This draws the card above its sibling HUD elements.
        _card.SetAsLastSibling();
    }
}
