/*
 * Builds a help box of key and explanation rows, plus a tab button, on the HUD canvas, and
 * remembers whether the box is open in PlayerPrefs. Build picks the rows and titles for TV, touch
 * or desktop, stacks the rows at their measured heights, grows the panel to fit them, then
 * restores the saved state through Show. Show is where the user's choice changes visibility and
 * gets written to the preference. Update hides the panel while a questionnaire scene or the travel
 * map covers the screen. Once the screen is clear it reopens the panel, but only if the saved
 * preference is open.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// "How does it work?" – the buttons and keys of the screen.
/// Tooltips are useless on a tablet with a touch screen, so the answer is one tab away
/// and can be folded away. Collapsed by default on a phone.
/// </summary>
public class HelpPanel : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key: 1 for open, 0 for closed. The default is closed on touch devices and open
    /// elsewhere.
    /// </summary>
    const string Pref = "hh_help_open";
    RectTransform _panel;
    Button _tab;

    /// <summary>
    /// Touch is the same test as Dock.Mobile.
    /// </summary>
    static bool Touch => Dock.Mobile;
    public bool IsOpen => _panel && _panel.gameObject.activeSelf;
    /// <summary>
    /// Reads _panel, so it needs Build to have run.
    /// </summary>
    public void Toggle() => Show(!_panel.gameObject.activeSelf);

    public static HelpPanel Create(Hud hud) { var h = hud.gameObject.AddComponent<HelpPanel>(); h.Build(hud.Canvas); return h; }

    void Build(RectTransform root)
    {
        _tab = Ui.Button(root, "HelpTab", Touch ? S.HelpTabTouch : S.HelpTab, Ui.FrameColor, Toggle, 30);
        Ui.Place(_tab.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-24f, 550f), new Vector2(240f, 70f));
        _tab.gameObject.SetActive(false);

        _panel = Ui.Framed(root, "Help");
        // On mobile the height is 690+110 = 800 pixels below the dock's top inset, anchored top
        // right.
        if (Dock.Mobile)
            Ui.Place(_panel, new Vector2(1f, 1f), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(760f, (Touch ? 690 : 830) + 110));
        else
            Ui.Place(_panel, new Vector2(1f, 0f), new Vector2(-280f, 290f), new Vector2(760f, (Touch ? 520 : 830) + 110));
        // Closing the popup hides the panel through Show, so the closed state is saved, then
        // refreshes the dock.
        Ui.Popup(_panel, () => { Show(false); Dock.Instance?.Refresh(); });

        var title = Ui.Label(_panel, "Title", Tv.Active || Touch ? S.HelpTitleTouch : S.HelpTitle, 40, Palette.Roslagen0, TextAnchor.UpperCenter);
        title.fontStyle = FontStyle.Bold;
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -28f), new Vector2(680f, 60f));
        Ui.Divider(_panel, new Vector2(0.5f, 1f), new Vector2(0f, -96f), 600f);

        // Each row is a "key|explanation" string; a row with no '|' gets an empty explanation.
        var rows = Tv.Active ? S.HelpRowsTv : Touch ? S.HelpRowsTouch : S.HelpRows;
        float y = -120f;
        foreach (var r in rows)
        {
            var p = r.Split('|');
            int fs = Dock.Mobile ? 30 : 27;
            var k = Ui.Label(_panel, "K", p[0], fs, Palette.Primary, TextAnchor.UpperLeft);
            k.font = Ui.BoldFont; k.fontStyle = FontStyle.Normal;
            Ui.Place(k.rectTransform, new Vector2(0f, 1f), new Vector2(36f, y), new Vector2(290f, 70f));
            var v = Ui.Label(_panel, "V", p.Length > 1 ? p[1] : "", fs, Palette.Roslagen0, TextAnchor.UpperLeft);
            Ui.Place(v.rectTransform, new Vector2(0f, 1f), new Vector2(340f, y), new Vector2(390f, 70f));
            // Best fit is turned off, so the preferredHeight read next measures the text at the
            // fixed size fs.
            foreach (var t in new[] { k, v }) { var m = t.GetComponent<MobileText>(); if (m) m.Locked = true; t.resizeTextForBestFit = false; }
            // Each row is as tall as its taller label, plus a 10-pixel gap. Example: the first row
            // at -120 with a height of 70 puts the next row at -200.
            float h = Mathf.Max(k.preferredHeight, v.preferredHeight);
            k.rectTransform.sizeDelta = new Vector2(290f, h);
            v.rectTransform.sizeDelta = new Vector2(390f, h);
            y -= h + 10f;
        }
        // The panel only grows: its height becomes at least -y+140, leaving room for the buttons
        // under the last row, e.g. y = -700 gives 840.
        _panel.sizeDelta = new Vector2(_panel.sizeDelta.x, Mathf.Max(_panel.sizeDelta.y, -y + 140f));

        var act = Ui.Button(_panel, "Mission", S.MissionOpen, Palette.Primary, () => { Show(false); MissionCard.Instance?.Open(); }, 30, Ui.Paper);
        Ui.Place(act.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-170f, 30f), new Vector2(320f, 84f));
        var wiz = Ui.Button(_panel, "Wizard", S.HelpTitleTouch, Ui.FrameColor, () => { Show(false); ControlWizard.Instance?.Open(); }, 30, Ui.Paper);
        Ui.Place(wiz.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(170f, 30f), new Vector2(320f, 84f));
        Ui.Fit(act, 20); Ui.Fit(wiz, 20);

        bool open = true;
        // If PlayerPrefs throws, open stays true.
        try { open = PlayerPrefs.GetInt(Pref, Touch ? 0 : 1) == 1; } catch { }
        Show(open);
    }

    public void Show(bool open)
    {
        _panel.gameObject.SetActive(open);
        // The tab shows › while the panel is open and ‹ while it is closed.
        Ui.SetText(_tab, (open ? "› " : "‹ ") + (Tv.Active ? S.HelpTabTv : Touch ? S.HelpTabTouch : S.HelpTab));
        // Every Show writes the preference, including the restore at the end of Build.
        try { PlayerPrefs.SetInt(Pref, open ? 1 : 0); PlayerPrefs.Save(); } catch { }
    }

    void Update()
    {
        // Behind a questionnaire or the station, a helpbox over them looks like a popup that was never asked for.
        bool covered = ObjectScene.Covering || (GameBootstrap.Instance != null && GameBootstrap.Instance.TravelMap != null && GameBootstrap.Instance.TravelMap.IsOpen);
        // Hides without touching the preference, so the panel can come back once nothing covers
        // it.
        if (covered && _panel.gameObject.activeSelf) { _panel.gameObject.SetActive(false); return; }
        // Reads PlayerPrefs every frame while the panel is hidden and uncovered; a panel the user
        // closed stays closed because its saved value is 0.
        if (!covered && !_panel.gameObject.activeSelf && PlayerPrefs.GetInt(Pref, Touch ? 0 : 1) == 1) _panel.gameObject.SetActive(true);
    }
}
