using System.Text.RegularExpressions;
using Xunit;

// Live traffic around the player in a normal start: ships, public transport and aircraft from the feeds.
public class TrafficTests
{
    [Fact]
    public void ShipsTransitAndAircraftAppearAroundThePlayer()
    {
        var s = Host.Screens(Host.Play("wait 2", "click " + S.LoginGuest, "wait 10", "screen", "wait 28", "screen"));
        Assert.Contains("traffic: ships 0, transit 0, aircraft 0", s[0]);
        var t = Regex.Match(s[1], @"traffic: ships (\d+), transit (\d+), aircraft (\d+)");
        Assert.True(t.Success, s[1]);
        for (int g = 1; g <= 3; g++) Assert.NotEqual("0", t.Groups[g].Value);
    }
}
