/*
 * Loads one map tile's buildings, streets and fences/walls from Overture PMTiles archives, joins
 * them with BBR register records, and swaps the finished meshes into the tile through TileWorld.
 * Load is the coroutine that drives it: it settles the release name once, then fetches three tile
 * blobs through Fetch and Range, each of which checks the disk before the network. It then reads
 * or pages in register records, hands all the data to Work.Run to build the meshes, and mounts the
 * result. The static release name, archive headers and busy set are shared by every tile being
 * loaded.
 */
using System.Collections;
using System.IO;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Overture-tilesens <b>byggnader</b> per kartruta: byggnader, vägar och
/// staket/murar hämtas ur Overtures PMTiles-arkiv (disken först), kopplas mot
/// BBR-registret och ersätter rutans hus i TileWorld. Formen byggs i
/// TileMeshBuilder.BuildOsmTile på en bakgrundstråd.
/// </summary>
public static class OsmHouses
{
    // Releasen frågas en gång per omstart. Misslyckas frågan används senaste kända.
    private static string _release;
    /// <summary>
    /// Only the first Load to arrive sends the listing request. The others loop on yield null until
    /// _release is set, so Fetch never builds a path from a null release.
    /// </summary>
    private static bool _releaseAsked;

    /// <summary>
    /// The command line is searched on every access. Without the flag, loading is on.
    /// </summary>
    public static bool Enabled => System.Array.IndexOf(
        System.Environment.GetCommandLineArgs(), "-hhnoosmhus") < 0;

    // Rutor monterade.
    public static int Ready { get; private set; }

    /// <summary>
    /// The tile can be destroyed while the coroutine waits, and a destroyed Unity object compares
    /// equal to null. That is why tile is checked again after each wait.
    /// </summary>
    public static IEnumerator Load(TileWorld world, int x, int y,
        GameObject tile, TileMeshes mvt)
    {
        if (!Enabled) yield break;
        // Senaste release i arkivlistningen — övriga rutor väntar tills den är känd.
        while (_release == null)
        {
            if (!_releaseAsked)
            {
                _releaseAsked = true;
                var req = UnityWebRequest.Get(
                    "https://overturemaps-extras-us-west-2.s3.us-west-2.amazonaws.com/" +
                    "?list-type=2&prefix=tiles/&delimiter=/");
                using (req)
                {
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    // If the listing request fails, a hard-coded release is used, and it stays for
                    // the rest of the run.
                    _release = req.result == UnityWebRequest.Result.Success
                        ? OvertureTile.LatestRelease(req.downloadHandler.text ?? "")
                        : "2026-10-21.0";           // senast kända release
                }
                Debug.Log($"Overture: release {_release}");
            }
            else
                yield return null;
        }

        // Byggnaderna och vägarna hämtas i z14, basen i z13.
        byte[] buildings = null, streets = null, baseTile = null;
        yield return Fetch("buildings", 14, x, y, b => buildings = b);
        if (tile == null) yield break;
        yield return Fetch("transportation", 14, x, y, b => streets = b);
        // The base theme is read one zoom level coarser, so the parent tile is x>>1, y>>1. For
        // example, tile 9001,4801 reads base tile 4500,2400.
        yield return Fetch("base", 13, x >> 1, y >> 1, b => baseTile = b);

        // Buildings are required. Streets and base may be null, and the build step skips them.
        if (tile == null || buildings == null) yield break;

        // Registret i rutan, disken först (högst 30 dagar gammal), annars nätet.
        var bbr = new System.Collections.Generic.List<BbrBuilding>();
        string cache = Path.Combine(Tv.DataDir, "overture", "bbr", $"{x}_{y}.json");
        bool fetched = false;
        // A cache file older than 30 days is ignored. If it cannot be deserialized, fetched stays
        // false and the records are fetched again from the network.
        if (File.Exists(cache) && File.GetLastWriteTimeUtc(cache) >
            System.DateTime.UtcNow.AddDays(-30))
            try { bbr = JsonConvert.DeserializeObject<System.Collections.Generic.List<BbrBuilding>>(
                File.ReadAllText(cache)) ?? new(); fetched = true; }
            catch { bbr = new(); }
        if (!fetched)
        {
            // Tile y grows southward, so corner (x, y+1) is the lower left and (x+1, y) the upper
            // right. For each corner, the second tuple item is passed before the first.
            var nw = WebMercator.TileToLatLon(14, x, y + 1);       // sydväst = nedre vänster
            var se = WebMercator.TileToLatLon(14, x + 1, y);
            bool any = true;
            const int step = 500;
            // Pages start at 1, 501, and so on up to 4501, which caps a tile at 5000 records. If
            // total is 730, the page at 1 continues because 501 ≤ 730, and the page at 501 stops
            // because 1001 > 730.
            for (int start = 1; start < 5000; start += step)
            {
                string url =
                    "https://kulturarvsdata.se/ksamsok/api?method=search" +
                    "&recordSchema=presentation&hitsPerPage=" + step +
                    "&startRecord=" + start + "&query=" + UnityWebRequest.EscapeURL(
                        OsmTileData.BbrQuery(nw.Item2, nw.Item1, se.Item2, se.Item1));
                string xml = null;
                using var req2 = UnityWebRequest.Get(url);
                req2.timeout = 60;
                yield return req2.SendWebRequest();
                if (req2.result == UnityWebRequest.Result.Success &&
                    (req2.downloadHandler.text ?? "").Contains("<result>"))
                    xml = req2.downloadHandler.text;
                else
                    Debug.LogWarning($"BBR {x},{y}: {req2.responseCode} {req2.error}");
                // A failed page ends paging and leaves fetched false. Nothing is cached, and a
                // later load tries again.
                if (xml == null) { any = false; break; }
                int total = 0;
                // If parsing throws, total stays 0, so the check below ends the loop after this
                // page.
                try { bbr.AddRange(OsmTileData.ParseBbrPresentationXml(xml, out total)); }
                catch (System.Exception e) { Debug.LogWarning($"BBR {x},{y}: {e.Message}"); }
                if (start + step > total) break;
            }
            if (any) { fetched = true; }
            if (fetched)
                try { Directory.CreateDirectory(Path.GetDirectoryName(cache));
                      File.WriteAllText(cache, JsonConvert.SerializeObject(bbr)); }
                catch { }
        }

        // Husformen byggs mot tileworldens LocalFrame.
        var frame = GameBootstrap.Frame;
        TileMeshes houses = null;
        OsmTileData data = null;
        float t = Time.realtimeSinceStartup;
        // The lambda is given to Work.Run with a result callback and an error callback. The frame
        // is read on this coroutine before the lambda is built, and data is assigned inside the
        // lambda so the log below can read it.
        var job = Work.Run(() =>
        {
            data = new OsmTileData();
            OvertureTile.AddBuildings(data, MvtReader.Read(buildings), 14, x, y);
            if (streets != null) OvertureTile.AddStreets(data, MvtReader.Read(streets), 14, x, y);
            if (baseTile != null) OvertureTile.AddBarriers(data, MvtReader.Read(baseTile), 13, x >> 1, y >> 1);
            if (mvt.AddressNodes != null) data.Nodes.AddRange(mvt.AddressNodes);
            data.Bbr.AddRange(bbr);
            return TileMeshBuilder.BuildOsmTile(data, frame, 14, x, y, mvt.Context,
                mvt.BuildingExtent);
        },
        r => houses = r,
        ex => Debug.LogError($"Overture {x},{y}: " + ex));
        yield return job;
        // Only the result callback sets houses, so a failed build leaves it null and nothing is
        // replaced.
        if (houses == null || tile == null) yield break;

        world.ReplaceBuildings(tile, houses);
        FacadeSigns.Create(houses.Signs, tile.transform);
        Ready++;
        // Any sign kind other than House or Shop is counted as cultural-historical.
        int nrS = 0, shopS = 0, culS = 0;
        foreach (var sgn in houses.Signs)
            if (sgn.Kind == SignKind.House) nrS++;
            else if (sgn.Kind == SignKind.Shop) shopS++;
            else culS++;
        Debug.Log($"Overture {x},{y}: {houses.OsmBuildings} hus (OpenFreeMap {mvt.BuildingCount}), " +
                  $"BBR {data.Bbr.Count}/{houses.RegisterMatches} kopplade, " +
                  $"vägar {data.Ways.Count} broar {houses.Bridges} staket/murar {houses.Barriers}, " +
                  $"skyltar nr {nrS} butik {shopS} kulturhist {culS}, " +
                  $"byte {buildings.Length}+{streets?.Length ?? 0}+{baseTile?.Length ?? 0}, " +
                  $"fel {TileMeshBuilder.OsmErrors} {TileMeshBuilder.LastOsmError}, " +
                  $"{(Time.realtimeSinceStartup - t)*1000:0} ms");
    }

    // -----------------------------------------------------------------
    //  Hämtningen
    // -----------------------------------------------------------------
    private static readonly System.Collections.Generic.Dictionary<string, Pmtiles> _archives = new();
    /// <summary>
    /// Holds the cache paths that are being downloaded, so two coroutines never write the same
    /// file.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _busy = new();

    /// <summary>
    /// Files are cached by release, theme, z, x and y. Every exit calls done once, with null on any
    /// failure, and the finally block frees the path once the iterator finishes.
    /// </summary>
    private static IEnumerator Fetch(string theme, int z, int x, int y,
        System.Action<byte[]> done)
    {
        string cache = Path.Combine(Tv.DataDir, "overture", _release, theme, $"{z}", $"{x}", $"{y}.pbf");
        // Två rutor kan ha samma fil som mål; den andra väntar här.
        while (_busy.Contains(cache)) yield return null;
        if (File.Exists(cache)) { done(File.ReadAllBytes(cache)); yield break; }
        _busy.Add(cache);
        try
        {
        string url = "https://overturemaps-extras-us-west-2.s3.us-west-2.amazonaws.com/tiles/" +
                     _release + "/" + theme + ".pmtiles";
        // Each theme's header is the first 16384 bytes, read once and parsed into a Pmtiles. The
        // second lookup covers another coroutine that stored the header while this one waited on
        // Range.
        if (!_archives.TryGetValue(theme, out var archive))
        {
            byte[] head = null;
            yield return Range(url, 0, 16384, b => head = b);
            if (head == null) { done(null); yield break; }
            if (!_archives.TryGetValue(theme, out archive))
            {
                try { archive = new Pmtiles(head); _archives[theme] = archive; }
                catch (System.Exception e) { Debug.LogWarning($"Overture {theme}: {e.Message}"); done(null); yield break; }
            }
        }

        // Locate returns either a leaf directory to fetch and add, or the tile itself. A root,
        // leaf, tile chain takes two rounds, and four rounds is the limit.
        for (int run = 0; run < 4; run++)
        {
            var step = archive.Locate(z, x, y, out ulong offset, out ulong length);
            if (step == Pmtiles.Step.NotInFile) { done(null); yield break; }
            byte[] bytes = null;
            yield return Range(url, offset, length, b => bytes = b);
            if (bytes == null) { done(null); yield break; }
            // The leaf is stored under its offset so the next Locate can go one level deeper.
            if (step == Pmtiles.Step.Leaf) archive.AddLeaf(offset, bytes);
            else
            {
                // A failed disk write is only logged, and the bytes are still delivered.
                try { Directory.CreateDirectory(Path.GetDirectoryName(cache));
                      File.WriteAllBytes(cache, bytes); }
                catch (System.Exception e) { Debug.LogWarning($"Overture-cache: {e.Message}"); }
                done(bytes);
                yield break;
            }
        }
        done(null);
        }
        finally { _busy.Remove(cache); }
    }

    /// <summary>
    /// The HTTP Range end is inclusive, so offset 0 with length 16384 sends bytes=0-16383. Each
    /// failed attempt waits 1, 3 and then 5 seconds before the next try or the final done(null).
    /// </summary>
    private static IEnumerator Range(string url, ulong offset, ulong length,
        System.Action<byte[]> done)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 60;
                req.SetRequestHeader("Range", $"bytes={offset}-{offset + length - 1}");
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success && req.downloadHandler.data != null)
                { done(req.downloadHandler.data); yield break; }
                Debug.LogWarning($"Overture {url} {offset}: {req.responseCode} {req.error}");
            }
            yield return new WaitForSeconds(1 + attempt * 2);
        }
        done(null);
    }
}
