/*
 * Replaces the ground material of map tiles with downloaded historic map images, and places
 * travel-hub markers in the world. HistoricGround runs a pass every half second. Each pass
 * compares the layer applied to each tile with the current Layer, which is the guide's override or
 * else the saved player Mode, and starts at most three downloads. Load fetches one zoom-16 image,
 * and LoadSharp stitches four zoom-17 images for the tile under the player. Both hand the texture
 * to Apply, which builds a material and hides the modern surface children, while Restore and Free
 * undo this and destroy what was created. HubMarker builds a station or ferry model with a
 * trigger, a camera-facing label and a minimap icon, and it is listed in Active while enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Game;

/// <summary>Historiska kartlager som läggs ovanpå markrutorna i stället för den vanliga kartan.</summary>
public class HistoricGround : MonoBehaviour
{
    /// <summary>
    /// Set by Create, so the most recently created component is the one exposed here.
    /// </summary>
    public static HistoricGround Instance { get; private set; }
    /// <summary>
    /// The index into Labels equals Mode, and index 0 means off. Cycle wraps with Labels.Length
    /// while Select and Layer clamp with Layers.Length, so the two arrays must stay the same
    /// length.
    /// </summary>
    public static readonly string[] Labels = { "", "1859–1934", "1960", "1975", "2005" };
    /// <summary>Internt namn per etikett. Raden svarar till Labels och Layers index för index.</summary>
    public static readonly string[] Layers = { "", "hek", "60", "75", "c2005" };
    /// <summary>Ytor på rutan som döljs medan ett historiskt lager ligger på.</summary>
    private static readonly string[] Modern = { "Roads", "Asphalt", "Paths", "Green", "Forest", "Field", "Sand", "Lawn", "Paved" };
    /// <summary>Påklädda rutor med lager, material och textur.</summary>
    private readonly Dictionary<GameObject, (string Layer, Material Ground, Texture2D Tex)> _applied = new Dictionary<GameObject, (string, Material, Texture2D)>();
    /// <summary>Rutor som redan fått högre upplösning.</summary>
    private readonly HashSet<GameObject> _sharp = new HashSet<GameObject>();
    /// <summary>Rutor där lagret saknas, så att de inte hämtas på nytt.</summary>
    private readonly Dictionary<GameObject, string> _none = new Dictionary<GameObject, string>();
    /// <summary>
    /// Time.time after which a tile whose download failed without a "missing" status may be tried
    /// again. Load sets it 30 seconds after the failure.
    /// </summary>
    private readonly Dictionary<GameObject, float> _retryAt = new Dictionary<GameObject, float>();
    /// <summary>
    /// Tiles with a download coroutine running. Update skips them, so no second download starts for
    /// the same tile.
    /// </summary>
    private readonly HashSet<GameObject> _loading = new HashSet<GameObject>();
    private TileWorld _world;
    /// <summary>
    /// Earliest Time.time for the next Update pass. Select and Cycle reset it to 0 so a change
    /// takes effect on the very next frame.
    /// </summary>
    private float _next;
    private const string Pref = "hh_hist";
    /// <summary>
    /// Raised by Select, Cycle and the GuideLayer setter. It is not raised when Create sets Mode
    /// from the command line.
    /// </summary>
    public static System.Action Changed;
    static string _guideLayer;
    /// <summary>Lager som guiden satt. Det ändrar inte det som spelaren själv valt. Tomt betyder att spelarens val gäller.</summary>
    public static string GuideLayer { get => _guideLayer; set { if (_guideLayer == value) return; _guideLayer = value; Debug.Log("Historiskt läge, guiden: " + (value ?? "av")); Changed?.Invoke(); } }
    /// <summary>Läget som faktiskt gäller nu. Utan guidens lager gäller spelarens val.</summary>
    public static string Layer => string.IsNullOrEmpty(_guideLayer)
        ? Layers[Mathf.Clamp(Mode, 0, Layers.Length - 1)] : _guideLayer;
    /// <summary>0 är av, 1 hektografin, därefter 60, 75 och 2005.</summary>
    public static int Mode
    {
        // A PlayerPrefs exception reads as 0, which means off.
        get { try { return PlayerPrefs.GetInt(Pref, 0); } catch { return 0; } }
        // Saving right away makes the choice survive a restart. An exception only means the mode
        // is not stored.
        private set { try { PlayerPrefs.SetInt(Pref, value); PlayerPrefs.Save(); } catch { } }
    }
    /// <summary>
    /// _world is set in the same call that adds the component, and Update returns early while it is
    /// null.
    /// </summary>
    public static HistoricGround Create(TileWorld world)
    {
        var go = new GameObject("HistoricGround");
        var g = go.AddComponent<HistoricGround>();
        g._world = world;
        Instance = g;
        // -hhhist 1..4, -hhhist 0 stänger av.
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, "-hhhist");
        // For example, "-hhhist 9" clamps to 4, the 2005 layer. A non-number is ignored and the
        // saved mode stays.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int m)) Mode = Mathf.Clamp(m, 0, Labels.Length - 1);
        return g;
    }
    /// <summary>Etiketten för lagret som gäller nu.</summary>
    public static string Label => Layer switch
    {
        "" => "",
        "hek" or "hek2" => Labels[1],
        "60" => Labels[2],
        "75" => Labels[3],
        "c2005" => Labels[4],
        _ => new string(Array.FindAll(Layer.ToCharArray(), char.IsDigit)) is var y && y.Length == 4 ? y : Layer, // ett årtal i lagrets namn visas som etikett
    };
    /// <summary>
    /// Clears the guide layer through the field rather than the property, so only one Changed event
    /// is raised, after Mode is stored.
    /// </summary>
    public void Select(int mode)
    {
        _guideLayer = null;
        Mode = Mathf.Clamp(mode, 0, Layers.Length - 1);
        Debug.Log("Karttyp: " + (Mode == 0 ? "vanlig" : Labels[Mode]));
        _next = 0;
        Changed?.Invoke();
    }
    public void Cycle()
    {
        // Setting GuideLayer through the property raises Changed. Mode is not advanced by this
        // call.
        if (!string.IsNullOrEmpty(_guideLayer)) { GuideLayer = null; _next = 0; return; } // bruksläget ligger kvar bakom och tar vid
        // Wraps around, so from 4 the next press gives 0 and historic ground is turned off.
        Mode = (Mode + 1) % Labels.Length;
        Debug.Log("Historiskt läge: " + (Mode == 0 ? "av" : Labels[Mode]));
        _next = 0;
        Changed?.Invoke();
    }
    void Update()
    {
        // Limits the tile scan to twice per second.
        if (Time.time < _next || _world == null) return;
        _next = Time.time + 0.5f;
        var layer = Layer;
        // Rensa bort rutor som hunnit förstöras.
        var gone = new List<GameObject>();
        // Unity's overloaded == makes destroyed objects compare equal to null, so these are
        // entries whose tile is gone. Keys are collected first because a dictionary cannot be
        // changed while it is enumerated. The material and texture are freed before the entry is
        // removed.
        foreach (var p in _applied) if (p.Key == null) gone.Add(p.Key);
        foreach (var g in gone) { Free(_applied[g]); _applied.Remove(g); }
        var gone2 = new List<GameObject>();
        foreach (var p in _none) if (p.Key == null) gone2.Add(p.Key);
        foreach (var g in gone2) _none.Remove(g);

        // Högst tre nya hämtningar per varv.
        int started = 0;
        var gs = GameBootstrap.Instance;
        // (-1,-1) om spelaren saknas helt, och då finns ingen ruta att skärpa. 0,0 är en riktig ruta.
        (int, int) player = (-1, -1);
        // The player's position goes to latitude/longitude and then to zoom-14 tile numbers, which
        // are compared with the keys of _world.Tiles.
        if (gs != null && gs.Player != null) { var (la, lo) = GameBootstrap.Frame.ToLatLon(gs.Player.transform.position.x, gs.Player.transform.position.z); player = WebMercator.LatLonToTile(la, lo, 14); }
        foreach (var r in _world.Tiles)
        {
            var g = r.Value;
            if (g == null || _loading.Contains(g)) continue;
            // cur is "" when the tile shows its normal ground.
            var cur = _applied.TryGetValue(g, out var a) ? a.Layer : "";
            // Lagret saknas här, så rutan hämtas inte på nytt.
            if (layer != "" && _none.TryGetValue(g, out var nl) && nl == layer) { if (cur != "") Restore(g); continue; }
            // Hämtningen misslyckades nyss. Vänta tills det är dags att försöka igen.
            if (_retryAt.TryGetValue(g, out float at) && Time.time < at) continue;
            // Rutan under spelaren hämtas i högre upplösning, utom för hektografin.
            bool sharpNow = layer != "" && !layer.StartsWith("hek") && r.Key == player;
            // Nothing to do when the tile already shows the layer and is either not under the
            // player or already sharpened. With the mode off and nothing applied, sharpNow is
            // false, so this also skips.
            if (cur == layer && (!sharpNow || _sharp.Contains(g))) continue;
            // The tile has the right layer but sits under the player, so it gets the sharp
            // version. started counts past the limit: the fourth candidate sees 3, is skipped, and
            // is reached on a later pass.
            if (cur == layer) { if (started++ < 3) StartCoroutine(LoadSharp(g, r.Key.Item1, r.Key.Item2, layer)); continue; }
            // The mode is off, so a tile still showing an old layer returns to normal ground.
            if (layer == "") { Restore(g); continue; }
            // A layer change clears the sharp flag so the new layer can be sharpened later.
            _sharp.Remove(g);
            if (started++ < 3) StartCoroutine(Load(g, r.Key.Item1, r.Key.Item2, layer));
        }
    }
    /// <summary>
    /// Fetches one image for the tile at zoom 16. The hek layers ask for jpg.
    /// </summary>
    IEnumerator Load(GameObject tile, int x, int y, string layer)
    {
        _loading.Add(tile);
        Texture2D tex = null;
        bool missing = false;
        // The loop has a single pass. continue drops a bad response and break keeps a decoded
        // texture.
        foreach (var l in new[] { layer })
        {
            string p = "api/histmaptile.php?l=" + UnityWebRequest.EscapeURL(l) + "&z=16&b=4&bx=" + x + "&by=" + y + (l.StartsWith("hek") ? "&fmt=jpg" : "");
            string url = Net.TelroRix(p);
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 40;
                yield return req.SendWebRequest();
                // These statuses mean the layer does not exist for this tile. They are kept apart
                // from timeouts and other errors, which only delay a retry.
                if (req.responseCode == 204 || req.responseCode == 400 || req.responseCode == 404) missing = true;
                // A body of 100 bytes or less is treated as no image.
                if (req.result != UnityWebRequest.Result.Success || req.responseCode != 200 || req.downloadHandler.data == null || req.downloadHandler.data.Length <= 100) continue;
                // Mipmaps with trilinear filtering and a negative mip bias keep the ground sharper
                // when seen at a low angle.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, anisoLevel = 16, mipMapBias = -0.6f };
                t.filterMode = FilterMode.Trilinear;
                t.name = "Hist " + l;
                // The second argument marks the texture non-readable after upload, which releases
                // its CPU-side pixel copy.
                if (t.LoadImage(req.downloadHandler.data, true)) { tex = t; break; }
                UnityEngine.Object.Destroy(t);
            }
        }
        _loading.Remove(tile);
        // The tile is remembered with this layer only. Update skips it while that layer is
        // current, and any other layer is tried again because the stored name no longer matches.
        if (tile != null && tex == null && missing) { _none[tile] = layer; Restore(tile); } // lagret saknas för rutan
        else if (tile != null && tex == null) _retryAt[tile] = Time.time + 30f; // nätet svarade inte, försök igen senare
        // The texture is dropped if the tile vanished or the layer changed during the download.
        // The next Update pass then starts the new layer.
        if (tile == null || tex == null || Layer != layer) { if (tex != null) UnityEngine.Object.Destroy(tex); yield break; }
        Apply(tile, tex, layer);
    }
    /// <summary>Lägger ihop fyra 1024-bildrutor från nivå 17 till en 2048-textur för rutan under spelaren.
    /// Misslyckas någon del behåller rutan sin vanliga upplösning.</summary>
    IEnumerator LoadSharp(GameObject tile, int x, int y, string layer)
    {
        _loading.Add(tile);
        // RGB24 has no alpha, which suits the four opaque parts copied into it.
        var big = new Texture2D(2048, 2048, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Clamp, anisoLevel = 16, mipMapBias = -0.6f };
        big.name = "Hist17 " + layer;
        var ok = true;
        for (int dy = 0; dy < 2 && ok; dy++)
            for (int dx = 0; dx < 2 && ok; dx++)
            {
                // Coordinates are doubled for the four quadrants: x=100, y=200 gives bx 200–201
                // and by 400–401.
                string url = Net.TelroRix("api/histmaptile.php?l=" + UnityWebRequest.EscapeURL(layer) + "&z=17&b=4&bx=" + (x * 2 + dx) + "&by=" + (y * 2 + dy));
                using (var req = UnityWebRequest.Get(url))
                {
                    req.timeout = 40;
                    yield return req.SendWebRequest();
                    var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    // Only a part exactly 1024 wide fits its quadrant. Texture rows count from the
                    // bottom, so dy=0 is written at row offset (1-0)*1024 = 1024, the upper half.
                    if (req.result == UnityWebRequest.Result.Success && req.responseCode == 200 && t.LoadImage(req.downloadHandler.data) && t.width == 1024)
                        big.SetPixels32(dx * 1024, (1 - dy) * 1024, 1024, 1024, t.GetPixels32());
                    else ok = false;
                    UnityEngine.Object.Destroy(t);
                }
                // Spaces out the four requests. It uses real time, so it is unaffected by
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(0.35f);
            }
        _loading.Remove(tile);
        // On failure the tile still goes into _sharp, so Update does not retry the upgrade every
        // pass. The tile keeps its zoom-16 texture, and a later layer change clears the flag
        // again.
        if (!ok || tile == null || Layer != layer) { UnityEngine.Object.Destroy(big); if (tile != null) _sharp.Add(tile); yield break; }
        // Builds the mipmaps and makes the texture non-readable, which frees the CPU copy of the
        // 2048 image.
        big.Apply(true, true);
        _sharp.Add(tile);
        Apply(tile, big, layer);
    }
    /// <summary>Blandar genomskinliga pixlar mot papperets färg så att bilden blir helt ogenomskinlig.</summary>
    static void Backfill(Texture2D t)
    {
        // GetPixels32 needs a readable texture.
        var px = t.GetPixels32();
        var paper = new Color32(226, 216, 190, 255);
        bool any = false;
        for (int i = 0; i < px.Length; i++)
        {
            var c = px[i];
            if (c.a == byte.MaxValue) continue;
            any = true;
            float k = c.a / 255f;
            // Blends with k = alpha/255. For example, (0,0,0,128) gives k≈0.502 and r = 226×0.498
            // ≈ 112, g ≈ 107 and b ≈ 94 after truncation to byte, with alpha 255.
            px[i] = new Color32((byte)(c.r * k + paper.r * (1 - k)), (byte)(c.g * k + paper.g * (1 - k)), (byte)(c.b * k + paper.b * (1 - k)), 255);
        }
        // Pixels are written back and mipmaps rebuilt only if some pixel was not fully opaque.
        if (any) { t.SetPixels32(px); t.Apply(true); }
    }
    void Apply(GameObject tile, Texture2D tex, string layer)
    {
        var groundGo = tile.transform.Find("Ground");
        var mr = groundGo != null ? groundGo.GetComponent<MeshRenderer>() : null;
        // The caller hands over ownership of tex, so it is destroyed when there is no renderer to
        // receive it.
        if (mr == null) { UnityEngine.Object.Destroy(tex); return; }
        // Texturen sträcks över rutans faktiska mått i världen.
        var b = mr.bounds; float sx = b.size.x, sy = b.size.z;
        var m = Look.Lit(Color.white, new Color(0.62f, 0.62f, 0.62f), 0.05f, tex);
        m.SetTexture("_EmissionMap", tex); // självlysande, så bilden syns i solen och i mörkret
        // With scale 1/size and offset -min/size, a coordinate u becomes (u-min)/size. For
        // example, min 1000 and size 500 map 1250 to 0.5.
        m.SetTextureScale("_BaseMap", new Vector2(1 / sx, 1 / sy));
        m.SetTextureOffset("_BaseMap", new Vector2(-b.min.x / sx, -b.min.z / sy));
        // The previous material and texture are destroyed before the replacement, including when a
        // sharp texture replaces the zoom-16 one.
        if (_applied.TryGetValue(tile, out var old)) Free(old);
        mr.sharedMaterial = m;
        // This entry owns both objects. Free destroys them on restore, on replacement, or when the
        // tile is destroyed.
        _applied[tile] = (layer, m, tex);
        SetModern(tile, false);
    }
    void Restore(GameObject tile)
    {
        // The sharp flag is cleared even when no layer is applied.
        _sharp.Remove(tile);
        if (!_applied.TryGetValue(tile, out var a)) return;
        var groundGo = tile.transform.Find("Ground");
        // The renderer is pointed back at the shared ground material before Free, so it never
        // keeps a destroyed material.
        if (groundGo != null) groundGo.GetComponent<MeshRenderer>().sharedMaterial = Look.Ground;
        SetModern(tile, true);
        Free(a);
        _applied.Remove(tile);
    }
    static void SetModern(GameObject tile, bool on)
    {
        // Only direct children are checked, matched by exact name against Modern.
        foreach (Transform t in tile.transform)
            if (Array.IndexOf(Modern, t.name) >= 0) t.gameObject.SetActive(on);
    }
    static void Free((string, Material, Texture2D) a)
    {
        // Unity's null check also treats already destroyed objects as null, so these are not
        // destroyed twice.
        if (a.Item2 != null) UnityEngine.Object.Destroy(a.Item2);
        if (a.Item3 != null) UnityEngine.Object.Destroy(a.Item3);
    }
}
/// <summary>En station, tunnelbanestation eller färjeläge i världen, med namnskylt och en ikon på minikartan.</summary>
public class HubMarker : MonoBehaviour
{
    public TelroRix.Shared.Game.TravelHub Hub;
    /// <summary>
    /// Holds the enabled markers, kept up to date by OnEnable and OnDisable. Nearest scans it.
    /// </summary>
    public static readonly List<HubMarker> Active = new List<HubMarker>();
    TextMesh _label;
    Transform _mapIcon;
    /// <summary>
    /// Becomes true once the marker has moved to a free spot. Until then Update asks again every
    /// frame.
    /// </summary>
    bool _settled;

    public static HubMarker Create(TelroRix.Shared.Game.TravelHub hub, Transform parent)
    {
        var go = new GameObject("Hub " + hub.Name);
        go.transform.SetParent(parent, false);
        // The hub's East and North become world x and z, starting at height 0.
        go.transform.position = new Vector3((float)hub.East, 0f, (float)hub.North);
        var h = go.AddComponent<HubMarker>();
        h.Hub = hub;

        var bark = Look.Solid(Palette.Hex("6B4A2E"), 0.3f);
        var iron = Look.Solid(Palette.Roslagen1, 0.4f);
        var paper = Look.Solid(Palette.Hex("F1E7CF"), 0.2f);
        var brass = Look.Solid(Palette.Hex("C9A445"), 0.7f, 0.8f);
        // Every kind other than Ferry, including Underground, gets the station shelter.
        if (hub.Kind == TelroRix.Shared.Game.HubKind.Ferry)
        {
            // Färjeläget blir en brygga med ett hjul, stationerna får ett tak på stolpar.
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 0.15f, 0), new Vector3(4f, 0.3f, 2.4f), bark); // spång
            for (int i = 0; i < 2; i++) // pollare i strandkanten
                Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(-1.6f + i * 3.2f, 0.6f, 1f), new Vector3(0.3f, 0.35f, 0.3f), Look.Solid(new Color(0.15f, 0.15f, 0.17f), 0.3f));
            var wheel = new GameObject("Wheel").transform;
            wheel.SetParent(go.transform, false);
            wheel.localPosition = new Vector3(0, 1.9f, 0);
            Avatar.Prim(PrimitiveType.Cylinder, wheel, Vector3.zero, new Vector3(1f, 0.04f, 1f), brass, new Vector3(90, 0, 0));
            for (int i = 0; i < 4; i++)                              // fyra stänger ger hjulets åtta ekrar
                Avatar.Prim(PrimitiveType.Cube, wheel, Vector3.zero, new Vector3(1.4f, 0.06f, 0.06f), bark, new Vector3(0, 0, i * 45f));
            Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 0.9f, 0), new Vector3(0.12f, 0.6f, 0.12f), bark); // navpinnen
        }
        else
        {
            // i<2 picks x -1.4 or 1.4 and i%2 picks z, so the four posts stand at (-1.4,-0.9),
            // (-1.4,0.9), (1.4,-0.9) and (1.4,0.9).
            for (int i = 0; i < 4; i++)
                Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(i < 2 ? -1.4f : 1.4f, 1.3f, i % 2 == 0 ? -0.9f : 0.9f), new Vector3(0.14f, 1.3f, 0.14f), iron);
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 2.7f, 0), new Vector3(3.6f, 0.18f, 2.4f), iron);
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 2.95f, 0), new Vector3(3.2f, 0.3f, 2f), Look.Solid(Palette.Hex("4F9A92"), 0.4f)); // taket
            // The flat cylinder is turned 90° about x so its face points along z. It is the face
            // the two hand bars below sit on.
            Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 2.2f, -1.25f), new Vector3(0.6f, 0.05f, 0.6f), paper, new Vector3(90, 0, 0));
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 2.22f, -1.3f), new Vector3(0.04f, 0.22f, 0.02f), Look.Solid(Color.black, 0.3f)); // visarna
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0.07f, 2.2f, -1.3f), new Vector3(0.16f, 0.04f, 0.02f), Look.Solid(Color.black, 0.3f));
            Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 0.45f, 0.4f), new Vector3(2.2f, 0.12f, 0.5f), bark);
        }
        // Triggern täcker allt som syns.
        var col = go.AddComponent<BoxCollider>();
        // Trigger only, so it reports overlaps without blocking. Centre 1.5 and height 3.5 span
        // -0.25 to 3.25, above the roof top at 3.1.
        col.isTrigger = true;
        col.center = new Vector3(0, 1.5f, 0);
        col.size = new Vector3(4.5f, 3.5f, 3.5f);

        var lblGo = new GameObject("Label"); lblGo.layer = PlaceMarker.WorldOnlyLayer;
        lblGo.transform.SetParent(go.transform, false);
        lblGo.transform.localPosition = new Vector3(0, 3.6f, 0);
        h._label = lblGo.AddComponent<TextMesh>();
        h._label.font = Ui.Font;
        lblGo.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        // The prefix depends on the kind, followed by ": " and the hub name.
        h._label.text = (hub.Kind == TelroRix.Shared.Game.HubKind.Ferry ? S.Ferry :
            hub.Kind == TelroRix.Shared.Game.HubKind.Underground ? S.Subway : S.Station) + ": " + hub.Name;
        // A small characterSize with a large fontSize keeps the text crisp at a small world size.
        h._label.characterSize = 0.09f; h._label.fontSize = 48;
        h._label.anchor = TextAnchor.LowerCenter;
        h._label.color = Palette.Roslagen1;

        // Självlysande ikon för minikartan.
        h._mapIcon = Avatar.Prim(PrimitiveType.Cube, go.transform, new Vector3(0, 82f, 0),
            new Vector3(1f, 0.1f, 1f), Look.Glow(Palette.Roslagen1, 1f), new Vector3(0, 45, 0));
        h._mapIcon.gameObject.layer = PlaceMarker.MapOnlyLayer;
        // The icon hangs 82 units up, so shadows are turned off to keep it from casting one on the
        // scene below.
        h._mapIcon.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return h;
    }

    /// <summary>
    /// Runs during AddComponent, so the marker is in Active before Create fills in Hub.
    /// </summary>
    void OnEnable() => Active.Add(this);
    void OnDisable() => Active.Remove(this);

    /// <summary>
    /// Measures horizontal distance only (x and z). When Active is empty it returns null with dist
    /// set to float.MaxValue.
    /// </summary>
    public static HubMarker Nearest(Vector3 pos, out float dist)
    {
        HubMarker best = null; dist = float.MaxValue;
        foreach (var m in Active)
        {
            float d = Vector2.Distance(new Vector2(m.transform.position.x, m.transform.position.z), new Vector2(pos.x, pos.z));
            if (d < dist) { dist = d; best = m; }
        }
        return best;
    }

    void Update()
    {
        if (!_settled)
        {
            // A null result means no free spot yet, so the attempt is repeated next frame.
            var clear = PlaceMarker.FreeSpot(transform.position);
            if (clear != null) { transform.position = clear.Value; _settled = true; }
        }
        // Recomputed each frame so the icon follows PlaceMarker.MapIconSize at 0.9 of its value.
        _mapIcon.localScale = new Vector3(PlaceMarker.MapIconSize * 0.9f, 0.1f, PlaceMarker.MapIconSize * 0.9f);
        var cam = Camera.main;
        if (cam == null) return;
        float camDist = Vector3.Distance(cam.transform.position, transform.position);
        // The label is shown only within 70 units of the main camera.
        _label.gameObject.SetActive(camDist < 70f);
        // Rotating along the camera-to-label direction makes the TextMesh face the camera without
        // appearing mirrored.
        _label.transform.rotation = Quaternion.LookRotation(_label.transform.position - cam.transform.position);
    }
}
