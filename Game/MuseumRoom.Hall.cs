/*
 * Builds the museum hall's contents as part of MuseumRoom: the hall shell with its pool, the areas
 * board and notes board on the front wall, the three boats on the pool, and text helpers for
 * wrecks, goals and flights. Each board or boat set is built under a group from Group and filled
 * with P primitives, Label texts and Lamp lights, mostly from the loaded data in _d. The flight
 * log is read from PlayerPrefs under a key that includes Session.Cid. SetHome is a coroutine that
 * stores and reloads the home town, then redraws the station if the room is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Game;
using UnityEngine;

/// <summary>
/// Museets hall: områdestavlan, notrummet, båtarna du låst upp och flygloggen.
/// </summary>
public partial class MuseumRoom : MonoBehaviour
{
    /// <summary>
    /// Fills the board left of the door at x -4.6. It shows up to five Kommuner rows with progress
    /// bars in one column (x+1) and up to six Areas with medallions in the other (x-1). Every item
    /// faces 180° about Y so it reads from inside the hall.
    /// </summary>
    void BuildAreas()
    {
        var room = Group(St.Areas, "Areas");
        // The hall's door wall is at z -8 (see BuildHall), so z -7.88 sits just in front of it.
        // Each later layer adds 0.02–0.09 so frame, paper, bars and text stack forward instead of
        // sharing one plane.
        float x = -4.6f, z = -7.88f;
        float top = DoorW;
        Lamp(new Vector3(x, 4.6f, z + 2.2f), Palette.Hex("FFE2B8"), 1.8f, 7f);
        var face = new Vector3(0, 180, 0);

        // The dark frame is drawn first and is 0.2 wider and taller than the paper face drawn over
        // it, which leaves a border.
        P(room, PrimitiveType.Cube, new Vector3(x,  DoorW, z + 0.02f), new Vector3(DoorW + 1.8f, DoorH + 0.2f, 0.06f), Look.Solid(Palette.Hex("4A3020"), 0.4f));
        P(room, PrimitiveType.Cube, new Vector3(x,  DoorW, z + 0.05f), new Vector3(DoorW + 1.6f, DoorH, 0.02f), Look.Solid(Palette.Hex("E8DCC0"), 0.1f));
        var ink = Palette.Hex("1E1A16");
        float top2 = top + 1.2f;
        Label(room, GeoLang.T("MyAreas", "Mina områden"), new Vector3(x, top2, z + 0.08f), face, 0.026f, ink, 64, FontStyle.Bold);

        // Titles and rows hang from top2 (DoorW + 1.2); each Kommun row steps down 0.42.
        float tx = x + 1f, ty = top2 - 0.45f;
        var bar = Look.Solid(Palette.Hex("C9BC9F"), 0.1f);
        var barOn = Look.Solid(Palette.Primary, 0.2f);
        foreach (var k in _d.Kommuner.Take(5))
        {
            Label(room, Short(k.name, 16), new Vector3(tx, ty + 0.1f, z + 0.08f), face, 0.011f, ink, 64, FontStyle.Bold);
            P(room, PrimitiveType.Cube, new Vector3(tx, ty - 0.06f, z + 0.07f), new Vector3(1.6f, 0.07f, 0.01f), bar);
            // Percent is clamped to 0–100 and scaled to the 1.6-wide track. For pct 50, w is 0.8
            // and its centre is tx+0.4, so the fill runs tx..tx+0.8, anchored at the track's +x
            // end. pct 150 fills the track; zero or negative gives no fill bar.
            float w = 1.6f * Mathf.Clamp01(k.pct / 100f);
            if (w > 0.01f) P(room, PrimitiveType.Cube, new Vector3(tx + 0.8f - w / 2f, ty - 0.06f, z + 0.075f), new Vector3(w, 0.07f, 0.01f), barOn);
            Label(room, PctText(k.pct), new Vector3(tx - 1f, ty - 0.06f, z + 0.08f), face, 0.010f, ink, 64, FontStyle.Bold);
            ty -= 0.42f;
        }
        float nx = x - 1f; ty = top2 - 0.4f;
        var gold = Look.Solid(Palette.Hex("E3C35A"), 0.85f, 1f);
        foreach (var ar in _d.Areas.Take(6))
        {
            var sp = new Vector3(nx + 0.75f, ty - 0.02f, z + 0.09f);
            // Tiered areas get a gold rim with a tier-coloured disc 0.01 in front of it; untiered
            // ones get a plain smaller disc. The 90° X rotation lays the cylinders flat against
            // the board.
            if (ar.tier > 0)
            {
                var col = AccountExtras.TierColor(ar.tier);
                P(room, PrimitiveType.Cylinder, sp, new Vector3(0.24f, 0.015f, 0.24f), gold, new Vector3(90, 0, 0));
                P(room, PrimitiveType.Cylinder, sp + new Vector3(0, 0, 0.01f), new Vector3(0.19f, 0.01f, 0.19f), Look.Lit(col, col * 0.25f, 0.5f), new Vector3(90, 0, 0));
            }
            else P(room, PrimitiveType.Cylinder, sp, new Vector3(0.2f, 0.01f, 0.2f), Look.Solid(Palette.Hex("B8A47E"), 0.1f), new Vector3(90, 0, 0));
            Label(room, Short(ar.name, 18), new Vector3(nx - 0.15f, ty + 0.06f, z + 0.08f), face, 0.0095f, ink, 64, FontStyle.Bold);
            // The tier name follows the percentage only when tier > 0.
            Label(room, PctText(ar.pct) + (ar.tier > 0 ? "  ·  " + AccountExtras.TierName(ar.tier) : ""), new Vector3(nx - 0.15f, ty - 0.1f, z + 0.08f), face, 0.0075f, Palette.Hex("4A4036"));
            ty -= 0.36f;
        }
        // AreasLoaded separates "still loading" (an ellipsis) from "loaded but empty" (the
        // encouragement text).
        if (_d.Kommuner.Count == 0 && _d.Areas.Count == 0)
            Label(room, _d.AreasLoaded ? GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!") : "…", new Vector3(x, DoorW, z + 0.08f), face, 0.014f, ink);
        Label(room, GeoLang.T("MyAreasSource", "Områden: SCB. Gator: © OpenStreetMap-bidragsgivare"), new Vector3(x, DoorW - 1.25f, z + 0.08f), face, 0.0065f, Palette.Hex("4A4036"));
    }

    // Notrummet: tre av de lappar du hittat, tre av dina egna, och notjakterna.
    void BuildNotes()
    {
        // Mirrors BuildAreas on the right of the door at x 4.6, with a wood-coloured board and two
        // paper strips for the header and the quest list.
        var room = Group(St.Notes, "Notes");
        float x = 4.6f, z = -7.88f;
        float top = DoorW;
        var face = new Vector3(0, 180, 0);
        Lamp(new Vector3(x, 4.6f, z + 2.2f), Palette.Hex("FFE2B8"), 1.8f, 7f);

        P(room, PrimitiveType.Cube, new Vector3(x,  DoorW, z + 0.02f), new Vector3(DoorW + 1.8f, DoorH + 0.2f, 0.06f), Look.Solid(Palette.Hex("4A3020"), 0.4f));
        P(room, PrimitiveType.Cube, new Vector3(x,  DoorW, z + 0.05f), new Vector3(DoorW + 1.6f, DoorH, 0.02f), Look.Solid(Palette.Hex("B98A5A"), 0.05f));

        var ink = Palette.Hex("1E1A16");
        var paper = Look.Lit(Palette.Hex("F5EBD4"), Palette.Hex("F5EBD4") * 0.45f, 0.1f);
        var pin = Look.Solid(Palette.Coral, 0.6f);
        float top2 = top + 1.2f;

        P(room, PrimitiveType.Cube, new Vector3(x, top2 - 0.12f, z + 0.062f), new Vector3(3.7f, 0.56f, 0.005f), paper);
        P(room, PrimitiveType.Cube, new Vector3(x,  DoorW - 1.13f, z + 0.062f), new Vector3(3.7f, 0.46f, 0.005f), paper);
        Label(room, GeoLang.T("HH_NotesMine", "Mina lappar"), new Vector3(x, top2 - 0.02f, z + 0.08f), face, 0.024f, ink, 64, FontStyle.Bold);

        // Until notes are loaded, only the frame, strips, header and an ellipsis are drawn. The
        // early return skips the notes and quests.
        if (!_d.NotesLoaded)
        {
            Label(room, "…", new Vector3(x, DoorW, z + 0.08f), face, 0.02f, ink, 64, FontStyle.Bold);
            return;
        }
        // The lantern text is appended only when Lanterns is zero or more.
        Label(room, NoteCounts(_d) + (_d.Lanterns >= 0 ? "   ·   " + LanternText(_d) : ""),
            new Vector3(x, top2 - 0.29f, z + 0.08f), face, 0.0105f, ink, 64, FontStyle.Bold);

        // Lapparna lutar lite olika, men likadant så länge antalet lappar är detsamma.
        var rnd = new System.Random(_d.NotesFound * 31 + _d.NotesMine);
        // The local function captures rnd, so each call takes the next tilt from the seeded
        // sequence. The same counts and the same call order therefore give the same layout. For
        // example, 2 found and 1 own note seed 63.
        void Note(float nx, float ny, string head, string txt, string foot, Color col)
        {
            var row = new GameObject("Note").transform;
            row.SetParent(room, false);
            row.localPosition = new Vector3(nx, ny, z + 0.07f);
            // NextDouble is in [0,1), so the Z tilt lies in [-4°, 4°).
            row.localRotation = Quaternion.Euler(0, 180, (float)(rnd.NextDouble() * 8 - 4));
            P(row, PrimitiveType.Cube, Vector3.zero, new Vector3(0.82f, 0.5f, 0.005f), Look.Solid(col, 0.05f));
            P(row, PrimitiveType.Sphere, new Vector3(0, 0.21f, -0.012f), Vector3.one * 0.04f, pin);
            if (head.Length > 0) Label(row, Short(head, 22), new Vector3(0, 0.15f, -0.008f), Vector3.zero, 0.0075f, ink, 64, FontStyle.Bold);
            // Newlines are flattened before wrapping. With no head, the body moves up from -0.01
            // to 0.04 to use the free space.
            Label(row, Wrap(txt.Replace("\n", " "), 28, 3), new Vector3(0, head.Length > 0 ? -0.01f : 0.04f, -0.008f), Vector3.zero, 0.0062f, ink);
            if (foot.Length > 0) Label(row, Short(foot, 34), new Vector3(0, -0.19f, -0.008f), Vector3.zero, 0.0052f, Palette.Hex("6B5E50"));
        }

        // Found notes go in the x+1 column and own notes in x-1. Each column takes at most three
        // and starts at the same height, 0.58 apart.
        float ty = top2 - 0.62f;
        foreach (var n in _d.FoundNotes.Take(3))
        {
            // Found notes pass 0 as the shared count to NoteInk, because only own notes carry
            // sharedWith.
            Note(x + 1f, ty, n.head, n.text, NoteInk(0, n.likes, n.dislikes), Palette.Hex("F2E3A0"));
            ty -= 0.58f;
        }
        ty = top2 - 0.62f;
        foreach (var n in _d.MyNotes.Take(3))
        {
            Note(x - 1f, ty, "", n.text, NoteInk(n.sharedWith, n.likes, n.dislikes), Palette.Hex("FBF8F1"));
            ty -= 0.58f;
        }
        if (_d.FoundNotes.Count == 0 && _d.MyNotes.Count == 0)
            Label(room, GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!"), new Vector3(x, DoorW, z + 0.08f), face, 0.014f, ink);

        // Notjakterna med förloppsstaplar.
        float qy = DoorW - 0.98f;
        var bar = Look.Solid(Palette.Hex("8A6A45"), 0.1f);
        // Every quest gets a row, with no cap; rows step down 0.18 from just below the lower paper
        // strip.
        foreach (var q in _d.NoteQuests)
        {
            Label(room, Short(NoteQuestName(q.kind), 40), new Vector3(x + 0.55f, qy, z + 0.08f), face, 0.0085f, ink, 64, FontStyle.Bold);
            P(room, PrimitiveType.Cube, new Vector3(x - 1.1f, qy, z + 0.07f), new Vector3(1f, 0.06f, 0.01f), bar);
            // The max > 0 test avoids dividing by zero. For now 3, max 4, w is 0.75 and its centre
            // is x-0.975, so the fill spans x-1.35..x-0.6, right-aligned in the track that spans
            // x-1.6..x-0.6. Completed quests (done == 1) use the success colour.
            float w = 1f * Mathf.Clamp01(q.max > 0 ? (float)q.now / q.max : 0);
            if (w > 0.01f) P(room, PrimitiveType.Cube, new Vector3(x - 0.6f - w / 2f, qy, z + 0.075f), new Vector3(w, 0.06f, 0.01f), Look.Solid(q.done == 1 ? Palette.Success : Palette.Primary, 0.2f));
            Label(room, q.now + "/" + q.max, new Vector3(x - 1.8f, qy, z + 0.08f), face, 0.0085f, ink, 64, FontStyle.Bold);
            qy -= 0.18f;
        }
    }

    /// <summary>
    /// A negative _d.SmallFinds means no value, and the count falls back to SmallFinds.Total.
    /// </summary>
    int SmallFindTotal => _d.SmallFinds < 0 ? SmallFinds.Total : _d.SmallFinds;

    // Båtarna i ordning: roddbåt, segel- eller motorbåt beroende på epok, ubåt.
    static List<(string name, int need, int kind)> Crafts()
    {
        // Before 1900 the middle boat is a sailboat (kind 1), otherwise a motorboat (kind 2). Both
        // use the Craft.SailAt threshold. The kind values match the cases in BuildCraftModel.
        bool early = AmbientLife.Era < 1900;
        var list = new List<(string name, int need, int kind)>();
        list.Add((S.Rowboat, Craft.RowboatAt, 0));
        list.Add((early ? S.Sailboat : S.Motorboat, Craft.SailAt, early ? 1 : 2));
        list.Add((S.Submarine, Craft.SubAt, 3));
        return list;
    }

    /// <summary>
    /// A non-blank name wins, trimmed. Otherwise the description gives the label: for "Old hull;
    /// deep" the cut is at 8, giving "Old hull". A separator at index 0 or beyond 60 is ignored. A
    /// text of 60 characters or fewer is returned whole, and a longer one is cut at 60 with an
    /// ellipsis. A blank description gives the generic wreck word.
    /// </summary>
    static string WreckName(string n, string desc = null)
    {
        if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
        var text = (desc ?? "").Trim();
        if (text.Length == 0) return GeoLang.T("HH_FindWreck", "Vrak");
        int cut = text.IndexOfAny(new[] { '.', ';' });
        if (cut > 0 && cut <= 60) return text.Substring(0, cut).Trim();
        if (text.Length <= 60) return text;
        return text.Substring(0, 60).TrimEnd() + "…";
    }

    /// <summary>
    /// Rader om brunnspasset, dubbla poäng och veckomålen; tom sträng om inget finns.
    /// </summary>
    string UnderLines()
    {
        // Each present item adds a line. The result starts with two newlines so a caller can
        // append it straight after other text, and it is "" when nothing applies.
        var outLog = new List<string>();
        if (_d.Pass >= 0) outLog.Add(string.Format(GeoLang.T("HH_MuseumPass", "Brunnspasset: {0} brunnar, {1} stadslager, {2} bäckar, {3} vrak"), _d.PassWell, _d.PassMidden, _d.PassStream, _d.PassWreck));
        if (_d.DoubleMin > 0) outLog.Add(string.Format(GeoLang.T("HH_MuseumDouble", "Dubbla poäng i {0} min till"), _d.DoubleMin));
        // Goal lines appear only when the Hunts feature is open. Counts are capped at the target,
        // so 7 above ground against target 5 shows 5/5.
        if (_d.GoalAbove >= 0 && !string.IsNullOrEmpty(_d.GoalArea) && HhFeatures.Open(FeatureGate.Feature.Hunts)) outLog.Add(
            _d.GoalReached ? string.Format(GeoLang.T("HH_MuseumGoalReached", "Veckomålet i {0} är nått!"), _d.GoalArea)
            : string.Format(GeoLang.T("HH_MuseumGoal", "Veckomålet i {0}: ovan jord {1}/{3}, under jord {2}/{3}"),
                _d.GoalArea, Mathf.Min(_d.GoalAbove, _d.GoalTarget), Mathf.Min(_d.GoalBelow, _d.GoalTarget), _d.GoalTarget));
        // Same pattern as the weekly goal above, applied to the home area's fields.
        if (_d.HomeAbove >= 0 && !string.IsNullOrEmpty(_d.HomeGoalArea) && HhFeatures.Open(FeatureGate.Feature.Hunts)) outLog.Add(
            _d.HomeReached ? string.Format(GeoLang.T("HH_MuseumGoalReached", "Veckomålet i {0} är nått!"), _d.HomeGoalArea)
            : string.Format(GeoLang.T("HH_MuseumGoal", "Veckomålet i {0}: ovan jord {1}/{3}, under jord {2}/{3}"),
                _d.HomeGoalArea, Mathf.Min(_d.HomeAbove, _d.HomeTarget), Mathf.Min(_d.HomeBelow, _d.HomeTarget), _d.HomeTarget));
        return outLog.Count == 0 ? "" : "\n\n" + string.Join("\n", outLog);
    }

    /// <summary>
    /// The _more button is disabled while the home is stored and then reloaded, in that order, so
    /// Load sees the new town. The button is re-enabled afterwards, and the station is redrawn only
    /// if the room is still open.
    /// </summary>
    IEnumerator SetHome(string town)
    {
        _more.interactable = false;
        yield return HhHome.Set(town);
        yield return HhHome.Load();
        _more.interactable = true;
        if (_open) ShowStation();
    }

    // ---- Hallen --------------------------------------------------------------

    void BuildHall(Material floor, Material wall, Material trim)
    {
        // The hall runs from the door at z -8 back to z -18, so its centre is -13 and its depth
        // 10. The floor's top is at y 0 and the ceiling's underside at HallH. The side walls sit
        // at ±HallW/2.
        float door = -8f, back = -18f;
        float z = (door + back) / 2f, depth = door - back;
        P(_room, PrimitiveType.Cube, new Vector3(0, -0.05f, z), new Vector3(HallW, 0.1f, depth), floor);
        P(_room, PrimitiveType.Cube, new Vector3(0, HallH + 0.05f, z), new Vector3(HallW, 0.1f, depth), Look.Solid(Palette.Hex("3A2A20"), 0.1f));
        P(_room, PrimitiveType.Cube, new Vector3(-HallW / 2f, HallH / 2f, z), new Vector3(0.2f, HallH, depth), wall);
        P(_room, PrimitiveType.Cube, new Vector3( HallW / 2f, HallH / 2f, z), new Vector3(0.2f, HallH, depth), wall);
        // Bakväggen.
        P(_room, PrimitiveType.Cube, new Vector3(0, HallH / 2f, back), new Vector3(HallW, HallH, 0.2f),
            Look.Solid(Palette.Hex("2E4A5A"), 0.15f));
        var marble = Look.Solid(Palette.Hex("8A8478"), 0.2f);
        // The marble plinth's top is at y 0.24. The pool, centred at 0.22 and 0.06 thick, spans
        // 0.19–0.25, just above the plinth. BuildCrafts places the boats at y 0.28 over the same z
        // -13.4.
        P(_room, PrimitiveType.Cube, new Vector3(0, 0.12f, -13.4f), new Vector3(9.4f, 0.24f, 5f), marble);
        // Bassäng ovanpå marmorsockeln.
        P(_room, PrimitiveType.Cube, new Vector3(0, 0.22f, -13.4f), new Vector3(9f, 0.06f, 4.6f),
            Look.Lit(Palette.Hex("2E6E8C"), Palette.Hex("1E4A5E") * 0.4f, 0.9f));
        // A warm main light sits near the door and a dimmer, cooler one near the back wall.
        Lamp(new Vector3(0, HallH - 0.4f, -11f), Palette.Hex("FFE2B8"), 2.2f, 14f);
        Lamp(new Vector3(0, HallH - 0.6f, -16.2f), Palette.Hex("D8E4FF"), 1.4f, 8f);
    }

    // ---- Båtarna -------------------------------------------------------------

    void BuildCrafts()
    {
        var room = Group(St.Crafts, "Crafts");
        // Every boat is unlocked or not by comparing this one find total against its need.
        int done = SmallFindTotal;
        var list = Crafts();
        // Båtar som inte är uppnådda visas i glas.
        var door = Look.Transparent(new Color(0.88f, 0.90f, 0.95f, 0.5f));
        for (int i = 0; i < list.Count; i++)
        {
            var far = list[i];
            bool reached = done >= far.need;
            Transform holder = new GameObject("Craft").transform;
            holder.SetParent(room, false);
            float zz = -13.4f;
            // For i = 0, 1, 2 the boats stand at x 1.6, 0 and -1.6, yawed 25°, 0° and -25° so they
            // fan out. They are shown at half size.
            holder.localPosition = new Vector3(1.6f - i * 1.6f, 0.28f, zz);
            holder.localRotation = Quaternion.Euler(0, 25 - i * 25, 0);
            holder.localScale = Vector3.one * 0.5f;
            // When the boat is not reached, the translucent material replaces every part's
            // material.
            BuildCraftModel(holder, far.kind, reached ? null : door);

            // Skylten framför, med namnet och hur många fynd som krävs.
            var ramz = new Vector3(1.6f - i * 1.6f, 0.24f, -11f);
            // The plaque tilts back 20°, and its emission is stronger (0.35 vs 0.15) once the boat
            // is reached.
            P(room, PrimitiveType.Cube, ramz + new Vector3(0, 0.18f, 0), new Vector3(1.4f, 0.34f, 0.04f),
                Look.Lit(Palette.Hex("F5EBD4"), Palette.Hex("F5EBD4") * (reached ? 0.35f : 0.15f), 0.1f), new Vector3(-20, 0, 0));
            Label(room, far.name, ramz + new Vector3(0, 0.24f, 0.03f), new Vector3(-20, 180, 0), 0.0095f, Palette.Hex("1E1A16"), 64, FontStyle.Bold);
            // The find count against the need is shown only for boats not yet reached.
            if (!reached) Label(room, done + " / " + far.need, ramz + new Vector3(0, 0.11f, 0.06f), new Vector3(-20, 180, 0), 0.0085f, Palette.Hex("4A4036"), 64, FontStyle.Bold);
        }
    }

    static void BuildCraftModel(Transform t, int kind, Material ghost)
    {
        // A non-null ghost overrides every colour, smoothness and metal value passed in.
        Material Mat(string hex, float smooth, float metal) => ghost ?? Look.Solid(Palette.Hex(hex), smooth, metal);

        switch (kind)
        {
            case 0:
                // Roddbåt med åror.
                Avatar.RBox(t, new Vector3(0, 0.15f, 0), new Vector3(2.2f, 0.35f, 0.85f), 0.12f, Mat("7A5230", 0.3f, 0f));
                Avatar.RBox(t, new Vector3(0, 0.3f, 0), new Vector3(1.9f, 0.08f, 0.65f), 0.03f, Mat("A07848", 0.3f, 0f));
                Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.1f, 0.4f, 0.55f), new Vector3(0.04f, 0.8f, 0.04f), Mat("C9A06A", 0.3f, 0f), new Vector3(70, 0, 90));
                Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.1f, 0.4f, -0.55f), new Vector3(0.04f, 0.8f, 0.04f), Mat("C9A06A", 0.3f, 0f), new Vector3(-70, 0, 90));
                break;
            case 1:
            case 2:
                Avatar.RBox(t, new Vector3(0, 0.2f, 0), new Vector3(3f, 0.5f, 1.1f), 0.18f, Mat(kind == 1 ? "F2EEE4" : "6B4A2C", 0.3f, 0f));
                Avatar.RBox(t, new Vector3(0, 0.47f, 0), new Vector3(2.7f, 0.06f, 0.9f), 0.03f, Mat("A07848", 0.3f, 0f));
                if (kind == 1)
                {
                    // Mast och segel.
                    Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.2f, 1.6f, 0), new Vector3(0.07f, 1.2f, 0.07f), Mat("6B4A2C", 0.3f, 0f));
                    Avatar.Prim(PrimitiveType.Cube, t, new Vector3(-0.3f, 1.6f, 0), new Vector3(0.95f, 1.9f, 0.02f), Mat("F5EFE0", 0.1f, 0f), new Vector3(0, 0, -8));
                }
                else
                {
                    // Styrhytt och skorsten.
                    Avatar.RBox(t, new Vector3(0.3f, 0.8f, 0), new Vector3(1f, 0.6f, 0.8f), 0.08f, Mat("E8DCC0", 0.3f, 0f));
                    Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.5f, 1.3f, 0), new Vector3(0.14f, 0.25f, 0.14f), Mat("2B2620", 0.4f, 0.4f));
                }
                break;
            // Kind 3, and any other value, builds the submarine.
            default:
                // Ubåt med torn, periskop och ventiler.
                Avatar.Prim(PrimitiveType.Capsule, t, new Vector3(0, 0.25f, 0), new Vector3(0.75f, 1.6f, 0.75f), Mat("B5893A", 0.6f, 0.8f), new Vector3(0, 0, 90));
                Avatar.RBox(t, new Vector3(0.2f, 0.75f, 0), new Vector3(0.7f, 0.5f, 0.45f), 0.1f, Mat("9C7430", 0.6f, 0.8f));
                Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.35f, 1.2f, 0), new Vector3(0.05f, 0.25f, 0.05f), Mat("3A3532", 0.5f, 0.6f));
                // Three portholes, 0.8 apart along the hull at x -0.8, 0 and 0.8.
                for (int i = 0; i < 3; i++)
                    Avatar.Prim(PrimitiveType.Sphere, t, new Vector3(-0.8f + i * 0.8f, 0.35f, 0.37f), Vector3.one * 0.14f, Mat("CFE8F0", 0.9f, 0f));
                break;
        }
    }

    /// <summary>
    /// Lists the balloon and then the plane, each with its unlock threshold and whether it is
    /// already owned.
    /// </summary>
    static List<(string name, int need, bool has)> FlightCrafts()
    {
        var list = new List<(string name, int need, bool has)>();
        list.Add((S.Balloon, Flight.BalloonAt, Flight.HasBalloon));
        list.Add((S.Plane, Flight.PlaneAt, Flight.HasPlane));
        return list;
    }

    /// <summary>
    /// Flygloggen, senaste flygningen först.
    /// </summary>
    static List<FlightEntry> FlightLog()
    {
        try
        {
            // Missing or unparsable data gives an empty list, through ?? on a null result or
            // through the catch. The reversal puts the last stored entry first.
            var list = JsonUtility.FromJson<FlightList>(PlayerPrefs.GetString("hh_flightlog_" + Session.Cid, ""))?.e
                       ?? new List<FlightEntry>();
            list.Reverse();
            return list;
        }
        catch { return new List<FlightEntry>(); }
    }

    static string FlightLine(FlightEntry f)
    {
        var bits = new List<string>();
        if (!string.IsNullOrEmpty(f.call)) bits.Add(f.call);
        if (!string.IsNullOrEmpty(f.model)) bits.Add(f.model);
        if (f.altFt > 0) bits.Add(f.altFt.ToString("N0") + " ft");
        if (!string.IsNullOrEmpty(f.route)) bits.Add(f.route);
        // Empty or zero fields are skipped. Altitude uses N0 group separators for the current
        // culture. The Unix seconds become a local day/month, so an entry has at most five parts
        // joined by " · ".
        if (f.t > 0) bits.Add(DateTimeOffset.FromUnixTimeSeconds(f.t).LocalDateTime.ToString("d/M"));
        return string.Join("  ·  ", bits);
    }
}
