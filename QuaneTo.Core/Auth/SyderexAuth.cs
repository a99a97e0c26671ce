using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTo.Core.Auth;

// =============================================================================
// SyderexAuth — the network half of the sign-in flow, OS neutral.
//
// LoginAsync and RefreshAsync TAKE the password and the refresh token; the
// caller already holds them when this runs.
// =============================================================================

public static class SyderexAuth
{
    // The sign-in server; the SYDEREX_SERVER setting (environment) points it elsewhere.
    static string Server => Environment.GetEnvironmentVariable("SYDEREX_SERVER") ?? "https://www.syderex.example";
    public static string LoginUrl   => Server + "/api/production/demovoicelogin.php";
    public static string OAuthUrl   => Server + "/mobileauth/";
    public static string RefreshUrl => Server + "/mobileauth/refresh/";
    public static string AppleUrl   => Server + "/mobileauth/apple.php";
    public static string RoomPassUrl => Server + "/api/quaneto/account.php?action=roompass";
    public const string CallbackScheme = "com.syderex.QuaneTo";
    public const string CallbackUrl    = "com.syderex.QuaneTo://oauth-callback";

    // Marks a transport failure at the start of an error string.
    public const string NetworkErrorPrefix = "Network: ";

    // One 20-second HttpClient for the process.
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// POST account.php?action=roompass. Sends X-LC-User/X-LC-Pass headers AND a
    /// JSON body. Returns the pass, or null when none came back.
    public static async Task<string?> RoomPassAsync(string email, string password, CancellationToken ct = default)
    {
        // Any failure other than an HTTP, cancellation or JSON error escapes to the caller instead
        // of becoming null.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, RoomPassUrl);
            req.Headers.Add("X-LC-User", email);
            req.Headers.Add("X-LC-Pass", password);
            // The credentials go both as headers and in the JSON body, so either one is enough for
            // the server to read them.
            req.Content = new StringContent(JsonSerializer.Serialize(new { email, password }),
                Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode)
                return null;                                   // not a credential verdict
            // A success status whose body is not JSON lands in the JsonException catch and yields
            // null.
            using var doc = JsonDocument.Parse(await PortableShims.ReadAsStringAsync(res.Content, ct));
            // The pass must be a non-empty JSON string; a number, an empty string or a missing key
            // all give null.
            return doc.RootElement.TryGetProperty("pass", out var p)
                && p.ValueKind == JsonValueKind.String
                && p.GetString() is { Length: > 0 } s ? s : null;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      or TaskCanceledException
                                      or JsonException)
        {
            return null;      // transport or parse failure, never a verdict
        }
    }

    /// POST /demovoicelogin.php. Returns the user, or a null user with the reason.
    /// A transport failure is marked with NetworkErrorPrefix so the caller can
    /// tell "hold the queue" from "wrong password" without a second round trip.
    public static async Task<(SyderexUser? User, string? Error)> LoginAsync(
        string username, string password, CancellationToken ct = default)
    {
        try
        {
            // The password travels under the form key "demo"; "quaneto=1" goes with every
            // request.
            using var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("email", username),
                new KeyValuePair<string, string>("demo", password),
                new KeyValuePair<string, string>("quaneto", "1"),
            });
            using var resp = await Http.PostAsync(LoginUrl, content, ct);
            // The status code goes unchecked, so an error page still gets parsed, and whether a
            // message or "Login failed." comes back depends on the body.
            var body = await PortableShims.ReadAsStringAsync(resp.Content, ct);

            // A JsonException from a body that is not JSON is caught below and comes back as a
            // network error.
            using var doc = JsonDocument.Parse(body);
            var settings = doc.RootElement;

            // Any non-null value gets turned into text, so a numeric "auth" turns into its digits
            // and JSON null counts as absent.
            string? Str(string n) =>
                settings.TryGetProperty(n, out var p) && p.ValueKind != JsonValueKind.Null ? p.ToString() : null;

            // Only the exact lowercase "ok" counts as success.
            if (string.Equals(Str("status"), "ok", StringComparison.Ordinal))
            {
                var user = new SyderexUser
                {
                    Username = username,
                    Token    = Str("auth") ?? "",
                    Subscr   = Str("subscr") ?? "none",
                    Email    = username,
                    Password = password,
                };
                return (user, null);
            }
            return (null, Str("message") ?? "Login failed.");
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      or TaskCanceledException
                                      or System.Net.Sockets.SocketException
                                      or JsonException)
        {
            // Cancellation and timeouts also get the network prefix, so the caller holds the queue
            // for them rather than reporting bad credentials.
            return (null, NetworkErrorPrefix + ex.Message);
        }
    }

    /// <summary>
    /// A null error is never a network error.
    /// </summary>
    public static bool IsNetworkError(string? error) =>
        error?.StartsWith(NetworkErrorPrefix, StringComparison.Ordinal) ?? false;

    /// The URL that starts the OAuth flow for the given provider.
    public static Uri OAuthStartUri(string provider) =>
        new(OAuthUrl + "?provider=" + Uri.EscapeDataString(provider));

    // ------------------------------------------------------------------ Apple

    public readonly record struct AppleResult(string? Email, string? Name,
                                              string? Token, string? Error);

    /// POSTs the Apple identity token to AppleUrl. Returns the account, or the
    /// reason it failed; a transport failure is marked with NetworkErrorPrefix.
    public static async Task<AppleResult> AppleLoginAsync(
        string identityToken, string? name, CancellationToken ct = default)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(new { identity_token = identityToken, name = name ?? "" }),
                Encoding.UTF8, "application/json");
            using var resp = await Http.PostAsync(AppleUrl, content, ct);
            using var doc = JsonDocument.Parse(await PortableShims.ReadAsStringAsync(resp.Content, ct));
            var root = doc.RootElement;
            // GetBoolean throws on a non-boolean "ok"; the general catch below turns that into a
            // failure message, not a crash.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return new AppleResult(null, null, null,
                    root.TryGetProperty("error", out var e) ? e.GetString() : "Apple sign-in did not work.");
            return new AppleResult(
                root.GetProperty("email").GetString(),
                root.TryGetProperty("name", out var n) ? n.GetString() : name,
                root.GetProperty("token").GetString(),
                null);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      or TaskCanceledException
                                      or System.Net.Sockets.SocketException)
        {
            // Network failures keep the prefix so IsNetworkError can tell them apart from a
            // rejected Apple token.
            return new AppleResult(null, null, null, NetworkErrorPrefix + ex.Message);
        }
        catch (Exception ex)
        {
            return new AppleResult(null, null, null, "Apple sign-in did not work: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- Refresh

    public readonly record struct RefreshResult(string? Access, string? Refresh,
                                                bool NetworkError);

    /// POST /mobileauth/refresh/ with a form-encoded refresh_token. When the
    /// response carries no refresh_token, the one sent in is handed back.
    public static async Task<RefreshResult> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        try
        {
            using var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("refresh_token", refreshToken),
            });
            using var resp = await Http.PostAsync(RefreshUrl, content, ct);
            // Only 5xx replies count as a network error; a 4xx means the refresh token was
            // refused.
            if (!resp.IsSuccessStatusCode)
                return new RefreshResult(null, null, NetworkError: (int)resp.StatusCode >= 500);
            using var doc = JsonDocument.Parse(await PortableShims.ReadAsStringAsync(resp.Content, ct));
            var root = doc.RootElement;
            // A 2xx with no access_token is a rejection, not a retryable failure.
            if (!root.TryGetProperty("access_token", out var access))
                return new RefreshResult(null, null, false);
            // The server may rotate the refresh token; if it leaves one out, the caller keeps
            // using the one it sent.
            return new RefreshResult(access.GetString(),
                root.TryGetProperty("refresh_token", out var rt) && rt.ValueKind == JsonValueKind.String
                    ? rt.GetString() : refreshToken, false);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                      or TaskCanceledException
                                      or System.Net.Sockets.SocketException)
        {
            return new RefreshResult(null, null, NetworkError: true);
        }
        catch { return new RefreshResult(null, null, false); }
    }
}
