/*
 * Builds the quizcms request and reads its reply into one question with answers, a right answer
 * and a time limit. Parse returns null whenever the reply is not usable. As a result, callers only
 * ever get questions with text, at least two answers and a right answer found among them. The time
 * limit comes from SecondsFrom, which maps the text field to a number of seconds, NoLimit or
 * DefaultSeconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.Models
{
    /// <summary>
    /// Platsens quizfråga som JSON från quizcms.php.
    /// </summary>
    public sealed class QuizCms
    {
        public const int NoLimit = -1;   // timetothink <0 = "ingen tidsbegränsning"
        /// <summary>
        /// Static and writable. A change affects later SecondsFrom results and the initial Seconds
        /// of every new instance.
        /// </summary>
        public static int DefaultSeconds = 20; // standardtid i sekunder

        public string Rubrik;      // QuizRubrik
        public int Id;             // qid
        public string Question;
        public List<string> Answers = new List<string>();
        public string Right, TypeDesc, Explanation, TemplateKind, QuizSource;
        public int TimePeriodId;
        public int Seconds = DefaultSeconds;

        public static string Query(string town, string county, string country, int itemTypeId, string storyId, int timePeriodId = 0)
        {
            // A null town, county or storyId is sent as an empty value, and an empty or null
            // country is sent as "Sverige".
            return "api/quizcms.php?action=get&town=" + Uri.EscapeDataString(town ?? "") + "&county=" + Uri.EscapeDataString(county ?? "")
                 + "&country=" + Uri.EscapeDataString(string.IsNullOrEmpty(country) ? "Sverige" : country) + "&itemtypeid=" + itemTypeId.ToString(CultureInfo.InvariantCulture)
                 + "&timeperiodid=" + timePeriodId.ToString(CultureInfo.InvariantCulture) + "&storyid=" + Uri.EscapeDataString(storyId ?? "");
        }
        /// <summary>Tidsbegränsningen anges per rad som text; negativt = ingen gräns, under 5 eller ogiltigt = standardtid.</summary>
        public static int SecondsFrom(string timetothink)
        {
            int n;
            // Examples: "30" gives 30 and " 7 " gives 7. "3" and "0" give DefaultSeconds, "-1"
            // gives NoLimit, and "" or "abc" give DefaultSeconds.
            if (!int.TryParse((timetothink ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return DefaultSeconds; // tom/ogiltig = ej angiven
            if (n < 0) return NoLimit;
            return n >= 5 ? n : DefaultSeconds;
        }
        /// <summary>
        /// False only for zero or negative Seconds. Parse sets Seconds through SecondsFrom, where
        /// that can only be NoLimit unless DefaultSeconds is changed.
        /// </summary>
        public bool HasTimer { get { return Seconds > 0; } }

        public static QuizCms Parse(string json)
        {
            // Blank text, or text whose first non-space character is not '{', yields null before
            // parsing, so it never reaches JObject.Parse.
            if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{') return null;
            JObject o = JObject.Parse(json);
            var q = new QuizCms { Rubrik = (string)o["QuizRubrik"], Question = ((string)o["Question"])?.Trim(), Right = ((string)o["RightAnswer"])?.Trim(),
                                  TypeDesc = (string)o["QuizTypeDesc"], Explanation = ((string)o["Explanation"])?.Trim(), TemplateKind = (string)o["TemplateKind"],
                                  QuizSource = ((string)o["QuizSource"])?.Trim(), Seconds = SecondsFrom((string)o["timetothink"]) };
            // A failed TryParse leaves Id and TimePeriodId at 0.
            int.TryParse((string)o["qid"], out q.Id);
            int.TryParse((string)o["timeperiodid"], out q.TimePeriodId);
            var arr = o["Answers"] as JArray;
            if (arr != null) foreach (JToken t in arr) { string s = ((string)t)?.Trim(); if (!string.IsNullOrEmpty(s)) q.Answers.Add(s); }
            // Answer1 to Answer3 are read only when the Answers array is missing or gave no
            // non-empty entries; blanks are skipped in both paths.
            if (q.Answers.Count == 0) foreach (string k in new[] { "Answer1", "Answer2", "Answer3" }) { string s = ((string)o[k])?.Trim(); if (!string.IsNullOrEmpty(s)) q.Answers.Add(s); }
            // Right must equal one of the trimmed answers exactly, including case. Example: Right
            // "Visby" with answers "visby" and "Lund" gives null.
            return string.IsNullOrEmpty(q.Question) || q.Answers.Count < 2 || string.IsNullOrEmpty(q.Right) || !q.Answers.Contains(q.Right) ? null : q;
        }
    }
}
