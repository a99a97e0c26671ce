// Stands in for the Unity engine's screen and touch: what the host program reads off the active canvases and clicks by label.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public static class UiHost
    {
        // The active canvases' texts, buttons [label] and fields {text}, lowest sortingOrder first, in hierarchy order.
        public static List<string> Lines()
        {
            var lines = new List<string>();
            foreach (var c in Canvases()) Walk(c.transform, lines);
            return lines;
        }

        // Presses and releases the topmost clickable element (button, field, pointer handler) whose label is the given one,
        // or else contains it. False when none is on screen.
        public static bool Click(string label)
        {
            var es = EventSystem.current;
            if (es == null) return false;
            GameObject exact = null, part = null;
            string want = Plain(label).ToLowerInvariant();
            foreach (var c in Canvases())
                foreach (var t in c.GetComponentsInChildren<Transform>())
                {
                    if (!Clickable(t)) continue;
                    string l = Label(t).ToLowerInvariant();
                    if (l == want) exact = t.gameObject;
                    else if (want.Length > 0 && l.Contains(want)) part = t.gameObject;
                }
            var go = exact != null ? exact : part;
            if (go == null) return false;
            var corners = new Vector3[4];
            ((RectTransform)go.transform).GetWorldCorners(corners);
            Vector2 at = (corners[0] + corners[2]) / 2f;
            es.PointerDown(go, at, -1);
            es.PointerUp(go, at);
            return true;
        }

        // Types into the focused field; false when no field has focus.
        public static bool Type(string text)
        {
            var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var f = go != null ? go.GetComponent<InputField>() : null;
            if (f == null || !f.isFocused) return false;
            Keyboard.current.Type(text);
            return true;
        }

        static List<Canvas> Canvases()
        {
            var list = new List<Canvas>(Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None));
            list.RemoveAll(c => !c.isRootCanvas || !c.isActiveAndEnabled);
            var stable = new List<Canvas>(list);
            list.Sort((a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : stable.IndexOf(a).CompareTo(stable.IndexOf(b)));
            return list;
        }

        static bool Shown(Transform t)
        {
            var g = t.GetComponent<CanvasGroup>();
            return t.gameObject.activeInHierarchy && (g == null || !g.enabled || g.alpha > 0.01f);
        }

        static void Walk(Transform t, List<string> into)
        {
            if (!Shown(t)) return;
            var f = t.GetComponent<InputField>();
            var b = t.GetComponent<Button>();
            var x = t.GetComponent<Text>();
            if (f != null && f.enabled) { into.Add("{" + Label(t) + "}" + (f.isFocused ? " (typing)" : "")); return; }
            if (b != null && b.enabled) { into.Add("[" + Label(t) + "]" + (b.IsInteractable() ? "" : " (off)")); return; }
            if (x != null && x.enabled && x.text.Trim().Length > 0) into.Add(Plain(x.text));
            foreach (Transform ch in t) Walk(ch, into);
        }

        static bool Clickable(Transform t)
        {
            for (var p = t; p != null; p = p.parent)
            {
                var g = p.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && (!g.blocksRaycasts || g.alpha <= 0.01f)) return false;
            }
            if (!t.gameObject.activeInHierarchy) return false;
            var s = t.GetComponent<Selectable>();
            if (s != null) return s.isActiveAndEnabled && s.IsInteractable() && (s is Button || s is InputField);
            foreach (var h in t.GetComponents<IEventSystemHandler>())
                if ((h is IPointerClickHandler || h is IPointerDownHandler) && (h is not Behaviour k || k.isActiveAndEnabled)) return true;
            return false;
        }

        // A field shows its text or else its placeholder; anything else its texts, or its name when it has none.
        static string Label(Transform t)
        {
            var f = t.GetComponent<InputField>();
            if (f != null && f.text.Length > 0) return Plain(f.text);
            var parts = new List<string>();
            foreach (var x in t.GetComponentsInChildren<Text>())
                if (x.enabled && x.text.Trim().Length > 0 && (f == null || x == f.placeholder)) parts.Add(Plain(x.text));
            return parts.Count > 0 ? string.Join(" ", parts) : t.name;
        }

        static string Plain(string s) => Regex.Replace(Regex.Replace(s ?? "", "<[^>]*>", ""), @"\s*\n\s*", " / ").Trim();
    }
}
