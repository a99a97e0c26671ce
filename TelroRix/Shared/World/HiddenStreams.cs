using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World;

/// <summary>
/// Waterways that run underground, read from the same vector tiles the rest of the
/// game already fetches.
/// </summary>
public static class HiddenStreams
{
    public struct Stream
    {
        public StreetGraph.P[] Points;      // local metres; already decoded once
        public string Name, Class, Id;      // OpenFreeMap keeps the source OSM way id for no layer of it
    }

    /// <summary>
    /// A stable id from the two end points, rounded to four decimals and taken in
    /// either order, so every client derives the same id for the same line.
    /// </summary>
    public static string IdFor(double lat1, double lon1, double lat2, double lon2)
    {
        // Four decimals is about 11 m in latitude, so endpoints that differ by less than that
        // after rounding give the same id.
        string FK(double la, double lo) =>
            la.ToString("0.0000", CultureInfo.InvariantCulture) + "," + lo.ToString("0.0000", CultureInfo.InvariantCulture);
        var a = FK(lat1, lon1);
        var b = FK(lat2, lon2);
        // The ordinal order of the two keys makes the id the same whichever way the line was
        // digitised.
        var key = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        using var md5 = MD5.Create();
        var h = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
        // The capacity of 39 is the 7-character prefix plus 32 hex characters of a 16-byte MD5
        // digest.
        var sb = new StringBuilder("stream:", 39);
        foreach (var x in h) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    public static List<Stream> FromTile(
        Dictionary<string, MvtLayer>? layers, LocalFrame frame, int z, int x, int y)
    {
        var list = new List<Stream>();
        if (layers == null || !layers.TryGetValue("waterway", out var wl)) return list;
        foreach (var f in wl.Features)
        {
            if (f.Type != MvtGeomType.LineString) continue;
            if (f.GetString("brunnel") != "tunnel") continue;   // OpenMapTiles marks buried only
            foreach (var line in f.Rings)
            {
                if (line.Count < 2) continue;
                var decoded = new StreetGraph.P[line.Count];
                for (int i = 0; i < line.Count; i++)
                {
                    var (qx, qy) = frame.TilePointToLocal(z, x, y, line[i].X, line[i].Y, wl.Extent);
                    decoded[i] = new StreetGraph.P((float)qx, (float)qy);
                }
                var (a, o) = frame.ToLatLon(decoded[0].X, decoded[0].Y);
                // Endpoints go back to lat/lon from the float-rounded local points, so ids depend
                // on that rounding too. A line split across tiles gets one id per piece.
                var (b, c) = frame.ToLatLon(decoded[^1].X, decoded[^1].Y);
                list.Add(new Stream
                {
                    Points = decoded, Name = f.GetString("name") ?? "", Class = f.GetString("class") ?? "",
                    Id = IdFor(a, o, b, c)
                });
            }
        }
        return list;
    }
}
