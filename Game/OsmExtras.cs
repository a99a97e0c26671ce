/*
 * Fetches extra OSM items for one map tile from osmextra.php with retries and turns each row into
 * a local position, a type and an optional leaf value. WorldDecor.FromOsm builds decor from these
 * rows, which is added to the tile through TileWorld. The result's tree points and bench spots are
 * then registered on the tile. The coroutine stops quietly if the tile object is destroyed while
 * it waits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

// Extra föremål ur OSM för en ruta (osmextra.php). Raderna görs om till
// dekor med WorldDecor.FromOsm och läggs på rutan.
public static class OsmExtras
{
    public static IEnumerator Load(TileWorld world, int x, int y, GameObject tile)
    {
        yield return new WaitForSeconds(UnityEngine.Random.Range(0f, 2f));   // rutorna frågar inte alla på en gång
        string text = null;
        for (int attempt = 0; attempt < 4 && text == null; attempt++)
        {
            if (tile == null) yield break;   // rutan finns inte längre
            using (UnityWebRequest req = UnityWebRequest.Get(Net.TelroRix("heritage-hunter-game/osmextra.php?x=" + x + "&y=" + y)))
            {
                req.timeout = 75;
                yield return req.SendWebRequest();
                // A successful reply counts only if its body starts with "{"; any other successful
                // body is retried like a gateway timeout.
                if (req.result == UnityWebRequest.Result.Success && (req.downloadHandler.text ?? "").TrimStart().StartsWith("{"))
                {
                    text = req.downloadHandler.text;
                    break;
                }
                // For attempts 0 to 3 the waits are 6, 12, 18 and 24 s here, and 4, 10, 16 and 22
                // s plus up to 3 s of jitter for 503, 429 and 502. The last attempt still waits
                // before the loop ends.
                if (req.result == UnityWebRequest.Result.Success || req.responseCode == 504)
                    yield return new WaitForSeconds(6 + attempt * 6);
                else if (req.responseCode == 503 || req.responseCode == 429 || req.responseCode == 502)
                    yield return new WaitForSeconds(4 + attempt * 6 + UnityEngine.Random.Range(0f, 3f));
                else yield break;   // annat fel — ge upp
            }
        }
        if (tile == null || text == null) yield break;
        var points = new List<(Vector3, string, string)>();
        try
        {
            JObject j = JObject.Parse(text);
            // A reply whose ok is anything but 1, including a missing key, is dropped.
            if ((int?)j["ok"] != 1) yield break;
            var frame = GameBootstrap.Frame;
            foreach (JArray p in (JArray)j["p"])   // [lat, lon, typ, {"leaf": ...}]
            {
                var (ex, ez) = frame.ToLocal((double)p[0], (double)p[1]);
                // The value is null when the fourth element is absent or lacks that key.
                string house = p.Count > 3 ? (string)p[3]?["leaf"] : null;
                points.Add((new Vector3((float)ex, 0, (float)ez), (string)p[2], house));
            }
        }
        catch (Exception ex) { Debug.LogWarning("OSM " + x + "," + y + ": " + ex.Message); yield break; }
        if (points.Count == 0) yield break;
        // The second argument is derived from the tile coordinates, e.g. x 2 and y 5 give 67;
        // tiles such as (0,31) and (1,0) give the same value.
        var result = WorldDecor.FromOsm(points, x * 31 + y);
        world.AddDecor(tile, result, "OSM");
        WorldDecor.Register(tile, result.TreePoints, true);
        WorldDecor.RegisterBenches(tile, result.BenchSpots, true);
        Debug.Log("OSM " + x + "," + y + ": " + points.Count + " föremål");
    }
}
