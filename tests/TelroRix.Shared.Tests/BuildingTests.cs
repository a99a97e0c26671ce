using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using TelroRix.Shared.World;
using Xunit;
using static TelroRix.Shared.Tests.MvtWriter;

namespace TelroRix.Shared.Tests;

public class BuildingTests
{
    const int Z = 14, X = 9014, Y = 4818;

    static OsmBuilding B(params (string K, string V)[] tags)
    {
        var b = new OsmBuilding();
        foreach (var (k, v) in tags) b.Tags[k] = v;
        return b;
    }

    static BuildingSpec Spec(OsmBuilding b, double area = 100, double halfWidth = 5, BuildingKind ctx = BuildingKind.Default, int seed = 0, int? year = null)
        => OsmBuildings.Spec(b, area, halfWidth, ctx, seed, year);

    [Fact]
    public void SpecTurnsTagsIntoHeightsRoofAndPalette()
    {
        var s = Spec(B(("building", "house"), ("building:levels", "2"), ("roof:shape", "gabled"), ("start_date", "1890s"),
            ("roof:direction", "SW"), ("building:colour", "#B85C42")), area: 120);
        Assert.Equal((1895, Era.Historicism, BuildingKind.House, RoofShape.Gabled, true, true, false), (s.Year, s.Era, s.Kind, s.Shape, s.ShapeTagged, s.HeightTagged, s.RoofHeightTagged));
        Assert.Equal(225, s.Direction);
        Assert.Equal(0, s.MinHeight);
        Assert.Equal(6.4, s.Eaves, 9);      // two storeys of 3.2 m
        Assert.Equal(3.5, s.RoofHeight, 9); // 0.7 × half width
        Assert.Equal(2, s.Wall);            // the palette entry of that very colour
        Assert.Equal(1, s.Roof);            // a historicist roof for seed 0
    }

    [Fact]
    public void SpecHeightRules()
    {
        // height is the ridge; an untagged roof takes at most 60 % of it
        var s = Spec(B(("building", "yes"), ("height", "10")), halfWidth: 10);
        Assert.Equal((6, 4), (s.RoofHeight, s.Eaves));
        s = Spec(B(("building", "yes"), ("height", "10"), ("roof:height", "2")), halfWidth: 10);
        Assert.Equal((2, 8), (s.RoofHeight, s.Eaves));
        Assert.Equal(6.4, Spec(B(("building", "yes"), ("building:min_level", "2"))).MinHeight, 9);
        Assert.Equal(3, Spec(B(("building", "yes"), ("building:min_level", "2"), ("min_height", "3 m"))).MinHeight);
        Assert.Equal(0.3, Spec(B(("building", "yes"), ("building:levels", "0"))).Eaves, 9);
        Assert.Equal(10.0584, Spec(B(("building", "yes"), ("height", "33ft")), area: 20).Eaves, 9);
        // an untagged canopy is lifted and keeps a thin slab
        s = Spec(B(("building", "roof")), area: 50);
        Assert.Equal((6.0, 6.4, 0.0), (Math.Round(s.MinHeight, 9), Math.Round(s.Eaves, 9), s.RoofHeight));
    }

    [Fact]
    public void SpecKindAndRoofRules()
    {
        Assert.Equal(BuildingKind.House, Spec(B(("building", "yes")), ctx: BuildingKind.House).Kind);
        Assert.Equal(BuildingKind.Default, Spec(B(("building", "yes"), ("building:levels", "3")), ctx: BuildingKind.House).Kind);
        Assert.Equal(BuildingKind.Default, Spec(B(("building", "yes"), ("height", "12")), ctx: BuildingKind.House).Kind);
        var church = Spec(B(("building", "yes"), ("amenity", "place_of_worship"), ("start_date", "1700")));
        Assert.Equal((BuildingKind.Church, -1, -1), (church.Kind, church.Wall, church.Roof));

        var flat = Spec(B(("building", "yes"), ("roof:shape", "flat"), ("roof:height", "3")));
        Assert.Equal((0.0, true), (flat.RoofHeight, flat.RoofHeightTagged));
        Assert.Equal(2.88, Spec(B(("building", "house"), ("roof:levels", "1"))).RoofHeight, 9);
        Assert.Equal(RoofShape.Flat, Spec(B(("building", "yes"), ("start_date", "1960")), area: 300).Shape); // modern and large
        Assert.Equal(RoofShape.Hipped, Spec(B(("building", "yes")), area: 300).Shape);
        Assert.Equal(4.725, Spec(B(("building", "house"), ("start_date", "1920"))).RoofHeight, 9); // romantic roofs are steeper

        Assert.Equal((1700, Era.Classic), (Spec(B(("building", "yes")), year: 1700).Year, Spec(B(("building", "yes")), year: 1700).Era));
        Assert.Equal(1920, Spec(B(("building", "yes"), ("start_date", "1920")), year: 1700).Year);
    }

    [Fact]
    public void SpecPaletteFollowsColourMaterialAndEra()
    {
        Assert.Equal(13, Spec(B(("building", "yes"), ("building:colour", "#B85C42"), ("building:material", "wood"))).Wall); // wood snaps to wood tones
        Assert.Equal(4, Spec(B(("building", "yes"), ("building:colour", "#F1EEE6"))).Wall);   // entry 7 is never picked
        Assert.Equal(10, Spec(B(("building", "yes"), ("building:material", "brick"))).Wall);
        Assert.Equal(14, Spec(B(("building", "yes"), ("building:material", "wood")), seed: 2).Wall);
        Assert.Equal(0, Spec(B(("building", "yes"), ("roof:material", "copper"))).Roof);
        // small houses of unknown era get wood walls, except for seeds divisible by three
        Assert.Equal((13, -1), (Spec(B(("building", "house")), seed: 1).Wall, Spec(B(("building", "house")), seed: 3).Wall));
    }

    [Fact]
    public void TagValuesParse()
    {
        Assert.Equal(Era.Romantic, OsmBuildings.EraFrom("Jugendstil", 1700));
        Assert.Equal(new Era?[] { Era.Medieval, Era.Classic, Era.Historicism, Era.Romantic, Era.Modern, Era.Contemporary, null },
            new int?[] { 1500, 1700, 1880, 1920, 1960, 1990, null }.Select(y => OsmBuildings.EraFrom("unknown", y)));

        Assert.Equal(new RoofShape?[] { RoofShape.Gabled, RoofShape.Skillion, RoofShape.Round, RoofShape.Hipped, RoofShape.Gambrel, RoofShape.Onion, null, null },
            new[] { "saltbox", "lean_to", "barrel", "side_half-hipped", "gimbrelled", "onion", "weird", null }.Select(OsmBuildings.ParseShape));

        Assert.Equal((0xD3 / 255.0, 0xD3 / 255.0, 0xD3 / 255.0), OsmBuildings.ParseColour(" Light_Grey"));
        Assert.Equal((1.0, 1.0, 1.0), OsmBuildings.ParseColour("#fff"));
        Assert.Equal((0xC0 / 255.0, 0x39 / 255.0, 0x2B / 255.0), OsmBuildings.ParseColour("Red"));
        Assert.All(new[] { "#zzzzzz", "#12345", "mauve", "" }, c => Assert.Null(OsmBuildings.ParseColour(c)));

        Assert.Equal(new double?[] { 5, 2.5, -3, null, null }, new[] { "5 m", "2,5", "-3", ".", "abc" }.Select(OsmBuildings.Num));
        Assert.Equal(3.048, OsmBuildings.Length("10'")!.Value, 9);
        Assert.Equal(10.0584, OsmBuildings.Length("33ft")!.Value, 9);
    }

    [Fact]
    public void RegisterFillsOnlyMissingTags()
    {
        var b = B(("building:colour", "white"));
        OsmBuildings.FillFromRegister(b, new BbrBuilding { Material = "Putsad tegel", Colour = "Röd" });
        Assert.Equal(("brick", "white"), (b.Get("building:material"), b.Get("building:colour")));
        b = B();
        OsmBuildings.FillFromRegister(b, new BbrBuilding { Material = "Trä, panel", Colour = "Ljusgul" });
        Assert.Equal(("wood", "#E6C98A"), (b.Get("building:material"), b.Get("building:colour")));
        b = B();
        OsmBuildings.FillFromRegister(b, new BbrBuilding { Material = "Okänt", Colour = "Blå" });
        OsmBuildings.FillFromRegister(b, null);
        Assert.Empty(b.Tags);
    }

    static List<List<MvtPoint>> Sq(int x, int y, int d) =>
        [[new(x, y), new(x + d, y), new(x + d, y + d), new(x, y + d)]];

    [Fact]
    public void ContextClassifiesByPoiThenLanduseThenSize()
    {
        var ctx = BuildingContext.From(MvtReader.Read(new MvtWriter()
            .Layer("poi", 512, Point(1, 128, 128, ("class", "place_of_worship")), Point(2, 400, 100, ("class", "bus")),
                Point(3, 480, 480, ("class", "tower"), ("subclass", "chapel")))
            .Layer("landuse", 1024, Polygon(4, [500, 0, 1000, 0, 1000, 250, 500, 250], ("class", "industrial")),
                Polygon(5, [0, 500, 500, 500, 500, 1000, 0, 1000], ("class", "residential")))
            .ToArray()), 4096);

        Assert.Equal(BuildingKind.Church, ctx.Classify(Sq(1000, 1000, 50), 30, 1000)); // poi at 1024,1024 in building units
        Assert.Equal(BuildingKind.Church, ctx.Classify(Sq(3800, 3800, 50), 6, 100)); // by subclass
        Assert.Equal(BuildingKind.Industrial, ctx.Classify(Sq(2500, 400, 100), 6, 100));
        Assert.Equal(BuildingKind.House, ctx.Classify(Sq(500, 2500, 50), 6, 120));
        Assert.Equal(BuildingKind.Default, ctx.Classify(Sq(500, 2500, 50), 12, 120)); // too tall for a house
        Assert.Equal(BuildingKind.House, ctx.Classify(Sq(3000, 1500, 50), 9, 260));
        Assert.Equal(BuildingKind.Default, ctx.Classify(Sq(3000, 1500, 50), 9, 300));
        Assert.Equal(BuildingKind.Default, ctx.Classify([], 3, 50));
    }

    static (double, double) At(int px, int py) => WebMercator.TileToLatLon(Z, X, Y, px / 4096.0, py / 4096.0);

    // F1 is a 30 m square, F2 a 6 m one; a unit is about 0.305 m here
    static List<Footprint> Footprints() => BuildingFootprints.FromTile(MvtReader.Read(new MvtWriter()
        .Layer("building", Polygon(1, [1000, 1000, 1100, 1000, 1100, 1100, 1000, 1100], ("render_height", 12.0)),
            Polygon(2, [2000, 1000, 2020, 1000, 2020, 1020, 2000, 1020]),
            Polygon(3, [1000, 1000, 1100, 1000, 1100, 1100, 1000, 1100], ("hide_3d", true)),
            Line(4, [0, 0, 100, 100]))
        .Layer("transportation_name", Line(5, [900, 1150, 1200, 1150], ("name", "Main St"), ("name:sv", "Storgatan")), Line(6, [900, 1060, 1200, 1060]))
        .Layer("housenumber", Point(7, 1050, 1050, ("housenumber", "3")), Point(8, 1060, 1060, ("housenumber", "5")),
            Point(9, 2030, 1010, ("housenumber", "7")), Point(10, 3000, 3000, ("housenumber", "9")))
        .Layer("poi", Point(11, 1020, 1020, ("class", "bus"), ("name", "Hållplats")),
            Point(12, 1030, 1030, ("class", "lodging"), ("name", "Hotel"), ("name:sv", "Hotell Kung")),
            Point(13, 1040, 1040, ("class", "cafe"), ("name", "Kafé")))
        .ToArray()), Z, X, Y);

    [Fact]
    public void FootprintsTakeNumbersStreetsAndNames()
    {
        var list = Footprints();
        Assert.Equal(2, list.Count); // the hide_3d copy and the line are left out
        var (f1, f2) = (list[0], list[1]);
        Assert.Equal(12, f1.Height);
        // the ring closes on its first corner, which counts twice in the mean
        var corners = new[] { At(1000, 1000), At(1100, 1000), At(1100, 1100), At(1000, 1100), At(1000, 1000) };
        Assert.Equal(5, f1.Ring.Count);
        Assert.Equal(corners.Average(c => c.Item1), f1.CenterLat, 9);
        Assert.Equal(corners.Average(c => c.Item2), f1.CenterLon, 9);
        Assert.Equal(("3", "Storgatan", "Storgatan 3"), (f1.Number, f1.Street, f1.Address));
        Assert.Equal(("Hotell Kung", "lodging"), (f1.Name, f1.PoiClass));
        // the point 3 m beside the small house takes its number; no named street within 40 m
        Assert.Equal(("7", null, "7"), (f2.Number, f2.Street, f2.Address));
        Assert.Null(f2.Name);
    }

    [Fact]
    public void RegisterEntriesGoToTheirBuildings()
    {
        var list = Footprints();
        BbrBuilding R(int px, int py, int? year = null, bool prot = false)
        { var (la, lo) = At(px, py); return new BbrBuilding { Lat = la, Lon = lo, BuiltFrom = year, Protected = prot, Name = "R" + px + py }; }
        var withYear = R(1040, 1040, 1900);
        var near = R(2010, 1040); // 9 m from the small house's centre, outside its walls
        BuildingFootprints.AttachRegister(list, [R(1050, 1050), withYear, R(1060, 1060, 1950), near, R(3000, 3000)]);
        Assert.Same(withYear, list[0].Register);
        Assert.Same(near, list[1].Register);
        var listed = R(1070, 1070, null, true);
        BuildingFootprints.AttachRegister(list, [listed]);
        Assert.Same(listed, list[0].Register);
    }

    [Fact]
    public void FootprintLookupsAlongRaysAndWalls()
    {
        var list = Footprints();
        var (la, lo) = At(900, 1050);
        Assert.Same(list[0], BuildingFootprints.Hit(list, la, lo, 90, 100, out double m));
        Assert.Equal(32, m); // the wall is 30.5 m east, sampled every 2 m
        (la, lo) = At(1050, 1010);
        Assert.Same(list[1], BuildingFootprints.Hit(list, la, lo, 90, 400, out m)); // the building it starts in is skipped
        Assert.Equal(290, m);
        Assert.Null(BuildingFootprints.Hit(list, la, lo, 0, 100, out _));

        Assert.Same(list[0], BuildingFootprints.HouseFor(list, la, lo, 6));
        (la, lo) = At(2030, 1010);
        Assert.Same(list[1], BuildingFootprints.HouseFor(list, la, lo, 6));
        Assert.Null(BuildingFootprints.HouseFor(list, la, lo, 2));
        var (ea, eo) = BuildingFootprints.NearestEdgePoint(list[1], la, lo);
        Assert.Equal(At(2020, 1010).Item1, ea, 7);
        Assert.Equal(At(2020, 1010).Item2, eo, 7);
    }

    [Fact]
    public void RegisterNamesAreUpperCaseNamesAndKindsTheRest()
    {
        Assert.Equal("Klara Kyrka", BuildingFootprints.RegisterName(" KLARA KYRKA "));
        Assert.Equal("S:t Johannes Kyrka och Skola", BuildingFootprints.RegisterName("S:T JOHANNES KYRKA OCH SKOLA"));
        Assert.All(new[] { "STOCKHOLM 1:23", "Skola", "AB", null }, s => Assert.Null(BuildingFootprints.RegisterName(s)));
        Assert.Equal("Skola", BuildingFootprints.RegisterKind(" Skola"));
        Assert.All(new[] { "Ej utrett", "KYRKA", "" }, s => Assert.Null(BuildingFootprints.RegisterKind(s)));
    }
}
