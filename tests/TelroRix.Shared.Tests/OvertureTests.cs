/*
 * Checks how OvertureTile turns decoded vector tile layers into OsmTileData buildings, ways and
 * nodes, and how it picks a release from a bucket listing. Each test writes a tile with MvtWriter,
 * decodes it through Read, and passes the layer dictionary with a tile address to the converter.
 * The expected positions come from WebMercator.TileToLatLon with the tile fraction of the tile
 * coordinate, so they follow whatever address is used.
 */
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Xunit;
using static TelroRix.Shared.Tests.MvtWriter;

namespace TelroRix.Shared.Tests;

public class OvertureTests
{
    /// <summary>
    /// This is the tile address shared by most tests. Every expected coordinate is derived from it.
    /// </summary>
    const int Z = 14, X = 9014, Y = 4818;
    /// <summary>
    /// The square spans 1024 to 3072 of a 4096 extent, so its first corner is the tile fraction
    /// (0.25, 0.25).
    /// </summary>
    static readonly int[] Square = [1024, 1024, 3072, 1024, 3072, 3072, 1024, 3072];

    /// <summary>
    /// Round-trips the writer's bytes through MvtReader, as a real tile would be read.
    /// </summary>
    static Dictionary<string, MvtLayer> Read(MvtWriter w) => MvtReader.Read(w.ToArray());

    [Fact]
    public void LatestReleaseIsTheGreatestDatedPrefix()
    {
        // Prefixes count both inside and outside CommonPrefixes. "latest" and the bare-year prefix
        // are ignored, even though the bare year sorts above every full release name, so only the
        // full dated form is compared.
        const string list = "<ListBucketResult><CommonPrefixes><Prefix>tiles/2025-01-22.0/</Prefix></CommonPrefixes>"
            + "<CommonPrefixes><Prefix>tiles/2026-10-21.1/</Prefix></CommonPrefixes><Prefix>tiles/latest/</Prefix>"
            + "<Prefix>tiles/2027/</Prefix><Prefix>tiles/2026-02-01.0/</Prefix></ListBucketResult>";
        Assert.Equal("2026-10-21.1", OvertureTile.LatestRelease(list));
        // When no prefix has the release form, FallbackRelease is returned.
        Assert.Equal(OvertureTile.FallbackRelease, OvertureTile.LatestRelease("<Prefix>tiles/latest/</Prefix>"));
        // an unterminated prefix ends the scan but keeps what was found before it
        Assert.Equal("2025-01-22.0", OvertureTile.LatestRelease("<Prefix>tiles/2025-01-22.0/</Prefix><Prefix>tiles/2029-01-01.0"));
    }

    [Fact]
    public void BuildingsAndPartsBecomeOsmBuildings()
    {
        var d = new OsmTileData();
        // Of the building layer, 12 (has_parts), 13 (underground), 15 (outside the tile) and the
        // LineString 16 are expected to vanish. The id-0 polygon crosses the west edge and is
        // kept.
        OvertureTile.AddBuildings(d, Read(new MvtWriter()
            .Layer("building",
                Polygon(11, Square, ("class", "house"), ("height", 7.0), ("num_floors", 2L), ("roof_shape", "gabled"),
                    ("facade_color", "#ff0000"), ("@name", "Villa")),
                Polygon(12, Square, ("has_parts", true)),
                Polygon(13, Square, ("is_underground", true)),
                Polygon(0, [-1024, 1024, 1024, 1024, 1024, 3072, -1024, 3072]), // crosses the west edge
                Polygon(15, [5000, 5000, 6000, 5000, 6000, 6000, 5000, 6000]),  // outside the tile
                Line(16, Square, ("class", "house")))
            .Layer("building_part", Polygon(21, Square, ("min_height", 3.0), ("height", 12.0), ("roof_shape", "dome")))), Z, X, Y);

        Assert.Equal(new[] { 11L, 595110027L, 21L }, d.Buildings.Select(b => b.Id)); // id 0 is derived from the first point
        var house = d.Buildings[0];
        Assert.False(house.IsPart);
        // class becomes building, num_floors becomes building:levels, roof_shape becomes
        // roof:shape, facade_color becomes building:colour and @name becomes name. The double 7.0
        // is written as "7".
        Assert.Equal(new Dictionary<string, string> { ["building"] = "house", ["height"] = "7", ["building:levels"] = "2",
            ["roof:shape"] = "gabled", ["building:colour"] = "#ff0000", ["name"] = "Villa" }, house.Tags);
        // The first corner (1024, 1024) maps to the tile fraction (0.25, 0.25).
        var nw = WebMercator.TileToLatLon(Z, X, Y, 0.25, 0.25);
        Assert.Equal(nw, house.Rings[0][0]);

        // Without a class tag the building defaults to "yes". Clipping at the west edge still
        // leaves four points, and the westmost of them equals the tile's own corner longitude to
        // nine decimals.
        var clipped = d.Buildings[1];
        Assert.Equal("yes", clipped.Get("building"));
        Assert.Equal(4, clipped.Rings[0].Count);
        Assert.Equal(WebMercator.TileToLatLon(Z, X, Y).lon, clipped.Rings[0].Min(p => p.lon), 9);

        // A building_part feature becomes a part with building:part=yes and no building tag.
        // min_height and height are kept as text.
        var part = d.Buildings[2];
        Assert.True(part.IsPart);
        Assert.Null(part.Get("building"));
        Assert.Equal(("yes", "3", "12", "dome"), (part.Get("building:part"), part.Get("min_height"), part.Get("height"), part.Get("roof:shape")));
    }

    [Fact]
    public void RoadSegmentsBecomeWaysWithDominantRules()
    {
        var d = new OsmTileData();
        // Segment 31 crosses its gravel rule only over 0–0.2 and has level 1 over 0.1–0.9. Its
        // width is a bare number. Segment 32 has a plain-string flag, a surface that applies only
        // when heading forward, and unparsable level rules. The rail segment and the road polygon
        // are dropped.
        OvertureTile.AddStreets(d, Read(new MvtWriter().Layer("segment",
            Line(31, [0, 2048, 2048, 2048, 2048, 4000], ("subtype", "road"), ("class", "residential"), ("subclass", "sidewalk"),
                ("road_flags", "[{\"values\":[\"is_bridge\"]}]"),
                ("road_surface", "[{\"value\":\"paved\"},{\"value\":\"gravel\",\"between\":[0,0.2]}]"),
                ("level_rules", "[{\"value\":1,\"between\":[0.1,0.9]}]"), ("width_rules", "7")),
            Line(32, [100, 100, 4096, 100], ("subtype", "road"), ("class", "unknown"), ("road_flags", "is_tunnel"),
                ("road_surface", "[{\"value\":\"asphalt\",\"when\":{\"heading\":\"forward\"}},{\"value\":\"unknown\"}]"),
                ("level_rules", "[broken")),
            Line(33, [0, 0, 10, 10], ("subtype", "rail"), ("class", "standard_gauge")),
            Polygon(34, Square, ("subtype", "road"), ("class", "residential")))), Z, X, Y);

        Assert.Equal(2, d.Ways.Count);
        var a = d.Ways[0];
        // The sidewalk subclass becomes footway, the bridge flag becomes bridge=yes, and the
        // surface and layer come from the rules that cover most of the length.
        Assert.Equal(new Dictionary<string, string> { ["highway"] = "residential", ["footway"] = "sidewalk", ["surface"] = "paved",
            ["bridge"] = "yes", ["layer"] = "1", ["width"] = "7" }, a.Tags);
        Assert.Equal(3, a.Points.Count);
        Assert.Equal(WebMercator.TileToLatLon(Z, X, Y, 0.5, 0.5), a.Points[1]);
        // The segment starts at x = 0, on the tile edge, and ends at (2048, 4000) inside the tile,
        // so only its start is open.
        Assert.Equal((true, false), (a.OpenStart, a.OpenEnd));

        var b = d.Ways[1];
        Assert.Equal(new Dictionary<string, string> { ["highway"] = "unclassified", ["tunnel"] = "yes" }, b.Tags);
        // The class "unknown" becomes unclassified. The conditional and "unknown" surfaces give no
        // surface tag, the broken level JSON gives no layer tag, and ending at x = 4096 opens the
        // end.
        Assert.Equal((false, true), (b.OpenStart, b.OpenEnd));
    }

    [Fact]
    public void BarriersBecomeWaysAndPolygonsClose()
    {
        var d = new OsmTileData();
        // This uses a different zoom and tile. Gates and non-barrier subtypes are expected to be
        // dropped.
        OvertureTile.AddBarriers(d, Read(new MvtWriter().Layer("infrastructure",
            Polygon(41, [100, 100, 200, 100, 200, 200], ("subtype", "barrier"), ("class", "fence"), ("height", "1.5")),
            Line(42, [0, 0, 50, 50], ("subtype", "barrier"), ("class", "hedge")),
            Line(43, [0, 0, 50, 50], ("subtype", "barrier"), ("class", "gate")),
            Line(44, [0, 0, 50, 50], ("subtype", "bridge"), ("class", "fence")))), 13, 4507, 2409);

        // Hedge 42 is kept and gate 43 is not.
        Assert.Equal(new[] { 41L, 42L }, d.Ways.Select(w => w.Id));
        var fence = d.Ways[0];
        Assert.Equal(("fence", "1.5"), (fence.Get("barrier"), fence.Get("height")));
        // The three-point polygon gains its first point again at the end, giving four points and
        // Closed true.
        Assert.Equal(4, fence.Points.Count);
        Assert.True(fence.Closed);
        // (100, 100) is the tile fraction 100/4096 on both axes.
        Assert.Equal(WebMercator.TileToLatLon(13, 4507, 2409, 100 / 4096.0, 100 / 4096.0), fence.Points[0]);
        Assert.Equal(2, d.Ways[1].Points.Count);
    }

    [Fact]
    public void AddressAndShopPointsBecomeNodes()
    {
        // Housenumber 2 has no number, the bus poi is not a shop, and cafe 5 has no name, so only
        // two nodes are expected.
        var nodes = OvertureTile.NodesFromOpenMapTiles(Read(new MvtWriter()
            .Layer("housenumber", Point(1, 2048, 1024, ("housenumber", "12B")), Point(2, 10, 10))
            .Layer("poi", Point(3, 1024, 2048, ("class", "cafe"), ("name", "Kaffe")),
                Point(4, 10, 10, ("class", "bus"), ("name", "Hållplats")), Point(5, 10, 10, ("class", "cafe")))), Z, X, Y);

        Assert.Equal(2, nodes.Count);
        Assert.Equal(new Dictionary<string, string> { ["addr:housenumber"] = "12B" }, nodes[0].Tags);
        // The point (2048, 1024) is the tile fraction 0.5 across and 0.25 down.
        Assert.Equal(WebMercator.TileToLatLon(Z, X, Y, 0.5, 0.25), (nodes[0].Lat, nodes[0].Lon));
        Assert.Equal(new Dictionary<string, string> { ["shop"] = "cafe", ["name"] = "Kaffe" }, nodes[1].Tags);
    }
}
