using System;

namespace TelroRix.Shared.Geo;

/// <summary>
/// Local metric frame around an origin: x east, z north, in metres. Web Mercator scaled to true
/// metres at the origin's latitude, so map tiles stay square and the frame also holds a continent.
/// </summary>
public class LocalFrame
{
    const double R = 6378137.0;
    readonly double _lon0, _y0, _k;

    public LocalFrame(double lat, double lon)
    {
        _lon0 = lon;
        _y0 = MercY(lat);
        _k = R * Math.Cos(lat * Math.PI / 180);
    }

    static double MercY(double lat) => Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360));

    public (double x, double z) ToLocal(double lat, double lon) =>
        ((lon - _lon0) * Math.PI / 180 * _k, (MercY(lat) - _y0) * _k);

    public (double lat, double lon) ToLatLon(double east, double north) =>
        ((2 * Math.Atan(Math.Exp(north / _k + _y0)) - Math.PI / 2) * 180 / Math.PI, _lon0 + east / _k * 180 / Math.PI);

    /// <summary>A point of tile (z, x, y) given in tile units 0..extent, in local metres (east, north).</summary>
    public (double east, double north) TilePointToLocal(int z, int x, int y, int px, int py, uint extent)
    {
        var (lat, lon) = WebMercator.TileToLatLon(z, x, y, px / (double)extent, py / (double)extent);
        return ToLocal(lat, lon);
    }
}
