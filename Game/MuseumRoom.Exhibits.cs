using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Models;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public partial class MuseumRoom : MonoBehaviour
{
    IEnumerator LoadFull(string storyId, string key)
    {
        // Clearing the slot first means a failed or stale fetch leaves null, so ShowPhoto falls
        // back to the summary instead of an older full story.
        _full[key] = null;
        using var req = UnityWebRequest.Get(Net.TelroRix(
            "api/getstory.php?storyid=" + UnityWebRequest.EscapeURL(storyId)));
        req.timeout = 20;
        yield return req.SendWebRequest();
        // Once the room is closed the result is dropped; any non-success result leaves the cache
        // entry null.
        if (!_open || req.result != UnityWebRequest.Result.Success) yield break;
        HhPlace story = null;
        try { story = JsonConvert.DeserializeObject<HhPlace>(req.downloadHandler.text); }
        catch (Exception e) { Debug.LogWarning("museum getstory: " + e.Message); }
        // A story without a name counts as no story, so a parsed but empty reply never replaces
        // the summary.
        if (story == null || string.IsNullOrEmpty(story.Name)) yield break;
        _full[key] = story;
        // Still looking at this case? Refresh in place.
        if (SignPlace != null && PlaceManager.Key(SignPlace) == key) ShowSign();
    }

    // The framed gallery next to the sign. The full story replaces the summary
    // once it has at least as many images.
    void ShowPhoto()
    {
        var st = SignPlace;
        // The full story is used only when it has at least as many images as the summary, so a
        // thinner reply cannot shrink the gallery.
        if (st != null && _full.TryGetValue(PlaceManager.Key(st), out var full) &&
            full != null && full.Images.Count >= st.Images.Count) st = full;
        List<string> store = st?.Images ?? new List<string>();
        if (store.Count == 0 || _signCase < 0) { _photoFrame.gameObject.SetActive(false); return; }
        // Wraps the index into 0..Count-1 in both directions: with 3 images, -1 becomes 2 and 3
        // becomes 0.
        _imgIdx = ((_imgIdx % store.Count) + store.Count) % store.Count;
        // A single image shows no counter.
        _photoLabel.text = store.Count > 1 ? (_imgIdx + 1) + "/" + store.Count : "";

        var baseUrl = store[_imgIdx];
        if (_tex.TryGetValue(baseUrl, out var tex)) { SetPhoto(tex); return; }
        // Clears the old texture so the previous image is not shown while the new one downloads.
        _photo.texture = null;
        StartCoroutine(LoadTex(baseUrl, t =>
        {
            // Re-enters ShowPhoto instead of calling SetPhoto with t, so a load that finishes
            // after the sign moved on shows the current image, not the one that was requested.
            if (_signCase >= 0 && SignPlace != null) ShowPhoto();
        }));
    }

    // Portrait stacks the frame under the sign, landscape puts it on the right;
    // the frame takes the texture's aspect.
    void SetPhoto(Texture2D tex)
    {
        if (tex == null) { _photoFrame.gameObject.SetActive(false); return; }
        var area = _hud.Canvas;
        float hit = Dock.Mobile ? 40f : 24f, hh = Dock.Mobile ? 120f : 110f;
        // Max(1, height) keeps a zero-height texture from dividing by zero.
        float aspect = (float)tex.width / Mathf.Max(1, tex.height);
        float h, w;
        if (Portrait)
        {
            // Below the story panel, then the sides.
            float top = hit + hh + 24f;
            // The frame starts below the top bar and stops above the story panel, keeping a 24 px
            // gap.
            float availH = area.rect.height - top - (_panelH - 30f) - 24f;
            float availW = area.rect.width - 80f;
            // Takes whichever limit binds first, so the image fits both ways and keeps its aspect.
            h = Mathf.Min(availH, availW / aspect);
            w = h * aspect;
            _photoFrame.anchorMax = _photoFrame.anchorMin = new Vector2(0.5f, 1f);
            _photoFrame.pivot = new Vector2(0.5f, 1f);
            _photoFrame.anchoredPosition = new Vector2(0, -top);
        }
        else
        {
            // 760 is kept clear for the sign on the left and 120 for the nav.
            float availW = area.rect.width - 760 - 120;             // right of the sign, clear of the nav
            // The bar height is taken off both top and bottom so the vertically centred frame
            // clears them.
            float availH = area.rect.height - 2f * (hit + hh);
            w = Mathf.Min(availW, availH * aspect);
            h = w / aspect;
            _photoFrame.anchorMax = _photoFrame.anchorMin = new Vector2(1f, 0.5f);
            _photoFrame.pivot = new Vector2(1f, 0.5f);
            _photoFrame.anchoredPosition = new Vector2(-40f, 0f);
        }
        // 24 adds a 12 px border on each side of the photo.
        _photoFrame.sizeDelta = new Vector2(w + 24, h + 24);
        _photo.texture = tex;
        _photoFrame.gameObject.SetActive(true);
        _photoFrame.SetAsLastSibling();
        // Raised after the frame so the frame cannot cover the back button.
        _back.transform.SetAsLastSibling();       // back stays the one button over all
    }

    // ---------- Trophies: three shelves ----------
    // Up to 15 gold cups, 5 per shelf, each with its town on the pedestal front.
    void BuildTrophies()
    {
        var g = Group(St.Trophies, "Trophies");
        var wood = Look.Solid(Palette.Hex("4A3020"), 0.30f);
        var gold = Look.Solid(Palette.Hex("E3C35A"), 0.85f, 1f);
        const float cx = -5.6f, cz = 7.5f;      // against the west (-X) wall
        for (int i = 0; i < 3; i++) P(g, PrimitiveType.Cube,
            new Vector3(cx, 0.6f + i * 0.8f, cz), new Vector3(3.2f, 0.07f, 0.6f), wood);
        P(g, PrimitiveType.Cube, new Vector3(cx - 1.6f, 1.4f, cz), new Vector3(0.07f, DoorH, 0.6f), wood);
        P(g, PrimitiveType.Cube, new Vector3(cx + 1.6f, 1.4f, cz), new Vector3(0.07f, DoorH, 0.6f), wood);
        var cup = PlaceModels.Lathe(new[]
        {
            new Vector2(0.11f, 0f), new Vector2(0.11f, 0.03f), new Vector2(0.03f, 0.06f),
            new Vector2(0.03f, 0.16f), new Vector2(0.06f, 0.20f), new Vector2(0.12f, 0.30f),
            new Vector2(0.13f, 0.38f),
        }, 18, true);
        // Trophies past 15 are not shown; three shelves of five hold them all.
        var shown = Mathf.Min(_d.Trophies.Count, 15);
        for (int i = 0; i < shown; i++)
        {
            int shelf = i / 5, col = i % 5;
            // Row height 0.8 matches the shelf spacing above, so cups sit just on their boards.
            var p = new Vector3(cx - 1.2f + col * 0.60f, 0.64f + shelf * 0.8f, cz - 0.05f);
            var node = new GameObject("Trophy").transform;
            node.SetParent(g, false);
            node.localPosition = p;
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = cup;
            node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = gold;
            P(node, PrimitiveType.Cube,                        // pedestal
                new Vector3(0f, 0.02f, 0f), new Vector3(0.22f, 0.04f, 0.22f), wood);
            Label(g, Short(TownOf(_d.Trophies[i]), 12), p + new Vector3(0f, -0.06f, -0.31f),
                new Vector3(0f, 0f, 0f), 0.009f, Palette.Hex("F5EBD4"), 64);
        }
    }

    // The town follows the last '·' of the catch; without one the catch itself is shown.
    static string TownOf(string trophy)
    {
        // The last '·' is the split point, so a catch with several separators keeps only the final
        // part as the town.
        int d = trophy.LastIndexOf('·');
        return d >= 0 ? trophy.Substring(d + 1).Trim() : trophy;
    }

    // Claim Table: a wooden table with a cloth, a few notes and one pin per claim
    // (up to 40), placed by its coordinates where known, scattered otherwise.
    void BuildClaimTable()
    {
        var g = Group(St.Claims, "Claims");
        var wood = Look.Solid(Palette.Hex("6E4A2C"), 0.30f);
        P(g, PrimitiveType.Cube, new Vector3(0f, 0.9f, 0f), new Vector3(3.4f, 0.12f, 2.3f), wood);
        foreach (var (x, z) in new[] { (-1.5f, -1f), (1.5f, -1f), (-1.5f, 1f), (1.5f, 1f) })
            P(g, PrimitiveType.Cylinder, new Vector3(x, 0.45f, z), new Vector3(0.12f, 0.45f, 0.12f),
                Look.Solid(Palette.Hex("4A3020"), 0.30f));
        P(g, PrimitiveType.Cube, new Vector3(0f, 0.965f, 0f), new Vector3(3.1f, 0.01f, 2f),
            Look.Solid(Palette.Hex("316B80"), 0.20f));
        var note = Look.Solid(Palette.Hex("B9DCC4"), 0.15f);
        // Seeded by the session, so the notes and scattered pins stay in the same place on every
        // rebuild.
        var rng = new System.Random(Session.Cid + 7);
        for (int i = 0; i < 6; i++)
            P(g, PrimitiveType.Cylinder,
                new Vector3(-1.2f + (float)rng.NextDouble() * DoorW, 0.972f, -0.7f + (float)rng.NextDouble() * 1.4f),
                new Vector3(0.5f + (float)rng.NextDouble() * 0.8f, 0.004f, 0.4f + (float)rng.NextDouble() * 0.6f),
                note, new Vector3(0f, (float)rng.NextDouble() * 180f, 0f));
        // Pin count is the larger of the claim total and the known positions, capped at 40.
        var n = Mathf.Min(Mathf.Max(_d.Claims, _d.ClaimPos.Count), 40);
        var pins = new List<Vector2>();         // in the table's local frame
        if (_d.ClaimPos.Count > 0)
        {
            var minLat = _d.ClaimPos.Min(x => x.lat); var maxLat = _d.ClaimPos.Max(x => x.lat);
            var minLon = _d.ClaimPos.Min(x => x.lon); var maxLon = _d.ClaimPos.Max(x => x.lon);
            // Longitude is scaled by 0.55 before the larger span is taken, and the 0.002 floor
            // stops a single claim or identical points from dividing by zero; one claim lands at
            // the table centre.
            var span = Math.Max(Math.Max(maxLat - minLat, (maxLon - minLon) * 0.55), 0.002);
            var mLat = (minLat + maxLat) / 2; var mLon = (minLon + maxLon) / 2;
            // Positioned claims come first; Take(n) drops any past the cap.
            foreach (var c in _d.ClaimPos.Take(n))
                pins.Add(new Vector2(
                    (float)((c.lon - mLon) * 0.55 / span) * DoorW,   // east = the table's +X
                    (float)((c.lat - mLat) / span) * 1.5f));         // north = +Z
        }
        while (pins.Count < n)                  // unpositioned claims, scattered at random
            pins.Add(new Vector2(-1.35f + (float)rng.NextDouble() * 2.7f, -0.85f + (float)rng.NextDouble() * 1.7f));
        var pin = Look.Solid(Palette.Hex("3A2A1C"), 0.30f);
        var glow = Look.Solid(Palette.Legendary, 0.2f);
        foreach (var p in pins)
        {
            // The clamp keeps pins on the cloth when scaled coordinates overshoot the table.
            var local = new Vector3(Mathf.Clamp(p.x, -1.45f, 1.45f), 0.97f, Mathf.Clamp(p.y, -0.9f, 0.9f));
            P(g, PrimitiveType.Cylinder, local + new Vector3(0f, 0.14f, 0f), new Vector3(0.012f, 0.14f, 0.012f), pin);
            P(g, PrimitiveType.Cube, local + new Vector3(0.055f, 0.24f, 0f), new Vector3(0.10f, 0.065f, 0.006f), glow);
        }
        Label(g, _d.Claims.ToString(), new Vector3(0f, 0.98f, -1.25f), new Vector3(0f, 0f, 0f),
            0.045f, Palette.Hex("F5EBD4"), 64, FontStyle.Bold);
    }

    // World Map: a framed board on the back wall with a lat/lon grid and one pin
    // per trip, zoomed to fit the trips.
    void BuildWorldMap()
    {
        var g = Group(St.Trips, "Trips");
        P(g, PrimitiveType.Cube, new Vector3(0f, 2.75f, 7.88f),   // against the back +Z wall
            new Vector3(6.64f, 3.44f, 0.06f), Look.Solid(Palette.Hex("4A3020"), 0.40f));
        P(g, PrimitiveType.Cube, new Vector3(0f, 2.75f, 7.84f),
            new Vector3(6.4f, 3.2f, 0.04f),
            // Light backdrop so the grid reads at any angle.
            Look.Solid(Palette.Hex("E8DCC0"), 0.1f));
        var grid = Look.Solid(Palette.Hex("B8A47E"), 0.1f);
        // Window: the trips plus a margin; with no trips, the whole world.
        double s0 = -60, s1 = 75, w0 = -170, w1 = 190;
        if (_d.Trips.Count > 0)
        {
            double lo = _d.Trips.Min(t => t.lat), hi = _d.Trips.Max(t => t.lat);
            double lol = _d.Trips.Min(t => t.lon), hil = _d.Trips.Max(t => t.lon);
            double clat = (lo + hi) / 2, clon = (lol + hil) / 2;
            // 30% margin each side, and at least 2 degrees of latitude, so one trip still gets a
            // readable window.
            double halfLat = Math.Max((hi - lo) / 2 * 1.3, 2);                  // margin
            double halfLon = Math.Max((hil - lol) / 2 * 1.3, halfLat * 2);
            // Together with the line above this forces halfLon = 2 * halfLat, matching the 6.4 x
            // 3.2 board, so degrees have the same scale on both axes.
            halfLat = Math.Max(halfLat, halfLon / 2);                           // keep the board's 2:1 ratio
            s0 = clat - halfLat; s1 = clat + halfLat;
            w0 = clon - halfLon; w1 = clon + halfLon;
        }
        // The grid step comes from the west-east span.
        double step = (w1 - w0) > 120 ? 30 : (w1 - w0) > 30 ? 10 : (w1 - w0) > 8 ? 2 : 0.5;
        // Starts at the first multiple of step at or after the window edge, so lines sit on round
        // degrees.
        for (double lon = Math.Ceiling(w0 / step) * step; lon < w1; lon += step)
            P(g, PrimitiveType.Cube,
                new Vector3((float)((lon - w0) / (w1 - w0) - 0.5) * 6.4f, 2.75f, 7.815f),
                new Vector3(0.012f, 3.2f, 0.005f), grid);
        for (double lat = Math.Ceiling(s0 / step) * step; lat < s1; lat += step)
            P(g, PrimitiveType.Cube,
                new Vector3(0f, 2.75f + (float)((lat - s0) / (s1 - s0) - 0.5) * 3.2f, 7.815f),
                new Vector3(6.4f, 0.012f, 0.005f), grid);
        var marker = Look.Solid(Palette.Coral, 0.5f);
        var stem = Look.Solid(Palette.Gray1, 0.6f, 0.6f);
        foreach (var t in _d.Trips)
        {
            // Maps the window onto the board: the west edge goes to x = -3.2, the east edge to
            // +3.2.
            var p = new Vector3((float)((t.lon - w0) / (w1 - w0) - 0.5) * 6.4f, 2.75f + (float)((t.lat - s0) / (s1 - s0) - 0.5) * 3.2f, 7.8f);
            P(g, PrimitiveType.Cylinder, p + new Vector3(0f, 0f, -0.06f),
                new Vector3(0.012f, 0.06f, 0.012f), stem, new Vector3(90f, 0f, 0f));
            P(g, PrimitiveType.Sphere, p + new Vector3(0f, 0f, -0.13f), Vector3.one * 0.09f, marker);
            Label(g, Short(t.name, 16), p + new Vector3(0f, -0.14f, -0.07f),
                new Vector3(0f, 0f, 0f), 0.020f, Palette.Roslagen0, 64);
        }
        Label(g, GeoLang.T("HH_TravelHistory", "Mina resor"), new Vector3(0f, 4.67f, 7.81f),
            Vector3.zero, 0.035f, Palette.Hex("F5EBD4"), 64, FontStyle.Bold);
    }

    // ---------- Hall of Staffs: up to five staffs ----------
    // One staff per level reached, on a bench with the level's name below each.
    void BuildStaffs()
    {
        var g = Group(St.Staffs, "Staffs");
        var wood = Look.Solid(Palette.Hex("4A3020"), 0.30f);
        const float cx = 5.7f, cz = 7.4f;       // a bench by the east (+X) wall
        P(g, PrimitiveType.Cube, new Vector3(cx, 0.10f, cz), new Vector3(3.2f, 0.20f, 0.5f), wood);
        P(g, PrimitiveType.Cube, new Vector3(cx, 1.20f, cz + 0.1f), new Vector3(3.2f, 0.08f, 0.3f), wood);
        // Levels outside 0..4 are clamped, so the bench always holds one to five staffs.
        var level = Mathf.Clamp(_d.Level, 0, 4);
        var shown = level + 1;                  // every level up to the one reached
        for (int i = 0; i < shown; i++)
        {
            var slot = new GameObject("Staff" + i).transform;
            slot.SetParent(g, false);
            // Centres the row: with 3 staffs, offsets are -0.55, 0, +0.55.
            slot.localPosition = new Vector3(cx + (i - (shown - 1) / 2f) * 0.55f, 1.08f, cz);
            AddStaff(slot, i);
            Label(g, Short(Levels.Name(i), 14),
                new Vector3(slot.localPosition.x, 0.1f, cz - 0.27f), Vector3.zero,
                0.009f, Palette.Hex("F5EBD4"), 64);
        }
    }

    // Builds a temporary avatar for the level, moves its "Staff" node into the
    // slot with colliders on, and destroys the rest.
    static void AddStaff(Transform slot, int level)
    {
        var tmp = new GameObject("TmpAvatar").transform;
        var av = Avatar.Build(tmp, level);
        // The search includes inactive children, so a hidden Staff node is still found; if none
        // exists the slot stays empty.
        var staff = av.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Staff");
        if (staff != null)
        {
            // The staff must be moved out before tmp is destroyed, or it would be destroyed with
            // the avatar.
            staff.SetParent(slot, false);
            staff.localPosition = Vector3.zero;
            staff.localRotation = Quaternion.identity;
            foreach (var c in staff.GetComponentsInChildren<Collider>()) c.enabled = true;
        }
        av.enabled = false;                     // stop the avatar's own behaviour
        UnityEngine.Object.Destroy(tmp.gameObject);
    }

    // ---------- Badges: a board on the east (+X) wall ----------
    // A world-space canvas, five badges per row: every category badge at its
    // tier, then every account badge, each with its title below, greyed until earned.
    void BuildBadges()
    {
        var g = Group(St.Badges, "Badges");
        const float wx = 8.88f;
        // The dark board behind the canvas.
        P(g, PrimitiveType.Cube, new Vector3(wx - 0.02f, 2.75f, 3.2f),
            new Vector3(0.04f, 3.4f, 5.8f), Look.Solid(Palette.Hex("2B1A16"), 0.2f));
        var face = new GameObject("BadgeCanvas", typeof(RectTransform), typeof(Canvas));
        face.transform.SetParent(g, false);
        var canvas = face.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;
        var rt = (RectTransform)face.transform;
        rt.sizeDelta = new Vector2(2000, 1320);
        // Flat against the east wall, facing into the room.
        rt.localPosition = new Vector3(wx - 0.06f, 2.75f, 3.2f);
        // A 90-degree yaw turns the canvas face toward -X, into the room.
        rt.localRotation = Quaternion.Euler(0f, 90f, 0f);
        // 2000 x 1320 px at 0.0025 is 5 x 3.3 m, inside the 5.8 x 3.4 board.
        rt.localScale = Vector3.one * 0.0025f;
        var all = new List<(string Glyph, string Banner, string Title, Color Bg, Color Ink, int Tier, bool On)>();
        foreach (var id in AccountExtras.CatIds)
        {
            var c = _d.Cats.FirstOrDefault(k => k.Id == id);
            int tier = c != null ? c.Tier : 0;
            // Tier 0 still gets tier-1 colours; the On flag is what greys it out.
            var st = BadgePatch.Tier(Mathf.Max(1, tier));
            var banner = tier > 0 ? AccountExtras.TierName(tier).ToUpperInvariant()
                : c != null && c.N >= 0 && c.Next > 0 ? c.N + "/" + c.Next : "";
            all.Add((BadgePatch.Glyph(id), banner, AccountExtras.CatName(id), st.Item1, st.Item2, st.Item3, tier > 0));
        }
        foreach (var b in AccountExtras.Badges)
        {
            var st = BadgePatch.ForColor(b.Color);
            all.Add((BadgePatch.Glyph(b.Id), b.Banner(), b.Title(), st.Item1, st.Item2, st.Item3,
                _d.Badges.Any(w => w.Id == b.Id)));
        }
        const float cell = 400f;
        for (int n = 0; n < all.Count; n++)
        {
            var (glyph, ban, title, bg, ink, tier, on) = all[n];
            int r = n / 5, col = n % 5;
            var card = BadgePatch.Create(rt, glyph, ban, bg, ink, tier, on, 300f);
            card.anchorMax = card.anchorMin = new Vector2(0, 1);         // top-left: canvas-local pixels
            card.pivot = new Vector2(0.5f, 1f);
            // 400 px cells, five to a row, fill the 2000 px canvas width exactly.
            card.anchoredPosition = new Vector2(cell * (col + 0.5f), -(r * cell + 20f));
            // The title under the badge.
            var label = Ui.Label(rt, "Title", Short(title, 26), 34,
                on ? Palette.Hex("F5EBD4") : Palette.Hex("9A8E80"), TextAnchor.UpperCenter);
            label.raycastTarget = false;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 20;
            label.resizeTextMaxSize = 34;
            var lr = label.rectTransform;
            lr.anchorMax = lr.anchorMin = new Vector2(0, 1);
            lr.pivot = new Vector2(0.5f, 1f);
            lr.sizeDelta = new Vector2(380f, 70f);
            // The title sits 325 px below the top of the cell, under the 300 px badge.
            lr.anchoredPosition = new Vector2(cell * (col + 0.5f), -(r * cell + 325f));
        }
    }

    static string TierShort(int tier) => Short(AccountExtras.TierName(tier).ToUpperInvariant(), 9);

    // ---------- Chest: a small chest with its small-finds count ----------
    // A dark chest on a plinth by the left wall, the count on its front and a heap
    // of gold pieces on top that grows with it; "…" while the count is still loading.
    void BuildChest()
    {
        var g = Group(St.Chest, "Chest");
        var wood = Look.Solid(Palette.Hex("6B4A2C"), 0.30f);
        var black = Look.Solid(Palette.Hex("3A3532"), 0.50f, 0.6f);
        var gold = Look.Solid(Palette.Hex("E3C35A"), 0.85f, 1f);
        var pos = new Vector3(-3.4f, 0f, 3.6f);
        P(g, PrimitiveType.Cube, pos + new Vector3(0f, 0.30f, 0f), new Vector3(1.2f, 0.6f, 0.75f), wood);    // plinth
        P(g, PrimitiveType.Cube, pos + new Vector3(-0.45f, 0.3f, 0f), new Vector3(0.06f, 0.62f, 0.77f), black);  // chest sides
        P(g, PrimitiveType.Cube, pos + new Vector3(0.45f, 0.3f, 0f), new Vector3(0.06f, 0.62f, 0.77f), black);
        P(g, PrimitiveType.Cube, pos + new Vector3(0f, 0.82f, 0.45f), new Vector3(1.2f, 0.55f, 0.08f), wood,   // lid, tilted
            new Vector3(-12f, 0f, 0f));
        var smalls = Mathf.Max(0, _d.SmallFinds);
        // Grows with the square root: 1 find gives 6 pieces, 100 gives 60; never fewer than 4 when
        // any exist, never more than 140.
        var n = smalls == 0 ? 0 : Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt(smalls) * 6), 4, 140);  // many, gently up to a cap
        // Seeded by the count, so the same total always gives the same heap.
        var rng = new System.Random(smalls + 1);
        for (int i = 0; i < n; i++)                      // gold pieces heaped on top
        {
            // Each 40 pieces add a 0.03 layer so the heap rises as it grows.
            var yy = i / 40;
            var p = pos + new Vector3(-0.5f + (float)rng.NextDouble() * 1.0f, 0.6f + yy * 0.03f + (float)rng.NextDouble() * 0.04f,
                -0.3f + (float)rng.NextDouble() * 0.6f);
            P(g, PrimitiveType.Cylinder, p, new Vector3(0.09f, 0.008f, 0.09f), gold,
                new Vector3((float)rng.NextDouble() * 30 - 15, 0f, (float)rng.NextDouble() * 30 - 15));
        }
        // A negative count while logged in means it is still loading; logged out, it shows 0.
        Label(g, _d.SmallFinds < 0 && _d.LoggedIn ? "…" : smalls.ToString(), pos + new Vector3(0f, 0.3f, -0.39f),
            Vector3.zero, 0.030f, Palette.Hex("F5EBD4"), 64, FontStyle.Bold);
    }
}
