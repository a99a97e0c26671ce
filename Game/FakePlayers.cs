/*
 * Keeps a set of wandering avatars under this object. Init clears its children and beacon list and
 * leaves the walker array empty; Spawn builds one walker (avatar, halo, map beacon, label) and
 * returns its record; Update steers each walker and reapplies icon sizes. Update does nothing
 * before Init, since the array is null until then.
 */
using System.Collections.Generic;
using UnityEngine;
using EUi = UnityEngine.UI;

// Stand-in walkers: translucent avatars with a halo, a map beacon and a name label, each drifting
// around its home point. The cast starts empty.
public class FakePlayers : MonoBehaviour
{
    /// <summary>
    /// T is the walker's root, Home the centre it wanders around, Target its current ground
    /// destination, and Speed its rate in metres per second.
    /// </summary>
    class Npc { public Transform T; public Avatar A; public Vector3 Target; public float Speed; public Vector3 Home; }
    readonly List<Transform> _icons = new List<Transform>();
    Npc[] _npcs;

    public void Init(Vector3 center)
    {
        for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
        _icons.Clear();
        _npcs = new Npc[0];   // no built-in cast
    }

    Npc Spawn(string name, int level, Color glow, Vector3 pos, float speed)
    {
        var root = new GameObject("Npc " + name);
        root.transform.SetParent(transform, false);
        root.transform.position = pos;
        var a = Avatar.Build(root.transform, level);
        // One translucent material at alpha 0.55 is shared by every renderer of this avatar.
        var rare = Look.Transparent(new Color(Palette.Rare.r, Palette.Rare.g, Palette.Rare.b, 0.55f));
        foreach (var r in a.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = rare;
        var halo = Avatar.Prim(PrimitiveType.Sphere, root.transform, new Vector3(0, 2.75f, 0), Vector3.one * 0.36f,
            Look.Lit(Palette.Roslagen2, Palette.Primary * 0.4f, 0.8f));
        Avatar.Prim(PrimitiveType.Cylinder, halo, Vector3.zero, new Vector3(1.25f, 0.02f, 1.25f), Look.Glow(Palette.Green3, 1.2f),
            new Vector3(70, 0, 0));
        // The beacon sits 85 m overhead; its scale here is replaced each frame in Update.
        var beacon = Avatar.Prim(PrimitiveType.Cylinder, root.transform, new Vector3(0, 85f, 0),
            new Vector3(5f, 0.1f, 5f), Look.Glow(glow, 1f));
        beacon.gameObject.layer = PlaceMarker.MapOnlyLayer;   // map-only
        _icons.Add(beacon);
        var lbl = new GameObject("Label");
        lbl.transform.SetParent(root.transform, false);
        lbl.transform.localPosition = new Vector3(0, 2.6f, 0);
        var rtm = lbl.AddComponent<TextMesh>();
        rtm.font = Ui.Font;
        lbl.GetComponent<MeshRenderer>().sharedMaterial = Ui.WorldTextMaterial;
        lbl.layer = PlaceMarker.WorldOnlyLayer;
        rtm.text = name; rtm.characterSize = 0.07f; rtm.fontSize = 48;
        rtm.anchor = TextAnchor.LowerCenter; rtm.color = glow;
        // Target starts at the spawn point, so the first Update finds the walker arrived and picks
        // a real destination.
        return new Npc { T = root.transform, A = a, Target = pos, Speed = speed, Home = pos };
    }

    void Update()
    {
        if (_npcs == null) return;
        // Reapplied every frame so a change to PlaceMarker.MapIconSize reaches existing beacons.
        foreach (var t in _icons) t.localScale = new Vector3(PlaceMarker.MapIconSize * 0.8f, 0.1f, PlaceMarker.MapIconSize * 0.8f);
        var cam = Camera.main;
        foreach (var n in _npcs)
        {
            // Zeroing y keeps the movement, the arrival test and LookRotation on the horizontal
            // plane.
            var d = n.Target - n.T.position; d.y = 0;
            // On arrival, pick a new target within 25 m of home.
            if (d.magnitude < 0.5f)
            {
                var r = Random.insideUnitCircle * 25f;
                n.Target = n.Home + new Vector3(r.x, 0, r.y);
            }
            else
            {
                var step = d.normalized * n.Speed * Time.deltaTime;
                n.T.position += step;
                n.T.rotation = Quaternion.Slerp(n.T.rotation, Quaternion.LookRotation(d), 6f * Time.deltaTime);
            }
            // Uses d from before this frame's step, so a walker that just picked a new target
            // reports speed 0 for one frame.
            n.A.Speed = d.magnitude < 0.5f ? 0f : n.Speed;
            if (cam != null)
            {
                var lbl = n.T.Find("Label");
                // Pointing the label's forward away from the camera keeps the text facing it.
                lbl.rotation = Quaternion.LookRotation(lbl.position - cam.transform.position);
            }
        }
    }
}
