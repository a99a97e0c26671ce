using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

// Reports the z17 map tiles visited with a decent position fix;
// the server builds the covered area from them.
public static class AreaCells
{
    const int Z = 17;
    static readonly HashSet<long> Sent = new HashSet<long>();
    static readonly List<(int x, int y)> Pending = new List<(int, int)>();
    static float _nextSend;
    static bool _sending;

    public static void Report(double lat, double lon, float accuracy)
    {
        if (!Session.LoggedIn || accuracy <= 0 || accuracy > 30) return; // only decent fixes
        double n = 131072; // 2^17
        int x = (int)System.Math.Floor((lon + 180.0) / 360.0 * n);
        double r = lat * System.Math.PI / 180.0;
        // Web Mercator tile row at zoom 17; for example lat 0 gives y = 65536, the middle row.
        int y = (int)System.Math.Floor((1 - System.Math.Log(System.Math.Tan(r) + 1 / System.Math.Cos(r)) / System.Math.PI) / 2 * n);
        // x goes in the high 32 bits and y in the low 32 bits, so each tile has one key.
        long key = ((long)x << 32) | (uint)y;
        // Sent is never cleared, so a tile is queued at most once per run even if its upload later
        // fails.
        if (Sent.Add(key)) Pending.Add((x, y));
    }

    // Called once per frame from the host; batches and sends every ~60 s.
    public static void Tick(MonoBehaviour host)
    {
        if (_sending || Pending.Count == 0 || Time.unscaledTime < _nextSend || host == null) return;
        // The next send is timed from the start of this one, so a failed batch is retried about 60
        // s later.
        _nextSend = Time.unscaledTime + 60f;
        host.StartCoroutine(Send());
    }

    static IEnumerator Send()
    {
        // test mode: drop the batch so the test server stays untouched
        if (TestMode.On) { Pending.Clear(); yield break; }
        _sending = true;
        // At most 200 cells per request; the rest wait for later ticks.
        var batch = Pending.GetRange(0, Mathf.Min(200, Pending.Count));
        var sb = new StringBuilder();
        foreach (var c in batch) { if (sb.Length > 0) sb.Append(';'); sb.Append(c.x).Append(',').Append(c.y); }
        var form = new WWWForm();
        form.AddField("UserId", Session.Cid.ToString());
        form.AddField("appToken", Session.Token ?? "");
        form.AddField("cells", sb.ToString());
        using (var req = UnityWebRequest.Post(Net.TelroRix("api/areacells.php"), form))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                // Removes from the front only the cells sent, keeping any reported meanwhile.
                Pending.RemoveRange(0, batch.Count);
                Debug.Log("Områdesrutor skickade: " + batch.Count);
            }
            else Debug.LogWarning("Områdesrutor: " + req.responseCode + " " + req.error);
        }
        _sending = false;
    }
}
