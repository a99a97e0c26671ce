/*
 * Assembles the museum view's data in one coroutine. It fills the shared _d record first from
 * local progress and badges, then from a series of web requests, and calls Rebuild after each
 * stage so the screen fills in step by step. After every yield it checks _open and stops if the
 * room has closed, so nothing is written after that. Failed or unparsable responses are logged and
 * leave earlier values in place. Area coverage and notes retry up to three times, and together
 * with the later pulls they run only when the session has a token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public partial class MuseumRoom : MonoBehaviour
{
    /// <summary>
    /// Stages run strictly in sequence, each waiting on the one before through yield return; Pace
    /// is yielded between stages before the next request starts.
    /// </summary>
    IEnumerator Load()
    {
        yield return Pace();
        yield return Progress.Load();
        // The room can close while progress loads; stopping here keeps a closed room from being
        // filled.
        if (!_open) yield break;
        _d.Score = Progress.Score; _d.Discovered = Progress.Discovered;
        _d.Claims = Progress.Claims; _d.Level = Levels.FromXp(_d.Score);
        _d.Types = AlbumPanel.MineByType();   // only types you own — others stay hidden
        // A first exhibit list from local data, shown right away and replaced at the merge below
        // once the server answers.
        _d.Exhibits = FindExhibits(_d.Types);
        yield return Pace();
        yield return AccountExtras.RefreshBadges(true);
        if (!_open) yield break;
        _d.Badges = new List<AccountExtras.Badge>(AccountExtras.Earned);
        _d.Cats = new List<AccountExtras.CatBadge>(AccountExtras.Categories);
        // The first Rebuild shows the local data before any network request is made.
        Rebuild();
        yield return Pace();

        // The real exhibits: one dig per type, answered together.
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/progress.php?exhibits=1")))
        {
            req.timeout = 25;
            yield return req.SendWebRequest();
            if (!_open) yield break;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var jEx = JObject.Parse(req.downloadHandler.text);
                    if (jEx["exhibits"] is JArray exh)
                    {
                        // Maps each type number to its places; a second entry with the same type
                        // overwrites the first.
                        var dug = new Dictionary<int, List<HhPlace>>();
                        foreach (var digJson in exh)
                        {
                            // A missing or null type is filed under 0.
                            int digType = (int?)digJson["type"] ?? 0;
                            // A missing items array gives an empty list, so the type still gets an
                            // entry in the map.
                            var placesJson = digJson["items"] as JArray ?? new JArray();
                            var digPlaces = new List<HhPlace>();
                            foreach (var pJson in placesJson)
                            {
                                var hp = pJson.ToObject<HhPlace>();
                                // Items that deserialize to null are skipped.
                                if (hp == null) continue;
                                string town = (string)pJson["Town"];
                                // Towns are kept in _towns, keyed by the place object, and only
                                // when not empty.
                                if (!string.IsNullOrEmpty(town)) _towns[hp] = town;
                                digPlaces.Add(hp);
                            }
                            // Only places that pass Story.DrawnImage are kept for this type.
                            dug[digType] = digPlaces.Where(Story.DrawnImage).ToList();
                        }
                        // The merge takes the owned types, the server result and the earlier local
                        // list, so the local list can feed into what is shown.
                        _d.Exhibits = MergeExhibits(_d.Types, dug, _d.Exhibits);
                        Rebuild();
                    }
                }
                catch (Exception e) { Debug.LogWarning("museum exhibits: " + e.Message); }
            }
        }
        yield return Pace();

        // total finds online + the small-find pts value
        using (var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/smallfinds.php?mine=1")))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (!_open) yield break;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var j = JObject.Parse(req.downloadHandler.text);
                    if ((int?)j["ok"] == 1)
                    {
                        // Without the fields, total falls back to 0 and points to 2.
                        _d.SmallFinds = (int?)j["total"] ?? 0; _d.SmallFindPts = (int?)j["pts"] ?? 2;
                        // pts_online overrides pts, rounded with a floor of 1; for example 2.6
                        // gives 3 and 0.4 rounds to 0 and becomes 1.
                        if (j["pts_online"] != null) _d.SmallFindPts = Mathf.Max(1, Mathf.RoundToInt((float)j["pts_online"]));
                    }
                }
                catch (Exception e) { Debug.LogWarning("museum smallfinds: " + e.Message); }
            }
        }
        // This runs whether or not the request succeeded.
        Rebuild();

        yield return Pace();

        // your place on the global point ranking (API)
        using (var req = UnityWebRequest.Get(Net.TelroRix("api/getScores.php")))
        {
            req.timeout = 25;
            yield return req.SendWebRequest();
            if (!_open) yield break;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var rows = JArray.Parse(req.downloadHandler.text);
                    // Any parsed array marks the rank as loaded, even when the player is not in
                    // it.
                    _d.RankLoaded = true;
                    // Only the first TopN rows are searched, the smaller of the list size and the
                    // row count.
                    _d.TopN = Mathf.Min(PlaceManager.TopListRows, rows.Count);
                    for (int i = 0; i < _d.TopN; i++)
                        if ((int?)rows[i]?["cid"] == Session.Cid) { _d.Rank = i + 1; break; }
                }
                catch (Exception e) { Debug.LogWarning("museum getScores: " + e.Message); }
            }
        }

        // your walking rank and distance — this week and ever (API).
        foreach (var period in new[] { "week", "total" })
        {
            var url = "api/walktoplist.php?period=" + period;
            // The token is URL-escaped and added only when the session has one.
            if (!string.IsNullOrEmpty(Session.Token)) url += "&appToken=" + UnityWebRequest.EscapeURL(Session.Token);
            yield return Pace();
            using (var req = UnityWebRequest.Get(Net.TelroRix(url)))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (!_open) yield break;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var j = JObject.Parse(req.downloadHandler.text);
                        var me = j["me"] as JObject;
                        // When there is no me object, the player's row is found by cid in the
                        // list.
                        if (me == null && j["list"] is JArray list)
                            foreach (var row in list) if ((int?)row["cid"] == Session.Cid) { me = (JObject)row; break; }
                        if (period == "week")
                        {
                            // WalkLoaded comes only from the week response's ok flag; the total
                            // request never sets it.
                            _d.WalkLoaded = (int?)j["ok"] == 1;
                            // A missing rank becomes -1 and missing meters become 0.
                            if (me != null) { _d.WalkRank = (int?)me["rank"] ?? -1; _d.WalkMeters = (int?)me["meters"] ?? 0; }
                        }
                        else if (me != null) _d.WalkTotalMeters = (int?)me["meters"] ?? 0;
                    }
                    catch (Exception e) { Debug.LogWarning("museum walktoplist: " + e.Message); }
                }
            }
        }
        Rebuild();

        // your area coverage: municipalities and areas, with tier badges
        if (!string.IsNullOrEmpty(Session.Token))
        {
            var afinds = "api/areacells.php?mine=1&UserId=" + Session.Cid + "&appToken=" + UnityWebRequest.EscapeURL(Session.Token);
            for (int attempt = 0; attempt < 3 && !_d.AreasLoaded; attempt++)   // TelroRix hiccups — retry before showing zero
            {
                // There is no wait before the first try, then 2 seconds before the second and 4
                // before the third.
                if (attempt > 0) yield return new WaitForSecondsRealtime(2f * attempt);
                yield return Pace();
                using (var req = UnityWebRequest.Get(Net.TelroRix(afinds)))
                {
                    req.timeout = 25;
                    yield return req.SendWebRequest();
                    if (!_open) yield break;
                    // A failed request or a reply without ok == 1 moves on to the next attempt
                    // without setting AreasLoaded.
                    if (req.result != UnityWebRequest.Result.Success) { Debug.Log("museum areacells: " + req.responseCode + " " + req.error); continue; }
                    try
                    {
                        var areaj = JObject.Parse(req.downloadHandler.text);
                        if ((int?)areaj["ok"] != 1) { Debug.Log("museum areacells: " + Short(req.downloadHandler.text, 120)); continue; }
                        _d.AreasLoaded = true;
                        if (areaj["k"] is JArray ka) foreach (var row in ka)
                            _d.Kommuner.Add(((string)row["name"] ?? "", Pct(row)));
                        if (areaj["a"] is JArray aa) foreach (var row in aa)
                        {
                            string aname = (string)row["name"] ?? ""; int atier = (int?)row["tier"] ?? 0;
                            _d.Areas.Add((aname, (string)row["kommun"] ?? "", Pct(row), atier));
                            // A banner appears only when the row is flagged new and its tier is
                            // above zero.
                            if ((int?)row["new"] == 1 && atier > 0)   // a new tier of your area badge
                                Celebrate.Instance?.Banner(string.Format(GeoLang.T("CatBadgeNew", "Nytt märke: {0}"),
                                    string.Format(GeoLang.T("CatBadgeTitle", "{0} – {1}"), aname, AccountExtras.TierName(atier))), AccountExtras.TierColor(atier));
                        }
                    }
                    catch (Exception e) { Debug.Log("museum areacells: " + e.Message); }
                }
            }
            // Set after the loop whether or not an attempt succeeded, so the view stops waiting
            // and shows what it has.
            _d.AreasLoaded = true;   // tried as much as we will; thin branches just miss
            Rebuild();
            // Notes, wrecks, home, the under pull and collections load one after another, in this
            // order.
            yield return LoadNotes();
            yield return PullWrecks();
            yield return Pace();
            yield return HhHome.Load();
            yield return PullUnder();
            yield return HhCollections.Load();
            Rebuild();
            Rebuild();
        }
    }

    /// <summary>
    /// Fills the notes part of _d from one request, retried up to three times with the same waits
    /// of 2 and 4 seconds as the area request.
    /// </summary>
    IEnumerator LoadNotes()
    {
        // The loop ends as soon as a reply with ok == 1 has set NotesLoaded.
        for (int attempt = 0; attempt < 3 && !_d.NotesLoaded; attempt++)
        {
            if (attempt > 0) yield return new WaitForSecondsRealtime(2f * attempt);
            yield return Pace();
            using (var req = UnityWebRequest.Get(Net.TelroRix("api/gs_notes.php?action=mine&caps=riddle&src=hh")))
            {
                req.timeout = 25;
                yield return req.SendWebRequest();
                if (!_open) yield break;
                if (req.result != UnityWebRequest.Result.Success) { Debug.Log("museum notes: " + req.responseCode + " " + req.error); continue; }
                try
                {
                    var j = JObject.Parse(req.downloadHandler.text);
                    if ((int?)j["ok"] != 1) { Debug.Log("museum notes: " + Short(req.downloadHandler.text, 120)); continue; }
                    _d.NotesLoaded = true;
                    var c = j["counts"];
                    // Counts are read only when the counts object exists; each missing count
                    // becomes 0.
                    if (c != null) { _d.NotesFound = (int?)c["found"] ?? 0; _d.NotesSolved = (int?)c["solved"] ?? 0; _d.NotesMine = (int?)c["mine"] ?? 0; _d.NotesThanks = (int?)c["thanks"] ?? 0; }
                    // Lanterns is -1 when the reply has no lanterns field.
                    _d.Lanterns = (int?)j["lanterns"] ?? -1;
                    // Found notes are added with days -1 when days is missing, and empty strings
                    // for missing text.
                    if (j["found"] is JArray fa) foreach (var x in fa) _d.FoundNotes.Add(((string)x["name"] ?? "", (string)x["preview"] ?? "",
                        (int?)x["solved"] ?? 0, (int?)x["fading"] ?? 0, (int?)x["days"] ?? -1, (string)x["kind"] ?? ""));
                    if (j["mine"] is JArray mi) foreach (var x in mi) { int exp = (int?)x["expired"] ?? 0; if (exp != 1)   // expired notes stay out
                        _d.MyNotes.Add(((string)x["preview"] ?? "", (int?)x["thanks"] ?? 0, (int?)x["readers"] ?? 0,
                        (int?)x["fading"] ?? 0, (int?)x["days"] ?? -1, (string)x["kind"] ?? "")); }
                    if (j["quests"] is JArray qa) foreach (var x in qa)
                    {
                        string id = (string)x["id"] ?? "";
                        if (id == "riddle" && !PlaceNotes.RiddlesAllowed) continue;   // riddle notes switched off: the quest row hides
                        // A quest without a goal gets a goal of 1.
                        _d.NoteQuests.Add((id, (int?)x["n"] ?? 0, (int?)x["goal"] ?? 1, (int?)x["done"] ?? 0));
                        // Each quest flagged new gets its own banner, using its display name from
                        // NoteQuestName.
                        if ((int?)x["new"] == 1) Celebrate.Instance?.Banner(string.Format(GeoLang.T("HH_NoteQuestNew", "Uppdraget klart: {0}"), NoteQuestName(id)), Palette.Legendary);
                    }
                }
                catch (Exception e) { Debug.Log("museum notes: " + e.Message); }
            }
        }
        _d.NotesLoaded = true;   // tried as much as we will
        // Rebuild runs whether or not any attempt succeeded.
        Rebuild();
    }
}
