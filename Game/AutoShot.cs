/*
 * Drives the running game through scripted player and camera moves and saves PNG screenshots plus
 * a timestamped log, so results can be checked without playing. Requested scans the process
 * arguments, extended by the space-split HH_ARGS variable, for -hhshot and stores the word after
 * it in the static _dir. Start, Shot and Log all read _dir, so Requested must have returned true
 * before this component starts. Start waits for the world to load and takes a first shot. It then
 * runs the first scenario whose -hh flag is present, testing flags in a fixed order, and most
 * scenario branches end by quitting. Every capture goes through Shot, which waits for end of frame
 * and then half a second.
 */
using System.Collections;
using System.IO;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.UI;

/// Tar automatiska skärmdumpar så vi kan se resultatet utan att spela. Körs med
///   -hhshot <mapp>
public class AutoShot : MonoBehaviour
{
    /// <summary>
    /// Bootstrap through which every scenario reaches the world, player, camera rig, map, HUD and
    /// place manager. Start dereferences it right away, so it must be assigned before the component
    /// starts.
    /// </summary>
    public GameBootstrap Boot;
    /// <summary>
    /// Output folder for screenshots and autoshot.log. Only the Requested getter writes it, and it
    /// stays null until that getter has seen -hhshot followed by a value. Start, Shot and Log pass
    /// it to Directory.CreateDirectory and Path.Combine.
    /// </summary>
    static string _dir;

    /// Kommandoradsargumenten plus de som ges i miljövariabeln HH_ARGS.
    public static string[] AllArgs() { return Args(); }

    /// <summary>
    /// Builds the effective argument list on every call: the process arguments unchanged, then
    /// HH_ARGS split on single spaces with empty pieces dropped and no quote handling. For example,
    /// HH_ARGS set to '-hhshot  out -hhboat' appends '-hhshot', 'out' and '-hhboat'. The extra
    /// words come last, so a -hhshot on the real command line is found before one in HH_ARGS.
    /// </summary>
    static string[] Args()
    {
        var baseArgs = System.Environment.GetCommandLineArgs();
        string extra = System.Environment.GetEnvironmentVariable("HH_ARGS");
        // With HH_ARGS null or empty, the process array is returned as is.
        if (string.IsNullOrEmpty(extra)) return baseArgs;
        var l = new System.Collections.Generic.List<string>(baseArgs);
        l.AddRange(extra.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
        return l.ToArray();
    }

    /// <summary>
    /// Getter with a side effect: besides answering whether a shot run was asked for, it sets _dir
    /// to the word after the first '-hhshot'. The loop stops one short of the end, so a trailing
    /// '-hhshot' with nothing after it is ignored and yields false. Each read rebuilds the argument
    /// list.
    /// </summary>
    public static bool Requested
    {
        get
        {
            var args = Args();
            // Stopping at Length - 1 keeps args[i + 1] in range.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-hhshot") { _dir = args[i + 1]; return true; }
            return false;
        }
    }

    /// <summary>
    /// Unity runs this coroutine once when the component starts. Each flag test below calls Args
    /// again, so HH_ARGS is re-read at every check. Only the first matching branch runs because
    /// each one ends in yield break, and the unnamed block at the end is the default tour for when
    /// no flag matched.
    /// </summary>
    IEnumerator Start()
    {
        // CreateDirectory does nothing when the folder exists and also creates missing parents.
        // With _dir still null it throws, which is why Requested has to run first.
        System.IO.Directory.CreateDirectory(_dir);
        // Vänta på att rutor och platser finns, men aldrig längre än 60 s.
        float waitStart = Time.realtimeSinceStartup;
        while ((Boot.World.TilesReady < 4 || Boot.Places.Count == 0) && Time.realtimeSinceStartup - waitStart < 60f) yield return null;
        // A run that hit the 60 s real-time cap shows fewer than 4 tiles or zero places in this
        // line.
        Log($"tiles={Boot.World.TilesReady} places={Boot.Places.Count} after {Time.realtimeSinceStartup - waitStart:0.0}s");
        yield return new WaitForSeconds(3f);
        // Shot is a coroutine, so yielding it makes Start wait for the capture and its trailing
        // half second before going on.
        yield return Shot("1_start");
        // Vid behov: ro ut från närmaste vatten i riktningen med mest öppet vatten.
        if (System.Array.IndexOf(Args(), "-hhboat") >= 0)
        {
            yield return new WaitForSeconds(6f);
            var p0 = Boot.Player;
            var cc0 = p0.GetComponent<CharacterController>();
            Vector3 watPt = default;
            bool gotPt = false;
            // Finds the water nearest the player by probing rings every 20 m out to 580 m, each at
            // 24 headings 15 degrees apart. Each probe casts a 10 m downward ray from 5 m above
            // the point against layer mask 1 << 27, ignoring triggers. Both loops stop on the
            // first hit, so the smallest ring with water wins and, within it, the lowest heading.
            for (float d = 20f; d < 600f && !gotPt; d += 20f)
                for (int a = 0; a < 24 && !gotPt; a++)
                {
                    // Heading a * 15 degrees around the vertical axis applied to world forward,
                    // scaled to ring distance d.
                    Vector3 q = p0.transform.position + Quaternion.Euler(0, a * 15f, 0) * Vector3.forward * d;
                    if (Physics.Raycast(q + Vector3.up * 5f, Vector3.down, 10f, 1 << 27, QueryTriggerInteraction.Ignore)) { watPt = q; gotPt = true; }
                }
            // With no hit anywhere in the scan, the run logs it and quits without any boat shots.
            if (!gotPt) { Log("inget vatten"); Application.Quit(); yield break; }
            // homeW is where the player stood; both runs teleport back to it, and every logged
            // distance is measured from it. The fwd computed here only seeds the search below,
            // which always replaces it because best starts at -1.
            Vector3 homeW = p0.transform.position, fwd = watPt - homeW;
            fwd.y = 0; fwd = fwd.normalized;
            int best = -1;
            // Picks the heading with the most open water: 36 headings 10 degrees apart, each
            // sampled at 10 points from 200 m to 2000 m beyond the water point. The strict
            // greater-than keeps the first heading on ties. With no water at any sample, the
            // heading at 0 degrees is used and the log reports 0/10.
            for (int a = 0; a < 36; a++)
            {
                // Unlike the first scan, these samples are measured from the water point, not from
                // the player.
                Vector3 dir = Quaternion.Euler(0, a * 10f, 0) * Vector3.forward;
                int openPts = 0;
                for (float d = 200f; d <= 2000f; d += 200f)
                    if (Physics.Raycast(watPt + dir * d + Vector3.up * 5f, Vector3.down, 10f, 1 << 27, QueryTriggerInteraction.Ignore)) openPts++;
                if (openPts > best) { best = openPts; fwd = dir; }
            }
            Log($"öppet vatten åt {Quaternion.LookRotation(fwd).eulerAngles.y:0}°: {best}/10");
            // Two runs that differ in the SmallFinds total, 60 and 250. The 250 run also forces an
            // era through AmbientLife.ForceEra, while the other run sets ForceEra back to 0.
            int[] boatRuns = { 60, 250 };
            for (int run = 0; run < boatRuns.Length; run++)
            {
                int found = boatRuns[run];
                SmallFinds.Total = found;
                AmbientLife.ForceEra = found == 250 ? 1850 : 0;
                // The CharacterController is disabled around each teleport, because while it is
                // enabled it keeps its own position and a direct transform write can be
                // overridden. Re-enabling it resumes normal movement from the new spot.
                cc0.enabled = false;
                // First a hop back to the start with the current height kept, then a 1 s wait, so
                // the second run does not begin where the first one ended.
                p0.transform.position = new Vector3(homeW.x, p0.transform.position.y, homeW.z);
                cc0.enabled = true;
                yield return new WaitForSeconds(1f);
                cc0.enabled = false;
                // The player goes 10 m past the water point along the chosen heading, again
                // keeping its height, and the camera is turned to that heading.
                p0.transform.position = new Vector3(watPt.x, p0.transform.position.y, watPt.z) + fwd * 10f;
                cc0.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(fwd).eulerAngles.y;
                Boot.Cam.Distance = 14; Boot.Cam.Pitch = 18;
                float moved = 0, tStart = Time.time;
                // Holds forward input for 30 s of scaled game time. moved keeps the largest
                // horizontal distance from the start, while now0 below is where the player ended.
                // A now0 smaller than moved therefore shows drift back toward the start.
                while (Time.time - tStart < 30f)
                {
                    // Input is written every frame, so nothing else can take over steering during
                    // the run.
                    p0.ScriptedInput = new Vector2(0, 1);
                    Vector3 d = p0.transform.position - homeW; d.y = 0;
                    moved = Mathf.Max(moved, d.magnitude);
                    // Logs about every 10 s: Mathf.Repeat wraps the elapsed time into 0..10, and
                    // only the first frame after a boundary lands below one frame time. At 60 fps,
                    // a frame at 20.01 s gives 0.01, which is under 0.0167 and logs; the next
                    // frame gives about 0.027 and does not.
                    if (Mathf.Repeat(Time.time - tStart, 10f) < Time.deltaTime)
                        Log($"  {Time.time - tStart:0}s: {Craft.Instance?.DebugInfo}, ström {Craft.Drift.magnitude:0.0}");
                    yield return null;
                }
                // Input is cleared before the summary, so the player stops once the run ends.
                p0.ScriptedInput = Vector2.zero;
                Vector3 now0 = p0.transform.position - homeW; now0.y = 0;
                // The summary repeats the same downward water probe at the player's final
                // position, this time with the default trigger handling.
                Log($"småfynd {found}: längst {moved:0} m, nu {now0.magnitude:0} m från start, vatten {Physics.Raycast(p0.transform.position + Vector3.up * 5f, Vector3.down, 10f, 1 << 27)}, roddbåt {Avatar.InBoat}, ström {Craft.Drift.magnitude:0.0}");
                yield return Shot("b_" + found);
                // Only the 250 run gets an extra shot in a second forced era. ForceEra then
                // returns to 0, so the next run starts from the normal era.
                if (found == 250)
                {
                    AmbientLife.ForceEra = 1930;
                    yield return new WaitForSeconds(5f);
                    yield return Shot("b_250_1930");
                    AmbientLife.ForceEra = 0;
                }
            }
            // yield break keeps the rest of Start from running when Application.Quit does not stop
            // at once; in the editor, for instance, Quit is ignored.
            Application.Quit(); yield break;
        }
        // Vid behov: flyg med plan och ballong, möt ett riktigt flygplan och landa.
        if (System.Array.IndexOf(Args(), "-hhfly") >= 0)
        {
            // Waits up to 25 s for the server find totals, but only while logged in; a logged-out
            // session skips the wait at once.
            for (int i = 0; i < 25 && Session.LoggedIn && !SmallFinds.TotalLoaded; i++) yield return new WaitForSeconds(1f);
            // Before flying, this stops find reports from being sent, grants admin and turns test
            // mode on. These are static settings; admin and test mode are switched off again at
            // the end of this branch.
            SmallFinds.TestNoSend = true;
            TestMode.SetAdmin(true);
            TestMode.On = true;
            var pf = Boot.Player;
            string[] crafts = { "plane", "balloon" };
            for (int ci = 0; ci < crafts.Length; ci++)
            {
                string craft = crafts[ci];
                // Each craft pass sets its own CraftFinds value before takeoff, 1200 for the plane
                // and 800 for the balloon, and forces an era for the flight.
                TestMode.CraftFinds = craft == "plane" ? 1200 : 800;
                AmbientLife.ForceEra = 1920;
                yield return new WaitForSeconds(1f);
                Flight.Instance.SetFlying(true);
                float tUp = Time.time;
                // Climbs for 18 s of game time with input (0.3, 1), reapplied every frame.
                while (Time.time - tUp < 18f) { pf.ScriptedInput = new Vector2(0.3f, 1); yield return null; }
                pf.ScriptedInput = Vector2.zero;
                // The log records Flight.Active, Flight.IsPlane, the player height and
                // Boot.World.Radius right after the climb.
                Log($"{craft}: i luften {Flight.Active}, plan {Flight.IsPlane}, höjd {pf.transform.position.y:0} m, rutor {Boot.World.Radius}");
                yield return Shot("f_" + craft);
                // TestView is on for a single extra shot and switched off before anything else
                // happens.
                Flight.Instance.TestView(true);
                yield return new WaitForSeconds(1.5f);
                yield return Shot("f_" + craft + "_view");
                Flight.Instance.TestView(false);
                // Plane-only extras: a shot in another forced era, then a meeting with the nearest
                // live plane within 30000 m if LiveTraffic reports one.
                if (craft == "plane")
                {
                    AmbientLife.ForceEra = 2026;
                    yield return new WaitForSeconds(2f);
                    yield return Shot("f_plane_2026");
                    // Lägg planet bakom närmaste riktiga flygplan en stund.
                    if (LiveTraffic.Instance != null
                        && LiveTraffic.Instance.NearestPlane(pf.transform.position, 30000f,
                            out string flYear, out string flFrom, out string flTo, out int flF, out float flD))
                    {
                        Log($"närmaste riktiga flygplan: {flFrom} {flTo} {flF} fot, {flD:0} m bort; möten i loggen {Flight.LogCount}");
                        // The CharacterController is looked up once here and toggled around each
                        // per-frame teleport in the follow loop.
                        var cc2 = pf.GetComponent<CharacterController>();
                        float meetStart = Time.time;
                        bool meetShot = false;
                        // Follows the live plane for up to 6.5 s. Each frame it re-reads that
                        // plane's position and velocity by the flYear value and stops early when
                        // either lookup returns false.
                        while (Time.time - meetStart < 6.5f && LiveTraffic.Instance.PlanePos(flYear, out Vector3 pPos)
                            && LiveTraffic.Instance.PlaneInfo(flYear, out Vector3 pVel, out Transform _))
                        {
                            // Below a speed of 1 the velocity direction is not used, and world
                            // forward is used instead.
                            Vector3 dirP = pVel.sqrMagnitude > 1f ? pVel.normalized : Vector3.forward;
                            dirP.y = 0;
                            cc2.enabled = false;
                            // Puts the player 150 m behind the plane along its horizontal heading,
                            // keeping the player's own height, and turns the camera along that
                            // heading.
                            pf.transform.position = new Vector3(pPos.x, pf.transform.position.y, pPos.z) - dirP * 150f;
                            cc2.enabled = true;
                            Boot.Cam.Yaw = Quaternion.LookRotation(dirP).eulerAngles.y;
                            // One capture after 2.5 s, guarded by meetShot so it happens once.
                            // Because Shot takes at least half a second, no teleports happen
                            // during that time.
                            if (!meetShot && Time.time - meetStart > 2.5f)
                            {
                                meetShot = true;
                                yield return Shot("f_plane_dock");
                            }
                            yield return null;
                        }
                        // After the follow ends comes a 3 s pause and a second shot. The log lines
                        // before and after compare Flight.LogCount.
                        yield return new WaitForSeconds(3f);
                        yield return Shot("f_plane_meet");
                        Log($"möten i loggen efter dockningen: {Flight.LogCount}");
                    }
                }
                // Ends flight and waits up to 90 s for Flight.Active to drop. If the cap is
                // reached, 'landat' in the log is false.
                Flight.Instance.SetFlying(false);
                float te = Time.time;
                while (Flight.Active && Time.time - te < 90f) yield return null;
                // This line logs the landing time measured from SetFlying(false), together with
                // height and radius.
                Log($"{craft}: landat {!Flight.Active} efter {Time.time - te:0} s, höjd {pf.transform.position.y:0.0} m, rutor {Boot.World.Radius}");
                yield return new WaitForSeconds(2f);
                yield return Shot("f_" + craft + "_landed");
            }
            // Resets the era, test mode and admin before quitting.
            AmbientLife.ForceEra = 0;
            TestMode.On = false;
            TestMode.SetAdmin(false);
            Log("klart fly");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhtestxp") >= 0)
        {
            TestMode.SetAdmin(false); // servern avgör vem som är admin
            // The token check runs only for a session that already counts as logged in.
            if (Session.LoggedIn) { yield return NativeLogin.CheckToken(); }
            // Waits up to 30 s for login, find totals, progress and the Allowed flag. A false
            // Allowed then ends the run before anything is changed.
            for (int i = 0; i < 30 && (!Session.LoggedIn || !SmallFinds.TotalLoaded || !Progress.Loaded || !TestMode.Allowed); i++) yield return new WaitForSeconds(1f);
            Log($"superadmin enligt servern: {TestMode.Allowed}");
            if (!TestMode.Allowed) { Application.Quit(); yield break; }
            // Finds and score are recorded before the pickup for the before/after log line.
            int before = SmallFinds.Total, scoreBefore = Progress.Score;
            TestMode.On = true;
            var p = Boot.Player;
            var cc = p.GetComponent<CharacterController>();
            Vector3 find = default;
            string findKind = null;
            // Polls once a second, for up to 40 s, for a nearest find. If none turns up, find
            // stays the zero vector and findKind stays null, and the player is still moved to x 0,
            // z 0 at its own height.
            for (int tries = 0; tries < 40 && (SmallFinds.Instance == null || !SmallFinds.Instance.Nearest(p.transform.position, out find, out findKind)); tries++) yield return new WaitForSeconds(1f);
            Log($"närmaste fynd: {findKind}");
            cc.enabled = false;
            p.transform.position = new Vector3(find.x, p.transform.position.y, find.z);
            cc.enabled = true;
            // After 9 s beside the find, LoadMine and Progress.Load are awaited, so the logged
            // after-values are read once both have finished.
            yield return new WaitForSeconds(9f);
            yield return SmallFinds.LoadMine();
            yield return Progress.Load();
            // The log pairs each value from before the pickup with its value after.
            Log($"testläge: småfynd {before} → {SmallFinds.Total} (lokalt räknat), poäng {scoreBefore} → {Progress.Score}");
            TestMode.On = false;
            Log("klart testxp");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhtestmode") >= 0)
        {
            // Waits up to 25 s for login and find totals, then turns admin and test mode on with
            // CraftFinds 600.
            for (int i = 0; i < 25 && (!Session.LoggedIn || !SmallFinds.TotalLoaded); i++) yield return new WaitForSeconds(1f);
            TestMode.SetAdmin(true); TestMode.On = true;
            // The log then reports whether a submarine is available and whether the progress URL
            // from Net.TelroRix carries gstest=1.
            TestMode.CraftFinds = 600;
            yield return new WaitForSeconds(1f);
            Log(string.Format("testläge {0}, ubåt {1}, gstest i url {2}", TestMode.On, Craft.Instance?.HasSub,
                Net.TelroRix("heritage-hunter-game/progress.php").Contains("gstest=1")));
            // Settings are toggled open for a shot and shut again before the test-mode menu opens,
            // so each picture shows one panel.
            SettingsPanel.Instance?.Toggle();
            yield return new WaitForSeconds(1f);
            yield return Shot("x_settings");
            SettingsPanel.Instance?.Toggle();
            TestMode.Instance?.Open();
            yield return new WaitForSeconds(1.2f);
            yield return Shot("x_menu");
            TestMode.On = false;
            // The check after test mode is turned off looks for 'gstest' without '=1', so any
            // leftover gstest parameter shows as true.
            Log(string.Format("av: testläge {0}, ubåt {1}, gstest i url {2}", TestMode.On, Craft.Instance?.HasSub,
                Net.TelroRix("heritage-hunter-game/progress.php").Contains("gstest")));
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhmission") >= 0)
        {
            // Waits up to 25 s for progress, and for find totals only when logged in, before the
            // next goal is logged and the mission card opened.
            for (int i = 0; i < 25 && (!Progress.Loaded || (Session.LoggedIn && !SmallFinds.TotalLoaded)); i++) yield return new WaitForSeconds(1f);
            Log($"nästa mål: {MissionCard.NextGoal()} (småfynd {SmallFinds.Total}, poäng {Progress.Score})");
            MissionCard.Instance?.Open();
            yield return new WaitForSeconds(1.5f);
            yield return Shot("m_card");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhsub") >= 0)
        {
            // Submarine scenario. It forces the find total to 600 before test mode, then polls
            // once a second, for up to 90 s, for any wreck near the player.
            SmallFinds.Total = 600;
            if (Session.LoggedIn) yield return NativeLogin.CheckToken();
            TestMode.On = true;
            Log($"testläge {TestMode.On}");
            var p = Boot.Player; var cc = p.GetComponent<CharacterController>();
            Vector3 found = default; string what = null;
            for (int tries = 0; tries < 90 && (Wrecks.Instance == null || !Wrecks.Instance.Nearest(p.transform.position, out found, out what)); tries++) yield return new WaitForSeconds(1f);
            // When NearestWet also returns a wreck, that one replaces the plain nearest wreck.
            // With no wreck at all, the run logs it and quits.
            if (what != null && Wrecks.Instance.NearestWet(p.transform.position, out Vector3 wet, out string wetWhat)) { found = wet; what = wetWhat; }
            if (what == null) { Log("inga vrak"); Application.Quit(); yield break; }
            // A second wait of up to 25 s for server totals applies only when logged in.
            for (int i = 0; i < 25 && (Session.LoggedIn && !SmallFinds.TotalLoaded); i++) yield return new WaitForSeconds(1f);
            TestMode.CraftFinds = 600;
            // The logged distance is the full 3D distance from the player to the wreck, before the
            // teleport.
            Log($"vrak: {Wrecks.Instance.Count}, närmast '{what}' {(found - p.transform.position).magnitude:0} m");
            cc.enabled = false;
            p.transform.position = new Vector3(found.x, p.transform.position.y, found.z);
            cc.enabled = true;
            yield return new WaitForSeconds(6f);
            // Ställ spelaren i vattnet en bit från vraket.
            Vector3 spot = found + new Vector3(-45f, 0f, -40f);
            // Searches a 55 m ring around the wreck, at 24 headings 15 degrees apart, for a point
            // over water and stops at the first one. Without one, the fixed offset (-45, 0, -40)
            // is kept, about 60 m from the wreck.
            for (int k = 0; k < 24; k++)
            {
                Vector3 cand = found + Quaternion.Euler(0, k * 15f, 0) * Vector3.forward * 55f;
                if (Physics.Raycast(cand + Vector3.up * 5f, Vector3.down, 10f, 1 << 27, QueryTriggerInteraction.Ignore)) { spot = cand; break; }
            }
            cc.enabled = false;
            p.transform.position = new Vector3(spot.x, p.transform.position.y, spot.z);
            cc.enabled = true;
            // The camera is set to a fixed yaw 45, distance 16 and pitch 22 for the surface shot.
            Boot.Cam.Yaw = 45; Boot.Cam.Distance = 16; Boot.Cam.Pitch = 22;
            yield return new WaitForSeconds(4f);
            Log(string.Format("i vattnet {0}, {1}", Craft.Instance?.InWater, Craft.Instance?.DebugInfo));
            yield return Shot("s_surface");
            // TestDive(true) starts a dive; the shot 2.5 s later goes with a log line showing
            // whether Craft.Diving became true.
            Craft.Instance?.TestDive(true);
            yield return new WaitForSeconds(2.5f);
            Log($"dyker {Craft.Diving}");
            yield return Shot("s_dive");
            float t0 = Time.time;
            bool gotBoard = false;
            // Steers toward the wreck for up to 40 s of game time, or until Wrecks reports the
            // wreck nearest the found point as discovered.
            while (Time.time - t0 < 40f && !Wrecks.Instance.IsFound(Wrecks.Instance.NearestId(found)))
            {
                // The direction is flattened to the ground, so only the horizontal distance counts
                // for the 25 m checks.
                Vector3 tgtPos = found - p.transform.position; tgtPos.y = 0;
                // The first time the player is within 25 m horizontally, input stops and one shot
                // is taken facing the wreck; gotBoard keeps it from repeating.
                if (tgtPos.magnitude < 25f && !gotBoard)
                {
                    gotBoard = true;
                    p.ScriptedInput = Vector2.zero;
                    Boot.Cam.Yaw = Quaternion.LookRotation(tgtPos).eulerAngles.y;
                    yield return Shot("s_wreck");
                }
                Boot.Cam.Yaw = Quaternion.LookRotation(tgtPos).eulerAngles.y;
                p.ScriptedInput = new Vector2(0, 1);
                // Within 25 m the player is also pulled straight toward the wreck by up to 20 m
                // per frame. At 22 m the first step moves 20 m and the next the remaining 2 m.
                if (tgtPos.magnitude < 25f) { cc.enabled = false; p.transform.position += tgtPos.normalized * Mathf.Min(tgtPos.magnitude, 20f); cc.enabled = true; }
                yield return null;
            }
            p.ScriptedInput = Vector2.zero;
            yield return new WaitForSeconds(1.2f);
            Log($"vrak upptäckt: {Wrecks.Instance.IsFound(Wrecks.Instance.NearestId(found))}, dyker {Craft.Diving}");
            yield return Shot("s_found");
            // The dive ends and a surfacing shot is taken; test mode is switched off before
            // quitting.
            Craft.Instance?.TestDive(false);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("s_up");
            TestMode.On = false;
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhroad") >= 0)
        {
            // Vägarbete och färja i två epoker, sedan en färjetur.
            for (int i = 0; i < 90 && (RoadInfo.Instance == null || !RoadInfo.Instance.NearestWork(Boot.Player.transform.position, out _, out _)); i++)
                yield return new WaitForSeconds(1f);
            // Road scenario, entered after up to 90 s waiting for any road work nearby. Each era
            // in the list forces the era, waits 4 s, then handles the nearest road work and the
            // nearest ferry.
            var cc = Boot.Player.GetComponent<CharacterController>();
            foreach (int era in new[] { 1900, 2026 })
            {
                AmbientLife.ForceEra = era;
                yield return new WaitForSeconds(4f);
                // The road-work part runs only if RoadInfo still reports work near the player
                // after the era switch.
                if (RoadInfo.Instance != null && RoadInfo.Instance.NearestWork(Boot.Player.transform.position, out Vector3 work, out string workWhat))
                {
                    Log($"vägarbete ({era}): {workWhat}");
                    cc.enabled = false;
                    // The player stands 8 m off the work site on both x and z, at its current
                    // height, with a fixed camera.
                    Boot.Player.transform.position = new Vector3(work.x, Boot.Player.transform.position.y, work.z) + new Vector3(8, 0, 8);
                    cc.enabled = true;
                    Boot.Cam.Yaw = 225; Boot.Cam.Distance = 14; Boot.Cam.Pitch = 20;
                    yield return new WaitForSeconds(3f);
                    yield return Shot("r_work_" + era);
                    // Gå mot bygget, med input räknad från kameran som i spelet.
                    float tWalk = Time.time;
                    // Walks into the site for 2.5 s, the way a player would. The flattened
                    // direction to the site is projected onto the camera's flattened right and
                    // forward axes to make stick input. A site straight ahead of the camera gives
                    // (0, 1); one to its right gives (1, 0).
                    while (Time.time - tWalk < 2.5f)
                    {
                        // dirT is recomputed every frame, so the input keeps pointing at the site
                        // as the player moves.
                        Vector3 dirT = work - Boot.Player.transform.position; dirT.y = 0;
                        var camF = Camera.main.transform.forward; camF.y = 0; camF.Normalize();
                        // Up crossed with forward points to the camera's right: for forward (0, 0,
                        // 1) it gives (1, 0, 0).
                        Vector3 camR = Vector3.Cross(Vector3.up, camF);
                        Boot.Player.ScriptedInput = new Vector2(Vector3.Dot(dirT.normalized, camR), Vector3.Dot(dirT.normalized, camF));
                        // This shot fires only if some frame's elapsed time falls inside the 1.2
                        // to 1.25 s window, so with frames longer than 50 ms it can be missed.
                        // While Shot runs, the last input stays in effect.
                        if (Time.time - tWalk > 1.2f && Time.time - tWalk < 1.25f) yield return Shot("r_stumble_" + era);
                        yield return null;
                    }
                    Boot.Player.ScriptedInput = Vector2.zero;
                    // The logged distance shows how close the walk got to the site.
                    Vector3 dStep = Boot.Player.transform.position - work; dStep.y = 0;
                    Log($"efter vägbygget ({era}): {dStep.magnitude:0.0} m från det");
                }
                // Waits up to 20 s for a ferry.
                for (int i = 0; i < 20 && (RoadInfo.Instance == null || !RoadInfo.Instance.NearestFerry(Boot.Player.transform.position, out _, out _)); i++) yield return new WaitForSeconds(1f);
                if (RoadInfo.Instance != null && RoadInfo.Instance.NearestFerry(Boot.Player.transform.position, out Vector3 fpos, out string fwhat))
                {
                    Log($"färja ({era}): {fwhat} {Vector3.Distance(fpos, Boot.Player.transform.position):0} m");
                    cc.enabled = false;
                    // The player stands 60 m off the ferry on both x and z, about 85 m diagonally,
                    // with the camera at distance 60.
                    Boot.Player.transform.position = new Vector3(fpos.x + 60, Boot.Player.transform.position.y, fpos.z + 60);
                    cc.enabled = true;
                    Boot.Cam.Yaw = 225; Boot.Cam.Distance = 60; Boot.Cam.Pitch = 18;
                    yield return new WaitForSeconds(3f);
                    yield return Shot("r_ferry_" + era);
                }
                else Log("ingen färja i närheten");
            }
            // Boarding is tried once, after both eras, from wherever the last step left the
            // player.
            if (RoadInfo.Instance != null && RoadInfo.Instance.TestBoard(Boot.Player.transform.position, out string who))
            {
                Log($"ombord: {who}");
                Boot.Cam.Distance = 30; Boot.Cam.Pitch = 22;
                yield return new WaitForSeconds(6f);
                Log($"åker: {RoadInfo.Instance.Riding}");
                yield return Shot("r_ride");
                // While RoadInfo reports Riding, the loop polls once a second for up to 260 s,
                // then waits 2 s for the arrival shot.
                for (int i = 0; i < 260 && RoadInfo.Instance.Riding; i++) yield return new WaitForSeconds(1f);
                yield return new WaitForSeconds(2f);
                Log($"i land: {!RoadInfo.Instance.Riding}");
                yield return Shot("r_arrived");
            }
            else Log("ingen färja att ta");
            AmbientLife.ForceEra = 0;
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhcoach") >= 0)
        {
            // Coach scenario: fixed waits, a Warp 7 m along the player's facing, then a 70 degree
            // camera turn, with a shot after each.
            yield return new WaitForSeconds(12f);
            yield return Shot("c1_walk");
            Boot.Player.GetComponent<PlayerController>().Warp(Boot.Player.transform.position + Boot.Player.transform.forward * 7f);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("c2_turn");
            Boot.Cam.Yaw += 70;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("c3_zoom");
            Log("klart coach");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhunder") >= 0)
        {
            // Nedgång till underjorden vid närmaste portal, lampan och uppgången.
            for (int i = 0; i < 120 && (SmallFinds.Instance == null || SmallFinds.Instance.Portals.Count == 0); i++)
                yield return new WaitForSeconds(1f);
            // Underworld scenario. It waits up to 120 s for portals; if none appear, it still goes
            // down, just without the portal and offer shots. The log prints -1 when SmallFinds is
            // missing.
            var ports = SmallFinds.Instance != null ? SmallFinds.Instance.Portals : null;
            Log($"nedgångar: {ports?.Count ?? -1}");
            var pUw = Boot.Player.GetComponent<PlayerController>();
            if (ports != null && ports.Count > 0)
            {
                // Linear search for the portal nearest the player by squared distance, starting
                // from the first entry.
                SmallFinds.Portal near = ports[0];
                foreach (var cand in ports)
                    if ((cand.Pos - Boot.Player.transform.position).sqrMagnitude < (near.Pos - Boot.Player.transform.position).sqrMagnitude)
                        near = cand;
                // Warp places the player 2 m to -z of the portal.
                pUw.Warp(near.Pos + Vector3.back * 2);
                Boot.Cam.Distance = 9; Boot.Cam.Pitch = 22;
                yield return new WaitForSeconds(2f);
                Log($"vid nedgång: {near.Kind} {near.Id} gammal {near.Old}");
                yield return Shot("u0_portal");
                Log($"knappar: ner {Underworld.Instance.DownShown}, offra {Underworld.Instance.OfferShown}");
                // The offer step runs only when its button is shown.
                if (Underworld.Instance.OfferShown)
                {
                    Underworld.Instance.TestOffer();
                    yield return new WaitForSeconds(3f);
                    yield return Shot("u0b_offer");
                }
            }
            // Daylight is printed as '-' when no WorldWeather instance exists.
            Log("dagsljus: alltid " + WorldWeather.AlwaysDaylight
                + ", ljus " + (WorldWeather.Instance != null ? WorldWeather.Instance.Daylight.ToString("0.00") : "-")
                + ", lampa upplåst " + Flashlight.HasLamp + " (" + Flashlight.Name + ")");
            // TestDown(true) enters the underworld. After 3 s the log records Active, Deep, the
            // awake count and the content log.
            Underworld.Instance.TestDown(true);
            yield return new WaitForSeconds(3f);
            Log($"underjorden: {Underworld.Active}");
            Log($"djupet: {Underworld.Deep}, vakna väsen {Underworld.Instance.AwakeCount}");
            Log($"innehåll: {Underworld.Instance.ContentLog}");
            // The lamp shot needs a Flashlight instance; Toggle switches it, and the log then
            // records On and Dark.
            if (Flashlight.Instance != null)
            {
                Flashlight.Instance.Toggle();
                yield return new WaitForSeconds(1.5f);
                Log($"lampan tänd: {Flashlight.On}, mörkt {Flashlight.Dark}");
                Boot.Cam.Distance = 10; Boot.Cam.Pitch = 18;
                yield return Shot("u1d_lamp");
            }
            // After 12 s the nearest wreck is looked up. If there is one, the player is warped to
            // height 0.2, 20 m to -z of it, and given 4 s.
            yield return new WaitForSeconds(12f);
            Log($"vrak hämtade: {(Wrecks.Instance != null ? Wrecks.Instance.Count : -1)}");
            if (Wrecks.Instance != null && Wrecks.Instance.NearestWet(Boot.Player.transform.position, out Vector3 wet, out string wetWhat))
            {
                Log($"närmaste vrak: {wetWhat} {Mathf.RoundToInt((wet - Boot.Player.transform.position).magnitude)} m");
                // The warp uses a fixed y of 0.2 instead of the wreck's height.
                Boot.Player.GetComponent<PlayerController>().Warp(new Vector3(wet.x, 0.2f, wet.z) + Vector3.back * 20f);
                yield return new WaitForSeconds(4f);
            }
            Log($"vrak där nere: {Underworld.Instance.WreckCount}");
            Boot.Cam.Distance = 30; Boot.Cam.Pitch = 45;
            yield return new WaitForSeconds(1f);
            yield return Shot("u1c_content");
            // Two shots are taken only in the deep variant: one close after 4 s and one after 12 s
            // more.
            if (Underworld.Deep)
            {
                Boot.Cam.Distance = 12; Boot.Cam.Pitch = 14;
                yield return new WaitForSeconds(4f);
                yield return Shot("u1a_deep");
                yield return new WaitForSeconds(12f);
                yield return Shot("u1b_deep_near");
            }
            // A low and then a steeper camera pitch give two views. TestUp then leaves the
            // underworld, and the log checks that Underworld.Active went false.
            Boot.Cam.Distance = 14; Boot.Cam.Pitch = 8;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("u1_mirror");
            Boot.Cam.Pitch = 35;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("u2_floor");
            Underworld.Instance.TestUp();
            yield return new WaitForSeconds(3f);
            Log($"uppe: {!Underworld.Active}");
            yield return Shot("u3_up");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhwisps") >= 0)
        {
            // Wisps: waits up to 120 s for at least one.
            for (int i = 0; i < 120 && (Wisps.Instance == null || Wisps.Instance.Count == 0); i++)
                yield return new WaitForSeconds(1f);
            Log($"lyktgubbar: {(Wisps.Instance != null ? Wisps.Instance.Count : -1)}");
            if (Wisps.Instance != null && Wisps.Instance.Nearest(Boot.Player.transform.position, out Vector3 wp))
            {
                var cc7 = Boot.Player.GetComponent<CharacterController>();
                Vector3 away = Boot.Player.transform.position - wp; away.y = 0;
                // The player stands 18 m from the nearest wisp on the side it came from, facing
                // it. When player and wisp are within 1 m horizontally, -z is used as the away
                // direction so normalizing has a non-zero vector.
                away = away.sqrMagnitude > 1f ? away.normalized : Vector3.back;
                cc7.enabled = false;
                Boot.Player.transform.position = new Vector3(wp.x, Boot.Player.transform.position.y, wp.z) + away * 18;
                cc7.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(-away).eulerAngles.y;
                Boot.Cam.Distance = 12; Boot.Cam.Pitch = 12;
                yield return new WaitForSeconds(3f);
                yield return Shot("w0_near");
                // A second jump to 1 m from the wisp is followed by a shot 0.6 s later.
                cc7.enabled = false;
                Boot.Player.transform.position = new Vector3(wp.x, Boot.Player.transform.position.y, wp.z) + away * 1f;
                cc7.enabled = true;
                yield return new WaitForSeconds(0.6f);
                yield return Shot("w1_misled");
            }
            yield return new WaitForSeconds(2f);
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhambient") >= 0)
        {
            // Waits up to 30 s for the ambient status to start with 'folk 1' or 'folk 2', then 6
            // s. It then waits up to 40 s for at least 20 active finds, and 3 s more, before
            // logging the status.
            for (int i = 0; i < 30 && (AmbientLife.Instance == null || (!AmbientLife.Instance.Status.StartsWith("folk 1") && !AmbientLife.Instance.Status.StartsWith("folk 2"))); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(6f);
            for (int i = 0; i < 40 && (SmallFinds.Instance == null || SmallFinds.Instance.ActiveCount < 20); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(3f);
            Log("nu (efter fynden): " + AmbientLife.Instance?.Status);
            // Folklivet i tre epoker, med kameran bakom närmaste person.
            foreach (int era in new[] { 2026, 1925, 1760 })
            {
                // Each era in the list is forced in turn; the first gets 1 s to settle and the
                // others 9 s.
                AmbientLife.ForceEra = era;
                yield return new WaitForSeconds(era == 2026 ? 1f : 9f);
                Log(era + ": " + AmbientLife.Instance?.Status);
                if (AmbientLife.Instance != null && AmbientLife.Instance.NearestPerson(Boot.Player.transform.position, out Vector3 pp, out Vector3 pdir))
                {
                    var ccp = Boot.Player.GetComponent<CharacterController>();
                    ccp.enabled = false;
                    // When a nearest person exists, the player goes 9 m behind it along its
                    // direction, turned the same way, and the camera takes that heading.
                    Boot.Player.transform.position = new Vector3(pp.x, Boot.Player.transform.position.y, pp.z) - pdir * 9f;
                    Boot.Player.transform.rotation = Quaternion.LookRotation(pdir);
                    ccp.enabled = true;
                    Boot.Cam.Yaw = Quaternion.LookRotation(pdir).eulerAngles.y;
                    Boot.Cam.Distance = 14; Boot.Cam.Pitch = 14;
                    yield return new WaitForSeconds(1.5f);
                }
                yield return Shot("a_" + era);
            }
            // Diligence: waits up to 25 s for one, then stands 14 m along +x from it with a fixed
            // camera yaw of 270.
            for (int i = 0; i < 25 && (AmbientLife.Instance == null || !AmbientLife.Instance.DiligenceAt(out _, out _)); i++) yield return new WaitForSeconds(1f);
            if (AmbientLife.Instance != null && AmbientLife.Instance.DiligenceAt(out Vector3 dpos, out string dwhat))
            {
                Log($"diligens mot/från: {dwhat} {Vector3.Distance(dpos, Boot.Player.transform.position):0} m");
                var ccd = Boot.Player.GetComponent<CharacterController>();
                ccd.enabled = false;
                Boot.Player.transform.position = new Vector3(dpos.x, Boot.Player.transform.position.y, dpos.z) + Vector3.right * 14f;
                ccd.enabled = true;
                Boot.Cam.Yaw = 270; Boot.Cam.Distance = 16; Boot.Cam.Pitch = 14;
                yield return new WaitForSeconds(2f);
                yield return Shot("a_diligens");
            }
            else Log("ingen diligens (inget gästgiveri i kartan nära)");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhtraffic") >= 0)
        {
            // Waits up to 120 s until ships or transit exist. Planes are awaited only during the
            // first 40 iterations, after which a missing plane no longer holds the loop. For
            // example, with a ship present at 10 s and no plane, the loop ends when i reaches 40,
            // about 40 s in.
            for (int i = 0; i < 120 && (LiveTraffic.Instance == null || (LiveTraffic.Instance.ShipCount + LiveTraffic.Instance.TransitCount == 0 || (LiveTraffic.Instance.PlaneCount == 0 && i < 40))); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(3f);
            Log(string.Format("fartyg {0} kollektivtrafik {1} flyg {2}", LiveTraffic.Instance?.ShipCount, LiveTraffic.Instance?.TransitCount, LiveTraffic.Instance?.PlaneCount));
            // Flyget: närmaste luftfarkost i två epoker.
            int[] planeEras = { 2026, 1850 };
            for (int pe = 0; pe < planeEras.Length; pe++)
            {
                int era = planeEras[pe];
                AmbientLife.ForceEra = era;
                // Plane views for two eras. A missing plane ends the plane views through break.
                if (LiveTraffic.Instance == null || !LiveTraffic.Instance.NearestPlane(Boot.Player.transform.position, out Vector3 ppos, out string plane)) break;
                Vector3 awayP = ppos - Boot.Player.transform.position; awayP.y = 0;
                // The camera turns toward the plane at distance 60 and pitch 2 without moving the
                // player.
                Boot.Cam.Yaw = Quaternion.LookRotation(awayP).eulerAngles.y;
                Boot.Cam.Distance = 60; Boot.Cam.Pitch = 2;
                yield return new WaitForSeconds(4.5f);
                Log($"luftfarkost {era}: {plane} {awayP.magnitude:0} m bort, i bild {LiveTraffic.Instance.VisiblePlanes}");
                yield return Shot("tsky_" + era);
            }
            AmbientLife.ForceEra = 0;
            var ctc = Boot.Player.GetComponent<CharacterController>();
            // Two passes: pass 0 handles the nearest bus, train or boat, and pass 1 the nearest
            // ship. A pass with nothing found is skipped.
            for (int pass = 0; pass < 2 && LiveTraffic.Instance != null; pass++)
            {
                Vector3 tpos; string trWhat;
                if (!(pass == 0 ? LiveTraffic.Instance.NearestTransit(Boot.Player.transform.position, out tpos, out trWhat)
                                : LiveTraffic.Instance.NearestShip(Boot.Player.transform.position, out tpos, out trWhat))) continue;
                Log($"{(pass == 0 ? "närmaste buss/tåg/båt: " : "närmaste fartyg: ")}{trWhat} {Vector3.Distance(Boot.Player.transform.position, tpos):0} m");
                Vector3 awayq = Boot.Player.transform.position - tpos; awayq.y = 0;
                // The default viewpoint is on the player's side of the vehicle, or -z when the two
                // are within 1 m. Pass 0 then replaces it with the negated TransitDirection at
                // tpos.
                awayq = awayq.sqrMagnitude > 1f ? awayq.normalized : Vector3.back;
                if (pass == 0) awayq = -LiveTraffic.Instance.TransitDirection(tpos); // se fordonet från sidan i körriktningen
                // The player stands 30 m from a transit vehicle and 70 m from a ship, facing it,
                // with camera distance 22 or 45. Two shots are taken 6 s apart.
                float standoff = pass == 0 ? 30f : 70f;
                ctc.enabled = false;
                // The player keeps its own height, so only the horizontal position follows the
                // vehicle.
                Boot.Player.transform.position = new Vector3(tpos.x, Boot.Player.transform.position.y, tpos.z) + awayq * standoff;
                Boot.Player.transform.rotation = Quaternion.LookRotation(-awayq);
                ctc.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(-awayq).eulerAngles.y;
                Boot.Cam.Distance = pass == 0 ? 22 : 45; Boot.Cam.Pitch = 16;
                yield return new WaitForSeconds(3f);
                yield return Shot("t" + pass + "a");
                yield return new WaitForSeconds(6f);
                yield return Shot("t" + pass + "b");
                // Ships alone get two extra shots in two forced eras, and ForceEra is reset to 0
                // after the passes.
                if (pass == 1)
                {
                    foreach (int era in new[] { 1860, 1920 })
                    {
                        AmbientLife.ForceEra = era;
                        yield return new WaitForSeconds(2f);
                        yield return Shot("t1_" + era);
                    }
                }
            }
            AmbientLife.ForceEra = 0;
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhfinds") >= 0)
        {
            // Finds: waits up to 120 s for any visible find, then repeats three times. Each round
            // looks up the nearest find, stands 16 m from it facing it and shoots, then jumps to 3
            // m and shoots three times in a row.
            for (int i = 0; i < 120 && (SmallFinds.Instance == null || SmallFinds.Instance.ActiveCount == 0); i++) yield return new WaitForSeconds(1f);
            Log($"småfynd synliga: {(SmallFinds.Instance != null ? SmallFinds.Instance.ActiveCount : -1)}");
            var cc = Boot.Player.GetComponent<CharacterController>();
            for (int n = 0; n < 3; n++)
            {
                // A missing SmallFinds or no nearest find ends the rounds early.
                if (SmallFinds.Instance == null || !SmallFinds.Instance.Nearest(Boot.Player.transform.position, out Vector3 fp, out string kind)) { Log("inget fynd"); break; }
                Log($"fynd {n}: {kind} {Vector3.Distance(Boot.Player.transform.position, fp):0} m bort");
                Vector3 toF = Boot.Player.transform.position - fp; toF.y = 0;
                // Within 1 m horizontally, -z is used as the direction so the normalize below has
                // a non-zero vector.
                if (toF.sqrMagnitude < 1) toF = Vector3.back;
                toF = toF.normalized;
                cc.enabled = false;
                Boot.Player.transform.position = new Vector3(fp.x, Boot.Player.transform.position.y, fp.z) + toF * 16;
                Boot.Player.transform.rotation = Quaternion.LookRotation(-toF);
                cc.enabled = true;
                Boot.Cam.Distance = 14; Boot.Cam.Pitch = 24;
                yield return new WaitForSeconds(2.5f);
                yield return Shot("f" + n + "a_coin");
                // Gå fram till fyndet och ta upp det.
                cc.enabled = false;
                // After only 0.15 s at 3 m, the three back-to-back shots follow. Each Shot waits
                // half a second after capturing, so the pictures are about 0.5 s apart.
                Boot.Player.transform.position = new Vector3(fp.x, Boot.Player.transform.position.y, fp.z) + toF * 3f;
                cc.enabled = true;
                yield return new WaitForSeconds(0.15f);
                yield return Shot("f" + n + "b_tap");
                yield return Shot("f" + n + "c_fly");
                yield return Shot("f" + n + "d_pack");
                yield return new WaitForSeconds(2f);
            }
            // After the three rounds, 8 s pass before the score is logged.
            yield return new WaitForSeconds(8f);
            Log($"poäng efter: {Progress.Score}");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhzoom") >= 0)
        {
            // Calls Zoom(1.25) once per frame for 30 frames, then once more after the shot. The
            // log records the camera distance and whether the big map is open at each stage.
            for (int i = 0; i < 30; i++) { Boot.Cam.Zoom(1.25f); yield return null; }
            yield return new WaitForSeconds(1.5f);
            Log($"zoom: distance {Boot.Cam.Distance:0} bigmap {Boot.Map != null && Boot.Map.IsBig}");
            yield return Shot("z1_zoom_max");
            Boot.Cam.Zoom(1.25f);
            yield return new WaitForSeconds(1.5f);
            Log($"zoom past max: bigmap {Boot.Map != null && Boot.Map.IsBig}");
            yield return Shot("z2_zoom_map");
            yield break;
        }
        // These three scenarios run as nested coroutines, and the run quits once they finish.
        if (System.Array.IndexOf(Args(), "-hhvehicles") >= 0) { yield return VehiclesTour(); Application.Quit(); yield break; }
        if (System.Array.IndexOf(Args(), "-hhchars") >= 0) { yield return CharsTour(); Application.Quit(); yield break; }
        if (System.Array.IndexOf(Args(), "-hhdesign") >= 0) { yield return DesignTour(); Application.Quit(); yield break; }
        if (System.Array.IndexOf(Args(), "-hhlayout") >= 0)
        {
            // Layout: a help panel shot if a HelpPanel exists in the scene, then a quiz with a
            // fixed question, three answers and QuizTimer(18, 20) before its shot.
            yield return new WaitForSeconds(4f);
            var help = UnityEngine.Object.FindFirstObjectByType<HelpPanel>();
            // The help panel is hidden again before the quiz opens.
            if (help != null) { help.Show(true); yield return new WaitForSeconds(1.5f); yield return Shot("l_help"); help.Show(false); }
            Boot.Hud.ShowQuiz("Societetsbron\n”Som namnet antyder kom den ursprungliga bron till under Norrtäljes badortsepok, närmare bestämt ____.” Vilket årtal står det i texten?",
                new[] { "1885", "1865", "1895" });
            Boot.Hud.QuizTimer(18f, 20f);
            yield return new WaitForSeconds(1.5f);
            yield return Shot("l_quiz");
            Log("klart");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhui") >= 0)
        {
            // UI scenario: main view, settings and feedback shots, each panel closed after its
            // shot.
            yield return new WaitForSeconds(2f);
            yield return Shot("u_main");
            SettingsPanel.Instance?.Toggle();
            yield return new WaitForSeconds(1f);
            yield return Shot("u_settings");
            SettingsPanel.Instance?.Toggle();
            DebugReport.Instance?.Open();
            yield return new WaitForSeconds(1.5f);
            yield return Shot("u_feedback");
            DebugReport.Instance?.Close();
            // After RefreshBadges(true), the album is opened, left for 4.5 s, then toggled closed
            // and open again before its shot. The log counts badge categories and earned badges.
            yield return AccountExtras.RefreshBadges(true);
            AlbumPanel.Instance?.Toggle();
            yield return new WaitForSeconds(4.5f);
            AlbumPanel.Instance?.Toggle();
            AlbumPanel.Instance?.Toggle();
            yield return new WaitForSeconds(1.5f);
            yield return Shot("u_album");
            Log($"märken: {AccountExtras.Categories.Count} kategorier, {AccountExtras.Earned.Count} promenad");
            Log("klart ui");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhladder") >= 0)
        {
            // Ställ spelaren vid närmaste vägg och klättra upp på taket och ner igen.
            TestMode.SetAdmin(true); TestMode.On = true; TestMode.CraftFinds = 30;
            // Ladder scenario, run with admin, test mode and CraftFinds 30.
            var p = Boot.Player;
            var cc = p.GetComponent<CharacterController>();
            yield return new WaitForSeconds(2f);
            Vector3 wallPt = default, wallN = default;
            float wallD = 99f;
            // Casts 24 horizontal rays, 15 degrees apart, from 1.2 m above the player's position
            // out to 30 m against layer mask 1 << 26. It keeps the closest hit whose normal is
            // nearly horizontal (|y| under 0.3), which rules out floors and roofs. If none
            // qualifies, the log shows 99.0 and the point and normal stay zero, so the player is
            // moved to x 0, z 0.
            for (int a = 0; a < 24; a++)
            {
                Vector3 dir = Quaternion.Euler(0, a * 15f, 0) * Vector3.forward;
                if (Physics.Raycast(p.transform.position + Vector3.up * 1.2f, dir, out RaycastHit hit, 30f, 1 << 26, QueryTriggerInteraction.Ignore)
                    && hit.distance < wallD && Mathf.Abs(hit.normal.y) < 0.3f)
                {
                    wallD = hit.distance; wallPt = hit.point; wallN = hit.normal;
                }
            }
            Log($"vägg {wallD:0.0} m bort");
            // The normal is flattened so the stand point and facing ignore any tilt of the wall.
            Vector3 flatN = new Vector3(wallN.x, 0, wallN.z);
            // The stand point is 0.9 m out from the wall, at the player's current height.
            Vector3 stand = wallPt + flatN.normalized * 0.9f;
            stand.y = p.transform.position.y;
            cc.enabled = false;
            p.transform.position = stand;
            // The player faces into the wall, and the camera sits 150 degrees round from that
            // facing.
            p.transform.rotation = Quaternion.LookRotation(-flatN);
            cc.enabled = true;
            Boot.Cam.Yaw = p.transform.eulerAngles.y + 150f;
            Boot.Cam.Distance = 14; Boot.Cam.Pitch = 25;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("l_wall");
            // TestUp returns whether climbing began; the result is only logged.
            bool climbing = Ladder.Instance.TestUp();
            Log($"klättrar upp: {climbing}");
            yield return new WaitForSeconds(1.2f);
            yield return Shot("l_climb");
            // Each climb is polled every 0.5 s, for up to 15 s, while Ladder.Climbing holds.
            for (int i = 0; i < 30 && Ladder.Climbing; i++) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            Log($"på taket: höjd {p.transform.position.y:0.0} m");
            yield return Shot("l_roof");
            Ladder.Instance.TestDown();
            yield return new WaitForSeconds(0.5f);
            for (int i = 0; i < 30 && Ladder.Climbing; i++) yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(1f);
            Log($"nere: höjd {p.transform.position.y:0.0} m");
            yield return Shot("l_down");
            TestMode.On = false;
            Log("klart ladder");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhofficial") >= 0)
        {
            // En officiell lapp framför spelaren, öppnad i rummet.
            var p = Boot.Player;
            // Official note: a note with id 990010 spawned 3 m ahead, marked Official with Lit 24,
            // then opened in the room with a fixed sender and text.
            Vector3 at = p.transform.position + p.transform.forward * 3f;
            NoteTag tag = PlaceNotes.Instance.SpawnTest(990010, at, false, false);
            tag.Official = true;
            tag.Lit = 24;
            yield return new WaitForSeconds(1.5f);
            ObjectScene.Instance.OpenNoteTestOfficial(tag, "Stockholms stadsmuseum",
                "Välkommen till Gamla stan! Här låg stadens första torg redan på 1200-talet.");
            yield return new WaitForSeconds(3f);
            yield return Shot("o_note");
            Log("klart official");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhcapsule") >= 0)
        {
            // Två förseglade tidskapslar bredvid spelaren, den egna och en anonym.
            var p = Boot.Player;
            // Capsules are placed from the camera's flattened forward, not the player's. side is
            // up crossed with forward, which points right.
            Vector3 camF = Camera.main.transform.forward; camF.y = 0; camF.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, camF);
            Vector3 at = p.transform.position - camF * 1.2f + side * 1.4f;
            // The first capsule sits 1.2 m back toward the camera and 1.4 m to the right. The
            // second is 2.8 m left of it, so 1.4 m to the left.
            NoteTag mine = PlaceNotes.Instance.SpawnTest(990001, at, false, false);
            mine.OpenDate = "2027-06-01";
            mine.Sealed = true;
            NoteTag other = PlaceNotes.Instance.SpawnTest(990002, at - side * 2.8f, true, false);
            other.OpenDate = "2030-01-01";
            other.Sealed = true;
            yield return new WaitForSeconds(2f);
            yield return Shot("c_chest");
            // TestCapsule and ShowSealed drive the leave and sealed screens, one shot each.
            PlaceNotes.Instance.TestCapsule();
            yield return new WaitForSeconds(1f);
            yield return Shot("c_leave");
            PlaceNotes.Instance.ShowSealed(990001, "2027-06-01", "2026-11-20", "Jensa", false);
            yield return new WaitForSeconds(1f);
            yield return Shot("c_sealed");
            Log("klart capsule");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhnote") >= 0)
        {
            // Tre lappar framför spelaren: en signerad, en anonym och en gillad.
            var pt = Boot.Player.transform;
            // Three notes at fixed offsets from the player's forward and right axes, each with
            // different flag pairs. Only the first one is opened, twice, with different texts and
            // flags; the second time the note menu is toggled.
            Vector3 at = pt.position + pt.forward * 3.5f + pt.right * 0.8f;
            NoteTag tag = PlaceNotes.Instance.SpawnTest(900001, at, false, false);
            PlaceNotes.Instance.SpawnTest(900002, pt.position + pt.forward * 7f - pt.right * 2.5f, true, true);
            PlaceNotes.Instance.SpawnTest(900003, pt.position + pt.forward * 6f + pt.right * 3.5f, false, true);
            yield return new WaitForSeconds(2f);
            Log("lapp: kistan " + tag.transform.position + " spelaren " + pt.position);
            yield return Shot("n1_chest");
            ObjectScene.Instance.OpenNoteTest(tag, "Anna",
                "Här kysste jag Bertil första gången, sommaren 1987. Vi satt på trappan tills gatlyktorna tändes 🌙❤\uFE0F", false, 0);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("n2_room");
            ObjectScene.Instance.Close();
            yield return new WaitForSeconds(1.5f);
            ObjectScene.Instance.OpenNoteTest(tag, "Fenmetor",
                "Min farfar hade sin verkstad i källaren här. Det luktade alltid fernissa.", true, 3);
            yield return new WaitForSeconds(2.5f);
            ObjectScene.Instance.ToggleNoteMenu();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("n3_mine");
            // The room is closed and given 1.5 s before ShowLeave, so each shot shows one screen.
            ObjectScene.Instance.Close();
            yield return new WaitForSeconds(1.5f);
            PlaceNotes.Instance.ShowLeave(true);
            yield return new WaitForSeconds(1f);
            yield return Shot("n4_leave");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhguide") >= 0)
        {
            // En egen rundvandring med upp till fyra stopp, minst 25 m från spelaren.
            var here = Boot.Player.transform.position;
            // Guide: collects every PlaceMarker and sorts them by squared distance from the start.
            var places = new System.Collections.Generic.List<PlaceMarker>(
                Object.FindObjectsByType<PlaceMarker>(FindObjectsSortMode.None));
            // The comparison sorts nearest first, so the four stops are the closest markers at 25
            // m or more.
            places.Sort((x, y) => (x.transform.position - here).sqrMagnitude
                                 .CompareTo((y.transform.position - here).sqrMagnitude));
            var stops = new System.Collections.Generic.List<(double, double, string)>();
            for (int i = 0; i < places.Count && stops.Count < 4; i++)
            {
                Vector3 wpos = places[i].transform.position;
                if ((wpos - here).magnitude < 25f) continue;
                // Each stop is converted to latitude and longitude through GameBootstrap.Frame and
                // stored with its place's StoryId, or null when the marker has no Place.
                var la = GameBootstrap.Frame.ToLatLon(wpos.x, wpos.z);
                stops.Add((la.Item1, la.Item2, places[i].Place?.StoryId));
            }
            // Närmaste guideportal, om någon finns.
            PlaceMarker portal = null;
            // Up to 25 attempts, one second apart, find the nearest marker of kind Guide; all
            // markers are rescanned each time.
            for (float t = 0; t < 25f && portal == null; t++)
            {
                foreach (var pm in Object.FindObjectsByType<PlaceMarker>(FindObjectsSortMode.None))
                    if (pm.Kind == PlaceKind.Guide
                        && (portal == null || (pm.transform.position - here).sqrMagnitude < (portal.transform.position - here).sqrMagnitude))
                        portal = pm;
                // The wait happens only while no portal is found, so a portal present at once
                // costs no time.
                if (portal == null) yield return new WaitForSeconds(1f);
            }
            if (portal != null)
            {
                Boot.Player.transform.position = portal.transform.position + portal.transform.forward * 9f;
                Boot.Cam.Distance = 14; Boot.Cam.Pitch = 16;
                yield return new WaitForSeconds(4f);
                Log($"portal: {portal.Place?.Name} {(portal.transform.position - here).magnitude:0} m bort");
                yield return Shot("g0_portal");
                Boot.Player.transform.position = portal.transform.position + portal.transform.forward * 40f;
                yield return new WaitForSeconds(1f);
            }
            else Log("portal: ingen guide i närheten");
            // Starts the guided walk with the collected stops and a fixed news item. The -hhprolog
            // and -hhmystery flags add optional steps below.
            GuidePass.TestStart("Testguide", stops);
            GuidePass.TestNews("Norrtälje", "1966", "Norrtälje 1966", "En rundvandring i Norrtälje år 1966");
            if (System.Array.IndexOf(Args(), "-hhprolog") >= 0)
            {
                // The player is moved 60 m along +x first. Any open room is closed before each of
                // up to 6 polls, 1.5 s apart, that wait for the prolog to open.
                if (ObjectScene.IsOpen) ObjectScene.Instance.Close();
                Boot.Player.transform.position += new Vector3(60, 0, 0);
                yield return new WaitForSeconds(1.5f);
                GuidePass.TestProlog();
                // The loop ends as soon as GuideProlog.IsOpen turns true.
                for (int i = 0; i < 6 && !GuideProlog.IsOpen; i++)
                {
                    if (ObjectScene.IsOpen) ObjectScene.Instance.Close();
                    yield return new WaitForSeconds(1.5f);
                }
                yield return new WaitForSeconds(2.5f);
                Log($"prolog open: {GuideProlog.IsOpen}");
                yield return Shot("p1_prolog");
                GuideProlog.Close();
                GuidePass.TestFinish();
                yield return new WaitForSeconds(2.5f);
                yield return Shot("p2_done");
            }
            yield return new WaitForSeconds(2f);
            Boot.Cam.Distance = 18; Boot.Cam.Pitch = 28;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("g1_guide_near");
            Boot.Cam.Distance = 90; Boot.Cam.Pitch = 60;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("g2_guide_high");
            ObjectScene.Instance?.Close();
            // Waits up to 40 s for the news box, closing any room that opens in the meantime.
            for (float w = 0; w < 40f && !Boot.Hud.NewsBoxVisible; w++)
            {
                if (ObjectScene.IsOpen) ObjectScene.Instance.Close();
                yield return new WaitForSeconds(1f);
            }
            Log($"news visible: {Boot.Hud.NewsBoxVisible}");
            yield return new WaitForSeconds(4f);
            yield return Shot("g2b_guide_news");
            Boot.Cam.Distance = 18; Boot.Cam.Pitch = 28;
            // Stop 2 (index 1) needs at least two stops.
            if (stops.Count > 1)
            {
                // Stop 2's latitude and longitude are converted back to local coordinates and
                // offset 4 m on x and z, and the log shows whether a room opened there.
                var loc = GameBootstrap.Frame.ToLocal(stops[1].Item1, stops[1].Item2);
                Boot.Player.transform.position = new Vector3((float)loc.Item1 + 4f, Boot.Player.transform.position.y, (float)loc.Item2 + 4f);
                yield return new WaitForSeconds(3f);
                Log($"guide stop 2: scene={ObjectScene.IsOpen}");
                yield return Shot("g3_guide_stop");
            }
            ObjectScene.Instance?.Close();
            yield return new WaitForSeconds(2.5f);
            // The mystery step needs -hhmystery in addition to -hhguide.
            if (System.Array.IndexOf(Args(), "-hhmystery") >= 0)
            {
                GuidePass.TestMystery();
                Boot.Cam.Distance = 90; Boot.Cam.Pitch = 60;
                yield return new WaitForSeconds(3f);
                yield return Shot("m1_mystery_high");
                Boot.Cam.Distance = 18; Boot.Cam.Pitch = 28;
                if (stops.Count > 0)
                {
                    // Opens the story of the first stop by its StoryId for the clue shot.
                    GameBootstrap.Instance.Places.OpenStory(stops[0].Item3);
                    yield return new WaitForSeconds(2.5f);
                    Log($"mystery room: {ObjectScene.IsOpen}");
                    yield return Shot("m2_mystery_clue");
                    ObjectScene.Instance?.Close();
                    yield return new WaitForSeconds(2f);
                }
            }
            Boot.Map.ToggleBig();
            yield return new WaitForSeconds(1.5f);
            yield return Shot("g4_guide_map");
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhbench") >= 0)
        {
            // Sitt på närmaste bänk och låt tankarna komma.
            for (int i = 0; i < 30 && !BenchSit.Sitting; i++) yield return new WaitForSeconds(1f);
            // Bench: the preceding loop waits up to 30 s in case sitting starts by itself. If it
            // does, three shots follow and the run quits.
            Boot.Cam.Distance = 9; Boot.Cam.Pitch = 22;
            Vector3 here = Boot.Player.transform.position;
            if (BenchSit.Sitting)
            {
                Log("sitter redan vid starten");
                yield return new WaitForSeconds(1f);
                yield return Shot("b1_sit");
                yield return new WaitForSeconds(6f);
                yield return Shot("b2_thought");
                yield return new WaitForSeconds(8f);
                yield return Shot("b3_thought2");
                Application.Quit();
                yield break;
            }
            else if (WorldDecor.NearestBench(here, 1500f, out Vector3 bpos, out float brot))
            {
                Log($"bänk {Vector3.Distance(here, bpos):0} m bort");
                var ccb = Boot.Player.GetComponent<CharacterController>();
                ccb.enabled = false;
                // The player is placed 0.6 m from the bench along the forward axis of its
                // rotation. After 3 s and 2 s more, the log shows whether sitting began.
                Boot.Player.transform.position = new Vector3(bpos.x, Boot.Player.transform.position.y, bpos.z)
                    + Quaternion.Euler(0, brot, 0) * Vector3.forward * 0.6f;
                ccb.enabled = true;
                yield return new WaitForSeconds(3f);
                Boot.Cam.Distance = 9; Boot.Cam.Pitch = 22;
                yield return new WaitForSeconds(2f);
                Log($"sitter: {BenchSit.Sitting}");
                yield return Shot("b1_sit");
                yield return new WaitForSeconds(4f);
                yield return Shot("b2_thought");
                yield return new WaitForSeconds(8f);
                yield return Shot("b3_thought2");
                yield return new WaitForSeconds(8f);
                yield return Shot("b4_daydream");
            }
            else Log("ingen bänk i närheten");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhfeat") >= 0)
        {
            // Upptäckt, erövring och nivåhöjning, sedan albumet och kartdimman.
            yield return new WaitForSeconds(20f);
            // Features scenario: a 20 s wait, then a shot at camera distance 14 and pitch 30.
            Boot.Cam.Distance = 14; Boot.Cam.Pitch = 30;
            yield return new WaitForSeconds(1f);
            yield return Shot("f1_start");
            PlaceManager pMg = Boot.Places;
            // The nearest marker is looked up only when the place manager exists.
            PlaceMarker marker = pMg != null ? pMg.NearestMarker(Boot.Player.transform.position, false) : null;
            if (marker != null)
            {
                // Discovery and claim are raised directly through GameEvents, each followed by a
                // short wait and a shot, so listeners react without the player reaching the place.
                // A floating label is added for the discovery.
                GameEvents.RaiseDiscovered(marker, 20);
                Celebrate.Instance?.FloatText(marker.transform.position + Vector3.up * 3.5f, S.Discovered, Color.white);
                yield return new WaitForSeconds(0.45f);
                yield return Shot("f2_discover");
                yield return new WaitForSeconds(2.5f);
                GameEvents.RaiseClaimed(marker, 100);
                yield return new WaitForSeconds(0.8f);
                yield return Shot("f3_claim");
                yield return new WaitForSeconds(3.5f);
            }
            GameEvents.RaiseLevelUp(3);
            yield return new WaitForSeconds(0.9f);
            yield return Shot("f4_level");
            yield return new WaitForSeconds(6f);
            AlbumPanel.Instance?.Toggle();
            yield return new WaitForSeconds(1f);
            yield return Shot("f5_album");
            AlbumPanel.Instance?.Toggle();
            // Walks forward for 8 s, then along x for 6 s, before the fog map shot.
            Boot.Player.ScriptedInput = new Vector2(0, 1);
            yield return new WaitForSeconds(8f);
            Boot.Player.ScriptedInput = new Vector2(1, 0);
            yield return new WaitForSeconds(6f);
            Boot.Player.ScriptedInput = Vector2.zero;
            // The map is made visible if hidden, enlarged and zoomed by 2.5.
            if (!Boot.Map.Visible) Boot.Map.SetVisible(true);
            Boot.Map.ToggleBig();
            Boot.Map.Zoom(2.5f);
            yield return new WaitForSeconds(2f);
            yield return Shot("f6_fog");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhhouses") >= 0)
        {
            // Huskollen: vänta på OSM-husen och fotografera dem från flera håll.
            float hgo = Time.realtimeSinceStartup;
            // Waits up to 150 s of real time, in 0.5 s steps, until OSM houses are ready on at
            // least min(9, ready tiles) tiles; if OSM houses are disabled it doesn't wait. With 6
            // tiles ready it needs 6; with 12 it needs 9.
            while (OsmHouses.Enabled && OsmHouses.Ready < Mathf.Min(9, Boot.World.TilesReady)
                   && Time.realtimeSinceStartup - hgo < 150f) yield return new WaitForSeconds(0.5f);
            Log($"hus: OSM-rutor {OsmHouses.Ready}, rutor {Boot.World.TilesReady} efter {Time.realtimeSinceStartup - hgo:0.0}s");
            yield return new WaitForSeconds(3f);
            // Four camera headings 90 degrees apart, each shot twice: close at distance 16 and
            // pitch 14, then wider at 55 and 30. A final overhead view follows at distance 150.
            float[] hYaws = { 20f, 110f, 200f, 290f };
            for (int i = 0; i < hYaws.Length; i++)
            {
                Boot.Cam.Yaw = hYaws[i]; Boot.Cam.Pitch = 14; Boot.Cam.Distance = 16;
                yield return new WaitForSeconds(1.2f);
                // The heading index goes into the file name so the eight pictures stay apart.
                yield return Shot("h" + i + "a_gata");
                Boot.Cam.Pitch = 30; Boot.Cam.Distance = 55;
                yield return new WaitForSeconds(1.2f);
                yield return Shot("h" + i + "b_kvarter");
            }
            Boot.Cam.Yaw = 20f; Boot.Cam.Pitch = 50; Boot.Cam.Distance = 150;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("h9_ovan");
            if (OsmHouses.Enabled)
            {
                // Närmaste fasadskylt av varje slag.
                Vector3 home = Boot.Player.transform.position;
                // For each sign kind, scans the children of every FacadeSigns object for names
                // starting with that prefix and keeps the one nearest the starting point.
                string[] shapes = { "Heritage", "Shop", "Number" };
                for (int s = 0; s < shapes.Length; s++)
                {
                    // best starts at 160000, the square of 400, so signs more than 400 m away are
                    // never picked.
                    Transform target = null; float best = 160000f;
                    foreach (var s3 in Object.FindObjectsByType<FacadeSigns>(FindObjectsSortMode.None))
                        foreach (Transform c in s3.transform)
                            if (c.name.StartsWith(shapes[s]) && (c.position - home).sqrMagnitude < best)
                            { best = (c.position - home).sqrMagnitude; target = c; }
                    if (target == null) { Log("ingen skylt " + shapes[s]); continue; }
                    // Heritage signs are viewed from 8 m, the others from 6 m.
                    yield return LookAtSign(target, shapes[s] == "Heritage" ? 8f : 6f);
                    Log("skylt " + target.name);
                    yield return Shot("s_" + shapes[s].ToLowerInvariant());
                }
                // Närmaste bro: ställ spelaren på den punkt av bron som ligger närmast.
                MeshRenderer best2 = null; float bestD = float.MaxValue;
                // Picks the nearest bridge mesh by the centre of its renderer bounds, among
                // renderers named BridgeAsphalt or BridgeCobble.
                foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    if ((r.name == "BridgeAsphalt" || r.name == "BridgeCobble") && (r.bounds.center - home).sqrMagnitude < bestD)
                    { bestD = (r.bounds.center - home).sqrMagnitude; best2 = r; }
                if (best2 != null)
                {
                    var verts = best2.GetComponent<MeshFilter>().sharedMesh.vertices;
                    var bounds = best2.bounds;
                    Vector3 bestV = bounds.center; float min = float.MaxValue;
                    // Checks every sixth vertex of the shared mesh, transformed to world space,
                    // and keeps the one nearest the start. If the mesh has no vertices, the bounds
                    // centre is used.
                    for (int i = 0; i < verts.Length; i += 6)
                    {
                        // Vertices are in local mesh space, so TransformPoint is needed before
                        // distances mean anything.
                        Vector3 world = best2.transform.TransformPoint(verts[i]);
                        float score = (world - home).sqrMagnitude;
                        if (score < min) { min = score; bestV = world; }
                    }
                    var cc2 = Boot.Player.GetComponent<CharacterController>();
                    cc2.enabled = false;
                    Boot.Player.transform.position = bestV + Vector3.up * 0.3f;
                    cc2.enabled = true;
                    Boot.Cam.Pitch = 22; Boot.Cam.Distance = 28; Boot.Cam.Yaw += 60;
                    yield return new WaitForSeconds(2f);
                    Log("bro vid " + bestV);
                    yield return Shot("s_bro");
                }
            }
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhstill") >= 0)
        {
            // Still scenario: 25 s idle, then a near and a far shot.
            yield return new WaitForSeconds(25f);
            yield return Shot("s1_still");
            Boot.Cam.Distance = 30f; Boot.Cam.Pitch = 25f;
            yield return new WaitForSeconds(2f);
            yield return Shot("s2_still_far");
            Application.Quit();
            yield break;
        }
        if (System.Array.IndexOf(Args(), "-hhphoto") >= 0)
        {
            // Visa ett historiskt foto i närheten.
            float ps = Time.realtimeSinceStartup;
            while (PhotoProjector.Instance != null && !PhotoProjector.Instance.HasPhoto && Time.realtimeSinceStartup - ps < 30f) yield return new WaitForSeconds(0.5f);
            // The wait before this runs up to 30 s only while a PhotoProjector exists and has no
            // photo. No projector, or still no photo, ends the run here.
            if (PhotoProjector.Instance == null || !PhotoProjector.Instance.HasPhoto)
            {
                Log("foto: inget foto i närheten");
                Application.Quit();
                yield break;
            }
            // Toggles the projection and waits up to 25 s of real time for Showing.
            PhotoProjector.Instance.Toggle();
            float shown = Time.realtimeSinceStartup;
            while (!PhotoProjector.Instance.Showing && Time.realtimeSinceStartup - shown < 25f)
            {
                yield return new WaitForSeconds(1f);
                // After 8 s without Showing, each further second toggles again, as long as a photo
                // is still present.
                if (!PhotoProjector.Instance.Showing && PhotoProjector.Instance.HasPhoto && Time.realtimeSinceStartup - shown > 8f)
                    PhotoProjector.Instance.Toggle();
            }
            yield return new WaitForSeconds(3f);
            yield return Shot("p1_photo");
            // -hhphotoadj adds an adjustment with fixed arguments and a save, each with its own
            // shot.
            if (System.Array.IndexOf(Args(), "-hhphotoadj") >= 0)
            {
                PhotoProjector.Instance?.TestAdjust(1.5f, 0.5f, 0.85f, 6f);
                yield return new WaitForSeconds(1f);
                yield return Shot("p4_adjust");
                PhotoProjector.Instance?.TestSave();
                yield return new WaitForSeconds(4f);
                yield return Shot("p5_saved");
            }
            Boot.Cam.Distance = 25; Boot.Cam.Pitch = 20;
            yield return new WaitForSeconds(2f);
            yield return Shot("p2_photo_low");
            Boot.Cam.Distance = 60; Boot.Cam.Pitch = 40;
            yield return new WaitForSeconds(2f);
            yield return Shot("p3_photo_far");
            Application.Quit();
            yield break;
        }
        // Standardrundan: musik, skyltar, simning, plats, översikt, resa, figurer och scener.
        {
            // The default tour runs when no scenario flag matched. It waits up to 25 s of real
            // time for a current music track, then takes shots with the music and settings panels
            // open, closing each right after its shot.
            float ms = Time.realtimeSinceStartup;
            while ((MusicDirector.Instance == null || MusicDirector.Instance.Now == null)
                   && Time.realtimeSinceStartup - ms < 25f) yield return null;
            Log($"musik: {MusicDirector.Instance?.Now?.Credit ?? "ingen"}");
            MusicPanel.Instance?.Toggle();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("1b_music");
            MusicPanel.Instance?.Toggle();
            SettingsPanel.Instance?.Toggle();
            yield return new WaitForSeconds(0.4f);
            yield return Shot("1c_settings");
            SettingsPanel.Instance?.Toggle();
            // Walks forward for 2.5 s and stands still for half a second before the walk shot.
            Boot.Player.ScriptedInput = new Vector2(0, 1);
            yield return new WaitForSeconds(2.5f);
            Boot.Player.ScriptedInput = Vector2.zero;
            yield return new WaitForSeconds(0.5f);
            yield return Shot("2_walk");
            // Finds the nearest child of any StreetSigns object by squared distance.
            Transform sign = null; float bestSignD = float.MaxValue;
            foreach (var s in Object.FindObjectsByType<StreetSigns>(FindObjectsSortMode.None))
                foreach (Transform c in s.transform)
                {
                    float d = (c.position - Boot.Player.transform.position).sqrMagnitude;
                    if (d < bestSignD) { bestSignD = d; sign = c; }
                }
            if (sign != null)
            {
                Vector3 homeB = Boot.Player.transform.position;
                var ccb = Boot.Player.GetComponent<CharacterController>();
                ccb.enabled = false;
                Boot.Player.transform.position = sign.position + sign.forward * -5f + Vector3.up * 0.2f;
                ccb.enabled = true;
                // The player stands 5 m against the sign's forward axis and 0.2 m up, with the
                // camera aimed at the sign. After the shot the player returns to its earlier spot.
                Boot.Cam.Yaw = Quaternion.LookRotation(sign.position - Boot.Player.transform.position).eulerAngles.y;
                Boot.Cam.Pitch = 10; Boot.Cam.Distance = 6;
                yield return new WaitForSeconds(1.5f);
                Log($"sign: {sign.name}");
                yield return Shot("2b_sign");
                ccb.enabled = false;
                Boot.Player.transform.position = homeB;
                ccb.enabled = true;
            }
            // Simma i närmaste vatten inom 600 m.
            Vector3 swimStart = Boot.Player.transform.position;
            Vector3? water = null;
            // Same search as the boat scan but on rings every 10 m out to 600 m, with a 6 m ray
            // from 3 m above; trigger handling follows the physics default. The first hit is kept.
            for (float r = 10f; r <= 600f && !water.HasValue; r += 10f)
                for (int k = 0; k < 24 && !water.HasValue; k++)
                {
                    // k * PI / 12 steps 15 degrees, so 24 steps cover the full circle.
                    float ang = k * Mathf.PI / 12f;
                    Vector3 cand = swimStart + new Vector3(Mathf.Cos(ang) * r, 0, Mathf.Sin(ang) * r);
                    if (Physics.Raycast(cand + Vector3.up * 3f, Vector3.down, 6f, 1 << 27)) water = cand;
                }
            if (water.HasValue)
            {
                var ccs = Boot.Player.GetComponent<CharacterController>();
                Vector3 swimDir = water.Value - swimStart; swimDir.y = 0; swimDir.Normalize();
                ccs.enabled = false;
                // The player starts 3 m beyond the water point, further from land along the line
                // from the start, with forward input 0.6 and the camera 140 degrees round. After
                // the shot the player is returned to swimStart.
                Boot.Player.transform.position = water.Value + swimDir * 3f + Vector3.up * 0.2f;
                ccs.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(swimDir).eulerAngles.y + 140f;
                Boot.Cam.Pitch = 18; Boot.Cam.Distance = 6;
                Boot.Player.ScriptedInput = new Vector2(0, 0.6f);
                yield return new WaitForSeconds(2.5f);
                Log($"swim at {water.Value}, swimming={Boot.Player.Avatar.Swimming}");
                yield return Shot("2c_swim");
                Boot.Player.ScriptedInput = Vector2.zero;
                ccs.enabled = false;
                Boot.Player.transform.position = swimStart;
                ccs.enabled = true;
                yield return new WaitForSeconds(0.8f);
            }
            else Log("swim: inget vatten inom 600 m");
            // Närmaste plats: tryck på den på håll, gå in, erövra och se staketet resa sig.
            PlaceMarker near = Boot.Places.NearestMarker(Boot.Player.transform.position, true);
            // The place steps approach the nearest marker at 6 m, 1.2 m and 0.3 m, with a shot at
            // each, along the line from the marker toward the player.
            if (near != null)
            {
                var ccn = Boot.Player.GetComponent<CharacterController>();
                ccn.enabled = false;
                Vector3 awayB = Boot.Player.transform.position - near.transform.position; awayB.y = 0;
                // When player and marker nearly coincide (squared distance under 0.01), -z is used
                // so the direction is never zero.
                awayB = awayB.sqrMagnitude < 0.01f ? Vector3.back : awayB.normalized;
                Boot.Player.transform.position = near.transform.position + awayB * 6f + Vector3.up * 0.2f;
                Boot.Player.transform.rotation = Quaternion.LookRotation(-awayB);
                ccn.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(-awayB).eulerAngles.y;
                Boot.Cam.Pitch = 18; Boot.Cam.Distance = 8;
                yield return new WaitForSeconds(2f);
                Log($"near: {near.Place.Name} ({near.Kind})");
                yield return Shot("3_near_place");
                // A tap is simulated by projecting a point 1.5 m above the marker to screen
                // coordinates and raising WorldTap with it. Any room the tap opened is closed
                // before walking in.
                Vector3 sp = Camera.main.WorldToScreenPoint(near.transform.position + Vector3.up * 1.5f);
                WorldTap.Raise(new Vector2(sp.x, sp.y));
                yield return new WaitForSeconds(1.5f);
                yield return Shot("3b_tap_far");
                if (ObjectScene.IsOpen) { ObjectScene.Instance.Close(); yield return new WaitForSeconds(1.5f); }
                ccn.enabled = false;
                Boot.Player.transform.position = near.transform.position + awayB * 1.2f + Vector3.up * 0.2f;
                ccn.enabled = true;
                yield return new WaitForSeconds(2.5f);
                // Discovery is read through GameState with the place key, together with whether a
                // room opened on walking in.
                Log($"walked into: discovered={GameState.IsDiscovered(PlaceManager.Key(near.Place))} scene={ObjectScene.IsOpen}");
                yield return Shot("3c_revealed");
                ccn.enabled = false;
                Boot.Player.transform.position = near.transform.position + awayB * 0.3f + Vector3.up * 0.2f;
                ccn.enabled = true;
                yield return new WaitForSeconds(2.5f);
                Log($"stepped in: scene={ObjectScene.IsOpen}");
                yield return Shot("4_card");
                // OnClaim is invoked the way the HUD's claim button would, then the card and the
                // room are closed.
                Boot.Hud.OnClaim?.Invoke();
                yield return new WaitForSeconds(1f);
                yield return Shot("5_quiz");
                Boot.Hud.CloseCard();
                ObjectScene.Instance?.Close();
                yield return new WaitForSeconds(1.2f);
                ccn.enabled = false;
                // For the fence, the player is moved 7 m along the marker's right axis and
                // SetState(true, true) is applied, with shots 0.7 s and 1.8 s later.
                Boot.Player.transform.position = near.transform.position + near.transform.right * 7f + Vector3.up * 0.2f;
                ccn.enabled = true;
                Boot.Cam.Yaw = Quaternion.LookRotation(near.transform.position - Boot.Player.transform.position).eulerAngles.y;
                Boot.Cam.Pitch = 20; Boot.Cam.Distance = 7;
                yield return new WaitForSeconds(1f);
                near.SetState(true, true);
                yield return new WaitForSeconds(0.7f);
                yield return Shot("5b_fence_rising");
                yield return new WaitForSeconds(1.8f);
                yield return Shot("5c_fence");
                // The guardian sign close-up runs only if the child path Fence/GuardianSign
                // exists.
                Transform guard = near.transform.Find("Fence/GuardianSign");
                if (guard != null)
                {
                    Vector3 toG = guard.position - Boot.Player.transform.position; toG.y = 0;
                    Boot.Cam.Yaw = Quaternion.LookRotation(toG).eulerAngles.y + 22f;
                    Boot.Cam.Pitch = 6; Boot.Cam.Distance = 2.6f;
                    yield return new WaitForSeconds(1.2f);
                    yield return Shot("5d_sign");
                }
            }
            // Overview shots at distance 40 and then 220, then the big map at zoom 1.5, closed
            // again afterwards.
            Boot.Cam.Pitch = 55; Boot.Cam.Distance = 40;
            yield return new WaitForSeconds(2f);
            yield return Shot("6_overview");
            Boot.Cam.Distance = 220;
            yield return new WaitForSeconds(6f);
            yield return Shot("6b_far");
            Boot.Cam.Distance = 40;
            Boot.Map.ToggleBig();
            Boot.Map.Zoom(1.5f);
            yield return new WaitForSeconds(2f);
            yield return Shot("7_bigmap");
            Boot.Map.ToggleBig();
            // Resan till Köpenhamn (hoppas över med -hhshort).
            if (System.Array.IndexOf(Args(), "-hhshort") < 0)
            {
                // Travel step, skipped with -hhshort.
                Boot.OpenTravelMap();
                yield return new WaitForSeconds(6f);
                yield return Shot("9_travelmap");
                var dest = Travel.Find("kobenhavn");
                // TravelTo runs as its own coroutine so this one can shoot 1.2 s into the trip.
                StartCoroutine(Boot.TravelTo(dest));
                yield return new WaitForSeconds(1.2f);
                yield return Shot("10_travelling");
                float tArrive = Time.realtimeSinceStartup;
                while ((Boot.World.TilesReady < 4 || Boot.Places.Loading) && Time.realtimeSinceStartup - tArrive < 60f) yield return null;
                yield return new WaitForSeconds(4f);
                Boot.Cam.Pitch = 30; Boot.Cam.Distance = 14;
                yield return Shot("11_kobenhavn");
                Boot.OpenTravelMap();
                yield return new WaitForSeconds(1f);
                Boot.TravelMap.ShowHistory();
                yield return new WaitForSeconds(0.5f);
                yield return Shot("11b_mina_resor");
                Boot.TravelMap.Close();
                // At the destination, the nearest marker is approached from 7 m, opened through
                // Interact, and its card is shot.
                PlaceMarker cph = Boot.Places.NearestMarker(Boot.Player.transform.position, false);
                if (cph != null)
                {
                    Log($"cph near: {cph.Place.Name} ({cph.Kind}, {cph.Place.ProviderName})");
                    var ccc = Boot.Player.GetComponent<CharacterController>();
                    ccc.enabled = false;
                    Vector3 awayC = Boot.Player.transform.position - cph.transform.position; awayC.y = 0;
                    awayC = awayC.sqrMagnitude < 0.01f ? Vector3.back : awayC.normalized;
                    Boot.Player.transform.position = cph.transform.position + awayC * 7f + Vector3.up * 0.2f;
                    ccc.enabled = true;
                    Boot.Cam.Yaw = Quaternion.LookRotation(-awayC).eulerAngles.y;
                    Boot.Cam.Pitch = 16; Boot.Cam.Distance = 9;
                    yield return new WaitForSeconds(2f);
                    yield return Shot("12_cph_place");
                    Boot.Places.Interact(cph);
                    yield return new WaitForSeconds(4f);
                    yield return Shot("13_cph_card");
                    Boot.Hud.CloseCard();
                }
            }
            // Spelarens fem nivåer på rad.
            Transform levelRow = new GameObject("LevelRow").transform;
            // Five level figures stand in a row 4 m ahead, 1.3 m apart, facing the player.
            Vector3 rowPos = Boot.Player.transform.position + Boot.Player.transform.forward * 4f;
            for (int i = 0; i < 5; i++)
            {
                Transform h = new GameObject("L" + i).transform;
                h.SetParent(levelRow, false);
                // (i - 3) gives offsets of -3.9, -2.6, -1.3, 0 and 1.3 m along the player's right
                // axis.
                h.position = rowPos + Boot.Player.transform.right * (i - 3) * 1.3f;
                h.rotation = Quaternion.LookRotation(-Boot.Player.transform.forward);
                Avatar.Build(h, i);
            }
            // The player object is deactivated for the rest of the tour; its transform is still
            // read below for positions.
            Boot.Player.gameObject.SetActive(false);
            Boot.Cam.Target = levelRow;
            Boot.Cam.Yaw = Boot.Player.transform.eulerAngles.y;
            Boot.Cam.Pitch = 8; Boot.Cam.Distance = 9;
            Transform midT = new GameObject("Mid").transform;
            midT.position = rowPos + Vector3.down * 0.4f;
            // The camera is aimed at a point 0.4 m below the row's anchor.
            Boot.Cam.Target = midT;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("8_levels");
            Boot.Hud.CloseCard();
            // Figurerna för olika platstyper i ett rutnät.
            Vector3 figBase = Boot.Player.transform.position;
            string[][] figs =
            {
                new[] { "Historisk person", "Anna Larsdotter" },
                new[] { "Historisk person", "Carl von Linné" },
                new[] { "Historisk person", "Smeden Per" },
                new[] { "Bergväsen", "Trollet i berget" },
                new[] { "Övernaturliga väsen", "Tomten på gården" },
                new[] { "Vattenväsen", "Näcken i forsen" },
                new[] { "Spöken och gastar", "Spöket i källaren" },
                new[] { "Övernaturliga väsen", "Häxan" },
                new[] { "Övernaturliga väsen", "Skogsrået" },
            };
            Vector3 figFwd = Boot.Player.transform.forward; figFwd.y = 0; figFwd.Normalize();
            Vector3 figRight = Vector3.Cross(Vector3.up, figFwd);
            for (int k = 0; k < figs.Length; k++)
            {
                // Each figure is a place built in code from a type and a name, with its own
                // StoryId.
                var fig = new TelroRix.Shared.Models.HhPlace { Name = figs[k][1], StoryId = "test" + k };
                fig.ItemType = new TelroRix.Shared.Models.HhItemType { ItemName = figs[k][0] };
                // A grid of nine figures, three per row. Row k / 3 puts them 9, 14 and 19 m ahead,
                // and column k % 3 puts them at -4.5, 0 and 4.5 m. For k = 5, row 1 gives 14 m and
                // column 2 gives +4.5 m. The boolean passed to Create alternates with even k.
                Vector3 at = figBase + figFwd * (9 + k / 3 * 5) + figRight * (k % 3 - 1) * 4.5f;
                PlaceMarker.Create(fig, at, null, k % 2 == 0, false, false, null);
            }
            // The level row is destroyed, and the camera is retargeted to a point 13 m ahead, near
            // the grid's middle row.
            Object.Destroy(levelRow.gameObject);
            Transform figCenter = new GameObject("FiguresCenter").transform;
            figCenter.position = figBase + figFwd * 13f;
            Boot.Cam.Target = figCenter;
            Boot.Cam.Yaw = Quaternion.LookRotation(figFwd).eulerAngles.y;
            Boot.Cam.Pitch = 24; Boot.Cam.Distance = 16;
            yield return new WaitForSeconds(2f);
            yield return Shot("9_figures");
            // Scenerna för några platstyper, ett användarkort, rapporten och nyhetslistan.
            var scenes = new (string, string, string)[]
            {
                ("Historisk person", "Carl von Linné", "https://upload.wikimedia.org/wikipedia/commons/thumb/4/4b/Carl_von_Linn%C3%A9.jpg/400px-Carl_von_Linn%C3%A9.jpg"),
                ("Bergväsen", "Trollet i berget", null),
                ("Kulturlämning", "Runsten U 512", null),
                ("Guide", "Stadsvandring Norrtälje", null),
                ("Evenemang", "Programkväll på Roslagsmuseet", null),
            };
            int sceneN = 0;
            // Each scene is a place built in code and opened directly in ObjectScene, with the
            // kind derived from its item name. The shot name carries the scene number and its
            // kind.
            foreach (var sc in scenes)
            {
                var scPlace = new TelroRix.Shared.Models.HhPlace { Name = sc.Item2, StoryId = "scen" + sceneN,
                    ProviderName = "Test", Image = sc.Item3,
                    Description = "Testtext för scenen. En kort beskrivning av platsen och dess historia.",
                    ItemType = new TelroRix.Shared.Models.HhItemType { ItemName = sc.Item1 } };
                var scKind = PlaceKinds.FromItemName(sc.Item1);
                ObjectScene.Instance.Open(scPlace, scKind, PlaceMarker.KindColor(scKind), true, S.NoGuardian);
                yield return new WaitForSeconds(3.5f);
                yield return Shot("11_scen_" + (++sceneN) + "_" + scKind);
                ObjectScene.Instance.Close();
                yield return new WaitForSeconds(1.2f);
            }
            // Then the user card, the report dialog through OnReport and the news list follow,
            // each with a shot, before quitting.
            ObjectScene.Instance.OpenUser("Erik", 3, true, "Utforskare\nSpelar online.", 0);
            yield return new WaitForSeconds(2.5f);
            yield return Shot("11_scen_user");
            ObjectScene.Instance.Close();
            yield return new WaitForSeconds(1.2f);
            Boot.Hud.OnReport?.Invoke();
            yield return new WaitForSeconds(1.5f);
            yield return Shot("10_report");
            Boot.Hud.OpenNewsList();
            yield return new WaitForSeconds(1f);
            yield return Shot("12_news");
            Log("done");
            Application.Quit();
        }
    }

    /// Båtar, flygfarkoster, gatuliv och trafik i olika epoker uppställda framför spelaren.
    IEnumerator VehiclesTour()
    {
        // Lines up vehicle models 14 m ahead, turned toward the player's right, and shoots them
        // group by group. Every Canvas and the player's avatar are hidden first; canvases are not
        // turned back on here.
        var pt = Boot.Player.transform;
        Vector3 fwd = pt.forward; fwd.y = 0; fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        // FindObjectsByType without an include-inactive argument returns only active canvases.
        foreach (var cv in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) cv.enabled = false;
        var playerAvatar = pt.GetComponentInChildren<Avatar>();
        if (playerAvatar != null) playerAvatar.gameObject.SetActive(false);
        Transform mid = new GameObject("VehMid").transform;
        Boot.Cam.Target = mid;
        Boot.Cam.Yaw = Quaternion.LookRotation(fwd).eulerAngles.y + 25f;
        var made = new System.Collections.Generic.List<Transform>();
        Vector3 basePos = pt.position + fwd * 14f;

        // Positions a built model relative to basePos in the player's frame (x across, z forward,
        // y up), turns it toward the right axis and records it for ClearMade. A null from a
        // TestBuild call is skipped.
        void Put(Transform t, float x, float z = 0f, float y = 0f)
        {
            if (t == null) return;
            t.position = basePos + right * x + fwd * z + Vector3.up * y;
            t.rotation = Quaternion.LookRotation(right);
            made.Add(t);
        }

        // Destroys every recorded model that still exists and empties the list, so each Snap shows
        // only what was placed since the previous one.
        void ClearMade()
        {
            foreach (var t in made)
                if (t != null) Object.Destroy(t.gameObject);
            made.Clear();
        }

        // Moves the camera target to center, sets distance and pitch, waits 1.5 s, shoots and
        // clears. The last frame wait lets the deferred Destroy calls take effect before the next
        // group is placed.
        IEnumerator Snap(string name, float dist, float pitch, Vector3 center)
        {
            mid.position = center;
            Boot.Cam.Distance = dist;
            Boot.Cam.Pitch = pitch;
            yield return new WaitForSeconds(1.5f);
            yield return Shot(name);
            ClearMade();
            yield return null;
        }

        var craft = Object.FindFirstObjectByType<Craft>();
        if (craft != null)
            for (int i = 1; i <= 5; i++) Put(craft.TestBuild(i), (i - 3) * 7f);
        yield return Snap("v1_boats", 30f, 18f, basePos + Vector3.up * 1f);
        var flight = Object.FindFirstObjectByType<Flight>();
        if (flight != null)
            for (int i = 1; i <= 3; i++) Put(flight.TestBuild(i), (i - 2) * 12f, 0f, 1.5f);
        yield return Snap("v2_planes", 30f, 12f, basePos + Vector3.up * 1.5f);
        if (flight != null)
        {
            Put(flight.TestBuild(4), -9f);
            Put(flight.TestBuild(5), 9f);
        }
        yield return Snap("v3_balloons", 55f, 8f, basePos + Vector3.up * 9f);
        var life = AmbientLife.Instance;
        var traffic = Object.FindFirstObjectByType<LiveTraffic>();
        foreach (int era in new[] { 1850, 1920, 2026 })
        {
            // Each era is set with TestSetEra, then the street group and the sea and air group are
            // built and shot.
            AmbientLife.TestSetEra(era);
            if (life != null)
            {
                // Four people 1.2 m apart starting at -4.5 m: -4.5, -3.3, -2.1 and -0.9 m; the
                // diligence is added only for eras before 1900.
                for (int j = 0; j < 4; j++) Put(life.TestPerson(100 + j), -4.5f + j * 1.2f);
                Put(life.TestVehicle(7), 2.5f, 1.5f);
                Put(life.TestVehicle(8), 2.5f, -3.5f);
                if (era < 1900) Put(life.TestDiligence(), -2.5f, -6f);
            }
            if (traffic != null) Put(traffic.TestTransit(false), 7f, -2f);
            yield return Snap("v4_street_" + era, 18f, 14f, basePos + Vector3.up * 1f);
            if (traffic != null)
            {
                // Sea and air group: two ships with different arguments, a transit unit and two
                // airships, shot from distance 95 at a point 20 m further out and 12 m up.
                Put(traffic.TestShip(40f, 8f, 60), -25f, 10f);
                Put(traffic.TestShip(12f, 4f, 36), 5f, 10f);
                Put(traffic.TestTransit(true), 22f, 12f);
                Put(traffic.TestAirship(false), -20f, 30f, 20f);
                Put(traffic.TestAirship(true), 30f, 60f, 30f);
            }
            yield return Snap("v5_sea_air_" + era, 95f, 14f, basePos + fwd * 20f + Vector3.up * 12f);
        }
        // Era and avatar are restored at the end.
        AmbientLife.TestSetEra(0);
        if (playerAvatar != null) playerAvatar.gameObject.SetActive(true);
        Log("klart vehicles");
    }

    /// Spelarfiguren framifrån, i rörelse och i alla nivåer, samt platsfigurerna tre och tre.
    IEnumerator CharsTour()
    {
        // Hides all active canvases, then takes two close shots of the player: from the front (yaw
        // + 180) and from 140 degrees round.
        Transform pt = Boot.Player.transform;
        Vector3 fwd = pt.forward; fwd.y = 0; fwd.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        foreach (var cv in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)) cv.enabled = false;
        yield return new WaitForSeconds(1.5f);
        Boot.Cam.Target = pt;
        Boot.Cam.Yaw = pt.eulerAngles.y + 180f;
        Boot.Cam.Pitch = 8; Boot.Cam.Distance = 3.6f;
        yield return new WaitForSeconds(2f);
        yield return Shot("c1_front");
        Boot.Cam.Yaw = pt.eulerAngles.y + 140f;
        Boot.Cam.Distance = 2.4f; Boot.Cam.Pitch = 4;
        yield return new WaitForSeconds(1.5f);
        yield return Shot("c2_face");
        // En gående figur bredvid spelaren.
        Transform walkHolder = new GameObject("WalkTest").transform;
        walkHolder.position = pt.position + right * 3f;
        walkHolder.rotation = Quaternion.LookRotation(right);
        // Builds a separate level-2 avatar 3 m to the player's right, turned along the right axis,
        // for the walking shots.
        Avatar walker = Avatar.Build(walkHolder, 2);
        Transform mid = new GameObject("CharsMid").transform;
        mid.position = walkHolder.position + Vector3.up * 0.2f;
        Boot.Cam.Target = mid;
        Boot.Cam.Yaw = Quaternion.LookRotation(-fwd).eulerAngles.y;
        Boot.Cam.Pitch = 6; Boot.Cam.Distance = 4f;
        // Speed is set every frame while time is summed from frame deltas: about 1.6 s before the
        // first shot and 0.18 s more before the second.
        for (float t = 0; t < 1.6f; t += Time.deltaTime) { walker.Speed = 2.6f; yield return null; }
        yield return Shot("c3_walk");
        for (float t = 0; t < 0.18f; t += Time.deltaTime) { walker.Speed = 2.6f; yield return null; }
        yield return Shot("c3b_walk");
        Object.Destroy(walkHolder.gameObject);
        // Spelarens egen figur döljs under resten av rundan.
        var playerAvatar = pt.GetComponentInChildren<Avatar>();
        if (playerAvatar != null) playerAvatar.gameObject.SetActive(false);
        // De fem nivåerna på rad.
        Transform row = new GameObject("CharsLevels").transform;
        Vector3 basePos = pt.position + fwd * 5f;
        for (int i = 0; i < 5; i++)
        {
            Transform h = new GameObject("L" + i).transform;
            h.SetParent(row, false);
            // Five levels centred on basePos: (i - 2) * 0.95 gives -1.9 to 1.9 m.
            h.position = basePos + right * (i - 2f) * 0.95f;
            h.rotation = Quaternion.LookRotation(-fwd);
            Avatar.Build(h, i);
        }
        mid.position = basePos + Vector3.up * 0.1f;
        Boot.Cam.Yaw = Quaternion.LookRotation(fwd).eulerAngles.y;
        Boot.Cam.Pitch = 6; Boot.Cam.Distance = 8.5f;
        yield return new WaitForSeconds(1.5f);
        yield return Shot("c4_levels");
        Object.Destroy(row.gameObject);
        // Platsfigurerna i grupper om tre: "typ|namn".
        var groups = new[]
        {
            new[] { "Historisk person|Anna Larsdotter", "Historisk person|Carl von Linné", "Historisk person|Smeden Per" },
            new[] { "Bergväsen|Trollet i berget Bergväsen", "Övernaturliga väsen|Jätten Finn jättar", "Övernaturliga väsen|Skogsrået Skogsväsen/rå" },
            new[] { "Vattenväsen|Näcken i forsen Vattenväsen", "Vattenväsen|Sjörået i viken Vattenväsen", "Spöken och gastar|Spöket i källaren Spöken och gastar" },
            new[] { "Övernaturliga väsen|Lyktgubben på mossen Lyktgubbar", "Övernaturliga väsen|Tomten på gården Tomtar", "Övernaturliga väsen|Hin håle Djävulen" },
            new[] { "Övernaturliga väsen|Häxan i Blåkulla", "Övernaturliga väsen|Bäckahästen Övernaturliga djur", "Övernaturliga väsen|Lindormen Övernaturliga djur" },
            new[] { "Övernaturliga väsen|Gloson Övernaturliga djur", "Övernaturliga väsen|Varulven Övernaturliga djur", "Övernaturliga väsen|Ett väsen utan namn" },
        };
        int si = 0;
        foreach (var grp in groups)
        {
            Transform h = new GameObject("CharsFigs").transform;
            for (int i = 0; i < grp.Length; i++)
            {
                // Each entry splits on '|'. The part before chooses the kind through
                // PlaceKinds.FromItemName, and the part after names the object and is passed to
                // PlaceModels.Build.
                var part = grp[i].Split('|');
                var kind = TelroRix.Shared.Game.PlaceKinds.FromItemName(part[0]);
                Transform f = new GameObject(part[1]).transform;
                f.SetParent(h, false);
                // Positions are centred on basePos: for three figures, (i - 1) * 1.25 gives -1.25,
                // 0 and 1.25 m.
                f.position = basePos + right * (i - (grp.Length - 1) / 2f) * 1.25f;
                f.rotation = Quaternion.LookRotation(-fwd);
                PlaceModels.Build(kind, f, PlaceMarker.KindColor(kind), part[1]);
            }
            // A group of one would get a closer camera at 3.5 m; every listed group has three.
            Boot.Cam.Distance = grp.Length > 1 ? 6.5f : 3.5f;
            yield return new WaitForSeconds(1.5f);
            yield return Shot("c5_figs" + (++si));
            Object.Destroy(h.gameObject);
            yield return null;
        }
        if (playerAvatar != null) playerAvatar.gameObject.SetActive(true);
        Log("klart chars");
    }

    /// Ställ spelaren framför skylten och titta rakt på den.
    IEnumerator LookAtSign(Transform sign, float dist)
    {
        // The sign's forward axis, flattened to the ground plane, is used as its outward face.
        Vector3 outward = sign.forward; outward.y = 0; outward.Normalize();
        yield return LookAt(sign.position, outward, dist);
    }

    /// <summary>
    /// Stands the player dist out from the sign and 1.6 m to its right, at world height 0.2 rather
    /// than ground height. The camera looks back along the outward axis, then the coroutine waits 2
    /// s.
    /// </summary>
    IEnumerator LookAt(Vector3 signPos, Vector3 outward, float dist)
    {
        Vector3 right = Vector3.Cross(Vector3.up, outward).normalized;
        Vector3 spot = signPos + outward * dist + right * 1.6f;
        spot.y = 0.2f;
        var cc = Boot.Player.GetComponent<CharacterController>();
        cc.enabled = false;
        Boot.Player.transform.position = spot;
        cc.enabled = true;
        Boot.Cam.Yaw = Quaternion.LookRotation(-outward).eulerAngles.y;
        Boot.Cam.Pitch = 4; Boot.Cam.Distance = 3.5f;
        yield return new WaitForSeconds(2f);
    }

    IEnumerator DesignTour()
    {
        // Opens a series of UI screens and dialogs, each shot and closed before the next. It first
        // logs canvas size, screen size, language and the mobile flag.
        Hud hud = Boot.Hud;
        yield return new WaitForSeconds(2f);
        Log($"canvas {hud.Canvas.rect.size} skärm {Screen.width}x{Screen.height} språk {GeoLang.Lang} mobil {Dock.Mobile}");
        string[] row = { "TravelBtn", "DiveBtn", "FlyBtn", "ViewBtn", "LadderBtn" };
        // Stäng av båt, flyg och stege under bilden så att alla knappar kan visas samtidigt.
        var paused = new System.Collections.Generic.List<UnityEngine.Behaviour>();
        // Craft, Flight and Ladder are disabled only if enabled, and exactly those are re-enabled
        // after the button shot, so a component that was already off stays off.
        foreach (var s in new UnityEngine.Behaviour[] { Craft.Instance, Flight.Instance, Ladder.Instance })
            if (s != null && s.enabled) { s.enabled = false; paused.Add(s); }
        // The five buttons are forced active for one shot, and their rectangles are logged.
        foreach (string n in row) { var t = FindDeep(hud.Canvas, n); if (t != null) t.gameObject.SetActive(true); }
        yield return new WaitForSeconds(0.6f);
        yield return Shot("d01_main");
        // Knapparnas ytor i skärmkoordinater.
        foreach (string n in row) { var t = FindDeep(hud.Canvas, n); if (t != null) LogRect(t as RectTransform); }
        // Afterwards every button except TravelBtn is hidden again.
        foreach (string n in row) { if (n == "TravelBtn") continue; var t = FindDeep(hud.Canvas, n); if (t != null) t.gameObject.SetActive(false); }
        foreach (var s in paused) s.enabled = true;
        Dock.Instance?.TestMore(true);
        yield return new WaitForSeconds(0.8f);
        yield return Shot("d02_more");
        Dock.Instance?.TestMore(false);
        SettingsPanel.Instance?.Toggle();
        yield return new WaitForSeconds(1f);
        yield return Shot("d03_settings");
        SettingsPanel.Instance?.Toggle();
        MusicPanel.Instance?.Toggle();
        yield return new WaitForSeconds(1f);
        yield return Shot("d04_music");
        MusicPanel.Instance?.Toggle();
        DebugReport.Instance?.Open();
        yield return new WaitForSeconds(1.5f);
        yield return Shot("d05_feedback");
        DebugReport.Instance?.Close();
        PlaceNotes.Instance?.ShowLeave(true);
        yield return new WaitForSeconds(1f);
        yield return Shot("d06_leave");
        PlaceNotes.Instance?.TestCloseLeave();
        yield return new WaitForSeconds(0.5f);
        var dArt = new TelroRix.Shared.Models.HhPlace { Name = "Tyska kyrkan (S:ta Gertruds kyrka)",
            StoryId = "design1", ProviderName = "Kringla, Stockholms stadsmuseum",
            Description = "Tyska kyrkan i Gamla stan byggdes på 1600-talet för stadens tyska församling. Tornet är 96 meter högt och syns över hela Riddarfjärden. Kyrkan har ett rikt utsmyckat inre med predikstol i ebenholts och ett kopparklätt tak.",
            ItemType = new TelroRix.Shared.Models.HhItemType { ItemName = "Kyrka" } };
        var dKind = PlaceKinds.FromItemName("Kyrka");
        ObjectScene.Instance.Open(dArt, dKind, PlaceMarker.KindColor(dKind), true, S.NoGuardian);
        yield return new WaitForSeconds(3.5f);
        yield return Shot("d07_place");
        ObjectScene.Instance.Close();
        yield return new WaitForSeconds(1.5f);
        var infoP = Boot.Player.transform;
        NoteTag tag = PlaceNotes.Instance.SpawnTest(990021,
            infoP.position + infoP.forward * 3f, false, false);
        ObjectScene.Instance.OpenNoteTest(tag, "Anna",
            "Här kysste jag Bertil första gången, sommaren 1987. Vi satt på trappan tills gatlyktorna tändes 🌙❤\uFE0F", false, 0);
        yield return new WaitForSeconds(2.5f);
        yield return Shot("d08_note");
        ObjectScene.Instance.Close();
        yield return new WaitForSeconds(1.5f);
        ObjectScene.Instance.OpenNoteTest(tag, "Fenmetor",
            "Min farfar hade sin verkstad i källaren här. Det luktade alltid fernissa.", true, 3);
        yield return new WaitForSeconds(2.5f);
        ObjectScene.Instance.ToggleNoteMenu();
        yield return new WaitForSeconds(0.5f);
        yield return Shot("d09_note_mine");
        ObjectScene.Instance.Close();
        // The spawned note is removed after its two shots so it does not stay in the world.
        PlaceNotes.Instance.Remove(990021);
        yield return new WaitForSeconds(1.5f);
        yield return AccountExtras.RefreshBadges(true);
        AlbumPanel.Instance?.Toggle();
        yield return new WaitForSeconds(4f);
        AlbumPanel.Instance?.Toggle();
        AlbumPanel.Instance?.Toggle();
        yield return new WaitForSeconds(1.5f);
        yield return Shot("d10_album");
        AlbumPanel.Instance?.Toggle();
        // Admin is granted for the test-mode menu shot only. wasAdmin keeps admin for a user who
        // already had it.
        bool wasAdmin = TestMode.Allowed;
        TestMode.SetAdmin(true);
        TestMode.Instance?.Open();
        yield return new WaitForSeconds(1f);
        yield return Shot("d11_testmode");
        TestMode.Instance?.TestClose();
        if (!wasAdmin) TestMode.SetAdmin(false);
        AccountPanel.Open(hud);
        yield return new WaitForSeconds(1f);
        yield return Shot("d12_account");
        AccountPanel.TestClose();
        // The login dialog is shown through ShowTest with this component, switched to modes 1 and
        // 2 for the register and forgot views, and ended with TestEnd.
        var login = NativeLogin.ShowTest(this);
        yield return new WaitForSeconds(1f);
        yield return Shot("d13_login");
        login.TestSetMode(1);
        yield return new WaitForSeconds(0.5f);
        yield return Shot("d14_register");
        login.TestSetMode(2);
        yield return new WaitForSeconds(0.5f);
        yield return Shot("d15_forgot");
        login.TestEnd();
        Boot.Map?.SetVisible(true);
        yield return new WaitForSeconds(1f);
        yield return Shot("d16_minimap");
        // Two news items are stored with RememberNews so the news list has entries for its shot.
        Hud.RememberNews("Ur Göteborgsposten 21 november 1867",
            "Testamente. I början af året afled i Norrtelje handl. E. G. Stenberg, efterlemnande ett betydligt testamente till stadens fattiga, hvarom rättegången härom sistlidne Lördag inför Norrtelje rådhusrätt förekom.");
        Hud.RememberNews("Ur Sydsvenska dagbladet 9 juli 1872",
            "Öfverste G. W. Sandels och den till Stockholms försvar under öfverste C. V. Gustafsson förlagda styrkan ämnar vidare öfver Götebro framgå mot Stockholm.");
        hud.OpenNewsList();
        yield return new WaitForSeconds(1f);
        yield return Shot("d17_news");
        hud.CloseNewsList();
        MusicPanel.Instance?.TestChip("Heritage Hunter – Fenmetor Lantazo och Syderex Orkester");
        yield return new WaitForSeconds(0.6f);
        yield return Shot("d18_music_chip");
        Boot.OpenTravelMap();
        yield return new WaitForSeconds(6f);
        yield return Shot("d19_travelmap");
        Boot.TravelMap.Close();
        // TravelAnimation runs as its own coroutine for 4 s. The shot at 3.6 s lands before it
        // ends, and HideTravelOverlay then clears it.
        StartCoroutine(hud.TravelAnimation("Norrtälje", false, 4f));
        yield return new WaitForSeconds(3.6f);
        yield return Shot("d20_travelling");
        hud.HideTravelOverlay();
        MissionCard.Instance?.Open();
        yield return new WaitForSeconds(1.2f);
        yield return Shot("d21_mission");
        Log("klart design");
    }

    /// <summary>
    /// Depth-first search in child order that checks the node itself first and returns the first
    /// transform with exactly that name, or null. Transform enumeration includes inactive children,
    /// so hidden buttons are found too.
    /// </summary>
    static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        // Returns as soon as any subtree reports a match, so later siblings are not searched.
        foreach (Transform c in t) { var f = FindDeep(c, name); if (f != null) return f; }
        return null;
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so c[0] and c[2] give
    /// the x and y ranges. A null, as from a failed RectTransform cast, is ignored.
    /// </summary>
    static void LogRect(RectTransform rt)
    {
        if (rt == null) return;
        var c = new Vector3[4]; rt.GetWorldCorners(c);
        Log($"{rt.name}: x {c[0].x:0}–{c[2].x:0} y {c[0].y:0}–{c[2].y:0} (skärm {Screen.width}x{Screen.height})");
    }

    /// <summary>
    /// Waits for end of frame so the capture follows a fully rendered frame, requests it, waits 0.5
    /// s and logs. Every caller that yields Shot therefore pauses at least half a second.
    /// </summary>
    IEnumerator Shot(string name)
    {
        yield return new WaitForEndOfFrame();
        string path = Path.Combine(_dir, name + ".png");
        // On iOS the capture gets only a file name, which Unity resolves under persistentDataPath.
        // path is changed so the log line names that location.
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            // Sandlådade appen kan inte skriva var som helst
            path = Path.Combine(Application.persistentDataPath, name + ".png");
            ScreenCapture.CaptureScreenshot(name + ".png");
        }
        else ScreenCapture.CaptureScreenshot(path);
        yield return new WaitForSeconds(0.5f);
        // The frame rate comes from smoothDeltaTime, floored at 0.0001 s to avoid dividing by
        // zero; 0.02 s logs 50.
        Log("shot " + path + "  fps≈" + (1f / Mathf.Max(0.0001f, Time.smoothDeltaTime)).ToString("0"));
    }

    /// <summary>
    /// Writes to the Unity console with an [AutoShot] prefix and appends a local-time HH:mm:ss line
    /// to autoshot.log in _dir, on every platform including iOS. It needs _dir set and its folder
    /// created, so no Log call can come before Start creates it.
    /// </summary>
    static void Log(string s)
    {
        Debug.Log("[AutoShot] " + s);
        File.AppendAllText(Path.Combine(_dir, "autoshot.log"), System.DateTime.Now.ToString("HH:mm:ss ") + s + "\n");
    }
}
