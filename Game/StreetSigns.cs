using System.Collections.Generic;
using UnityEngine;
using TelroRix.Shared.World;

// Real post + plate beside the street, name on both faces. Materials are
// shared across all signs.
public class StreetSigns : MonoBehaviour
{
    static Material _post, _plate, _rim;

    public static void Create(List<StreetSign> signs, Transform tile)
    {
        if (signs == null || signs.Count == 0) return;
        if (_post == null) { _post = Look.Solid(Palette.Hex("2E2C2A"), 0.5f, 0.6f); _plate = Look.Solid(Palette.Hex("1F4F8F"), 0.6f, 0.2f); _rim = Look.Solid(Palette.Primary, 0.5f, 0.2f); }
        var go = new GameObject("StreetSigns");
        go.transform.SetParent(tile, false);
        var srs = go.AddComponent<StreetSigns>();
        // FIRST: sync outstanding transforms — PlaceMarker raycasts below.
        Physics.SyncTransforms();
        foreach (var s in signs) srs.Add(s, go.transform);
    }

    readonly List<TextMesh> _texts = new List<TextMesh>();
    float _next;

    void Add(StreetSign s, Transform parent)
    {
        // Post stands across the street's direction; offsets are tried until
        // one lands on the ground rather than on a roof.
        float ang = (float)s.Angle;
        // (ux, uz) is the unit vector perpendicular to the street direction. The sign's point lies
        // 5 m to that side of the centreline (StreetNames puts it there), so center is the
        // centreline: an offset of +5 returns to the sign's point and -5 lands as far across.
        float ux = -Mathf.Sin(ang), uz = Mathf.Cos(ang);
        var center = new Vector3((float)s.East, 0, (float)s.North) - new Vector3(ux, 0, uz) * 5f;
        Vector3? pos = null;
        foreach (float off in new[] { 5f, -5f, 3.5f, -3.5f, 2f, -2f })
        {
            var p = center + new Vector3(ux, 0, uz) * off;
            // A miss is taken as open ground and falls back to the +5 offset; if every offset hits
            // a roof, pos stays null and only the ground name is added.
            if (!PlaceMarker.Ground(parent.TransformPoint(p), out bool roof)) { pos = center + new Vector3(ux, 0, uz) * 5f; break; }  // no ground hit — default offset
            if (!roof) { pos = p; break; }                                    // not the roof
        }
        // The ground name is added even when no post can be placed, and is cut to 31 characters
        // plus an ellipsis past 32.
        GroundNames.AddStreet(parent.parent != null ? parent.parent : parent, s.Name.Length > 32 ? s.Name.Substring(0, 31) + "…" : s.Name, new Vector3((float)s.East, 0, (float)s.North), ang);
        if (pos == null) return;
        var post = new GameObject("Gata " + s.Name).transform;
        post.SetParent(parent, false);
        post.localPosition = pos.Value;
        // Plate turned to the street's direction.
        float sy = 90f - (float)(s.Angle * Mathf.Rad2Deg);
        post.localRotation = Quaternion.Euler(0, sy - 90f, 0);
        Avatar.Prim(PrimitiveType.Cylinder, post, new Vector3(0, 1.3f, 0), new Vector3(0.08f, 1.3f, 0.08f), _post);
        Avatar.Prim(PrimitiveType.Sphere, post, new Vector3(0, 2.72f, 0), Vector3.one * 0.12f, _post);
        // RIM BEHIND THE PLATE — plate as wide as the text demands.
        // Name on BOTH faces — the back face is turned 180°.
        string label = s.Name.Length > 28 ? s.Name.Substring(0, 27) + "…" : s.Name;
        // Glyphs must be in the font texture before the TextMesh is built, otherwise the measured
        // bounds below are too small.
        Ui.Font.RequestCharactersInTexture(label, 48, FontStyle.Bold);
        TextMesh tm = null;
        for (int i = 0; i < 2; i++)
        {
            var lg = new GameObject(i == 0 ? "Text" : "TextBack") { layer = PlaceMarker.WorldOnlyLayer };
            lg.transform.SetParent(post, false);
            lg.transform.localPosition = new Vector3(0, 2.32f, i == 0 ? -0.05f : 0.05f);
            lg.transform.localRotation = Quaternion.Euler(0, i == 0 ? 0 : 180, 0);
            var t = lg.AddComponent<TextMesh>();
            t.font = Ui.Font; lg.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
            t.text = label; t.fontSize = 48; t.characterSize = 0.06f;
            t.anchor = TextAnchor.MiddleCenter; t.fontStyle = FontStyle.Bold; t.color = Color.white;
            _texts.Add(t); if (i == 0) tm = t;
        }
        // PLATE = TEXT WIDTH + margin, at least 1 m. Measured in the post's
        // UNROTATED frame — the renderer bounds would include the rotation.
        var orot = post.rotation;
        // The rotation is cleared so that bounds.size.x is the text's real width; a 45° post would
        // otherwise report the diagonal.
        post.rotation = Quaternion.identity;
        float plateW = Mathf.Max(1f, tm.GetComponent<MeshRenderer>().bounds.size.x + 0.4f);
        post.rotation = orot;
        // The rim is 0.07 m wider and thinner in depth than the plate, so it shows only as a
        // border; the texts at ±0.05 sit just outside the 0.08 plate.
        Avatar.Prim(PrimitiveType.Cube, post, new Vector3(0, 2.32f, 0), new Vector3(plateW + 0.07f, 0.56f, 0.06f), _rim);
        Avatar.Prim(PrimitiveType.Cube, post, new Vector3(0, 2.32f, 0), new Vector3(plateW, 0.48f, 0.08f), _plate);
    }

    void Update()
    {
        // Distance checks run twice a second rather than every frame.
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        var cam = Camera.main;
        if (cam == null) return;
        var cpos = cam.transform.position;
        foreach (var t in _texts)
        {
            if (t == null) continue;
            // Only the text hides beyond 90 m; the post and plate stay visible.
            bool near = ((Vector3)t.transform.position - cpos).sqrMagnitude < 90f * 90f;
            if (t.gameObject.activeSelf != near) t.gameObject.SetActive(near);
        }
    }
}
