/*
 * Runs the app's own sign-in screen as a component added to a host object: Begin starts the Run
 * coroutine, which covers the screen with a canvas, rechecks any saved session and, unless the
 * user is signed in or has chosen guest mode, builds a login card and waits until _finished is
 * set. The card has three modes (login, register, forgot) that share one set of fields, and the
 * main button runs the matching coroutine inside Busy, which blocks a second start while one is
 * running. Google and Facebook sign in through the browser, with a PKCE verifier kept in
 * PlayerPrefs until the return link arrives. Apple answers through OnAuthResult. Both paths claim
 * a ticket on the OAuth endpoint, and its reply carries an e-mail and one-time code that CodeLogin
 * submits exactly as if they had been typed. After sign-in, a first launch with no saved
 * destination tries the device position before the canvas is removed and the done callback runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Inloggningen i appens egen kod: knappar, fält för e-post och kod, och anrop
/// mot samma server som appen redan pratar med för annat.
/// </summary>
public class NativeLogin : MonoBehaviour
{
    /// <summary>
    /// Alltid på i enheter och byggen; i Editorn bara med `-hhnative` på kommandoraden.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            // Array.IndexOf matches whole arguments exactly, so the Editor flag only counts when
            // it is passed as its own argument.
            return Application.isMobilePlatform || !Application.isEditor
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-hhnative") >= 0;
        }
    }

    /// <summary>
    /// PlayerPrefs key set to 1 when the user picks guest. Run skips the card while it is nonzero,
    /// and any successful sign-in or Restart deletes it.
    /// </summary>
    const string PGuest = "hh_app_guest";
    /// <summary>
    /// Holds the PKCE verifier from the moment the browser opens until ClaimTicket reads and
    /// deletes it, so it survives the app being suspended or relaunched in between.
    /// </summary>
    const string PCv = "hh_oauth_cv";
    /// <summary>
    /// OnDeepLink ignores any URL that does not begin with this scheme followed by "://".
    /// </summary>
    const string Scheme = "telrorixhh";

    /// <summary>
    /// Called once by Run at the very end, after the login canvas is destroyed.
    /// </summary>
    Action _done;
    RectTransform _canvas;
    RectTransform _panel;
    InputField _name, _email, _code;
    Text _title, _info, _status;
    Button _main, _toRegister, _toForgot, _toLogin, _guest;
    Text _or;
    readonly List<Button> _social = new List<Button>();
    /// <summary>
    /// Unscaled card height, computed by LayoutLogin and divided into the screen height by
    /// FitPanel.
    /// </summary>
    float _panelH;
    Mode _mode;
    /// <summary>
    /// _busy is true only while Busy runs a wrapped coroutine, and the buttons and StartSocial
    /// refuse to start work while it is set. _finished ends the wait loop in Run; a successful code
    /// login, the TV link or the guest button sets it.
    /// </summary>
    bool _busy, _finished;
    /// <summary>
    /// AskAppleLink sets this, and SetMode, AppleNew and LinkApple clear it. While it is set, a
    /// successful CodeLogin links Apple to the account before saving the session.
    /// </summary>
    string _appleLink;              // Apples länkbiljett nästa tur
    Button _appleNew;

    public static void Begin(MonoBehaviour host, Action done)
    {
        // The component goes on the host's game object so its coroutines run there, and
        // Destroy(this) at the end removes only this component.
        var L = host.gameObject.AddComponent<NativeLogin>();
        L._done = done;
        L.StartCoroutine(L.Run());
    }

    IEnumerator Run()
    {
        _canvas = Ui.Canvas();
        _canvas.name = "LoginCanvas";
        _canvas.GetComponent<Canvas>().sortingOrder = 100;      // över kartans knappar
        Ui.Stretch(Ui.Panel(_canvas, "Bg", Palette.Primary), 0);

        // The token check comes before the guest test, so a token the server rejects is cleared
        // and the card is shown instead of the game.
        if (Session.LoggedIn)
            yield return Check();

        if (!Session.LoggedIn && PlayerPrefs.GetInt(PGuest, 0) == 0)
        {
            // Provider flags are fetched first because Build reads them once to decide which
            // social buttons exist.
            yield return Providers();
            Build();
            // The event handles links that arrive while the app runs; absoluteURL covers a link
            // that launched the app.
            Application.deepLinkActivated += OnDeepLink;
            if (!string.IsNullOrEmpty(Application.absoluteURL))
                OnDeepLink(Application.absoluteURL);
            SetMode(Mode.Login);
            // FitPanel runs every frame so the card rescales when the canvas size changes.
            while (!_finished) { FitPanel(); yield return null; }
            // Unsubscribed before the card is destroyed so a late link cannot touch the removed
            // widgets.
            Application.deepLinkActivated -= OnDeepLink;
            Destroy(_panel.gameObject);
        }

        // Första start utan sparat mål: enhetens position, annars kontots
        // hemort om servern har en.
        if (!PlayerPrefs.HasKey("hh_dest"))
        {
            Ui.Place(Ui.Label(_canvas, "Locating",
                S.LoginLocating, 40, Color.white).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 200));
            bool ok = false; double la = 0, lo = 0;
            // Waits up to 12 seconds for a position; the callback fills ok, la and lo.
            yield return DeviceLocation.Get((k, a, b) => { ok = k; la = a; lo = b; }, 12f);
            if (!ok && Session.HasAppHome)
            {
                ok = true; la = Session.AppHomeLat; lo = Session.AppHomeLon;
            }
            // If neither the device nor the account gives a position, the key stays unset and the
            // next launch tries again.
            if (ok)
            {
                GameBootstrap.SaveHome(la, lo);
                PlayerPrefs.SetString("hh_dest", "home");
                PlayerPrefs.Save();
            }
        }

        Destroy(_canvas.gameObject);
        _done?.Invoke();
        Destroy(this);
    }

    static string LoginUrl => Net.TelroRix("heritage-hunter-game/login.php");

    /// <summary>
    /// Kollar den sparade token mot servern. Svarar servern att inloggningen
    /// inte gäller rensas sessionen; nätfel gör ingenting.
    /// </summary>
    public static IEnumerator CheckToken() => Check();

    /// <summary>
    /// Only a connection error returns early. An HTTP error body is still parsed, and if it does
    /// not parse, r stays null and nothing changes. A reply with ok=1 and the same cid refreshes
    /// name, home and the admin flag while keeping the stored token. A reply with ok=0 and error
    /// "login" clears the session. Any other reply leaves the session as it was.
    /// </summary>
    static IEnumerator Check()
    {
        var form = new WWWForm();
        form.AddField("action", "check");
        form.AddField("UserId", Session.Cid);
        form.AddField("appToken", Session.Token);
        using (var req = UnityWebRequest.Post(LoginUrl, form))
        {
            req.timeout = 15;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.ConnectionError) yield break;
            Reply r = null;
            // JsonUtility throws on malformed text; swallowing the exception leaves r null, which
            // every branch below treats as "no answer".
            try { r = JsonUtility.FromJson<Reply>(req.downloadHandler.text); } catch { }
            if (r != null && r.ok == 1 && r.cid == Session.Cid)
            {
                Session.SetApp(r.cid, r.name, Session.Token, r.home);
                TestMode.SetAdmin(r.admin == 1);
            }
            else if (r != null && r.ok == 0 && r.error == "login")
                Session.ClearApp();       // konto borta, token ogiltig: bort med den
        }
    }

    IEnumerator DoLogin()
        => CodeLogin(_email.text.Trim().ToLowerInvariant(),
                     _code.text.Trim());

    /// <summary>
    /// Engångskoden mot servern och sessionen på plats.
    ///
    /// Har man just valt att koppla Apple mot ett befintligt konto kopplas
    /// länken innan sessionen sparas.
    /// </summary>
    IEnumerator CodeLogin(string email, string code)
    {
        if (email.Length < 5 || !email.Contains("@") || code.Length == 0)
        {
            Status(S.LoginWrong, true);
            yield break;
        }
        var form = new WWWForm();
        form.AddField("action", "code");
        form.AddField("app", "1");
        form.AddField("email", email);
        form.AddField("code", code);

        using (var req = UnityWebRequest.Post(LoginUrl, form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.ConnectionError)
            { Status(S.LoginNoNet, true); yield break; }

            Reply r = null;
            try { r = JsonUtility.FromJson<Reply>(req.downloadHandler.text); } catch { }
            // Success needs both a positive account id and a non-empty token; ok=1 without them
            // falls to the next branch.
            if (r != null && r.ok == 1 && r.cid > 0 && !string.IsNullOrEmpty(r.token))
            {
                // Linking uses the freshly issued token and runs before SetApp; whatever LinkApple
                // gets back, the sign-in continues.
                if (!string.IsNullOrEmpty(_appleLink))
                    yield return LinkApple(r.cid, r.token);
                Session.SetApp(r.cid, r.name, r.token, r.home);
                // Clears the guest flag so a later Restart shows the card again.
                PlayerPrefs.DeleteKey(PGuest);
                _finished = true;
            }
            else if (r != null && r.ok == 1)
                Status(S.LoginServerOld, true);   // godkännandet lyckades men sessionen inte
            else
                Status(r != null && r.error == "wait" ? S.LoginWait : S.LoginWrong, true);
        }
    }

    /// <summary>
    /// Only the transport result is checked and the response body is never read. On success the
    /// card switches to login mode so the user can type the code that was mailed.
    /// </summary>
    IEnumerator DoRegister()
    {
        string email = _email.text.Trim().ToLowerInvariant();
        string name = _name.text.Trim();
        if (email.Length < 5 || !email.Contains("@") || name.Length == 0)
        { Status(S.LoginFillIn, true); yield break; }

        // Both user values are URL-escaped; the remaining parameters are fixed.
        string q = "step=1&dev=0&anonym=0&collectname=heritagehunter"
                 + "&email=" + UnityWebRequest.EscapeURL(email)
                 + "&name=" + UnityWebRequest.EscapeURL(name);
        using (var req = UnityWebRequest.Get(Net.TelroRix("api/register.php?" + q)))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            { Status(S.LoginSendFailed, true); yield break; }
            // SetMode clears the status line, so the "code sent" message must be set after it.
            SetMode(Mode.Login);
            Status(string.Format(S.LoginCodeSent, email), false);
        }
    }

    /// <summary>
    /// Requests a new code for an existing address. An error is recognised only by the server's
    /// fixed phrase in the response body.
    /// </summary>
    IEnumerator DoForgot()
    {
        string email = _email.text.Trim().ToLowerInvariant();
        if (email.Length < 5 || !email.Contains("@"))
        { Status(S.LoginFillIn, true); yield break; }

        using (var req = UnityWebRequest.Get(Net.TelroRix(
                   "api/sendpw.php?email=" + UnityWebRequest.EscapeURL(email))))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            { Status(S.LoginSendFailed, true); yield break; }
            string body = req.downloadHandler.text ?? "";
            // Plain text match on the server's reply; any other body counts as success.
            if (body.Contains("Det finns ingen användare"))
            { Status(S.LoginNoAccount, true); yield break; }
            SetMode(Mode.Login);
            Status(string.Format(S.LoginCodeSent, email), false);
        }
    }

    static string OAuthUrl => Net.TelroRix("api/oauth.php");

    /// <summary>
    /// Google och Facebook loggar in i webbläsaren: appen öppnas med biljetten i länken.
    /// Apple sköts av den inbyggda dialogen, som svarar via OnAuthResult.
    /// </summary>
    void StartSocial(string provider)
    {
        // The Busy guard keeps a second provider from starting while a claim or code login is
        // still running.
        if (_busy) return;

        // På Apple TV går inloggningen via mobilen.
        if (provider == "tvlink")
        {
            // TvLink draws its own view on the login canvas. Its callback finishes sign-in exactly
            // like a code login, without going through Busy.
            TvLink.Show(_canvas, (cid, name, token, home) =>
            {
                Session.SetApp(cid, name, token, home);
                PlayerPrefs.DeleteKey(PGuest);
                _finished = true;
            });
            return;
        }

        Status(S.LoginWorking, false);    // så rutan inte står tom under väntetiden
        // Remembered for log lines and for OnApplicationFocus, which only watches the browser
        // providers.
        _provider = provider;
        Debug.Log("Inloggning: startar " + provider);
        // Apple gets no verifier and no browser; its result arrives as a message in OnAuthResult.
        if (provider == "apple")   // den inbyggda dialogen tar över härifrån
            return;

        // PKCE: verifieraren stannar i appen, webben ser bara utmaningen.
        // Lagras i PlayerPrefs så att den finns kvar när appen öppnas igen.
        var raw = new byte[32];
        // 32 random bytes give a 43-character base64url verifier: 44 Base64 characters minus one
        // '=' of padding.
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            rng.GetBytes(raw);
        string verifier = B64u(raw);
        string challenge;
        // The challenge is base64url(SHA-256(verifier)). A 32-byte hash also yields 43 characters,
        // and only this value goes out in the browser URL.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            challenge = B64u(sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes(verifier)));
        // Saved at once, because the app may be suspended or killed while the browser is in front.
        PlayerPrefs.SetString(PCv, verifier);
        PlayerPrefs.Save();

        string url = OAuthUrl + "?provider=" + provider + "&cc=" + challenge + "&web=hhapp";
        // Marks a browser return as pending and resets _gotLink so CheckReturn can tell whether a
        // link ever came back.
        _socialAt = Time.realtimeSinceStartup;
        _gotLink = false;
        Application.OpenURL(url);
    }

    /// <summary>Svar från iOS: delarna skiljs med |.</summary>
    public void OnAuthResult(string msg)
    {
        // The split limit of 3 keeps any further '|' inside the last part: "apple|TOK|Ann|x" gives
        // ["apple", "TOK", "Ann|x"]. A null message becomes [""] and falls through to Fail("ios").
        var parts = (msg ?? "").Split(new[] { '|' }, 3);
        Debug.Log("Inloggning: svar från iOS " + parts[0]
            + (parts[0] == "error" && parts.Length > 1 ? " " + parts[1] : ""));
        // A "url" message carries a return link and takes the same path as a deep link.
        if (parts[0] == "url" && parts.Length > 1) { OnDeepLink(parts[1]); return; }
        if (parts[0] == "apple" && parts.Length > 1)
        {
            // The second part is Apple's id token and the optional third is a name; the claim runs
            // inside Busy.
            StartCoroutine(Busy(ClaimApple(parts[1], parts.Length > 2 ? parts[2] : "")));
            return;
        }
        // Cancellation is checked before any error case and shown as neutral text; on TV it adds a
        // hint to use the phone.
        if (parts.Length > 1 && parts[1] == "cancelled")
        { Status(Tv.Active ? S.LoginCancelled + " Prova Logga in med mobilen." : S.LoginCancelled, false); return; }

        // On TV every other error gets the phone hint, so the apple-1000 case below only applies
        // off TV.
        if (Tv.Active && parts[0] == "error")
        {
            Debug.LogWarning("Inloggning misslyckades (apple, tvOS): " + (parts.Length > 1 ? parts[1] : ""));
            Status(S.LoginSocialFailed + " Prova Logga in med mobilen.", true); return;
        }

        if (parts.Length > 1 && parts[1] == "apple-1000")
        { Debug.LogWarning("Inloggning misslyckades (apple): apple-1000");
          Status(S.LoginAppleUnavailable + " (apple-1000)", true); return; }
        // Any remaining message is reported with its second part as the reason, or "ios" when
        // there is none.
        Fail(parts.Length > 1 ? parts[1] : "ios");
    }

    /// <summary>
    /// Set by OnDeepLink for every URL with this app's scheme, whether or not it carries a ticket.
    /// </summary>
    bool _gotLink;

    /// <summary>Återkomst via telrorixhh://: biljett eller felkod i adressen.</summary>
    void OnDeepLink(string url)
    {
        if (string.IsNullOrEmpty(url) || !url.StartsWith(Scheme + "://")) return;
        _gotLink = true;
        Debug.Log("Inloggning: återkomstadress " + url.Length + " tecken");

        // The fragment is cut off before the query is split: "<scheme>://cb?ticket=ab%2Dcd#z"
        // yields ticket "ab-cd".
        int hash = url.IndexOf('#');
        if (hash >= 0) url = url.Substring(0, hash);
        int q = url.IndexOf('?');
        string ticket = null, error = null;
        if (q >= 0)
        {
            foreach (var pair in url.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                // Skips pairs without '=' and pairs with an empty key, such as "=x".
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq);
                string val = pair.Substring(eq + 1);
                // Values are unescaped only when they contain '%'; a '+' stays a literal plus, not
                // a space.
                string value = val.IndexOf('%') >= 0 ? Uri.UnescapeDataString(val) : val;
                if (key == "ticket") ticket = value;
                else if (key == "error") error = value;
            }
        }
        Debug.Log("Inloggning: återkomst " + (ticket != null ? "med biljett" : "error=" + error));

        // A ticket wins even if an error parameter is also present.
        if (!string.IsNullOrEmpty(ticket)) { StartCoroutine(Busy(ClaimTicket(ticket))); return; }
        if (error == "cancelled") { Status(S.LoginCancelled, false); return; }
        if (error == "noemail") { Status(S.LoginNoEmail, true); return; }
        // Any other error is shown as "server:" plus the code, or plus the literal fallback when
        // the link had no error.
        Fail("server:" + (error ?? "tom"));
    }

    /// <summary>
    /// Utebliven återkomst syns först när appen kommer i förgrunden igen.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        // Acts only when the app regains focus while a browser return is pending and sign-in is
        // not yet done.
        if (!focus || _socialAt < 0 || _finished) return;
        if (_provider != "google" && _provider != "facebook") return;   // Apple kom med dialogen
        // The start time is passed along so CheckReturn can tell whether a newer attempt has
        // replaced this one.
        StartCoroutine(CheckReturn(_socialAt));
    }

    /// <summary>
    /// Tillbaka i appen utan länk efter en stund: inloggningen i webbläsaren
    /// avbröts eller gav inget svar.
    /// </summary>
    IEnumerator CheckReturn(float startedAt)
    {
        // Gives a return link that arrives just after the focus event time to be handled first.
        yield return new WaitForSecondsRealtime(2.5f);
        // The 3-second test skips focus changes that came almost at once. Opened at 10.0, focus at
        // 10.2, check at 12.7 gives 2.7 < 3, so nothing is shown. Focus at 11.0 gives 3.5 at the
        // check and the cancel message appears.
        if (_gotLink || _finished || _busy || _socialAt != startedAt
            || Time.realtimeSinceStartup - startedAt < 3) yield break;
        // Clearing the mark makes later focus events ignore this attempt.
        _socialAt = -1;
        Debug.LogWarning("Inloggning: tillbaka från webbläsaren utan svar (" + _provider + ")");
        Status(S.LoginCancelled, false);
    }

    void Fail(string reason)
    {
        // The provider appears in the log but not on screen; the user sees the generic failure
        // text with the reason.
        Debug.LogWarning("Inloggning misslyckades (" + _provider + "): " + reason);
        Status(S.LoginSocialFailed + " (" + reason + ")", true);
    }

    IEnumerator ClaimTicket(string ticket)
    {
        // An empty verifier is sent when none was stored. Deleting it right after reading means
        // each verifier serves at most one claim.
        string verifier = PlayerPrefs.GetString(PCv, "");
        bool shape = System.Text.RegularExpressions.Regex.IsMatch(ticket, "^[A-Za-z0-9_-]+$");
        // Logs only the length, the first and last four characters and the character-set test,
        // never the whole ticket.
        Debug.Log("Inloggning: löser in biljetten ("
            + ticket.Length + " tecken, base64url " + shape
            + ", början " + ticket.Substring(0, Math.Min(4, ticket.Length))
            + ", slut " + ticket.Substring(Math.Max(0, ticket.Length - 4))
            + "; verifierare " + verifier.Length + " tecken)");
        PlayerPrefs.DeleteKey(PCv);
        // Built by hand as a URL-encoded form body and sent through SocialRaw.
        string body = "claim=" + Uri.EscapeDataString(ticket) + "&cv=" + Uri.EscapeDataString(verifier)
            + "&collectname=heritagehunter";
        yield return SocialRaw(body);
    }

    IEnumerator ClaimApple(string idToken, string name)
    {
        // Sends the Apple id token and name to the OAuth endpoint; the reply is handled by
        // SocialSend like a browser ticket.
        var form = new WWWForm();
        form.AddField("apple", "1");
        form.AddField("id_token", idToken);
        form.AddField("name", name ?? "");
        form.AddField("collectname", "heritagehunter");
        form.AddField("link", "1");
        yield return Social(form);
    }

    IEnumerator SocialRaw(string body)
    {
        // A raw POST needs an explicit form content type and a buffer download handler, so that
        // SocialSend can read the reply text.
        var req = new UnityWebRequest(OAuthUrl, "POST");
        req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
        req.uploadHandler.contentType = "application/x-www-form-urlencoded";
        req.downloadHandler = new DownloadHandlerBuffer();
        yield return SocialSend(req);
    }

    /// <summary>
    /// Uses Unity's form POST, which sets the body and the download handler itself.
    /// </summary>
    IEnumerator Social(WWWForm form) => SocialSend(UnityWebRequest.Post(OAuthUrl, form));

    IEnumerator SocialSend(UnityWebRequest request)
    {
        // The using block disposes the request on every exit, including the early breaks.
        using (var req = request)
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            // Only a connection error stops here; HTTP error statuses go on to parsing, so the
            // server's error field can still be shown.
            if (req.result == UnityWebRequest.Result.ConnectionError)
                { Debug.LogWarning("Inloggning: inget nät " + req.error); Status(S.LoginNoNet, true); yield break; }
            SocialReply r = null;
            try { r = JsonUtility.FromJson<SocialReply>(req.downloadHandler.text); } catch { }
            Debug.Log("Inloggning: oauth.php svarade HTTP " + req.responseCode
                + " ok=" + (r != null ? r.ok.ToString() : "?")
                + " error=" + (r != null ? r.error : null)
                + " e-post=" + !string.IsNullOrEmpty(r != null ? r.email : null)
                + " kod=" + !string.IsNullOrEmpty(r != null ? r.code : null));
            // Success needs ok=1 with both e-mail and code. Every social route then ends in the
            // same CodeLogin as a typed code.
            if (r == null || r.ok != 1 || string.IsNullOrEmpty(r.email) || string.IsNullOrEmpty(r.code))
            {
                // Apples länkbiljett: fråga efter kontot som ska kopplas.
                if (r != null && r.error == "link" && !string.IsNullOrEmpty(r.link))
                { AskAppleLink(r.link); yield break; }
                if (r != null && r.error == "noemail") { Status(S.LoginNoEmail, true); yield break; }
                // For example, HTTP 500 with an unparsable body gives "claim:http500".
                Fail("claim:" + ((r != null ? r.error : null) ?? "http" + req.responseCode));
                yield break;
            }
            // Runs inside the same Busy wrapper, so the main button stays locked until the code
            // login ends.
            yield return CodeLogin(r.email, r.code);
        }
    }

    /// <summary>
    /// Skickar en felrapport från inloggningsrutan med texten i statusraden.
    /// </summary>
    IEnumerator SendLoginReport()
    {
        string said = _status.text ?? "";     // felmeddelandet, visat eller inte
        Status(S.ReportSending, false);
        bool ok = false;
        // The callback sets ok, which picks the thank-you or failure text.
        yield return DebugReport.Upload(
            "Från inloggningsrutan" + (said.Length > 0 ? ": " + said : " (ingen text i rutan)"),
            null, r => ok = r);
        Status(ok ? S.ReportThanks : S.ReportFailed, !ok);
    }

    /// <summary>Felsökning på simulatorn: rutan kan visas vilket läge som helst och provas utan Apple/Google.</summary>
    public static NativeLogin ShowTest(MonoBehaviour host)
    {
        // The test card skips the token check, the provider lookup and deep links. The _test flag
        // lets LateUpdate keep it scaled.
        var L = host.gameObject.AddComponent<NativeLogin>();
        L._canvas = Ui.Canvas();
        L._canvas.name = "LoginCanvas";
        L._canvas.GetComponent<Canvas>().sortingOrder = 100;
        Ui.Stretch(Ui.Panel(L._canvas, "Bg", Palette.Primary), 0);
        L.Build();
        L.SetMode(Mode.Login);
        L._test = true;
        return L;
    }

    /// <summary>
    /// The integer maps in declaration order: 0 Login, 1 Register, 2 Forgot.
    /// </summary>
    public void TestSetMode(int m) => SetMode((Mode)m);

    public void TestEnd() { Destroy(_canvas.gameObject); Destroy(this); }

    bool _test;

    /// <summary>
    /// In the normal flow Run's wait loop calls FitPanel; only the test card relies on this.
    /// </summary>
    void LateUpdate() { if (_test) FitPanel(); }

    /// <summary>
    /// Creates every widget once on the card. Which of them show is decided later by SetMode, and
    /// LayoutLogin positions them.
    /// </summary>
    void Build()
    {
        _panel = Ui.Framed(_canvas, "Login");
        _w = Ui.ModalW(_canvas, 960);

        _title = Ui.Label(_panel, "Title", "TelroRix - Heritage Hunter", 56, Palette.Roslagen0);
        _title.fontStyle = FontStyle.Bold;
        Ui.Fit(_title, 36);
        _divider = Ui.Divider(_panel, new Vector2(0.5f, 1), new Vector2(0, -145), 600);

        _info = Ui.Label(_panel, "Info", "", 30, Palette.Roslagen1, TextAnchor.UpperCenter);

        // Apple TV loggar in via mobilen.
        if (Tv.Active)
            tc("Phone", "Logga in med mobilen", Palette.Primary, Color.white, "tvlink", "signin_phone");
        if (_apple && AppleAvailable)
            tc("Apple", S.LoginApple, Color.white, Color.black, "apple", "signin_apple", true);
        if (_google && SocialAvailable)
            tc("Google", S.LoginGoogle, Color.white, Palette.Gray0, "google", "signin_google");
        if (_facebook && SocialAvailable)
            tc("Facebook", S.LoginFacebook,
                Palette.Hex("1877F2"), Color.white, "facebook", "signin_facebook");
        _or = Ui.Label(_panel, "Or", S.LoginOr, 28, Palette.Roslagen2);

        _name = Field("Name", S.LoginName, 0, InputField.ContentType.Name, TouchScreenKeyboardType.Default);
        _email = Field("Email", S.LoginEmail, 0, InputField.ContentType.EmailAddress, TouchScreenKeyboardType.EmailAddress);
        _code = Field("Code", S.LoginCode, 0, InputField.ContentType.IntegerNumber, TouchScreenKeyboardType.NumberPad);
        // Tightens the 120-character limit that Field sets for every input.
        _code.characterLimit = 10;

        _status = Ui.Label(_panel, "Status", "", 30, Palette.Roslagen2);
        Ui.Fit(_status, 22);
        _main = Ui.Fit(Ui.Button(_panel, "Main", S.LoginButton, Palette.Primary,
            OnMain, 36), 20);

        _toRegister = Ui.Button(_panel, "ToRegister", S.LoginToRegister, Ui.FrameColor,
            () => SetMode(Mode.Register), 30);
        _toForgot = Ui.Button(_panel, "ToForgot", S.LoginToForgot, Ui.FrameColor,
            () => SetMode(Mode.Forgot), 30);
        _toLogin = Ui.Button(_panel, "ToLogin", S.LoginToLogin, Ui.FrameColor,
            () => SetMode(Mode.Login), 30);

        // Hidden until AskAppleLink shows it; the click checks _busy itself because it bypasses
        // OnMain.
        _appleNew = Ui.Button(_panel, "AppleNew", S.AppleLinkNew, Ui.FrameColor,
            () => { if (!_busy) StartCoroutine(Busy(AppleNew())); }, 30);
        _appleNew.gameObject.SetActive(false);

        // A single row holds all four navigation buttons; SetMode and AskAppleLink decide which
        // are visible.
        _navRow = Ui.Row(_panel, new Vector2(0.5f, 1), 0, 760, Ui.RowH + 8,
            _toRegister, _toForgot, _toLogin, _appleNew);

        _guest = Ui.Fit(Ui.Button(_panel, "Guest", S.LoginGuest, Palette.Gray3, () =>
        {
            // The guest choice is saved at once so the next launch skips the card.
            PlayerPrefs.SetInt(PGuest, 1);
            PlayerPrefs.Save();
            _finished = true;
        }, 32), 20);

        _guestNote = Ui.Label(_panel, "Note", S.LoginGuestNote, 24, Palette.Gray3, TextAnchor.UpperCenter);

        _reportBtn = Ui.Fit(Ui.Button(_panel, "Report", S.LoginReport,
            Palette.Gray3, () => StartCoroutine(SendLoginReport()), 24), 20);

        _panel.pivot = new Vector2(0.5f, 0.5f);
        LayoutLogin();
    }

    float _w = 960;
    /// <summary>
    /// Stacks the active widgets from the top with UiStack, each with a height, a gap and a width
    /// capped at 760. Hidden fields and social buttons take no space. It must run after any
    /// visibility change so the card height stays correct.
    /// </summary>
    void LayoutLogin()
    {
        if (_panel == null) return;   // Apple-länken öppnas innan kortet byggts
        float W = _w;
        var stk = new UiStack(_panel, W, Ui.Pad + 8);
        float innW = Mathf.Min(760, stk.W);

        stk.Add(_title, 80, 12, -1);
        stk.Add(_divider, 2, 20, Mathf.Min(600, innW));
        stk.Text(_info, 0, 24);
        bool anySocial = false;
        foreach (var s in _social)
            if (s.gameObject.activeSelf)
            { stk.Add((RectTransform)s.transform, Ui.BtnH, 14, innW); anySocial = true; }
        // The "or" label appears only when at least one social button is visible.
        if (anySocial) stk.Add(_or, 50, 12, -1);
        foreach (var f in new[] { _name, _email, _code })
            if (f.gameObject.activeSelf) stk.Add((RectTransform)f.transform, Ui.BtnH + 8, 14, innW);
        stk.Add(_status, 64, 8, -1);
        stk.Add((RectTransform)_main.transform, Ui.BtnH + 8, 16, innW);
        stk.Add(_navRow, Ui.RowH + 8, 24, innW);
        stk.Add((RectTransform)_guest.transform, Ui.RowH + 8, 12, innW);
        stk.Text(_guestNote, 0, 12);
        stk.Add((RectTransform)_reportBtn.transform, Ui.RowH - 8, 16, Mathf.Min(460, innW));
        // The stack height becomes the card height, which FitPanel uses for scaling.
        _panelH = stk.Height;
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, _panelH));
        _panel.pivot = new Vector2(0.5f, 0.5f);
    }

    const float TopGap = 40;
    Button _reportBtn;

    Text _guestNote;

    /// <summary>
    /// Krymper kortet så att det ryms på skärmen i både höjd och bredd;
    /// på TV med extra luft i höjdled.
    /// </summary>
    void FitPanel()
    {
        // Scale is min(1, (H - gap)/_panelH, (W - 40)/_w). With a 1080-high canvas, a 40 gap and a
        // 1400-high card: 1040/1400 ≈ 0.74. A 1920-wide canvas gives 1880/960 > 1, so the result
        // is 0.74.
        var r = _canvas.rect;
        // Skips frames before the canvas has a size, to avoid a zero or negative scale.
        if (r.height <= 0) return;
        // On TV the gap is 13% of the height instead of a fixed 40.
        float gap = Tv.Active ? r.height * 0.13f : TopGap;
        float s = Mathf.Min(new[] { 1f, (r.height - gap) / _panelH, (r.width - 40) / _w });
        _panel.localScale = new Vector3(s, s, 1);
    }

    RectTransform _divider;

    RectTransform _navRow;

    InputField Field(string name, string placeholder, float y,
        InputField.ContentType type, TouchScreenKeyboardType kb)
    {
        // A white panel holds the text and the italic placeholder, both inset by 24. The y
        // argument sets only the first placement, which LayoutLogin replaces.
        var p = Ui.Panel(_panel, name, Color.white, true);
        Ui.Place(p, new Vector2(0.5f, 1), new Vector2(0, y), new Vector2(760, 120));
        // Rich text is off so typed characters such as '<' show as typed.
        var txt = Ui.Label(p, "Text", "", 42, Palette.Roslagen0, TextAnchor.MiddleLeft); txt.supportRichText = false;
        Ui.Stretch(txt.rectTransform, 24);
        var ph = Ui.Label(p, "Placeholder", placeholder, 42, Palette.Gray3, TextAnchor.MiddleLeft);
        ph.fontStyle = FontStyle.Italic;
        Ui.Stretch(ph.rectTransform, 24);
        var f = p.gameObject.AddComponent<InputField>();
        // Hides the extra text bar the mobile keyboard would otherwise show above itself.
        f.shouldHideMobileInput = true;
        Ui.StyleInput(f);
        f.textComponent = txt; f.placeholder = ph;
        f.contentType = type; f.keyboardType = kb;
        f.lineType = InputField.LineType.SingleLine;
        f.characterLimit = 120;
        return f;
    }

    void SetMode(Mode m)
    {
        _mode = m;
        // Name shows only in Register and the code field only in Login; social buttons hide in
        // Forgot.
        _name.gameObject.SetActive(m == Mode.Register);
        foreach (var b in _social) b.gameObject.SetActive(m != Mode.Forgot);
        // With no social buttons the "or" label never shows in any mode.
        _or.gameObject.SetActive(m != Mode.Forgot && _social.Count > 0);
        _code.gameObject.SetActive(m == Mode.Login);
        _info.text = m == Mode.Register ? S.LoginRegisterInfo
              : m == Mode.Login ? S.LoginInfo : S.LoginForgotInfo;
        Ui.SetText(_main, m == Mode.Register ? S.LoginRegisterButton
                   : m == Mode.Login ? S.LoginButton : S.LoginForgotButton);
        _toRegister.gameObject.SetActive(m == Mode.Login);
        _toForgot.gameObject.SetActive(m == Mode.Login);
        _toLogin.gameObject.SetActive(m != Mode.Login);
        if (_appleNew != null)
            _appleNew.gameObject.SetActive(false);   // ny fråga, nya länken
        // Any mode change drops a pending Apple link, so a later code login will not link Apple.
        _appleLink = null;
        Status("", false);
        LayoutLogin();
    }

    void OnMain()
    {
        if (_busy) return;
        // Picks the coroutine for the current mode and wraps it in Busy.
        StartCoroutine(Busy(_mode == Mode.Login ? DoLogin()
                         : _mode == Mode.Register ? DoRegister() : DoForgot()));
    }

    IEnumerator Busy(IEnumerator work)
    {
        // The main button stays disabled while the work runs; each coroutine sets its own final
        // status over "working".
        _busy = true; _main.interactable = false;
        Status(S.LoginWorking, false);
        yield return work;
        _main.interactable = true; _busy = false;
    }

    void Status(string s, bool error)
    {
        _status.text = s;
        // Errors are drawn in the coral color and plain messages in the normal text color.
        _status.color = error ? Palette.Coral : Palette.Roslagen2;
    }

    public static void AddAccountButton(Hud hud)
    {
        // Ingen kontoknapp längre; bara säkra ytan sätts.
        SafeArea.Apply(hud.Canvas);
    }

    public static void Restart()
    {
        // Clears the guest flag and reloads the first scene, so the next Begin shows the card
        // unless a session exists.
        PlayerPrefs.DeleteKey(PGuest);
        PlayerPrefs.Save();
        SceneManager.LoadScene(0);
    }

    enum Mode { Login, Register, Forgot }

    /// <summary>
    /// If the provider lookup fails or does not parse, all three stay true and the platform checks
    /// alone decide.
    /// </summary>
    bool _google = true, _facebook = true, _apple = true;   // bekräftas av servern strax efter start

    /// <summary>
    /// JsonUtility fills fields by name from the server's JSON; missing numbers stay 0 and missing
    /// strings stay null.
    /// </summary>
    [Serializable] class Reply
    {
        public int ok, cid, admin;
        public string error, name, token;
        public double[] home;           // [lat, lon]
    }
    [Serializable] class ProvidersReply { public bool google, facebook, apple; }

    /// <summary>
    /// Apple-inloggning finns på iPhone, iPad och Apple TV.
    /// </summary>
    static bool AppleAvailable =>
        Application.platform == RuntimePlatform.IPhonePlayer
        || Application.platform == RuntimePlatform.tvOS;

    /// <summary>
    /// Google and Facebook buttons only appear on mobile players that are not TV.
    /// </summary>
    static bool SocialAvailable => Application.isMobilePlatform && !Tv.Active;

    void tc(string name, string text, Color bg, Color fg, string provider,
            string icon, bool outline = false)
    {
        // The label is pushed 100 units from the left to make room for the 58-unit icon placed 34
        // units from the button's left edge.
        var b = Ui.Fit(Ui.Button(_panel, name, text, bg, () => StartSocial(provider),
            34, fg), 20);
        b.GetComponentInChildren<Text>().rectTransform.offsetMin = new Vector2(100, 6);
        if (outline) { var o = b.gameObject.AddComponent<UnityEngine.UI.Outline>(); o.effectColor = Color.black; o.effectDistance = new Vector2(2, -2); }

        // If the icon texture is missing from Resources, the button shows text only.
        var tex = Resources.Load<Texture2D>("LoginIcons/" + icon);
        if (tex != null)
        {
            var go = new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(b.transform, false);
            Ui.Place(rt, new Vector2(0, 0.5f), new Vector2(34, 0), new Vector2(58, 58));
            var img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            img.preserveAspect = true;
            img.raycastTarget = false;
        }
        // Registering the button here is what lets SetMode and LayoutLogin show, hide and place
        // it.
        _social.Add(b);
    }

    [Serializable] class SocialReply { public int ok; public string email, code, name, error, link; }

    /// <summary>
    /// Ett konto finns redan under den riktiga adressen: logga in på det med
    /// e-postkoden så kopplas Apple, eller skapa ett nytt konto.
    /// </summary>
    void AskAppleLink(string link)
    {
        // Switching modes clears _appleLink, so the link is stored only after SetMode.
        if (_mode != Mode.Login) SetMode(Mode.Login);
        _appleLink = link;
        _info.text = S.AppleLinkText;
        // The longer linking text shrinks to fit, down to size 22, and never grows past the
        // label's own font size.
        _info.resizeTextMaxSize = Mathf.Max(_info.resizeTextMaxSize, _info.fontSize);
        _info.resizeTextMinSize = 22;
        _info.resizeTextForBestFit = true;
        Status("", false);
        _toRegister.gameObject.SetActive(false);
        _toForgot.gameObject.SetActive(false);
        // Register and Forgot are hidden because changing mode would drop the link; the
        // new-account button takes their place.
        _appleNew.gameObject.SetActive(true);
        LayoutLogin();
        if (!Tv.Active) _email.ActivateInputField();   // tangentbordet upp direkt
    }

    /// <summary>Ingen länk: ett eget konto, med länkbiljetten med på koden.</summary>
    IEnumerator AppleNew()
    {
        // Clears the link before sending, so the code login that follows the reply does not also
        // try to link Apple.
        var form = new WWWForm();
        form.AddField("apple_new", "1");
        form.AddField("link", _appleLink ?? "");
        _appleLink = null;
        _appleNew.gameObject.SetActive(false);
        yield return Social(form);
    }

    /// <summary>
    /// Kopplar Apple mot kontot som just loggades in med e-postkoden, med
    /// kontots nya apptoken. Fel stoppar inte inloggningen.
    /// </summary>
    IEnumerator LinkApple(int cid, string token)
    {
        // Clears the link right after copying it into the form, so it is used once whatever the
        // server answers.
        var form = new WWWForm();
        form.AddField("apple_link", "1");
        form.AddField("link", _appleLink ?? "");
        form.AddField("UserId", cid.ToString());
        form.AddField("appToken", token ?? "");
        _appleLink = null;
        using (var req = UnityWebRequest.Post(OAuthUrl, form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // Only the status and body are logged; nothing here changes the sign-in result.
            Debug.Log("Inloggning: Apple-koppling HTTP " + req.responseCode + " " + req.downloadHandler?.text);
        }
    }

    /// <summary>Vilka tjänster som är på i den här deployen (bestämt av servern, ej skrivet i appen).</summary>
    IEnumerator Providers()
    {
        // An 8-second timeout, and any failure keeps the default flags.
        using (var req = UnityWebRequest.Get(OAuthUrl + "?providers=1"))
        {
            req.timeout = 8;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) yield break;
            ProvidersReply r = null;
            try { r = JsonUtility.FromJson<ProvidersReply>(req.downloadHandler.text); } catch { }
            if (r != null) { _google = r.google; _facebook = r.facebook; _apple = r.apple; }
        }
    }

    string _provider;     // vilken tjänst som senast startades

    float _socialAt = -1;   // när webbläsaren öppnades; -1 när inget svar väntas

    /// <summary>
    /// Standard Base64 without '=' padding and with '+' → '-' and '/' → '_': the URL-safe form that
    /// PKCE values use.
    /// </summary>
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
