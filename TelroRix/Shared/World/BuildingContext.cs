/*
 * Gives a building a use from the tile's poi points and landuse polygons. From rescales poi points
 * into building-layer units, keeps each landuse outer ring in its own units with a scale and
 * bounding box, and drops features that map to Default. Classify tries a POI inside the building,
 * then the landuse polygon holding its centre, then the building's size, so From must build the
 * instance first.
 */
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World;

/// <summary>
/// Know what a building is FOR, so that height doesn't have to stand in for it:
/// the POIs and landuse polygons already in every tile say whether a building is
/// a school, a shop, a church or a house.
/// </summary>
public sealed class BuildingContext
{
    /// <summary>
    /// One entry per point, already multiplied into building-layer units, so a multi-point feature
    /// adds several entries.
    /// </summary>
    readonly List<(double X, double Y, BuildingKind Kind)> _pois = new();
    /// <summary>
    /// The ring stays in landuse units; S converts building units into them, and L, T, R, B are its
    /// min X, min Y, max X, max Y for a quick reject.
    /// </summary>
    readonly List<(List<MvtPoint> Ring, double S, BuildingKind Kind, int L, int T, int R, int B)> _landuse = new();

    public static BuildingContext From(Dictionary<string, MvtLayer> layers, uint buildingExtent)
    {
        var c = new BuildingContext();
        if (layers.TryGetValue("poi", out var pois))
        {
            // Building units per POI unit: an extent of 4096 over 512 gives 8, so a POI at (10,
            // 20) is stored at (80, 160).
            double src = buildingExtent / (double)pois.Extent;
            foreach (var f in pois.Features)
            {
                if (f.Type != MvtGeomType.Point) continue;
                var kind = FromPoi(f.GetString("class"), f.GetString("subclass"));
                if (kind == BuildingKind.Default) continue;
                foreach (var ring in f.Rings)
                    foreach (var p in ring)
                        c._pois.Add((p.X * src, p.Y * src, kind));
            }
        }
        if (layers.TryGetValue("landuse", out var lu))
        {
            double src = buildingExtent / (double)lu.Extent;
            foreach (var f in lu.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                var kind = FromLanduse(f.GetString("class"));
                if (kind == BuildingKind.Default) continue;
                foreach (var poly in f.Polygons())
                {
                    // Holes are ignored, and a ring of fewer than three points encloses nothing.
                    if (poly.Count == 0 || poly[0].Count < 3) continue;
                    var ring = poly[0];
                    int l = int.MaxValue, t = int.MaxValue, r = int.MinValue, b = int.MinValue;
                    foreach (var p in ring) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y); }
                    c._landuse.Add((ring, src, kind, l, t, r, b));
                }
            }
        }
        return c;
    }

    /// <summary>
    /// Only a class missing from the lists falls back to the subclass, which can yield nothing but
    /// Church.
    /// </summary>
    static BuildingKind FromPoi(string? cls, string? sub) => cls switch
    {
        "place_of_worship" => BuildingKind.Church,
        "school" or "college" or "hospital" or "town_hall" or "library" or "museum" or "castle"
            or "art_gallery" or "theatre" or "cinema" or "music" or "attraction" or "post"
            => BuildingKind.Public,
        "shop" or "grocery" or "clothing_store" or "restaurant" or "cafe" or "fast_food"
            or "bar" or "beer" or "alcohol_shop" or "bakery" or "ice_cream" or "lodging"
            or "jewelry" or "books" or "furniture" or "hardware" or "car" or "laundry" or "pharmacy" or "bank"
            => BuildingKind.Shop,
        _ => sub is "church" or "chapel" or "cathedral" ? BuildingKind.Church : BuildingKind.Default
    };

    static BuildingKind FromLanduse(string? cls) => cls switch
    {
        "industrial" or "railway" or "quarry" or "garages" => BuildingKind.Industrial,
        "commercial" or "retail" => BuildingKind.Shop,
        "school" or "university" or "college" or "hospital" or "library" => BuildingKind.Public,
        // In residential areas only a small building counts as a house; `Classify` makes the call.
        "residential" or "suburb" or "neighbourhood" => BuildingKind.House,
        _ => BuildingKind.Default
    };

    /// <summary>
    /// The best known use of a building: a POI inside it first, then the landuse
    /// its centre lies in. Where neither says anything, a small building is taken
    /// for a house.
    /// </summary>
    public BuildingKind Classify(List<List<MvtPoint>> poly, double height, double areaM2)
    {
        if (poly.Count == 0 || poly[0].Count < 3) return BuildingKind.Default;
        var ring = poly[0];
        int l = int.MaxValue, t = int.MaxValue, r = int.MinValue, b = int.MinValue;
        foreach (var p in ring) { l = Math.Min(l, p.X); t = Math.Min(t, p.Y); r = Math.Max(r, p.X); b = Math.Max(b, p.Y); }

        // The first POI in list order that lies inside decides outright, skipping landuse and the
        // size test, so a large building holding a shop stays Shop.
        foreach (var (x, y, kind) in _pois)
            if (x >= l && x <= r && y >= t && y <= b && Contains(ring, x, y, 1)) return kind;

        // The centre is the mean of the ring's vertices.
        double cx = 0, cy = 0;
        foreach (var p in ring) { cx += p.X; cy += p.Y; }
        cx /= ring.Count; cy /= ring.Count;
        var land = BuildingKind.Default;
        foreach (var (lr, sc, kind, ll, lt, lr2, lb2) in _landuse)
        {
            // Dividing by S moves the centre into landuse units: (800, 1600) with S = 8 is tested
            // as (100, 200).
            double u = cx / sc, v = cy / sc;
            if (u < ll || u > lr2 || v < lt || v > lb2) continue;
            if (Contains(lr, u, v, 1)) { land = kind; break; }
        }
        // Both limits are inclusive: 9 m and 260 m² is small, 9.5 m is not.
        bool small = height <= 9 && areaM2 <= 260;   // up to three storeys
        // A residential area only confirms a small building; a large one there gets Default.
        if (land is BuildingKind.House) return small ? BuildingKind.House : BuildingKind.Default;
        if (land != BuildingKind.Default) return land;
        return small ? BuildingKind.House : BuildingKind.Default;
    }

    /// <summary>
    /// Even-odd ray casting toward +X, with ring coordinates multiplied by sc; the division runs
    /// only when the edge straddles y, so yj never equals yi there.
    /// </summary>
    static bool Contains(List<MvtPoint> ring, double x, double y, double sc)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            double xi = ring[i].X * sc, yi = ring[i].Y * sc;
            double xj = ring[j].X * sc, yj = ring[j].Y * sc;
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }
}
