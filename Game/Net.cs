using UnityEngine;
using UnityEngine.Networking;

/// Webbadresser till telrorix.se.
public static class Net
{
    public static bool IsWeb => false;

    public static string TelroRix(string path)
    {
        if (!IsWeb) return "https://www.telrorix.se/" + WithAppLogin(path);
        // samma domän som sidan: relativ adress, sessionen följer med
        if (!OnTelroRixDomain) return "gs/" + path;
        return "/" + path;
    }

    /// Vissa sökvägar får användarens id och apptoken tillagda, så att
    /// servern känner igen den inloggade appanvändaren.
    static string WithAppLogin(string path)
    {
        // Without a token the path is returned unchanged, with no login added.
        if (string.IsNullOrEmpty(Session.Token)) return path;
        if (!path.StartsWith("heritage-hunter-game/") &&
            !path.StartsWith("api/gs_chat.php") &&
            !path.StartsWith("api/gs_notes.php") &&
            !path.StartsWith("api/guidesfromlocation.php") &&
            !path.StartsWith("api/guideprogress.php") &&
            !path.StartsWith("api/dayactivity.php") &&
            !path.StartsWith("api/userbadges.php") &&
            !path.StartsWith("api/collections.php") &&
            !path.StartsWith("api/testmode.php") &&
            !path.StartsWith("api/thanks.php") &&
            !path.StartsWith("api/hometoplist.php") &&
            !path.StartsWith("api/mypasses.php") &&
            !path.StartsWith("api/UpdateClaim.php") &&
            !path.StartsWith("api/purchaseverify.php") &&
            !path.StartsWith("api/verifypromocode.php"))
            return path;
        // path kan redan ha en fråga i sig
        string glue = path.EndsWith("?") || path.EndsWith("&") ? ""
            : path.Contains("?") ? "&" : "?";
        return path + glue + "UserId=" + Session.Cid
               + "&appToken=" + UnityWebRequest.EscapeURL(Session.Token)
               + (TestMode.On ? "&gstest=1" : "");
    }

    /// Körs webbappen på telrorix.se?
    static bool? _onGs;
    /// <summary>
    /// Computed once and cached; a null absoluteURL counts as not on the domain.
    /// </summary>
    static bool OnTelroRixDomain => _onGs ??= (Application.absoluteURL ?? "").Contains("telrorix.se/");

    /// Bildadresser på telrorix.se (och relativa) går via TelroRix().
    public static string Image(string url)
    {
        if (string.IsNullOrEmpty(url)) return url;
        if (url.StartsWith("/")) return TelroRix(url.Substring(1));
        // Upgrades http to https before the host comparison, so both forms go through TelroRix.
        if (url.StartsWith("http://")) url = "https://" + url.Substring(7);
        foreach (var h in new[] { "https://www.telrorix.se/", "https://telrorix.se/" })
            if (url.StartsWith(h)) return TelroRix(url.Substring(h.Length));
        return url;
    }
}
