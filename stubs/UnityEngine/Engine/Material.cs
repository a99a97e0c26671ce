// Stands in for the Unity engine: Material as a bag of properties kept and read back, and Shader by name.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A Material stores whatever is set in a dictionary and gives defaults for names never set,
    /// and a copy gets its own dictionary and keyword set.
    /// </summary>
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        // The properties of the pipeline's Lit and Unlit shaders, which every material here is made from.
        static readonly HashSet<string> known = new HashSet<string> { "_BaseColor", "_BaseMap", "_EmissionColor", "_EmissionMap", "_BumpMap", "_BumpScale", "_Metallic", "_Smoothness", "_Color", "_MainTex" };

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; globalIlluminationFlags = source.globalIlluminationFlags;
            props = new Dictionary<string, object>(source.props);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }
        public Texture mainTexture { get => GetTexture("_BaseMap"); set => SetTexture("_BaseMap", value); }

        public bool HasProperty(string n) => props.ContainsKey(n) || known.Contains(n);
        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        public void SetColor(string n, Color v) => props[n] = v;
        public Color GetColor(string n) => Get(n, n == "_BaseColor" || n == "_Color" ? Color.white : new Color(0, 0, 0, 0));
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void SetTextureScale(string n, Vector2 v) => props[n + "_ST.scale"] = v;
        public void SetTextureOffset(string n, Vector2 v) => props[n + "_ST.offset"] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);

        internal override Object Clone() => new Material(this);
    }
}
