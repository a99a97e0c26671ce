using System.Text.RegularExpressions;
using Xunit;

// The underworld, played through the host: an admin (marked by the test's own call) turns on test mode,
// which unlocks the tools and puts a well beside the player; tapping the well and "Gå ner" leads below.
public class UnderworldTests
{
    [Fact]
    public async Task TestModeUnlocksTheToolsAndTheWellLeadsDown()
    {
        var data = Directory.CreateTempSubdirectory("hh-under-").FullName;
        Host.Play(Host.SignUp("Brunn", "brunn@example.se").Append("wait 3").ToArray(), data);
        var cid = Regex.Match(File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")), "\"hh_app_cid\":(\\d+)").Groups[1].Value;
        using (var http = new HttpClient())
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Host.Url + "/stub/admin") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["cid"] = cid }) };
            req.Headers.Host = "stub";
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        using var game = Host.Start(data);
        game.Send("wait 16", "click Avbryt", "click Hoppa över", "click Stäng", "click Visa mer", "click Inställningar", "wait 1", "click Test", "wait 1",
            "click Testläge: AV", "click Stäng", "key Escape", "wait 5", "screen");
        // The well is tapped where the screen shows it.
        Match well = null;
        for (int i = 0; i < 900 && (well == null || !well.Success); i++, Thread.Sleep(100)) well = Regex.Match(game.Printed, @"Portal well \d+ m at (\d+),(\d+)");
        game.Send($"tap {well.Groups[1].Value} {well.Groups[2].Value}", "wait 3", "screen", "click " + S.WellDown, "wait 4", "screen");
        var screens = Host.Screens(game.Finish());
        Assert.Contains("finds: Portal well 8 m", screens[0]);
        Assert.Matches("\\[(" + S.KeroseneLamp + "|" + S.CarbideLamp + "|" + S.Flashlight + ")\\]", screens[0]);
        Assert.True(screens[1].Contains("[" + S.WellDown + "]"), screens[1]);
        Assert.Contains("[" + S.WellOffer + "]", screens[1]);
        Assert.Contains("[" + S.WellUp + "]", screens[2]);
    }
}
