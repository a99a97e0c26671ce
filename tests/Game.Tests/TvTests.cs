using Xunit;

// TV mode (-hhtv): the remote and the arrow keys move the focus, Enter or the remote's select presses it.
public class TvTests
{
    [Fact]
    public void ArrowsAndRemoteReachPlayAsGuestOnTheLoginCard()
    {
        // From the top (TV sign-in by phone): e-mail, code, sign in, then play as guest.
        using var p = Host.Start(null, "-hhtv");
        p.Send("wait 5", "key DownArrow", "wait 0.4", "key DownArrow", "wait 0.4", "key DownArrow", "wait 0.4",
            "send TvNav OnRemote down", "wait 0.4", "send TvNav OnRemote select", "wait 12", "screen");
        var screen = Host.Screens(p.Finish()).Single();
        Assert.DoesNotContain("[" + S.LoginGuest + "]", screen);
        Assert.Contains("place: Stockholm – Gamla stan", screen);
        Assert.Contains("Pilarna / styrkorset", screen);
    }
}
