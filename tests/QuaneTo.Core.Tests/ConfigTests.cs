/*
 * Checks ServerConfig.Parse, which turns JSON text into a config or null, and IsAllowed, the URL
 * test that Parse also applies to the rooms address.
 */
using Xunit;

namespace QuaneTo.Core.Tests;

public class ConfigTests
{
    [Fact]
    public void Parse_TakesAnAllowedRoomsUrl()
    {
        // Spaces and the trailing slash are trimmed from the rooms URL, and Source defaults to
        // "web"; the second call passes "cache" as the source, and leaves out version, which is
        // still accepted.
        var cfg = ServerConfig.Parse("""{"version":1,"rooms":" https://rooms.example:9501/ "}""")!;
        Assert.Equal(("https://rooms.example:9501", "web"), (cfg.RoomsUrl, cfg.Source));
        Assert.Equal("https://eu.appsite.example", ServerConfig.Parse("""{"rooms":"https://eu.appsite.example"}""", "cache")!.RoomsUrl);
    }

    /// <summary>
    /// Each case gives null: a version other than 1 (1.5 included), a rooms value that is not a
    /// string, no "rooms" key, a root that is not an object, text that is not JSON, or a host
    /// IsAllowed refuses.
    /// </summary>
    [Theory]
    [InlineData("""{"version":2,"rooms":"https://rooms.example"}""")]
    [InlineData("""{"version":1.5,"rooms":"https://rooms.example"}""")]
    [InlineData("""{"rooms":7}""")]
    [InlineData("""{"room":"https://rooms.example"}""")]
    [InlineData("""["https://rooms.example"]""")]
    [InlineData("not json")]
    [InlineData("""{"rooms":"https://evil.example"}""")]
    public void Parse_RejectsUnusableConfig(string json) => Assert.Null(ServerConfig.Parse(json));

    /// <summary>
    /// Accepted: https to these hosts in any letter case, with any port and at most a bare slash.
    /// Refused: plain http, other or lookalike hosts, a path, a query, a fragment, user info, or no
    /// scheme.
    /// </summary>
    [Theory]
    [InlineData("https://rooms.example", true)]
    [InlineData("https://ROOMS.example:9501/", true)]
    [InlineData("http://rooms.example", false)]
    [InlineData("https://evil.example", false)]
    [InlineData("https://rooms.example.evil.com", false)]
    [InlineData("https://evilrooms.example", false)]
    [InlineData("https://rooms.example/rooms", false)]
    [InlineData("https://rooms.example/?next=x", false)]
    [InlineData("https://rooms.example/#x", false)]
    [InlineData("https://me@rooms.example", false)]
    [InlineData("rooms.example", false)]
    public void IsAllowed_OnlyHttpsToVendorHostsWithoutPath(string url, bool ok) =>
        Assert.Equal(ok, ServerConfig.IsAllowed(url));
}
