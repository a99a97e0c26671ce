/*
 * Shows one reusable ring-and-dot marker at a tapped world position, growing and fading over about
 * 0.7 seconds before hiding itself. Show builds the instance on first use, moves it and resets the
 * progress that Update advances.
 */
using UnityEngine;

// An expanding ring where the map was touched: you asked this, confirm it.
public class TapRing : MonoBehaviour
{
    static TapRing _inst;

    public static void Show(Vector3 pos)
    {
        if (_inst == null) _inst = Build();
        _inst.transform.position = new Vector3(pos.x, pos.y + 0.06f, pos.z);
        // Resetting progress to 0 restarts the animation even if a previous tap is still fading.
        _inst._t = 0; _inst.gameObject.SetActive(true);
    }

    Transform _ring, _dot;
    Material _mat, _dotMat;
    /// <summary>
    /// Progress from 0 to 1; at 1 or more Update deactivates the object.
    /// </summary>
    float _t = 1;

    static TapRing Build()
    {
        var go = new GameObject("TapRing");
        var tr = go.AddComponent<TapRing>();
        // Transparent — the ring starts at the marker and must not hide it.
        tr._mat = Look.Transparent(new Color(Palette.Primary.r, Palette.Primary.g, Palette.Primary.b, 0.8f));
        tr._dotMat = Look.Transparent(new Color(1, 1, 1, 0.9f));
        tr._ring = Avatar.Prim(PrimitiveType.Cylinder, go.transform, Vector3.zero, new Vector3(1.6f, 0.01f, 1.6f), tr._mat);
        tr._dot = Avatar.Prim(PrimitiveType.Cylinder, go.transform, new Vector3(0, 0.01f, 0), new Vector3(0.35f, 0.01f, 0.35f), tr._dotMat);
        // Removing the primitives' colliders keeps the ring out of physics raycasts.
        foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        go.layer = PlaceMarker.WorldOnlyLayer;
        foreach (Transform ch in go.transform) ch.gameObject.layer = PlaceMarker.WorldOnlyLayer;
        return tr;
    }

    void Update()
    {
        // At 60 fps each frame adds about 0.024, so the animation ends after 0.7 s.
        _t += Time.deltaTime / 0.7f;
        if (_t >= 1) { gameObject.SetActive(false); return; }
        // Halfway, at _t 0.5, the ring is 1.5 wide and both alphas are halved.
        float s = Mathf.Lerp(0.6f, 2.4f, _t);
        _ring.localScale = new Vector3(s, 0.01f, s);
        var c = Palette.Primary;
        _mat.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 0.8f * (1 - _t)));
        _dotMat.SetColor("_BaseColor", new Color(1, 1, 1, 0.9f * (1 - _t)));
    }
}
