using System;
using System.Collections.Generic;

namespace TelroRix.Shared.Figures
{
    /// <summary>
    /// Generated materials: procedural albedo plus a normal map baked from the same height
    /// field, so the cloth has slight height differences and reads as woven and not flat.
    /// The maps tile along both axes.
    /// </summary>
    public static class ClothTextures
    {
        /// <summary>
        /// The seam blend and the fixed size of the maps below assume this size.
        /// </summary>
        public const int Size = 128;

        /// <summary>
        /// Shared between threads, so all access goes through _lock.
        /// </summary>
        private static readonly Dictionary<ClothKind, Maps> _cache = new Dictionary<ClothKind, Maps>();
        private static readonly object _lock = new object();

        public sealed class Maps
        {
            public byte[] Albedo;   // RGBA
            public byte[] Normal;   // RGBA tangent-space
            public float[] Height;  // 0..1 heightfield
        }

        /// <summary>The textures for one kind: built once, shared by every figure.</summary>
        public static Maps Get(ClothKind kind)
        {
            lock (_lock)
            {
                Maps m;
                if (_cache.TryGetValue(kind, out m)) return m;
                // Built while holding the lock, so each kind is made only once even under parallel
                // calls.
                return _cache[kind] = Make(kind);
            }
        }

        private static Maps Make(ClothKind kind)
        {
            var h = new float[Size * Size];
            // The heightfield covers (u, v) in [0,1)²; the random seed is fixed per kind.
            var rng = new Random(4100 + (int)kind);

            for (int z = 0; z < Size; z++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float u = (float)x / Size;
                    float v = (float)z / Size;
                    float val;
                    // Drawn for every texel whatever the kind, so the sequence stays in step
                    // across texels.
                    float noise = (float)rng.NextDouble();

                    switch (kind)
                    {
                        case ClothKind.Linen:
                        case ClothKind.Wool:
                            // plain weave: alternating under-over checks
                            int blocks = kind == ClothKind.Wool ? 8 : 16;
                            float fu = u * blocks, fv = v * blocks;
                            // Neighbouring blocks alternate, so each check bulges along v when
                            // over and along u when under.
                            bool over = ((int)fu + (int)fv) % 2 == 0;
                            float wu = FigMath.Sin(fu % 1f * FigMath.Pi);
                            float wv = FigMath.Sin(fv % 1f * FigMath.Pi);
                            val = over ? 0.35f + 0.55f * wv : 0.35f + 0.55f * wu;
                            val += 0.12f * (FigMath.Perlin(u * 24f, v * 3f) - 0.5f) + 0.06f * (noise - 0.5f);
                            if (kind == ClothKind.Wool)
                                val = FigMath.Lerp(val, FigMath.Perlin(u * 40f, v * 40f), 0.45f); // fuzz
                            break;
                        case ClothKind.Twill:
                            val = 0.5f + 0.4f * FigMath.Sin((u + v) * FigMath.Pi * 2f * 24f)
                                  + 0.08f * (noise - 0.5f) + 0.1f * (FigMath.Perlin(u * 8f, v * 8f) - 0.5f);
                            break;
                        case ClothKind.Leather:
                            float coarse = FigMath.Perlin(u * 22f, v * 22f);
                            float fine = FigMath.Perlin(u * 60f + 3f, v * 60f + 7f);
                            // Only a thin band near 0.5 of the low-frequency noise is cut in,
                            // giving narrow creases.
                            float fold = Math.Abs(FigMath.Perlin(u * 4f, v * 9f) - 0.5f) < 0.025f ? -0.35f : 0f;
                            val = 0.45f + 0.35f * coarse + 0.2f * fine + fold;
                            break;
                        case ClothKind.Felt:
                            val = 0.5f + 0.3f * (FigMath.Perlin(u * 30f, v * 30f) - 0.5f) + 0.15f * (noise - 0.5f);
                            break;
                        case ClothKind.Wood:
                            val = 0.5f + 0.35f * FigMath.Sin(u * FigMath.Pi * 2f * 6f
                                                              + FigMath.Perlin(u * 3f, v * 2f) * 6f) * 0.5f
                                  + 0.15f * (FigMath.Perlin(u * 40f, v * 2f) - 0.5f);
                            break;
                        default: // Skin and the rest
                            val = 0.5f + 0.18f * (FigMath.Perlin(u * 50f, v * 50f) - 0.5f);
                            break;
                    }

                    // Clamped here, so the blend below works only with 0..1 values.
                    h[z * Size + x] = FigMath.Clamp01(val);
                }
            }

            // Both tiling axes: near each edge the heightfield is blended toward the mirrored
            // texel on the far side, so the edges of one repeat meet the next.
            int period = 8; // texels blended at each edge
            for (int z = 0; z < Size; z++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Weight goes from 0.5 at the edge to 0 at 8 texels in; at x = 0 the texel
                    // becomes the average of itself and x = 127.
                    float wx = x < period ? 0.5f - 0.5f * x / period
                        : x >= Size - period ? 0.5f * (x - (Size - period)) / period : 0f;
                    float wz = z < period ? 0.5f - 0.5f * z / period
                        : z >= Size - period ? 0.5f * (z - (Size - period)) / period : 0f;
                    float val = h[z * Size + x];
                    // Runs in place in row order, so texels read from the far side may already be
                    // blended.
                    if (wx > 0f) val = FigMath.Lerp(val, h[z * Size + (Size - 1 - x)], wx);
                    if (wz > 0f) val = FigMath.Lerp(val, h[(Size - 1 - z) * Size + x], wz);
                    h[z * Size + x] = val;
                }
            }

            // albedo: grey, shaded by height
            var albedo = new byte[Size * Size * 4];
            for (int i = 0; i < Size * Size; i++)
            {
                // Shade is never below 0.8 (0.94 for skin), so the albedo stays light and colour
                // is left to tinting.
                float shade = FigMath.Clamp01(FigMath.Lerp(kind == ClothKind.Skin ? 0.94f : 0.8f, 1f, h[i]));
                // Clamped before the cast so the byte never wraps.
                byte v = (byte)FigMath.Clamp(shade * 255f, 0, 255);
                int o = i * 4;
                albedo[o] = albedo[o + 1] = albedo[o + 2] = v;
                albedo[o + 3] = 255;
            }

            // normal: from neighbour gradients of the heightfield
            float strength = kind == ClothKind.Skin ? 0.6f : kind == ClothKind.Leather ? 2.2f
                : kind == ClothKind.Wood ? 1.6f : 2.6f;
            var normal = NormalFromHeight(h, Size, strength);

            return new Maps { Albedo = albedo, Normal = normal, Height = h };
        }

        /// <summary>Tangent-space normal map from height (indices wrap at the edges).</summary>
        public static byte[] NormalFromHeight(float[] h, int size, float strength)
        {
            var normal = new byte[size * size * 4];
            for (int z = 0; z < size; z++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Neighbours wrap with modulo, so the normals at one edge use the opposite
                    // edge, matching the tiling.
                    float dx = h[z * size + (x + 1) % size] - h[z * size + (x - 1 + size) % size];
                    float dz = h[(z + 1) % size * size + x] - h[(z - 1 + size) % size * size + x];
                    // Mapped from -1..1 into 0..255; a flat area gives about (127, 127, 255).
                    var n = new V3(-dx * strength, -dz * strength, 1f).Normalized;
                    int o = (z * size + x) * 4;
                    normal[o] = (byte)((n.X * 0.5f + 0.5f) * 255f);
                    normal[o + 1] = (byte)((n.Y * 0.5f + 0.5f) * 255f);
                    normal[o + 2] = (byte)((n.Z * 0.5f + 0.5f) * 255f);
                    normal[o + 3] = 255;
                }
            }
            return normal;
        }
    }
}
