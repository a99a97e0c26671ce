// Stands in for the Unity engine: CharacterController, a capsule that Move sweeps through the collision world with steps and sliding.
using System;

namespace UnityEngine
{
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        /// <summary>
        /// The gap kept from surfaces is fixed at 0.02 here, whereas Unity's CharacterController
        /// has a settable skinWidth that defaults to 0.08.
        /// </summary>
        const float Skin = 0.02f;
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public bool isGrounded { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override Bounds LocalBox => new Bounds(center, new Vector3(2f * radius, Math.Max(height, 2f * radius), 2f * radius));

        float Half => Math.Max(0f, height * 0.5f - radius);
        internal override Vector3 Closest(Vector3 p) => CapsuleClosest(transform.TransformPoint(center + Vector3.down * Half), transform.TransformPoint(center + Vector3.up * Half), radius, p);

        // Step up, slide along the horizontal part, then come down by the vertical part and the step.
        public CollisionFlags Move(Vector3 motion)
        {
            var flags = CollisionFlags.None;
            var pos = transform.position;
            var horiz = new Vector3(motion.x, 0f, motion.z);
            float up = motion.y > 0f ? motion.y : 0f, step = motion.y <= 0f && horiz.sqrMagnitude > 0f ? stepOffset : 0f;
            pos = Sweep(pos, Vector3.up * (up + step), ref flags, false);
            pos = Sweep(pos, horiz, ref flags, true);
            pos = Sweep(pos, Vector3.down * (step + (motion.y < 0f ? -motion.y : 0f)), ref flags, false);
            transform.position = pos;
            Moved();
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        Vector3 Sweep(Vector3 pos, Vector3 move, ref CollisionFlags flags, bool slide)
        {
            for (int i = 0; i < (slide ? 3 : 1) && move.sqrMagnitude > 1e-10f; i++)
            {
                float len = move.magnitude; var dir = move / len;
                if (!Hit(pos, dir, len + Skin, out var hit)) return pos + move;
                float go = Math.Max(0f, hit.distance - Skin);
                pos += dir * go;
                var n = hit.normal;
                flags |= n.y > 0.5f ? CollisionFlags.Below : n.y < -0.5f ? CollisionFlags.Above : CollisionFlags.Sides;
                move = dir * (len - go);
                move -= n * Vector3.Dot(move, n);
                if (n.y > 0.5f && Vector3.Angle(n, Vector3.up) > slopeLimit) move.y = Math.Min(move.y, 0f);
            }
            return pos;
        }

        // The capsule swept as its bottom, middle and top spheres; the nearest hit of the three.
        bool Hit(Vector3 pos, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default; best.distance = float.PositiveInfinity;
            var c = pos + Vector3.Scale(transform.lossyScale, center);
            int mask = 0;
            for (int l = 0; l < 32; l++) if (!Physics.Ignores(gameObject.layer, l)) mask |= 1 << l;
            foreach (var off in new[] { -Half, 0f, Half })
            {
                // A sphere already sunk into a shape goes no deeper into it (Unity pushes it out).
                var s = c + Vector3.up * off;
                foreach (var o in Physics.OverlapCapsule(s, s, radius, mask, QueryTriggerInteraction.Ignore))
                {
                    var q = o.Closest(s);
                    if (o != this && Vector3.Dot(q - s, dir) > 1e-4f) best = new RaycastHit { point = q, normal = (s - q).normalized, distance = 0f, collider = o };
                }
                foreach (var h in Physics.Cast(s, radius, dir, dist, mask, QueryTriggerInteraction.Ignore, this))
                    if (h.distance < best.distance) { best = h; break; }
            }
            return best.distance <= dist;
        }
    }
}
