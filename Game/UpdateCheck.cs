/*
 * Checks in the background whether a newer build exists and, if so, shows an update dialog on the
 * HUD canvas. Create makes a GameObject holding the component and stores the Hud reference that
 * Show needs later. Start waits, reads the local build number and asks the version endpoint about
 * it. Optional updates are shown once per latest build, tracked by a PlayerPrefs flag; required
 * updates are shown every time. While the panel exists, Update hands it to KeyNav, and Close
 * destroys it.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

/// Kollar i bakgrunden (efter uppstarten) om det finns ny build och
/// visar en ruta. Hämtar från appversion.php.
public class UpdateCheck : MonoBehaviour
{
    Hud _hud;
    RectTransform _panel;
    public static void Create(Hud hud)
    {
        var go = new UnityEngine.GameObject("UpdateCheck");
        var u = go.AddComponent<UpdateCheck>();
        u._hud = hud;
    }

    static string Platform => "mac";

    /// <summary>
    /// Returns 0 when the text resource is missing or is not an integer, and Start then skips the
    /// check entirely.
    /// </summary>
    public static int Build
    {
        get
        {
            var ta = Resources.Load<TextAsset>("HH/hh_build");
            return ta != null && int.TryParse(ta.text.Trim(), out var b) ? b : 0;
        }
    }

    System.Collections.IEnumerator Start()
    {
        yield return new WaitForSeconds(12f);
        var build = Build;
        if (build <= 0) yield break;
        using (var req = UnityWebRequest.Get("https://www.telrorix.se/api/appversion.php?App=hh&Platform=" + Platform + "&Build=" + build))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) yield break;
            object up = null;
            // Parse errors are swallowed, so up stays null. The next line then ends the coroutine,
            // just as it does for a missing or non-object "Update" field.
            try { up = JObject.Parse(req.downloadHandler.text)["Update"]; }
            catch { }
            if (!(up is JObject u)) yield break;
            // A missing or non-numeric Build leaves latest at 0.
            int.TryParse((string)u["Build"], out var latest);
            // Required counts if it is either the string "1" or the JSON boolean true.
            var required = (string)u["Required"] == "1" ||
                           (u["Required"]?.Type == JTokenType.Boolean && (bool)u["Required"]);
            var version = (string)u["Version"] ?? "";
            var url = (string)u["Url"];
            // For example, with local build 40, a latest build of 41 continues and 40 stops. A
            // required flag continues even when latest is not newer.
            if (latest <= build && !required) yield break; // ingenting nytt
            // Den frivilliga rutan visas bara en gång per version – annars
            // skaver den för den som valt ”inte nu”.
            var seen = "hh_update_seen_" + Platform + "_" + latest;
            // The flag is written before Show, so even a dismissed dialog counts as seen, and the
            // next launch with the same latest build exits at the check. If PlayerPrefs throws,
            // the dialog is still shown.
            if (!required)
            {
                try
                {
                    if (PlayerPrefs.GetInt(seen, 0) == 1) yield break;
                    PlayerPrefs.SetInt(seen, 1);
                    PlayerPrefs.Save();
                }
                catch { }
            }
            Debug.Log($"Ny version: {version} ({latest}) {(required ? "krävs" : "")}");
            Show(version, url, required);
        }
    }

    void Update()
    {
        if (_panel == null || !_panel.gameObject.activeInHierarchy) return;
        // No close action is passed while _required is set, so key handling gets no way to dismiss
        // a blocking dialog.
        KeyNav.Handle(_panel, _required ? null : (System.Action)Close);
    }

    void Close()
    {
        if (_panel != null) Destroy(_panel.gameObject);
        _panel = null;
    }

    static string StoreUrl(string url)
    {
        if (Application.platform == RuntimePlatform.Android && Tv.Active &&
            url.StartsWith("https://play.google.com/store/apps/details?"))
            return "market://details?" + url.Substring(
                "https://play.google.com/store/apps/details?".Length);
        return url;
    }

    /// <summary>
    /// Set only when the update is required and a link can be opened. It is read by Update.
    /// </summary>
    bool _required;

    void Show(string version, string url, bool required)
    {
        var canvas = _hud.Canvas;
        _panel = Ui.Framed(canvas, "UpdateAvailable");
        // The panel is 900 wide on Dock.Mobile and 640 otherwise. The title and body widths are
        // derived from this sizeDelta.x.
        Ui.Place(_panel, new Vector2(.5f, .5f), Vector2.zero, new Vector2(Dock.Mobile ? 900 : 640, 420));
        var title = Ui.Label(_panel, "Title", GeoLang.T("UpdateAvailableTitle", "En ny version finns"),
                             42, Ui.Ink, TextAnchor.UpperCenter);
        title.fontStyle = FontStyle.Bold;
        Ui.Place(title.rectTransform, new Vector2(.5f, 1), new Vector2(0, -30),
                 new Vector2(_panel.sizeDelta.x - 60, 60));
        var body = required
            ? GeoLang.T("UpdateRequired", "Den här versionen stöds inte längre. Uppdatera för att fortsätta.")
            : GeoLang.T("UpdateAvailable", "%AppName; %Version; finns att hämta. Uppdatera för att få det senaste.",
                        ("AppName", "Heritage Hunter"), ("Version", version));
        Ui.Place(Ui.Label(_panel, "Body", body, 30, Ui.Ink, TextAnchor.UpperCenter).rectTransform,
                 new Vector2(.5f, 1), new Vector2(0, -110), new Vector2(_panel.sizeDelta.x - 80, 170));
        var downloadable = !string.IsNullOrEmpty(url) && Platform != "tvos";
        _required = required && downloadable;
        // half holds the full panel width. Each button is 40% of it and sits 22% off centre, so a
        // 640 panel gives 256-wide buttons centred at ±140.8. sign mirrors the two sides when
        // Tv.Active is true.
        var half = _panel.sizeDelta.x;
        var sign = Tv.Active ? -1 : 1;
        if (downloadable)
        {
            var open = StoreUrl(url);
            Ui.Place(Ui.Button(_panel, "Update", GeoLang.T("UpdateNow", "Uppdatera"), Palette.Primary,
                () =>
                {
                    Application.OpenURL(open);
                }).transform as RectTransform,
                     new Vector2(.5f, 0), new Vector2(required ? 0f : sign * half * 0.22f, 40), new Vector2(half * 0.4f, 80));
        }
        // Cancel is omitted only when the update is required and has a link, so a required update
        // without a link can still be closed. Without an Update button, Cancel is centred.
        if (!required || !downloadable)
        {
            Ui.Place(Ui.Button(_panel, "Cancel", GeoLang.T("Cancel", "Avbryt"), Palette.Gray3, Close).transform as RectTransform,
                     new Vector2(.5f, 0), new Vector2(downloadable ? -sign * half * 0.22f : 0f, 40), new Vector2(half * 0.4f, 80));
        }
        // Moves the panel last among its siblings so it draws above the other canvas children.
        _panel.SetAsLastSibling();
    }
}
