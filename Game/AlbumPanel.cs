/*
 * Builds a scrolling album view in the HUD showing today's quests, earned badges, earned and
 * active codes, a tally of collected find types, and collections ("sets") of nearby places grouped
 * by place kind. Create attaches it to the HUD object, builds the hidden panel and subscribes to
 * discovery, quest and account events, which OnDestroy removes again. Update runs CheckComplete
 * every 30 seconds or right after a discovery; it grants a ticket and a banner once per newly
 * completed set key and stores keys and titles in PlayerPrefs per Session.Cid. While the panel is
 * open, Refresh destroys and rebuilds every row at most every 3 seconds, stacking rows downward
 * with the y value each row helper returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Samlingar av platser – en per hittningstyp nära dig.</summary>
public class AlbumPanel : MonoBehaviour
{
    /// <summary>
    /// Non-guide places count toward a set only within this distance of the player in local frame
    /// units; guides use the wider GuideRadius inside Sets.
    /// </summary>
    const float Radius = 2500;
    /// <summary>
    /// Each set keeps only its 12 nearest places.
    /// </summary>
    const int PerSet = 12;
    /// <summary>
    /// A kind needs at least 3 nearby places before it forms a set.
    /// </summary>
    const int MinSet = 3;

    /// <summary>
    /// MineByType lists these item type ids one chip each; ids in AppCreatures are summed into a
    /// single creature chip instead.
    /// </summary>
    static readonly int[] AppTypes = { 0, 23, 7, 16, 6, 4, 2, 11, 9, 15, 5, 25, 1, 17, 10, 8 };
    static readonly int[] AppCreatures = { 29, 30, 32, 33, 34, 35, 36, 38, 39, 40, 42, 44, 45 };

    /// <summary>
    /// Set by Create, so the most recently created panel is the one exposed.
    /// </summary>
    public static AlbumPanel Instance { get; private set; }
    Hud _hud;
    PlaceManager _places;

    RectTransform _panel, _content;
    ScrollRect _scroll;
    Text _streak;
    /// <summary>
    /// Every GameObject that Refresh creates is kept here so the next Refresh can destroy it before
    /// rebuilding.
    /// </summary>
    readonly List<GameObject> _rows = new();
    /// <summary>
    /// _nextRefresh is set to now + 3 by Refresh and drives both the open-panel auto refresh and
    /// the throttle in OnQuestsChanged; _nextCheck is the next periodic CheckComplete time.
    /// </summary>
    float _nextRefresh, _nextCheck;
    /// <summary>
    /// Starts true so the first Update runs CheckComplete at once instead of waiting 30 seconds.
    /// </summary>
    bool _checkDone = true;
    /// <summary>
    /// Guards against starting a second ActivateDay while one is still running.
    /// </summary>
    bool _activating;

    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    public class Set
    {
        public string Key;
        public string Title;
        public PlaceKind Kind;
        public int Found;
        public List<HhPlace> Places = new();
        /// <summary>
        /// A set with no places is never complete, even though Found &gt;= 0 would otherwise hold.
        /// </summary>
        public bool Complete => Places.Count > 0 && Found >= Places.Count;
    }

    /// <summary>
    /// Must be used instead of a bare AddComponent, because Build reads _hud.Canvas and Sets reads
    /// _places, both assigned here first.
    /// </summary>
    public static AlbumPanel Create(Hud hud, PlaceManager places)
    {
        var a = hud.gameObject.AddComponent<AlbumPanel>();
        a._hud = hud;
        a._places = places;
        Instance = a;
        a.Build();
        GameEvents.Discovered += a.OnDiscovered;
        Quests.Changed += a.OnQuestsChanged;
        AccountExtras.Changed += a.OnQuestsChanged;
        return a;
    }

    void OnDestroy()
    {
        GameEvents.Discovered -= OnDiscovered;
        Quests.Changed -= OnQuestsChanged;
        AccountExtras.Changed -= OnQuestsChanged;
    }

    /// <summary>
    /// On mobile the width is the canvas width minus the dock inset and 40, capped at 900;
    /// otherwise it is a fixed 680. Example: canvas 1080, inset 20 gives min(900, 1020) = 900.
    /// </summary>
    float W => Dock.Mobile ? Mathf.Min(900, _hud.Canvas.rect.width - Dock.Inset - 40) : 680;

    void Build()
    {
        _panel = Ui.Framed(_hud.Canvas, "Album");
        Ui.Place(_panel, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(W, Dock.Mobile ? 1150 : 900));
        // Closing through the popup hides the panel and lets the dock update its state.
        Ui.Popup(_panel, () => { _panel.gameObject.SetActive(false); Dock.Instance?.Refresh(); });

        var top = Ui.Header(_panel, S.AlbumTitle, W, out _);

        var view = Ui.Panel(_panel, "View", new Color(0, 0, 0, 0), false);
        view.gameObject.AddComponent<RectMask2D>();
        view.anchorMin = new Vector2(0, 0);
        view.anchorMax = new Vector2(1, 1);
        view.offsetMin = new Vector2(24, 24);
        // The viewport keeps a 24-unit margin on three sides and starts 8 units into the header,
        // whose height Ui.Header returned as top.
        view.offsetMax = new Vector2(-24, -(top - 8));

        _content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        _content.SetParent(view, false);
        // Content is anchored and pivoted at the top, so the negative y values used by Refresh
        // grow downward and sizeDelta.y alone sets the scroll height.
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = new Vector2(1, 1);
        _content.pivot = new Vector2(0.5f, 1);

        _scroll = view.gameObject.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.viewport = view;
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 30;

        _panel.gameObject.SetActive(false);
    }

    public void Toggle()
    {
        bool show = !_panel.gameObject.activeSelf;
        _panel.gameObject.SetActive(show);
        if (show)
        {
            _panel.SetAsLastSibling();
            // W reads the current canvas width, so each opening applies the width the canvas has
            // now; the height stays as built.
            _panel.sizeDelta = new Vector2(W, _panel.sizeDelta.y);
            Refresh();
            // After rebuilding, the list is scrolled back to the top.
            _scroll.verticalNormalizedPosition = 1;
            Quests.Instance?.MarkSeen();
            StartCoroutine(AccountExtras.RefreshBadges(false));
            StartCoroutine(AccountExtras.RefreshCodes(false));
        }
        Dock.Instance?.Refresh();
    }

    public void Hide()
    {
        if (!IsOpen) return;
        _panel.gameObject.SetActive(false);
        Dock.Instance?.Refresh();
    }

    /// <summary>
    /// A discovery may finish a set, so the completion check runs on the next Update whether or not
    /// the panel is open.
    /// </summary>
    void OnDiscovered(PlaceMarker m, int xp) { _checkDone = true; if (IsOpen) Refresh(); }
    /// <summary>
    /// Skips rebuilding if the last Refresh was under 1.5 seconds ago. Example: a refresh at t=10
    /// sets _nextRefresh to 13, so an event at 11 is ignored and one at 11.6 rebuilds.
    /// </summary>
    void OnQuestsChanged() { if (IsOpen && Time.unscaledTime > _nextRefresh - 1.5f) Refresh(); }

    void Update()
    {
        // Completion is checked even while the panel is closed, so sets finished during play are
        // rewarded without opening the album.
        if (_checkDone || Time.unscaledTime > _nextCheck)
        {
            _checkDone = false; _nextCheck = Time.unscaledTime + 30;
            CheckComplete();
        }
        if (IsOpen && Time.unscaledTime > _nextRefresh) Refresh();
    }

    // ------------------------------------------------------------------
    //  Samlingar
    // ------------------------------------------------------------------

    /// <summary>Alla samlingar som syns nu: en per hittningstyp nära dig, avklarade sist.</summary>
    public List<Set> Sets()
    {
        var result = new List<Set>();
        var gb = GameBootstrap.Instance;
        // Without places, player or coordinate frame there is nothing to measure against, so an
        // empty list is returned.
        if (_places == null || gb == null || gb.Player == null || GameBootstrap.Frame == null) return result;
        var p = gb.Player.transform.position;
        var frame = GameBootstrap.Frame;

        // Hittningar i din närhet, guider för sig.
        const float GuideRadius = 10000;
        // byType groups non-guide places per kind with their distances; seen drops duplicates by
        // PlaceManager.Key across guides and other places alike.
        var byType = new Dictionary<PlaceKind, List<(HhPlace p, float d)>>();
        var seen = new HashSet<string>();
        var guides = new List<(HhPlace p, float d)>();
        foreach (var pl in _places.Places)
        {
            if (pl == null || !pl.HasPosition) continue;
            var kind = PlaceKinds.FromItemType(pl.ItemType);
            // Guides with a positive guide id are collected apart within 10000 units; guides
            // without an id fall through and are dropped by the kind check below.
            if (kind == PlaceKind.Guide && GuidePass.GuideIdOf(pl) > 0)
            {
                var gl = frame.ToLocal(pl.Latitude, pl.Longitude);
                // Distance is measured on the ground plane only, comparing x and z of the place's
                // local position with the player's.
                float dg = new Vector2((float)gl.x - p.x, (float)gl.z - p.z).magnitude;
                if (dg <= GuideRadius && seen.Add(PlaceManager.Key(pl))) guides.Add((pl, dg));
                continue;
            }
            if (PlaceManager.IsInfoOnly(pl)) continue;
            if (kind is PlaceKind.Shop or PlaceKind.Guide) continue;
            // The key is claimed before the radius test, so a later entry with the same key is
            // skipped even if this one was out of range.
            if (!seen.Add(PlaceManager.Key(pl))) continue;   // varje plats bara en gång
            var l = frame.ToLocal(pl.Latitude, pl.Longitude);
            float d = new Vector2((float)l.x - p.x, (float)l.z - p.z).magnitude;
            if (d > Radius) continue;
            if (!byType.TryGetValue(kind, out var list)) byType[kind] = list = new();
            list.Add((pl, d));
        }
        string town = _places.Town ?? "";

        // Sets also publishes whether any guide is near, each time it runs.
        Quests.GuidesNear = guides.Count > 0;
        if (guides.Count > 0)
        {
            var ps = guides.OrderBy(x => x.d).Take(PerSet).Select(x => x.p).ToList();
            var gs = new Set { Kind = PlaceKind.Guide, Places = ps, Key = $"guides|{town}", Title = GeoLang.T("Guides", "Guider") + (town != "" ? "  ·  " + town : "") };
            // A guide counts as found when its guide pass is done, not when the place is
            // discovered.
            gs.Found = ps.Count(x => GuidePass.IsDone(GuidePass.GuideIdOf(x)));
            result.Add(gs);
        }

        foreach (var kv in byType)
        {
            // Kinds with fewer than MinSet places in range produce no set.
            if (kv.Value.Count < MinSet) continue;
            var ps = kv.Value.OrderBy(x => x.d).Take(PerSet).Select(x => x.p).ToList();
            // The key combines kind and town, so the same kind in another town is a separate set
            // for completion and reward.
            var set = new Set { Kind = kv.Key, Places = ps, Key = $"{kv.Key}|{town}", Title = SetName(kv.Key, ps) + (town != "" ? "  ·  " + town : "") };
            set.Found = ps.Count(PlaceManager.IsDiscovered);
            result.Add(set);
        }
        // Mest påbörjade först, avklarade sist.
        return result.OrderByDescending(s => s.Complete ? -1f : (float)s.Found / s.Places.Count)
                     .ThenByDescending(s => s.Places.Count).ToList();
    }

    /// <summary>Samlingens namn: folk och djur för sig, sen hittningstypen.</summary>
    static string SetName(PlaceKind k, List<HhPlace> ps)
    {
        // Takes the most common non-blank ItemName among the places; on a tie the name met first
        // wins because the ordering is stable. Example: three "bench" and one "statue" give
        // "Bench".
        if (k == PlaceKind.Person) return S.KindPerson;
        if (k == PlaceKind.Creature) return S.KindCreature;
        var bIn = ps.Select(p => p.ItemType?.ItemName).Where(x => !string.IsNullOrWhiteSpace(x))
                    .GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        // A missing name or "telrorix" in any casing yields the fixed brand spelling.
        if (string.IsNullOrEmpty(bIn) || bIn.Equals("telrorix", StringComparison.OrdinalIgnoreCase)) return "TelroRix";
        return char.ToUpper(bIn[0]) + bIn.Substring(1);
    }

    /// <summary>
    /// Both keys carry Session.Cid, so each account keeps its own list: DoneKey holds
    /// newline-separated set keys, DoneTitlesKey holds lines of key, tab, title.
    /// </summary>
    static string DoneKey => "hh_album_done_" + Session.Cid;
    static string DoneTitlesKey => "hh_album_donetitles_" + Session.Cid;

    /// <summary>Alla avklarade samlingars namn.</summary>
    public static List<string> CompletedSets()
    {
        var r = new List<string>();
        try
        {
            var titles = new Dictionary<string, string>();
            // Lines without a tab, or with the tab first, are ignored; a later line for the same
            // key overwrites an earlier one.
            foreach (var line in (PlayerPrefs.GetString(DoneTitlesKey, "") ?? "").Split('\n'))
            {
                int i = line.IndexOf('\t');
                if (i > 0) titles[line.Substring(0, i)] = line.Substring(i + 1);
            }
            foreach (var k in (PlayerPrefs.GetString(DoneKey, "") ?? "").Split('\n'))
            {
                if (k.Length == 0) continue;
                if (titles.TryGetValue(k, out var t)) { r.Add(t); continue; }
                // Nycklar utan sparat namn: namnet byggs ur nyckeln.
                int bar = k.IndexOf('|');
                // Example: "Person|Town" becomes the person label, a separator and "Town"; a key
                // for another kind gives just the town, since nm stays empty and the plain
                // concatenation applies.
                string town = bar >= 0 ? k.Substring(bar + 1) : "";
                string part = bar >= 0 ? k.Substring(0, bar) : k;
                string nm = part == "guides" ? GeoLang.T("Guides", "Guider") : part == PlaceKind.Person.ToString() ? S.KindPerson
                          : part == PlaceKind.Creature.ToString() ? S.KindCreature : "";
                r.Add(nm != "" && town != "" ? nm + "  ·  " + town : nm + town);
            }
        }
        catch { }
        // Any exception ends the loop quietly, returning only the names gathered before it.
        return r;
    }

    void CheckComplete()
    {
        HashSet<string> done;
        // If stored keys cannot be read, the whole check is skipped rather than treating every set
        // as new.
        try { done = new HashSet<string>((PlayerPrefs.GetString(DoneKey, "") ?? "").Split('\n').Where(x => x.Length > 0)); }
        catch { return; }
        bool any = false;
        var newTitles = new List<string>();
        foreach (var s in Sets())
        {
            // Guide sets are exempt from MinSet, since they can hold fewer than three places.
            if (!s.Complete || (s.Places.Count < MinSet && s.Kind != PlaceKind.Guide)) continue;
            // A key that is already stored means the set was rewarded before, so each set key is
            // rewarded at most once per account.
            if (!done.Add(s.Key)) continue;
            any = true;
            newTitles.Add(s.Key + "\t" + s.Title);
            // One ticket per newly completed set.
            GameState.Tickets++;
            Debug.Log($"Samling klar: {s.Title}");
            Celebrate.Instance?.Banner(string.Format(S.AlbumSetDone, s.Title), Palette.Legendary);
        }
        if (any)
        {
            try
            {
                // The key list is rewritten in full, while titles are appended to the existing
                // title text.
                PlayerPrefs.SetString(DoneKey, string.Join("\n", done));
                var old = PlayerPrefs.GetString(DoneTitlesKey, "") ?? "";
                PlayerPrefs.SetString(DoneTitlesKey, (old.Length > 0 ? old + "\n" : "") + string.Join("\n", newTitles));
                PlayerPrefs.Save();
            }
            catch { }
        }
    }

    void Refresh()
    {
        // Pushes the next automatic rebuild 3 seconds ahead; Update rebuilds again after that
        // while the panel stays open.
        _nextRefresh = Time.unscaledTime + 3;
        foreach (var g in _rows) Destroy(g);
        _rows.Clear();

        // Usable width is the panel width minus the two 24-unit viewport margins; y starts at the
        // content top and decreases as rows are added.
        float w = W - 48, y = 0;
        var museum = Ui.Button(_content, "Museum", GeoLang.T("HH_Museum", "Mitt museum"), Palette.Primary, MuseumRoom.Open, 32);
        // The museum button is 96 high and the next section starts 24 below it.
        Place(museum.transform as RectTransform, 0, y, w, 96); _rows.Add(museum.gameObject); y -= 120;

        var q = Quests.Instance;
        // The streak badge appears beside the heading only when the streak is above zero.
        y = Section(S.QuestsTitle, y, w, q != null && q.Streak > 0 ? string.Format(S.StreakDays, q.Streak) : null);
        if (q != null)
        {
            foreach (var it in q.Today)
                y = Row(y, w, it.done ? Palette.Success : Palette.Roslagen4,
                    Quests.Text(it), $"{it.progress}/{it.target}",
                    it.target > 0 ? (float)it.progress / it.target : 0f, it.done, null);
        }
        // Also shows when today's list is empty, since 0 equals 0.
        if (q != null && q.DoneCount == q.Today.Count) y = Note(y, w, S.QuestsTomorrow);
        y -= 24;

        // Badge, code and discovered sections are left out entirely when they have nothing to
        // show.
        var earned = AccountExtras.EarnedWithCategories();
        if (earned.Count > 0)
        {
            y = Section(GeoLang.T("WalkBadges", "Märken"), y, w, null);
            y = BadgeChips(y, w, earned);
            y -= 24;
        }
        if (AccountExtras.CodesEnabled)
        {
            y = Codes(y, w);
            y -= 24;
        }

        var mine = MineByType();
        if (mine.Count > 0)
        {
            y = Section(S.DiscoveredTitle, y, w, null);
            y = Chips(y, w, mine);
            y -= 24;
        }
        y = Section(S.AlbumSetsTitle, y, w, null);
        var sets = Sets();
        if (sets.Count == 0) y = Note(y, w, S.AlbumEmpty);
        foreach (var s in sets)
        {
            var set = s;
            // Only incomplete sets get a tap action, which heads to their nearest unfinished
            // place; the fraction divides safely because every set has at least one place.
            y = Row(y, w, PlaceMarker.KindColor(s.Kind), s.Title, $"{s.Found}/{s.Places.Count}", (float)s.Found / s.Places.Count,
                s.Complete, s.Complete ? (Action)null : () => GoToNearest(set));
        }
        // Total content height is the distance y has moved down plus 20 of bottom padding.
        _content.sizeDelta = new Vector2(0, -y + 20);
    }

    /// <summary>Allt man samlat in, räknat per hittningstyp.</summary>
    public static List<(string name, PlaceKind kind, int count, int itemType)> MineByType()
    {
        var list = new List<(string name, PlaceKind kind, int count, int itemType)>();
        int creatures = 0;
        // A null type list is treated as empty.
        foreach (var t in Progress.Types ?? new Progress.TypeCount[0])
        {
            if (t == null || t.n <= 0) continue;
            // Creature ids are summed into one chip with itemType -1 instead of one chip each.
            if (Array.IndexOf(AppCreatures, t.id) >= 0) { creatures += t.n; continue; }
            // Other ids are listed only if they are in AppTypes and have a non-blank name.
            if (Array.IndexOf(AppTypes, t.id) < 0 || string.IsNullOrWhiteSpace(t.name)) continue;
            string raw = t.name.Trim();
            list.Add((GeoLang.T(raw, raw), PlaceKinds.FromItemType(t.id.ToString(), raw), t.n, t.id));
        }
        if (creatures > 0) list.Add((S.KindCreature, PlaceKind.Creature, creatures, -1));
        return list.OrderByDescending(x => x.count).ToList();
    }

    /// <summary>Märkena i rutnät, fyra i bredd (tre på smal yta).</summary>
    float BadgeChips(float y, float w, List<AccountExtras.Badge> items)
    {
        // Four columns above 760 units of width, else three. Example: w = 632 gives three columns
        // of (632 - 24) / 3 ≈ 202.7 each.
        int cols = w > 760 ? 4 : 3;
        const float gap = 12, h = 190;
        float cw = (w - gap * (cols - 1)) / cols;
        for (int i = 0; i < items.Count; i++)
        {
            int col = i % cols, row = i / cols;
            var cell = Ui.Panel(_content, "Badge", new Color(0, 0, 0, 0), false);
            cell.GetComponent<Image>().raycastTarget = false;
            Place(cell, col * (cw + gap), y - row * (h + gap), cw, h);
            _rows.Add(cell.gameObject);

            var b = items[i];
            // A "cat_" prefix is stripped so the rest of the id picks the glyph.
            string glyph = b.Id.StartsWith("cat_") ? b.Id.Substring(4) : b.Id;
            Color c1, c2; int sides;
            // A positive tier picks the tier colors and shape; otherwise the badge's own color
            // does.
            if (b.Tier > 0) (c1, c2, sides) = BadgePatch.Tier(b.Tier);
            else (c1, c2, sides) = BadgePatch.ForColor(b.Color);
            var patch = BadgePatch.Create(cell, BadgePatch.Glyph(glyph), b.Banner(), c1, c2, sides, b.Earned, 124);
            patch.anchorMax = patch.anchorMin = new Vector2(0.5f, 1);
            patch.anchoredPosition = new Vector2(0, -64);

            // Text direkt under mönstret.
            var t = Ui.Label(cell, "Title", items[i].Title(), 22, Palette.Roslagen0, TextAnchor.UpperCenter);
            t.raycastTarget = false;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 14;
            t.resizeTextMaxSize = 22;
            t.rectTransform.anchorMin = new Vector2(0, 0);
            t.rectTransform.anchorMax = new Vector2(1, 0);
            t.rectTransform.pivot = new Vector2(0.5f, 0);
            t.rectTransform.offsetMin = new Vector2(2, 0);
            t.rectTransform.offsetMax = new Vector2(-2, 64);
        }
        // Rows are counted with ceiling division, and the returned y sits below the last grid row
        // including its gap.
        int rows = (items.Count + cols - 1) / cols;
        return y - rows * (h + gap);
    }

    /// <summary>Koder (aktiva och intjänade) och progressionen mot nästa.</summary>
    float Codes(float y, float w)
    {
        var cfg = AccountExtras.Codes;
        y = Section(GeoLang.T("MyCodes", "Mina koder"), y, w, null);
        foreach (var act in AccountExtras.ActiveNow)
        {
            // Guidekoden gäller namngivna guider.
            string det = GeoLang.T("Validuntil", "Giltig till") + " " + AccountExtras.FormatUntil(act.Until);
            // Non-day passes that list guide names show those names ahead of the validity date.
            if (act.PassType != "day" && act.GuideNames != null && act.GuideNames.Length > 0)
                det = string.Format(GeoLang.T("CodeAppliesTo", "Gäller: {0}"), string.Join(", ", act.GuideNames)) + "  ·  " + det;
            y = Row(y, w, Palette.Legendary,
                string.Format(GeoLang.T("CodeActiveRow", "Kod aktiv: {0}"), AccountExtras.Describe(act)), "", 1f, false, null);
            // Moving up 6 places the note closer under the row, whose returned y already includes
            // a 12-unit gap.
            y = Note(y + 6, w, det);
        }
        foreach (var pass in AccountExtras.Unused)
        {
            // Intjänade koder som ännu inte använts.
            if (pass.PassType == "day")
            {
                y = Row(y, w, Palette.Epic, GeoLang.T("ActivateDayPass", "Aktivera dagspass"), "", 0, false,
                    () => { if (!_activating) StartCoroutine(ActivateDay(pass)); });
                y = Note(y + 6, w, GeoLang.T("EarnedDayPass", "Dagspass – alla guider i 24 timmar"));
            }
            else
            {
                y = Row(y, w, Palette.Rare, GeoLang.T("EarnedGuideCode", "Guidekod – en guide i 24 timmar"), "", 0, false, null);
                y = Note(y + 6, w, GeoLang.T("EarnedGuideCodeHint", "Använd guidekoden på en låst guides startsida."));
            }
        }
        // Shown only while the next step is above the score; the label takes the localized pass
        // text up to its en dash, and the bar fraction is clamped to 0..1.
        if (cfg != null && cfg.NextStep > cfg.Score)
            y = Row(y, w, Palette.Primary,
                string.Format(GeoLang.T("NextEarnedCode", "{0} poäng kvar till nästa kod"), cfg.NextStep - cfg.Score) + "  ·  " +
                GeoLang.T(cfg.NextType == "day" ? "EarnedDayPass" : "EarnedGuideCode", "").Split('–')[0].Trim(),
                "", Mathf.Clamp01((float)cfg.Score / cfg.NextStep), false, null);
        return y;
    }

    IEnumerator ActivateDay(AccountExtras.EarnedPass pass)
    {
        _activating = true;
        // A null result means the request failed; a non-blank Errmsg gives the purchase failure
        // text; otherwise Infomsg is shown, and only non-blank messages make a toast.
        yield return AccountExtras.Activate(pass, 0, r =>
        {
            string msg = r == null ? GeoLang.T("InternetProblem", "Problem med funktionen, verifiera din internetkoppling") :
                         !string.IsNullOrWhiteSpace(r.Errmsg) ? GeoLang.T("PurchaseFailed", "Köpet kunde inte genomföras") : r.Infomsg;
            if (!string.IsNullOrWhiteSpace(msg)) _hud.Toast(msg, 4f);
        });
        // The flag is cleared and the list rebuilt once the coroutine is done, whatever the
        // outcome.
        _activating = false;
        Refresh();
    }

    float Chips(float y, float w, List<(string name, PlaceKind kind, int count, int itemType)> items)
    {
        // Type chips use three columns above 760 units of width, else two.
        int cols = w > 760 ? 3 : 2;
        const float gap = 12, h = 64;
        float cw = (w - gap * (cols - 1)) / cols;
        for (int i = 0; i < items.Count; i++)
        {
            int col = i % cols, row = i / cols;
            var cell = Ui.Panel(_content, "Type", new Color(1, 1, 1, 0.55f), true);
            cell.GetComponent<Image>().raycastTarget = false;
            Place(cell, col * (cw + gap), y - row * (h + gap), cw, h);
            _rows.Add(cell.gameObject);

            var dot = Ui.Circle(cell, "Dot", 26, PlaceMarker.KindColor(items[i].kind));
            dot.anchorMax = dot.anchorMin = new Vector2(0, 0.5f);
            dot.anchoredPosition = new Vector2(26, 0);
            dot.GetComponent<Image>().raycastTarget = false;

            var name = Ui.Label(cell, "Name", items[i].name, 26, Palette.Roslagen0, TextAnchor.MiddleLeft);
            name.raycastTarget = false;
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 16;
            name.resizeTextMaxSize = 26;
            name.rectTransform.anchorMin = Vector2.zero;
            name.rectTransform.anchorMax = Vector2.one;
            name.rectTransform.offsetMin = new Vector2(48, 4);
            name.rectTransform.offsetMax = new Vector2(-70, -4);

            var count = Ui.Label(cell, "N", items[i].count.ToString(), 28, Palette.Roslagen2, TextAnchor.MiddleRight);
            count.fontStyle = FontStyle.Bold;
            count.raycastTarget = false;
            count.rectTransform.anchorMin = new Vector2(1, 0);
            count.rectTransform.anchorMax = new Vector2(1, 1);
            count.rectTransform.offsetMin = new Vector2(-72, 0);
            count.rectTransform.offsetMax = new Vector2(-14, 0);
        }
        int rows = (items.Count + cols - 1) / cols;
        return y - rows * (h + gap);
    }

    /// <summary>
    /// A heading is 52 high and the returned y leaves a 10-unit gap; the optional right text sits
    /// in a 300-wide badge at the right edge.
    /// </summary>
    float Section(string text, float y, float w, string right)
    {
        var title = Ui.Label(_content, "Section", text, 34, Palette.Roslagen1, TextAnchor.MiddleLeft);
        title.fontStyle = FontStyle.Bold;
        title.raycastTarget = false;
        Place(title.rectTransform, 0, y, w, 52);
        _rows.Add(title.gameObject);

        if (right != null)
        {
            var b = Ui.Panel(_content, "Streak", Palette.Legendary, true);
            b.GetComponent<Image>().raycastTarget = false;
            Place(b, w - 300, y - 4, 300, 44);
            var t = Ui.Label(b, "T", right, 26, Color.white, TextAnchor.MiddleCenter);
            t.fontStyle = FontStyle.Bold;
            t.raycastTarget = false;
            Ui.Stretch(t.rectTransform, 6);
            _rows.Add(b.gameObject);
        }
        return y - 62;
    }

    /// <summary>
    /// A note line is 44 high, and the returned y leaves a 6-unit gap.
    /// </summary>
    float Note(float y, float w, string text)
    {
        var t = Ui.Label(_content, "Note", text, 26, Palette.Gray3, TextAnchor.MiddleLeft);
        t.fontStyle = FontStyle.Italic;
        t.raycastTarget = false;
        Place(t.rectTransform, 0, y, w, 44);
        _rows.Add(t.gameObject);
        return y - 50;
    }

    /// <summary>En rad med färgad prick, text och stapel. Med tryck om den ska leda någonstans.</summary>
    float Row(float y, float w, Color dot, string text, string count, float frac, bool done, Action tap)
    {
        // Finished rows get a faint success tint; every row is 96 high and is followed by a
        // 12-unit gap.
        var row = Ui.Panel(_content, "Row", done ? new Color(Palette.Success.r, Palette.Success.g, Palette.Success.b, 0.16f) : new Color(1, 1, 1, 0.55f), true);
        Place(row, 0, y, w, 96);
        _rows.Add(row.gameObject);
        // Only rows with an action become buttons; the others turn off raycasts on their image so
        // it does not take pointer events.
        if (tap != null)
        {
            var btn = row.gameObject.AddComponent<Button>();
            btn.targetGraphic = row.GetComponent<Image>();
            btn.onClick.AddListener(() => tap());
            row.gameObject.AddComponent<ButtonFeel>();
        }
        else row.GetComponent<Image>().raycastTarget = false;

        var circle = Ui.Circle(row, "Dot", 40, dot);
        circle.anchorMin = circle.anchorMax = new Vector2(0, 0.5f);
        circle.anchoredPosition = new Vector2(38, 8);
        circle.GetComponent<Image>().raycastTarget = false;
        if (done) Ui.Circle(circle, "In", 16, Color.white).GetComponent<Image>().raycastTarget = false;

        var name = Ui.Label(row, "Text", text, 28, Palette.Roslagen0, TextAnchor.MiddleLeft);
        name.raycastTarget = false;
        name.resizeTextForBestFit = true;
        name.resizeTextMinSize = 20;
        name.resizeTextMaxSize = 28;
        name.rectTransform.anchorMin = new Vector2(0, 0);
        name.rectTransform.anchorMax = new Vector2(1, 1);
        name.rectTransform.offsetMin = new Vector2(74, 26);
        name.rectTransform.offsetMax = new Vector2(-110, -8);

        var cnt = Ui.Label(row, "Count", count, 28, done ? Palette.Green0 : Palette.Roslagen2, TextAnchor.MiddleRight);
        cnt.fontStyle = FontStyle.Bold;
        cnt.raycastTarget = false;
        cnt.horizontalOverflow = HorizontalWrapMode.Overflow;
        cnt.rectTransform.anchorMin = new Vector2(1, 0);
        cnt.rectTransform.anchorMax = new Vector2(1, 1);
        cnt.rectTransform.offsetMin = new Vector2(-110, 26);
        cnt.rectTransform.offsetMax = new Vector2(-18, -8);

        var track = Ui.Panel(row, "Track", new Color(0.13f, 0.23f, 0.32f, 0.12f), true);
        track.GetComponent<Image>().raycastTarget = false;
        track.anchorMin = new Vector2(0, 0);
        track.anchorMax = new Vector2(1, 0);
        track.pivot = new Vector2(0, 0);
        track.offsetMin = new Vector2(74, 14);
        track.offsetMax = new Vector2(-18, 24);
        var fill = Ui.Panel(track, "Fill", done ? Palette.Success : Palette.Primary, true);
        fill.GetComponent<Image>().raycastTarget = false;
        fill.anchorMin = Vector2.zero;
        // Fill width is clamped to at least 2 percent, so zero progress still shows a sliver.
        // Example: frac 0 gives 0.02, and 5/12 gives about 0.42.
        fill.anchorMax = new Vector2(Mathf.Clamp(frac, 0.02f, 1f), 1);
        fill.offsetMin = fill.offsetMax = Vector2.zero;

        return y - 96 - 12;
    }

    /// <summary>
    /// Anchor and pivot sit at the top-left, so x and y are measured from the content's top-left
    /// corner, with y negative going down.
    /// </summary>
    static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    void GoToNearest(Set s)
    {
        var gb = GameBootstrap.Instance;
        if (gb == null || gb.Player == null) return;
        var me = gb.Player.transform.position;
        HhPlace best = null;
        float bestD = float.MaxValue;
        Vector3 bestP = Vector3.zero;
        foreach (var pl in s.Places)
        {
            // Guides that are done and places already discovered are skipped, so only unfinished
            // targets compete for the nearest one.
            if (s.Kind == PlaceKind.Guide ? GuidePass.IsDone(GuidePass.GuideIdOf(pl)) : PlaceManager.IsDiscovered(pl)) continue;
            var l = GameBootstrap.Frame.ToLocal(pl.Latitude, pl.Longitude);
            var wpos = new Vector3((float)l.x, 0, (float)l.z);
            float d = Vector3.Distance(new Vector3(me.x, 0, me.z), wpos);
            if (d < bestD) { bestD = d; best = pl; bestP = wpos; }
        }
        if (best == null) return;                       // allt hittat redan
        _panel.gameObject.SetActive(false);
        Dock.Instance?.Refresh();
        // The toast shows the place name and its distance rounded to whole units.
        _hud.Toast(string.Format(S.AlbumGoTo, best.Name, Mathf.RoundToInt(bestD)), 3.5f);
        // The second argument tells GoTo whether the target is more than 150 units away.
        _places.GoTo(bestP, bestD > 150);
    }
}
