using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// The crafts and tools that small finds unlock (logged in), played through the host: the ladder onto a roof, the lamp,
// the boat and submarine in the water east of Gamla stan with a wreck on the bottom, and the balloon.
public class CraftTests
{
    static readonly string[] Past = { "wait 16", "click Avbryt", "click Hoppa över", "click Stäng" };

    // A new account that has already picked this many small finds (kept on the server as the game sends them).
    static async Task<(string data, string cid, string token)> Finder(string name, string email, int finds)
    {
        var data = Directory.CreateTempSubdirectory("hh-craft-").FullName;
        Host.Play(Host.SignUp(name, email).Append("wait 3").ToArray(), data);
        var prefs = File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json"));
        string cid = Regex.Match(prefs, "\"hh_app_cid\":(\\d+)").Groups[1].Value, token = Regex.Match(prefs, "\"hh_app_token\":\"(\\w+)\"").Groups[1].Value;
        using var http = new HttpClient();
        for (int b = 0; b < finds / 25; b++)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/heritage-hunter-game/smallfinds.php") { Content = new FormUrlEncodedContent(new Dictionary<string, string>
                { ["UserId"] = cid, ["appToken"] = token, ["finds"] = string.Join(";", Enumerable.Range(0, 25).Select(i => $"old{b}_{i}|59.325|18.070")) }) };
            req.Headers.Host = "www.telrorix.se";
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        return (data, cid, token);
    }

    static float Y(string screen) => float.Parse(Regex.Match(screen, @"\(x [-\d.]+, y ([-\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
    static float X(string screen) => float.Parse(Regex.Match(screen, @"\(x ([-\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);

    // 25 finds give the ladder: walking up to Börshuset's wall shows its button, which climbs onto the roof and back down.
    [Fact]
    public async Task TheLadderClimbsARoofFromItsButton()
    {
        var (data, _, _) = await Finder("Stege", "stege@example.se", 25);
        var screens = Host.Screens(Host.Play(Past.Concat(new[] { "key W 6.8", "wait 7.5", "screen", "click " + S.Ladder, "wait 8.5", "screen", "click " + S.Ladder, "wait 10", "screen" }).ToArray(), data));
        Assert.Contains("[" + S.Ladder + "]", screens[0]);
        Assert.True(Y(screens[0]) < 0.5f, screens[0]);
        Assert.True(Y(screens[1]) > 10f, screens[1]);
        Assert.Contains("[" + S.Ladder + "]", screens[1]);
        Assert.True(Y(screens[2]) < 0.5f, screens[2]);
    }

    // 100 finds give the lamp: its unlock is kept, and its button (named for the era around, once lit) lights it and puts it out again.
    [Fact]
    public async Task TheLampUnlocksAndLightsFromItsButton()
    {
        var (data, cid, _) = await Finder("Lykta", "lykta@example.se", 100);
        using var game = Host.Start(data);
        var lamp = "\\[(" + S.KeroseneLamp + "|" + S.CarbideLamp + "|" + S.Flashlight + ")\\]";
        foreach (var step in new[] { Past.Append("wait 1").ToArray(), new[] { "click {0}", "wait 1" }, new[] { "click {0}", "wait 1" } })
            Host.Screen(game, step.Select(l => string.Format(l, Regex.Matches(game.Printed, lamp).LastOrDefault()?.Groups[1].Value)).ToArray());
        var screens = Host.Screens(game.Finish());
        Assert.Matches(lamp, screens[0]);
        Assert.DoesNotContain("lit: ", screens[0]);
        Assert.Contains("lit: LampLight", screens[1]);
        Assert.DoesNotContain("lit: ", screens[2]);
        Assert.Contains($"\"hh_unlock_lamp_{cid}\":1", File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")));
    }

    // 500 finds give the submarine. A tap on the big map takes the player along Börshuset into Saltsjön to a wreck's pin
    // (data/places.tsv): the boat in the water has "Dyk", diving shows the wreck on the bottom and finds it.
    [Fact]
    public async Task TheBoatDivesToAWreck()
    {
        var (data, cid, token) = await Finder("Ubåt", "ubat@example.se", 500);
        using var game = Host.Start(data);
        // The big map is 800 m across on 1/0.78 of that many pixels; the wreck lies 369 m east of Börshuset's wall.
        game.Send(Past.Concat(new[] { "key W 6.8", "wait 7.5", "click " + S.DockMap, "wait 1", "click MapImage", "wait 1", "tap 1433 540", "wait 0.1", "tap 1433 540" }).ToArray());
        var atSea = Host.Until(game, "[" + S.Dive + "]", 30);
        // Stopping on the wreck's pin opens its room, as any pin does (before or during the dive): the player closes it.
        var diving = atSea;
        for (int i = 0; i < 3 && !diving.Contains("[" + S.Surface + "]"); i++)
            diving = Host.Screen(game, diving.Contains("[RoomBack]") ? "click RoomBack" : "click " + S.Dive, "wait 0.5");
        game.Finish();
        Assert.True(X(atSea) > 270f, atSea);
        Assert.DoesNotContain("Vrak ", atSea);
        Assert.Contains("[" + S.Surface + "]", diving);
        Assert.Matches(@"finds: .*Vrak Fartygs-/båtlämning \d+ m", diving);
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Get, Host.Url + $"/heritage-hunter-game/mywrecks.php?UserId={cid}&appToken={token}");
        req.Headers.Host = "www.telrorix.se";
        Assert.Contains("Fartygs-/båtlämning", await (await http.SendAsync(req)).Content.ReadAsStringAsync());
    }

    // 750 finds give the balloon (the plane needs 1000): "Lyft" rises slowly on the wind, "Landa" brings it down again.
    [Fact]
    public async Task TheBalloonRisesAndLandsFromItsButton()
    {
        var (data, _, _) = await Finder("Ballong", "ballong@example.se", 750);
        var screens = Host.Screens(Host.Play(Past.Concat(new[] { "click " + S.TakeOff, "wait 2", "screen", "wait 6", "screen", "click " + S.Land, "wait 14", "screen" }).ToArray(), data));
        Assert.Contains(S.BalloonHint, screens[0]);
        Assert.Contains("[" + S.Land + "]", screens[1]);
        Assert.InRange(Y(screens[1]), 12f, 40f);
        Assert.Contains("[" + S.TakeOff + "]", screens[2]);
        Assert.True(Y(screens[2]) < 3f, screens[2]);
    }
}
