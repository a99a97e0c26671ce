using Newtonsoft.Json.Linq;
using TelroRix.Shared.Geo;

namespace TelroRix.Shared.World;

/// <summary>
/// OpenFreeMap's OpenMapTiles z14 vector tiles: where they are fetched from,
/// and which tiles cover the ground around a point.
/// </summary>
public static class OpenFreeMap
{
    public const int Zoom = 14;

    /// <summary>
    /// The TileJSON naming the current build's tile URL template; the fallback is a
    /// fixed build, used when the TileJSON cannot be read.
    /// </summary>
    public const string TileJsonUrl = "https://tiles.openfreemap.org/planet";
    public const string FallbackTemplate = "https://tiles.openfreemap.org/planet/20261101_080013_pt/{z}/{x}/{y}.pbf";

    /// <summary>The current tile URL template, if the TileJSON says so; the fallback build otherwise.</summary>
    public static string TemplateFromTileJson(string? json)
    {
        try
        {
            // Empty or null input makes Parse throw, which lands in the fallback just like
            // malformed JSON does.
            var url = (string?)JObject.Parse(json ?? "")["tiles"]?[0];
            if (!string.IsNullOrEmpty(url)) return url;
        }
        catch { /* not TileJSON */ }
        return FallbackTemplate;
    }

    public static string TileUrl(string template, int z, int x, int y) =>
        (template ?? FallbackTemplate).Replace("{z}", z.ToString())
            .Replace("{x}", x.ToString()).Replace("{y}", y.ToString());

    // ---- tile grid -------------------------------------------------------

    public static List<(int X, int Y)> TilesAround(double lat, double lon, double meters, int z = Zoom)
    {
        var (cx, cy) = WebMercator.LatLonToTile(lat, lon, z);
        double dLat = meters / 111320.0;
        // The cosine is floored at 0.01 so the span in longitude stays finite near the poles.
        double dLon = meters / (111320.0 * Math.Max(0.01, Math.Cos(lat * Math.PI / 180)));
        // The northwest and southeast corners of the box give the tile range. Min and max guard
        // the loops whichever way the tile axes run.
        var (wx, ny) = WebMercator.LatLonToTile(lat + dLat, lon - dLon, z);
        var (ex, sy) = WebMercator.LatLonToTile(lat - dLat, lon + dLon, z);
        var list = new List<(int X, int Y)>();
        for (int ty = Math.Min(ny, sy); ty <= Math.Max(ny, sy); ty++)
            for (int tx = Math.Min(wx, ex); tx <= Math.Max(wx, ex); tx++)
                list.Add((tx, ty));
        // Tiles are sorted by Manhattan distance from the centre tile, so the nearest come first.
        // Ties keep no set order, because List.Sort is not stable.
        list.Sort((a, b) => (Math.Abs(a.X - cx) + Math.Abs(a.Y - cy)).CompareTo(Math.Abs(b.X - cx) + Math.Abs(b.Y - cy)));
        return list;
    }
}
