using System.Collections.Generic;
using TelroRix.Shared.Figures;
using Rgba = TelroRix.Shared.Game.BadgePatch.Rgba;
using UnityEngine;

// Turns a shared Figures.Figure (a named list of part specs) into a Unity hierarchy: a root with one
// transform per part, each carrying a mesh and material. Meshes are cached per MeshData.
public static class FigureBuilder
{
    public static Vector3 V(TelroRix.Shared.Figures.V3 v) => new Vector3(v.X, v.Y, v.Z);
    public static Quaternion Q(TelroRix.Shared.Figures.Quat q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    public static Color C(Rgba c) => new Color(c.R, c.G, c.B, c.A);

    public sealed class Built
    {
        public Transform Root;
        public Transform[] Parts;
        public Figure Figure;
        /// <summary>
        /// Figure.Find gives an index into Parts, which lines up with Figure.Parts; a negative
        /// result means no such part.
        /// </summary>
        public Transform Find(string name) { var i = Figure.Find(name); return i < 0 ? null : Parts[i]; }
    }

    // Build under `parent`. `shareMaterials` returns the same Material for parts with an equal
    // spec — for callers that tween opacity, so a fade moves one material, not seven.
    // `layer >= 0` puts every part on that layer.
    public static Built Build(Figure f, Transform parent, bool shareMaterials = false, int layer = -1)
    {
        var root = new GameObject(f.Name).transform;
        root.SetParent(parent, false);
        if (layer >= 0) root.gameObject.layer = layer;
        // Parents come before their children in Figure.Parts, so one pass links child → parent
        // by index.
        var parts = new Transform[f.Parts.Count];
        // With shareMaterials the static cache is used, so materials are shared across every
        // figure built that way, not just within one.
        var byMat = shareMaterials ? _shared : new Dictionary<string, Material>();
        for (int i = 0; i < f.Parts.Count; i++)
        {
            var part = f.Parts[i];
            var go = new GameObject(part.Name ?? part.Shape.ToString());
            if (layer >= 0) go.layer = layer;
            var t = go.transform;
            // Relies on parents preceding children; a forward Parent index would read a null slot
            // and put the part under the scene root.
            t.SetParent(part.Parent >= 0 ? parts[part.Parent] : root, false);
            t.localPosition = V(part.Position);
            t.localRotation = Q(part.Rotation);
            t.localScale = V(part.Scale);
            parts[i] = t;
            var data = Figure.MeshFor(part);
            // Parts without mesh data stay as bare transforms that children can hang from.
            if (data == null) continue;   // a pivot
            go.AddComponent<MeshFilter>().sharedMesh = ToMesh(data);
            var mr = go.AddComponent<MeshRenderer>();
            var key = part.Material.Key;
            if (!byMat.TryGetValue(key, out var m)) byMat[key] = m = ToMaterial(part.Material);
            mr.sharedMaterial = m;
            // No shadows for figures or parts that opt out, nor for unlit or transparent parts.
            if (f.NoShadows || !part.CastShadows || part.Material.Unlit || part.Material.Transparent)
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        var built = new Built { Root = root, Parts = parts, Figure = f };
        if (f.NormalizeTo > 0f) Normalize(root, f.NormalizeTo);
        // Normalizing runs first, so outline size checks use the scaled bounds.
        if (f.Outline is Rgba ol) AddOutline(root, C(ol));
        return built;
    }

    static readonly Dictionary<MeshData, Mesh> _meshes = new Dictionary<MeshData, Mesh>();
    static readonly Dictionary<string, Material> _shared = new Dictionary<string, Material>();

    public static Mesh ToMesh(MeshData d)
    {
        // A cached mesh that has since been destroyed compares equal to null and is rebuilt.
        if (_meshes.TryGetValue(d, out var cached) && cached != null) return cached;
        int n = d.Positions.Length;
        var pos = new Vector3[n]; var nor = new Vector3[n]; var uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            pos[i] = V(d.Positions[i]);
            // Normals and UVs, when present, must be as long as Positions; when missing, every
            // vertex gets up and zero.
            nor[i] = d.Normals != null ? V(d.Normals[i]) : Vector3.up;
            uv[i] = d.Uvs != null ? new Vector2(d.Uvs[i].X, d.Uvs[i].Y) : Vector2.zero;
        }
        var mesh = new Mesh { name = d.Key ?? "Figure" };
        // Meshes over 65000 vertices switch to 32-bit indices, since 16-bit ones can't address
        // them.
        if (n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = pos;
        mesh.normals = nor;
        mesh.uv = uv;
        mesh.triangles = d.Triangles;
        mesh.RecalculateBounds();
        // Tangents are built from the UVs, so missing UVs give zero-based tangents.
        mesh.RecalculateTangents();
        return _meshes[d] = mesh;
    }

    public static Material ToMaterial(MaterialSpec s)
    {
        var c = C(s.Color);
        // Unlit wins over Transparent, and both skip the metallic setting below.
        if (s.Unlit) return Look.Glow(c, 1f);
        if (s.Transparent) return Look.Transparent(c);
        Material m;
        if (s.Fabric != ClothKind.Plain)
        {
            m = Look.ClothMat(c, s.Fabric, s.Smoothness);
            if (!s.Emission.IsBlack) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", C(s.Emission)); }
        }
        else m = Look.Lit(c, C(s.Emission), s.Smoothness);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", s.Metallic);
        return m;
    }

    // Scales the figure so its top sits `height` above the root; figures under 0.2 m are left alone.
    static void Normalize(Transform root, float height)
    {
        float top = float.MinValue;
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>()) top = Mathf.Max(top, r.bounds.max.y);
        // The height is measured in world space from the root's position, which includes any
        // offset of the lowest part.
        float h = top - root.position.y;
        // Scaling is multiplied onto the existing scale: a 1.6 m figure with NormalizeTo 1.8 gets
        // 1.125 times its scale.
        if (h > 0.2f) root.localScale = root.localScale * (height / h);
    }

    // Adds an outline material to every renderer whose bounds are at least 0.1 m on each axis.
    static void AddOutline(Transform root, Color c)
    {
        var ring = Look.Outline(c, 0.035f);
        if (ring == null) return;
        foreach (var r in root.GetComponentsInChildren<MeshRenderer>())
        {
            var sz = r.bounds.size;
            // Thin parts, under 0.1 m on any axis, get no outline.
            if (Mathf.Min(sz.x, Mathf.Min(sz.y, sz.z)) < 0.1f) continue;
            var mats = r.sharedMaterials;
            // The outline is appended as an extra material, drawing the mesh once more with it.
            var all = new Material[mats.Length + 1];
            mats.CopyTo(all, 0);
            all[mats.Length] = ring;
            r.sharedMaterials = all;
        }
    }
}
