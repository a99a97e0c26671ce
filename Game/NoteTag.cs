using System.Collections.Generic;
using UnityEngine;

/// <summary>En minnespunkt i världen — en storybox på marken med en kartsymbol ovanför. Den fästs mot marken så snart det finns terräng att landa på.</summary>
public class NoteTag : MonoBehaviour
{
    /// <summary>
    /// Shared registry of every enabled tag, filled and emptied by OnEnable and OnDisable; Nearest
    /// scans it, and callers that tick tags can walk it.
    /// </summary>
    public static readonly List<NoteTag> All = new List<NoteTag>();

    /// <summary>
    /// Map-icon parts go on this layer and chest meshes and the spark on RadarLayer; Rebuild sets
    /// each part's layer by hand.
    /// </summary>
    const int KartLayer = 30;
    const int RadarLayer = 29;

    public int Id;
    public int Cid;

    /// <summary>Senaste aktiviteten (ISO-tid).</summary>
    public string Ts;

    public string Name;
    /// <summary>
    /// Plain field with no setter, so it has no effect on the visuals until the next Rebuild, such
    /// as the one Place runs.
    /// </summary>
    public bool Mine;

    /// <summary>Öppnad — kistan står öppen.</summary>
    bool _opened;

    /// <summary>Gåtan är inte löst än.</summary>
    bool _riddle;

    /// <summary>Bleknar — kartsymbolen blandas mot vitt.</summary>
    bool _fading;

    /// <summary>Krypterad för mottagaren.</summary>
    bool _sealed;
    public string OpenDate;

    /// <summary>Antal i mängden — 0 är ett vanligt boende, över noll en lykta som samlar fler.</summary>
    int _lit;

    /// <summary>Arkivbrev — ett rött sigill på kistan och en egen kartsymbol.</summary>
    bool _official;

    Transform _chest, _icon;
    Transform _spark;
    Material _sparkMat;
    /// <summary>
    /// Phase in [0,1) for a non-negative Id. It sets the chest's yaw in Rebuild and offsets the
    /// spark blink in Tick.
    /// </summary>
    float _seed;
    /// <summary>
    /// Stays false until TrySettle finds ground; while false, Tick retries no more than once every
    /// _nextSettle interval.
    /// </summary>
    bool _settled;
    float _nextSettle;

    public bool Opened
    {
        get { return _opened; }
        // Unlike the other flags, this setter rebuilds even before Place has built a chest, so
        // setting it early builds the visuals at the current position.
        set { if (_opened != value) { _opened = value; Rebuild(); } }
    }
    public bool Riddle
    {
        get { return _riddle; }
        set { if (_riddle != value) { _riddle = value; if (_chest != null) Rebuild(); } }
    }
    public bool Fading
    {
        get { return _fading; }
        set { if (_fading != value) { _fading = value; if (_chest != null) Rebuild(); } }
    }
    public bool Sealed
    {
        get { return _sealed; }
        set { if (_sealed != value) { _sealed = value; if (_chest != null) Rebuild(); } }
    }
    /// <summary>Antal i mängden (0 = vanligt boende) — bara övergången över noll bygger om.</summary>
    public int Lit
    {
        get { return _lit; }
        // Only crossing zero changes the look. For example, 2→5 just stores the count, while 0→1
        // or 3→0 rebuilds.
        set { if ((_lit > 0) != (value > 0)) { _lit = value; if (_chest != null) Rebuild(); } else _lit = value; }
    }
    public bool Official
    {
        get { return _official; }
        set { if (_official != value) { _official = value; if (_chest != null) Rebuild(); } }
    }

    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    /// <summary>Placera taggen i världen och bygg den.</summary>
    public void Place(Vector3 p)
    {
        transform.position = p;
        // Golden-ratio fraction of Id. For example, Id 3 gives 1.854 % 1 = 0.854, which Rebuild
        // turns into a yaw of about 307°.
        _seed = (Id * 0.6180339f) % 1f;
        var col = gameObject.AddComponent<BoxCollider>();
        col.isTrigger = true;
        // The trigger box spans y −0.2 to 1.4 around the tag's origin.
        col.center = new Vector3(0, 0.6f, 0);
        col.size = new Vector3(2.4f, 1.6f, 2.4f);
        Rebuild();
        // Settling is tried once here; if there is no ground yet, Tick keeps retrying.
        TrySettle();
    }

    /// <summary>
    /// Tears down the chest, icon and spark and builds them again from the current flags, so every
    /// visual change costs a full rebuild.
    /// </summary>
    void Rebuild()
    {
        if (_chest != null) Object.Destroy(_chest.gameObject);
        if (_icon != null) Object.Destroy(_icon.gameObject);
        // The int argument is 12 for an own tag, 28 for an opened one and 0 otherwise; the flag
        // after the size is true when opened or own.
        _chest = PlaceNotes.BuildChest(transform, new Vector3(0, -0.04f, 0), 1.3f,
            Mine ? 12 : Opened ? 28 : 0, Opened || Mine, false);
        _chest.localRotation = Quaternion.Euler(0f, _seed * 360f, 0f);
        if (Mine)
        {
            // Din egen: en rikare ton och en liten flagga på en pinne.
            var gold = Look.Solid(Palette.Primary, metallic: 0.35f);
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0, 0.15f, 0), new Vector3(0.06f, 0.315f, 0.335f), gold);
            Avatar.Prim(PrimitiveType.Sphere, _chest, new Vector3(0, 0.31f, -0.17f), new Vector3(0.09f, 0.06f, 0.04f), gold);
            Avatar.Prim(PrimitiveType.Cylinder, _chest, new Vector3(0.32f, 0.35f, 0.1f), new Vector3(0.02f, 0.35f, 0.02f),
                Look.Solid(Palette.Hex("3B2414"), metallic: 0.2f));
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0.42f, 0.6f, 0.1f), new Vector3(0.2f, 0.12f, 0.01f),
                Look.Glow(Palette.Primary, 0.8f));
        }
        // Kartsymbolen — en platta med en ljus mitt och en mörk markering ovanpå.
        Color c = Mine ? Palette.Primary : (Opened ? Palette.Hex("D9B48A") : Palette.Hex("E08A3C"));
        _icon = new GameObject("MapIcon").transform;
        _icon.SetParent(transform, false);
        _icon.localPosition = new Vector3(0, 84, 0); // världsenheter
        // Overrides run in a fixed order and the last one that applies wins. For example, a sealed
        // tag with Lit 1 gets F2C46B, and if it is also fading, that colour is then blended 55%
        // toward white.
        if (_riddle) c = Palette.Hex("C9A227");       // gåtan
        if (_sealed) c = Palette.Hex("8C6A3E");      // krypterad — för mottagaren
        if (_official) c = Palette.Roslagen2;        // arkivbrevet
        if (_lit > 0) c = Palette.Hex("F2C46B");    // mängden — varm lykta
        if (_fading) c = Color.Lerp(c, Color.white, 0.55f); // förblekningen
        var disc = Avatar.Prim(PrimitiveType.Cylinder, _icon, Vector3.zero, new Vector3(1f, 1f, 1f),
            Look.Glow(c, Opened && !Mine ? 0.7f : 1.1f));
        var center = Avatar.Prim(PrimitiveType.Cylinder, _icon, new Vector3(0, 0.6f, 0), new Vector3(0.72f, 1f, 0.72f),
            Look.Glow(Color.white, 0.9f));
        var dimClr = _fading ? Color.Lerp(Palette.Roslagen0, Color.white, 0.5f) : Palette.Roslagen0;
        var dim = Look.Glow(dimClr, 0.6f);
        // For your own tag the marker is a thin bar turned 40°; for others it is a wide, flat
        // block.
        var arrow = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(0, 1.2f, 0),
            Mine ? new Vector3(0.12f, 1f, 0.46f) : new Vector3(0.42f, 1f, 0.2f), dim, Mine ? new Vector3(0, 40, 0) : Vector3.zero);
        // Arkivbrevet: en vriden ruta med en ljus punkt ovanpå.
        if (_official && !_sealed && !_riddle)
        {
            arrow.localScale = new Vector3(0.42f, 1f, 0.42f);
            arrow.localRotation = Quaternion.Euler(0, 45, 0);
            arrow.localPosition = new Vector3(0, 1.2f, 0);
            var point = Avatar.Prim(PrimitiveType.Cylinder, _icon, new Vector3(0, 1.3f, 0), new Vector3(0.22f, 0.5f, 0.22f),
                Look.Glow(Color.white, 0.9f));
            point.gameObject.layer = KartLayer;
            point.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        if (_lit > 0)
        {
            // En lykta på pinnen.
            Avatar.Prim(PrimitiveType.Cylinder, _chest, new Vector3(0.38f, 0.35f, 0.05f), new Vector3(0.02f, 0.35f, 0.02f),
                Look.Solid(Palette.Hex("2E2F31"), metallic: 0.3f));
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0.38f, 0.74f, 0.05f), new Vector3(0.09f, 0.12f, 0.09f),
                Look.Glow(new Color(1f, 0.8f, 0.4f), 3f));
            // The lantern cube and its light are children of the chest, so the next Rebuild
            // destroys them along with it.
            var lg = new GameObject("Lantern");
            lg.transform.SetParent(_chest, false);
            lg.transform.localPosition = new Vector3(0.38f, 0.74f, 0.05f);
            var lt = lg.AddComponent<Light>();
            lt.type = LightType.Point; lt.color = new Color(1f, 0.78f, 0.4f);
            lt.range = 5f; lt.intensity = 1.6f;
        }
        if (_official)
        {
            Avatar.Prim(PrimitiveType.Cylinder, _chest, new Vector3(0f, 0.15f, -0.175f), new Vector3(0.11f, 0.012f, 0.11f),
                Look.Solid(Palette.Hex("A33B2B"), metallic: 0.5f), new Vector3(90, 0, 0));
        }
        // This runs before the riddle branch, so when both flags are set the riddle's scale and
        // position win for the arrow, while these envelope pieces stay.
        if (_sealed)
        {
            // Ett kuvert ovanför kistan — symbolen för krypterad.
            arrow.localScale = new Vector3(0.36f, 1f, 0.28f);
            arrow.localPosition = new Vector3(0, 1.2f, -0.07f);
            arrow.localRotation = Quaternion.identity;
            var e1 = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(0f, 1.2f, 0.17f), new Vector3(0.24f, 1f, 0.06f), dim);
            var e2 = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(-0.1f, 1.2f, 0.11f), new Vector3(0.05f, 1f, 0.14f), dim);
            var e3 = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(0.1f, 1.2f, 0.11f), new Vector3(0.05f, 1f, 0.14f), dim);
            foreach (var t in new[] { e1, e2, e3 })
            {
                t.gameObject.layer = KartLayer;
                t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Metallspänne på kistlocket
            var brass = Look.Solid(Palette.Hex("B08D57"), metallic: 0.7f, smoothness: 0.8f);
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0f, 0.12f, -0.18f), new Vector3(0.1f, 0.09f, 0.035f), brass);
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(-0.032f, 0.185f, -0.18f), new Vector3(0.016f, 0.05f, 0.016f), brass);
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0.032f, 0.185f, -0.18f), new Vector3(0.016f, 0.05f, 0.016f), brass);
            Avatar.Prim(PrimitiveType.Cube, _chest, new Vector3(0f, 0.21f, -0.18f), new Vector3(0.08f, 0.016f, 0.016f), brass);
        }
        // Rotation is not reset here, so an own tag's 40° turn carries over to the question mark.
        if (_riddle)
        {
            // Ett frågetecken ovanför kistan.
            arrow.localScale = new Vector3(0.1f, 1f, 0.22f);
            arrow.localPosition = new Vector3(0, 1.2f, 0.02f);
            var p1 = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(0.06f, 1.2f, 0.17f), new Vector3(0.26f, 1f, 0.1f), dim);
            var p2 = Avatar.Prim(PrimitiveType.Cube, _icon, new Vector3(0f, 1.2f, -0.2f), new Vector3(0.1f, 1f, 0.1f), dim);
            foreach (var t in new[] { p1, p2 })
            {
                t.gameObject.layer = KartLayer;
                t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        // Layer and shadow settings for the three base icon parts; the branches above set up their
        // own extra pieces.
        foreach (var t in new[] { disc, center, arrow })
        { t.gameObject.layer = KartLayer; t.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; }

        // Gnistan — bara för det som inte hämtats än.
        if (_spark != null) Object.Destroy(_spark.gameObject);
        _spark = null;
        // Only tags that are neither opened nor your own get a spark, and Tick animates it only
        // while it exists.
        if (!Opened && !Mine)
        {
            _sparkMat = Look.Glow(Palette.Hex("F2C46B"), 1.4f);
            _spark = Avatar.Prim(PrimitiveType.Sphere, transform, new Vector3(0.16f, 0.5f, 0f), Vector3.one * 0.06f, _sparkMat);
            _spark.gameObject.layer = RadarLayer;
        }
        // This runs last so that every mesh added to the chest above, including the decorations
        // and lantern cube, also lands on RadarLayer.
        foreach (var mc in _chest.GetComponentsInChildren<MeshRenderer>()) mc.gameObject.layer = RadarLayer;
    }

    /// <summary>Rätta taggen så den ligger på en ledig plats på marken. Löser sig först när det finns
    /// terräng att landa på.</summary>
    void TrySettle()
    {
        var raw = transform.position;
        // A null result means there is nowhere to land yet, and _settled stays false.
        var ground = PlaceMarker.FreeSpot(raw);
        if (ground == null) return;
        // The ground's height is discarded and Y is forced to 0; only X and Z come from the free
        // spot.
        transform.position = new Vector3(ground.Value.x, 0, ground.Value.z);
        _settled = true;
    }

    /// <summary>Kartikonen skalas efter given storlek, och gnistan blinkar.</summary>
    public void Tick(float iconSize)
    {
        // For example, an opened tag with Lit 2 that is not your own gives 0.75 × 1.3 = 0.975;
        // with iconSize 10, X and Z become 10 × 0.92 × 0.975 ≈ 8.97.
        float scale = (Opened && !Mine ? 0.75f : 1f) * (_lit > 0 ? 1.3f : 1f);
        if (_icon != null)
        {
            // Y stays fixed at 0.1, so the icon stays a flat plate however large it gets.
            _icon.localScale = new Vector3(iconSize * 0.92f * scale, 0.1f, iconSize * 0.92f * scale);
        }
        // Retries settling at most once per second until it succeeds, then stops.
        if (!_settled && Time.time > _nextSettle)
        {
            _nextSettle = Time.time + 1f;
            TrySettle();
        }
        if (_spark != null)
        {
            // The cycle lasts 1/0.45 ≈ 2.2 s. The seed times 7 spreads the phase so that tags
            // don't blink together.
            float t = (Time.time * 0.45f + _seed * 7f) % 1f;
            // The spark is lit only during the first 12% of the cycle, about 0.27 s, as a
            // half-sine bump. For example, t = 0.06 gives sin(π/2) = 1.
            float a = t < 0.12f ? Mathf.Sin(t / 0.12f * Mathf.PI) : 0f;
            // Scale runs from 0.03 at rest to 0.12 at the peak.
            _spark.localScale = Vector3.one * (0.03f + 0.09f * a);
        }
    }

    /// <summary>Närmaste tagg i XZ inom maxdistans, annars null.</summary>
    public static NoteTag Nearest(Vector3 p, float max)
    {
        NoteTag best = null;
        // Compares squared distances against max², so no square root is needed. Because the test
        // is strict, a tag exactly at max is excluded, and on a tie the earlier entry in All wins.
        float bd = max * max;
        foreach (var t in All)
        {
            // Skips entries that Unity reports as destroyed.
            if (t == null) continue;
            var tp = t.transform.position;
            // Height is ignored, so a tag far above or below p still counts as near.
            float dx = tp.x - p.x, dz = tp.z - p.z;
            float d = dx * dx + dz * dz;
            if (d < bd) { bd = d; best = t; }
        }
        return best;
    }
}
