// Stands in for the Unity engine: Debug, Application, Screen, SystemInfo on a desktop player.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, tvOS = 31 }
    public enum SystemLanguage { English = 10, Swedish = 35 }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");

        static void Write(LogType type, string text, string stack)
        {
            if (PlayerLoopHost.LogToConsole) Console.Error.WriteLine(type == LogType.Log ? text : $"[{type}] {text}" + (stack.Length > 0 ? "\n" + stack : ""));
            Application.RaiseLog(text, stack, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// Handlers added to this event are dropped and never called, unlike Unity, which raises it
        /// when the app is opened through a deep link.
        /// </summary>
        public static event Action<string> deepLinkActivated { add { } remove { } }
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        internal static void RaiseLog(string c, string s, LogType t) => logMessageReceived?.Invoke(c, s, t);

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string identifier => "com.syderex.heritagehunter";
        public static string absoluteURL => "";
        /// <summary>
        /// Only Swedish is told apart: every other UI culture reports English, unlike Unity, which
        /// reports the device's actual language.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "sv" ? SystemLanguage.Swedish : SystemLanguage.English;

        static string Dir(string sub) { var d = Path.Combine(PlayerLoopHost.DataFolder, sub); Directory.CreateDirectory(d); return d; }
        public static string persistentDataPath => Dir("persistent");
        public static string temporaryCachePath => Dir("cache");
        public static string streamingAssetsPath => Path.Combine(PlayerLoopHost.DataFolder, "StreamingAssets");

        /// <summary>
        /// Nothing is opened: the URL is only recorded and logged, unlike Unity, which hands it to
        /// the system.
        /// </summary>
        public static void OpenURL(string url) { PlayerLoopHost.OpenedUrls.Add(url); Debug.Log("OpenURL " + url); }
        public static void Quit() => PlayerLoopHost.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class SystemInfo
    {
        public static string deviceModel => "PC";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int systemMemorySize => 8192;
        public static string graphicsDeviceName => "Null Device";
        public static int GetRenderTextureSupportedMSAASampleCount(RenderTextureDescriptor desc) => 1;
    }
}
