using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

/// <summary>Shared UI kit: Mulish everywhere (weight by prominence), rounded buttons,
/// focus frames on inputs.</summary>
public static class Ui
{
    static Font _font;
    // The title, bold and semibold weights; Font is the regular one.
    static Font _titleFont, _boldFont, _semiFont;
    // Type sizes: 44 display / 28 readable / 24 floor.
    public const float Gap = 16f;
    public const int TitleSize = 44, TextSize = 28, ButtonSize = 30, SmallSize = 24, MinText = 20;
    static Sprite _circle, _rounded, _parchment;

    // ───────── world text ─────────
    static Material _worldText;
    /// <summary>A copy of the HH/Text3D material on the UI font's atlas, for text printed into
    /// the world. Falls back to the font's own material when the resource is missing.</summary>
    public static Material WorldTextMaterial
    {
        get
        {
            // Only a successful load is cached; when the resource is missing, every read loads it
            // again and returns the font's own material.
            if (_worldText != null) return _worldText;
            Material m = Resources.Load<Material>("HH/Text3D");
            if (m == null) return Font.material;
            _worldText = new Material(m);
            _worldText.mainTexture = Font.material.mainTexture;
            // The shared atlas can grow while running, pointing a stale material at dead pixels.
            Font.textureRebuilt += f =>
            {
                if (f == Font && _worldText != null) _worldText.mainTexture = Font.material.mainTexture;
            };
            return _worldText;
        }
    }

    // ───────── kit ─────────
    public static Font Font => _font
        ? _font
        : (_font = Resources.Load<Font>("Fonts/Mulish-Regular") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));

    public static Font TitleFont => _titleFont
        ? _titleFont
        : (_titleFont = Resources.Load<Font>("Fonts/Mulish-ExtraBold") ?? Font);

    public static Font BoldFont => _boldFont
        ? _boldFont
        : (_boldFont = Resources.Load<Font>("Fonts/Mulish-Bold") ?? Font);

    public static Font SemiBoldFont => _semiFont
        ? _semiFont
        : (_semiFont = Resources.Load<Font>("Fonts/Mulish-SemiBold") ?? Font);

    /// <summary>A line that carries a screen: the title face, plus the TitleFont component so
    /// MulishWeight leaves it alone.</summary>
    public static Text Title(Text t)
    {
        if (t == null) return t;
        t.font = TitleFont;
        t.fontStyle = FontStyle.Normal;
        if (t.GetComponent<TitleFont>() == null) t.gameObject.AddComponent<TitleFont>();
        return t;
    }

    public static RectTransform Canvas()
    {
        if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() == null)
        {
            GameObject eventSys = new GameObject("EventSystem");
            eventSys.AddComponent<EventSystem>();
            eventSys.AddComponent<InputSystemUIInputModule>();
        }
        GameObject canvasGo = new GameObject("HUD");
        Canvas canvas = canvasGo.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1080, 1920);
        scaler.matchWidthOrHeight = 0.5f; // blend: narrow phones keep proportional rows
        canvasGo.AddComponent<GraphicRaycaster>();
        return canvasGo.GetComponent<RectTransform>();
    }

    public static RectTransform Panel(RectTransform parent, string name, Color color, bool rounded = false)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.color = color;
        if (rounded) { img.sprite = Rounded(); img.type = Image.Type.Sliced; }
        return rt;
    }

    /// <summary>Filled circle, for iconography where small sizes need it (map pins, date dots).</summary>
    public static RectTransform Circle(RectTransform parent, string name, float size, Color color)
    {
        RectTransform rt = Panel(parent, name, color);
        rt.GetComponent<Image>().sprite = CircleSprite();
        rt.GetComponent<Image>().raycastTarget = false;
        rt.sizeDelta = new Vector2(size, size);
        return rt;
    }

    public static Text Label(RectTransform parent, string name, string text, int size, Color color,
        TextAnchor align = TextAnchor.MiddleLeft)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
        go.GetComponent<RectTransform>().SetParent(parent, false);
        Text t = go.GetComponent<Text>();
        t.font = Font;
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.raycastTarget = false;
        // Mulish comes in weights: ExtraBold for every line that carries a screen,
        // the rest weighted by size.
        if (size >= 42 && name != "Text" && name != "Placeholder" && name != "Ph") Title(t);
        else go.AddComponent<MulishWeight>();
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Only text below the title threshold scales up on mobile; titles keep their size.
        if (size < 42 && Dock.Mobile) go.AddComponent<MobileText>();
        return t;
    }

    /// <summary>Bordered card: a quiet edge with a soft shadow around a paper-coloured card.</summary>
    public static RectTransform Framed(RectTransform parent, string name)
    {
        RectTransform frame = Panel(parent, name, new Color(0.17f, 0.15f, 0.13f, 0.10f), rounded: true); // quiet edge
        frame.GetComponent<Image>().pixelsPerUnitMultiplier = 0.62f;
        // A whisper of depth: one layer, straight down.
        Shadow depth = frame.gameObject.AddComponent<Shadow>();
        depth.effectColor = new Color(0.17f, 0.15f, 0.13f, 0.20f);
        depth.effectDistance = new Vector2(0, -12f);
        RectTransform inner = Panel(frame, "Card", CardColor, rounded: true);
        Image innerImg = inner.GetComponent<Image>();
        innerImg.pixelsPerUnitMultiplier = 0.66f;
        innerImg.raycastTarget = false; // the card is paper, not a button: taps on the menu pass through
        Stretch(inner, 1.5f);
        return frame;
    }

    /// <summary>A thin horizontal rule, centred on its position.</summary>
    public static RectTransform Divider(RectTransform parent, Vector2 anchor, Vector2 pos, float width)
    {
        RectTransform line = Panel(parent, "Divider", Line);
        line.GetComponent<Image>().raycastTarget = false;
        Place(line, anchor, pos, new Vector2(width, 2f));
        line.pivot = new Vector2(0.5f, 0.5f);
        return line;
    }

    /// <summary>Maps older palette colours to the house button colours: greens become teal,
    /// the dark blues and greys become the frame colour, pale teal becomes paper.</summary>
    public static Color ButtonColor(Color bg)
    {
        if (Near(bg, Palette.Primary) || Near(bg, Palette.Green0) || Near(bg, Palette.PrimaryLight))
            return Teal;
        if (Near(bg, Palette.Roslagen0) || Near(bg, Palette.Roslagen1) || Near(bg, Palette.Roslagen2)
            || Near(bg, Palette.Gray1) || Near(bg, Palette.Hex("2A4F6C")))
            return FrameColor;
        if (Near(bg, Palette.Hex("E0EFEF"))) return Paper;
        return bg;
    }

    /// <summary>
    /// Colours count as the same when the summed RGB difference is under 0.03 and alpha differs by
    /// under 0.1, so slightly tinted or faded palette colours still map.
    /// </summary>
    static bool Near(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.03f
        && Mathf.Abs(a.a - b.a) < 0.1f;

    /// <summary>Rounded action button with a centred label. Use <see cref="Row"/> for side-by-side.</summary>
    public static Button Button(RectTransform parent, string name, string text, Color bg,
        Action onClick, int fontSize = 40, Color? textColor = null, bool outline = false)
    {
        // Older colours are mapped first, so the panel, outline and shadow below all use the house
        // colour.
        bg = ButtonColor(bg);
        RectTransform frame = Panel(parent, name, bg, rounded: true);
        if (outline)
        {
            // An outlined button gets a small ink rim.
            Outline o = frame.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
            o.effectDistance = new Vector2(2f, -2f);
        }
        Button b = frame.gameObject.AddComponent<Button>();
        b.onClick.AddListener(() => onClick());
        Image img = frame.GetComponent<Image>();
        // A thinner corner than the default rounded sprite; it only applies while the sprite is
        // still the shared rounded one.
        if (img.sprite == Rounded()) img.pixelsPerUnitMultiplier = 0.6f;
        // A soft drop shadow in the journal's ink.
        Shadow depth = frame.gameObject.AddComponent<Shadow>();
        depth.effectColor = new Color(0.17f, 0.15f, 0.13f, 0.22f);
        depth.effectDistance = new Vector2(0, -6);
        frame.gameObject.AddComponent<ButtonFeel>();
        Text label = Label(frame, "Text", text, fontSize, textColor ?? Color.white, TextAnchor.MiddleCenter);
        // The label's font is set after Label, which has already chosen a face and added weighting
        // by size; the button face replaces it.
        label.font = SemiBoldFont;
        label.fontStyle = FontStyle.Normal;
        Stretch(label.rectTransform, 0f);
        return b;
    }

    public static void StyleInput(InputField f)
    {
        // The typing cursor and its highlight belong to the house: never Android's default blue.
        f.customCaretColor = true;
        f.caretColor = Palette.Roslagen0;
        f.caretWidth = 3;
        f.caretBlinkRate = 1.2f;
        f.selectionColor = new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.45f);
        // One quiet frame around the field.
        if (f.GetComponent<FocusFrame>() == null) f.gameObject.AddComponent<FocusFrame>();
    }

    /// <summary>Dock icon sprites at runtime, from Resources: one cache, used by every screen.</summary>
    static readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();

    public static Sprite IconSprite(string name)
    {
        if (_icons.TryGetValue(name, out Sprite s)) return s;
        Texture2D t = Resources.Load<Texture2D>("DockIcons/" + name);
        // A missing texture caches null too, so a failed name is not looked up again; callers get
        // null and the Image shows no sprite.
        s = t != null ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f)) : null;
        _icons[name] = s;
        return s;
    }

    /// <summary>An icon, centred on its parent (plus an optional offset).</summary>
    public static Image Icon(RectTransform parent, string name, float size, Vector2 offset = default)
    {
        GameObject go = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        Place(rt, new Vector2(0.5f, 0.5f), offset, new Vector2(size, size));
        Image img = go.GetComponent<Image>();
        img.sprite = IconSprite(name);
        img.preserveAspect = true;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>Circled ✕ in the top-right of a panel; shared so modals dismiss the same way.</summary>
    public const float CloseSize = 78f;
    public const float CloseInset = 16f;
    public static Button Popup(RectTransform panel, Action close, bool fit = true)
    {
        // Built as an empty-labelled button, then given the circle sprite and the close icon;
        // Simple type stops the circle from being sliced like the rounded sprite.
        Button x = Button(panel, "CloseX", "", FrameColor, close, ButtonSize);
        RectTransform rt = (RectTransform)x.transform;
        rt.GetComponent<Image>().sprite = CircleSprite(); rt.GetComponent<Image>().type = Image.Type.Simple;
        Place(rt, new Vector2(1, 1), new Vector2(-CloseInset, -CloseInset), new Vector2(CloseSize, CloseSize));
        Icon(rt, "dock_close", 34f);
        // Components are added only once, so calling Popup again on the same panel does not stack
        // fitting or pop-in behaviour.
        if (fit && panel.GetComponent<FitOnScreen>() == null) panel.gameObject.AddComponent<FitOnScreen>();
        if (panel.GetComponent<PopIn>() == null) panel.gameObject.AddComponent<PopIn>();
        return x;
    }

    public static void SetText(Button b, string text) => b.GetComponentInChildren<Text>().text = text;

    public static void Stretch(RectTransform rt, float pad = 0f)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
    }

    /// <summary>Positions a child by anchor point and size (e.g. anchor (0.5,1) = top-centre).</summary>
    public static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = anchor;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }
    public static void Place(Transform t, Vector2 anchor, Vector2 pos, Vector2 size) => Place((RectTransform)t, anchor, pos, size);

    // A hand-feel page, never flat white: warm cream darkening towards the edges,
    // and a fine grain.
    public static Sprite ParchmentSprite()
    {
        if (_parchment) return _parchment;
        Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        // A fixed seed gives the same grain every run, so the page looks identical on every screen
        // and session.
        System.Random rnd = new System.Random(7);
        Color[] pix = new Color[256 * 256];
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                float u = x / 256f, v = y / 256f;
                float grain = Mathf.PerlinNoise(u * 6f, v * 6f) * 0.06f + Mathf.PerlinNoise(u * 40f, v * 40f) * 0.035f + (float)rnd.NextDouble() * 0.02f;
                // ring is the distance to the nearest edge as a fraction: 0 at the border, 0.5 at
                // the centre. Wear fades in over the outer ninth (ring below about 0.11), peaking
                // at 0.16 darker right on the edge.
                float ring = Mathf.Min(Mathf.Min(u, 1 - u), Mathf.Min(v, 1 - v));
                float wear = Mathf.Clamp01(1f - ring * 9f) * 0.16f; // darker edge
                Color basePop = new Color(0.96f, 0.91f, 0.80f) * (1f - grain - wear);
                // rounded corners, cut into the alpha
                float bx = Mathf.Clamp(x, 18, 237), by = Mathf.Clamp(y, 18, 237);
                float a = Vector2.Distance(new Vector2(x, y), new Vector2(bx, by));
                // Alpha falls from 1 to 0 across one pixel at radius 18: a = 17 gives 1, a = 18.5
                // gives 0, which softens the edge without blurring it.
                basePop.a = Mathf.Clamp01(18 - a + 0.5f);
                pix[y * 256 + x] = basePop;
            }
        }
        tex.SetPixels(pix);
        tex.Apply();
        // The 40-pixel border keeps the cut corners and the darker edge out of the stretched
        // middle when the sprite is sliced.
        return _parchment = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(40, 40, 40, 40));
    }

    public static Sprite CircleSprite()
    {
        if (_circle) return _circle;
        Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // The centre sits at 63.5 so that pixel 0 and pixel 127 are equally far from it;
                // alpha reaches 0 one pixel outside radius 64.
                float a = Vector2.Distance(new Vector2(x, y), new Vector2(63.5f, 63.5f));
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(64 - a)));
            }
        tex.Apply();
        return _circle = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
    }

    static Sprite Rounded()
    {
        if (_rounded) return _rounded;
        const int s = 64;
        Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // 24 and s - 25 (39) bound the inner square of a 64-pixel texture; only pixels
                // outside it measure a distance, giving a 24-pixel corner radius that matches the
                // slice border below.
                float cx = Mathf.Clamp(x, 24, s - 25), cy = Mathf.Clamp(y, 24, s - 25);
                float a = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(24 - a + 0.5f)));
            }
        tex.Apply();
        return _rounded = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
            new Vector4(24, 24, 24, 24));
    }

    /// <summary>Screen margin: a little wider on mobile.</summary>
    public static float Pad => Dock.Mobile ? 44 : 40;
    /// <summary>Button height, taller on mobile.</summary>
    public static float BtnH => Dock.Mobile ? 104 : 88;
    /// <summary>Tappable row height (checkboxes, prompt rows): 72 is the floor.</summary>
    public static float RowH => Dock.Mobile ? 88 : 72;

    /// <summary>Lets a text area resize itself (best fit) to stay on screen.</summary>
    public static Text Fit(Text t, int min = MinText)
    {
        if (t == null) return t;
        t.resizeTextForBestFit = true;
        // The minimum never exceeds the current size: a 24-point text with min 20 shrinks to 20,
        // but an 18-point text stays at 18.
        t.resizeTextMinSize = Mathf.Min(min, t.fontSize);
        t.resizeTextMaxSize = t.fontSize;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.verticalOverflow = VerticalWrapMode.Truncate;
        return t;
    }

    /// <summary>Text that scales for mobile is set once to 1.3x its base size and stops
    /// shrinking to fit. Text without MobileText, or already locked, is left alone.</summary>
    public static Text Lock(Text t)
    {
        if (t == null) return t;
        MobileText m = t.GetComponent<MobileText>();
        // Locking is one-shot, so repeated calls never compound the 1.3 factor.
        if (m == null || m.Locked) return t;
        // Base is preferred over the live size, which best fit or an earlier scaling may already
        // have changed; for example Base 28 becomes 36.
        int b = m.Base > 0 ? m.Base : t.fontSize;
        m.Locked = true;
        t.resizeTextForBestFit = false;
        t.fontSize = Mathf.RoundToInt(b * 1.3f);
        return t;
    }

    /// <summary>A button shrinks its label to fit the width, so text wraps within the button.</summary>
    public static Button Fit(Button b, int min = MinText)
    {
        Text t = b != null ? b.GetComponentInChildren<Text>() : null;
        if (t == null) return b;
        Fit(t, min);
        RectTransform t2 = t.rectTransform;
        // The 16 by 6 inset applies only when the label still fills the button edge to edge,
        // leaving any custom layout alone.
        if (t2.anchorMin == Vector2.zero && t2.anchorMax == Vector2.one
            && t2.offsetMin == Vector2.zero && t2.offsetMax == Vector2.zero)
        {
            t2.offsetMin = new Vector2(16f, 6f);
            t2.offsetMax = new Vector2(-16f, -6f);
        }
        return b;
    }

    /// <summary>The largest size from max down at which the text fits the box, measured with the
    /// text's own generator: its wrapped height within the box, and its longest word within the
    /// width. Returns min when nothing larger fits, and max for empty text or a degenerate box.</summary>
    public static int FitSize(Text t, Vector2 box, int min, int max)
    {
        // Empty text or a box under 2 units in either direction cannot be measured, so the largest
        // size is returned unchanged.
        if (t == null || string.IsNullOrEmpty(t.text) || box.x < 2 || box.y < 2) return max;
        TextGenerator gen = t.cachedTextGeneratorForLayout;
        // The floor keeps the divisions below from dividing by zero or exploding when the text
        // reports no pixels per unit.
        float ppu = Mathf.Max(0.01f, t.pixelsPerUnit);
        // Wrapping breaks on spaces: a line is at least as wide as its longest word.
        string longestWord = "";
        // Splitting on spaces and newlines only matches how wrapping breaks; a long word joined by
        // other punctuation counts as one word.
        foreach (string w in t.text.Split(' ', '\n')) if (w.Length > longestWord.Length) longestWord = w;
        // Sizes are tried from max downward, so the first one that passes is the largest; min
        // itself is never measured, only returned as the floor.
        for (int size = max; size > min; size--)
        {
            // Settings are rebuilt each pass because the width check below switches the overflow
            // mode to Overflow.
            TextGenerationSettings gs = t.GetGenerationSettings(box);
            gs.resizeTextForBestFit = false;
            gs.fontSize = size;
            gs.horizontalOverflow = HorizontalWrapMode.Wrap;
            gs.verticalOverflow = VerticalWrapMode.Overflow;
            // The height check allows 2 units of slack; the width check allows 1 unit over, so
            // rounding in the generator does not reject a size that visibly fits.
            if (gen.GetPreferredHeight(t.text, gs) / ppu > box.y - 2) continue;
            // and every word must fit on a line: height alone misses a word wider than the box.
            gs.horizontalOverflow = HorizontalWrapMode.Overflow;
            if (gen.GetPreferredWidth(longestWord, gs) / ppu > box.x + 1f) continue;
            return size;
        }
        return min;
    }

    public static bool PopupOpen(RectTransform canvas)
    {
        if (canvas == null) return false;
        foreach (Transform ch in canvas)
        {
            // Only the child's own active flag is read; the canvas itself is assumed active.
            if (!ch.gameObject.activeSelf) continue;
            // A modal panel, not the HUD's pill bar (which is active whenever this is asked).
            PopIn p = ch.GetComponent<PopIn>();
            if (p != null && p.Modal) return true;
        }
        return false;
    }

    /// <summary>Hides a widget AND its raycasts: an invisible widget must not block the page.</summary>
    public static void Hide(RectTransform r, bool hidden)
    {
        if (r == null) return;
        // A CanvasGroup is added on first use and kept afterwards.
        CanvasGroup g = r.GetComponent<CanvasGroup>();
        if (g == null) g = r.gameObject.AddComponent<CanvasGroup>();
        float a = hidden ? 0f : 1f;
        // Raycasts are only touched when alpha changes, so anything else that sets blocksRaycasts
        // between changes is left as it is.
        if (g.alpha != a) { g.alpha = a; g.blocksRaycasts = !hidden; } // don't reset the pop-in tween every frame
    }

    /// <summary>Width to give a screen's cards: capped at max, but never wider than the canvas
    /// less a margin on each side.</summary>
    public static float ModalW(RectTransform canvas, float max = 900f)
    {
        // On a 1080-wide canvas this gives min(900, 1000) = 900; on 800 it gives 720.
        return Mathf.Min(max, canvas.rect.width - 2 * (Dock.Mobile ? 40f : 40f));
    }

    /// <summary>Lays buttons side by side; <see cref="ButtonRow"/> then splits the panel width evenly so they always fit.</summary>
    public static RectTransform Row(RectTransform parent, Vector2 anchor, float y, float width, float h, params Button[] buttons)
    {
        RectTransform row = new GameObject("Row", typeof(RectTransform)).GetComponent<RectTransform>();
        row.SetParent(parent, false);
        // Row is positioned at x 0; the y passed in is used directly as the anchored y.
        Place(row, anchor, new Vector2(0, y), new Vector2(width, h));
        List<RectTransform> items = new List<RectTransform>();
        foreach (Button b in buttons)
        {
            if (b == null) continue;
            RectTransform r = (RectTransform)b.transform;
            r.SetParent(row, false);
            items.Add(r);
        }
        // Buttons that are null are skipped, so ButtonRow only splits the width among the real
        // ones.
        row.gameObject.AddComponent<ButtonRow>().Items = items.ToArray();
        return row;
    }

    /// <summary>A screen's title at the top of the page: bold, with a thin rule under it.
    /// Returns the height the header takes.</summary>
    public static float Header(RectTransform panel, string text, float width, out Text title)
    {
        title = Label(panel, "Title", text, TitleSize, Palette.Roslagen0, TextAnchor.MiddleCenter);
        title.fontStyle = FontStyle.Bold;
        float side = 102f; // room on each side for the small round buttons
        // The title box is the width less 102 on each side, 86 high and 16 below the top, so it
        // never runs under the corner buttons.
        Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -16f), new Vector2(width - 2 * side, 86f));
        Fit(title, ButtonSize);
        float top = 110f;
        Divider(panel, new Vector2(0.5f, 1), new Vector2(0, -top), width - 2 * Pad);
        // The returned height covers the rule at 110, its 2-unit thickness and a 16-unit gap: 128
        // in all.
        return top + 2f + 16f;
    }

    /// <summary>The journal's own green.</summary>
    public static readonly Color Teal = Palette.Hex("1F6F6A");
    public static readonly Color Terracotta = Palette.Hex("C2643C");
    public static readonly Color Paper = Palette.Hex("F7F1E6");
    public static readonly Color Line = Palette.Hex("E3D7C2");
    public static readonly Color Muted = Palette.Hex("6B5E50");

    public static readonly Color FrameColor = Palette.Hex("34403E");

    public static readonly Color Ink = Palette.Hex("2B2620");
    public static readonly Color CardColor = Paper;
}

/// <summary>A top-to-bottom flow for a stage's text and buttons: each addition advances the
/// cursor, Height is what the parent's FitOnScreen reads, and Add's width (-1 = the panel's inner
/// width) serves the stages whose text runs edge to edge.</summary>
public class UiStack
{
    readonly RectTransform _panel;
    public float Y;
    public readonly float W;
    float _lastGap;

    public UiStack(RectTransform panel, float panelWidth, float top)
    {
        _panel = panel;
        // The usable width is the panel less Pad on each side: a 900 panel gives 812 on mobile and
        // 820 elsewhere.
        W = panelWidth - 2 * Ui.Pad;
        Y = top;
    }

    public static UiStack WithHeader(RectTransform panel, float panelWidth, string title, out Text t)
    {
        float top = Ui.Header(panel, title, panelWidth, out t);
        return new UiStack(panel, panelWidth, top);
    }

    public T Add<T>(T c, float h, float gap = Ui.Gap, float width = -1) where T : Component
    {
        // Each child is anchored top-centre and placed Y below the top, so the cursor counts
        // downward in positive units.
        Ui.Place((RectTransform)c.transform, new Vector2(0.5f, 1), new Vector2(0, -Y), new Vector2(width > 0 ? width : W, h));
        Y += h + gap;
        // The last gap is remembered so Height can drop the spacing after the final child.
        _lastGap = gap;
        return c;
    }

    public Text Text(Text t, float minH = 0, float gap = Ui.Gap)
    {
        // Locking comes first, so the measured height uses the final mobile size rather than a
        // size best fit might shrink.
        Ui.Lock(t);
        // A zero height lets the generator report the full wrapped height at width W.
        TextGenerationSettings gs = t.GetGenerationSettings(new Vector2(W, 0));
        // 8 units of padding stop descenders clipping; minH sets a floor, so short text still
        // fills a row.
        float h = Mathf.Max(minH, t.cachedTextGeneratorForLayout.GetPreferredHeight(t.text ?? "", gs) / t.pixelsPerUnit + 8f);
        return Add(t, h, gap);
    }

    public RectTransform Row(float h, params Button[] buttons)
    {
        RectTransform r = Ui.Row(_panel, new Vector2(0.5f, 1), -Y, W, h, buttons);
        Y += h + Ui.Gap;
        _lastGap = Ui.Gap;
        return r;
    }

    /// <summary>
    /// Space does not update the trailing gap, so a space added last is counted in Height.
    /// </summary>
    public void Space(float s) => Y += s;

    /// <summary>The card's height: the cursor, less its trailing gap, plus the pad below the last child.</summary>
    public float Height => Y - _lastGap + Ui.Pad;
}
