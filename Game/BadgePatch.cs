/*
 * Turns a shared badge style into a Unity UI element. Create builds a Style through StyleFor,
 * takes a cached 256x256 texture from Texture, and adds a glyph label and an upper-cased banner
 * label as children. Texture paints each shape from PatchSpec.Build into four float channel arrays
 * at 768x768, compositing each shape over the earlier ones, then averages each 3x3 block into one
 * output pixel. Paint finds a sample-space box per shape and asks Covers, with OnDash, SegDist and
 * InPoly, whether each sample lies inside. Finished textures live in a static dictionary shared by
 * every caller.
 */
using TelroRix.Shared.Game;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PatchSpec = TelroRix.Shared.Game.BadgePatch;
using Style = TelroRix.Shared.Game.BadgePatch.Style;

/// <summary>
/// Runs <see cref="TelroRix.Shared.Game.BadgePatch"/>'s render list on the CPU under a 3x3 supersample: each pixel
/// supersamples its nine sub-samples with analytic coverage (exact disc/ring/segment tests, not rasterised stroke caps),
/// and the sub-samples are averaged weighting by their alpha - so strokes keep true coverage instead of a hard edge.
/// </summary>
public static class BadgePatch
{
    /// <summary>
    /// Filled lazily by IconFont; Unity treats a destroyed font as false, so it is loaded again.
    /// </summary>
    static Font _fa;
    const int N = 256, SS = 3, M = N * SS; // output size, supersample factor, raster size
    /// <summary>
    /// For example, sample 384 has its centre at 384.5 * K, about 100.13, near the middle of the
    /// 200-unit design square.
    /// </summary>
    const float K = 200f / M; // design units per raster sample

    public static (Color field, Color edge, int stars) Tier(int tier)
    {
        // Tiers below 1 are clamped, so Tier(0) and Tier(-3) both return tier 1.
        var s = PatchSpec.ForTier(Mathf.Max(1, tier));
        return (U(s.Field), U(s.Edge), s.Stars);
    }

    /// <summary>Infer the tier when a source only supplied its fill colour.</summary>
    public static (Color field, Color edge, int stars) ForColor(Color c)
    {
        // Checked in order Rare, Epic, Legendary, and the first close match wins; any other colour
        // counts as tier 1.
        if (Near(c, Palette.Rare)) return Tier(2);
        if (Near(c, Palette.Epic)) return Tier(3);
        if (Near(c, Palette.Legendary)) return Tier(4);
        return Tier(1);
    }

    /// <summary>
    /// Alpha is ignored. A difference of 0.03 in each channel sums to 0.09, which is not near.
    /// </summary>
    static bool Near(Color a, Color b)
        => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.08f;

    /// <summary>Glyph id -> FontAwesome 5 solid codepoint.</summary>
    public static string Glyph(string id)
    {
        // The category map is tried first. A null id skips it and, matching no case, falls to the
        // default.
        if (id != null && PatchSpec.CategoryGlyphs.TryGetValue(id, out var g)) return g;
        switch (id)
        {
            case "first":   return "\uF554";
            case "day1km": case "day5km": return "\uF4D7";
            case "tot10km": case "tot50km": return "\uF279";
            case "streak3": case "streak7": return "\uF06D";
            case "heard5":  return "\uF025";
            default:        return "\uF005";
        }
    }

    /// <summary>
    /// If the load fails the field stays null and the load is retried on each access.
    /// </summary>
    public static Font IconFont => _fa ? _fa
        : (_fa = Resources.Load<Font>("Fonts/FontAwesome5Solid"));

    /// <summary>
    /// A badge patch: the patch texture in a single RawImage, with the icon and banner as
    /// child labels anchored to its centre.
    /// </summary>
    public static RectTransform Create(RectTransform parent, string glyph, string banner,
        Color field, Color edge, int stars, bool earned, float size)
    {
        // The Style is built first so the texture and both label colours come from the same
        // values.
        var st = StyleFor(field, edge, stars, earned);
        var go = new GameObject("BadgePatch", typeof(RectTransform), typeof(RawImage));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(size, size);
        var raw = go.GetComponent<RawImage>();
        raw.texture = Texture(st);
        // The image and both labels turn off raycasts, so the badge does not catch clicks.
        raw.raycastTarget = false;

        var glyphText = Ui.Label(rt, "Glyph", glyph ?? "", Mathf.RoundToInt(size * 0.24f), U(st.GlyphColor), TextAnchor.MiddleCenter);
        if (IconFont) glyphText.font = IconFont;
        glyphText.raycastTarget = false;
        glyphText.horizontalOverflow = HorizontalWrapMode.Overflow;
        glyphText.verticalOverflow = VerticalWrapMode.Overflow;
        glyphText.rectTransform.anchorMin = glyphText.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        glyphText.rectTransform.sizeDelta = new Vector2(size * 0.5f, size * 0.4f);
        // The two negatives cancel, so the glyph sits 0.075 * size above centre, e.g. 7.5 units up
        // at size 100.
        glyphText.rectTransform.anchoredPosition = new Vector2(0f, -size * -0.075f);

        var text = (banner ?? "").ToUpperInvariant();
        var d = Mathf.RoundToInt(PatchSpec.BannerFontSize(size, text.Length));
        var lab = Ui.Label(rt, "Banner", text, d, U(st.TextColor), TextAnchor.MiddleCenter);
        lab.font = Ui.TitleFont;
        lab.raycastTarget = false;
        lab.resizeTextForBestFit = true;
        // Best fit may shrink the text to half of d but never below 6. For d = 20 the floor is 10;
        // for d = 9 it is 6.
        lab.resizeTextMinSize = Mathf.Max(6, d / 2);
        lab.resizeTextMaxSize = d;
        lab.horizontalOverflow = HorizontalWrapMode.Wrap;
        lab.verticalOverflow = VerticalWrapMode.Truncate;
        lab.rectTransform.anchorMin = lab.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        lab.rectTransform.sizeDelta = new Vector2(size * 0.7f, size * 0.13f);
        // The banner box is 70% of size wide and 13% tall, placed 19% of size below centre.
        lab.rectTransform.anchoredPosition = new Vector2(0f, -size * 0.19f);
        return rt;
    }

    /// <summary>
    /// C and U copy colours field by field between Unity's Color and the shared Rgba.
    /// </summary>
    static PatchSpec.Rgba C(Color c) => new PatchSpec.Rgba(c.r, c.g, c.b, c.a);
    static Color U(PatchSpec.Rgba c) => new Color(c.R, c.G, c.B, c.A);

    public static Style StyleFor(Color field, Color edge, int stars, bool earned)
        => PatchSpec.Make(C(field), C(edge), stars, earned);

    public static Texture2D Texture(Color field, Color edge, int stars, bool earned)
        => Texture(StyleFor(field, edge, stars, earned));

    static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

    public static Texture2D Texture(Style st)
    {
        // Earned styles are keyed by field, edge, star fill and star count. All unearned styles
        // share one key, so the first grey texture made serves every unearned badge.
        var key = st.Earned ? $"{U(st.Field)}{U(st.Edge)}{st.Stars}{U(st.StarFill)}" : "gray";
        // A texture destroyed elsewhere compares equal to null in Unity, so it is rebuilt rather
        // than returned.
        if (Cache.TryGetValue(key, out var t) && t != null) return t;

        const int area = M * M;
        // Each channel holds 768 * 768 = 589,824 floats. They all start at zero, which means
        // transparent.
        var rr = new float[area]; var rg = new float[area]; var rb = new float[area]; var ra = new float[area];

        // Shapes are painted in Build's order, so later shapes cover earlier ones.
        foreach (var s in PatchSpec.Build(st)) Paint(s, rr, rg, rb, ra);

        t = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "BadgePatch " + key };
        var px = new Color[N * N];
        for (int py = 0; py < N; py++)
            for (int px2 = 0; px2 < N; px2++)
            {
                float wr = 0f, wg = 0f, wb = 0f, wa = 0f;
                for (int a = 0; a < SS; a++)
                    for (int b = 0; b < SS; b++)
                    {
                        int i = (py * SS + a) * M + px2 * SS + b;
                        wr += rr[i] * ra[i]; wg += rg[i] * ra[i]; wb += rb[i] * ra[i]; wa += ra[i];
                    }
                // Raster row 0 is the top, but SetPixels fills from the bottom row, so rows are
                // flipped. Say 3 of 9 samples are opaque red and the rest empty: the pixel is pure
                // red with alpha 3/9, about 0.33. A plain average would darken it toward the empty
                // samples' black.
                px[(N - 1 - py) * N + px2] = wa > 0
                    ? new Color(wr / wa, wg / wa, wb / wa, wa / (SS * SS))
                    : new Color(0f, 0f, 0f, 0f);
            }
        // Apply uploads the pixels; the texture was made without mipmaps.
        t.SetPixels(px);
        t.Apply();
        Cache[key] = t;
        return t;
    }

    // --- painting ---------------------------------------------------------------------

    static void Paint(PatchSpec.Shape sh, float[] r, float[] g, float[] b, float[] a)
    {
        // hw is half the stroke width. It pads stroked shapes and is the coverage limit in Covers.
        float hw = sh.Width / 2f;

        // Bounding box, padded by the stroke half-width for stroked shapes.
        float minX, minY, maxX, maxY;
        switch (sh.Kind)
        {
            case PatchSpec.ShapeKind.Circle: minX = sh.Cx - sh.R; maxX = sh.Cx + sh.R; minY = sh.Cy - sh.R; maxY = sh.Cy + sh.R; break;
            case PatchSpec.ShapeKind.Stroke: minX = sh.Cx - sh.R - hw; maxX = sh.Cx + sh.R + hw; minY = sh.Cy - sh.R - hw; maxY = sh.Cy + sh.R + hw; break;
            // For Rect, X2 and Y2 are width and height, not the far corner, as Covers also
            // assumes.
            case PatchSpec.ShapeKind.Rect: minX = sh.X1; minY = sh.Y1; maxX = sh.X1 + sh.X2; maxY = sh.Y1 + sh.Y2; break;
            case PatchSpec.ShapeKind.Line: minX = Mathf.Min(sh.X1, sh.X2) - hw; maxX = Mathf.Max(sh.X1, sh.X2) + hw; minY = Mathf.Min(sh.Y1, sh.Y2) - hw; maxY = Mathf.Max(sh.Y1, sh.Y2) + hw; break;
            default:
            {
                minX = minY = float.MaxValue; maxX = maxY = float.MinValue;
                // Points are x,y pairs, and an odd trailing value is ignored. Only Path, being
                // stroked, is padded by hw.
                for (int i = 0; i + 1 < sh.Points.Length; i += 2)
                {
                    minX = Mathf.Min(minX, sh.Points[i]); maxX = Mathf.Max(maxX, sh.Points[i]);
                    minY = Mathf.Min(minY, sh.Points[i + 1]); maxY = Mathf.Max(maxY, sh.Points[i + 1]);
                }
                if (sh.Kind == PatchSpec.ShapeKind.Path) { minX -= hw; maxX += hw; minY -= hw; maxY += hw; }
                break;
            }
        }
        // Design units become sample indices clamped to the raster. For example, minY = 10 gives
        // floor(10 / 0.2604) = 38.
        int y0 = Mathf.Max(0, Mathf.FloorToInt(minY / K)), y1 = Mathf.Min(M - 1, Mathf.CeilToInt(maxY / K));
        int x0 = Mathf.Max(0, Mathf.FloorToInt(minX / K)), x1 = Mathf.Min(M - 1, Mathf.CeilToInt(maxX / K));

        // These line values are computed for every shape, but only the Line cases in Paint and
        // Covers read them.
        float dx = sh.X2 - sh.X1, dy = sh.Y2 - sh.Y1, lineLen = Mathf.Sqrt(dx * dx + dy * dy);
        var c = sh.Color;
        // With ClipToField, only samples within 81 design units of the centre (100,100) are
        // painted.
        const float roundLimit = 81f * 81f;

        for (int j = y0; j <= y1; j++)
        {
            float v = (j + 0.5f) * K;
            int xa = x0, xb = x1;
            // For a non-horizontal line, each row's scan is cut to the line's x at that row plus
            // or minus its horizontal half-width, plus one sample of slack. From (0,0) to
            // (100,100) with hw 2, half is 2 * 141.4 / 100 + K, about 3.09. Near-horizontal lines
            // scan the whole box.
            if (sh.Kind == PatchSpec.ShapeKind.Line && Mathf.Abs(dy) > 0.001f)
            {
                float tt = (v - sh.Y1) / dy; float cxl = sh.X1 + dx * tt;
                float half = hw * lineLen / Mathf.Abs(dy) + K;
                xa = Mathf.Max(x0, Mathf.FloorToInt((cxl - half) / K));
                xb = Mathf.Min(x1, Mathf.CeilToInt((cxl + half) / K));
            }
            for (int i = xa; i <= xb; i++)
            {
                float u = (i + 0.5f) * K;
                if (sh.ClipToField)
                {
                    float dxf = u - 100f, dyf = v - 100f;
                    if (dxf * dxf + dyf * dyf > roundLimit) continue;
                }
                if (!Covers(sh, u, v, hw, dx, dy, lineLen)) continue;
                int idx = j * M + i;
                // "over": each shape is composited over what is already painted.
                float aO = c.A;
                float aDst = a[idx];
                float aOut = aO + aDst * (1f - aO);
                if (aOut <= 0f) continue;
                r[idx] = (c.R * aO + r[idx] * aDst * (1f - aO)) / aOut;
                g[idx] = (c.G * aO + g[idx] * aDst * (1f - aO)) / aOut;
                b[idx] = (c.B * aO + b[idx] * aDst * (1f - aO)) / aOut;
                a[idx] = aOut;
            }
        }
    }

    /// <summary>Analytic coverage test of one sample point against a shape.</summary>
    static bool Covers(PatchSpec.Shape sh, float u, float v, float hw, float lx, float ly, float len)
    {
        switch (sh.Kind)
        {
            case PatchSpec.ShapeKind.Circle:
            {
                float ddx = u - sh.Cx, ddy = v - sh.Cy;
                return ddx * ddx + ddy * ddy <= sh.R * sh.R;
            }
            case PatchSpec.ShapeKind.Stroke: // ring, optionally dashed
            {
                float ddx = u - sh.Cx, ddy = v - sh.Cy;
                float dist = Mathf.Sqrt(ddx * ddx + ddy * ddy);
                // across is the signed distance from the ring's centre line. The dash position is
                // the arc length from the positive x axis, with the angle wrapped into [0, 2π).
                float across = dist - sh.R;
                if (Mathf.Abs(across) > hw) return false;
                if (sh.Dash == null) return true;
                float ang = Mathf.Atan2(ddy, ddx); if (ang < 0f) ang += 2f * Mathf.PI;
                return OnDash(ang * sh.R, sh.Dash, sh.RoundCap ? hw : 0f, across);
            }
            case PatchSpec.ShapeKind.Line: // segment, optionally dashed
            {
                if (len <= 0f) return false;
                // tt is the sample's projection onto the segment; outside [0,1] it is rejected, so
                // ends are flat apart from round caps on dashes.
                float tt = ((u - sh.X1) * lx + (v - sh.Y1) * ly) / (len * len);
                if (tt < 0f || tt > 1f) return false;
                float ddx = sh.X1 + lx * tt - u, ddy = sh.Y1 + ly * tt - v;
                float across = Mathf.Sqrt(ddx * ddx + ddy * ddy);
                if (across > hw) return false;
                return sh.Dash == null || OnDash(tt * len, sh.Dash, sh.RoundCap ? hw : 0f, across);
            }
            case PatchSpec.ShapeKind.Rect: // rounded rectangle
            {
                float left = sh.X1, top = sh.Y1, right = sh.X1 + sh.X2, bottom = sh.Y1 + sh.Y2, cr = sh.Corner;
                if (u < left || u > right || v < top || v > bottom) return false;
                // The sample is clamped into the rectangle shrunk by the corner radius. Inside
                // that core the distance is zero; only corner regions can fail the radius test.
                float qx = Mathf.Clamp(u, left + cr, right - cr), qy = Mathf.Clamp(v, top + cr, bottom - cr);
                float e = u - qx, f2 = v - qy;
                return e * e + f2 * f2 <= cr * cr;
            }
            case PatchSpec.ShapeKind.Poly: // filled polygon
                return InPoly(u, v, sh.Points);
            case PatchSpec.ShapeKind.Path: // stroked closed outline
            {
                var p = sh.Points;
                int n2 = p.Length / 2;
                // j starts at the last vertex, so the closing edge back to the first point is
                // stroked as well.
                for (int i = 0, j = n2 - 1; i < n2; j = i++)
                    if (SegDist(u, v, p[j * 2], p[j * 2 + 1], p[i * 2], p[i * 2 + 1]) <= hw) return true;
                return false;
            }
            default: return false;
        }
    }

    /// <summary>Whether arc length <paramref name="s"/> sits on a dash, or inside a round cap (<paramref name="cap"/>) ending one.</summary>
    static bool OnDash(float s, float[] dash, float cap, float across)
    {
        // Entries alternate dash and gap, and a missing final gap counts as zero. A non-positive
        // period makes the whole line solid.
        float period = 0f;
        foreach (float v in dash) period += v;
        if (period <= 0f) return true;
        float m = Mathf.Repeat(s, period);
        float acc = 0f;
        for (int i = 0; i < dash.Length; i += 2)
        {
            float dlen = dash[i], gap = i + 1 < dash.Length ? dash[i + 1] : 0f;
            if (m >= acc && m <= acc + dlen) return true;
            if (cap > 0f)
            {
                // With a round cap, a gap sample counts if it lies within the cap disc at the
                // nearest end of this dash. For dash [4,2], m = 5, cap 1 and across 0, the
                // distance to the end at 4 is 1, so it is covered.
                float endDist = Mathf.Min(Mathf.Abs(m - acc), Mathf.Abs(m - (acc + dlen)));
                if (endDist * endDist + across * across <= cap * cap) return true;
            }
            acc += dlen + gap;
        }
        return false;
    }

    static float SegDist(float u, float v, float ax, float ay, float bx, float by)
    {
        float vx = bx - ax, vy = by - ay, len2 = vx * vx + vy * vy;
        // t is clamped to [0,1], so points past an end measure to that endpoint. A zero-length
        // segment measures to point a.
        float t = len2 <= 0f ? 0f : Mathf.Clamp01(((u - ax) * vx + (v - ay) * vy) / len2);
        float dx = ax + vx * t - u, dy = ay + vy * t - v;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    static bool InPoly(float x, float y, float[] p)
    {
        bool inside = false;
        int n = p.Length / 2;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = p[i * 2], yi = p[i * 2 + 1], xj = p[j * 2], yj = p[j * 2 + 1];
            // Even-odd crossing test. The straddle check excludes horizontal edges, so the
            // division never has yi equal to yj.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }
}
