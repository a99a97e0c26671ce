/*
 * Runs a first-run panel of control hints on the HUD canvas, one row per page. Create attaches it
 * to the HUD and, if the per-platform PlayerPrefs flag is unset, schedules Open 2.5 seconds later.
 * Open picks the row set for the current platform, builds the panel on first use and resets to the
 * first row. Back and Next move _i and call Show to redraw. Done, reached through Skip or Next on
 * the last row, sets the flag and hides the panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

// The first-run wizard for controls. This steps one action at a time,
// in plain words like the rest of the app.
//
// Shown once per platform.
public class ControlWizard : MonoBehaviour
{
    public static ControlWizard Instance { get; private set; }

    Hud _hud;

    RectTransform _panel;
    Text _key, _what, _count;
    Button _back, _next;
    string[] _rows;
    int _i;

    static string Platform =>
        Tv.Active ? "tv" : (Dock.Mobile ? "touch" : "keys");
    /// <summary>
    /// The key includes the platform, so finishing the wizard with keys does not stop it appearing
    /// later on touch or TV.
    /// </summary>
    static string Pref => "hh_wizard_v1_" + Platform;

    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    // Show on first arrival, once.
    public static ControlWizard Create(Hud hud)
    {
        var w = hud.gameObject.AddComponent<ControlWizard>();
        w._hud = hud;
        Instance = w;
        // The -hhwizard argument opens it even when the flag is set or an AutoShot or DemoTour run
        // was requested.
        bool forced = Array.IndexOf(AutoShot.AllArgs(), "-hhwizard") >= 0;
        bool shown = false;
        // If reading the preference fails, shown stays false and the wizard is scheduled.
        try { shown = PlayerPrefs.GetInt(Pref, 0) == 1; } catch {}
        if (forced || (!shown && !AutoShot.Requested && !DemoTour.Requested))
            w.Invoke(nameof(Open), 2.5f);
        return w;
    }

    public void Open()
    {
        _rows = Tv.Active ? S.HelpRowsTv : (Dock.Mobile ? S.HelpRowsTouch : S.HelpRows);
        // With no rows nothing is built, so IsOpen stays false.
        if (_rows == null || _rows.Length == 0) return;
        // The panel is built once and reused, so each later Open only restarts at the first row.
        if (_panel == null) Build();
        _i = 0;
        Show();
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
    }

    void Build()
    {
        var canvas = _hud.Canvas;
        // On mobile with an 800-wide canvas the card is min(760, 800 - 80) = 720 wide.
        float w = Mathf.Min(Dock.Mobile ? 760f : 860f,
                            canvas.rect.width - (Dock.Mobile ? 80f : 48f));
        _panel = Ui.Framed(canvas, "ControlWizard");
        Ui.Place(_panel, new Vector2(0.5f, 0.5f),
                 new Vector2(0, Dock.Mobile ? -40f : 0f), new Vector2(w, 560));
        var title = Ui.Label(_panel, "Title",
            Tv.Active || Dock.Mobile ? S.HelpTitleTouch : S.HelpTitle,
            40, Palette.Roslagen0, TextAnchor.UpperCenter);
        Ui.Title(title);
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -26), new Vector2(w - 60, 60));
        _count = Ui.Label(_panel, "Count", "", 28, Ui.Muted, TextAnchor.UpperCenter);
        Ui.Place(_count.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -88), new Vector2(w - 60, 40));
        _key = Ui.Label(_panel, "Key", "", 56, Ui.Teal, TextAnchor.MiddleCenter);
        Ui.Title(_key);
        Ui.Place(_key.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -140), new Vector2(w - 60, 130));
        _what = Ui.Label(_panel, "What", "", 38, Ui.Ink, TextAnchor.UpperCenter);
        Ui.Place(_what.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -280), new Vector2(w - 80, 130));
        // Each row is short, but a long word must not push past the card.
        foreach (var t in new[] { _key, _what })
        {
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 20;
            t.resizeTextMaxSize = t.fontSize;
            t.verticalOverflow = VerticalWrapMode.Truncate;
        }

        // Each of the three buttons gets a third of the width left after 30 at each edge and two
        // gaps of 15; for w = 860 that is 256.67.
        float bw = (w - 90) / 3;
        _back = Ui.Button(_panel, "Back", GeoLang.T("Backwards", "Tillbaka"),
                          Ui.FrameColor, () => { if (_i > 0) { _i--; Show(); } }, 30,
                          Ui.Paper, outline: false);
        Ui.Place((RectTransform)_back.transform, new Vector2(0, 0), new Vector2(30, 30), new Vector2(bw, 84));
        var skip = Ui.Button(_panel, "Skip", GeoLang.T("Skip", "Hoppa över"),
                             Ui.Paper, Done, 30, Ui.Ink, outline: true);
        Ui.Place((RectTransform)skip.transform, new Vector2(0.5f, 0f), new Vector2(0, 30), new Vector2(bw, 84));
        _next = Ui.Button(_panel, "Next", GeoLang.T("Next", "Nästa"),
                          Ui.Teal, () => { if (_i < _rows.Length - 1) { _i++; Show(); } else Done(); },
                          30, Ui.Paper, outline: false);
        Ui.Place((RectTransform)_next.transform, new Vector2(1, 0), new Vector2(-30, 30), new Vector2(bw, 84));
        foreach (var b in new[] { _back, skip, _next }) Ui.Fit(b, 20);
    }

    void Show()
    {
        // A row reads as key|description; a row with no '|' shows an empty description, and line
        // breaks in the description become spaces.
        var parts = _rows[_i].Split('|');
        _key.text = parts[0];
        _what.text = parts.Length > 1 ? parts[1].Replace("\n", " ") : "";
        _count.text = (_i + 1) + " / " + _rows.Length;
        _back.interactable = _i > 0;
        // On the last row the label becomes Close, matching the Next handler, which calls Done
        // there.
        Ui.SetText(_next, _i < _rows.Length - 1 ? GeoLang.T("Next", "Nästa") : GeoLang.T("Close", "Stäng"));
    }

    void Done()
    {
        // If saving fails the panel still hides, but the wizard can appear again on the next run.
        try { PlayerPrefs.SetInt(Pref, 1); PlayerPrefs.Save(); } catch {}
        if (_panel != null) _panel.gameObject.SetActive(false);
    }
}
