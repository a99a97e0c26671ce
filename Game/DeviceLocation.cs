using System;
using System.Collections;
using UnityEngine;

/// Ger enhetens position en gång (Input.location -> GPS/nätverk).
public static class DeviceLocation
{
    /// `done(ok, lat, lon)` - ok=false om ingen position kom på `timeout` sekunder.
    public static IEnumerator Get(Action<bool, double, double> done, float timeout = 12f)
    {
        if (Tv.Active) { done(false, 0, 0); yield break; }
        // WebGL skips the enabled check and lets the browser prompt decide.
        if (!Input.location.isEnabledByUser && Application.platform != RuntimePlatform.WebGLPlayer)
        { done(false, 0, 0); yield break; }
        Input.location.Start(50f, 50f);
        float t = 0;
        // Stopped is tolerated for the first 2 s because the service may not report Initializing
        // immediately after Start.
        while ((Input.location.status == LocationServiceStatus.Initializing ||
                (Input.location.status == LocationServiceStatus.Stopped && t < 2)) && t < timeout)
        {
            // Time only counts while the app has focus, and each frame adds at most 0.1 s, so a
            // permission dialog or a long hitch does not use up the timeout.
            if (Application.isFocused) t += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            yield return null;
        }
        if (Input.location.status != LocationServiceStatus.Running)
        {
            Input.location.Stop();
            done(false, 0, 0);
            yield break;
        }
        // Running garanterar inte färsk data - timestamp kan vara 0 tills en fix hunnit in.
        // Vänta upp till 8 s på den; en position nära 0,0 tolkas som saknad.
        float fw = 0;
        while (Input.location.lastData.timestamp <= 0 && fw < 8f)
        { fw += Mathf.Min(Time.unscaledDeltaTime, 0.1f); yield return null; }
        var d = Input.location.lastData;
        Input.location.Stop();
        // A fix within 0.01 degrees of both zeros counts as no position, e.g. 0.004, -0.002 gives
        // ok=false.
        bool ok = Math.Abs(d.latitude) > 0.01 || Math.Abs(d.longitude) > 0.01;
        done(ok, d.latitude, d.longitude);
    }
}
