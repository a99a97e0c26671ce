/*
 * Holds the player's collection progress from the server and turns it into the text of the museum
 * page in the book. Load fetches collections.php for the current county, at most once per 120
 * seconds. It refills Sets, Eras, SeasonSets, SeasonBadges and the season fields, and Body reads
 * them to build the page. Hook subscribes once to discoveries: a find matching a rare family shows
 * a banner and raises that row's Found count locally, ahead of the next Load. Names and rarities
 * come from the shared catalogue, and text goes through GeoLang with Swedish fallbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Game;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Rarity = TelroRix.Shared.Game.Collections.Rarity;

/// <summary>
/// Collections, the player's own museum in the book.
/// The catalogue of families lives in the shared Collections; the server says how many
/// finds the player has.
/// </summary>
public static class HhCollections
{
    /// <summary>
    /// Total and TotalCounty stay -1 when the server sent no count; Body then shows "counting" and
    /// no rarity.
    /// </summary>
    public class SetRow { public string Id, Label; public int Found; public int Total = -1; public int TotalCounty = -1; }
    public static readonly List<SetRow> Sets = new List<SetRow>();
    static bool _hooked;

    static string T(string k, string sv) => GeoLang.T(k, sv);

    /// <summary>Name of the family, translated from the catalogue, else the server's label or the id.</summary>
    public static string SetName(SetRow s)
    {
        // Matches on Id in the shared catalogue and translates its LangKey, falling back to the
        // server label, or to the id when the label is empty.
        foreach (var x in TelroRix.Shared.Game.Collections.Sets)
            if (x.Id == s.Id) return T(x.LangKey, string.IsNullOrEmpty(s.Label) ? s.Id : s.Label);
        return string.IsNullOrEmpty(s.Label) ? s.Id : s.Label;
    }

    public static string RarityText(Rarity r) => T(TelroRix.Shared.Game.Collections.RarityLangKey(r),
        r == Rarity.VeryRare ? "Mycket sällsynt" : r == Rarity.Rare ? "Sällsynt" : r == Rarity.Uncommon ? "Ovanlig" : "Vanlig");

    public static string Body()
    {
        // Until the first successful load, the page shows only the login-working text.
        if (!Loaded) return S.LoginWorking;
        var lines = new List<string>();
        // The season block appears only when the server reported a theme; SeasonTo has already
        // been formatted by Load.
        if (!string.IsNullOrEmpty(SeasonTheme))
        {
            var names = new List<string>();
            foreach (var id in SeasonSets)
            {
                var set = TelroRix.Shared.Game.Collections.Sets.FirstOrDefault(x => x.Id == id);
                names.Add(set != null ? T(set.LangKey, id) : id);
            }
            lines.Add(T("Season_" + SeasonTheme, SeasonTheme) + (names.Count > 0 ? " · " + string.Join(", ", names) : ""));
            lines.Add(SeasonDone ? T("SeasonDone", "Säsongens märke är ditt!")
                : string.Format(T("SeasonInfo", "{0} av {1} upptäckter av säsongens typer – säsongen slutar {2}."), SeasonFound, SeasonGoal, SeasonTo));
            if (SeasonBadges.Count > 0) lines.Add(string.Format(T("SeasonBadges", "Dina säsongsmärken: {0}"), string.Join(", ", SeasonBadges)));
            lines.Add("");
        }
        if (Eras.Count > 0)
        {
            lines.Add(T("Timeline", "Tidslinje"));
            var strip = new List<string>();
            // An era with 3 finds reads "● name 3"; an era with none reads "○ name".
            foreach (var e in Eras) strip.Add((e.Found > 0 ? "● " : "○ ") + T(e.Key, e.Key) + (e.Found > 0 ? " " + e.Found : ""));
            lines.Add(string.Join("   ", strip));
            lines.Add("");
        }
        // Sorts a copy, so Sets keeps the server's order.
        var sorted = new List<SetRow>(Sets);
        sorted.Sort((a, b) =>
        {
            // The ones found first, then by rarity: the finds to hunt for above the yawns everyone has.
            if ((b.Found > 0).CompareTo(a.Found > 0) != 0) return (b.Found > 0).CompareTo(a.Found > 0);
            // Rows without a count sort last; otherwise the smaller national total comes first.
            // Example: found rows with totals 12, 400 and -1 sort as 12, 400, then the unknown
            // one.
            int ta = a.Total < 0 ? int.MaxValue : a.Total, tb = b.Total < 0 ? int.MaxValue : b.Total;
            return ta.CompareTo(tb);
        });
        foreach (var s in sorted)
        {
            string of = s.Total >= 0 ? string.Format(T("CollFoundOf", "{0} av {1} i Sverige"), s.Found, s.Total)
                                     : s.Found + " · " + T("CollCounting", "räknas …");
            // The county part appears only when both a county count and a county name came back.
            if (s.TotalCounty >= 0 && County != "") of += " · " + string.Format(T("CollInCounty", "{0} i {1}"), s.TotalCounty, County);
            // Rarity is derived from the national total alone.
            if (s.Total >= 0) of += " · " + RarityText(TelroRix.Shared.Game.Collections.RarityFromCount(s.Total));
            lines.Add(SetName(s) + "   " + of);
        }
        // The list is empty only when there is no season, no era and no set.
        return lines.Count == 0 ? GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!") : string.Join("\n", lines);
    }

    /// <summary>
    /// Starts far in the past, so the first Load passes the 120-second check.
    /// </summary>
    static float _loadedAt = -999f;

    public static IEnumerator Load()
    {
        if (!Session.LoggedIn) yield break;
        if (Time.realtimeSinceStartup - _loadedAt < 120f) yield break;
        // The time is stamped before the request, so a failed request also blocks another try for
        // 120 seconds.
        _loadedAt = Time.realtimeSinceStartup;
        string county = GameBootstrap.Instance?.Places?.County ?? "";
        using (var w = UnityEngine.Networking.UnityWebRequest.Get(Net.TelroRix("api/collections.php?county=" + UnityEngine.Networking.UnityWebRequest.EscapeURL(county))))
        {
            w.timeout = 40;
            yield return w.SendWebRequest();
            // A 404 counts as loaded with whatever the lists already hold, so Body stops showing
            // the login text.
            if (w.responseCode == 404) { Loaded = true; yield break; }
            try
            {
                var o = Newtonsoft.Json.Linq.JObject.Parse(w.downloadHandler.text ?? "{}");
                // A reply without ok = 1 leaves every list and Loaded as they were.
                if ((int?)o["ok"] != 1) yield break;
                County = (string)o["county"] ?? "";
                Sets.Clear(); Eras.Clear();
                foreach (JToken s in (o["sets"] as JArray) ?? new JArray())
                    Sets.Add(new SetRow { Id = (string)s["id"] ?? "", Label = (string)s["label"] ?? "", Found = (int?)s["found"] ?? 0,
                        Total = (int?)s["total"] ?? -1, TotalCounty = (int?)s["totalCounty"] ?? -1 });
                SeasonTheme = null; SeasonSets.Clear(); SeasonBadges.Clear();
                var season = o["season"] as JObject;
                if (season != null)
                {
                    SeasonTo = (string)season["to"] ?? "";
                    // The end date is shown as the day before "to", in "d MMM" form, with Swedish
                    // culture when the language is sv; a value that does not parse is shown as it
                    // came.
                    if (DateTime.TryParse(SeasonTo, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var td))
                        SeasonTo = td.AddDays(-1).ToString("d MMM", GeoLang.Lang == "sv" ? new System.Globalization.CultureInfo("sv-SE") : System.Globalization.CultureInfo.InvariantCulture);
                    SeasonTheme = (string)season["theme"];
                    SeasonFound = (int?)season["found"] ?? 0;
                    // The goal defaults to 5 when the server sends none.
                    SeasonGoal = (int?)season["goal"] ?? 5;
                    // Accepts either a numeric 1 or a boolean true.
                    SeasonDone = (int?)season["done"] == 1 || (bool?)season["done"] == true;
                    foreach (JToken t in (season["sets"] as JArray) ?? new JArray()) SeasonSets.Add((string)t);
                }
                foreach (JToken s in (o["seasons"] as JArray) ?? new JArray())
                {
                    string th = (string)s["theme"];
                    // A badge is the translated theme followed by the season id, with a space put
                    // before its Q.
                    if (!string.IsNullOrEmpty(th)) SeasonBadges.Add(T("Season_" + th, th) + " " + ((string)s["id"] ?? "").Replace("Q", " Q"));
                }
                foreach (JToken e in (o["timeline"] as JArray) ?? new JArray())
                    Eras.Add(new EraRow { Key = (string)e["key"] ?? "", Found = (int?)e["found"] ?? 0 });
                // Loaded is set only after the whole reply has been read.
                Loaded = true;
            }
            catch (Exception e) { Debug.Log("collections: " + e.Message); }
        }
    }

    /// <summary>
    /// When a rare or very rare find is discovered – a banner, and the family's count goes up.
    /// </summary>
    public static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        GameEvents.Discovered += (m, xp) =>
        {
            string name = m != null && m.Place != null ? m.Place.Name : null;
            var set = string.IsNullOrEmpty(name) ? null : TelroRix.Shared.Game.Collections.Match(name);
            if (set == null) return;
            foreach (var s in Sets)
            {
                // Rows with an unknown total are skipped; the first row with that Id and a count
                // decides, and the loop returns after it.
                if (s.Id != set.Id || s.Total < 0) continue;
                var r = TelroRix.Shared.Game.Collections.RarityFromCount(s.Total);
                // Common and uncommon discoveries are expected – a banner for every coin would not be a reward.
                if (r != Rarity.Rare && r != Rarity.VeryRare) return;
                Celebrate.Instance?.Banner(RarityText(r) + " · " + SetName(s), r == Rarity.VeryRare ? Palette.Hex("E39B3A") : Palette.Hex("9B6FD1"));
                // A local increment only; the next successful Load replaces it with the server's
                // count.
                s.Found++;
                return;
            }
        };
    }

    /// <summary>The seasons and timeline things in collections.php.</summary>
    public class EraRow { public string Key; public int Found; }
    public static readonly List<EraRow> Eras = new List<EraRow>();
    public static string County = "";
    public static string SeasonTheme, SeasonTo;
    public static int SeasonFound, SeasonGoal;
    public static bool SeasonDone;
    public static readonly List<string> SeasonSets = new List<string>();
    /// <summary>The finished seasons, as reported by the server.</summary>
    public static readonly List<string> SeasonBadges = new List<string>();
    /// <summary>
    /// False until the first successful load or a 404, and never reset afterwards.
    /// </summary>
    public static bool Loaded;
}
