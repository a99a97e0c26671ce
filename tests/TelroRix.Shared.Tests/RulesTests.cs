/*
 * Pins down the game's pure rule helpers with fixed inputs and hand-worked expected values:
 * levels, feature gates, place kinds, content labels, collections, seasons, riddles, the figure
 * radar, guide locks and progress, view limits, wells and badge geometry. Almost every check calls
 * a static helper, so the facts share no state and need no call order. The two GuideProgress facts
 * mutate an object, but each parses its own copy from the Progress constant.
 */
using TelroRix.Shared.Game;
using TelroRix.Shared.Models;
using Xunit;
using Feature = TelroRix.Shared.Game.FeatureGate.Feature;

namespace TelroRix.Shared.Tests;

public class RulesTests
{
    [Fact]
    public void LevelsComeFromScoreLimits()
    {
        // With the default limits a score at or above a limit reaches that level: 99 gives 0, 100
        // gives 1 and 1600 gives 2. The level stops at 4, so 99999 is still 4 even though the top
        // range ends at 28000.
        Assert.Equal(new[] { 0, 1, 1, 2, 4, 4 }, new[] { 99, 100, 1599, 1600, 12600, 99999 }.Select(s => LevelRules.FromScore(s, null)));
        // 35 has passed the limits 10, 20 and 30 but not 40, so the level is 3.
        Assert.Equal(3, LevelRules.FromScore(35, new[] { 10, 20, 30, 40 }));
        // 150 lies between the default limits 100 and 1600.
        Assert.Equal(1, LevelRules.FromScore(150, new[] { 1, 2 })); // too few limits: the defaults
        // Range returns a level's lower and upper score bounds.
        Assert.Equal((0, 100), LevelRules.Range(0, null));
        Assert.Equal((12600, 28000), LevelRules.Range(4, null));
        // Levels out of range are clamped: 9 reads as the top level 4 and, below, -3 as level 0.
        Assert.Equal((12600, 28000), LevelRules.Range(9, null));
        Assert.Equal((0, 100), LevelRules.Range(-3, null));
        // With four custom limits the top level starts at the fourth limit and has no upper bound,
        // which is returned as -1.
        Assert.Equal((40, -1), LevelRules.Range(4, new[] { 10, 20, 30, 40 }));
        Assert.Equal((40, -1), LevelRules.Range(4, new[] { 10, 20, 30, 40, 35 })); // a fifth limit below the fourth is no top
        // Each level must have a display-name key.
        Assert.Equal(LevelRules.Count, LevelRules.NameKeys.Length);
    }

    [Fact]
    public void FeatureGatesOpenByLevelSettingsAndBypass()
    {
        Assert.Equal(new[] { 1, 1, 2, 3, 0, 0 }, // hunts and guide have no level of their own
            new[] { Feature.Claim, Feature.Collections, Feature.Underworld, Feature.Coop, Feature.Hunts, Feature.Guide }.Select(FeatureGate.DefaultMinLevel));
        // The settings keys carry the feature's own name.
        Assert.Equal(("Feature_Claim_MinLevel", "Feature_Coop_MinLevel", "FeatureNew_Hunts", "FeatureNewDesc_Guide"),
            (FeatureGate.RuleKey(Feature.Claim), FeatureGate.RuleKey(Feature.Coop), FeatureGate.NewTitleKey(Feature.Hunts), FeatureGate.NewDescKey(Feature.Guide)));

        // Arguments after the level: the settings override (-1 means none), two story numbers for
        // the bypass, test mode and whether the feature was opened before. Here level 2 is below
        // the co-op default of 3 with no override.
        Assert.False(FeatureGate.IsOpen(Feature.Coop, 2, -1, -1, 0, false, false));
        Assert.True(FeatureGate.IsOpen(Feature.Coop, 3, -1, -1, 0, false, false));
        Assert.True(FeatureGate.IsOpen(Feature.Coop, 0, 0, -1, 0, false, false));  // setting 0 opens for all
        // Claim's default is 1, but a setting of 4 keeps level 3 out.
        Assert.False(FeatureGate.IsOpen(Feature.Claim, 3, 4, -1, 0, false, false)); // setting raises the bar
        Assert.True(FeatureGate.IsOpen(Feature.Coop, 0, -1, -1, 0, true, false));   // test mode
        Assert.True(FeatureGate.IsOpen(Feature.Coop, 0, -1, -1, 0, false, true));   // opened before
        // Together with the next two lines: the bypass opens when the first story number does not
        // exceed the second, and a second number of 0 opens nothing.
        Assert.True(FeatureGate.IsOpen(Feature.Coop, 0, -1, 100, 100, false, false)); // story up to the bypass cid
        Assert.False(FeatureGate.IsOpen(Feature.Coop, 0, -1, 101, 100, false, false));
        Assert.False(FeatureGate.IsOpen(Feature.Coop, 0, -1, 50, 0, false, false));
    }

    [Fact]
    public void PlaceKindsComeFromIdThenName()
    {
        // Known ids map directly: 16 is Building, 53 Event, 2 Photo and 47 Person, whether the
        // name is null or empty.
        Assert.Equal(PlaceKind.Building, PlaceKinds.FromItemType("16", null));
        Assert.Equal(PlaceKind.Event, PlaceKinds.FromItemType("53", ""));
        Assert.Equal(PlaceKind.Photo, PlaceKinds.FromItemType("2", "Byggnad")); // the id wins
        Assert.Equal(PlaceKind.Church, PlaceKinds.FromItemType("999", "Kyrka")); // unknown id: the name
        // The name fallback trims and ignores case.
        Assert.Equal(PlaceKind.Building, PlaceKinds.FromItemType("x", " BYGGNAD "));
        Assert.Equal(PlaceKind.Creature, PlaceKinds.FromItemName("Skogsväsen"));
        Assert.Equal(PlaceKind.Other, PlaceKinds.FromItemName("Bro"));
        // A null item type yields Other rather than throwing.
        Assert.Equal(PlaceKind.Other, PlaceKinds.FromItemType((HhItemType)null));
        Assert.Equal(PlaceKind.Person, PlaceKinds.FromItemType(new HhItemType { Id = "47", ItemName = "Foto" }));
    }

    [Fact]
    public void ContentLabelsAndLicences()
    {
        // The ProviderIsof provider gives a legend; with provider 0 the second argument 45 still
        // gives Legend and 46 gives Fact.
        Assert.Equal(ContentLabel.Kind.Legend, ContentLabel.Classify(ContentLabel.ProviderIsof, 1, 0));
        Assert.Equal(ContentLabel.Kind.Legend, ContentLabel.Classify(0, 45, 0));
        Assert.Equal(ContentLabel.Kind.Fact, ContentLabel.Classify(0, 46, 0));
        // The fantasy time period turns an otherwise legendary ISOF item into Game.
        Assert.Equal(ContentLabel.Kind.Game, ContentLabel.Classify(ContentLabel.ProviderIsof, 35, ContentLabel.TimePeriodFantasy));
        // gameFigure forces Game whatever the other arguments are.
        Assert.Equal(ContentLabel.Kind.Game, ContentLabel.Classify(1, 1, 0, gameFigure: true));
        Assert.Equal(("ContentGame", "ContentLegend", "ContentFact"),
            (ContentLabel.LangKey(ContentLabel.Kind.Spel), ContentLabel.LangKey(ContentLabel.Kind.Legend), ContentLabel.LangKey(ContentLabel.Kind.Fact)));
        // An approximate place is reported for source 11, or for any source when the flag is set.
        Assert.Equal((true, true, false), (ContentLabel.ApproximatePlace(11, false), ContentLabel.ApproximatePlace(1, true), ContentLabel.ApproximatePlace(1, false)));
        // Each known source number has a fixed licence label; source 1 has none and gives null.
        Assert.Equal(("CC BY-SA", "CC BY 4.0", "PDM", null), (ContentLabel.SourceLicense(9), ContentLabel.SourceLicense(11), ContentLabel.SourceLicense(17), ContentLabel.SourceLicense(1)));
    }

    [Fact]
    public void CollectionsMatchErasCountiesAndRarity()
    {
        // Matching uses the text before a parenthesis, trimmed and compared without regard to
        // case.
        Assert.Equal("kvarn", Collections.Match("Kvarn (Krogenäshögen, Boken)").Id);
        Assert.Equal("hallristning", Collections.Match("  HÄLLRISTNING ").Id);
        Assert.Equal("Coll_kalla", Collections.Match("Källa med tradition").LangKey);
        // Only the whole set name matches, so a longer word or text that opens with a parenthesis
        // gives null, as does null input.
        Assert.Null(Collections.Match("Kvarnen"));
        Assert.Null(Collections.Match("(Kvarn)"));
        Assert.Null(Collections.Match(null));

        // Era boundaries: -500 is still iron and -501 bronze; 2099 is the last c21 year, and years
        // past it or before the earliest era give no era.
        Assert.Equal(new[] { "iron", "bronze", "medieval", "c21", null, null },
            new[] { -500, -501, 1050, 2099, 2100, -12001 }.Select(y => Collections.EraForYear(y)?.Id));
        // The county suffix is stripped without regard to case and the text trimmed; a name
        // without a suffix stays as it is, and blank input becomes empty.
        Assert.Equal(new[] { "Blekinge", "Stockholm", "Skåne", "Ods", "" },
            new[] { "Blekinges län", " Stockholms LÄN ", "Skåne", "Ods", "  " }.Select(Collections.KsamCounty));

        // Rarity by count: up to 100 is VeryRare, up to 500 Rare, up to 2000 Uncommon, and
        // anything above is Common.
        Assert.Equal(new[] { Collections.Rarity.VeryRare, Collections.Rarity.VeryRare, Collections.Rarity.Rare, Collections.Rarity.Rare, Collections.Rarity.Uncommon, Collections.Rarity.Uncommon, Collections.Rarity.Common },
            new[] { 0, 100, 101, 500, 501, 2000, 2001 }.Select(Collections.RarityFromCount));
        // An unknown enum value falls back to the Common key.
        Assert.Equal(("RarityVeryRare", "RarityCommon"), (Collections.RarityLangKey(Collections.Rarity.VeryRare), Collections.RarityLangKey((Collections.Rarity)9)));
    }

    [Fact]
    public void SeasonsFollowCalendarQuarters()
    {
        // A fourth-quarter UTC date gives the season id year plus "Q4" and the autumn theme.
        var s = Seasons.For(new DateTime(2026, 11, 15, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(("2026Q4", "autumn", "Season_autumn", true), (s.Id, s.Theme.Id, s.Theme.LangKey, Seasons.Counts(s)));
        // The season runs from the first day of its quarter to the first day of the next one,
        // rolling into the next year after Q4.
        Assert.Equal((new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc)), (s.FromUtc, s.ToUtc));
        // Contains compares set ids with case.
        Assert.Equal((true, false), (s.Contains("hog"), s.Contains("Hog")));
        // The last day of the third quarter is still summer, and that season does not count.
        var summer = Seasons.For(new DateTime(2026, 9, 30));
        Assert.Equal(("summer", false), (summer.Theme.Id, Seasons.Counts(summer)));
        // The first day of a year starts quarter 1, winter, which counts.
        var winter = Seasons.For(new DateTime(2027, 1, 1));
        Assert.Equal((1, "winter", true), (winter.Quarter, winter.Theme.Id, Seasons.Counts(winter)));
        // Every collection set belongs to exactly one season.
        Assert.Equal(Collections.Sets.Select(c => c.Id).OrderBy(x => x), Seasons.Themes.SelectMany(t => t.SetIds).OrderBy(x => x));
    }

    [Fact]
    public void RiddleChoicesAreStableAndHideTheName()
    {
        // The pool holds a null, an empty string, a duplicate and the answer itself; none of them
        // may add an extra choice.
        var c = DepthRiddle.Choices("Kvarn", new[] { "Bro", "Kyrka", "Kvarn", null, "", "Bro", "Torg", "Hamn" });
        // The default number of choices is 3, answer included.
        Assert.Equal(3, c.Count);
        Assert.Contains("Kvarn", c);
        Assert.Equal(3, c.Distinct().Count());
        Assert.All(c, x => Assert.Contains(x, new[] { "Kvarn", "Bro", "Kyrka", "Torg", "Hamn" }));
        // The same answer with a reordered pool gives the same choices, so the pick depends on the
        // answer and the distinct pool, not on pool order.
        Assert.Equal(c, DepthRiddle.Choices("Kvarn", new[] { "Hamn", "Torg", "Kyrka", "Bro" })); // pool order does not matter
        // Asking for 4 when only one other distinct name exists returns just 2.
        Assert.Equal(2, DepthRiddle.Choices("Kvarn", new[] { "Bro", "Kvarn" }, 4).Count);
        // With no pool the only choice is the answer.
        Assert.Equal(new[] { "Kvarn" }, DepthRiddle.Choices("Kvarn", null));

        // Hide replaces the name inside the text with an ellipsis.
        Assert.Equal("Vid … står en sten.", DepthRiddle.Hide("Vid Kvarn står en sten.", "Kvarn"));
        // An empty name leaves the text unchanged, and null text stays null.
        Assert.Equal("Vid Kvarn.", DepthRiddle.Hide("Vid Kvarn.", ""));
        Assert.Null(DepthRiddle.Hide(null, "Kvarn"));
    }

    /// <summary>
    /// Builds a place from raw coordinate strings so that unparseable values reach the radar.
    /// </summary>
    static HhPlace At(string lat, string lon, string type) =>
        new HhPlace { LatitudeRaw = lat, LongitudeRaw = lon, ItemType = new HhItemType { Id = type } };

    [Fact]
    public void RadarShowsNearPeopleAndCreaturesRelativeToHeading()
    {
        var person = At("59.0009", "18.0", "17");   // 100 m north
        var creature = At("59.0", "18.0052", "35"); // 298 m east
        // The type-16 place, the type-17 place about 556 m north and the one with an unreadable
        // latitude all stay off the radar.
        var places = new[] { creature, At("59.0001", "18.0", "16"), At("59.005", "18.0", "17"), At("norr", "18.0", "17"), person };

        // The predicate marks places already seen; a heading of 90 means facing east.
        var b = FigureRadar.Scan(places, p => p == person, 59.0, 18.0, heading: 90);
        // Blips come back sorted by distance.
        Assert.Equal(new object[] { person, creature }, b.Select(x => x.Item));
        Assert.InRange(b[0].Meters, 99.5, 100.5);
        Assert.Equal(-90, b[0].Relative, 3);       // north is to the left when facing east
        // X and Y fit a 400 m radar radius: 100 m to the left gives X -0.25, and 298 m ahead gives
        // Y about 298 / 400 = 0.745.
        Assert.Equal(-0.25, b[0].X, 2);
        Assert.Equal(0, b[0].Y, 3);
        Assert.InRange(b[1].Y, 0.74f, 0.75f);      // straight ahead
        Assert.Equal(PlaceKind.Creature, b[1].Kind);
        // With no seen-predicate, max still limits the count to one blip.
        Assert.Single(FigureRadar.Scan(places, null, 59.0, 18.0, 90, max: 1));

        Assert.Same(creature, FigureRadar.Nearest(b).Value.Item); // the nearest not yet seen
        // When every blip has been seen, Nearest falls back to the nearest one; an empty list
        // gives null.
        Assert.Same(person, FigureRadar.Nearest(b.Take(1).ToList()).Value.Item);
        Assert.Null(FigureRadar.Nearest(new List<FigureRadar.Blip>()));

        // Octants are 45-degree sectors centred on north and numbered clockwise: 350 falls in
        // sector 0, 44 in 1, -45 wraps to 315 and sector 7, and 202 is sector 4.
        Assert.Equal(new[] { 1, 0, 7, 4 }, new[] { 44.0, 350, -45, 202 }.Select(FigureRadar.Octant));
        // One degree of latitude is about 111195 m, which fits a 6371 km Earth radius (6371000 × π
        // / 180).
        Assert.Equal(111195, FigureRadar.Meters(59, 18, 60, 18), 0);
        // Bearings are measured clockwise from north: due north is 0, due east 90 and due west
        // 270.
        Assert.Equal(0, FigureRadar.Bearing(59, 18, 60, 18), 9);
        Assert.Equal(90, FigureRadar.Bearing(0, 0, 0, 1), 9);
        Assert.Equal(270, FigureRadar.Bearing(0, 0, 0, -1), 9);
    }

    [Fact]
    public void GuideLockNeedsUnlockUntilAccessRunsOut()
    {
        var now = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // Arguments: whether the guide is locked, whether access is granted, the access end, admin
        // and now. An unlocked guide never needs unlocking.
        Assert.False(GuideLock.NeedsUnlock(0, 0, null, false, now));
        Assert.True(GuideLock.NeedsUnlock(1, 0, null, false, now));
        Assert.False(GuideLock.NeedsUnlock(1, 0, null, true, now)); // admin
        Assert.False(GuideLock.NeedsUnlock(1, 1, null, false, now)); // no end
        // An end that cannot be parsed counts like no end, so access stays open.
        Assert.False(GuideLock.NeedsUnlock(1, 1, "snart", false, now));
        // Access lasts while the end is strictly after now; an end equal to now locks again.
        Assert.False(GuideLock.NeedsUnlock(1, 1, "2026-06-01T12:00:01Z", false, now));
        Assert.True(GuideLock.NeedsUnlock(1, 1, "2026-06-01T12:00:00Z", false, now));
        Assert.Equal(TimeSpan.FromHours(2), GuideLock.TimeLeft("2026-06-01T14:00:00Z", now));
        // TimeLeft goes negative once the end has passed and is null for blank or unparseable
        // text.
        Assert.Equal(TimeSpan.FromHours(-1), GuideLock.TimeLeft("2026-06-01T11:00:00Z", now));
        Assert.Null(GuideLock.TimeLeft("", now));
        Assert.Null(GuideLock.TimeLeft("snart", now));
    }

    /// <summary>
    /// Besides the state fields, the sample carries GuideId, Updated and an unknown "error" field.
    /// </summary>
    const string Progress = """{"GuideId":"5","Started":1,"Done":0,"Updated":"2026-01-02T10:00:00Z","error":"x","Visited":[{"StoryId":"a","Physical":1,"TimePeriod":3},{"StoryId":"b","Physical":0,"TimePeriod":0}],"Skipped":["c"],"PlayedNews":[7],"Solved":["1-2"]}""";

    [Fact]
    public void GuideProgressParsesAndWritesTheState()
    {
        var p = GuideProgress.Parse(Progress);
        // PhysicalCount counts the visits with Physical set to 1.
        Assert.Equal((true, true, false, false, 1), (p.IsVisited("a"), p.IsPhysical("a"), p.IsPhysical("b"), p.IsVisited("zz"), p.PhysicalCount));
        // The state JSON drops GuideId, Updated and unknown fields and writes the lists first,
        // then Started and Done.
        Assert.Equal("""{"Visited":[{"StoryId":"a","Physical":1,"TimePeriod":3},{"StoryId":"b","Physical":0,"TimePeriod":0}],"Skipped":["c"],"PlayedNews":[7],"Solved":["1-2"],"Started":1,"Done":0}""",
            p.ToStateJson());
        // Text that is not JSON and the literal null both give null.
        Assert.Null(GuideProgress.Parse("inte json"));
        Assert.Null(GuideProgress.Parse("null"));
        var fresh = GuideProgress.Parse("{}");
        // An empty object yields empty lists and zero flags.
        Assert.Equal("""{"Visited":[],"Skipped":[],"PlayedNews":[],"Solved":[],"Started":0,"Done":0}""", fresh.ToStateJson());
    }

    [Fact]
    public void GuideProgressVisitsOnlyRiseAndMergeKeepsEverythingEarned()
    {
        var p = GuideProgress.Parse(Progress);
        // Visiting "b" physically raises its flag from 0 to 1 and sets its period to 4; the next,
        // non-physical visit changes neither.
        p.Visit("b", true, 4);
        p.Visit("b", false, 9);
        // Visiting "c" adds it and takes it out of Skipped, which is why Skipped ends up empty;
        // the empty id is ignored.
        p.Visit("c", false);
        p.Visit("", true);
        Assert.Equal(new[] { ("a", 1, 3), ("b", 1, 4), ("c", 0, 0) }, p.Visited.Select(v => (v.StoryId, v.Physical, v.TimePeriod)));
        Assert.Empty(p.Skipped);

        var other = GuideProgress.Parse("""{"Started":0,"Done":1,"Updated":"2026-02-01T00:00:00Z","Visited":[{"StoryId":"a","Physical":0,"TimePeriod":8},{"StoryId":"d","Physical":1,"TimePeriod":2}],"Skipped":["d","e","e"],"PlayedNews":[7,8],"Solved":["1-2","","2-3"]}""");
        // Merging keeps the local "a" (physical, period 3) over the other's 0 and 8 and appends
        // "d". Skipped drops "d" because it is visited and collapses the duplicate "e". PlayedNews
        // and Solved become unions without empty entries, and Started and Done take the set value.
        p.Merge(other);
        // Merging null changes nothing.
        p.Merge(null);
        Assert.Equal(new[] { ("a", 1, 3), ("b", 1, 4), ("c", 0, 0), ("d", 1, 2) }, p.Visited.Select(v => (v.StoryId, v.Physical, v.TimePeriod)));
        Assert.Equal(new[] { "e" }, p.Skipped);
        Assert.Equal(new[] { 7, 8 }, p.PlayedNews);
        Assert.Equal(new[] { "1-2", "2-3" }, p.Solved);
        Assert.Equal((1, 1, "2026-02-01T00:00:00Z"), (p.Started, p.Done, p.Updated));
        // An older Updated does not replace a newer one.
        p.Merge(GuideProgress.Parse("""{"Updated":"2025-12-31T00:00:00Z"}"""));
        Assert.Equal("2026-02-01T00:00:00Z", p.Updated);
    }

    [Fact]
    public void ViewAndFetchLimitsFollowCameraDistance()
    {
        // The view distance is clamped to 150–2000 m. Between 4 and 40 it runs from 150 to 500 (22
        // gives 325); above 40 it adds 6 per unit (100 gives 500 + 360 = 860), and 300 would give
        // 2060, which is capped.
        Assert.Equal(new[] { 150, 150, 325, 500, 860, 1760, 2000 }, new[] { 0f, 4, 22, 40, 100, 250, 300 }.Select(ViewLimits.ViewMeters));
        // The fetch distance is twice the view distance, kept between 500 and 5000.
        Assert.Equal(new[] { 500, 650, 4000, 5000 }, new[] { 100, 325, 2000, 3000 }.Select(ViewLimits.FetchMeters));
        // The box half side is also twice the value with a 500 floor, but 3000 gives 6000, so it
        // has no 5000 cap.
        Assert.Equal(new[] { 500, 6000 }, new[] { 100, 3000 }.Select(ViewLimits.BoxHalfSide));
        // Arguments: distance moved, last fetch distance and current view distance. Moving more
        // than half the last fetch (over 500 of 1000) forces a refetch.
        Assert.True(ViewLimits.NeedsRefetch(501, 1000, 100));
        Assert.False(ViewLimits.NeedsRefetch(500, 1000, 100));
        Assert.True(ViewLimits.NeedsRefetch(0, 1000, 626));  // fetch 1252 > 1.25 × 1000
        Assert.False(ViewLimits.NeedsRefetch(0, 1000, 625));
    }

    [Fact]
    public void WellsCountAsOldByKindIdAndYear()
    {
        // A manhole is never old, even with an id and an early year.
        Assert.False(WellRules.IsOld("manhole", "raa:1", 1800));
        // A spring is always old.
        Assert.True(WellRules.IsOld("spring", null, 0));
        // A well is old with an id that starts with lowercase "raa:" (upper case does not count)
        // or with a year before 1900; year 0 means unknown and does not count.
        Assert.True(WellRules.IsOld("well", "raa:5", 0));
        Assert.False(WellRules.IsOld("well", "RAA:5", 0));
        Assert.True(WellRules.IsOld("well", null, 1899));
        Assert.False(WellRules.IsOld("well", null, 1900));
        Assert.False(WellRules.IsOld("well", null, 0));
    }

    [Fact]
    public void BadgeStylesAndGeometryByTier()
    {
        var top = BadgePatch.ForTier(4);
        // Tier 4 is earned with three stars.
        Assert.Equal((true, 3), (top.Earned, top.Stars));
        Assert.Equal(243 / 255f, top.StarFill.R, 5); // #F3BF91
        Assert.Equal(0xE6 / 255f, top.Field.R, 5);
        // An unknown tier gives an unearned badge with no stars.
        var none = BadgePatch.ForTier(7);
        Assert.Equal((false, 0, 0xE8 / 255f), (none.Earned, none.Stars, none.Field.R));
        // Make caps stars at 3 even when asked for 9.
        Assert.Equal(3, BadgePatch.Make(top.Field, top.Edge, 9, true).Stars);

        var shapes = BadgePatch.Build(BadgePatch.ForTier(2));
        Assert.Equal(96, shapes.Count); // rosette 3, 80 pleats, 2 rings, 2 stars × 2, 4 tails, ribbon, 2 seams
        // The unearned badge has 4 fewer shapes: the 2 stars × 2 shapes of the star part are left
        // out.
        Assert.Equal(92, BadgePatch.Build(none).Count);
        // The first shape painted is the rosette circle with radius 94.
        Assert.Equal((BadgePatch.ShapeKind.FillCircle, 94f), (shapes[0].Kind, shapes[0].R));
        // Only the 80 pleats are clipped to the field.
        Assert.Equal(80, shapes.Count(s => s.ClipToField));
        // A star polygon has 20 floats, that is 10 x/y points alternating outer and inner.
        int star = shapes.FindIndex(s => s.Kind == BadgePatch.ShapeKind.FillPolygon && s.Points.Length == 20);
        int ribbon = shapes.FindIndex(s => s.Kind == BadgePatch.ShapeKind.FillRoundRect);
        Assert.True(star < ribbon); // stars are painted behind the ribbon
        Assert.Equal((47f, 82f), (shapes[star].Points[0], shapes[star].Points[1])); // one star: outer radius 8, tip straight up
        var three = BadgePatch.Build(top).First(s => s.Points?.Length == 20);
        // In the three-star layout the first star's tip sits at y 80 instead of 82.
        Assert.Equal(80f, three.Points[1], 4);

        // The banner font size depends on text length: 12 characters in width 200 give about
        // 17.677, while empty text gets the 20 maximum and very long text the 6 minimum.
        Assert.Equal(17.677f, BadgePatch.BannerFontSize(200, 12), 3);
        Assert.Equal(20f, BadgePatch.BannerFontSize(200, 0));
        Assert.Equal(6f, BadgePatch.BannerFontSize(200, 100));
    }
}
