using UnityEngine;

/// <summary>
/// Vibration when discovering and claiming. Only Android builds vibrate; elsewhere the calls do nothing.
/// </summary>
public static class Haptics
{
    static bool _hooked;

    public static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        GameEvents.Discovered += (m, xp) => Tick();
        GameEvents.Claimed += (m, xp) => Strong();
    }

    public static void Tick()
    {
#if HH_ANDROID
        Vibrate(18);
#endif
    }

    public static void Strong()
    {
#if HH_ANDROID
        Vibrate(45);
#endif
    }

#if HH_ANDROID
    static void Vibrate(int ms)
    {
        try
        {
            var act = AndroidHook.Activity;
            if (act == null) return;
            var svc = act.Call<AndroidJavaObject>("getSystemService", "vibrator");
            if (svc == null) return;
            const int AMP_DEFAULT = -1;
            if (AndroidHook.IsAtLeastO)
            {
                var effect = new AndroidJavaClass("android.os.VibrationEffect").CallStatic<AndroidJavaObject>("createOneShot", (long)ms, AMP_DEFAULT);
                svc.Call("vibrate", effect);
            }
            else svc.Call("vibrate", (long)ms);
        }
        catch (System.Exception) { }
    }
#endif
}
