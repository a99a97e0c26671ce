// Stands in for the engine's RenderTexture, Graphics.Blit and ScreenCapture: CPU pixel copies; the unrendered screen is black.
using System.IO;

namespace UnityEngine
{
    public enum RenderTextureFormat { Default = 7 }

    public struct RenderTextureDescriptor
    {
        /// <summary>
        /// Width, height, format and depth are dropped here; Unity's descriptor keeps them as
        /// properties.
        /// </summary>
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) => msaaSamples = 1;
        public int msaaSamples { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public void Release() { }
        /// <summary>
        /// Every call allocates a new texture and ReleaseTemporary frees nothing; Unity reuses
        /// pooled temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Nearest-pixel resample of source into dest.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.px[y * dest.width + x] = source.px[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            System.Array.Fill(t.px, new Color32(0, 0, 0, 255));
            return t;
        }

        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, ImageConversion.EncodeToPNG(CaptureScreenshotAsTexture()));
    }
}
