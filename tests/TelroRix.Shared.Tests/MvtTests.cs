/*
 * Checks that MvtReader decodes tiles built with MvtWriter into layers keyed by name, with each
 * feature's id, geometry type, typed tag values and absolute coordinates. The static Tile is built
 * once and shared by the decoding test and the gzip test. The other tests build their own tiles to
 * cover polygon grouping by ring winding and the handling of malformed tags, geometry and protobuf
 * framing. The writer's static helpers are imported so that tile contents read as plain coordinate
 * lists.
 */
using System.IO.Compression;
using TelroRix.Shared.Mvt;
using Xunit;
using static TelroRix.Shared.Tests.MvtWriter;

namespace TelroRix.Shared.Tests;

public class MvtTests
{
    /// <summary>
    /// The roads line carries one tag of each value kind the writer encodes: string, double, int
    /// (sint), bool, long, ulong, float and a numeric-looking string. The polygon's hole is wound
    /// opposite to its outer ring. Water is an empty layer whose extent 512 shows that extent is
    /// read per layer.
    /// </summary>
    static readonly byte[] Tile = new MvtWriter()
        .Layer("roads", 4096,
            Line(7, [10, 20, 5, 30, 100, 100], ("name", "Storgatan"), ("width", 2.5), ("lanes", -3), ("oneway", true),
                ("level", 2L), ("maxspeed", 50UL), ("ratio", 0.5f), ("note", "1.5")),
            F(MvtGeomType.Polygon, 8, [[0, 0, 10, 0, 10, 10, 0, 10], [2, 2, 2, 8, 8, 8, 8, 2]]),
            F(MvtGeomType.Point, 9, [[1, 1], [4095, 4095]]))
        .Layer("water", 512)
        .ToArray();

    /// <summary>
    /// Turns a ring into (X, Y) tuples in order, so Assert.Equal can compare it with a literal
    /// array.
    /// </summary>
    static List<(int, int)> Pts(List<MvtPoint> ring) => ring.Select(p => (p.X, p.Y)).ToList();

    [Fact]
    public void ReadsLayersFeaturesTagsAndGeometry()
    {
        var layers = MvtReader.Read(Tile);
        // The order of the dictionary's keys is not relied on, so the keys are sorted before the
        // comparison.
        Assert.Equal(new[] { "roads", "water" }, layers.Keys.OrderBy(k => k));
        Assert.Equal(512u, layers["water"].Extent);
        var f = layers["roads"].Features;
        Assert.Equal(new[] { 7UL, 8UL, 9UL }, f.Select(x => x.Id));
        Assert.Equal(new[] { MvtGeomType.LineString, MvtGeomType.Polygon, MvtGeomType.Point }, f.Select(x => x.Type));

        // The writer stores deltas: (10,20) from the origin, then (-5,+10) to reach (5,30), then
        // (+95,+70) to reach (100,100). Only accumulation gives these absolute points.
        Assert.Equal(new[] { (10, 20), (5, 30), (100, 100) }, Pts(Assert.Single(f[0].Rings)));
        Assert.Equal("Storgatan", f[0].GetString("name"));
        Assert.Equal(-3L, (long)f[0].Tags["lanes"]); // sint (zigzag) value
        // GetDouble turns every numeric kind into a double, reads bool true as 1 and parses the
        // string "1.5", and it returns the supplied default 7 for an absent key.
        Assert.Equal(new[] { 2.5, -3, 1, 2, 50, 0.5, 1.5, 7 }, new[] { "width", "lanes", "oneway", "level", "maxspeed", "ratio", "note", "missing" }
            .Select(k => f[0].GetDouble(k, 7)));
        // An absent key yields null, not an empty string.
        Assert.Null(f[0].GetString("missing"));

        // the cursor carries over from the first ring's last point into the hole
        Assert.Equal(new[] { (2, 2), (2, 8), (8, 8), (8, 2) }, Pts(f[1].Rings[1]));
        // a point feature keeps all its MoveTo points in one list
        Assert.Equal(new[] { (1, 1), (4095, 4095) }, Pts(Assert.Single(f[2].Rings)));
    }

    [Fact]
    public void GzipIsDetectedByItsMagicBytes()
    {
        using var ms = new MemoryStream();
        // With leaveOpen true, ms outlives the GZipStream. Disposing the GZipStream at the end of
        // the using statement flushes the gzip trailer before ToArray reads the bytes.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(Tile);
        // Read gets no hint that the bytes are compressed, so it must recognise gzip from the
        // data.
        var layers = MvtReader.Read(ms.ToArray());
        Assert.Equal(new[] { (10, 20), (5, 30), (100, 100) }, Pts(layers["roads"].Features[0].Rings[0]));
    }

    [Fact]
    public void PolygonsGroupOuterRingsWithTheirHolesBySignedArea()
    {
        // With y pointing down, outer has area 100 and hole has area -36. Lead is wound like hole,
        // flat's three collinear points enclose nothing, and second is wound like outer.
        int[] lead = [50, 50, 50, 60, 60, 60], outer = [0, 0, 10, 0, 10, 10, 0, 10], hole = [2, 2, 2, 8, 8, 8, 8, 2],
            flat = [0, 0, 5, 5, 9, 9], second = [20, 20, 30, 20, 30, 30];
        // The LineString with outer's points shows that Polygons looks at the geometry type, not
        // at the shape.
        var layers = MvtReader.Read(new MvtWriter().Layer("b",
            F(MvtGeomType.Polygon, 1, [lead, outer, hole, flat, second]), Line(2, outer)).ToArray());
        var poly = layers["b"].Features[0];
        Assert.Equal(100, MvtFeature.SignedArea(poly.Rings[1]));
        Assert.Equal(-36, MvtFeature.SignedArea(poly.Rings[2]));
        // a leading hole-wound ring stands as its own polygon; the zero-area ring is dropped
        var groups = poly.Polygons();
        // The groups are [lead], [outer, hole] and [second], and flat is in none of them.
        Assert.Equal(new[] { 1, 2, 1 }, groups.Select(g => g.Count));
        Assert.Equal((50, 50), (groups[0][0][0].X, groups[0][0][0].Y));
        // The second ring of the middle group is the hole, so the hole sits with the outer ring
        // before it.
        Assert.Equal((2, 2), (groups[1][1][0].X, groups[1][1][0].Y));
        Assert.Equal((20, 20), (groups[2][0][0].X, groups[2][0][0].Y));
        Assert.Empty(layers["b"].Features[1].Polygons());
    }

    [Fact]
    public void BadTagsAndGeometryAreSkippedAndBrokenTilesThrow()
    {
        // A null name omits the name field. The layer name "x" is written twice with different
        // extents. The second feature uses raw tag indices so that they can point outside the
        // tables.
        var layers = MvtReader.Read(new MvtWriter()
            .Layer(null, Line(1, [0, 0, 1, 1]))
            .Layer("x", 256)
            .Layer("x", 1024,
                Line(1, [0, 0, 1, 1], ("k", "v")),
                new Feature { Id = 2, Type = MvtGeomType.LineString, RawTags = [0, 0, 3, 0, 0, 3, 0],
                    // LineTo before any MoveTo, then a MoveTo, then a LineTo cut off mid-pair
                    Geometry = [Cmd(2, 1), Zig(3), Zig(4), Cmd(1, 1), Zig(1), Zig(1), Cmd(2, 1), Zig(1)] })
            .ToArray());
        var x = Assert.Single(layers).Value; // the nameless layer is dropped, the repeated name keeps the last
        Assert.Equal(1024u, x.Extent);
        // Index 1 is the feature built from RawTags in the last "x" layer.
        var f = x.Features[1];
        // Of the pairs (0,0), (3,0) and (0,3) plus the unpaired trailing 0, only (0,0) falls
        // inside the one-entry key and value tables.
        Assert.Equal("v", Assert.Single(f.Tags).Value);
        // The orphan LineTo still moves the cursor to (3,4), so the MoveTo delta (1,1) lands at
        // (4,5). The cut-off LineTo adds no point.
        Assert.Equal(new[] { (4, 5) }, Pts(Assert.Single(f.Rings)));

        Assert.Throws<InvalidDataException>(() => MvtReader.Read([0x1A, 0x80]));       // truncated varint
        Assert.Throws<InvalidDataException>(() => MvtReader.Read([0x1A, 0x05, 0x00])); // length past the end
        Assert.Throws<InvalidDataException>(() => MvtReader.Read([0x0B, 0x00, 0x00])); // group wire type
    }
}
