using UnityEngine;

/// <summary>
/// Verkleinert ein Panel gerade so weit, dass seine Fläche im Elternbereich
/// bleibt (höchstens bis auf 0.35). Verankerung, Position und Versatz stecken
/// im RectTransform – so bleiben alle im Editor gesetzten Relationen erhalten.
/// </summary>
public class FitOnScreen : MonoBehaviour
{
    public float Margin = 16f;
    // Zusätzlicher Skalierungsfaktor der Einfahranimation (gesetzt von PopIn).
    public float Anim = 1f;
    RectTransform _rt;

    void Awake() { _rt = (RectTransform)transform; }

    void LateUpdate()
    {
        var parent = _rt.parent as RectTransform;
        if (parent == null) return;
        Rect cr = parent.rect;
        Vector2 sz = _rt.rect.size;
        // This is the pivot's position inside the parent, measured from the parent's lower-left
        // corner.
        float x = _rt.anchorMin.x * cr.width + _rt.anchoredPosition.x;
        float y = _rt.anchorMin.y * cr.height + _rt.anchoredPosition.y;
        float s = Mathf.Min(1f,
            Lim(x, cr.width, sz.x, _rt.pivot.x),
            Lim(y, cr.height, sz.y, _rt.pivot.y)) * Anim;
        if (!Mathf.Approximately(_rt.localScale.x, s))
            _rt.localScale = new Vector3(s, s, 1f);
    }

    float Lim(float a, float len, float s, float p)
    {
        float m = 1f;
        if (s <= 0f) return m;
        // Example: pivot 0.5, height 800, pivot at y = 300, margin 16: room below allows (300 -
        // 16) / 400 = 0.71.
        if (p > 0.001f) m = Mathf.Min(m, (a - Margin) / (p * s));
        if (p < 0.999f) m = Mathf.Min(m, (len - Margin - a) / ((1f - p) * s));
        // Never below 0.35. Anim multiplies after this clamp, so the animation can go lower.
        return Mathf.Max(0.35f, m);
    }
}
