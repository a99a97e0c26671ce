using System;
using System.Diagnostics;
using UnityEngine;

// Read aloud with the system voice — macOS `say` for now (Swedish + every
// shipped language ship with macOS). A cancel button lives on the panel.
public static class Speech
{
    const string TitleOnlyKey = "hh_tts_title_only";
    private static Process _say;

    // Reading a whole summary can take minutes; a title is a breath:
    // "Sergels torg. Torget från 1912..." → "Sergels torg, torget."
    public static bool TitleOnly
    {
        // Any PlayerPrefs failure reads as off, so full descriptions are the default.
        get { try { return PlayerPrefs.GetInt(TitleOnlyKey, 0) == 1; } catch { return false; } }
        set { try { PlayerPrefs.SetInt(TitleOnlyKey, value ? 1 : 0); PlayerPrefs.Save(); } catch { } }
    }

    public static bool Available { get { return true; } }

    static string Locale()
    {
        switch (GeoLang.Lang)
        {
            case "sv": return "sv-SE";
            case "en": return "en-GB";
            case "de": return "de-DE";
            case "da": return "da-DK";
            case "no": return "nb-NO";
            case "fi": return "fi-FI";
            case "fr": return "fr-FR";
            case "nl": return "nl-NL";
            case "pl": return "pl-PL";
            case "zh": return "zh-CN";
        }
        // An unlisted language code is passed on unchanged as the locale.
        return GeoLang.Lang;
    }

    // Title for the headline (+ short intro). The category moves up WITH
    // the name — a place isn't recited before what it is ("Badhus.
    // Beckasinbadet i Hagaparken..." read "badhus" dangling in the middle).
    public static string PlaceText(string name, string kind, string shortDesc)
    {
        string t = (name ?? "").Trim();
        // The kind is appended only when it differs from the name, ignoring case, so "Badhus.
        // Badhus" is never read.
        if (!string.IsNullOrWhiteSpace(kind) && !kind.Trim().Equals(t, StringComparison.OrdinalIgnoreCase)) t += ". " + kind.Trim();
        if (!TitleOnly && !string.IsNullOrWhiteSpace(shortDesc)) t += ". " + Clean(shortDesc);
        return t;
    }

    static string Clean(string s)
    {
        // Tags become spaces before entities are decoded, so a decoded "<" is never taken for a
        // tag; whitespace runs then collapse to one space.
        s = System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", " ");
        s = System.Net.WebUtility.HtmlDecode(s);
        return System.Text.RegularExpressions.Regex.Replace(s, "\\s+", " ").Trim();
    }

    public static void Speak(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        UnityEngine.Debug.Log("Talsyntes: " + (text.Length > 80 ? text.Substring(0, 80) + "…" : text));
        try
        {
            // Stop first, so that only one say process runs and _say always points at the current
            // one.
            Stop();
            // Keep the process handle so the button can BE a button — the panel
            // talked for a minute and you couldn't shut it up.
            _say = Process.Start(new ProcessStartInfo("/usr/bin/say", "\"" + text.Replace("\\", " ").Replace("\"", "'").TrimStart('-') + "\"") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e) { UnityEngine.Debug.LogWarning("Talsyntes: " + e.Message); }
    }

    public static void Stop()
    {
        try { if (_say != null && !_say.HasExited) _say.Kill(); _say = null; } catch { }
    }

    public static bool Speaking { get { try { return _say != null && !_say.HasExited; } catch { return false; } } }
}
