/*
 * Describes figures declaratively: a Figure holds a flat, append-only list of Parts whose Parent
 * is an index into that same list, with -1 marking a root. Builders call Joint, Add, AddMesh or
 * RBox, which return the new part's index for use as a later parent. Each part carries a
 * MaterialSpec, a plain value with factory presets and a Key string that combines its fields.
 * MeshFor maps primitive shapes to the shared FigMesh meshes, and ClothKinds gives per-fabric
 * tiling, smoothness and bump tables.
 */
using System.Collections.Generic;

namespace TelroRix.Shared.Figures
{
    /// <summary>
    /// Declarative description of a surface.
    /// </summary>
    public struct MaterialSpec
    {
        public Rgba Color;
        public float Smoothness;
        public float Metallic;
        public Rgba Emission;
        /// <summary>
        /// The non-cloth factories leave this at the enum's zero value.
        /// </summary>
        public ClothKind Fabric;
        public bool Unlit;
        public bool Transparent;

        public static MaterialSpec Solid(Rgba c, float smoothness = 0.3f, float metallic = 0f)
            => new MaterialSpec { Color = c, Smoothness = smoothness, Metallic = metallic };

        /// <summary>
        /// Smoothness defaults to -1 here and in ClothGlow, unlike the explicit values of Solid,
        /// Lit and Clear; ClothKinds.Smoothness holds per-fabric figures.
        /// </summary>
        public static MaterialSpec Cloth(Rgba c, ClothKind kind, float smoothness = -1f)
            => new MaterialSpec { Color = c, Fabric = kind, Smoothness = smoothness };

        public static MaterialSpec Lit(Rgba c, Rgba emission, float smoothness)
            => new MaterialSpec { Color = c, Emission = emission, Smoothness = smoothness };

        /// <summary>
        /// Intensity multiplies the colour itself, so channels may exceed 1. For example, 0.6 at
        /// the default 2 becomes 1.2.
        /// </summary>
        public static MaterialSpec Glow(Rgba c, float intensity = 2f)
            => new MaterialSpec { Color = c.Mul(intensity), Unlit = true };

        public static MaterialSpec Clear(Rgba c)
            => new MaterialSpec { Color = c, Transparent = true, Smoothness = 0.5f };

        /// <summary>Cloth that also emits its own colour, scaled by glow.</summary>
        public static MaterialSpec ClothGlow(Rgba c, ClothKind kind, float glow)
            => new MaterialSpec { Color = c, Fabric = kind, Smoothness = -1, Emission = c.Mul(glow) };

        /// <summary>
        /// Colour and emission are rounded to three decimals, and alpha, smoothness and metallic to
        /// two. Emission alpha is left out, so specs differing only below these precisions or in
        /// emission alpha share a key.
        /// </summary>
        public string Key =>
            $"{Color.R:0.###},{Color.G:0.###},{Color.B:0.###},{Color.A:0.##}|{Smoothness:0.##}|{Metallic:0.##}|{Emission.R:0.###},{Emission.G:0.###},{Emission.B:0.###}|{(int)Fabric}|{Unlit}|{Transparent}";
    }

    /// <summary>Tiling scale and shading response per cloth family (世界観.md §8).</summary>
    public static class ClothKinds
    {
        /// <summary>
        /// Skin and any other unlisted kind fall through to 6.
        /// </summary>
        public static float Tiling(ClothKind k)
        {
            switch (k)
            {
                case ClothKind.Linen: return 14;
                case ClothKind.Twill: return 12;
                case ClothKind.Wool: return 8;
                case ClothKind.Leather: return 5;
                case ClothKind.Felt: return 6;
                case ClothKind.Wood: return 3;
                default: return 6;
            }
        }

        /// <summary>
        /// Skin and any other unlisted kind fall through to 0.32.
        /// </summary>
        public static float Smoothness(ClothKind k)
        {
            switch (k)
            {
                case ClothKind.Linen: return 0.12f;
                case ClothKind.Twill: return 0.15f;
                case ClothKind.Wool: return 0.08f;
                case ClothKind.Leather: return 0.38f;
                case ClothKind.Felt: return 0.06f;
                case ClothKind.Wood: return 0.30f;
                default: return 0.32f;
            }
        }

        /// <summary>
        /// Only Skin is damped, to 0.35; every other kind returns 1.
        /// </summary>
        public static float BumpScale(ClothKind k) => k == ClothKind.Skin ? 0.35f : 1f;
    }

    public sealed class Part
    {
        public string Name;
        /// <summary>
        /// Index into the owning Figure's Parts list; -1 means a root.
        /// </summary>
        public int Parent = -1;
        public Shape Shape;
        /// <summary>
        /// Read by MeshFor only when Shape is Mesh.
        /// </summary>
        public MeshData Mesh;
        public V3 Position;
        public Quat Rotation = Quat.Identity;
        public V3 Scale = V3.One;
        public MaterialSpec Material;
        public string Tag;
        public bool CastShadows = true;
    }

    /// <summary>
    /// Declarative scene-graph figure/composite: parent-relative transforms,
    /// joints for character figures, arbitrary meshes for composites.
    /// </summary>
    public sealed class Figure
    {
        /// <summary>
        /// Part indices are positions in this list, so removing or reordering entries would break
        /// every Parent reference after that point.
        /// </summary>
        public readonly List<Part> Parts = new List<Part>();
        public string Name;
        /// <summary>
        /// Null means no outline.
        /// </summary>
        public Rgba? Outline;
        /// <summary>Target height the figure is scaled to when it is instantiated.</summary>
        public float NormalizeTo;
        public bool PhotoFlicker;
        public bool NoShadows;

        public Figure(string name) { Name = name; }

        /// <summary>Joint part (empty pivot carrying local transform).</summary>
        public int Joint(string name, int parent = -1, V3 pos = default, Quat? rot = null, V3? scale = null)
        {
            // Shape.Empty, so MeshFor returns null and the part only carries a transform for its
            // children.
            Parts.Add(new Part { Name = name, Parent = parent, Shape = Shape.Empty, Position = pos, Rotation = rot ?? Quat.Identity, Scale = scale ?? V3.One });
            return Parts.Count - 1;
        }

        public int Add(Shape shape, int parent, V3 pos, V3 scale, MaterialSpec mat, V3 euler = default, string name = null)
        {
            // Without a name the part is named after its shape, so Find("Sphere") returns the
            // first unnamed sphere.
            Parts.Add(new Part { Name = name ?? shape.ToString(), Parent = parent, Shape = shape, Position = pos, Scale = scale, Rotation = Quat.Euler(euler), Material = mat });
            return Parts.Count - 1;
        }

        public int AddMesh(MeshData mesh, int parent, V3 pos, MaterialSpec mat, Quat? rot = null, V3? scale = null, string name = null)
        {
            Parts.Add(new Part { Name = name ?? "Mesh", Parent = parent, Shape = Shape.Mesh, Mesh = mesh, Position = pos, Rotation = rot ?? Quat.Identity, Scale = scale ?? V3.One, Material = mat });
            return Parts.Count - 1;
        }

        /// <summary>Rounded box part.</summary>
        public int RBox(int parent, V3 pos, V3 size, float r, MaterialSpec mat, V3 euler = default, string name = null)
            => AddMesh(FigMesh.RoundedBox(size, r), parent, pos, mat, Quat.Euler(euler), null, name ?? "RBox");

        /// <summary>
        /// Linear scan returning the first part with that name, or -1 if none matches.
        /// </summary>
        public int Find(string name)
        {
            for (int i = 0; i < Parts.Count; i++) if (Parts[i].Name == name) return i;
            return -1;
        }

        /// <summary>
        /// Returns the shared cached meshes for primitives, so every part of one shape uses the
        /// same instance. Cube goes through a RoundedBox cache lookup on each call, and Empty or
        /// any unlisted shape yields null.
        /// </summary>
        public static MeshData MeshFor(Part p)
        {
            switch (p.Shape)
            {
                case Shape.Sphere: return FigMesh.Sphere;
                case Shape.Capsule: return FigMesh.Capsule;
                case Shape.Cylinder: return FigMesh.Cylinder;
                case Shape.Cube: return FigMesh.Cube;
                case Shape.Mesh: return p.Mesh;
                default: return null;
            }
        }
    }
}
