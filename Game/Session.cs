/*
 * Holds the logged-in app account (id, name, token and optional home coordinates) in static
 * properties and keeps it in PlayerPrefs. SetApp writes the values and saves them, ClearApp
 * reports the logout to Push and then deletes them, and Load restores them at startup, but only
 * when NativeLogin is enabled. A home point that lies within 0.01 degrees of 0,0 on both axes
 * counts as no home.
 */
using System;
using System.Globalization;
using UnityEngine;

public static class Session
{
    const string PCid = "hh_app_cid", PName = "hh_app_name", PToken = "hh_app_token",
                 PHomeLat = "hh_app_homelat", PHomeLon = "hh_app_homelon";

    public static int Cid { get; private set; }
    public static string Name { get; private set; }
    public static bool LoggedIn => Cid > 0;
    public static string Token { get; private set; }

    public static bool HasAppHome { get; private set; }
    public static double AppHomeLat { get; private set; }
    public static double AppHomeLon { get; private set; }

    public static bool HasStart { get; private set; }
    public static double StartLat { get; private set; }
    public static double StartLon { get; private set; }
    public static string StartSource { get; private set; }
    public static string StartName { get; private set; }

    [Serializable] class User { public int cid; public string name; public double[] home; }
    [Serializable] class Start { public double lat; public double lon; public string src; public string name; }

    public static bool Share(string url, string title) { GUIUtility.systemCopyBuffer = url; return false; }
    public static bool RequestWebLocation() => false;

    public static void SetApp(int cid, string name, string token, double[] home)
    {
        Cid = cid; Name = name; Token = token;
        // A home counts only with exactly two values and at least one coordinate above 0.01 in
        // magnitude. For example, [0.005, -0.003] gives false and is stored as 0,0.
        HasAppHome = home != null && home.Length == 2 && (Math.Abs(home[0]) > 0.01 || Math.Abs(home[1]) > 0.01);
        AppHomeLat = HasAppHome ? home[0] : 0; AppHomeLon = HasAppHome ? home[1] : 0;
        PlayerPrefs.SetInt(PCid, cid);
        PlayerPrefs.SetString(PName, name ?? "");
        PlayerPrefs.SetString(PToken, token ?? "");
        // Invariant culture always writes '.' as the decimal point, so LoadApp's invariant parse
        // reads the value back the same way on any device locale.
        PlayerPrefs.SetString(PHomeLat, AppHomeLat.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.SetString(PHomeLon, AppHomeLon.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    public static void ClearApp()
    {
        // This runs before the fields are reset, so Push still receives the current id and token.
        Push.OnLogout(Cid, Token);
        Cid = 0; Name = null; Token = null; HasAppHome = false;
        foreach (var k in new[] { PCid, PName, PToken, PHomeLat, PHomeLon }) PlayerPrefs.DeleteKey(k);
        PlayerPrefs.Save();
    }

    static void LoadApp()
    {
        int cid = PlayerPrefs.GetInt(PCid, 0);
        string tok = PlayerPrefs.GetString(PToken, "");
        // A positive id and a non-empty token are both needed. Otherwise the session stays logged
        // out and no other key is read.
        if (cid <= 0 || string.IsNullOrEmpty(tok)) return;
        Cid = cid; Token = tok;
        Name = PlayerPrefs.GetString(PName, "");
        // A failed parse leaves 0, which the check below treats as no home, the same threshold
        // SetApp uses.
        double.TryParse(PlayerPrefs.GetString(PHomeLat, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out double la);
        double.TryParse(PlayerPrefs.GetString(PHomeLon, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lo);
        if (Math.Abs(la) > 0.01 || Math.Abs(lo) > 0.01) { HasAppHome = true; AppHomeLat = la; AppHomeLon = lo; }
    }

    public static void Load() { if (NativeLogin.Enabled) LoadApp(); }
}
