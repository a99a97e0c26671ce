using System.Collections.Generic;
using TelroRix.Shared.World;
using UnityEngine;

// Storefront signs read at street level. Each sign is built when the camera comes within 70 m of
// it and torn down again past 95 m.
public class FacadeSigns : MonoBehaviour
{
    /// <summary>
    /// Building at 70 m and removing only past 95 m leaves a 25 m gap, so a camera at the edge
    /// doesn't build and destroy a sign every pass.
    /// </summary>
    const float Near = 70f, Far = 95f;
    static Material _blue, _rim, _board, _boardRim, _plaque;

    readonly List<FacadeSign> _signs = new List<FacadeSign>();
    readonly Dictionary<int, GameObject> _live = new Dictionary<int, GameObject>();
    float _next;

    // One instance per tile, parented to the tile so the world shift moves it for free.
    public static void Create(List<FacadeSign> signs, Transform tile)
    {
        if (signs == null || signs.Count == 0 || tile == null) return;
        // Materials are static and made once for all tiles; every instance shares them.
        if (_blue == null)
        {
            _blue = Look.Solid(Palette.Hex("1F4F8F"), 0.6f, 0.2f);               // blue field
            _rim = Look.Solid(Palette.Hex("F1EEE6"), 0.5f, 0.1f);                // ivory edge
            _board = Look.Solid(Palette.Hex("2F3B36"), 0.4f, 0.1f);              // the chalkboard's green
            _boardRim = Look.Solid(Palette.Hex("B79B5B"), 0.5f, 0.5f);           // brass rim
            _plaque = Look.Solid(Palette.Primary, 0.5f, 0.2f);                   // the nameplate red
        }
        var go = new GameObject("FacadeSigns");
        go.transform.SetParent(tile, false);
        var fs = go.AddComponent<FacadeSigns>();
        fs._signs.AddRange(signs);
    }

    void Update()
    {
        // Distance checks run at most every 0.4 s rather than every frame.
        if (Time.time < _next) return;
        _next = Time.time + 0.4f;
        var cam = Camera.main;
        if (cam == null) return;
        // Distances are taken in this tile's local space, matching the sign's E/N coordinates, so
        // the world shift needs no correction.
        var rel = transform.InverseTransformPoint(cam.transform.position);
        // At most 25 new signs per pass, so walking into a busy block spreads the building over
        // several passes instead of one hitch.
        int built = 0;
        for (int i = 0; i < _signs.Count; i++)
        {
            var s = _signs[i];
            // E and N map to local x and z; height is ignored, so the range is horizontal only.
            float dx = (float)s.E - rel.x, dz = (float)s.N - rel.z, d2 = dx * dx + dz * dz;
            // _live is keyed by index into _signs, so the list must not be reordered after Create.
            bool has = _live.TryGetValue(i, out var go);
            if (!has && d2 < Near * Near && built < 25) { _live[i] = Build(s); built++; }
            else if (has && d2 > Far * Far) { Destroy(go); _live.Remove(i); }
        }
    }

    GameObject Build(FacadeSign s)
    {
        var root = new GameObject(s.Kind + " " + s.Text).transform;
        root.SetParent(transform, false);
        root.localPosition = new Vector3((float)s.E, (float)s.Y, (float)s.N);
        root.localRotation = Quaternion.Euler(0, (float)s.Yaw, 0);

        switch (s.Kind)
        {
            case SignKind.Chalk:
                // White text on a blue field with an ivory rim.
                var c = Text(root, s.Text, 48, 0.05f, Color.white, FontStyle.Bold, new Vector3(0, 0, 0.06f));
                // The board is at least 0.46 m wide and 0.1 m wider than the text on each side.
                float d = Mathf.Max(0.46f, Width(c, root) + 0.2f);
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.03f), new Vector3(d + 0.05f, 0.48f, 0.02f), _rim);
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.03f), new Vector3(d, 0.42f, 0.04f), _blue);
                break;

            case SignKind.Slate:
                // A blackboard: brass rim, slate field, chalk-coloured writing.
                var t = Text(root, s.Text, 48, 0.048f, Palette.Hex("F2E3B3"), FontStyle.Bold, new Vector3(0, 0, 0.1f));
                // Width is capped by the sign's MaxWidth; text that still overflows is shrunk so a
                // 0.125 m margin remains each side.
                float w = Mathf.Min((float)s.MaxWidth, Mathf.Max(1f, Width(t, root) + 0.5f));
                float tw = Width(t, root);
                // Shrinking is proportional: text 2 m wide on a 1.5 m board becomes 1.25/2 = 0.625
                // of its size.
                if (tw > w - 0.25f) t.characterSize *= (w - 0.25f) / tw;   // keep inside the board
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.02f), new Vector3(w + 0.1f, 0.74f, 0.04f), _boardRim);
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.05f), new Vector3(w, 0.64f, 0.06f), _board);
                break;

            default:
                // Shopfront: the name on top, an optional second line below, on a red plaque with
                // an ivory rim.
                var name = Text(root, s.Text, 44, 0.036f, Color.white, FontStyle.Bold, new Vector3(0, 0.16f, 0.06f));
                TextMesh meta = string.IsNullOrEmpty(s.Sub) ? null
                    : Text(root, s.Sub, 48, 0.05f, Color.white, FontStyle.Bold, new Vector3(0, -0.2f, 0.06f));
                // The plaque runs from 1.1 m to 3.2 m; only the name line is shrunk to fit, not
                // the second line.
                float pw = Mathf.Min(3.2f, Mathf.Max(1.1f, Mathf.Max(Width(name, root), meta != null ? Width(meta, root) : 0) + 0.3f));
                if (Width(name, root) > pw - 0.2f) name.characterSize *= (pw - 0.2f) / Width(name, root);
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.03f), new Vector3(pw + 0.06f, 0.92f, 0.02f), _rim);
                Avatar.Prim(PrimitiveType.Cube, root, new Vector3(0, 0, 0.03f), new Vector3(pw, 0.84f, 0.04f), _plaque);
                break;
        }
        return root.gameObject;
    }

    // TextMesh in its own child, turned 180° so it reads from the street side. The glyphs are
    // requested from the font up front.
    static TextMesh Text(Transform root, string text, int size, float charSize, Color c, FontStyle style, Vector3 pos)
    {
        // Layer 29 is also given to the walkers' name labels.
        var go = new GameObject("Text") { layer = PlaceMarker.WorldOnlyLayer };
        go.transform.SetParent(root, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = Quaternion.Euler(0, 180, 0);
        // Glyphs are added to the dynamic font texture before the mesh is built, so the first
        // frame doesn't draw missing characters.
        Ui.Font.RequestCharactersInTexture(text, size, style);
        var tm = go.AddComponent<TextMesh>();
        tm.font = Ui.Font;
        go.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        tm.text = text; tm.fontSize = size; tm.characterSize = charSize;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.fontStyle = style;
        tm.color = c;
        return tm;
    }

    static float Width(TextMesh tm, Transform root)
    {
        // Measured at identity rotation so it's world X, not depth through the 180° turn.
        var rot = root.rotation;
        // The root's rotation is changed and put back within this call; it must not be read from
        // elsewhere in between.
        root.rotation = Quaternion.identity;
        float w = tm.GetComponent<MeshRenderer>().bounds.size.x;
        root.rotation = rot;
        return w;
    }
}
