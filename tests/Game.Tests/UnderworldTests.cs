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
        game.Send("wait 16", "click Avbryt", "click Hoppa över", "click Stäng", "key S 1.5", "wait 2", "click Visa mer", "click Inställningar", "wait 1", "click Test", "wait 1",
            "click Testläge: AV", "click Stäng", "key Escape", "wait 5", "screen");
        // The well is tapped where the screen shows it.
        Match well = null;
        for (int i = 0; i < 900 && (well == null || !well.Success); i++, Thread.Sleep(100)) well = Regex.Match(game.Printed, @"Portal well \d+ m at (\d+),(\d+)");
        // A toast (a new discovery at the start) or the room of the pin the player stands on may lie over the well
        // and take the tap: then leave the room, or tap again once the toast is gone.
        string atWell = "";
        for (int tries = 0; tries < 3 && !atWell.Contains("[" + S.WellDown + "]"); tries++)
        {
            int before = Host.Screens(game.Printed).Count;
            if (atWell.Contains("[RoomBack]")) game.Send("click RoomBack", "wait 1");
            game.Send("wait " + (tries == 0 ? 0 : 4), $"tap {well.Groups[1].Value} {well.Groups[2].Value}", "wait 3", "screen");
            for (int i = 0; i < 600 && Host.Screens(game.Printed).Count == before; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            atWell = Host.Screens(game.Printed).Last();
            var moved = Regex.Match(atWell, @"Portal well \d+ m at (\d+),(\d+)");
            if (moved.Success) well = moved;
        }
        game.Send("click " + S.WellDown, "wait 4", "screen");
        var screens = Host.Screens(game.Finish());
        Assert.Contains("finds: Portal well 8 m", screens[0]);
        Assert.Matches("\\[(" + S.KeroseneLamp + "|" + S.CarbideLamp + "|" + S.Flashlight + ")\\]", screens[0]);
        Assert.True(atWell.Contains("[" + S.WellDown + "]"), atWell);
        Assert.Contains("[" + S.WellOffer + "]", atWell);
        Assert.Contains("[" + S.WellUp + "]", screens[^1]);
    }
}
