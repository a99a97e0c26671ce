/*
 * Holds TV-mode state: input values set by code in the same assembly, a command-line switch that
 * turns the mode on, a storage folder chosen once, and an overscan-safe screen rectangle.
 */
using UnityEngine;

// Läget för att köra appen på en TV med fjärrkontroll.
public static class Tv
{
    public static bool Navigating { get; internal set; }
    public static Vector2 Move { get; internal set; }
    public static Vector2 Steer { get; internal set; }
    public static Vector2 Look { get; internal set; }
    public static float Zoom { get; internal set; }
    public static bool Sprint { get; internal set; }
    public static System.Action<string> Pressed;

    // På en TV blir alla inmatningsrutor enradiga.
    public static UnityEngine.UI.InputField.LineType Lines(UnityEngine.UI.InputField.LineType wanted)
        => Active ? UnityEngine.UI.InputField.LineType.SingleLine : wanted;
    /// <summary>
    /// The mode is on only when the app was started with the -hhtv argument, which is read once
    /// when the class is first used.
    /// </summary>
    public static readonly bool Active = System.Array.IndexOf(
        System.Environment.GetCommandLineArgs(), "-hhtv") >= 0;

    static string _dataDir;
    public static string DataDir
    {
        get
        {
            if (_dataDir != null) return _dataDir;
            // tvOS, or an empty persistent path, falls back to the temporary cache folder, and the
            // result is kept in _dataDir.
            _dataDir = Application.platform == RuntimePlatform.tvOS || string.IsNullOrEmpty(Application.persistentDataPath)
                ? Application.temporaryCachePath : Application.persistentDataPath;
            Debug.Log($"Lagring: {_dataDir} (persistentDataPath {Application.persistentDataPath}, temporaryCachePath {Application.temporaryCachePath})");
            return _dataDir;
        }
    }

    // overscan: 90px åt sidorna, 60px uppe och nere (vid 1080 px höjd)
    public static Rect SafeArea
    {
        get
        {
            // Margins scale with screen height: at 2160 px they become 180 and 120 px.
            var s = Screen.height / 1080f;
            float x = 90 * s, y = 60 * s;
            return new Rect(x, y, Screen.width - 2 * x, Screen.height - 2 * y);
        }
    }
}
