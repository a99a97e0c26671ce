// Stands in for the QuaneTo live music rooms (socket.io v4 over WebSocket at /socket.io/) and their sample library (collab.example/samples/), from data/music/; sensors and events kept in state/rooms.json.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer
{
    public static class Music
    {
        record Room(string Code, string Kommun, string Town, string County, int Transpose, string File);
        static readonly List<Room> Rooms = Rows("rooms.tsv").Select(c => new Room(c[0], c[1], c[2], c[3], int.Parse(c[4]), c[5])).ToList();
        /// <summary>Every room plays its piece in a loop from the server's start.</summary>
        static readonly long Start = NowMs;
        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static string Dir => Path.Combine(Server.DataDir, "music");
        static IEnumerable<string[]> Rows(string file) =>
            File.ReadLines(Path.Combine(Dir, file)).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'));

        static readonly object Gate = new();
        static JsonObject _kept;
        /// <summary>What listeners sent, per room code ("" before a join): the last sensor reading and the events.</summary>
        static JsonObject Kept => _kept ??= File.Exists(Server.StateFile("rooms.json"))
            ? JsonNode.Parse(File.ReadAllText(Server.StateFile("rooms.json"))).AsObject() : new JsonObject();

        static void Keep(Room r, string what, JsonNode arg)
        {
            lock (Gate)
            {
                var k = r?.Code ?? "";
                var room = (Kept[k] ??= new JsonObject()).AsObject();
                if (what == "sensor") room["sensor"] = arg?.DeepClone();
                else ((room["events"] ??= new JsonArray()).AsArray()).Add(arg?.DeepClone());
                File.WriteAllText(Server.StateFile("rooms.json"), Kept.ToJsonString());
            }
        }

        public static void Map(WebApplication app)
        {
            app.UseWebSockets();
            app.Map("/socket.io", Session);
            app.MapGet("/samples/library.json", () => Backend.Json(Library.Value.List)).RequireHost("collab.example");
            app.MapGet("/samples/files/{file}", (string file) =>
                Library.Value.Files.TryGetValue(Path.GetFileNameWithoutExtension(file), out var b) ? Results.File(b, "audio/wav") : Results.NotFound())
               .RequireHost("collab.example");
        }

        // ---- the piece, read as the library reads it (camelCase) ----

        record Piece(string Title, string Composer, string Json, double MsPerTick, long Ticks, JsonArray Tracks, JsonArray Scenes, int TicksPerBar);

        static Piece Read(Room r)
        {
            var f = Path.Combine(Dir, r.File);
            if (!File.Exists(f)) return null;
            var json = File.ReadAllText(f);
            var p = JsonNode.Parse(json);
            double bpm = (double?)p["bpm"] ?? 120;
            int perBar = ((int?)p["beatsPerBar"] ?? 4) * 24;
            var tracks = p["tracks"]?.AsArray() ?? new JsonArray();
            var scenes = p["scenes"]?.AsArray() ?? new JsonArray();
            long end = tracks.SelectMany(t => t["notes"]?.AsArray() ?? new JsonArray()).Select(n => (long)n["tick"] + (int)n["len"]).DefaultIfEmpty(0).Max();
            long bars = Math.Max((end + perBar - 1) / perBar, scenes.Select(s => (long)((int?)s["from"] ?? 0) + ((int?)s["bars"] ?? 8)).DefaultIfEmpty(1).Max());
            return new Piece((string)p["name"] ?? "", (string)p["composer"] ?? "", json, 60000.0 / bpm / 24, bars * perBar, tracks, scenes, perBar);
        }

        static JsonObject Info(Piece p) => new() { ["title"] = p.Title, ["composer"] = p.Composer };

        /// <summary>The room's state now: the server's time, the scene playing and the bar.</summary>
        static JsonObject State(Piece p, long now)
        {
            int bar = (int)((now - Start) / p.MsPerTick % p.Ticks / p.TicksPerBar);
            var scene = p.Scenes.FirstOrDefault(s => bar >= ((int?)s["from"] ?? 0) && bar < ((int?)s["from"] ?? 0) + ((int?)s["bars"] ?? 8));
            return new JsonObject { ["at"] = now, ["scene"] = (string)scene?["name"] ?? "", ["values"] = new JsonObject { ["bar"] = new JsonArray(bar) } };
        }

        /// <summary>The notes the looping piece plays from server time a up to b: [at, track, channel, pitch, velocity, gate ms].</summary>
        static JsonArray Notes(Piece p, long a, long b)
        {
            double loop = p.Ticks * p.MsPerTick;
            var notes = new List<(double At, JsonArray N)>();
            for (long k = (long)Math.Floor((a - Start) / loop); Start + k * loop < b; k++)
                foreach (var t in p.Tracks)
                {
                    string kind = (string)t["kind"];
                    int chan = kind is "Drums" or "Beat" ? 9 : Math.Clamp((int?)t["channel"] ?? 0, 0, 15);
                    foreach (var n in t["notes"]?.AsArray() ?? new JsonArray())
                    {
                        double at = Start + k * loop + (long)n["tick"] * p.MsPerTick;
                        if (at >= a && at < b)
                            notes.Add((at, new JsonArray(Math.Round(at), (string)t["id"], chan, (int)n["pitch"], (int)n["velocity"], Math.Round((int)n["len"] * p.MsPerTick))));
                    }
                }
            return new JsonArray(notes.OrderBy(n => n.At).Select(n => (JsonNode)n.N).ToArray());
        }

        // ---- one listener's socket ----

        static async Task Session(HttpContext c)
        {
            // Only the WebSocket transport is served here. A request that is not a WebSocket
            // upgrade gets 400, as does any EIO value other than 4; this includes the HTTP
            // long-polling handshake, which a socket.io v4 server also accepts.
            if (!c.WebSockets.IsWebSocketRequest || c.Request.Query["EIO"] != "4") { c.Response.StatusCode = 400; return; }
            using var ws = await c.WebSockets.AcceptWebSocketAsync();
            var l = new Listener { Ws = ws };
            // The open packet offers no upgrades, and this stub enforces neither pingTimeout nor
            // maxPayload. An Engine.IO server closes a session whose pong comes too late, but here
            // the ping that Play sends is never checked against an answer.
            await l.Send("0" + new JsonObject { ["sid"] = l.Sid, ["upgrades"] = new JsonArray(), ["pingInterval"] = 25000, ["pingTimeout"] = 20000, ["maxPayload"] = 1000000 }.ToJsonString());
            var play = l.Play();
            try { string m; while ((m = await l.Receive()) != null) await l.Handle(m); }
            catch (WebSocketException) { }
            l.Stop.Cancel();
            await play;
        }

        sealed class Listener
        {
            public WebSocket Ws;
            public readonly string Sid = Guid.NewGuid().ToString("N")[..20];
            public readonly CancellationTokenSource Stop = new();
            readonly SemaphoreSlim _send = new(1, 1);
            Room _joined, _watch;
            DateTime _stamp;
            bool _listen;
            long _sentUntil;

            public async Task Send(string text)
            {
                await _send.WaitAsync();
                try { if (Ws.State == WebSocketState.Open) await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
                catch (WebSocketException) { }
                finally { _send.Release(); }
            }

            public async Task<string> Receive()
            {
                var buf = new byte[16 * 1024];
                using var msg = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await Ws.ReceiveAsync(buf, default);
                    if (r.MessageType == WebSocketMessageType.Close) return null;
                    msg.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                return Encoding.UTF8.GetString(msg.ToArray());
            }

            public async Task Handle(string p)
            {
                // Only the default namespace is kept. A CONNECT for a named namespace ("40/name,")
                // also starts with "40" and gets the default namespace's reply here, whereas
                // socket.io answers it for that namespace or refuses it.
                if (p.StartsWith("40")) { await Send("40" + new JsonObject { ["sid"] = Sid }.ToJsonString()); return; }
                if (p.StartsWith("41")) { await Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default); return; }
                // Binary packets ("45", "46"), acknowledgements sent by the client ("43") and
                // every other packet type are dropped without a reply, whereas socket.io delivers
                // binary events and client acknowledgements.
                if (!p.StartsWith("42")) return;   // "3" answers the ping
                int e = 2; while (e < p.Length && char.IsDigit(p[e])) e++;
                var a = JsonNode.Parse(p[e..]).AsArray();
                string ev = (string)a[0];
                var arg = a.Count > 1 ? a[1] : null;
                var reply = Answer(ev, arg);
                if (e > 2 && reply != null) await Send("43" + p[2..e] + new JsonArray(reply).ToJsonString());
            }

            JsonObject Answer(string ev, JsonNode arg)
            {
                switch (ev)
                {
                    case "geo_join":
                        // The room of the town nearest the place, else the county's first.
                        double? la = (double?)arg?["lat"], lo = (double?)arg?["lon"];
                        var town = la != null && lo != null ? Backend.NearestTown(la.Value, lo.Value) : null;
                        var r = Rooms.FirstOrDefault(x => x.Town == town?.Name) ?? Rooms.FirstOrDefault(x => x.County == (string)arg?["admin"]);
                        var piece = r == null ? null : Read(r);
                        if (piece == null) return new JsonObject { ["ok"] = false, ["error"] = "no room here" };
                        _joined = r;
                        return new JsonObject
                        {
                            ["ok"] = true, ["code"] = r.Code, ["kommun"] = new JsonObject { ["id"] = r.Kommun, ["transpose"] = r.Transpose },
                            ["municipality"] = r.Town, ["page"] = "https://quanetoapp.com/rooms/?code=" + r.Code, ["piece"] = Info(piece),
                        };
                    case "piece_watch":
                        var w = Rooms.FirstOrDefault(x => x.Code == (string)arg?["code"]);
                        var p = w == null ? null : Read(w);
                        if (p == null) return new JsonObject { ["ok"] = false, ["error"] = "no such piece" };
                        lock (this) { _watch = w; _stamp = File.GetLastWriteTimeUtc(Path.Combine(Dir, w.File)); _listen = false; }
                        return new JsonObject { ["ok"] = true, ["pieceJson"] = p.Json, ["piece"] = Info(p) };
                    case "piece_listen":
                        lock (this) { _listen = (bool?)arg?["on"] ?? false; _sentUntil = NowMs; }
                        break;
                    case "geo_sensor": Keep(_joined, "sensor", arg); break;
                    case "geo_event": Keep(_joined, "event", arg); break;
                    case "geo_leave": lock (this) { _joined = null; _watch = null; } break;
                }
                return null;
            }

            /// <summary>Four times a second: the room's state, and while listening the notes of the next second;
            /// piece_new when the piece's file changed, piece_gone when it is no longer there; a ping every 25 s.</summary>
            public async Task Play()
            {
                long ping = NowMs + 25000;
                while (!Stop.IsCancellationRequested)
                {
                    try { await Task.Delay(250, Stop.Token); } catch (OperationCanceledException) { return; }
                    long now = NowMs;
                    if (now > ping) { ping = now + 25000; await Send("2"); }
                    Room w; bool listen; long from;
                    lock (this) { w = _watch; listen = _listen; from = _sentUntil; }
                    if (w == null) continue;
                    var f = Path.Combine(Dir, w.File);
                    if (!File.Exists(f)) { lock (this) _watch = null; await Send("42[\"piece_gone\"]"); continue; }
                    if (File.GetLastWriteTimeUtc(f) != _stamp) { lock (this) _watch = null; await Send("42[\"piece_new\"]"); continue; }
                    var p = Read(w);
                    await Send("42" + new JsonArray("piece_state", State(p, now)).ToJsonString());
                    if (!listen) continue;
                    lock (this) _sentUntil = now + 1000;
                    var notes = Notes(p, Math.Max(from, now), now + 1000);
                    if (notes.Count > 0) await Send("42" + new JsonArray("piece_notes", new JsonObject { ["notes"] = notes }).ToJsonString());
                }
            }
        }

        // ---- the sample library: generated WAVs, named by their SHA-256 ----

        static readonly Lazy<(JsonObject List, Dictionary<string, byte[]> Files)> Library = new(() =>
        {
            var files = new Dictionary<string, byte[]>();
            var sets = new JsonArray();
            foreach (var g in Rows("samples.tsv").GroupBy(c => c[0]))
            {
                var list = new JsonArray();
                foreach (var c in g)
                {
                    var wav = Bell(Backend.D(c[4]), Backend.D(c[5]));
                    var hash = Convert.ToHexString(SHA256.HashData(wav)).ToLowerInvariant();
                    files[hash[..16]] = wav;
                    list.Add(new JsonObject { ["name"] = c[3], ["hash"] = hash, ["size"] = wav.Length });
                }
                var f = g.First();
                sets.Add(new JsonObject
                {
                    ["id"] = f[0], ["name"] = f[1], ["kind"] = f[2], ["category"] = "", ["description"] = "", ["license"] = "CC0", ["credit"] = "", ["files"] = list,
                });
            }
            return (new JsonObject { ["version"] = 1, ["updated"] = File.GetLastWriteTimeUtc(Path.Combine(Dir, "samples.tsv")).ToString("yyyy-MM-dd"), ["sets"] = sets }, files);
        });

        /// <summary>A struck tone: the note and two partials, dying away; 16-bit mono PCM at 22050 Hz.</summary>
        static byte[] Bell(double hz, double seconds)
        {
            const int Rate = 22050;
            int n = (int)(Rate * seconds);
            using var m = new MemoryStream();
            using var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + n * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double v = Math.Exp(-3 * t) * (0.6 * Math.Sin(2 * Math.PI * hz * t) + 0.25 * Math.Sin(2 * Math.PI * hz * 2.76 * t) + 0.15 * Math.Sin(2 * Math.PI * hz * 5.4 * t));
                w.Write((short)(v * 30000));
            }
            w.Flush();
            return m.ToArray();
        }
    }
}
