using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TelroRix.Shared.Geo;

/// <summary>
/// Dimman på kartan: alla rutor ni gått förblir avtäckta och ni ser lagom långt
/// omkring er, men resten av kartan syns ännu inte. Ni utforskar den ruta för ruta.
///
/// Dimman mäts av den vy som ritas just nu (Minimap.View), och varje ruta räknas
/// i Web Mercator-meter.
/// Ta bara bort PlayerPrefs ("hh_fog_*") för att börja om.
/// </summary>
public class FogOfWar : MonoBehaviour
{
    const double Cell = 80;      // meters per cell (Web Mercator)
    const float WalkReveal = 120f;   // meters lit when walking
    const float PlaceReveal = 80f;   // meters lit when a place is found
    const int Tex = 128; // pixels per side in the mask
    const int MaxCells = 25000;

    public static FogOfWar Instance { get; private set; }

    /// <summary>Number of explored cells.</summary>
    public int ExploredCells => _cells.Count;

    readonly HashSet<long> _cells = new HashSet<long>();       // Web Mercator/80 m
    readonly List<long> _order = new List<long>();
    Minimap _map;
    Transform _player;
    RawImage _img;
    Texture2D _tex;
    Color32[] _px;
    float[] _mask;
    float[] _tmp;
    const float Fog = 0.62f;

    Vector3 _lastCenter;
    float _lastHalf = -1f;
    int _lastCount = -1;
    bool _dirty;
    float _nextPaint, _nextSave, _nextMark, _nextPlaces;

    public static FogOfWar Create(Minimap map, Transform player)
    {
        var go = new GameObject("FogOfWar");
        var f = go.AddComponent<FogOfWar>();
        f._map = map;
        f._player = player;
        Instance = f;
        f.Load();
        f.Build();
        GameEvents.Discovered += f.OnDiscovered;            // find a place → lit nearby
        Progress.Changed += f.MarkDiscoveredPlaces;
        return f;
    }

    void OnDestroy()
    {
        GameEvents.Discovered -= OnDiscovered;
        Progress.Changed -= MarkDiscoveredPlaces;
        Save();
    }

    // --- The fog itself -------------------------------------------

    /// <summary>
    /// The fog is drawn inside the map's own rectangle (ImageRect) – then it always
    /// overlays the map exactly and never includes the surroundings outside it.
    /// </summary>
    void Build()
    {
        var ir = _map.ImageRect;
        if (ir == null) return;
        var go = new GameObject("Fog", typeof(RectTransform), typeof(RawImage));
        _img = go.GetComponent<RawImage>();
        _img.rectTransform.SetParent(ir.parent, false);
        _img.rectTransform.SetSiblingIndex(ir.GetSiblingIndex() + 1);   // above the map, beneath the dot
        _img.rectTransform.anchorMin = ir.anchorMin; _img.rectTransform.anchorMax = ir.anchorMax;
        _img.rectTransform.offsetMin = ir.offsetMin; _img.rectTransform.offsetMax = ir.offsetMax;
        _img.raycastTarget = false;

        _tex = new Texture2D(Tex, Tex, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Fog" };
        _px = new Color32[Tex * Tex];
        _mask = new float[Tex * Tex];
        _tmp = new float[Tex * Tex];
        _img.texture = _tex;
    }

    // --- Memory ---------------------------------------------------
    //
    // Sparad i Webb Mercators meter (EPSG:3857), per 80 m-ruta, med negativa
    // värden för söder/väster.

    static double MercX(double lon) => lon * Math.PI / 180.0 * 6378137.0;
    static double MercY(double lat) =>
        Math.Log(Math.Tan(Math.PI / 4.0 + lat * Math.PI / 360.0)) * 6378137.0;

    /// <summary>
    /// Packs the cell pair into one key: cx fills the high 32 bits, and cy is masked to its low 32
    /// bits so that a negative (south) row cannot sign-extend over cx. For example, cx = 1 and cy =
    /// -1 give 0x1_FFFFFFFF.
    /// </summary>
    static long Key(long cx, long cy) => (cx << 32) ^ (cy & 0xFFFFFFFFL);

    void MarkLatLon(double lat, double lon, float meters)
    {
        double mercX = MercX(lon);
        double mercY = MercY(lat);
        // Web Mercator stretches ground distance by 1/cos(lat), so the radius in cells grows
        // toward the poles. At 60° latitude, 120 m / (80 × 0.5) = 3 cells. The radius is at least
        // 1, so some ground is always lit.
        int r = Mathf.Max(1, Mathf.CeilToInt((float)(meters / (Cell * Math.Cos(lat * Math.PI / 180.0)))));
        long cx = (long)Math.Floor(mercX / Cell);
        long cy = (long)Math.Floor(mercY / Cell);
        for (int x = -r; x <= r; x++)
            for (int y = -r; y <= r; y++)
            {
                // Keeps a disc of cells rather than a square.
                if (x * x + y * y > r * r) continue;
                long k = Key(cx + x, cy + y);
                // Only newly added cells enter _order and mark the state for saving, so _order
                // holds no duplicates and stays in step with _cells.
                if (_cells.Add(k)) { _order.Add(k); _dirty = true; }
            }
        // Caps memory at MaxCells. The oldest cell is evicted first, so ground explored long ago
        // fogs over again. RemoveAt(0) shifts the whole list each time.
        while (_order.Count > MaxCells)                       // oldest goes first
        {
            _cells.Remove(_order[0]);
            _order.RemoveAt(0);
        }
    }

    void MarkWorld(Vector3 w, float meters)
    {
        var frame = GameBootstrap.Frame;
        // Without a geo frame the world position cannot be turned into lat/lon, so nothing is
        // marked.
        if (frame == null) return;
        var (lat, lon) = frame.ToLatLon(w.x, w.z);
        MarkLatLon(lat, lon, meters);
    }

    // --- Events ----------------------------------------------------

    void OnDiscovered(PlaceMarker m, int xp) { if (m != null) MarkWorld(m.transform.position, PlaceReveal); }

    void MarkDiscoveredPlaces()
    {
        var places = GameBootstrap.Instance != null ? GameBootstrap.Instance.Places : null;
        if (places == null) return;
        // Info-only places and places not yet discovered never reveal fog.
        foreach (var p in places.Places)
            if (p != null && p.HasPosition && !PlaceManager.IsInfoOnly(p) && PlaceManager.IsDiscovered(p))
                MarkLatLon(p.Latitude, p.Longitude, PlaceReveal);
    }

    // --- Update ----------------------------------------------------

    void Update()
    {
        if (_player == null) return;
        // Walking reveals ground twice a second, and discovered places are re-checked every 20 s.
        // This keeps the set in step even if no Changed event arrives.
        if (Time.unscaledTime > _nextMark)
        {
            _nextMark = Time.unscaledTime + 0.5f;
            if (!ObjectScene.IsOpen) MarkWorld(_player.position, WalkReveal);
        }
        if (Time.unscaledTime > _nextPlaces)
        {
            _nextPlaces = Time.unscaledTime + 20f;
            MarkDiscoveredPlaces();
        }

        // Painting runs at most four times a second, and only while the map is shown.
        if (_img != null && _map.Visible && _img.isActiveAndEnabled
            && Time.unscaledTime > _nextPaint)
        {
            _nextPaint = Time.unscaledTime + 0.25f;
            Paint();
        }

        if (_dirty && Time.unscaledTime > _nextSave)
        {
            _nextSave = Time.unscaledTime + 20f;
            Save();
        }
    }

    /// <summary>
    /// Dimman ritas utefter den vy du ser just nu (Minimap.View), pixel för pixel:
    /// samma mittpunkt och samma halva bredd i meter.
    /// </summary>
    void Paint()
    {
        var frame = GameBootstrap.Frame;
        var (c, halfM) = _map.View;
        if (frame == null || halfM <= 0f) return;

        // Hoppa bara över när vyn och antalet celler är oförändrade.
        if (c == _lastCenter && Mathf.Approximately(halfM, _lastHalf) && _cells.Count == _lastCount) return;
        _lastCenter = c;
        _lastHalf = halfM;
        _lastCount = _cells.Count;

        // Vyns Web Mercator-rektangel från sydväst till nordost.
        var (latA, lonA) = frame.ToLatLon(c.x - halfM, c.z - halfM);
        var (latB, lonB) = frame.ToLatLon(c.x + halfM, c.z + halfM);
        // The corners are converted to Mercator so that texture pixels line up with the Mercator
        // cell grid that the keys use.
        double x1 = MercX(lonA), y1 = MercY(latA), x2 = MercX(lonB), y2 = MercY(latB);

        for (int iy = 0; iy < Tex; iy++)
        {
            // Texturens rad 0 är nederkant → merc-y börjar i y1 (syd) och ökar uppåt.
            double merc = y1 + (y2 - y1) * (iy + 0.5) / Tex;
            long cy = (long)Math.Floor(merc / Cell);
            for (int ix = 0; ix < Tex; ix++)
            {
                double mex = x1 + (x2 - x1) * (ix + 0.5) / Tex;
                long cx = (long)Math.Floor(mex / Cell);
                _mask[iy * Tex + ix] = _cells.Contains(Key(cx, cy)) ? 1f : 0f;
            }
        }

        // Mjuka upp rutornas kanter med en radie efter hur stor en ruta är i pixlar.
        double metersPerPx = Math.Abs(MercX(lonB) - x1);
        int blurR = metersPerPx > 0
            ? Mathf.Clamp(Mathf.RoundToInt((float)(Cell / metersPerPx * Tex * 0.6)), 1, 10)
            : 1;
        // Blurring twice approximates a smoother, tent-shaped falloff than one box pass.
        Blur(blurR); Blur(blurR);

        const byte alphaMax = 158;                       // darkness of unexplored ground
        for (int i = 0; i < _px.Length; i++)
        {
            // The ×1.6 makes blurred cells reach full clarity before their centre, so explored
            // cells look open rather than half-fogged.
            float clear = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_mask[i] * 1.6f));
            _px[i] = new Color32(232, 238, 240, (byte)(alphaMax * (1f - clear)));
        }
        _tex.SetPixels32(_px);
        _tex.Apply(false);
    }

    /// <summary>Separerbar box-blur: först rader, sedan kolumner.</summary>
    void Blur(int r)
    {
        // Edge pixels are clamped, so the border repeats rather than darkening the edges.
        float n = 1f / (2 * r + 1);
        for (int y = 0; y < Tex; y++)
        {
            int row = y * Tex;
            for (int x = 0; x < Tex; x++)
            {
                float s = 0f;
                for (int k = -r; k <= r; k++)
                    s += _mask[row + Mathf.Clamp(x + k, 0, Tex - 1)];
                _tmp[row + x] = s * n;
            }
        }
        for (int x = 0; x < Tex; x++)
            for (int y = 0; y < Tex; y++)
            {
                float s = 0f;
                for (int k = -r; k <= r; k++)
                    s += _tmp[Mathf.Clamp(y + k, 0, Tex - 1) * Tex + x];
                _mask[y * Tex + x] = s * n;
            }
    }

    // --- Persistent (per character) --------------------------------
    //
    // Sparas som base64 av rutnycklarna (8 byte var), äldst först.

    static string PrefKey => "hh_fog_" + Session.Cid;

    /// <summary>
    /// Keys are read in saved order, oldest first, so eviction order survives a restart. Trailing
    /// bytes shorter than 8 are ignored. Bad base64 only logs a warning and leaves whatever was
    /// read so far.
    /// </summary>
    void Load()
    {
        try
        {
            var b64 = PlayerPrefs.GetString(PrefKey, "");
            if (string.IsNullOrEmpty(b64)) return;
            var bytes = Convert.FromBase64String(b64);
            for (int i = 0; i + 8 <= bytes.Length; i += 8)
            {
                long k = BitConverter.ToInt64(bytes, i);
                if (_cells.Add(k)) _order.Add(k);
            }
        }
        catch (Exception e) { Debug.LogWarning("Dimma: kunde inte läsa " + e.Message); }
    }

    /// <summary>
    /// Writes nothing when there are no new cells. _dirty is cleared before the write, so a failed
    /// write is not retried until another cell is added.
    /// </summary>
    void Save()
    {
        if (!_dirty) return;
        _dirty = false;
        try
        {
            // Eight bytes per key in the machine's byte order (BitConverter), which must match
            // Load.
            var bytes = new byte[_order.Count * 8];
            for (int i = 0; i < _order.Count; i++)
                BitConverter.GetBytes(_order[i]).CopyTo(bytes, i * 8);
            PlayerPrefs.SetString(PrefKey, Convert.ToBase64String(bytes));
            PlayerPrefs.Save();
        }
        catch { }
    }
}
