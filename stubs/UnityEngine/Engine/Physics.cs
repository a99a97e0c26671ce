// Stands in for the Unity engine: a small collision world (box, sphere, capsule, mesh colliders) answering the game's queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        const int DefaultMask = ~(1 << 2);
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static int stamp;
        static readonly bool[,] ignored = new bool[32, 32];

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static void SyncTransforms() => stamp++;
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { ignored[a, b] = ignore; ignored[b, a] = ignore; }
        internal static bool Ignores(int a, int b) => ignored[a & 31, b & 31];

        // Colliders a query may touch: live, enabled, active, in the mask, triggers as asked.
        internal static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q, Bounds area)
        {
            colliders.RemoveAll(c => c.destroyed);
            foreach (var c in colliders.ToArray())
            {
                if (!c.enabled || !c.gameObject.activeInHierarchy || (mask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                var b = c.CachedBounds;
                if (b.max.x < area.min.x || b.min.x > area.max.x || b.max.y < area.min.y || b.min.y > area.max.y || b.max.z < area.min.z || b.min.z > area.max.z) continue;
                yield return c;
            }
        }

        static Bounds Swept(Vector3 o, Vector3 d, float max, float r)
        {
            // An infinite range is cut to 100000 units when building the box of candidate
            // colliders, so colliders beyond that box are never hit, unlike Unity, where an
            // infinite distance has no limit.
            if (float.IsInfinity(max)) max = 1e5f;
            var b = new Bounds(o, Vector3.one * (2f * r));
            b.Encapsulate(new Bounds(o + d * max, Vector3.one * (2f * r)));
            return b;
        }

        // Every hit of a sphere of radius r (0 for a ray) moving from o along d, nearest first.
        internal static List<RaycastHit> Cast(Vector3 o, float r, Vector3 d, float max, int mask, QueryTriggerInteraction q, Collider skip = null)
        {
            d = d.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(mask, q, Swept(o, d, max, r)))
                if (c != skip && c.Cast(o, r, d, max, out float t, out var n, out var p))
                    hits.Add(new RaycastHit { point = p, normal = n, distance = t, collider = c });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        /// <summary>
        /// Hits come sorted nearest first, while Unity returns them in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, radius, ray.direction, maxDistance, layerMask, q).ToArray();

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in OverlapCapsule(position, position, radius, layerMask, q)) { if (n == results.Length) break; results[n++] = c; }
            return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(position, position, radius, layerMask, q).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, q).Count > 0;

        internal static List<Collider> OverlapCapsule(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            var area = new Bounds(a, Vector3.one * (2f * r));
            area.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            var list = new List<Collider>();
            foreach (var c in Candidates(mask, q, area))
            {
                // Nearest approach of the segment a-b to the collider, sampled along the segment.
                int steps = Math.Max(1, (int)((b - a).magnitude / Math.Max(r, 0.01f)));
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(a, b, (float)i / steps);
                    if ((c.Closest(p) - p).sqrMagnitude <= r * r) { list.Add(c); break; }
                }
            }
            return list;
        }
    }
}
