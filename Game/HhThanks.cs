/*
 * Shows, at most once a day per account, a card naming someone who helped the player in the
 * underworld, and lets the player send thanks back. Create spawns the component and starts Run.
 * Run waits for login and loaded progress, checks the cooperation feature and the daily flag, and
 * asks the server for help entries. It then waits until no other screen is open before calling
 * Show. The card's Yes button starts Thank and closes the card, while No only closes it.
 */
using System.Collections;
using TelroRix.Shared.Game;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Tack. Den som fått hjälp i underjorden får högst en gång om dagen ett kort med hjälparens namn och kan
/// tacka tillbaka.
/// </summary>
public class HhThanks : MonoBehaviour
{
    Hud _hud;
    RectTransform _card;

    public static void Create(Hud hud)
    {
        var t = new GameObject("HhThanks").AddComponent<HhThanks>();
        t._hud = hud;
        t.StartCoroutine(t.Run());
    }

    /// <summary>
    /// Uses the device's local date, so the daily limit resets at local midnight.
    /// </summary>
    static string DayKey => "hh_thanks_asked_" + Session.Cid + "_" + System.DateTime.Now.ToString("yyyyMMdd");

    IEnumerator Run()
    {
        float stop = Time.time + 600; // väntar högst tio minuter på inloggning och framsteg
        while (Time.time < stop && (!Session.LoggedIn || !Progress.Loaded)) yield return new WaitForSeconds(5);
        yield return new WaitForSeconds(25); // och ger spelet en stund innan frågan kommer
        // After the ten-minute timeout the loop ends anyway, and this check then stops a player
        // who is still logged out.
        if (!Session.LoggedIn || TestMode.On || !HhFeatures.Open(FeatureGate.Feature.Coop)) yield break;
        // A failed read is ignored, so the card may still be shown.
        try { if (PlayerPrefs.GetInt(DayKey, 0) == 1) yield break; } catch { }
        string hid = null, by = null;
        using (var req = UnityWebRequest.Get(Net.TelroRix("api/thanks.php?action=list")))
        {
            req.timeout = 20; yield return req.SendWebRequest();
            if (req.responseCode != 200) yield break;
            try
            {
                var arr = Newtonsoft.Json.Linq.JObject.Parse(req.downloadHandler.text ?? "{}")["help"] as Newtonsoft.Json.Linq.JArray;
                // Only the first help entry is used.
                if (arr != null && arr.Count > 0) { hid = (string)arr[0]["hid"]; by = (string)arr[0]["by"]; }
            }
            catch { }
        }
        if (string.IsNullOrEmpty(hid)) yield break;
        // The day is marked as asked before the card appears, so declining or leaving does not
        // bring the card back the same day.
        try { PlayerPrefs.SetInt(DayKey, 1); PlayerPrefs.Save(); } catch { }
        while (ObjectScene.IsOpen || MuseumRoom.IsOpen || Underworld.Active || (_hud != null && _hud.CardOpen)) yield return new WaitForSeconds(3);
        Show(hid, string.IsNullOrEmpty(by) ? "TelroRix" : by);
    }

    void Show(string hid, string by)
    {
        var parent = _hud.Canvas;
        // The width is capped at 720 on mobile or 760 otherwise and shrinks to fit the canvas with
        // a margin; a mobile canvas 700 wide gives 620.
        float w = Mathf.Min(Dock.Mobile ? 720 : 760, parent.rect.width - (Dock.Mobile ? 80 : 48));
        _card = Ui.Framed(parent, "Thanks");
        Ui.Place(_card, new Vector2(0.5f, 0.5f), new Vector2(0, 80), new Vector2(w, 300));
        Ui.Place(Ui.Label(_card, "Title", GeoLang.T("ThanksTitle", "Någon hjälpte dig"), 40, Ui.Teal, TextAnchor.UpperCenter).rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -24), new Vector2(w - 56, 56));
        var body = Ui.Label(_card, "Text", string.Format(GeoLang.T("ThanksAsk", "{0} hjälpte dig i underjorden. Vill du säga tack?"), by), 30, Ui.Ink, TextAnchor.MiddleCenter);
        Ui.Place(body.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -90), new Vector2(w - 56, 90));
        body.resizeTextForBestFit = true;
        body.resizeTextMinSize = 20; body.resizeTextMaxSize = 30;
        body.verticalOverflow = VerticalWrapMode.Truncate;
        // Each button is as wide as half the card less 40 and is centred a quarter of the card's
        // width left or right of the middle. Thank runs on this component, not on the card, so
        // destroying the card right afterwards does not stop the request.
        Ui.Place(Ui.Button(_card, "Thank", GeoLang.T("Yes", "Ja"), Ui.Teal, () => { StartCoroutine(Thank(hid, by)); Close(); }, 32, Ui.Paper).transform as RectTransform, new Vector2(0.5f, 0), new Vector2(-w / 4f, 30), new Vector2(w / 2f - 40, 80));
        Ui.Place(Ui.Button(_card, "Later", GeoLang.T("No", "Nej"), Ui.Paper, Close, 32, Ui.Ink, true).transform as RectTransform, new Vector2(0.5f, 0), new Vector2(w / 4f, 30), new Vector2(w / 2f - 40, 80));
        // Draws the card in front of its siblings on the canvas.
        _card.SetAsLastSibling();
    }

    void Close()
    {
        // The null check makes a second Close do nothing.
        if (_card != null) Destroy(_card.gameObject);
    }

    IEnumerator Thank(string hid, string by)
    {
        using (var req = UnityWebRequest.Get(Net.TelroRix("api/thanks.php?action=thank&hid=" + UnityWebRequest.EscapeURL(hid))))
        {
            req.timeout = 20; yield return req.SendWebRequest();
            // Any other status gives no message.
            if (req.responseCode == 200) _hud?.Toast(GeoLang.T("ThanksSent", "Tack skickat") + " · " + by, 3f);
        }
    }
}
