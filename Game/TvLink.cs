/*
 * Runs a phone-assisted login dialog. Show attaches the component to a canvas, builds the panel
 * and starts a run. Each run posts a "start" action to get a device id, a display code and a URL,
 * shows the URL as a QR texture, then posts "poll" actions until the server grants, denies or
 * expires the request. Restart, Close and every coroutine share the _run counter, and a coroutine
 * stops once its own number no longer matches. On success the panel is torn down before the
 * caller's callback receives id, name, token and home.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// "Logga in med mobilen": rutan ger en kod (att skriva om QR-koden inte går)
/// och en QR-kod som pekar på inloggningssidan för TV:n.
///
/// När mobilen godkänt kommer (cid, namn, token, hemposition) till den som
/// anropade Show, och rutan stängs.
///
/// Protokollet (tvlink.php):
///   start {}                  -> {ok, device, code, show, url, expires, interval} | {error}
///   poll  {device}            -> {ok, cid, name, token, home} | {error:
///                                denied|expired|…}
/// </summary>
public class TvLink : MonoBehaviour
{
    /// <summary>
    /// Set by Show and called at most once, only on a successful poll, and only if it is not null.
    /// </summary>
    Action<int, string, string, double[]> _done;

    RectTransform _panel;
    RawImage _qr;
    Text _code, _status;
    Button _again;
    /// <summary>
    /// Owned by this component: Run destroys the previous texture before assigning a new one, and
    /// Close destroys the last one.
    /// </summary>
    Texture2D _tex;
    /// <summary>
    /// Generation number that Restart and Close both increment. For example, if run 1 is polling
    /// and the player presses the button, _run becomes 2 and run 1 exits at its next check.
    /// </summary>
    int _run;

    // En koppling i taget: stängs rutan eller begärs en ny kod ska den gamla
    // hållningskoroutinen inte rota i det resultat som hör till den nya.

    /// <summary>Lokal testserver: starta spelet med -hhtvlink http://192.168.0.x:8099/
    /// eller skriv adressen (bara adressen) i filen tvlink-server.txt i
    /// Application.temporaryCachePath. Saknas båda används
    /// produktionsservern. Ignoreras utanför dev-bygget.</summary>
    static string Endpoint
    {
        get
        {
            if (Debug.isDebugBuild)
            {
                var argv = Environment.GetCommandLineArgs();
                // The loop stops one short of the end, so a trailing flag with no value is
                // ignored. The flag wins over the file, and "tvlink.php" is appended directly, so
                // the given address must end with a slash.
                for (int i = 0; i < argv.Length - 1; i++)
                    if (argv[i] == "-hhtvlink") return argv[i + 1] + "tvlink.php";
                try
                {
                    string f = Path.Combine(Application.temporaryCachePath, "tvlink-server.txt");
                    if (File.Exists(f))
                    {
                        string u = File.ReadAllText(f).Trim();
                        // A file that is empty or holds only whitespace falls through to the
                        // default server.
                        if (u.Length > 0) return u + "tvlink.php";
                    }
                }
                catch { }   // testserven ska vara valfri
            }
            // Release builds, and debug builds without an override, always use this address.
            return Net.TelroRix("heritage-hunter-game/tvlink.php");
        }
    }

    #region Build

    /// <summary>
    /// Build has to run before Restart because Run immediately writes to _status, _code and _qr.
    /// </summary>
    public static TvLink Show(RectTransform canvas, Action<int, string, string, double[]> done)
    {
        var t = canvas.gameObject.AddComponent<TvLink>();
        t._done = done;
        t.Build(canvas);
        t.Restart();
        return t;
    }

    void Build(RectTransform canvas)
    {
        _panel = Ui.Framed(canvas, "TvLink");
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1500, 860));
        _panel.pivot = new Vector2(0.5f, 0.5f);
        Ui.Popup(_panel, Close, true);

        var title = Ui.Label(_panel, "Title", "Logga in med mobilen", 48, Palette.Roslagen0, TextAnchor.UpperCenter);
        title.fontStyle = FontStyle.Bold;
        Ui.Place(title.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(1200, 70));
        Ui.Divider(_panel, new Vector2(0.5f, 1), new Vector2(0, -120), 900);

        // QR-koden till vänster, instruktion och kod till höger.
        var bgR = Ui.Panel(_panel, "QrBg", Color.white, true);
        Ui.Place(bgR, new Vector2(0, 1), new Vector2(80, -160), new Vector2(560, 560));
        var qrGo = new GameObject("Qr", typeof(RectTransform), typeof(RawImage));
        var qr = qrGo.GetComponent<RectTransform>();
        qr.SetParent(bgR, false);
        Ui.Stretch(qr, 24);
        _qr = qrGo.GetComponent<RawImage>();
        // The image does not take raycasts, so it cannot swallow pointer input meant for the
        // panel.
        _qr.raycastTarget = false;

        var steps = Ui.Label(_panel, "Steps",
            "1. Skanna QR-koden med mobilens kamera.\n2. Logga in med ditt TelroRix-konto.\n3. Svara Ja – TV:n loggas in.",
            34, Palette.Roslagen1, TextAnchor.UpperLeft);
        Ui.Place(steps.rectTransform, new Vector2(0, 1), new Vector2(700, -165), new Vector2(720, 250));
        _code = Ui.Label(_panel, "Code", "", 96, Palette.Roslagen0, TextAnchor.MiddleLeft);
        _code.fontStyle = FontStyle.Bold;
        Ui.Place(_code.rectTransform, new Vector2(0, 1), new Vector2(700, -400), new Vector2(720, 120));
        var addr = Ui.Label(_panel, "Address", "Utan QR: gå till tvlogin.example/heritage-hunter-game/tv.php och skriv koden.",
            28, Palette.Roslagen2, TextAnchor.UpperLeft);
        Ui.Place(addr.rectTransform, new Vector2(0, 1), new Vector2(700, -525), new Vector2(720, 120));
        _status = Ui.Label(_panel, "Status", "", 32, Palette.Roslagen2, TextAnchor.MiddleLeft);
        Ui.Place(_status.rectTransform, new Vector2(0, 1), new Vector2(700, -655), new Vector2(720, 60));
        _again = Ui.Button(_panel, "Again", "Ny kod", Palette.Primary, Restart, 36);
        Ui.Place(_again.transform as RectTransform, new Vector2(0, 1), new Vector2(700, -725), new Vector2(420, 100));
        // Stays hidden until Status is called with again set to true after a failure, denial or
        // expiry.
        _again.gameObject.SetActive(false);
    }

    /// <summary>
    /// The counter is bumped before the new coroutine starts, so any older run sees a mismatch and
    /// stops.
    /// </summary>
    void Restart() { _run++; StartCoroutine(Run(_run)); }

    void Close()
    {
        // Incremented so a coroutine waiting on a request or a timer exits after its current yield
        // instead of writing to destroyed widgets.
        _run++;
        if (_panel != null) Destroy(_panel.gameObject);
        if (_tex != null) Destroy(_tex);
        Destroy(this);
    }

    void Status(string s, bool error, bool again)
    {
        _status.text = s; _status.color = error ? Palette.Coral : Palette.Roslagen2;
        _again.gameObject.SetActive(again);
    }

    #endregion

    /// <summary>
    /// The run number is captured at start and rechecked after every yield.
    /// </summary>
    IEnumerator Run(int run)
    {
        Status("Hämtar en kod …", false, false);
        _code.text = "";
        _qr.texture = null;

        // --- start: en kod och en adress ---
        StartReply s = null;
        var f = new WWWForm();
        f.AddField("action", "start");
        using (var req = UnityWebRequest.Post(Endpoint, f))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (run != _run) yield break;
            // A body that fails to parse leaves s null and is handled as a failed start.
            try { s = JsonUtility.FromJson<StartReply>(req.downloadHandler.text); } catch { }
            if (req.result != UnityWebRequest.Result.Success || s == null || s.ok != 1
                || string.IsNullOrEmpty(s.device))
            {
                Debug.LogWarning("[TvLink] start: " + req.result + " " + req.error + " "
                                 + (s == null ? "" : s.error));
                // Only the server error "wait" picks S.LoginWait; every other failure shows
                // S.LoginNoNet. Both show the retry button.
                Status(s != null && s.error == "wait" ? S.LoginWait : S.LoginNoNet, true, true);
                yield break;
            }
        }
        _code.text = s.show;
        if (_tex != null) Destroy(_tex);
        _tex = Render(QrCode.Encode(s.url));
        _qr.texture = _tex;
        Status("Väntar på mobilen …", false, false);
        Debug.Log("[TvLink] kod " + s.show + " visas");

        // --- poll: varje `interval` s till koden gått ut ---
        float until = Time.unscaledTime + Mathf.Max(60, s.expires);
        float every = Mathf.Clamp(s.interval, 2, 10);
        while (run == _run && Time.unscaledTime < until)
        {
            // The loop waits before the first poll, so the server is never polled at the same
            // moment the code appears.
            yield return new WaitForSecondsRealtime(every);
            if (run != _run) yield break;
            f = new WWWForm();
            f.AddField("action", "poll");
            f.AddField("device", s.device);
            using (var req = UnityWebRequest.Post(Endpoint, f))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (run != _run) yield break;
                // Failed requests are retried on the next tick until the window closes.
                if (req.result != UnityWebRequest.Result.Success) continue;   // tillfälligt, försök igen
                PollReply d = null;
                try { d = JsonUtility.FromJson<PollReply>(req.downloadHandler.text); } catch { }
                if (d == null) continue;

                // Success requires ok equal to 1, a positive cid and a non-empty token. Any other
                // reply without a known error keeps polling.
                if (d.ok == 1 && d.cid > 0 && !string.IsNullOrEmpty(d.token))
                {
                    Debug.Log("[TvLink] inloggad som " + d.cid);
                    // The callback is copied before Close destroys the component, and it is called
                    // after teardown so it can open new UI on a clean canvas.
                    var done = _done;
                    Close();
                    if (done != null) done(d.cid, d.name, d.token, d.home);
                    yield break;
                }
                if (d.error == "denied")
                {
                    Status("Avbrutet i mobilen.", true, true);
                    _qr.texture = null; _code.text = "";
                    yield break;
                }
                // Breaks out of the loop to reach the shared expiry message below.
                if (d.error == "expired") break;
            }
        }
        // The loop also ends when the run goes stale, and this check keeps that case silent.
        if (run != _run) yield break;
        Status("Koden har gått ut.", true, true);
        _qr.texture = null; _code.text = "";
    }

    /// <summary>En pixel per modul: mörka moduler mörkblå, ljusa vita.</summary>
    static Texture2D Render(QrCode q)
    {
        // One pixel per module, and point filtering keeps the modules sharp when the RawImage
        // scales them up.
        var t = new Texture2D(q.Size, q.Size, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;   // hårda moduler, ingen utjämning
        t.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[q.Size * q.Size];
        var dark = new Color32(32, 59, 81, 255);
        for (int y = 0; y < q.Size; y++)
            for (int x = 0; x < q.Size; x++)
                px[(q.Size - 1 - y) * q.Size + x] = q.Modules[y, x] ? dark : new Color32(255, 255, 255, 255);
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    #region JSON

    /// <summary>
    /// JsonUtility matches these field names to the JSON keys, and keys missing from the reply
    /// leave 0 or null.
    /// </summary>
    [Serializable] class StartReply
    {
        public int ok;
        public string error;
        public string device, code, show, url;
        public int expires, interval;
    }
    [Serializable] class PollReply
    {
        public int ok;
        public string error;
        public int cid;
        public string name, token;
        public double[] home;
    }
    #endregion
}
