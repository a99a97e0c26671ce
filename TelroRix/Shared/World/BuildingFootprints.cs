using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.Geo;

namespace TelroRix.Shared.World;

/// <summary>Bounding polygon for one building, in WGS84, with OpenMapTiles attributes for naming.</summary>
public sealed class Footprint
{
    /// <summary>
    /// CenterLat and CenterLon are the plain mean of the ring's vertices. Each ring closes on its
    /// first point, so that point counts twice.
    /// </summary>
    public double Height, CenterLat, CenterLon;
    public readonly List<(double Lat, double Lon)> Ring = new();
    public string? Number, Street, Name, PoiClass;
    /// <summary>
    /// An address needs a number. A street with no number gives null, and a number with no street
    /// stands alone.
    /// </summary>
    public string? Address => Number is { Length: > 0 } ? (Street is { Length: > 0 } ? $"{Street} {Number}" : Number) : null;
    /// <summary>A register entry assigned to this footprint — the source of the display name.</summary>
    public BbrBuilding? Register;
    /// <summary>The building's name, in the register's own form: proper case, and the ones the
    /// open map never considered worth recording (the school down the road, say).</summary>
    public string? RegisterName => BuildingFootprints.RegisterName(Register?.Name);
    public string? RegisterKind => BuildingFootprints.RegisterKind(Register?.Name);
    /// <summary>
    /// The register name wins over the map name. An empty map name counts as no name.
    /// </summary>
    public string? Title => RegisterName ?? (!string.IsNullOrEmpty(Name) ? Name : null);
    public int? Year => Register?.BuiltFrom;
}

public static class BuildingFootprints
{
    /// <summary>
    /// These distances are compared against the flat-earth Meters approximation, which is only good
    /// over short spans.
    /// </summary>
    public const double StreetMaxMeters = 40;   // an address point's distance to the way carrying its number
    public const double RegisterMaxMeters = 15; // a register survey rarely lands on the footprint itself
    public const double NumberEdgeMeters = 6;   // an address point's distance to the wall of its building

    /// <summary>street + number for every building with enough attribution to speak of, from one tile.</summary>
    public static List<Footprint> FromTile(Dictionary<string, MvtLayer> layers, int z, int x, int y)
    {
        var list = new List<Footprint>();
        if (!layers.TryGetValue("building", out var bl)) return list;
        foreach (var f in bl.Features)
        {
            // Only polygons count. Parts flagged hide_3d are skipped so that a building drawn in
            // pieces does not show up twice.
            if (f.Type != MvtGeomType.Polygon || f.GetString("hide_3d") is "true" or "True") continue;
            foreach (var poly in f.Polygons())
            {
                // Only the outer ring is used, and holes are ignored. A closed ring needs at least
                // four points, since the first point repeats at the end (the tile leaves it out).
                var ring = new List<MvtPoint>(poly[0]) { poly[0][0] };
                if (ring.Count < 4) continue;
                var fp = new Footprint { Height = f.GetDouble("render_height") };
                double slat = 0, slon = 0;
                foreach (var p in ring)
                {
                    var (la, lo) = WebMercator.TileToLatLon(
                        z, x, y, p.X / (double)bl.Extent, p.Y / (double)bl.Extent);
                    fp.Ring.Add((la, lo)); slat += la; slon += lo;
                }
                fp.CenterLat = slat / fp.Ring.Count; fp.CenterLon = slon / fp.Ring.Count;
                list.Add(fp);
            }
        }

        // Streets by name, in the same tile, so an address point can be read against them.
        var streets = new List<(string Name, List<(double Lat, double Lon)> Pts)>();
        if (layers.TryGetValue("transportation_name", out var tn))
            foreach (var f in tn.Features)
            {
                if (f.Type != MvtGeomType.LineString) continue;
                var nm = (f.GetString("name:sv") ?? f.GetString("name"))?.Trim();
                if (string.IsNullOrEmpty(nm)) continue;
                foreach (var line in f.Rings)
                {
                    var pts = new List<(double, double)>();
                    foreach (var p in line)
                        pts.Add(WebMercator.TileToLatLon(z, x, y, p.X / (double)tn.Extent, p.Y / (double)tn.Extent));
                    if (pts.Count > 1) streets.Add((nm, pts));
                }
            }

        // Address points are nodes: the building containing one, else the nearest wall
        // within NumberEdgeMeters, takes its number.
        foreach (var n in OvertureTile.NodesFromOpenMapTiles(layers, z, x, y))
        {
            // Containment is checked before the nearest wall, so a point inside one building never
            // goes to a neighbour whose wall is closer.
            var fp = Containing(list, n.Lat, n.Lon) ?? NearEdge(list, n.Lat, n.Lon, NumberEdgeMeters);
            if (fp == null) continue;
            var num = n.Get("addr:housenumber");
            // The first address point to reach a building keeps it. Later points with another
            // number for the same building are dropped.
            if (num != null && fp.Number == null)
            {
                fp.Number = num;                               // OSM gives no addr:street either:
                // The street comes from the nearest named way within StreetMaxMeters. With no such
                // way, Street stays null and Address is just the number.
                fp.Street = NearestStreet(streets, n.Lat, n.Lon); // the point reads against the way carrying its number
            }
        }

        // POI points name parks, hotels and the like: the first one inside a building names it.
        if (layers.TryGetValue("poi", out var pl))
            foreach (var f in pl.Features)
            {
                var nm = (f.GetString("name:sv") ?? f.GetString("name"))?.Trim();
                if (string.IsNullOrEmpty(nm) || f.Rings.Count == 0 || f.Rings[0].Count == 0) continue;
                // Transit stops, parking, ATMs and similar points sit inside or beside a building
                // without naming it.
                if (NotAHouse.Contains(f.GetString("class") ?? "")) continue;
                var p = f.Rings[0][0];
                var (la, lo) = WebMercator.TileToLatLon(
                    z, x, y, p.X / (double)pl.Extent, p.Y / (double)pl.Extent);
                var fp = Containing(list, la, lo);
                // A POI gives a name only when it falls inside a building that has none yet, so
                // the first POI in feature order wins.
                if (fp?.Name == null) { if (fp != null) { fp.Name = nm; fp.PoiClass = f.GetString("class"); } }
            }
        return list;
    }

    /// <summary>
    /// Attaches each register entry to the building containing it, else to the building whose
    /// centre is nearest within RegisterMaxMeters. An entry with a construction year replaces
    /// one without, and a protected entry replaces an unprotected one.
    /// </summary>
    public static void AttachRegister(List<Footprint> list, IEnumerable<BbrBuilding> register)
    {
        foreach (var b in register)
        {
            // If the entry lies inside more than one overlapping footprint, the first in list
            // order takes it.
            var fp = Containing(list, b.Lat, b.Lon);
            if (fp == null)
            {
                // The surveyed coordinate rarely lands on the footprint itself.
                double best = RegisterMaxMeters;
                foreach (var f in list)
                {
                    var d = Meters(b.Lat, b.Lon, f.CenterLat, f.CenterLon);
                    if (d < best) { best = d; fp = f; }
                }
            }
            if (fp == null) continue;
            // The first entry found is kept unless a later one adds a construction year or
            // protection. When both miss, feature order decides which survives.
            if (fp.Register == null || (fp.Register.BuiltFrom == null && b.BuiltFrom != null)
                || (b.Protected && !fp.Register.Protected))
                fp.Register = b;
        }
    }

    /// <summary>The first building along a bearing from a point, in 2 m steps up to maxMeters,
    /// with its distance; the building the point stands in is skipped. Null if open ground.</summary>
    public static Footprint? Hit(List<Footprint> list, double lat, double lon, double bearingDeg, double maxMeters, out double meters)
    {
        meters = 0;
        var inside = Containing(list, lat, lon);
        // k shrinks east-west degrees by latitude. It is clamped to 0.01 below so that near the
        // poles a step of longitude stays finite.
        double rad = bearingDeg * Math.PI / 180.0, k = Math.Cos(lat * Math.PI / 180.0);
        var near = new List<Footprint>();
        foreach (var f in list)
            if (f != inside && Meters(lat, lon, f.CenterLat, f.CenterLon) < maxMeters + 60) near.Add(f);
        // The ray is sampled every 2 m, so a wall thinner than that can be stepped over. The hit
        // distance is rounded to a multiple of 2.
        for (double d = 2; d <= maxMeters; d += 2)
        {
            double la = lat + d * Math.Cos(rad) / 111320.0;
            // For example, at latitude 60°, k is 0.5, so 10 m due east adds about 10 / 55660
            // degrees of longitude.
            double lo = lon + d * Math.Sin(rad) / (111320.0 * Math.Max(0.01, k));
            foreach (var f in near)
                if (OsmBuildings.Contains(f.Ring, la, lo)) { meters = d; return f; }
        }
        return null;
    }

    /// <summary>The building a point is inside, else the nearest wall within the given edge distance.</summary>
    public static Footprint? HouseFor(List<Footprint> list, double lat, double lon, double maxEdgeMeters)
    {
        var near = new List<Footprint>();
        foreach (var f in list)
            if (Meters(lat, lon, f.CenterLat, f.CenterLon) < 150) near.Add(f);
        return Containing(near, lat, lon) ?? NearEdge(near, lat, lon, maxEdgeMeters);
    }

    /// <summary>Where a point meets the building: the spot on its nearest wall.</summary>
    public static (double Lat, double Lon) NearestEdgePoint(Footprint fp, double lat, double lon)
    {
        double k = 111320.0 * Math.Cos(lat * Math.PI / 180.0), m = 111320.0;
        double best = double.MaxValue, bx = 0, by = 0;
        for (int i = 1; i < fp.Ring.Count; i++)
        {
            double x1 = (fp.Ring[i - 1].Lon - lon) * k, y1 = (fp.Ring[i - 1].Lat - lat) * m;
            double x2 = (fp.Ring[i].Lon - lon) * k, y2 = (fp.Ring[i].Lat - lat) * m;
            double dx = x2 - x1, dy = y2 - y1, len = dx * dx + dy * dy;
            // t is where the point projects onto the wall, clamped to the segment's ends. A
            // zero-length segment falls back to its first vertex.
            double t = len > 0 ? Math.Max(0, Math.Min(1, -(x1 * dx + y1 * dy) / len)) : 0;
            double cx = x1 + t * dx, cy = y1 + t * dy, d2 = cx * cx + cy * cy;
            if (d2 < best) { best = d2; bx = cx; by = cy; }
        }
        // The offset is in local metres around the query point and is turned back into degrees
        // with the same scale factors.
        return (lat + by / m, lon + bx / k);
    }

    /// <summary>A name for display: proper case, and nothing the register uses as a key.
    /// Names are filed in upper case; mixed-case entries are only a summary of their building.</summary>
    public static string? RegisterName(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Anything shaped like digits:digits is a property designation, not a name.
        if (Regex.IsMatch(s, @"\d+:\d+")) return null;       // a beteckning, not a name
        s = s.Trim();
        // Only names at least three characters long and written wholly in upper case are treated
        // as names. Mixed case means a use description, which RegisterKind handles.
        if (s.Length < 3 || s.ToUpperInvariant() != s) return null; // nothing BBR keeps by name in mixed case
        // Title case is done under Swedish rules. Short Swedish connectives and the abbreviation
        // S:t are then lowered again.
        return CultureInfo.GetCultureInfo("sv-SE").TextInfo.ToTitleCase(s.ToLowerInvariant())
            .Replace("S:T ", "S:t ").Replace(" Och ", " och ").Replace(" I ", " i ").Replace(" På ", " på ");
    }

    /// <summary>
    /// The register's mixed-case text, read as the kind of use. Upper-case text is a name and the
    /// placeholder "Ej utrett" is not a kind, so both return null.
    /// </summary>
    public static string? RegisterKind(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.Equals("Ej utrett", StringComparison.OrdinalIgnoreCase) || s.ToUpperInvariant() == s) return null;
        return s;
    }

    static Footprint? NearEdge(List<Footprint> list, double lat, double lon, double maxMeters)
    {
        Footprint? best = null;
        double bestD = maxMeters;
        double k = 111320.0 * Math.Cos(lat * Math.PI / 180.0), m = 111320.0;
        foreach (var f in list)
        {
            // Buildings whose centre is beyond 150 m are skipped without looking at their walls.
            if (Meters(lat, lon, f.CenterLat, f.CenterLon) > 150) continue;
            for (int i = 1; i < f.Ring.Count; i++)
            {
                double x1 = (f.Ring[i - 1].Lon - lon) * k, y1 = (f.Ring[i - 1].Lat - lat) * m;
                double x2 = (f.Ring[i].Lon - lon) * k, y2 = (f.Ring[i].Lat - lat) * m;
                double dx = x2 - x1, dy = y2 - y1, len = dx * dx + dy * dy;
                double t = len > 0 ? Math.Max(0, Math.Min(1, -(x1 * dx + y1 * dy) / len)) : 0;
                double d = Math.Sqrt((x1 + t * dx) * (x1 + t * dx) + (y1 + t * dy) * (y1 + t * dy));
                if (d < bestD) { bestD = d; best = f; }
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the first matching footprint in list order, which matters wherever footprints
    /// overlap.
    /// </summary>
    static Footprint? Containing(List<Footprint> list, double lat, double lon)
    {
        foreach (var f in list)
            if (OsmBuildings.Contains(f.Ring, lat, lon)) return f;
        return null;
    }

    /// <summary>The name of the street nearest to a point, within StreetMaxMeters.</summary>
    static string? NearestStreet(List<(string Name, List<(double Lat, double Lon)> Pts)> streets, double lat, double lon)
    {
        string? bestN = null;
        double bestD = StreetMaxMeters;
        double k = 111320.0 * Math.Cos(lat * Math.PI / 180.0), m = 111320.0;
        foreach (var (name, pts) in streets)
            for (int i = 1; i < pts.Count; i++)
            {
                double x1 = (pts[i - 1].Lon - lon) * k, y1 = (pts[i - 1].Lat - lat) * m;
                double x2 = (pts[i].Lon - lon) * k, y2 = (pts[i].Lat - lat) * m;
                double dx = x2 - x1, dy = y2 - y1, len = dx * dx + dy * dy;
                double t = len > 0 ? Math.Max(0, Math.Min(1, -(x1 * dx + y1 * dy) / len)) : 0;
                double px = x1 + t * dx, py = y1 + t * dy, d = Math.Sqrt(px * px + py * py);
                if (d < bestD) { bestD = d; bestN = name; }
            }
        return bestN;
    }

    /// <summary>
    /// This is an equirectangular approximation with the mean latitude scaling longitude. It is
    /// good for tens to hundreds of metres and ignores wraparound at the antimeridian.
    /// </summary>
    public static double Meters(double lat1, double lon1, double lat2, double lon2)
    {
        double k = 111320.0 * Math.Cos((lat1 + lat2) / 2 * Math.PI / 180);
        double dx = (lon2 - lon1) * k, dy = (lat2 - lat1) * 111320.0;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>POI classes that do not name the building they stand in.</summary>
    static readonly HashSet<string> NotAHouse = new()
    {
        "bus","railway","ferry_terminal","entrance","parking","bicycle_parking","bicycle_rental",
        "car_sharing","atm","post_box","toilets","drinking_water","information","recycling",
        "charging_station","fuel"
    };
}
