/*
 * Builds three of the museum's walls (the flight log with its two hanging craft, the wreck board
 * and the top-list board) from one shared `Data` record, and holds the fields and nested types the
 * rest of `MuseumRoom` shares. Each builder gets a parent from `Group` for its station, reads
 * `_d`, and places primitives and text labels in local coordinates on that wall. `Data` pairs
 * several remote values with `...Loaded` flags, so a wall can show a placeholder before those
 * values arrive. `MuseumTest` is a coroutine component that waits for the game to start, opens the
 * museum, visits every station in `Order` with `Go`, then opens the first sign that has exhibits
 * and steps once, logging what each view shows.
 */
using System.Collections.Generic;
using System.Linq;
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using UnityEngine;

/// <summary>
/// The Digital Museum: a walk-in record of everything you have collected, with no traveling.
/// Far away in space, a building set apart far below the world.
/// </summary>
public partial class MuseumRoom : MonoBehaviour
{
    /// <summary>
    /// Plain record of what the museum displays. The builders below only read it, and the `bool
    /// ...Loaded` fields tell a value that has been fetched apart from its default.
    /// </summary>
    private sealed class Data
    {
        public bool LoggedIn;
        public int Score;
        public int Discovered;
        public int Claims;
        public int Level;
        public bool RankLoaded;
        public int WalkMeters;
        public bool WalkLoaded;
        public int WalkTotalMeters;
        public bool AreasLoaded;
        public int NotesFound, NotesSolved, NotesMine, NotesThanks;
        public bool NotesLoaded;
        public bool WrecksLoaded;
        public int PassWell, PassMidden, PassStream, PassWreck, DoubleMin;
        public string GoalArea;
        public int GoalBelow;
        public int GoalTarget;
        public bool GoalReached;
        public string HomeGoalArea;
        public int HomeBelow, HomeTarget;
        public bool HomeReached;
        /// <summary>
        /// One row per place type: a label, its `PlaceKind`, and the counts `N` and `Done`.
        /// </summary>
        public List<(string Label, PlaceKind Kind, int N, int Done)> Types
            = new List<(string, PlaceKind, int, int)>();
        /// <summary>
        /// Indexed by sign: `MuseumTest` passes the index of the first non-empty inner list
        /// straight to `OpenSign`.
        /// </summary>
        public List<List<HhPlace>> Exhibits = new List<List<HhPlace>>();
        public List<string> Trophies = new List<string>();
        public List<(double lat, double lon)> ClaimPos = new List<(double, double)>();
        public List<AccountExtras.Badge> Badges = new List<AccountExtras.Badge>();
        public List<AccountExtras.CatBadge> Cats = new List<AccountExtras.CatBadge>();
        /// <summary>
        /// These counters start at -1 rather than 0, so an unset value differs from a real zero.
        /// `BuildToplist` hands `Rank` and `WalkRank` to `RankText` together with their `Loaded`
        /// flags.
        /// </summary>
        public int SmallFinds = -1;
        public int SmallFindPts = 2;
        public int Rank = -1;
        public int TopN = 10;
        public int WalkRank = -1;
        public List<(string name, float pct)> Kommuner = new List<(string, float)>();
        public List<(string name, string kommun, float pct, int tier)> Areas
            = new List<(string, string, float, int)>();
        public int Lanterns = -1;
        public List<(string head, string text, int solved, int likes, int dislikes, string kind)> FoundNotes
            = new List<(string, string, int, int, int, string)>();
        public List<(string text, int sharedWith, int readers, int likes, int dislikes, string kind)> MyNotes
            = new List<(string, int, int, int, int, string)>();
        public List<(string kind, int now, int max, int done)> NoteQuests = new List<(string, int, int, int)>();
        public List<(string LostBy, string What, int Stash)> Wrecks = new List<(string, string, int)>();
        public List<TripHistory.Trip> Trips = new List<TripHistory.Trip>();
        public int Pass = -1;
        public int GoalAbove = -1;
        public int HomeAbove = -1;
    }

    /// <summary>
    /// Marked serializable so Unity's serializer can write and read these fields by their short
    /// names.
    /// </summary>
    [System.Serializable]
    private class FlightEntry
    {
        public long t;
        public string call;
        public string model;
        public string route;
        public int altFt;
        public double lat;
        public double lon;
    }

    [System.Serializable]
    private class FlightList
    {
        /// <summary>
        /// Wraps the entries in a field of an object instead of exposing a bare list.
        /// </summary>
        public List<FlightEntry> e = new List<FlightEntry>();
    }

    private static readonly Vector3 Origin = new Vector3(0f, -2600f, 0f);
    /// <summary>
    /// Station sequence with 15 entries. `MuseumTest` calls `Go(i)` for each index and logs
    /// `Order[i]` beside it, so this order is the walk order it checks.
    /// </summary>
    private static readonly St[] Order = {
        St.Overview, St.Cases, St.Collections, St.Trophies, St.Claims, St.Trips, St.Staffs,
        St.Badges, St.Chest, St.Toplist, St.Areas, St.Notes, St.Crafts, St.Flight, St.Wrecks };
    private float _far = 1500f;

    private readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
    private Data _d = new Data();
    private readonly Dictionary<HhPlace, string> _towns = new Dictionary<HhPlace, string>();
    private string _homeTown = "";
    private int _signCase = -1;
    private float _textW = 680f;
    private float _panelH = 600f;

    private readonly Dictionary<string, HhPlace> _full = new Dictionary<string, HhPlace>();
    private readonly Dictionary<int, Renderer> _caseFrames = new Dictionary<int, Renderer>();
    private float _lastRequest = -10f;

    private class MuseumTest : MonoBehaviour
    {
        /// <summary>
        /// Polls once a second for up to 60 seconds until the bootstrap and its HUD exist and, when
        /// logged in, `Progress` has loaded. After that it goes on regardless.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            float t0 = Time.realtimeSinceStartup;
            while ((GameBootstrap.Instance == null || GameBootstrap.Instance.Hud == null
                    || (Session.LoggedIn && !Progress.Loaded)) && Time.realtimeSinceStartup - t0 < 60f)
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(4f);
            // Closes any open object scene, at most five times and 1.5 seconds apart, before
            // opening the museum.
            for (int i = 0; i < 5 && ObjectScene.IsOpen; ++i)
            {
                ObjectScene.Instance.Close();
                yield return new WaitForSeconds(1.5f);
            }
            Debug.Log("museum test: öppnar (inloggad " + Session.LoggedIn + ", cid " + Session.Cid + ")");
            Open();
            yield return new WaitForSeconds(12f);
            for (int i = 0; i < Order.Length; ++i)
            {
                // Stops quietly if the museum instance has gone, for example when it was closed
                // during the run.
                if (Instance == null) yield break;
                Instance.Go(i);
                Debug.Log("museum test: station " + i + " " + Order[i] + " | "
                    + Instance._title.text + " | " + Instance._body.text.Replace("\n", " / "));
                yield return new WaitForSeconds(8f);
            }
            // opens the first sign that has exhibits, then steps to the next one
            int first = Instance._d.Exhibits.FindIndex(x => x.Count > 0);
            Debug.Log("museum test: skyltar " + string.Join(",",
                Instance._d.Exhibits.Select(x => x.Count).ToArray()));
            if (first >= 0)
            {
                Instance.OpenSign(first);
                yield return new WaitForSeconds(8f);
                // The preview uses `Mathf.Min` so a body shorter than 200 characters doesn't make
                // `Substring` throw.
                Debug.Log("museum test: skylt " + Instance._title.text + " | bild "
                    + Instance._photoFrame.gameObject.activeSelf + " | "
                    + Instance._body.text.Replace("\n", " / ").Substring(0,
                        Mathf.Min(200, Instance._body.text.Length)));
                // Steps to the next sign to check that paging through signs works.
                Instance.Step(1);
                yield return new WaitForSeconds(8f);
                Debug.Log("museum test: skylt 2 " + Instance._title.text + " | bild "
                    + Instance._photoFrame.gameObject.activeSelf);
            }
            Debug.Log("museum test: klar");
        }
    }

    // ---- the Flight Log ---------

    private void BuildFlight()
    {
        Transform wall = Group(St.Flight, "Flight");
        // Craft models hang in the "Crafts" group when the room has one, and otherwise on the
        // flight wall itself.
        Transform crafts = _room.Find("Crafts") ?? wall;
        int total = SmallFindTotal;
        // Read by use: `Item1` is a craft's label, `Item2` the count it needs and `Item3` whether
        // it is unlocked. Index 0 is the balloon and index 1 the plane, so the list must hold at
        // least two entries.
        var flights = FlightCrafts();
        Material ghost = Look.Transparent(new Color(0.88f, 0.9f, 0.95f, 0.5f));
        Material cord = Look.Solid(Palette.Hex("6B5E50"), 0.2f, 0f);

        Transform balloon = new GameObject("Balloon").transform;
        balloon.SetParent(crafts, false);
        balloon.localPosition = new Vector3(4f, 2.1f, -10.2f);
        balloon.localScale = Vector3.one * 0.9f;
        // A locked craft passes the half-transparent `ghost` material and is drawn as a pale
        // outline. An unlocked one passes null and gets its full colours.
        BuildBalloonModel(balloon, flights[0].Item3 ? null : ghost);

        Transform plane = new GameObject("Plane").transform;
        plane.SetParent(crafts, false);
        plane.localPosition = new Vector3(3.4f, 3.3f, -12.8f);
        plane.localRotation = Quaternion.Euler(0f, 160f, -6f);
        BuildPlaneModel(plane, flights[1].Item3 ? null : ghost);
        // Two thin cords hang the plane from above.
        P(crafts, PrimitiveType.Cylinder, new Vector3(3f, 3.95f, -12.8f), new Vector3(0.01f, 0.5f, 0.01f), cord);
        P(crafts, PrimitiveType.Cylinder, new Vector3(3.8f, 3.95f, -12.8f), new Vector3(0.01f, 0.5f, 0.01f), cord);

        float x = -5.88f;
        float z = -12.6f;
        float y = 2.3f;
        var rot = new Vector3(0f, -90f, 0f);
        Color ink = Palette.Hex("1E1A16");
        P(wall, PrimitiveType.Cube, new Vector3(x, y, z), new Vector3(0.06f, 2.6f, 4.2f),
            Look.Solid(Palette.Hex("4A3020"), 0.4f, 0f));
        // A light face sits 0.04 in front of the dark backing board, and labels go 0.06 in front,
        // so the layers don't overlap.
        P(wall, PrimitiveType.Cube, new Vector3(x + 0.04f, y, z), new Vector3(0.02f, 2.4f, 4f),
            Look.Lit(Palette.Hex("EDE4CF"), Palette.Hex("EDE4CF") * 0.3f, 0.1f));
        Label(wall, S.FlightLog, new Vector3(x + 0.06f, y + 1f, z), rot, 0.022f, ink, 64, FontStyle.Bold);
        // A locked craft shows its progress and an unlocked one shows only its name, and entries
        // are joined with five spaces. Example: `total` 37 with a locked balloon needing 50 gives
        // "Balloon  37 / 50".
        string progress = string.Join("     ", flights.Select(c =>
            c.Item1 + (c.Item3 ? "" : "  " + total + " / " + c.Item2)));
        Label(wall, progress, new Vector3(x + 0.06f, y + 0.7f, z), rot, 0.012f, Palette.Hex("4A4036"), 64, FontStyle.Bold);

        List<FlightEntry> log = FlightLog();
        // With an empty log the message fills the board's centre, and the loop below draws
        // nothing.
        if (log.Count == 0)
            Label(wall, GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!"),
                new Vector3(x + 0.06f, y, z), rot, 0.012f, ink, 64, FontStyle.Normal);
        float line = y + 0.38f;
        // At most seven entries, each cut to 46 characters. Lines start at y+0.38 (2.68) and drop
        // 0.27 each, so the seventh sits at 1.06, just inside the board's lower edge at 1.0.
        foreach (FlightEntry e in log.Take(7))
        {
            Label(wall, Short(FlightLine(e), 46), new Vector3(x + 0.06f, line, z), rot, 0.0125f, ink, 64, FontStyle.Bold);
            line -= 0.27f;
        }
        Lamp(new Vector3(-4.4f, 4f, z), Palette.Hex("FFE2B8"), 1.6f, 6f);
    }

    private static void BuildBalloonModel(Transform t, Material ghost)
    {
        // Any non-null `ghost` overrides every colour, so the whole model shares one translucent
        // material.
        Material M(string hex, float sm = 0.3f) => ghost ?? Look.Solid(Palette.Hex(hex), sm, 0f);

        Avatar.Prim(PrimitiveType.Sphere, t, new Vector3(0f, 1.2f, 0f), new Vector3(1.5f, 1.7f, 1.5f), M("C2643C"));
        Avatar.Prim(PrimitiveType.Sphere, t, new Vector3(0f, 1.2f, 0f), new Vector3(1.52f, 0.3f, 1.52f), M("E3C35A"));
        Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0f, 0.35f, 0f), new Vector3(0.5f, 0.12f, 0.5f), M("C2643C"));
        Avatar.RBox(t, new Vector3(0f, -0.25f, 0f), new Vector3(0.55f, 0.4f, 0.55f), 0.06f, M("8A6A45"));
        // Four ropes tie the basket to the envelope. `c % 2` picks the sign of x and `c < 2` the
        // sign of z, which gives the corners (−,−), (+,−), (−,+) and (+,+) at ±0.24.
        for (int c = 0; c < 4; c++)
            Avatar.Prim(PrimitiveType.Cylinder, t,
                new Vector3((c % 2 == 0 ? -1 : 1) * 0.24f, 0.12f, (c < 2 ? -1 : 1) * 0.24f),
                new Vector3(0.012f, 0.25f, 0.012f), M("4A3020"));
    }

    private static void BuildPlaneModel(Transform t, Material ghost)
    {
        Material M(string hex, float sm = 0.3f, float met = 0f) => ghost ?? Look.Solid(Palette.Hex(hex), sm, met);

        // A capsule rotated 90° about z lies along x as the fuselage. Two wings stacked above and
        // below it, joined by the struts at z ±0.8, follow, then the tail at −x and a tilted
        // propeller at +x.
        Avatar.Prim(PrimitiveType.Capsule, t, Vector3.zero, new Vector3(0.32f, 0.9f, 0.32f), M("2F5D50"), new Vector3(0f, 0f, 90f));
        Avatar.Prim(PrimitiveType.Cube, t, new Vector3(0.25f, 0.2f, 0f), new Vector3(0.45f, 0.03f, 2.2f), M("E8DCC0"));
        Avatar.Prim(PrimitiveType.Cube, t, new Vector3(0.25f, -0.15f, 0f), new Vector3(0.45f, 0.03f, 2f), M("E8DCC0"));
        for (int c = -1; c <= 1; c += 2)
            Avatar.Prim(PrimitiveType.Cylinder, t, new Vector3(0.25f, 0.02f, c * 0.8f), new Vector3(0.015f, 0.18f, 0.015f), M("4A3020"));
        Avatar.Prim(PrimitiveType.Cube, t, new Vector3(-0.8f, 0.05f, 0f), new Vector3(0.25f, 0.03f, 0.7f), M("E8DCC0"));
        Avatar.Prim(PrimitiveType.Cube, t, new Vector3(-0.85f, 0.2f, 0f), new Vector3(0.22f, 0.28f, 0.03f), M("2F5D50"));
        Avatar.Prim(PrimitiveType.Cube, t, new Vector3(0.93f, 0f, 0f), new Vector3(0.03f, 0.6f, 0.07f), M("6B4A2C", 0.4f, 0f), new Vector3(30f, 0f, 0f));
    }

    private void BuildWrecks()
    {
        Transform wall = Group(St.Wrecks, "Wrecks");
        float z = -17.88f;
        var rot = new Vector3(0f, 180f, 0f);
        Color ink = Palette.Hex("F2E3B3");
        Label(wall, GeoLang.T("HH_FindWreck", "Vrak"), new Vector3(0f, 3.95f, z + 0.02f), rot, 0.03f, ink, 64, FontStyle.Bold);
        // The title always shows. Until the wrecks have loaded, an ellipsis stands in for the
        // list, which tells waiting apart from having none.
        if (!_d.WrecksLoaded)
        {
            Label(wall, "…", new Vector3(0f, 2.2f, z + 0.02f), rot, 0.02f, ink, 64, FontStyle.Bold);
            return;
        }
        if (_d.Wrecks.Count == 0)
        {
            Label(wall, GeoLang.T("HH_MuseumEmpty", "Tomt än – gå ut och upptäck!"),
                new Vector3(0f, 2.2f, z + 0.02f), rot, 0.014f, ink, 64, FontStyle.Normal);
            return;
        }
        Material plank = Look.Solid(Palette.Hex("3A2A20"), 0.3f, 0f);
        Material wood = Look.Solid(Palette.Hex("5A4632"), 0.2f, 0f);
        // Up to 12 plaques in 4 columns and 3 rows. Columns sit at x 4.2, 1.4, −1.4 and −4.2, and
        // rows at y 3.2, 2.1 and 1.0. Example: i=5 gives row 1, column 1, so (1.4, 2.1). Plaques
        // are 2.4 wide on a 2.8 pitch, which leaves 0.4 between them. Any further wrecks are not
        // drawn.
        int n = Mathf.Min(_d.Wrecks.Count, 12);
        for (int i = 0; i < n; i++)
        {
            int row = i / 4;
            int col = i % 4;
            Vector3 at = new Vector3(4.2f - col * 2.8f, 3.2f - row * 1.1f, z + 0.03f);
            var w = _d.Wrecks[i];
            P(wall, PrimitiveType.Cube, at, new Vector3(2.4f, 0.9f, 0.05f), plank);
            P(wall, PrimitiveType.Cube, at + new Vector3(0.75f, -0.05f, 0.05f), new Vector3(0.7f, 0.12f, 0.08f), wood, new Vector3(0f, 0f, 12f));
            P(wall, PrimitiveType.Cube, at + new Vector3(0.95f, 0.1f, 0.05f), new Vector3(0.06f, 0.35f, 0.06f), wood, new Vector3(0f, 0f, -20f));
            // The name is wrapped to 24 characters and at most 2 lines to fit the 2.4-wide plaque.
            Label(wall, Wrap(WreckName(w.LostBy, w.What), 24, 2), at + new Vector3(-0.25f, 0.16f, 0.06f), rot, 0.0078f, ink, 64, FontStyle.Bold);
            // The stash count is shown only when it is positive.
            if (w.Stash > 0)
                Label(wall, w.Stash.ToString(), at + new Vector3(-0.25f, -0.1f, 0.06f), rot, 0.0085f, Palette.Hex("C9B89A"), 64, FontStyle.Normal);
        }
    }

    private void BuildToplist()
    {
        Transform wall = Group(St.Toplist, "Toplist");
        float x = 8.88f;
        P(wall, PrimitiveType.Cube, new Vector3(x - 0.04f, 2.5f, -3.4f), new Vector3(0.08f, 2.4f, 3.4f),
            Look.Solid(Palette.Hex("4A3020"), 0.4f, 0f));
        // A dark face sits 0.05 inside the frame, and labels at x−0.11 sit just in front of it,
        // facing into the room.
        P(wall, PrimitiveType.Cube, new Vector3(x - 0.09f, 2.5f, -3.4f), new Vector3(0.02f, 2.2f, 3.2f),
            Look.Solid(Palette.Hex("1F2A26"), 0.1f, 0f));
        var rot = new Vector3(0f, 90f, 0f);
        Color ink = Palette.Hex("F2F0EA");
        Label(wall, GeoLang.T("TopList", "Topplista"), new Vector3(x - 0.11f, 3.35f, -3.4f), rot, 0.03f, ink, 64, FontStyle.Bold);
        // `RankText` gets the loaded flag with each rank, so a rank that hasn't arrived and the −1
        // default are handled in the same place.
        Label(wall, GeoLang.T("TopListTotal", "Totalt") + ":  " + RankText(_d.RankLoaded, _d.Rank),
            new Vector3(x - 0.11f, 2.8f, -3.4f), rot, 0.02f, ink, 64, FontStyle.Normal);
        Label(wall, _d.Score + " " + GeoLang.T("Points", "Poäng").ToLowerInvariant(),
            new Vector3(x - 0.11f, 2.45f, -3.4f), rot, 0.02f, Palette.Legendary, 64, FontStyle.Normal);
        Label(wall, GeoLang.T("TopListWalk", "Längst promenerat") + ":  " + RankText(_d.WalkLoaded, _d.WalkRank),
            new Vector3(x - 0.11f, 2f, -3.4f), rot, 0.02f, ink, 64, FontStyle.Normal);
        // The walked distance appears only when it is above zero. The score line above always
        // shows.
        if (_d.WalkMeters > 0)
            Label(wall, Km(_d.WalkMeters), new Vector3(x - 0.11f, 1.65f, -3.4f), rot, 0.02f, Palette.Legendary, 64, FontStyle.Normal);
    }
}
