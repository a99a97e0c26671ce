/*
 * Shows a player's chat conversations in a panel beside the dock, and one conversation at a time
 * with its writing row and its block, report and delete buttons. Show resets the shared state and
 * puts up a loading text. LoadList or LoadThread then fetches JSON through Get or Post and fills
 * list rows or the thread's text. `_with` decides which view is live, so each coroutine remembers
 * the id it started with and drops its result if the player has moved on. Count keeps the static
 * Unread total that the dock's badge reads, and Start polls in the background.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
// The replies' shapes are the ones ObjectScene's chat row reads.
using ChatItem = ObjectScene.NoteReplyItem;
using ChatCan = ObjectScene.ChatCan;
using ChatMsg = ObjectScene.ChatMsg;
using ChatThread = ObjectScene.ChatThread;
using ChatSendReply = ObjectScene.ChatSendReply;

/// <summary>
/// "Meddelanden" beside the dock: the list of one's conversations, and one conversation with its
/// writing row, block, report and delete. Talks to api/gs_chat.php as ObjectScene's chat row does,
/// and counts the unread messages for the dock.
/// </summary>
public class ChatPanel : MonoBehaviour
{
    /// <summary>
    /// Set by Create; the static Count needs it to raise a toast, and it stays null until a panel
    /// exists.
    /// </summary>
    public static ChatPanel Instance { get; private set; }
    /// <summary>Unread messages in all conversations, from the last list.</summary>
    public static int Unread { get; private set; }

    /// <summary>
    /// Height of the writing row; in thread view the scroll view's bottom is raised by this plus
    /// padding so the two don't overlap.
    /// </summary>
    const float WriteH = 150f;
    Hud _hud;
    RectTransform _panel, _view, _content, _tools, _write;
    ScrollRect _scroll;
    Text _title, _text;
    InputField _input;
    Button _send, _block;
    readonly List<GameObject> _rows = new List<GameObject>();
    int _with;          // the other player; 0 = the list
    /// <summary>
    /// `_body` is the rendered thread without the status line; Render appends `_status` in italics
    /// each time it runs.
    /// </summary>
    string _name, _body = "", _status = "";
    /// <summary>
    /// `_confirm` is set by the first Delete tap, and Show or any finished action clears it.
    /// </summary>
    bool _blocked, _confirm;
    /// <summary>
    /// W is the panel width; `_top` is the header height returned by Ui.Header, and the tool row
    /// and view sit below it.
    /// </summary>
    float W, _top;

    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    public static ChatPanel Create(Hud hud)
    {
        var c = hud.gameObject.AddComponent<ChatPanel>();
        Instance = c;
        c._hud = hud;
        c.Build(hud.Canvas);
        return c;
    }

    void Build(RectTransform root)
    {
        // On a phone the width is capped by the canvas: with a 1080-wide canvas, Inset is
        // 40+120+16 = 176, so W = min(900, 1080-176-40) = 864.
        W = Dock.Mobile ? Mathf.Min(900, root.rect.width - Dock.Inset - 40) : 680;
        _panel = Ui.Framed(root, "Chat");
        Ui.Place(_panel, new Vector2(1, 1), new Vector2(-Dock.Inset, Dock.TopY), new Vector2(W, Dock.Mobile ? 1150 : 900));
        Ui.Popup(_panel, Close);
        _top = Ui.Header(_panel, S.ChatTitle, W, out _title);

        // The action is picked when tapped, from `_blocked` as the last thread load left it.
        _block = Ui.Fit(Ui.Button(_panel, "Block", S.ChatBlock, Ui.FrameColor, () => StartCoroutine(Act(_blocked ? "unblock" : "block", ""))), 20);
        _tools = Ui.Row(_panel, new Vector2(0.5f, 1), -_top, W - 2 * Ui.Pad, Ui.RowH,
            Ui.Fit(Ui.Button(_panel, "Back", S.SceneBack, Ui.FrameColor, OpenListFromDock), 20), _block,
            Ui.Fit(Ui.Button(_panel, "Report", S.ChatReport, Ui.FrameColor, () => StartCoroutine(Act("report", S.ChatReported))), 20),
            Ui.Fit(Ui.Button(_panel, "Delete", S.ChatDeleteThread, Palette.Coral, Delete), 20));

        _view = Ui.Panel(_panel, "View", new Color(0, 0, 0, 0));
        _view.gameObject.AddComponent<RectMask2D>();
        _view.anchorMin = Vector2.zero;
        _view.anchorMax = Vector2.one;
        _content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        _content.SetParent(_view, false);
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = new Vector2(1, 1);
        _content.pivot = new Vector2(0.5f, 1);
        _text = Ui.Label(_content, "Text", "", 30, Ui.Ink, TextAnchor.UpperLeft);
        _text.supportRichText = true;
        Ui.Lock(_text);
        _scroll = _view.gameObject.AddComponent<ScrollRect>();
        _scroll.content = _content;
        _scroll.viewport = _view;
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 30;

        // the writing row, as in the object scene
        _write = Ui.Panel(_panel, "Write", new Color(0, 0, 0, 0));
        Ui.Place(_write, new Vector2(0.5f, 0), new Vector2(0, Ui.Pad), new Vector2(W - 2 * Ui.Pad, WriteH));
        RectTransform box = Ui.Panel(_write, "InputBox", Color.white, true);
        box.anchorMin = Vector2.zero;
        box.anchorMax = new Vector2(1, 1);
        box.offsetMin = Vector2.zero;
        // Leaves 200 px on the right for the 184 px send button placed below.
        box.offsetMax = new Vector2(-200, 0);
        Text inText = Ui.Label(box, "Text", "", 30, Palette.Roslagen0);
        inText.supportRichText = false;
        Ui.Stretch(inText.rectTransform, 16f);
        Text inPh = Ui.Label(box, "Ph", S.ChatPlaceholder, 30, Palette.Gray3);
        inPh.fontStyle = FontStyle.Italic;
        Ui.Stretch(inPh.rectTransform, 16f);
        _input = box.gameObject.AddComponent<InputField>();
        Ui.StyleInput(_input);
        _input.textComponent = inText;
        _input.placeholder = inPh;
        _input.lineType = Tv.Lines(InputField.LineType.MultiLineNewline);
        _input.characterLimit = 1000;
        // Both submit and the button start Send; Send returns at once for blank text or the list
        // view.
        _input.onSubmit.AddListener(_ => StartCoroutine(Send()));
        _send = Ui.Button(_write, "Send", S.ChatSend, Palette.Primary, () => StartCoroutine(Send()), 34);
        Ui.Place((RectTransform)_send.transform, new Vector2(1, 0), Vector2.zero, new Vector2(184, WriteH));
        // Hidden until OpenListFromDock or OpenThread calls Show.
        _panel.gameObject.SetActive(false);
    }

    /// <summary>The list of conversations, newest first.</summary>
    public void OpenListFromDock()
    {
        Show(0, null);
        StartCoroutine(LoadList());
    }

    public void OpenThread(int with, string name)
    {
        Show(with, name);
        StartCoroutine(LoadThread(true));
    }

    public void Close()
    {
        _panel.gameObject.SetActive(false);
        Dock.Instance?.Refresh();
    }

    void Show(int with, string name)
    {
        _with = with;
        _name = name;
        _status = "";
        _confirm = false;
        // A thread with no name is titled "#" plus the other player's id.
        _title.text = with > 0 ? (string.IsNullOrEmpty(name) ? "#" + with : name) : S.ChatTitle;
        _tools.gameObject.SetActive(with > 0);
        // The writing row stays hidden until LoadThread learns that sending is allowed.
        _write.gameObject.SetActive(false);
        _view.offsetMin = new Vector2(Ui.Pad, with > 0 ? WriteH + 2 * Ui.Pad : Ui.Pad);
        // In thread view the top drops by one tool row and a gap; in list view only the header is
        // cleared.
        _view.offsetMax = new Vector2(-Ui.Pad, -(_top + (with > 0 ? Ui.RowH + Ui.Gap : 0)));
        ClearRows();
        Fill(S.ChatLoading);
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
        Dock.Instance?.Refresh();
    }

    // Polls: the open conversation or list every 10 s, the unread count every minute otherwise.
    IEnumerator Start()
    {
        while (true)
        {
            // When the panel is closed, only the list is fetched, to update the unread count; when
            // open, the current view reloads. The wait is chosen after the load, so opening or
            // closing changes the next interval.
            if (Session.LoggedIn) yield return !IsOpen ? Get<ChatList>("action=list", Count) : _with > 0 ? LoadThread(false) : LoadList();
            yield return new WaitForSeconds(IsOpen ? 10f : 60f);
        }
    }

    void Update()
    {
        if (IsOpen) KeyNav.Handle(_panel, Close);
    }

    IEnumerator LoadList()
    {
        if (!Session.LoggedIn) { Fill(S.LoginGuestNote); yield break; }
        ChatList l = null;
        yield return Get<ChatList>("action=list", x => { Count(x); l = x; });
        // The player closed the panel or opened a thread while the request ran, so the list is not
        // drawn.
        if (!IsOpen || _with != 0) yield break;
        ClearRows();
        // A null list means the request failed or the reply did not parse.
        if (l?.threads == null) { Fill(S.ChatFailed); yield break; }
        foreach (ChatItem t in l.threads)
        {
            int with = t.with;
            string name = string.IsNullOrEmpty(t.name) ? "#" + t.with : t.name;
            string who = t.mine == 1 ? S.ChatYou + ": " : "";
            var b = Ui.Button(_content, "Thread", "<b>" + Esc(name) + (t.unread > 0 ? "  (" + t.unread + ")" : "") + "</b>\n" + who + Esc(Short(t.last)),
                Ui.Paper, () => OpenThread(with, name), 28, Ui.Ink, true);
            Text label = b.GetComponentInChildren<Text>();
            label.alignment = TextAnchor.MiddleLeft;
            label.rectTransform.offsetMin = new Vector2(20, 6);
            label.rectTransform.offsetMax = new Vector2(-20, -6);
            // Rows step by BtnH+40 but are BtnH+28 tall, leaving a 12 px gap; Fill uses the same
            // step to place the text under the last row.
            Ui.Place((RectTransform)b.transform, new Vector2(0.5f, 1), new Vector2(0, -_rows.Count * (Ui.BtnH + 40)), new Vector2(W - 2 * Ui.Pad, Ui.BtnH + 28));
            _rows.Add(b.gameObject);
        }
        Fill(l.threads.Length == 0 ? S.ChatEmpty : "");
        _scroll.verticalNormalizedPosition = 1;
    }

    IEnumerator LoadThread(bool down)
    {
        // Remembered so that a reply arriving after the player switched threads is discarded at
        // the check below.
        int with = _with;
        if (!Session.LoggedIn) { Fill(S.LoginGuestNote); yield break; }
        ChatCan can = null;
        ChatThread th = null;
        yield return Get<ChatCan>("action=can&with=" + with, x => can = x);
        // The thread itself is fetched only when the permission reply allows it; otherwise th
        // stays null and no messages show.
        if (can != null && can.thread == 1) yield return Get<ChatThread>("action=thread&with=" + with, x => th = x);
        if (!IsOpen || _with != with) yield break;
        _blocked = th != null && th.blocked == 1;
        Ui.SetText(_block, _blocked ? S.ChatUnblock : S.ChatBlock);
        if (!string.IsNullOrEmpty(th?.name)) _title.text = _name = th.name;
        var b = new StringBuilder();
        if (can == null) b.Append(S.ChatFailed);
        else
        {
            string mine = ColorUtility.ToHtmlStringRGB(Palette.Primary);
            string theirs = ColorUtility.ToHtmlStringRGB(Palette.Roslagen1);
            foreach (ChatMsg m in th?.messages ?? new ChatMsg[0])
            {
                // Takes the five characters from index 11 as the time; a missing or shorter stamp
                // shows none.
                string when = m.ts != null && m.ts.Length >= 16 ? m.ts.Substring(11, 5) : "";
                b.Append("<color=#").Append(m.mine == 1 ? mine : theirs).Append("><b>").Append(Esc(m.mine == 1 ? S.ChatYou : _title.text))
                 .Append("</b>  ").Append(when).Append("</color>\n").Append(Esc(m.text)).Append("\n\n");
            }
            if ((th?.messages?.Length ?? 0) == 0 && can.can == 1) b.Append(S.ChatStart);
            // A negative distance shows only the limit; otherwise both the limit and the current
            // distance are shown.
            if (can.can != 1) b.Append(can.meters < 0 ? string.Format(S.ChatTooFar, can.limit) : string.Format(S.ChatTooFarNow, can.limit, can.meters));
        }
        if (_blocked) b.Append("\n\n<i>").Append(S.ChatBlocked).Append("</i>");
        _body = b.ToString().TrimEnd();
        // Writing needs a permission reply, permission to send and no block.
        _write.gameObject.SetActive(can != null && can.can == 1 && !_blocked);
        Render(down);
    }

    void Render(bool down)
    {
        // Polling keeps the reader's place; down = true jumps to the bottom, where 0 is the lowest
        // position.
        float keep = _scroll.verticalNormalizedPosition;
        Fill(_status == "" ? _body : _body + "\n\n<i>" + Esc(_status) + "</i>");
        _scroll.verticalNormalizedPosition = down ? 0 : keep;
    }

    IEnumerator Send()
    {
        int with = _with;
        string text = (_input.text ?? "").Trim();
        if (with <= 0 || text.Length == 0) yield break;
        // Disabled while the request runs so a double tap can't send twice.
        _send.interactable = false;
        var form = new WWWForm();
        form.AddField("action", "send");
        form.AddField("to", with);
        form.AddField("text", text);
        form.AddField("src", "hh");
        ChatSendReply r = null;
        yield return Post(form, x => r = x);
        _send.interactable = true;
        // The text is cleared only on success, so a failed message can be sent again.
        if (r != null && r.sent == 1) _input.text = "";
        // Order matters: success clears the status, then the refusal reason, then the wait error,
        // and anything else, including no reply, counts as a failure.
        _status = r != null && r.sent == 1 ? ""
            : r?.reason == "blocked" ? S.ChatBlockedByThem
            : r?.reason == "far" ? string.Format(S.ChatTooFar, r.limit)
            : r?.error == "wait" ? S.ChatWait : S.ChatFailed;
        // Reloads only if the same thread is still open, scrolling to the new message.
        if (_with == with) yield return LoadThread(true);
    }

    /// <summary>The first tap asks, the second removes the conversation (on this side only).</summary>
    void Delete()
    {
        if (_confirm) { StartCoroutine(Act("delete", "")); return; }
        _confirm = true;
        _status = S.ChatDeleteThreadAsk;
        Render(true);
    }

    /// <summary>block, unblock, report or delete the open conversation; done is the note shown after.</summary>
    IEnumerator Act(string action, string done)
    {
        int with = _with;
        var form = new WWWForm();
        form.AddField("action", action);
        form.AddField("with", with);
        ChatSendReply r = null;
        yield return Post(form, x => r = x);
        // The player moved to another view, so the outcome is not shown.
        if (_with != with) yield break;
        _confirm = false;
        _status = r != null && r.ok == 1 ? done : S.ChatFailed;
        // A successful delete goes back to the list; other outcomes reload the thread so the
        // status note shows.
        if (action == "delete" && r != null && r.ok == 1) OpenListFromDock();
        else yield return LoadThread(false);
    }

    /// <summary>Text below the list rows; the content grows to hold both.</summary>
    void Fill(string text)
    {
        float y = _rows.Count * (Ui.BtnH + 40);
        Emoji.Set(_text, text);
        // Before the first layout the view may have no width yet, so the width it will have is
        // used instead.
        float w = _view.rect.width > 10 ? _view.rect.width : W - 2 * Ui.Pad;
        // The preferred height is measured in pixels, so it is divided by pixelsPerUnit, and 20 is
        // added for padding; empty text takes no room.
        float h = text == "" ? 0 : _text.cachedTextGeneratorForLayout.GetPreferredHeight(_text.text, _text.GetGenerationSettings(new Vector2(w, 0))) / _text.pixelsPerUnit + 20;
        Ui.Place(_text.rectTransform, new Vector2(0, 1), new Vector2(0, -y), new Vector2(w, h));
        // Content height covers rows plus text, which sets how far the ScrollRect can scroll.
        _content.sizeDelta = new Vector2(0, y + h);
    }

    void ClearRows()
    {
        foreach (GameObject go in _rows) Destroy(go);
        _rows.Clear();
    }

    /// <summary>The newest message of any conversation, for a thought on the bench; left = unread in all.</summary>
    public static IEnumerator Latest(Action<(int id, string n, string t, bool mine, int left)?> done)
    {
        ChatList l = null;
        if (Session.LoggedIn) yield return Get<ChatList>("action=list", x => { Count(x); l = x; });
        // The list's first thread is taken, and the list comes newest first.
        ChatItem t = l?.threads != null && l.threads.Length > 0 ? l.threads[0] : null;
        // Passes null when logged out, on failure, or when there are no conversations.
        done(t == null ? null : (t.with, t.name, t.last ?? "", t.mine == 1, Unread));
    }

    /// <summary>Takes the unread count from a list; a rise tells the player.</summary>
    static void Count(ChatList l)
    {
        if (l?.threads == null) return;
        int n = 0;
        foreach (ChatItem t in l.threads) n += t.unread;
        // Runs before Unread is updated, so it compares against the old total; a first count that
        // finds unread messages also raises the toast, since Unread starts at 0.
        if (n > Unread && Instance != null) Instance._hud.Toast(S.ChatNew, 3f, () => Instance.OpenListFromDock());
        // Skips the dock refresh when the total has not changed.
        if (n == Unread) return;
        Unread = n;
        Dock.Instance?.Refresh();
    }

    static string Url(string q) => Net.TelroRix("api/gs_chat.php?" + q);

    /// <summary>
    /// done is called exactly once, after the request, with null when it failed, timed out or
    /// returned text that JsonUtility could not parse.
    /// </summary>
    static IEnumerator Get<T>(string q, Action<T> done) where T : class
    {
        T r = null;
        using (UnityWebRequest req = UnityWebRequest.Get(Url(q)))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            try { r = JsonUtility.FromJson<T>(req.downloadHandler.text); } catch { }
        }
        done(r);
    }

    static IEnumerator Post(WWWForm form, Action<ChatSendReply> done)
    {
        ChatSendReply r = null;
        // Posts to the endpoint with an empty query string; the action travels in the form.
        using (UnityWebRequest req = UnityWebRequest.Post(Url(""), form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            try { r = JsonUtility.FromJson<ChatSendReply>(req.downloadHandler.text); } catch { }
        }
        done(r);
    }

    /// <summary>
    /// Longer than 80 characters becomes 79 plus an ellipsis: a 100-character message shows as 80
    /// characters.
    /// </summary>
    static string Short(string s) => s == null ? "" : s.Length > 80 ? s.Substring(0, 79) + "…" : s;
    /// <summary>
    /// Swaps angle brackets for look-alike characters so player text cannot form rich-text tags in
    /// the labels.
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>
    /// JsonUtility fills only serializable classes with public fields, hence the attribute and the
    /// field names matching the reply's keys.
    /// </summary>
    [Serializable] class ChatList { public int ok; public ChatItem[] threads; }
}
