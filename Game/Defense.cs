/*
 * Watches the server for a challenge against one of the signed-in player's claims, shows a
 * tappable prompt, and runs a timed quiz so the player can defend the claim. Update polls Check on
 * a fixed interval while the player is logged in and idle. Check keeps the first recent, unhandled
 * challenge in _current, and the prompt's click runs StartDefense and then DefenseRoutine, which
 * loads and shuffles the quiz and takes over the Hud's answer callback. Answer, from a tap or from
 * QuizTick's timeout, hands off to Report, which posts the result, picks a message from the owner
 * the server returns, remembers the challenge key, and restores the Hud. _checking, _defending and
 * _quizOn keep polling, defending and answering from overlapping, and Create must run first
 * because Build makes the prompt that Update reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

// Polls for a pending challenge on one of the player's claims and lets
// the player defend it by answering the story's quiz.
public class Defense : MonoBehaviour
{
    /// <summary>
    /// Set by Create, so it refers to the most recently created instance.
    /// </summary>
    public static Defense Instance { get; private set; }

    /// <summary>
    /// Seconds between polls once a poll has started.
    /// </summary>
    const float Every = 120f;
    Hud _hud;
    bool _checking;
    bool _defending;
    Challenge _current;
    /// <summary>
    /// Compared with Time.time, so the first poll waits until about ten seconds after startup.
    /// </summary>
    float _nextCheck = 10f;
    RectTransform _prompt;
    Text _promptText;

    /// <summary>
    /// One pending challenge. Key is StoryId and ChallengeTimestamp joined by a bar, so a new
    /// challenge on the same story gets a different key.
    /// </summary>
    class Challenge
    {
        public string StoryId, ChallengerName, Key, PlaceName;
        public int ChallengerId;
        public int StoryType;
        public JObject Quiz;
        public DateTime When;
    }

    bool _quizOn;
    /// <summary>
    /// The Hud's answer handler from before the quiz. Report puts it back when the defense ends.
    /// </summary>
    Action<int> _prevAnswer;
    string[] _answers;
    /// <summary>
    /// Index of the right answer within the shuffled _answers.
    /// </summary>
    int _correct;
    /// <summary>
    /// float.MaxValue means the quiz has no timer, and QuizTick then does nothing.
    /// </summary>
    float _ends;
    float _started;
    int _quizId;

    /// <summary>
    /// Per-player PlayerPrefs entry that holds handled challenge keys separated by newlines.
    /// </summary>
    static string HandledKey => "hh_defended_" + Session.Cid;

    // Server dates are Stockholm time.
    static DateTime ServerTime(string ts)
    {
        // An unparseable timestamp returns MinValue, which Check treats as an unknown age rather
        // than a stale one.
        if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return DateTime.MinValue;
        foreach (var id in new[] { "Europe/Stockholm", "W. Europe Standard Time" })
        {
            // The zone is tried by its IANA id first and then by its Windows id, because a
            // platform may know only one of them. An unknown id throws and is skipped. For
            // example, 14:00 local in summer becomes 12:00 UTC.
            try { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(t, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(id)); }
            catch { }
        }
        // Used when neither zone is found. It applies a fixed one-hour offset and ignores daylight
        // saving.
        return t.AddHours(-1);
    }

    /// <summary>
    /// Fills the template placeholders. A missing place or challenger name falls back to "#" plus
    /// the id, and the key spellings must match the templates exactly.
    /// </summary>
    static string Texts(string key, string fallback, Challenge c, int secs = 0)
    {
        return GeoLang.T(key, fallback,
            ("Defendname", GeoLang.T("Försvara", "Försvara", Array.Empty<(string, string)>())),
            ("StoryName", string.IsNullOrEmpty(c.PlaceName) ? "#" + c.StoryId : c.PlaceName),
            ("ChallangerName", string.IsNullOrEmpty(c.ChallengerName) ? "#" + c.ChallengerId : c.ChallengerName),
            ("CurrentGuarder", GeoLang.T("Väktare", "Väktare", Array.Empty<(string, string)>()).ToLowerInvariant()),
            ("SecondsElapsed", secs.ToString()));
    }

    public static Defense Create(Hud hud)
    {
        var o = new GameObject("Defense");
        var d = o.AddComponent<Defense>();
        d._hud = hud;
        Instance = d;
        d.Build();
        return d;
    }

    /// <summary>
    /// Only ever brings the next poll forward, to at most one second from now, and never delays it.
    /// </summary>
    public void CheckSoon() => _nextCheck = Mathf.Min(_nextCheck, Time.time + 1f);

    void Update()
    {
        // During a quiz, polling and prompt handling stop entirely.
        if (_quizOn) { QuizTick(); return; }
        if (!Session.LoggedIn || string.IsNullOrEmpty(Session.Token))
        {
            if (_prompt.gameObject.activeSelf) _prompt.gameObject.SetActive(false);
            return;
        }
        if (!_checking && !_defending && Time.time >= _nextCheck)
        {
            // The next time is set before the request starts, so a slow or failed poll still waits
            // a full interval.
            _nextCheck = Time.time + Every;
            StartCoroutine(Check());
        }
        // Covering UI hides the prompt without dropping the challenge, and the prompt returns once
        // the UI closes.
        bool covered = ObjectScene.Covering || _hud.CardOpen || (Dock.Instance != null && Dock.Instance.AnyPanelOpen);
        bool show = _current != null && !_defending && !covered;
        if (_prompt.gameObject.activeSelf != show)
        {
            _prompt.gameObject.SetActive(show);
            // Moved last among its siblings so it draws above the other HUD elements.
            if (show) _prompt.SetAsLastSibling();
        }
    }

    IEnumerator Check()
    {
        _checking = true;
        string url = Net.TelroRix("api/UpdateClaim.php?OnlyUser=1&StoryId=-1&lat=0&lon=0&activitymeters=15&ver=3&version=3");
        Challenge found = null;
        using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 25;
            yield return req.SendWebRequest();
            // Cleared as soon as the response arrives. A failed request exits here and leaves
            // _current unchanged.
            _checking = false;
            if (req.result != UnityWebRequest.Result.Success) yield break;
            try
            {
                var json = JObject.Parse(req.downloadHandler.text);
                // Splitting an empty string yields a single empty entry, and that entry never
                // matches a real key.
                var handled = new HashSet<string>((PlayerPrefs.GetString(HandledKey, "") ?? "").Split('\n'));
                if (json["ClaimUsers"] is JArray users)
                    foreach (var tok in users)
                    {
                        if (!(tok is JObject u)) continue;
                        int.TryParse((string)u["Id"], out int uid);
                        int.TryParse((string)u["ChallengedById"], out int cb);
                        if (uid != Session.Cid || cb <= 0 || cb == Session.Cid) continue;     // mine, and someone else's
                        string sid = (string)u["StoryId"], ts = (string)u["ChallengeTimestamp"] ?? "";
                        string key = sid + "|" + ts;
                        if (string.IsNullOrEmpty(sid) || handled.Contains(key)) continue;
                        var when = ServerTime(ts);
                        // Challenges older than 65 minutes are skipped. A challenge with an
                        // unknown time is kept.
                        if (when != DateTime.MinValue && (DateTime.UtcNow - when).TotalMinutes > 65) continue;   // already timed out
                        int.TryParse((string)u["StoryType"], out int type);
                        found = new Challenge { StoryId = sid, ChallengerId = cb, Key = key, ChallengerName = ((string)u["ClaimChallengerName"])?.Trim(), StoryType = type, Quiz = u["quizQuestion"] as JObject, When = when };
                        // Only the first qualifying challenge in the list is used.
                        break;
                    }
            }
            catch (Exception e) { Debug.LogWarning("Försvar: " + e.Message); }
        }
        // A successful poll that finds nothing clears _current, which hides the prompt on the next
        // Update.
        if (found == null) { _current = null; yield break; }
        // The same challenge is still pending, so the place lookup and the banner are not
        // repeated.
        if (_current != null && _current.Key == found.Key) yield break;
        found.PlaceName = "";
        if (long.TryParse(found.StoryId, out _))                    // getstory.php is numeric; never throw
            using (var req = UnityWebRequest.Get(Net.TelroRix("api/getstory.php?storyid=" + UnityWebRequest.EscapeURL(found.StoryId))))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // On any failure PlaceName stays empty, and Texts then shows "#" plus the story
                // id.
                if (req.result == UnityWebRequest.Result.Success)
                    try { found.PlaceName = JsonConvert.DeserializeObject<TelroRix.Shared.Models.HhPlace>(req.downloadHandler.text)?.Name ?? ""; } catch { }
            }
        _current = found;
        _promptText.text = Texts("ClaimStateTexts_Defending", "%Defendname; %StoryName; mot %ChallangerName;", found);
        Debug.Log($"Utmanad: {found.PlaceName} ({found.StoryId}) av {found.ChallengerName}");
        Celebrate.Instance?.Banner(_promptText.text, Palette.Legendary);
    }

    // The quiz is the story's own CMS question.
    void StartDefense()
    {
        // Ignores repeated taps while a defense is already running.
        if (_current == null || _defending) return;
        _defending = true;
        _prompt.gameObject.SetActive(false);
        StartCoroutine(DefenseRoutine(_current));
    }

    IEnumerator DefenseRoutine(Challenge c)
    {
        QuizCms q = null;
        // The quiz embedded in the challenge is used first. A parse error falls through to
        // fetching it from the CMS.
        if (c.Quiz != null) { try { q = QuizCms.Parse(c.Quiz.ToString()); } catch { } }
        if (q == null)
        {
            // the CMS is numeric; a non-numeric id is sent empty
            using (var req = UnityWebRequest.Get(Net.TelroRix(QuizCms.Query("", "", "", -1, long.TryParse(c.StoryId, out _) ? c.StoryId : ""))))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) try { q = QuizCms.Parse(req.downloadHandler.text); } catch { }
            }
        }
        // Releasing _defending while keeping _current lets the prompt reappear, so the player can
        // retry.
        if (q == null) { _defending = false; _hud.Toast(GeoLang.T("InternetProblem", "Problem med funktionen, verifiera din internetkoppling"), 3f); yield break; }

        var ans = new System.Random();
        var answers = new List<string>(q.Answers);
        // Fisher–Yates shuffle: each position from the end is swapped with a random index at or
        // below it.
        for (int i = answers.Count - 1; i > 0; i--) { int j = ans.Next(i + 1); var t = answers[i]; answers[i] = answers[j]; answers[j] = t; }
        _answers = answers.ToArray();
        _correct = Array.IndexOf(_answers, q.Right);
        _quizId = q.Id;
        _prevAnswer = _hud.OnAnswer;
        _hud.OnAnswer = Answer;
        _hud.ShowQuiz(Texts("ClaimStateTexts_Defending", "%Defendname; %StoryName; mot %ChallangerName;", c) + "\n" + q.Question, _answers);
        MusicDirector.Instance?.StartQuiz(q.TimePeriodId);
        _started = Time.time;
        // Timed quizzes get at least eight seconds, so a question set to 5 seconds runs for 8.
        _ends = q.HasTimer ? Time.time + Mathf.Max(8, q.Seconds) : float.MaxValue;
        _quizOn = true;
    }

    void QuizTick()
    {
        if (_ends == float.MaxValue) return;
        // Rounds up, so 0.3 seconds left shows as 1.
        int left = Mathf.CeilToInt(_ends - Time.time);
        if (left >= 0) _hud.QuizTimer(left);
        // Running out of time counts as answer -1.
        if (Time.time > _ends) Answer(-1);
    }

    void Answer(int i)
    {
        // Makes sure only the first of a tap or a timeout is reported.
        if (!_quizOn) return;
        _quizOn = false;
        _hud.MarkAnswers(i, _correct);
        bool won = i == _correct;
        // Elapsed time is rounded and kept at least 1, so 0.4 seconds is reported as 1.
        int secs = Mathf.Max(1, Mathf.RoundToInt(Time.time - _started));
        StartCoroutine(Report(_current, won, secs));
    }

    // quizstate 2 = right. The owner in the server's reply picks the
    // message: defended and won, lost on a wrong answer, or lost on time.
    IEnumerator Report(Challenge c, bool won, int secs)
    {
        if (TestMode.On) yield break;                          // testing must not vote
        string url =
            $"api/UpdateClaim.php?StoryId={qm(c.StoryId)}&quizid={_quizId}&desc={qm(Session.Name + "(" + Session.Cid + ") defending" + (won ? " and won" : " and lost") + " (Heritage Hunter)")}" +
            $"&activitymeters=15&quizstate={(won ? 2 : 0)}&lat=0&lon=0&name={qm(Session.Name)}&lang={GeoLang.Lang}&ver=3&version=3" +
            $"&functionversion=5&challenge=0&claim=1&challengeduserID={Session.Cid}" +
            $"&StoryName={qm(c.PlaceName)}&report=1&winner={Session.Cid}&challengedBy={c.ChallengerId}" +
            $"&secondselapsed={secs}&StoryType={c.StoryType}" +
            $"&Currentguarder={qm(GeoLang.T("Väktare", "Väktare"))}&Claimname={qm(GeoLang.T("Erövra", "Erövra"))}&Fightname={qm(GeoLang.T("Utmana", "Utmana"))}&Defendname={qm(GeoLang.T("Försvara", "Försvara"))}";
        // Stays -1 if the request or the parse fails.
        int owner = -1;
        using (var req = UnityWebRequest.Get(Net.TelroRix(url)))
        {
            req.timeout = 25;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
                try { int.TryParse((string)JObject.Parse(req.downloadHandler.text)["geouser"]?["Id"], out owner); } catch { }
            Debug.Log($"Försvar {c.StoryId}: {(won ? "rätt" : "fel")} {secs}s, väktare nu {owner}");
        }
        // Won and still the owner means the claim is held. A wrong answer means it is lost. Won
        // but another owner means the challenger was faster. Won with an unknown owner falls back
        // to the held message.
        string msg = (owner == Session.Cid) && won ? Texts("ClaimStateTexts_DefendedAndWonDueToResponderSlower", "Pust! du är fortfarande %CurrentGuarder; över %StoryName; eftersom du klarade utmaningen snabbare", c, secs)
                   : !won ? Texts("ClaimStateTexts_DefendedAndLostMeFailed", "Du är tyvärr inte längre %CurrentGuarder; över %StoryName; eftersom du inte klarade utmaningen", c, secs)
                   : (owner > 0 && owner != Session.Cid) ? Texts("ClaimStateTexts_DefendedAndLostMeSlower", "Du är tyvärr inte längre %CurrentGuarder; över %StoryName; eftersom du klarade utmaningen långsammare", c, secs)
                   : Texts("ClaimStateTexts_DefendedAndWonDueToResponderSlower", "Pust! du är fortfarande %CurrentGuarder; över %StoryName; eftersom du klarade utmaningen snabbare", c, secs);
        _hud.QuizResult(msg);
        // The key is stored so Check skips this challenge later. Trim removes the leading newline
        // on the first entry.
        try { PlayerPrefs.SetString(HandledKey, (PlayerPrefs.GetString(HandledKey, "") + "\n" + c.Key).Trim()); PlayerPrefs.Save(); } catch { }
        if ((owner == Session.Cid) && won)                         // we're still the owner
        {
            Celebrate.Instance?.Banner(msg, Palette.Success);
        }
        // Leaves the result on screen for four seconds before the quiz card closes.
        yield return new WaitForSeconds(4f);
        MusicDirector.Instance?.StopQuiz();
        _hud.CloseCard();
        _hud.OnAnswer = _prevAnswer;
        _current = null;
        _defending = false;
        // Schedules a fresh check five seconds later to pick up any further challenge.
        _nextCheck = Time.time + 5f;
        Progress.Changed?.Invoke();
    }

    /// <summary>
    /// Null becomes an empty string before URL escaping.
    /// </summary>
    internal static string qm(string v) => UnityWebRequest.EscapeURL(v ?? "");

    void Build()
    {
        var canvas = _hud.Canvas;
        _prompt = Ui.Panel(canvas, "DefendPrompt", Palette.Legendary, true);
        // Anchored at the top centre, 266 units down, and wider on mobile.
        Ui.Place(_prompt, new Vector2(0.5f, 1), new Vector2(0, -266), new Vector2(Dock.Mobile ? 900 : 640, 78));
        var btn = _prompt.gameObject.AddComponent<Button>();
        btn.targetGraphic = _prompt.GetComponent<Image>();
        btn.onClick.AddListener(StartDefense);
        _prompt.gameObject.AddComponent<ButtonFeel>();
        _promptText = Ui.Label(_prompt, "Text", "", 30, Color.white, TextAnchor.MiddleCenter);
        _promptText.fontStyle = FontStyle.Bold;
        // Lets clicks pass through the label to the button behind it.
        _promptText.raycastTarget = false;
        _promptText.resizeTextForBestFit = true;
        _promptText.resizeTextMinSize = 18;
        _promptText.resizeTextMaxSize = 30;
        Ui.Stretch(_promptText.rectTransform, 14);
        // Stays hidden until Update decides to show it.
        _prompt.gameObject.SetActive(false);
    }
}
