/*
 * Lets the player sit on a nearby bench and shows rotating "thoughts" in a bubble above the head
 * while seated. Update polls every frame. When standing still and not blocked by any overlay, it
 * checks now and then for a bench within reach and snaps the player onto it. While seated it
 * stands the player up on any movement. It also starts a NextThought coroutine on a timer, swaps
 * in a daydream guide layer after a long sit, offers a chat button for a logged-in player near the
 * seat, and keeps the bubble, trail circles and that button placed over the head. The buttons are
 * built once in Build and always invoke whatever _bubbleTap or _shareTap the latest ShowBubble or
 * CheckShare stored. StandUp undoes the sit: it hides the UI, stops speech, restores the guide
 * layer and stops every coroutine this component started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Walk up and rest on a bench for a moment.
///
/// While sitting, a thought bubble over the head takes turns between:
///   1 a PLACE close by — its name and the story would tell
///   2 a TALK you were in — the latest line
///   3 a BADGE you earned, or a CODE you are running
///   4 a CHALLENGE still left today, or your streak
/// and after a while alone, the old county map.
///
/// Someone right next to the bench can be written to from a panel
/// below the seat. Sitting down does nothing to you — no score, no
/// time, no moving people around.
/// </summary>
public class BenchSit : MonoBehaviour
{
    /// <summary>
    /// Search radius passed to WorldDecor.NearestBench around the player's position.
    /// </summary>
    private const float Reach = 1.6f;
    private const float IdleBefore = 1.2f;
    private const float FirstThought = 2.5f;   // a short while, then it is ours
    private const float ThoughtEvery = 7f;     // chatter, not a tutorial
    private const float DaydreamAfter = 16f;

    private PlayerController _player;
    private Hud _hud;

    private bool _sitting;
    private Vector3 _seat;
    private float _yaw;
    /// <summary>
    /// A negative value means the still-standing timer is not running; Update also pushes it into
    /// the future to space out bench checks.
    /// </summary>
    private float _idleSince = -1f;
    private float _sitSince;
    private float _nextThought;
    private float _nextShare;
    /// <summary>
    /// Together with _hasLeft, remembers the seat just left, so standing still in front of it does
    /// not sit the player straight back down.
    /// </summary>
    private Vector3 _leftSeat;
    private bool _hasLeft;
    /// <summary>
    /// Taken modulo 4 to pick the kind of thought; it advances on every try, so the next thought
    /// starts with the kind after the last one tried.
    /// </summary>
    private int _thoughtIndex;
    /// <summary>
    /// Guide layer that was active before the daydream, put back by EndDaydream.
    /// </summary>
    private string _daydreamPrev;
    private bool _daydream;

    // The sitting thought bubble
    private RectTransform _bubble;
    private RectTransform _trail1;
    private RectTransform _trail2;
    private RectTransform _share;
    private RawImage _bubbleImg;
    private Text _bubbleText;
    private Text _shareText;
    /// <summary>
    /// Set by ShowBubble and CheckShare; the button listeners read these at click time, so each
    /// click runs the latest action.
    /// </summary>
    private Action _bubbleTap;
    private Action _shareTap;
    /// <summary>
    /// Downloaded picture owned by this component, destroyed when replaced or when the bubble
    /// hides.
    /// </summary>
    private Texture2D _tex;
    /// <summary>
    /// Records that Speech.Speak was called, so StandUp stops speech only in that case.
    /// </summary>
    private bool _spoke;

    public static BenchSit Instance { get; private set; }
    public static bool Sitting => Instance != null && Instance._sitting;
    /// <summary>
    /// Instance is set before Build runs, and Build needs _hud, so the fields must be assigned
    /// first.
    /// </summary>
    public static BenchSit Create(PlayerController player, Hud hud)
    {
        var b = new GameObject("BenchSit").AddComponent<BenchSit>();
        b._player = player;
        b._hud = hud;
        Instance = b;
        b.Build();
        return b;
    }

    /// <summary>
    /// True while any card, quiz, TV, dock panel, travel map or big map covers the view, and also
    /// when there is no HUD.
    /// </summary>
    private bool Blocked()
    {
        var g = GameBootstrap.Instance;
        return ObjectScene.Covering || _hud == null || _hud.CardOpen ||
               _hud.QuizOpen || Tv.Active ||
               (Dock.Instance != null && Dock.Instance.AnyPanelOpen) ||
               (g != null && ((g.TravelMap != null && g.TravelMap.IsOpen) ||
                              (g.Map != null && g.Map.IsBig)));
    }

    private void Update()
    {
        if (_player == null || _player.Avatar == null) return;

        Vector3 p = _player.transform.position;
        // Counts as still only when the avatar is almost stopped and no walk is in progress.
        bool still = _player.Avatar.Speed < 0.05f && !_player.Walking;

        if (!_sitting)
        {
            if (!still || Blocked()) { _idleSince = -1f; return; }
            if (_idleSince < 0) _idleSince = Time.time;
            if (Time.time - _idleSince < IdleBefore) return;
            // Example: the player has been still since t, so this first runs at t+1.2 and sets
            // _idleSince to t+3.2. The test above then returns until Time.time reaches t+4.4,
            // which gives one bench lookup about every 3.2 s while the player stays still.
            _idleSince = Time.time + 2f; // a check now and then, not one per frame

            if (WorldDecor.NearestBench(p, Reach, out var seat, out var yaw))
            {
                // Back in front of the bench it just got off — not until
                // one has walked out from under it and stood again.
                var same = seat - _leftSeat; same.y = 0;
                // Sits down unless this is the bench just left; a different bench (seat more than
                // 0.5 away) or having moved over 3 units from the old seat allows it.
                if (!_hasLeft || same.magnitude > 0.5f ||
                    Vector3.Distance(new Vector3(p.x, 0, p.z),
                                     new Vector3(_leftSeat.x, 0, _leftSeat.z)) > 3f)
                    SitDown(seat, yaw);
            }
            // Once the player is more than 3 units from the old seat, the memory of it is cleared.
            if (_hasLeft && Vector3.Distance(new Vector3(p.x, 0, p.z),
                new Vector3(_leftSeat.x, 0, _leftSeat.z)) > 3f) _hasLeft = false;
            return;
        }

        // Sat down. Walk away, and the view is back.
        Vector3 off = p - _seat; off.y = 0;
        // Any step, a drift over 0.3 from the seat, a covering scene or an open quiz ends the sit.
        if (!still || off.magnitude > 0.3f || ObjectScene.Covering ||
            _hud.QuizOpen) { StandUp(); return; }
        // The facing is re-applied every frame so the player keeps looking out from the bench.
        _player.transform.rotation = Quaternion.Euler(0, _yaw, 0);

        float age = Time.time - _sitSince;
        // A thought comes every ThoughtEvery seconds once the first one is
        // through.
        if (age > FirstThought && Time.time >= _nextThought && !Blocked())
        {
            // The next time is set before the coroutine starts, because the chat lookup inside it
            // can take several frames.
            _nextThought = Time.time + ThoughtEvery;
            StartCoroutine(NextThought());
        }
        // A long quiet sit brings the old map.
        if (!_daydream && age > DaydreamAfter) StartDaydream();

        // Someone close by, checked now and then.
        if (Time.time >= _nextShare)
        {
            _nextShare = Time.time + 2f;
            CheckShare();
        }

        // The thought floats above the head; the panel below it, so
        // it can be answered while sitting.
        Place(_bubble, 3.4f, 0);
        // The trail circles sit lower and to the left of the bubble, leading from the head up to
        // it.
        Place(_trail1, 2.55f, -40f);
        Place(_trail2, 2.25f, -62f);
        // A dir of -1 anchors the share panel to the player's feet and hangs it below.
        Place(_share, 1f, 0, -1);

        // All four pieces are hidden while a popup is open, and shown again when it closes.
        bool open = Ui.PopupOpen(_hud.Canvas);
        foreach (var r in new[] { _bubble, _trail1, _trail2, _share })
            Ui.Hide(r, open);
    }

    private void SitDown(Vector3 seat, float yaw)
    {
        _sitting = true;
        // Takes the bench's x and z but keeps the player's own height.
        _seat = new Vector3(seat.x, _player.transform.position.y, seat.z);
        _yaw = yaw;
        // The controller is switched off around the teleport because an enabled
        // CharacterController can override a direct transform move.
        var cc = _player.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;
        _player.transform.position = _seat;
        if (cc != null) cc.enabled = true;
        _player.transform.rotation = Quaternion.Euler(0, yaw, 0);
        _player.Avatar.Sit = true;
        _sitSince = Time.time;
        _nextThought = Time.time + FirstThought;
        _thoughtIndex = 0;   // a sit always starts with a place
        // The first nearby-player check comes 1 s into the sit.
        _nextShare = Time.time + 1f;
        Debug.Log($"Sätter sig på bänken ({seat.x:0},{seat.z:0})");
    }

    private void StandUp()
    {
        _sitting = false;
        _idleSince = -1f;
        _hasLeft = true;
        // Stored so Update can recognise this bench when the player stands still in front of it
        // again.
        _leftSeat = _seat;
        if (_player.Avatar != null) _player.Avatar.Sit = false;
        HideBubble();
        _share.gameObject.SetActive(false);
        if (_spoke) { Speech.Stop(); _spoke = false; }
        EndDaydream();
        // Stops pending NextThought and LoadImage runs so they cannot show anything after the sit
        // ends.
        StopAllCoroutines();
    }

    /// <summary>
    /// A long quiet sit shows the old county economic map as the guide layer.
    /// The previous guide layer comes back on standing up.
    /// </summary>
    private void StartDaydream()
    {
        _daydream = true;
        // Saved, and _daydream set, even when returning below, so EndDaydream can still run and
        // the daydream is tried only once per sit.
        _daydreamPrev = HistoricGround.GuideLayer;
        // Not while a place is still showing its historic layer —
        // that one is looked at properly, not in passing.
        if (!string.IsNullOrEmpty(HistoricGround.Layer)) return;
        HistoricGround.GuideLayer = "hek";
        Debug.Log("Dagdröm: Häradsekonomiska kartan");
    }

    private void EndDaydream()
    {
        if (!_daydream) return;
        _daydream = false;
        // Restores the old layer only if the daydream layer is still showing; a layer changed by
        // something else in the meantime is left alone.
        if (HistoricGround.GuideLayer == "hek" && _daydreamPrev != "hek")
            HistoricGround.GuideLayer = _daydreamPrev;
    }

    // ---------------- the thoughts ----------------

    private IEnumerator NextThought()
    {
        // Up to four tries, one per kind; the first kind that shows something ends the run. If
        // none do, the bubble is hidden.
        for (int tries = 0; tries < 4; tries++)
        {
            int which = _thoughtIndex++ % 4;
            bool shown = false;

            if (which == 0) shown = ShowMemory();
            else if (which == 1)
            {
                (int id, string n, string t, bool mine, int left)? c = null;
                bool done = false;
                // Waits for ChatPanel.Latest to report through the callback, then gives up if the
                // player stood up in the meantime.
                yield return ChatPanel.Latest(x => { c = x; done = true; });
                if (!_sitting) yield break;
                if (done && c.HasValue) shown = ShowChat(c.Value);
            }
            else if (which == 2) shown = ShowPrize();
            else shown = ShowQuest();

            if (shown) yield break;
        }
        HideBubble();
    }

    /// <summary>
    /// A place close by that has a story, with a little chance in the
    /// distance so it is not always the same one. Clicking it opens the
    /// place the same way a click on the map does.
    /// </summary>
    private bool ShowMemory()
    {
        var g = GameBootstrap.Instance;
        if (g == null || g.Places == null || GameBootstrap.Frame == null) return false;

        HhPlace best = null;
        // This is a squared distance, so only places within 400 units can win (sqrt 160000 = 400).
        float bestDist = 160000f;
        Vector3 p = _player.transform.position;
        foreach (var h in g.Places.Places)
        {
            if (h == null || !h.HasPosition || PlaceManager.IsInfoOnly(h) ||
                string.IsNullOrWhiteSpace(h.Description)) continue;
            var (lx, lz) = GameBootstrap.Frame.ToLocal(h.Latitude, h.Longitude);
            float dx = (float)lx - p.x;
            float dz = (float)lz - p.z;
            float dist = dx * dx + dz * dz;
            // The random factor lets close rivals swap. Example: places at 100 and 110 units give
            // 10000 and 12100, and 10000×1.3 = 13000 can lose to 12100×0.7 = 8470.
            dist *= UnityEngine.Random.Range(0.7f, 1.3f);
            if (dist < bestDist) { bestDist = dist; best = h; }
        }
        if (best == null) return false;

        string text = Clean(best.Description);
        // Cuts the text to 139 characters and adds an ellipsis, so it is 140 at most.
        if (text.Length > 140) text = text.Substring(0, 139).TrimEnd() + "…";
        var place = best;
        // The bubble text uses rich text, so the name and the text pass through Esc to turn angle
        // brackets into harmless look-alikes.
        ShowBubble("<b>" + Esc(place.Name) + "</b>\n" + Esc(text), place.Image, () =>
        {
            if (GameBootstrap.Frame == null) return;
            var (tx, tz) = GameBootstrap.Frame.ToLocal(place.Latitude, place.Longitude);
            // Stands up before travelling, so the bubble is gone before the view moves.
            StandUp();
            GameBootstrap.Instance?.Places?.GoTo(new Vector3((float)tx, 0, (float)tz), false);
        });
        // Reads the place aloud only when speech is available and no quiz music is playing.
        if (Speech.Available && !MusicDirector.QuizActive)
        {
            Speech.Speak(Speech.PlaceText(place.Name, null, place.Description));
            _spoke = true;
        }
        return true;
    }

    private bool ShowChat((int id, string name, string text, bool mine, int left) c)
    {
        // Own messages use the "you" label; others fall back to "#id" when no name is known.
        string who = c.mine ? S.ChatYou : string.IsNullOrEmpty(c.name) ? "#" + c.id : c.name;
        string txt = c.text.Length > 120 ? c.text.Substring(0, 119) + "…" : c.text;
        // Copied to locals so the click action keeps this message's id and name.
        int with = c.id;
        string name = c.name;
        ShowBubble($"<b>{Esc(who)}:</b> {Esc(txt)}", null, () =>
        {
            StandUp();
            ChatPanel.Instance?.OpenThread(with, name);
        });
        return true;
    }

    private bool ShowPrize()
    {
        // A badge comes first, using the last entry in Earned; an active code is shown only when
        // no badge has been earned.
        var earned = AccountExtras.Earned;
        if (earned.Count > 0)
        {
            var last = earned[earned.Count - 1];
            ShowBubble($"{GeoLang.T("WalkBadges", "Märken")}: {last.Title()}", null, () =>
            {
                StandUp();
                AlbumPanel.Instance?.Toggle();
            });
            return true;
        }
        var active = AccountExtras.ActiveNow;
        if (active.Count > 0)
        {
            ShowBubble(string.Format(GeoLang.T("CodeActiveRow", "Kod aktiv: {0}"), AccountExtras.Describe(active[0])), null, () =>
            {
                StandUp();
                AlbumPanel.Instance?.Toggle();
            });
            return true;
        }
        return false;
    }

    private bool ShowQuest()
    {
        var q = Quests.Instance;
        if (q == null) return false;
        // Shows the first unfinished challenge of today with its progress; when all are done, it
        // shows the streak if it is above zero.
        foreach (var x in q.Today)
        {
            if (x.done) continue;
            ShowBubble(Quests.Text(x) + "  " + x.progress + "/" + x.target, null,
                       () => { StandUp(); AlbumPanel.Instance?.Toggle(); });
            return true;
        }
        if (q.Streak > 0)
        {
            ShowBubble(string.Format(S.StreakDays, q.Streak), null,
                       () => { StandUp(); AlbumPanel.Instance?.Toggle(); });
            return true;
        }
        return false;
    }

    /// <summary>Offer a chat with a logged-in player standing right by the bench.</summary>
    private void CheckShare()
    {
        var online = OnlinePlayers.Instance;
        // Offers a chat only to a logged-in player, and only for someone within 3.5 units of the
        // seat.
        if (online != null && Session.LoggedIn &&
            online.Nearest(_seat, 3.5f, out int id, out string name))
        {
            _shareText.text = (string.IsNullOrEmpty(name) ? "#" + id : name) + "  ·  " + S.ChatTitle;
            // Rebuilt on every check, about every 2 s, so a tap always opens the thread with the
            // current nearest player.
            _shareTap = () =>
            {
                StandUp();
                ChatPanel.Instance?.OpenThread(id, name);
            };
            _share.gameObject.SetActive(true);
            return;
        }
        _share.gameObject.SetActive(false);
    }

    // ---------------- sitting thought bubble ----------------

    private void Build()
    {
        var canvas = _hud.Canvas;

        // The trail of little circles between you and the thought
        _trail2 = Ui.Circle(canvas, "ThoughtTrail2", 18, Ui.Paper);
        // The two trail circles are 18 and 30 pixels across.
        _trail1 = Ui.Circle(canvas, "ThoughtTrail1", 30, Ui.Paper);

        _bubble = Ui.Panel(canvas, "Thought", Ui.Paper, true);
        // Starting width is 760 on mobile and 620 elsewhere; ShowBubble narrows it to fit the
        // canvas.
        _bubble.sizeDelta = new Vector2(Dock.Mobile ? 760f : 620f, 170f);
        var btn = _bubble.gameObject.AddComponent<Button>();
        btn.targetGraphic = _bubble.GetComponent<Image>();
        btn.onClick.AddListener(() => _bubbleTap?.Invoke());

        // The picture slot is pinned to the left middle, 134 square and 18 in from the edge; text
        // with a picture starts at 170, just past it.
        var imgGo = new GameObject("Img", typeof(RectTransform), typeof(RawImage));
        _bubbleImg = imgGo.GetComponent<RawImage>();
        _bubbleImg.rectTransform.SetParent(_bubble, false);
        _bubbleImg.rectTransform.anchorMin = _bubbleImg.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        _bubbleImg.rectTransform.pivot = new Vector2(0f, 0.5f);
        _bubbleImg.rectTransform.anchoredPosition = new Vector2(18f, 0f);
        _bubbleImg.rectTransform.sizeDelta = new Vector2(134f, 134f);
        _bubbleImg.raycastTarget = false;

        _bubbleText = Ui.Label(_bubble, "Text", "", 26, Ui.Ink, TextAnchor.MiddleLeft);
        _bubbleText.supportRichText = true;
        _bubbleText.raycastTarget = false;
        // The text shrinks from 26 down to 16 to fit, and anything still too long is cut off.
        _bubbleText.resizeTextForBestFit = true;
        _bubbleText.resizeTextMinSize = 16;
        _bubbleText.resizeTextMaxSize = 26;
        _bubbleText.verticalOverflow = VerticalWrapMode.Truncate;
        foreach (var w in new[] { _trail1, _trail2 })
            w.GetComponent<Image>().raycastTarget = false;

        _share = Ui.Panel(canvas, "ShareBench", Palette.Primary, true);
        _share.sizeDelta = new Vector2(520f, 70f);
        var sb = _share.gameObject.AddComponent<Button>();
        sb.targetGraphic = _share.GetComponent<Image>();
        sb.onClick.AddListener(() => _shareTap?.Invoke());
        _shareText = Ui.Label(_share, "Text", "", 28, Color.white, TextAnchor.MiddleCenter);
        _shareText.raycastTarget = false;
        _shareText.resizeTextForBestFit = true;
        _shareText.resizeTextMinSize = 16;
        _shareText.resizeTextMaxSize = 28;
        Ui.Stretch(_shareText.rectTransform, 12);

        // Everything starts hidden until the first sit.
        HideBubble();
        _share.gameObject.SetActive(false);
    }

    private void ShowBubble(string text, string image, Action tap)
    {
        _bubbleText.text = text;
        _bubbleTap = tap;

        bool hasImg = !string.IsNullOrEmpty(image);
        // The picture is hidden until LoadImage finishes, so an old image never shows beside new
        // text.
        _bubbleImg.gameObject.SetActive(false);
        _bubbleText.rectTransform.anchorMin = new Vector2(0f, 0f);
        _bubbleText.rectTransform.anchorMax = new Vector2(1f, 1f);
        _bubbleText.rectTransform.offsetMin = new Vector2(hasImg ? 170f : 28f, 20f);
        _bubbleText.rectTransform.offsetMax = new Vector2(-28f, -20f);

        var cr = _hud.Canvas.rect;
        // Keeps the bubble narrower than the canvas minus the dock margins and a further
        // DaydreamAfter (16) units.
        _bubble.sizeDelta = new Vector2(Mathf.Min(Dock.Mobile ? 760f : 620f,
            cr.width - Dock.EdgeMargin - Dock.Inset - DaydreamAfter), 170f);

        foreach (var r in new[] { _bubble, _trail1, _trail2 })
        { r.gameObject.SetActive(true); r.SetAsLastSibling(); }
        if (hasImg) StartCoroutine(LoadImage(image));
    }

    private void HideBubble()
    {
        foreach (var r in new[] { _bubble, _trail1, _trail2 })
            if (r != null) r.gameObject.SetActive(false);
        if (_tex != null) { Destroy(_tex); _tex = null; }
    }

    private IEnumerator LoadImage(string url)
    {
        using (var req = UnityWebRequestTexture.GetTexture(Net.Image(url)))
        {
            // The download is abandoned after 15 s.
            req.timeout = 15;
            yield return req.SendWebRequest();
            // The result is dropped if the player stood up meanwhile or the request failed.
            if (!_sitting || req.result != UnityWebRequest.Result.Success) yield break;
            var tex = DownloadHandlerTexture.GetContent(req);
            if (tex == null) yield break;

            if (_tex != null) Destroy(_tex);
            _tex = tex;
            _bubbleImg.texture = tex;
            // The uvRect crops the middle square. Example: 200×100 gives ar 2 and Rect(0.25, 0,
            // 0.5, 1); 100×200 gives Rect(0, 0.25, 1, 0.5).
            float ar = (float)tex.width / Mathf.Max(1, tex.height);
            _bubbleImg.uvRect = ar > 1f
                ? new Rect((1f - 1f / ar) / 2f, 0f, 1f / ar, 1f)
                : new Rect(0f, (1f - ar) / 2f, 1f, ar);
            _bubbleImg.gameObject.SetActive(true);
        }
    }

    /// <summary>Put a panel over a point just above the player's head.</summary>
    private void Place(RectTransform r, float height, float dx, int dir = 1)
    {
        // Only panels that are currently shown are moved.
        if (r == null || !r.gameObject.activeSelf) return;
        var cam = Camera.main;
        if (cam == null) return;
        Vector3 sp = cam.WorldToScreenPoint(_player.transform.position +
                                            Vector3.up * (dir > 0 ? height : 0f));
        // When the head point is behind the camera, the panel keeps its last position.
        if (sp.z < 0) return;
        // The null camera assumes a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_hud.Canvas, sp, null, out var lp);

        var cr = _hud.Canvas.rect;
        r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
        // The pivot is at the bottom edge for panels above the head and at the top edge for the
        // one below.
        r.pivot = new Vector2(0.5f, dir > 0 ? 0 : 1);
        float half = r.sizeDelta.x / 2f;
        // Clamps the centre so the whole width stays between the left edge margin and the right
        // inset.
        float x = Mathf.Clamp(lp.x + dx, cr.xMin + Dock.EdgeMargin + half,
                              cr.xMax - Dock.Inset - half);
        // The bubble is lifted a further 40 above its point; the share panel sits 40 below the
        // feet.
        float y = dir > 0 ? lp.y + (r == _bubble ? 40f : 0) : lp.y - 40f;
        r.anchoredPosition = new Vector2(x, y);
    }

    // ---------------- text ----------------

    private static string Esc(string s) =>
        (s ?? "").Replace("<", "‹").Replace(">", "›");

    private static string Clean(string s)
    {
        // Tags are replaced with spaces before entities are decoded, so decoded brackets stay as
        // text (Esc changes them later), and runs of whitespace collapse to one space.
        s = Regex.Replace(s ?? "", "<[^>]+>", " ");
        s = WebUtility.HtmlDecode(s);
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
}
