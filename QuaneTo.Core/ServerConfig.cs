using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaneTo.Core
{
    /// <summary>
    /// Where to find the room directory.
    ///
    /// At startup the cached copy of the web config is loaded; the web config
    /// (<see cref="ConfigUrl"/>) is then fetched in the background and replaces it.
    /// Without either, the built-in endpoint is used.
    ///
    /// The web config lets a deployment change where builds phone home without waiting
    /// for a rebuild. A URL from the web config can only point at a host we already allow (see
    /// <see cref="IsAllowed"/>), so a compromised config.json picks between QuaneTo's
    /// own servers and cannot redirect a studio elsewhere.
    /// </summary>
    public sealed class ServerConfig
    {
        /// <summary>Built-in fallback used when no config file is present.</summary>
        public static ServerConfig BuiltIn { get; } = new ServerConfig(BuiltInRooms, "built-in");

        /// <summary>Where builds look for deployment settings. Changing it is a code change
        /// on purpose – a replaceable pointer would defeat the whole point of it.</summary>
        public const string ConfigUrl = "https://appsite.example/config.json";
        /// <summary>
        /// Current is initialized from BuiltIn, and static initializers run in declaration order,
        /// so BuiltIn must stay declared above Current.
        /// </summary>
        public const string BuiltInRooms = "https://rooms.example:9501";

        /// <summary>The only hosts this build will follow a config URL to. QuaneTo
        /// operates all of them; nothing else is trusted.</summary>
        static readonly string[] AllowedDomains = { "appsite.example", "rooms.example" };

        /// <summary>
        /// Hitting the 6 s timeout surfaces as TaskCanceledException, which FetchAsync catches.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };

        static string _cacheFile;
        static Task _refresh;
        static readonly object Gate = new object();

        public string RoomsUrl { get; }
        public string Source { get; }

        ServerConfig(string roomsUrl, string source) { RoomsUrl = roomsUrl; Source = source; }

        /// <summary>Currently in effect.</summary>
        public static ServerConfig Current { get; private set; } = BuiltIn;

        /// <summary>Raised when a newly loaded config has a different directory URL.
        /// Builds pick it up without a restart rather than keeping the address from
        /// the first time the app was launched.</summary>
        public static event Action<ServerConfig> Changed;

        /// <summary>Load the cache synchronously, then check the web in the background.
        /// Must run before anything reads <see cref="Current"/>.</summary>
        public static void Init(string cacheFile, Action<string> log = null)
        {
            lock (Gate) _cacheFile = cacheFile;
            try
            {
                if (File.Exists(cacheFile))
                {
                    // The cache goes through the same Parse and allowlist as the web copy, so a
                    // rejected file leaves Current as it was. Read errors are logged and startup
                    // continues.
                    var cached = Parse(File.ReadAllText(cacheFile), "cache");
                    if (cached != null) Set(cached);
                }
            }
            catch (Exception e) { log?.Invoke("server config cache: " + e.Message); }
            RefreshAsync(log);
        }

        /// <summary>Fetch the latest config in the background. Never throws – a studio
        /// with no internet still opens the room browser with the cached or built-in
        /// servers.</summary>
        public static Task RefreshAsync(Action<string> log = null)
        {
            // A fetch that is still running is handed back, so overlapping callers share one
            // request. Only a finished task is replaced by a new fetch.
            lock (Gate) { _refresh = (_refresh?.IsCompleted == false ? _refresh : Task.Run(() => FetchAsync(log))); return _refresh; }
        }

        /// <summary>Wait for the refresh kicked off at startup, up to <paramref name="max"/>.
        /// Bounds the wait so a slow first-run fetch can't hold the browser hostage.</summary>
        public static async Task WaitForRefreshAsync(TimeSpan max)
        {
            Task t;
            lock (Gate) t = _refresh;
            // The refresh keeps running after this wait gives up, because WhenAny does not cancel
            // it.
            if (t != null && !t.IsCompleted) await Task.WhenAny(t, Task.Delay(max));
        }

        static async Task FetchAsync(Action<string> log)
        {
            try
            {
                var body = await Http.GetStringAsync(ConfigUrl);
                // Parsed before caching, so an unusable body never overwrites a good cache file.
                var cfg = Parse(body, "web");
                if (cfg == null) { log?.Invoke("server config: config.json not usable, keeping " + Current.RoomsUrl); return; }
                string cache; lock (Gate) cache = _cacheFile;
                if (cache != null)
                {
                    try { Directory.CreateDirectory(Path.GetDirectoryName(cache)); await File.WriteAllTextAsync(cache, body); }
                    catch (Exception e) { log?.Invoke("server config cache: " + e.Message); }
                }
                if (cfg.RoomsUrl != Current.RoomsUrl) log?.Invoke("server config: rooms " + Current.RoomsUrl + " → " + cfg.RoomsUrl);
                Set(cfg);
            }
            catch (Exception e) { log?.Invoke("server config: " + e.Message + " – using " + Current.RoomsUrl + " (" + Current.Source + ")"); }
        }

        static void Set(ServerConfig cfg)
        {
            // Changed fires only for a new RoomsUrl; a different Source alone replaces Current
            // silently. Handlers run on the caller's thread, which is a pool thread for web
            // fetches.
            var changed = cfg.RoomsUrl != Current.RoomsUrl;
            Current = cfg;
            if (changed) Changed?.Invoke(cfg);
        }

        /// <summary>Public so it can be unit-tested; returns null for anything not usable,
        /// including a <c>rooms</c> URL on a host we don't run.</summary>
        public static ServerConfig Parse(string json, string source = "web")
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement; if (root.ValueKind != JsonValueKind.Object) return null;
                // The version field is optional, but if present it must be the number 1. A value
                // like 1.5 makes GetInt32 throw FormatException, which is caught below.
                if (root.TryGetProperty("version", out var v) && (v.ValueKind != JsonValueKind.Number || v.GetInt32() != 1)) return null;
                if (!root.TryGetProperty("rooms", out var r) || r.ValueKind != JsonValueKind.String) return null;
                var url = r.GetString().Trim().TrimEnd('/');
                return IsAllowed(url) ? new ServerConfig(url, source) : null;
            }
            catch (JsonException) { return null; }
            catch (InvalidOperationException) { return null; }   // value of the wrong kind
            catch (FormatException) { return null; }
        }

        /// <summary>HTTPS to an allowed domain or one of its subdomains – no userinfo, path,
        /// query or fragment, and no lookalike host.</summary>
        public static bool IsAllowed(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
            if (u.UserInfo.Length > 0 || u.PathAndQuery != "/" || u.Fragment.Length > 0) return false;
            var host = u.Host.ToLowerInvariant();
            return AllowedDomains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));
        }

        /// <summary>Test hook: forget all state so tests don't see each other.</summary>
        public static void ResetForTests()
        {
            lock (Gate) { _cacheFile = null; _refresh = null; }
            // Changed subscribers are kept.
            Current = BuiltIn;
        }
    }
}
