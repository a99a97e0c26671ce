using Xunit;

// The social jobs, played through the host against the server stand-in: notes left at a place and found by another player, chat between players on site.
public class SocialTests
{
    // The mission card and the keys guide open after sign-in and keep the player's buttons hidden.
    static readonly string[] Close = { "click " + S.Close, "click Hoppa över", "click CloseX", "wait 0.5" };
    // Away from the start's pins (a pin in reach takes the action button): notes and players there get it.
    static readonly string[] WalkOut = { "wait 10", "key W 6", "wait 7" };
    // The big map's tap at its middle walks to the nearest note and opens it.
    static readonly string[] OpenNearestNote = { "click Karta", "wait 0.5", "click MapImage", "wait 0.5", "click MapImage", "wait 3", "screen" };

    static string[] Leave(params string[] lines) =>
        new[] { "click " + S.More, "wait 0.5", "click " + S.NoteLeaveTab, "wait 0.5" }.Concat(lines).Append("click " + S.NoteLeaveButton).Append("wait 1").ToArray();

    static string[] Lines(params IEnumerable<string>[] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void NoteRiddleAndCapsuleLeftAtAPlaceAreFoundByAnotherPlayer()
    {
        var anna = Directory.CreateTempSubdirectory("hh-play-").FullName;
        Host.Play(Lines(Host.SignUp("Anna", "anna@notes.se"), WalkOut, Close,
            Leave("type Hej från Anna"), new[] { "key W 1", "wait 1.5" },
            Leave("type Vad heter torget?", "click " + S.RiddleToggle, "click " + S.RiddleRightPh, "type Stortorget",
                  "click " + S.RiddleWrongPh, "type Järntorget", "click " + S.RiddleHintPh, "type Stort", "click " + S.RiddleSecretPh, "type Guldet ligger under stenen"),
            new[] { "key W 1", "wait 1.5" }, Leave("type Öppna om ett år", "click " + S.CapsuleToggle)), anna);

        // A wrong answer locks the riddle; an answer sent from elsewhere (the web page's location moved the player while the note was open) is refused.
        var bertData = Directory.CreateTempSubdirectory("hh-play-").FullName;
        var bert = Host.Screens(Host.Play(Lines(Host.SignUp("Bert", "bert@notes.se"), WalkOut, Close, OpenNearestNote,
            new[] { "click " + S.NoteThank, "wait 1", "screen", "click RoomBack", "wait 2", "key W 1", "wait 1.5" }, OpenNearestNote.Skip(4),
            new[] { "click Järntorget", "wait 1", "screen", "send GameBootstrap OnWebLocation 59.327050,18.070700", "wait 12", "click Stortorget", "wait 0.5", "screen" }), bertData))
            .ToList();
        // The web page's location became the start; the next start is at the notes again, with the small map kept open.
        using (var again = Host.Start(bertData, "-hhstart", "stockholm"))
        {
            again.Send(Lines(WalkOut, OpenNearestNote.Skip(2), new[] { "click RoomBack", "wait 2", "key W 1", "wait 1.5" }, OpenNearestNote.Skip(4),
                new[] { "click Stortorget", "wait 1", "screen", "click RoomBack", "wait 2", "key W 1", "wait 1.5" }, OpenNearestNote.Skip(4)));
            bert.AddRange(Host.Screens(again.Finish()));
        }
        Assert.Contains("Hej från Anna", bert[0]);
        Assert.Contains(S.NoteThanksOne, bert[1]);
        Assert.Contains("Vad heter torget?", bert[2]);
        Assert.Contains(string.Format(S.RiddleHintText, "Stort"), bert[2]);
        Assert.DoesNotContain("Guldet", bert[2]);
        Assert.Matches(string.Format(S.RiddleWrongTry, "(10|9)"), bert[3]);
        Assert.Contains(S.RiddleFar, bert[4]);
        Assert.Contains(S.RiddleSolved + " / Guldet ligger under stenen", bert[7]);
        Assert.Contains(string.Format(S.CapsuleNotYet, DateTime.Today.AddYears(1).ToString("yyyy-MM-dd")), bert[8]);
        Assert.DoesNotContain("Öppna om ett år", bert[8]);

        var back = Host.Screens(Host.Play(Lines(WalkOut, Close, OpenNearestNote), anna)).Single();
        Assert.Contains(S.NoteMine, back);
        Assert.Contains("Hej från Anna", back);
        Assert.Contains(S.NoteThanksOne, back);
    }

    [Fact]
    public void PlayersOnSiteSeeEachOtherAndChat()
    {
        // Presence is sent and fetched every 15 s: the third round has both at the spot they walked to.
        string[] Meet(string name, string email) => Lines(Host.SignUp(name, email), new[] { "wait 1", "key S 6", "wait 32" }, Close, new[] { "screen" });
        using var cilla = Host.Start();
        using var dan = Host.Start();
        cilla.Send(Meet("Cilla", "cilla@chat.se"));
        dan.Send(Meet("Dan", "dan@chat.se"));
        // A slow start may miss a round: each looks until the other shows.
        var seen = Host.Until(dan, "[" + S.Open + ": Cilla · " + S.Online + "]", 30);
        var met = Host.Until(cilla, "[" + S.Open + ": Dan · " + S.Online + "]", 30);
        dan.Send("click " + S.Open + ": Cilla", "wait 2", "click " + S.ChatPlaceholder, "type Hej Cilla!", "click " + S.ChatSend, "wait 2");
        dan.Finish();
        cilla.Send("click " + S.DockChat, "wait 1.5", "screen", "click Hej Cilla!", "wait 1.5", "screen");
        var c = Host.Screens(cilla.Finish());
        Assert.True(seen.Contains("[" + S.Open + ": Cilla · " + S.Online + "]"), seen);
        Assert.True(met.Contains("[" + S.Open + ": Dan · " + S.Online + "]"), met);
        Assert.Matches(@"\[Dan +\(1\) / Hej Cilla!\]", c[^2]);
        Assert.Contains("Hej Cilla!", c[^1]);
        Assert.Contains("\nDan\n", c[^1]);
    }

    // Thanks: the player whose knock below another answered is asked on the next start to thank them; the thanks is kept by the server.
    [Fact]
    public async Task APlayerHelpedBelowThanksTheHelper()
    {
        var data = await UnderworldTests.Knocked("Tacka", "Hjalp");
        using var game = Host.Start(data);
        var card = Host.Until(game, "Hjalp hjälpte dig i underjorden", 45);
        var thanked = Host.Screen(game, "click Ja", "wait 1");
        game.Finish();
        Assert.Contains("[Ja]", card);
        Assert.Contains("Tack skickat · Hjalp", thanked);
        Assert.Matches("\"ByName\":\"Hjalp\"[^}]*\"Thanked\":true", File.ReadAllText(StubServer.Server.StateFile("social.json")));
    }
}
