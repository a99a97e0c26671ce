using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Press feedback: the control shrinks to .94 while held and returns to
/// full size on release or when the pointer leaves it.
/// </summary>
public class ButtonFeel : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    RectTransform _rt;
    float _target = 1f, _cur = 1f;

    void Awake() { _rt = (RectTransform)transform; }
    public void OnPointerDown(PointerEventData e) { _target = .94f; }
    public void OnPointerUp(PointerEventData e) { _target = 1f; }
    public void OnPointerExit(PointerEventData e) { _target = 1f; }

    // Beim Deaktivieren zurücksetzen – sonst erscheint der Knopf beim
    // nächsten Mal verkleinert.
    void OnDisable() { _target = _cur = 1f; if (_rt != null) _rt.localScale = Vector3.one; }

    void Update()
    {
        // Once at rest, scale is no longer written, so idle buttons leave localScale alone.
        if (Mathf.Approximately(_cur, _target)) return;
        // Uses unscaled time so it still runs when timeScale is 0. At 2.5 per second, the 0.06
        // step takes about 24 ms.
        _cur = Mathf.MoveTowards(_cur, _target, Time.unscaledDeltaTime * 2.5f);
        _rt.localScale = new Vector3(_cur, _cur, 1f);
    }
}
