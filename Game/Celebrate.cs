/*
 * Turns game events into sound and visual rewards over the town view. Create builds the component,
 * its audio source and an effects layer on the HUD canvas, then subscribes four handlers to
 * GameEvents, which OnDestroy removes. Discoveries, claims and point awards spawn 3D particle
 * bursts, screen confetti and orbs that fly from a start point into the HUD's XP bar, each driven
 * by a coroutine on unscaled time. Level-ups wait in a queue that Update drains one at a time into
 * a modal panel, holding back while a HUD card is open. Sounds load from Resources where present,
 * and otherwise come from clips synthesized by Tones.
 */
using System.Collections;
using System.Collections.Generic;
using TelroRix.Shared;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's reward beats, all without leaving the town view: a rising chime when a
/// place is marked, a fanfare + confetti splash above the place when it's claimed,
/// points that fly from the world into the XP bar, and level-ups that throw a banner
/// over everything.
/// </summary>
public class Celebrate : MonoBehaviour
{
    /// <summary>
    /// Supplies the canvas, the XP bar and the CardOpen flag. Create sets it before Build runs,
    /// because Build parents the effects layer under its canvas.
    /// </summary>
    Hud _hud;
    AudioSource _audio;
    AudioClip _chime;
    AudioClip _fanfare;
    AudioClip _levelClip;
    /// <summary>
    /// Layer that parents every orb, confetti piece and floating label, so screen points are
    /// converted into its local space before use.
    /// </summary>
    RectTransform _fx;
    RectTransform _levelPanel;
    /// <summary>
    /// Unscaled time after which Update hides the level panel, set six seconds after each
    /// ShowLevel.
    /// </summary>
    float _levelUntil;
    Text _levelNum;
    Text _levelName;
    Image _levelBadge;

    /// <summary>
    /// Points to the most recent Create result; a second Create overwrites it.
    /// </summary>
    public static Celebrate Instance { get; private set; }

    /// <summary>Everything the game rewards with hangs off events, so the world stays decoupled.</summary>
    public static Celebrate Create(Hud hud)
    {
        // The order matters: _hud must be assigned before Build, and the handlers are subscribed
        // only after Build has made the audio source and effects layer.
        var c = new GameObject("Celebrate").AddComponent<Celebrate>();
        c._hud = hud;
        Instance = c;
        c.Build();
        GameEvents.Discovered += c.OnDiscovered;
        GameEvents.PointsAwarded += c.OnPoints;
        GameEvents.Claimed += c.OnClaimed;
        GameEvents.LevelUp += c.OnLevelUp;
        return c;
    }

    /// <summary>
    /// The events are static, so without these removals they would keep calling a destroyed
    /// component.
    /// </summary>
    void OnDestroy()
    {
        GameEvents.Discovered -= OnDiscovered;
        GameEvents.Claimed -= OnClaimed;
        GameEvents.LevelUp -= OnLevelUp;
        GameEvents.PointsAwarded -= OnPoints;
    }

    // --- build ---------------------------------------------------------------

    void Build()
    {
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        _audio.spatialBlend = 0f;
        _audio.volume = 0.32f;
        // Resources.Load yields null for a missing asset, so ?? falls back to a synthesized clip;
        // the level-up clip is always synthesized.
        _chime   = Resources.Load<AudioClip>("Sounds/gs_discover") ?? Tones("Chime", new[] { 1046.5f, 1318.5f, 1568.0f }, 0.07f, 0.55f);
        _fanfare = Resources.Load<AudioClip>("Sounds/gs_claim") ?? Tones("Fanfare", new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f }, 0.09f, 0.90f);
        _levelClip = Tones("LevelUp", new[] { 392.0f, 523.25f, 659.25f, 783.99f, 1046.5f, 1568.0f }, 0.10f, 1.30f);

        _fx = new GameObject("CelebrateFx", typeof(RectTransform)).GetComponent<RectTransform>();
        _fx.SetParent(_hud.Canvas, false);
        Ui.Stretch(_fx, 0f);
    }

    /// <summary>
    /// A null marker ends the handler at once, with no sound. Otherwise the burst is tinted with
    /// the marker's kind color 1.5 units above it, and the orb starts 1.2 units above it.
    /// </summary>
    void OnDiscovered(PlaceMarker m, int xp)
    {
        if (m == null) return;
        var c = PlaceMarker.KindColor(m.Kind);
        WorldBurst(m.transform.position + Vector3.up * 1.5f, c, 40, 5f);
        if (xp > 0) StartCoroutine(FlyXp(m.transform.position + Vector3.up * 1.2f, xp, c));
        Play(_chime);
    }

    void OnClaimed(PlaceMarker m, int xp)
    {
        // With no marker or with the ObjectScene open, the world position is not used and the orb
        // starts at a fixed screen point. Confetti, fanfare and Vibrate follow in every case, even
        // when xp is zero.
        if (m != null && !ObjectScene.IsOpen)
        {
            var gold = new Color(1f, 0.82f, 0.35f);
            WorldBurst(m.transform.position + Vector3.up * 1.5f, gold, 90, 7f);
            if (xp > 0) StartCoroutine(FlyXp(m.transform.position + Vector3.up * 2.5f, xp, gold));
        }
        else if (xp > 0)
        {
            // Screen point at the horizontal centre, 55% up the screen.
            StartCoroutine(FlyXpFromScreen(new Vector2(Screen.width * 0.5f, Screen.height * 0.55f), xp, new Color(1f, 0.82f, 0.35f)));
        }
        StartCoroutine(Confetti(70, 2.4f));
        Play(_fanfare);
        Vibrate();
    }

    /// <summary>
    /// Points fly to the XP bar for every reward source, not just discoveries.
    /// One beat, one language.
    /// </summary>
    void OnPoints(PlaceMarker m, int points)
    {
        // Zero or negative awards produce nothing at all.
        if (points <= 0) return;
        var gold = new Color(1f, 0.82f, 0.35f);
        // Kind color when a marker is given, gold otherwise; the start point follows the same
        // marker and ObjectScene test as OnClaimed.
        var c = m != null ? PlaceMarker.KindColor(m.Kind) : gold;
        if (m != null && !ObjectScene.IsOpen)
            StartCoroutine(FlyXp(m.transform.position + Vector3.up * 1.2f, points, c));
        else
            StartCoroutine(FlyXpFromScreen(new Vector2(Screen.width * 0.5f, Screen.height * 0.55f), points, c));
    }

    void OnLevelUp(int level)
    {
        // Level-ups queue up and are shown one at a time.
        _pendingLevels.Enqueue(level);
    }

    readonly System.Collections.Generic.Queue<int> _pendingLevels = new System.Collections.Generic.Queue<int>();

    /// <summary>
    /// A queued level is shown only when the panel is unbuilt or hidden and no HUD card is open. If
    /// two LevelUp events arrive in one frame, the first shows now and the second waits until the
    /// panel hides after six seconds or a tap.
    /// </summary>
    void Update()
    {
        if (_pendingLevels.Count > 0 && (_levelPanel == null || !_levelPanel.gameObject.activeSelf) && !_hud.CardOpen)
            ShowLevel(_pendingLevels.Dequeue());
        if (_levelPanel != null && _levelPanel.gameObject.activeSelf && Time.unscaledTime > _levelUntil)
            _levelPanel.gameObject.SetActive(false);
    }

    // --- world effects -------------------------------------------------------

    /// <summary>A one-shot burst of 3D particles at a world point — the "find" spark.</summary>
    public static void WorldBurst(Vector3 pos, Color color, int count, float speed)
    {
        // One throwaway object per burst, on PlaceMarker.WorldOnlyLayer.
        var go = new GameObject("Burst");
        go.layer = PlaceMarker.WorldOnlyLayer;
        go.transform.position = pos;
        var ps = go.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared first, because Unity rejects changing duration
        // while a system is playing.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = false;
        main.playOnAwake = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
        main.startColor = new ParticleSystem.MinMaxGradient(Color.white, color);
        main.gravityModifier = 0.6f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // With rateOverTime at zero, all particles come from the single burst at time zero. count
        // is cast to short, so it must stay within short range; callers here pass 14, 40 and 90.
        main.maxParticles = count;

        var emission = ps.emission;
        emission.rateOverTime = 0;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.4f;

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(color, 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;

        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each particle shrinks linearly to 20% of its start size over its life.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

        var r = go.GetComponent<ParticleSystemRenderer>();
        var mat = Look.Particles(Color.white);
        r.sharedMaterial = mat;
        // This cap is a fraction of the viewport, so no particle draws larger than 8% of the
        // screen.
        r.maxParticleSize = 0.08f;

        ps.Play();
        // The object goes at 2.5 s, past the 0.2 s emission plus 1.3 s longest lifetime; the
        // material is destroyed slightly later.
        Destroy(go, 2.5f);
        Destroy(mat, 2.6f);
    }

    // --- screen fx (drawn on the hud canvas) ----------------------------------

    /// <summary>Points literally fly from a world point into the XP bar: a glowing orb, eased out then sucked in, then the bar pulses when it lands.</summary>
    IEnumerator FlyXp(Vector3 world, int xp, Color color)
    {
        // With no main camera, no orb is shown.
        var cam = Camera.main;
        if (cam == null) yield break;
        var sp = cam.WorldToScreenPoint(world);
        // A negative z means the point is behind the camera, so the screen centre is used instead.
        // The clamps keep the start inside the screen: on a 1000×800 screen, x stays in 100–900
        // and y in 120–640.
        if (sp.z < 0) sp = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 1f);
        sp.x = Mathf.Clamp(sp.x, Screen.width * 0.1f, Screen.width * 0.9f);
        sp.y = Mathf.Clamp(sp.y, Screen.height * 0.15f, Screen.height * 0.8f);
        yield return FlyXpFromScreen(sp, xp, color);
    }

    /// <summary>The screen-space flight, for points with no world place.</summary>
    IEnumerator FlyXpFromScreen(Vector2 screen, int xp, Color color)
    {
        // Passing a null camera treats the point as overlay-canvas pixels. If conversion fails, no
        // orb is made. Without an XP bar, the target falls 400 units straight above the start.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_fx, screen, null, out var start)) yield break;
        var bar = _hud.XpBar;
        var to = start + new Vector2(0, 400);
        if (bar != null)
        {
            var c = new Vector3[4];
            bar.GetWorldCorners(c);
            // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the bar's
            // centre, converted with the same null-camera call.
            var wc = (c[0] + c[2]) * 0.5f;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_fx, new Vector2(wc.x, wc.y), null, out to);
        }

        var orb = Ui.Circle(_fx, "XpOrb", 84, color);
        orb.GetComponent<Image>().raycastTarget = false;
        var glow = Ui.Circle(orb, "Glow", 120, new Color(color.r, color.g, color.b, 0.35f));
        glow.GetComponent<Image>().raycastTarget = false;
        glow.SetAsFirstSibling();
        var label = Ui.Label(orb, "Xp", "+" + xp, 34, Color.white, TextAnchor.MiddleCenter);
        label.fontStyle = FontStyle.Bold;
        label.raycastTarget = false;
        var sh = label.gameObject.AddComponent<Shadow>();
        sh.effectColor = new Color(0, 0, 0, 0.45f);
        sh.effectDistance = new Vector2(0, -3);
        Ui.Stretch(label.rectTransform, 0f);
        orb.anchorMin = new Vector2(0.5f, 0.5f);
        orb.anchorMax = new Vector2(0.5f, 0.5f);

        // Fly up a beat, then ease in towards the bar (quadratic bezier) and shrink away.
        float t = 0f;
        // First phase, 0.35 s with ease-out e = 1−(1−t)²: the orb rises 90 units and grows from
        // 0.3 to 1.15. At t = 0.5, e = 0.75, so it sits 67.5 units up.
        while (t < 1f)
        {
            t = Mathf.Min(1f, t + Time.unscaledDeltaTime / 0.35f);
            float e = 1f - (1f - t) * (1f - t);
            orb.anchoredPosition = start + new Vector2(0, 90f * e);
            orb.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.15f, e);
            yield return null;
        }
        start = orb.anchoredPosition;
        // The control point lies 160 units right of the x midpoint and 220 above the higher end,
        // bowing the path up and right.
        var ctrl = new Vector2((start.x + to.x) * 0.5f + 160f, Mathf.Max(start.y, to.y) + 220f);
        t = 0f;
        // Second phase, 0.6 s with u = t², so the orb speeds up into the bar while shrinking to
        // 0.45. At t = 0.5, u = 0.25, and the start, control and target weights are 0.5625, 0.375
        // and 0.0625.
        while (t < 1f)
        {
            t = Mathf.Min(1f, t + Time.unscaledDeltaTime / 0.6f);
            float u = t * t;
            var p = (1 - u) * (1 - u) * start + 2 * (1 - u) * u * ctrl + u * u * to;
            orb.anchoredPosition = p;
            orb.localScale = Vector3.one * Mathf.Lerp(1.15f, 0.45f, u);
            yield return null;
        }
        Destroy(orb.gameObject);
        // Pulses the bar's parent when that is a RectTransform, otherwise the bar itself.
        if (bar != null) StartCoroutine(Pulse(bar.parent as RectTransform ?? bar));
    }

    /// <summary>
    /// Scale rises to 1.05 at the midpoint and returns over 0.35 s, then is set to exactly one to
    /// remove float drift.
    /// </summary>
    static IEnumerator Pulse(RectTransform rt)
    {
        if (rt == null) yield break;
        float t = 0f;
        while (t < 1f)
        {
            t = Mathf.Min(1f, t + Time.unscaledDeltaTime / 0.35f);
            rt.localScale = Vector3.one * (1f + 0.05f * Mathf.Sin(t * Mathf.PI));
            yield return null;
        }
        rt.localScale = Vector3.one;
    }

    /// <summary>
    /// Confetti pieces take these colors in turn by index.
    /// </summary>
    static readonly Color[] ConfettiColors = {
        Palette.Primary, Palette.Coral, Palette.Warning, Palette.Rare, Palette.Epic, Palette.Legendary, Color.white
    };

    /// <summary>Paper confetti falling across the screen, rotating as it goes.</summary>
    IEnumerator Confetti(int n, float seconds)
    {
        // Screen size is read once, so a resize mid-fall does not move the spawn area.
        var size = _fx.rect.size;
        var bits = new List<(RectTransform rt, Vector2 v, float spin)>();
        for (int i = 0; i < n; i++)
        {
            var rt = Ui.Panel(_fx, "Confetti", ConfettiColors[i % ConfettiColors.Length], false);
            rt.GetComponent<Image>().raycastTarget = false;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Random.Range(14, 24), Random.Range(24, 40));
            // Pieces start 20–400 units above the top edge at a random x across the width, so they
            // enter at staggered times.
            rt.anchoredPosition = new Vector2(Random.Range(-size.x * 0.5f, size.x * 0.5f), size.y * 0.5f + Random.Range(20, 400));
            rt.localRotation = Quaternion.Euler(0, 0, Random.Range(0, 360));
            // Velocity is -90 to 89 units/s sideways and 500 to 899 units/s downward; spin is in
            // degrees per second.
            bits.Add((rt, new Vector2(Random.Range(-90, 90), -Random.Range(500, 900)), Random.Range(-360, 360)));
        }
        float t = 0f;
        while (t < seconds)
        {
            float dt = Time.unscaledDeltaTime;
            t += dt;
            for (int i = 0; i < bits.Count; i++)
            {
                var (rt, v, spin) = bits[i];
                // Pieces already destroyed elsewhere are skipped rather than touched.
                if (rt == null) continue;
                // A sine sway of ±60 units/s, phase-shifted by index, keeps pieces from moving in
                // lockstep.
                rt.anchoredPosition += new Vector2(v.x + Mathf.Sin(t * 3 + i) * 60f, v.y) * dt;
                rt.localRotation *= Quaternion.Euler(0, 0, spin * dt);
                // Flutter: the piece rolls over its edge.
                float f = Mathf.Abs(Mathf.Sin(t * 5 + i));
                rt.localScale = new Vector3(Mathf.Lerp(0.3f, 1f, f), 1f, 1f);
            }
            yield return null;
        }
        foreach (var (rt, _, _) in bits) if (rt != null) Destroy(rt.gameObject);
    }

    void ShowLevel(int level)
    {
        if (_levelPanel == null) BuildLevelPanel();
        // The badge shows level + 1, while the Levels lookups take the raw value.
        _levelNum.text = (level + 1).ToString();
        _levelName.text = Levels.Name(level);
        var band = Levels.BandColor(level);
        // A band equal to this near-white is replaced by Roslagen3, because the number on the
        // badge is white.
        _levelBadge.color = band == new Color(0.95f, 0.95f, 0.93f) ? Palette.Roslagen3 : band;
        _levelPanel.gameObject.SetActive(true);
        // Moving the panel to the last sibling draws it above the effects layer, so the confetti
        // started next falls behind the dimmed panel.
        _levelPanel.SetAsLastSibling();
        _levelUntil = Time.unscaledTime + 6f;
        StartCoroutine(Confetti(110, 3f));
        Play(_levelClip);
        Vibrate();
    }

    /// <summary>
    /// Built on the first level-up and reused after that. It ends hidden, so only ShowLevel
    /// activates it.
    /// </summary>
    void BuildLevelPanel()
    {
        // Dims the town; tapping anywhere dismisses.
        _levelPanel = Ui.Panel(_hud.Canvas, "LevelUp", new Color(0.05f, 0.09f, 0.14f, 0.72f), false);
        Ui.Stretch(_levelPanel, 0f);
        // Raycasting is turned off on every card graphic below, so a tap on the card falls through
        // to this button on the panel.
        var dismiss = _levelPanel.gameObject.AddComponent<Button>();
        dismiss.transition = Selectable.Transition.None;
        dismiss.onClick.AddListener(() => _levelPanel.gameObject.SetActive(false));

        var card = Ui.Framed(_levelPanel, "Card");
        Ui.Place(card, new Vector2(0.5f, 0.5f), new Vector2(0, 40), new Vector2(760, 640));
        card.gameObject.AddComponent<PopIn>();

        var title = Ui.Label(card, "Title", S.LevelUpTitle, 64, Palette.Roslagen0, TextAnchor.MiddleCenter);
        title.fontStyle = FontStyle.Bold;
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -40), new Vector2(700, 90));

        var badge = Ui.Circle(card, "Badge", 230, Palette.Roslagen3);
        badge.anchorMin = badge.anchorMax = new Vector2(0.5f, 0.5f);
        badge.anchoredPosition = new Vector2(0, 20);
        _levelBadge = badge.GetComponent<Image>();
        var ring = Ui.Circle(badge, "Ring", 270, new Color(1f, 1f, 1f, 0.35f));
        ring.SetAsFirstSibling();
        ring.GetComponent<Image>().raycastTarget = false;
        _levelNum = Ui.Label(badge, "Num", "", 120, Color.white, TextAnchor.MiddleCenter);
        _levelNum.fontStyle = FontStyle.Bold;
        var sh = _levelNum.gameObject.AddComponent<Shadow>();
        sh.effectColor = new Color(0, 0, 0, 0.35f);
        sh.effectDistance = new Vector2(0, -5);
        Ui.Stretch(_levelNum.rectTransform, 0f);

        _levelName = Ui.Label(card, "Name", "", 50, Palette.Roslagen1, TextAnchor.MiddleCenter);
        _levelName.fontStyle = FontStyle.Bold;
        Ui.Place(_levelName.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 110), new Vector2(700, 70));

        // Dock.Mobile picks tap or click wording.
        var tap = Ui.Label(card, "Tap", Dock.Mobile ? S.TapToContinue : S.ClickToContinue, 28, Palette.Gray3, TextAnchor.MiddleCenter);
        Ui.Place(tap.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 40), new Vector2(700, 44));
        foreach (var g in card.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;

        _levelPanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sounds play only when the clip exists and MusicDirector.Enabled is true.
    /// </summary>
    void Play(AudioClip c) { if (c != null && MusicDirector.Enabled) _audio.PlayOneShot(c); }

    static void Vibrate()
    {
    }

    /// <summary>Short synthesized notes wrapped in a decaying envelope, with a soft overtone each.</summary>
    static AudioClip Tones(string name, float[] hz, float step, float length)
    {
        const int rate = 44100;
        int total = Mathf.CeilToInt(rate * (length + step * hz.Length));
        var data = new float[total];
        for (int n = 0; n < hz.Length; n++)
        {
            // Sample offset of note n; the chime's third note starts at 44100 × 0.14 = 6174.
            int start = Mathf.RoundToInt(rate * step * n);
            for (int i = start; i < total; i++)
            {
                float t = (i - start) / (float)rate;
                float env = Mathf.Min(1f, t / 0.008f) * Mathf.Exp(-t * 5.5f);
                float v = Mathf.Sin(2 * Mathf.PI * hz[n] * t) + 0.35f * Mathf.Sin(4 * Mathf.PI * hz[n] * t) + 0.12f * Mathf.Sin(6 * Mathf.PI * hz[n] * t);
                data[i] += v * env * 0.22f;
            }
        }
        // Overlapping notes can each peak near 0.32, so their sum may pass ±1 and is clamped here.
        for (int i = 0; i < total; i++) data[i] = Mathf.Clamp(data[i], -1f, 1f);
        var clip = AudioClip.Create(name, total, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // --- helpers --------------------------------------------------------------

    public void FloatText(Vector3 world, string text, Color color)
    {
        // Without a camera, or with the point behind it, nothing is shown.
        var cam = Camera.main;
        if (cam == null) return;
        var sp = cam.WorldToScreenPoint(world);
        if (sp.z < 0) return;
        StartCoroutine(FloatTextAt(sp, text, color));
    }

    /// <summary>
    /// A small find, made rewarding: spark burst at the spot, a line of text floating
    /// over it, and the points flying to the XP bar.
    /// </summary>
    public void SmallFind(Vector3 world, int xp, string text, Color color)
    {
        WorldBurst(world, color, 14, 3f);
        if (!string.IsNullOrEmpty(text))
        {
            var cam = Camera.main;
            // With no camera, the fallback has z = 0, so the z test below skips the text.
            var sp = cam != null ? cam.WorldToScreenPoint(world + Vector3.up * 0.8f) : new Vector3(-1, -1);
            if (sp.z > 0) StartCoroutine(FloatTextAt(sp, text, Color.white, 2.8f, 32));
        }
        if (xp > 0) StartCoroutine(FlyXp(world, xp, color));
        // The chime plays at 0.35 volume scale, checking the same conditions as Play.
        if (_chime != null && MusicDirector.Enabled) _audio.PlayOneShot(_chime, 0.35f);
    }

    /// <summary>A centred banner that floats up and fades.</summary>
    public void Banner(string text, Color color)
    {
        // Centred at 62% of screen height, for 2.2 s at size 46.
        StartCoroutine(FloatTextAt(new Vector2(Screen.width * 0.5f, Screen.height * 0.62f), text, color, 2.2f, 46));
    }

    IEnumerator FloatTextAt(Vector2 screen, string text, Color color, float seconds = 1.4f, int size = 40)
    {
        // If the point cannot be converted, no label is made.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_fx, screen, null, out var p)) yield break;
        var t = Ui.Label(_fx, "Float", text, size, color, TextAnchor.MiddleCenter);
        t.fontStyle = FontStyle.Bold;
        t.raycastTarget = false;
        var o = t.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0.05f, 0.09f, 0.14f, 0.85f);
        o.effectDistance = new Vector2(3, -3);
        t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        t.rectTransform.sizeDelta = new Vector2(900, 80);
        // Progress a runs from 0 to 1 over seconds while the label rises 120 units. At a = 0.85,
        // alpha is 1 − 0.15 / 0.3 = 0.5.
        float a = 0f;
        while (a < 1f)
        {
            a = Mathf.Min(1f, a + Time.unscaledDeltaTime / seconds);
            t.rectTransform.anchoredPosition = p + new Vector2(0, 120f * a);
            // Pops in, then drifts up and fades (over its last 30%).
            t.rectTransform.localScale = Vector3.one * (a < 0.15f ? Mathf.Lerp(0.6f, 1.1f, a / 0.15f) : 1f);
            var c = color; c.a = a < 0.7f ? 1f : 1f - (a - 0.7f) / 0.3f;
            t.color = c;
            yield return null;
        }
        Destroy(t.gameObject);
    }
}
