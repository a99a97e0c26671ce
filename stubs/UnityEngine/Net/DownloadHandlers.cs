// Stands in for the engine's download/upload handlers and the texture and audio request helpers (UnityEngine.Networking).
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, OGGVORBIS = 14, WAV = 20 }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        internal void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D _tex;

        // The image decoded as Unity does on completion; null when the bytes are no image.
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var h = (DownloadHandlerTexture)www.downloadHandler;
            if (h._tex == null && h.data != null)
            {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (t.LoadImage(h.data)) h._tex = t;
            }
            return h._tex;
        }
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _name;
        readonly AudioType _type;
        AudioClip _clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { _name = Path.GetFileNameWithoutExtension(uri); _type = audioType; }

        public bool streamAudio { get; set; }

        // A clip of the decoded length; its samples stay silent (audio output is plain state).
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = (DownloadHandlerAudioClip)www.downloadHandler;
            if (h._clip == null && h.data != null)
            {
                // AudioType.OGGVORBIS and any type other than MPEG or WAV get no clip in this stub
                // (zero samples, so null), whereas Unity decodes Ogg Vorbis downloads into a clip.
                var (samples, channels, rate) = h._type == AudioType.MPEG ? Mp3(h.data) : h._type == AudioType.WAV ? Wav(h.data) : (0, 1, 44100);
                if (samples > 0) h._clip = AudioClip.Create(h._name, samples, channels, rate, h.streamAudio);
            }
            return h._clip;
        }

        static (int, int, int) Mp3(byte[] data)
        {
            try
            {
                using var f = new NLayer.MpegFile(new MemoryStream(data));
                return ((int)(f.Duration.TotalSeconds * f.SampleRate), f.Channels, f.SampleRate);
            }
            catch { return (0, 1, 44100); }
        }

        // PCM WAV: the canonical 44-byte header.
        static (int, int, int) Wav(byte[] d)
        {
            if (d.Length < 44 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF") return (0, 1, 44100);
            int ch = System.BitConverter.ToInt16(d, 22), bits = System.BitConverter.ToInt16(d, 34);
            return ((d.Length - 44) / System.Math.Max(1, ch * bits / 8), ch, System.BitConverter.ToInt32(d, 24));
        }
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
