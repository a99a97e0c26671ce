/*
 * Signs in through SyderexAuth against the local test server named by the SYDEREX_SERVER variable.
 * The right password yields a user with the expected email, subscription "none" and a 32-digit
 * lowercase hex token. A wrong password yields no user and an error that IsNetworkError does not
 * count as a network failure.
 */
using QuaneTo.Core.Auth;
using Xunit;

namespace QuaneTo.Core.Tests;

public sealed class AuthTests
{
    [Fact]
    public async Task TheKnownAccountSignsInWithAToken_AndAWrongPasswordIsRefused()
    {
        Environment.SetEnvironmentVariable("SYDEREX_SERVER", StandIn.Url.Value);
        var (user, error) = await SyderexAuth.LoginAsync("demo@quaneto.example", "soittaa-2024");
        Assert.Null(error);
        Assert.Equal(("demo@quaneto.example", "none"), (user!.Email, user.Subscr));
        Assert.Matches("^[0-9a-f]{32}$", user.Token);
        var (refused, why) = await SyderexAuth.LoginAsync("demo@quaneto.example", "soittaa-2025");
        Assert.Null(refused);
        Assert.False(SyderexAuth.IsNetworkError(why), why);
    }
}
