using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Umrandung in der Primärfarbe an Eingabefeldern, solange sie fokussiert
/// sind. Die Outline sitzt auf dem Feld selbst, mit 4px Abstand.
/// </summary>
public class FocusFrame : MonoBehaviour
{
    InputField _f;
    Outline _o;

    void Awake()
    {
        _f = GetComponent<InputField>();
        // The outline is created here, starts disabled, and is shown only while the field is
        // focused.
        _o = gameObject.AddComponent<Outline>();
        _o.effectColor = Palette.Primary;
        // Negative y moves the outline down, because y points up in UI space.
        _o.effectDistance = new Vector2(4f, -4f);
        _o.enabled = false;
    }

    void Update()
    {
        bool f = _f != null && _f.isFocused;
        if (_o.enabled != f) _o.enabled = f;
    }
}
