/*
 * Checks the geographic conversions. LocalFrame maps latitude and longitude to metres around an
 * origin and back, and WebMercator converts between coordinates and z/x/y tile indices. Sweref99
 * projects WGS 84 onto SWEREF 99 northing and easting.
 */
using TelroRix.Shared.Geo;
using Xunit;

public class GeoTests
{
    [Fact]
    public void LocalFrameRoundTripsAndMeasuresMetres()
    {
        var frame = new LocalFrame(59.3251, 18.0710);
        // A move due north changes only z.
        var (x, z) = frame.ToLocal(59.3251 + 0.009, 18.0710);
        Assert.Equal(0, x, 6);
        Assert.InRange(z, 995, 1010); // 0.009° of latitude is about 1 km
        var (lat, lon) = frame.ToLatLon(1234.5, -678.9);
        // The round trip through ToLatLon and ToLocal must reproduce the metres to six decimals.
        var back = frame.ToLocal(lat, lon);
        Assert.Equal(1234.5, back.x, 6);
        Assert.Equal(-678.9, back.z, 6);
    }

    [Fact]
    public void TilePointsLandOnTheTileCorners()
    {
        var (tx, ty) = WebMercator.LatLonToTile(59.3251, 18.0710, 14);
        Assert.Equal((9014, 4818), (tx, ty));
        var nw = WebMercator.TileToLatLon(14, tx, ty);
        var se = WebMercator.TileToLatLon(14, tx, ty, 1, 1);
        // The tile's north-west corner lies north-west of the point and the corner at offset (1,
        // 1) lies south-east of it, so the point is inside the tile.
        Assert.True(nw.lat > 59.3251 && se.lat < 59.3251 && nw.lon < 18.0710 && se.lon > 18.0710);
        var frame = new LocalFrame(nw.lat, nw.lon);
        // Tile points run from 0 to the extent passed last, 4096, and the frame's origin is the
        // tile's north-west corner.
        var (e0, n0) = frame.TilePointToLocal(14, tx, ty, 0, 0, 4096);
        var (e1, n1) = frame.TilePointToLocal(14, tx, ty, 4096, 4096, 4096);
        Assert.Equal(0, e0, 6);
        Assert.Equal(0, n0, 6);
        Assert.InRange(e1, 1240, 1260);  // a z14 tile edge at 59° N is about 1.25 km
        Assert.InRange(n1, -1260, -1240); // tile y grows southwards
    }

    [Fact]
    public void Sweref99FollowsTheCentralMeridianArc()
    {
        // On the central meridian (15° E) northing is the scaled meridian arc and easting the false easting.
        var (n, e) = Sweref99.FromWgs84(60, 15);
        Assert.Equal(500000, e, 3);
        // GRS 80 constants: the semi-major axis, the flattening and e² = f(2 − f).
        const double a = 6378137.0, f = 1 / 298.257222101, e2 = f * (2 - f);
        double arc = 0, steps = 20000, phi = System.Math.PI / 3;
        // A midpoint-rule integral of the meridian radius of curvature a(1 − e²)/(1 − e²
        // sin²φ)^1.5 from 0 to 60° gives the meridian arc length.
        for (int i = 0; i < steps; i++)
        {
            double p = (i + 0.5) / steps * phi, s = System.Math.Sin(p);
            arc += a * (1 - e2) / System.Math.Pow(1 - e2 * s * s, 1.5) * phi / steps;
        }
        // 0.9996 is the scale on the central meridian.
        Assert.Equal(0.9996 * arc, n, 0);
        var (nw, ew) = Sweref99.FromWgs84(60, 14);
        var (ne, ee) = Sweref99.FromWgs84(60, 16);
        // Points 1° either side of 15° E share one northing and lie symmetrically about the 500000
        // false easting.
        Assert.Equal(nw, ne, 6);
        Assert.Equal(500000 - ew, ee - 500000, 6);
    }
}
