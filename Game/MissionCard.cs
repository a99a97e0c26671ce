using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The brief, unrolled like a scroll at first start and whenever "Mission" is asked for: four
/// numbered things to do and, when known, the next goal. Closed with an OK or the ×; the Mission
/// button can call it any time. Ink on parchment between two wooden rods with brass knobs.</summary>
public class MissionCard : MonoBehaviour
{
    public static MissionCard Instance { get; private set; }

    Hud _hud;
    RectTransform _panel;
    float H = 1120f;
    RectTransform _close;
    readonly List<(Text num, Text text)> _rows = new();
    Text _goal;
    float _startAt;
    bool _done;

    const string SeenPref = "hh_mission_seen";

    static readonly Color Ink = Palette.Hex("3B2A1A"), RedInk = Palette.Hex("8C2F1C"),
                          Wood = Palette.Hex("5A3A22"), Brass = Palette.Hex("B08D57");

    const float W = 880f;
    RectTransform _body, _rodTop, _rodBot;
    Image _goalPill;
    Text _title;
    RectTransform _line;
    Button _ok;

    public static MissionCard Create(Hud hud)
    {
        var m = hud.gameObject.AddComponent<MissionCard>();
        m._hud = hud;
        Instance = m;
        return m;
    }

    void Start() { _startAt = Time.time; }     // the clock starts when the world exists, not at script load

    // Under -hhshot tests the card stays out of frame unless -hhmission asks for it
    static bool InTest
    {
        get
        {
            var a = AutoShot.AllArgs();
            return System.Array.IndexOf(a, "-hhshot") >= 0 && System.Array.IndexOf(a, "-hhmission") < 0;
        }
    }

    void Update()
    {
        if (_done || _hud == null) return;
        float t = Time.time - _startAt;
        // A five-second grace after Start lets the world settle before any card or toast appears.
        if (t < 5f || InTest) return;
        // _done stays false here, so the check repeats each frame until the covering screen or
        // other card is gone.
        if (ObjectScene.Covering || MuseumRoom.IsOpen || _hud.CardOpen) return;  // the mission waits its turn
        bool seen = false; try { seen = PlayerPrefs.GetInt(SeenPref, 0) == 1; } catch { }
        // Marked seen only after Open() has run, so the first unroll happens once per install;
        // PlayerPrefs failures are swallowed and just leave the card to reopen next start.
        if (!seen) { _done = true; Open(); try { PlayerPrefs.SetInt(SeenPref, 1); PlayerPrefs.Save(); } catch { } return; }
        // smaller moments: a toast when the next thing to build is known (you're not asked for it — but you're told)
        if (Progress.Loaded && (!Session.LoggedIn || SmallFinds.TotalLoaded)
            || t >= 25f)  // fallback: still say it, just later
        {
            _done = true;
            string goal = NextGoal();
            if (!string.IsNullOrEmpty(goal)) _hud.Toast(string.Format(S.NextGoal, goal), 5f);
        }
    }

    // the closest thing to reach next: the next boat by number of finds (rowboat, sail or motor boat,
    // submarine), otherwise the next level
    public static string NextGoal()
    {
        // Boat goals need the find count, which only counts for a signed-in player; otherwise it
        // falls through to the level goal.
        if (Session.LoggedIn && SmallFinds.TotalLoaded)
        {
            int n = TestMode.Finds;
            if (n < Craft.RowboatAt) return string.Format(S.GoalCraft, S.Rowboat, Craft.RowboatAt - n);
            // The second boat depends on the era: before 1900 a sailboat, from then on a
            // motorboat. Example: 3 finds with SailAt at 10 gives "7" more.
            if (n < Craft.SailAt) return string.Format(S.GoalCraft, AmbientLife.Era < 1900 ? S.Sailboat : S.Motorboat, Craft.SailAt - n);
            if (n < Craft.SubAt) return string.Format(S.GoalCraft, S.Submarine, Craft.SubAt - n);
        }
        if (Progress.Loaded)
        {
            // Levels.Range(l).hi is the score that ends level l; the goal names level l+1 and
            // shows how far off it is, floored at 1 so it never reads "0 more". No level goal is
            // given from level 4 up, or when max is not positive.
            int l = Levels.FromXp(Progress.Score), reach = Levels.Range(l).hi;
            if (reach > 0 && l + 1 < 5)
                return string.Format(S.GoalLevel, Levels.Name(l + 1), Mathf.Max(1, reach - Progress.Score));
        }
        return null;
    }

    /// <summary>Unroll it again, on demand — the HUD's Mission button.</summary>
    public void Open()
    {
        // The card is built lazily on first open, so players who never see it cost nothing.
        if (_panel == null) Build();
        var goal = NextGoal();
        _goal.text = string.IsNullOrEmpty(goal) ? "" : string.Format(S.NextGoal, goal);
        // The pill is shown or hidden before Layout, which reads activeSelf to decide whether to
        // reserve room for it.
        _goalPill.gameObject.SetActive(!string.IsNullOrEmpty(goal));
        _panel.gameObject.SetActive(true);
        Layout();
        _panel.SetAsLastSibling();
        // Stops any unroll still running so a second press restarts from nearly closed instead of
        // two coroutines fighting over the scale.
        StopAllCoroutines();
        StartCoroutine(Unroll());
    }

    void Close()
    {
        if (_panel != null) _panel.gameObject.SetActive(false);
    }

    // the scroll starts almost closed and eases open over half a second
    IEnumerator Unroll()
    {
        float t = 0f;
        while (t < 1f)
        {
            // Unscaled time keeps the unroll moving even if the game is paused; dividing by 0.5
            // makes t reach 1 in half a second.
            t = Mathf.Min(1f, t + Time.unscaledDeltaTime / 0.5f);
            // Ease-out cubic: at t = 0.5, k = 0.875, so most of the opening happens early.
            float k = 1f - Mathf.Pow(1f - t, 3f);
            SetOpen(Mathf.Lerp(0.04f, 1f, k));
            yield return null;
        }
    }

    // the rods ride out to either end as the sheet between them opens
    void SetOpen(float k)
    {
        _body.localScale = new Vector3(1f, k, 1f);
        // H is the sheet height from the last Layout; the 6 units push each rod just beyond the
        // sheet's edge.
        _rodTop.anchoredPosition = new Vector2(0f, H / 2f * k + 6f);
        _rodBot.anchoredPosition = new Vector2(0f, -H / 2f * k - 6f);
    }

    RectTransform Rod(RectTransform parent, string name)
    {
        var rod = Ui.Panel(parent, name, Wood);
        rod.GetComponent<Image>().raycastTarget = false;
        Ui.Place(rod, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(940f, 40f));
        rod.pivot = new Vector2(0.5f, 0.5f);
        var shine = Ui.Panel(rod, "Shine", new Color(1f, 0.9f, 0.7f, 0.18f));
        shine.GetComponent<Image>().raycastTarget = false;
        Ui.Place(shine, new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(910f, 8f));
        foreach (float x in new[] { -484f, 484f })       // brass knobs at the ends
        {
            var k = new GameObject("Knob", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            k.SetParent(rod, false);
            var kimg = k.GetComponent<Image>();
            kimg.sprite = Ui.CircleSprite(); kimg.color = Brass; kimg.raycastTarget = false;
            Ui.Place(k, new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(58, 58));
            k.pivot = new Vector2(0.5f, 0.5f);
        }
        return rod;
    }

    void Build()
    {
        var canvas = _hud.Canvas;
        _panel = new GameObject("Mission", typeof(RectTransform)).GetComponent<RectTransform>();
        _panel.SetParent(canvas, false);
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), new Vector2(0f, +30), new Vector2(W + 120f, H + 100f));
        _panel.pivot = new Vector2(0.5f, 0.5f);

        // ---- the parchment ----------------------------------------------------
        _body = new GameObject("Parchment", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        _body.SetParent(_panel, false);
        var bimg = _body.GetComponent<Image>();
        bimg.sprite = Ui.ParchmentSprite(); bimg.type = Image.Type.Sliced; bimg.color = Color.white;
        var bshadow = _body.gameObject.AddComponent<Shadow>();
        bshadow.effectColor = new Color(0.17f, 0.12f, 0.08f, 0.35f); bshadow.effectDistance = new Vector2(0, -10);
        Ui.Place(_body, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, H));
        _body.pivot = new Vector2(0.5f, 0.5f);

        // rods (top and bottom) overlapping the sheet
        _rodTop = Rod(_panel, "RodTop");
        _rodBot = Rod(_panel, "RodBottom");

        // ---- text -------------------------------------------------------------
        _title = Ui.Label(_body, "Title", S.MissionTitle, 50, Ink, TextAnchor.UpperCenter);
        _title.font = Ui.TitleFont;
        _line = Ui.Panel(_body, "Line", new Color(Ink.r, Ink.g, Ink.b, 0.35f), false).GetComponent<RectTransform>();
        _line.GetComponent<Image>().raycastTarget = false;

        string[] steps = { S.Mission1, S.Mission2, S.Mission3, S.Mission4 };
        for (int i = 0; i < steps.Length; i++)
        {
            var num = Ui.Label(_body, "N" + i, (i + 1) + ".", 40, RedInk, TextAnchor.UpperRight);
            num.font = Ui.TitleFont;
            var txt = Ui.Label(_body, "R" + i, steps[i], 32, Ink, TextAnchor.UpperLeft);
            Ui.Lock(txt); Ui.Lock(num);
            _rows.Add((num, txt));
        }

        _goalPill = Ui.Panel(_body, "GoalPill", Ui.Teal).GetComponent<Image>();
        _goalPill.raycastTarget = false;
        _goal = Ui.Label((RectTransform)_goalPill.transform, "Goal", "", 32, Color.white, TextAnchor.MiddleCenter);
        _goal.font = Ui.TitleFont;
        Ui.Lock(_goal);
        var grt = _goal.rectTransform;
        grt.anchorMin = Vector2.zero; grt.anchorMax = Vector2.one;
        grt.offsetMin = new Vector2(28, 10); grt.offsetMax = new Vector2(-28, -10);

        _ok = Ui.Fit(Ui.Button(_body, "Ok", S.Close, Palette.Primary, Close, 34, Ui.Paper), 20);

        // × at the scroll's corner
        var pop = Ui.Popup(_panel, Close, true);
        _close = pop.transform as RectTransform;

        Layout();
        // Shown fully open after building; Open then restarts the unroll from 0.04.
        SetOpen(1f);
    }

    static float TextH(Text t, float width)
    {
        // Best-fit is turned off so the measured height is for the label's set font size, not a
        // shrunk one.
        var s = t.GetGenerationSettings(new Vector2(width, 0f)); s.resizeTextForBestFit = false;
        // Dividing by pixelsPerUnit turns generator pixels into layout units; the 0.01 floor
        // avoids dividing by zero.
        return t.cachedTextGeneratorForLayout.GetPreferredHeight(t.text ?? "", s) / Mathf.Max(0.01f, t.pixelsPerUnit);
    }

    void Layout()
    {
        // y runs downward from the sheet's top; each block is placed at -y and then y grows by its
        // height plus spacing.
        float y = 50f;
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -y), new Vector2(600f, 70f));
        y += 82f;
        Ui.Place(_line, new Vector2(0.5f, 1f), new Vector2(0, -y), new Vector2(560f, 2f));
        y += 30f;

        const float numW = 70f, textW = 680f;
        foreach (var (num, t) in _rows)
        {
            // A row is as tall as the taller of its number and its text, so wrapped steps push the
            // next row down.
            float h = Mathf.Max(TextH(t, textW), TextH(num, numW)) + 4f;
            Ui.Place(num.rectTransform, new Vector2(0f, 1f), new Vector2(40, -y), new Vector2(numW, h));
            Ui.Place(t.rectTransform, new Vector2(0f, 1f), new Vector2(130, -y), new Vector2(textW, h));
            y += h + 26f;
        }

        y += 14f;
        float gw = 740f;
        if (_goalPill.gameObject.activeSelf)
        {
            // 56 matches the goal label's 28-unit side insets, and 28 its 10-unit top and bottom
            // plus slack; 84 is the minimum pill height.
            float gh = Mathf.Max(84f, TextH(_goal, gw - 56f) + 28f);
            Ui.Place(_goalPill.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0, -y), new Vector2(gw, gh));
            y += gh + 26f;
        }

        Ui.Place(_ok.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0, -y), new Vector2(360, Ui.BtnH));
        y += Ui.BtnH + 56f;

        // The sheet height is whatever the content needs, and SetOpen uses it for rod positions.
        H = y;
        _body.sizeDelta = new Vector2(W, H);
        // The panel stays 100 units taller than the sheet so the rods, sitting past its edges,
        // still fit.
        _panel.sizeDelta = new Vector2(1034f, H + 100f);      // room for the rods to ride out past the sheet

        // × near the sheet's top corner
        _close.pivot = _close.anchorMin = _close.anchorMax = new Vector2(1f, 1f);
        _close.anchoredPosition = new Vector2(-147f, -96f);
        _close.sizeDelta = new Vector2(78f, 78f);
    }

    // whatever covers the screen closes the card
    void LateUpdate()
    {
        // Runs after Update so a scene or museum opened this frame hides the card at once; it
        // stays built for the next Open.
        if (_panel != null && _panel.gameObject.activeSelf && (ObjectScene.Covering || MuseumRoom.IsOpen))
            _panel.gameObject.SetActive(false);
    }
}
