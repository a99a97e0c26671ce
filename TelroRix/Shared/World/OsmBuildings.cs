/*
 * Turns Overpass JSON into building footprints, then turns each footprint's tags into a
 * BuildingSpec of heights, roof shape, era and palette indices. ParseOverpass reads ways and
 * multipolygon relations, stitches fragmented relation rings with JoinRings, gives holes to the
 * outer rings that contain them, and then drops outlines that contain a building part. Spec reads
 * only the tags kept by the Keep whitelist, plus any tags FillFromRegister has added, so register
 * fill-in must run before Spec for its values to count. Tag values go through Num, Length,
 * Direction, ParseShape and ParseColour, and missing values fall back to kind-, era- and
 * area-based defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.World
{
    // Footprint polygon (outer ring + optional holes).
    public sealed class OsmBuilding
    {
        /// <summary>
        /// ParseOverpass stores way ids as they are and relation ids negated, so a way and a
        /// relation with the same number get different Ids; a missing id becomes 0.
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// Set only when the element has building:part and no building tag; Spec then forces a flat
        /// default roof, and HideOutlinesWithParts uses it to find parts.
        /// </summary>
        public bool IsPart { get; set; }
        // Outer ring first, then zero or more inner rings (holes)
        public List<List<(double lat, double lon)>> Rings { get; set; } = new List<List<(double lat, double lon)>>();
        /// <summary>
        /// Keys compare case-insensitively; ParseOverpass copies only whitelisted keys, and
        /// FillFromRegister may add building:material and building:colour later.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Returns null for an absent key, which Spec treats as untagged.
        /// </summary>
        public string? Get(string k) => Tags.TryGetValue(k, out var v) ? v : null;

        /// <summary>
        /// Plain average of the outer-ring vertices, unweighted by edge length, so it can differ
        /// from Centroid when one side has many closely spaced vertices.
        /// </summary>
        public (double lat, double lon) VertexMean()
        {
            double sx = 0, sy = 0;
            foreach (var p in Rings[0]) { sx += p.lat; sy += p.lon; }
            return (sx / Rings[0].Count, sy / Rings[0].Count);
        }

        public (double lat, double lon) Centroid()
        {
            // Coordinates are taken relative to the first vertex o, so the cross products work
            // with small offsets instead of full latitude/longitude values.
            double x = 0, y = 0, a = 0; var r = Rings[0]; var o = r[0];
            // j trails i, so the first pass uses the closing edge from the last vertex back to the
            // first.
            for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
            {
                var p = (x: r[i].lon - o.lon, y: r[i].lat - o.lat); var q = (x: r[j].lon - o.lon, y: r[j].lat - o.lat);
                var c = p.x * q.y - q.x * p.y;
                // If the ring winds the other way, a and both sums change sign together, so the
                // centroid does not depend on winding order.
                x += (p.x + q.x) * c; y += (p.y + q.y) * c; a += c * 3;
            }
            // Shoelace centroid over the outer ring only, relative to its first vertex; a accumulates 3×cross so the sums divide
            // straight to the centroid. A degenerate ring with zero signed area falls back to its
            // first vertex.
            return a == 0 ? r[0] : (o.lat + y / a, o.lon + x / a);  // (lat, lon)
        }
    }

    public static class OsmBuildings
    {
        /// <summary>
        /// Converts storey counts to metres for building:levels, building:min_level, roof:levels
        /// and several default eaves heights; 3 levels give 9.6 m.
        /// </summary>
        public const double LevelHeight = 3.2;  // metres per storey, ground floor included
        /// <summary>
        /// Tags on this list are copied onto each OsmBuilding and all others are dropped, so Spec
        /// and FillFromRegister can only ever see these keys.
        /// </summary>
        static readonly HashSet<string> Keep = new HashSet<string>
        {
            "building", "building:part", "height", "min_height", "building:levels", "building:min_level",
            "roof:shape", "roof:height", "roof:levels", "roof:orientation", "roof:direction", "roof:colour", "roof:material",
            "building:colour", "building:material", "amenity", "location", "layer", "name", "start_date", "building:architecture",
            "addr:housenumber", "addr:street", "shop", "heritage", "ruins"
        };

        /// <summary>
        /// Expects an Overpass result whose elements carry inline geometry; malformed JSON throws
        /// from JObject.Parse, and a missing elements array gives an empty list.
        /// </summary>
        public static List<OsmBuilding> ParseOverpass(string json)
        {
            var list = new List<OsmBuilding>();
            var root = JObject.Parse(json);
            if (!(root["elements"] is JArray elements)) return list;
            foreach (var e in elements)
            {
                var type = (string?)e["type"];
                // Elements without tags cannot be buildings and are skipped.
                if (!(e["tags"] is JObject tags)) continue;
                // An element tagged with both building and building:part counts as a full
                // building, not a part.
                bool isPart = tags["building:part"] != null && tags["building"] == null;
                if (tags["building"] == null && !isPart) continue;

                var rings = new List<List<(double lat, double lon)>>();
                var holeRings = new List<List<(double lat, double lon)>>();
                if (type == "way")
                {
                    // A way yields at most one ring; Coords returns null for open or too-short
                    // geometry, and the element is then dropped because it has no rings.
                    var ring = Coords(e["geometry"] as JArray);
                    if (ring != null) rings.Add(ring);
                }
                else if (type == "relation")
                {
                    // Relations preserve courtyards as `inner` rings. They are joined into closed composite
                    // outlines rather than emitted as tiny filled member polygons.
                    if (e["members"] is JArray members)
                    {
                        var outer = new List<List<(double lat, double lon)>>();
                        var inner = new List<List<(double lat, double lon)>>();
                        foreach (var m in members)
                        {
                            if ((string?)m["type"] != "way") continue;
                            // Member ways are read raw, keeping their closing duplicate, because
                            // JoinRings matches fragments by exact endpoint equality.
                            var ring = RawCoords(m["geometry"] as JArray);
                            // A member with fewer than two points has no segment to join and is
                            // skipped.
                            if (ring == null || ring.Count < 2) continue;
                            // Every role other than inner, including an empty or missing role, is
                            // treated as outer.
                            if ((string?)m["role"] == "inner") inner.Add(ring);
                            else outer.Add(ring);
                        }
                        rings.AddRange(JoinRings(outer));
                        holeRings.AddRange(JoinRings(inner));
                    }
                }

                long id = (long?)e["id"] ?? 0;
                // Each joined outer ring becomes its own OsmBuilding with the same Id and a
                // separate copy of the kept tags.
                foreach (var outer in rings)
                {
                    var ob = new OsmBuilding { Id = type == "relation" ? -id : id, IsPart = isPart };
                    foreach (var p in tags.Properties())
                        if (Keep.Contains(p.Name)) ob.Tags[p.Name] = (string)p.Value!;
                    ob.Rings.Add(outer);
                    // A hole is attached to an outer ring when the hole's first vertex lies inside
                    // that ring; only that one vertex is tested.
                    foreach (var inner in holeRings)
                        if (inner.Count > 0 && Contains(outer, inner[0].lat, inner[0].lon)) ob.Rings.Add(inner);
                    list.Add(ob);
                }
            }
            // Runs after every element is parsed, because parts and outlines can appear in the
            // JSON in any order.
            HideOutlinesWithParts(list);
            return list;
        }

        // OSM mapping convention: a footprint outline of a composite building whose parts (`building:part`)
        // carry the storey heights and roofs separately.
        // Rendering both would z-fight, and the footprint's single `height=` would flatten every tower.
        static void HideOutlinesWithParts(List<OsmBuilding> list)
        {
            var parts = new List<(double lat, double lon)>();
            // Parts are represented only by their outer-ring centroids; with no parts the list is
            // left unchanged.
            foreach (var b in list) if (b.IsPart) parts.Add(b.Centroid());
            if (parts.Count == 0) return;
            list.RemoveAll(b =>
            {
                // Parts are never removed, only non-part outlines that cover a part centroid.
                if (b.IsPart) return false;
                var r = b.Rings[0];
                // The bounding box of the outline's outer ring is a cheap reject before the ray
                // cast in Contains.
                double minLat = double.MaxValue, maxLat = double.MinValue, minLon = double.MaxValue, maxLon = double.MinValue;
                foreach (var p in r) { minLat = Math.Min(minLat, p.lat); maxLat = Math.Max(maxLat, p.lat); minLon = Math.Min(minLon, p.lon); maxLon = Math.Max(maxLon, p.lon); }
                foreach (var p in parts)
                    if (p.lat >= minLat && p.lat <= maxLat && p.lon >= minLon && p.lon <= maxLon && Contains(r, p.lat, p.lon))
                        return true;
                return false;
            });
        }

        // Non-object geometry entries are skipped.
        static List<(double lat, double lon)>? RawCoords(JArray? g)
        {
            // Null geometry returns null rather than an empty list, so callers can tell absent
            // geometry from an empty array.
            if (g == null) return null;
            var ring = new List<(double lat, double lon)>(g.Count);
            foreach (var n in g)
            {
                if (n is null || n.Type != JTokenType.Object) continue;
                // Tuple order is (lat, lon), matching every other ring in this class.
                ring.Add(((double)n["lat"], (double)n["lon"]));
            }
            return ring;
        }

        /// <summary>
        /// Example: a closed way of 5 nodes whose first and last nodes are equal becomes 4
        /// vertices; fewer than 3 remaining vertices gives null.
        /// </summary>
        static List<(double lat, double lon)>? Coords(JArray? g)
        {
            var ring = RawCoords(g);
            if (ring == null) return null;
            // The tuple comparison is exact on doubles, so a closing node counts as a duplicate
            // only when its coordinates are identical.
            if (ring.Count > 1 && ring[0] == ring[ring.Count - 1]) ring.RemoveAt(ring.Count - 1);
            return ring.Count < 3 ? null : ring;
        }

        // OSM multipolygons may store one ring across several member ways. Stitch them only at coincident
        // endpoints.
        static List<List<(double lat, double lon)>> JoinRings(List<List<(double lat, double lon)>> parts)
        {
            // Greedily builds rings: it takes the first remaining fragment, then keeps appending
            // any fragment whose start or end equals the current end, until the ring closes or
            // nothing attaches. Example: a-b-c, then e-d-c matched by its end and reversed gives
            // a-b-c-d-e, then e-a gives a-b-c-d-e-a, and the duplicate a is dropped.
            var rings = new List<List<(double lat, double lon)>>();
            var remaining = new List<List<(double lat, double lon)>>(parts);
            while (remaining.Count > 0)
            {
                var ring = new List<(double lat, double lon)>(remaining[0]);
                remaining.RemoveAt(0);
                bool changed = true;
                // Stops as soon as the chain closes or a full pass attaches nothing; an open chain
                // is still kept below if it has at least 3 points.
                while (ring[0] != ring[ring.Count - 1] && changed)
                {
                    changed = false;
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var p = remaining[i];
                        if (p[0] == ring[ring.Count - 1])
                        {
                            // GetRange(1, …) skips the shared endpoint so it is not duplicated.
                            ring.AddRange(p.GetRange(1, p.Count - 1));
                        }
                        else if (p[p.Count - 1] == ring[ring.Count - 1])
                        {
                            // A fragment that touches the chain with its end is copied and
                            // reversed, so the shared point comes first; the member list itself is
                            // not modified.
                            var rev = new List<(double lat, double lon)>(p);
                            rev.Reverse();
                            ring.AddRange(rev.GetRange(1, rev.Count - 1));
                        }
                        else continue;
                        // The scan restarts after each removal, because removing an item shifts
                        // the later indices.
                        remaining.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
                // The closing duplicate is removed so the output follows the same open-ring
                // convention as Coords.
                if (ring.Count > 1 && ring[0] == ring[ring.Count - 1]) ring.RemoveAt(ring.Count - 1);
                if (ring.Count >= 3) rings.Add(ring);
            }
            return rings;
        }

        /// <summary>
        /// Even-odd ray cast against one ring only; holes are not considered unless the caller
        /// tests them separately.
        /// </summary>
        public static bool Contains(List<(double lat, double lon)> ring, double lat, double lon)
        {
            // Ray cast in lat/lon; at city scale the longitude/latitude aspect is uniform enough.
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                double yi = ring[i].lat, xi = ring[i].lon, yj = ring[j].lat, xj = ring[j].lon;
                // Edges lying exactly on the test latitude fail the first check, so (yj − yi) is
                // never zero in the division.
                if ((yi > lat) != (yj > lat) && lon < (xj - xi) * (lat - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        // ---- tags → intent ----

        public static BuildingSpec Spec(OsmBuilding b, double areaM2, double halfWidth, BuildingKind ctxKind, int seed,
                                        int? registerYear = null)
        {
            // Works in this order: kind and era, base height, roof shape, roof height, then eaves,
            // and finally palette indices; later steps read fields set by earlier ones.
            var s = new BuildingSpec();
            // The building tag wins, then the building:part value; with neither, the value is
            // treated as the generic "yes".
            var bt = b.Get("building") ?? b.Get("building:part") ?? "yes";
            // start_date wins over the register year; a null result leaves the era to the
            // architecture tag alone.
            s.Year = OsmTileData.StartYear(b.Get("start_date")) ?? registerYear;
            s.Era = EraFrom(b.Get("building:architecture"), s.Year);
            s.Kind = KindFromTag(bt, b.Get("amenity"));
            // A house context only holds for generic, low footprints: a specific building tag, more than
            // 2.5 storeys or more than 10 m falls back to the default kind.
            if (ctxKind == BuildingKind.House && (bt != "yes" || (Num(b.Get("building:levels")) is double l && l > 2.5)
                                                              || (Length(b.Get("height")) is double h && h > 10)))
                ctxKind = BuildingKind.Default;
            // Only a Default kind from the tags is replaced by the context kind, after the house
            // context has possibly been downgraded above.
            if (s.Kind == BuildingKind.Default) s.Kind = ctxKind;
            var minLevel = Num(b.Get("building:min_level"));
            // min_height wins; otherwise building:min_level × 3.2, so min_level 2 gives 6.4 m;
            // with neither tag the base is 0.
            s.MinHeight = Length(b.Get("min_height")) ?? (minLevel is double ml ? ml * LevelHeight : 0.0);
            var tagShape = ParseShape(b.Get("roof:shape"));
            s.ShapeTagged = tagShape is not null;
            // A tagged roof:shape is used as is; otherwise the default shape for the tag and area
            // is refined by era in PeriodShape.
            s.Shape = tagShape ?? PeriodShape(s.Era, DefaultShape(bt, s.Kind, areaM2, b.IsPart), s.Kind, areaM2, b.IsPart);
            s.Across = b.Get("roof:orientation") == "across";
            s.Direction = Direction(b.Get("roof:direction"));
            double? roofH = Length(b.Get("roof:height"));
            // Counts as tagged whenever roof:levels is present, even if its value does not parse
            // as a number.
            s.RoofHeightTagged = roofH.HasValue || b.Get("roof:levels") != null;
            // Each roof level adds 0.9 × 3.2 = 2.88 m; roof:levels is ignored for flat roofs.
            if (roofH is null && Num(b.Get("roof:levels")) is double rl && s.Shape != RoofShape.Flat)
                roofH = rl * LevelHeight * 0.9;
            double def = DefaultRoofHeight(s.Shape, halfWidth, s.Kind);
            // Applied only to the default height, so a tagged roof:height is never scaled by era.
            if (s.Era is Era.Medieval or Era.Romantic) def *= 1.35;  // steeper/high-bellied by era
            // The height tag is the top of the roof, not the eaves; the eaves are derived from it
            // below.
            double? eaves = Length(b.Get("height"));

            var levels = Num(b.Get("building:levels"));
            s.HeightTagged = eaves is not null || levels is not null;
            if (eaves is double hh)
            {
                // height = ridge; eaves = height − roof.
                double room = Math.Max(0.5, hh - s.MinHeight);
                // Example: height=12, no min height, untagged gabled roof, halfWidth 5,
                // non-church. The default is Clamp(3.5, 1.2, 7) = 3.5, the cap is 0.6 × 12 = 7.2,
                // so the roof is 3.5 and the eaves are 8.5. A tagged roof height may fill the
                // whole room.
                s.RoofHeight = Math.Min(roofH ?? def, room * (roofH is null ? 0.6 : 1));
                s.Eaves = hh - s.RoofHeight;
            }
            else
            {
                // Levels measure from the ground: 3 levels give 9.6 m, and a negative count is
                // treated as 0; without levels, the defaults come from tag, kind and area.
                s.Eaves = levels is double lv ? Math.Max(lv, 0.0) * LevelHeight : DefaultEaves(bt, s.Kind, areaM2);
                // Zero levels means a roof or slab only, placed 0.3 m above the base.
                if (levels is double zero0 && zero0 == 0) s.Eaves = s.MinHeight + 0.3;
                s.RoofHeight = roofH ?? def;
            }
            // Keeps every wall at least 0.3 m tall, including when min_height is above the derived
            // eaves.
            if (s.Eaves < s.MinHeight + 0.3) s.Eaves = s.MinHeight + 0.3;
            // An untagged building=roof is a raised canopy: lift it and keep only a thin slab below the eaves.
            if (bt == "roof" && !s.HeightTagged) { s.Eaves = Math.Max(s.Eaves, 3); s.MinHeight = Math.Max(s.MinHeight, s.Eaves - 0.4); }
            // Zeroes the roof even when roof:height or roof:levels was tagged, if the chosen shape
            // is flat.
            if (s.Shape == RoofShape.Flat) s.RoofHeight = 0;

            // Returns −1 when neither colour nor material resolves, and the era fallback below
            // reads that as unset.
            s.Wall = WallFromTags(b.Get("building:colour"), b.Get("building:material"), seed);
            s.Roof = RoofFromTags(b.Get("roof:colour"), b.Get("roof:material"));
            // A dwellinglike footprint of <=2 storeys must never read as city housing; vernacular wood walls.
            bool storey12 = (s.Kind == BuildingKind.House || IsHouseTag(bt)) && s.Eaves <= 8;
            // Churches and industrial buildings keep −1 instead of getting a period wall.
            if (s.Wall < 0 && s.Kind != BuildingKind.Church && s.Kind != BuildingKind.Industrial)
                s.Wall = PeriodWall(s.Era, storey12, seed);
            // The period roof needs a known era and skips churches and public buildings, which
            // keep −1.
            if (s.Roof < 0 && s.Era is Era era && s.Kind != BuildingKind.Church && s.Kind != BuildingKind.Public)
                s.Roof = PeriodRoof(era, seed);
            return s;
        }

        /// <summary>
        /// Wider than the House case in KindFromTag: barn, farm_auxiliary and shed also count here.
        /// </summary>
        static bool IsHouseTag(string bt) => bt is "house" or "detached" or "semidetached_house" or "terrace"
            or "cabin" or "farm" or "villa" or "bungalow" or "barn" or "farm_auxiliary" or "shed";

        /// <summary>
        /// The architecture tag is matched case-insensitively and wins over the year; an unknown
        /// style falls through to the year. Examples: 1900 gives Historicism, exactly 1640 gives
        /// Classic, and no tag with no year gives null.
        /// </summary>
        public static Era? EraFrom(string? arch, int? year)
        {
            switch ((arch ?? "").ToLowerInvariant())
            {
                case "functionalism": case "modernism": case "modern": case "brutalism":
                case "international_style": case "postmodern": case "functionalist":
                    return Era.Modern;
                case "baroque": case "rococo": case "classicism": case "neoclassicism":
                case "gustavian": case "empire": case "carolean": case "palladian":
                    return Era.Classic;
                case "gothic": case "brick_gothic": case "romanesque": case "medieval": case "renaissance":
                    return Era.Medieval;
                case "art_nouveau": case "jugendstil": case "jugend": case "national_romanticism":
                case "nationalromantik": case "arts_and_crafts": case "nordic_classicism":
                    return Era.Romantic;
                case "historicism": case "neo-renaissance": case "neo-gothic": case "neo-baroque":
                case "eclectic": case "eclecticism":
                    return Era.Historicism;
            }
            if (year is int y) return y < 1640 ? Era.Medieval : y < 1850 ? Era.Classic : y < 1905 ? Era.Historicism : y < 1930 ? Era.Romantic : y < 1980 ? Era.Modern : Era.Contemporary;
            return null;
        }

        // Period roofs: the era refines the generic default shape when no roof shape is tagged.
        static RoofShape PeriodShape(Era? era, RoofShape def, BuildingKind kind, double area, bool isPart)
        {
            // No era, building parts and industrial buildings keep the generic default.
            if (era is null || isPart || kind == BuildingKind.Industrial) return def;
            switch (era)
            {
                // Under 2500 m², every default except hipped, flat included, becomes gabled.
                case Era.Medieval: return area < 2500 ? (def == RoofShape.Hipped ? RoofShape.Hipped : RoofShape.Gabled) : def;
                case Era.Classic: case Era.Historicism:
                    // Under 3000 m², only a gabled roof under 200 m² is kept and all else becomes
                    // hipped; a flat default on 500 m² turns hipped.
                    return area < 3000 ? (def == RoofShape.Gabled && area < 200 ? def : RoofShape.Hipped) : def;
                case Era.Romantic: return area < 2500 ? (def == RoofShape.Hipped ? RoofShape.Hipped : RoofShape.Gabled) : def;
                // Any modern footprint above 150 m² is flat, whatever the default was.
                case Era.Modern: return area > 150 ? RoofShape.Flat : def;
            }
            return def;
        }

        // Small dwellings of unknown era or up to the romantic era get vernacular wood walls.
        static int PeriodWall(Era? era, bool small, int seed)
        {
            var wood = new[] { 13, 13, 14, 15 };
            // Uses the enum order of Era: a small dwelling with an unknown era, or an era up to
            // Romantic, gets a wood palette entry picked by the seed. With an unknown era, one
            // seed in three keeps −1.
            if (small && (era is null || era.Value <= Era.Romantic))
                return era is null && seed % 3 == 0 ? -1 : wood[seed % wood.Length];
            if (era is null) return -1;
            switch (era.Value)
            {
                case Era.Medieval: return new[] { 10, 4, 5, 0 }[seed % 4];
                case Era.Classic: return new[] { 0, 1, 3, 2, 4 }[seed % 5];
                case Era.Historicism: return new[] { 5, 1, 4, 2, 10 }[seed % 5];
                case Era.Romantic: return new[] { 10, 5, 2, 10 }[seed % 4];
                // Modern uses different index sets for small and large buildings.
                case Era.Modern: return small ? new[] { 13, 14, 15, 10 }[seed % 4] : new[] { 4, 11, 1, 10 }[seed % 4];
            }
            return -1;
        }

        static int PeriodRoof(Era era, int seed)
        {
            switch (era)
            {
                // Indexes with (seed / 3) % 3 so the roof pick does not follow the same seed % n
                // pick used for the walls.
                case Era.Medieval: return new[] { 2, 2, 0 }[(seed / 3) % 3];  // clay
                case Era.Classic: return new[] { 2, 0, 1 }[(seed / 3) % 3];   // clay, copper
                case Era.Historicism: return new[] { 1, 4, 1 }[(seed / 3) % 3]; // metal
                case Era.Romantic: return new[] { 2, 4, 0 }[(seed / 3) % 3];
                case Era.Modern: return new[] { 1, 6, 4 }[(seed / 3) % 3];
            }
            return -1;
        }

        static BuildingKind KindFromTag(string bt, string? amenity)
        {
            // An amenity of place_of_worship makes a church whatever the building tag says.
            if (amenity == "place_of_worship") return BuildingKind.Church;
            switch (bt)
            {
                case "church": case "chapel": case "cathedral": case "basilica": return BuildingKind.Church;
                case "school": case "university": case "college": case "hospital": case "public":
                case "civic": case "government": case "museum": case "townhall": case "train_station":
                case "palace": case "castle": case "library": case "theatre": return BuildingKind.Public;
                case "retail": case "commercial": case "supermarket": case "kiosk": case "shop": case "hotel": return BuildingKind.Shop;
                case "industrial": case "warehouse": case "garages": case "garage": case "manufacture":
                case "service": case "storage_tank": case "hangar": case "carport": return BuildingKind.Industrial;
                case "house": case "detached": case "semidetached_house": case "terrace":
                case "bungalow": case "cabin": case "farm": case "villa": return BuildingKind.House;
                default: return BuildingKind.Default;
            }
        }

        static RoofShape DefaultShape(string bt, BuildingKind kind, double area, bool isPart)
        {
            // Parts always default to flat; PeriodShape also leaves parts unchanged, so only an
            // explicit roof:shape gives a part a pitched roof.
            if (isPart) return RoofShape.Flat;
            switch (bt)
            {
                case "house": case "detached": case "semidetached_house": case "terrace": case "bungalow":
                case "cabin": case "farm": case "villa": case "hut": case "shed": case "barn":
                case "farm_auxiliary": case "stable": case "cowshed": case "sauna": case "boathouse":
                case "church": case "chapel": case "allotment_house":
                    return area < 2500 ? RoofShape.Gabled : RoofShape.Flat;
                case "garage": case "garages": case "carport": case "roof": case "industrial":
                case "warehouse": case "retail": case "commercial": case "supermarket": case "office":
                case "hospital": case "school": case "university": case "service": case "transformer_tower":
                case "storage_tank": case "hangar": case "parking":
                    return RoofShape.Flat;
                case "apartments": case "residential":
                    return area < 1500 ? RoofShape.Hipped : RoofShape.Flat;
            }
            // Generic tags: infer a stereotyped roof from the semantic kind and the footprint size.
            if (kind == BuildingKind.House || kind == BuildingKind.Church)
                return area < 2500 ? RoofShape.Gabled : RoofShape.Flat;
            if (kind == BuildingKind.Industrial || kind == BuildingKind.Shop)
                return area < 150 ? RoofShape.Gabled : RoofShape.Flat;
            // Generic fallback by area: 20 m² flat, 100 m² gabled, 1000 m² hipped, 3000 m² flat.
            if (area < 30) return RoofShape.Flat; if (area < 260) return RoofShape.Gabled; if (area < 2500) return RoofShape.Hipped;
            return RoofShape.Flat;
        }

        /// <summary>
        /// Returns the eaves height in metres for untagged heights; the fixed values apply before
        /// any kind-based fallback.
        /// </summary>
        static double DefaultEaves(string bt, BuildingKind kind, double area)
        {
            switch (bt)
            {
                case "garage": case "garages": case "carport": case "shed": case "hut": case "kiosk":
                case "sauna": case "service": case "allotment_house": case "transformer_tower": return 2.6;
                case "house": case "detached": case "semidetached_house": case "terrace": case "bungalow":
                case "cabin": case "villa": return 4.2;
                case "barn": case "farm_auxiliary": case "stable": case "cowshed": return 5;
                // Chapels get 6 m and churches and cathedrals 11 m.
                case "church": case "cathedral": case "chapel": return bt == "chapel" ? 6 : 11;
                // Storey counts grow with area: 400 m² gives 3 × 3.2 = 9.6 m.
                case "apartments": case "residential": case "dormitory": return (area < 150 ? 2 : area < 600 ? 3 : 4) * LevelHeight;
                // Generic "yes" by area: 30 m² gives 2.6, 100 m² gives 4.2, 300 m² gives 6.4, and
                // 600 m² gives 9.6.
                case "yes": return area < 40 ? 2.6 : area < 130 ? 4.2 : area < 500 ? 6.4 : 3 * LevelHeight;
                case "industrial": case "warehouse": case "supermarket": case "retail": return 7;
                case "commercial": case "office": case "school": case "public": case "civic": case "government": return 3 * LevelHeight;
                case "hospital": return 16;
                default:
                    return kind == BuildingKind.Church ? 11 : kind == BuildingKind.House ? (area < 40 ? 2.6 : 4.2)
                         : kind == BuildingKind.Industrial ? 7 : area < 40 ? 2.6 : area < 200 ? 6.4 : 3 * LevelHeight;
            }
        }

        static double DefaultRoofHeight(RoofShape shape, double halfW, BuildingKind kind)
        {
            // Churches get steeper roofs, using a factor of 1.15 instead of 0.7 and a 14 m cap
            // instead of 7 m.
            double k = kind == BuildingKind.Church ? 1.15 : 0.7;
            switch (shape)
            {
                case RoofShape.Flat: return 0;
                case RoofShape.Skillion: return Clamp(halfW * 0.35, 0.8, 3);
                case RoofShape.Gabled: case RoofShape.Gambrel: case RoofShape.Hipped: case RoofShape.Mansard:
                    // halfWidth 5 for a house gives 3.5 m; halfWidth 12 for a church gives 13.8 m,
                    // just under the 14 m cap.
                    return Clamp(halfW * k, 1.2, kind == BuildingKind.Church ? 14 : 7);
                case RoofShape.Round: return Clamp(halfW * 0.6, 1, 8);
                case RoofShape.Pyramidal: return Clamp(halfW * 1.0, 1.2, 12);
                case RoofShape.Cone: return Clamp(halfW * 2.0, 1.5, 20);
                case RoofShape.Dome: return Clamp(halfW, 1, 25);
                case RoofShape.Onion: return Clamp(halfW * 2.2, 1.5, 20);
            }
            return 0;
        }

        /// <summary>
        /// Expects a ≤ b; the lower bound is checked first.
        /// </summary>
        static double Clamp(double v, double a, double b) => v < a ? a : (v > b ? b : v);

        // ---- tag values ----

        public static RoofShape? ParseShape(string? s)
        {
            // Matching is exact and case-sensitive; unknown or missing values return null so Spec
            // falls back to period and default shapes.
            switch (s)
            {
                case "flat": return RoofShape.Flat;
                case "skillion": case "lean_to": return RoofShape.Skillion;
                case "gabled": case "saltbox": case "half-hipped": case "side_hipped": case "crosspitched": case "sawtooth":
                    return RoofShape.Gabled;
                case "gambrel": case "gimbrelled": return RoofShape.Gambrel;
                case "round": case "barrel": return RoofShape.Round;
                case "hipped": case "side_half-hipped": return RoofShape.Hipped;
                case "mansard": return RoofShape.Mansard;
                case "pyramidal": return RoofShape.Pyramidal;
                case "cone": return RoofShape.Cone;
                case "dome": return RoofShape.Dome;
                case "onion": return RoofShape.Onion;
            }
            return null;
        }

        // OSM measurement values are numbers with optional units and occasionally EU decimal commas; never
        // cast the value directly. Prefix-leading numbers handle "5 m", "3.5'" and similar historic mapper noise.
        public static double? Num(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Decimal commas become dots: "3,5" gives 3.5.
            s = s.Trim().Replace(',', '.');
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || (i == 0 && s[i] == '-'))) i++;
            return i > 0 && double.TryParse(s.Substring(0, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (double?)v : null;
        }

        public static double? Length(string? s)  // metres
        {
            var n = Num(s);
            // A feet suffix (' or ft) is converted at the international foot.
            return n is not null && (s!.Contains("'") || s.Contains("ft")) ? n.Value * 0.30480 : n;
        }

        static double? Direction(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            var pts = new[] { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
            // A 16-point compass name, in any case, becomes index × 22.5: "NE" gives 45 and "wsw"
            // gives 247.5. Other values are read as numeric degrees.
            int i = Array.IndexOf(pts, s.Trim().ToUpperInvariant());
            if (i >= 0) return i * 22.5;
            return Num(s);
        }

        // ---- register fill-in (BBR) ----

        public static void FillFromRegister(OsmBuilding b, BbrBuilding? r)
        {
            // Only fills tags the OSM data lacks, matching lowercase substrings of the register
            // text; the first match in the listed order wins and unmatched text adds nothing. It
            // must run before Spec, which reads these tags.
            if (r is null) return;
            string m = (r.Material ?? "").ToLowerInvariant();
            if (b.Get("building:material") == null && m.Length > 0)
            {
                string? mat = m.Contains("trä") || m.Contains("panel") || m.Contains("timmer") ? "wood"
                            : m.Contains("tegel") ? "brick" : m.Contains("puts") ? "plaster" : m.Contains("betong") ? "concrete"
                            : m.Contains("sten") || m.Contains("granit") ? "stone" : null;
                if (mat != null) b.Tags["building:material"] = mat;
            }
            string c = (r.Colour ?? "").ToLowerInvariant();
            if (b.Get("building:colour") == null && c.Length > 0)
            {
                // When the text contains several of the listed colour words, the one checked
                // earliest decides the colour.
                string? col = c.Contains("röd") ? "#8E2B21" : c.Contains("gul") ? "#E6C98A" : c.Contains("vit") ? "white"
                            : c.Contains("grå") ? "grey" : c.Contains("ockra") ? "#D9A441" : c.Contains("rosa") ? "#D99273"
                            : c.Contains("brun") ? "brown" : c.Contains("grön") ? "green" : null;
                if (col != null) b.Tags["building:colour"] = col;
            }
        }

        // ---- colour / material → tile indices (nearest palette colour) ----

        static int WallFromTags(string? colour, string? material, int seed)
        {
            // A colour combined with wood or timber framing searches the palette from index 13
            // upward; any other colour searches indices 0 to 12, skipping 7. Without a colour, the
            // material table decides.
            var c = ParseColour(colour);
            bool wood = material == "wood" || material == "timber_framing";
            if (c != null && wood) return Nearest(c.Value, TileMeshes.WallColours, -1, 13, int.MaxValue);
            if (c != null) return Nearest(c.Value, TileMeshes.WallColours, 7, 0, 13);
            switch (material)
            {
                case "brick": return 10;
                // Uses the same wood index set that PeriodWall uses, picked by seed % 4.
                case "wood": case "timber_framing": return new[] { 13, 13, 14, 15 }[seed % 4];
                case "concrete": case "cement_block": return 11;
                case "stone": case "sandstone": case "limestone": case "granite": return 5;
                case "metal": case "steel": return 8;
                case "glass": case "mirror": return 11;
            }
            return -1;
        }

        static int RoofFromTags(string? colour, string? material)
        {
            var c = ParseColour(colour);
            // A parsed roof colour takes the nearest roof palette entry other than index 3, and
            // material is then ignored.
            if (c != null) return Nearest(c.Value, TileMeshes.RoofColours, 3);
            switch (material)
            {
                case "roof_tiles": case "tile": case "tiles": case "clay": return 2;
                case "metal": case "tin": case "metal_sheet": case "steel": case "zinc": return 1;
                case "copper": return 0;
                case "slate": case "tar_paper": case "asphalt": case "bitumen": case "eternit": return 4;
                case "concrete": case "glass": case "plastic": case "gravel": return 6;
                case "grass": case "plants": return 0;
                case "wood": return 5;
            }
            return -1;
        }

        /// <summary>
        /// Searches indices from max(0, from) up to but not including min(to, palette length),
        /// skipping skip; an empty range returns −1. Channels are on a 0–1 scale, so rmean weights
        /// red against blue.
        /// </summary>
        static int Nearest((double r, double g, double b) c, string[] palette, int skip, int from = 0, int to = int.MaxValue)
        {
            int best = -1; double bestD = double.MaxValue;
            for (int i = Math.Max(0, from); i < Math.Min(to, palette.Length); i++)  // mean-red (Compuphase) metric: colour-true palette selection
            {
                if (i == skip) continue;
                var p = Hex(palette[i]);
                double dr = c.r - p.r, dg = c.g - p.g, db = c.b - p.b;
                double rmean = (c.r + p.r) / 2;
                double d = (2 + rmean) * dr * dr + 4 * dg * dg + (3 - rmean) * db * db;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        static (double r, double g, double b) Hex(string h)
        {
            h = h.TrimStart('#');
            // Three-digit shorthand is doubled per digit, so "abc" becomes "aabbcc"; only the
            // first six hex digits are read.
            if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
            int v = int.Parse(h.Substring(0, 6), NumberStyles.HexNumber);
            // Unpacks the 24-bit value into red, green and blue fractions between 0 and 1.
            return ((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);
        }

        // CSS3 basic colours + a few common mapper words, plus #rgb/#rrggbb.
        static readonly Dictionary<string, string> Named = new Dictionary<string, string>
        {
            {"white","FFFFFF"},{"black","000000"},{"grey","808080"},{"gray","808080"},{"darkgrey","555555"},{"darkgray","555555"},
            {"lightgrey","D3D3D3"},{"lightgray","D3D3D3"},{"silver","C0C0C0"},{"dimgray","696969"},{"dimgrey","696969"},{"slategray","708090"},{"darkslategray","2F4F4F"},
            {"gainsboro","DCDCDC"},{"whitesmoke","F5F5F5"},
            {"red","C0392B"},{"darkred","8B0000"},{"maroon","800000"},{"firebrick","B22222"},{"indianred","CD5C5C"},
            {"brown","8B5A3C"},{"saddlebrown","8B4513"},{"sienna","A0522D"},{"chocolate","D2691E"},{"peru","CD853F"},{"tan","D2B48C"},{"burlywood","DEB887"},{"rosybrown","BC8F8F"},
            {"yellow","F2D15C"},{"lightyellow","FFFFE0"},{"gold","FFD700"},{"goldenrod","DAA520"},{"khaki","F0E68C"},{"darkkhaki","BDB76B"},
            {"palegoldenrod","EEE8AA"},{"beige","F5F5DC"},{"ivory","FFFFF0"},{"cream","FFFDD0"},{"linen","FAF0E6"},{"antiquewhite","FAEBD7"},{"wheat","F5DEB3"},{"moccasin","FFE4B5"},{"navajowhite","FFDEAD"},{"bisque","FFE4C4"},{"cornsilk","FFF8DC"},{"seashell","FFF5EE"},{"snow","FFFAFA"},{"mistyrose","FFE4E1"},
            {"orange","E8913A"},{"darkorange","FF8C00"},{"sandybrown","F4A460"},{"coral","FF7F50"},{"tomato","FF6347"},{"salmon","FA8072"},{"lightsalmon","FFA07A"},{"darksalmon","E9967A"},
            {"pink","FFC0CB"},{"lightpink","FFB6C1"},
            {"green","4F8A5B"},{"darkgreen","006400"},{"olive","808000"},{"teal","008080"},{"turquoise","40E0D0"},{"lightblue","ADD8E6"},
            {"blue","4A6FA5"},{"navy","000080"},{"darkblue","00008B"},{"steelblue","4682B4"},{"lightgreen","90EE90"},{"darkolivegreen","556B2F"},
            {"purple","800080"},
        };

        public static (double r, double g, double b)? ParseColour(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Names are normalised before lookup: "Light Grey" and "light_grey" both become
            // "lightgrey".
            s = s.Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
            // Only #rgb and #rrggbb lengths are tried, and a bad hex digit gives null instead of
            // an exception.
            if (s.StartsWith("#") && (s.Length == 7 || s.Length == 4)) { try { return Hex(s); } catch { return null; } }
            // An unknown name gives null, so WallFromTags and RoofFromTags fall back to material.
            return Named.TryGetValue(s, out var h) ? Hex(h) : (((double r, double g, double b)?)null);
        }
    }
}
