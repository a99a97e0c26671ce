using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Piler knappene i kontrollraden horisontalt fra høyre, sortert etter rekkefølgen de fikk da de
/// ble lagt til.
/// </summary>
public class CornerRow : MonoBehaviour {
    private static CornerRow _inst;
    private readonly System.Collections.Generic.List<(RectTransform rt, int order)> _items =
        new System.Collections.Generic.List<(RectTransform rt, int order)>();
    private RectTransform _canvas;
    private float _width;
    /// <summary>
    /// -1 matches no real mask, so the first LateUpdate after any Add always lays the row out
    /// again.
    /// </summary>
    private int _mask = -1;

    // Hele raden forkorter seg når den ellers ville gå av siden: knappene krymper til 80 px og
    // avstanden til 10 px.
    private const float Gap = 30f;

    /// <summary>
    /// Knappestørrelsen.
    /// </summary>
    public static float Size => Dock.Mobile ? 156 : 150;
    /// <summary>
    /// Høyden raden står på over bunnkanten.
    /// </summary>
    public static float Y => Dock.Mobile ? 100 + (180 - Size) / 2 : 40;
    public static void Add(RectTransform canvas, Button b, int order) {
        if (b == null || canvas == null) return;
        // One row per canvas. Adding to a different canvas moves the static instance there,
        // reusing a CornerRow already on it if present.
        if (_inst == null || _inst._canvas != canvas) {
            var existing = canvas.GetComponent<CornerRow>();
            _inst = existing != null ? existing : canvas.gameObject.AddComponent<CornerRow>();
            _inst._canvas = canvas;
        }
        var rt = (RectTransform)b.transform;
        // Knappen er høyrejustert som resten.
        Ui.Place(rt, new Vector2(1, 0), new Vector2(-Dock.EdgeMargin, Y), new Vector2(Size, Size));
        // Removes destroyed buttons, and any earlier entry for this button, so adding it again
        // only changes its order.
        _inst._items.RemoveAll(i => i.rt == null || i.rt == rt);
        _inst._items.Add((rt, order));
        // Lower order is placed first, which puts it rightmost because x grows leftward from the
        // edge.
        _inst._items.Sort((a, c) => a.order.CompareTo(c.order));
        _inst._mask = -1;
    }

    private void LateUpdate() {
        int mask = 0;
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].rt != null && _items[i].rt.gameObject.activeSelf) mask |= 1 << i;
        if (mask == _mask && Mathf.Approximately(_canvas.rect.width, _width)) return;
        _mask = mask;
        _width = _canvas.rect.width;

        int n = 0;
        foreach (var i in _items) if (i.rt != null && i.rt.gameObject.activeSelf) n++;
        if (n == 0) return;
        float safeR = Dock.Mobile ? 236 : 24;
        float avail = _width - Dock.EdgeMargin - safeR;
        float size = Size, gap = Gap;
        // The gap shrinks first, then the buttons. With 5 buttons and avail 800: 870 > 800, so gap
        // = (800-750)/4 = 12.5. With avail 700: gap = 10 and size = (700-40)/5 = 132.
        if (n > 1 && n * size + (n - 1) * gap > avail)
            gap = Mathf.Max(10, (avail - n * size) / (n - 1));
        if (n * size + (n - 1) * gap > avail)
            size = Mathf.Max(80, (avail - (n - 1) * gap) / n);

        float x = Dock.EdgeMargin;
        // Shrunk buttons stay vertically centred on the band a full-size button would fill.
        float y = Y + (Size - size) / 2; // sentrert på full knappehøyde
        foreach (var i in _items) {
            if (i.rt == null || !i.rt.gameObject.activeSelf) continue;
            i.rt.anchorMin = i.rt.anchorMax = i.rt.pivot = new Vector2(1, 0);
            i.rt.anchoredPosition = new Vector2(-x, y);
            i.rt.sizeDelta = new Vector2(size, size);
            x += size + gap;
        }
    }
}
