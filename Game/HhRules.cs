/*
 * Caches server-tuned numbers and texts taken from any response body passed to ReadFrom, and
 * serves them through Int, Text and Float with a default supplied by the caller. Values build up
 * across responses: once read, a key keeps its latest value and is never removed. Each dictionary
 * is locked, so reads and writes from different threads do not overlap.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Regler från servern som läses ur svaren. Tal och texter sparas per nyckel; saknas en regel används
/// spelets standardvärde.
/// </summary>
public static class HhRules
{
    static readonly Dictionary<string, double> Values = new Dictionary<string, double>();
    static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

    /// <summary>Plockar reglerna och minuterna ur ett svar.</summary>
    public static void ReadFrom(string responseText)
    {
        if (string.IsNullOrEmpty(responseText)) return;
        foreach (var key in new[] { "MinutesChallenge", "MinutesChallengeRespons" })
        {
            // The two minute settings may sit anywhere in the text, quoted or not; only the
            // leading digits are taken, so "15" and 15 both give 15.
            var m = Regex.Match(responseText, "\"" + key + "\"\\s*:\\s*\"?(\\d+)");
            if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var min)) lock (Values) Values[key] = min;
        }
        int i = responseText.IndexOf("\"GameRules\"", System.StringComparison.Ordinal);
        if (i < 0) return;
        // The GameRules object is cut out by counting braces from the first one after the key, so
        // nested objects stay inside the slice.
        int open = responseText.IndexOf('{', i);
        if (open < 0) return;
        int depth = 0, close = -1;
        for (int k = open; k < responseText.Length; k++)
        {
            char c = responseText[k];
            if (c == '{') depth++;
            else if (c == '}' && --depth == 0) { close = k; break; }
        }
        if (close < 0) return;
        try
        {
            // A slice that fails to parse is ignored, and earlier values stay in place.
            var o = JObject.Parse(responseText.Substring(open, close - open + 1));
            lock (Values) foreach (var p in o.Properties())
            {
                // Numbers and numeric strings go to Values, so "12" is read through Int rather
                // than Text; other strings go to Texts, and booleans, arrays and objects are
                // dropped.
                if (p.Value.Type == JTokenType.Integer || p.Value.Type == JTokenType.Float)
                    Values[p.Name] = (double)p.Value;
                else if (p.Value.Type == JTokenType.String
                    && double.TryParse((string)p.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    Values[p.Name] = d;
                else if (p.Value.Type == JTokenType.String)
                    lock (Texts) Texts[p.Name] = (string)p.Value;
            }
        }
        catch { }
    }

    /// <summary>
    /// Rounds to the nearest integer with ties going to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public static int Int(string key, int def) { lock (Values) return Values.TryGetValue(key, out var v) ? (int)System.Math.Round(v) : def; }
    /// <summary>
    /// An empty or whitespace-only text counts as missing.
    /// </summary>
    public static string Text(string key, string def) { lock (Texts) return Texts.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : def; }
    public static float Float(string key, float def) { lock (Values) return Values.TryGetValue(key, out var v) ? (float)v : def; }
}
