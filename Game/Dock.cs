using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The dock: a column of round buttons down the right edge for the map, news, chat, music and the
/// album, and "more" for the rest (museum, leave a note, help, account, settings, the lamp). Its
/// panels open beside it, Inset from the edge and TopY from the top, one at a time.
/// </summary>
public class Dock : MonoBehaviour
{
    /// <summary>Whether the minimap shows; off by default on a computer.</summary>
    const string MapPref = "hh_dock_map2";
    const float Gap = 16f;

    public static Dock Instance { get; private set; }
    /// <summary>The touch layout: phones and tablets, not the TV.</summary>
    public static bool Mobile => Application.isMobilePlatform && !Tv.Active;
    public static float EdgeMargin => Mobile ? 40 : 24;
    static float Size => Mobile ? 120 : 110;
    /// <summary>From the right edge to the panels: past the dock's column.</summary>
    public static float Inset => EdgeMargin + Size + Gap;
    /// <summary>The panels' top; on a phone below the full-width status bar.</summary>
    public static float TopY => Mobile ? -214 : -24;
    public static float MapSize => Mobile ? 420 : 440;

    Hud _hud;
    Minimap _map;
    HelpPanel _help;
    RectTransform _column, _more;
    Button _mapBtn, _newsBtn, _chatBtn, _musicBtn, _albumBtn, _moreBtn, _lamp;
    Text _newsCount, _chatCount;
    float _moreH, _next;

    public static void Create(Hud hud, Minimap map, HelpPanel help)
    {
        var d = hud.gameObject.AddComponent<Dock>();
        Instance = d;
        d._hud = hud;
        d._map = map;
        d._help = help;
        d.Build(hud.Canvas);
        hud.NewsCountChanged += d.Refresh;
        map.SetVisible(PlayerPrefs.GetInt(MapPref, Mobile ? 1 : 0) == 1);
        d.Refresh();
    }

    public bool AnyPanelOpen => _more.gameObject.activeSelf || _hud.NewsListOpen
        || (ChatPanel.Instance != null && ChatPanel.Instance.IsOpen)
        || (MusicPanel.Instance != null && MusicPanel.Instance.IsOpen)
        || (AlbumPanel.Instance != null && AlbumPanel.Instance.IsOpen)
        || (SettingsPanel.Instance != null && SettingsPanel.Instance.IsOpen)
        || (Mobile && _help != null && _help.IsOpen);   // on a computer help is a side sheet

    void Build(RectTransform root)
    {
        _column = new GameObject("Dock", typeof(RectTransform)).GetComponent<RectTransform>();
        _column.SetParent(root, false);
        Ui.Place(_column, new Vector2(1, 1), new Vector2(-EdgeMargin, TopY), new Vector2(Size, 6 * (Size + Gap)));
        _mapBtn = Add("dock_map", S.DockMap, ToggleMap);
        _newsBtn = Add("dock_news", S.DockNews, () => Switch(_hud.NewsListOpen, () => { _hud.NewsOn = true; _hud.OpenNewsList(); }));
        _chatBtn = Add("dock_chat", S.DockChat, () => Switch(ChatPanel.Instance.IsOpen, ChatPanel.Instance.OpenListFromDock));
        _musicBtn = Add("dock_music", S.DockMusic, () => Switch(MusicPanel.Instance.IsOpen, MusicPanel.Instance.Toggle));
        _albumBtn = Add("dock_album", S.AlbumTab, () => Switch(AlbumPanel.Instance.IsOpen, AlbumPanel.Instance.Toggle));
        _moreBtn = Add("dock_more", S.More, () => Switch(_more.gameObject.activeSelf, () => TestMore(true)));
        _newsCount = Badge(_newsBtn);
        _chatCount = Badge(_chatBtn);

        float w = 520;
        _more = Ui.Framed(root, "DockMore");
        var s = new UiStack(_more, w, Ui.Pad);
        Item(s, S.MuseumTab, MuseumRoom.Open);
        Item(s, S.NoteLeaveTab, () => PlaceNotes.Instance?.ShowLeave());
        Item(s, Mobile ? S.HelpTabTouch : S.HelpTab, () => _help.Toggle());
        Item(s, S.AccountButton, () => AccountPanel.Open(_hud));
        Item(s, S.Settings, () => SettingsPanel.Instance?.Toggle());
        _lamp = Item(s, Flashlight.Name, () => Flashlight.Instance?.Toggle());
        _moreH = s.Height;
        Ui.Place(_more, new Vector2(1, 1), new Vector2(-Inset, TopY), new Vector2(w, _moreH));
        _more.gameObject.SetActive(false);
    }

    Button Add(string icon, string label, Action click)
    {
        int i = _column.childCount;
        var b = Hud.RoundIcon(_column, icon, icon, Ui.FrameColor, Ui.Paper, click, label);
        Ui.Place((RectTransform)b.transform, new Vector2(0.5f, 1), new Vector2(0, -i * (Size + Gap)), new Vector2(Size, Size));
        return b;
    }

    /// <summary>The count of unseen items in a small red disc at the button's corner.</summary>
    static Text Badge(Button b)
    {
        var disc = Ui.Circle((RectTransform)b.transform, "Count", 48, Palette.Coral);
        disc.anchorMin = disc.anchorMax = new Vector2(1, 1);
        disc.anchoredPosition = new Vector2(-6, -6);
        var t = Ui.Label(disc, "N", "", 24, Color.white, TextAnchor.MiddleCenter);
        Ui.Stretch(t.rectTransform);
        disc.gameObject.SetActive(false);
        return t;
    }

    /// <summary>A row under "more": the menu closes, the other panels too, then the action runs.</summary>
    Button Item(UiStack s, string label, Action click)
    {
        var b = Ui.Fit(Ui.Button(_more, "Item", label, Ui.FrameColor, () => { CloseAll(); click(); Refresh(); }, Ui.ButtonSize), 20);
        return s.Add(b, Ui.BtnH, 12);
    }

    /// <summary>One dock panel at a time: the others close, then this one opens, or closes if it was open.</summary>
    void Switch(bool open, Action show)
    {
        CloseAll();
        if (!open) show();
        Refresh();
    }

    void CloseAll()
    {
        _more.gameObject.SetActive(false);
        _hud.CloseNewsList();
        if (ChatPanel.Instance != null && ChatPanel.Instance.IsOpen) ChatPanel.Instance.Close();
        if (MusicPanel.Instance != null && MusicPanel.Instance.IsOpen) MusicPanel.Instance.Toggle();
        AlbumPanel.Instance?.Hide();
        if (SettingsPanel.Instance != null && SettingsPanel.Instance.IsOpen) SettingsPanel.Instance.Toggle();
        if (Mobile && _help.IsOpen) _help.Show(false);
    }

    void ToggleMap()
    {
        bool show = !_map.Visible;
        if (show) CloseAll();
        _map.SetVisible(show);
        try { PlayerPrefs.SetInt(MapPref, show ? 1 : 0); PlayerPrefs.Save(); } catch { }
        Refresh();
    }

    /// <summary>Opens or closes the "more" menu (also for screenshots).</summary>
    public void TestMore(bool on)
    {
        _more.gameObject.SetActive(on);
        if (on) _more.SetAsLastSibling();
        Refresh();
    }

    /// <summary>Marks the buttons whose panel is open, dims music when it is off, sets the counts, and
    /// shows the lamp once it is had.</summary>
    public void Refresh()
    {
        _next = Time.unscaledTime + 0.5f;
        Mark(_mapBtn, _map.Visible);
        Mark(_newsBtn, _hud.NewsListOpen);
        Mark(_chatBtn, ChatPanel.Instance != null && ChatPanel.Instance.IsOpen);
        Mark(_musicBtn, MusicPanel.Instance != null && MusicPanel.Instance.IsOpen);
        Mark(_albumBtn, AlbumPanel.Instance != null && AlbumPanel.Instance.IsOpen);
        Mark(_moreBtn, _more.gameObject.activeSelf);
        _musicBtn.transform.Find("Icon").GetComponent<Image>().color = Ui.Paper * (MusicDirector.Enabled ? 1f : 0.45f);
        Count(_newsCount, _hud.NewsUnseen);
        Count(_chatCount, ChatPanel.Unread);
        var lampBtn = Flashlight.Instance != null ? Flashlight.Instance.LampButton : null;
        bool lamp = lampBtn != null && lampBtn.gameObject.activeSelf;
        if (_lamp.gameObject.activeSelf != lamp)
        {
            _lamp.gameObject.SetActive(lamp);
            _more.sizeDelta = new Vector2(_more.sizeDelta.x, lamp ? _moreH : _moreH - Ui.BtnH - 12);
        }
        if (lamp) Ui.SetText(_lamp, Flashlight.Name);
    }

    static void Mark(Button b, bool on) => b.GetComponent<Image>().color = on ? Ui.Teal : Ui.FrameColor;

    static void Count(Text t, int n)
    {
        t.text = n > 99 ? "99+" : n.ToString();
        t.transform.parent.gameObject.SetActive(n > 0);
    }

    void Update()
    {
        // In a room, on the travel map or over the big map the dock steps aside.
        var g = GameBootstrap.Instance;
        bool hide = ObjectScene.Covering || _map.IsBig || (g != null && g.TravelMap != null && g.TravelMap.IsOpen);
        if (_column.gameObject.activeSelf == hide)
        {
            _column.gameObject.SetActive(!hide);
            if (hide) _more.gameObject.SetActive(false);
        }
        // The news box sits where the panels open.
        _hud.SuppressNews(AnyPanelOpen);
        if (_more.gameObject.activeSelf) KeyNav.Handle(_more, () => TestMore(false));
        if (Time.unscaledTime > _next) Refresh();
    }
}
