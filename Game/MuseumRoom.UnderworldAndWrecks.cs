/*
 * Fetches the player's underworld data and wreck list from the server into the shared _d record,
 * then calls Rebuild so the museum view redraws. PullUnder reads pass counts and the remaining
 * double-time, then the week goal for the current town and, if it differs, for the home area.
 * Every request first waits on Pace. If _open is false when a response arrives, the coroutine ends
 * without touching _d or rebuilding. PullWrecks tries up to three times and marks wrecks as loaded
 * even after failure.
 */
using UnityEngine; using UnityEngine.UI; using System.Collections; using System.Collections.Generic; using System.IO; using System.Text; using System.Linq; using System; using UnityEngine.Networking; using Newtonsoft.Json; using Newtonsoft.Json.Linq;

public partial class MuseumRoom : MonoBehaviour {
    enum St { Overview, Cases, Collections, Trophies, Claims, Badges, Staffs, Chest, Toplist, Trips, Areas, Notes, Crafts, Wrecks, Flight }

    IEnumerator PullUnder() {
        // When not logged in, nothing is fetched and Rebuild is not called from here.
        if (!Session.LoggedIn) yield break;
        yield return Pace();
        using (var w = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=me"))) {
            w.timeout = 20; yield return w.SendWebRequest();
            if (!_open) yield break;
            try {
                var j = JObject.Parse(w.downloadHandler.text ?? "{}");
                if (j["ok"] != null && (int?)j["ok"] == 1) {
                    _d.Pass = (int?)j["pass"] ?? 0;
                    var pk = j["pass_kinds"] as JObject;
                    // PassWell falls back to the total pass count when pass_kinds or its well key
                    // is missing. The other kinds fall back to 0.
                    _d.PassWell = (int?)pk?["well"] ?? _d.Pass; _d.PassMidden = (int?)pk?["midden"] ?? 0;
                    _d.PassStream = (int?)pk?["stream"] ?? 0; _d.PassWreck = (int?)pk?["wreck"] ?? 0;
                    long dbl = (long?)j["double"] ?? 0, now = (long?)j["now"] ?? 0;
                    // Converts the seconds left into whole minutes, rounded up. For example, dbl
                    // 1000 and now 880 give 120/60 = 2, while now 941 gives 59/60, which rounds up
                    // to 1. The result is 0 once expired or when now is missing.
                    _d.DoubleMin = (dbl > now && now > 0) ? (int)System.Math.Ceiling((dbl - now) / 60.0) : 0;
                }
            } catch (Exception e) { UnityEngine.Debug.Log("museum under: " + e.Message); }
        }
        // week goal for the current town
        string here = GameBootstrap.Instance?.Places?.Town;
        if (!string.IsNullOrEmpty(here)) {
            yield return Pace();
            using (var w = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=goal&area=" + UnityWebRequest.EscapeURL(here)))) {
                w.timeout = 20; yield return w.SendWebRequest();
                if (!_open) yield break;
                try {
                    var j = JObject.Parse(w.downloadHandler.text ?? "{}");
                    if (j["ok"] != null && (int?)j["ok"] == 1) {
                        int n = (int?)j["folk"] ?? 0;
                        _d.GoalArea = here;
                        // A missing or zero target becomes 1, so the target is never below 1.
                        _d.GoalTarget = Mathf.Max(1, (int?)j["target"] ?? 1);
                        // The folk count is added to both sides. For example, above 3, below 5 and
                        // folk 2 give 5 and 7.
                        _d.GoalAbove = ((int?)j["above"] ?? 0) + n;
                        _d.GoalBelow = ((int?)j["below"] ?? 0) + n;
                        _d.GoalReached = (int?)j["reached"] == 1;
                        int bp = (int?)j["bonus_points"] ?? 0;
                        // A toast appears only when bonus is exactly 1 and a HUD exists. Points
                        // are named only when positive.
                        if ((int?)j["bonus"] == 1 && _hud != null)
                            _hud.Toast(bp > 0
                                ? string.Format(GeoLang.T("HH_GoalBonus", "Veckomålet nått – +{0} poäng!"), bp)
                                : GeoLang.T("HH_GoalBonusNoPts", "Veckomålet nått!"), 4f);
                    }
                } catch (Exception e) { UnityEngine.Debug.Log("museum goal: " + e.Message); }
            }
        }
        // week goal for the home area, when it differs from the current town
        string home = HhHome.Home;
        // The comparison ignores case, so a home area equal to the town is not fetched twice. A
        // null town still lets home be fetched.
        if (!string.IsNullOrEmpty(home) && !string.Equals(home, here, StringComparison.OrdinalIgnoreCase)) {
            yield return Pace();
            using (var w = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/underworld.php?action=goal&area="
                + UnityWebRequest.EscapeURL(home)))) {
                w.timeout = 20; yield return w.SendWebRequest();
                if (!_open) yield break;
                try {
                    var j = JObject.Parse(w.downloadHandler.text ?? "{}");
                    if (j["ok"] != null && (int?)j["ok"] == 1) {
                        int n = (int?)j["folk"] ?? 0;
                        _d.HomeGoalArea = home;
                        _d.HomeTarget = Mathf.Max(1, (int?)j["target"] ?? 1);
                        _d.HomeAbove = ((int?)j["above"] ?? 0) + n;
                        _d.HomeBelow = ((int?)j["below"] ?? 0) + n;
                        _d.HomeReached = (int?)j["reached"] == 1;
                    }
                } catch (Exception e) { UnityEngine.Debug.Log("museum home goal: " + e.Message); }
            }
        }
        Rebuild();
    }

    // The player's wrecks, with up to three attempts.
    IEnumerator PullWrecks()
    {
        // A successful parse sets WrecksLoaded, which ends the loop before the next attempt.
        for (int a = 0; a < 3 && !_d.WrecksLoaded; a++)
        {
            // The second attempt waits 2 seconds and the third waits 4, counted in real time so
            // time scale does not affect the wait.
            if (a > 0) yield return new WaitForSecondsRealtime(2f * a);
            yield return Pace();
            using (var w = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/mywrecks.php")))
            {
                w.timeout = 25;
                yield return w.SendWebRequest();
                if (!_open) yield break;
                // A 404 stops all retries at once. Other failures are logged and retried.
                if (w.responseCode == 404) break;
                if (w.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log("museum wrecks: " + w.responseCode + " " + w.error); continue;
                }
                try
                {
                    var j = JObject.Parse(w.downloadHandler.text);
                    // A reply without ok equal to 1 counts as a failed attempt and is retried.
                    if (j["ok"] == null || (int?)j["ok"] != 1) continue;
                    var wl = j["w"] as JArray;
                    if (wl != null) foreach (var x in wl)
                        _d.Wrecks.Add(((string)x["name"] ?? "", (string)x["desc"] ?? "", (int?)x["year"] ?? 0));
                    _d.WrecksLoaded = true;
                }
                catch (Exception e) { Debug.Log("museum wrecks: " + e.Message); }
            }
        }
        _d.WrecksLoaded = true;       // shown even when empty
        Rebuild();
    }
}
public class MuseumStationTag : MonoBehaviour { public int Station; }
public class MuseumSignTag : MonoBehaviour { public int Case; }
