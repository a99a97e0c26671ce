using Xunit;

// Sign-in and the account's jobs, played through the host against the server stand-in.
public class AccountTests
{
    [Fact]
    public void EmailCodeSignInLeadsIntoTheWorldAndIsKeptForTheNextStart()
    {
        var data = Directory.CreateTempSubdirectory("hh-play-").FullName;
        var first = Host.Screens(Host.Play(Host.SignUp("Testa", "testa@example.se").Concat(new[] { "wait 10", "screen" }).ToArray(), data)).Single();
        Assert.Contains("\nTesta\n", first);
        Assert.Contains("Stockholm", first);
        Assert.Contains("world: 9 tiles", first);

        var again = Host.Screens(Host.Play(new[] { "wait 8", "screen" }, data)).Single();
        Assert.Contains("\nTesta\n", again);
        Assert.DoesNotContain("[" + S.LoginGuest + "]", again);
    }
}
