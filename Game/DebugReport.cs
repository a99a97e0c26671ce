using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TelroRix.Shared.Game;

// Report a problem: attaches screenshot + console log + game info so it can be
// followed up. It posts to TelroRix's "app/home-cms/" route as a multipart
// form with fields `logfile` (the log), `logfilename`, `user` and a
// `logimage[]` file for each image, plus a `kind` field saying what the
// report is about (`feedback` for feedback).
// A secret code in the comment box toggles debug mode, which switches the
// dialog from feedback to a full debug report.
public class DebugReport : MonoBehaviour
{
    const int MaxLines = 600;
    const string DebugPref = "hh_debug";
    const string DebugCode = "4321";   // typed into the box to toggle it

    public static DebugReport Instance { get; private set; }
    static readonly LinkedList<string> Lines = new LinkedList<string>();
    static bool _installed;

    // ─── log capture + local log file ────────────────────────────────────────
    // Every log line is kept in a ring of the latest lines and also written
    // to a local log file (HeritageHunter.log).
    public static bool DebugOn
    {
        // PlayerPrefs access is wrapped in try/catch so a failure reads as debug off and never
        // throws from the getter or setter.
        get { try { return PlayerPrefs.GetInt(DebugPref, 0) == 1; } catch { return false; } }
        set { try { PlayerPrefs.SetInt(DebugPref, value ? 1 : 0); PlayerPrefs.Save(); } catch { } }
    }

    public static void Install()
    {
        // Install runs at most once, so the log handler is never attached twice. Attaching twice
        // would duplicate every line in the ring and in the file.
        if (_installed) return;
        _installed = true;
        OpenFile();
        Application.logMessageReceived += (msg, stack, type) =>
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + " [" + type + "] " + msg;
            // Only errors and exceptions carry their stack trace, which keeps the 600-line ring
            // from filling up with ordinary messages.
            if (type == LogType.Exception || type == LogType.Error) line += "\n" + stack;
            // The ring is locked because logMessageReceived may be raised from non-main threads.
            lock (Lines)
            {
                Lines.AddLast(line);
                while (Lines.Count > MaxLines) Lines.RemoveFirst();
            }
            WriteFile(line);   // the local file keeps it all (not just the 600 lines)
        };
    }

    // The attach button is offered on mobile devices only.
    static bool CanPick => !Application.isEditor && !Tv.Active && (
        Application.platform == RuntimePlatform.IPhonePlayer ||
        Application.platform == RuntimePlatform.Android);
    const int MaxPicked = 4;

    public Hud Hud;
    RectTransform _panel, _box;
    InputField _input;
    Button _send;
    Text _status, _title, _info, _ph, _note;
    byte[] _shot;             // screenshot taken when the dialog opens
    bool _withShot = true;    // Feedback: attach the screenshot or not
    Button _attach, _shotToggle;
    readonly List<byte[]> _picked = new List<byte[]>();   // JPEGs added in the dialog
    bool _debugLayout;        // which wording the dialog currently uses
    RectTransform _attachRow; // attach + screenshot buttons side by side
    RectTransform _bar, _barFill;

    public static DebugReport Create(Hud hud)
    {
        var go = hud.gameObject.AddComponent<DebugReport>();
        go.Hud = hud;
        Instance = go;   // other screens (Feedback) open the same box
        go.Build();
        // Resend anything an earlier, failed send left queued (a little
        // later, so the app finishes starting first).
        go.StartCoroutine(go.FlushQueue(15f));
        return go;
    }

    // Dialog content - on modal cards so it reads over both themes.
    void Build()
    {
        _panel = Ui.Framed(Hud.Canvas, "Report");
        MarkerFxPopup();
        // On mobile the keyboard lifts the whole dialog, not just the comment box.
        _panel.gameObject.AddComponent<KeyboardLiftWhole>();

        _title = Ui.Label(_panel, "Title", S.ReportTitle, 48, Palette.Roslagen0, TextAnchor.UpperCenter);
        _title.fontStyle = FontStyle.Bold;
        _info = Ui.Label(_panel, "Info", S.ReportInfo, 28, Palette.Roslagen2, TextAnchor.UpperCenter);

        _box = Ui.Panel(_panel, "InputBox", Color.white, true);
        var inputText = Ui.Label(_box, "Text", "", 34, Palette.Roslagen0, TextAnchor.UpperLeft);
        inputText.supportRichText = false;
        Ui.Stretch(inputText.rectTransform, 20f);

        _ph = Ui.Label(_box, "Placeholder", S.ReportPlaceholder, 34, Palette.Gray3, TextAnchor.UpperLeft);
        _ph.fontStyle = FontStyle.Italic;
        Ui.Stretch(_ph.rectTransform, 20f);

        _input = _box.gameObject.AddComponent<InputField>();
        _input.shouldHideMobileInput = true;   // shown, not a tiny second box
        Ui.StyleInput(_input);
        _input.textComponent = inputText;
        _input.placeholder = _ph;
        _input.lineType = Tv.Lines(InputField.LineType.MultiLineNewline);
        _input.characterLimit = 2000;

        _note = Ui.Label(_panel, "Note", S.FeedbackNote, 24, Palette.Roslagen2, TextAnchor.UpperCenter);
        _status = Ui.Label(_panel, "Status", "", 30, Palette.Roslagen2, TextAnchor.MiddleCenter);

        // Upload progress
        _bar = Ui.Panel(_panel, "Progress", Palette.Roslagen4, true);
        _barFill = Ui.Panel(_bar, "Fill", Palette.Primary, true);
        _barFill.anchorMin = Vector2.zero;
        _barFill.anchorMax = new Vector2(0f, 1f);
        _barFill.offsetMin = _barFill.offsetMax = Vector2.zero;
        _bar.gameObject.SetActive(false);

        // "Add photos" so a picture taken another way can be sent along.
        if (CanPick)
            _attach = Ui.Button(_panel, "Attach", S.AttachShots, Palette.Roslagen2, PickPhotos);

        // Feedback only: the screenshot is optional.
        _shotToggle = Ui.Button(_panel, "Shot", S.FeedbackShot, Palette.Hex("F5EBD4"),
            () => { _withShot = !_withShot; RefreshShotToggle(); }, 30, Palette.Roslagen0, true);

        _send = Ui.Fit(Ui.Button(_panel, "Send", S.ReportSend, Palette.Primary, () => StartCoroutine(Send()), 32), 20);
        Layout(DebugOn);
        _panel.gameObject.SetActive(false);
    }

    void MarkerFxPopup()
    {
        Ui.Popup(_panel, Close, true);
    }

    // The dialog has two jobs that need different words: a debug report and
    // just a comment on the app. Empty comment is allowed for the debug report.
    const int MaxQueued = 10;

    void PickPhotos()
    {
        int left = MaxPicked - _picked.Count;
    }

    // A path per line separated by '|'; files are deleted once read.
    public void OnPicked(string paths)
    {
        if (!string.IsNullOrEmpty(paths))
        foreach (var p in paths.Split('|'))
        {
            // At most MaxPicked (4) photos are kept. Paths beyond the limit are left undeleted.
            if (_picked.Count >= MaxPicked) break;
            try
            {
                // Missing paths are skipped. A file is deleted only after it has been read
                // successfully, so a read error leaves it in place.
                if (!File.Exists(p)) continue;
                _picked.Add(File.ReadAllBytes(p));
                File.Delete(p);
            }
            catch (Exception e) { Debug.LogWarning("Bild: " + e.Message); }
        }
        Debug.Log("Rapport: bifogade bilder " + _picked.Count);
        RefreshAttach();
    }


    void RefreshAttach()
    {
        if (_attach == null) return;
        Ui.SetText(_attach, (_debugLayout ? S.AttachShots : S.FeedbackAddImages)
                            + (_picked.Count > 0 ? " (" + _picked.Count + ")" : ""));
        // The attach button is disabled once 4 photos are held.
        _attach.interactable = _picked.Count < MaxPicked;
    }

    void RefreshShotToggle()
    {
        if (_shotToggle == null) return;
        // Primary when ON, quiet when OFF.
        _shotToggle.GetComponent<Image>().color = _withShot ? Palette.Primary : Palette.Hex("F5EBD4");
        var t = _shotToggle.GetComponentInChildren<Text>();
        t.color = _withShot ? Color.white : Palette.Roslagen0;
        t.text = S.FeedbackShot;
    }
    // ─── dialog ──────────────────────────────────────────────────────────────
    void Layout(bool debug)
    {
        _debugLayout = debug;
        _title.text = debug ? S.ReportTitle : S.GiveFeedback;
        _info.text = debug ? S.ReportInfo : S.FeedbackIntro;
        _ph.text = debug ? S.ReportPlaceholder : S.FeedbackPlaceholder;
        _note.text = S.FeedbackNote;
        Ui.SetText(_send, debug ? S.ReportSend : S.FeedbackSend);

        // Every piece stacks under the last, top down, off one measured height.
        float w = Ui.ModalW(Hud.Canvas, 900f);

        // The title shrinks to fit (Ui.Fit) if it is too long.
        _title.fontSize = 44;
        _title.alignment = TextAnchor.MiddleCenter;
        float titleClose = 102f;
        // The title width leaves 102 on each side, clear of the popup's close button.
        Ui.Place(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -16f),
            new Vector2(w - 2 * titleClose, 86f));
        Ui.Fit(_title, 30);
        var col = new UiStack(_panel, w, 110f);
        col.Text(_info);
        // Feedback's box is shorter.
        col.Add(_box, debug ? 270 : 230);
        if (!debug) col.Text(_note);
        _note.gameObject.SetActive(!debug);
        // The toggle appears only in feedback mode and only when a screenshot was captured.
        _shotToggle.gameObject.SetActive(!debug && _shot != null);

        // The row is built once, on the first Layout call. Later calls only show or hide it and
        // re-stack it.
        if (_attachRow == null)
        {
            Button[] row = _attach != null ? new[] { _attach, _shotToggle } : new[] { _shotToggle };
            _attachRow = Ui.Row(_panel, new Vector2(0.5f, 1f), 0f, w - 2 * Ui.Pad, Ui.RowH, row);
        }
        bool show = _attach != null || _shotToggle.gameObject.activeSelf;
        _attachRow.gameObject.SetActive(show);
        if (show) col.Add(_attachRow, Ui.RowH);

        col.Add(_status, 40f, 4f);
        // The progress bar shares the slot under the status line. col.Space then reserves its
        // height.
        Ui.Place(_bar, new Vector2(0.5f, 1f), new Vector2(0f, -col.Y), new Vector2(col.W, 14f));
        col.Space(30f);
        col.Add((RectTransform)_send.transform, Ui.BtnH);

        // Mobile: sits higher.
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), new Vector2(0f, Dock.Mobile ? 60 : 0), new Vector2(w, col.Height));
        RefreshAttach();
        RefreshShotToggle();
    }

    public bool IsOpen => _panel != null && _panel.gameObject.activeSelf;

    public void Open()
    {
        // Screenshot of the whole screen is taken before the dialog appears,
        // so the dialog doesn't end up in the picture.
        if (!IsOpen) StartCoroutine(OpenAfterShot());
    }

    IEnumerator OpenAfterShot()
    {
        // Capturing at end of frame, before the panel is activated, keeps the dialog out of the
        // screenshot.
        yield return new WaitForEndOfFrame();
        // Downscale keeps the upload small
        try
        {
            var full = ScreenCapture.CaptureScreenshotAsTexture();
            if (full.width > 1280)
            {
                // The height is scaled to keep the aspect ratio, so 2560x1440 becomes 1280x720.
                // Integer division rounds down.
                var rt = RenderTexture.GetTemporary(1280, full.height * 1280 / full.width);
                Graphics.Blit(full, rt);
                var sc = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
                // RenderTexture.active is saved and restored around ReadPixels so other rendering
                // that relies on the active target is not disturbed.
                var prev = RenderTexture.active; RenderTexture.active = rt;
                sc.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0); sc.Apply();
                RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
                Destroy(full); full = sc;
            }
            _shot = full.EncodeToJPG(75);
            Destroy(full);
        }
        catch (Exception e) { Debug.LogWarning("Skärmbild: " + e.Message); _shot = null; }

        // Each opening starts fresh: text, status and picked photos are cleared, and the
        // screenshot toggle is reset to on.
        _input.text = ""; _status.text = ""; _picked.Clear();
        _withShot = true;
        Layout(DebugOn);
        _send.interactable = true;
        _panel.gameObject.SetActive(true);
        _panel.SetAsLastSibling();
        // Focus is skipped on TV, where there is no typing.
        if (!Tv.Active) _input.ActivateInputField();   // the TV can't type
    }

    public void Close() { _panel.gameObject.SetActive(false); }

    // ─── send ────────────────────────────────────────────────────────────────
    IEnumerator Send()
    {
        string comment = (_input.text ?? "").Trim();
        // The comment is compared after Trim, so " 4321 " also toggles debug mode. Nothing is
        // sent, and the dialog switches wording through Layout.
        if (comment == DebugCode)
        {
            DebugOn = !DebugOn;
            Debug.Log(DebugOn ? "Debug On" : "Debug Off");
            _input.text = "";
            Layout(DebugOn);
            _status.text = DebugOn ? S.DebugOnText : S.DebugOffText;
            yield break;
        }

        // Feedback takes its own route; the debug report the longer one.
        if (!_debugLayout)
        {
            yield return SendFeedback(comment);
            yield break;
        }

        _send.interactable = false;
        _status.text = S.ReportSending;
        _bar.gameObject.SetActive(true);
        SetProgress(0f);
        bool ok = false;
        // The debug report sends the untrimmed _input.text, while the feedback path gets the
        // trimmed comment. BuildLog trims each line itself anyway.
        yield return Upload(_input.text, _shot, r => ok = r, _picked, SetProgress);
        _bar.gameObject.SetActive(false);
        if (ok) { Close(); Hud.Toast(S.ReportThanks, 3f); }
        else { _status.text = S.ReportFailed; _send.interactable = true; }
    }

    // Comment plus images, sent as `feedback`. If it can't be sent it is
    // queued on the device and sent later.
    IEnumerator SendFeedback(string text)
    {
        // Feedback needs either text or a picked photo. The screenshot alone does not count, even
        // when it is switched on.
        if (text.Length == 0 && _picked.Count == 0) { _status.text = S.FeedbackEmpty; yield break; }
        _send.interactable = false;
        _status.text = S.ReportSending;
        _bar.gameObject.SetActive(true);
        SetProgress(0f);
        // Screenshot first, then the photos added
        var images = new List<byte[]>();
        // The screenshot goes first so it becomes heritagehunter_1.jpg in the post and img_1.jpg
        // in the queue.
        if (_withShot && _shot != null) images.Add(_shot);
        images.AddRange(_picked);
        // Built up front so a queued entry keeps the state of the moment it was written.
        string log = BuildFeedbackLog(text, images.Count);
        string file = FileName();
        bool ok = false;
        yield return Post(log, file, "feedback", images, r => ok = r, SetProgress);
        _bar.gameObject.SetActive(false);
        if (ok)
        {
            Close();
            Hud.Toast(S.FeedbackThanks, 3f);
            // Online now - earlier messages can leave too.
            StartCoroutine(FlushQueue(2f));
        }
        else if (Enqueue(log, file, images))
        {
            Close();
            Hud.Toast(S.FeedbackQueued, 4f);
        }
        else
        {
            _status.text = S.ReportFailed;
            _send.interactable = true;
        }
    }

    // ── Offline queue ────────────────────────────────────────────────────────
    // A feedback message that can't leave now is kept, not lost, and is sent
    // again later.
    static string QueueDir => Path.Combine(Tv.DataDir, "feedback_queue");

    static bool Enqueue(string log, string file, List<byte[]> images)
    {
        if (Net.IsWeb) return false;
        try
        {
            var dir = QueueDir;
            Directory.CreateDirectory(dir);
            var old = Directory.GetDirectories(dir);
            if (old.Length >= MaxQueued)   // keep the queue bounded
            {
                // Entry names come from FileName's yyyy_MM_dd_HH_mm_ss stamp, so an ordinal sort
                // puts the oldest first only while every entry shares the same prefix. A logged-in
                // user id of a different length than "anon" shifts the stamp's position in the
                // name.
                Array.Sort(old, StringComparer.Ordinal);   // oldest first (yyyy_MM_dd_HH_mm_ss)
                // Only one entry is removed per call, so the queue stays at MaxQueued (10) entries
                // at most as long as each call passes through here.
                Directory.Delete(old[0], true);
            }
            var entry = Path.Combine(dir, Path.GetFileNameWithoutExtension(file));
            Directory.CreateDirectory(entry);
            File.WriteAllText(Path.Combine(entry, "log.txt"), log, Encoding.UTF8);
            for (int i = 0; i < images.Count; i++)
                File.WriteAllBytes(Path.Combine(entry, "img_" + (i + 1) + ".jpg"), images[i]);
            Debug.Log("Feedback: köad " + file);
            return true;
        }
        catch (Exception e) { Debug.LogWarning("Feedback-kö: " + e.Message); return false; }
    }

    bool _flushing;

    // Sends the queue, oldest first, and stops at the first failure.
    IEnumerator FlushQueue(float delay)
    {
        // _flushing prevents two flushes running at once, for example the startup flush and the
        // one after a successful send. The flag is set before the delay, so a second call made
        // during the wait also returns.
        if (Net.IsWeb || _flushing) yield break;
        _flushing = true;
        yield return new WaitForSecondsRealtime(delay);   // let the app settle
        string[] dirs;
        try { dirs = Directory.Exists(QueueDir) ? Directory.GetDirectories(QueueDir) : new string[0]; }
        catch { dirs = new string[0]; }
        Array.Sort(dirs, StringComparer.Ordinal);         // oldest first
        foreach (var dir in dirs)
        {
            string log;
            var imgs = new List<byte[]>();
            try
            {
                log = File.ReadAllText(Path.Combine(dir, "log.txt"), Encoding.UTF8);
                // Up to 5 images are read back, matching MaxPicked (4) photos plus the screenshot.
                // Gaps are skipped, so img_1 and img_3 still send two images.
                for (int i = 1; i <= 5; i++)
                {
                    var p = Path.Combine(dir, "img_" + i + ".jpg");
                    if (File.Exists(p)) imgs.Add(File.ReadAllBytes(p));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Feedback-kö: " + e.Message);
                // An entry that can't be read is dropped so it is never retried. A failed post, by
                // contrast, keeps its entry and stops the whole flush.
                try { Directory.Delete(dir, true); } catch { }   // unreadable - don't retry it forever
                continue;
            }
            bool ok = false;
            yield return Post(log, Path.GetFileName(dir) + ".log", "feedback", imgs, r => ok = r);
            // The loop stops at the first failure so later entries stay in order behind the one
            // that failed. They are retried on the next flush.
            if (!ok) break;
            try { Directory.Delete(dir, true); } catch { }
            Debug.Log("Feedback: skickad ur kön " + Path.GetFileName(dir));
        }
        _flushing = false;
    }

    // ─── local log file ──────────────────────────────────────────────────────
    // HeritageHunter.log in the app's data folder. Trimmed to its last
    // 500 000 characters when it grows past 1.5 MB.
    static StreamWriter _file;
    static string FilePath => Path.Combine(Tv.DataDir, "HeritageHunter.log");
    static void OpenFile()
    {
        if (Net.IsWeb) return;
        try
        {
            string path = FilePath;
            // The file is trimmed only at startup. Past 1,500,000 bytes it keeps the last 500,000
            // characters. Length counts bytes while Substring counts characters, so non-ASCII text
            // shifts the cut point.
            if (File.Exists(path) && new FileInfo(path).Length > 1500000)
            {
                string all = File.ReadAllText(path);
                File.WriteAllText(path, all.Substring(all.Length - 500000));
            }
            // AutoFlush makes each line reach disk right away, so the log survives a crash.
            _file = new StreamWriter(path, true, Encoding.UTF8) { AutoFlush = true };
            _file.WriteLine("");
            _file.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [Info] ---- start " +
                            Application.identifier + " " + Application.version + " · " + Application.platform +
                            " · " + SystemInfo.deviceModel + " · " + SystemInfo.operatingSystem);
        }
        catch (Exception e) { _file = null; Debug.LogWarning("Loggfil: " + e.Message); }
    }

    static void WriteFile(string line)
    {
        var w = _file;
        if (w == null) return;
        // The lock matters because logMessageReceived can fire from other threads. The date is
        // prefixed here because ring lines carry only HH:mm:ss.
        try { lock (w) w.WriteLine(DateTime.Now.ToString("yyyy-MM-dd ") + line); }
        catch { }
    }

    // The log file when it can be read (flushed first - the file is kept open
    // for writing), else the in-game ring.
    static string LogBody()
    {
        if (_file != null)
        {
            try
            {
                // The writer is flushed under its lock before the file is reopened for reading.
                // FileShare.ReadWrite is needed because the writer still holds the file open.
                lock (_file) _file.Flush();
                string all;
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8)) all = sr.ReadToEnd();
                // The body is capped at the last 300,000 characters to bound the upload size.
                return all.Length > 300000 ? all.Substring(all.Length - 300000) : all;
            }
            catch { /* fall through to the ring buffer */ }
        }
        var sb = new StringBuilder();
        lock (Lines) foreach (var l in Lines) sb.AppendLine(l);
        return sb.ToString();
    }

    void SetProgress(float p)
    {
        p = Mathf.Clamp01(p);
        _barFill.anchorMax = new Vector2(p, 1f);
        _status.text = S.ReportSending + "  " + Mathf.RoundToInt(p * 100f) + " %";
    }

    // ─── the send route ──────────────────────────────────────────────────────
    // When set, Post skips sending and reports success.
    public static bool InGoogleTest => false;

    public static IEnumerator Upload(string comment, byte[] shot, Action<bool> done,
                                     List<byte[]> extra = null, Action<float> progress = null)
    {
        var all = new List<byte[]>();
        if (shot != null) all.Add(shot);
        if (extra != null) all.AddRange(extra);
        yield return Post(BuildLog(comment), FileName(), null, all, done, progress);
    }

    static string FileName()
    {
        // "anon" is used when no one is logged in. The seconds-resolution stamp keeps names apart,
        // except for two sends within the same second.
        string who = Session.LoggedIn ? Session.Cid.ToString() : "anon";
        return "heritagehunter_" + who + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".log";
    }

    static IEnumerator Post(string log, string file, string kind, List<byte[]> images,
                            Action<bool> done, Action<float> progress = null)
    {
        if (InGoogleTest)
        {
            Debug.Log("Rapport: Googles testrobot – skickas inte");
            progress?.Invoke(1f);
            done?.Invoke(true);
            yield break;
        }

        string who = Session.LoggedIn ? Session.Cid.ToString() : "anon";
        var form = new List<IMultipartFormSection>();
        form.Add(new MultipartFormDataSection("logfile", log));
        form.Add(new MultipartFormDataSection("logfilename", file));
        form.Add(new MultipartFormDataSection("logfileupdate", "1"));
        form.Add(new MultipartFormDataSection("user", "heritagehunter-" + who));
        form.Add(new MultipartFormDataSection("remoteupdate", "1"));
        if (!string.IsNullOrEmpty(kind)) form.Add(new MultipartFormDataSection("kind", kind));
        int n = 0;
        if (images != null) foreach (var img in images)
            form.Add(new MultipartFormFileSection("logimage[]", img, "heritagehunter_" + (++n) + ".jpg", "image/jpeg"));

        using (var req = UnityWebRequest.Post(Net.TelroRix("app/home-cms/"), form))
        {
            // The timeout is in seconds.
            req.timeout = 120;
            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                // upload 0-90%, then waiting for the reply - so a long upload
                // moves instead of looking dead
                progress?.Invoke(req.uploadProgress * 0.9f + (req.uploadProgress >= 1f ? 0.05f : 0f));
                yield return null;
            }
            progress?.Invoke(1f);
            bool ok = req.result == UnityWebRequest.Result.Success &&
                      (req.downloadHandler.text ?? "").Contains("Sparat ");
            if (!ok) Debug.LogWarning("Rapport: " + req.error + " " + req.responseCode);
            done?.Invoke(ok);
        }
    }

    // ─── the report's body ───────────────────────────────────────────────────
    //   [Info] header lines: app, device, user, screen
    //   [UserComments] the text that was written
    //   the console log
    // ─── feedback ────────────────────────────────────────────────────────────
    // An error line: a short "HH:MM:SS" time first, then
    // [Error]/[Exception]/[Assert] at position 9.
    static bool IsErrorLine(string l)
    {
        if (l == null || l.Length < 10) return false;
        // Position 9 follows the "HH:mm:ss " prefix, which is 8 characters plus a space. Lines
        // shorter than 10 characters are rejected before Substring, so it never throws. Lines from
        // the ring always carry that prefix because the log handler writes it.
        var tag = l.Substring(9);
        return tag.StartsWith("[Error]", System.StringComparison.Ordinal)
            || tag.StartsWith("[Exception]", System.StringComparison.Ordinal)
            || tag.StartsWith("[Assert]", System.StringComparison.Ordinal);
    }

    // The log for a feedback message: header lines, the comment, and the
    // error lines among the latest log lines.
    static string BuildFeedbackLog(string text, int images)
    {
        var sb = new StringBuilder();
        string now = DateTime.Now.ToString("HH:mm:ss");
        sb.AppendLine(now + " [Info] Heritage Hunter " + Application.version + " (" + Application.identifier + ") · " +
                      Application.platform + " · " + SystemInfo.operatingSystem);
        sb.AppendLine(now + " [Info] Enhet: " + SystemInfo.deviceModel + " · minne " + SystemInfo.systemMemorySize +
                      " MB · " + SystemInfo.graphicsDeviceName + " · språk " + Application.systemLanguage +
                      " · spelets språk " + GeoLang.Lang);
        sb.AppendLine(now + " [Info] Användare: " + (Session.LoggedIn ? Session.Cid + " " + Session.Name : "ej inloggad"));
        sb.AppendLine(now + " [Info] Skärm: " + Screen.width + "x" + Screen.height + (Tv.Active ? " · TV" : ""));
        sb.AppendLine(now + " [Info] Typ: feedback (felsökning av) · bilder " + images);
        var fbLines = (text ?? "").Replace("\r", "").Split('\n');
        bool first = true;
        foreach (var brw in fbLines)
        {
            if (brw.Trim().Length == 0) continue;
            sb.AppendLine(now + " [UserComments] " + (first ? "Feedback: " : "") + brw.Trim());
            first = false;
        }
        // A message with only images still gets one UserComments line, so the comment section is
        // never empty.
        if (first) sb.AppendLine(now + " [UserComments] Feedback (bara bilder)");
        var errors = new List<string>();
        lock (Lines)
            foreach (var l in Lines)
                if (IsErrorLine(l)) errors.Add(l);
        sb.AppendLine(now + " [Info] Felrader bland de senaste " + MaxLines + " loggraderna: " + errors.Count);
        foreach (var l in errors) sb.AppendLine(l);
        return sb.ToString();
    }

    static string BuildLog(string comment)
    {
        var sb = new StringBuilder();
        string now = DateTime.Now.ToString("HH:mm:ss");
        sb.AppendLine(now + " [Info] Heritage Hunter " + Application.version + " (" + Application.identifier + ") · " + Application.platform + " · " + SystemInfo.operatingSystem);
        sb.AppendLine(now + " [Info] Enhet: " + SystemInfo.deviceModel + " · minne " + SystemInfo.systemMemorySize + " MB · " + SystemInfo.graphicsDeviceName + " · språk " + Application.systemLanguage);
        sb.AppendLine(now + " [Info] Sida: " + Application.absoluteURL);
        sb.AppendLine(now + " [Info] Användare: " + (Session.LoggedIn ? Session.Cid + " " + Session.Name : "ej inloggad"));
        // Where the player currently is, if a destination is loaded.
        var sx = GameBootstrap.Current;
        // The coordinates use the invariant culture, so the decimal separator is always a dot,
        // whatever the device locale.
        if (sx != null) sb.AppendLine(now + " [Info] Plats: " + sx.Id + " " + sx.Name + " (" + sx.Lat.ToString("0.0000", CultureInfo.InvariantCulture) + ", " + sx.Lon.ToString("0.0000", CultureInfo.InvariantCulture) + ")");
        sb.AppendLine(now + " [Info] Skärm: " + Screen.width + "x" + Screen.height + " · kvalitet " + QualitySettings.names[QualitySettings.GetQualityLevel()]);
        foreach (var brw in (comment ?? "").Replace("\r", "").Split('\n'))
            if (brw.Trim().Length > 0) sb.AppendLine(now + " [UserComments] " + brw.Trim());
        // The debug report carries the whole ring, up to 600 lines. Feedback carries only the
        // error lines.
        lock (Lines) foreach (var l in Lines) sb.AppendLine(l);
        return sb.ToString();
    }
}
