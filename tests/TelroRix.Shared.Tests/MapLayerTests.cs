/*
 * Builds vector tiles in memory with MvtWriter, reads them back with MvtReader and runs the layer
 * extractors on them. AreaNames takes place labels, HiddenStreams takes tunnelled waterways, Water
 * answers point-in-lake queries and Travel takes station and ferry hubs. Every extractor gets the
 * same tile z/x/y and a LocalFrame anchored at that tile's north-west corner, so tile point (0, 0)
 * is local (0, 0). The last test covers the fixed destination list behind Travel.Find.
 */
using TelroRix.Shared.Game;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Xunit;
using static TelroRix.Shared.Tests.MvtWriter;

namespace TelroRix.Shared.Tests;

public class MapLayerTests
{
    /// <summary>
    /// The tile that holds the point used in the geo tests.
    /// </summary>
    const int Z = 14, X = 9014, Y = 4818;
    static readonly LocalFrame Frame = new(WebMercator.TileToLatLon(Z, X, Y).lat, WebMercator.TileToLatLon(Z, X, Y).lon);
    /// <summary>
    /// A 100-unit square ring in tile coordinates, used for polygon features in the tests below.
    /// </summary>
    static readonly int[] Sq = [0, 0, 100, 0, 100, 100, 0, 100];

    /// <summary>
    /// Encodes one layer and decodes it again, so each test goes through the real reader.
    /// </summary>
    static Dictionary<string, MvtLayer> Tile(string layer, params Feature[] f) => MvtReader.Read(new MvtWriter().Layer(layer, f).ToArray());
    /// <summary>
    /// Converts a tile point to local metres for an extent of 4096.
    /// </summary>
    static (double, double) Local(int px, int py) => Frame.TilePointToLocal(Z, X, Y, px, py, 4096);

    [Fact]
    public void AreaNamesRankPlaceLabels()
    {
        var names = AreaNames.FromTile(Tile("place",
            Point(1, 1000, 1000, ("class", "suburb"), ("name", "South"), ("name:sv", "Södermalm")),
            Point(2, 2000, 2000, ("class", "quarter"), ("name", "Kvarteret")),
            Point(3, 3000, 3000, ("class", "neighbourhood"), ("name", " Hornstull ")),
            Point(4, 100, 100, ("class", "city"), ("name", "Stockholm")),
            Point(5, 5000, 100, ("class", "village"), ("name", "Utanför")),
            Point(6, 100, 100, ("class", "hamlet"), ("name", " ")),
            Polygon(7, Sq, ("class", "suburb"), ("name", "Yta"))), Frame, Z, X, Y);
        // Ranks are suburb 3, quarter 2 and neighbourhood 1, name:sv is preferred over name, and
        // names are trimmed. The city, the blank hamlet, the village at x 5000 and the polygon are
        // all dropped.
        Assert.Equal(new[] { ("Södermalm", 3), ("Kvarteret", 2), ("Hornstull", 1) }, names.Select(a => (a.Name, a.Rank)));
        Assert.Equal(Local(1000, 1000), (names[0].East, names[0].North));
        Assert.Empty(AreaNames.FromTile(Tile("poi"), Frame, Z, X, Y));
    }

    [Fact]
    public void HiddenStreamsAreTunnelledWaterwaysWithStableIds()
    {
        var streams = HiddenStreams.FromTile(Tile("waterway",
            Line(1, [0, 0, 2048, 2048, 4096, 2048], ("class", "stream"), ("name", "Bäcken"), ("brunnel", "tunnel")),
            Line(2, [0, 0, 100, 100], ("class", "stream"), ("brunnel", "bridge")),
            Polygon(3, Sq, ("brunnel", "tunnel")),
            Line(4, [0, 0, 4096, 0], ("brunnel", "tunnel"))), Frame, Z, X, Y);
        Assert.Equal(2, streams.Count);
        var s = streams[0];
        Assert.Equal(("Bäcken", "stream", 3), (s.Name, s.Class, s.Points.Length));
        // The middle vertex must land on its local position within 1 mm.
        Assert.Equal(Local(2048, 2048), (s.Points[1].X, s.Points[1].Y), new PointComparer());
        // The expected id comes from the line's first and last points, (0, 0) and (4096, 2048), as
        // tile fractions converted to latitude and longitude.
        var (la1, lo1) = WebMercator.TileToLatLon(Z, X, Y);
        var (la2, lo2) = WebMercator.TileToLatLon(Z, X, Y, 1, 0.5);
        Assert.Equal(HiddenStreams.IdFor(la1, lo1, la2, lo2), s.Id);
        // Missing name and class tags come back as empty strings.
        Assert.Equal(("", ""), (streams[1].Name, streams[1].Class));
        // A null tile gives an empty result.
        Assert.Empty(HiddenStreams.FromTile(null, Frame, Z, X, Y));
    }

    [Fact]
    public void StreamIdsIgnoreDirectionAndTheFifthDecimal()
    {
        const string id = "stream:d794a4b6be84604a2be21b438a40eb69"; // md5 of "59.3000,18.0700|59.3100,18.0800"
        Assert.Equal(id, HiddenStreams.IdFor(59.3, 18.07, 59.31, 18.08));
        // Swapping the ends or changing the fifth decimal (59.30004) keeps the id, but a change in
        // the fourth decimal does not.
        Assert.Equal(id, HiddenStreams.IdFor(59.31, 18.08, 59.30004, 18.07));
        Assert.NotEqual(id, HiddenStreams.IdFor(59.3001, 18.07, 59.31, 18.08));
    }

    [Fact]
    public void WaterIsInsideALakeButNotOnItsIslandsPoolsOrTunnels()
    {
        // A lake with a square hole, a swimming pool, a tunnelled river polygon and a river drawn
        // as a line.
        var layers = Tile("water",
            F(MvtGeomType.Polygon, 1, [[500, 500, 3500, 500, 3500, 3500, 500, 3500], [1500, 1500, 1500, 2500, 2500, 2500, 2500, 1500]], ("class", "lake")),
            Polygon(2, [100, 100, 300, 100, 300, 300, 100, 300], ("class", "swimming_pool")),
            Polygon(3, [3700, 100, 3900, 100, 3900, 300, 3700, 300], ("class", "river"), ("brunnel", "tunnel")),
            Line(4, [3600, 3600, 4000, 4000], ("class", "river")));
        // Converts a tile fraction to latitude and longitude, optionally in the next tile to the
        // east, and asks Water about the original tile's layers.
        bool At(int px, int py, int x = X)
        {
            var (lat, lon) = WebMercator.TileToLatLon(Z, x, Y, px / 4096.0, py / 4096.0);
            return Water.At(layers, Z, X, Y, lat, lon);
        }
        Assert.True(At(1000, 1000));
        Assert.False(At(2000, 2000)); // island
        Assert.False(At(200, 200));   // pool
        Assert.False(At(3800, 200));  // tunnel
        Assert.False(At(3800, 3800)); // shore
        Assert.False(At(1000, 1000, X + 1)); // another tile
        // A tile with no water layer, or no tile at all, has no water.
        Assert.False(Water.At(Tile("poi"), Z, X, Y, 59.33, 18.07));
        Assert.False(Water.At(null, Z, X, Y, 59.33, 18.07));
    }

    [Fact]
    public void TravelHubsAreNamedStationsSubwaysAndFerries()
    {
        var hubs = Travel.HubsFromTile(Tile("poi",
            Point(1, 1000, 1000, ("class", "railway"), ("subclass", "station"), ("name", "Centralen")),
            Point(2, 1100, 1000, ("class", "railway"), ("subclass", "halt"), ("name", "Centralen")),
            Point(3, 1200, 1000, ("class", "railway"), ("subclass", "subway"), ("name", "T-Centralen")),
            Point(4, 1300, 1000, ("class", "ferry_terminal"), ("name", "Centralen")),
            Point(5, 1400, 1000, ("class", "ferry_terminal")),
            Point(6, 1500, 1000, ("class", "bus"), ("name", "Busshållplats")),
            Point(7, 5000, 1000, ("class", "railway"), ("subclass", "station"), ("name", "Borta")),
            Polygon(8, Sq, ("class", "railway"), ("subclass", "station"), ("name", "Yta"))), Frame, Z, X, Y);
        // The station, the subway and the ferry are kept even where two of them share a name. The
        // halt, the nameless ferry, the bus stop, the point at x 5000 and the polygon are dropped.
        Assert.Equal(new[] { ("Centralen", HubKind.Station), ("T-Centralen", HubKind.Subway), ("Centralen", HubKind.Ferry) },
            hubs.Select(h => (h.Name, h.Kind)));
        Assert.Equal(Local(1000, 1000), (hubs[0].East, hubs[0].North));
        Assert.Empty(Travel.HubsFromTile(Tile("place"), Frame, Z, X, Y));
    }

    [Fact]
    public void FindFallsBackToTheFirstDestination()
    {
        var visby = Travel.Find("visby");
        // The lower-case lookup still finds the Visby entry, with minimum level 1.
        Assert.Equal(("Visby", 57.64, 18.287, 1), (visby.Name, visby.Lat, visby.Lon, visby.MinLevel));
        // Unknown or null names return the first entry.
        Assert.Same(Travel.All[0], Travel.Find("atlantis"));
        Assert.Same(Travel.All[0], Travel.Find(null));
    }

    sealed class PointComparer : IEqualityComparer<(double, double)>
    {
        /// <summary>
        /// Points count as equal within 1 mm on each axis.
        /// </summary>
        public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 1e-3 && Math.Abs(a.Item2 - b.Item2) < 1e-3;
        /// <summary>
        /// A constant hash means the comparison rests on Equals alone.
        /// </summary>
        public int GetHashCode((double, double) p) => 0;
    }
}
