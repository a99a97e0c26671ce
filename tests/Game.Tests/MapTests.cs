using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// The map jobs, played through the host: the minimap and the big map, its zoom and radar, road works, the ferry, travelling home.
public class MapTests
{
    static readonly string[] GuestStart = { "wait 2", "click " + S.LoginGuest, "wait 12" };

    static (string town, double lat, double lon, double x, double z) Place(string screen)
    {
        var m = Regex.Match(screen, @"place: (.+?) ([\d.]+),([\d.]+) \(x (-?[\d.]+), y -?[\d.]+, z (-?[\d.]+)\)");
        Assert.True(m.Success, screen);
        double D(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return (m.Groups[1].Value, D(2), D(3), D(4), D(5));
    }

    [Fact]
    public void BigMapTapWalksThereAndAHistoricLayerCoversTheGround()
    {
        var data = Directory.CreateTempSubdirectory("hh-play-").FullName;
        // The big map fills 90 % of the 1920×1080 screen's height round its centre, the player in the middle: a tap right of it is east.
        var screens = Host.Screens(Host.Play(GuestStart.Concat(new[]
        {
            "click " + S.DockMap, "wait 1", "click MapImage", "wait 0.5", "tap 1160 540", "wait 4", "click History", "click 1960", "wait 8", "screen",
        }).ToArray(), data));
        var p = Place(screens[0]);
        Assert.InRange(p.x, 10, 60);
        Assert.InRange(Math.Abs(p.z), 0, 3);
        Assert.Contains(S.MapTapHint, screens[0]);
        Assert.Contains("\n1960\n", screens[0]);
        Assert.Matches(@"world: 9 tiles \(ground 9, roads 0,", screens[0]);
        // The walk lit the fog of war: the explored cells are kept, 8 bytes each.
        var prefs = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "persistent", "playerprefs.json")));
        Assert.True(Convert.FromBase64String((string)prefs["s"]["hh_fog_0"]).Length >= 8 * 4);
    }

    [Fact]
    public void WalkingUpToRoadWorksShowsThem()
    {
        // Road works (data/feeds/roadworks.tsv) lie 33 m north of the start.
        using var p = Host.Start(null, "-hhstartll", "59.3235,18.0752");
        p.Send("wait 5", "click " + S.LoginGuest, "wait 8", "key W 4", "wait 3.5", "screen");
        Assert.Contains("[Vägarbete: Ny kaj vid Skeppsbron]", Host.Screens(p.Finish()).Single());
    }

    [Fact]
    public void TravelHomeGoesToTheAccountsHomeWithoutADeviceLocation()
    {
        // The account's home (data/homes.tsv) is Norrtälje; the game starts in Stockholm, near its station.
        using var p = Host.Start(null, "-hhstart", "stockholm");
        p.Send(Host.SignUp("Hemma", "hem@example.se"));
        p.Send("wait 12", "click " + S.Travel, "wait 3", "click " + S.TravelHome, "wait 14", "screen");
        var screen = Host.Screens(p.Finish()).Single();
        var (town, lat, lon, _, _) = Place(screen);
        Assert.Equal(S.HomeName, town);
        Assert.Equal(59.758, lat, 0.002);
        Assert.Equal(18.7049, lon, 0.002);
    }

    [Fact]
    public void TheFerryAtSlussenCarriesThePlayerAcross()
    {
        // Slussfärjan (its line in data/world/stockholm.geojson, its timetable in data/feeds/ferries.tsv) leaves every half minute from a pier 20 m from this start.
        using var p = Host.Start(null, "-hhstartll", "59.3216,18.0725");
        string to = string.Format(S.FerryTake, "Södermalmstorg");
        p.Send("wait 2", "click " + S.LoginGuest, "wait 12", "click Avbryt", "click Hoppa över", "click Stäng", "click CloseX", "wait 1.5", "screen", "click " + to, "wait 42", "screen");
        var screens = Host.Screens(p.Finish());
        Assert.Contains("[" + to + "]", screens[0]);
        // Ashore at the Södermalm pier, 80 m south, where the ferry back is offered.
        Assert.Equal(59.3207, Place(screens[1]).lat, 0.0002);
        Assert.Contains("[" + string.Format(S.FerryTake, "Slussen") + "]", screens[1]);
    }

    [Fact]
    public void ZoomingTheBigMapChangesHowMuchGroundItShows()
    {
        var screens = Host.Screens(Host.Play(GuestStart.Concat(new[]
        {
            "click " + S.DockMap, "wait 1", "click MapImage", "wait 1.5", "screen", "click -", "wait 0.3", "click -", "wait 0.3", "click -", "wait 2", "screen", "click +", "wait 2", "screen",
        }).ToArray()));
        // The big map opens 800 m across; − widens it by 1.66 up to 3600 m, + narrows it by 0.6.
        Assert.Contains("map: big, 800 m across", screens[0]);
        Assert.Contains("map: big, 3600 m across", screens[1]);
        Assert.Contains("map: big, 2160 m across", screens[2]);
    }

    [Fact]
    public void TheRadarShowsTheNearestFigureAndATapWalksTowardIt()
    {
        var screens = Host.Screens(Host.Play(GuestStart.Concat(new[] { "click " + S.DockMap, "wait 1.5", "screen", "click Disc", "wait 8", "screen" }).ToArray()));
        // Birger jarl (a historic person, data/places.tsv) stands 384 m west of the start, inside the radar's 400 m.
        int Meters(string screen)
        {
            var m = Regex.Match(screen, Regex.Escape(S.KindPerson) + @" · (\d+) m");
            Assert.True(m.Success, screen);
            return int.Parse(m.Groups[1].Value);
        }
        int before = Meters(screens[0]);
        Assert.InRange(before, 370, 400);
        Assert.InRange(Meters(screens[1]), 300, before - 15);
        Assert.True(Place(screens[1]).x < -10, screens[1]);
    }
}
