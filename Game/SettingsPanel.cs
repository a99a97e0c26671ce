/*
 * Builds the settings popup on the HUD canvas: language buttons, an optional read-title-only
 * speech toggle, and report, account, music and help buttons. Create attaches the component to the
 * HUD object, records it as Instance and builds the panel hidden. Toggle shows the panel and calls
 * Refresh, which matches colours and labels to the chosen language, the music and speech flags and
 * test-mode permission. Picking a different language stores it and reloads the active scene. While
 * the panel is open, Update hides it if the object scene or travel map opens, and otherwise passes
 * keys to KeyNav.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SettingsPanel : MonoBehaviour
{
    Hud _hud;
    readonly List<(string code, Button b)> _langs = new List<(string, Button)>();
    RectTransform _panel;
    Button _music, _help, _ttsTitle, _report, _test;
    HelpPanel _helpPanel;
    /// <summary>
    /// Panel width, computed once in Build and used for both the header stack and the final size.
    /// </summary>
    float W;
    public static SettingsPanel Instance { get; private set; }
    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    /// <summary>
    /// The panel is only set up through this method. Each call replaces Instance with the newest
    /// panel.
    /// </summary>
    public static SettingsPanel Create(Hud hud, HelpPanel help)
    {
        var sp = hud.gameObject.AddComponent<SettingsPanel>();
        Instance = sp;
        sp._helpPanel = help;
        sp._hud = hud;
        sp.Build(hud.Canvas);
        return sp;
    }

    /// <summary>
    /// On mobile, the width is the canvas width minus the inset and 40, clamped to 560–760. For
    /// example, a 1080 canvas with a 20 inset gives 1020, clamped to 760. On desktop the width is
    /// always 640.
    /// </summary>
    public static float PanelW(RectTransform canvas)
        => Dock.Mobile ? Mathf.Clamp(canvas.rect.width - Dock.Inset - 40f, 560f, 760f) : 640f;

    void Build(RectTransform root)
    {
        W = PanelW(root);
        _panel = Ui.Framed(root, "Settings");
        // Anchored to the top-right corner. The 600 height is provisional and is replaced by the
        // stacked height at the end of Build.
        Ui.Place(_panel, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(W, 600));
        Ui.Popup(_panel, () => { _panel.gameObject.SetActive(false); Dock.Instance?.Refresh(); });
        var hdr = UiStack.WithHeader(_panel, W, S.Settings, out _);
        _test = Ui.Button(_panel, "Test", "Test", new Color(0.78f, 0.18f, 0.14f),
            () => { _panel.gameObject.SetActive(false); TestMode.Instance?.Open(); }, 24);
        Ui.Place(_test.transform as RectTransform, new Vector2(0, 1), new Vector2(16, -25), new Vector2(86, 60));
        // Refresh checks TestMode.Allowed again on each open, so the button can appear or
        // disappear later.
        _test.gameObject.SetActive(TestMode.Allowed);
        var langTitle = Ui.Label(_panel, "Lang", S.Language, 28, Palette.Roslagen2, TextAnchor.MiddleLeft);
        langTitle.fontStyle = FontStyle.Bold;
        hdr.Text(langTitle, gap: 8);
        // The empty code stands for automatic or device language. Its label depends on whether the
        // game runs on the web.
        var langs = new List<(string, string)> { ("", Net.IsWeb ? S.LangAuto : S.LangDevice) };
        langs.AddRange(GeoLang.Languages);
        var langRows = new List<RectTransform>();
        float langH = Ui.RowH - 8;
        // Lays buttons out two per row. An odd count leaves one button in the last row, so 5
        // entries give rows of 2, 2 and 1.
        for (int i = 0; i < langs.Count; i += 2)
        {
            var row = new List<Button>();
            for (int k = i; k < Mathf.Min(i + 2, langs.Count); k++)
            {
                // The code is deconstructed inside the loop, so each click lambda captures its own
                // language code.
                var (code, label) = langs[k];
                var b = Ui.Button(_panel, "L" + code, label, Palette.Hex("F5EBD4"),
                    () => Choose(code), 28, Palette.Roslagen0);
                _langs.Add((code, b));
                row.Add(b);
            }
            langRows.Add(hdr.Row(langH, row.ToArray()));
        }
        ButtonRow.Link(langRows.ToArray());
        var note = Ui.Label(_panel, "Note", S.SettingsLangNote, 24, Palette.Roslagen2, TextAnchor.UpperCenter);
        hdr.Text(note, gap: 24);
        // Built only when speech is available. Otherwise _ttsTitle stays null, and Refresh checks
        // for that.
        if (Speech.Available)
        {
            _ttsTitle = Ui.Button(_panel, "TtsTitle", GeoLang.T("OnlyTitleTtsApp", "Läs bara rubriken"), Palette.Hex("F5EBD4"), () =>
            {
                Speech.TitleOnly = !Speech.TitleOnly;
                Refresh();
            }, 28, Palette.Roslagen0);
            hdr.Row(Ui.RowH, _ttsTitle);
        }
        hdr.Space(8);
        _report = Ui.Button(_panel, "Report", S.MenuReport, Palette.Roslagen2,
            () => { _panel.gameObject.SetActive(false); _hud?.OnReport?.Invoke(); });
        // Stays null when native login is off, and the tools row then holds only the report
        // button.
        Button account = null;
        if (NativeLogin.Enabled)
            account = Ui.Button(_panel, "Account", Session.LoggedIn ? S.AccountLogout : S.AccountLogin,
                Palette.Roslagen2, () => { _panel.gameObject.SetActive(false); if (_hud != null) AccountPanel.Open(_hud); });
        // The initial label assumes music is on. Refresh corrects it every time the panel opens.
        _music = Ui.Button(_panel, "Music", S.MusicTurnOff, Palette.Roslagen2,
            () => { MusicDirector.Enabled = !MusicDirector.Enabled; Refresh(); MusicPanel.Instance?.Refresh(); Dock.Instance?.Refresh(); });
        _help = Ui.Button(_panel, "Help", Dock.Mobile ? S.HelpTabTouch : S.HelpTab, Palette.Roslagen2,
            () => { _helpPanel?.Toggle(); Dock.Instance?.Refresh(); });
        var toolsRow = account != null ? hdr.Row(Ui.RowH, _report, account) : hdr.Row(Ui.RowH, _report);
        var displayRow = hdr.Row(Ui.RowH, _music, _help);
        ButtonRow.Link(toolsRow, displayRow);
        _panel.sizeDelta = new Vector2(W, hdr.Height);
        _panel.gameObject.SetActive(false);
    }

    void Choose(string code)
    {
        // Re-picking the current language does nothing. Otherwise the active scene reloads by
        // build index, so its objects are created again under the new language.
        if (code == GeoLang.Chosen) return;
        GeoLang.Chosen = code;
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    public void Toggle()
    {
        _panel.gameObject.SetActive(!_panel.gameObject.activeSelf);
        if (_panel.gameObject.activeSelf)
        {
            // Moving the panel to the last sibling draws it above the other canvas children.
            _panel.SetAsLastSibling();
            Refresh();
        }
    }

    void Refresh()
    {
        if (_test != null && _test.gameObject.activeSelf != TestMode.Allowed) _test.gameObject.SetActive(TestMode.Allowed);
        var cur = GeoLang.Chosen;
        foreach (var (code, b) in _langs)
        {
            // The selected language gets the primary colour with white text. The empty auto entry
            // matches when Chosen is empty.
            bool on = code == cur;
            b.GetComponent<Image>().color = on ? Palette.Primary : Palette.Hex("F5EBD4");
            var t = b.GetComponentInChildren<Text>();
            t.color = on ? Color.white : Palette.Roslagen0;
        }
        Ui.SetText(_music, MusicDirector.Enabled ? S.MusicTurnOff : S.MusicTurnOn);
        if (_report != null) Ui.SetText(_report, S.MenuReport);
        if (_ttsTitle != null)
        {
            bool on = Speech.TitleOnly;
            _ttsTitle.GetComponent<Image>().color = on ? Palette.Primary : Palette.Hex("F5EBD4");
            var label = _ttsTitle.GetComponentInChildren<Text>();
            label.color = on ? Color.white : Palette.Roslagen0;
            label.text = GeoLang.T("OnlyTitleTtsApp", "Läs bara rubriken");
        }
    }

    void Update()
    {
        if (!_panel.gameObject.activeSelf) return;
        var gb = GameBootstrap.Instance;
        // Closes itself whenever the object scene or the travel map is open. The bootstrap and the
        // map are null-checked first.
        if (ObjectScene.IsOpen || (gb != null && gb.TravelMap != null && gb.TravelMap.IsOpen))
        {
            _panel.gameObject.SetActive(false);
            return;
        }
        // KeyNav gets a callback that hides the panel.
        KeyNav.Handle(_panel, () => _panel.gameObject.SetActive(false));
    }
}
