/*
 * Fetches and renders the home-town leaderboard. Load and Set are coroutines against the same
 * endpoint, and both go through Call, which rewrites the shared static fields. Lines then builds
 * display text from those fields and reports which town, if any, a button should offer. Until Load
 * or Set has finished, Lines shows only the loading placeholder.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Hemortstopplistan – spelaren tävlar i sin hemort och kan bara byta en gång i veckan.</summary>
public static class HhHome
{
    public class Row { public int Rank, Cid, Score; public string Name; }
    public static readonly List<Row> Rows = new List<Row>();
    public static string Home = "", ChangeAfter = "";
    public static bool CanChange = true;
    public static string Error;
    public static int Members;
    /// <summary>
    /// Set by a successful response or by a 404, but not by an error reply or a parse failure, so
    /// Lines keeps showing the placeholder until one of those two arrives.
    /// </summary>
    public static bool Loaded;

    public static IEnumerator Load() => Call("api/hometoplist.php");
    /// <summary>
    /// Set also goes through Call, so its reply refreshes the whole state just as Load does.
    /// </summary>
    public static IEnumerator Set(string town) =>
        Call("api/hometoplist.php?action=set&town=" + UnityWebRequest.EscapeURL(town));

    static IEnumerator Call(string path)
    {
        // When the player is not logged in, every field is left untouched.
        if (!Session.LoggedIn) yield break;
        using (var req = UnityWebRequest.Get(Net.TelroRix(path)))
        {
            req.timeout = 25;
            yield return req.SendWebRequest();
            // Äldre servrar har ännu inte sidan.
            if (req.responseCode == 404) { Loaded = true; Error = "missing"; yield break; }
            // A 404 marks the page as missing and loaded, which makes Lines return an empty
            // string. Any body that fails to parse, including an empty one from a failed request,
            // sets Error to net and leaves Loaded as it was.
            try
            {
                var o = JObject.Parse(req.downloadHandler.text ?? "{}");
                // An error reply keeps the previous rows and home, though it may carry a new
                // changeAfter date.
                if ((int?)o["ok"] != 1) { Error = (string)o["error"] ?? "error";
                    ChangeAfter = (string)o["changeAfter"] ?? ChangeAfter; yield break; }
                Error = null;
                Home = (string)o["home"] ?? "";
                Members = (int?)o["members"] ?? 0;
                // Any value other than 1, including a missing field, turns changing off.
                CanChange = (int?)o["canChange"] == 1;
                ChangeAfter = (string)o["changeAfter"] ?? "";
                Rows.Clear();
                bool mine = false;
                foreach (var t in (o["list"] as JArray) ?? new JArray())
                {
                    var r = new Row { Rank = (int?)t["rank"] ?? 0, Cid = (int?)t["cid"] ?? 0,
                        Score = (int?)t["score"] ?? 0, Name = (string)t["name"] ?? "" };
                    if (r.Cid == Session.Cid) mine = true;
                    Rows.Add(r);
                }
                // When the player is not in the returned list, their own entry is appended last; a
                // missing rank becomes 0 and is shown as a dash.
                if (!mine && o["me"] is JObject me)
                    Rows.Add(new Row { Rank = (int?)me["rank"] ?? 0, Cid = Session.Cid,
                        Score = (int?)me["score"] ?? 0, Name = (string)me["name"] ?? Session.Name });
                Loaded = true;
            }
            catch (System.Exception e) { Error = "net"; Debug.Log("hometoplist: " + e.Message); }
        }
    }

    /// <summary>Texten om hemorten. Knappens ort sätts när spelaren kan välja eller byta till orten där han är.</summary>
    public static string Lines(string here, out string buttonTown)
    {
        buttonTown = "";
        var lines = new List<string> { "", GeoLang.T("TopListHome", "Min ort") };
        // Before the first load, only the heading and an ellipsis are shown.
        if (!Loaded) { lines.Add("…"); return string.Join("\n", lines); }
        // The server lacks the page, so the whole section is hidden.
        if (Error == "missing") return "";
        // With no home yet, the text offers the current town or explains that the position is
        // unknown.
        if (string.IsNullOrEmpty(Home))
        {
            if (string.IsNullOrEmpty(here))
                lines.Add(GeoLang.T("HomeNoTown", "Vi vet inte var du är just nu. Försök igen när din position har hittats."));
            else
            {
                lines.Add(string.Format(GeoLang.T("HomeAsk", "Vill du tävla i {0}? Topplistan visar veckans poäng för alla som har {0} som hemort. Du kan byta en gång i veckan."), here));
                buttonTown = here;
            }
            return string.Join("\n", lines);
        }
        lines.Add(string.Format(GeoLang.T("HomeWeek", "Veckans poäng i {0} · {1} spelare har orten som hemort"), Home, Members));
        // Each row prints as rank, name and score, and the player's own name is wrapped in bold
        // rich-text tags.
        foreach (var r in Rows)
            lines.Add((r.Rank > 0 ? r.Rank + ".  " : "–  ")
                + (r.Cid == Session.Cid ? "<b>" + r.Name + "</b>" : r.Name) + "   " + r.Score);
        // Case is ignored, so standing in "lund" with the home "Lund" offers nothing.
        if (!string.IsNullOrEmpty(here) && !string.Equals(here, Home, System.StringComparison.OrdinalIgnoreCase))
        {
            if (CanChange)
            {
                // The arguments come in the order here, Home, so the new town fills {0} and the
                // current home fills {1}.
                lines.Add(string.Format(GeoLang.T("HomeChangeAsk", "Byta hemort från {1} till {0}?"), here, Home));
                buttonTown = here;
            }
            else lines.Add(string.Format(GeoLang.T("HomeWait", "Du kan byta hemort till {0} från {1}."), here, ChangeAfter));
        }
        return string.Join("\n", lines);
    }
}
