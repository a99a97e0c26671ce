/*
 * Builds a small 3D room far below the game world and shows a scrolling text card beside it, for a
 * map place, another user's card or a note left on the map. Each open runs a coroutine that fades
 * to black, stores fog, camera and player state in EnterWorld, builds the room under one root
 * transform, fills and lays out the card, then fades back in. Close runs the reverse, and
 * LeaveWorld puts back what was stored. The _busy flag ignores a second open or close while either
 * coroutine runs. Note, riddle and chat actions post to the notes or chat endpoints, parse the
 * JSON reply loosely, and check that the same note is still open before changing any state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Marker clicked opens a room instead of the on-map card: the surroundings
/// fade away and a themed room is built around the item while the camera
/// sways around it. Pictures hang on the wall and the text scrolls in a card
/// beside it, so it stays readable on tv/mobile.
/// </summary>
public class ObjectScene : MonoBehaviour
{
    /// <summary>
    /// Every room is built under a root at this point, 2500 units below the world. EnterWorld cuts
    /// the camera's far plane to 300, so nothing of the world above can show inside the room.
    /// </summary>
    static readonly Vector3 Origin = new Vector3(0f, -2500f, 0f); // apart from the world
    /// <summary>
    /// Replaced by the camera's actual far clip plane in EnterWorld before it is changed, so
    /// LeaveWorld restores whatever the camera had.
    /// </summary>
    float _far = 1500f; // restored when the room closes

    public Hud Hud;
    public PlayerController Player;
    public FollowCamera Cam;
    public static ObjectScene Instance { get; private set; }
    /// <summary>
    /// True from EnterWorld until LeaveWorld. That starts after the fade to black on opening and
    /// ends while the screen is still black on closing.
    /// </summary>
    public static bool IsOpen { get { return Instance != null && Instance._open; } }
    public static bool Covering { get { return IsOpen || MuseumRoom.IsOpen; } }

    /// <summary>
    /// On mobile the inline writing row is never shown, and the single chat button takes its place.
    /// On other devices it is the other way round. Passing false hides both.
    /// </summary>
    void ShowChatRow(bool on)
    {
        _chatRow.gameObject.SetActive(on && !Dock.Mobile);
        if (_chatOpen != null) _chatOpen.gameObject.SetActive(on && Dock.Mobile);
    }
    public System.Action OnClaim;

    /// <summary>
    /// _open spans EnterWorld to LeaveWorld. _busy covers the whole open or close coroutine,
    /// including both fades and, for a note, its server request. Open, OpenNote, OpenUser and Close
    /// all return early while it is set.
    /// </summary>
    bool _open, _busy;
    Transform _room;
    Vector3 _focus;
    /// <summary>
    /// Camera orbit values read by Update each frame. Every room builder sets its own _radius,
    /// _height and _focus, and EnterWorld resets _angle to zero.
    /// </summary>
    float _radius = 6.5f;
    float _height = 2.4f;
    float _angle;
    /// <summary>
    /// _textures follows the order of _images and holds up to six downloaded pictures, with null
    /// for a failed download. _frames holds the frame canvases in the order Frame built them. The
    /// gallery only swaps the picture on the first one.
    /// </summary>
    readonly List<Texture2D> _textures = new List<Texture2D>();
    readonly List<Renderer> _frames = new List<Renderer>();
    List<string> _images = new List<string>();
    int _imageIndex;
    AudioSource _voice, _music;
    string _audioUrl, _musicUrl, _moreUrl;
    string _speakText; // text read aloud when no audio file exists
    /// <summary>
    /// Zero means no speech is running. When speech starts this is set 1.5 s ahead, and Update ends
    /// the speaking state only after that time and once Speech.Speaking is false, which gives
    /// speech time to begin.
    /// </summary>
    float _speakingUntil; // while reading — keep the music down
    /// <summary>
    /// The width SetText measures the body text at. LayoutInside sets it to the card's inner width,
    /// so it matches the text window.
    /// </summary>
    float _textW = 780f;
    // Panel, layout tops and wraps follow the canvas ratio so the same
    // controls fit the phone at hand and the tv seen from the sofa.
    RectTransform _panel, _content;
    Text _title, _subtitle, _body, _imgLabel;
    ScrollRect _scroll;
    Button _prev, _next, _listen, _musicBtn, _claim, _more;
    Image _fade;
    RectTransform _chatRow;
    InputField _chatInput;
    Button _chatSend;
    /// <summary>
    /// Kept so every chat reload and riddle update can rebuild the body with the card's own text
    /// first and the chat below it.
    /// </summary>
    string _userSub, _userInfo; // this user's card, for the chat reload
    Coroutine _chatLoop;
    float _btnW = 780f;
    float _btnY = 32f;
    /// <summary>
    /// Starts true so the first LateUpdate compares against a known value. LayoutButtons runs
    /// whenever the claim and read-more visibility no longer matches it.
    /// </summary>
    bool _twoButtons = true; // match LateUpdate's last read before the first pass
    /// <summary>
    /// BottomMask never returns a negative number, so -1 forces the first LateUpdate while open to
    /// lay out the card.
    /// </summary>
    int _layoutMask = -1; // what was on the panel at the last layout pass
    Button _chatOpen;
    bool _claimedHere;

    // the place's full-size picture, tapped from the gallery
    RectTransform _full;

    bool _fog;
    float _fogDensity;
    Color _fogColor, _bg;
    CameraClearFlags _clear;

    /// <summary>
    /// Zero means there is no chat. It is set to 0 for the viewer's own note, for an official note,
    /// for a logged-out viewer, for places, and once the server reports that the viewer cannot
    /// write.
    /// </summary>
    int _writeTo; // the user this card writes to
    string _writeName; // their name, for the chat
    BgTrack _musicTrack; // the curated place pick, its volume used on playback
    bool _musicPausedForQuiz;

    // a riddle note: its choice buttons, locked until the wait runs out
    float _lockUntil;
    readonly List<Button> _choiceBtns = new List<Button>();
    /// <summary>
    /// The outcome of the last send, shown in italics under the chat by the next LoadChat. It is
    /// cleared by the next send and by StopChat.
    /// </summary>
    string _chatStatus = "";
    int _noteId; // open note
    NoteTag _noteTag; // its tag on the map, kept in step
    Button _noteDelete, _noteReport, _noteReplies, _noteMenuBtn, _noteChat, _noteThank, _noteLantern;
    /// <summary>
    /// Integer fields are 0/1 flags or counts taken from the server's JSON. days and lanterns start
    /// at -1, which NoteInk and ShowLantern treat as "not given" and skip.
    /// </summary>
    [Serializable]
    class NoteData { public int id, cid, mine, readers, thanks, days = -1, fading, thanked, maker, official, lit, lanterns = -1; public string name, ts, text, kind, sender, logo; public NoteReplyItem[] replies; public RiddleData riddle; }
    [Serializable]
    class RiddleData { public string[] choices; public int tries, solved, @lock, solves, correct = -1; public string hint, secret; }
    RectTransform _noteMenu;
    /// <summary>
    /// The reply to an answer. A correct answer carries the secret, the solve count and the
    /// refreshed thanks and ink fields. A wrong one carries tries, lock and possibly a hint.
    /// </summary>
    [Serializable]
    class AnswerReply { public int ok, correct, tries, solves, thanks, days = -1, fading, faded, meters = -1, @lock; public string error, hint, secret; }
    NoteData _note;
    NoteReplyItem[] _replies;
    float _deleteArmed;
    int _lockText;

    /// <summary>
    /// One reply thread on the viewer's own note. with is the other user's id, which the replies
    /// button opens a chat thread with, and unread &gt; 0 adds a bullet after the name.
    /// </summary>
    [Serializable]
    internal class NoteReplyItem { public int with; public int mine, unread; public string name, last, ts; }
    [Serializable]
    class NoteReply { public int ok, faded, following; public string error, open, sealedts, name; public NoteData note; }
    [Serializable]
    class NoteThankReply { public int ok, added, thanks, days = -1, fading, faded; public string error; }
    [Serializable]
    class NoteActReply { public int ok, hidden; public string error; }
    [Serializable]
    class LanternReply { public int ok, lit, lanterns; public string error; }

    /// <summary>
    /// Hud is assigned before BuildUi because BuildUi builds the card on Hud.Canvas. The music
    /// source loops at a base volume of 0.35, and the speech and voice paths restore that value.
    /// </summary>
    public static ObjectScene Create(Hud hud, PlayerController player, FollowCamera cam)
    {
        GameObject go = new GameObject("ObjectScene");
        ObjectScene scene = go.AddComponent<ObjectScene>();
        scene.Hud = hud;
        scene.Player = player;
        scene.Cam = cam;
        Instance = scene;
        scene.BuildUi();
        scene._voice = go.AddComponent<AudioSource>();
        scene._voice.playOnAwake = false;
        scene._music = go.AddComponent<AudioSource>();
        scene._music.playOnAwake = false;
        scene._music.loop = true;
        scene._music.volume = 0.35f;
        return scene;
    }

    // a note opening on the map, read in the same room
    public void OpenNote(NoteTag t)
    {
        if (_busy || t == null) return;
        StartCoroutine(OpenNoteRoutine(t, null));
    }

    /// <summary>Test hook: the official moment's desk, without a server.</summary>
    public void OpenNoteTestOfficial(NoteTag t, string sender, string text)
    {
        if (_busy) return;
        StartCoroutine(OpenNoteRoutine(t, new NoteReply { ok = 1, note = new NoteData {
            id = t.Id, cid = 999999, mine = 0, name = sender, sender = sender,
            official = 1, lanterns = 3, ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text = text } }));
    }

    /// <summary>Test hook: the note's desk, without a server.</summary>
    public void OpenNoteTest(NoteTag t, string name, string text, bool mine, int readers)
    {
        if (_busy || t == null) return;
        StartCoroutine(OpenNoteRoutine(t, new NoteReply { ok = 1, note = new NoteData {
            id = t.Id, cid = mine ? Session.Cid : 999999, mine = mine ? 1 : 0, readers = readers,
            name = name, ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), text = text } }));
    }

    /// <summary>
    /// Fetches the note unless a preset reply is given, handles the sealed and error replies
    /// without opening, then fades to black, builds the note room and card, fades back in and
    /// starts the chat loop when writing is allowed.
    /// </summary>
    IEnumerator OpenNoteRoutine(NoteTag t, NoteReply preset)
    {
        _busy = true;
        NoteReply r = preset;
        if (r == null)
        {
            (double lat, double lon) = GameBootstrap.Frame.ToLatLon(Player.transform.position.x, Player.transform.position.z);
            // The player's position goes out as latitude and longitude with six decimals in
            // invariant culture, so the decimal separator is always a dot whatever the device's
            // culture.
            CultureInfo ci = CultureInfo.InvariantCulture;
            using (UnityWebRequest req = UnityWebRequest.Get(NotesUrl("action=open&src=hh&id=" + t.Id
                                                          + "&lat=" + lat.ToString("0.000000", ci)
                                                          + "&lon=" + lon.ToString("0.000000", ci))))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // A body that does not parse leaves r null, which gives the generic failure toast
                // below.
                try { r = JsonUtility.FromJson<NoteReply>(req.downloadHandler.text); } catch { }
            }
        }
        // A sealed note is handed to PlaceNotes to show, and no room opens. _busy is cleared first
        // so another open can follow.
        if (r != null && r.error == "sealed")
        {
            _busy = false;
            if (PlaceNotes.Instance != null) { PlaceNotes.Instance.ShowSealed(t.Id, r.open, r.sealedts, r.name, r.following == 1); }
            yield break;
        }
        // Failures become a toast. For example, error "gone" with faded 1 shows NoteFaded and also
        // removes the tag from the map, while "far" shows NoteFar and leaves the tag in place.
        if (r == null || r.ok != 1 || r.note == null)
        {
            _busy = false;
            Hud.Toast(r == null ? S.ChatFailed
                : r.error == "login" ? S.NoteLogin
                : r.error == "gone" ? (r.faded == 1 ? S.NoteFaded : S.NoteGone)
                : r.error == "far" ? S.NoteFar : S.ChatFailed, 3.5f);
            if (r != null && r.error == "gone") { if (PlaceNotes.Instance != null) PlaceNotes.Instance.Remove(t.Id); }
            yield break;
        }
        NoteData n = r.note;
        bool mine = n.mine == 1;
        _note = n;
        _noteTag = t; t.Opened = true;
        _claimedHere = false;
        // Ends any earlier chat loop before _writeTo changes, so no old loop keeps writing into
        // this card.
        StopChat();
        _noteId = n.id;
        bool official = n.official == 1;
        // Chat only goes to another user's ordinary note, and only when logged in. An official
        // note or the viewer's own note gets no chat row.
        _writeTo = (mine || official || !Session.LoggedIn) ? 0 : n.cid;
        _writeName = official && !string.IsNullOrEmpty(n.sender) ? n.sender
            : (!string.IsNullOrEmpty(n.name) ? n.name : "TelroRix");
        // The swap to the room happens behind the blackout, so the world vanishing is never seen.
        yield return Fade(1f);
        EnterWorld();
        BuildNoteRoom();
        _moreUrl = null;
        _audioUrl = null;
        _musicUrl = null;
        _musicTrack = null;
        _images = new List<string>();
        _music.Stop();
        _music.clip = null;
        // A note has no audio file, so the listen button reads the note text aloud, and only when
        // speech is available.
        _speakText = Speech.Available ? n.text : null;
        // The viewer's own note drops the leading note title. Both kinds get the date and then the
        // thanks and ink details from NoteInk.
        _userSub = (mine ? "" : S.NoteTitle + "  ·  ") + string.Format(S.NoteLeftOn, NoteDate(n.ts)) + NoteInk(n);
        _replies = mine ? n.replies : null;
        string who = mine ? S.NoteMine : (official ? string.Format(S.NoteOfficialFrom, _writeName) : string.Format(S.NoteFrom, _writeName));
        System.Text.StringBuilder nb = new System.Text.StringBuilder();
        // For the viewer's own note, each reply thread is listed under a heading. Its last message
        // is cut to 80 characters: a 100-character message becomes its first 79 characters plus an
        // ellipsis.
        if (mine && _replies != null && _replies.Length > 0)
        {
            nb.Append("\n\n<b>").Append(S.NoteRepliesTitle).Append("</b>");
            foreach (NoteReplyItem item in _replies)
            {
                string one = item.last ?? "";
                if (one.Length > 80) one = one.Substring(0, 79) + "…";
                nb.Append("\n").Append(Esc(item.name)).Append(item.unread > 0 ? " •" : "").Append(": ").Append(Esc(one));
            }
        }
        // The body is rich text: the note in italics, then the author, the riddle maker level, the
        // riddle block, a reader count for the viewer's own note, and the replies. User-written
        // parts go through Esc so they cannot add tags.
        _userInfo = "<i>" + Esc(n.text) + "</i>\n\n— " + Esc(_writeName) + (n.maker <= 0 ? "" : "  ·  " + S.RiddleMaker(n.maker)) + RiddleInfo(n)
            + (mine ? "\n\n" + (n.readers == 1 ? S.NoteReadersOne
                : n.readers > 1 ? string.Format(S.NoteReaders, n.readers) : S.NoteNoReaders) : "")
            + nb.ToString();
        _body.supportRichText = true;
        // While the first chat load runs, a loading line sits under the chat heading. LoadChat
        // replaces the whole body once it returns.
        SetText(who, _userSub, _userInfo + (_writeTo > 0 ? "\n\n<b>" + S.ChatSection + "</b>\n" + S.ChatLoading : ""));
        UpdateButtons(false);
        _more.gameObject.SetActive(false);
        ShowChatRow(false);
        _deleteArmed = 0f;
        Ui.SetText(_noteDelete, S.NoteDelete);
        _noteDelete.gameObject.SetActive(mine);
        _noteReport.gameObject.SetActive(!mine);
        _noteChat.gameObject.SetActive(!mine && _writeTo > 0);
        // The menu is 116 high when it holds one button (delete on the viewer's own note, or
        // report alone). It is 210 high when report and open-chat both show.
        Ui.Place(_noteMenu, new Vector2(1f, 1f), new Vector2(-16f, -104f), new Vector2(380f, mine || _writeTo <= 0 ? 116f : 210f));
        // On the viewer's own note delete is the only menu item, so it is moved to the menu's top
        // slot, where report otherwise sits.
        Ui.Place(_noteDelete.transform, new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(340f, 84f));
        _noteMenuBtn.gameObject.SetActive(true);
        _noteMenu.gameObject.SetActive(false);
        if (mine && _replies != null && _replies.Length > 0) Ui.SetText(_noteReplies, string.Format(S.NoteRepliesButtonN, _replies.Length));
        _noteReplies.gameObject.SetActive(mine && _replies != null && _replies.Length > 0);
        ShowThank();
        ShowLantern();
        BuildChoices();
        // UpdateButtons showed listen because of the speech text. On the viewer's own note it is
        // hidden again.
        if (mine) _listen.gameObject.SetActive(false); // a note is the user's own writing
        LayoutPanel();
        _panel.gameObject.SetActive(true);
        // The card is raised above other canvas children, and then the blackout above the card, so
        // the fade still covers it.
        _panel.SetAsLastSibling();
        _fade.transform.SetAsLastSibling();
        yield return Fade(0f);
        _busy = false;
        // The chat loop starts only for a note loaded from the server. The test hooks never poll.
        if (_writeTo > 0 && preset == null) _chatLoop = StartCoroutine(ChatLoop(_writeTo));
    }

    /// <summary>
    /// Deleting needs two taps. The first tap, or any tap after the window has run out, arms a 4 s
    /// window and changes the label. For example, a tap at 10 s arms until 14 s, a tap at 12 s
    /// deletes, and a tap at 15 s only arms again.
    /// </summary>
    IEnumerator NoteDelete()
    {
        if (_noteId <= 0) yield break;
        if (Time.unscaledTime > _deleteArmed)
        {
            _deleteArmed = Time.unscaledTime + 4f;
            Ui.SetText(_noteDelete, S.NoteDeleteSure);
            yield break;
        }
        int id = _noteId;
        WWWForm form = new WWWForm();
        form.AddField("action", "delete");
        form.AddField("id", id);
        using (UnityWebRequest req = UnityWebRequest.Post(NotesUrl(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            NoteActReply r = null;
            try { r = JsonUtility.FromJson<NoteActReply>(req.downloadHandler.text); } catch { }
            if (r == null || r.ok != 1) { Hud.Toast(S.ChatFailed, 3f); yield break; }
            // On success the tag leaves the map before the room closes, and the toast shows once
            // Close has started.
            if (PlaceNotes.Instance != null) PlaceNotes.Instance.Remove(id);
            Close();
            Hud.Toast(S.NoteDeleted, 3f);
        }
    }

    /// <summary>
    /// The report button is disabled while the request runs and enabled again when it ends. When
    /// the server says the note is now hidden, its tag is removed and the room closes.
    /// </summary>
    IEnumerator NoteReport()
    {
        if (_noteId <= 0) yield break;
        int id = _noteId;
        _noteReport.interactable = false;
        WWWForm form = new WWWForm();
        form.AddField("action", "report");
        form.AddField("id", id);
        form.AddField("reason", "hh");
        using (UnityWebRequest req = UnityWebRequest.Post(NotesUrl(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            NoteActReply r = null;
            try { r = JsonUtility.FromJson<NoteActReply>(req.downloadHandler.text); } catch { }
            _noteReport.interactable = true;
            Hud.Toast((r != null && r.ok == 1) ? S.NoteReported : S.ChatFailed, 3.5f);
            if (r != null && r.hidden == 1)
            {
                if (PlaceNotes.Instance != null) PlaceNotes.Instance.Remove(id);
                Close();
            }
        }
    }

    // The room a note is read in. No sun, no sky: a warm candle, plaster
    // walls and a beam, a chest, a desk with the letter on it.
    void BuildNoteRoom()
    {
        _focus = Origin + new Vector3(0f, 0.95f, 0f);
        _radius = 3.6f;
        _height = 1.5f;
        Atmosphere(Palette.Hex("17110C"), true, Palette.Hex("1E1610"), 0.05f);
        Room(Palette.Hex("4A3423"), Palette.Hex("5E564C"), width: 10f, depth: 8f, height: 4f);
        P(PrimitiveType.Cube, new Vector3(0f, 0.82f, 0f), new Vector3(1.8f, 0.08f, 1.1f), Look.Solid(Palette.Hex("5A3B24"), 0.3f));
        // Four desk legs: index parity picks the x side and index < 2 picks the front z, giving
        // the corners (±0.8, ±0.45).
        for (int i = 0; i < 4; i++)
            P(PrimitiveType.Cube, new Vector3(i % 2 == 0 ? -0.8f : 0.8f, 0.4f, i < 2 ? -0.45f : 0.45f),
              new Vector3(0.08f, 0.8f, 0.08f), Look.Solid(Palette.Hex("3B2616"), 0.3f));
        PlaceNotes.BuildChest(_room, new Vector3(0.45f, 0.86f, 0.2f), 1.1f, 105f, false, false).localRotation = Quaternion.Euler(0f, -18f, 0f);
        Material parch = Look.Solid(Palette.Hex("EEDFBE"), 0.1f);
        P(PrimitiveType.Cube, new Vector3(-0.3f, 0.865f, -0.15f), new Vector3(0.62f, 0.006f, 0.44f), parch, new Vector3(0f, 12f, 0f));
        P(PrimitiveType.Cylinder, new Vector3(-0.3f, 0.88f, 0.08f), new Vector3(0.05f, 0.31f, 0.05f), parch, new Vector3(0f, 12f, 90f));
        P(PrimitiveType.Cylinder, new Vector3(-0.08f, 0.872f, -0.3f), new Vector3(0.07f, 0.006f, 0.07f), Look.Solid(Palette.Hex("8E2B22"), 0.5f));
        for (int i = 0; i < 5; i++)
            P(PrimitiveType.Cube, new Vector3(-0.32f, 0.869f, -0.3f + i * 0.06f),
              new Vector3(0.42f - (i == 4 ? 0.18f : 0f), 0.002f, 0.008f), Look.Solid(Palette.Hex("4A3A2A"), 0.1f), new Vector3(0f, 12f, 0f));
        P(PrimitiveType.Cylinder, new Vector3(-0.7f, 0.95f, 0.3f), new Vector3(0.07f, 0.1f, 0.07f), Look.Solid(Palette.Hex("EDE3CF"), 0.2f));
        P(PrimitiveType.Sphere, new Vector3(-0.7f, 1.09f, 0.3f), new Vector3(0.035f, 0.06f, 0.035f), Look.Glow(Palette.Hex("FFC266"), 3f));
        P(PrimitiveType.Sphere, new Vector3(-0.7f, 1.09f, 0.3f), Vector3.one * 0.35f, Look.Transparent(new Color(1f, 0.75f, 0.35f, 0.08f)));
        P(PrimitiveType.Cube, new Vector3(0f, 3.6f, 0f), new Vector3(10f, 0.3f, 0.3f), Look.Solid(Palette.Hex("3B2616"), 0.2f));
        // The back wall of a room 8 deep stands at z = 4, so the window pane and its two crossbars
        // sit just in front of it at 3.85 to 3.88.
        P(PrimitiveType.Cube, new Vector3(1.6f, 2.4f, 3.88f), new Vector3(0.9f, 0.7f, 0.05f), Look.Glow(Palette.Hex("31465C"), 0.5f));
        P(PrimitiveType.Cube, new Vector3(1.6f, 2.4f, 3.85f), new Vector3(0.05f, 0.7f, 0.04f), Look.Solid(Palette.Hex("2A1C12"), 0.2f));
        P(PrimitiveType.Cube, new Vector3(1.6f, 2.4f, 3.85f), new Vector3(0.9f, 0.05f, 0.04f), Look.Solid(Palette.Hex("2A1C12"), 0.2f));
    }

    /// <summary>
    /// A user card stores its info as plain text, so it is escaped here. A note's _userInfo already
    /// holds its own tags, with its user text escaped when it was built.
    /// </summary>
    string Info()
    {
        bool rich = _noteId <= 0;
        return rich ? Esc(_userInfo) : _userInfo;
    }

    // the condition under a riddle, from the viewer's standing: the taker's
    // desk shows the riddle, the maker's shows its secret, a solved one shows both
    static string RiddleInfo(NoteData n)
    {
        if (n == null || n.kind != "riddle" || n.riddle == null) return "";
        RiddleData d = n.riddle;
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        bool maker = n.mine == 1;
        if (maker && d.choices != null)
        {
            b.Append("\n");
            for (int i = 0; i < d.choices.Length; i++)
                b.Append("\n").Append(i == d.correct ? "<b>✓ " + Esc(d.choices[i]) + "</b>" : "• " + Esc(d.choices[i]));
        }
        else if (d.solved != 1) b.Append("\n\n").Append(S.RiddleAnswerHint);
        if (!string.IsNullOrEmpty(d.hint)) b.Append("\n\n").Append(string.Format(S.RiddleHintText, Esc(d.hint)));
        if ((maker || d.solved == 1) && !string.IsNullOrEmpty(d.secret))
            b.Append("\n\n<b>").Append(maker ? S.RiddleSecretTitle : S.RiddleSolved).Append("</b>\n").Append(Esc(d.secret));
        else if (d.solved == 1) b.Append("\n\n<b>").Append(S.RiddleSolved).Append("</b>");
        if (maker || d.solved == 1) b.Append("\n\n").Append(d.solves > 0 ? string.Format(S.RiddleSolvedBy, d.solves) : S.RiddleNotSolvedYet);
        return b.ToString();
    }

    /// <summary>
    /// Removes any earlier answer buttons, then adds one per choice only for a logged-in viewer of
    /// another user's unsolved riddle. Every path ends in LayoutPanel so the text window shrinks or
    /// grows with the buttons.
    /// </summary>
    void BuildChoices()
    {
        foreach (Button b in _choiceBtns) if (b != null) Destroy(b.gameObject);
        _choiceBtns.Clear();
        RiddleData d = _note != null ? _note.riddle : null;
        if (_note == null || _note.kind != "riddle" || d == null || _note.mine == 1 || d.solved == 1
            || d.choices == null || !Session.LoggedIn) { LayoutPanel(); return; }
        // A negative lock from the server is treated as zero, so the buttons become usable at
        // once.
        _lockUntil = Time.unscaledTime + Mathf.Max(0, d.@lock);
        for (int i = 0; i < d.choices.Length; i++)
        {
            // A copy of the loop index, so each button's callback answers its own choice.
            int idx = i;
            Button b = Ui.Fit(Ui.Button(_panel, "Choice" + i, d.choices[i], Palette.Roslagen2, () => StartCoroutine(Answer(idx)), 30, null, true), 20);
            _choiceBtns.Add(b);
        }
        LayoutPanel();
    }

    /// <summary>
    /// Update calls this every frame even when the room is closed, and it returns at once when
    /// there are no buttons. The subtitle is only rewritten when the whole-second count changes:
    /// 2.3 s left shows 3 until 2.0 s remain.
    /// </summary>
    void RiddleTick()
    {
        if (_choiceBtns.Count == 0) return;
        float left = _lockUntil - Time.unscaledTime;
        bool locked = left > 0f;
        for (int i = 0; i < _choiceBtns.Count; i++)
            if (_choiceBtns[i] != null) _choiceBtns[i].interactable = !locked;
        if (_lockText != (locked ? Mathf.CeilToInt(left) : 0))
        {
            _lockText = locked ? Mathf.CeilToInt(left) : 0;
            _subtitle.text = _userSub + (locked ? "  ·  " + string.Format(S.RiddleWrongTry, _lockText) : "");
        }
    }

    /// <summary>
    /// Posts the chosen index with the player's position. It then re-checks that the same note is
    /// still open, applies the server's verdict to the riddle data, and rebuilds the subtitle,
    /// body, thanks button and choices.
    /// </summary>
    IEnumerator Answer(int choice)
    {
        // Taps during the lock, or without an open riddle, do nothing.
        if (_note == null || _note.riddle == null || Time.unscaledTime < _lockUntil) yield break;
        int id = _note.id;
        foreach (Button b in _choiceBtns) if (b != null) b.interactable = false;
        (double lat, double lon) = GameBootstrap.Frame.ToLatLon(Player.transform.position.x, Player.transform.position.z);
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        WWWForm form = new WWWForm();
        form.AddField("action", "answer");
        form.AddField("id", id);
        form.AddField("choice", choice);
        form.AddField("src", "hh");
        form.AddField("lat", lat.ToString("0.000000", ci));
        form.AddField("lon", lon.ToString("0.000000", ci));
        AnswerReply r = null;
        using (UnityWebRequest req = UnityWebRequest.Post(NotesUrl(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try { r = JsonUtility.FromJson<AnswerReply>(req.downloadHandler.text); } catch { }
        }
        // The room may have closed or moved on to another note while the request ran. Then the
        // reply is dropped.
        if (_note == null || _note.id != id) yield break;
        RiddleData d = _note.riddle;
        if (r == null || r.ok != 1)
        {
            foreach (Button b in _choiceBtns) if (b != null) b.interactable = true;
            // A "lock" error enables the buttons again here, but RiddleTick disables them in the
            // next frame until the new lock runs out.
            if (r != null && r.error == "lock") { d.@lock = r.@lock; _lockUntil = Time.unscaledTime + r.@lock; }
            else Hud.Toast(r != null && r.error == "far" ? S.RiddleFar
                : (r != null && r.error == "gone") ? S.NoteFaded : S.ChatFailed, 3.5f);
            yield break;
        }
        if (r.correct == 1)
        {
            d.solved = 1;
            d.secret = r.secret;
            d.solves = r.solves;
            d.@lock = 0;
            if (!string.IsNullOrEmpty(r.hint)) d.hint = r.hint;
            _note.thanked = 1;
            _note.thanks = r.thanks;
            _note.days = r.days;
            _note.fading = r.fading;
            if (_noteTag != null) { _noteTag.Riddle = false; _noteTag.Fading = r.fading == 1; }
            Celebrate.Instance?.Banner(S.RiddleSolved, Palette.Legendary);
        }
        else
        {
            d.tries = r.tries;
            d.@lock = r.@lock;
            if (!string.IsNullOrEmpty(r.hint)) d.hint = r.hint;
        }
        // Rebuilt in full, because solving changes both the ink in the subtitle and the riddle
        // block in the body. SetText also scrolls back to the top.
        _userSub = S.NoteTitle + "  ·  " + string.Format(S.NoteLeftOn, NoteDate(_note.ts)) + NoteInk(_note);
        _userInfo = "<i>" + Esc(_note.text) + "</i>\n\n— " + Esc(_writeName)
            + (_note.maker <= 0 ? "" : "  ·  " + S.RiddleMaker(_note.maker)) + RiddleInfo(_note);
        SetText(_title.text, _userSub, _userInfo);
        ShowThank();
        // After a solve, solved is 1 and BuildChoices leaves no buttons. After a wrong answer the
        // buttons come back with the new lock.
        BuildChoices();
    }

    /// <summary>
    /// Example: thanks 3, days 5, fading 0 gives "  ·  " plus NoteThanksN with 3, then "  ·  " plus
    /// NoteInkDays with 5. A fading note shows NoteFading instead of the day count.
    /// </summary>
    static string NoteInk(NoteData n)
    {
        if (n == null) return "";
        string s = n.thanks == 1 ? "  ·  " + S.NoteThanksOne : n.thanks > 1 ? "  ·  " + string.Format(S.NoteThanksN, n.thanks) : "";
        if (n.days >= 0) s += "  ·  " + (n.fading == 1 ? S.NoteFading : string.Format(S.NoteInkDays, n.days));
        return s;
    }

    /// <summary>
    /// Shown only to a logged-in viewer when the note reports a lantern count. Once lit, the label
    /// shows the lit count and the button is disabled.
    /// </summary>
    void ShowLantern()
    {
        bool reader = _note != null && Session.LoggedIn && _note.lanterns >= 0 && _noteLantern != null;
        if (_noteLantern == null) return;
        _noteLantern.gameObject.SetActive(reader);
        if (!reader) return;
        Ui.SetText(_noteLantern, _note.lit > 0 ? string.Format(S.LanternLit, _note.lit) : S.Lantern + " (" + _note.lanterns + ")");
        _noteLantern.interactable = _note.lit <= 0;
    }
    /// <summary>
    /// With a known count of zero, a toast shows and no request is sent. A "nolanterns" reply sets
    /// the count to zero, so the next tap also skips the request.
    /// </summary>
    IEnumerator NoteLantern()
    {
        if (_note == null || _note.lit > 0) yield break;
        if (_note.lanterns == 0) { Hud.Toast(S.LanternNone, 3.5f); yield break; }
        int id = _note.id;
        _noteLantern.interactable = false;
        WWWForm form = new WWWForm();
        form.AddField("action", "light");
        form.AddField("id", id);
        form.AddField("src", "hh");
        LanternReply r = null;
        using (UnityWebRequest req = UnityWebRequest.Post(NotesUrl(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try { r = JsonUtility.FromJson<LanternReply>(req.downloadHandler.text); } catch { }
        }
        if (_note == null || _note.id != id) yield break;
        if (r == null || r.ok != 1)
        {
            Hud.Toast((r != null && r.error == "nolanterns") ? S.LanternNone
                : (r != null && r.error == "gone") ? S.NoteFaded : S.ChatFailed, 3.5f);
            if (r != null && r.error == "nolanterns") _note.lanterns = 0;
            ShowLantern();
            yield break;
        }
        _note.lit = r.lit;
        _note.lanterns = r.lanterns;
        if (_noteTag != null) _noteTag.Lit = r.lit;
        Hud.Toast(string.Format(S.LanternLit, r.lit), 3.5f);
        ShowLantern();
    }

    /// <summary>
    /// Shown only to a logged-in viewer of another user's note, and disabled once thanked.
    /// </summary>
    void ShowThank()
    {
        bool reader = _note != null && _note.mine != 1 && Session.LoggedIn;
        _noteThank.gameObject.SetActive(reader);
        if (!reader) return;
        Ui.SetText(_noteThank, _note.thanked == 1 ? S.NoteThanked : S.NoteThank);
        _noteThank.interactable = _note.thanked != 1;
    }

    /// <summary>
    /// The button is enabled again only on failure. On success the note takes the server's thanks
    /// and ink values, the map tag follows the fading flag, and only the subtitle is redrawn.
    /// </summary>
    IEnumerator NoteThank()
    {
        if (_note == null || _note.mine == 1 || _note.thanked == 1) yield break;
        int id = _note.id;
        _noteThank.interactable = false;
        WWWForm form = new WWWForm();
        form.AddField("action", "thank");
        form.AddField("id", id);
        form.AddField("src", "hh");
        NoteThankReply r = null;
        using (UnityWebRequest req = UnityWebRequest.Post(NotesUrl(""), form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try { r = JsonUtility.FromJson<NoteThankReply>(req.downloadHandler.text); } catch { }
        }
        if (_note == null || _note.id != id) yield break;
        if (r == null || r.ok != 1)
        {
            _noteThank.interactable = true;
            Hud.Toast(r != null && r.error == "wait" ? S.NoteThankWait
                : (r != null && r.error == "gone") ? S.NoteFaded : S.ChatFailed, 3.5f);
            yield break;
        }
        _note.thanked = 1;
        _note.thanks = r.thanks;
        _note.days = r.days;
        _note.fading = r.fading;
        if (_noteTag != null) _noteTag.Fading = r.fading == 1;
        _userSub = S.NoteTitle + "  ·  " + string.Format(S.NoteLeftOn, NoteDate(_note.ts)) + NoteInk(_note);
        _subtitle.text = _userSub;
        ShowThank();
    }

    // "2026-05-28 17:50:00" → "28 maj 2026" (sv/en) or 2026-05-28
    static string NoteDate(string ts)
    {
        DateTime d;
        if (DateTime.TryParseExact(ts ?? "", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
        {
            try { return d.ToString("d MMMM yyyy", new CultureInfo(GeoLang.Lang == "sv" ? "sv-SE" : GeoLang.Lang)); }
            catch { return d.ToString("yyyy-MM-dd"); }
        }
        return ts ?? "";
    }

    // another user's card, with a chat to them when signed in
    public void OpenUser(string name, int level, bool online, string info, int cid = 0)
    {
        if (_busy) return;
        _writeTo = (Session.LoggedIn && cid > 0) ? cid : 0;
        _writeName = name;
        _noteId = 0;
        StartCoroutine(OpenUserRoutine(name, level, online, info));
    }

    /// <summary>
    /// The user's info is plain text, escaped whole. The room shows the avatar at the given level,
    /// shown as a ghost when the user is only online.
    /// </summary>
    IEnumerator OpenUserRoutine(string name, int level, bool online, string info)
    {
        _busy = true;
        yield return Fade(1f);
        EnterWorld();
        BuildUserRoom(level, online);
        _moreUrl = null;
        _audioUrl = null;
        _speakText = null;
        _musicUrl = null;
        _images = new List<string>();
        _userSub = online ? S.SceneUserOnline : S.SceneUserOnSite;
        _userInfo = info ?? "";
        _body.supportRichText = true;
        SetText(name, _userSub, Esc(_userInfo) + (_writeTo > 0 ? "\n\n<b>" + S.ChatSection + "</b>\n" + S.ChatLoading : ""));
        UpdateButtons(false);
        _more.gameObject.SetActive(false);
        ShowChatRow(false);
        LayoutPanel();
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
        _fade.transform.SetAsLastSibling();
        yield return Fade(0f);
        _busy = false;
        if (_writeTo > 0) _chatLoop = StartCoroutine(ChatLoop(_writeTo));
    }

    static string ChatUrl(string q)
    {
        return Net.TelroRix("api/gs_chat.php?" + q);
    }

    /// <summary>
    /// Every notes request carries caps=riddle ahead of the given query.
    /// </summary>
    static string NotesUrl(string q)
    {
        return Net.TelroRix("api/gs_notes.php?caps=riddle&" + q);
    }

    /// <summary>
    /// Swaps angle brackets for single guillemets so user text can never open a rich-text tag. Null
    /// becomes an empty string.
    /// </summary>
    static string Esc(string s) { return (s ?? "").Replace("<", "‹").Replace(">", "›"); }

    /// <summary>
    /// Also clears the send status and hides both chat controls. _chatRow is null-checked because
    /// this can run before BuildUi has built it.
    /// </summary>
    void StopChat()
    {
        if (_chatLoop != null) StopCoroutine(_chatLoop);
        _chatLoop = null;
        _chatStatus = "";
        if (_chatRow != null) ShowChatRow(false);
    }
    /// <summary>
    /// Brought to the front on each toggle so it draws over the card's other controls.
    /// </summary>
    public void ToggleNoteMenu() { if (_noteMenu == null) return; _noteMenu.gameObject.SetActive(!_noteMenu.gameObject.activeSelf); _noteMenu.SetAsLastSibling(); }
    /// <summary>
    /// Polls every 10 seconds of game time while the room is open and still writing to the same
    /// user. Changing _writeTo ends the loop at its next check.
    /// </summary>
    IEnumerator ChatLoop(int with)
    {
        while (_open && _writeTo == with)
        {
            yield return LoadChat(with, false);
            yield return new WaitForSeconds(10f);
        }
    }

    // read the talk and show the reply row when writing is allowed
    IEnumerator LoadChat(int with, bool scrollDown)
    {
        ChatCan can = null;
        using (UnityWebRequest req = UnityWebRequest.Get(ChatUrl("action=can&with=" + with + (_noteId > 0 ? "&note=" + _noteId : ""))))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try { can = JsonUtility.FromJson<ChatCan>(req.downloadHandler.text); } catch { }
        }
        ChatThread th = null;
        if (can != null && can.thread == 1)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(ChatUrl("action=thread&with=" + with)))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                try { th = JsonUtility.FromJson<ChatThread>(req.downloadHandler.text); } catch { }
            }
        }
        if (!_open || _writeTo != with) yield break;
        // The server says the viewer is writing to themself, which makes writing impossible. The
        // chat is dropped: _writeTo becomes 0, which also stops ChatLoop, and the body goes back
        // to the info alone.
        if (can != null && can.self == 1 && can.can != 1)
        {
            _writeTo = 0;
            ShowChatRow(false);
            SetText(_title.text, _userSub, Info());
            yield break;
        }
        System.Text.StringBuilder b = new System.Text.StringBuilder();
        b.Append(Info()).Append("\n\n<b>").Append(S.ChatSection).Append("</b>\n");
        if (can == null) b.Append(S.ChatFailed);
        else
        {
            string mine = ColorUtility.ToHtmlStringRGB(Palette.Primary);
            string theirs = ColorUtility.ToHtmlStringRGB(Palette.Roslagen1);
            ChatMsg[] messages = th?.messages ?? new ChatMsg[0];
            // Only the last 30 messages show: with 45 messages, the loop starts at index 15.
            int start = Mathf.Max(0, messages.Length - 30);
            for (int i = start; i < messages.Length; i++)
            {
                ChatMsg m = messages[i];
                // Takes HH:mm from a "yyyy-MM-dd HH:mm:ss" timestamp. A shorter or missing
                // timestamp shows no time.
                string when = m.ts != null && m.ts.Length >= 16 ? m.ts.Substring(11, 5) : "";
                b.Append("<color=#").Append(m.mine == 1 ? mine : theirs).Append("><b>").Append(Esc(m.mine == 1 ? S.ChatYou : _writeName))
                 .Append("</b>  ").Append(when).Append("</color>\n").Append(Esc(m.text)).Append("\n\n");
            }
            if (messages.Length == 0 && can.can == 1) b.Append(_noteId > 0 ? string.Format(S.NoteReplyHint, Esc(_writeName)) : S.ChatStart);
            // A negative distance means the server gave no position, so only the limit is shown.
            if (can.can != 1) b.Append(can.meters < 0 ? string.Format(S.ChatTooFar, can.limit) : string.Format(S.ChatTooFarNow, can.limit, can.meters));
            if (!string.IsNullOrEmpty(_chatStatus)) b.Append("\n\n<i>").Append(Esc(_chatStatus)).Append("</i>");
            ShowChatRow(can.can == 1);
        }
        // SetText scrolls to the top. Afterwards the view jumps to the bottom when asked to or
        // when there are messages, and otherwise returns to where the reader was.
        float keep = _scroll.verticalNormalizedPosition;
        SetText(_title.text, _userSub, b.ToString().TrimEnd());
        _scroll.verticalNormalizedPosition = scrollDown || (th?.messages?.Length ?? 0) > 0 ? 0f : keep;
    }

    /// <summary>
    /// The target is captured before the request so the reload after it goes to the same thread.
    /// Trimmed empty text sends nothing. The input clears only when the message was sent, and any
    /// refusal is shown by the scrolled-down reload that follows.
    /// </summary>
    IEnumerator ChatSend()
    {
        int with = _writeTo;
        string text = (_chatInput.text ?? "").Trim();
        if (with <= 0 || text.Length == 0) yield break;
        _chatSend.interactable = false;
        WWWForm form = new WWWForm();
        form.AddField("action", "send");
        form.AddField("to", with);
        form.AddField("text", text);
        form.AddField("src", "hh");
        if (_noteId > 0) form.AddField("note", _noteId);
        using (UnityWebRequest req = UnityWebRequest.Post(ChatUrl(""), form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            _chatSend.interactable = true;
            ChatSendReply r = null;
            try { r = JsonUtility.FromJson<ChatSendReply>(req.downloadHandler.text); } catch { }
            _chatStatus = "";
            if (r != null && r.sent == 1) _chatInput.text = "";
            else if (r != null && r.reason == "blocked") _chatStatus = S.ChatBlockedByThem;
            else if (r != null && r.reason == "far") _chatStatus = string.Format(S.ChatTooFar, r.limit);
            else if (r != null && r.error == "wait") _chatStatus = S.ChatWait;
            else _chatStatus = S.ChatFailed;
        }
        yield return LoadChat(with, true);
        // Focus returns to the input so the next message can be typed straight away, but only
        // while the room is still open.
        if (_open) _chatInput.ActivateInputField();
    }

    [Serializable] internal class ChatCan { public int ok, can, thread, near, meters, limit, self; }
    [Serializable] internal class ChatMsg { public int id, mine; public string text, ts; }
    [Serializable] internal class ChatThread { public int ok, blocked; public string name; public ChatMsg[] messages; }
    [Serializable] internal class ChatSendReply { public int ok, sent, limit; public string reason, error; }

    /// <summary>
    /// Claiming stays hidden once this room's place was claimed. Read-more also needs a link and is
    /// hidden on the TV. Listen needs an audio URL or speech text. The gallery arrows and counter
    /// need more than one picture.
    /// </summary>
    void UpdateButtons(bool canClaim)
    {
        if (_claimedHere) canClaim = false;
        _claim.gameObject.SetActive(canClaim);
        _more.gameObject.SetActive(!string.IsNullOrEmpty(_moreUrl) && !Tv.Active); // no free web on the shared screen
        _listen.gameObject.SetActive(!string.IsNullOrEmpty(_audioUrl) || !string.IsNullOrEmpty(_speakText));
        _musicBtn.gameObject.SetActive(!string.IsNullOrEmpty(_musicUrl));
        bool gallery = _images.Count > 1;
        _prev.gameObject.SetActive(gallery);
        _next.gameObject.SetActive(gallery);
        _imgLabel.gameObject.SetActive(gallery);
        Ui.SetText(_listen, S.SceneListen);
        Ui.SetText(_musicBtn, S.SceneMusic);
    }

    /// <summary>
    /// Fixed labels for the person, creature, guide and event kinds. Any other kind uses the item
    /// type's name, or empty when there is none.
    /// </summary>
    public static string KindName(PlaceKind k, HhPlace p)
    {
        switch (k)
        {
            case PlaceKind.Person: return S.KindPerson;
            case PlaceKind.Creature: return S.KindCreature;
            case PlaceKind.Guide: return S.KindGuide;
            case PlaceKind.Event: return S.KindEvent;
            default: return p.ItemType?.ItemName ?? "";
        }
    }

    // the body: owner, when/where, a guide's stops, then the story
    public static string BodyText(HhPlace p, string owner, PlaceKind kind)
    {
        List<string> parts = new List<string>();
        if (!string.IsNullOrEmpty(owner)) parts.Add(owner);
        if (kind == PlaceKind.Event)
        {
            if (!string.IsNullOrEmpty(p.When)) parts.Add(S.SceneWhen + ": " + p.When);
            if (!string.IsNullOrEmpty(p.Where)) parts.Add(S.SceneWhere + ": " + p.Where);
        }
        if (kind == PlaceKind.Guide && p.GuideStops > 0) parts.Add(string.Format(S.SceneGuideStops, p.GuideStops));
        string story = !string.IsNullOrEmpty(p.StoryText) ? p.StoryText : p.Description;
        if (!string.IsNullOrEmpty(story)) parts.Add(Clean(story));
        return string.Join("\n\n", parts);
    }

    // html to plain text: line breaks kept, tags dropped, entities decoded
    static string Clean(string html)
    {
        string s = Regex.Replace(html ?? "", "<br\\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
        s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", "")).Replace("\r", "");
        return Regex.Replace(s, "\n{3,}", "\n\n").Trim();
    }

    public void Open(HhPlace p, PlaceKind kind, Color color, bool canClaim, string owner)
    {
        // Claiming also needs the guide feature to be open.
        canClaim = canClaim && HhFeatures.Open(FeatureGate.Feature.Guide);
        // While opening or closing, a second open is ignored. The room event below and the
        // GuidePass calls in OpenRoutine also do not fire then.
        if (_busy) return;
        GameEvents.RaiseRoomOpened(p);
        StartCoroutine(OpenRoutine(p, kind, color, canClaim, owner));
    }

    /// <summary>
    /// Sets up the place card behind the blackout, then after fading in starts the picture
    /// downloads and either fetches the full story or starts the music straight away.
    /// </summary>
    IEnumerator OpenRoutine(HhPlace p, PlaceKind kind, Color color, bool canClaim, string owner)
    {
        _claimedHere = false;
        _busy = true;
        _writeTo = 0; // a place is not written to
        _noteId = 0;
        StopChat();
        // Place text is plain, so rich text is off and any markup left in it shows as written.
        _body.supportRichText = false; // the real body is plain text
        Ui.SetText(_more, S.ReadMore);
        yield return Fade(1f); // the world hides behind the blackout
        EnterWorld();
        // The guide panel asks only once the room is open, or it hides its answer again.
        if (kind == PlaceKind.Guide && (NativeLogin.Enabled || Net.IsWeb)) GuidePass.OnOpen(p);
        else GuidePass.OnOpenStop(p);
        BuildRoom(kind, p, color);
        _moreUrl = !string.IsNullOrEmpty(p.Wplink) ? p.Wplink : null;
        _audioUrl = p.Audio;
        _voice.clip = null;
        _speakText = Speech.Available ? Speech.PlaceText(p.Name, KindName(kind, p), p.Description) : null;
        _musicTrack = MusicDirector.Instance?.ForPlace(p);
        // A curated track for the place takes priority. Otherwise the place's own music is used,
        // but only when it is a direct audio file link.
        _musicUrl = _musicTrack?.Url ?? (IsAudioUrl(p.Music) ? p.Music : null);
        _music.Stop();
        _music.clip = null;
        _images = p.Images;
        string prov = PlaceManager.ContentTag(p, false) + "  ·  " + KindName(kind, p)
                      + (string.IsNullOrEmpty(p.ProviderName) ? "" : "  ·  " + S.Source + ": " + PlaceManager.SourceWithLicense(p));
        // Guides get a "Guide:" prefix on the title. The subtitle joins the content tag, the kind
        // and, when a provider is named, the source with its license.
        SetText(kind == PlaceKind.Guide ? GeoLang.T("GuideGuide", "Guide") + ": " + p.Name : p.Name, prov, BodyText(p, owner, kind));
        UpdateButtons(canClaim);
        LayoutPanel();
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
        _fade.transform.SetAsLastSibling();
        yield return Fade(0f);
        _busy = false;
        StartCoroutine(LoadImages());
        // the full text comes from this place's own page, which has it all
        if (long.TryParse(p.StoryId, out _) && (p.ProviderName == null || !p.ProviderName.StartsWith("K-samsök")))
            StartCoroutine(LoadFullStory(p.StoryId, kind, owner, canClaim));
        else StartSceneMusic();
    }

    // starts the place's music once the room is open, if music is on
    void StartSceneMusic()
    {
        if (!_open || string.IsNullOrEmpty(_musicUrl) || _music.isPlaying || !MusicDirector.Enabled) return;
        _music.volume = 0.35f * (_musicTrack?.VolumeFactor ?? 1f);
        ToggleMusic();
    }

    public BgTrack MusicTrack => _musicTrack;
    public bool MusicPlaying => _music != null && _music.isPlaying;

    // a direct link to an audio file, not a streaming page
    static bool IsAudioUrl(string u)
    {
        return !string.IsNullOrEmpty(u) && u.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !u.Contains("spotify")
               && (u.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || u.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)
                   || u.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) || u.EndsWith(".wav", StringComparison.OrdinalIgnoreCase));
    }

    // fills in the full place (story, audio, music) for items that come from outside
    IEnumerator LoadFullStory(string storyId, PlaceKind kind, string owner, bool canClaim)
    {
        using (UnityWebRequest req = UnityWebRequest.Get(Net.TelroRix("api/getstory.php?storyid=" + UnityWebRequest.EscapeURL(storyId))))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (!_open || req.result != UnityWebRequest.Result.Success) yield break;
            HhPlace p = null;
            try { p = JsonConvert.DeserializeObject<HhPlace>(req.downloadHandler.text); }
            catch (Exception e) { Debug.LogWarning("getstory: " + e.Message); }
            if (p == null || string.IsNullOrEmpty(p.Name)) yield break;

            _audioUrl = !string.IsNullOrEmpty(p.Audio) ? p.Audio : _audioUrl;
            if (Speech.Available && !string.IsNullOrWhiteSpace(p.Description))
                _speakText = Speech.PlaceText(p.Name, KindName(kind, p), p.Description);
            if (_musicTrack == null)
            {
                _musicTrack = MusicDirector.Instance?.ForPlace(p);
                if (_musicTrack != null) _musicUrl = _musicTrack.Url;
                else if (IsAudioUrl(p.Music)) _musicUrl = p.Music;
            }
            if (!string.IsNullOrEmpty(p.Wplink)) _moreUrl = p.Wplink;
            List<string> more = p.Images;
            // Already loaded pictures stay; LoadImages skips the indices it already filled.
            bool newImages = more.Count > _images.Count;
            if (newImages) _images = more;
            SetText(p.Name, _subtitle.text, BodyText(p, owner, kind));
            UpdateButtons(canClaim);
            if (newImages) StartCoroutine(LoadImages());
            StartSceneMusic();
        }
    }

    /// <summary>
    /// Hides the claim button for the rest of this room and puts the guardian line at the top of
    /// the current body.
    /// </summary>
    public void MarkClaimed()
    {
        _claimedHere = true;
        _claim.gameObject.SetActive(false);
        _body.text = S.Guardian + ": " + S.You + "\n\n" + _body.text;
    }

    /// <summary>
    /// A full-size picture is removed even while busy or closed. Only the room closing waits for an
    /// idle, open state.
    /// </summary>
    public void Close()
    {
        if (_full != null) { Destroy(_full.gameObject); _full = null; }
        if (_busy || !_open) return;
        StartCoroutine(CloseRoutine());
    }

    /// <summary>
    /// Clears note and chat state and hides the note controls before the blackout. It stops voice,
    /// music and any speech while the screen is black, then LeaveWorld restores the world before
    /// fading back in.
    /// </summary>
    IEnumerator CloseRoutine()
    {
        _busy = true;
        StopChat();
        _writeTo = 0;
        _noteId = 0;
        _note = null;
        foreach (Button b in _choiceBtns) if (b != null) Destroy(b.gameObject);
        _choiceBtns.Clear();
        if (_noteThank != null) _noteThank.gameObject.SetActive(false);
        if (_noteLantern != null) _noteLantern.gameObject.SetActive(false);
        if (_noteDelete != null) { _noteDelete.gameObject.SetActive(false); _noteReport.gameObject.SetActive(false); _noteReplies.gameObject.SetActive(false); _noteMenuBtn.gameObject.SetActive(false); _noteMenu.gameObject.SetActive(false); }
        yield return Fade(1f);
        _panel.gameObject.SetActive(false);
        _voice.Stop();
        _music.Stop();
        if (_speakingUntil > 0f) { Speech.Stop(); _speakingUntil = 0f; }
        LeaveWorld();
        yield return Fade(0f);
        _busy = false;
    }

    /// <summary>
    /// Runs after Update so a frame's visibility changes are in place before the layout checks
    /// compare them.
    /// </summary>
    void LateUpdate()
    {
        // the button row switches between one and two columns with what is
        // shown, and the panel is laid out again when its buttons change
        if (_claim != null && _more != null)
        {
            bool both = _claim.gameObject.activeSelf && _more.gameObject.activeSelf;
            if (both != _twoButtons) LayoutButtons();
        }
        // For example, LoadChat showing the chat row changes its bit in BottomMask, and the card
        // is laid out again so the text window makes room.
        if (_open && _panel != null && _panel.gameObject.activeSelf && BottomMask() != _layoutMask) LayoutPanel();
        // the back button is only shown while the room is open
        bool backShow = _open && !_busy;
        if (_back != null && _back.gameObject.activeSelf != backShow)
        {
            _back.gameObject.SetActive(backShow);
            if (backShow) _back.transform.SetAsLastSibling();
        }

        // After a close, the show-text button and the hidden-text state are reset, so the next
        // room opens with its card visible.
        if (!_open && _showText != null && (_showText.gameObject.activeSelf || _textHidden))
        {
            _showText.gameObject.SetActive(false);
            _textHidden = false;
        }
    }

    /// <summary>
    /// True while the reader has hidden the card to look at the room. Update keeps the card hidden
    /// while this is set.
    /// </summary>
    bool _textHidden;
    Button _back;
    Button _showText;
    RectTransform _divider;
    /// <summary>
    /// The card stays hidden while a quiz is open, even when the text is restored.
    /// </summary>
    void ToggleText()
    {
        _textHidden = !_textHidden;
        _panel.gameObject.SetActive(!_textHidden && !Hud.QuizOpen);
        _showText.gameObject.SetActive(_textHidden);
        if (!_textHidden) _panel.SetAsLastSibling();
    }

    /// <summary>
    /// Builds every control once on the HUD canvas, all hidden. The fixed sizes here are starting
    /// values: LayoutPanel places the card and its controls again before it is first shown.
    /// </summary>
    void BuildUi()
    {
        RectTransform canvas = Hud.Canvas;
        // In portrait the card fills the width, with the map window above and
        // the bar and dock below: a book in its own table by the map. On
        // landscape devices and the big screen it stays the tall card at the
        // left, with the world wrapped around it.
        _panel = Ui.Framed(canvas, "ScenePanel");
        Ui.Place(_panel, new Vector2(0f, 0.5f), new Vector2(40f, 0f), new Vector2(860f, 1172f));
        Ui.Popup(_panel, ToggleText, false);

        _back = Hud.RoundIcon(canvas, "RoomBack", "dock_back", Ui.Paper, Ui.Ink, Close, null);
        // Mobile gets a larger back button set further in from the corner.
        float backPad = Dock.Mobile ? 40f : 24f;
        float backSize = Dock.Mobile ? 120f : 110f;
        Ui.Place(_back.transform as RectTransform, new Vector2(0f, 1f), new Vector2(backPad, -backPad), new Vector2(backSize, backSize));
        _back.gameObject.SetActive(false);

        // the restore button, shown only while hidden
        _showText = Ui.Button(canvas, "RoomText", S.SceneShowText, Palette.Primary, ToggleText);
        Ui.Place(_showText.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 60f), new Vector2(420f, 96f));
        _showText.gameObject.SetActive(false);

        _title = Ui.Label(_panel, "Title", "", 48, Palette.Roslagen0);
        _title.fontStyle = FontStyle.Bold;
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(-40f, -36f), new Vector2(700f, 130f));
        _subtitle = Ui.Label(_panel, "Sub", "", 30, Palette.Roslagen2);
        Ui.Place(_subtitle.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(780f, 80f));
        _divider = Ui.Divider(_panel, new Vector2(0.5f, 1f), new Vector2(0f, -262f), 700f);

        // the text scrolls in the space above the buttons
        RectTransform viewport = Ui.Panel(_panel, "TextScroll", new Color(0, 0, 0, 0), false);
        viewport.gameObject.AddComponent<RectMask2D>();
        Ui.Place(viewport, new Vector2(0.5f, 1f), new Vector2(0f, -284f), new Vector2(780f, 640f));
        _content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        _content.SetParent(viewport, false);
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        _content.sizeDelta = new Vector2(0f, 100f);
        _body = Ui.Label(_content, "Body", "", 32, Palette.Roslagen0);
        _body.raycastTarget = false;
        Ui.Stretch(_body.rectTransform);

        _scroll = viewport.gameObject.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.viewport = viewport;
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 30f;

        // photo gallery: previous / next under the text
        _prev = Ui.Button(_panel, "Prev", "<", Ui.FrameColor, () => ShowImage(_imageIndex - 1), 44);
        Ui.Place(_prev.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-300f, 162f), new Vector2(120f, 80f));
        _imgLabel = Ui.Label(_panel, "ImgLabel", "", 30, Palette.Roslagen2, TextAnchor.MiddleCenter);
        Ui.Place(_imgLabel.rectTransform, new Vector2(0.5f, 0f), new Vector2(-170f, 162f), new Vector2(140f, 80f));
        _imgLabel.raycastTarget = true;
        // The picture counter is also a button that opens the full-size view of the current
        // picture.
        Button full = _imgLabel.gameObject.AddComponent<Button>();
        full.transition = Selectable.Transition.None;
        full.onClick.AddListener(ShowFullImage);
        _next = Ui.Button(_panel, "Next", ">", Ui.FrameColor, () => ShowImage(_imageIndex + 1), 44);
        Ui.Place(_next.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-40f, 162f), new Vector2(120f, 80f));

        _listen = Ui.Fit(Ui.Button(_panel, "Listen", S.SceneListen, Palette.Roslagen2, ToggleVoice, 30), 20);
        Ui.Place(_listen.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(135f, 162f), new Vector2(190f, 80f));
        _musicBtn = Ui.Fit(Ui.Button(_panel, "Music", S.SceneMusic, Palette.Roslagen2, ToggleMusic, 30), 20);
        Ui.Place(_musicBtn.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(320f, 162f), new Vector2(150f, 80f));

        _claim = Ui.Fit(Ui.Button(_panel, "Claim", S.Claim, Palette.Primary, () => OnClaim?.Invoke(), 34), 20);
        Ui.Place(_claim.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-200f, 32f), new Vector2(370f, 110f));
        _more = Ui.Button(_panel, "More", S.ReadMore, Palette.Roslagen1, () =>
        {
            if (!string.IsNullOrEmpty(_moreUrl)) Application.OpenURL(_moreUrl);
        }, 34);
        Ui.Fit(_more, 20);
        Ui.Place(_more.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(200f, 32f), new Vector2(370f, 110f));

        // write to the user whose text this is
        _chatRow = Ui.Panel(_panel, "ChatRow", new Color(0, 0, 0, 0), false);
        Ui.Place(_chatRow, new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(780f, 210f));
        RectTransform box = Ui.Panel(_chatRow, "InputBox", Color.white, true);
        Ui.Place(box, new Vector2(0f, 0f), Vector2.zero, new Vector2(560f, 210f));
        Text inText = Ui.Label(box, "Text", "", 30, Palette.Roslagen0);
        inText.supportRichText = false;
        Ui.Stretch(inText.rectTransform, 16f);
        Text inPh = Ui.Label(box, "Ph", S.ChatPlaceholder, 30, Palette.Gray3);
        inPh.fontStyle = FontStyle.Italic;
        Ui.Stretch(inPh.rectTransform, 16f);
        _chatInput = box.gameObject.AddComponent<InputField>();
        _chatInput.shouldHideMobileInput = true; // the scene's box is the real box
        Ui.StyleInput(_chatInput);
        _chatInput.textComponent = inText;
        _chatInput.placeholder = inPh;
        // The chat input allows up to 1000 characters. Submitting it sends the message just as the
        // send button does.
        _chatInput.lineType = Tv.Lines(InputField.LineType.MultiLineNewline);
        _chatInput.characterLimit = 1000;
        _chatInput.onSubmit.AddListener(_ => StartCoroutine(ChatSend()));
        _chatSend = Ui.Button(_chatRow, "Send", S.ChatSend, Palette.Primary, () => StartCoroutine(ChatSend()), 34);
        Ui.Place(_chatSend.transform as RectTransform, new Vector2(1f, 0f), Vector2.zero, new Vector2(200f, 210f));
        _chatRow.gameObject.SetActive(false);

        // mobile: a button opens the chat panel instead of the writing row
        _chatOpen = Ui.Fit(Ui.Button(_panel, "ChatOpen", S.ChatSection, Palette.Primary, () =>
        {
            if (_writeTo > 0) ChatPanel.Instance?.OpenThread(_writeTo, _writeName);
        }, 34), 20);
        Ui.Place(_chatOpen.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 32f), new Vector2(770f, 120f));
        _chatOpen.gameObject.SetActive(false);
        // The round ••• button toggles the note menu holding delete, report and open-chat.
        _noteMenuBtn = Ui.Button(_panel, "NoteMenuBtn", "•••", Ui.FrameColor, ToggleNoteMenu, 26);
        Ui.Place(_noteMenuBtn.transform as RectTransform, new Vector2(1f,1f), new Vector2(-104f,-16f), new Vector2(78f,78f));
        _noteMenuBtn.GetComponent<Image>().sprite = Ui.CircleSprite(); _noteMenuBtn.GetComponent<Image>().type = Image.Type.Simple;
        _noteMenuBtn.gameObject.SetActive(false);
        _noteMenu = Ui.Framed(_panel, "NoteMenu");
        _noteMenu.Find("Card").GetComponent<Image>().color = Color.white;
        Shadow nsh = _noteMenu.GetComponent<Shadow>(); nsh.effectColor = new Color(0.17f,0.15f,0.13f,0.35f); nsh.effectDistance = new Vector2(0f,-10f);
        _noteMenu.GetComponent<Image>().color = new Color(0.17f,0.15f,0.13f,0.25f);
        Outline nm = _noteMenu.Find("Card").gameObject.AddComponent<Outline>(); nm.effectColor = Ui.Line; nm.effectDistance = new Vector2(2f,-2f);
        Ui.Place(_noteMenu, new Vector2(1f,1f), new Vector2(-16f,-104f), new Vector2(380f,116f));
        _noteMenu.gameObject.SetActive(false);
        _noteDelete = Ui.Button(_noteMenu, "NoteDelete", S.NoteDelete, Palette.Coral, () => StartCoroutine(NoteDelete()), 30);
        Ui.Place(_noteDelete.transform as RectTransform, new Vector2(0.5f,0.5f), Vector2.zero, new Vector2(340f,84f));
        _noteDelete.gameObject.SetActive(false);
        _noteReport = Ui.Button(_noteMenu, "NoteReport", S.NoteReport, Palette.Roslagen1, () => StartCoroutine(NoteReport()), 30);
        Ui.Place(_noteReport.transform as RectTransform, new Vector2(0.5f,1f), new Vector2(0f,-16f), new Vector2(340f,84f));
        _noteReport.gameObject.SetActive(false);
        _noteChat = Ui.Button(_noteMenu, "NoteChat", S.NoteOpenChat, Palette.Primary, () => {
            _noteMenu.gameObject.SetActive(false);
            if (_writeTo > 0) ChatPanel.Instance?.OpenThread(_writeTo, _writeName);
        }, 30);
        Ui.Place(_noteChat.transform as RectTransform, new Vector2(0.5f,1f), new Vector2(0f,-110f), new Vector2(340f,84f));
        _noteChat.gameObject.SetActive(false);
        _noteReplies = Ui.Button(_panel, "NoteReplies", S.NoteRepliesButton, Palette.Primary, () => {
            if (_replies == null || _replies.Length == 0) return;
            if (_replies.Length == 1) ChatPanel.Instance?.OpenThread(_replies[0].with, _replies[0].name);
            else ChatPanel.Instance?.OpenListFromDock();
        }, 34);
        Ui.Fit(_noteReplies, 20);
        _noteReplies.gameObject.SetActive(false);
        _noteThank = Ui.Fit(Ui.Button(_panel, "NoteThank", S.NoteThank, Palette.Primary, () => StartCoroutine(NoteThank()), 30), 20);
        _noteThank.gameObject.SetActive(false);
        _noteLantern = Ui.Fit(Ui.Button(_panel, "NoteLantern", S.Lantern, Palette.Hex("B8862B"), () => StartCoroutine(NoteLantern()), 30), 20);
        _noteLantern.gameObject.SetActive(false);

        // The blackout is added to the canvas after the card, and Fade raises it above everything
        // else each time it runs.
        _panel.gameObject.SetActive(false);

        // blackout above everything
        _fade = new GameObject("Fade", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        _fade.rectTransform.SetParent(canvas, false);
        Ui.Stretch(_fade.rectTransform);
        _fade.color = new Color(0.08f, 0.07f, 0.06f, 0f);
        _fade.raycastTarget = false;
        _fade.gameObject.SetActive(false);
    }

    // Two columns when both are shown, one full-width button otherwise.
    void LayoutButtons()
    {
        bool both = _claim.gameObject.activeSelf && _more.gameObject.activeSelf;
        _twoButtons = both;
        float w = (_btnW - 16f) / 2f;
        if (both)
        {
            Ui.Place(_claim.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(-(w / 2f + 8f), _btnY), new Vector2(w, Ui.BtnH));
            Ui.Place(_more.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(w / 2f + 8f, _btnY), new Vector2(w, Ui.BtnH));
        }
        else
        {
            Ui.Place(_claim.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, _btnY), new Vector2(_btnW, Ui.BtnH));
            Ui.Place(_more.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, _btnY), new Vector2(_btnW, Ui.BtnH));
        }
    }

    // The card follows the canvas. On a landscape device — including the
    // shared screen, however wide — it stays the tall card at the left, with
    // the world wrapped around it. In portrait it is the whole screen width
    // at the bottom; the dock covers its bottom there, so the controls lift
    // above it.
    void LayoutPanel()
    {
        RectTransform canvas = Hud.Canvas;
        if (canvas.rect.width > canvas.rect.height * 1.1f)
        {
            _panel.anchorMin = _panel.anchorMax = new Vector2(0f, 0.5f);
            _panel.pivot = new Vector2(0f, 0.5f);
            _panel.anchoredPosition = new Vector2(40f, 0f);
            _panel.localScale = Vector3.one;
            _panel.sizeDelta = new Vector2(860f, 1172f);
            LayoutInside(860f, 1172f);
        }
        else
        {
            float w = canvas.rect.width;
            float h = Mathf.Clamp(canvas.rect.height * 0.47f, 820f, 1172f);
            _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0f);
            _panel.pivot = new Vector2(0.5f, 0f);
            _panel.anchoredPosition = new Vector2(0f, -40f);
            _panel.localScale = Vector3.one;
            _panel.sizeDelta = new Vector2(w + 4f, h + 40f);
            LayoutInside(w, h + 40f, 40f);
        }
    }

    // Title, the text window and the controls, laid with what is on the panel:
    // a place has listen and read more, a note has the chat, and only
    // those that are shown take their row.
    void LayoutInside(float w, float h, float bottom = 0f)
    {
        float pad = Ui.Pad + (Dock.Mobile ? 12 : 0);
        float inner = w - 2f * pad;
        _textW = inner;

        // The title beside the corner buttons' space.
        float reserved = 106f + (_noteMenuBtn != null && _noteMenuBtn.gameObject.activeSelf ? 88f : 0f);
        float titleW = w - pad - reserved;
        // A font size between 30 and 48 is chosen to fit the title box. Best fit is then turned
        // off and that size is fixed, so Pref measures the same size that is drawn.
        int fit = Ui.FitSize(_title, new Vector2(titleW, 124.8f), 30, 48);
        _title.resizeTextForBestFit = false;
        _title.fontSize = fit;
        float titleH = Mathf.Max(78f, Pref(_title, titleW));
        Ui.Place(_title.rectTransform, new Vector2(0f, 1f), new Vector2(pad, -32f), new Vector2(titleW, titleH));

        // y counts down from the card's top: 32 of margin, the title, and a 4 gap.
        float y = 32f + titleH + 4f;
        Ui.Lock(_subtitle);
        float subH = string.IsNullOrEmpty(_subtitle.text) ? 0f : Pref(_subtitle, inner);
        Ui.Place(_subtitle.rectTransform, new Vector2(0f, 1f), new Vector2(pad, -y), new Vector2(inner, subH));
        y += subH + 12;
        if (_divider != null) Ui.Place(_divider, new Vector2(0.5f, 1f), new Vector2(0f, -y), new Vector2(inner, 2f));
        float textTop = y + 2f + 16f; // where the text window starts

        // The bottom boxes first, so the text window knows how much room is
        // left for it.
        float by = 32f + bottom; // the row just above the bottom edge

        float pad2 = pad;
        float btnH = Ui.BtnH;
        _btnW = inner;
        _btnY = by;
        LayoutButtons();
        Ui.Place(_chatOpen.transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, by), new Vector2(inner, btnH));
        Ui.Place(_chatRow, new Vector2(0.5f, 0f), new Vector2(0f, by), new Vector2(inner, 210f));
        Ui.Place(_noteReplies.transform as RectTransform, new Vector2(0.5f,0f), new Vector2(0f,by), new Vector2(inner,btnH));
        float topRow = 0f;
        // The bottom row is one button high when any bottom button shows. The inline chat row
        // needs 210 instead.
        if (_claim.gameObject.activeSelf || _more.gameObject.activeSelf || _chatOpen.gameObject.activeSelf || _noteReplies.gameObject.activeSelf) topRow = btnH;
        if (_chatRow.gameObject.activeSelf) topRow = 210f;
        if (topRow > 0f) by += topRow + 16f;

        // The row above: listen and thanks on a note; gallery, listen and
        // music on a place.
        float rowH = Ui.RowH;
        // Example: inner 780 gives half = min(260, 382) = 260.
        float half = Mathf.Min(260f, (inner - 16f) / 2f);
        bool nav = false;
        if (_noteId > 0)
        {
            Ui.Place(_listen.transform as RectTransform, new Vector2(0f, 0f), new Vector2(pad2, by), new Vector2(half, rowH));
            Ui.Place(_noteThank.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-pad2, by), new Vector2(Mathf.Min(460f, inner - half - 16f), rowH));
            nav = _listen.gameObject.activeSelf || _noteThank.gameObject.activeSelf;
        }
        else
        {
            Ui.Place(_prev.transform as RectTransform, new Vector2(0f, 0f), new Vector2(pad2, by), new Vector2(rowH * 1.25f, rowH));
            Ui.Place(_imgLabel.rectTransform, new Vector2(0f, 0f), new Vector2(pad2 + rowH * 1.25f + 8f, by), new Vector2(120f, rowH));
            Ui.Place(_next.transform as RectTransform, new Vector2(0f, 0f), new Vector2(pad2 + rowH * 1.25f + 136f, by), new Vector2(rowH * 1.25f, rowH));
            // Music and listen are lined up from the right edge inward, music first, skipping any
            // that are hidden, so the visible ones never leave a gap.
            float r = pad2;
            foreach (Button b in new[] { _musicBtn, _listen })
            {
                if (!b.gameObject.activeSelf) continue;
                Ui.Place(b.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-r, by), new Vector2(Mathf.Min(220f, half), rowH));
                r += Mathf.Min(220f, half) + 16f;
            }
            nav = _prev.gameObject.activeSelf || _listen.gameObject.activeSelf || _musicBtn.gameObject.activeSelf;
        }
        if (nav) by += rowH + 16f;

        // A riddle note's answers, one per row.
        for (int i = _choiceBtns.Count - 1; i >= 0; i--)
        {
            if (_choiceBtns[i] == null) continue;
            Ui.Place(_choiceBtns[i].transform as RectTransform, new Vector2(0.5f, 0f), new Vector2(0f, by), new Vector2(inner, rowH));
            by += rowH + 12f;
        }
        // The lantern above the answers.
        if (_noteLantern != null)
        {
            Ui.Place(_noteLantern.transform as RectTransform, new Vector2(1f, 0f), new Vector2(-pad2, by), new Vector2(Mathf.Min(460f, inner - half - 16f), rowH));
            if (_noteLantern.gameObject.activeSelf) by += rowH + 16f;
        }

        // Example: card height 1172, textTop 300 and controls reaching up to 400 leave 472 for the
        // scroll window. When the controls crowd the card, the window keeps at least 160.
        float scrollH = Mathf.Max(160f, h - textTop - by);
        Ui.Place(_scroll.transform as RectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -textTop), new Vector2(inner, scrollH));
        // Records the controls this layout was made for, so LateUpdate can tell when one appears
        // or disappears.
        _layoutMask = BottomMask();
    }

    /// <summary>
    /// Preferred height in layout units for the text at the given width, plus 4. Best fit is
    /// ignored, and pixelsPerUnit is floored at 0.01 so the division never divides by zero.
    /// </summary>
    static float Pref(Text t, float width)
    {
        TextGenerationSettings tgs = t.GetGenerationSettings(new Vector2(width, 0f));
        tgs.resizeTextForBestFit = false;
        return t.cachedTextGeneratorForLayout.GetPreferredHeight(t.text ?? "", tgs) / Mathf.Max(0.01f, t.pixelsPerUnit) + 4f;
    }

    // Which of the buttons under the text are on the panel, so the layout
    // follows when one of them comes or goes.
    int BottomMask()
    {
        int m = 0, b = 1;
        foreach (Component c in new Component[] { _claim, _more, _chatOpen, _chatRow, _noteReplies, _listen, _musicBtn, _prev, _noteThank, _noteLantern, _noteMenuBtn })
        {
            if (c != null && c.gameObject.activeSelf) m |= b;
            b <<= 1;
        }
        return m + _choiceBtns.Count * 0x1000;
    }

    /// <summary>
    /// Sizes the scroll content to the measured body height plus 20, at least 200, and scrolls back
    /// to the top for each new text.
    /// </summary>
    void SetText(string title, string subtitle, string body)
    {
        _title.text = title ?? "";
        _subtitle.text = subtitle ?? "";
        Emoji.Set(_body, body ?? "");
        // start at the top of a fresh text
        TextGenerationSettings tgs = _body.GetGenerationSettings(new Vector2(_textW, 0));
        float h = _body.cachedTextGeneratorForLayout.GetPreferredHeight(_body.text, tgs) / _body.pixelsPerUnit + 20f;
        _content.sizeDelta = new Vector2(0, Mathf.Max(200f, h));
        _scroll.verticalNormalizedPosition = 1f;
    }

    // --- world -----------------------------------------------------------------

    // the player and the follow camera rest while the room is shown
    void EnterWorld()
    {
        _open = true;
        Hud.CloseCard();
        Hud.HideAction();
        if (Player != null) Player.enabled = false;
        if (Cam != null) Cam.enabled = false;
        _fog = RenderSettings.fog;
        _fogDensity = RenderSettings.fogDensity;
        _fogColor = RenderSettings.fogColor;
        Camera cam = Camera.main;
        if (cam != null)
        {
            _bg = cam.backgroundColor;
            _clear = cam.clearFlags;
            _far = cam.farClipPlane;
            cam.farClipPlane = 300f;
        }
        if (_room != null) Destroy(_room.gameObject);
        _room = new GameObject("Room").transform;
        _room.position = Origin;
        _textures.Clear();
        _frames.Clear();
        _imageIndex = 0;
        _angle = 0f;
    }

    /// <summary>
    /// Destroys the room and the downloaded textures, then restores fog and camera exactly as
    /// EnterWorld stored them and gives control back to the player and the follow camera.
    /// </summary>
    void LeaveWorld()
    {
        _open = false;
        if (_room != null) Destroy(_room.gameObject);
        foreach (Texture2D tex in _textures) if (tex != null) Destroy(tex);
        _textures.Clear();
        _frames.Clear();
        RenderSettings.fog = _fog;
        RenderSettings.fogDensity = _fogDensity;
        RenderSettings.fogColor = _fogColor;
        Camera cam = Camera.main;
        if (cam != null)
        {
            cam.backgroundColor = _bg;
            cam.clearFlags = _clear;
            cam.farClipPlane = _far;
        }
        if (Cam != null) Cam.enabled = true;
        if (Player != null) Player.enabled = true;
    }

    /// <summary>
    /// Runs for 0.35 s of unscaled time from the current alpha, so a fade that starts part-way
    /// continues from where the last one stopped. The final alpha is set exactly, and the blackout
    /// is hidden at zero so it stops covering the screen.
    /// </summary>
    IEnumerator Fade(float to)
    {
        _fade.gameObject.SetActive(true);
        _fade.transform.SetAsLastSibling();
        float from = _fade.color.a;
        float t = 0f;
        while (t < 0.35f)
        {
            t += Time.unscaledDeltaTime;
            Color c = _fade.color;
            c.a = Mathf.Lerp(from, to, t / 0.35f);
            _fade.color = c;
            yield return null;
        }
        Color end = _fade.color;
        end.a = to;
        _fade.color = end;
        if (to <= 0f) _fade.gameObject.SetActive(false);
    }

    void Update()
    {
        // Runs before the open check so the riddle lock countdown keeps updating whether or not
        // the room is open.
        RiddleTick();
        if (!_open) return;
        PlaceManager.ShowClaimLock(_claim);
        // Once speech has finished, the listen label and the 0.35 music volume come back.
        if (_speakingUntil > 0f && Time.unscaledTime > _speakingUntil && !Speech.Speaking)
        {
            _speakingUntil = 0f;
            Ui.SetText(_listen, S.SceneListen);
            _music.volume = 0.35f;
        }
        bool quiz = Hud.QuizOpen;
        bool show = !quiz && !_textHidden;
        if (_panel.gameObject.activeSelf != show && !_busy) _panel.gameObject.SetActive(show);
        // A running quiz pauses the room music, and it resumes only if this code paused it.
        if (MusicDirector.QuizActive && _music.isPlaying)
        {
            _music.Pause();
            _musicPausedForQuiz = true;
        }
        else if (!MusicDirector.QuizActive && _musicPausedForQuiz)
        {
            _musicPausedForQuiz = false;
            _music.UnPause();
        }
        if (!_busy && !quiz)
        {
            // Keyboard shortcuts while idle and with no quiz: L read more, the arrow keys for the
            // gallery, M music, Q claim, and Close as the back action.
            KeyNav.Handle(_panel, Close, new (Key, Func<Button>)[]
            {
                (Key.L, () => _more),
                (Key.LeftArrow, () => _prev),
                (Key.RightArrow, () => _next),
                (Key.M, () => _musicBtn),
                (Key.Q, () => _claim),
            });
        }
        // the camera sways slowly around the item, further back in portrait
        Camera cam = Camera.main;
        if (cam == null) return;
        // The angle grows 7° per second, and the yaw swings ±38° along a sine, so one full sway
        // takes about 51 s. In portrait the camera stands 1.3 times further back, for example 8.45
        // instead of 6.5, and pitches down by 0.16 × field of view so the item sits higher in the
        // frame, above the card.
        _angle += Time.deltaTime * 7f;
        float yaw = Mathf.Sin(_angle * Mathf.Deg2Rad) * 38f;
        Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.back;
        bool portrait = Hud.Canvas.rect.height > Hud.Canvas.rect.width * 1.1f;
        float dist = portrait ? _radius * 1.3f : _radius;
        cam.transform.position = _focus + dir * dist + Vector3.up * _height;
        cam.transform.rotation = Quaternion.LookRotation(_focus + Vector3.up * 0.6f - cam.transform.position);
        if (portrait) cam.transform.rotation *= Quaternion.Euler(cam.fieldOfView * 0.16f, 0f, 0f);
    }

    // --- pictures --------------------------------------------------------------

    // up to six pictures, each hung in its frame as it arrives
    IEnumerator LoadImages()
    {
        List<string> list = new List<string>(_images);
        for (int i = 0; i < list.Count && i < 6; i++)
        {
            if (i < _textures.Count && _textures[i] != null) continue;
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(Net.Image(list[i])))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (!_open) break;
                Texture2D tex = req.result == UnityWebRequest.Result.Success ? DownloadHandlerTexture.GetContent(req) : null;
                while (_textures.Count <= i) _textures.Add(null);
                _textures[i] = tex;
                if (i < _frames.Count && tex != null) ApplyTexture(_frames[i], tex);
                // When the first picture arrives, the counter is set and it replaces whatever
                // frame 0 got from the loop above.
                if (i == 0) ShowImage(0);
            }
        }
    }

    /// <summary>
    /// The index wraps both ways: with 3 pictures, −1 becomes 2 and 3 becomes 0, and the label
    /// reads "3/3" or "1/3". Only the first frame changes, and only when that picture has loaded.
    /// </summary>
    void ShowImage(int i)
    {
        if (_images.Count == 0) return;
        _imageIndex = (i % _images.Count + _images.Count) % _images.Count;
        _imgLabel.text = (_imageIndex + 1) + "/" + _images.Count;
        if (_frames.Count > 0 && _imageIndex < _textures.Count && _textures[_imageIndex] != null)
            ApplyTexture(_frames[0], _textures[_imageIndex]);
    }

    /// <summary>
    /// Opens a dark overlay over the whole canvas with the current picture fitted to its aspect
    /// ratio. A tap anywhere on it removes it. Nothing opens until that picture has loaded.
    /// </summary>
    void ShowFullImage()
    {
        if (_imageIndex >= _textures.Count || _textures[_imageIndex] == null) return;
        Texture2D tex = _textures[_imageIndex];
        if (_full != null) Destroy(_full.gameObject);
        RectTransform parent = _panel.parent as RectTransform;
        _full = Ui.Panel(parent, "FullImage", new Color(0f, 0f, 0f, 0.94f), false);
        Ui.Stretch(_full);
        Button close = _full.gameObject.AddComponent<Button>();
        close.transition = Selectable.Transition.None;
        close.onClick.AddListener(() =>
        {
            if (_full != null) { Destroy(_full.gameObject); _full = null; }
        });
        RawImage img = new GameObject("Img", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        img.rectTransform.SetParent(_full, false);
        img.texture = tex;
        img.raycastTarget = false;
        img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        AspectRatioFitter fitter = img.gameObject.AddComponent<AspectRatioFitter>();
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        fitter.aspectRatio = (float)tex.width / Mathf.Max(1, tex.height);
        _full.SetAsLastSibling();
    }

    // the picture on the canvas, the frame widened to its aspect
    static void ApplyTexture(Renderer r, Texture2D tex)
    {
        Material m = Look.Glow(Color.white, 1f);
        m.SetTexture("_BaseMap", tex);
        r.sharedMaterial = m;
        Vector3 s = r.transform.localScale;
        float aspect = (float)tex.width / Mathf.Max(1, tex.height);
        r.transform.localScale = new Vector3(s.y * aspect, s.y, s.z);
    }

    // --- sound -----------------------------------------------------------------

    void ToggleVoice()
    {
        if (string.IsNullOrEmpty(_audioUrl))
        {
            if (_speakingUntil > 0f)
            {
                Speech.Stop();
                _speakingUntil = 0f;
                Ui.SetText(_listen, S.SceneListen);
                _music.volume = 0.35f;
                return;
            }
            Speech.Speak(_speakText);
            _speakingUntil = Time.unscaledTime + 1.5f;
            Ui.SetText(_listen, S.ScenePause);
            _music.volume = 0.12f;
            return;
        }
        if (_voice.isPlaying)
        {
            _voice.Stop();
            Ui.SetText(_listen, S.SceneListen);
            return;
        }
        if (_voice.clip != null)
        {
            _voice.Play();
            Ui.SetText(_listen, S.ScenePause);
            _music.volume = 0.12f;
            return;
        }
        StartCoroutine(PlayUrl(_voice, _audioUrl, () =>
        {
            Ui.SetText(_listen, S.ScenePause);
            _music.volume = 0.12f;
        }));
    }

    /// <summary>
    /// Stops, resumes a loaded clip, or downloads and starts the music, with the label changed only
    /// once playback has actually started.
    /// </summary>
    void ToggleMusic()
    {
        if (_music.isPlaying)
        {
            _music.Stop();
            Ui.SetText(_musicBtn, S.SceneMusic);
            return;
        }
        if (_music.clip != null)
        {
            _music.Play();
            Ui.SetText(_musicBtn, S.SceneMusicOff);
            return;
        }
        StartCoroutine(PlayUrl(_music, _musicUrl, () => Ui.SetText(_musicBtn, S.SceneMusicOff)));
    }

    /// <summary>
    /// The audio type comes from the URL: ".wav" or ".ogg" anywhere in it, with everything else
    /// fetched as MPEG. The clip streams, and it is dropped when the room closed during the
    /// download. The callback runs only after playback begins.
    /// </summary>
    IEnumerator PlayUrl(AudioSource src, string url, Action started)
    {
        if (string.IsNullOrEmpty(url)) yield break;
        string lower = url.ToLowerInvariant();
        AudioType type = lower.Contains(".wav") ? AudioType.WAV : lower.Contains(".ogg") ? AudioType.OGGVORBIS : AudioType.MPEG;
        using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(Net.Image(url), type))
        {
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = true;
            yield return req.SendWebRequest();
            if (!_open) yield break;
            if (req.result != UnityWebRequest.Result.Success)
            {
                Hud.Toast(S.SceneAudioFailed, 2.5f);
                yield break;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) yield break;
            src.clip = clip;
            src.Play();
            started?.Invoke();
        }
    }

    // --- rooms -----------------------------------------------------------------

    Transform P(PrimitiveType t, Vector3 pos, Vector3 scale, Material m, Vector3 euler = default)
    {
        return Avatar.Prim(t, _room, pos, scale, m, euler);
    }

    // a picture frame; its canvas is where the pictures are hung
    void Frame(Vector3 pos, float h, Color frame, Vector3 euler)
    {
        Transform f = new GameObject("Frame").transform;
        f.SetParent(_room, false);
        f.localPosition = pos;
        f.localRotation = Quaternion.Euler(euler);
        Avatar.Prim(PrimitiveType.Cube, f, Vector3.zero, new Vector3(h * 1.4f + 0.16f, h + 0.16f, 0.06f), Look.Solid(frame, 0.5f, 0.3f));
        Transform canvas = Avatar.Prim(PrimitiveType.Cube, f, Vector3.zero, new Vector3(h * 1.4f, h, 0.1f), Look.Solid(Palette.Hex("D9CDB3"), 0.1f));
        _frames.Add(canvas.GetComponent<Renderer>());
    }

    /// <summary>
    /// The model is turned 180° to face the open front of the room where the camera sways. Name,
    /// item type name and description are joined into the text PlaceModels.Build receives.
    /// </summary>
    void Model(PlaceKind kind, HhPlace p, Color color, Vector3 pos, float scale = 1f)
    {
        Transform m = new GameObject("Model").transform;
        m.SetParent(_room, false);
        m.localPosition = pos;
        m.localScale = Vector3.one * scale;
        m.localRotation = Quaternion.Euler(0f, 180f, 0f);
        PlaceModels.Build(kind, m, color, p.Name + " " + p.ItemType?.ItemName + " " + p.Description);
    }

    /// <summary>
    /// A floor, a back wall at +depth/2 and two slightly darker side walls, with the front left
    /// open for the camera. With the defaults, 14 × 10 × 5, the back wall is at z = 5, which is why
    /// the wall frames hang at z = 4.85.
    /// </summary>
    void Room(Color floor, Color walls, float width = 14f, float depth = 10f, float height = 5f)
    {
        P(PrimitiveType.Cube, new Vector3(0f, -0.05f, 0f), new Vector3(width, 0.1f, depth), Look.Solid(floor, 0.25f));
        P(PrimitiveType.Cube, new Vector3(0f, height / 2f, depth / 2f), new Vector3(width, height, 0.2f), Look.Solid(walls, 0.15f));
        P(PrimitiveType.Cube, new Vector3(-width / 2f, height / 2f, 0f), new Vector3(0.2f, height, depth), Look.Solid(walls * 0.92f, 0.15f));
        P(PrimitiveType.Cube, new Vector3(width / 2f, height / 2f, 0f), new Vector3(0.2f, height, depth), Look.Solid(walls * 0.92f, 0.15f));
    }

    /// <summary>
    /// Clears to a solid color instead of the sky, and sets fog. Rooms without fog pass false with
    /// zero density.
    /// </summary>
    void Atmosphere(Color bg, bool fog, Color fogColor, float density)
    {
        Camera cam = Camera.main;
        if (cam != null)
        {
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = bg;
        }
        RenderSettings.fog = fog;
        RenderSettings.fogColor = fogColor;
        RenderSettings.fogDensity = density;
    }

    // a themed room for each kind of place
    void BuildRoom(PlaceKind kind, HhPlace p, Color color)
    {
        _focus = Origin + new Vector3(0f, 0.8f, 0f);
        _radius = 6.5f;
        _height = 2.4f;
        switch (kind)
        {
            case PlaceKind.Person:
                // a portrait hall
                Atmosphere(Palette.Hex("2B1A16"), false, Color.black, 0f);
                Room(Palette.Hex("6B4A33"), Palette.Hex("7A2E2A"));
                P(PrimitiveType.Cylinder, new Vector3(0f, 0.15f, 0f), new Vector3(1.6f, 0.15f, 1.6f), Look.Solid(Palette.Hex("C9B89A"), 0.4f));
                Model(kind, p, color, new Vector3(0f, 0.3f, 0f));
                Frame(new Vector3(0f, 2.6f, 4.85f), 1.6f, Palette.Hex("C9A445"), new Vector3(0f, 180f, 0f));
                Frame(new Vector3(-3.6f, 2.4f, 4.85f), 1f, Palette.Hex("C9A445"), new Vector3(0f, 180f, 0f));
                Frame(new Vector3(3.6f, 2.4f, 4.85f), 1f, Palette.Hex("C9A445"), new Vector3(0f, 180f, 0f));
                return;
            case PlaceKind.Creature:
            {
                // a misty forest glade
                Atmosphere(Palette.Hex("1F2A26"), true, Palette.Hex("3A4A44"), 0.06f);
                P(PrimitiveType.Cylinder, new Vector3(0f, -0.05f, 0f), new Vector3(30f, 0.1f, 30f), Look.Solid(Palette.Hex("3E5234"), 0.1f));
                // Seeded from the name's hash, so during a run one place always gets the same
                // forest. A null name uses seed 1.
                System.Random rng = new System.Random(p.Name?.GetHashCode() ?? 1);
                for (int i = 0; i < 26; i++)
                {
                    // 26 trees evenly round a circle, each turned by up to 0.2 rad, 7 to 12 units
                    // out, with cones 4 to 8 tall on their trunks.
                    float ang = i / 26f * Mathf.PI * 2f + (float)rng.NextDouble() * 0.2f;
                    float dist = 7f + (float)rng.NextDouble() * 5f;
                    Vector3 at = new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                    float tall = 4f + (float)rng.NextDouble() * 4f;
                    P(PrimitiveType.Cylinder, at + Vector3.up * 1f, new Vector3(0.35f, 1f, 0.35f), Look.Solid(Palette.Hex("4A3826"), 0.1f));
                    Transform tree = new GameObject("Tree").transform;
                    tree.SetParent(_room, false);
                    tree.localPosition = at + Vector3.up * 1.6f;
                    tree.gameObject.AddComponent<MeshFilter>().sharedMesh = PlaceModels.Lathe(new[] { new Vector2(1.6f, 0f), new Vector2(0.01f, tall) }, 8, false);
                    tree.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Look.Solid(Palette.Hex("2F4A2E"), 0.1f);
                }
                for (int i = 0; i < 4; i++)
                    P(PrimitiveType.Sphere, new Vector3(-3 + i * 2, 0.5f, 2 + i % 2), new Vector3(3.5f, 0.6f, 2.5f), Look.Transparent(new Color(0.75f, 0.8f, 0.82f, 0.18f)));
                P(PrimitiveType.Cube, new Vector3(2.2f, 0.6f, 1.4f), new Vector3(1.4f, 1.2f, 1.1f), Look.Solid(Palette.Hex("6E6A63"), 0.2f), new Vector3(0f, 20f, 6f));
                Model(kind, p, color, Vector3.zero);
                Frame(new Vector3(2.2f, 1.65f, 1.4f), 0.7f, Palette.Hex("4A3826"), new Vector3(-12f, 200f, 0f));
                return;
            }
            case PlaceKind.Guide:
                // a map table, the picture lying on it
                Atmosphere(Palette.Hex("1E2C36"), false, Color.black, 0f);
                Room(Palette.Hex("5A4632"), Palette.Hex("CBDFDA"));
                P(PrimitiveType.Cube, new Vector3(0f, 0.9f, 0f), new Vector3(3.2f, 0.12f, 2.2f), Look.Solid(Palette.Hex("6E4A2C"), 0.3f));
                for (int i = 0; i < 4; i++)
                    P(PrimitiveType.Cylinder, new Vector3(i % 2 == 0 ? -1.4f : 1.4f, 0.45f, i < 2 ? -0.9f : 0.9f),
                      new Vector3(0.12f, 0.45f, 0.12f), Look.Solid(Palette.Hex("4A3020"), 0.3f));
                Frame(new Vector3(0f, 0.98f, 0f), 1.4f, Palette.Hex("6E4A2C"), new Vector3(90f, 0f, 0f));
                Model(kind, p, color, new Vector3(2.8f, 0f, 1.5f));
                _focus = Origin + new Vector3(0f, 0.6f, 0f);
                _height = 3.6f;
                return;
            case PlaceKind.Event:
                // a square under the open sky, with a poster column
                Atmosphere(Palette.Hex("8FB6C8"), false, Color.black, 0f);
                P(PrimitiveType.Cube, new Vector3(0f, -0.05f, 0f), new Vector3(24f, 0.1f, 18f), Look.Solid(Palette.Hex("A89A85"), 0.2f));
                Model(kind, p, color, new Vector3(-1.6f, 0f, 1f));
                P(PrimitiveType.Cylinder, new Vector3(2.2f, 1.2f, 1.2f), new Vector3(0.6f, 1.2f, 0.6f), Look.Solid(Palette.Hex("2A4F6C"), 0.3f));
                Frame(new Vector3(2.2f, 1.4f, 0.55f), 1f, Palette.Hex("2A4F6C"), new Vector3(0f, 180f, 0f));
                return;
            case PlaceKind.Building:
            case PlaceKind.Story:
                // a parlour with a rug and framed pictures
                Atmosphere(Palette.Hex("2A2118"), false, Color.black, 0f);
                Room(Palette.Hex("7A5A3A"), Palette.Hex("E9DFC7"));
                P(PrimitiveType.Cube, new Vector3(0f, 0.01f, 0f), new Vector3(3.2f, 0.02f, 2.2f), Look.Solid(Palette.Hex("8E3B2E"), 0.1f));
                Model(kind, p, color, Vector3.zero);
                Frame(new Vector3(0f, 2.6f, 4.85f), 1.7f, Palette.Hex("5A3A22"), new Vector3(0f, 180f, 0f));
                Frame(new Vector3(-4f, 2.3f, 4.85f), 1.1f, Palette.Hex("5A3A22"), new Vector3(0f, 180f, 0f));
                Frame(new Vector3(4f, 2.3f, 4.85f), 1.1f, Palette.Hex("5A3A22"), new Vector3(0f, 180f, 0f));
                return;
            default:
                // a museum showcase: plinth, glass case and a label
                Atmosphere(Palette.Hex("1D1F22"), false, Color.black, 0f);
                Room(Palette.Hex("8C8C86"), Palette.Hex("F2F0EA"));
                P(PrimitiveType.Cube, new Vector3(0f, 0.45f, 0f), new Vector3(1.8f, 0.9f, 1.8f), Look.Solid(Palette.Hex("E6E2DA"), 0.3f));
                Model(kind, p, color, new Vector3(0f, 0.9f, 0f), 0.8f);
                P(PrimitiveType.Cube, new Vector3(0f, 2.02f, 0f), new Vector3(1.9f, 2.2f, 1.9f), Look.Transparent(new Color(0.85f, 0.95f, 1f, 0.12f)));
                Frame(new Vector3(0f, 2.7f, 4.85f), 1.6f, Palette.Hex("2A2A2A"), new Vector3(0f, 180f, 0f));
                P(PrimitiveType.Cube, new Vector3(1.1f, 0.75f, -0.92f), new Vector3(0.5f, 0.3f, 0.02f), Look.Solid(Palette.Hex("F5EBD4"), 0.1f), new Vector3(-30f, 0f, 0f));
                _focus = Origin + new Vector3(0f, 1.4f, 0f);
                return;
        }
    }

    // a user on a plinth: see-through when only online, a ring when on site
    void BuildUserRoom(int level, bool online)
    {
        _focus = Origin + new Vector3(0f, 0.9f, 0f);
        _radius = 5.5f;
        _height = 2.2f;
        Atmosphere(online ? Palette.Hex("1E2C46") : Palette.Hex("1E3A2E"), false, Color.black, 0f);
        P(PrimitiveType.Cube, new Vector3(0f, -0.05f, 0f), new Vector3(16f, 0.1f, 16f), Look.Solid(Palette.Hex("4A5560"), 0.2f));
        P(PrimitiveType.Cylinder, new Vector3(0f, 0.2f, 0f), new Vector3(1.8f, 0.2f, 1.8f), Look.Solid(Palette.Hex("C9B89A"), 0.4f));
        Transform user = new GameObject("User").transform;
        user.SetParent(_room, false);
        user.localPosition = new Vector3(0f, 0.4f, 0f);
        user.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Avatar avatar = Avatar.Build(user, level);
        if (online)
        {
            Material ghost = Look.Transparent(new Color(Palette.Rare.r, Palette.Rare.g, Palette.Rare.b, 0.55f));
            foreach (MeshRenderer mr in avatar.GetComponentsInChildren<MeshRenderer>()) mr.sharedMaterial = ghost;
            return;
        }
        Avatar.Prim(PrimitiveType.Cylinder, user, new Vector3(0f, 0.02f, 0f), new Vector3(2.2f, 0.01f, 2.2f),
            Look.Transparent(new Color(Palette.Success.r, Palette.Success.g, Palette.Success.b, 0.45f)));
    }
}
