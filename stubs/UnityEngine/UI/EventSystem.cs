// Stands in for the Unity engine: UnityEngine.EventSystems (selection, pointer events, UI raycasts on screen-space canvases).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped; Unity's BaseEventData keeps it and also carries
        /// used state and Use().
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int pointerId { get; set; } = -1;
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        // Screen-space overlay canvases take no camera.
        public Camera pressEventCamera => null;
    }

    /// <summary>
    /// Only the hit object is carried; Unity's RaycastResult also holds distance, module, depth,
    /// sorting data and more.
    /// </summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

    public static class ExecuteEvents
    {
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);
        /// <summary>
        /// Internal with short names here; Unity exposes these as public pointerDownHandler,
        /// pointerUpHandler, pointerClickHandler and the drag handler properties.
        /// </summary>
        internal static readonly EventFunction<IPointerDownHandler> down = (h, e) => h.OnPointerDown((PointerEventData)e);
        internal static readonly EventFunction<IPointerUpHandler> up = (h, e) => h.OnPointerUp((PointerEventData)e);
        internal static readonly EventFunction<IPointerClickHandler> click = (h, e) => h.OnPointerClick((PointerEventData)e);
        internal static readonly EventFunction<IBeginDragHandler> beginDrag = (h, e) => h.OnBeginDrag((PointerEventData)e);
        internal static readonly EventFunction<IDragHandler> drag = (h, e) => h.OnDrag((PointerEventData)e);
        internal static readonly EventFunction<IEndDragHandler> endDrag = (h, e) => h.OnEndDrag((PointerEventData)e);

        // Every active handler of T on the target gets the event; an exception in one is logged, as the engine does.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool any = false;
            foreach (var h in target.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        // The first object from root upwards that handles T, after it handled the event.
        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent) if (Execute(t.gameObject, eventData, functor)) return t.gameObject;
            return null;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (var h in t.GetComponents<T>()) if (h is not Behaviour b || b.isActiveAndEnabled) return t.gameObject;
            return null;
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        GameObject _selected;
        public GameObject currentSelectedGameObject => _selected != null ? _selected : null;

        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            _selected = selected;
            var e = new BaseEventData(this);
            // Only Selectable components hear about selection changes here; Unity sends
            // IDeselectHandler and ISelectHandler events through ExecuteEvents to any handler.
            if (old != null) foreach (var s in old.GetComponents<Selectable>()) s.OnDeselect(e);
            if (selected != null) foreach (var s in selected.GetComponents<Selectable>()) s.OnSelect(e);
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        /// <summary>
        /// This casts afresh at the pointer's current position on each call; Unity answers from the
        /// last pointer event its input module processed.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            var p = pointerId >= 0 ? Touchscreen.current : (Pointer)Mouse.current;
            if (p is Touchscreen ts)
            {
                foreach (var t in ts.touches) if (t.touchId.ReadValue() == pointerId) return Hits(t.position.ReadValue()).Count > 0;
                return false;
            }
            return p != null && Hits(p.position.ReadValue()).Count > 0;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            raycastResults.AddRange(Hits(eventData.position));
        }

        // Graphics under a screen point, topmost first: canvases by sortingOrder, then the later drawn.
        internal static List<RaycastResult> Hits(Vector2 screen)
        {
            var hits = new List<(int order, int n, GameObject go)>();
            int n = 0;
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                var ray = c.GetComponent<GraphicRaycaster>();
                // World-space canvases are never hit in this stub; Unity's GraphicRaycaster also
                // casts against them through their camera.
                if (!c.isRootCanvas || c.renderMode == RenderMode.WorldSpace || ray == null || !ray.isActiveAndEnabled) continue;
                foreach (var g in c.GetComponentsInChildren<Graphic>())
                    if (g.raycastTarget && g.isActiveAndEnabled && Contains(g.rectTransform, screen) && Open(g.transform, screen))
                        hits.Add((c.sortingOrder, n++, g.gameObject));
            }
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.n.CompareTo(a.n));
            return hits.ConvertAll(h => new RaycastResult { gameObject = h.go });
        }

        internal static bool Contains(RectTransform rt, Vector2 p)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return p.x >= Mathf.Min(c[0].x, c[2].x) && p.x <= Mathf.Max(c[0].x, c[2].x) && p.y >= Mathf.Min(c[0].y, c[2].y) && p.y <= Mathf.Max(c[0].y, c[2].y);
        }

        // Raycasts pass no CanvasGroup that blocks them, and stay inside every RectMask2D above.
        static bool Open(Transform t, Vector2 p)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.blocksRaycasts) return false;
                // Only RectMask2D clips raycasts here; a stencil Mask does not, though in Unity it
                // also limits them.
                var m = t.GetComponent<RectMask2D>();
                if (m != null && m.enabled && !Contains((RectTransform)t, p)) return false;
            }
            return true;
        }

        // One pointer's press, drag and release, as the input module sends them.
        PointerEventData _ptr;
        GameObject _press, _drag;
        Vector2 _pressAt;

        internal void PointerDown(GameObject over, Vector2 pos, int pointerId)
        {
            _ptr = new PointerEventData(this) { position = pos, pointerId = pointerId };
            _pressAt = pos;
            var sel = over != null ? over.GetComponentInParent<Selectable>() : null;
            if (sel == null || sel.gameObject != currentSelectedGameObject) SetSelectedGameObject(null);
            _press = ExecuteEvents.ExecuteHierarchy(over, _ptr, ExecuteEvents.down) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            _drag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        internal void PointerMove(Vector2 pos, Vector2 delta)
        {
            if (_ptr == null || delta == Vector2.zero) return;
            _ptr.position = pos;
            _ptr.delta = delta;
            if (_drag == null) return;
            if (!_ptr.dragging && (pos - _pressAt).magnitude >= 10f)
            {
                ExecuteEvents.Execute(_drag, _ptr, ExecuteEvents.beginDrag);
                _ptr.dragging = true;
                if (_press != _drag) { ExecuteEvents.Execute(_press, _ptr, ExecuteEvents.up); _press = null; }
            }
            if (_ptr.dragging) ExecuteEvents.Execute(_drag, _ptr, ExecuteEvents.drag);
        }

        internal void PointerUp(GameObject over, Vector2 pos)
        {
            if (_ptr == null) return;
            var e = _ptr;
            _ptr = null;
            e.position = pos;
            e.delta = Vector2.zero;
            ExecuteEvents.Execute(_press, e, ExecuteEvents.up);
            if (_press != null && _press == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over)) ExecuteEvents.Execute(_press, e, ExecuteEvents.click);
            // No drop event is sent here; Unity sends IDropHandler.OnDrop to the object under the
            // pointer before OnEndDrag.
            if (e.dragging) ExecuteEvents.Execute(_drag, e, ExecuteEvents.endDrag);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour { }
    public abstract class BaseInputModule : UIBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    // Sends the current pointer's press, motion and release to the UI under it, once a frame.
    public class InputSystemUIInputModule : BaseInputModule
    {
        /// <summary>
        /// Only Pointer.current and, for touch, its primary touch are followed; no enter, exit,
        /// scroll, submit or navigation events are sent, all of which Unity's module sends.
        /// </summary>
        void Update()
        {
            var es = EventSystem.current;
            var p = Pointer.current;
            if (es == null || p == null) return;
            Vector2 pos = p.position.ReadValue();
            GameObject Over() { var h = EventSystem.Hits(pos); return h.Count > 0 ? h[0].gameObject : null; }
            if (p.press.wasPressedThisFrame) es.PointerDown(Over(), pos, p is Touchscreen t ? t.primaryTouch.touchId.ReadValue() : -1);
            else es.PointerMove(pos, p.delta.ReadValue());
            if (p.press.wasReleasedThisFrame) es.PointerUp(Over(), pos);
        }
    }
}
