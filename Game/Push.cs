using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Registrerar enhetens push-token för inloggat konto och tar bort den vid utloggning.</summary>
public class Push : MonoBehaviour
{
    static Push _inst;
    static string _fcmToken;
    static int _registeredCid;
    static float _retryAt;

    public static void Init() { }

    static string Platform => "android";

    /// <summary>
    /// Registers once per account id; a change of logged-in account triggers a new registration.
    /// </summary>
    void Update()
    {
        // Registrera token för inloggad användare; nytt försök efter misslyckande.
        if (!string.IsNullOrEmpty(_fcmToken) && Session.LoggedIn && !string.IsNullOrEmpty(Session.Token)
            && _registeredCid != Session.Cid && Time.unscaledTime >= _retryAt)
        {
            // Set before the request completes so Update does not start duplicate sends every
            // frame while it is in flight.
            _registeredCid = Session.Cid;
            StartCoroutine(Send("App=hh&Platform=" + Platform, Session.Cid, Session.Token));
        }
    }

    /// <summary>Tar bort enhetens token för kontot vid utloggning, med den sessionens token.
    /// Väntar inte på svar; coroutinen körs på _inst.</summary>
    public static void OnLogout(int cid, string appToken)
    {
        // Uses the logging-out session's id and token passed in, since Session may already be
        // cleared.
        if (_inst == null || string.IsNullOrEmpty(_fcmToken) || cid <= 0 || string.IsNullOrEmpty(appToken)) return;
        _registeredCid = 0; // nästa inloggning registreras på nytt
        _inst.StartCoroutine(_inst.Send("action=remove", cid, appToken));
    }

    IEnumerator Send(string q, int cid, string appToken)
    {
        var url = "https://www.placeapp.example/api/pushtoken.php?" + q +
            "&Token=" + UnityWebRequest.EscapeURL(_fcmToken) +
            "&UserId=" + cid +
            "&appToken=" + UnityWebRequest.EscapeURL(appToken);
        using var req = UnityWebRequest.Get(url);
        req.timeout = 20;
        yield return req.SendWebRequest();
        Debug.Log("pushtoken " + q.Split('&')[0] + ": " + (req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : req.error));
        // A failed registration resets the account id and waits 60 seconds before Update tries
        // again; removals are attempted once.
        if (req.result != UnityWebRequest.Result.Success && !q.StartsWith("action=remove"))
        { _registeredCid = 0; _retryAt = Time.unscaledTime + 60f; } // bara registreringen försöks igen — borttagningen ska inte återförsökas
    }
}
