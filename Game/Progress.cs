/*
 * Keeps the logged-in player's exploration progress in static state: sets of discovered and
 * claimed place ids, score counters and per-type counts. LoadCached fills the counters from
 * PlayerPrefs. Load replaces all of the state from the server reply, writes the cache back and
 * raises Changed. Report and Claim post to the server. When the server says the entry was stored,
 * they rerun Load and pass the score gained to their callback. Report calls wait on a shared gate,
 * so they run one at a time and at least 2.2 seconds apart. CanChallenge and Challenge share a
 * PlayerPrefs timestamp, kept per account and place, that blocks repeated challenges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Utforskningsframsteg i appen: vilka platser spelaren upptäckt och erövrat samt poäng.</summary>
public static class Progress
{
    /// <summary>
    /// Holds ids in the form the server returns them. Load clears and refills the set, and Has
    /// matches places against it.
    /// </summary>
    static readonly HashSet<string> Ids = new();
    static readonly HashSet<string> ClaimIds = new();
    public static int Score, Discovered, Claims;
    public static TypeCount[] Types = new TypeCount[0];
    /// <summary>
    /// Set by a successful cache read or a successful Load. Once it is true, LoadCached returns at
    /// once, so the cache never overwrites server values.
    /// </summary>
    public static bool Loaded { get; private set; }

    /// <summary>Läser senast sparade poäng från PlayerPrefs så att de finns innan Load() hunnit svara.</summary>
    public static void LoadCached()
    {
        if (!Session.LoggedIn || Loaded)
            return;
        try
        {
            // The cache entry reads score|discovered|claims, as Load writes it, so "120|8|2" gives
            // Score 120, Discovered 8 and Claims 2. A missing entry splits into one empty part, so
            // the length check fails and nothing changes.
            var p = PlayerPrefs.GetString("hh_progress_" + Session.Cid, "").Split('|');
            if (p.Length == 3 && int.TryParse(p[0], out var s) && int.TryParse(p[1], out var d) && int.TryParse(p[2], out var c))
            { Score = s; Discovered = d; Claims = c; Loaded = true; }
        }
        catch { }
    }

    public static int Count => Ids.Count;
    public static Action Changed;

    /// <summary>
    /// JsonUtility maps JSON keys onto these fields by name, so the fields must keep the server's
    /// key names. The ok field is not read here.
    /// </summary>
    [Serializable] class Reply { public int ok; public string[] ids; public int score; public int discovered; public int claims; public string[] claimIds; public TypeCount[] types; }
    [Serializable] public class TypeCount { public int id; public string name; public int n; }

    /// <summary>Hämtar redan upptäckta ids och poäng för aktuell cid.</summary>
    public static IEnumerator Load()
    {
        if (!Session.LoggedIn) yield break;
        using var req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/progress.php"));
        req.timeout = 30;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("progress: " + req.error); yield break; }
        Reply r = null;
        try { r = JsonUtility.FromJson<Reply>(req.downloadHandler.text); } catch { }
        // A failed parse or a reply without ids returns before anything is cleared, so the earlier
        // state survives.
        if (r?.ids == null) yield break;
        Ids.Clear();
        foreach (var id in r.ids) if (!string.IsNullOrEmpty(id)) Ids.Add(id);
        ClaimIds.Clear();
        if (r.claimIds != null) foreach (var id in r.claimIds) if (!string.IsNullOrEmpty(id)) ClaimIds.Add(id);
        // Types is never left null, so callers can iterate it without a check.
        Score = r.score; Discovered = r.discovered; Claims = r.claims; Types = r.types ?? new TypeCount[0]; Loaded = true;
        try { PlayerPrefs.SetString("hh_progress_" + Session.Cid, Score + "|" + Discovered + "|" + Claims); PlayerPrefs.Save(); } catch { }
        Changed?.Invoke();
        Debug.Log($"Progress: {Ids.Count} upptäckta i appen");
    }

    /// <summary>Meddela upptäckt till servern. first anropas med true bara första gången platsen upptäcks;
    /// points får poängökningen när upptäckten lagrats.</summary>
    public static IEnumerator Report(HhPlace p, Action<bool> first, Action<int> points = null)
    {
        if (!Session.LoggedIn || p == null || string.IsNullOrEmpty(p.StoryId)) yield break;
        // Waits until no other Report is sending and the spacing set in the finally block has
        // passed, so a burst of discoveries goes out one at a time.
        while (_sending || Time.realtimeSinceStartup < _nextSend)
            yield return null;
        // The finally block releases the gate and pushes the next send 2.2 seconds ahead,
        // whichever way the loop ends, including every yield break.
        _sending = true;
        try
        {
            // Only HTTP 429 causes a retry, waiting 3, 5, 7 and then 9 seconds. A fourth 429 ends
            // the coroutine without calling either callback.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var form = new WWWForm();
                form.AddField("id", p.StoryId);
                AddStoryFields(form, p);
                using var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/discover.php"), form);
                req.timeout = 20;
                yield return req.SendWebRequest();
                // This is checked before result, because a 429 reply does not count as Success and
                // would otherwise end the loop without a retry.
                if (req.responseCode == 429) { Debug.LogWarning("discover: 429, försöker igen"); yield return new WaitForSecondsRealtime(3f + attempt * 2f); continue; }
                if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("discover: " + req.error); yield break; }
                DiscoverReply dr = null;
                try { dr = JsonUtility.FromJson<DiscoverReply>(req.downloadHandler.text); } catch { }
                if (dr == null) yield break;
                // If Score is 100 here and Load returns 115, points gets 15. If the reload fails,
                // Score stays 100 and points gets 0.
                var before = Score;
                // The id is added before Load, so Has sees it even if the reload fails. A
                // successful Load then rebuilds the set from the server.
                if (dr.stored == 1) { Ids.Add(p.StoryId); yield return Load(); }
                if (dr.stored == 1)
                    points?.Invoke(Mathf.Max(0, Score - before));
                Debug.Log($"discover {p.StoryId}: stored={dr.stored} first={dr.first} {dr.reason}");
                // first is called with true when the server marks a first discovery, and is
                // otherwise not called at all.
                if (dr.first == 1) first?.Invoke(true);
                yield break;
            }
        }
        finally { _sending = false; _nextSend = Time.realtimeSinceStartup + 2.2f; }
    }

    /// <summary>Lägger till platsens data (namn, koordinater, bild, texter) i formuläret; platser med numeriskt id hoppas över.</summary>
    public static void AddStoryFields(WWWForm form, HhPlace p)
    {
        // Empty ids and ids starting with a digit get no place fields, so only the id field is
        // sent for them.
        if (string.IsNullOrEmpty(p.StoryId) || char.IsDigit(p.StoryId[0]))
            return;
        var inv = CultureInfo.InvariantCulture;
        // Skips null or blank values and cuts longer ones to max characters, so a 2500-character
        // description is sent as its first 2000.
        void Add(string k, string v, int max)
        { if (!string.IsNullOrWhiteSpace(v)) form.AddField(k, v.Length > max ? v.Substring(0, max) : v); }
        Add("name", p.Name, 200);
        // Invariant culture keeps a dot as the decimal separator in any device locale.
        if (p.HasPosition) { form.AddField("lat", p.Latitude.ToString("0.000000", inv)); form.AddField("lon", p.Longitude.ToString("0.000000", inv)); }
        Add("itemname", p.ItemType?.ItemName, 100);
        Add("image", p.Image, 1000);
        Add("desc", p.Description, 2000);
        Add("text", p.StoryText, 20000);
        Add("url", !string.IsNullOrEmpty(p.ProviderUrl) ? p.ProviderUrl : p.Wplink, 1000);
    }

    [Serializable] class DiscoverReply { public int ok; public int stored; public int first; public string reason; }

    /// <summary>
    /// This gate is shared by every Report call; Claim and Challenge do not use it.
    /// </summary>
    static bool _sending;
    static float _nextSend;

    /// <summary>Erövra platsen efter besvarat quiz; done får (lagrad, orsak, ägare) och points poängökningen.</summary>
    public static IEnumerator Claim(HhPlace p, int quizId, int seconds, Action<bool, string, string> done, Action<int> points = null)
    {
        // Claim sends one request with no retry and no gate. done is not called when the request
        // fails or the reply does not parse.
        if (!Session.LoggedIn || p == null || string.IsNullOrEmpty(p.StoryId)) yield break;
        var form = new WWWForm();
        form.AddField("id", p.StoryId);
        form.AddField("quizid", quizId);
        form.AddField("secondselapsed", seconds);
        using var req = UnityWebRequest.Post(Net.TelroRix("heritage-hunter-game/claim.php"), form);
        req.timeout = 20;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning("claim: " + req.error); yield break; }
        ClaimReply rr = null;
        try { rr = JsonUtility.FromJson<ClaimReply>(req.downloadHandler.text); } catch { }
        if (rr == null) yield break;
        Debug.Log($"claim {p.StoryId}: stored={rr.stored} {rr.reason} {rr.owner}");
        var before = Score;
        // Load runs before done, so after a successful reload Score and ClaimIds already include
        // the claim when done fires. points is reported after done.
        if (rr.stored == 1) yield return Load();
        done?.Invoke(rr.stored == 1, rr.reason, rr.owner);
        if (rr.stored == 1)
            points?.Invoke(Mathf.Max(0, Score - before));
    }

    [Serializable] class ClaimReply { public int ok; public int stored; public string reason; public string owner; }

    /// <summary>
    /// The lockout between my challenges of one place, in minutes. It is read from HhRules with 30
    /// passed as the default.
    /// </summary>
    static int MinutesChallenge => HhRules.Int("MinutesChallenge", 30);
    /// <summary>
    /// The key holds both account and place, so the lockout applies per place and does not carry
    /// over to another login.
    /// </summary>
    static string ChallengeKey(HhPlace p) => "hh_challenged_" + Session.Cid + "_" + p.StoryId;
    /// <summary>Utmana-knappen gäller bara platsens riktiga ägare — inte mig själv, inte när jag redan utmanar
    /// och inte inom spärrtiden sedan min förra utmaning.</summary>
    public static bool CanChallenge(HhPlace p, out int ownerCid)
    {
        ownerCid = 0;
        if (!Session.LoggedIn || string.IsNullOrEmpty(Session.Token) || p == null || string.IsNullOrEmpty(p.StoryId))
            return false;
        if (!(p.ClaimUserRaw is JObject u))
            return false;
        // Uses cid if present, else Id, else Uid. A non-numeric or missing value leaves ownerCid
        // at 0, which is rejected below.
        int.TryParse((string)u["cid"] ?? (string)u["Id"] ?? (string)u["Uid"], out ownerCid);
        if (ownerCid <= 0 || ownerCid == Session.Cid)
            return false;
        // Pågående utmaning från mig: lås knappen.
        int.TryParse((string)u["ChallengedById"], out var activeCh);
        if (activeCh == Session.Cid)
            return false;
        try
        {
            var prev = PlayerPrefs.GetString(ChallengeKey(p), "");
            // Challenge stores this timestamp in round-trip format. With 30 minutes, a challenge
            // at 10:00 UTC blocks the button until 10:30. An unparsable value leaves the button
            // enabled.
            if (DateTime.TryParse(prev, null, DateTimeStyles.RoundtripKind, out var when)
                && (DateTime.UtcNow - when).TotalMinutes < MinutesChallenge)
                return false;
        }
        catch { }
        return true;
    }
    /// <summary>Serverns id och storytyp för ett id med typ-prefix.</summary>
    static (string Id, int Type) ServerId(string raw)
    {
        // Ids starting with a digit pass through with type 0. "ksam:123" gives ("123", 1), and
        // "wiki:sv:Foo" gives ("Wiki_Foo", 9) because only the text after the last colon is kept.
        if (string.IsNullOrEmpty(raw) || char.IsDigit(raw[0])) return (raw, 0);
        if (raw.StartsWith("ksam:")) return (raw.Substring(5), 1);
        if (raw.StartsWith("eu:"))   return (raw.Substring(3), 4);
        if (raw.StartsWith("svk:"))  return (raw.Substring(4), 13);
        if (raw.StartsWith("wiki:")) return ("Wiki_" + raw.Substring(raw.LastIndexOf(':') + 1), 9);
        return (raw, 0);
    }

    /// <summary>Utmana: vunnen utmaning mot platsens ägare skickas till servern, som rapporterar den till ägaren.
    /// Lyckad utmaning sparas i PlayerPrefs för spärrtiden.</summary>
    public static IEnumerator Challenge(HhPlace p, int ownerCid, int quizId, int seconds, Action<bool> done)
    {
        // In test mode, success is reported at once, with no request sent and no lockout stored.
        if (TestMode.On) { done?.Invoke(true); yield break; }
        static string Esc(string v) => UnityWebRequest.EscapeURL(v ?? "");
        var inv = CultureInfo.InvariantCulture;
        var (sid, type) = ServerId(p.StoryId);
        // Sent as -1 when the owner data names no active challenger.
        var challengedBy = -1;
        if (p.ClaimUserRaw is JObject u && int.TryParse((string)u["ChallengedById"], out var ch) && ch > 0)
            challengedBy = ch;
        // Text values are URL-escaped and numbers are added as they are. secondselapsed is sent as
        // at least 1.
        var url = "api/UpdateClaim.php?StoryId=" + Esc(sid)
            + "&quizid=" + quizId
            + "&desc=" + Esc(Session.Name + "(" + Session.Cid + ") is challenging and won (Heritage Hunter)")
            + "&activitymeters=15&quizstate=2"
            + "&lat=" + p.Latitude.ToString("0.000000", inv)
            + "&lon=" + p.Longitude.ToString("0.000000", inv)
            + "&name=" + Esc(Session.Name)
            + "&lang=" + GeoLang.Lang
            + "&ver=3&version=3&functionversion=5&challenge=1&claim=1"
            + "&challengeduserID=" + ownerCid
            + "&StoryName=" + Esc(p.Name)
            + "&report=1"
            + "&winner=" + Session.Cid
            + "&challengedBy=" + challengedBy
            + "&secondselapsed=" + Mathf.Max(1, seconds)
            + "&StoryType=" + type
            + "&Currentguarder=" + Esc(GeoLang.T("Väktare", "Väktare"))
            + "&Claimname=" + Esc(GeoLang.T("Erövra", "Erövra"))
            + "&Fightname=" + Esc(GeoLang.T("Utmana", "Utmana"))
            + "&Defendname=" + Esc(GeoLang.T("Försvara", "Försvara"));
        var ok = false;
        using (var req = UnityWebRequest.Get(Net.TelroRix(url)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Only transport success counts; the response body is not read.
            ok = req.result == UnityWebRequest.Result.Success;
            Debug.Log($"challenge {p.StoryId} owner={ownerCid}: {(ok ? "ok" : req.error)}");
        }
        // The lockout time is stored only on success, so a failed challenge leaves CanChallenge
        // open. done is called either way.
        if (ok)
        {
            try { PlayerPrefs.SetString(ChallengeKey(p), DateTime.UtcNow.ToString("o")); PlayerPrefs.Save(); } catch { }
        }
        done?.Invoke(ok);
    }

    public static bool HasClaim(HhPlace p) => MatchClaim(ClaimIds, p);
    public static bool Has(HhPlace p) => MatchClaim(Ids, p);
    static bool MatchClaim(in HashSet<string> set, HhPlace p)
    {
        // Returns false at once for an empty set or a null place.
        if (set.Count == 0 || p == null) return false;
        if (!string.IsNullOrEmpty(p.TelroRixId) && set.Contains(p.TelroRixId)) return true;
        var raw = p.StoryId ?? "";
        // Besides the raw and TelroRix ids, the forms produced by ServerId are checked, because
        // the server may store ids without the prefix.
        if (set.Contains(raw)) return true;
        // Servern kan lagra id:t utan typ-prefixet.
        foreach (var pre in new[] { "ksam:", "eu:", "svk:" })
            if (raw.StartsWith(pre) && set.Contains(raw.Substring(pre.Length))) return true;
        // Like ServerId, this keeps only the text after the last colon, so "wiki:sv:Foo" matches
        // "Wiki_Foo".
        if (raw.StartsWith("wiki:") && set.Contains("Wiki_" + raw.Substring(raw.LastIndexOf(':') + 1))) return true;
        return false;
    }
}
