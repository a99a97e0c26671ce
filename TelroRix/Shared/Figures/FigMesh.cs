/*
 * Builds procedural meshes and memoises each one in a process-wide dictionary keyed by its shape
 * parameters, so repeated requests return the same MeshData instance. Mutating a returned mesh
 * therefore changes it for every figure that uses it. Sphere, capsule, cylinder, Lathe, LatheFolds
 * and Brim all revolve a 2D side-view profile through LatheCore, with fold count zero for the
 * plain shapes. RoundedBox instead samples a grid on each of six faces and projects it onto a box
 * with rounded edges. SmoothNormals supplies area-weighted vertex normals for the lathed shapes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TelroRix.Shared.Figures
{
    /// <summary>
    /// Procedural mesh library shared by every 3D proxy and figure builder:
    /// lathed organic shells and rounded boxes. Meshes are cached by key so
    /// all figures share the same geometry.
    /// </summary>
    public static class FigMesh
    {
        /// <summary>
        /// Entries are never removed, so every distinct key (every size, radius or profile ever
        /// requested) stays cached for the life of the process.
        /// </summary>
        static readonly Dictionary<string, MeshData> _cache = new Dictionary<string, MeshData>();
        /// <summary>
        /// Held across the whole lookup-build-insert step, so make runs at most once per key, but
        /// all mesh construction is serialised through this one lock.
        /// </summary>
        static readonly object _lock = new object();

        /// <summary>
        /// On a miss the factory runs inside the lock and the result is stamped with its key before
        /// insertion. If make throws, nothing is stored and the next call retries.
        /// </summary>
        static MeshData Cached(string key, Func<MeshData> make)
        {
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var m)) return m;
                m = make();
                m.Key = key;
                _cache[key] = m;
                return m;
            }
        }

        /// <summary>
        /// Serialises a profile into a cache-key fragment with four decimals and invariant culture.
        /// Points differing by less than 0.0001 (e.g. 0.50001 and 0.5) produce the same key and
        /// share a mesh.
        /// </summary>
        static string P(V2[] profile)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var o in profile) sb.Append(o.X.ToString("0.####", CultureInfo.InvariantCulture)).Append(',')
                .Append(o.Y.ToString("0.####", CultureInfo.InvariantCulture)).Append(';');
            return sb.ToString();
        }

        public static MeshData Sphere => Cached("sphere", () =>
        {
            var prof = new System.Collections.Generic.List<V2>();
            // 17 samples from the bottom pole (i=0: a=0 gives (0,-0.5)) through the equator (i=8:
            // (0.5,0)) to the top pole (i=16: (0,0.5)), giving a unit-diameter sphere.
            for (int i = 0; i <= 16; i++)
            {
                float a = (float)(Math.PI * i / 16);
                prof.Add(new V2(0.5f * FigMath.Sin(a), -0.5f * FigMath.Cos(a)));
            }
            var m = LatheRaw(prof.ToArray(), 24, false);
            // Centred at the origin, so each normalised position is the exact sphere normal and
            // replaces the smoothed normals LatheCore computed.
            for (int i = 0; i < m.Positions.Length; i++) m.Normals[i] = m.Positions[i].Normalized;
            return m;
        });

        public static MeshData Capsule => Cached("capsule", () =>
        {
            var prof = new System.Collections.Generic.List<V2>();
            // Lower cap: a quarter circle of radius 0.5 centred at y=-0.5, from (0,-1) at -90° to
            // (0.5,-0.5) at 0°.
            for (int i = 0; i <= 8; i++)
            {
                float a = FigMath.Lerp(-90, 0, i / 8f) * FigMath.Deg2Rad;
                prof.Add(new V2(0.5f * FigMath.Cos(a), -0.5f + 0.5f * FigMath.Sin(a)));
            }
            // Upper cap, centred at y=0.5, from (0.5,0.5) to (0,1). The single quad between the
            // two arcs forms the straight side, so the capsule spans y -1..1.
            for (int i = 0; i <= 8; i++)
            {
                float a = FigMath.Lerp(0, 90, i / 8f) * FigMath.Deg2Rad;
                prof.Add(new V2(0.5f * FigMath.Cos(a), 0.5f + 0.5f * FigMath.Sin(a)));
            }
            return LatheRaw(prof.ToArray(), 16, false);
        });

        /// <summary>
        /// The rim points are listed twice, so the zero-length segment between them yields
        /// degenerate triangles that add nothing in SmoothNormals. Cap and side rows then keep
        /// separate normals and the rim stays a hard edge. The cylinder spans y -1..1 with radius
        /// 0.5.
        /// </summary>
        public static MeshData Cylinder => Cached("cylinder", () =>
            LatheRaw(new[] { new V2(0f, -1), new V2(0.5f, -1), new V2(0.5f, -1), new V2(0.5f, 1), new V2(0.5f, 1), new V2(0f, 1) }, 20, false));

        /// <summary>
        /// Each access goes through RoundedBox and its cache lookup, since this is a computed
        /// property.
        /// </summary>
        public static MeshData Cube => RoundedBox(V3.One, 0.002f, 1);

        /// <summary>Box spanning ±size/2 with rounded corners and edges radius r.</summary>
        public static MeshData RoundedBox(V3 size, float r, int seg = 3)
        {
            V3 h = size * 0.5f;
            // Keeps r just under half the smallest side so the inner box stays non-degenerate. For
            // example, size (0.13,0.08,0.22) caps r at 0.039, so 0.035 passes and 0.05 becomes
            // 0.039. The key is built after clamping.
            r = Math.Min(r, Math.Min(size.X, Math.Min(size.Y, size.Z)) * 0.5f - 0.001f);
            var ic = CultureInfo.InvariantCulture;
            string key = $"rbox{size.X.ToString("0.###", ic)}|{size.Y.ToString("0.###", ic)}|{size.Z.ToString("0.###", ic)}|{r.ToString("0.###", ic)}|{seg}";
            return Cached(key, () =>
            {
                // sample coordinates along each axis, denser near the rounded edges
                var coords = new[] { Edge(h.X, r, seg), Edge(h.Y, r, seg), Edge(h.Z, r, seg) };
                var pos = new List<V3>();
                var nor = new List<V3>();
                var uv = new List<V2>();
                var idx = new List<int>();
                // Faces are paired by axis: f/2 picks the axis a, even f is the + side, and u, v
                // are the other two axes in cyclic order (a=X gives u=Y, v=Z).
                for (int f = 0; f < 6; f++)
                {
                    int a = f / 2; float sgn = f % 2 == 0 ? 1 : -1;
                    int u = (a + 1) % 3, v = (a + 2) % 3;
                    var A = coords[u]; var B = coords[v];
                    // Each face gets its own vertex block, so vertices on shared edges are
                    // duplicated between faces.
                    int basev = pos.Count;
                    for (int j = 0; j < B.Length; j++)
                    for (int i = 0; i < A.Length; i++)
                    {
                        // s lies on the flat face; cl is s clamped into the inner box shrunk by r
                        // on every axis, and d is the offset from that inner box.
                        V3 s = V3.Zero; s[a] = sgn * h[a]; s[u] = A[i]; s[v] = B[j];
                        V3 cl = new V3(FigMath.Clamp(s.X, -h.X + r, h.X - r), FigMath.Clamp(s.Y, -h.Y + r, h.Y - r), FigMath.Clamp(s.Z, -h.Z + r, h.Z - r));
                        V3 d = s - cl;
                        V3 n;
                        // d always has ±r on the face axis, so this fallback is reached only when
                        // r is near zero (|d| under 1e-5); it uses the face axis as the normal.
                        if (d.SqrLength < 1e-10f) { n = V3.Zero; n[a] = sgn; }
                        else n = d.Normalized;
                        // Places the vertex at distance r from the inner box along n. On the flat
                        // middle this returns s unchanged, while near edges and corners it lands
                        // on the rounding.
                        V3 P = cl + n * r;
                        // UVs are planar from the two in-face coordinates, in the same units as
                        // the box size.
                        pos.Add(P); nor.Add(n); uv.Add(new V2(P[u], P[v]));
                    }
                    // Vertices are laid out row-major: index = basev + j*nu + i.
                    int nu = A.Length;
                    for (int j = 0; j < B.Length - 1; j++)
                    for (int i = 0; i < nu - 1; i++)
                    {
                        int k00 = basev + j * nu + i, k10 = k00 + 1, k01 = k00 + nu, k11 = k01 + 1;
                        // rounded corners: the 2-face samples are *inside* the plain
                        // quad; triangulate along the short diagonal so the two
                        // neighbouring faces can't cross there as a zigzag flap
                        bool flip = V3.Dot(V3.Cross(pos[k01] - pos[k00], pos[k10] - pos[k00]), nor[k00] + nor[k11]) < 0;
                        // Both branches cut along the k01–k10 diagonal; the flipped branch
                        // reverses the winding of both triangles.
                        if (!flip) { idx.Add(k00); idx.Add(k01); idx.Add(k10); idx.Add(k10); idx.Add(k01); idx.Add(k11); }
                        else { idx.Add(k00); idx.Add(k10); idx.Add(k01); idx.Add(k10); idx.Add(k11); idx.Add(k01); }
                    }
                }
                return new MeshData { Positions = pos.ToArray(), Normals = nor.ToArray(), Uvs = uv.ToArray(), Triangles = idx.ToArray() };
            });
        }

        /// <summary>
        /// Returns 2·(seg+1) coordinates: a quarter-cosine run from -half to -half+r, then its
        /// mirror from half-r to half. For example, half 0.5, r 0.1, seg 1 gives
        /// [-0.5,-0.4,0.4,0.5], with one wide span across the flat middle.
        /// </summary>
        static float[] Edge(float half, float r, int seg)
        {
            var l = new List<float>();
            for (int i = 0; i <= seg; i++) l.Add(-half + r - r * FigMath.Cos(i / (float)seg * FigMath.PI / 2));
            for (int i = seg; i >= 0; i--) l.Add(half - r + r * FigMath.Cos(i / (float)seg * FigMath.PI / 2));
            return l.ToArray();
        }

        /// <summary>Surface of revolution around Y. Profile in side view: x = radius, y = height.</summary>
        public static MeshData Lathe(V2[] profile, int segments, bool doubleSided = false)
            => Cached("lathe" + segments + doubleSided + P(profile), () => LatheRaw(profile, segments, doubleSided));

        /// <summary>
        /// Uncached. The cached primitives call it directly inside their own Cached factories.
        /// </summary>
        static MeshData LatheRaw(V2[] profile, int segments, bool doubleSided)
            => LatheCore(profile, segments, doubleSided, 0, 0);

        /// <summary>Lathed shell whose radius wobbles around the circumference,
        /// strongest at the bottom of the profile: the ruffled collars, cuffs and
        /// hems that make a gown read as fabric instead of a cone.</summary>
        public static MeshData LatheFolds(V2[] profile, int segments, int folds, float depth)
            => Cached("folds" + segments + "|" + folds + "|" + depth.ToString(CultureInfo.InvariantCulture) + P(profile),
                () => LatheCore(profile, segments, false, folds, depth));

        /// <summary>
        /// Produces (segments+1) rings of n vertices. The first and last rings coincide so u can
        /// run 0..totalU without wrapping, and fold wobble scales each radius.
        /// </summary>
        static MeshData LatheCore(V2[] profile, int segments, bool doubleSided, int folds, float depth)
        {
            var pos = new List<V3>(); var uv = new List<V2>(); var idx = new List<int>(); var back = new List<int>();
            int n = profile.Length;
            float meanR = 0, maxY = float.MinValue, minY = float.MaxValue;
            foreach (var p in profile) { meanR += p.X; maxY = Math.Max(maxY, p.Y); minY = Math.Min(minY, p.Y); }
            // Math.Max guards the empty profile from a division by zero.
            meanR /= Math.Max(1, n);
            float[] us = new float[n];
            // Cumulative arc length down the profile, used as the v texture coordinate.
            for (int i = 1; i < n; i++) us[i] = us[i - 1] + V2.Distance(profile[i], profile[i - 1]);
            // u spans the circumference at the mean radius, with a floor of 0.05, so texture
            // density roughly follows world size. For example, meanR 0.5 gives about 3.14.
            float totalU = Math.Max(0.05f, 2 * (float)Math.PI * meanR);
            for (int s = 0; s <= segments; s++)
            {
                float th = s * (float)Math.PI * 2 / segments;
                float c = FigMath.Cos(th), si = FigMath.Sin(th);
                // the S-fold pattern also drives the shading normals: gathered
                // fabric catches light as alternating dark folds, not a bare cone
                float foldWave = folds > 0 ? FigMath.Sin(th * folds) + 0.35f * FigMath.Sin(th * folds * 2 + 1.3f) : 0f;
                for (int p = 0; p < n; p++)
                {
                    var e = profile[p];
                    // Fold strength is 1 at the lowest profile height and 0 at the highest.
                    float wob = folds > 0 ? 1f - FigMath.InverseLerp(minY, maxY, e.Y) : 0f;
                    // Radius scale example: depth 0.05, foldWave at its peak near 1.35 and wob 1
                    // give e.X × 1.0675.
                    float rr = e.X * (1f + depth * foldWave * wob);
                    pos.Add(new V3(rr * c, e.Y, rr * si));
                    uv.Add(new V2(s / (float)segments * totalU, us[p]));
                }
            }
            for (int s = 0; s < segments; s++)
                for (int p = 0; p < n - 1; p++)
                {
                    // a and b are the same profile point on adjacent rings; each quad becomes two
                    // triangles.
                    int a = s * n + p, b = (s + 1) * n + p;
                    idx.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    // The back side repeats each quad with reversed winding on a copy of the
                    // vertices, whose normals are the flipped front normals.
                    if (doubleSided) back.AddRange(new[] { a, b, a + 1, b, b + 1, a + 1 });
                }
            var m = new MeshData { Positions = pos.ToArray(), Uvs = uv.ToArray(), Triangles = idx.ToArray() };
            // Computed from front triangles only, before the back copy is appended.
            m.Normals = SmoothNormals(m.Positions, m.Triangles);
            if (doubleSided)
            {
                // Back-face indices were recorded against the front vertices, so they are shifted
                // by the front vertex count onto the copy.
                int off = pos.Count;
                var nor = new List<V3>(m.Normals);
                for (int i = 0; i < off; i++) { pos.Add(pos[i]); uv.Add(uv[i]); nor.Add(m.Normals[i] * -1f); }
                foreach (int k in back) idx.Add(k + off);
                m = new MeshData { Positions = pos.ToArray(), Uvs = uv.ToArray(), Triangles = idx.ToArray(), Normals = nor.ToArray() };
            }
            return m;
        }

        /// <summary>Wide circular brim lying in the XZ plane (archetype hats).</summary>
        public static MeshData Brim(float rIn, float rOut, float lift, float thick = 0.010f, int segments = 32)
        {
            // The nine-point cross-section runs along the top from the inner edge, rising by lift
            // toward rOut, wraps a lip at rOut+0.3·thick and returns underneath. For example, rIn
            // 0.105 and rOut 0.175 give mid 0.133 and mid2 0.161. It is cached through Lathe.
            float mid = FigMath.Lerp(rIn, rOut, 0.4f), mid2 = FigMath.Lerp(rIn, rOut, 0.8f);
            return Lathe(new[]
            {
                new V2(rIn, thick * 0.5f), new V2(mid, thick * 0.2f), new V2(mid2, lift * 0.25f + thick * 0.5f),
                new V2(rOut, lift + thick * 0.5f), new V2(rOut + thick * 0.3f, lift), new V2(rOut, lift - thick * 0.5f),
                new V2(mid2, lift * 0.25f - thick * 0.5f), new V2(mid, -thick * 0.8f), new V2(rIn, -thick * 0.5f),
            }, segments, false);
        }

        // ---------- generic helpers ----------

        public static V3[] SmoothNormals(V3[] pos, int[] tri)
        {
            // Each triangle adds its unnormalised cross product, whose length is twice its area,
            // to its three corners. Larger triangles therefore weigh more, and the direction
            // follows the (b−a)×(c−a) winding.
            V3[] nor = new V3[pos.Length];
            for (int i = 0; i < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                V3 n = V3.Cross(pos[b] - pos[a], pos[c] - pos[a]); // area-weighted
                nor[a] += n; nor[b] += n; nor[c] += n;
            }
            for (int i = 0; i < nor.Length; i++) nor[i] = nor[i].Normalized;
            return nor;
        }
    }
}
