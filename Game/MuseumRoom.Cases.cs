/*
 * Builds the museum as a tree of primitives under one root, `_room`: the shell, the lamps and
 * every station. It then gives each station tag a click collider sized to its visuals. The case
 * station draws up to seven type cases from `_d.Types`, with `_d.Exhibits` indexed in parallel. It
 * also records each wall-frame renderer in `_caseFrames`, which `LoadCasePictures` later reads to
 * swap in photos fetched through the cached `LoadTex`. The static helpers `MergeExhibits` and
 * `FindExhibits` produce per-type exhibit lists of at most eight places each. The sign viewer
 * keeps its state in `_signCase` and `_signIdx`: `OpenSign` sets them, `Step` pages through
 * exhibits, `SignPlace` wraps the index, and `ShowSign` renders the text and may fetch a fuller
 * record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class MuseumRoom : MonoBehaviour {
    /// <summary>
    /// Rebuilds from scratch, destroying any previous root first, so repeated calls don't stack
    /// duplicate rooms. The station builders run after the shell, and the collider pass runs last
    /// so it sees every station's finished renderers.
    /// </summary>
    void BuildRoom() {
        if (_room != null) Destroy(_room.gameObject);
        _room = new GameObject("Museum").transform;
        _room.position = Origin;
        var wood = Look.Solid(Palette.Hex("5E4530"), 0.35f, 0f);
        var wall = Look.Solid(Palette.Hex("8A3B2E"), 0.12f, 0f);
        var wall2 = Look.Solid(Palette.Hex("7A332A"), 0.12f, 0f);
        var gold = Look.Solid(Palette.Hex("C9A445"), 0.7f, 0.6f);

        // The floor is 18 wide and RoomD deep, centred at y = -0.05 with thickness 0.1, so its top
        // surface is exactly y = 0.
        P(_room, PrimitiveType.Cube, new Vector3(0, -0.05f, 0), new Vector3(18, 0.1f, RoomD), wood);
        // Front wall (x++ side) and side walls (z± sides) full height.
        P(_room, PrimitiveType.Cube, new Vector3(0, RoomH / 2, 8), new Vector3(18, RoomH, 0.2f), wall);
        P(_room, PrimitiveType.Cube, new Vector3(-9, RoomH / 2, 0), new Vector3(0.2f, RoomH, RoomD), wall2);
        P(_room, PrimitiveType.Cube, new Vector3(9, RoomH / 2, 0), new Vector3(0.2f, RoomH, RoomD), wall2);
        // Carved back portal: square and centered on the exit floor patch.
        float bw = (18f - DoorW) / 2f;
        float bz = -8f;
        P(_room, PrimitiveType.Cube, new Vector3(-(1.2f + bw / 2), RoomH / 2, bz), new Vector3(bw, RoomH, 0.2f), wall2);
        P(_room, PrimitiveType.Cube, new Vector3((1.2f + bw / 2f), RoomH / 2, bz), new Vector3(bw, RoomH, 0.2f), wall2);
        // The lintel's centre is fixed at y = 4 while its height is RoomH - 2.8, so its underside
        // lands at the 2.8 door height exactly when RoomH is 5.2.
        P(_room, PrimitiveType.Cube, new Vector3(0, 4f, bz), new Vector3(DoorW, RoomH - 2.8f, 0.2f), wall2);
        // The trim sits at bz + 0.12, just proud of the wall face at bz + 0.1, so the two surfaces
        // don't overlap and flicker. It rests on top of the 2.8 opening.
        P(_room, PrimitiveType.Cube, new Vector3(0, 2.8f + 0.08f, bz + 0.12f),
            new Vector3(DoorW + 0.2f, 0.16f, 0.06f), gold);
        P(_room, PrimitiveType.Cube, new Vector3(-(1.2f + bw / 2), 0.5f, bz + 0.12f), new Vector3(bw, 0.06f, 0.06f), gold);
        P(_room, PrimitiveType.Cube, new Vector3((1.2f + bw / 2f), 0.5f, bz + 0.12f), new Vector3(bw, 0.06f, 0.06f), gold);
        // BuildHall shares the room's wood, wall and gold materials rather than making its own.
        BuildHall(wood, wall2, gold);
        // Gold baseboards along the remaining floor edges.
        P(_room, PrimitiveType.Cube, new Vector3(0, 0.5f, RoomD / 2 - 0.12f), new Vector3(18, 0.06f, 0.06f), gold);
        P(_room, PrimitiveType.Cube, new Vector3(-9 + 0.12f, 0.5f, 0), new Vector3(0.06f, 0.06f, RoomD), gold);
        P(_room, PrimitiveType.Cube, new Vector3(9 - 0.12f, 0.5f, 0), new Vector3(0.06f, 0.06f, RoomD), gold);
        // Walnut centre floor (the approach path) and the ceiling.
        P(_room, PrimitiveType.Cube, new Vector3(0, 0.02f, 0), new Vector3(7, 0.02f, 5), Look.Solid(Palette.Hex("6E2A22"), 0.1f, 0f));
        P(_room, PrimitiveType.Cube, new Vector3(0, RoomH + 0.05f, 0), new Vector3(18, 0.1f, RoomD), Look.Solid(Palette.Hex("3A2A20"), 0.1f, 0f));
        // Exposed oak beams — warmer, more atmosphere.
        for (int i = 0; i < 5; i++)
            P(_room, PrimitiveType.Cube, new Vector3(0, RoomH - 0.15f, -6 + i * 3), new Vector3(18, 0.25f, 0.3f),
                Look.Solid(Palette.Hex("4A3020"), 0.2f, 0f));
        // Lamps: a warm one and a cooler one further back.
        Lamp(new Vector3(0, RoomH - 0.4f, 1.5f), Palette.Hex("FFE2B8"), 2.2f, 22f);
        // Both lamps are children of `_room`, so destroying the root on rebuild removes them too.
        Lamp(new Vector3(0, RoomH - 1.7f, -6), Palette.Hex("D8E4FF"), 1.0f, 18f);

        // BuildCases also starts the picture-loading coroutine, so its frames must exist before
        // that call returns.
        BuildCases();
        BuildTrophies();
        BuildClaimTable();
        BuildWorldMap();
        BuildStaffs();
        BuildBadges();
        BuildChest();
        BuildToplist();
        BuildAreas();
        BuildNotes();
        BuildCrafts();
        BuildWrecks();
        BuildFlight();

        // Auto-size every station's click collider to its actual visuals.
        foreach (var tag in _room.GetComponentsInChildren<MuseumStationTag>()) {
            // A tag with no renderers gets no collider. Otherwise the box is the union of all
            // child bounds, taken in world space, with its centre converted into the tag's local
            // space and 0.05 of padding on each side.
            var rends = tag.GetComponentsInChildren<Renderer>();
            if (rends.Length == 0) continue;
            // Seeding from the first renderer, rather than a default Bounds, keeps the world
            // origin from being pulled into the box.
            var b = rends[0].bounds;
            foreach (Renderer r in rends) b.Encapsulate(r.bounds);
            var bc = tag.gameObject.AddComponent<BoxCollider>();
            bc.center = tag.transform.InverseTransformPoint(b.center);
            bc.size = b.size + Vector3.one * 0.1f;
        }
    }

    /// <summary>
    /// A point light with shadows off, placed in `_room`'s local space.
    /// </summary>
    void Lamp(Vector3 pos, Color c, float intensity, float range) {
        var g = new GameObject("Lamp");
        g.transform.SetParent(_room, false);
        g.transform.localPosition = pos;
        Light l = g.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.None;
    }

    /// <summary>
    /// Case centres step 1.65 along z: case 0 sits at -4.2, case 3 at 0.75 and case 6 at 5.7,
    /// leaving gaps between the 1.1-wide bases.
    /// </summary>
    static float CaseZ(int i) => -4.2f + i * 1.65f;

    /// <summary>
    /// Returns an empty string for a null place or one with no recorded town, so callers can test
    /// with IsNullOrEmpty.
    /// </summary>
    string TownOf(HhPlace p) => p != null && _towns.TryGetValue(p, out string t) ? t : "";

    /// <summary>Scales <paramref name="holder"/> down to fit box (x,y,z), never up.</summary>
    static void FitInto(Transform holder, Vector3 box) {
        // Measures the holder's combined world bounds, which already include its current scale,
        // and takes the tightest per-axis ratio. A model 1.6 tall fitted into a 0.85 box gives f ≈
        // 0.53, while f ≥ 1 leaves it untouched. Each size is clamped to 0.01, so a flat model
        // can't divide by zero.
        var rends = holder.GetComponentsInChildren<Renderer>();
        if (rends.Length == 0) return;
        var b = rends[0].bounds;
        foreach (Renderer r in rends) b.Encapsulate(r.bounds);
        float f = Mathf.Min(box.x / Mathf.Max(0.01f, b.size.x),
                            box.y / Mathf.Max(0.01f, b.size.y),
                            box.z / Mathf.Max(0.01f, b.size.z));
        if (f < 1f) holder.localScale *= f;
    }

    /// <summary>Clean prose for case captions: descriptions are HTML, storyText can be.</summary>
    static string Summary(HhPlace p) {
        // StoryText is used only when Description is blank. Input such as "<b>Mill</b><i>race</i>"
        // comes out as "Mill race", with whitespace runs collapsed and the ends trimmed.
        string t = p.Description;
        if (string.IsNullOrWhiteSpace(t)) t = p.StoryText;
        if (string.IsNullOrWhiteSpace(t)) return "";
        // Tags are replaced by spaces rather than removed, so words on either side of a tag stay
        // apart. Entities are decoded after stripping, so an encoded "&lt;" is not taken for a
        // tag.
        t = Regex.Replace(t, "<[^>]+>", " ");
        t = WebUtility.HtmlDecode(t);
        return Regex.Replace(t, @"\s+", " ").Trim();
    }

    /// <summary>Word-wrap + hard cap, so a long name or blurb can't run past the card.</summary>
    static string Wrap(string text, int width, int maxLines) {
        // Greedy wrap on single spaces, applied before each word is appended. With width 10 and
        // maxLines 2, "alpha beta gamma delta" becomes "alpha beta" and "gamma"; "delta" is
        // dropped because the break fires before it is added. The shorter joined result then marks
        // the last line, which is cut by Short to width - 1 and gets "…".
        if (string.IsNullOrEmpty(text)) return "";
        var lines = new List<string>();
        var cur = "";
        foreach (string w in text.Split(' ')) {
            // Words are never split here: a word longer than width takes a line of its own, and
            // the final Short(l, width) pass is what bounds it.
            if (cur.Length > 0 && cur.Length + 1 + w.Length > width) {
                lines.Add(cur);
                cur = "";
                if (lines.Count == maxLines) break;
            }
            cur = cur.Length == 0 ? w : cur + " " + w;
        }
        if (lines.Count < maxLines && cur.Length > 0) lines.Add(cur);
        if (string.Join(" ", lines).Length < text.Length && lines.Count > 0)
            lines[lines.Count - 1] = Short(lines[lines.Count - 1], width - 1) +
                                     (lines[lines.Count - 1].EndsWith("…") ? "" : "…");
        return string.Join("\n", lines.Select(l => Short(l, width)));
    }

    /// <summary>
    /// At least four case shells are always built, even with fewer types. Shells past types.Count
    /// stay empty, with no model, plate, frame or sign.
    /// </summary>
    void BuildCases() {
        var cases = Group(St.Cases, "Cases");
        var dark = Look.Solid(Palette.Hex("E6E2DA"), 0.30f, 0f);
        var glass = Look.Transparent(new Color(0.85f, 0.95f, 1f, 0.12f));
        var types = _d.Types.Take(7).ToList();
        int n = Mathf.Max(types.Count, 4);
        // Cleared so the picture coroutine only sees frames from this build.
        _caseFrames.Clear();
        for (int i = 0; i < n; i++) {
            float z = CaseZ(i);
            Vector3 pos = new Vector3(-7.6f, 0, z);
            P(cases, PrimitiveType.Cube, pos + new Vector3(0, 0.45f, 0), new Vector3(1.1f, 0.9f, 1.1f), dark);
            P(cases, PrimitiveType.Cube, pos + new Vector3(0, 1.42f, 0), new Vector3(1.14f, 1.0f, 1.14f), glass);
            if (i >= types.Count) continue;
            var t = types[i];
            // An exhibit list missing for this index is treated as empty, so top is null and no
            // picture frame or sign is made.
            var ex = i < _d.Exhibits.Count ? _d.Exhibits[i] : new List<HhPlace>();
            var top = ex.Count > 0 ? ex[0] : null;
            // The model sits on the base top (0.92) at 0.32 scale, turned 90° about y, then
            // FitInto shrinks it further to fit inside the glass.
            var hold = new GameObject("Model").transform;
            hold.SetParent(cases, false);
            hold.localPosition = pos + new Vector3(0, 0.92f, 0); // on top of the base
            hold.localScale = Vector3.one * 0.32f;
            hold.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Gets the type name when there are no exhibits; otherwise the lead exhibit's name,
            // item name and description joined by spaces.
            PlaceModels.Build(t.Item2, hold, PlaceMarker.KindColor(t.Item2),
                top == null ? t.Item1 : top.Name + " " + top.ItemType?.ItemName + " " + top.Description);
            FitInto(hold, new Vector3(0.8f, 0.85f, 0.8f)); // some types are tall
            // Name and count plate on the base's +x face.
            P(cases, PrimitiveType.Cube, pos + new Vector3(0.56f, 0.55f, 0), new Vector3(0.02f, 0.34f, 0.9f), Look.Solid(Palette.Hex("F5EBD4"), 0.1f, 0f));
            // Both labels are turned -90° about y to face +x, matching the plate on the base's +x
            // face. They show the type name, cut to 14 characters, and the Item3 count.
            Label(cases, Short(t.Item1, 14), pos + new Vector3(0.58f, 0.62f, 0), new Vector3(0, -90, 0),
                0.016f, Palette.Roslagen0);
            Label(cases, t.Item3.ToString(), pos + new Vector3(0.58f, 0.47f, 0), new Vector3(0, -90, 0),
                0.026f, Palette.Roslagen1, style: FontStyle.Bold);
            // Picture frame on the side wall facing the case.
            if (top != null) {
                var frame = new GameObject("Picture").transform;
                frame.SetParent(cases, false);
                // x = -8.84 puts the frame just inside the side wall's inner face at -8.9, at the
                // same z as its case.
                frame.localPosition = new Vector3(-8.84f, RoomH / 2 + 0.15f, z);
                frame.localRotation = Quaternion.Euler(0, -90f, 0);
                Avatar.Prim(PrimitiveType.Cube, frame, Vector3.zero, new Vector3(1.32f, 0.98f, 0.04f), Look.Solid(Palette.Hex("C9A445"), 0.6f, 0.5f));
                var art = Avatar.Prim(PrimitiveType.Cube, frame, new Vector3(0, 0, -0.03f), new Vector3(1.20f, 0.86f, 0.03f), Look.Solid(Palette.Hex("D9CDB3"), 0.1f, 0f));
                _caseFrames[i] = art.GetComponent<Renderer>(); // the exhibit's own image, when one loads
                // Clickable case sign on a stand; _signCase is the museum's focus state.
                var sg = new GameObject("Sign" + i).transform;
                sg.SetParent(_room, false);
                sg.localPosition = new Vector3(-6.3f, 0, z + 0.78f);
                sg.localRotation = Quaternion.Euler(0, -75f, 0);
                sg.gameObject.AddComponent<MuseumSignTag>().Case = i;
                var goldM = Look.Solid(Palette.Hex("C9A445"), 0.7f, 0.6f);
                P(sg, PrimitiveType.Cylinder, new Vector3(0, 0.45f, 0), new Vector3(0.05f, 0.45f, 0.05f), Look.Solid(Palette.Hex("2B2620"), 0.4f, 0.5f));
                // Foot pad.
                P(sg, PrimitiveType.Cylinder, new Vector3(0, 0.01f, 0), new Vector3(0.3f, 0.01f, 0.3f), Look.Solid(Palette.Hex("2B2620"), 0.4f, 0.5f));
                // Plate tilted so its face turns up toward the visitor's eyes.
                var pv = new GameObject("Plate").transform;
                pv.SetParent(sg, false);
                pv.localPosition = new Vector3(0, 1.05f, 0);
                pv.localRotation = Quaternion.Euler(25f, 0, 0);
                P(pv, PrimitiveType.Cube, Vector3.zero, new Vector3(1.12f, 0.78f, 0.03f), goldM); // gold frame
                P(pv, PrimitiveType.Cube, new Vector3(0, 0, -0.012f), new Vector3(1.06f, 0.72f, 0.02f), Look.Solid(Palette.Hex("F5EBD4"), 0.1f, 0f)); // parchment
                var ink = Palette.Hex("1E1A16");
                // Catalogue entry: name / blurb / exhibit count.
                Label(pv, Wrap(top.Name ?? "", 22, 2), new Vector3(0, 0.25f, -0.025f),
                    Vector3.zero, 0.0115f, ink, style: FontStyle.Bold);
                P(pv, PrimitiveType.Cube, new Vector3(0, 0.12f, -0.023f), new Vector3(0.9f, 0.005f, 0.002f), goldM);
                // The blurb is up to 4 lines of 30 characters. When the place has no prose, it
                // falls back to the type name plus, if known, the town on a second line.
                string blurb = Wrap(Summary(top), 30, 4);
                if (blurb.Length == 0)
                    blurb = t.Item1 + (string.IsNullOrEmpty(TownOf(top)) ? "" : "\n" + TownOf(top));
                Label(pv, blurb, new Vector3(0, -0.06f, -0.025f),
                    Vector3.zero, 0.0082f, ink, style: FontStyle.Bold);
                // The page marker reads "1/N" only when a case has more than one exhibit, since
                // the board always shows the lead exhibit.
                Label(pv, (ex.Count > 1 ? "1/" + ex.Count + "   " : "") + "›",
                    new Vector3(0.42f, -0.31f, -0.025f), Vector3.zero, 0.009f, Palette.Legendary,
                    style: FontStyle.Bold);
                // A hand-sized box centred at 0.8 with height 1.6, spanning the floor to 1.6 and
                // covering both the stand and the tilted plate.
                var bc = sg.gameObject.AddComponent<BoxCollider>();
                bc.center = new Vector3(0, 0.8f, 0);
                bc.size = new Vector3(1.2f, 1.6f, 0.7f);
            }
        }
        // Started after the loop, so every frame is already registered in `_caseFrames`.
        StartCoroutine(LoadCasePictures());
    }

    /// <summary>Per case: the api's finds of that type, topped up with locally
    /// discovered ones whose names aren't there yet.</summary>
    static List<List<HhPlace>> MergeExhibits(List<(string, PlaceKind, int, int)> types,
                                             Dictionary<int, List<HhPlace>> byType,
                                             List<List<HhPlace>> local) {
        // Only the first seven types get lists, and local lists are matched to types by index.
        // Item4 ≥ 0 is a direct api type-id lookup, while a negative Item4 gathers every api type
        // that maps to PlaceKind.Other.
        var ext = new List<List<HhPlace>>();
        var five = types.Take(7).ToList();
        for (int i = 0; i < five.Count; i++) {
            var t = five[i];
            var fromApi = new List<HhPlace>();
            if (t.Item4 >= 0) {
                if (byType.TryGetValue(t.Item4, out var o)) fromApi.AddRange(o);
            } else {
                // Synthetic OTHER bucket: every api type that maps to no known kind.
                foreach (var kv in byType)
                    if (PlaceKinds.FromItemType(kv.Key.ToString(), "") == PlaceKind.Other)
                        fromApi.AddRange(kv.Value);
            }
            // Seeded with the api names. HashSet.Add returns false on a repeat, so local places
            // whose names are already present, or repeated among the locals, are skipped.
            var have = new HashSet<string>(fromApi.Select(x => x.Name));
            if (i < local.Count) fromApi.AddRange(local[i].Where(x => have.Add(x.Name)));
            // Cases are an exhibit rotation, not a completeness promise.
            ext.Add(fromApi.Take(8).ToList());
        }
        return ext;
    }

    static List<List<HhPlace>> FindExhibits(List<(string, PlaceKind, int, int)> types) {
        // For each of the first seven types, scans all known places, expanding any cluster into
        // its stories. It keeps discovered places that aren't info-only, deduplicated by
        // PlaceManager.Key. When no place set is loaded, each type gets an empty list.
        var ext = new List<List<HhPlace>>();
        var all = GameBootstrap.Instance?.Places?.Places;
        foreach (var t in types.Take(7)) {
            var local = new List<HhPlace>();
            if (all != null) {
                var seen = new HashSet<string>();
                foreach (var p in all.Where(x => x != null).SelectMany(x =>
                    x.ClusterStories is { Count: > 0 } ? x.ClusterStories : new List<HhPlace> { x })) {
                    if (p == null || PlaceManager.IsInfoOnly(p) || !PlaceManager.IsDiscovered(p)) continue;
                    // A type with Item4 ≥ 0 matches when ItemType.Id equals Item4 as text, and a
                    // null ItemType never matches. A negative Item4 matches places whose type maps
                    // to Other.
                    bool same = t.Item4 >= 0 ? p.ItemType?.Id == t.Item4.ToString()
                                             : PlaceKinds.FromItemType(p.ItemType) == PlaceKind.Other;
                    if (same && seen.Add(PlaceManager.Key(p))) local.Add(p);
                }
            }
            // Places with images come first, then those with longer descriptions. The sort is
            // stable, so ties keep scan order, and at most eight survive.
            ext.Add(local
                         .OrderByDescending(p => p.Images.Count > 0).ThenByDescending(p => (p.Description ?? "").Length)
                         .Take(8).ToList());
        }
        return ext;
    }

    /// <summary>Each case's lead exhibit image shows in its wall frame.</summary>
    IEnumerator LoadCasePictures() {
        // A copy, since the coroutine yields while loading.
        var ext = new Dictionary<int, Renderer>(_caseFrames);
        // Only the first image of each case's lead exhibit is used, and the loads run one after
        // another.
        foreach (var kv in ext) {
            var ex = kv.Key < _d.Exhibits.Count ? _d.Exhibits[kv.Key] : null;
            string lead = ex != null && ex.Count > 0 && ex[0].Images.Count > 0 ? ex[0].Images[0] : null;
            if (lead == null) continue;
            Texture2D tex = null;
            // LoadTex reports through the callback; tex stays null if the load fails or the room
            // closes.
            yield return LoadTex(lead, t => { tex = t; });
            // A destroyed frame compares equal to null in Unity, so frames removed by a rebuild
            // are skipped.
            if (!_open || kv.Value == null || tex == null) continue;
            // A real photograph belongs bright: swap the parchment for the image.
            kv.Value.sharedMaterial = Look.Lit(Color.white, Color.white * 0.25f, 0.1f, tex);
            // 1.20/0.86 ≈ 1.395. A 1600×900 photo (aspect 1.78) becomes 1.20 × 0.674, while a
            // 600×900 one (0.667) becomes 0.573 × 0.86. Max(1, …) guards a zero height.
            float aspect = (float)tex.width / Mathf.Max(1, tex.height);
            var ft = kv.Value.transform;
            var s = ft.localScale;
            // Shape follows the picture, within the 1.20 × 0.86 frame.
            ft.localScale = aspect >= 1.20f / 0.86f ? new Vector3(1.20f, 1.20f / aspect, s.z)
                                            : new Vector3(0.86f * aspect, 0.86f, s.z);
        }
    }

    IEnumerator LoadTex(string url, Action<Texture2D> done) {
        // Results are cached per url, including a failed download stored as null, so a failed url
        // isn't retried while the cache holds it.
        if (_tex.TryGetValue(url, out var cached)) { done(cached); yield break; }
        // The request is disposed when the coroutine ends, and a slow server gives up after 20
        // seconds.
        using var req = UnityWebRequestTexture.GetTexture(Net.Image(url));
        req.timeout = 20;
        yield return req.SendWebRequest();
        Texture2D t = req.result == UnityWebRequest.Result.Success ? DownloadHandlerTexture.GetContent(req) : null;
        // If the museum closed during the download, the texture is destroyed and the callback is
        // never called.
        if (!_open) { if (t != null) Destroy(t); yield break; }
        _tex[url] = t;
        done(t);
    }

    /// <summary>
    /// Null when no sign is open or its case is empty. The double modulo wraps negatives: n = 3 and
    /// _signIdx = -1 gives (-1 + 3) % 3 = 2, the last exhibit.
    /// </summary>
    HhPlace SignPlace => _signCase >= 0 && _signCase < _d.Exhibits.Count && _d.Exhibits[_signCase].Count > 0
        ? _d.Exhibits[_signCase][((_signIdx % _d.Exhibits[_signCase].Count) + _d.Exhibits[_signCase].Count) % _d.Exhibits[_signCase].Count] : null;

    void Step(int d) {
        // With a sign open, d pages through that case's exhibits and resets the photo index;
        // otherwise it moves between stations.
        if (_signCase >= 0) { _signIdx += d; _imgIdx = 0; ShowSign(); return; }
        Go(_station + d);
    }

    /// <summary>Moves the view to a case's sign so the visitor reads it
    /// standing at the case, face to face with the wording.</summary>
    void OpenSign(int i) {
        // Empty or out-of-range cases are ignored. _station is pointed at the Cases entry of Order
        // so CloseSign returns there.
        if (i < 0 || i >= _d.Exhibits.Count || _d.Exhibits[i].Count == 0) return;
        _station = System.Array.IndexOf(Order, St.Cases);
        _signCase = i; _signIdx = 0; _imgIdx = 0;
        float z = CaseZ(i);
        SetView(new(-4.4f, RoomH / 2 - 0.7f, z + 0.4f), new(-7.4f, RoomH / 2 - 1.2f, z + 0.2f), false); // eye just in front of the board
        // Text is forced visible, since the sign exists to be read.
        if (_textHidden) ToggleText();
        ShowSign();
    }
    /// <summary>
    /// -1 means no sign is open.
    /// </summary>
    void CloseSign() { _signCase = -1; Go(_station); }
    void ShowSign() {
        var p = SignPlace;
        // An invalid case closes the sign instead of showing stale text.
        if (p == null) { CloseSign(); return; }
        // Fields backfilled from the full record, fetched on demand.
        string pk0 = PlaceManager.Key(p);
        // A fetched full record replaces the list entry for display. A null entry in _full is
        // skipped here, but its key still blocks a refetch below.
        if (_full.TryGetValue(pk0, out var f) && f != null) p = f;
        // _d.Types and _d.Exhibits share indices, so _signCase selects the type for this exhibit.
        var t = _d.Types[_signCase];
        int n = _d.Exhibits[_signCase].Count;
        // Kind, source and exhibit count.
        string meta = ObjectScene.KindName(t.Item2, p) +
                      (string.IsNullOrEmpty(p.ProviderName) ? "" : "  ·  " + S.Source + ": " + p.ProviderName) +
                      (n > 1 ? "  ·  " + ((((_signIdx % n) + n) % n) + 1) + "/" + n : "");
        _title.text = p.Name ?? "";
        SetBody(meta + "\n\n" + ObjectScene.BodyText(p, null, t.Item2));
        // Read more opens Wplink when present; any earlier button action is cleared.
        _moreUrl = string.IsNullOrEmpty(p.Wplink) ? null : p.Wplink; _moreAction = null;
        Ui.SetText(_more, S.ReadMore);
        _counter.gameObject.SetActive(false);
        _more.gameObject.SetActive(_moreUrl != null);
        _prev.gameObject.SetActive(n > 1); _next.gameObject.SetActive(n > 1);
        ShowPhoto();
        // Full description only exists on the detail record: fetch it,
        // except for K-samsök entries.
        if (!_full.ContainsKey(pk0) && long.TryParse(p.StoryId, out long sid)) {
            if (p.ProviderName == null || !p.ProviderName.StartsWith("K-samsök"))
                StartCoroutine(LoadFull(p.StoryId, pk0));
        }
    }
}
