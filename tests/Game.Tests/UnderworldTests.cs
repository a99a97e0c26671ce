using System.Text.RegularExpressions;
using Xunit;

// The underworld, played through the host: an admin (marked by the test's own call) turns on test mode,
// which unlocks the tools and puts a well beside the player; walking to the well and "Gå ner" lead below.
public class UnderworldTests
{
    /// <summary>
    /// Signs up an admin, starts with test mode on (off again when testOff: what it opened stays open) and walks to the well;
    /// returns the game at the well, the screens before and there, and the data folder.
    /// </summary>
    internal static async Task<(Host.Player Game, string Start, string AtWell, string Data)> AtWell(string name, bool testOff = false)
    {
        var data = Directory.CreateTempSubdirectory("hh-under-").FullName;
        Host.Play(Host.SignUp(name, name.ToLowerInvariant() + "@under.se").Append("wait 3").ToArray(), data);
        var cid = Regex.Match(File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")), "\"hh_app_cid\":(\\d+)").Groups[1].Value;
        using (var http = new HttpClient())
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/stub/admin") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["cid"] = cid }) };
            req.Headers.Host = "stub";
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        var game = Host.Start(data);
        game.Send("wait 16", "click Avbryt", "click Hoppa över", "click Stäng", "key S 2.5", "wait 2", "click Visa mer", "click Inställningar", "wait 1", "click Test", "wait 1",
            "click Testläge: AV");
        if (testOff) game.Send("wait 4", "click Testläge: PÅ");
        // Test mode puts the well 8 m north of the player (the way the player faces), the manhole 10 m east of the well.
        // The keys guide, open on the right, would take taps there.
        var start = Host.Screen(game, "click Stäng", "key Escape", "wait 5", "click CloseX");
        return (game, start, TapPortal(game, "well", Host.Screen(game, "key W 1.9", "wait 2.5")), data);
    }

    /// <summary>
    /// Unless the screen shows the player at a portal of that kind, taps it where the screen shows it (again once a toast
    /// or a room that took the tap is gone); returns the screen at the portal.
    /// </summary>
    internal static string TapPortal(Host.Player game, string kind, string at)
    {
        for (int tries = 0; tries < 3 && !(at.Contains("[" + S.WellDown + "]") && Regex.IsMatch(at, $@"Portal {kind} [0-3] m")); tries++)
        {
            if (at.Contains("[RoomBack]")) at = Host.Screen(game, "click RoomBack", "wait 1");
            var shown = Regex.Match(at, $@"Portal {kind} \d+ m at (\d+),(\d+)");
            at = Host.Screen(game, "wait " + (tries == 0 ? 0 : 3), $"tap {shown.Groups[1].Value} {shown.Groups[2].Value}", "wait 3");
        }
        return at;
    }

    [Fact]
    public async Task TestModeUnlocksTheToolsAndTheWellLeadsDown()
    {
        var (game, start, atWell, _) = await AtWell("Brunn");
        using var g = game;
        var below = Host.Screen(game, "click " + S.WellDown, "wait 4");
        game.Finish();
        Assert.Contains("finds: Portal well 8 m", start);
        Assert.Matches("\\[(" + S.KeroseneLamp + "|" + S.CarbideLamp + "|" + S.Flashlight + ")\\]", start);
        Assert.True(atWell.Contains("[" + S.WellDown + "]"), atWell);
        Assert.Contains("[" + S.WellOffer + "]", atWell);
        Assert.Contains("[" + S.WellUp + "]", below);
    }

    // The lantern below: a coin offered at the old well is kept by the server as lantern oil, and the next way down
    // (the manhole beside it) lights the lantern for the game's time plus that oil, which runs down from then on
    // (the stand-in serves no HH_Under* rules, so the lantern's end, minutes away, is not waited for).
    [Fact]
    public async Task AnOfferedCoinLengthensTheLanternBelow()
    {
        using var game = (await AtWell("Lykta", testOff: true)).Game;
        var offered = Host.Screen(game, "click " + S.WellOffer, "wait 1.5");
        var atHole = TapPortal(game, "manhole", offered);
        var below = Host.Screen(game, "click " + S.WellDown, "wait 3");
        var log = game.Finish();
        Assert.Contains(string.Format(S.WellOffered, 60), offered);
        Assert.Matches("Underjorden: descend \\S+ → 200", log);        // the way down is told to the server
        Assert.True(atHole.Contains("[" + S.WellDown + "]"), atHole);
        Assert.DoesNotContain("[" + S.WellOffer + "]", atHole);
        // The game's 180 s and the 60 s of oil, already running down when the toast shows.
        var left = int.Parse(Regex.Match(below, Regex.Escape(S.UnderEnter).Replace("\\{0}", "(\\d+)")).Groups[1].Value);
        Assert.InRange(left, 200, 239);
        Assert.Contains("[" + S.WellUp + "]", below);
    }

    /// <summary>
    /// Two players go down the well at once (test mode off again, co-op stays open); each walks to the midden below and
    /// digs there, which knocks upwards: the second knock, beside the first, answers it. Returns the first player's data folder.
    /// </summary>
    internal static async Task<string> Knocked(string first, string second)
    {
        var a = AtWell(first, testOff: true);
        var b = AtWell(second, testOff: true);
        using var one = (await a).Game;
        using var two = (await b).Game;
        string data = (await a).Data;
        // The midden lies 15 m south and west of where test mode placed the things, the well 8 m north of it:
        // walk there, and tap the midden's coin if it still shows.
        void Dig(Host.Player p, string first)
        {
            var left = Regex.Match(Host.Screen(p, first, "click " + S.WellDown, "wait 3", "key S 6", "key A 3.5", "wait 7"), @"Find under \d+ m at (\d+),(\d+)");
            if (left.Success) Host.Screen(p, $"tap {left.Groups[1].Value} {left.Groups[2].Value}", "wait 4");
        }
        // The second digs once the first one's knock is kept.
        var prefs = Path.Combine(data, "persistent", "playerprefs.json");
        var later = Task.Run(() =>
        {
            for (int i = 0; i < 400 && !File.ReadAllText(prefs).Contains("hh_myknocks"); i++) Thread.Sleep(100);
            Dig(two, "wait 0");
        });
        Dig(one, "wait 0");
        one.Finish();
        await later;
        two.Finish();
        foreach (var d in new[] { data, (await b).Data }) Assert.Contains("hh_myknocks", File.ReadAllText(Path.Combine(d, "persistent", "playerprefs.json")));
        return data;
    }

    // Knocks: one player's knock below is answered by another's beside it, and the first sees who answered on the next start.
    [Fact]
    public async Task AKnockBelowIsAnsweredByAnotherPlayer()
    {
        using var game = Host.Start(await Knocked("Knack", "Svar"));
        var seen = Host.Until(game, string.Format(S.KnockAnswered, "Svar"), 45);
        game.Finish();
        Assert.Contains(string.Format(S.KnockAnswered, "Svar"), seen);
    }
}
