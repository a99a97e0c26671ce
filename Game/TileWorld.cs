/*
 * Streams map tiles in a square around Target, loading each tile from a disk cache or the tile
 * server, meshing it inside Work.Run and attaching the result as a child object. Update picks
 * which tiles to load or drop, LoadTile fetches, parses and attaches one tile, and
 * BuildTileObject, BuildDecor and Part turn mesh data into renderers and colliders. Every mesh a
 * tile creates is listed in that tile's OwnedMeshes, so DestroyTile and ReplaceBuildings can free
 * it explicitly. A generation counter lets ResetWorld discard loads that are still in flight.
 * WorldTap at the end is a small static hook that turns screen taps into events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Game;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using UnityEngine;
using UnityEngine.Networking;
using Mesh = UnityEngine.Mesh;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

/// <summary>Tiles around Target. OpenFreeMap vector tiles, meshed is pure code, cached on disk.</summary>
public class TileWorld : MonoBehaviour
{
    /// <summary>
    /// Tile coordinates, the cache folder and the URL template all use this one zoom level.
    /// </summary>
    public const int Zoom = 14;
    public Transform Target;
    /// <summary>
    /// Half-width of the loaded square in tiles: with Radius 1, the 3 by 3 block around the target
    /// tile is requested.
    /// </summary>
    public int Radius = 1;

    private const string TileJsonUrl = "https://tiles.openfreemap.org/planet";

    /// <summary>
    /// Tiles that are built and attached, keyed by tile x and y.
    /// </summary>
    private readonly Dictionary<(int x, int y), GameObject> _tiles = new Dictionary<(int x, int y), GameObject>();
    /// <summary>
    /// Tiles whose LoadTile coroutine is running. Update uses it to avoid duplicate loads and to
    /// cap concurrent loads at 3.
    /// </summary>
    private readonly HashSet<(int, int)> _loading = new HashSet<(int, int)>();

    /// <summary>
    /// URL template with {z}, {x} and {y} placeholders. Update does nothing while it is null.
    /// </summary>
    private string _tileTemplate;
    private float _nextCheck;
    /// <summary>
    /// Incremented by ResetWorld. Each LoadTile captures it at the start and drops its result if it
    /// has changed.
    /// </summary>
    private int _generation;

    /// <summary>Antal klara brickor.</summary>
    public int TilesReady { get; private set; }
    /// <summary>
    /// Read-only view of the attached tiles for other components.
    /// </summary>
    public IEnumerable<KeyValuePair<(int x, int y), GameObject>> Tiles => _tiles;

    /// <summary>Dolda gångstråk per tegel.</summary>
    public static readonly Dictionary<(int, int), List<HiddenStreams.Stream>> HiddenStreamTiles =
        new Dictionary<(int, int), List<HiddenStreams.Stream>>();

    /// <summary>Lager för byggnadernas väggar och tak.</summary>
    public const int BuildingLayer = 26;
    /// <summary>
    /// Layer given to the water part, which also gets a collider.
    /// </summary>
    public const int WaterLayer = 27;

    /// <summary>
    /// Fetches the TileJSON once at startup. On a failed request, null is passed to
    /// TemplateFromTileJson instead of a body.
    /// </summary>
    private IEnumerator Start()
    {
        using var req = UnityWebRequest.Get(TileJsonUrl);
        yield return req.SendWebRequest();
        _tileTemplate = OpenFreeMap.TemplateFromTileJson(
            req.result == UnityWebRequest.Result.Success ? req.downloadHandler.text : null);
    }

    private void Update()
    {
        // The check runs at most every half second, and only once the template is known and a
        // target is set.
        if (_tileTemplate == null || Target == null || Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.5f;

        LocalFrame p = GameBootstrap.Frame;
        Vector3 c = Target.position;
        (double lat, double lon) = p.ToLatLon(c.x, c.z);
        (int cx, int cy) = WebMercator.LatLonToTile(lat, lon, Zoom);

        // Nearest first.
        var wanted = new List<(int x, int y)>();
        // Example with Radius 1: nine candidates. After the sort the centre tile comes first, then
        // the four edge neighbours at distance 1, then the four corners at distance 2. The order
        // among equal distances is not fixed.
        for (int dy = -Radius; dy <= Radius; dy++)
            for (int dx = -Radius; dx <= Radius; dx++)
                wanted.Add((cx + dx, cy + dy));
        wanted.Sort((a, b) =>
            (Mathf.Abs(a.x - cx) + Mathf.Abs(a.y - cy)).CompareTo(Mathf.Abs(b.x - cx) + Mathf.Abs(b.y - cy)));

        // StartCoroutine runs LoadTile up to its first yield, which adds the tile to _loading.
        // Because of this, the Count check already sees loads started earlier in this same loop.
        foreach ((int x, int y) in wanted)
            if (!_tiles.ContainsKey((x, y)) && !_loading.Contains((x, y)) && _loading.Count < 3)
                StartCoroutine(LoadTile(x, y));

        // Keep one extra ring before dropping tiles.
        var gone = new List<(int, int)>();
        // Dropping uses Chebyshev distance greater than Radius + 1. With Radius 1 a 5 by 5 block
        // stays loaded, so a target moving back and forth over a tile border does not reload
        // tiles.
        foreach ((int x, int y) in _tiles.Keys)
            if (Mathf.Abs(x - cx) > Radius + 1 || Mathf.Abs(y - cy) > Radius + 1) gone.Add((x, y));
        foreach ((int x, int y) in gone)
        {
            // The per-tile entries in the shared road, hidden-stream and ferry data are removed
            // together with the object.
            DestroyTile(_tiles[(x, y)]);
            _tiles.Remove((x, y));
            RoadGraph.Remove((x, y));
            HiddenStreamTiles.Remove((x, y));
            RoadInfo.RemoveTile((x, y));
        }
    }

    /// <summary>Drop every tile, so a new location builds from scratch. All meshes of the tile are owned by its root.</summary>
    public void ResetWorld()
    {
        // Bumping the generation makes every running LoadTile exit without attaching. Clearing
        // _loading lets those tiles be requested again at once.
        _generation++;
        foreach (GameObject go in _tiles.Values) DestroyTile(go);
        _tiles.Clear();
        RoadGraph.Clear();
        HiddenStreamTiles.Clear();
        _loading.Clear();
        TilesReady = 0;
        // Zero makes the next Update check run straight away.
        _nextCheck = 0;
    }

    private IEnumerator LoadTile(int x, int y)
    {
        int generation = _generation;
        _loading.Add((x, y));
        // Cache layout is tiles/14/x/y.pbf under the data folder.
        string cachePath = Path.Combine(Tv.DataDir, "tiles", Zoom.ToString(), x.ToString(), y + ".pbf");

        byte[] bytes = null;
        if (File.Exists(cachePath)) bytes = File.ReadAllBytes(cachePath);
        else
        {
            string url = _tileTemplate.Replace("{z}", Zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
            // Up to three tries. After failures 1, 2 and 3 the waits are 1, 3 and 5 seconds (1 +
            // attempt * 2).
            for (int attempt = 0; attempt < 3 && bytes == null; attempt++)
            {
                using var req = UnityWebRequest.Get(url);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) bytes = req.downloadHandler.data;
                else if (req.responseCode == 404) { bytes = Array.Empty<byte>(); break; } // Sea, not worth repeating
                else yield return new WaitForSeconds(1 + attempt * 2);
            }
            // Empty responses are not cached, so a tile that came back as 404 is downloaded again
            // on a later load.
            if (bytes != null && bytes.Length > 0)
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                    File.WriteAllBytes(cachePath, bytes);
                }
                catch (Exception e) { Debug.LogWarning("Tile cache: " + e.Message + " (" + cachePath + ")"); }
        }
        // All attempts failed. Removing the tile from _loading lets a later Update check try
        // again.
        if (bytes == null) { _loading.Remove((x, y)); yield break; }

        LocalFrame frame = GameBootstrap.Frame;
        (TileMeshes meshes, List<TravelHub> hubs, List<StreetSign> signs) result = default;
        WorldDecor.Result decor = null;
        List<AreaName> areas = null;
        List<StreetGraph.P[]> roadLines = null;
        List<HiddenStreams.Stream> hidden = null;
        List<Vector2[]> ferryLines = null;
        // The platform choice is made here, outside Work.Run, and captured by the closure.
        bool mobile = Dock.Mobile || Application.platform == RuntimePlatform.Android;
        WorldDecor.BushCap = mobile ? 250 : 600;
        bool ok = false;
        yield return Work.Run(() =>
        {
            // A 404 tile yields no layers, so it still gets a ground quad but no features.
            Dictionary<string, MvtLayer> layers = bytes.Length > 0 ? MvtReader.Read(bytes) : new Dictionary<string, MvtLayer>();
            // Each optional extractor is isolated. A failure leaves only its own result null, and
            // the tile is still built.
            try { areas = AreaNames.FromTile(layers, frame, Zoom, x, y); } catch { areas = null; }
            try { roadLines = RoadGraph.LinesFromTile(layers, frame, Zoom, x, y); } catch { roadLines = null; }
            try { hidden = HiddenStreams.FromTile(layers, frame, Zoom, x, y); } catch { hidden = null; }
            try { ferryLines = RoadInfo.FerryLinesFromTile(layers, frame, Zoom, x, y); } catch { ferryLines = null; }
            try { decor = WorldDecor.Build(layers, frame, Zoom, x, y, mobile); }
            catch (Exception e) { decor = null; Debug.LogWarning("Miljö " + x + "," + y + ": " + e.Message); }
            // An exception from any of these three calls goes to the error callback, so ok stays
            // false and the tile is not attached.
            return (TileMeshBuilder.Build(layers, frame, Zoom, x, y), Travel.HubsFromTile(layers, frame, Zoom, x, y),
                    StreetNames.FromTile(layers, frame, Zoom, x, y));
        }, r => { result = r; ok = true; }, e => Debug.LogError($"Tile {x},{y}: {e}"));
        // The generation check comes before _loading.Remove. After a reset, a new load of the same
        // tile may be running, and removing its entry would allow a duplicate load.
        if (generation != _generation) yield break; // World was reset on a new origin while loading, do not attach old meshes
        _loading.Remove((x, y));
        // A failed build has left _loading, so the tile is requested again on a later check.
        if (!ok) yield break;

        // The tile is attached only after all of this succeeds. The road graph, hidden streams and
        // ferry lines are set under the same key.
        GameObject go = BuildTileObject(result.meshes);
        if (decor != null)
        {
            BuildDecor(go, decor);
            WorldDecor.Register(go, decor.TreePoints, false);
            WorldDecor.RegisterBenches(go, decor.BenchSpots, false);
            WorldDecor.RegisterWet(go, decor.WetPoints);
            WorldDecor.RegisterInns(go, decor.Inns);
            Debug.Log($"Miljö {x},{y}: träd {decor.Trees}, lyktor {decor.Lamps}, buskar {decor.Bushes.VertexCount / 72}, skog {decor.Forest.VertexCount}, gräs {decor.Lawn.VertexCount}, sten {decor.Paved.VertexCount} hörn{WorldDecor.LastInfo}");
        }
        GroundNames.AddAreas(areas, go.transform);
        StartCoroutine(OsmExtras.Load(this, x, y, go));
        StartCoroutine(SmallFinds.Load(x, y, go));
        StartCoroutine(OsmHouses.Load(this, x, y, go, result.meshes));
        foreach (TravelHub h in result.hubs) HubMarker.Create(h, go.transform);
        StreetSigns.Create(result.signs, go.transform);
        _tiles[(x, y)] = go;
        RoadGraph.Set((x, y), roadLines);
        // A null result removes any older entry, so stale streams do not stay under this key.
        if (hidden != null) HiddenStreamTiles[(x, y)] = hidden; else HiddenStreamTiles.Remove((x, y));
        RoadInfo.SetFerryLines((x, y), ferryLines);
        // Counts tiles attached since the last reset. It is not lowered when Update drops a tile.
        TilesReady++;
    }

    private GameObject BuildTileObject(TileMeshes t)
    {
        // The root holds OwnedMeshes, because Part registers every mesh it creates there.
        var go = new GameObject($"Tile {t.Z}/{t.X}/{t.Y}");
        go.transform.SetParent(transform, false);
        OwnedMeshes owned = go.AddComponent<OwnedMeshes>();

        var ground = new GameObject("Ground");
        ground.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = "Ground" };
        float x0 = (float)t.MinEast, x1 = (float)t.MaxEast;
        float z0 = (float)t.MinNorth, z1 = (float)t.MaxNorth;
        // The corners follow the tile bounds in local east and north at height zero. The UVs equal
        // the positions, so the ground texture is laid out in world units.
        mesh.vertices = new[] { new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), new Vector3(x1, 0f, z0) };
        mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        mesh.uv = new[] { new Vector2(x0, z0), new Vector2(x0, z1), new Vector2(x1, z1), new Vector2(x1, z0) };
        // The corners run clockwise when seen from above, which is the front-facing order in
        // Unity, so the quad faces up.
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        owned.Meshes.Add(mesh);
        ground.AddComponent<MeshFilter>().sharedMesh = mesh;
        ground.AddComponent<MeshRenderer>().sharedMaterial = Look.Ground;
        var box = ground.AddComponent<BoxCollider>();
        // A 1-unit-thick box whose top face lies at y = 0, giving solid ground even where the mesh
        // parts have no colliders.
        box.center = new Vector3((x0 + x1) / 2f, -0.5f, (z0 + z1) / 2f);
        box.size = new Vector3(x1 - x0, 1f, z1 - z0);

        // Water and buildings get colliders. Only buildings cast shadows.
        Part(go, "Water", t.Water, Look.Water, true, false, WaterLayer);
        Part(go, "Green", t.Green, Look.Green, false, false);
        Part(go, "Roads", t.Roads, Look.Roads, false, false);
        Part(go, "Asphalt", t.Asphalt, Look.Asphalt, false, false);
        Part(go, "Paths", t.Paths, Look.Paths, false, false);
        for (int i = 0; i < t.Walls.Length; i++)
            Part(go, "Walls" + i, t.Walls[i], Look.Walls[i % Look.Walls.Length], true, true, BuildingLayer);
        for (int i = 0; i < t.Roofs.Length; i++)
            Part(go, "Roofs" + i, t.Roofs[i], Look.Roofs[i % Look.Roofs.Length], true, true, BuildingLayer);
        return go;
    }

    /// <summary>Byt byggnaderna på en klar bricka när OSM:s egna hus kommer.</summary>
    public void ReplaceBuildings(GameObject tile, TileMeshes houses)
    {
        // The tile may already have been destroyed by the time houses arrive.
        if (tile == null) return;
        OwnedMeshes owned = tile.GetComponent<OwnedMeshes>();
        var gone = new List<GameObject>();
        // Children are collected first and destroyed afterwards, so the transform hierarchy is not
        // changed while it is being enumerated.
        foreach (Transform c in tile.transform)
            if (c.name.StartsWith("Walls") || c.name.StartsWith("Roofs")
                || (houses.HasOsmStreets && (c.name == "Roads" || c.name == "Asphalt" || c.name == "Paths")))
                gone.Add(c.gameObject);
        foreach (GameObject g in gone)
        {
            MeshFilter f = g.GetComponent<MeshFilter>();
            // The mesh is also taken out of the owned list, so DestroyTile will not destroy it a
            // second time.
            if (f != null && f.sharedMesh != null) { owned.Meshes.Remove(f.sharedMesh); UnityEngine.Object.Destroy(f.sharedMesh); }
            UnityEngine.Object.Destroy(g);
        }
        for (int i = 0; i < houses.Walls.Length; i++)
            Part(tile, "Walls" + i, houses.Walls[i], Look.Walls[i % Look.Walls.Length], true, true, BuildingLayer);
        for (int i = 0; i < houses.Roofs.Length; i++)
            Part(tile, "Roofs" + i, houses.Roofs[i], Look.Roofs[i % Look.Roofs.Length], true, true, BuildingLayer);
        if (houses.HasOsmStreets)
        {
            Part(tile, "Roads", houses.Roads, Look.Roads, false, false);
            Part(tile, "Asphalt", houses.Asphalt, Look.Asphalt, false, false);
            Part(tile, "Paths", houses.Paths, Look.Paths, false, false);
        }
        // Bridges and garden parts cast shadows only when not mobile. Asphalt and cobble bridges
        // get colliders so they can be walked on.
        bool both = !Dock.Mobile;
        Part(tile, "BridgeAsphalt", houses.BridgeAsphalt, Look.Asphalt, true, both);
        Part(tile, "BridgeCobble", houses.BridgeCobble, Look.Roads, true, both);
        Part(tile, "BridgeStone", houses.BridgeStone, Look.Gravestone, false, both);
        // Fences, hedges and walls share layer 29 with the small decor in BuildDecor.
        int part = 29;
        Part(tile, "FenceWood", houses.FenceWood, Look.BenchWood, false, false, part);
        Part(tile, "FenceMetal", houses.FenceMetal, Look.LampPost, false, false, part);
        Part(tile, "Hedges", houses.Hedges, Look.Bush, false, both, part);
        Part(tile, "StoneWalls", houses.StoneWalls, Look.Gravestone, false, both, part);
    }

    /// <summary>Lägg till miljö som en egen del under brickan.</summary>
    public void AddDecor(GameObject tile, WorldDecor.Result d, string name)
    {
        // The decor goes into its own child with its own OwnedMeshes, because Part registers
        // meshes on the root it is given. Copying that list to the tile lets DestroyTile free
        // these meshes.
        if (tile == null) return;
        var go = new GameObject(name);
        go.transform.SetParent(tile.transform, false);
        go.AddComponent<OwnedMeshes>();
        BuildDecor(go, d);
        tile.GetComponent<OwnedMeshes>().Meshes.AddRange(go.GetComponent<OwnedMeshes>().Meshes);
    }

    private void BuildDecor(GameObject root, WorldDecor.Result d)
    {
        // No decor part gets a collider. Trees and stones cast shadows only when not mobile.
        bool both = !Dock.Mobile;
        Part(root, "Forest", d.Forest, Look.ForestFloor, false, false);
        Part(root, "Field", d.Field, Look.Field, false, false);
        Part(root, "Sand", d.Sand, Look.Sand, false, false);
        // Forest, field and sand stay on layer 0. The remaining decor uses layer 29.
        int part = 29;
        Part(root, "Lawn", d.Lawn, Look.Lawn, false, false, part);
        Part(root, "Paved", d.Paved, Look.Paved, false, false, part);
        Part(root, "Trunks", d.Trunks, Look.Bark, false, both, part);
        Part(root, "Conifers", d.Conifers, Look.Needles, false, both, part);
        Part(root, "Leaves", d.Leaves, Look.Leaves, false, both, part);
        Part(root, "Bushes", d.Bushes, Look.Bush, false, false, part);
        Part(root, "Benches", d.Benches, Look.BenchWood, false, false, part);
        Part(root, "Stones", d.Stones, Look.Gravestone, false, both, part);
        Part(root, "LampPosts", d.LampPosts, Look.LampPost, false, false, part);
        Part(root, "LampGlow", d.LampGlow, Look.LampGlow, false, false, part);
        Part(root, "FountainWater", d.FountainWater, Look.Water, false, false, part);
        Part(root, "Flags", d.Flags, Look.Flag, false, false, part);
    }

    private static void Part(GameObject root, string name, MeshData d, Material mat, bool collider, bool shadows, int layer = 0)
    {
        // Empty parts create no object at all.
        if (d.VertexCount == 0) return;
        var go = new GameObject(name);
        go.layer = layer;
        go.transform.SetParent(root.transform, false);
        Mesh mesh = ToMesh(d, name);
        // The root must carry OwnedMeshes. The mesh is registered there so it can be destroyed
        // together with the tile.
        root.GetComponent<OwnedMeshes>().Meshes.Add(mesh);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = true;
        // Collider meshes keep their CPU copy for the MeshCollider. Render-only meshes release it
        // after upload to save memory.
        if (collider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        else mesh.UploadMeshData(true);
    }

    private static Mesh ToMesh(MeshData d, string name)
    {
        // Input arrays are flat: three floats per position and normal, two per UV. For example,
        // vertex 2 reads positions 6, 7 and 8 and UVs 4 and 5.
        int n = d.VertexCount;
        var v = new Vector3[n]; var nr = new Vector3[n]; var uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            v[i] = new Vector3(d.Positions[i * 3], d.Positions[i * 3 + 1], d.Positions[i * 3 + 2]);
            nr[i] = new Vector3(d.Normals[i * 3], d.Normals[i * 3 + 1], d.Normals[i * 3 + 2]);
            uv[i] = new Vector2(d.Uvs[i * 2], d.Uvs[i * 2 + 1]);
        }
        var mesh = new Mesh { name = name };
        // 32-bit indices only when the mesh has over 65,000 vertices.
        mesh.indexFormat = n > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.vertices = v; mesh.normals = nr; mesh.uv = uv;
        mesh.SetTriangles(d.Triangles, 0);
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Unity does not destroy meshes created at runtime together with their GameObject, so the
    /// owned meshes are destroyed one by one first.
    /// </summary>
    private static void DestroyTile(GameObject go)
    {
        WorldDecor.Unregister(go);
        foreach (Mesh mesh in go.GetComponent<OwnedMeshes>().Meshes)
            UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(go);
    }
}
/// <summary>
/// Lists the meshes created for an object, so their owner can destroy them when the object goes
/// away.
/// </summary>
public class OwnedMeshes : MonoBehaviour { public readonly List<Mesh> Meshes = new List<Mesh>(); }
/// <summary>Tryck på världen.</summary>
public static class WorldTap
{
    /// <summary>
    /// Static delegate that receives the screen position of every tap passed to Raise.
    /// </summary>
    public static Action<Vector2> OnTap;

    public static void Raise(Vector2 screenPos)
    {
        // Taps are dropped while the photo projector is being adjusted.
        if (PhotoProjector.Adjusting) return;
        OnTap?.Invoke(screenPos);
    }

    /// <summary>Rörelse i skärmpixlar och tid nere. Samma mått för mus och finger.</summary>
    public static bool IsTap(Vector2 down, Vector2 up, float downTime)
        => (up - down).magnitude < 18f && Time.unscaledTime - downTime < 0.4f;
}
