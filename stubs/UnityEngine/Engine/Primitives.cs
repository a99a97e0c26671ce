// Stands in for the Unity engine: GameObject.CreatePrimitive, with Unity's built-in shapes and their colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material standard;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = standard ??= new Material(Shader.Find("Universal Render Pipeline/Lit"));
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
            return go;
        }

        static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m)) return m;
            var v = new List<Vector3>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Quad: Quad(v, t, Vector3.zero, Vector3.right, Vector3.up, 1f); break;
                // The plane is a single 10-unit square of two triangles, unlike Unity's plane,
                // which is divided into a 10 by 10 grid.
                case PrimitiveType.Plane: Quad(v, t, Vector3.zero, Vector3.right, Vector3.forward, 10f); break;
                case PrimitiveType.Cube:
                    foreach (var (n, a, b) in new[] { (Vector3.back, Vector3.right, Vector3.up), (Vector3.forward, Vector3.left, Vector3.up), (Vector3.left, Vector3.back, Vector3.up), (Vector3.right, Vector3.forward, Vector3.up), (Vector3.up, Vector3.right, Vector3.forward), (Vector3.down, Vector3.right, Vector3.back) })
                        Quad(v, t, n * 0.5f, a, b, 1f);
                    break;
                default:
                    // Sphere radius 0.5; capsule and cylinder radius 0.5, height 2, as rings round the Y axis.
                    float half = type == PrimitiveType.Sphere ? 0f : 0.5f;
                    // These shapes are coarse, 12 segments by 8 rings, and no mesh built here gets
                    // UVs, unlike Unity's built-in meshes.
                    const int seg = 12, rings = 8;
                    for (int r = 0; r <= rings; r++)
                    {
                        float a = Mathf.PI * r / rings, y = -Mathf.Cos(a) * 0.5f, rad = Mathf.Sin(a) * 0.5f;
                        if (type == PrimitiveType.Cylinder) { rad = r == 0 || r == rings ? 0f : 0.5f; y = r < rings / 2 ? -1f : r > rings / 2 ? 1f : 0f; }
                        else y += y < 0f ? -half : y > 0f ? half : 0f;
                        for (int s = 0; s < seg; s++) v.Add(new Vector3(Mathf.Cos(2 * Mathf.PI * s / seg) * rad, y, Mathf.Sin(2 * Mathf.PI * s / seg) * rad));
                    }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < seg; s++)
                        {
                            int i0 = r * seg + s, i1 = r * seg + (s + 1) % seg, i2 = i0 + seg, i3 = i1 + seg;
                            t.AddRange(new[] { i0, i2, i1, i1, i2, i3 });
                        }
                    break;
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v);
            m.SetTriangles(t, 0);
            m.RecalculateNormals();
            return meshes[type] = m;
        }

        // A square of side s centred at c, spanned by a and b, facing a x b's opposite (Unity's clockwise front).
        static void Quad(List<Vector3> v, List<int> t, Vector3 c, Vector3 a, Vector3 b, float s)
        {
            int i = v.Count; a *= s * 0.5f; b *= s * 0.5f;
            v.AddRange(new[] { c - a - b, c - a + b, c + a + b, c + a - b });
            t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }
    }
}
