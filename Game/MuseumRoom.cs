/*
 * Runs a walkable 3D museum whose stations each show a title and a text body built from the loaded
 * data `_d`. `ShowStation` fills the sign text and buttons for `Order[_station]`. `SetView` and
 * `ClampEye` turn a station's eye and look points into target eye, yaw and pitch values. `Update`
 * eases the camera toward those targets every frame, and reads input only while the room is open
 * and not busy. `HandlePointer` turns a pinch or the mouse wheel into walking, a drag into looking
 * around and a tap into `Tap`, which picks a sign, a station or a floor point by ray casts against
 * the objects made by `Group`, `P` and `Label`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;

/// <summary>Mitt museum – en tredimensionell rundvandring mellan stationer, med skyltar och
/// en kamera i ögonhöjd.</summary>
public partial class MuseumRoom : MonoBehaviour
{
    /// <summary>
    /// Coroutine to yield on before each request. It uses real time, so pausing or scaling game
    /// time does not shorten the gap, and `_lastRequest` is stamped only after the wait. Example:
    /// last request at 10.0 s and now 10.1 s gives a 0.3 s wait.
    /// </summary>
    IEnumerator Pace()      // minst 0,4 s mellan anropen
    {
        float wait = _lastRequest + 0.4f - Time.realtimeSinceStartup;
        if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
        _lastRequest = Time.realtimeSinceStartup;
    }

    // Andel i procent: v av t, annars serverns färdiga p.
    static float Pct(JToken x)
    {
        // Missing fields count as 0. With v=3 and t=12 the result is 25. When t is 0 or absent the
        // server's p is used, and if that is missing too the result is 0.
        int v = (int?)x["v"] ?? 0, t = (int?)x["t"] ?? 0;
        return t > 0 ? 100f * v / t : (int?)x["p"] ?? 0;
    }
    // En decimal under tio procent, heltal däröver.
    static string PctText(float p) =>
        (p >= 10f ? Mathf.RoundToInt(p).ToString()
         : p > 0f && p < 0.1f ? "< 0.1"
         : p.ToString("0.0", CultureInfo.CurrentCulture)) + " %";
    static string Km(int meters)
    {
        // Formatted with the current culture, so the decimal mark may be a comma. 2345 m gives
        // "2.3 km" and 12345 m gives "12 km".
        float v = meters / 1000f;
        return v.ToString(meters < 10000 ? "0.0" : "0") + " km";
    }

    // ---------------------------------------------------------------- tal
    void ShowStation()
    {
        // `_station` must be a valid index into `Order`. The switch picks the text for that
        // station kind.
        St st = Order[_station];
        // The counter is 1-based: index 0 of 12 stations shows "1/12".
        _counter.text = (_station + 1) + "/" + Order.Length;
        string empty = GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!");
        string subject, body;
        bool hasMore = false;
        switch (st)
        {
            case St.Cases:
                subject = S.DiscoveredTitle;
                // At most nine types are listed, each showing its first and third tuple values.
                body = _d.Types.Count == 0 ? empty
                    : string.Join("\n", _d.Types.Take(9).Select(t => t.Item1 + "   " + t.Item3));
                // The hint is put before the list only when at least one exhibit has something to
                // open.
                if (_d.Exhibits.Any(x => x.Count > 0))
                    body = GeoLang.T("HH_MuseumSignHint", "Tryck på en skylt för att läsa mer och se bilder.") + "\n\n" + body;
                break;
            case St.Collections:
                subject = GeoLang.T("Collections", "Samlingar");
                body = HhFeatures.Open(FeatureGate.Feature.Collections)
                    ? HhCollections.Body()
                    : HhFeatures.LockedText(FeatureGate.Feature.Collections);
                break;
            case St.Trophies:
                subject = GeoLang.T("HH_MuseumTrophies", "Fullbordade samlingar");
                body = _d.Trophies.Count == 0 ? empty : string.Join("\n", _d.Trophies.Take(9));
                break;
            case St.Claims:
                subject = GeoLang.T("HH_ClaimedCount", "Erövrade");
                body = _d.Claims == 0 ? empty : _d.Claims.ToString();
                break;
            case St.Trips:
                subject = GeoLang.T("HH_TravelHistory", "Mina resor");
                body = _d.Trips.Count == 0
                    ? GeoLang.T("HH_TravelHistoryEmpty", "Inga resor än – sök eller tryck på kartan för att resa någonstans.")
                    : string.Join("\n", _d.Trips.Take(8).Select(t => t.name + "   " + TripHistory.When(t)));
                break;
            case St.Staffs:
                subject = GeoLang.T("HH_MuseumStaffs", "Nivåns käppar");
                // Names every level from 0 up to and including the player's level, so level 2
                // gives three rows.
                body = string.Join("\n", System.Linq.Enumerable.Range(0, _d.Level + 1).Select(l => Levels.Name(l)));
                break;
            case St.Badges:
                subject = GeoLang.T("WalkBadges", "Märken");
                var rows = new List<string>();
                // The progress suffix is added only when the count is known (N >= 0) and there is
                // a next goal (Next > 0).
                foreach (var b in _d.Cats)
                    rows.Add(AccountExtras.CatTitle(b)
                        + (b.N >= 0 && b.Next > 0 ? "   " + string.Format(GeoLang.T("CatBadgeProgress", "{0} av {1}"), b.N, b.Next) : ""));
                foreach (var b in _d.Badges)
                    rows.Add(b.Title());
                body = rows.Count == 0 ? empty : string.Join("\n", rows);
                break;
            case St.Chest:
                subject = GeoLang.T("SmallFinds", "Småfynd");
                // A negative count means small finds are not loaded yet: logged-in players see the
                // loading text, others see the empty text. Points are count times points per find,
                // so 7 finds at 5 each shows 35.
                body = _d.SmallFinds < 0
                    ? (_d.LoggedIn ? S.LoginWorking : empty)
                    : string.Format(GeoLang.T("SmallFindsRowDesc", "{0} hittade · {1} poäng"),
                                    _d.SmallFinds, _d.SmallFinds * _d.SmallFindPts);
                break;
            case St.Toplist:
                subject = GeoLang.T("TopList", "Topplista");
                // Each rank is shown as a place, "outside top N", a dash or an ellipsis, as
                // decided by `RankText`. Walk distances are added only when they are positive.
                body = GeoLang.T("TopListTotal", "Totalt") + ":   " + RankText(_d.RankLoaded, _d.Rank)
                    + "   ·   " + _d.Score + " " + GeoLang.T("Points", "Poäng").ToLowerInvariant() + "\n"
                    + GeoLang.T("TopListWalk", "Längst promenerat") + " (" + GeoLang.T("TopListWeek", "Vecka").ToLowerInvariant() + "):   "
                    + RankText(_d.WalkLoaded, _d.WalkRank)
                    + (_d.WalkMeters > 0 ? "   ·   " + Km(_d.WalkMeters) : "")
                    + (_d.WalkTotalMeters > 0 ? "\n" + GeoLang.T("MyWalks", "Mina promenader") + ":   " + Km(_d.WalkTotalMeters) : "");
                if (_d.LoggedIn)
                {
                    // `HhHome.Lines` also hands back the home town through `_homeTown`, and a
                    // non-empty town is what turns on the extra button below.
                    body += "\n" + HhHome.Lines(GameBootstrap.Instance?.Places?.Town ?? "", out _homeTown);
                    hasMore = _homeTown != "";
                }
                break;
            case St.Areas:
                subject = GeoLang.T("MyAreas", "Mina områden");
                var lines = new List<string>();
                // Up to five municipalities come first. The blank separator line is added only
                // when area rows follow.
                foreach (var km in _d.Kommuner.Take(5))
                    lines.Add(km.Item1 + "   " + PctText(km.Item2));
                if (_d.Areas.Count > 0) lines.Add("");
                foreach (var r in _d.Areas.Take(8))
                    lines.Add((r.Item4 > 0
                        ? string.Format(GeoLang.T("CatBadgeTitle", "{0} – {1}"), r.Item1, AccountExtras.TierName(r.Item4))
                        : r.Item1) + "   " + PctText(r.Item3));
                // With no rows, the text depends on whether areas have loaded. The source
                // attribution is appended in every case.
                body = (lines.Count == 0
                        ? (_d.AreasLoaded ? empty : S.LoginWorking)
                        : string.Join("\n", lines))
                    + "\n\n" + GeoLang.T("MyAreasSource", "Områden: SCB. Gator: © OpenStreetMap-bidragsgivare");
                break;
            case St.Notes:
                subject = GeoLang.T("HH_NotesMine", "Mina lappar");
                if (!_d.NotesLoaded) body = S.LoginWorking;
                else
                {
                    var rows2 = new List<string>();
                    rows2.Add(NoteCounts(_d));
                    // Lanterns are left out while their count is negative.
                    if (_d.Lanterns >= 0) rows2.Add(LanternText(_d));
                    rows2.Add("");
                    foreach (var q in _d.NoteQuests)
                        rows2.Add(NoteQuestName(q.Item1) + "   " + q.Item2 + "/" + q.Item3);
                    if (_d.NoteQuests.Count > 0) rows2.Add("");
                    foreach (var f in _d.FoundNotes.Take(6))
                        rows2.Add((f.Item1.Length > 0 ? f.Item1 + ": " : "") + Short(f.Item2.Replace("\n", " "), 60));
                    if (_d.FoundNotes.Count > 0 && _d.MyNotes.Count > 0) rows2.Add("");
                    foreach (var m in _d.MyNotes.Take(6))
                    {
                        string ink = NoteInk(m.Item2, m.Item4, m.Item5);
                        rows2.Add(Short(m.Item1.Replace("\n", " "), 60) + (ink.Length > 0 ? "  ·  " + ink : ""));
                    }
                    body = string.Join("\n", rows2);
                }
                break;
            case St.Crafts:
            {
                // The title is the names of every craft joined together.
                subject = string.Join(" · ", Crafts().Select(c => c.Item1));
                int h = SmallFindTotal;
                var cr = new List<string>();
                cr.Add(GeoLang.T("SmallFinds", "Småfynd") + ": " + h);
                cr.Add("");
                foreach (var c in Crafts())
                    cr.Add(c.Item1 + (h >= c.Item2 ? "" : "   " + h + "/" + c.Item2));
                body = string.Join("\n", cr);
                break;
            }
            case St.Flight:
            {
                subject = S.FlightLog;
                int h = SmallFindTotal;
                var fr = new List<string>();
                foreach (var c in FlightCrafts())
                    fr.Add(c.Item1 + (h >= c.Item2 ? "" : "   " + h + "/" + c.Item2));
                var log = FlightLog();
                if (log.Count > 0) fr.Add("");
                // Only the first 20 log entries are listed.
                foreach (var e in log.Take(20))
                    fr.Add(FlightLine(e));
                body = string.Join("\n", fr);
                break;
            }
            case St.Wrecks:
                subject = GeoLang.T("HH_FindWreck", "Vrak");
                if (!_d.WrecksLoaded) body = S.LoginWorking;
                else body = _d.Wrecks.Count == 0 ? empty
                    : string.Join("\n", _d.Wrecks.Take(20).Select(w =>
                        WreckName(w.Item1, w.Item2) + (w.Item3 > 0 ? " · " + w.Item3 : "")
                        + (string.IsNullOrWhiteSpace(w.Item1) || string.IsNullOrEmpty(w.Item2)
                            ? "" : "  –  " + Short(w.Item2, 90))));
                break;
            default:
                subject = GeoLang.T("HH_Museum", "Mitt museum");
                // Summary sign for any other station. Without login it shows only the register
                // prompt.
                body = !_d.LoggedIn
                    ? GeoLang.T("RegTextScore", "Registrera dig för att spara dina upptäckter och erövringar.")
                    : (string.IsNullOrEmpty(Session.Name) ? "" : Session.Name + "\n")
                      + GeoLang.T("Level", "Nivå:").TrimEnd(':', ' ') + ": " + Levels.Name(_d.Level) + "\n"
                      + GeoLang.T("Points", "Poäng") + ": " + _d.Score + NextLevel(_d.Level) + "\n"
                      + S.DiscoveredTitle + ": " + _d.Discovered + "\n"
                      + GeoLang.T("HH_ClaimedCount", "Erövrade") + ": " + _d.Claims + UnderLines();
                break;
        }
        _title.text = subject;
        SetBody(body);
        _counter.gameObject.SetActive(true);
        _more.gameObject.SetActive(hasMore);
        // Cleared on every call so that an action from the previous station can never fire on this
        // one.
        _moreAction = null;
        if (hasMore)
        {
            Ui.SetText(_more, GeoLang.T("TopListHome", "Min ort") + ": " + _homeTown);
            // The town is copied into a local so the callback keeps the town shown now, even if
            // `_homeTown` changes later.
            string town = _homeTown;
            _moreAction = () => StartCoroutine(SetHome(town));
        }
        bool loggedIn = _d.LoggedIn;
        // Browsing controls and the counter are visible only to logged-in players, whatever was
        // set above.
        _prev.gameObject.SetActive(loggedIn);
        _next.gameObject.SetActive(loggedIn);
        _counter.gameObject.SetActive(loggedIn);
        // The photo frame is hidden on every station change.
        _photoFrame.gameObject.SetActive(false);
    }

    /// <summary>
    /// A positive rank gives a place. Zero or less once loaded means outside the top `_d.TopN`.
    /// </summary>
    string RankText(bool loaded, int rank) =>
        loaded ? (rank > 0 ? string.Format(GeoLang.T("HH_MuseumRank", "Plats {0}"), rank)
                           : string.Format(GeoLang.T("HH_MuseumRankOutside", "Utanför topp {0}"), _d.TopN))
        : !_d.LoggedIn ? "–" : "…";          // streck utan inloggning, ellips medan anropet hämtas
    static string NextLevel(int level)
    {
        // The second value of the range is the next threshold. When it is 0 or less, no goal is
        // shown.
        var r = Levels.Range(level);
        return r.Item2 > 0 ? " / " + r.Item2 + " " + S.XpWord : "";
    }

    static string NoteQuestName(string id)
    {
        // Any id other than the two named ones falls back to the find quest.
        return id == "riddle" ? GeoLang.T("HH_NoteQuestRiddle", "Dagens uppdrag: lös gåtor")
             : id == "thanks" ? GeoLang.T("HH_NoteQuestThanks", "Veckans uppdrag: tacka för lappar")
             : GeoLang.T("HH_NoteQuestFind", "Dagens uppdrag: hitta andras lappar");
    }

    static string NoteCounts(Data d)
    {
        return string.Format(GeoLang.T("HH_NotesCounts", "{0} hittade · {1} gåtor lösta · {2} egna · {3} tack"),
            d.NotesFound, d.NotesSolved, d.NotesMine, d.NotesThanks);
    }
    static string LanternText(Data d)
    {
        if (d.Lanterns < 0) return "";
        return string.Format(GeoLang.T("HH_LanternCount", "Lyktor: {0}"), d.Lanterns);
    }

    // Bläckraden för en egen lapp: antal tack och hur länge bläcket räcker.
    static string NoteInk(int thanks, int fading, int days)
    {
        // Zero thanks adds nothing and a negative day count leaves out the ink part. Example: 3
        // thanks, fading 0 and 5 days gives the plural thanks text and the days text joined by a
        // dot.
        var parts = new List<string>();
        if (thanks == 1) parts.Add(S.NoteThanksOne);
        else if (thanks > 1) parts.Add(string.Format(S.NoteThanksN, thanks));
        if (days >= 0) parts.Add(fading == 1 ? S.NoteFading : string.Format(S.NoteInkDays, days));
        return string.Join("  ·  ", parts);
    }

    // ---------------------------------------------------------------- kamera
    void SetView(Vector3 pos, Vector3 look, bool snap = false)
    {
        // Example: an eye 5 m from its look point is moved back along the same line to 7 m.
        if (Portrait) pos = look + (pos - look) * 1.4f;   // stående: backa lite för att få plats
        // For a look point deep in the far hall, the eye is pulled to z at most -7.9, so it stands
        // at least inside the passage band rather than in the big hall.
        if (look.z < -8.2f) pos.z = Mathf.Min(pos.z, -7.9f);
        // Clamping happens before the angles are worked out, so the view still aims at the look
        // point from where the eye can really stand.
        pos = ClampEye(pos);
        Vector3 dir = look - pos;
        // Yaw is measured around Y from +Z: looking along +Z gives 0° and along +X gives 90°.
        _yawTo = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        // Elevation is negated because a positive X rotation in Unity tilts the view down. It is
        // kept within -40° to 55°, the same limits used when dragging.
        _pitchTo = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -40f, 55f);
        _eyeTo = pos;
        // Without snap, only the targets change and `Update` eases the camera toward them.
        if (snap)
        {
            _eye = _eyeTo;
            _yaw = _yawTo;
            _pitch = _pitchTo;
        }
    }

    // Håller ögat inne i rummet: stora salen, den bortre salen och passagen emellan.
    static Vector3 ClampEye(Vector3 p)
    {
        // The dividing wall lies at z = -8. Within 0.6 on either side of it is the narrow passage.
        float wall = -8f;
        if (p.z >= wall + 0.6f)
        {
            // Big hall.
            p.x = Mathf.Clamp(p.x, -6f, 8.5f);
            p.y = Mathf.Clamp(p.y, 1.2f, 4.7f);
            p.z = Mathf.Min(p.z, 7.4f);
        }
        else if (p.z <= wall - 0.6f)
        {
            // Far hall, which is narrower and lower.
            p.x = Mathf.Clamp(p.x, -5.4f, 5.4f);
            p.y = Mathf.Clamp(p.y, 1.2f, 4.1f);
            p.z = Mathf.Max(p.z, -17.4f);
        }
        else
        {
            // Passage. Example: (3, 2, -8.2) falls in this band and becomes (0.9, 2, -8.2).
            p.x = Mathf.Clamp(p.x, -0.90000004f, 0.90000004f);
            p.y = Mathf.Clamp(p.y, 1.2f, 2.5f);
        }
        return p;
    }

    void SnapCamera()
    {
        // `View` supplies the eye position and the look point for the current station.
        var view = View(Order[_station]);
        SetView(view.Item1, view.Item2, true);
    }

    void Update()
    {
        if (!_open) return;
        // The back button is hidden while busy. It is toggled only when its state differs, to
        // avoid setting it every frame.
        if (_back.gameObject.activeSelf == _busy) _back.gameObject.SetActive(!_busy);
        if (!_busy)
        {
            KeyNav.Handle(_panel, Close, new (Key, Func<Button>)[]
            {
                (Key.LeftArrow, () => _prev),
                (Key.RightArrow, () => _next),
            });
            HandlePointer();
        }
        var cam = Camera.main;
        if (cam == null) return;
        // Smoothing that does not depend on frame rate. At 60 fps k is about 0.049, and rotation
        // closes its gap 1.6 times faster than position.
        float k = 1f - Mathf.Exp(-Time.deltaTime * 3f);
        _eye = Vector3.Lerp(_eye, _eyeTo, k);
        _yaw = Mathf.LerpAngle(_yaw, _yawTo, k * 1.6f);
        _pitch = Mathf.Lerp(_pitch, _pitchTo, k * 1.6f);
        // `_eye` is relative to `Origin`, the room's world position.
        cam.transform.position = Origin + _eye;
        // In portrait, the view tilts down by 0.14 of the field of view: 8.4° at a 60° field of
        // view.
        cam.transform.rotation = Quaternion.Euler(_pitch + (Portrait ? cam.fieldOfView * 0.14f : 0f), _yaw, 0f);
    }

    static bool OverUi(int touchId = -1)
    {
        var es = EventSystem.current;
        if (es == null) return false;
        // A negative id checks the default pointer (mouse). Otherwise the given touch is checked.
        return touchId < 0 ? es.IsPointerOverGameObject() : es.IsPointerOverGameObject(touchId);
    }

    void Walk(float meters)
    {
        // Uses the target yaw rather than the eased yaw, so repeated steps follow where the camera
        // is heading.
        Vector3 forward = Quaternion.Euler(0f, _yawTo, 0f) * Vector3.forward;
        _eyeTo = ClampEye(_eyeTo + forward * meters);
    }

    // Två fingrar går framåt/bakåt, hjulet likaså; dra vrider blicken, ett tryck väljer.
    void HandlePointer()
    {
        var touch = Touchscreen.current;
        if (touch != null && touch.touches.Count >= 2
            && touch.touches[0].press.isPressed && touch.touches[1].press.isPressed)
        {
            // Walks by the change in finger spread: spreading 100 px moves 1.2 m forward. The
            // first two-finger frame only records the spread.
            float dist = Vector2.Distance(touch.touches[0].position.ReadValue(), touch.touches[1].position.ReadValue());
            if (_pinch > 0f) Walk((dist - _pinch) * 0.012f);
            _pinch = dist;
            // Marks a drag so that lifting the fingers is not taken as a tap.
            _dragging = true;
            return;
        }
        // Reset so the next pinch starts from its own first frame instead of jumping.
        _pinch = 0f;

        var mouse = Mouse.current;
        if (mouse != null && !OverUi())
        {
            float wheel = mouse.scroll.ReadValue().y;
            // Each wheel notch moves a fixed 0.6 m, whatever the scroll amount.
            if (Mathf.Abs(wheel) > 0.01f) Walk(wheel > 0f ? 0.6f : -0.6f);
        }

        var pointer = Pointer.current;
        if (pointer == null) return;
        Vector2 pos = pointer.position.ReadValue();
        int touchId = touch != null && touch.primaryTouch.press.isPressed ? touch.primaryTouch.touchId.ReadValue() : -1;
        if (pointer.press.wasPressedThisFrame)
        {
            _pressPos = pos;
            // Both the touch id and the default pointer are checked, so a press that started on UI
            // is found either way.
            _pressUi = OverUi(touchId) || OverUi();
            _dragging = false;
        }
        if (pointer.press.isPressed && !_pressUi)
        {
            // A move of more than 14 px turns the press from a possible tap into a drag.
            if (!_dragging && (pos - _pressPos).magnitude > 14f) _dragging = true;
            if (_dragging)
            {
                Vector2 delta = pointer.delta.ReadValue();
                // About 110° of turn across the screen width, with widths below 400 px treated as
                // 400. On a 1100 px screen that is 0.1° per pixel. Current and target are set
                // together so the view follows the finger without easing.
                float k = 110f / Mathf.Max(400f, Screen.width);
                _yawTo -= delta.x * k;
                _yaw = _yawTo;
                _pitchTo = Mathf.Clamp(_pitchTo + delta.y * k * 0.8f, -40f, 55f);
                _pitch = _pitchTo;
            }
        }
        if (pointer.press.wasReleasedThisFrame)
        {
            // Only a press that did not drag and did not start on UI counts as a tap.
            if (!_dragging && !_pressUi) Tap(pos);
            _dragging = false;
        }
    }

    void Tap(Vector2 screen)
    {
        var cam = Camera.main;
        if (cam == null) return;
        Ray ray = cam.ScreenPointToRay(screen);
        // A 0.15 m sphere cast reaching 60 m. A sign anywhere along the ray wins over stations and
        // the floor.
        foreach (var hit in Physics.SphereCastAll(ray, 0.15f, 60f))
        {
            var sign = hit.collider.GetComponentInParent<MuseumSignTag>();
            if (sign != null)
            {
                OpenSign(sign.Case);
                return;
            }
        }
        // Distance along the ray to the floor plane at `Origin.y`. It is used only when the ray
        // points downward; otherwise it is treated as endless.
        float floor = ray.direction.y < -0.01f ? (Origin.y - ray.origin.y) / ray.direction.y : float.MaxValue;
        // A station is picked only when it is hit before the ray reaches the floor.
        if (Physics.Raycast(ray, out RaycastHit rayHit, 60f) && rayHit.distance < floor)
        {
            var tag = rayHit.collider.GetComponentInParent<MuseumStationTag>();
            if (tag != null)
            {
                // Clears any open sign case before moving to the station.
                _signCase = -1;
                // The tagged station is looked up in `Order`. A station that is not in the order
                // is ignored.
                int i = Array.IndexOf(Order, (St)tag.Station);
                if (i >= 0) Go(i);
                return;
            }
        }
        if (floor < 60f)
        {
            // Gå mot golvpunkten, men stanna en bit före den.
            Vector3 p = ray.origin + ray.direction * floor - Origin;
            var from = new Vector3(_eye.x, 0f, _eye.z);
            var to = new Vector3(p.x, 0f, p.z);
            Vector3 step = to - from;
            // A far floor point is approached to 1.3 m short of it. Within 1.3 m the eye moves 30%
            // of the way. Example: a point 5 m ahead ends 3.7 m ahead, and a point 1 m ahead ends
            // 0.3 m ahead.
            if (step.magnitude > 1.3f) to -= step.normalized * 1.3f;
            else to = from + step * 0.3f;
            // Keeps the eye at 1.7 m height, and limits pitch to 0–20° so the view looks ahead
            // after the step.
            _eyeTo = ClampEye(new Vector3(to.x, 1.7f, to.z));
            _pitchTo = Mathf.Clamp(_pitchTo, 0f, 20f);
        }
    }

    Transform Group(St s, string name)
    {
        var group = new GameObject(name).transform;
        group.SetParent(_room, false);
        // The tag is what lets `Tap` map a hit on any child object back to this station.
        group.gameObject.AddComponent<MuseumStationTag>().Station = (int)s;
        return group;
    }

    static Transform P(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default) =>
        Avatar.Prim(t, parent, pos, scale, m, euler);

    static TextMesh Label(Transform parent, string text, Vector3 pos, Vector3 euler, float charSize, Color c,
                          int size = 64, FontStyle style = FontStyle.Bold)
    {
        // The label is put on the world-only layer used for text in the scene.
        var go = new GameObject("Label") { layer = PlaceMarker.WorldOnlyLayer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(euler);
        // Glyphs are requested before the TextMesh is set up, so the characters at this size and
        // style are in the font texture.
        Ui.Font.RequestCharactersInTexture(text, size, style);
        var tm = go.AddComponent<TextMesh>();
        tm.font = Ui.Font;
        go.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        tm.text = text;
        tm.fontSize = size;
        tm.characterSize = charSize;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.fontStyle = style;
        tm.color = c;
        return tm;
    }

    static string Short(string s, int max) =>
        !string.IsNullOrEmpty(s) && s.Length > max ? s.Substring(0, max - 1) + "…" : s ?? "";
}
