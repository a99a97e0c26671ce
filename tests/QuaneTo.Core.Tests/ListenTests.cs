/*
 * Runs a RoomListener end to end against an in-process stub server. ToStub sends the listener's
 * HTTP to that server, so sample downloads land on the stub. The test first clears the server's
 * saved rooms file, then starts the server and the listener and joins a place. It waits for
 * PieceChanged, renders audio in real time to check that notes sound, and sends a sensor reading
 * and an event. It then polls the state file until the server has stored them.
 */
using System.Diagnostics;
using QuaneTo.Core.Listen;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class ListenTests
{
    /// <summary>Sends the library's sample requests to the room stand-in, keeping their Host.</summary>
    sealed class ToStub(string to) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage m, CancellationToken ct)
        {
            var u = new Uri(to);
            // The Host header takes the original authority before RequestUri is rewritten, so the
            // stub still sees the requested host while the connection goes to its own scheme, host
            // and port; UriBuilder keeps the path and query.
            m.Headers.Host = m.RequestUri!.Authority;
            m.RequestUri = new UriBuilder(m.RequestUri) { Scheme = u.Scheme, Host = u.Host, Port = u.Port }.Uri;
            return base.SendAsync(m, ct);
        }
    }

    [Fact]
    public async Task JoiningAPlacePlaysItsRoomsPieceAndTheRoomHearsTheGame()
    {
        var kept = StubServer.Server.StateFile("rooms.json");
        // Deleting the state file first means the later poll can only pass on state written during
        // this run.
        File.Delete(kept);
        var url = StubServer.Server.Url(StubServer.Server.Start(0));
        var cache = Directory.CreateTempSubdirectory("room-").FullName;
        using var room = new RoomListener(url, cache, new HttpClient(new ToStub(url)));
        var piece = new TaskCompletionSource<string>();
        // TrySetResult lets the event fire more than once without throwing; only the first title
        // is kept.
        room.PieceChanged += (title, _) => piece.TrySetResult(title);
        room.Start();
        room.Join("SE", "Stockholms län", lat: 59.325, lon: 18.07);
        // WaitAsync turns a listener that never reports a piece into a timeout after 15 s instead
        // of a hang.
        var title = await piece.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.Equal(("Klockorna i Gamla stan", "KLOCK", "0180"), (title, room.Code, room.Kommun));
        Assert.True(File.Exists(Path.Combine(cache, "bells", "bell C4.wav")));     // the piece's sample set, fetched and verified

        // The notes come on the room's clock and sound 700 ms later: render in real time.
        var buf = new float[960 * 2];
        float peak = 0;
        // Each pass renders 960 stereo frames into the 1920-float interleaved buffer, pausing 20
        // ms, for about 3 s, which is enough for notes sounding 700 ms late; clearing first keeps
        // the peak to this pass only.
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 3000; await Task.Delay(20))
        {
            Array.Clear(buf);
            room.Render(buf, 960, 2);
            peak = Math.Max(peak, buf.Max(Math.Abs));
        }
        Assert.True(peak > 0.01f, "peak " + peak);

        room.Sensor(speed: 1.5, lat: 59.325, lon: 18.07);
        room.Event("encounter");
        // Polls at most 50 times, 100 ms apart (about 5 s), until the stored state mentions the
        // event.
        for (int i = 0; i < 50 && !(File.Exists(kept) && File.ReadAllText(kept).Contains("encounter")); i++) await Task.Delay(100);
        var got = File.ReadAllText(kept);
        Assert.Contains("\"KLOCK\":{\"sensor\":{\"speed\":1.5,\"lat\":59.325,\"lon\":18.07}", got);
        Assert.Contains("\"events\":[{\"kind\":\"encounter\"}]", got);
    }
}
