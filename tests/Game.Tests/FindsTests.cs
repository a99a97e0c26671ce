using System.Text.RegularExpressions;
using Xunit;

// Small finds, played through the host: a signed-in player walks to the find nearest the start and picks it.
public class FindsTests
{
    [Fact]
    public void WalkingOntoAFindPicksItAndTheServerKeepsItWithPoints()
    {
        var data = Directory.CreateTempSubdirectory("hh-finds-").FullName;
        var screens = Host.Screens(Host.Play(Host.SignUp("Finna", "finna@example.se").Concat(new[]
        {
            "wait 14", "click Stäng", "click Hoppa över", "key X 1.5", "wait 2", "screen",
            // The house find 65 m east of the start: tap it, go on through the block, tap it again.
            "tap 1318 660", "wait 5", "key W 6", "wait 7", "tap 1254 951", "wait 8", "screen",
        }).ToArray(), data));
        Assert.Contains("finds: Find house 65 m", screens[0]);
        Assert.DoesNotContain("Find house 6", screens[1]);
        var cid = Regex.Match(File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")), "\"hh_app_cid\":(\\d+)").Groups[1].Value;
        var state = File.ReadAllText(StubServer.Server.StateFile("progress.json"));
        Assert.Matches("\\{\"Cid\":" + cid + ",[^}]*\"Kind\":\"find\",\"Id\":\"sf9014_4818_9\"", state);
        Assert.Matches("\\{\"Cid\":" + cid + ",[^}]*\"N\":2,\"Kind\":\"pts\"", state);
    }
}
