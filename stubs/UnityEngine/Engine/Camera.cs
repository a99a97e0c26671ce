// Stands in for the Unity engine: Camera (no drawing; the projection maths the game reads back) and Light.
using System;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        float? _aspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => _aspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => _aspect = value; }

        // The enabled camera tagged MainCamera.
        public static Camera main
        {
            get { foreach (var b in PlayerLoopHost.behaviours) if (b is Camera c && !c.destroyed && c.isActiveAndEnabled && c.tag == "MainCamera") return c; return null; }
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Camera.Render draws the camera's view.
        /// </summary>
        public void Render() { }

        // Half extents of the view at distance 1 (perspective) or in all (orthographic).
        Vector2 Half => orthographic ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect, MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            var h = Half;
            float d = orthographic ? 1f : v.z;
            return new Vector3(0.5f + v.x / (d * h.x) * 0.5f, 0.5f + v.y / (d * h.y) * 0.5f, v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var h = Half;
            float d = orthographic ? 1f : v.z;
            var local = new Vector3((v.x - 0.5f) * 2f * h.x * d, (v.y - 0.5f) * 2f * h.y * d, v.z);
            return transform.position + transform.rotation * local;
        }

        public Ray ScreenPointToRay(Vector3 s)
        {
            var near = ViewportToWorldPoint(new Vector3(s.x / pixelWidth, s.y / pixelHeight, nearClipPlane));
            return orthographic ? new Ray(near, transform.forward) : new Ray(near, near - transform.position);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }
}
