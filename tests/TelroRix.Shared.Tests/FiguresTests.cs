/*
 * Builds every kind of figure and checks the result through Tree, which requires each part's
 * parent to come before it and each non-empty part to resolve to a usable mesh. The tests then pin
 * part counts, parent links, colours and scales. The primitive mesh tests check caching by
 * instance or key, vertex extents and winding through Outward. The cloth texture tests check
 * buffer sizes and value ranges. The pose and life-state tests drive Walk, Life, Step and the
 * vehicle motions with fixed inputs and compare rotations through Angle.
 */
using TelroRix.Shared.Figures;
using Xunit;
using Rgba = TelroRix.Shared.Game.BadgePatch.Rgba;
using Shape = TelroRix.Shared.Figures.Shape;

namespace TelroRix.Shared.Tests;

public class FiguresTests
{
    /// <summary>Parents come before their children, and every part but a joint has a mesh to draw.</summary>
    static Figure Tree(Figure f)
    {
        // An empty figure fails here, so the loop below can never pass without checking anything.
        Assert.NotEmpty(f.Parts);
        for (int i = 0; i < f.Parts.Count; i++)
        {
            var p = f.Parts[i];
            // Parent -1 marks a root; any other value must be an earlier index, so part 3 may
            // point at 0, 1 or 2 but never at itself or a later part.
            Assert.InRange(p.Parent, -1, i - 1);
            // MeshFor gives null for Shape.Empty; any other shape needs vertices, a whole number
            // of triangles and indices inside the vertex range.
            var m = Figure.MeshFor(p);
            if (p.Shape == Shape.Empty) Assert.Null(m);
            else Assert.True(m.VertexCount > 0 && m.Triangles.Length % 3 == 0 && m.Triangles.All(t => t >= 0 && t < m.VertexCount));
        }
        // Returning the figure lets a test wrap a builder call and keep working with it.
        return f;
    }

    /// <summary>
    /// Compares each component to 4 decimals, since positions and scales come from float products
    /// such as .09 * 1.6.
    /// </summary>
    static void Near(V3 e, V3 a) { Assert.Equal(e.X, a.X, 4); Assert.Equal(e.Y, a.Y, 4); Assert.Equal(e.Z, a.Z, 4); }

    [Fact]
    public void ExplorerIsRiggedWithLevelBandAndStaff()
    {
        var f = Tree(ExplorerFigure.Build(2));
        int body = f.Find("Body"), neck = f.Find("Neck"), arm = f.Find("ArmR"), staff = f.Find("Staff");
        // Body, Neck and ArmR are roots, and Staff hangs from ArmR, so the staff follows the arm's
        // rotation.
        Assert.Equal((-1, -1, -1, arm), (f.Parts[body].Parent, f.Parts[neck].Parent, f.Parts[arm].Parent, f.Parts[staff].Parent));
        Assert.Equal(neck, f.Parts[f.Find("Head")].Parent);
        Assert.Equal(neck, f.Parts[f.Find("HatBand")].Parent); // the hat turns with the head
        Assert.Equal(body, f.Parts[f.Find("Pack")].Parent);
        // Colours are compared by their red channel, written as a byte over 255.
        Assert.Equal(0x4C / 255f, f.Parts[f.Find("HatBand")].Material.Color.R);
        Assert.Equal(4, f.Parts.Count(p => p.Parent == staff)); // shaft, grip, brass collar, orb

        // Level 5 has its own colour, while levels 6 and -1 both give the same red, so levels on
        // either side of the table share one value.
        Assert.Equal(0xE6 / 255f, ExplorerFigure.BandColor(5).R);
        Assert.Equal(0xE3 / 255f, ExplorerFigure.BandColor(-1).R);
        Assert.Equal(ExplorerFigure.BandColor(6).R, ExplorerFigure.BandColor(-1).R);
    }

    [Fact]
    public void StaffHeadGrowsWithLevelAndIsEnlarged()
    {
        // Builds only the staff under a fresh joint and skips part 0, the joint itself, so the
        // list holds staff pieces only.
        List<Part> Staff(int level)
        {
            var f = new Figure("s");
            int j = f.Joint("Staff");
            ExplorerFigure.Staff(f, j, level);
            return Tree(f).Parts.Skip(1).ToList();
        }
        // The piece count rises from 2 at level 0 to 6 at levels 3 and 4, then settles at 5 for
        // levels 5 and 9.
        Assert.Equal(new[] { 2, 3, 4, 6, 6, 5, 5 }, new[] { 0, 1, 2, 3, 4, 5, 9 }.Select(l => Staff(l).Count));

        var plain = Staff(0);
        Near(new V3(.05f, .875f, .05f), plain[0].Scale);          // the shaft keeps its size
        Near(new V3(0, .725f, 0), plain[1].Position);             // knob on top
        // The knob's base size .09 times the 1.6 enlargement gives .144 on each axis.
        Near(V3.One * (.09f * 1.6f), plain[1].Scale);             // head parts above .6 are enlarged
        // Thin cylinders, under .03 high, are the rings; level 4 has three of them.
        var rings = Staff(4).Where(p => p.Shape == Shape.Cylinder && p.Scale.Y < .03f).ToList();
        // Only the top ring is enlarged, .07 × 1.6 = .112, and rounding to three decimals absorbs
        // float error.
        Assert.Equal(new[] { .07f, .07f, .112f }, rings.Select(r => (float)Math.Round(r.Scale.X, 3))); // only the ring above .6
        // At level 2 the fourth staff piece is the orb, which glows with the band colour at 60 %
        // strength.
        var orb = Staff(2)[3];
        Assert.Equal(Shape.Sphere, orb.Shape);
        Assert.Equal(ExplorerFigure.BandColor(2).R * .6f, orb.Material.Emission.R, 5);
    }

    [Fact]
    public void PeopleVariantsAndCreaturesFromText()
    {
        // The same text always gives the same variant: Anna the hatted man, Bertil the clerk, Dora the nightcap.
        var counts = new[] { "Anna", "Bertil", "Dora" }.Select(t => Tree(PeopleFigures.HistoricPerson(t)).Parts.Count).ToArray();
        // Each variant has its own part count, so a change in how text picks a variant shows up
        // here.
        Assert.Equal(new[] { 31, 22, 28 }, counts);
        var anna = PeopleFigures.HistoricPerson("Anna");
        // People are scaled to FigureHeight and have the photo flicker turned on.
        Assert.Equal((PeopleFigures.FigureHeight, true), (anna.NormalizeTo, anna.PhotoFlicker));

        // The Swedish text maps to the Nix kind, and the figure is named "Nix".
        var nix = PeopleFigures.Creature("Näcken i forsen");
        Assert.Equal(("Nix", PeopleFigures.FigureHeight), (Tree(nix).Name, nix.NormalizeTo));
        Assert.Equal(PeopleFigures.CreatureOutline.R, nix.Outline.Value.R);
        // Creature heights differ by kind: 1.0 for Gloson, 1.2 for Lindormen and 1.6 for
        // Bäckahästen, while the Nix uses FigureHeight.
        Assert.Equal(1.0f, PeopleFigures.Creature("Gloson").NormalizeTo);
        Assert.Equal(1.2f, PeopleFigures.Creature("Lindormen").NormalizeTo);
        Assert.Equal(1.6f, PeopleFigures.Creature("Bäckahästen").NormalizeTo);
    }

    [Fact]
    public void CreatureKindsFollowKeywordOrder()
    {
        Assert.Equal(CreatureFigures.Kind.KelpieHorse, CreatureFigures.KindOf("Bäckahästen vid bäcken")); // before the water words
        Assert.Equal(CreatureFigures.Kind.SeaMaiden, CreatureFigures.KindOf("Sjörået"));
        // Text holding words of several kinds still gives only one kind, so the order in which the
        // keywords are tested decides.
        Assert.Equal(CreatureFigures.Kind.Werewolf, CreatureFigures.KindOf("En varg och ett spöke"));
        Assert.Equal(CreatureFigures.Kind.Giant, CreatureFigures.KindOf("Jätten och huldran"));
        Assert.Equal(CreatureFigures.Kind.Devil, CreatureFigures.KindOf("Hin håle"));
        Assert.Equal(CreatureFigures.Kind.Nix, CreatureFigures.KindOf("Det som bor i sjön"));
        Assert.Equal(CreatureFigures.Kind.Lindworm, CreatureFigures.KindOf("en orm i gräset"));
        Assert.Equal(CreatureFigures.Kind.Troll, CreatureFigures.KindOf("en orm"));  // "orm " needs the space
        Assert.Equal(CreatureFigures.Kind.Gloso, CreatureFigures.KindOf("Övernaturliga djur"));
        // Null text falls back to Troll, the same result as text that matches no keyword.
        Assert.Equal(CreatureFigures.Kind.Troll, CreatureFigures.KindOf(null));
        // Every defined Kind must build a well-formed tree.
        foreach (var k in Enum.GetValues<CreatureFigures.Kind>()) Tree(CreatureFigures.Build(k));
        // A value outside the enum builds a Troll, as the equal part count shows.
        Assert.Equal(CreatureFigures.Troll().Parts.Count, CreatureFigures.Build((CreatureFigures.Kind)99).Parts.Count);
    }

    [Fact]
    public void VehiclesFollowEraSizeAndType()
    {
        // A fixed seed keeps the random pedestrian and street vehicle choices the same on every
        // run.
        var rnd = new Random(3);
        foreach (var f in new[] { VehicleFigures.Rowboat(), VehicleFigures.Boat(2), VehicleFigures.Boat(4), VehicleFigures.Balloon(1), VehicleFigures.Plane(1),
            VehicleFigures.Diligence(), VehicleFigures.Pedestrian(1700, rnd), VehicleFigures.Pedestrian(2000, rnd), VehicleFigures.StreetVehicle(1850, rnd), VehicleFigures.StreetVehicle(2000, rnd) })
            Tree(f);
        Assert.Equal(new[] { 15, 11, 7 }, new[] { 50f, 30, 15 }.Select(len => Tree(VehicleFigures.Ship(1700, len, 8, 0)).Parts.Count)); // three, two or one mast
        Assert.Equal(5, Tree(VehicleFigures.Ship(1700, 8, 3, 36)).Parts.Count); // small old boats get the generic hull with a sail
        // The 1900 submarine has 13 parts against 6 for the 2000 one, so the year picks the model.
        Assert.Equal((13, 6), (Tree(VehicleFigures.Submarine(1900)).Parts.Count, Tree(VehicleFigures.Submarine(2000)).Parts.Count));
        Assert.Equal(new[] { 4, 7, 4, 3 }, new[] { (2000, true), (1850, false), (1900, false), (2000, false) }.Select(x => Tree(VehicleFigures.Transit(x.Item1, x.Item2)).Parts.Count));

        // Airship returns the model together with its length and width through out parameters: 22
        // by 22 for the 1850 balloon and 90 by 16 for the 1950 zeppelin, which also turns shadows
        // off.
        var balloon = VehicleFigures.Airship(1850, true, out float l1, out float w1);
        var zeppelin = VehicleFigures.Airship(1950, true, out float l2, out float w2);
        Assert.Equal((22f, 22f, 90f, 16f, true), (l1, w1, l2, w2, Tree(zeppelin).NoShadows));
        Assert.Equal(10, Tree(balloon).Parts.Count);
        Assert.True(VehicleFigures.StreetVehicle(1850, new Random(1)).Find("Wheel") >= 0);
    }

    [Fact]
    public void WellStyleFollowsYear()
    {
        // The bounds sit at 1880 and 1940, and year 0 gives Windlass rather than Sweep.
        Assert.Equal(new[] { WellFigures.WellStyle.Windlass, WellFigures.WellStyle.Sweep, WellFigures.WellStyle.Windlass, WellFigures.WellStyle.Windlass, WellFigures.WellStyle.Pump },
            new[] { 0, 1879, 1880, 1939, 1940 }.Select(WellFigures.StyleFor));
        // Year 0 gives a 10-part well against 7 parts for 1800, which matches the sweep style that
        // StyleFor gives 1800.
        Assert.Equal(new[] { 7, 10, 6 }, new[] { 1800, 0, 1950 }.Select(y => Tree(WellFigures.Well(y)).Parts.Count));
        // The overload that takes a style names the figure "Brunn".
        Assert.Equal("Brunn", WellFigures.Well(WellFigures.WellStyle.Pump).Name);
        // Each style has its own coin height: 4.3 for Sweep, 3.2 for Windlass and 2.0 for Pump.
        Assert.Equal((4.3f, 3.2f, 2.0f), (WellFigures.CoinHeight(WellFigures.WellStyle.Sweep), WellFigures.CoinHeight(WellFigures.WellStyle.Windlass), WellFigures.CoinHeight(WellFigures.WellStyle.Pump)));
    }

    /// <summary>Every triangle faces the way its vertex normals point (the engine's winding), degenerate ones aside.</summary>
    static void Outward(MeshData m)
    {
        for (int i = 0; i < m.Triangles.Length; i += 3)
        {
            int a = m.Triangles[i], b = m.Triangles[i + 1], c = m.Triangles[i + 2];
            // The face normal is the cross product of two edges, so its direction follows the
            // order of the indices.
            var n = V3.Cross(m.Positions[b] - m.Positions[a], m.Positions[c] - m.Positions[a]);
            // Triangles whose cross product is nearly zero are skipped. Every other triangle must
            // agree with the sum of its three vertex normals, and a failure message names the mesh
            // key and the triangle number.
            if (n.Length > 1e-5f) Assert.True(V3.Dot(n, m.Normals[a] + m.Normals[b] + m.Normals[c]) > 0, $"{m.Key} triangle {i / 3}");
        }
    }

    [Fact]
    public void PrimitiveMeshesAreCachedClosedAndFacingOut()
    {
        var s = FigMesh.Sphere;
        // Sphere must return the same instance on each read.
        Assert.Same(s, FigMesh.Sphere);
        // 2304 indices make 768 triangles.
        Assert.Equal(("sphere", 425, 2304), (s.Key, s.VertexCount, s.Triangles.Length));
        // Every vertex lies at radius 0.5, so doubling a position gives its unit normal, which the
        // next line checks.
        Assert.All(s.Positions, p => Assert.Equal(0.5f, p.Length, 4));
        Assert.All(Enumerable.Range(0, s.VertexCount), i => Near(s.Positions[i] * 2, s.Normals[i]));
        Outward(s);

        var cap = FigMesh.Capsule;
        Assert.Equal(306, cap.VertexCount);
        // The capsule spans y from -1 to 1.
        Assert.Equal(-1, cap.Positions.Min(p => p.Y), 5);
        Assert.Equal(1, cap.Positions.Max(p => p.Y), 5);
        Outward(cap);
        Assert.Equal(126, FigMesh.Cylinder.VertexCount);
        Outward(FigMesh.Cylinder);

        var cube = FigMesh.Cube;
        // 324 indices make 108 triangles, and the cube spans -0.5 to 0.5.
        Assert.Equal((96, 324), (cube.VertexCount, cube.Triangles.Length));
        Assert.Equal(-0.5, cube.Positions.Min(p => p.X), 5);
        Assert.Equal(0.5, cube.Positions.Max(p => p.Z), 5);
        Outward(cube);

        // Shape.Mesh returns the part's own Mesh, and a default Part resolves to null.
        var part = new Part { Shape = Shape.Mesh, Mesh = cube };
        Assert.Equal((s, cap, cube, null), (Figure.MeshFor(new Part { Shape = Shape.Sphere }), Figure.MeshFor(new Part { Shape = Shape.Capsule }), Figure.MeshFor(part), Figure.MeshFor(new Part())));
    }

    [Fact]
    public void RoundedBoxesClampTheirRadiusAndShareByKey()
    {
        var b = FigMesh.RoundedBox(new V3(.13f, .08f, .22f), .035f);
        // The key is built from the three sizes, the radius and a final field of 3, so the same
        // inputs return the cached instance.
        Assert.Equal(("rbox0.13|0.08|0.22|0.035|3", 384), (b.Key, b.VertexCount));
        Assert.Same(b, FigMesh.RoundedBox(new V3(.13f, .08f, .22f), .035f));
        Outward(b);
        // Every vertex normal points away from the box centre.
        Assert.All(Enumerable.Range(0, b.VertexCount), i => Assert.True(V3.Dot(b.Positions[i], b.Normals[i]) > 0));

        var flat = FigMesh.RoundedBox(new V3(1, .1f, 1), .5f); // radius clamped under half the thinnest side
        // The requested .5 becomes .049, just under half of the .1 thickness.
        Assert.EndsWith("|0.049|3", flat.Key);
        Assert.Equal(-.05, flat.Positions.Min(p => p.Y), 5);
        Assert.Equal(.05, flat.Positions.Max(p => p.Y), 5);
        Assert.Equal(.5f, flat.Positions.Max(p => p.X), 5);
        // A request of .3 also clamps to .049, so it shares the key and the cached mesh.
        Assert.Same(flat, FigMesh.RoundedBox(new V3(1, .1f, 1), .3f));
    }

    [Fact]
    public void LathesRevolveProfilesAndFoldHems()
    {
        var prof = new[] { new V2(.5f, 0), new V2(.3f, .5f), new V2(.1f, 1) };
        var l = FigMesh.Lathe(prof, 8);
        // 8 segments give 9 columns of 3 profile rows, which is 27 vertices, and 2 bands of quads
        // × 8 segments × 6 indices is 96 indices.
        Assert.Equal((27, 8 * 2 * 6), (l.VertexCount, l.Triangles.Length));
        Assert.Equal(2 * l.Triangles.Length, FigMesh.Lathe(prof, 8, true).Triangles.Length); // the back side repeats every quad
        Assert.Same(l, FigMesh.Lathe(new[] { new V2(.50001f, 0), new V2(.3f, .5f), new V2(.1f, 1) }, 8)); // keys hold four decimals
        Outward(l);
        // .3 is the mean of the profile radii .5, .3 and .1.
        Assert.Equal(2 * (float)Math.PI * .3f, l.Uvs[^1].X, 4); // U runs once round the mean circumference

        // The profile is a straight radius-.5 wall, so any change of radius comes from the folds.
        var folds = FigMesh.LatheFolds(new[] { new V2(.5f, 0), new V2(.5f, 1) }, 16, 4, .1f);
        float R(V3 p) => (float)Math.Sqrt(p.X * p.X + p.Z * p.Z);
        var hem = folds.Positions.Where(p => p.Y == 0).Select(R).ToList();
        Assert.All(folds.Positions.Where(p => p.Y == 1), p => Assert.Equal(.5f, R(p), 5)); // the neckline stays round
        Assert.InRange(hem.Max() - hem.Min(), .05f, .15f);                                // the hem ruffles

        Assert.Equal(33 * 9, FigMesh.Brim(.2f, .365f, .035f).VertexCount);

        var n = FigMesh.SmoothNormals(new[] { new V3(0, 0, 0), new V3(0, 1, 0), new V3(1, 0, 0), new V3(5, 5, 5) }, new[] { 0, 1, 2 });
        // The triangle (0,0,0), (0,1,0), (1,0,0) has the face normal -Z under this winding, and
        // each of its vertices takes it.
        Near(new V3(0, 0, -1), n[0]);
        Near(new V3(0, 0, -1), n[2]);
        Near(V3.Zero, n[3]); // unused vertex
    }

    [Fact]
    public void ClothTexturesAreBuiltOncePerKind()
    {
        var linen = ClothTextures.Get(ClothKind.Linen);
        // Get caches one texture set per kind.
        Assert.Same(linen, ClothTextures.Get(ClothKind.Linen));
        int px = ClothTextures.Size * ClothTextures.Size;
        // Albedo and Normal hold four bytes per pixel, and Height holds one float per pixel.
        Assert.Equal((px * 4, px * 4, px), (linen.Albedo.Length, linen.Normal.Length, linen.Height.Length));
        Assert.All(linen.Height, h => Assert.InRange(h, 0f, 1f));
        // On every linen pixel red is at least 204, alpha is 255 and red equals blue.
        Assert.True(Enumerable.Range(0, px).All(i => linen.Albedo[i * 4] >= 204 && linen.Albedo[i * 4 + 3] == 255 && linen.Albedo[i * 4] == linen.Albedo[i * 4 + 2]));
        Assert.True(ClothTextures.Get(ClothKind.Skin).Albedo.Where((v, i) => i % 4 == 0).All(v => v >= 239)); // skin stays light
        // Different kinds must not share a height field.
        Assert.NotEqual(linen.Height, ClothTextures.Get(ClothKind.Wool).Height);

        Assert.Equal((14f, 6f, .38f, .35f, 1f), (ClothKinds.Tiling(ClothKind.Linen), ClothKinds.Tiling(ClothKind.Skin), ClothKinds.Smoothness(ClothKind.Leather),
            ClothKinds.BumpScale(ClothKind.Skin), ClothKinds.BumpScale(ClothKind.Wool)));
    }

    [Fact]
    public void NormalMapsComeFromWrappedHeightGradients()
    {
        var flat = ClothTextures.NormalFromHeight(Enumerable.Repeat(.5f, 16).ToArray(), 4, 2);
        // A flat field encodes a straight-up normal as 127, 127, 255 with alpha 255.
        Assert.Equal(new byte[] { 127, 127, 255, 255 }, flat.Take(4));
        // height rising along x: 0, .1, .2, .3 in every row
        var ramp = ClothTextures.NormalFromHeight(Enumerable.Range(0, 16).Select(i => i % 4 * .1f).ToArray(), 4, 2);
        // Pixels are four bytes each, so index 4 is the red byte of x = 1.
        Assert.True(ramp[4] < 127);      // x = 1 leans away from the slope
        Assert.True(ramp[0] > 127);      // x = 0 wraps to x = 3, where the height drops back
        Assert.Equal(127, ramp[1]);      // nothing changes along z
    }

    /// <summary>
    /// Gives the rotation angle in degrees as 2·acos(|W|), with |W| capped at 1 so rounding cannot
    /// push acos out of range.
    /// </summary>
    static float Angle(Quat q) => 2 * (float)Math.Acos(Math.Min(1, Math.Abs(q.W))) * 180 / (float)Math.PI;

    [Fact]
    public void ExplorerWalkSwingsLimbsWithSpeed()
    {
        var p = new ExplorerPose(7);
        // A step of .1 s at speed 2.5 gives phase .8 and amplitude .5; swimming with the same
        // input gives phase .48, 60 % as much.
        p.Walk(0.1f, 2.5f, false);
        Assert.Equal((0.5f, 0.8f), (p.Amp, p.Phase));
        // The leg swing is sin(phase) × 38° × amplitude, and the quaternion X of a rotation about
        // X is the sine of half that angle.
        float a = (float)(Math.Sin(0.8) * 38 * 0.5); // 13.63 degrees
        Assert.Equal(Math.Sin(a / 2 * Math.PI / 180), p.LegL.X, 5);
        // The right leg mirrors the left.
        Assert.Equal(-p.LegL.X, p.LegR.X, 6);
        // The body bobs above 1.12 by |cos(phase)| × .02.
        Assert.Equal(1.12 + Math.Abs(Math.Cos(0.8)) * 0.02, p.BodyY, 5);

        var swim = new ExplorerPose(7);
        swim.Walk(0.1f, 2.5f, true);
        Assert.Equal(0.48f, swim.Phase, 5);

        var fast = new ExplorerPose(7);
        fast.Walk((float)Math.PI / 20, 10, false); // amp 1, phase π (no swing): the staff arm hangs 10° back
        Assert.Equal(1f, fast.Amp);
        Assert.Equal(0, Angle(fast.LegL), 3);
        Assert.Equal(10, Angle(fast.ArmR), 3);

        var still = new ExplorerPose(7);
        // Zero speed leaves the legs unrotated.
        still.Walk(0.1f, 0, false);
        Assert.Equal(0, Angle(still.LegL), 4);
    }

    [Fact]
    public void ExplorerLifeBreathesBlinksAndLagsThePack()
    {
        var p = new ExplorerPose(7);
        p.Life(0.07f, 5f, 1.22f, 0, 0); // past the first blink time, half-way through the blink
        // Half-way through a blink the eye reads .08 open, and a further .07 s reopens it fully.
        Assert.Equal(0.08f, p.EyeOpen);
        Near(new V3(0, 1.57f, 0), p.NeckPos);
        Assert.Equal((1.12f + 0.1f * 0.56f - 1.22f) * 0.8f, p.PackPos.Y, 4); // the pack trails the body
        // Same step as before at a later time, so only the blink changes.
        p.Life(0.07f, 5.07f, 1.22f, 0, 0);
        Assert.Equal(1, p.EyeOpen, 4);

        var swimmer = new ExplorerPose(7);
        swimmer.Life(0.02f, 1f, 1.12f, 1, 0); // swimming stops the breathing
        // A swimmer's body keeps scale one and no rotation.
        Assert.Equal(V3.One, swimmer.BodyScale);
        Assert.Equal(0, Angle(swimmer.BodyRot), 4);
    }

    [Fact]
    public void LifeStateFlickersHoldsAndSpins()
    {
        var s = new FigureLifeState();
        s.Step(1f);
        float flick = s.Flicker;
        // Flicker lands in one of two bands, around 1 or around 1.6.
        Assert.True(flick is >= .85f and <= 1.15f or >= 1.45f and <= 1.75f);
        Assert.InRange(s.EyeGlow, .15f, 1.1f);
        Assert.Equal(1f, s.SheetScale.Y);
        Assert.InRange(s.SheetScale.X, .97f, 1.03f);
        var swirl = s.SwirlRot;
        // Only .01 s later, so the held value must not change.
        s.Step(1.01f);
        Assert.Equal(flick, s.Flicker); // held for at least 60 ms
        s.Step(2f);
        // The dot product of two unit quaternions is the cosine of half the angle between them, so
        // one second at 60° gives cos 30°.
        float dot = swirl.X * s.SwirlRot.X + swirl.Y * s.SwirlRot.Y + swirl.Z * s.SwirlRot.Z + swirl.W * s.SwirlRot.W;
        Assert.Equal(Math.Cos(30 * Math.PI / 180), Math.Abs(dot), 3); // 60° a second about Y

        // At input 1 the propeller has turned 160°.
        Assert.Equal(160, Angle(VehicleMotion.Propeller(1)), 2);
        var (up, low) = VehicleMotion.Legs(1.3f, 0);
        // At speed 0 both leg rotations are zero.
        Assert.Equal(0, Angle(up) + Angle(low), 4);
        Assert.Equal(28, Angle(VehicleMotion.Legs((float)Math.PI / 2, 5).upper), 3); // speed clamps to 1
    }
}
