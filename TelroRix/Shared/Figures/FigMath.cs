/*
 * Gives the figure builders vector, rotation and scalar maths plus 2-D gradient noise. V3, V2 and
 * Quat are small value structs, and the Quat builders take their trigonometry and Deg2Rad from
 * FigMath. Perlin reads a permutation table that is built once, from a Random with a constant
 * seed, when FigMath is first used. No call order or shared mutable state is involved beyond that
 * table, which is only read after it is built.
 */
using System;

namespace TelroRix.Shared.Figures
{
    /// <summary>Float 3-vector with the engine's conventions (left-handed, Y up).</summary>
    public struct V3
    {
        public float X, Y, Z;
        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly V3 Zero = new V3(0, 0, 0);
        public static readonly V3 One = new V3(1, 1, 1);

        /// <summary>
        /// Axis 0 is X and axis 1 is Y; every other index, including 2 and out-of-range values such
        /// as 5 or -1, reads or writes Z.
        /// </summary>
        public float this[int axis]
        {
            get => axis == 0 ? X : axis == 1 ? Y : Z;
            set { if (axis == 0) X = value; else if (axis == 1) Y = value; else Z = value; }
        }

        public float SqrLength => X * X + Y * Y + Z * Z;
        public float Length => (float)Math.Sqrt(SqrLength);
        /// <summary>Unit vector; a (near) zero vector stays zero instead of NaN.</summary>
        public V3 Normalized { get { float l = Length; return l > 1e-5f ? this * (1f / l) : Zero; } }

        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        /// <summary>
        /// Right-hand-rule formula: Cross((1,0,0), (0,1,0)) gives (0·0−0·1, 0·0−1·0, 1·1−0·0) =
        /// (0,0,1).
        /// </summary>
        public static V3 Cross(V3 a, V3 b) =>
            new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float k) => new V3(a.X * k, a.Y * k, a.Z * k);
    }

    /// <summary>2-D profile point (x = radius, y = height) or UV.</summary>
    public struct V2
    {
        public float X, Y;
        public V2(float x, float y) { X = x; Y = y; }
        public static float Distance(V2 a, V2 b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    }

    /// <summary>Rotation with the engine's quaternion convention: Euler degrees applied Z, X, then Y.</summary>
    public struct Quat
    {
        public float X, Y, Z, W;
        public Quat(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Quat Identity = new Quat(0, 0, 0, 1);

        public static Quat Euler(V3 e) => Euler(e.X, e.Y, e.Z);
        /// <summary>
        /// Each angle is halved and turned into radians, and the three single-axis rotations are
        /// multiplied out. Example: Euler(0, 90, 0) has cy = sy = 0.7071, cx = cz = 1 and sx = sz =
        /// 0, which gives (0, 0.7071, 0, 0.7071).
        /// </summary>
        public static Quat Euler(float x, float y, float z)
        {
            float h = FigMath.Deg2Rad * 0.5f;
            float cx = FigMath.Cos(x * h), sx = FigMath.Sin(x * h);
            float cy = FigMath.Cos(y * h), sy = FigMath.Sin(y * h);
            float cz = FigMath.Cos(z * h), sz = FigMath.Sin(z * h);
            return new Quat(cz * cy * sx + cx * sy * sz, cz * cx * sy - cy * sx * sz,
                            cx * cy * sz - cz * sx * sy, cx * cy * cz + sx * sy * sz);
        }

        /// <summary>
        /// The axis is normalised first, so any length works: axis (0,2,0) at 180° gives h = π/2
        /// and s = 1, so the result is (0, 1, 0, about 0).
        /// </summary>
        public static Quat AxisAngle(V3 axis, float degrees)
        {
            V3 a = axis.Normalized;
            float h = degrees * FigMath.Deg2Rad * 0.5f, s = FigMath.Sin(h);
            return new Quat(a.X * s, a.Y * s, a.Z * s, FigMath.Cos(h));
        }

        public static Quat Slerp(Quat a, Quat b, float t)
        {
            t = FigMath.Clamp01(t);
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and −q are the same rotation, so flipping b when the dot product is negative makes
            // the blend take the shorter arc.
            if (d < 0) { b = new Quat(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
            float wa = 1 - t, wb = t;
            // When the rotations are almost equal, sin θ approaches zero, so the plain linear
            // weights 1−t and t are kept instead of dividing by it.
            if (d < 0.9995f)
            {
                float th = (float)Math.Acos(d), s = FigMath.Sin(th);
                wa = FigMath.Sin(wa * th) / s;
                wb = FigMath.Sin(t * th) / s;
            }
            var q = new Quat(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
            // Renormalising keeps the result a unit quaternion after the linear fallback. Example:
            // halfway from Identity to (0, 0.7071, 0, 0.7071) has d = 0.7071, θ = π/4 and both
            // weights 0.5412, which gives (0, 0.3827, 0, 0.9239).
            float n = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            return new Quat(q.X / n, q.Y / n, q.Z / n, q.W / n);
        }
    }

    /// <summary>Engine-neutral maths for the figure builders (angles in radians unless named).</summary>
    public static class FigMath
    {
        public const float PI = (float)Math.PI, Pi = PI, Deg2Rad = PI / 180f;
        public static float Sin(float r) => (float)Math.Sin(r);
        public static float Cos(float r) => (float)Math.Cos(r);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>
        /// Equal ends return 0 instead of dividing by zero; any other result is clamped to 0..1.
        /// </summary>
        public static float InverseLerp(float a, float b, float v) => a == b ? 0 : Clamp01((v - a) / (b - a));

        static readonly int[] Perm = MakePerm();
        /// <summary>
        /// Shuffles 0..255 and then repeats them in 256..511. The repeat lets Perlin index
        /// Perm[Perm[xi + 1] + yi + 1], which reaches at most 511, without wrapping.
        /// </summary>
        static int[] MakePerm()
        {
            var p = new int[512];
            var r = new Random(1000);
            for (int i = 0; i < 256; i++) p[i] = i;
            for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); }
            for (int i = 0; i < 256; i++) p[256 + i] = p[i];
            return p;
        }

        /// <summary>2-D gradient noise in about 0..1, like the engine's PerlinNoise.</summary>
        public static float Perlin(float x, float y)
        {
            // Math.Floor is used so negative input lands in the lower cell: x = −0.3 gives xi = −1
            // and xf = 0.7. The & 255 then turns −1 into 255, so the noise repeats every 256
            // units.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            xi &= 255; yi &= 255;
            // Fade is 6t⁵ − 15t⁴ + 10t³, which is flat at 0 and 1, so the blend shows no creases
            // at cell borders.
            float u = Fade(xf), v = Fade(yf);
            int aa = Perm[Perm[xi] + yi], ab = Perm[Perm[xi] + yi + 1];
            int ba = Perm[Perm[xi + 1] + yi], bb = Perm[Perm[xi + 1] + yi + 1];
            // Blends the four corners' gradient products, first along x with u and then along y
            // with v.
            float n = Lerp(Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u),
                           Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u), v);
            // At whole-number points xf = yf = 0, so n = 0 and the result is 0.5. Raw values
            // outside −1..1 are clamped.
            return Clamp01(n * 0.5f + 0.5f);
        }
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        /// <summary>
        /// The hash's low two bits choose one of the four diagonal gradients (±1, ±1).
        /// </summary>
        static float Grad(int h, float x, float y) => ((h & 1) == 0 ? x : -x) + ((h & 2) == 0 ? y : -y);
    }
}
