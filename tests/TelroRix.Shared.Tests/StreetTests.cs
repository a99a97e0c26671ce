/*
 * Checks the street layer from tile to route. StreetGraph.LinesFromTile turns MVT transportation
 * lines into polylines in local metres. Set stores polylines per tile key and joins near endpoints
 * across tiles. Route, RouteLatLon, Snap and SegmentsNear then answer queries on the joined graph.
 * GuideRoute sits on a StreetGraph, building legs between stops and recomputing its approach only
 * when elapsed time, movement or the graph's Version allow it. StreetNames.FromTile is checked for
 * where its name signs stand and which way they face.
 */
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Xunit;
using static TelroRix.Shared.Tests.MvtWriter;
using P = TelroRix.Shared.World.StreetGraph.P;

namespace TelroRix.Shared.Tests;

public class StreetTests
{
    /// <summary>
    /// Tile coordinates shared by every test here; LinesFromTile and StreetNames.FromTile take the
    /// same Z, X, Y that the frame is built from.
    /// </summary>
    const int Z = 14, X = 9014, Y = 4818;
    /// <summary>
    /// The frame is anchored at the lat/lon WebMercator.TileToLatLon gives for this tile with no
    /// fractional offset, so expected positions are derived through Frame.TilePointToLocal rather
    /// than written out as numbers.
    /// </summary>
    static readonly LocalFrame Frame = new(WebMercator.TileToLatLon(Z, X, Y).lat, WebMercator.TileToLatLon(Z, X, Y).lon);

    /// <summary>
    /// Rounds each point to 3 decimals so float noise cannot break exact tuple comparisons; a null
    /// route stays null through the ?. so tests can still assert on it.
    /// </summary>
    static List<(float, float)> Xy(List<P> route) => route?.Select(p => (MathF.Round(p.X, 3), MathF.Round(p.Y, 3))).ToList();

    /// <summary>
    /// Puts every given polyline under the single tile key (0, 0), so a test graph is one tile and
    /// no cross-tile joining is involved.
    /// </summary>
    static StreetGraph Graph(params P[][] lines)
    {
        var g = new StreetGraph();
        g.Set((0, 0), lines.ToList());
        return g;
    }

    /// <summary>
    /// An L of two 200 m legs: east from the origin to (200, 0), then north to (200, 200).
    /// </summary>
    static readonly P[] Ell = [new(0, 0), new(200, 0), new(200, 200)];

    [Fact]
    public void LinesFromTileKeepDrivableRoadsInLocalMetres()
    {
        // Only feature 1, a residential line across the full 4096-unit width at mid height, is
        // meant to survive: rail, motorway, ferry, a tunnel, a polygon and a one-point line must
        // all be dropped for Assert.Single to pass.
        var layers = MvtReader.Read(new MvtWriter().Layer("transportation",
            Line(1, [0, 2048, 4096, 2048], ("class", "residential")),
            Line(2, [0, 0, 10, 10], ("class", "rail")), Line(3, [0, 0, 10, 10], ("class", "motorway")),
            Line(4, [0, 0, 10, 10], ("class", "ferry")), Line(5, [0, 0, 10, 10], ("class", "minor"), ("brunnel", "tunnel")),
            Polygon(6, [0, 0, 10, 0, 10, 10], ("class", "minor")),
            F(MvtGeomType.LineString, 7, [[50, 50]], ("class", "minor"))).ToArray());
        var line = Assert.Single(StreetGraph.LinesFromTile(layers, Frame, Z, X, Y));
        // The expected ends come from the same tile-to-local conversion with extent 4096, so the
        // test holds whatever the exact metre values are.
        var (e0, n0) = Frame.TilePointToLocal(Z, X, Y, 0, 2048, 4096);
        var (e1, n1) = Frame.TilePointToLocal(Z, X, Y, 4096, 2048, 4096);
        Assert.Equal(new[] { ((float)e0, (float)n0), ((float)e1, (float)n1) }, line.Select(p => (p.X, p.Y)));
        // Null layers give an empty result, not an exception.
        Assert.Empty(StreetGraph.LinesFromTile(null, Frame, Z, X, Y));
    }

    [Fact]
    public void RouteFollowsTheRoadsAndKeepsTheQueryPoints()
    {
        var g = Graph(Ell);
        // When both query points lie on road nodes, the route is just the road's own three nodes.
        Assert.Equal(new[] { (0f, 0f), (200f, 0f), (200f, 200f) }, Xy(g.Route(new(0, 0), new(200, 200))));
        // A start 10 m off the road is kept as the first point, followed by its snapped point (0,
        // 0) and the road to the goal.
        Assert.Equal(new[] { (0f, -10f), (0f, 0f), (200f, 0f), (200f, 200f) }, Xy(g.Route(new(0, -10), new(200, 200))));

        var (lat1, lon1) = Frame.ToLatLon(0, 0);
        var (lat2, lon2) = Frame.ToLatLon(200, 200);
        // RouteLatLon converts the query points into the frame, routes, and converts back; the
        // three points match the road route at the top of this test.
        var ll = g.RouteLatLon(Frame, lat1, lon1, lat2, lon2);
        // The middle point is the corner of the L, so its longitude must equal that of local point
        // (200, 0).
        Assert.Equal(3, ll.Count);
        Assert.Equal(lat2, ll[2].Item1, 9);
        Assert.Equal(Frame.ToLatLon(200, 0).lon, ll[1].Item2, 9);
    }

    [Fact]
    public void RouteGivesNullWhenTooCloseOffTheRoadsOrTooLong()
    {
        // An empty graph has nothing to route on.
        Assert.Null(new StreetGraph().Route(new(0, 0), new(100, 0)));
        var g = Graph(Ell);
        Assert.Null(g.Route(new(0, 0), new(10, 0)));     // under 15 m apart
        Assert.Null(g.Route(new(0, 0), new(500, 500)));  // the goal is over 90 m from any road
        Assert.Null(g.Route(new(0, -50), new(0, 50)));   // both ends snap to the same node
        // 100 m apart allows 3.5 × 100 + 200 = 550 m of road: a 700 m loop is too long, a 500 m one is not
        Assert.Null(Graph(new P[] { new(0, 0), new(300, 0), new(300, 100), new(0, 100) }).Route(new(0, 0), new(0, 100)));
        // The 500 m loop is within the 550 m allowance, so the whole loop comes back, corner by
        // corner.
        Assert.Equal(new[] { (0f, 0f), (200f, 0f), (200f, 100f), (0f, 100f) },
            Xy(Graph(new P[] { new(0, 0), new(200, 0), new(200, 100), new(0, 100) }).Route(new(0, 0), new(0, 100))));
    }

    [Fact]
    public void TilesJoinAtNearEndpointsAndChangesRebuildTheGraph()
    {
        var g = new StreetGraph();
        // Each Set raises Version by one, which is why Version is 2 after these two calls.
        g.Set((0, 0), [[new(0, 0), new(200, 0)]]);
        g.Set((1, 0), [[new(201, 1), new(201, 200)]]); // 1.4 m from the other tile's end
        Assert.Equal(2, g.Version);
        // Three points means the route crossed from one tile's line to the other's through the
        // joined endpoints.
        Assert.Equal(3, g.Route(new(0, 0), new(201, 200)).Count);
        // Removing a held key raises Version; removing the absent key (5, 5) leaves it unchanged,
        // so Version goes from 2 to only 3.
        g.Remove((1, 0));
        g.Remove((5, 5));
        Assert.Equal(3, g.Version);
        Assert.Null(g.Route(new(0, 0), new(201, 200)));
        // Setting null for a key that is no longer held, then Clear, together raise Version by
        // just one, from 3 to 4.
        g.Set((1, 0), null);
        g.Clear();
        Assert.Equal(4, g.Version);
        Assert.Null(g.Route(new(0, 0), new(200, 0)));
    }

    [Fact]
    public void SnapProjectsOntoTheNearestSegment()
    {
        // The extra 5 m piece from the origin lets SegmentsNear show that short segments are
        // skipped.
        var g = Graph(Ell, [new(0, 0), new(5, 0)]);
        // (50, 10) is 10 m from the first leg, so it projects straight down to (50, 0); along is
        // the leg's unit direction, (1, 0) for an eastward leg.
        Assert.True(g.Snap(new(50, 10), 20, out var q, out var along));
        Assert.Equal((50f, 0f, 1f, 0f), (q.X, q.Y, along.X, along.Y));
        // (230, 250) lies about 58 m from the end (200, 200), inside the 60 m radius; along is the
        // north leg's direction (0, 1).
        Assert.True(g.Snap(new(230, 250), 60, out q, out along)); // past the end: clamped to it
        Assert.Equal((200f, 200f, 0f, 1f), (q.X, q.Y, along.X, along.Y));
        // At 30 m from every segment, beyond the 20 m radius, Snap fails and leaves q at the query
        // point itself.
        Assert.False(g.Snap(new(50, 30), 20, out q, out _));
        Assert.Equal((50f, 30f), (q.X, q.Y));

        var near = new List<(P, P)>();
        Assert.Equal(1, g.SegmentsNear(new(0, 0), 150, near)); // the 5 m piece is too short, the far leg too far
        Assert.Equal((200f, 0f), (near[0].Item2.X, near[0].Item2.Y));
    }

    [Fact]
    public void GuideRouteBuildsLegsAndThrottlesTheApproach()
    {
        var g = Graph(Ell);
        // The guide works on the live graph g, so later changes to g are seen through its Version.
        var gr = new GuideRoute(g);
        gr.SetStops([new(0, 0), new(200, 200), new(1000, 1000)], 1);
        // The first Update always builds: leg 0 follows the L, and the approach from the player at
        // (0, -10) to (200, 200) has the same four points Route gives for that pair.
        Assert.True(gr.Update(new(0, -10), 0));
        Assert.Equal(new[] { (0f, 0f), (200f, 0f), (200f, 200f) }, Xy(gr.Legs[0]));
        Assert.Equal(new[] { (200f, 200f), (1000f, 1000f) }, Xy(gr.Legs[1])); // no road: a straight leg
        Assert.Equal(4, gr.Approach.Count);

        Assert.False(gr.Update(new(20, -10), 1)); // moved, but within 1.5 s
        Assert.False(gr.Update(new(3, -10), 2));  // moved less than 8 m
        // Three seconds after the last build and 20 m from its position, both throttles are
        // passed.
        Assert.True(gr.Update(new(20, -10), 4));
        Assert.Equal((25f, 0f), (gr.Approach[1].X, gr.Approach[1].Y));
        g.Set((1, 0), [[new(500, 500), new(600, 500)]]);
        Assert.True(gr.Update(new(20, -10), 6)); // the topology changed though the player stood still

        // Setting Next to -1 leaves no stop to approach: the next Update reports a change and
        // drops Approach to null, and the one after has nothing new to report.
        gr.Next = -1;
        Assert.True(gr.Update(new(20, -10), 8));
        Assert.Null(gr.Approach);
        Assert.False(gr.Update(new(20, -10), 10));
    }

    [Fact]
    public void StreetNamesStandAtCornersAndAlongTheStreet()
    {
        // Feature 1 carries both a default name and a name:sv; only the Swedish form appears in
        // the result, so that is the one used.
        var signs = StreetNames.FromTile(MvtReader.Read(new MvtWriter().Layer("transportation_name",
            Line(1, [1000, 2048, 2000, 2048], ("name", "Main St"), ("name:sv", "Storgatan")),  // 305 m eastwards
            Line(2, [1000, 2100, 1100, 2100], ("name", "Storgatan")),                           // 16 m beside it
            Line(3, [3000, 3000, 3000, 2900], ("name", "Kyrkogatan")),                          // 30 m northwards
            Line(4, [500, 500, 570, 500], ("name", "Gränd")),                                   // 21 m
            Line(5, [500, 600, 540, 600], ("name", "Kort")),                                    // 12 m
            Line(6, [500, 700, 1500, 700], ("name", "E4"), ("class", "motorway")),
            Line(7, [500, 800, 1500, 800], ("name", " ")),
            Line(8, [-500, 100, -100, 100], ("name", "Utanför"))).ToArray()), Frame, Z, X, Y);

        // Sorted names show which features give signs: none come from Kort (12 m), the motorway
        // E4, the blank name, Utanför outside the tile, or the second Storgatan line.
        Assert.Equal(new[] { "Gränd", "Kyrkogatan", "Storgatan", "Storgatan", "Storgatan" }, signs.Select(s => s.Name).Order());
        var (e, n) = Frame.TilePointToLocal(Z, X, Y, 1000, 2048, 4096);
        // corners 12 m from each end go first, then one every 120 m; 5 m to the left of the direction of travel
        var main = signs.Where(s => s.Name == "Storgatan").ToList();
        // An eastward street has angle 0, and 5 m to the left of eastward travel is 5 m north of
        // the line.
        Assert.All(main, s => { Assert.Equal(0.0, s.Angle); Assert.Equal(n + 5, s.North, 6); });
        // The 1000-unit street is about 304.6 m long, so its end corner sits at 304.6 - 12 = 292.6
        // m; the 120 m spacing from the first corner gives 132 m.
        Assert.Equal(new[] { 12.0, 132.0, 292.6 }, main.Select(s => s.East - e).Order(), new ToleranceComparer(0.35));
        // The last sign in the list is the one placed along the street, after both corner signs.
        Assert.InRange(signs[^1].East - e, 131.65, 132.35);
        var north = signs.Single(s => s.Name == "Kyrkogatan");
        // Tile y grows downward, so going from y 3000 to 2900 is northward, angle π/2; its left
        // side is west, hence east minus 5.
        Assert.Equal(Math.PI / 2, north.Angle, 6); // radians
        Assert.Equal(Frame.TilePointToLocal(Z, X, Y, 3000, 3000, 4096).east - 5, north.East, 6);
    }

    /// <summary>
    /// Lets sequence assertions accept values within tol of each other.
    /// </summary>
    sealed class ToleranceComparer(double tol) : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) <= tol;
        /// <summary>
        /// A constant hash keeps any hash-based step from separating values that Equals treats as
        /// equal under the tolerance.
        /// </summary>
        public int GetHashCode(double v) => 0;
    }
}
