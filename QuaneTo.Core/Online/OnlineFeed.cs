/*
 * Runs a two-second timer that, for each wanted (source, key) pair, starts a fetch when one is due
 * and relays that source's current values through Value and Activity. Want edits the pair list
 * under _lock, while Tick and All work on copies, so fetches and handlers run outside the lock.
 * Each Running carries its own schedule, fetch flag, problem text and health. FetchAsync updates
 * these, pushes the next try one minute out after a failure, and reports health changes through
 * Warn and HealthChanged.
 */
using System.Threading;
using System.Net.Http;
using System.Text.Json;

namespace QuaneTo.Core.Online;

/// Keeps sensors fresh. Owns one HttpClient for the whole app and fetches every source at the
/// cadence its API allows. A failed fetch keeps the last good data and is reported – never silenced.
public sealed class OnlineFeed : IDisposable
{
    readonly HttpClient _http;
    readonly Timer _timer;
    readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock; readers take a copy.
    /// </summary>
    readonly List<Running> _running = [];
    readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Raised on every tick for each source that has data, not only on change, with the running's
    /// key, the input name and the value.
    /// </summary>
    public event Action<string, string, int>? Value;
    /// sound an event at once, not wait for the next value
    public event Action<string, SourceEvent>? Happened;
    public OnlineSettings Settings { get; set; } = new();
    public SensorActivity? Activity { get; set; }
    public const string UserAgent = "QuaneTo (+https://app.example)";

    public OnlineFeed(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The User-Agent is added only to a client made here; a client passed in keeps its own
        // headers.
        if (http == null) _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        // First tick after one second, then every two seconds, on a timer thread.
        _timer = new(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
    }

    public Action<string>? Log { get; set; }
    public Action<string>? Warn { get; set; }
    public event Action<Running>? HealthChanged;
    /// <summary>
    /// An empty key gives the bare input ("Quakes.Mag"), and key "k" gives "Quakes.Mag@k".
    /// </summary>
    public static string ActivityKey(string key, string input) => key == "" ? input : $"{input}@{key}";

    /// The online banks and the places they read, each under its own key.
    public void Want(IEnumerable<(string Prefix, string Key, GeoPlace? Place)> wanted)
    {
        // Distinct drops only exact duplicates. Two entries with the same prefix and key but
        // different places both stay, and the later place wins in the loop below.
        var list = wanted.Distinct().ToList();
        lock (_lock)
        {
            // Runnings are matched by prefix and key only; the place does not count.
            _running.RemoveAll(r => !list.Any(w => w.Prefix == r.Source.Prefix && w.Key == r.Key));
            foreach (var (prefix, key, place) in list)
            {
                var r = _running.FirstOrDefault(x => x.Source.Prefix == prefix && x.Key == key);
                if (r == null)
                {
                    // Each new running gets its own source instance, so two keys of one source
                    // keep separate state. An unknown prefix is skipped with nothing logged.
                    if (OnlineCatalog.Create().FirstOrDefault(s => s.Prefix == prefix) is { } source)
                    {
                        source.Settings = Settings;
                        _running.Add(r = new() { Source = source, Key = key, Place = place });
                        Log?.Invoke($"{source.Name} on for {place?.Title ?? "the world"} – new data {source.EveryText} from {source.Provider}");
                    }
                    continue;
                }
                if (r.Place == place) continue;
                // A changed place resets the source and zeroes NextFetch and FetchedAt, so the
                // next tick fetches at once and Status shows "fetching…" again.
                r.Place = place; r.Source.Reset(); r.NextFetch = DateTime.MinValue; r.FetchedAt = DateTime.MinValue;
            }
        }
        // Starts due fetches now instead of waiting for the timer.
        Tick();
    }

    public IReadOnlyList<Running> All { get { lock (_lock) return _running.ToArray(); } }
    public Running? Find(string prefix, string key) { lock (_lock) return _running.FirstOrDefault(r => r.Source.Prefix == prefix && r.Key == key); }

    public sealed class Running
    {
        public required OnlineSource Source { get; init; }
        public required string Key { get; init; }
        public GeoPlace? Place { get; set; }
        internal DateTime NextFetch = DateTime.MinValue;
        public DateTime FetchedAt { get; internal set; } = DateTime.MinValue;
        public string? Problem { get; internal set; }
        internal bool Fetching;

        public string Title => $"{Source.Name} ({Source.Provider})" + (Place != null && Source.UsesPlace ? $" for {Place.Title}" : "");
        public string Status
        {
            get
            {
                if (Problem != null) return Problem;
                if (Source.NotHere != null) return Source.NotHere;
                // Precedence: Problem, then NotHere, then "fetching…" until a network source's
                // first success, then the source's own lines.
                return Source.FetchesFromNetwork && FetchedAt == DateTime.MinValue ? "fetching…" : string.Join(" · ", Source.Lines());
            }
        }
        public SourceHealth Health { get; } = new();
    }

    void Tick()
    {
        List<Running> snapshot;
        lock (_lock) snapshot = [.. _running];
        foreach (var r in snapshot)
        {
            var source = r.Source;
            // A missing or uncovered place skips both the fetch and the relaying of values.
            if (source.UsesPlace && r.Place == null) { r.Problem = "choose a place"; continue; }
            if (source.UsesPlace && !source.Covers(r.Place)) { r.Problem = $"{source.Name} is {source.Coverage} only – not {r.Place!.Title}"; continue; }

            if (DateTime.UtcNow >= r.NextFetch && !r.Fetching)
            {
                // NextFetch moves ahead before the fetch starts. Fetching also stops a second
                // fetch when one outlasts FetchEvery.
                r.NextFetch = DateTime.UtcNow + source.FetchEvery;
                _ = FetchAsync(r);
            }
            if (source.FetchesFromNetwork && r.Health.Check(source.FetchEvery, DateTime.UtcNow))
            {
                // [..^4] trims the last four characters of the Ago text.
                Warn?.Invoke($"online-health: {r.Title} is late – nothing new for {SensorActivity.Ago((DateTime.UtcNow - r.Health.LastOk).TotalSeconds)[..^4]} (new data should come {source.EveryText})");
                HealthChanged?.Invoke(r);
            }

            // a source nobody can serve sends nothing: there is no last good data to relay
            if (!source.HasData) continue;
            int[] Vs = [];
            // If Values throws, Problem is set and nothing is relayed for this running on this
            // tick.
            try { Vs = source.Values()!; }
            catch (Exception ex) { r.Problem = ex.Message; continue; }
            var inputs = source.Inputs;
            // Values and Inputs pair by index; surplus entries on either side are ignored.
            for (var i = 0; i < Vs.Length && i < inputs.Length; i++)
            {
                Value?.Invoke(r.Key, inputs[i].Input, Vs[i]);
                Activity?.Record(ActivityKey(r.Key, inputs[i].Input), Vs[i]);
            }
        }
    }

    async Task FetchAsync(Running r)
    {
        r.Fetching = true;
        try
        {
            // At gets the place even for sources that ignore it, though their fetch is passed
            // null.
            r.Source.At = r.Place;
            await r.Source.FetchAsync(_http, r.Source.UsesPlace ? r.Place : null, _stop.Token);
            if (r.Source.FetchesFromNetwork) r.FetchedAt = DateTime.UtcNow;
            r.Problem = null;
            var was = r.Health.State;
            // "works again" is warned only when the state was Failing or Late before;
            // HealthChanged fires whenever Ok returns true.
            if (r.Health.Ok(DateTime.UtcNow)) { if (was is HealthState.Failing or HealthState.Late) Warn?.Invoke($"online-health: {r.Title} works again"); HealthChanged?.Invoke(r); }
            if (r.Source.FetchesFromNetwork) Log?.Invoke($"{r.Source.Name}: {r.Status}");
            foreach (var e in r.Source.TakeEvents()) Happened?.Invoke(r.Key, e);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log?.Invoke($"{r.Source.Name}: {ex.Message}");
            // Problem is set only when the source has no data yet; otherwise its last data keeps
            // showing.
            r.Problem = r.Source.HasData ? null : $"no {r.Source.Name.ToLowerInvariant()} – check the network";
            if (r.Health.Failed(Short(ex), DateTime.UtcNow))
            {
                // This calls All, which takes _lock, so it must not run while that lock is held.
                var others = All.Any(x => x != r && x.Source.FetchesFromNetwork && x.Health.State == HealthState.Ok);
                Warn?.Invoke($"online-health: {r.Title} stopped working after {r.Health.Failures} tries: {r.Health.LastError}" +
                             (others ? " – other sources work, so the provider is down or has changed" : " – no source works: the network?"));
                HealthChanged?.Invoke(r);
            }
            // This overrides the FetchEvery schedule Tick set, so a failing source retries after
            // one minute.
            r.NextFetch = DateTime.UtcNow + TimeSpan.FromMinutes(1);
        }
        finally { r.Fetching = false; }
    }

    /// <summary>
    /// A 404 response gives "HTTP 404 NotFound"; a JSON parse error gives "unexpected data: …".
    /// </summary>
    public static string Short(Exception ex) => ex switch
    {
        HttpRequestException http when http.StatusCode is { } code => $"HTTP {(int)code} {code}",
        HttpRequestException http => $"no connection: {http.Message}",
        TaskCanceledException or TimeoutException => "timeout",
        JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or FormatException => $"unexpected data: {ex.Message}",
        _ => ex.Message,
    };

    /// <summary>
    /// Cancels in-flight fetches and stops the timer; the HttpClient is not disposed here.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _timer.Dispose(); }
}
