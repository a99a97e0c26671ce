/*
 * Turns map data for one tile into meshes in local metres east and north. Build reads OpenMapTiles
 * vector layers and BuildOsmTile reads OSM-like buildings, ways and nodes, matching each building
 * to a register entry. Both start from Begin for the tile's bounds and share Street, House and
 * Signs. Each built house adds its outer ring and eaves to a shared list, so Signs must run after
 * every house. Boundaries fills its own mesh, and the helpers at the end turn lines and rings into
 * vertices and triangles in MeshData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;

namespace TelroRix.Shared.World;

/// <summary>Bygger världens meshar ur kartkakor.</summary>
public static class TileMeshBuilder
{
    /// <summary>Byggnader som fallerat i BuildOsmTile sedan start, och det senaste felet.</summary>
    public static int OsmErrors;
    /// <summary>
    /// OsmErrors is raised through Interlocked, so its count holds when BuildOsmTile runs on
    /// several threads; LastOsmError keeps whichever message was written last.
    /// </summary>
    public static string LastOsmError;

    /// <summary>
    /// Klipper en ring mot kakans kvadrat [0, extent]² (Sutherland–Hodgman). Färre än tre
    /// punkter tillbaka betyder att ringen ligger utanför.
    /// </summary>
    public static List<MvtPoint> ClipRingTo(List<MvtPoint> ring, int extent)
    {
        // Each pass builds a new list, so the caller's ring is never changed; the loop stops early
        // once a pass leaves no points.
        var pts = ring;
        for (int edge = 0; edge < 4 && pts.Count > 0; edge++)
        {
            // A convex clip edge adds at most one point per crossing, so a little spare capacity
            // avoids regrowth.
            var outPts = new List<MvtPoint>(pts.Count + 4);
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo pairs the last point with the first, so the ring is treated as closed
                // without a repeated end point.
                MvtPoint a = pts[i], b = pts[(i + 1) % pts.Count];
                // Example with extent 4096 against edge 0 (x ≥ 0): a = (-100, 0) and b = (100,
                // 200) lie on opposite sides, so only the crossing (0, 100) is added here, and b
                // follows as the next pair's a.
                bool ina = Inside(a, edge, extent), inb = Inside(b, edge, extent);
                if (ina) outPts.Add(a);
                if (ina != inb) outPts.Add(Cross(a, b, edge, extent));
            }
            // The next edge clips what this edge left, so after four passes the ring lies within
            // the whole square.
            pts = outPts;
        }
        // The result may have fewer than three points, or none; Local treats that as a ring
        // outside the tile.
        return pts;
    }

    /// <summary>
    /// Edges 0 to 3 are the left, right, top and bottom sides, with y = 0 the top; points on a side
    /// count as inside.
    /// </summary>
    static bool Inside(MvtPoint p, int edge, int extent) => edge switch
    {
        0 => p.X >= 0,
        1 => p.X <= extent,
        2 => p.Y >= 0,
        _ => p.Y <= extent,
    };

    /// <summary>
    /// Called only when a and b lie on opposite sides of the edge, so the denominators below are
    /// never zero.
    /// </summary>
    static MvtPoint Cross(MvtPoint a, MvtPoint b, int edge, int extent)
    {
        // v is the side's coordinate: 0 for the left and top edges, extent for the right and
        // bottom.
        double v = edge switch { 0 or 2 => 0, _ => extent };
        if (edge < 2)
        {
            // t is the share of a→b at which x reaches v, for example 0.5 when a.X = -100, b.X =
            // 100 and v = 0; y is then interpolated and rounded to whole tile units.
            double t = (v - a.X) / (b.X - a.X);
            return new MvtPoint((int)v, (int)Math.Round(a.Y + t * (b.Y - a.Y)));
        }
        // The same interpolation on y for the top and bottom edges.
        double s = (v - a.Y) / (b.Y - a.Y);
        return new MvtPoint((int)Math.Round(a.X + s * (b.X - a.X)), (int)v);
    }

    // Höjder över marken för de platta lagren, så att de inte flimrar mot varandra.
    const double WaterY = 0.02, GreenY = 0.03, PathY = 0.06, RoadY = 0.07, AsphaltY = 0.08, BorderY = 0.1;
    /// <summary>Wall UVs count window bays of 3 m across and storeys up.</summary>
    const double Bay = 1 / 3.0, Storey = 1 / OsmBuildings.LevelHeight;
    /// <summary>
    /// POI subclasses that Build records as historic points.
    /// </summary>
    static readonly HashSet<string> Historic = new() { "monument", "memorial", "castle", "ruins", "archaeological_site",
        "wayside_cross", "wayside_shrine", "boundary_stone", "fort", "city_gate", "manor" };
    /// <summary>Turned roofs: radius and height as shares of the roof's, from the eaves up.</summary>
    static readonly (double r, double y)[] ConeProfile = { (1, 0), (0, 1) },
        DomeProfile = { (1, 0), (0.97, 0.26), (0.87, 0.5), (0.71, 0.71), (0.5, 0.87), (0.26, 0.97), (0, 1) },
        OnionProfile = { (1, 0), (1.25, 0.18), (1.2, 0.38), (0.85, 0.58), (0.4, 0.78), (0.12, 0.9), (0, 1) };

    /// <summary>
    /// Världen ur en OpenMapTiles-kaka i lokala meter: vatten och grönt, gator och broar, husen
    /// ur byggnadslagret med sina skyltar, och bokföringen som spelet läser.
    /// </summary>
    public static TileMeshes Build(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y)
    {
        // Begin first, so the tile's bounds in metres are set before any mesh is filled.
        var t = Begin(frame, z, x, y);
        // Water polygons are filled unless marked as tunnels; a feature with no brunnel value is
        // kept. Local clips each polygon to the tile.
        if (layers.TryGetValue("water", out var wl))
            foreach (var f in wl.Features)
                if (f.Type == MvtGeomType.Polygon && f.GetString("brunnel") != "tunnel")
                    foreach (var poly in f.Polygons()) Fill(t.Water, Local(poly, wl.Extent, frame, z, x, y), WaterY);
        // Both green layers are read in turn, and only grass, park, pitch and playground classes
        // are filled.
        foreach (var ln in new[] { "landcover", "landuse" })
            if (layers.TryGetValue(ln, out var gl))
                foreach (var f in gl.Features)
                    if (f.Type == MvtGeomType.Polygon && f.GetString("class") is "grass" or "park" or "pitch" or "playground")
                        foreach (var poly in f.Polygons()) Fill(t.Green, Local(poly, gl.Extent, frame, z, x, y), GreenY);
        // Street lines are converted unclipped; a missing layer counts as 1, there is no width so
        // the class width applies, and both ends of a bridge ramp down.
        if (layers.TryGetValue("transportation", out var tl))
            foreach (var f in tl.Features)
                if (f.Type == MvtGeomType.LineString && f.GetString("brunnel") != "tunnel")
                    foreach (var line in f.Rings)
                        Street(t, f.GetString("class"), f.GetString("surface"), f.GetString("brunnel") == "bridge", f.GetDouble("layer", 1), null,
                            line.ConvertAll(p => frame.TilePointToLocal(z, x, y, p.X, p.Y, tl.Extent)), false, false);

        // Without a building layer the extent falls back to 4096, and the context is built with
        // that same extent.
        t.BuildingExtent = layers.TryGetValue("building", out var bl) ? bl.Extent : 4096;
        t.Context = BuildingContext.From(layers, t.BuildingExtent);
        // Outer rings and eaves of built houses, which Signs searches for the nearest wall.
        var houses = new List<(List<(double e, double n)> Ring, double Eaves)>();
        if (bl != null)
            foreach (var f in bl.Features)
            {
                // Only polygons are built; hide_3d written as true or True drops the feature.
                if (f.Type != MvtGeomType.Polygon || f.GetString("hide_3d") is "true" or "True") continue;
                // The tile's attributes are copied under OSM tag names, so OsmBuildings.Spec reads
                // them the same way as OSM data.
                var b = new OsmBuilding();
                Tag(b, "height", f, "render_height");
                Tag(b, "min_height", f, "render_min_height");
                Tag(b, "building:colour", f, "colour");
                foreach (var poly in f.Polygons())
                {
                    var rings = Local(poly, bl.Extent, frame, z, x, y);
                    // An empty result means the outer ring fell outside the tile.
                    if (rings.Count == 0) continue;
                    double area = Area(rings);
                    // The seed is the feature id modulo 100003, so one building gets the same pick
                    // of walls and roof each time it is built. The context classifies the
                    // unclipped tile-unit polygon.
                    House(t, b, rings, area, t.Context.Classify(poly, f.GetDouble("render_height"), area), (int)(f.Id % 100003), null, houses);
                    // Counts polygons, so a multipolygon feature adds more than one.
                    t.BuildingCount++;
                }
            }
        // Address nodes come after the houses, since each sign needs a wall to stand on.
        t.AddressNodes = OvertureTile.NodesFromOpenMapTiles(layers, z, x, y);
        Signs(t, frame, t.AddressNodes, houses);
        // A POI counts as historic when its subclass is in Historic; its first point gives the
        // position.
        if (layers.TryGetValue("poi", out var pl))
            foreach (var f in pl.Features)
                if (f.Rings.Count > 0 && f.Rings[0].Count > 0 && Historic.Contains(f.GetString("subclass") ?? ""))
                {
                    var (e, n) = frame.TilePointToLocal(z, x, y, f.Rings[0][0].X, f.Rings[0][0].Y, pl.Extent);
                    t.HistoricPoints.Add((e, n, f.GetString("subclass")));
                }
        return t;
    }

    /// <summary>
    /// Det detaljerade lagret ur OSM-lika data (Overture): varje hus kopplat mot byggnadsregistret,
    /// med väggar och takform; gator och broar; staket, häckar och murar; skyltar ur noderna.
    /// Ett hus som fallerar räknas i OsmErrors och resten byggs ändå.
    /// </summary>
    public static TileMeshes BuildOsmTile(OsmTileData data, LocalFrame frame, int z, int x, int y, BuildingContext ctx, uint buildingExtent)
    {
        // The context and extent come from the caller; TileUnit converts footprints into that
        // extent so the context can read them.
        var t = Begin(frame, z, x, y);
        t.Context = ctx;
        t.BuildingExtent = buildingExtent;
        var houses = new List<(List<(double e, double n)> Ring, double Eaves)>();
        foreach (var b in data.Buildings)
            try
            {
                // Rings go from latitude and longitude straight to local metres; they are not
                // clipped to the tile.
                List<List<(double e, double n)>> rings = b.Rings.ConvertAll(r => r.ConvertAll(p => frame.ToLocal(p.lat, p.lon)));
                // The register entry is looked up and applied before height is read, so its values
                // can feed the height below.
                var reg = Register(data.Bbr, b);
                OsmBuildings.FillFromRegister(b, reg);
                double area = Area(rings);
                // Height is the height tag, else levels times LevelHeight, else 0.
                double h = OsmBuildings.Length(b.Get("height")) ?? (OsmBuildings.Num(b.Get("building:levels")) ?? 0) * OsmBuildings.LevelHeight;
                // Only the outer ring is put into tile units for classification.
                var tile = b.Rings[0].ConvertAll(p => TileUnit(p.lat, p.lon, z, x, y, buildingExtent));
                // Without a context every building is Default.
                var kind = ctx?.Classify(new List<List<MvtPoint>> { tile }, h, area) ?? BuildingKind.Default;
                // Math.Abs keeps the seed non-negative for negative ids.
                House(t, b, rings, area, kind, (int)(Math.Abs(b.Id) % 100003), reg?.BuiltFrom, houses);
                t.OsmBuildings++;
                // Buildings with no register entry stop here; only matched ones count in
                // RegisterMatches.
                if (reg == null) continue;
                t.RegisterMatches++;
                // A heritage sign is placed at the register's own point, only when RegisterName
                // gives a name.
                if (BuildingFootprints.RegisterName(reg.Name) is string name)
                {
                    var (e, n) = frame.ToLocal(reg.Lat, reg.Lon);
                    Sign(t, houses, e, n, SignKind.Heritage, name, reg.YearLabel, 1.8, reg.Uri);
                }
            }
            catch (Exception e)
            {
                // A failing building is counted and the loop goes on with the next; meshes already
                // added for it are not taken back.
                Interlocked.Increment(ref OsmErrors);
                LastOsmError = e.Message;
            }
        foreach (var w in data.Ways)
        {
            // Ways are converted whole, without clipping.
            List<(double e, double n)> line = w.Points.ConvertAll(p => frame.ToLocal(p.lat, p.lon));
            if (w.Get("highway") is string hw)
            {
                // Any tunnel value other than no, or covered=yes, leaves the way out.
                if (w.Get("tunnel") is not (null or "no") || w.Get("covered") == "yes") continue;
                bool bridge = w.Get("bridge") is not (null or "no");
                // Street returns false for classes without a width and for lines under two points,
                // so these set no flag and count no bridge.
                if (!Street(t, hw, w.Get("surface"), bridge, OsmBuildings.Num(w.Get("layer")) ?? 1, OsmBuildings.Length(w.Get("width")),
                        line, w.OpenStart, w.OpenEnd)) continue;
                t.HasOsmStreets = true;
                if (bridge) t.Bridges++;
            }
            else Barrier(t, w, line);
        }
        // Signs come last, so every house of the tile is in the list.
        Signs(t, frame, data.Nodes, houses);
        return t;
    }

    /// <summary>Gränslinjerna (riksgränser) i kakan som band av given bredd, för kartan över Europa.</summary>
    public static MeshData Boundaries(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y, double widthMeters)
    {
        // A missing admin_level counts as 2 and a missing maritime as 0, so untagged lines are
        // drawn as land borders.
        var m = new MeshData();
        if (layers.TryGetValue("boundary", out var bl))
            foreach (var f in bl.Features)
                if (f.Type == MvtGeomType.LineString && f.GetDouble("admin_level", 2) <= 2 && f.GetDouble("maritime") == 0)
                    foreach (var line in f.Rings)
                        if (line.Count > 1)
                            Ribbon(m, Flat(line.ConvertAll(p => frame.TilePointToLocal(z, x, y, p.X, p.Y, bl.Extent))), widthMeters / 2, BorderY, 1);
        return m;
    }

    static TileMeshes Begin(LocalFrame frame, int z, int x, int y)
    {
        // Tile units with extent 1 give the north-west corner (0, 0) and the south-east corner (1,
        // 1); min and max sort them, since north falls as tile y grows.
        var (e0, n0) = frame.TilePointToLocal(z, x, y, 0, 0, 1);
        var (e1, n1) = frame.TilePointToLocal(z, x, y, 1, 1, 1);
        return new TileMeshes
        {
            Z = z, X = x, Y = y,
            MinEast = Math.Min(e0, e1), MaxEast = Math.Max(e0, e1), MinNorth = Math.Min(n0, n1), MaxNorth = Math.Max(n0, n1),
        };
    }

    /// <summary>
    /// Only present, non-null values are copied; the invariant culture keeps a height such as 12.5
    /// written with a dot.
    /// </summary>
    static void Tag(OsmBuilding b, string key, MvtFeature f, string from)
    {
        if (f.Tags.TryGetValue(from, out var v) && v != null) b.Tags[key] = Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    /// <summary>A polygon clipped to the tile, in local metres; empty when its outer ring lies outside.</summary>
    static List<List<(double e, double n)>> Local(List<List<MvtPoint>> poly, uint extent, LocalFrame frame, int z, int x, int y)
    {
        // The first ring of poly is the outer ring and any others are holes.
        var rings = new List<List<(double e, double n)>>();
        foreach (var r in poly)
        {
            // Each ring is clipped on its own to the tile's square.
            var c = ClipRingTo(r, (int)extent);
            if (c.Count < 3)
            {
                // An outer ring clipped away ends the polygon with nothing returned; a hole
                // clipped away is just dropped.
                if (rings.Count == 0) break;
                continue;
            }
            rings.Add(c.ConvertAll(p => frame.TilePointToLocal(z, x, y, p.X, p.Y, extent)));
        }
        return rings;
    }

    /// <summary>A point in the tile's own units, as the building context reads it.</summary>
    static MvtPoint TileUnit(double lat, double lon, int z, int x, int y, uint extent)
    {
        // The slippy-map formula without flooring, less the tile's own x and y, in tile units: a
        // point on the tile's west edge gives 0 and one on its east edge gives extent; points
        // outside give values below 0 or above extent.
        double n = 1 << z, r = lat * Math.PI / 180;
        return new MvtPoint((int)Math.Round(((lon + 180) / 360 * n - x) * extent),
            (int)Math.Round(((1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n - y) * extent));
    }

    /// <summary>
    /// The register entry of a building: one inside its outline, else the nearest within
    /// RegisterMaxMeters of its centre.
    /// </summary>
    static BbrBuilding Register(List<BbrBuilding> bbr, OsmBuilding b)
    {
        // Distances are measured from the building's centroid.
        var (lat, lon) = b.Centroid();
        BbrBuilding best = null;
        // Starting at the limit, only entries nearer than RegisterMaxMeters can become best.
        double bd = BuildingFootprints.RegisterMaxMeters;
        foreach (var r in bbr)
        {
            // A cheap box filter before distances: 0.002 degrees of latitude is about 220 m.
            if (Math.Abs(r.Lat - lat) > 0.002 || Math.Abs(r.Lon - lon) > 0.004) continue;
            // An entry inside the outer ring wins at once, the first such in list order.
            if (OsmBuildings.Contains(b.Rings[0], r.Lat, r.Lon)) return r;
            double d = BuildingFootprints.Meters(r.Lat, r.Lon, lat, lon);
            // Strict comparison, so of equally near entries the earlier one stays.
            if (d < bd) { bd = d; best = r; }
        }
        return best;
    }

    /// <summary>
    /// A street, path or bridge as a band by class and surface; false when the class gets none. A
    /// bridge deck rises from its ends on land to 2 m a layer, with stone parapets and underside.
    /// </summary>
    static bool Street(TileMeshes t, string cls, string surface, bool bridge, double layer, double? width,
        List<(double e, double n)> pts, bool openStart, bool openEnd)
    {
        // Half width in metres and the default surface kind: 0 asphalt, 1 road stone, 2 path.
        var (half, kind) = cls switch
        {
            "motorway" or "trunk" or "primary" => (6.5, 0),
            "secondary" => (5.5, 0),
            "tertiary" => (4.5, 0),
            "minor" or "residential" or "unclassified" or "living_street" => (3.5, 1),
            "service" or "pedestrian" => (2.5, 1),
            "path" or "footway" or "cycleway" or "steps" or "track" or "bridleway" => (1.6, 2),
            _ => (0.0, 0),
        };
        // Unknown classes get half width 0 and no band.
        if (half == 0 || pts.Count < 2) return false;
        // A width tag replaces the class width; a null width compares false and keeps it.
        if (width > 0) half = width.Value / 2;
        // A known surface overrides the class's kind; any other value keeps it.
        kind = surface switch
        {
            "asphalt" or "concrete" => 0,
            "sett" or "cobblestone" or "paving_stones" or "unhewn_cobblestone" => 1,
            "unpaved" or "gravel" or "fine_gravel" or "compacted" or "dirt" or "ground" or "earth" or "grass" or "sand" => 2,
            _ => kind,
        };
        // Flat drops repeated points, since a zero-length segment has no direction for Offset.
        var line = Flat(pts);
        if (!bridge)
        {
            // The mesh and lift follow the kind, asphalt topmost, so overlapping bands do not
            // flicker.
            Ribbon(kind == 0 ? t.Asphalt : kind == 1 ? t.Roads : t.Paths, line, half, kind == 0 ? AsphaltY : kind == 1 ? RoadY : PathY, 1);
            return true;
        }
        // Points every 4 m or less give the deck's ramps enough vertices to slope.
        line = Dense(line, 4);
        // The deck reaches 2 m per layer, at least 2 m.
        double deck = 2 * Math.Max(1, layer), total = 0, s = 0;
        for (int i = 1; i < line.Count; i++) total += Dist(line[i - 1], line[i]);
        // Ramps are at most 20 m and at most a third of the bridge; the tiny term keeps a
        // zero-length bridge from dividing by zero.
        double ramp = Math.Min(20, total / 3) + 1e-9;
        for (int i = 0; i < line.Count; i++)
        {
            if (i > 0) s += Dist(line[i - 1], line[i]);
            // Example: a 90 m bridge of layer 1 has 20 m ramps, so 10 m from a closed end the deck
            // is 1 m high and in the middle 2 m. An open end, where the way continues past the
            // data, stays at full height.
            double k = Math.Min(1, Math.Min(openStart ? 1 : s / ramp, openEnd ? 1 : (total - s) / ramp));
            line[i] = (line[i].e, line[i].n, deck * k);
        }
        // Asphalt decks go to BridgeAsphalt; cobbled and path decks go to BridgeCobble.
        Ribbon(kind == 0 ? t.BridgeAsphalt : t.BridgeCobble, line, half, 0.1, 1);
        // The underside sits 0.5 m below the deck and faces down.
        Ribbon(t.BridgeStone, line, half, -0.5, -1);
        // Parapets 0.3 m thick stand inset on both sides, from 0.5 m below the deck to 1.1 m above
        // it.
        Wall(t.BridgeStone, line, half - 0.15, 0.15, -0.5, 1.1);
        Wall(t.BridgeStone, line, 0.15 - half, 0.15, -0.5, 1.1);
        return true;
    }

    /// <summary>Fences, hedges and walls along a barrier way, and ruins as low stone walls; gates and ruins are counted.</summary>
    static void Barrier(TileMeshes t, OsmWay w, List<(double e, double n)> pts)
    {
        // Ways with no barrier tag fall back to their historic tag, which is how ruins get here.
        string kind = w.Get("barrier") ?? w.Get("historic");
        bool metal = w.Get("material") is "metal" or "steel" or "iron" or "wrought_iron" or "chain_link";
        // Mesh, half thickness and default height. The non-metal fence arm comes first, so metal
        // fences fall to the metal arm.
        var (m, half, top) = kind switch
        {
            "hedge" => (t.Hedges, 0.45, 1.4),
            "city_wall" => (t.StoneWalls, 0.9, 5.0),
            "wall" or "retaining_wall" => (t.StoneWalls, 0.25, 1.2),
            "ruins" => (t.StoneWalls, 0.3, 0.9),
            "guard_rail" => (t.FenceMetal, 0.03, 0.8),
            "fence" when !metal => (t.FenceWood, 0.04, 1.2),
            "fence" or "gate" or "swing_gate" or "lift_gate" or "sliding_gate" => (t.FenceMetal, 0.03, 1.3),
            _ => (null, 0.0, 0.0),
        };
        // Unknown kinds have no mesh; kind is never null past this line.
        if (m == null || pts.Count < 2) return;
        // A height tag replaces the default height.
        Wall(m, Flat(pts), 0, half, 0, OsmBuildings.Length(w.Get("height")) ?? top);
        t.Barriers++;
        // Matches gate and every kind ending in _gate.
        if (kind.EndsWith("gate")) t.GateCount++;
        // Ruins count either as historic=ruins or ruins=yes, and are marked at the way's first
        // point.
        if (kind != "ruins" && w.Get("ruins") != "yes") return;
        t.Ruins++;
        t.HistoricPoints.Add((pts[0].e, pts[0].n, "ruins"));
    }

    /// <summary>
    /// One building: its spec from tags, register and context; walls from the base up to the roof
    /// line; the roof in its shape. The roof is a height field across (v) and along (u) the ridge,
    /// over the footprint's triangles cut along the field's bends, so every piece is flat. Cones,
    /// domes and onions are turned about the middle on a flat roof.
    /// </summary>
    static void House(TileMeshes t, OsmBuilding b, List<List<(double e, double n)>> rings, double area, BuildingKind ctxKind, int seed,
        int? year, List<(List<(double e, double n)> Ring, double Eaves)> houses)
    {
        // Outer ring anticlockwise, holes clockwise, so every wall from Side faces away from the
        // building, also into a courtyard.
        for (int i = 0; i < rings.Count; i++)
            if (RingArea(rings[i]) > 0 != (i == 0)) rings[i].Reverse();
        // The longest edge of the outer ring sets the first guess for the ridge direction.
        var o = rings[0];
        double ue = 0, un = 0, longest = 0;
        for (int i = 0; i < o.Count; i++)
        {
            var q = o[(i + 1) % o.Count];
            if (Len(q.e - o[i].e, q.n - o[i].n) > longest) (longest, (ue, un)) = (Len(q.e - o[i].e, q.n - o[i].n), Dir(o[i].e, o[i].n, q.e, q.n));
        }
        // Half length hl runs along that edge and half width hw across it; Spec gets the smaller
        // one.
        var (uc, vc, hl, hw) = Box(o, ue, un);
        var s = OsmBuildings.Spec(b, area, Math.Min(hl, hw), ctxKind, seed, year);
        t.KindCounts[(int)s.Kind]++;
        // Nocken längs huset, tvärs med roof:orientation=across, eller vänd mot roof:direction.
        if (s.Direction is double d) (ue, un) = (Math.Cos(d * Math.PI / 180), -Math.Sin(d * Math.PI / 180));
        else if (s.Across != hl < hw) (ue, un) = (-un, ue);
        (uc, vc, hl, hw) = Box(o, ue, un);

        // Cone, dome and onion shapes and zero roof height get no cuts and Rise 0, so the
        // footprint is capped flat at the eaves.
        var sh = s.Shape;
        double rh = s.RoofHeight, eaves = s.Eaves;
        bool turned = sh is RoofShape.Cone or RoofShape.Dome or RoofShape.Onion;
        var cuts = turned || rh <= 0 ? new List<(double a, double b, double c)>() : Cuts(sh, hl, hw);
        double Rise(double u, double v) => turned ? 0 : rh * RiseOf(sh, u, v, hl, hw);
        (double u, double v) Fwd(double e, double n) => (e * ue + n * un - uc, -e * un + n * ue - vc);
        (double x, double y, double z) Lift(double u, double v) =>
            ((u + uc) * ue - (v + vc) * un, eaves + Rise(u, v), (u + uc) * un + (v + vc) * ue);

        // Wall texture from the spec, else by kind, else by seed: even seeds take GenericWalls and
        // odd seeds 1, 3 or 5, for example seed 7 gives 1.
        int wi = s.Wall >= 0 ? s.Wall : s.Kind switch
        {
            BuildingKind.Church => TileMeshes.ChurchWall,
            BuildingKind.Industrial => TileMeshes.IndustrialWall,
            _ => seed % 2 == 0 ? TileMeshes.GenericWalls : seed % 6,
        };
        // Roof texture from the spec, else copper for churches, dark for flat roofs, else one of
        // three by seed.
        int ri = s.Roof >= 0 ? s.Roof : s.Kind == BuildingKind.Church ? TileMeshes.CopperRoof
            : sh == RoofShape.Flat ? TileMeshes.DarkRoof : new[] { TileMeshes.TileRoof, TileMeshes.TinRoof, TileMeshes.DarkRoof }[seed % 3];
        MeshData walls = t.Walls[wi], roof = t.Roofs[ri];

        // Walls are raised on every ring, holes included.
        foreach (var r in rings)
        {
            // The distance along the ring carries across edges, so the wall texture runs on
            // without jumps.
            double along = 0;
            for (int i = 0; i < r.Count; i++)
            {
                var (pu, pv) = Fwd(r[i].e, r[i].n);
                var (qu, qv) = Fwd(r[(i + 1) % r.Count].e, r[(i + 1) % r.Count].n);
                // Each edge is split where it crosses a cut line, as a share 0..1 of the edge, so
                // the wall top follows the roof's bends.
                var at = new List<double> { 0, 1 };
                foreach (var (a, bb, c) in cuts)
                {
                    double fp = a * pu + bb * pv - c, fq = a * qu + bb * qv - c;
                    if (fp * fq < 0) at.Add(fp / (fp - fq));
                }
                at.Sort();
                for (int k = 1; k < at.Count; k++)
                {
                    var p = Lift(pu + (qu - pu) * at[k - 1], pv + (qv - pv) * at[k - 1]);
                    var q = Lift(pu + (qu - pu) * at[k], pv + (qv - pv) * at[k]);
                    // Each piece runs from MinHeight to the roof line at its two ends; UVs count
                    // bays and storeys.
                    Side(walls, p.x, p.z, q.x, q.z, s.MinHeight, s.MinHeight, p.y, q.y, along, Bay, Storey);
                    along += Len(q.x - p.x, q.z - p.z);
                }
            }
        }

        // The footprint with its holes is triangulated in east and north, then each triangle is
        // taken into roof coordinates.
        var holes = new List<int>();
        var xy = Coords(rings, holes);
        var tri = Earcut.Triangulate(xy, holes);
        var pieces = new List<List<(double u, double v)>>();
        for (int i = 0; i + 2 < tri.Count; i += 3)
            pieces.Add(new List<(double u, double v)>
                { Fwd(xy[2 * tri[i]], xy[2 * tri[i] + 1]), Fwd(xy[2 * tri[i + 1]], xy[2 * tri[i + 1] + 1]), Fwd(xy[2 * tri[i + 2]], xy[2 * tri[i + 2] + 1]) });
        // Each cut splits every piece on both sides; halves of a convex piece stay convex, as Half
        // needs, and in the end each piece lies in one plane of RiseOf.
        foreach (var cut in cuts)
        {
            var next = new List<List<(double u, double v)>>();
            foreach (var p in pieces)
                for (int side = -1; side <= 1; side += 2)
                    if (Half(p, cut, side) is { Count: >= 3 } h) next.Add(h);
            pieces = next;
        }
        // A point far below the house, so Face turns every roof triangle away from it, upwards.
        var below = Lift(0, 0);
        below.y = -1e5;
        foreach (var p in pieces)
            for (int k = 2; k < p.Count; k++)
                Face(roof, Lift(p[0].u, p[0].v), Lift(p[k - 1].u, p[k - 1].v), Lift(p[k].u, p[k].v), below);
        // Turned roofs are 16 segments of 22.5 degrees around the box's middle, with radius the
        // smaller half size.
        if (turned)
        {
            var prof = sh == RoofShape.Cone ? ConeProfile : sh == RoofShape.Dome ? DomeProfile : OnionProfile;
            var mid = Lift(0, 0);
            double rad = Math.Min(hl, hw);
            (double x, double y, double z) At(int k, int j) =>
                (mid.x + Math.Cos(k * Math.PI / 8) * rad * prof[j].r, eaves + rh * prof[j].y, mid.z + Math.Sin(k * Math.PI / 8) * rad * prof[j].r);
            // The raised middle is the point Face turns the surfaces away from.
            mid.y += rh * 0.3;
            for (int j = 1; j < prof.Length; j++)
                for (int k = 0; k < 16; k++)
                {
                    // Two triangles join each segment between profile rows j-1 and j; k + 1 = 16
                    // gives the same point as k = 0, closing the turn.
                    Face(roof, At(k, j - 1), At(k + 1, j - 1), At(k + 1, j), mid);
                    Face(roof, At(k, j - 1), At(k + 1, j), At(k, j), mid);
                }
        }
        // Added last, so Sign only finds whole houses.
        houses.Add((o, eaves));
    }

    /// <summary>The roof's height at (u, v) from the middle, as a share of its full height.</summary>
    static double RiseOf(RoofShape sh, double u, double v, double hl, double hw)
    {
        // Skillion: a single slope across the ridge, full height at v = -hw and none at v = hw.
        if (sh == RoofShape.Skillion) return (1 - v / hw) / 2;
        // Pyramid: full height at the middle, falling to 0 on every side of the box.
        if (sh == RoofShape.Pyramidal) return 1 - Math.Max(Math.Abs(u) / hl, Math.Abs(v) / hw);
        // Gable: 1 on the ridge v = 0 and 0 at the eaves |v| = hw.
        double x = 1 - Math.Abs(v) / hw;
        // Hips slope in from the ends as steeply as the sides: hl = 10, hw = 4, u = 8, v = 0 gives
        // min(1, 0.5) = 0.5.
        if (sh is RoofShape.Hipped or RoofShape.Mansard) x = Math.Min(x, (hl - Math.Abs(u)) / hw);
        x = Math.Clamp(x, 0, 1);
        // Example: a gambrel at x = 0.2 gives Bend(0.2, 0.4, 0.75) = 0.375. A round roof is a
        // quarter circle in x.
        return sh switch
        {
            RoofShape.Gambrel => Bend(x, 0.4, 0.75),
            RoofShape.Mansard => Bend(x, 0.3, 0.85),
            RoofShape.Round => Math.Sqrt(x * (2 - x)),
            _ => x,
        };
    }

    /// <summary>Steep to (x0, y0), then gentle up to (1, 1).</summary>
    static double Bend(double x, double x0, double y0) => x < x0 ? x * y0 / x0 : y0 + (x - x0) * (1 - y0) / (1 - x0);

    /// <summary>The lines a·u + b·v = c along which a roof shape bends.</summary>
    static List<(double a, double b, double c)> Cuts(RoofShape sh, double hl, double hw)
    {
        // A skillion is one plane and needs no cuts.
        var k = new List<(double a, double b, double c)>();
        if (sh == RoofShape.Skillion) return k;
        // Every other shape bends at the ridge v = 0.
        k.Add((0, 1, 0));
        if (sh == RoofShape.Pyramidal)
        {
            // Pyramid: also u = 0 and the diagonals hw·u = ±hl·v through the box corners.
            k.Add((1, 0, 0)); k.Add((hw, -hl, 0)); k.Add((hw, hl, 0));
            return k;
        }
        bool hip = sh is RoofShape.Hipped or RoofShape.Mansard;
        // Break points in x: the bends of gambrel and mansard, and for round roofs x = 1 − cos θ
        // at 22.5, 45 and 67.5 degrees, where √(x(2 − x)) = sin θ, so the arc is faced in equal
        // angles.
        var at = sh switch
        {
            RoofShape.Gambrel => new[] { 0.4 },
            RoofShape.Mansard => new[] { 0.3 },
            RoofShape.Round => new[] { 1 - Math.Cos(Math.PI / 8), 1 - Math.Cos(Math.PI / 4), 1 - Math.Cos(3 * Math.PI / 8) },
            _ => Array.Empty<double>(),
        };
        foreach (var x in at)
        {
            // x is constant where |v| = (1 − x)·hw, one line on each side of the ridge.
            k.Add((0, 1, (1 - x) * hw)); k.Add((0, 1, (x - 1) * hw));
            // On the hip ends x is constant where |u| = hl − x·hw.
            if (hip) { k.Add((1, 0, hl - x * hw)); k.Add((1, 0, x * hw - hl)); }
        }
        if (hip)
        {
            // The hip lines are where the side and end slopes meet, |u| − |v| = hl − hw, one for
            // each corner.
            double d = hl - hw;
            k.Add((1, 0, 0)); k.Add((1, -1, d)); k.Add((1, 1, d)); k.Add((-1, 1, d)); k.Add((-1, -1, d));
        }
        return k;
    }

    /// <summary>The part of a convex polygon where side·(a·u + b·v − c) ≥ 0.</summary>
    static List<(double u, double v)> Half(List<(double u, double v)> poly, (double a, double b, double c) l, int side)
    {
        // As ClipRingTo but against one line; points on the line stay on both sides.
        var o = new List<(double u, double v)>();
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            double fp = side * (l.a * p.u + l.b * p.v - l.c), fq = side * (l.a * q.u + l.b * q.v - l.c);
            if (fp >= 0) o.Add(p);
            if (fp * fq < 0) o.Add((p.u + (q.u - p.u) * fp / (fp - fq), p.v + (q.v - p.v) * fp / (fp - fq)));
        }
        return o;
    }

    /// <summary>The middle and half sizes of a ring's box along u = (ue, un) and v to its left.</summary>
    static (double uc, double vc, double hl, double hw) Box(List<(double e, double n)> r, double ue, double un)
    {
        // Projects each point on u and its left normal v and keeps the extremes.
        double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
        foreach (var p in r)
        {
            double u = p.e * ue + p.n * un, v = -p.e * un + p.n * ue;
            u0 = Math.Min(u0, u); u1 = Math.Max(u1, u); v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
        }
        // Half sizes are at least 0.01 m, so RiseOf's divisions by hl and hw never divide by zero.
        return ((u0 + u1) / 2, (v0 + v1) / 2, Math.Max((u1 - u0) / 2, 0.01), Math.Max((v1 - v0) / 2, 0.01));
    }

    /// <summary>Signs from nodes on the nearest wall: a shop's name, a house number, or a historic place's name.</summary>
    static void Signs(TileMeshes t, LocalFrame frame, List<OsmNode> nodes, List<(List<(double e, double n)> Ring, double Eaves)> houses)
    {
        // A historic point is recorded for every node with a historic tag, signed or not.
        foreach (var nd in nodes)
        {
            var (e, n) = frame.ToLocal(nd.Lat, nd.Lon);
            string name = nd.Get("name"), num = nd.Get("addr:housenumber"), hist = nd.Get("historic");
            if (hist != null) t.HistoricPoints.Add((e, n, hist));
            // One sign per node: a shop with a name, else a house number with its street, else a
            // historic name or inscription with its start date.
            if (nd.Get("shop") != null && name != null) Sign(t, houses, e, n, SignKind.Shop, name, null, 3.0, null);
            else if (num != null) Sign(t, houses, e, n, SignKind.Number, num, nd.Get("addr:street"), 2.4, null);
            else if (hist != null && (name ?? nd.Get("inscription")) is string text)
                Sign(t, houses, e, n, SignKind.Heritage, text, nd.Get("start_date"), 1.8, null);
        }
    }

    /// <summary>A sign on the wall nearest (e, n): of the building around it, else of one within NumberEdgeMeters.</summary>
    static void Sign(TileMeshes t, List<(List<(double e, double n)> Ring, double Eaves)> houses, double e, double n, SignKind kind,
        string text, string sub, double y, string uri)
    {
        // best starts at NumberEdgeMeters, so only walls nearer than that qualify; len stays 0
        // when none does.
        double best = BuildingFootprints.NumberEdgeMeters, se = 0, sn = 0, oe = 0, on = 0, len = 0, eaves = 0;
        foreach (var (r, h) in houses)
        {
            // Houses whose first vertex is over 200 m off on either axis are skipped.
            if (Math.Abs(r[0].e - e) > 200 || Math.Abs(r[0].n - n) > 200) continue;
            // Inside a house, its walls count 1000 m nearer, so the enclosing building wins over
            // nearer walls of its neighbours.
            double inside = OsmBuildings.Contains(r, e, n) ? 1000 : 0;
            for (int i = 0; i < r.Count; i++)
            {
                var p = r[i];
                var q = r[(i + 1) % r.Count];
                double de = q.e - p.e, dn = q.n - p.n, l = Len(de, dn);
                if (l < 1e-6) continue;
                // k is the projection's share along the edge, clamped to it, and d the distance to
                // that nearest point.
                double k = Math.Clamp(((e - p.e) * de + (n - p.n) * dn) / (l * l), 0, 1), d = Len(e - p.e - k * de, n - p.n - k * dn) - inside;
                // (oe, on) is the edge's right normal, outwards on the anticlockwise outer rings
                // House leaves.
                if (d < best) (best, se, sn, oe, on, len, eaves) = (d, p.e + k * de, p.n + k * dn, dn / l, -de / l, l, h);
            }
        }
        if (len == 0) return;
        // The sign stands 5 cm out from the wall and at least 0.4 m below the eaves; yaw 0 faces
        // north and 90 east; it may be 0.3 m narrower than its edge.
        t.Signs.Add(new FacadeSign
        {
            E = se + oe * 0.05, N = sn + on * 0.05, Y = Math.Min(y, eaves - 0.4),
            Yaw = Math.Atan2(oe, on) * 180 / Math.PI, MaxWidth = len - 0.3,
            Kind = kind, Text = text, Sub = sub, RegisterUri = uri,
        });
    }

    /// <summary>A flat strip of half width `half` along a line, `lift` above it, facing up (1) or down (-1); UVs in metres.</summary>
    static void Ribbon(MeshData m, List<(double e, double n, double y)> line, double half, double lift, int up)
    {
        // Two vertices per line point, left then right, with UVs as metres east and north.
        var l = Offset(line, half);
        var r = Offset(line, -half);
        int v0 = m.VertexCount;
        for (int i = 0; i < line.Count; i++)
        {
            m.AddVertex(l[i].e, line[i].y + lift, l[i].n, 0, up, 0, l[i].e, l[i].n);
            m.AddVertex(r[i].e, line[i].y + lift, r[i].n, 0, up, 0, r[i].e, r[i].n);
        }
        // Two triangles per pair of points: 3 points give 6 vertices and 4 triangles.
        for (int i = v0; i + 3 < m.VertexCount; i += 2)
        {
            m.AddTriangle(i, i + 1, i + 2, 0, up, 0);
            m.AddTriangle(i + 1, i + 3, i + 2, 0, up, 0);
        }
    }

    /// <summary>A wall of half thickness `half` along a line, its middle `off` metres to the left, from bottom to top above the line.</summary>
    static void Wall(MeshData m, List<(double e, double n, double y)> line, double off, double half, double bottom, double top)
    {
        // Two faces around the moved middle line, each facing outwards, and a strip on top; the
        // ends get no face.
        var mid = Offset(line, off);
        var l = Offset(mid, half);
        var r = Offset(mid, -half);
        double s = 0;
        for (int i = 1; i < mid.Count; i++)
        {
            double ya = mid[i - 1].y, yb = mid[i].y;
            // Right face runs p→q so Side faces right; the left face runs q→p to face left.
            Side(m, r[i - 1].e, r[i - 1].n, r[i].e, r[i].n, ya + bottom, yb + bottom, ya + top, yb + top, s, 1, 1);
            Side(m, l[i].e, l[i].n, l[i - 1].e, l[i - 1].n, yb + bottom, ya + bottom, yb + top, ya + top, s, 1, 1);
            // The distance along the middle line keeps the texture running on.
            s += Dist(mid[i - 1], mid[i]);
        }
        Ribbon(m, mid, half, top, 1);
    }

    /// <summary>An upright quad over p→q facing to its right (outwards on an anticlockwise ring); UVs are metres times su along and sv up.</summary>
    static void Side(MeshData m, double pe, double pn, double qe, double qn, double pb, double qb, double pt, double qt, double s0, double su, double sv)
    {
        // Edges under a micrometre add nothing.
        double l = Len(qe - pe, qn - pn);
        if (l < 1e-6) return;
        // The normal (dn, −de) points to the right of p→q.
        double nx = (qn - pn) / l, nz = (pe - qe) / l;
        int i = m.AddVertex(pe, pb, pn, nx, 0, nz, s0 * su, pb * sv);
        m.AddVertex(qe, qb, qn, nx, 0, nz, (s0 + l) * su, qb * sv);
        m.AddVertex(pe, pt, pn, nx, 0, nz, s0 * su, pt * sv);
        m.AddVertex(qe, qt, qn, nx, 0, nz, (s0 + l) * su, qt * sv);
        m.AddTriangle(i, i + 1, i + 2, nx, 0, nz);
        m.AddTriangle(i + 1, i + 3, i + 2, nx, 0, nz);
    }

    /// <summary>A flat-shaded triangle facing away from the point `inside`; UVs are metres east and north.</summary>
    static void Face(MeshData m, (double x, double y, double z) a, (double x, double y, double z) b, (double x, double y, double z) c,
        (double x, double y, double z) inside)
    {
        double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z, vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
        // The cross product gives the normal; a near-zero length means a degenerate triangle,
        // which is skipped.
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx, l = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (l < 1e-6) return;
        // A normal pointing towards inside is flipped.
        if (nx * (a.x - inside.x) + ny * (a.y - inside.y) + nz * (a.z - inside.z) < 0) l = -l;
        nx /= l; ny /= l; nz /= l;
        int i = m.AddVertex(a.x, a.y, a.z, nx, ny, nz, a.x, a.z);
        m.AddVertex(b.x, b.y, b.z, nx, ny, nz, b.x, b.z);
        m.AddVertex(c.x, c.y, c.z, nx, ny, nz, c.x, c.z);
        m.AddTriangle(i, i + 1, i + 2, nx, ny, nz);
    }

    /// <summary>A polygon with holes, flat at height y; UVs are metres east and north.</summary>
    static void Fill(MeshData m, List<List<(double e, double n)>> rings, double y)
    {
        var holes = new List<int>();
        var c = Coords(rings, holes);
        int v0 = m.VertexCount;
        // Vertices go in Coords order, and Earcut's indices are shifted by v0 to match.
        for (int i = 0; i + 1 < c.Count; i += 2) m.AddVertex(c[i], y, c[i + 1], 0, 1, 0, c[i], c[i + 1]);
        var tri = Earcut.Triangulate(c, holes);
        for (int i = 0; i + 2 < tri.Count; i += 3) m.AddTriangle(v0 + tri[i], v0 + tri[i + 1], v0 + tri[i + 2], 0, 1, 0);
    }

    /// <summary>Rings as flat east,north pairs for Earcut, with the first vertex of each hole in `holes`.</summary>
    static List<double> Coords(List<List<(double e, double n)>> rings, List<int> holes)
    {
        var c = new List<double>();
        foreach (var r in rings)
        {
            // Holes are given as vertex indices: after an outer ring of 5 points the first hole
            // starts at 5.
            if (c.Count > 0) holes.Add(c.Count / 2);
            foreach (var p in r) { c.Add(p.e); c.Add(p.n); }
        }
        return c;
    }

    /// <summary>A line moved d metres to its left (right for negative d), mitred at the bends.</summary>
    static List<(double e, double n, double y)> Offset(List<(double e, double n, double y)> l, double d)
    {
        var o = new List<(double e, double n, double y)>(l.Count);
        for (int i = 0; i < l.Count; i++)
        {
            // a is the direction into point i and b the one out of it; the first and last points
            // use their only segment for both.
            var (ae, an) = Dir(l[Math.Max(i - 1, 0)].e, l[Math.Max(i - 1, 0)].n, l[Math.Max(i, 1)].e, l[Math.Max(i, 1)].n);
            int j = Math.Min(i, l.Count - 2);
            var (be, bn) = Dir(l[j].e, l[j].n, l[j + 1].e, l[j + 1].n);
            // Summan av normalerna åt vänster, förlängd så att bandet håller sin bredd i kröken.
            double se = -(an + bn), sn = ae + be, k = Math.Max(0.25, -se * an + sn * ae);
            o.Add((l[i].e + se / k * d, l[i].n + sn / k * d, l[i].y));
        }
        return o;
    }

    /// <summary>A line on the ground, without repeated points.</summary>
    static List<(double e, double n, double y)> Flat(List<(double e, double n)> pts)
    {
        var o = new List<(double e, double n, double y)>(pts.Count);
        foreach (var p in pts)
            if (o.Count == 0 || Len(p.e - o[^1].e, p.n - o[^1].n) > 1e-6) o.Add((p.e, p.n, 0));
        return o;
    }

    /// <summary>A line with points added so that none is more than `step` metres from the next.</summary>
    static List<(double e, double n, double y)> Dense(List<(double e, double n, double y)> l, double step)
    {
        var o = new List<(double e, double n, double y)> { l[0] };
        for (int i = 1; i < l.Count; i++)
        {
            // A 10 m segment at step 4 gives k = 3, points 3.3 m apart; a zero-length segment adds
            // none.
            int k = (int)Math.Ceiling(Dist(l[i - 1], l[i]) / step);
            for (int j = 1; j <= k; j++)
                o.Add((l[i - 1].e + (l[i].e - l[i - 1].e) * j / k, l[i - 1].n + (l[i].n - l[i - 1].n) * j / k, l[i].y));
        }
        return o;
    }

    /// <summary>Floor area: the outer ring less its holes.</summary>
    static double Area(List<List<(double e, double n)>> rings)
    {
        // Holes are subtracted by absolute value, whatever their winding.
        double a = Math.Abs(RingArea(rings[0]));
        for (int i = 1; i < rings.Count; i++) a -= Math.Abs(RingArea(rings[i]));
        return a;
    }

    /// <summary>Signed area, positive when the ring runs anticlockwise (east to north).</summary>
    static double RingArea(List<(double e, double n)> r)
    {
        double a = 0;
        // Shoelace sum: the unit square (0,0),(1,0),(1,1),(0,1) gives +1.
        for (int i = 0, j = r.Count - 1; i < r.Count; j = i++) a += r[j].e * r[i].n - r[i].e * r[j].n;
        return a / 2;
    }

    static (double e, double n) Dir(double ae, double an, double be, double bn)
    {
        double l = Len(be - ae, bn - an);
        // Coincident points give a zero direction rather than NaN.
        return l > 0 ? ((be - ae) / l, (bn - an) / l) : (0, 0);
    }

    static double Dist((double e, double n, double y) a, (double e, double n, double y) b) => Len(b.e - a.e, b.n - a.n);
    static double Len(double de, double dn) => Math.Sqrt(de * de + dn * dn);
}
