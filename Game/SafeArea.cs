using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// Skjuter bort barn-canvasarna från enhetens kamera/notch: UI ska inte
/// sitta under systemgester, hörn eller hålet i skärmen.
public class SafeArea : MonoBehaviour
{
    RectTransform _canvas;
    // Senast satt position och förskjutning per panel, så att vår egen
    // förskjutning inte läses som panelens egen position nästa frame.
    readonly Dictionary<RectTransform, Vector2> _set = new Dictionary<RectTransform, Vector2>();
    readonly Dictionary<RectTransform, Vector2> _offset = new Dictionary<RectTransform, Vector2>();
    RectTransform _liftPanel;
    float _lift;

    public static void Apply(RectTransform canvas) => canvas.gameObject.AddComponent<SafeArea>()._canvas = canvas;

    /// Panelen med fokuserat inmatningsfält lyfts över tangentbordet när det annars
    /// skulle täcka fältet.
    void UpdateKeyboardLift(float k)
    {
        RectTransform lifted = null;
        float lift = 0;
        var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var input = focused != null ? focused.GetComponent<InputField>() : null;
        float kb = TouchScreenKeyboard.visible ? TouchScreenKeyboard.area.height * k : 0;
        if (input != null && input.isFocused && kb > 0)
        {
            var t = input.transform;
            while (t.parent != null && t.parent != _canvas) t = t.parent;
            lifted = t as RectTransform;
            if (lifted != null)
            {
                float topOffset = lifted == _liftPanel ? _lift : 0;
                // Räkna bort nuvarande lyft så att lägena mäts som olyfta.
                var corners = new Vector3[4];
                ((RectTransform)input.transform).GetWorldCorners(corners);
                // Screen pixels times k give canvas units; with 2400 px screen height and an 1200
                // unit canvas, k is 0.5.
                float inputTop = corners[0].y * k - topOffset;
                lifted.GetWorldCorners(corners);
                float panelBottom = corners[1].y * k - topOffset;
                if (lifted.GetComponent<KeyboardLiftWhole>() != null) // hela panelen: dess nederkant ska över tangentbordet
                    inputTop = corners[0].y * k - topOffset;
                // Lift is the keyboard height plus a 24 unit margin above the field, capped so the
                // panel top stays 16 units inside the canvas; it is never negative.
                lift = Mathf.Clamp(kb + 24 - inputTop, 0, Mathf.Max(0, _canvas.rect.height - 16 - panelBottom));
            }
        }
        _liftPanel = lifted;
        _lift = lift;
    }

    void LateUpdate()
    {
        if (Screen.width <= 0 || Screen.height <= 0 || _canvas.rect.height <= 0) return; // skärm eller canvas inte uppmätt än

        var safe = Tv.Active ? Tv.SafeArea : Screen.safeArea;
        float k = _canvas.rect.height / Screen.height;
        UpdateKeyboardLift(k);
        float left = safe.xMin * k, right = (Screen.width - safe.xMax) * k;
        float bottom = safe.yMin * k, top = (Screen.height - safe.yMax) * k;

        foreach (Transform t in _canvas)
        {
            var r = t as RectTransform;
            // Only point-anchored panels are shifted; a corner anchor picks up both edge insets.
            if (r == null || r.anchorMin != r.anchorMax) continue; // panelerna stretchas själva
            var a = r.anchorMin;
            var shift = new Vector2(a.x < 0.01f ? left : a.x > 0.99f ? -right : 0,
                                    a.y < 0.01f ? bottom : a.y > 0.99f ? -top : 0);
            if (r == _liftPanel) shift.y += _lift;
            Vector2 want = r.anchoredPosition, already;
            // If the position still equals what was written last frame, the previous shift is
            // removed first so it does not stack; if something else moved the panel, its new
            // position becomes the base.
            Vector2 set = _set.TryGetValue(r, out already) && already == want ? want - _offset[r] : want;
            var next = set + shift;
            // Writes only on change to avoid dirtying the layout every frame.
            if (next != want) r.anchoredPosition = next;
            _set[r] = next;
            _offset[r] = shift;
        }
    }
}
