/*
 * Drives the game through the host as a guest and checks what its text screens report: the
 * player's town and position, the tiles built around them, walking with W, and travel to a
 * searched place. Each test plays a fixed script of inputs and reads back the screens it asked
 * for. Place and WorldBuilt parse one line of a screen and fail with the whole screen as the
 * message when that line is absent.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

// The world's jobs, played through the host against the server stand-in: start as guest, walk, travel.
public class WorldTests
{
    /// <summary>
    /// Every test starts this way: pick guest login, then wait long enough for the world to load
    /// before any screen is taken.
    /// </summary>
    static readonly string[] GuestStart = { "wait 2", "click " + S.LoginGuest, "wait 12" };

    static (string town, double x, double z) Place(string screen)
    {
        // Takes the town name and the x and z of the position; y is matched but dropped, so the
        // walk below is measured on the ground plane only.
        var m = Regex.Match(screen, @"place: (.+?) [\d.]+,[\d.]+ \(x (-?[\d.]+), y -?[\d.]+, z (-?[\d.]+)\)");
        Assert.True(m.Success, screen);
        // Invariant culture makes the dotted decimals parse the same under any machine locale.
        return (m.Groups[1].Value, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    // Every tile around the player built with ground, and roads, water and buildings among them.
    static void WorldBuilt(string screen)
    {
        var w = Regex.Match(screen, @"world: (\d+) tiles \(ground (\d+), roads (\d+), water (\d+), buildings (\d+)\)");
        Assert.True(w.Success, screen);
        Assert.Equal("9", w.Groups[1].Value);
        Assert.Equal("9", w.Groups[2].Value);
        // Groups 3 to 5 are roads, water and buildings, and each must be nonzero.
        for (int g = 3; g <= 5; g++) Assert.NotEqual("0", w.Groups[g].Value);
    }

    [Fact]
    public void GuestStartLoadsTheWorldAroundTheStart()
    {
        var screen = Host.Screens(Host.Play(GuestStart.Append("screen").ToArray())).Single();
        Assert.Contains("\nStockholm\n", screen);
        Assert.Contains("[" + S.Travel + "]", screen);
        Assert.Equal("Stockholm – Gamla stan", Place(screen).town);
        WorldBuilt(screen);
        var pin = Regex.Match(screen, @"pins: .+? (\d+) m");
        // The first pin listed must lie less than 50 m from the guest's start.
        Assert.True(pin.Success && int.Parse(pin.Groups[1].Value) < 50, screen);
    }

    [Fact]
    public void HoldingWWalksThePlayer()
    {
        var screens = Host.Screens(Host.Play(GuestStart.Concat(new[] { "screen", "key W 2", "wait 3", "screen" }).ToArray()));
        var (_, x0, z0) = Place(screens[0]);
        var (_, x1, z1) = Place(screens[1]);
        // Straight-line distance on the x–z plane; holding W for 2 s must land it between 3 and
        // 30.
        double moved = Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
        Assert.InRange(moved, 3, 30);
    }

    [Fact]
    public void TravelMapSearchesAPlaceAndTravelLoadsItsWorld()
    {
        var screens = Host.Screens(Host.Play(GuestStart.Concat(new[]
        {
            "click " + S.Travel, "wait 3", "click Sök ort", "type Norrtälje", "click Sök", "wait 3", "screen",
            "click Norrtälje", "wait 1", "click Res dit", "wait 12", "screen",
        }).ToArray()));
        Assert.Contains("[Norrtälje, Stockholms län, Sverige]", screens[0]);
        Assert.Equal("Norrtälje", Place(screens[1]).town);
        Assert.Contains("\nNorrtälje\n", screens[1]);
        WorldBuilt(screens[1]);
    }
}
