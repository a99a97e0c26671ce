/*
 * Checks that TileMeshBuilder turns decoded vector-tile layers into meshes: water, roads,
 * buildings with roofs, fences, boundary bands and signs. Layers are built in memory with Layers,
 * Layer, Feature, Square and Pts in tile units, with no encoding step. The OSM path first fills an
 * OsmTileData through OvertureTile.AddBuildings, AddStreets and AddBarriers, then calls
 * BuildOsmTile. Results are read through Points, Ys, Distance and Key, which treat Positions as
 * flat x, y, z triples with y as height. Earcut and ClipRingTo are also checked directly.
 */
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Xunit;
using static TelroRix.Shared.Mvt.MvtGeomType;

public class TileMeshBuilderTests
{
    // A zoom-14 tile in central Stockholm, seen from a frame at its middle.
    const int Z = 14, X = 9014, Y = 4815;
    static readonly LocalFrame Frame = FrameAt(Z, X, Y);

    [Fact]
    public void BuildMeshesWaterStreetsAndAnExtrudedHouseWithItsNumber()
    {
        // The water square is 400 units wide and the street a single straight segment. The two
        // building features share one outline, the second flagged hide_3d, and the house number
        // point sits just north of the house.
        var t = TileMeshBuilder.Build(Layers(
            Layer("water", Feature(Polygon, new object[] { "class", "lake" }, Square(2000, 2000, 400))),
            Layer("transportation", Feature(LineString, new object[] { "class", "minor" }, Pts(500, 1200, 1500, 1200))),
            Layer("building", Feature(Polygon, new object[] { "render_height", 7L }, Square(1000, 1000, 40)),
                Feature(Polygon, new object[] { "render_height", 7L, "hide_3d", true }, Square(1000, 1000, 40))), // its hidden copy
            Layer("housenumber", Feature(Point, new object[] { "housenumber", "12" }, Pts(1020, 995)))), Frame, Z, X, Y);

        Assert.Equal((Z, X, Y), (t.Z, t.X, t.Y));
        // A zoom-14 tile here spans about 1250 m each way, so the bounds must cover the whole
        // tile, not just the features.
        Assert.InRange(t.MaxEast - t.MinEast, 1240, 1260);
        Assert.InRange(t.MaxNorth - t.MinNorth, 1240, 1260);
        // Triangles is a flat index list, so a count of 6 is two triangles over the square's four
        // corners.
        Assert.Equal((4, 6), (t.Water.VertexCount, t.Water.Triangles.Count));
        Assert.Equal((4, 6), (t.Roads.VertexCount, t.Roads.Triangles.Count));
        // Vertices 0 and 1 are the two sides of the road at its start, so their distance is the
        // road width.
        Assert.Equal(7, Distance(t.Roads, 0, 1), 3); // a minor street is 7 m wide
        // The hide_3d copy adds no second building.
        Assert.Equal(1, t.BuildingCount);
        Assert.Equal(1, t.KindCounts[(int)BuildingKind.House]);
        // A small house gets a gabled roof: ridge at the render height, eaves where the default pitch ends.
        Assert.Equal(7, Ys(t.Roofs).Max(), 4);
        Assert.Equal(2.8, Ys(t.Roofs).Min(), 4);
        // Walls start at ground height 0.
        Assert.Equal(0, Ys(t.Walls).Min(), 4);
        Assert.Single(t.AddressNodes);
        var sign = Assert.Single(t.Signs);
        Assert.Equal((SignKind.Number, "12"), (sign.Kind, sign.Text));
        Assert.Equal(0, sign.Yaw, 3); // on the north wall, facing north
    }

    [Fact]
    public void BuildOsmTileMeshesRoofStreetFenceAndRegisterAndGoesOnPastABrokenHouse()
    {
        var data = new OsmTileData();
        OvertureTile.AddBuildings(data, Layers(Layer("building",
            Feature(Polygon, new object[] { "roof_shape", "pyramidal", "height", 10.0 }, Square(2000, 2000, 40)))), Z, X, Y);
        OvertureTile.AddStreets(data, Layers(Layer("segment",
            Feature(LineString, new object[] { "subtype", "road", "class", "residential" }, Pts(100, 3000, 900, 3000)))), Z, X, Y);
        // Barriers come from the zoom-13 tile, of which this tile is the south-west quarter.
        OvertureTile.AddBarriers(data, Layers(Layer("infrastructure",
            Feature(LineString, new object[] { "subtype", "barrier", "class", "fence" }, Pts(100, 2500, 300, 2500)))), Z - 1, X >> 1, Y >> 1);
        // The tile-relative fractions 2020/4096 put the register entry exactly at the house's
        // centre, which is what lets it match.
        var (lat, lon) = WebMercator.TileToLatLon(Z, X, Y, 2020 / 4096.0, 2020 / 4096.0);
        data.Bbr.Add(new BbrBuilding { Name = "GAMLA SKOLAN", Uri = "raa/bbrb/1", Lat = lat, Lon = lon, BuiltFrom = 1890 });
        // A building with no outline is inserted first, so the build must report one error and
        // still produce the rest of the tile.
        data.Buildings.Insert(0, new OsmBuilding { Id = 7 }); // no outline at all
        // OsmErrors is a static counter shared by every build, so the test compares against its
        // value before the call instead of a fixed number.
        int errors = TileMeshBuilder.OsmErrors;

        var t = TileMeshBuilder.BuildOsmTile(data, Frame, Z, X, Y, null, 4096);

        Assert.Equal(errors + 1, TileMeshBuilder.OsmErrors);
        Assert.NotNull(TileMeshBuilder.LastOsmError);
        Assert.Equal((1, 1), (t.OsmBuildings, t.RegisterMatches));
        // The pyramid's four faces, each halved by the cuts through its apex, meet at 10 m over the middle.
        Assert.Equal(8 * 3, t.Roofs.Sum(m => m.Triangles.Count));
        var middle = Frame.ToLocal(lat, lon);
        // Every vertex at the full 10 m height must be the apex, lying within 1 cm of the house's
        // centre in the horizontal x and z.
        var apex = Points(t.Roofs).Where(p => p.y > 9.999).ToList();
        Assert.NotEmpty(apex);
        Assert.All(apex, p => Assert.True(Math.Abs(p.x - middle.x) < 0.01 && Math.Abs(p.z - middle.z) < 0.01));
        Assert.True(t.HasOsmStreets);
        Assert.Equal((4, 6), (t.Roads.VertexCount, t.Roads.Triangles.Count));
        Assert.Equal(1, t.Barriers);
        // Three quads of four vertices and two triangles each make 12 vertices and 18 indices.
        Assert.Equal((12, 18), (t.FenceWood.VertexCount, t.FenceWood.Triangles.Count)); // two sides and a top
        // A wooden fence stands 1.2 m high.
        Assert.Equal(1.2f, Ys(new[] { t.FenceWood }).Max(), 4);
        var sign = Assert.Single(t.Signs);
        // The register name comes out in title case, and the year BuiltFrom is shown as the sign's
        // sub-text.
        Assert.Equal((SignKind.Heritage, "Gamla Skolan", "1890", "raa/bbrb/1"), (sign.Kind, sign.Text, sign.Sub, sign.RegisterUri));
    }

    // Planes: how many flat faces the roof is made of (0: not counted).
    [Theory]
    [InlineData("flat", 1)] [InlineData("skillion", 1)] [InlineData("gabled", 2)] [InlineData("gambrel", 4)] [InlineData("round", 0)]
    [InlineData("hipped", 4)] [InlineData("mansard", 8)] [InlineData("pyramidal", 4)] [InlineData("cone", 0)] [InlineData("dome", 0)] [InlineData("onion", 0)]
    public void EveryRoofShapeReachesTheTaggedHeightInItsPlanesAndClosesOnItsWalls(string shape, int planes)
    {
        var data = new OsmTileData();
        // An L-shaped house with a courtyard, so the roof's cuts cross walls of every direction.
        OvertureTile.AddBuildings(data, Layers(Layer("building", Feature(Polygon, new object[] { "roof_shape", shape, "height", 10.0 },
            Pts(2000, 2000, 2060, 2000, 2060, 2030, 2030, 2030, 2030, 2070, 2000, 2070), Pts(2005, 2005, 2005, 2015, 2015, 2015, 2015, 2005)))), Z, X, Y);

        var t = TileMeshBuilder.BuildOsmTile(data, Frame, Z, X, Y, null, 4096);

        Assert.Equal(10, Ys(t.Roofs).Max(), 4);
        Assert.Equal(0, Ys(t.Walls).Min(), 4);
        if (planes > 0)
            Assert.Equal(planes, t.Roofs.SelectMany(m => Enumerable.Range(0, m.Triangles.Count / 3)
                .Select(i => string.Join(":", Enumerable.Range(0, 3).Select(k => Math.Round(m.Normals[3 * m.Triangles[3 * i] + k], 2) + 0.0)))).Distinct().Count());
        if (shape is "cone" or "dome" or "onion") return; // turned on a flat roof, not part of the shell
        // Every edge above the ground is shared by exactly two triangles: walls and roof meet without gaps.
        var edges = new Dictionary<string, int>();
        foreach (var m in t.Walls.Concat(t.Roofs))
            for (int i = 0; i < m.Triangles.Count; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    // Key lists x:z:y, so a vertex on the ground has a key ending in ":0".
                    string a = Key(m, m.Triangles[i + k]), b = Key(m, m.Triangles[i + (k + 1) % 3]);
                    // Edges lying wholly on the ground are left out of the count.
                    if (a.EndsWith(":0") && b.EndsWith(":0")) continue;
                    // Sorting the two keys makes an edge the same whichever triangle walks it and
                    // in which direction.
                    string e = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
                    edges[e] = edges.GetValueOrDefault(e) + 1;
                }
        Assert.All(edges, e => Assert.Equal(2, e.Value));
    }

    [Fact]
    public void BoundariesAreBandsOfTheGivenWidthAlongLandBorders()
    {
        // Only the first feature is a land border at admin level 2; the maritime line and the
        // level-4 line must not be drawn.
        var m = TileMeshBuilder.Boundaries(Layers(Layer("boundary",
            Feature(LineString, new object[] { "admin_level", 2L, "maritime", 0L }, Pts(1000, 1000, 2000, 1000, 2000, 3000)),
            Feature(LineString, new object[] { "admin_level", 2L, "maritime", 1L }, Pts(0, 0, 4000, 0)),
            Feature(LineString, new object[] { "admin_level", 4L, "maritime", 0L }, Pts(0, 4000, 4000, 4000)))), FrameAt(4, 8, 4), 4, 8, 4, 4000);

        // The two-segment border gives three vertex pairs across the band, joined into two quads:
        // 6 vertices, 12 indices.
        Assert.Equal((6, 12), (m.VertexCount, m.Triangles.Count));
        // Vertices 0 and 1 lie across the band's start, so their distance is the 4000 m width
        // passed in.
        Assert.Equal(4000, Distance(m, 0, 1), 1);
    }

    [Fact]
    public void EarcutTriangulatesAroundRowsAndColumnsOfHoles()
    {
        // A 40 × 50 block with a 4 × 4 courtyard in each 10 × 10 cell, all given anticlockwise;
        // courtyards in line make bridges in line, which must not be cut through.
        var c = new List<double> { 0, 0, 40, 0, 40, 50, 0, 50 };
        var holes = new List<int>();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 5; j++)
            {
                // Each hole's entry is the index of its first vertex, taken as the vertex count
                // before its four corners are added.
                holes.Add(c.Count / 2);
                c.AddRange(new double[] { 10 * i + 3, 10 * j + 3, 10 * i + 7, 10 * j + 3, 10 * i + 7, 10 * j + 7, 10 * i + 3, 10 * j + 7 });
            }
        var tris = Earcut.Triangulate(c, holes);

        double area = 0;
        for (int i = 0; i < tris.Count; i += 3)
        {
            double ax = c[2 * tris[i]], ay = c[2 * tris[i] + 1], bx = c[2 * tris[i + 1]], by = c[2 * tris[i + 1] + 1];
            double dx = c[2 * tris[i + 2]], dy = c[2 * tris[i + 2] + 1];
            // Half the absolute cross product of two edges gives each triangle's area whatever its
            // winding.
            area += Math.Abs((bx - ax) * (dy - ay) - (by - ay) * (dx - ax)) / 2;
        }
        // The block's 2000 m² minus twenty 16 m² courtyards leaves 1680; a triangle across any
        // hole or overlapping another would change the sum.
        Assert.Equal(40 * 50 - 20 * 16, area, 9);
    }

    [Fact]
    public void ClipRingToKeepsThePartInsideTheTile()
    {
        // The square from -100 to 200 overlaps the tile only in 0..200 on each axis, so the kept
        // part is 200 × 200.
        var clipped = TileMeshBuilder.ClipRingTo(Square(-100, -100, 300).ToList(), 4096);
        Assert.All(clipped, p => Assert.True(p.X >= 0 && p.X <= 200 && p.Y >= 0 && p.Y <= 200));
        Assert.Equal(200 * 200, Math.Abs(MvtFeature.SignedArea(clipped)));
        // A square wholly outside the 4096-unit tile leaves fewer than three points, too few to be
        // a polygon.
        Assert.True(TileMeshBuilder.ClipRingTo(Square(5000, 5000, 100).ToList(), 4096).Count < 3);
    }

    static LocalFrame FrameAt(int z, int x, int y)
    {
        // Fractions 0.5, 0.5 put the frame's origin at the tile's middle.
        var (lat, lon) = WebMercator.TileToLatLon(z, x, y, 0.5, 0.5);
        return new LocalFrame(lat, lon);
    }

    /// <summary>
    /// Keyed by layer name, as the builders look layers up; a repeated name would make ToDictionary
    /// throw.
    /// </summary>
    static Dictionary<string, MvtLayer> Layers(params MvtLayer[] layers) => layers.ToDictionary(l => l.Name);

    static MvtLayer Layer(string name, params MvtFeature[] features)
    {
        var l = new MvtLayer { Name = name };
        l.Features.AddRange(features);
        return l;
    }

    /// <summary>
    /// Tags come as a flat name, value, name, value array. Each point array becomes one ring, so a
    /// second array serves as a hole, as in the L-shaped house.
    /// </summary>
    static MvtFeature Feature(MvtGeomType type, object[] tags, params MvtPoint[][] parts)
    {
        var f = new MvtFeature { Id = 42, Type = type };
        for (int i = 0; i < tags.Length; i += 2) f.Tags[(string)tags[i]] = tags[i + 1];
        foreach (var p in parts) f.Rings.Add(p.ToList());
        return f;
    }

    // Tile units, y down: a square listed clockwise on the map, as MVT outer rings are.
    static MvtPoint[] Square(int x, int y, int s) => Pts(x, y, x + s, y, x + s, y + s, x, y + s);

    /// <summary>
    /// Reads the ints as x, y pairs; integer division drops an unpaired last value.
    /// </summary>
    static MvtPoint[] Pts(params int[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new MvtPoint(xy[2 * i], xy[2 * i + 1])).ToArray();

    static IEnumerable<(float x, float y, float z)> Points(IEnumerable<MeshData> meshes) =>
        meshes.SelectMany(m => Enumerable.Range(0, m.VertexCount).Select(i => (m.Positions[3 * i], m.Positions[3 * i + 1], m.Positions[3 * i + 2])));

    static IEnumerable<float> Ys(IEnumerable<MeshData> meshes) => Points(meshes).Select(p => p.y);

    /// <summary>
    /// Straight-line distance between two vertices of the same mesh.
    /// </summary>
    static double Distance(MeshData m, int a, int b) =>
        Math.Sqrt(Enumerable.Range(0, 3).Sum(k => Math.Pow(m.Positions[3 * a + k] - m.Positions[3 * b + k], 2)));

    /// <summary>
    /// Rounding to 2 decimals lets a wall vertex and the roof vertex at the same spot give the same
    /// key though they belong to different meshes.
    /// </summary>
    static string Key(MeshData m, int v) =>
        $"{Math.Round(m.Positions[3 * v], 2)}:{Math.Round(m.Positions[3 * v + 2], 2)}:{Math.Round(m.Positions[3 * v + 1], 2)}";
}
