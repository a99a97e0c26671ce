using UnityEngine;

/// <summary>
/// Hält ein Icon in einer runden Kappe im Verhältnis zu deren Größe: mit
/// Beschriftung 40% und um 10% der Höhe nach oben versetzt, ohne
/// Beschriftung 46% und mittig.
/// </summary>
public class RoundIconLayout : MonoBehaviour
{
    RectTransform _icon;
    RectTransform _rt;
    bool _label;
    Vector2 _last;

    public void Init(RectTransform icon, bool label)
    {
        _icon = icon; _rt = (RectTransform)transform; _label = label;
        Apply();
    }

    // Nur neu setzen, wenn sich die Kappengröße wirklich geändert hat.
    void LateUpdate()
    {
        if (_rt != null && _rt.rect.size != _last) Apply();
    }

    void Apply()
    {
        if (_icon == null || _rt == null) return;
        _last = _rt.rect.size;
        // Ohne Beschriftung sitzt das Icon mittig und etwas größer.
        float d = Mathf.Min(_last.x, _last.y) * (_label ? .4f : .46f);
        _icon.sizeDelta = new Vector2(d, d);
        _icon.anchoredPosition = new Vector2(0f, _label ? _last.y * .1f : 0f);
    }
}
