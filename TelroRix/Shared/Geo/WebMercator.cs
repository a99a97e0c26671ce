using System;

namespace TelroRix.Shared.Geo;

/// <summary>Slippy-map (EPSG:3857) tile maths; tile y grows southwards.</summary>
public static class WebMercator
{
    /// <summary>Latitude and longitude of a point in tile (z, x, y); fx, fy are 0..1 across the tile, 0,0 the NW corner.</summary>
    public static (double lat, double lon) TileToLatLon(int z, int x, int y, double fx = 0, double fy = 0)
    {
        double n = Math.Pow(2, z);
        double lon = (x + fx) / n * 360.0 - 180.0;
        double lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (y + fy) / n))) * 180.0 / Math.PI;
        return (lat, lon);
    }

    public static (int X, int Y) LatLonToTile(double lat, double lon, int z)
    {
        double n = Math.Pow(2, z), r = lat * Math.PI / 180;
        int x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
        int y = (int)Math.Floor((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n);
        return (x, y);
    }
}
