using System.Text.Json.Nodes;
using Xunit;

// The places' jobs, played through the host against the server stand-in: discover a pin, use its room (read more, music, share), claim it by its quiz, defend the claim.
public class PlaceTests : IDisposable
{
    // After sign-in: close the start cards and walk onto Stortorget (about 5 m east of the start) and stop.
    static readonly string[] WalkOn = { "wait 12", "click " + S.Close, "click Hoppa över", "key W 0.7", "wait 1", "key D 0.6", "wait 3" };
    // A step off and a stop on the discovered pin open its room.
    static readonly string[] StepIn = { "key A 0.25", "wait 3" };
    // Stortorget's quiz (data/places.tsv): "Vilket år skedde Stockholms blodbad?"
    const string Right = "1520", Wrong = "1397";

    static string[] Lines(params IEnumerable<string>[] parts) => parts.SelectMany(p => p).ToArray();

    // The server's kept progress (read again while another test's save is half-written) and the cid of the account with that name.
    static (JsonNode st, int cid) Server(string name)
    {
        for (int i = 0; ; i++, Thread.Sleep(100))
            try
            {
                var st = JsonNode.Parse(File.ReadAllText(Path.Combine(StubServer.Server.DataDir, "state", "progress.json")));
                return (st, int.Parse(st["Names"].AsObject().Last(n => (string)n.Value == name).Key));
            }
            catch (System.Text.Json.JsonException) when (i < 20) { }
    }

    // Each test starts from an unclaimed Stortorget (the stand-in's test-only route), and leaves it so.
    public void Dispose() => Unclaim();
    static void Unclaim()
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/stub/unclaim") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = "1001" }) };
        req.Headers.Host = "stub";
        http.Send(req).EnsureSuccessStatusCode();
    }

    static string[] Claim => new[] { "click " + S.Claim, "wait 3", "click " + Right, "wait 4" };

    [Fact]
    public void WalkingOntoAPinDiscoversItAndASecondStopOpensItsRoom()
    {
        Unclaim();
        var s = Host.Screens(Host.Play(Lines(Host.SignUp("Hittare", "hittare@example.se"), WalkOn, new[] { "screen" }, StepIn, new[] { "screen" })));
        Assert.Matches(@"\nHittare\n.+\n1\n0\n", s[0]);   // the HUD: 1 discovered, 0 claimed
        var (st, cid) = Server("Hittare");
        Assert.Contains(st["Found"].AsArray(), d => (int)d["Cid"] == cid && (string)d["Id"] == "1001");
        Assert.Contains("\nStortorget\n", s[1]);
        Assert.Contains("[Stockholm Stockholms län]", s[1]);
        Assert.Contains(S.NoGuardian + " / Stockholms äldsta torg", s[1]);
        Assert.Contains("[" + S.SceneListen + "]", s[1]);
        Assert.Contains("[" + S.Claim + "]", s[1]);
    }

    [Fact]
    public void AWrongAnswerLocksClaimingAndTheRightOneClaimsThePlace()
    {
        Unclaim();
        var s = Host.Screens(Host.Play(Lines(Host.SignUp("Erovrare", "erovrare@example.se"), WalkOn, StepIn,
            new[] { "click " + S.Claim, "wait 3", "click " + Wrong, "wait 1", "screen", "wait 3", "screen", "wait 2" },
            Claim, new[] { "screen" })));   // the second click on Erövra is taken only once the lock has passed (15 s)
        Assert.Contains("Du blev tyvärr inte väktare över Stortorget", s[0]);
        Assert.Matches(@"\[" + S.Claim + @"  \d+\] \(off\)", s[1]);     // locked, with the seconds left
        Assert.Contains(S.Guardian + ": " + S.You, s[2]);
        var (st, cid) = Server("Erovrare");
        Assert.Equal(cid, (int)st["Claims"]["1001"]["Cid"]);
    }

    [Fact]
    public void AnotherPlayersChallengeIsShownToTheOwnerWhoKeepsTheClaimByAnsweringFaster()
    {
        Unclaim();
        var owner = Directory.CreateTempSubdirectory("hh-play-").FullName;
        Host.Play(Lines(Host.SignUp("Vaktare", "vaktare@example.se"), WalkOn, StepIn, Claim), owner);
        // The challenger sees the owner on the pin, answers its quiz (slower) and posts the challenge.
        var c = Host.Screens(Host.Play(Lines(Host.SignUp("Utmanare", "utmanare@example.se"), WalkOn, StepIn, new[] { "wait 2", "click " + Right, "wait 1", "screen" })));
        Assert.Contains("Väntar på hur snabb Vaktare är", c[0]);
        // The owner's next start polls for challenges: the prompt opens the defence quiz.
        var s = Host.Screens(Host.Play(new[] { "wait 4", "click Försvara", "wait 1", "screen", "click " + Right, "wait 1", "screen" }, owner));
        Assert.Contains("Försvara Stortorget mot Utmanare / Vilket år skedde Stockholms blodbad?", s[0]);
        Assert.Contains("Pust! du är fortfarande väktare över Stortorget", s[1]);
        var (st, cid) = Server("Vaktare");
        Assert.Equal(cid, (int)st["Claims"]["1001"]["Cid"]);
    }

    [Fact]
    public void ReadMoreInTheRoomOpensThePlacesPage()
    {
        var output = Host.Play(Lines(Host.SignUp("Lasare", "lasare@example.se"), WalkOn, StepIn, new[] { "click " + S.ReadMore, "wait 1" }));
        Assert.Contains("OpenURL https://sv.wikipedia.org/wiki/Stortorget\n", output);   // data/places.tsv: Stortorget's link
    }

    [Fact]
    public void TheRoomPlaysThePlacesOwnTrackAndMTurnsItOffAndOn()
    {
        var s = Host.Screens(Host.Play(Lines(Host.SignUp("Lyssnare", "lyssnare@example.se"), WalkOn, StepIn,
            new[] { "screen", "key M", "wait 1", "screen", "key M", "wait 2", "screen" })));
        // Stortorget has no music of its own: the button is there for the track data/bgmusic.tsv picks for its story, playing once the room is open.
        Assert.Contains("[" + S.SceneMusicOff + "]", s[0]);
        Assert.Contains("[" + S.SceneMusic + "]", s[1]);
        Assert.Contains("[" + S.SceneMusicOff + "]", s[2]);
    }

    [Fact]
    public void ShareInTheRoomCopiesALinkToWhereThePlayerStands()
    {
        var s = Host.Screens(Host.Play(Lines(Host.SignUp("Delare", "delare@example.se"), WalkOn, StepIn, new[] { "click ShareBtn", "wait 0.5", "screen" })))[0];
        Assert.Contains("[" + S.ShareCopied + "]", s);
        Assert.Matches(@"\nclipboard: https://www\.heritage-share\.example/heritage-hunter-game/\?plats=59\.325\d\d,18\.070\d\d&namn=Stockholm\n", s);
    }
}
