/*
 * Shows one account popup on the HUD canvas. A logged-in user can log out or delete the account,
 * and a guest can start login. Open replaces any earlier panel through the static _open, then
 * Build lays out the content. Deleting takes two presses: the first arms confirmation, and the
 * second starts a coroutine that posts the session token. If the response contains "ok":1, the
 * coroutine clears the session and restarts login after three seconds.
 */
using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// Konto-popup: ser om man är inloggad, kan logga ut eller radera kontot (med bekräftelse
/// eftersom det inte går att ångra).
public class AccountPanel : MonoBehaviour
{
    /// <summary>
    /// Holds only the most recently opened panel. Close clears it only if it still points at this
    /// instance.
    /// </summary>
    static AccountPanel _open;
    Hud _hud;
    RectTransform _panel;
    Text _status;
    Button _delete;
    bool _confirm, _busy;

    public static void Open(Hud hud)
    {
        // Destroys the previous panel and its component, so repeated Open calls never stack two
        // popups.
        if (_open != null) { Destroy(_open._panel.gameObject); Destroy(_open); }
        _open = hud.gameObject.AddComponent<AccountPanel>();
        _open._hud = hud;
        _open.Build();
    }

    void Build()
    {
        float panelW = Ui.ModalW(_hud.Canvas, 860);
        _panel = Ui.Framed(_hud.Canvas, "AccountPanel");
        Ui.Place(_panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(panelW, 600));
        _panel.pivot = new Vector2(0.5f, 0.5f);
        Ui.Popup(_panel, Close, true);
        var ui = UiStack.WithHeader(_panel, panelW, S.AccountTitle, out _);

        var who = Ui.Label(_panel, "Who", Session.LoggedIn ? string.Format(S.AccountLoggedIn, Session.Name) : S.AccountGuest, 30, Palette.Roslagen1, TextAnchor.UpperCenter);
        ui.Text(who, 0f, 8f);
        _status = Ui.Label(_panel, "Status", "", 28, Palette.Coral, TextAnchor.MiddleCenter);
        ui.Add(_status, 80f, 8f);

        if (Session.LoggedIn)
        {
            var logout = Ui.Fit(Ui.Button(_panel, "Logout", S.AccountLogout, Palette.Primary,
                () => { Session.ClearApp(); NativeLogin.Restart(); }), 20);
            ui.Add((RectTransform)logout.transform, Ui.BtnH, 16f);
            _delete = Ui.Fit(Ui.Button(_panel, "Delete", S.AccountDelete, Palette.Coral, OnDelete), 20);
            ui.Add((RectTransform)_delete.transform, Ui.BtnH, 16f);
        }
        else
        {
            var login = Ui.Fit(Ui.Button(_panel, "Login", S.AccountLogin, Palette.Primary, NativeLogin.Restart), 20);
            ui.Add((RectTransform)login.transform, Ui.BtnH, 16f);
        }

        // Height comes from the stacked content, so the 600 passed to Place is only a starting
        // size.
        _panel.sizeDelta = new Vector2(panelW, ui.Height);
        _panel.SetAsLastSibling();
    }

    public static void TestClose() { if (_open != null) _open.Close(); }

    void Close()
    {
        Destroy(_panel.gameObject);
        Destroy(this);
        if (_open == this) _open = null;
    }

    void OnDelete()
    {
        // _busy blocks a second request while one is still in flight.
        if (_busy) return;
        if (!_confirm)
        {
            _confirm = true;
            _status.text = S.AccountDeleteConfirm;
            Ui.SetText(_delete, S.AccountDeleteYes);
            return;
        }
        // Reached only on a second press, after the first press has armed confirmation.
        StartCoroutine(Delete());
    }

    IEnumerator Delete()
    {
        _busy = true;
        _status.text = S.LoginWorking;
        var form = new WWWForm();
        form.AddField("appToken", Session.Token ?? "");
        using (var req = UnityWebRequest.Post(Net.TelroRix("api/appdeleteaccount.php"), form))
        {
            req.timeout = 30;
            yield return req.SendWebRequest();
            string text = req.downloadHandler?.text ?? "";
            // Cleared before the result check, and _confirm stays true, so one press retries after
            // a failure.
            _busy = false;
            if (req.result == UnityWebRequest.Result.Success && text.Contains("\"ok\":1"))
            {
                Session.ClearApp();
                _status.color = Palette.Roslagen1;
                // A successful response that also contains "pending" picks the pending message.
                _status.text = text.Contains("pending") ? S.AccountDeletePending : S.AccountDeleted;
                // Keeps the result visible for three seconds before login restarts.
                yield return new WaitForSeconds(3f);
                NativeLogin.Restart();
            }
            else _status.text = S.AccountDeleteFailed;
        }
    }
}
