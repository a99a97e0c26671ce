/*
 * Builds the 3D model for a place from Unity primitives and generated meshes, all parented under
 * the Transform passed to Build. Build picks a builder from the PlaceKind. Most builders combine
 * Part, which places a primitive through Avatar.Prim, with AddMesh, which attaches a mesh made by
 * Lathe, Ring or Prism. Those three generators store their results in one static cache keyed by
 * their parameters, so every model asking for the same shape shares one Mesh instance. Positions
 * are local to the passed Transform, with y measured up from its origin, and the builders turn the
 * colour fields into materials through Look.
 */
using System.Collections.Generic;
using UnityEngine;
using TelroRix.Shared.Figures;
using TelroRix.Shared.Game;

// Procedurella 3D-modeller per platstyp.
public static class PlaceModels
{
    /// <summary>
    /// Public constant; in this class it only sets the height of the vase handles.
    /// </summary>
    public const float FigureHeight = 1.85f;

    /// <summary>
    /// text matters only for Person, Creature and Gramophone, and accent only for Event, Guide,
    /// Book and Easel. Any kind the outer switch does not match goes to the inner one, whose
    /// default builds a chest, so an unlisted kind still gets a model.
    /// </summary>
    public static void Build(PlaceKind kind, Transform t, Color accent, string text = "")
    {
        switch (kind)
        {
            case PlaceKind.Person: HistoricFigure(t, text); break;
            case PlaceKind.Creature: CreatureFigure(t, text); break;
            case PlaceKind.Event: EventTent(t, accent); break;
            case PlaceKind.Guide: GuidePortal.Build(t, accent); break;
            default:
                switch (kind)
                {
            case PlaceKind.Book: Book(t, accent); break;
            case PlaceKind.RuneStone: RuneStone(t); break;
            case PlaceKind.Vessel: Vessel(t); break;
            case PlaceKind.Church: Church(t); break;
            case PlaceKind.Camera: Camera(t); break;
            // Matching is a lowercase substring test: "Polska från Roslagen" becomes "polska från
            // roslagen", contains "polska" and yields the fiddler. Null text becomes empty and
            // yields the gramophone.
            case PlaceKind.Gramophone:
            {
                // spelmansord i texten ger en spelmansstaty i stället för grammofonen
                string n = (text ?? "").ToLowerInvariant();
                if (n.Contains("spelm") || n.Contains("fiol") || n.Contains("polska") ||
                    n.Contains("vals") || n.Contains("nyckelharpa"))
                    Fiddler(t);
                else
                    Gramophone(t);
                break;
            }
            case PlaceKind.Easel: Easel(t, accent); break;
            case PlaceKind.Bust: Bust(t); break;
            // The troll is built by FigureBuilder from a figure description instead of from Part
            // calls.
            case PlaceKind.Troll: FigureBuilder.Build(PeopleFigures.Troll(), t, false); break;
            default: Chest(t); break;
                }
                break;
        }
    }

    // ---------- material-kit ----------------------------------------------
    static readonly Color Stone = Palette.Hex("8F8B84");
    /// <summary>
    /// Colours are parsed once; each builder turns them into materials with Look.Solid when it
    /// runs.
    /// </summary>
    static readonly Color DarkWood = Palette.Hex("5A3A22");
    static readonly Color Wood = Palette.Hex("8A5A34");
    static readonly Color Brass = Palette.Hex("C9A445");
    static readonly Color Paper = Palette.Hex("F1E7CF");
    static readonly Color Clay = Palette.Hex("B5643C");
    static readonly Color Marble = Palette.Hex("E9E5DD");
    static readonly Color RuneRed = Palette.Hex("A8322A");

    // bok
    static void Book(Transform t, Color accent)
    {
        // A Unity cylinder is 2 units tall, so scale y 0.55 centred at 0.55 spans 0 to 1.1, and
        // the book holder at 1.18 sits just above it.
        var mDark = Look.Solid(DarkWood, 0.35f);
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 0.55f, 0), new Vector3(0.14f, 0.55f, 0.14f), mDark);
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.06f, 0), new Vector3(0.7f, 0.12f, 0.7f), mDark);
        // öppen bok: bokstöd med två sidor
        var book = new GameObject("Top").transform; book.SetParent(t, false);
        book.localPosition = new Vector3(0, 1.18f, 0);
        // Children of Top inherit its -25 degree tilt, so covers and pages are laid out flat in
        // Top's space and tilt together.
        book.localRotation = Quaternion.Euler(-25, 0, 0);
        Part(PrimitiveType.Cube, book, Vector3.zero, new Vector3(1.0f, 0.06f, 0.7f), mDark);
        // Left parts rotate by +curl and right parts by -curl about Z, so the two halves meet at
        // an angle along the spine.
        float curl = 6f;
        var coverM = Look.Solid(Palette.Roslagen1, 0.3f);
        var paperM = Look.Solid(Paper, 0.1f);
        Part(PrimitiveType.Cube, book, new Vector3(-0.24f, 0.06f, 0), new Vector3(0.46f, 0.05f, 0.6f), coverM, new Vector3(0, 0, curl));
        Part(PrimitiveType.Cube, book, new Vector3( 0.24f, 0.06f, 0), new Vector3(0.46f, 0.05f, 0.6f), coverM, new Vector3(0, 0, -curl));
        Part(PrimitiveType.Cube, book, new Vector3(-0.23f, 0.10f, 0), new Vector3(0.42f, 0.04f, 0.55f), paperM, new Vector3(0, 0, curl));
        Part(PrimitiveType.Cube, book, new Vector3( 0.23f, 0.10f, 0), new Vector3(0.42f, 0.04f, 0.55f), paperM, new Vector3(0, 0, -curl));
        // bokmärke
        var mark = Look.Solid(accent, 0.3f);
        // In the tilted space the holder's edge is at z -0.35, so a 0.25 long ribbon centred at
        // -0.36 hangs out past it.
        Part(PrimitiveType.Cube, book, new Vector3(0, 0.10f, -0.36f), new Vector3(0.05f, 0.01f, 0.25f), mark, Vector3.zero);
    }

    // runsten
    static void RuneStone(Transform t)
    {
        var mStone = Look.Solid(Stone, 0.15f);
        // huvudkropp
        Part(PrimitiveType.Sphere, t, new Vector3(0, 1.15f, 0), new Vector3(1.1f, 2.3f, 0.45f), mStone);
        // två runslingor på stenens sidor
        var mRed = Look.Solid(RuneRed, 0.2f);
        // Band is a pivot at the stone's centre height, so both ring copies need only a z offset.
        var band = new GameObject("Band").transform; band.SetParent(t, false);
        band.localPosition = new Vector3(0, 1.15f, 0);
        // One cached ring serves both sides. Radius 0.47 stretched by 1.0 and 2.08 gives semi-axes
        // 0.47 and about 0.98, inside the stone's 0.55 by 1.15 outline from its sphere scale. z
        // ±0.17 puts the rings near faces whose half-thickness is 0.225.
        var ring = Ring(0.47f, 0.035f, 1.0f, 2.08f, 40);
        AddMesh(band, ring, mRed, new Vector3(0, 0, 0.17f), Quaternion.identity);
        AddMesh(band, ring, mRed, new Vector3(0, 0, -0.17f), Quaternion.identity);
        // småstenar runt foten
        for (int i = 0; i < 5; i++)
        {
            // 72 degree steps place five pebbles evenly on an ellipse of 0.9 in x and 0.6 in z
            // around the base.
            float a = i * 72f * Mathf.Deg2Rad;
            Part(PrimitiveType.Sphere, t, new Vector3(Mathf.Cos(a) * 0.9f, 0.08f, Mathf.Sin(a) * 0.6f),
                new Vector3(0.3f, 0.18f, 0.25f), mStone);
        }
    }

    // lerkärl på sockel
    static void Vessel(Transform t)
    {
        var mStone = Look.Solid(Marble * 0.85f, 0.3f);
        // The pedestal spans 0 to 0.9, and the vase mesh is placed at 0.9 so its profile base
        // rests on it.
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.45f, 0), new Vector3(0.7f, 0.9f, 0.7f), mStone);
        var mClay = Look.Solid(Clay, 0.35f);
        // Points are (radius, height) pairs for Lathe. The first has radius 0, which closes the
        // base, and the last height of 1.18 puts the rim at 2.08.
        var prof = new Vector2[] {
            new Vector2(0.0f, 0.0f), new Vector2(0.14f, 0.0f), new Vector2(0.22f, 0.15f),
            new Vector2(0.32f, 0.45f), new Vector2(0.30f, 0.7f), new Vector2(0.15f, 0.92f),
            new Vector2(0.11f, 1.10f), new Vector2(0.16f, 1.16f), new Vector2(0.12f, 1.18f) };
        AddMesh(t, Lathe(prof, 28), mClay, new Vector3(0, 0.9f, 0), Quaternion.identity);
        // handtag
        var handle = Ring(0.15f, 0.025f, 1f, 1.3f, 20);
        // Both handles share one cached ring mesh; the 90 degree yaw turns it from the XY plane
        // into the YZ plane.
        AddMesh(t, handle, mClay, new Vector3(0.26f, FigureHeight, 0), Quaternion.Euler(0, 90, 0));
        AddMesh(t, handle, mClay, new Vector3(-0.26f, FigureHeight, 0), Quaternion.Euler(0, 90, 0));
        // 1.55 is 0.65 up the profile, where its radius is about 0.30, so a disc of radius 0.31
        // shows as a thin dark band round the belly.
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 1.55f, 0), new Vector3(0.62f, 0.02f, 0.62f),
            Look.Solid(Palette.Hex("2C2622"), 0.3f));
    }

    // kyrka
    static void Church(Transform t)
    {
        var mWall = Look.Solid(Palette.Hex("EADFC8"), 0.15f);
        var mRoof = Look.Solid(Palette.Hex("8E3F30"), 0.3f);
        var mDark = Look.Solid(Palette.Hex("5E8C7A"), 0.4f);
        // kropp + sadeltak som prisma
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.45f, -0.2f), new Vector3(0.9f, 0.9f, 1.4f), mWall);
        // The body's top is 0.45 + 0.45 = 0.9, where the roof starts. The prism is 0.05 wider and
        // longer than the body, so the roof overhangs.
        AddMesh(t, Prism(0.95f, 0.5f, 1.45f), mRoof, new Vector3(0, 0.9f, -0.2f), Quaternion.identity);
        // torn med pyramidtak
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.8f, 0.7f), new Vector3(0.5f, 1.6f, 0.5f), mWall);
        // A two-point profile with 4 segments makes a square pyramid whose corners land at 0, 90,
        // 180 and 270 degrees, a diamond; the 45 degree yaw squares it with the tower. It starts
        // at the tower top, 0.8 + 0.8 = 1.6, and peaks at 2.5.
        AddMesh(t, Lathe(new[] { new Vector2(0.36f, 0), new Vector2(0, 0.9f) }, 4),
            mDark, new Vector3(0, 1.6f, 0.7f), Quaternion.Euler(0, 45, 0));
        // dörr och spira
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.3f, 0.96f), new Vector3(0.2f, 0.45f, 0.02f), Look.Solid(DarkWood, 0.3f));
        // The spire is 0.24 tall centred at 2.6, spanning about 2.48 to 2.72, so it pokes up from
        // the 2.5 peak.
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 2.6f, 0.7f), new Vector3(0.02f, 0.12f, 0.02f),
            Look.Solid(Palette.Hex("E3C35A"), 0.8f, 1.0f));
    }

    // kamera på stativ
    static void Camera(Transform t)
    {
        var mWood = Look.Solid(Wood, 0.4f);
        var mBlack = Look.Solid(new Color(0.12f, 0.11f, 0.10f), 0.5f);
        var mBrass = Look.Solid(Brass, 0.7f, 0.8f);
        // Each leg hangs from a pivot at 1.4. The yaw of i*120 spreads the three legs evenly, and
        // the 14 degree tilt applied after it splays them out.
        for (int i = 0; i < 3; i++)
        {
            float a = i * 120f;
            var leg = new GameObject("Leg").transform; leg.SetParent(t, false);
            leg.localPosition = new Vector3(0, 1.4f, 0);
            leg.localRotation = Quaternion.Euler(0, a, 0) * Quaternion.Euler(14, 0, 0);
            // Scale 0.72 gives a 1.44 leg centred 0.72 below the pivot. Tilted 14 degrees, its
            // foot drops 1.44 × cos 14 ≈ 1.40, which reaches about ground level.
            Part(PrimitiveType.Cylinder, leg, new Vector3(0, -0.72f, 0), new Vector3(0.05f, 0.72f, 0.05f), mWood);
        }
        // lådan
        Part(PrimitiveType.Cube, t, new Vector3(0, 1.62f, -0.2f), new Vector3(0.45f, 0.45f, 0.3f), mWood);
        // bälgen
        var bellows = Lathe(new[] { new Vector2(0.20f, 0), new Vector2(0.13f, 0.40f) }, 4);
        // A 4-segment lathe from radius 0.20 to 0.13 makes a four-sided tapered tube, and the 90
        // degree pitch lays its axis horizontal.
        AddMesh(t, bellows, mBlack, new Vector3(0, 1.62f, -0.05f), Quaternion.Euler(90, 45, 0));
        // objektiv och glas
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 1.62f, 0.42f), new Vector3(0.14f, 0.08f, 0.14f), mBrass, new Vector3(90, 0, 0));
        // Cylinders stand along Y, so the 90 degree pitch turns the round faces of lens and glass
        // toward Z. The glass sits 0.08 in front of the lens centre.
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 1.62f, 0.50f), new Vector3(0.10f, 0.01f, 0.10f),
            Look.Solid(new Color(0.2f, 0.25f, 0.3f), 0.95f), new Vector3(90, 0, 0));
    }

    // grammofon med tratt
    static void Gramophone(Transform t)
    {
        var mWood = Look.Solid(DarkWood, 0.45f);
        var mBrass = Look.Solid(Brass, 0.75f, 0.9f);
        // låda + skivtallrik
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.45f, 0), new Vector3(0.6f, 0.9f, 0.6f), Look.Solid(Wood, 0.3f));
        // The upper box spans 0.9 to 1.2 on the 0 to 0.9 base, and the 0.02 thick platter centred
        // at 1.21 rests on it.
        Part(PrimitiveType.Cube, t, new Vector3(0, 1.05f, 0), new Vector3(0.6f, 0.3f, 0.6f), mWood);
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 1.21f, 0), new Vector3(0.5f, 0.01f, 0.5f),
            Look.Solid(new Color(0.08f, 0.08f, 0.08f), 0.8f));
        // tonarm
        Part(PrimitiveType.Cylinder, t, new Vector3(0.18f, 1.40f, -0.10f), new Vector3(0.03f, 0.2f, 0.03f), mBrass, new Vector3(-20, 0, 0));
        // tratt som svept kon
        var prof = new Vector2[] {
            new Vector2(0.03f, 0), new Vector2(0.05f, 0.25f), new Vector2(0.12f, 0.55f),
            new Vector2(0.28f, 0.8f), new Vector2(0.50f, 0.95f), new Vector2(0.55f, 0.97f) };
        // The horn widens from radius 0.03 to 0.55 over a height of 0.97. Its open mouth would
        // show its inside, hence doubleSided. The -55 degree pitch tips its axis from vertical
        // toward -z.
        AddMesh(t, Lathe(prof, 24, doubleSided: true), mBrass, new Vector3(0.18f, 1.55f, -0.15f), Quaternion.Euler(-55, 0, 0));
    }

    // staffli med målning
    static void Easel(Transform t, Color accent)
    {
        var mWood = Look.Solid(Wood, 0.3f);
        // A-stativ: två ben lutade inåt, ett bakåt, plus tvärslå
        Part(PrimitiveType.Cube, t, new Vector3(-0.35f, 1.0f, 0), new Vector3(0.06f, 2.0f, 0.06f), mWood, new Vector3(-8, 0, 6));
        Part(PrimitiveType.Cube, t, new Vector3(0.35f, 1.0f, 0), new Vector3(0.06f, 2.0f, 0.06f), mWood, new Vector3(-8, 0, -6));
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.95f, -0.45f), new Vector3(0.06f, 1.9f, 0.06f), mWood, new Vector3(18, 0, 0));
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.95f, 0.12f), new Vector3(0.9f, 0.06f, 0.12f), mWood);
        // ram
        var mCanvas = Look.Solid(Palette.Hex("C9A445"), 0.6f, 0.7f);
        // The frame shares the front legs' -8 degree pitch, so it lies along them.
        Part(PrimitiveType.Cube, t, new Vector3(0, 1.45f, 0.10f), new Vector3(1.05f, 0.85f, 0.06f), mCanvas, new Vector3(-8, 0, 0));
        // målningen: liten landskapsbild i accentfärg, vänd mot framsidan
        var paintMat = new Material(Look.Solid(Color.white, 0.1f));
        paintMat.SetTexture("_BaseMap", PaintingTexture(accent));
        // A Unity quad's visible side faces -Z, so the extra 180 degree yaw turns it to +Z. z 0.14
        // puts it just in front of the frame's face at 0.10 + 0.03 = 0.13.
        Part(PrimitiveType.Quad, t, new Vector3(0, 1.45f, 0.14f), new Vector3(0.9f, 0.7f, 1f), paintMat, new Vector3(-8, 180, 0));
    }

    // byst på sockel
    static void Bust(Transform t)
    {
        var mMarble = Look.Solid(Marble, 0.55f);
        // The pedestal cylinder spans 0 to 1.1 and the slab 1.1 to 1.2, where the chest mesh
        // begins.
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 0.55f, 0), new Vector3(0.45f, 0.55f, 0.45f), Look.Solid(Marble * 0.85f, 0.3f));
        Part(PrimitiveType.Cube, t, new Vector3(0, 1.15f, 0), new Vector3(0.55f, 0.1f, 0.55f), Look.Solid(Marble * 0.85f, 0.3f));
        var prof = new Vector2[] {
            new Vector2(0.15f, 0), new Vector2(0.38f, 0.12f), new Vector2(0.40f, 0.3f),
            new Vector2(0.14f, 0.42f), new Vector2(0.10f, 0.55f) };
        // The profile swells to radius 0.40 for the shoulders and narrows to 0.10 at the neck, at
        // 1.75. The head, centred at 1.95 with half-height 0.22, starts at 1.73 and overlaps it.
        AddMesh(t, Lathe(prof, 24), mMarble, new Vector3(0, 1.2f, 0), Quaternion.identity);
        Part(PrimitiveType.Sphere, t, new Vector3(0, 1.95f, 0), new Vector3(0.36f, 0.44f, 0.40f), mMarble);
        Part(PrimitiveType.Cube, t, new Vector3(0, 1.92f, 0.20f), new Vector3(0.06f, 0.12f, 0.08f), mMarble); // näsa
    }

    static int Hash(string s)
    {
        int h = 17;
        foreach (char ch in s ?? "")
            h = h * 31 + ch;
        return h & int.MaxValue;
    }

    // historisk person med markering på marken
    static void HistoricFigure(Transform root, string text)
    {
        // The last argument becomes the x and z scale of a cylinder that is 1 unit across, so 0.9
        // gives a disc 0.9 wide.
        GroundRing(root, Palette.Legendary, 0.9f);
        var built = FigureBuilder.Build(PeopleFigures.HistoricPerson(text), root, false, -1);
        // The two figure builders differ in the argument to FigureLife.Init: true here, false for
        // creatures.
        built.Root.gameObject.AddComponent<FigureLife>().Init(true);
    }

    // varelse efter texten
    static void CreatureFigure(Transform root, string text)
    {
        var figure = PeopleFigures.Creature(text);
        // The description is renamed before building; the historic-person path builds its
        // description without renaming it.
        figure.Name = "Figure";
        var built = FigureBuilder.Build(figure, root, false, -1);
        built.Root.gameObject.AddComponent<FigureLife>().Init(false);
    }

    // evenemangstält
    static void EventTent(Transform t, Color accent)
    {
        var mWood = Look.Solid(Wood, 0.30f);
        var mCloth = Look.Solid(Palette.Hex("F2E9D8"), 0.20f);
        var mGreen = Look.Solid(accent, 0.30f);
        // fyra stolpar
        for (int i = 0; i < 4; i++)
        {
            // i % 2 picks the x side and i < 2 the z side, so i = 0..3 give the corners
            // (-0.9,-0.7), (0.9,-0.7), (-0.9,0.7) and (0.9,0.7).
            float x = (i % 2 == 0) ? -0.9f : 0.9f;
            float z = (i < 2) ? -0.7f : 0.7f;
            Part(PrimitiveType.Cylinder, t, new Vector3(x, 1.1f, z), new Vector3(0.07f, 1.1f, 0.07f), mWood);
        }
        // bord
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.75f, 0), new Vector3(1.9f, 0.08f, 1.5f), mWood);
        // randigt tak i accentfärg och ljust tyg
        for (int i = 0; i < 5; i++)
            Part(PrimitiveType.Cube, t, new Vector3(-0.8f + i * 0.4f, 2.35f, 0f), new Vector3(0.4f, 0.08f, 1.7f), i % 2 == 0 ? mGreen : mCloth, new Vector3(0, 0, 0));
        // spetsig topp
        AddMesh(t, Lathe(new[] { new Vector2(1.3f, 0f), new Vector2(0.01f, 0.6f) }, 4), mGreen, new Vector3(0, 2.4f, 0), Quaternion.Euler(0, 45, 0));
        // vimplar längs framkanten
        for (int i = 0; i < 6; i++)
            Part(PrimitiveType.Cube, t, new Vector3(-0.9f + i * 0.36f, 2.15f, 0.78f), new Vector3(0.16f, 0.20f, 0.010f), (i % 2 == 0) ? mGreen : Look.Solid(Palette.Hex("E3C35A"), 0.30f), new Vector3(0, 0, 45));
    }

    // vägvisare med skyltar och karta
    static void GuidePost(Transform t, Color accent)
    {
        var mWood = Look.Solid(DarkWood, 0.30f);
        var mBoard = Look.Solid(Palette.Hex("E9DFC7"), 0.20f);
        // stolpe
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 1.25f, 0), new Vector3(0.12f, 1.25f, 0.12f), mWood);
        // skyltbrädor
        Part(PrimitiveType.Cube, t, new Vector3(0.45f, 2.10f, 0f), new Vector3(0.9f, 0.22f, 0.05f), mBoard, new Vector3(0, 0, 4));
        Part(PrimitiveType.Cube, t, new Vector3(-0.4f, 1.75f, 0f), new Vector3(0.8f, 0.22f, 0.05f), mBoard, new Vector3(0, 35, -3));
        Part(PrimitiveType.Cube, t, new Vector3(0.1f, 2.45f, 0f), new Vector3(0.7f, 0.2f, 0.05f), Look.Solid(accent, 0.30f), new Vector3(0, -50, 2));
        // kartstativets ben
        Part(PrimitiveType.Cylinder, t, new Vector3(0.9f, 0.5f, 0.5f), new Vector3(0.05f, 0.5f, 0.05f), mWood);
        Part(PrimitiveType.Cylinder, t, new Vector3(1.5f, 0.5f, 0.5f), new Vector3(0.05f, 0.5f, 0.05f), mWood);
        // kartan och dess ram
        Part(PrimitiveType.Cube, t, new Vector3(1.2f, 1.15f, 0.5f), new Vector3(0.8f, 0.6f, 0.04f), Look.Solid(Palette.Hex("CBDFDA"), 0.20f), new Vector3(-10, 0, 0));
        Part(PrimitiveType.Cube, t, new Vector3(1.2f, 1.15f, 0.47f), new Vector3(0.86f, 0.66f, 0.03f), mWood, new Vector3(-10, 0, 0));
    }

    // sepiafärger för spelmansstatyn
    static readonly Color Sepia0 = Palette.Hex("4E3B2A");
    /// <summary>
    /// These sepia colours are used only by Fiddler, through Look.Lit.
    /// </summary>
    static readonly Color Sepia1 = Palette.Hex("7A5E43");
    static readonly Color Sepia2 = Palette.Hex("B39673");
    static readonly Color Sepia3 = Palette.Hex("E2CFAE");

    // spelmansstaty med fiol
    static void Fiddler(Transform t)
    {
        var cloth = Look.Lit(Sepia3, Sepia2 * 0.15f, 0.2f);
        var dark = Look.Lit(Sepia0, Sepia1 * 0.1f, 0.25f);
        var mid = Look.Lit(Sepia1, Sepia1 * 0.1f, 0.25f);
        var brass = Look.Solid(Palette.Hex("8A4E22"), 0.5f);
        // ben
        Part(PrimitiveType.Capsule, t, new Vector3(-0.1f, 0.42f, 0), new Vector3(0.14f, 0.42f, 0.14f), dark);
        Part(PrimitiveType.Capsule, t, new Vector3(0.1f, 0.42f, 0), new Vector3(0.14f, 0.42f, 0.14f), dark);
        // kropp
        AddMesh(t, Lathe(new[] {new Vector2(0.28f, 0.55f), new Vector2(0.26f, 0.95f), new Vector2(0.24f, 1.35f), new Vector2(0.12f, 1.45f)}, 16), mid, Vector3.zero, Quaternion.identity);
        // huvud och hatt
        Part(PrimitiveType.Sphere, t, new Vector3(0, 1.62f, 0), new Vector3(0.24f, 0.28f, 0.26f), cloth);
        // The head's top is 1.62 + 0.14 = 1.76, and the flattened hat sphere spans 1.71 to 1.83,
        // so it covers the crown.
        Part(PrimitiveType.Sphere, t, new Vector3(0, 1.77f, 0.02f), new Vector3(0.30f, 0.12f, 0.32f), dark);
        // fiol, hals och stråke
        Part(PrimitiveType.Capsule, t, new Vector3(-0.2f, 1.42f, 0.22f), new Vector3(0.14f, 0.20f, 0.07f), brass, new Vector3(70, 0, -35));
        // Violin body and neck share the 70, 0, -35 rotation, so the neck stays in line with the
        // body.
        Part(PrimitiveType.Cylinder, t, new Vector3(-0.02f, 1.47f, 0.3f), new Vector3(0.02f, 0.18f, 0.02f), brass, new Vector3(70, 0, -35));
        Part(PrimitiveType.Cylinder, t, new Vector3(0.05f, 1.30f, 0.35f), new Vector3(0.012f, 0.32f, 0.012f), Look.Solid(Palette.Hex("E9DFC7"), 0.3f),
            new Vector3(0, 0, 70));
        // armar
        Part(PrimitiveType.Capsule, t, new Vector3(-0.3f, 1.25f, 0.12f), new Vector3(0.10f, 0.25f, 0.10f), mid, new Vector3(60, 0, -30));
        Part(PrimitiveType.Capsule, t, new Vector3(0.28f, 1.15f, 0.15f), new Vector3(0.10f, 0.25f, 0.10f), mid, new Vector3(50, 0, 40));
    }

    // skattkista
    static void Chest(Transform t)
    {
        var mWood = Look.Solid(Wood, 0.3f);
        var mBand = Look.Solid(Brass, 0.7f, 0.8f);
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.35f, 0), new Vector3(1.1f, 0.7f, 0.7f), mWood, Vector3.zero);
        // Turned 90 degrees about Z, the cylinder's axis runs along X. Scale y 0.55 gives a length
        // of 1.1 and scale 0.7 a diameter of 0.7, matching the box, and centring it on the box top
        // at 0.7 leaves the upper half as a rounded lid.
        Part(PrimitiveType.Cylinder, t, new Vector3(0, 0.7f, 0), new Vector3(0.7f, 0.55f, 0.7f), mWood, new Vector3(0, 0, 90));
        // The clasp at z 0.36 sits just in front of the box face at 0.35.
        Part(PrimitiveType.Cube, t, new Vector3(0, 0.6f, 0.36f), new Vector3(0.15f, 0.2f, 0.03f), mBand);
    }

    // ---------- helpers ----------------------------------------------------

    static Transform Part(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material mat, Vector3 euler = default)
    {
        // Every primitive casts shadows. GroundRing switches this off after calling Part, so it
        // relies on this line running first.
        var prim = Avatar.Prim(type, parent, pos, scale, mat, euler);
        prim.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        return prim;
    }

    /// <summary>
    /// Uses sharedMesh and sharedMaterial, so no per-object copies are made. Every object built
    /// from a cached mesh refers to the same instance, and changing that mesh changes all of them.
    /// </summary>
    static void AddMesh(Transform parent, Mesh mesh, Material mat, Vector3 pos, Quaternion rot)
    {
        var go = new GameObject(mesh.name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>
    /// Holds each mesh from Lathe, Ring and Prism. Keys start with the shape name followed by its
    /// parameters, and nothing in this class removes entries.
    /// </summary>
    static readonly Dictionary<string, Mesh> _cache = new Dictionary<string, Mesh>();

    // halvgenomskinlig ring på marken, utan skugga
    static void GroundRing(Transform t, Color c, float r)
        => Part(PrimitiveType.Cylinder, t, new Vector3(0, 0.02f, 0), new Vector3(r, 0.01f, r),
            Look.Transparent(new Color(c.r, c.g, c.b, 0.28f))).GetComponent<MeshRenderer>().shadowCastingMode =
           UnityEngine.Rendering.ShadowCastingMode.Off;

    // enkel landskapsmålning som skapas i runtime
    static Texture2D PaintingTexture(Color accent)
    {
        // The 64 by 48 texture has no mipmaps and is filled pixel by pixel. Apply at the end
        // uploads the pixels; SetPixel alone does not change what is drawn.
        var tex = new Texture2D(64, 48, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 64; x++)
            {
                // himmel, kullar i accentton
                var sky = Color.Lerp(new Color(0.85f, 0.75f, 0.55f), new Color(0.55f, 0.70f, 0.85f), y / 48f);
                // Two sine waves added to 18 keep the ridge between 9 and 27 rows; rows below it
                // are hills.
                float ridge = 18 + Mathf.Sin(x * 0.12f) * 5 + Mathf.Sin(x * 0.05f + 1) * 4;
                var c = sky;
                // The hill colour is 75 percent green and 25 percent accent, scaled by a factor
                // between 0.7 and 1.0 for variation.
                if (y < ridge) c = Color.Lerp(new Color(0.30f, 0.42f, 0.25f), accent, 0.25f) * (0.85f + 0.15f * Mathf.Sin(x * 0.7f + y));
                // sol
                if ((new Vector2(x, y) - new Vector2(46, 36)).sqrMagnitude < 25) c = new Color(1f, 0.85f, 0.5f);
                // c now holds sky or hill, unless the pixel lies within squared distance 25
                // (radius 5) of (46, 36), where the sun overrides both.
                tex.SetPixel(x, y, c);
            }
        tex.Apply();
        return tex;
    }

    // rotationsyta svept från en profil
    public static Mesh Lathe(Vector2[] profile, int segments, bool doubleSided = false)
    {
        // cachas: nycklad på profilen så ytan inte byggs om för varje kopia
        string key = "lathe" + segments + doubleSided + string.Join(";", profile);
        if (_cache.TryGetValue(key, out var cached)) return cached;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        var uvs = new List<Vector2>();
        int p = profile.Length;
        // UV: u längs omkretsen (profilens medelradie), v efter båglängden längs profilen
        float meanR = 0; foreach (var pr in profile) meanR += pr.x; meanR /= Mathf.Max(1, p);
        // arc[j] is the profile's running length up to point j; for the profile (0.36, 0) to (0,
        // 0.9) it is 0, then about 0.97. v therefore advances in model units, which avoids
        // stretching.
        var arc = new float[p];
        for (int j = 1; j < p; j++) arc[j] = arc[j - 1] + Vector2.Distance(profile[j], profile[j - 1]);
        // u runs up to the circumference at the mean radius, with a floor of 0.05 for thin shapes;
        // the pyramid profile gives meanR 0.18 and uScale ≈ 1.13. The Max(1, p) divisor keeps an
        // empty profile from dividing by zero.
        float uScale = Mathf.Max(0.05f, Mathf.PI * 2f * meanR);
        // The loop includes s = segments, so the first and last vertex rings coincide in position
        // but carry u = 0 and u = uScale, letting the texture wrap without a seam. That gives
        // (segments + 1) × p vertices, stored ring by ring.
        for (int s = 0; s <= segments; s++)
        {
            float a = s * Mathf.PI * 2f / segments;
            float cx = Mathf.Cos(a), sz = Mathf.Sin(a);
            for (int j = 0; j < p; j++)
            {
                var pr = profile[j];
                verts.Add(new Vector3(pr.x * cx, pr.y, pr.x * sz));
                uvs.Add(new Vector2((float)s / segments * uScale, arc[j]));
            }
        }
        // back marks where the copy of the vertices for the reverse side begins.
        int back = verts.Count;
        if (doubleSided) { verts.AddRange(verts.ToArray()); uvs.AddRange(uvs.ToArray()); }
        for (int s = 0; s < segments; s++)
            for (int j = 0; j < p - 1; j++)
            {
                // i0 is point j on ring s and i1 the same point on ring s + 1, so each pair of
                // triangles fills the quad between profile points j and j + 1. With p = 2, ring s
                // = 1 gives i0 = 2 and i1 = 4.
                int i0 = s * p + j, i1 = (s + 1) * p + j;
                tris.AddRange(new[] { i0, i0 + 1, i1, i1, i0 + 1, i1 + 1 });
                // Double-sided adds the same quads with reversed winding, so the inside of open
                // shapes such as the horn is also drawn. They lie on a copy of the vertices, so
                // RecalculateNormals gives the back its own, flipped normals.
                if (doubleSided) tris.AddRange(new[] { back + i0, back + i1, back + i0 + 1, back + i1, back + i1 + 1, back + i0 + 1 });
            }
        var mesh = new Mesh { name = "Lathe" };
        mesh.SetVertices(verts); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
        // RecalculateTangents needs normals and UVs, so it runs after SetUVs and
        // RecalculateNormals.
        mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.RecalculateTangents();
        return _cache[key] = mesh;
    }

    // rör i en ring (torus), utsträckt med sx/sy
    static Mesh Ring(float radius, float tube, float sx, float sy, int segments)
    {
        string key = $"ring{radius}{tube}{sx}{sy}{segments}";
        if (_cache.TryGetValue(key, out var cached)) return cached;
        var verts = new List<Vector3>(); var tris = new List<int>();
        for (int s = 0; s <= segments; s++)
        {
            float a = s * Mathf.PI * 2f / segments;
            // The tube's centre line is a circle of the given radius, stretched by sx and sy into
            // an ellipse in the XY plane. n stays the unstretched direction, so the cross-section
            // keeps the radius tube.
            var c = new Vector3(Mathf.Cos(a) * radius * sx, Mathf.Sin(a) * radius * sy, 0);
            var n = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            // Seven points make a closed six-sided cross-section, the seventh repeating the first;
            // it bulges along n and along Z.
            for (int k = 0; k <= 6; k++)
            {
                float b = k * Mathf.PI * 2f / 6;
                verts.Add(c + (n * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b)) * tube);
            }
        }
        for (int s = 0; s < segments; s++)
            for (int k = 0; k < 6; k++)
            {
                // Each station holds 7 vertices, which gives the stride of 7.
                int i0 = s * 7 + k, i1 = (s + 1) * 7 + k;
                tris.AddRange(new[] { i0, i1, i0 + 1, i1, i1 + 1, i0 + 1 });
            }
        var mesh = new Mesh { name = "Ring" };
        mesh.SetVertices(verts); mesh.SetTriangles(tris, 0);
        // Ring meshes get no UVs or tangents, unlike Lathe.
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return _cache[key] = mesh;
    }

    // triangulär prisma i w×h×d, normalerna utåt
    static Mesh Prism(float w, float h, float d)
    {
        string key = $"prism{w}{h}{d}";
        if (_cache.TryGetValue(key, out var cached)) return cached;
        float hw = w / 2, hd = d / 2;
        Vector3[] v = {
            new Vector3(-hw, 0, -hd), new Vector3(0, h, -hd), new Vector3(0, h, hd), new Vector3(-hw, 0, hd), // vänster rektangel
            new Vector3(hw, 0, -hd), new Vector3(hw, 0, hd), new Vector3(0, h, hd), new Vector3(0, h, -hd),  // höger
            new Vector3(-hw, 0, -hd), new Vector3(hw, 0, -hd), new Vector3(0, h, -hd),                       // bak
            new Vector3(-hw, 0, hd), new Vector3(0, h, hd), new Vector3(hw, 0, hd)                            // fram
        };
        // Two triangles form each sloped rectangle and one forms each triangular end.
        int[] t = { 0,1,2, 0,2,3, 4,5,6, 4,6,7, 8,10,9, 11,13,12 };
        var mesh = new Mesh { name = "Prism" };
        mesh.vertices = v; mesh.triangles = t;
        // rätta vridningsordningen så normalerna pekar utåt från prismans mitt
        var tt = (int[])t.Clone();
        for (int i = 0; i < tt.Length; i += 3)
        {
            var p0 = v[tt[i]]; var p1 = v[tt[i + 1]]; var p2 = v[tt[i + 2]];
            var n = Vector3.Cross(p1 - p0, p2 - p0);
            // h / 3 is the height of the cross-section's centroid, so this gives the face centre
            // relative to the prism's middle. For the back face (8, 10, 9) the cross product is
            // (0, 0, -2·hw·h) and the centred point is (0, 0, -hd), so the dot is positive and the
            // face is kept.
            var centroid = (p0 + p1 + p2) / 3f - new Vector3(0, h / 3f, 0);
            if (Vector3.Dot(n, centroid) < 0) { int tmp = tt[i + 1]; tt[i + 1] = tt[i + 2]; tt[i + 2] = tmp; }
        }
        mesh.triangles = tt;
        // Each face has its own vertices, so RecalculateNormals gives flat normals that are not
        // blended across edges.
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return _cache[key] = mesh;
    }
}
