/*
 * Each test sends scripted input lines to the game host, splits what it prints into the screens
 * produced by "screen", and checks their text against the shared strings in S. Sign-in state is
 * kept in a player-data folder. Passing the same folder to a later Play restarts the game with
 * what the earlier run kept, while a call without one gets a new folder. The TV test drives a
 * running host with Send while polling its printed text, and plays the phone's part through Phone.
 */
using System.Text.RegularExpressions;
using Xunit;

// Sign-in and the account's jobs, played through the host against the server stand-in.
public class AccountTests
{
    [Fact]
    public void EmailCodeSignInLeadsIntoTheWorldAndIsKeptForTheNextStart()
    {
        var data = Directory.CreateTempSubdirectory("hh-play-").FullName;
        // Single also checks that exactly one screen was printed, matching the one "screen" line
        // sent.
        var first = Host.Screens(Host.Play(Host.SignUp("Testa", "testa@example.se").Concat(new[] { "wait 10", "screen" }).ToArray(), data)).Single();
        Assert.Contains("\nTesta\n", first);
        Assert.Contains("Stockholm", first);
        Assert.Contains("world: 9 tiles", first);

        // This second run uses the same folder and sends no sign-in lines, so the name and the
        // missing guest button show that the account came back from the first run.
        var again = Host.Screens(Host.Play(new[] { "wait 8", "screen" }, data)).Single();
        Assert.Contains("\nTesta\n", again);
        Assert.DoesNotContain("[" + S.LoginGuest + "]", again);
    }

    [Fact]
    public void ForgotCodeSignsInAndADeletedAccountIsGoneForTheNextSignIn()
    {
        // Take(8) stops after Registrera and its "wait 3", before the code lines, so the account
        // exists but this run never signs in.
        Host.Play(Host.SignUp("Radera", "radera@example.se").Take(8).ToArray());
        string[] forgot = { "click " + S.LoginToForgot, "click " + S.LoginEmail, "type radera@example.se", "click " + S.LoginForgotButton, "wait 1" };
        // The forgot lines run twice: first to sign in by code, then after the deletion, where the
        // third screen shows the server's answer.
        var screens = Host.Screens(Host.Play(new[] { "wait 2" }.Concat(forgot).Concat(new[]
        {
            "click " + S.LoginCode, "type {code:radera@example.se}", "click " + S.LoginButton, "wait 3",
            "click " + S.More, "wait 0.5", "click " + S.Settings, "wait 0.5", "click " + S.AccountLogout, "wait 0.5",
            "click " + S.AccountDelete, "wait 0.5", "click " + S.AccountDeleteYes, "wait 1", "screen", "wait 4", "screen",
        }).Concat(forgot).Append("screen").ToArray()));
        Assert.Contains(string.Format(S.AccountLoggedIn, "Radera") + "\n" + S.AccountDeleted, screens[0]);
        Assert.Contains("[" + S.LoginGuest + "]", screens[1]);
        Assert.Contains(S.LoginNoAccount, screens[2]);
    }

    [Fact]
    public void TvShowsACodeAndIsSignedInOnceThePhoneConfirmsIt()
    {
        Phone("/api/register.php?email=tv@example.se&name=Tevan");
        using var tv = Host.Start(null, "-hhtv");
        tv.Send("wait 2", "click " + S.TvLinkButton, "wait 1", "screen");
        Match code = null;
        // This polls up to 300 times at 100 ms, about 30 s, for the code shown as two two-digit
        // groups on a line of their own. The groups are joined for the phone's URL, so 12-34 is
        // sent as c=1234.
        for (int i = 0; i < 300 && code?.Success != true; i++, Thread.Sleep(100)) code = Regex.Match(tv.Printed, @"\n(\d\d)-(\d\d)\n");
        Assert.Contains("TV:n loggas in som Tevan", Phone($"/heritage-hunter-game/tv.php?c={code.Groups[1]}{code.Groups[2]}&email=tv@example.se"));
        tv.Send("wait 5", "screen");
        // [^1] takes the last screen, the one printed after "wait 5".
        Assert.Contains("\nTevan\n", Host.Screens(tv.Finish())[^1]);
    }

    [Fact]
    public void FeedbackFromTheSettingsIsSentAndKeptByTheServer()
    {
        using var game = Host.Start(null);
        game.Send("wait 2", "click " + S.LoginGuest, "wait 6", "click Avbryt", "click Stäng", "wait 0.5", "click " + S.More, "wait 0.5", "click " + S.Settings, "wait 0.5",
            "click " + S.GiveFeedback, "wait 1", "type Bron vid Slussen saknas.", "click " + S.FeedbackSend);
        // The thanks is a toast of 3 s, which any later toast replaces: look often.
        string screen = "";
        // This makes up to 20 tries, each after 0.3 s of game time.
        for (int i = 0; i < 20 && !screen.Contains(S.FeedbackThanks); i++) screen = Host.Screen(game, "wait 0.3");
        var output = game.Finish();
        // The whole output is the failure message, so a failed run shows the game's screens and
        // log.
        Assert.True(screen.Contains(S.FeedbackThanks), output);
        var kept = Directory.GetFiles(Path.Combine(StubServer.Server.DataDir, "state", "feedback"), "*.log").Select(File.ReadAllText);
        Assert.Contains(kept, f => f.Contains("Feedback: Bron vid Slussen saknas."));
    }

    [Fact]
    public void ANewerBuildOnTheServerBringsTheUpdatePrompt()
    {
        var screen = Host.Screens(Host.Play("wait 3", "click " + S.LoginGuest, "wait 13", "screen")).Single();
        Assert.Contains("En ny version finns\nHeritage Hunter 1.1 finns att hämta.", screen);
    }

    // The phone's side: a call to the web site.
    static string Phone(string path)
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Get, Host.Url + path);
        req.Headers.Host = "www.telrorix.se";
        return http.Send(req).Content.ReadAsStringAsync().Result;
    }
}
