/*
 * Builds a stone gateway out of collider-free primitives on a given transform and attaches a
 * GuidePortal that animates it each frame. Build keeps references to the two swirl rings, the
 * floor glow, the veil material and the image material. Update turns the swirls in opposite
 * directions and pulses the veil alpha and the glow size, with faster swirls and a stronger veil
 * while GuidePass.Running is set. LoadImage downloads a texture through Net.Image and puts it on
 * the image material; Build must run first, or Load stops because _imageMat is null.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

/// <summary>
/// Portal vid ett stopp: två stenpelare med en båge, en bildyta med platsens
/// bild (laddas i efterhand), en slöja i appens färg, två roterande virvlar
/// och ett pulserande skimmer på golvet.
/// </summary>
public class GuidePortal : MonoBehaviour
{
    Transform _swirlA, _swirlB;
    Transform _glow;                 // golvets skimmer — pulserar svagt
    Renderer _veilR, _imageR;
    Material _veilMat, _imageMat;
    /// <summary>
    /// Random offset of 0–10 s added to Time.time in Update, so several portals do not pulse in
    /// step.
    /// </summary>
    float _seed;

    const float W = 2.4f;            // öppningens bredd
    const float H = 3f;              // öppningens höjd

    /// <summary>Bygger portalen på en plats-markör.</summary>
    public static void Build(Transform t, Color accent)
    {
        var p = t.gameObject.AddComponent<GuidePortal>();
        p._seed = Random.value * 10f;

        var stone = Look.Solid(Palette.Hex("8F8B84"), 0.35f, 0f);
        var dark = Look.Solid(Palette.Hex("6E6A63"), 0.35f, 0f);
        Color acc = Palette.Primary;

        // Trappsteg
        Prim(PrimitiveType.Cube, t, new Vector3(0f, 0.08f, 0f), new Vector3(W + 1.4f, 0.16f, 1.4f), dark);
        Prim(PrimitiveType.Cube, t, new Vector3(0f, 0.22f, 0f), new Vector3(W + 0.9f, 0.12f, 1f), stone);

        // Pelare med fot och kapitäl
        foreach (int side in new[] { -1, 1 })
        {
            Prim(PrimitiveType.Cube, t, new Vector3(side * 1.5f, 1.78f, 0f), new Vector3(0.55f, 3f, 0.6f), stone);
            Prim(PrimitiveType.Cube, t, new Vector3(side * 1.5f, 0.4f, 0f), new Vector3(0.7f, 0.3f, 0.75f), dark);
            Prim(PrimitiveType.Cube, t, new Vector3(side * 1.5f, 3.18f, 0f), new Vector3(0.7f, 0.22f, 0.75f), dark);
        }

        // Bågen av stenblock; slutstenen i appens färg
        int blocks = 9;
        for (int i = 0; i < blocks; i++)
        {
            // Angle a runs from 0 to π in eight steps: i=0 gives x=1.5, y=3.28 above the right
            // pillar, and i=4 gives x=0, y=4.03 at the top; rotating each block by a−90° tilts it
            // to follow the curve.
            float a = Mathf.PI * i / (blocks - 1);
            float x = Mathf.Cos(a) * 1.5f;
            float y = 3.28f + Mathf.Sin(a) * 0.75f;
            Prim(PrimitiveType.Cube, t, new Vector3(x, y, 0f), new Vector3(0.62f, 0.42f, 0.62f),
                i == blocks / 2 ? Look.Solid(acc, 0.3f, 0f) : stone,
                new Vector3(0f, 0f, Mathf.Rad2Deg * a - 90f));
        }

        var center = new Vector3(0f, 1.78f, 0f);

        // Bildytan, genomskinlig tills bilden laddats — två sidor
        p._imageMat = Look.Transparent(new Color(1f, 1f, 1f, 0f));
        // Both image quads share _imageMat and sit 0.02 in front of and behind the veil; the
        // second is turned 180° so the picture shows from either side.
        var image = Prim(PrimitiveType.Quad, t, center + new Vector3(0f, 0f, 0.02f), new Vector3(W, H, 1f), p._imageMat);
        p._imageR = image.GetComponent<Renderer>();
        Prim(PrimitiveType.Quad, t, center - new Vector3(0f, 0f, 0.02f), new Vector3(W, H, 1f), p._imageMat,
            new Vector3(0f, 180f, 0f));

        // Slöjan i appens färg — två sidor
        p._veilMat = Look.Transparent(new Color(acc.r, acc.g, acc.b, 0.45f));
        // The veil quads sit at z=0, between the two image faces, and also share one material, so
        // Update recolours both at once.
        var veil = Prim(PrimitiveType.Quad, t, center, new Vector3(W, H, 1f), p._veilMat);
        p._veilR = veil.GetComponent<Renderer>();
        Prim(PrimitiveType.Quad, t, center, new Vector3(W, H, 1f), p._veilMat, new Vector3(0f, 180f, 0f));

        p._swirlA = Swirl(t, center, 1.05f, Look.Glow(acc, 1.8f));
        p._swirlB = Swirl(t, center, 0.65f, Look.Glow(Color.white, 1.3f));

        // Golvets skimmer
        p._glow = Prim(PrimitiveType.Cylinder, t, new Vector3(0f, 0.3f, 0f), new Vector3(3f, 0.02f, 1.6f), Look.Glow(acc, 1.2f));
    }

    // En ring av små kuber som roteras i Update.
    static Transform Swirl(Transform t, Vector3 center, float r, Material m)
    {
        var s = new GameObject("Swirl").transform;
        s.SetParent(t, false);
        s.localPosition = center;
        int n = 14;
        for (int i = 0; i < n; i++)
        {
            float a = 2f * Mathf.PI * i / n;
            // i % 3 cycles 0, 1, 2, giving sizes 0.6, 0.8, 1.0 and cube edges of 0.072 to 0.12;
            // the y radius is stretched by 1.2 to match the tall opening.
            float size = 0.6f + 0.4f * (i % 3) / 2f;
            Prim(PrimitiveType.Cube, s, new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r * 1.2f, 0f),
                Vector3.one * (0.12f * size), m, new Vector3(0f, 0f, Mathf.Rad2Deg * a));
        }
        return s;
    }

    // Primitiv utan kolliderare; platta ytor kastar ingen skugga.
    static Transform Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat,
                          Vector3 euler = default)
    {
        var tr = Avatar.Prim(type, parent, pos, scale, mat, euler);
        var col = tr.GetComponent<Collider>();
        if (col != null) Destroy(col);
        var mr = tr.GetComponent<MeshRenderer>();
        // Only quads lose their shadows; cubes and cylinders keep casting them.
        if (mr != null && type == PrimitiveType.Quad) mr.shadowCastingMode = ShadowCastingMode.Off;
        return tr;
    }

    /// <summary>Laddar platsens bild till bildytan.</summary>
    public void LoadImage(string url)
    {
        // A coroutine cannot be started on an inactive object, so the request is skipped instead.
        if (string.IsNullOrEmpty(url) || !isActiveAndEnabled) return;
        StartCoroutine(Load(url));
    }

    IEnumerator Load(string url)
    {
        using (var req = UnityWebRequestTexture.GetTexture(Net.Image(url)))
        {
            req.timeout = 20;
            yield return req.SendWebRequest();
            // On failure or after the 20 s timeout the image stays fully transparent.
            if (req.result != UnityWebRequest.Result.Success) yield break;

            var tex = DownloadHandlerTexture.GetContent(req);
            if (tex == null || _imageMat == null) yield break;
            _imageMat.SetTexture("_BaseMap", tex);
            // Alpha goes from 0 to 0.75 so the picture appears while the veil still tints it.
            _imageMat.SetColor("_BaseColor", new Color(1f, 1f, 1f, 0.75f));
        }
    }

    void Update()
    {
        float t = Time.time + _seed;
        bool running = GuidePass.Running;
        // Degrees per second: swirl B turns the other way at 1.6 times the speed, which is 56 or
        // 112.
        float speed = running ? 70f : 35f;   // snabbare virvel när rundturen pågår

        if (_swirlA != null) _swirlA.localRotation = Quaternion.Euler(0f, 0f, t * speed);
        if (_swirlB != null) _swirlB.localRotation = Quaternion.Euler(0f, 0f, -t * speed * 1.6f);

        if (_veilMat != null)
        {
            var c = Palette.Primary;
            // Overrides the initial 0.45: alpha swings 0.38–0.62 while running and 0.20–0.44
            // otherwise.
            float alpha = (running ? 0.5f : 0.32f) + 0.12f * Mathf.Sin(t * 2.2f);
            _veilMat.SetColor("_BaseColor", new Color(c.r, c.g, c.b, alpha));
        }

        if (_glow != null)
        {
            // The glow grows and shrinks by 5% around its built size of 3 by 1.6.
            float s = 1f + 0.05f * Mathf.Sin(t * 3f);
            _glow.localScale = new Vector3(3f * s, 0.02f, 1.6f * s);
        }
    }
}
