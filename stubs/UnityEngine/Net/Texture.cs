// Stands in for the engine's Texture, Texture2D and ImageConversion: RGBA pixels in memory, row 0 at the bottom; PNG/JPEG via stb.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color32[] px = Array.Empty<Color32>();
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public bool isReadable { get; internal set; } = true;

        internal void Resize(int w, int h) { width = w; height = h; px = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;

        /// <summary>
        /// Format, mip chain and the linear flag are ignored; pixels are always held as Color32.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(_white.px, new Color32(255, 255, 255, 255)); }
                return _white;
            }
        }

        /// <summary>
        /// This still returns a copy after Apply(..., true) marked the texture non-readable; Unity
        /// refuses to read pixels of a non-readable texture.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, px.Length);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int r = 0; r < blockHeight; r++) Array.Copy(colors, r * blockWidth, px, (y + r) * width + x, blockWidth);
        }
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length; i++) px[i] = colors[i]; }
        public void SetPixel(int x, int y, Color color) => px[y * width + x] = color;
        /// <summary>
        /// Does nothing, since pixels live only in memory here; Unity needs Apply to upload changes
        /// for rendering.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        // Copies from RenderTexture.active (a blank screen when none is active).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                if (tx >= width || ty >= height) continue;
                px[ty * width + tx] = rt != null && fx < rt.width && fy < rt.height ? rt.px[fy * rt.width + fx] : new Color32(0, 0, 0, 255);
            }
        }

        internal void FlipInto(byte[] rgba, int w, int h)
        {
            Resize(w, h);
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = ((h - 1 - y) * w + x) * 4;
                px[y * w + x] = new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
            }
        }

        internal byte[] FlipOut()
        {
            var b = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var c = px[y * width + x];
                int i = ((height - 1 - y) * width + x) * 4;
                b[i] = c.r; b[i + 1] = c.g; b[i + 2] = c.b; b[i + 3] = c.a;
            }
            return b;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.FlipInto(img.Data, img.Width, img.Height);
            tex.isReadable = !markNonReadable;
            return true;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(tex.FlipOut(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        /// <summary>
        /// Internal and not an extension method here, while Unity's ImageConversion.EncodeToPNG is
        /// a public extension.
        /// </summary>
        internal static byte[] EncodeToPNG(Texture2D tex)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(tex.FlipOut(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }
}
