/*
 * Keeps a Socket.IO client (Engine.IO protocol 4) connected over a plain WebSocket, and builds the
 * JSON text it sends. Start runs a background loop that connects, reads whole text messages and
 * passes each to HandleAsync. HandleAsync answers the open and ping packets, raises Connected and
 * Event, and completes pending acknowledgements. When the socket fails, the loop reconnects after
 * a doubling delay. EmitAsync and AskAsync send only after the Socket.IO connect packet has
 * arrived, and AskAsync pairs each request with a numbered ack kept in a shared dictionary.
 * JsonWriter builds the argument objects, and its Quote escapes the event names.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace QuaneTo.Core.Listen;
public sealed class SioClient : IDisposable
{
    readonly Uri _uri;
    ClientWebSocket? _ws;
    /// <summary>
    /// Last ack id handed out; it is incremented atomically, so the first request uses id 1.
    /// </summary>
    int _ackId;
    /// <summary>
    /// Pending AskAsync requests keyed by ack id; HandleAsync completes and removes them, and
    /// RunAsync cancels any left when the connection drops.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<int, System.Threading.Tasks.TaskCompletionSource<System.Text.Json.JsonElement>> _acks = new System.Collections.Concurrent.ConcurrentDictionary<int, System.Threading.Tasks.TaskCompletionSource<System.Text.Json.JsonElement>>();
    /// <summary>
    /// Lets only one SendAsync run at a time, because ClientWebSocket does not allow overlapping
    /// sends.
    /// </summary>
    readonly System.Threading.SemaphoreSlim _send = new System.Threading.SemaphoreSlim(1, 1);
    readonly System.Threading.CancellationTokenSource _stop = new System.Threading.CancellationTokenSource();
    System.Threading.Tasks.Task? _run;
    public event Action? Connected;
    public event Action<string>? Disconnected;
    public event Action<string, JsonElement>? Event;
    /// <summary>
    /// Set by the Socket.IO connect packet and cleared by a disconnect packet or by losing the
    /// socket.
    /// </summary>
    public bool IsConnected { get; private set; }
    public bool AcceptAnyCertificate { get; set; }
    public SioClient(string server)
    {
        var b = new UriBuilder(server.TrimEnd('/') + "/socket.io/");
        b.Scheme = b.Scheme == "http" ? "ws" : "wss";
        b.Query = "EIO=4&transport=websocket&token=V3";
        _uri = b.Uri;
    }
    /// <summary>
    /// A second call does nothing once the loop task exists.
    /// </summary>
    public void Start()
    { if (_run is null) _run = System.Threading.Tasks.Task.Run(RunAsync); }

    async System.Threading.Tasks.Task RunAsync()
    {
        // The delay before each reconnect attempt; it goes 1, 2, 4, 8, 15 seconds and then stays
        // at 15.
        var backoff = System.TimeSpan.FromSeconds(1);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var ws = new System.Net.WebSockets.ClientWebSocket();
                if (AcceptAnyCertificate) ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                // The stop token lets Dispose interrupt a connect that is still pending.
                await ws.ConnectAsync(_uri, _stop.Token).ConfigureAwait(false);
                _ws = ws;
                // A successful connect resets the delay, so the next failure waits 1 second again.
                backoff = System.TimeSpan.FromSeconds(1);
                await ReceiveAsync(ws).ConfigureAwait(false);
            }
            catch (Exception) when (!_stop.IsCancellationRequested) { }
            catch (Exception) { return; }
            // Disconnected fires only if the Socket.IO connect had been seen, not when the
            // WebSocket connect itself failed.
            var wasUp = IsConnected;
            IsConnected = false; _ws = null;
            // A cancelled source makes a waiting AskAsync return null at once instead of waiting
            // out its timeout.
            foreach (var (id, tcs) in _acks) if (_acks.TryRemove(id, out var removed)) removed.TrySetCanceled();
            if (wasUp) Disconnected?.Invoke("connection lost");
            // Dispose cancels this wait, which ends the loop.
            try { await System.Threading.Tasks.Task.Delay(backoff, _stop.Token).ConfigureAwait(false); }
            catch { return; }
            backoff = System.TimeSpan.FromSeconds(System.Math.Min(15, backoff.TotalSeconds * 2));
        }
    }
    async System.Threading.Tasks.Task ReceiveAsync(ClientWebSocket ws)
    {
        // A message may arrive in several frames, so they are gathered in msg until EndOfMessage.
        var buf = new byte[16 * 1024];
        using var msg = new MemoryStream();
        while (ws.State == System.Net.WebSockets.WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            // Reuses one stream for every message, emptied before the next one is read.
            msg.SetLength(0);
            System.Net.WebSockets.WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new System.ArraySegment<byte>(buf), _stop.Token).ConfigureAwait(false);
                // A close frame ends reading; RunAsync then does its cleanup and reconnects.
                if (r.MessageType == WebSocketMessageType.Close) return;
                msg.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            // Binary messages are read to their end and then dropped.
            if (r.MessageType != WebSocketMessageType.Text) continue;
            // GetBuffer avoids a copy; the length bounds the read, because the buffer can be
            // larger than the data.
            var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
            await HandleAsync(text).ConfigureAwait(false);
        }
    }
    async System.Threading.Tasks.Task HandleAsync(string p)
    {
        if (p.Length == 0) return;
        switch (p[0])
        {
            // Only after "40" does the server send its own connect packet, which sets IsConnected.
            case '0': // Engine.IO open → answer with the Socket.IO connect packet
                await SendRawAsync("40").ConfigureAwait(false); break;
            case '2': await SendRawAsync("3").ConfigureAwait(false); break; // ping → pong
            case '4': // Socket.IO message: '4' + type + [id] + json
                if (p.Length < 2) break;
                switch (p[1])
                {
                    case '0': IsConnected = true; Connected?.Invoke(); break; // connect
                    case '1': IsConnected = false; break;       // disconnect
                    case '2':                                    // event
                        // Skips any ack id after "42", so "427[...]" parses from the bracket.
                        int e = 2; while (e < p.Length && char.IsDigit(p[e])) e++;
                        using (var doc = JsonDocument.Parse(p.Substring(e)))
                        {
                            if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
                            {
                                var name = doc.RootElement[0].GetString() ?? "";
                                // Clone keeps the payload valid after the document is disposed; a
                                // missing payload arrives as default.
                                Event?.Invoke(name, doc.RootElement.GetArrayLength() > 1 ? doc.RootElement[1].Clone() : default);
                            }
                        }
                        break;
                    case '3':                                    // ack: 43<id>[payload]
                        int a = 2; while (a < p.Length && char.IsDigit(p[a])) a++;
                        // An id that is no longer pending, for example after a timeout, is
                        // ignored; "435[{...}]" completes request 5 with the object.
                        if (!int.TryParse(p.Substring(2, a - 2), out var id) || !_acks.TryRemove(id, out var tcs)) break;
                        using (var doc = JsonDocument.Parse(p.Substring(a)))
                            tcs.TrySetResult(doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0
                                ? doc.RootElement[0].Clone() : default);
                        break;
                }
                break;
        }
    }
    async System.Threading.Tasks.Task SendRawAsync(string text)
    {
        var ws = _ws;
        // Sends made while disconnected are dropped silently.
        if (ws is null || ws.State != System.Net.WebSockets.WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        await _send.WaitAsync().ConfigureAwait(false);
        try { await ws.SendAsync(new System.ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, System.Threading.CancellationToken.None).ConfigureAwait(false); }
        catch { /* lost — the reconnect loop notices */ }
        finally { _send.Release(); }
    }
    /// <summary>
    /// jsonArg is inserted verbatim, so it must already be valid JSON.
    /// </summary>
    public Task EmitAsync(string ev, string jsonArg)
        => IsConnected ? SendRawAsync("42[" + JsonString(ev) + "," + jsonArg + "]") : Task.CompletedTask;

    /// <summary>Ack'd request: emit [ev, arg], wait for the server's argument (null when
    /// not connected, on timeout, or when the connection drops).</summary>
    public async System.Threading.Tasks.Task<System.Text.Json.JsonElement?> AskAsync(string ev, string jsonArg,
        System.TimeSpan? timeout = null)
    {
        if (!IsConnected) return null;
        // The source is registered before sending, so even a very fast ack finds it.
        var id = System.Threading.Interlocked.Increment(ref _ackId);
        // Asynchronous continuations keep the caller's code from running inline on the receive
        // loop.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _acks[id] = tcs;
        await SendRawAsync("42" + id + "[" + JsonString(ev) + "," + jsonArg + "]").ConfigureAwait(false);
        // With no timeout given, the wait lasts 8 seconds.
        var done = await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(timeout ?? System.TimeSpan.FromSeconds(8))).ConfigureAwait(false);
        // Removes the entry when the wait timed out; after an ack it is already gone.
        _acks.TryRemove(id, out _);
        // A cancelled source (connection lost) or a timeout both return null.
        return done == tcs.Task && tcs.Task.Status == TaskStatus.RanToCompletion ? tcs.Task.Result : null;
    }
    static string JsonString(string s)
        => Core.Listen.JsonWriter.Quote(s);
    /// <summary>
    /// Cancelling stops the loop and any pending receive; Abort closes the socket right away.
    /// </summary>
    public void Dispose() { _stop.Cancel(); try { _ws?.Abort(); } catch { } }
}
/// <summary>Hand-built JSON object writer; null values are left out, as are NaN and infinite numbers.</summary>
public sealed class JsonWriter
{
    /// <summary>
    /// The opening brace is written up front, and _first decides whether a comma goes before the
    /// next key.
    /// </summary>
    readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder("{");
    bool _first = true;
    private JsonWriter Key(string k) { if (!_first) _sb.Append(','); _first = false; _sb.Append(Quote(k)).Append(':'); return this; }
    public JsonWriter Str(string k, string? v) { if (v is null) return this; Key(k)._sb.Append(Quote(v)); return this; }
    /// <summary>
    /// "R" with the invariant culture writes 0.1 as 0.1 with a dot, whatever the locale.
    /// </summary>
    public JsonWriter Num(string k, double? v) { if (v is not null && !double.IsNaN(v.GetValueOrDefault()) && !double.IsInfinity(v.GetValueOrDefault())) Key(k)._sb.Append(v.GetValueOrDefault().ToString("R", CultureInfo.InvariantCulture)); return this; }
    public JsonWriter Bool(string k, bool? v) { if (v is not null) Key(k)._sb.Append(v.GetValueOrDefault() ? "true" : "false"); return this; }
    /// <summary>
    /// An empty sequence gives [], while a null one leaves the key out.
    /// </summary>
    public JsonWriter Ints(string k, System.Collections.Generic.IEnumerable<int>? v) { if (v is not null) Key(k)._sb.Append('[').Append(string.Join(",", v)).Append(']'); return this; }
    /// <summary>
    /// Appends the closing brace without changing the builder, so calling ToString again gives the
    /// same text.
    /// </summary>
    public override string ToString() => _sb + "}";
    public static string Quote(string s)
    {
        var b = new System.Text.StringBuilder(s.Length + 2).Append('"');
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default: if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c); break;
            }
        }
        return b.Append('"').ToString();
    }
}
