// Stands in for the Unity engine: Renderer, MeshRenderer, MeshFilter, Camera (plain state; bounds and projection computed).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Renderer : Component
    {
        Material[] mats = new Material[1];
        public bool enabled { get; set; } = true;
        /// <summary>
        /// This only checks that the renderer is enabled and its object is active; in Unity,
        /// isVisible is true only while some camera actually renders the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        // Reading material gives this renderer its own copy, as in Unity.
        public Material material
        {
            get { if (sharedMaterial != null && !owned) { sharedMaterial = new Material(sharedMaterial); owned = true; } return sharedMaterial; }
            set { sharedMaterial = value; owned = false; }
        }
        bool owned;

        Bounds LocalBounds => GetComponent<TextMesh>()?.LocalBounds ?? GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;

        // World bounds: the local bounds' corners carried through the transform.
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds;
                Vector3 min = lb.min, max = lb.max;
                var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
