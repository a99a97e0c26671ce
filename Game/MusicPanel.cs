/*
 * Builds a music dialog and a short-lived "now playing" chip on the HUD canvas, and keeps both in
 * step with MusicDirector. Create adds the component to the HUD, stores it as Instance and builds
 * every element hidden. From Start on, each NowChanged event shows the chip with the current
 * credit and calls Refresh. Refresh rewrites the info text, shows or hides the two link buttons
 * and re-stacks the layout. Every frame Update hides the chip when its time runs out or other HUD
 * elements are open, places it under the place badge or the map, and closes the dialog while the
 * travel map is open.
 */
using System.Text;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>"🎵 Musiken"-dialogen. Visar aktuell låt (titel, artist, album, musiker, källa),
/// länkar till låtinfo och live-rummet samt en på/av-knapp. Visar även en kort
/// "spelar nu"-rad när låten byts.</summary>
public class MusicPanel : MonoBehaviour {
    /// <summary>Länk till live-rummet; tom = knappen döljs.</summary>
    public static string QuaneToUrl;

    // Build
    private RectTransform _panel;
    private RectTransform _chip;
    private Text _title;
    private Text _info;
    private Text _chipText;
    private Button _onOff;
    private Button _full;
    private Button _room;
    private float _chipUntil;       // tid efter vilken spelar-nu-raden döljs

    private float W;
    private float _top;
    private RectTransform _linkRow;
    private RectTransform _onOffRow;

    public static MusicPanel Instance { get; private set; }
    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    public static MusicPanel Create(Hud hud) {
        var p = hud.gameObject.AddComponent<MusicPanel>();
        Instance = p;
        p.Build(hud.Canvas);
        return p;
    }

    private void Build(RectTransform root) {
        _chip = Ui.Panel(root, "MusicChip", new Color(0.13f, 0.23f, 0.32f, 0.88f), true);
        // This is only the starting placement; while the chip is visible, Update sets its anchors,
        // size and position every frame.
        Ui.Place(_chip, new Vector2(.5f, 1), new Vector2(0, Dock.Mobile ? -440 : -140), new Vector2(760, 56));
        _chipText = Ui.Label(_chip, "Text", "", 26, Color.white, TextAnchor.MiddleCenter); Ui.Stretch(_chipText.rectTransform, 10);
        _chipText.horizontalOverflow = HorizontalWrapMode.Wrap; _chipText.verticalOverflow = VerticalWrapMode.Truncate;
        _chipText.resizeTextForBestFit = true; _chipText.resizeTextMinSize = 16; _chipText.resizeTextMaxSize = 26;
        // The chip does not take raycasts, so it never blocks clicks on what lies under it, and it
        // starts hidden.
        _chip.GetComponent<Image>().raycastTarget = false; _chip.gameObject.SetActive(false);

        W = SettingsPanel.PanelW(root);
        _panel = Ui.Framed(root, "Music");
        Ui.Place(_panel, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(W, 560));
        // The close callback hides the panel and then refreshes the Dock, if there is one.
        Ui.Popup(_panel, () => { _panel.gameObject.SetActive(false); Dock.Instance?.Refresh(); }, true);
        _top = Ui.Header(_panel, S.MusicTitle, W, out _title);

        _info = Ui.Label(_panel, "Info", "", 28, Palette.Roslagen0, TextAnchor.UpperLeft);
        _info.supportRichText = true;

        _full = Ui.Button(_panel, "Full", S.MusicListenFull, Palette.Primary,
            () => { var t = MusicDirector.Instance?.Now; if (t != null && !string.IsNullOrEmpty(t.InfoUrl)) Application.OpenURL(t.InfoUrl); });
        _room = Ui.Button(_panel, "Room", S.MusicQuaneTo, Palette.Primary,
            () => { if (!string.IsNullOrEmpty(QuaneToUrl)) Application.OpenURL(QuaneToUrl); });

        _onOff = Ui.Button(_panel, "OnOff", S.MusicTurnOff, Ui.FrameColor,
            () => { MusicDirector.Enabled = !MusicDirector.Enabled; Refresh(); });

        _linkRow = Ui.Row(_panel, new Vector2(.5f, 1), 0, W - 2 * Ui.Pad, Ui.RowH, _full, _room);
        _onOffRow = Ui.Row(_panel, new Vector2(.5f, 1), 0, W - 2 * Ui.Pad, Ui.RowH, _onOff);
        ButtonRow.Link(_linkRow, _onOffRow);
        _panel.gameObject.SetActive(false);
    }

    /// <summary>Staplar infotext och knappar; länkraden döljs om ingen länk visas.</summary>
    private void LayoutButtons() {
        // Reads the active state that Refresh has just set on the two buttons, so this method must
        // run after those SetActive calls.
        bool hasLinks = _full.gameObject.activeSelf || _room.gameObject.activeSelf;
        var s = new UiStack(_panel, W, _top);
        s.Text(_info, 60, 16);
        // The whole row is hidden when it has no visible button, so an empty row takes no height
        // in the stack.
        _linkRow.gameObject.SetActive(hasLinks);
        if (hasLinks) s.Add(_linkRow, Ui.RowH, 16);
        s.Add(_onOffRow, Ui.RowH, 16);
        // The panel height is set to the stacked height, so the frame fits whatever rows are
        // shown.
        _panel.sizeDelta = new Vector2(W, s.Height);
    }

    private void Start() {
        // The handler is attached only if a director exists when Start runs. Refresh fills the
        // panel once at start either way.
        if (MusicDirector.Instance != null) MusicDirector.Instance.NowChanged += OnNowChanged;
        Refresh();
    }

    /// <summary>Visar spelar-nu-raden för en given text (test).</summary>
    public void TestChip(string credit) {
        _chipText.text = string.Format(S.MusicNowPlaying, credit);
        // Test chips stay up for 8 seconds, while chips for real song changes stay up for 6.
        _chip.gameObject.SetActive(true); _chip.SetAsLastSibling(); _chipUntil = Time.time + 8f;
    }

    private void OnNowChanged() {
        var t = MusicDirector.Instance?.Now;
        if (t != null && !string.IsNullOrWhiteSpace(t.Title)) {
            var by = t.Credit ?? "";
            // A 60-character credit keeps its first 47 characters, loses any trailing spaces and
            // gets "…" added, so the result is at most 48 characters.
            if (by.Length > 48) by = by.Substring(0, 47).TrimEnd() + "…";
            _chipText.text = string.Format(S.MusicNowPlaying, by);
            _chip.gameObject.SetActive(true); _chip.SetAsLastSibling();
            _chipUntil = Time.time + 6f;
        }
        Refresh();
        Dock.Instance?.Refresh();
    }

    /// <summary>Öppnar/stänger panelen.</summary>
    public void Toggle() {
        _panel.gameObject.SetActive(!_panel.gameObject.activeSelf);
        // The panel is refreshed on opening so its content is current, and it is moved to the end
        // of the sibling list so it draws above the other panels.
        if (_panel.gameObject.activeSelf) { _panel.SetAsLastSibling(); Refresh(); }
    }

    /// <summary>Uppdaterar infotext, länkknappar och på/av-knappens text.</summary>
    public void Refresh() {
        // Returns early if Build has not created the panel yet.
        if (_panel == null) return;
        var dir = MusicDirector.Instance;
        var track = dir?.Now;
        // The off state wins over everything else, so a track is never listed while music is
        // turned off.
        if (!MusicDirector.Enabled) _info.text = S.MusicOffText;
        else if (track == null) _info.text = S.MusicNothing;
        else {
            var sb = new StringBuilder();
            // The title line is always written, even when Title is null, because Esc turns null
            // into an empty string.
            sb.Append("<b>").Append(Esc(track.Title?.Trim())).Append("</b>\n");
            if (!string.IsNullOrWhiteSpace(track.Artist)) sb.Append(Esc(track.Artist.Trim())).Append('\n');
            if (!string.IsNullOrWhiteSpace(track.Album)) sb.Append("<i>").Append(Esc(track.Album.Trim())).Append("</i>\n");
            if (!string.IsNullOrWhiteSpace(track.Musicians))
                sb.Append(Esc(track.Musicians.Replace("\r", "").Replace("\n", ", ").Trim())).Append('\n');
            // dir cannot be null here, because track was read through it and is not null.
            if (!string.IsNullOrEmpty(dir.NowSource)) sb.Append("<color=#437EAD>").Append(Esc(dir.NowSource)).Append("</color>");
            // Removes the trailing newline that is left when no source line follows.
            _info.text = sb.ToString().TrimEnd();
        }
        _full.gameObject.SetActive(MusicDirector.Enabled && track != null && !string.IsNullOrEmpty(track.InfoUrl) && !Tv.Active);
        // The room button needs a non-empty QuaneToUrl and is hidden while Tv.Active is true.
        _room.gameObject.SetActive(!string.IsNullOrEmpty(QuaneToUrl) && !Tv.Active);
        Ui.SetText(_onOff, MusicDirector.Enabled ? S.MusicTurnOff : S.MusicTurnOn);
        LayoutButtons();
    }

    /// <summary>
    /// Swaps angle brackets for lookalike characters, so text from a track is not read as rich-text
    /// tags in the info label.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>Döljer spelar-nu-raden när tiden gått ut eller när något annat täcker den, och placerar den.</summary>
    private void Update() {
        // Each check below first tests activeSelf, so once one condition hides the chip the later
        // checks do nothing. A hidden chip comes back only on the next song change or TestChip
        // call.
        if (_chip.gameObject.activeSelf && Time.time > _chipUntil) _chip.gameObject.SetActive(false);
        if (_chip.gameObject.activeSelf && Dock.Instance != null && Dock.Instance.AnyPanelOpen) _chip.gameObject.SetActive(false);
        if (_chip.gameObject.activeSelf && Ui.PopupOpen((RectTransform)_chip.parent)) _chip.gameObject.SetActive(false);
        if (_chip.gameObject.activeSelf && Dock.Mobile && ObjectScene.IsOpen) _chip.gameObject.SetActive(false);

        var hud = GameBootstrap.Instance?.Hud;
        var badge = GameBootstrap.Instance != null && GameBootstrap.Instance.Hud != null ? GameBootstrap.Instance.Hud.PlaceBadge : null;

        if (_chip.gameObject.activeSelf && hud != null && hud.CardOpen) _chip.gameObject.SetActive(false);
        if (_chip.gameObject.activeSelf && GameBootstrap.Instance?.Map != null && GameBootstrap.Instance.Map.IsBig)
            _chip.gameObject.SetActive(false);

        if (_chip.gameObject.activeSelf && Dock.Mobile && hud != null && hud.NewsBoxVisible)
            _chip.gameObject.SetActive(false);

        if (_chip.gameObject.activeSelf) {
            // The chip goes under the badge only on desktop, and only when the badge is shown and
            // at least 300 units wide.
            if (!Dock.Mobile && badge != null && badge.gameObject.activeInHierarchy && badge.rect.width >= 300) {
                // under platsbrickan
                _chip.anchorMin = badge.anchorMin; _chip.anchorMax = badge.anchorMax; _chip.pivot = badge.pivot;
                _chip.sizeDelta = new Vector2(badge.sizeDelta.x, 52);
                // For example, a badge at y -20 with height 100 and pivot y 1 has its bottom edge
                // at -120, so botMargin is -128. A chip with pivot y 1 is then placed at -128, 8
                // units below the badge.
                var botMargin = badge.anchoredPosition.y - badge.sizeDelta.y * badge.pivot.y - 8;
                _chip.anchoredPosition = new Vector2(badge.anchoredPosition.x, botMargin - 52 * (1 - _chip.pivot.y));
            } else {
                // under kartan
                _chip.pivot = new Vector2(0, 1);
                _chip.anchorMin = _chip.anchorMax = new Vector2(0, 1);
                // The width fills the parent except for the 40-unit left offset and Dock.Inset.
                _chip.sizeDelta = new Vector2(((RectTransform)_chip.parent).rect.width - 40 - Dock.Inset, 64);
                var minimap = GameBootstrap.Instance != null ? GameBootstrap.Instance.Map : null;
                // With a small map showing, the chip sits 12 units below the map's bottom edge,
                // worked out from TopY and MapSize. Otherwise a fixed offset of 202 is used.
                var mapBottom = minimap != null && minimap.Visible && !minimap.IsBig ? -Dock.TopY + Dock.MapSize + 12 : 202f;
                _chip.anchoredPosition = new Vector2(40, -mapBottom);
            }
        }

        var boot = GameBootstrap.Instance;
        // The dialog is closed while the travel map is open.
        if (boot != null && boot.TravelMap != null && boot.TravelMap.IsOpen && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
        // Keyboard handling runs only while the dialog is open, and it is given a callback that
        // closes the dialog.
        if (_panel.gameObject.activeSelf) KeyNav.Handle(_panel, () => _panel.gameObject.SetActive(false));
    }
}
