/*
 * Turns a click on this UI rectangle into a position from 0 to 1 on each axis and passes it to
 * OnClick.
 */
using UnityEngine;
using UnityEngine.EventSystems;

// Gör en Image (en världskarta) klickbar: ger normaliserad position (0–1).
public class MapClick : MonoBehaviour, IPointerClickHandler
{
    public System.Action<Vector2> OnClick;

    public void OnPointerClick(PointerEventData e)
    {
        var rt = (RectTransform)transform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var local))
            return;
        var r = rt.rect;
        // Bottom-left gives (0,0), top-right (1,1).
        OnClick?.Invoke(new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height));
    }
}
