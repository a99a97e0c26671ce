// Stands in for the Unity engine: Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider (world-space shape queries).
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        Bounds cached;
        int cachedAt = -1;
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal override void Attached() => Physics.colliders.Add(this);

        // World-space bounds, refreshed once a physics step as in Unity (SyncTransforms forces it).
        public Bounds bounds => LocalBoxToWorld(LocalBox);
        internal Bounds CachedBounds { get { if (cachedAt != Physics.stamp) { cached = bounds; cachedAt = Physics.stamp; } return cached; } }
        internal void Moved() => cachedAt = -1;
        internal abstract Bounds LocalBox { get; }
        Bounds LocalBoxToWorld(Bounds lb)
        {
            Vector3 min = lb.min, max = lb.max;
            var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return b;
        }

        // The collider's nearest world point to p (p itself when inside).
        internal abstract Vector3 Closest(Vector3 p);

        // A ray from o along unit d: the first entry within max. Default: marching on the distance to the shape.
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n) => March(o, 0f, d, max, out t, out n);

        internal bool Cast(Vector3 o, float r, Vector3 d, float max, out float t, out Vector3 n, out Vector3 p)
        {
            bool hit = r <= 0f ? Ray(o, d, max, out t, out n) : March(o, r, d, max, out t, out n);
            p = hit ? (r <= 0f ? o + d * t : Closest(o + d * t)) : default;
            return hit;
        }

        // Sphere sweep by conservative advance; a sphere that starts inside the shape does not hit it, as in Unity.
        bool March(Vector3 o, float r, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f; n = -d;
            if ((Closest(o) - o).sqrMagnitude <= r * r) return false;
            // A sweep that has not reached the shape after 96 steps reports no hit, whereas
            // Unity's sweeps have no step limit.
            for (int i = 0; i < 96 && t <= max; i++)
            {
                var p = o + d * t;
                var c = Closest(p);
                float dist = (c - p).magnitude;
                if (dist <= r + 1e-3f) { n = dist > 1e-6f ? (p - c) / dist : -d; return true; }
                t += Math.Max(dist - r, 1e-3f);
            }
            return false;
        }

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static Vector3 CapsuleClosest(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            var q = OnSegment(a, b, p); var v = p - q;
            return v.sqrMagnitude <= r * r ? p : q + v.normalized * r;
        }
        internal float MaxScale { get { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);

        internal override Vector3 Closest(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center; var h = size * 0.5f;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }

        // Slab test in local space; the local direction is left unnormalised so t stays a world distance.
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            var lo = transform.InverseTransformPoint(o) - center; var ld = transform.InverseTransformPoint(o + d) - center - lo; var h = size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = 0; float sign = 1f;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float near = Math.Min(t1, t2);
                if (near > tmin) { tmin = near; axis = i; sign = ld[i] > 0f ? -1f : 1f; }
                tmax = Math.Min(tmax, Math.Max(t1, t2));
            }
            if (tmin < 0f || tmin > tmax || tmin > max) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            t = tmin; n = (transform.rotation * ln).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (2f * radius));

        internal override Vector3 Closest(Vector3 p)
        {
            var c = transform.TransformPoint(center); var v = p - c; float r = radius * MaxScale;
            return v.sqrMagnitude <= r * r ? p : c + v.normalized * r;
        }
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            var c = transform.TransformPoint(center); float r = radius * MaxScale;
            var m = o - c; float b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r, disc = b * b - q;
            t = -b - MathF.Sqrt(Math.Max(disc, 0f)); n = Vector3.zero;
            if (q <= 0f || disc < 0f || t < 0f || t > max) return false;
            n = (o + d * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox { get { var s = Vector3.one * (2f * radius); s[direction] = Math.Max(height, 2f * radius); return new Bounds(center, s); } }

        internal override Vector3 Closest(Vector3 p)
        {
            var ax = Vector3.zero; ax[direction] = Math.Max(0f, height * 0.5f - radius);
            // The radius here scales by the largest of all three scale axes, whereas Unity scales
            // a capsule's radius by the larger of the two axes across its direction.
            return CapsuleClosest(transform.TransformPoint(center - ax), transform.TransformPoint(center + ax), radius * MaxScale, p);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBox => sharedMesh?.bounds ?? default;

        internal override Vector3 Closest(Vector3 p)
        {
            if (sharedMesh == null) return p + Vector3.one * 1e9f;
            var l = transform.InverseTransformPoint(p);
            var v = sharedMesh.verts; var tr = sharedMesh.tris;
            Vector3 best = l + Vector3.one * 1e9f; float bd = float.PositiveInfinity;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 a = v[tr[i]], b = v[tr[i + 1]], c = v[tr[i + 2]];
                float dx = Math.Max(Math.Max(Math.Min(a.x, Math.Min(b.x, c.x)) - l.x, l.x - Math.Max(a.x, Math.Max(b.x, c.x))), 0f);
                float dy = Math.Max(Math.Max(Math.Min(a.y, Math.Min(b.y, c.y)) - l.y, l.y - Math.Max(a.y, Math.Max(b.y, c.y))), 0f);
                float dz = Math.Max(Math.Max(Math.Min(a.z, Math.Min(b.z, c.z)) - l.z, l.z - Math.Max(a.z, Math.Max(b.z, c.z))), 0f);
                if (dx * dx + dy * dy + dz * dz >= bd) continue;
                var q = OnTriangle(l, a, b, c); float d2 = (q - l).sqrMagnitude;
                if (d2 < bd) { bd = d2; best = q; }
            }
            return transform.TransformPoint(best);
        }

        // Closest point on triangle abc to p (Ericson, Real-Time Collision Detection 5.1.5).
        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Front faces only (Unity's clockwise winding), in local space with the direction unnormalised.
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            if (sharedMesh == null) return false;
            var lo = transform.InverseTransformPoint(o); var ld = transform.InverseTransformPoint(o + d) - lo;
            var v = sharedMesh.verts; var tr = sharedMesh.tris; int hit = -1;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 a = v[tr[i]], e1 = v[tr[i + 1]] - a, e2 = v[tr[i + 2]] - a;
                if (Vector3.Dot(Vector3.Cross(e1, e2), ld) >= 0f) continue;
                var pv = Vector3.Cross(ld, e2); float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                var tv = lo - a; float u = Vector3.Dot(tv, pv) / det;
                if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(ld, qv) / det;
                if (w < 0f || u + w > 1f) continue;
                float tt = Vector3.Dot(e2, qv) / det;
                if (tt >= 0f && tt <= max && tt < t) { t = tt; hit = i; }
            }
            if (hit < 0) return false;
            Vector3 wa = transform.TransformPoint(v[tr[hit]]), wb = transform.TransformPoint(v[tr[hit + 1]]), wc = transform.TransformPoint(v[tr[hit + 2]]);
            n = Vector3.Cross(wb - wa, wc - wa).normalized;
            return true;
        }
    }
}
