// Stands in for the Unity engine: Sprite, Font, TextAsset and Resources (only the fonts and text assets ship).
using System;
using System.IO;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Font : Object
    {
        public static event Action<Font> textureRebuilt { add { } remove { } }
        public Font(string name) { this.name = name; }
        public Material material { get; } = new Material((Shader)null);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        // Fonts ship with the player, text assets as files under Resources/ beside it (the path plus the file's extension, as in Unity);
        // every other asset path answers null, as a build without that asset would.
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return (T)(Object)new Font(Path.GetFileName(path));
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            string[] files = typeof(T) == typeof(TextAsset) && Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
            return files.Length > 0 ? (T)(Object)new TextAsset(File.ReadAllText(files[0])) : null;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }
}
