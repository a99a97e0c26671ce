/*
 * Lets a panel be dragged only to the right and dismisses it on release if the drag went far or
 * fast enough. Add reuses or attaches the component and sets the callbacks; a drag is tracked only
 * when it starts mostly horizontal, and the panel always snaps back before OnAway runs.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Wischt ein Panel nach rechts weg. Nur überwiegend horizontale Gesten
/// zählen.
/// </summary>
public class SwipeAway : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Action OnAway;
    public Func<bool> Enabled;

    RectTransform _rt;
    Vector2 _home;
    float _dx, _t0;
    bool _drag;

    public static SwipeAway Add(RectTransform rt, Action away, Func<bool> enabled = null)
    {
        var s = rt.gameObject.GetComponent<SwipeAway>();
        if (s == null) s = rt.gameObject.AddComponent<SwipeAway>();
        s.OnAway = away; s.Enabled = enabled; s._rt = rt;
        return s;
    }

    public void OnBeginDrag(PointerEventData e)
    {
        if (Enabled != null && !Enabled()) return;
        if (Mathf.Abs(e.delta.x) < Mathf.Abs(e.delta.y)) return;
        _drag = true; _home = _rt.anchoredPosition; _dx = 0;
        _t0 = Time.unscaledTime;
    }

    public void OnDrag(PointerEventData e)
    {
        if (!_drag) return;
        float s = _rt.lossyScale.x > 0 ? 1f / _rt.lossyScale.x : 1f;
        _dx = Mathf.Max(0, _dx + e.delta.x * s);   // nur nach rechts
        _rt.anchoredPosition = _home + new Vector2(_dx, 0);
    }

    public void OnEndDrag(PointerEventData e)
    {
        if (!_drag) return;
        _drag = false;
        float v = _dx / Mathf.Max(.05f, Time.unscaledTime - _t0);
        // Dismisses past a quarter of the panel width, or on a flick of over 60 units faster than
        // 900 units per second; e.g. 100 units in 0.1 s gives 1000.
        bool away = _dx > _rt.rect.width * .25f || (_dx > 60f && v > 900f);
        _rt.anchoredPosition = _home;   // echtes Schließen macht OnAway
        if (away) OnAway?.Invoke();
    }
}
