/*
 * Builds the decor for one map tile as a set of mesh buckets: trees, bushes, lamps, benches,
 * stones, fountains, flags and flat ground overlays. Build reads vector tile layers, and FromOsm
 * reads a list of real map points. In Build, a Ctx first indexes buildings, water and road
 * corridors into a coarse grid. Its Scatter and AlongLine then feed candidate points to callbacks,
 * which call Tree, Bush, BenchAt, Lamp or Stone, and these append faces to the matching Result
 * mesh. Separately, static registries keyed by tile GameObject hold tree, bench, inn and puddle
 * positions for position queries; Unregister must run when a tile goes away.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using UnityEngine;

// Street furniture and ground cover per tile: trees, bushes, lamps, benches,
// stones and flat forest/field/sand/lawn/paving overlays built from the vector
// tile (or from real map points), plus per-tile registries the hero queries for
// nearby trees, benches, inns and puddles.
public static class WorldDecor
{
    /// <summary>
    /// Height at which Flat lays every overlay vertex; scattered decor is placed at y 0 by ToWorld,
    /// so overlays sit just above that level.
    /// </summary>
    private const float OverlayY = 0.05f;

    /// <summary>Bushes per tile before the bush mesh stops growing (72 vertices each).</summary>
    public static int BushCap = 600;

    /// <summary>
    /// Output of Build or FromOsm: one mesh bucket per material, the tree and lamp counters Build
    /// checks against its caps, and the point lists a caller can pass to the Register methods.
    /// </summary>
    public sealed class Result
    {
        public readonly MeshData Trunks = new();
        public readonly MeshData Conifers = new();
        public readonly MeshData Leaves = new();
        public readonly MeshData Bushes = new();
        public readonly MeshData LampPosts = new();
        public readonly MeshData LampGlow = new();
        public readonly MeshData Benches = new();
        public readonly MeshData Stones = new();
        public readonly MeshData Forest = new();
        public readonly MeshData Field = new();
        public readonly MeshData Sand = new();
        public readonly MeshData Lawn = new();
        public readonly MeshData Paved = new();
        public readonly MeshData FountainWater = new();
        public readonly MeshData Flags = new();
        /// <summary>
        /// Only Build increments these, to enforce its caps; FromOsm leaves both at zero.
        /// </summary>
        public int Trees, Lamps;
        /// <summary>
        /// TreePoints receives every tree Tree places; WetPoints is filled only by the wetland
        /// scatter in Build.
        /// </summary>
        public readonly List<Vector3> TreePoints = new(), WetPoints = new();
        /// <summary>Guest-houses and the like, by name.</summary>
        public readonly List<(Vector3 Pos, string Name)> Inns = new();
        /// <summary>Bench seats — position and facing (degrees).</summary>
        public readonly List<Vector4> BenchSpots = new();
    }

    /// <summary>
    /// Shared static, overwritten by each Build; holds per-layer class counts such as " ·
    /// landcover[wood:3 grass:1 ]".
    /// </summary>
    public static string LastInfo = "";

    /// <summary>Bush foliage every now and then — the cap keeps a wet meadow tile
    /// from building six figures of vertices.</summary>
    private static void Bush(MeshData m, Vector3 p, System.Random rnd)
    {
        // Blob adds 24 faces of 3 vertices each, so 72 per bush and a cap of 600 × 72 = 43,200
        // vertices; the check runs before adding, so one last bush can push past it.
        if (m.VertexCount > BushCap * 72) return;
        // Radius 0.6 to 1.3; ry is 0.7r and Blob's bottom lies 0.75·ry = 0.525r below the centre,
        // so raising the centre 0.55r puts the bottom about 0.025r above ground.
        float r = R(rnd, 0.6f, 1.3f);
        Blob(m, p + Vector3.up * r * 0.55f, r, r * 0.7f, r * 1.1f, R(rnd, 0, 360));
    }

    /// <summary>
    /// Uniform float in [a, b) from the shared generator; each call consumes one draw.
    /// </summary>
    private static float R(System.Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);

    // Trees registered per world tile, counted on demand around a point.
    private static readonly Dictionary<GameObject, List<Vector3>> _treesByTile = new();
    /// <summary>
    /// Counts registered trees within radius on the XZ plane across all tiles, stopping early, so
    /// the result is at most 40.
    /// </summary>
    public static int TreesNear(Vector3 p, float radius)
    {
        int n = 0;
        float r2 = radius * radius;
        foreach (var kv in _treesByTile)
        {
            // A destroyed tile GameObject compares equal to null in Unity, so its stale entries
            // are skipped until Unregister removes them.
            if (kv.Key == null) continue;
            var list = kv.Value;
            foreach (var t in list)
            {
                float dx = t.x - p.x, dz = t.z - p.z;
                // n grows only on a hit, so the return fires on the fortieth tree inside the
                // radius.
                if (dx * dx + dz * dz < r2 && ++n >= 40) return n;
            }
        }
        return n;
    }
    /// <summary>
    /// A non-append call replaces the tile's entry with a copy; append adds to the stored list if
    /// one exists. An empty input returns early, so it never clears an earlier entry.
    /// </summary>
    public static void Register(GameObject tile, List<Vector3> trees, bool append = false)
    {
        if (trees.Count == 0) return;
        if (append && _treesByTile.TryGetValue(tile, out var cur))
            cur.AddRange(trees);
        else
            _treesByTile[tile] = new List<Vector3>(trees);
    }
    /// <summary>
    /// Drops the tile from all four registries; tiles left registered keep being walked by every
    /// query.
    /// </summary>
    public static void Unregister(GameObject tile)
    {
        _treesByTile.Remove(tile);
        _benchesByTile.Remove(tile);
        _wetByTile.Remove(tile);
        _innsByTile.Remove(tile);
    }

    // Guest-houses and the like, registered per world tile.
    private static readonly Dictionary<GameObject, List<(Vector3 P, string Name)>> _innsByTile = new();

    /// <summary>
    /// No append mode: a new non-empty list replaces the old one, while null or empty leaves any
    /// earlier entry in place.
    /// </summary>
    public static void RegisterInns(GameObject tile, List<(Vector3, string)> inns)
    {
        if (inns != null && inns.Count > 0)
            _innsByTile[tile] = new List<(Vector3, string)>(inns);
    }
    /// <summary>
    /// Nearest inn within maxDist on the XZ plane; returns false with name null when none is
    /// closer, and on ties the first one found wins because the test is strict.
    /// </summary>
    public static bool NearestInn(Vector3 p, float maxDist, out Vector3 at, out string name)
    {
        at = default; name = null;
        float best = maxDist * maxDist;
        foreach (var kv in _innsByTile)
        {
            if (kv.Key == null) continue;
            foreach (var (pos, n) in kv.Value)
            {
                // Height is zeroed so only horizontal distance counts.
                var d = pos - p; d.y = 0;
                if (d.sqrMagnitude < best) { best = d.sqrMagnitude; at = pos; name = n; }
            }
        }
        return name != null;
    }

    // Puddle points registered per world tile, found on demand when a heavy
    // rainfall starts.
    private static readonly Dictionary<GameObject, List<Vector3>> _wetByTile = new();
    /// <summary>
    /// Same replace-or-keep rule as RegisterInns; stores a copy.
    /// </summary>
    public static void RegisterWet(GameObject tile, List<Vector3> pts)
    {
        if (pts != null && pts.Count > 0)
            _wetByTile[tile] = new List<Vector3>(pts);
    }
    /// <summary>
    /// Collects every puddle point within maxDist on the XZ plane, then sorts nearest first.
    /// </summary>
    public static List<Vector3> WetNear(Vector3 p, float maxDist)
    {
        var hits = new List<Vector3>();
        float r2 = maxDist * maxDist;
        foreach (var kv in _wetByTile)
        {
            if (kv.Key == null) continue;
            foreach (var pt in kv.Value)
            {
                var d = pt - p; d.y = 0;
                if (d.sqrMagnitude < r2) hits.Add(pt);
            }
        }
        // The sort key is the full 3D squared distance, y included, while the radius test above
        // ignores y.
        hits.Sort((a, b) => (a - p).sqrMagnitude.CompareTo((b - p).sqrMagnitude));
        return hits;
    }

    // Bench seats registered per world tile, found on demand — seat position
    // (ground) and facing yaw.
    private static readonly Dictionary<GameObject, List<Vector4>> _benchesByTile = new();

    /// <summary>
    /// Same rules as Register, for seats packed as (x, y, z, yaw in degrees).
    /// </summary>
    public static void RegisterBenches(GameObject tile, List<Vector4> spots, bool append = false)
    {
        if (spots.Count == 0) return;
        if (append && _benchesByTile.TryGetValue(tile, out var cur)) cur.AddRange(spots);
        else _benchesByTile[tile] = new List<Vector4>(spots);
    }

    /// <summary>The nearest bench seat to <paramref name="p"/> within reach.</summary>
    public static bool NearestBench(Vector3 p, float maxDist, out Vector3 seat, out float yaw)
    {
        // A found flag is kept because a zero seat is a valid position and cannot signal "none".
        seat = default; yaw = 0;
        float best = maxDist * maxDist;
        bool found = false;
        foreach (var kv in _benchesByTile)
        {
            if (kv.Key == null) continue;
            foreach (var s in kv.Value)
            {
                // Horizontal squared distance; the seat's y is only copied out, never compared.
                float dx = s.x - p.x, dz = s.z - p.z, d2 = dx * dx + dz * dz;
                if (d2 < best) { best = d2; seat = new Vector3(s.x, s.y, s.z); yaw = s.w; found = true; }
            }
        }
        return found;
    }

    /// <summary>
    /// Produces all decor for tile z/x/y. Every placement draws from one generator, so each step's
    /// count of random draws shifts the points of every later step, and reordering steps changes
    /// the layout.
    /// </summary>
    public static Result Build(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y,
        bool mobile)
    {
        // What the vector tile actually said here — so an empty hour shows WHY
        // (missing layer / unknown class names) instead of a silent nothing.
        try
        {
            // Debug summary only; any exception is swallowed so it cannot stop the build.
            var dbg = new StringBuilder(" ·");
            foreach (var ln in new[] { "landcover", "landuse", "park" })
                if (layers.TryGetValue(ln, out var l))
                {
                    var cls = new Dictionary<string, int>();
                    foreach (var f in l.Features)
                    {
                        string c = f.GetString("class") ?? "?";
                        // Features with no class are counted under "?".
                        cls[c] = cls.TryGetValue(c, out var n) ? n + 1 : 1;
                    }
                    dbg.Append(' ').Append(ln).Append('[');
                    foreach (var kv in cls) dbg.Append(kv.Key).Append(':').Append(kv.Value).Append(' ');
                    dbg.Append(']');
                }
            LastInfo = dbg.ToString();
        }
        catch { }

        var r = new Result();
        // The seed depends on x and y only, so rebuilding the same tile from the same layers gives
        // the same layout.
        var rnd = new System.Random(x * 73856093 ^ y * 19349663);  // ONE fixed seed per tile
        // Built once per call, indexing buildings, water and roads before anything is scattered.
        var ctx = new Ctx(layers, frame, z, x, y);

        // Inns: named POIs whose name reads like a guest-house
        if (layers.TryGetValue("poi", out var poi))
            foreach (var f in poi.Features)
            {
                // Skips non-point features and points with no coordinates, since Rings[0][0] is
                // read below.
                if (f.Type != MvtGeomType.Point || f.Rings.Count == 0 || f.Rings[0].Count == 0) continue;
                // The "name:sv" tag is preferred over the plain "name".
                string nm = f.GetString("name:sv") ?? f.GetString("name");
                // Keeps only names matching the InnName pattern, compared case-insensitively.
                if (nm == null || !InnName.IsMatch(nm)) continue;
                var pt0 = f.Rings[0][0];
                // Tile coordinates in the layer's own extent are turned into local east/north
                // metres; the inn is placed at height 0.
                var (le, ln2) = frame.TilePointToLocal(z, x, y, pt0.X, pt0.Y, poi.Extent);
                var pos = new Vector3((float)le, 0, (float)ln2);
                r.Inns.Add((pos, nm));
            }

        // One cap shared by every tree scatter below, in order: grass, park, residential,
        // cemetery, and wood last, so woods only get what the earlier areas leave.
        int treeCap = mobile ? 700 : 1800;
        // green: real forest/fields/sand as flat overlays, puddle points on wetland
        if (layers.TryGetValue("landcover", out var lc))
            foreach (var f in lc.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                switch (f.GetString("class"))
                {
                    // Woods, farmland and sand become flat overlays; wood also gets trees in the
                    // last scatter pass.
                    case "wood": ctx.Flat(r.Forest, f, lc.Extent); break;
                    case "farmland": ctx.Flat(r.Field, f, lc.Extent); break;
                    case "sand": ctx.Flat(r.Sand, f, lc.Extent); break;
                    case "wetland":
                        // puddle points, at most sixty per tile
                        if (r.WetPoints.Count < 60)
                            ctx.Scatter(f, lc.Extent, 35, 0.6, rnd, (p, k) =>
                            {
                                if (r.WetPoints.Count < 60) r.WetPoints.Add(p);
                            });
                        break;
                }
            }
        if (layers.TryGetValue("landuse", out var lu))
            foreach (var f in lu.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                switch (f.GetString("class"))
                {
                    // Cemeteries get a lawn overlay here; their stones and trees come in the later
                    // landuse pass.
                    case "cemetery": ctx.Flat(r.Lawn, f, lu.Extent); break;
                    case "commercial" or "retail" or "square": ctx.Flat(r.Paved, f, lu.Extent); break;
                }
            }
        // pedestrian areas from the transportation layer are paved too
        if (layers.TryGetValue("transportation", out var tp0))
            foreach (var f in tp0.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                // Either tag marks a paved pedestrian area.
                if (f.GetString("class") == "pedestrian" || f.GetString("subclass") == "pedestrian")
                    ctx.Flat(r.Paved, f, tp0.Extent);
            }

        if (lc != null)
            foreach (var f in lc.Features)
                if (f.Type == MvtGeomType.Polygon && f.GetString("class") == "grass")
                {
                    // Grass: trees on a 22 m grid at 35%, one in five a conifer; bushes on a 15 m
                    // grid at 22%.
                    ctx.Scatter(f, lc.Extent, 22, 0.35, rnd, (p, k) => {
                        if (r.Trees < treeCap) { Tree(r, p, rnd, rnd.NextDouble() < 0.2); r.Trees++; } });
                    ctx.Scatter(f, lc.Extent, 15, 0.22, rnd, (p, k) => Bush(r.Bushes, p, rnd));
                }

        // parks: trees, bushes and benches
        if (layers.TryGetValue("park", out var park))
            foreach (var f in park.Features)
                if (f.Type == MvtGeomType.Polygon)
                {
                    // Parks: trees on an 18 m grid at 45%, 15% conifer; bushes below; benches
                    // last.
                    ctx.Scatter(f, park.Extent, 18, 0.45, rnd, (p, k) => {
                        if (r.Trees < treeCap) { Tree(r, p, rnd, rnd.NextDouble() < 0.15); r.Trees++; } });
                    ctx.Scatter(f, park.Extent, 12, 0.25, rnd, (p, k) => Bush(r.Bushes, p, rnd));
                    // Benches on a 38 m grid at 35% with a random yaw; BenchAt also records each
                    // seat in BenchSpots.
                    ctx.Scatter(f, park.Extent, 38, 0.35, rnd, (p, k) => BenchAt(r, p, rnd.NextDouble() * 360));
                }

        // A second landuse pass, run after the park scatter, so residential and cemetery trees
        // share the cap with the parks.
        if (layers.TryGetValue("landuse", out var lu2))
            foreach (var f in lu2.Features)
            {
                if (f.Type != MvtGeomType.Polygon) continue;
                string cls = f.GetString("class");
                if (cls == "residential")
                {
                    // Residential: sparse trees on a 17 m grid at 14%, 25% conifer, and bushes on
                    // a 13 m grid at 12%.
                    ctx.Scatter(f, lu.Extent, 17, 0.14, rnd, (p, k) => {
                        if (r.Trees < treeCap) { Tree(r, p, rnd, rnd.NextDouble() < 0.25); r.Trees++; } });
                    ctx.Scatter(f, lu.Extent, 13, 0.12, rnd, (p, k) => Bush(r.Bushes, p, rnd));
                }
                else if (cls == "cemetery")
                {
                    // Grave stones on a 3.2 m grid at 55%, with aligned rows; cemetery trees below
                    // are always broadleaf.
                    ctx.Scatter(f, lu.Extent, 3.2, 0.55, rnd, (p, k) => Stone(r.Stones, p, rnd), aligned: true);
                    ctx.Scatter(f, lu.Extent, 20, 0.4, rnd, (p, k) => { if (r.Trees < treeCap) { Tree(r, p, rnd, false); r.Trees++; } });
                }
            }
        // Woods are densest at 70% on the grid, with 70% conifers; mobile widens the grid from 12
        // m to 18 m to save vertices.
        if (lc != null)
            foreach (var f in lc.Features)
                if (f.Type == MvtGeomType.Polygon && f.GetString("class") == "wood")
                    ctx.Scatter(f, lc.Extent, mobile ? 18 : 12, 0.8, rnd, (p, k) => { if (r.Trees < treeCap) { Tree(r, p, rnd, rnd.NextDouble() < 0.7); r.Trees++; } });

        // lamp posts along the roads, set back by the road's half-width
        if (layers.TryGetValue("transportation", out var tp))
        {
            // Lamps are capped separately from trees and only counted here.
            int lampCap = mobile ? 120 : 400;
            foreach (var f in tp.Features)
            {
                // Only line features, and not tunnels.
                if (f.Type != MvtGeomType.Line || f.GetString("brunnel") == "tunnel") continue;
                // Half-width in metres by road class; any other class gives 0 and gets no lamps.
                // For a secondary road, lamps stand 5.5 + 1.2 = 6.7 m off the centre line, every
                // 34 m along it.
                double h = f.GetString("class") switch
                {
                    "primary" or "trunk" => 6.5, "secondary" => 5.5, "tertiary" => 4.5,
                    "minor" => 3.5, _ => 0 };
                if (h == 0) continue;
                // AlongLine alternates sides and drops points off the tile or not free.
                ctx.AlongLine(f, tp.Extent, 34, h + 1.2, (p, yaw) => {
                    if (r.Lamps < lampCap) { Lamp(r, p, yaw); r.Lamps++; } });
            }
        }

        return r;
    }

    /// <summary>
    /// Real-data decor: trees, benches, lamps, fountains, flag poles and stones
    /// placed at the given map points.
    /// </summary>
    public static Result FromOsm(List<(Vector3 Pos, string Kind, string Sub)> pts, int seed)
    {
        // Places decor at given map points without caps or free-ground checks; the seed alone
        // fixes every random size and yaw. Kinds not listed in the switch are ignored.
        var r = new Result();
        var rnd = new System.Random(seed);
        foreach (var (p, kind, sub) in pts)
        {
            switch (kind)
            {
                case "tree":
                    // A conifer when sub is "needleleaved", or 30% of the time when sub is null;
                    // any other sub gives a broadleaf tree.
                    Tree(r, p, rnd, sub == "needleleaved" || (sub == null && rnd.NextDouble() < 0.3));
                    break;
                case "bench":
                    BenchAt(r, p, rnd.NextDouble() * 360);
                    break;
                case "lamp":
                    Lamp(r, p, R(rnd, 0, 360));
                    break;
                case "fountain":
                    Fountain(r, p);
                    break;
                case "flag":
                    // The pole goes into the lamp post mesh: 9 m tall, 6 sides. The flag box is
                    // centred 8.3 m up and 0.75 m along +x, not rotated.
                    Prism(r.LampPosts, p, 0.07f, 9f, 6, 0);
                    Box(r.Flags, p + new Vector3(0.75f, 8.3f, 0), new Vector3(1.4f, 0.9f, 0.04f), 0);
                    break;
                case "runestone":
                    // An upright slab 2.2 m tall and centred at 1.1 m, so it stands on p, with a
                    // random yaw of 0 to 180 degrees.
                    Box(r.Stones, p + Vector3.up * 1.1f, new Vector3(1.1f, 2.2f, 0.32f), R(rnd, 0, 180));
                    Blob(r.Stones, p + Vector3.up * 2.15f, 0.55f, 0.25f, 0.16f, R(rnd, 0, 360));            // the round top
                    break;
                case "cross":
                    Box(r.Stones, p + Vector3.up * 1.2f, new Vector3(0.22f, 2.4f, 0.22f), 0);
                    Box(r.Stones, p + Vector3.up * 1.85f, new Vector3(1.0f, 0.2f, 0.22f), 0);
                    break;
                case "stone":
                    Box(r.Stones, p + Vector3.up * 0.45f, new Vector3(0.45f, 0.9f, 0.3f), R(rnd, 0, 180));
                    break;
                // Both kinds share a 1 m cube-like pedestal; a memorial adds a four-sided prism
                // turned 45 degrees, and art adds a blob above it.
                case "art" or "memorial":
                    Box(r.Stones, p + Vector3.up * 0.5f, new Vector3(1.2f, 1.0f, 1.2f), R(rnd, 0, 90));
                    if (kind == "memorial") Prism(r.Stones, p + Vector3.up * 1.0f, 0.35f, 2.4f, 4, 45);
                    else Blob(r.Stones, p + Vector3.up * 1.7f, 0.55f, 0.7f, 0.45f, R(rnd, 0, 360));
                    break;
            }
        }
        return r;
    }

    // a fountain: a basin, a column, the water
    private static void Fountain(Result r, Vector3 p)
    {
        // A basin of radius 2.2 m and 0.55 m high with 12 sides, then a column 1.6 m high with a
        // flattened blob on top; prisms have no caps, so they are open at the top.
        Prism(r.Stones, p, 2.2f, 0.55f, 12, 0);
        Prism(r.Stones, p, 0.35f, 1.6f, 8, 0);
        Blob(r.Stones, p + Vector3.up * 1.7f, 0.7f, 0.25f, 0.7f, 0);
        // the water: a flat disc in the basin
        int cv = r.FountainWater.VertexCount;
        r.FountainWater.AddVertex(p.x, p.y + 0.45f, p.z, 0, 1, 0, 0, 0);
        // Thirteen rim vertices, i from 0 to 12, where the last repeats the first at 360 degrees
        // so the fan closes with 12 triangles. At radius 2.05 m it sits just inside the basin
        // wall.
        for (int i = 0; i <= 12; i++)
        {
            float a = i * 30 * Mathf.Deg2Rad;
            r.FountainWater.AddVertex(p.x + Mathf.Cos(a) * 2.05f, p.y + 0.45f, p.z + Mathf.Sin(a) * 2.05f, 0, 1, 0, 0, 0);
            if (i > 0) r.FountainWater.AddTriangle(cv, cv + i, cv + i + 1, 0, 1, 0);
        }
    }

    private static void Tree(Result r, Vector3 p, System.Random rnd, bool conifer)
    {
        // Recorded before building the mesh, so TreePoints lists every tree Tree is asked to
        // place.
        r.TreePoints.Add(p);
        float yaw = R(rnd, 0, 360);
        if (conifer)
        {
            // Height 7 to 14 m, crown radius 26–34% of height; the trunk shows only the lowest
            // 18%.
            float h = R(rnd, 7, 14), radius = h * R(rnd, 0.26f, 0.34f);
            Prism(r.Trunks, p, 0.18f, h * 0.18f, 5, yaw);
            // Three stacked cones: layer 0 starts at 12% of height and spans 50%, and layer 2
            // starts at 60% and spans 34% at half the radius, so the tip reaches about 94% of
            // height.
            for (int layer = 0; layer < 3; layer++)
            {
                float y = h * (0.12f + layer * 0.24f), span = h * (0.5f - layer * 0.08f),
                      rr = radius * (1f - layer * 0.25f);
                Cone(r.Conifers, p + Vector3.up * y, rr, span, 7, yaw + layer * 20);
            }
        }
        else
        {
            // Height 5 to 10 m; the trunk reaches 55% of it and the crown centre sits at 62%, so
            // the crown hides the trunk top.
            float h = R(rnd, 5, 10), crown = h * R(rnd, 0.28f, 0.38f);
            Prism(r.Trunks, p, 0.22f, h * 0.55f, 5, yaw);
            Blob(r.Leaves, p + Vector3.up * (h * 0.62f), crown, crown * R(rnd, 0.8f, 1.05f), crown, yaw);
            // About half the trees get a second, smaller blob raised to 78% and pushed 0.4 crown
            // along the yaw direction.
            if (rnd.NextDouble() < 0.5)
                Blob(r.Leaves, p + Vector3.up * (h * 0.78f) + Quaternion.Euler(0, yaw, 0) * new Vector3(crown * 0.4f, 0, 0),
                    crown * 0.7f, crown * 0.65f, crown * 0.7f, yaw + 40);
        }
    }
    /// <summary>
    /// Four boxes, each rotated by yaw; the back and leg offsets are rotated with it, while the
    /// seat is centred on p at 0.45 m.
    /// </summary>
    private static void Bench(MeshData m, Vector3 p, double yawD)
    {
        float yaw = (float)yawD;
        Box(m, p + Vector3.up * 0.45f, new Vector3(1.7f, 0.07f, 0.45f), yaw);               // seat
        Box(m, p + Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0.75f, -0.2f), new Vector3(1.7f, 0.45f, 0.06f), yaw); // back
        Box(m, p + Quaternion.Euler(0, yaw, 0) * new Vector3(-0.7f, 0.22f, 0), new Vector3(0.08f, 0.45f, 0.4f), yaw); // legs
        Box(m, p + Quaternion.Euler(0, yaw, 0) * new Vector3(0.7f, 0.22f, 0), new Vector3(0.08f, 0.45f, 0.4f), yaw);
    }
    /// <summary>
    /// Pairs the bench mesh with its registry entry; the stored seat is the ground point p, not the
    /// seat height.
    /// </summary>
    private static void BenchAt(Result r, Vector3 p, double yawD)
    {
        Bench(r.Benches, p, yawD);
        r.BenchSpots.Add(new Vector4(p.x, p.y, p.z, (float)yawD));
    }
    /// <summary>
    /// A thin slab 0.55 to 1.1 m tall, raised by half its height to stand on p, with a small tilt
    /// of up to ±6 degrees of yaw.
    /// </summary>
    private static void Stone(MeshData m, Vector3 p, System.Random rnd)
    {
        float h = R(rnd, 0.55f, 1.1f);
        Box(m, p + Vector3.up * h * 0.5f, new Vector3(R(rnd, 0.45f, 0.7f), h, 0.14f), R(rnd, -6, 6));
    }
    /// <summary>
    /// A 4.4 m post; arm is a 0.55 m vector along yaw. The arm box is centred at its midpoint, and
    /// the glow box hangs below its far end.
    /// </summary>
    private static void Lamp(Result r, Vector3 p, float yaw)
    {
        Prism(r.LampPosts, p, 0.09f, 4.4f, 6, 0);
        Vector3 arm = Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0, 0.55f);
        Box(r.LampPosts, p + Vector3.up * 4.35f + arm * 0.5f, new Vector3(0.07f, 0.07f, 0.6f), yaw);
        Box(r.LampGlow, p + Vector3.up * 4.15f + arm, new Vector3(0.32f, 0.4f, 0.32f), yaw);
    }

    // One flat-shaded triangle, its normal turned away from `inside`.
    private static void Face(MeshData m, Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
    {
        // The normal follows the winding and is flipped if it points back toward inside. Each face
        // gets its own three vertices, giving flat shading, and the UVs are the x,y positions.
        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
        if (Vector3.Dot(n, (a + b + c) / 3f - inside) < 0) n = -n;
        int ia = m.AddVertex(a.x, a.y, a.z, n.x, n.y, n.z, a.x, a.y);
        int ib = m.AddVertex(b.x, b.y, b.z, n.x, n.y, n.z, b.x, b.y);
        int ic = m.AddVertex(c.x, c.y, c.z, n.x, n.y, n.z, c.x, c.y);
        m.AddTriangle(ia, ib, ic, n.x, n.y, n.z);
    }
    private static void Quad(MeshData m, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
    {
        Face(m, a, b, c, inside);
        Face(m, a, c, d, inside);
    }
    /// <summary>
    /// c is the centre and s the full size; P maps the unit-cube corner signs to rotated world
    /// points.
    /// </summary>
    private static void Box(MeshData m, Vector3 c, Vector3 s, float yaw)
    {
        Quaternion q = Quaternion.Euler(0, yaw, 0);
        Vector3 P(float px, float py, float pz) => c + q * new Vector3(px * s.x * 0.5f, py * s.y * 0.5f, pz * s.z * 0.5f);
        Quad(m, P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), c);       // top
        Quad(m, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), c);   // bottom
        Quad(m, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), c);
        Quad(m, P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), c);
        Quad(m, P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), c);
        Quad(m, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), c);
    }
    /// <summary>
    /// Side walls only, with no top or bottom cap. The inside reference lies on the axis at
    /// mid-height, so every wall normal points outward.
    /// </summary>
    private static void Prism(MeshData m, Vector3 b, float radius, float h, int sides, float yaw)
    {
        for (int i = 0; i < sides; i++)
        {
            float a0 = (yaw + i * 360f / sides) * Mathf.Deg2Rad;
            float a1 = (yaw + (i + 1) * 360f / sides) * Mathf.Deg2Rad;
            Vector3 p0 = b + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * radius;
            Vector3 p1 = b + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * radius;
            Quad(m, p1, p0, p0 + Vector3.up * h, p1 + Vector3.up * h, new Vector3(b.x, p0.y + h * 0.5f, b.z));
        }
    }
    /// <summary>
    /// Each step adds one side face toward the apex and one base face toward b. The inside point
    /// sits a quarter of the height up, so both kinds face outward.
    /// </summary>
    private static void Cone(MeshData m, Vector3 b, float radius, float h, int sides, float yaw)
    {
        Vector3 apex = b + Vector3.up * h;
        Vector3 inside = b + Vector3.up * h * 0.25f;
        for (int i = 0; i < sides; i++)
        {
            float a0 = (yaw + i * 360f / sides) * Mathf.Deg2Rad;
            float a1 = (yaw + (i + 1) * 360f / sides) * Mathf.Deg2Rad;
            Vector3 p0 = b + new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * radius;
            Vector3 p1 = b + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * radius;
            Face(m, p1, p0, apex, inside);
            Face(m, p0, p1, b, inside);
        }
    }
    // A squashed, faceted ball: two hexagon rings between a top and a bottom point.
    private static void Blob(MeshData m, Vector3 c, float rx, float ry, float rz, float yaw)
    {
        Quaternion q = Quaternion.Euler(0, yaw, 0);
        // The bottom point lies only 0.75·ry below the centre, which flattens the underside.
        Vector3 top = c + Vector3.up * ry;
        Vector3 bottom = c - Vector3.up * ry * 0.75f;
        var upper = new Vector3[6];
        var lower = new Vector3[6];
        for (int i = 0; i < 6; i++)
        {
            // The lower ring is turned 30 degrees from the upper one, so the faces between them
            // zigzag.
            float a0 = i * 60f * Mathf.Deg2Rad;
            float a1 = (i * 60f + 30f) * Mathf.Deg2Rad;
            upper[i] = c + q * new Vector3(Mathf.Cos(a0) * rx * 0.82f, ry * 0.42f, Mathf.Sin(a0) * rz * 0.82f);
            lower[i] = c + q * new Vector3(Mathf.Cos(a1) * rx, -ry * 0.18f, Mathf.Sin(a1) * rz);
        }
        for (int i = 0; i < 6; i++)
        {
            int j = (i + 1) % 6;
            Face(m, upper[j], upper[i], top, c);
            Face(m, upper[i], upper[j], lower[i], c);
            Face(m, lower[i], upper[j], lower[j], c);
            Face(m, lower[j], bottom, lower[i], c);
        }
    }

    // Inn-like place names
    private static readonly System.Text.RegularExpressions.Regex InnName = new(
        "gästgiv|skjutsstation|värdshus|\\bkrog\\b|\\bkro\\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // Tile context: tile-to-world mapping plus a coarse grid of buildings, water
    // and road corridors so scattered decor keeps out of them.
    private sealed class Ctx
    {
        /// <summary>
        /// Grid cell size in 4096-unit tile space, giving 64 cells per side.
        /// </summary>
        private const int Cell = 64;
        private readonly LocalFrame _frame;
        private readonly int _z, _x, _y;
        /// <summary>
        /// Local metre coordinates of the tile's corners: tile point (0,0) and (1,1).
        /// </summary>
        private readonly double _e0, _n0, _e1, _n1;
        private readonly double _metersPerUnit;
        private readonly Dictionary<long, List<List<MvtPoint>>> _houses = new();
        private readonly Dictionary<long, List<(double Ax, double Ay, double Bx, double By, double Half)>> _roads = new();
        private readonly Dictionary<long, List<List<MvtPoint>>> _water = new();

        public Ctx(Dictionary<string, MvtLayer> layers, LocalFrame frame, int z, int x, int y)
        {
            _frame = frame; _z = z; _x = x; _y = y;
            // An extent of 1 makes point (1,1) the far corner of the tile.
            var (e0, n0) = frame.TilePointToLocal(z, x, y, 0, 0, 1u);
            var (e1, n1) = frame.TilePointToLocal(z, x, y, 1, 1, 1u);
            _e0 = e0; _n0 = n0; _e1 = e1; _n1 = n1;
            // Metres per tile unit, taken from the east span only. A 1000 m tile gives about 0.244
            // m per unit.
            _metersPerUnit = Math.Abs(_e1 - _e0) / 4096.0;

            if (layers.TryGetValue("building", out var bl))
                foreach (var f in bl.Features)
                    if (f.Type == MvtGeomType.Polygon)
                        foreach (var poly in f.Polygons())
                            Index(_houses, poly[0], Scale(bl.Extent));

            if (layers.TryGetValue("water", out var wl))
                foreach (var f in wl.Features)
                    if (f.Type == MvtGeomType.Polygon)
                        foreach (var poly in f.Polygons())
                            Index(_water, poly[0], Scale(wl.Extent));

            if (layers.TryGetValue("transportation", out var tl))
            {
                double k = Scale(tl.Extent);
                foreach (var f in tl.Features)
                {
                    if (f.Type != MvtGeomType.Line) continue;
                    // Half-width plus a 1 m margin, converted to tile units. A minor road is 4.5
                    // m, about 18 units at 0.244 m per unit.
                    double half = (f.GetString("class") switch
                    {
                        "primary" or "trunk" or "motorway" => 6.5, "secondary" => 5.5, "tertiary" => 4.5,
                        "minor" => 3.5, "service" => 2.5, "rail" => 2.5, _ => 1.6 } + 1.0) / _metersPerUnit;
                    foreach (var line in f.Rings)
                        for (int i = 1; i < line.Count; i++)
                        {
                            double ax = line[i - 1].X * k, ay = line[i - 1].Y * k;
                            double bx = line[i].X * k, by = line[i].Y * k;
                            int cx0 = (int)Math.Floor((Math.Min(ax, bx) - half) / Cell);
                            int cx1 = (int)Math.Floor((Math.Max(ax, bx) + half) / Cell);
                            int cy0 = (int)Math.Floor((Math.Min(ay, by) - half) / Cell);
                            int cy1 = (int)Math.Floor((Math.Max(ay, by) + half) / Cell);
                            // A segment whose padded bounds cover more than 400 cells is not
                            // indexed and does not block decor.
                            if ((cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 400) continue;
                            for (int cy = cy0; cy <= cy1; cy++)
                                for (int cx = cx0; cx <= cx1; cx++)
                                {
                                    long key = Key(cx, cy);
                                    if (!_roads.TryGetValue(key, out var list))
                                        _roads[key] = list = new List<(double, double, double, double, double)>();
                                    list.Add((ax, ay, bx, by, half));
                                }
                        }
                }
            }
        }

        /// <summary>
        /// Scales any layer extent to the common 4096 tile space.
        /// </summary>
        private static double Scale(uint extent) => 4096.0 / extent;

        /// <summary>
        /// cx fills the high 32 bits; the uint cast keeps a negative cy from sign-extending into
        /// them.
        /// </summary>
        private static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

        private void Index(Dictionary<long, List<List<MvtPoint>>> grid, List<MvtPoint> ring, double k)
        {
            // Fewer than three points cannot enclose an area.
            if (ring.Count < 3) return;
            var scaled = new List<MvtPoint>(ring.Count);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var pt in ring)
            {
                // The scaled ring is stored once and shared by every cell it touches.
                var s = new MvtPoint((int)(pt.X * k), (int)(pt.Y * k));
                scaled.Add(s);
                minX = Math.Min(minX, s.X); maxX = Math.Max(maxX, s.X);
                minY = Math.Min(minY, s.Y); maxY = Math.Max(maxY, s.Y);
            }
            int cx0 = (int)Math.Floor(minX / (double)Cell), cx1 = (int)Math.Floor(maxX / (double)Cell);
            int cy0 = (int)Math.Floor(minY / (double)Cell), cy1 = (int)Math.Floor(maxY / (double)Cell);
            // Rings whose bounds span more than 2500 cells, such as 50 × 50, are not indexed and
            // do not block decor.
            if ((cx1 - cx0 + 1) * (cy1 - cy0 + 1) > 2500) return;
            for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    long key = Key(cx, cy);
                    if (!grid.TryGetValue(key, out var list))
                        grid[key] = list = new List<List<MvtPoint>>();
                    list.Add(scaled);
                }
        }

        // Nothing built, wet or paved at this tile point.
        private bool Free(double px, double py)
        {
            // Only the point's own cell is checked; that is enough because every shape is listed
            // in each cell its bounds, or padded bounds for roads, overlap.
            long key = Key((int)Math.Floor(px / Cell), (int)Math.Floor(py / Cell));
            if (_houses.TryGetValue(key, out var houses))
                foreach (var ring in houses)
                    if (Inside(ring, px, py)) return false;
            if (_water.TryGetValue(key, out var water))
                foreach (var ring in water)
                    if (Inside(ring, px, py)) return false;
            if (_roads.TryGetValue(key, out var roads))
                foreach (var s in roads)
                    if (SegDist(px, py, s.Ax, s.Ay, s.Bx, s.By) < s.Half) return false;
            return true;
        }

        private static double SegDist(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
            // The projection onto the segment is clamped to its ends; a zero-length segment
            // measures to a.
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / len2)) : 0;
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        private static bool Inside(List<MvtPoint> ring, double px, double py)
        {
            bool inside = false;
            // Even-odd ray crossing; the division cannot hit zero because the condition requires
            // yi and yj on opposite sides of py.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                double xi = ring[i].X, yi = ring[i].Y, xj = ring[j].X, yj = ring[j].Y;
                if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        private Vector3 ToWorld(double px, double py)
        {
            // Linear interpolation between the tile's corner coordinates, from 4096-unit space.
            double e = _e0 + px / 4096.0 * (_e1 - _e0);
            double n = _n0 + py / 4096.0 * (_n1 - _n0);
            return new Vector3((float)e, 0, (float)n);
        }

        // A jittered grid over the polygon, each point kept with probability `prob`
        // where the ground is free; `aligned` keeps rows straight (grave rows).
        public void Scatter(MvtFeature f, uint extent, double spacingM, double prob, System.Random rnd,
            Action<Vector3, int> place, bool aligned = false)
        {
            double k = Scale(extent);
            // Spacing converted from metres to tile units.
            double step = spacingM / _metersPerUnit;
            foreach (var poly in f.Polygons())
            {
                var outer = poly[0];
                if (outer.Count < 3) continue;
                double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                foreach (var pt in outer)
                {
                    minX = Math.Min(minX, pt.X * k); maxX = Math.Max(maxX, pt.X * k);
                    minY = Math.Min(minY, pt.Y * k); maxY = Math.Max(maxY, pt.Y * k);
                }
                // Bounds are clipped to the tile, so polygons reaching into neighbours only get
                // points on this tile.
                minX = Math.Max(minX, 0); minY = Math.Max(minY, 0);
                maxX = Math.Min(maxX, 4096); maxY = Math.Min(maxY, 4096);
                // About 60,000 grid points at most per polygon; larger areas widen the step until
                // the grid fits.
                if ((maxX - minX) / step * (maxY - minY) / step > 60000)
                    step = Math.Sqrt((maxX - minX) * (maxY - minY) / 60000);
                int n = 0;
                // The grid snaps to multiples of step, so adjacent polygons with the same spacing
                // share one lattice.
                for (double py = Math.Ceiling(minY / step) * step; py < maxY; py += step)
                    for (double px = Math.Ceiling(minX / step) * step; px < maxX; px += step)
                    {
                        // Rejected points still consume a draw, so the number of draws depends on
                        // the polygon's size.
                        if (rnd.NextDouble() > prob) continue;
                        // Aligned mode uses no x jitter and only 10% y jitter, keeping grave rows
                        // straight.
                        double jx = aligned ? 0 : (rnd.NextDouble() - 0.5) * step * 0.8;
                        double jy = (rnd.NextDouble() - 0.5) * step * (aligned ? 0.1 : 0.8);
                        double sx = px + jx, sy = py + jy;
                        // InPoly reads raw feature coordinates, hence the division by k; Free uses
                        // the 4096 space.
                        if (InPoly(poly, sx / k, sy / k) && Free(sx, sy))
                            place(ToWorld(sx, sy), n++);
                    }
            }
        }

        /// <summary>
        /// Inside the outer ring and outside every later ring.
        /// </summary>
        private static bool InPoly(List<List<MvtPoint>> poly, double px, double py)
        {
            if (!Inside(poly[0], px, py)) return false;
            for (int i = 1; i < poly.Count; i++)
                if (Inside(poly[i], px, py)) return false;
            return true;
        }

        // Points every `spacingM` along the line, alternating sides `sideM` off it,
        // each facing the line.
        public void AlongLine(MvtFeature f, uint extent, double spacingM, double sideM, Action<Vector3, float> place)
        {
            double k = Scale(extent);
            double step = spacingM / _metersPerUnit;
            double side = sideM / _metersPerUnit;
            foreach (var line in f.Rings)
            {
                // The first point falls half a step into the line.
                double offset = step * 0.5;
                int n = 0;
                for (int i = 1; i < line.Count; i++)
                {
                    double ax = line[i - 1].X * k, ay = line[i - 1].Y * k;
                    double bx = line[i].X * k, by = line[i].Y * k;
                    double dx = bx - ax, dy = by - ay;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len < 1e-6) continue;
                    double ux = dx / len, uy = dy / len;
                    for (double d = offset; d < len; d += step, n++)
                    {
                        // n counts across segments, so points keep alternating sides through
                        // corners.
                        double s = (n & 1) == 0 ? 1 : -1;
                        double px = ax + ux * d - uy * side * s;
                        double py = ay + uy * d + ux * side * s;
                        if (px < 0 || py < 0 || px > 4096 || py > 4096 || !Free(px, py)) continue;
                        // Yaw in degrees for Quaternion.Euler, from the segment direction and the
                        // side sign s.
                        float yaw = (float)(Math.Atan2(ux * s, -uy * s) * 180.0 / Math.PI);
                        place(ToWorld(px, py), yaw);
                    }
                    // Carries the leftover distance so spacing continues into the next segment.
                    // With step 100, offset 50 and len 120, a point lands at 50, and the next
                    // segment starts at (50 − 120) % 100 + 100 = 30.
                    offset = (offset - len) % step;
                    if (offset < 0) offset += step;
                }
            }
        }

        // A flat overlay just above the ground, holes kept.
        public void Flat(MeshData m, MvtFeature f, uint extent)
        {
            // Each polygon is triangulated on its own; its rings are flattened into one x,z list.
            double k = Scale(extent);
            foreach (var poly in f.Polygons())
            {
                var coords = new List<double>();
                var holes = new List<int>();
                for (int i = 0; i < poly.Count; i++)
                {
                    // Rings with fewer than three points are dropped.
                    if (poly[i].Count < 3) continue;
                    // Earcut takes a hole's start as its vertex index, which is half the
                    // coordinate count.
                    if (i > 0) holes.Add(coords.Count / 2);
                    foreach (var pt in poly[i])
                    {
                        // Clamped one cell beyond the tile edges, so overlays overlap their
                        // neighbours slightly while huge polygons stay bounded.
                        double px = Math.Max(-64, Math.Min(4160, pt.X * k));
                        double py = Math.Max(-64, Math.Min(4160, pt.Y * k));
                        Vector3 w = ToWorld(px, py);
                        coords.Add(w.x);
                        coords.Add(w.z);
                    }
                }
                // Fewer than three vertices cannot form a triangle.
                if (coords.Count < 6) continue;
                // coords is the flat [x0, z0, x1, z1, …] list; null is passed when there are no
                // holes.
                List<int> tris = Earcut.Triangulate(coords, holes.Count > 0 ? holes : null);
                int v0 = m.VertexCount;
                for (int i = 0; i < coords.Count; i += 2)
                    m.AddVertex(coords[i], OverlayY, coords[i + 1], 0, 1, 0, coords[i], coords[i + 1]);
                for (int i = 0; i + 2 < tris.Count; i += 3)
                    m.AddTriangle(v0 + tris[i], v0 + tris[i + 1], v0 + tris[i + 2], 0, 1, 0);
            }
        }
    }
}
