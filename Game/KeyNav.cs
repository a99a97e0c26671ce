using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Tastatur-navigasjon for panelene. Regler som virker på alle flater:
///  · Tab/Shift+Tab flytter fokus mellom knappene → trykk Enter/Space for å aktivere den;
///  · Esc lukker flaten.
/// Berøring/mus virker som før; hurtigtaster virker bare når fokus ikke står i et tekstfelt.
/// </summary>
public static class KeyNav {
    /// <summary>
    /// Frame, Escape and Panel record the last Handle call, so other code can see whether a panel
    /// was handled this frame.
    /// </summary>
    public static int Frame { get; private set; }
    public static Action Escape { get; private set; }

    public static bool Typing {
        get {
            var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var field = sel != null ? sel.GetComponent<InputField>() : null;
            return field != null && field.isFocused;
        }
    }

    private static Button _focus;
    private static Outline _ring;

    public static void Clear() {
        if (_ring != null) UnityEngine.Object.Destroy(_ring);
        _ring = null;
        _focus = null;
    }

    private static void Focus(Button b) {
        Clear();
        _focus = b;
        if (b == null) return;
        // The focus ring is an Outline added to the button. Clear destroys it, so at most one ring
        // exists at a time.
        _ring = b.gameObject.AddComponent<Outline>();
        _ring.effectColor = Palette.Primary;
        _ring.effectDistance = new Vector2(6, -6);
    }

    private static List<Button> Buttons(RectTransform panel) {
        // Reading order runs top to bottom in 20 px bands, then left to right. For example, y 405
        // and 395 both round to 20, so they count as the same row.
        return panel.GetComponentsInChildren<Button>(false)
            .Where(b => b.interactable && b.gameObject.activeInHierarchy)
            .OrderByDescending(b => Mathf.Round(((RectTransform)b.transform).position.y / 20))
            .ThenBy(b => ((RectTransform)b.transform).position.x).ToList();
    }

    /// <summary>Panelet som sist ble gitt til Handle.</summary>
    public static RectTransform Panel { get; private set; }

    /// <summary>Kalles av det åpne panelet hver frame: Esc, hurtigtaster, Tab og Enter/Space.</summary>
    public static void Handle(RectTransform panel, Action onEscape,
                       System.Collections.Generic.IList<(Key key, Func<Button> btn)> shortcuts = null) {
        // These are recorded before any early return, so they are set even when the sofa panel or
        // a missing keyboard stops handling.
        Panel = panel; Frame = Time.frameCount; Escape = onEscape;
        if (Tv.Active) return; // sofapanelet styrer seg selv
        var kb = Keyboard.current;
        if (kb == null || panel == null || !panel.gameObject.activeInHierarchy) return;

        // Fokus på en knapp som er forsvunnet eller ikke lenger hører til panelet: slipp den.
        if (_focus != null && (!_focus.gameObject.activeInHierarchy || !_focus.transform.IsChildOf(panel))) Clear();

        // While a field has focus, Esc only leaves the field and every other key goes to the text.
        // The panel closes on a second Esc.
        if (Typing) {
            if (kb.escapeKey.wasPressedThisFrame) { // Esc ut av tekstfeltet først
                EventSystem.current.SetSelectedGameObject(null);
            }
            return; // ellers skriver spilleren som normalt
        }

        // Esc closes the panel and skips shortcuts and Tab for this frame.
        if (kb.escapeKey.wasPressedThisFrame) { Clear(); onEscape?.Invoke(); return; }

        if (shortcuts != null) {
            foreach (var (key, btn) in shortcuts) {
                // Only the first shortcut whose key was pressed and whose button is usable fires.
                // Unusable ones fall through to the next.
                if (!kb[key].wasPressedThisFrame) continue;
                var b = btn();
                if (b == null || !b.gameObject.activeInHierarchy || !b.interactable) continue;
                Focus(b);
                b.onClick.Invoke();
                return;
            }
        }

        if (kb.tabKey.wasPressedThisFrame) {
            var order = Buttons(panel);
            if (order.Count == 0) return;
            int i = _focus != null ? order.IndexOf(_focus) : -1;
            bool back = kb.shiftKey.isPressed;
            // Moves in either direction with wrapping. With 4 buttons, Shift+Tab from index 0
            // gives (0+3)%4 = 3. With no focus, Tab starts at the first button and Shift+Tab at
            // the last.
            i = i < 0 ? (back ? order.Count - 1 : 0) : (i + (back ? order.Count - 1 : 1)) % order.Count;
            Focus(order[i]);
            return;
        }

        if (_focus != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame))
            _focus.onClick.Invoke();
    }
}
