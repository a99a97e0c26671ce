// Stands in for the Unity engine: Canvas (a screen-space canvas spans the screen at its scale factor), CanvasGroup, CanvasRenderer, CanvasScaler.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        RenderMode _mode;
        float _scale = 1f;

        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public RenderMode renderMode { get => _mode; set { _mode = value; Fit(); } }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas { get { var c = this; while (!c.isRootCanvas) c = c.transform.parent.GetComponentInParent<Canvas>(true); return c; } }
        public float scaleFactor { get => isRootCanvas ? _scale : rootCanvas.scaleFactor; set { _scale = value; Fit(); } }

        internal override void Attached() => Fit();

        // A root screen-space canvas covers the screen: its units are pixels divided by the scale factor.
        internal void Fit()
        {
            if (_mode == RenderMode.WorldSpace || !isRootCanvas) return;
            var rt = (RectTransform)transform;
            var screen = new Vector2(Screen.width, Screen.height);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = screen / _scale;
            rt.localScale = new Vector3(_scale, _scale, _scale);
            rt.position = screen / 2f;
        }

        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) c.Fit();
        }
    }

    public static class RectTransformUtility
    {
        // The point under the screen point on the rect's plane, in the rect's local space; without a camera the canvas is screen space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            if (!new Plane(rect.rotation * Vector3.back, rect.position).Raycast(ray, out float enter)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(enter));
            return true;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
        // The product of the CanvasGroup alphas over this object.
        public float GetInheritedAlpha()
        {
            float a = 1f;
            for (var t = transform; t != null; t = t.parent) { var g = t.GetComponent<CanvasGroup>(); if (g != null && g.enabled) a *= g.alpha; }
            return a;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        ScaleMode _mode;
        Vector2 _reference = new Vector2(800, 600);
        float _match;

        public ScaleMode uiScaleMode { get => _mode; set { _mode = value; Handle(); } }
        public Vector2 referenceResolution { get => _reference; set { _reference = value; Handle(); } }
        public float matchWidthOrHeight { get => _match; set { _match = value; Handle(); } }

        void Update() => Handle();

        // ScaleWithScreenSize blends the width and height ratios in log space, as the engine does.
        void Handle()
        {
            float s = 1f;
            if (_mode == ScaleMode.ScaleWithScreenSize)
                s = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(Screen.width / _reference.x, 2f), Mathf.Log(Screen.height / _reference.y, 2f), _match));
            GetComponent<Canvas>().scaleFactor = s;
        }
    }
}
