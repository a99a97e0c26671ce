// Stands in for the Unity engine: Random, Gradient, AnimationCurve, ParticleSystem, LineRenderer and TextMesh (plain state).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Effect components here only keep state that can be set: each module getter returns the same
    /// object, Attached adds the renderer that a ParticleSystem or TextMesh needs, and nothing is
    /// simulated or drawn.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, ConeVolume = 8 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum LineAlignment { View, TransformZ }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, so value and the float Range never reach their maximum,
        /// while Unity's include it.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle { get { float a = value * 2f * Mathf.PI, r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
        public static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = value * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z); return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys { get; set; } = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c, c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }

        // Modules are views onto the system's own state, as in Unity.
        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }
        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            /// <summary>
            /// Setting this replaces rateOverTime with a constant, which loses any curve or range
            /// set before, and the getter reads constantMax, while Unity's multiplier only scales
            /// the curve.
            /// </summary>
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set => rateOverTime = value; }
            public Burst[] bursts { get; private set; } = Array.Empty<Burst>();
            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }
        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float length { get; set; } = 5f;
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
        }
        public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public sealed class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } }
        public sealed class NoiseModule { public bool enabled { get; set; } public MinMaxCurve strength { get; set; } = 1f; public float frequency { get; set; } = 0.5f; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        public bool isPlaying { get; private set; }
        internal override void Attached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            isPlaying = main.playOnAwake;
        }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Play and Stop only flip isPlaying here: the children flag and the stop behaviour are
        /// ignored and no particles are cleared, unlike Unity.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public LineAlignment alignment { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { points = (Vector3[])positions.Clone(); }
    }

    // 3D text: kept as state; its renderer's bounds come from plain text metrics (glyphs half as wide as a line is high).
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;

        internal override void Attached() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }

        internal Bounds LocalBounds
        {
            get
            {
                var lines = (text ?? "").Split('\n'); int longest = 0;
                foreach (var l in lines) longest = Math.Max(longest, l.Length);
                float lh = characterSize * (fontSize > 0 ? fontSize : 13) * 0.1f, w = longest * lh * 0.5f, h = lines.Length * lh;
                int col = (int)anchor % 3, row = (int)anchor / 3;
                return new Bounds(new Vector3(w * (0.5f - col * 0.5f), h * (row * 0.5f - 0.5f), 0f), new Vector3(w, h, 0f));
            }
        }
    }
}
