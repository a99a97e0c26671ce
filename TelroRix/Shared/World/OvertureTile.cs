/*
 * Turns decoded vector-tile layers into the OSM-style model used by OsmTileData: building and
 * building-part polygons, road segments, barriers, and address and shop points. The methods look
 * up their layers by name, filter features by geometry type and attributes, and convert tile-local
 * coordinates to latitude/longitude with WebMercator.TileToLatLon, using the layer's extent and
 * the caller's z/x/y. Attributes become OSM keys through Tag, which drops empty values. AddStreets
 * also reduces rule-list attributes to one value through Dominant. LatestRelease picks a release
 * folder name from a bucket listing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelroRix.Shared.Geo;
using TelroRix.Shared.Mvt;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.World;

/// <summary>
/// Overture-kakor (MVT) som OSM-liknande data: byggnader och byggnadsdelar,
/// gator, barriärer samt adress- och butikspunkter.
/// </summary>
public static class OvertureTile
{
    /// <summary>
    /// The query asks for a tiles/ prefix and a / delimiter, so the returned XML has one
    /// &lt;Prefix&gt;tiles/&lt;release&gt;/ entry per release folder, which LatestRelease scans.
    /// </summary>
    public const string BucketList = "https://overturemaps-extras-us-west-2.s3.us-west-2.amazonaws.com/?list-type=2&prefix=tiles/&delimiter=/";
    public const string BucketBase = "https://overturemaps-extras-us-west-2.s3.us-west-2.amazonaws.com/tiles/";
    /// <summary>
    /// LatestRelease returns this when no listing entry passes its checks, for example when the
    /// listing text is empty.
    /// </summary>
    public const string FallbackRelease = "2026-10-21.0";

    /// <summary>
    /// Senaste utgåvan i bucket-listningen: största <c>&lt;Prefix&gt;tiles/…/</c> som börjar
    /// med en siffra och är minst tio tecken lång (datumsträngar sorterar kronologiskt).
    /// Finns ingen används <see cref="FallbackRelease"/>.
    /// </summary>
    public static string LatestRelease(string listXml)
    {
        string? best = null;
        int at = 0;
        // The ordinal search resumes from at, so each match is read once, and the loop ends when
        // no further prefix is found.
        while ((at = listXml.IndexOf("<Prefix>tiles/", at, StringComparison.Ordinal)) >= 0)
        {
            // 14 is the length of "<Prefix>tiles/", so at now points at the first character of the
            // release name.
            at += 14;
            int stop = listXml.IndexOf('/', at);
            // A prefix with no slash after it ends the scan and keeps whatever best was found so
            // far.
            if (stop < 0)
            {
                break;
            }
            string release = listXml.Substring(at, stop - at);
            // Names shorter than ten characters, or not starting with a digit, are ignored. Among
            // the rest the ordinal maximum wins, so among date-style names in the same format the
            // later one is chosen.
            if (release.Length >= 10 && char.IsDigit(release[0])
                && (best == null || string.CompareOrdinal(release, best) > 0))
            {
                best = release;
            }
        }
        return best ?? FallbackRelease;
    }


    /// <summary>
    /// Reads the "building" layer, then "building_part", and adds one OsmBuilding for each polygon
    /// of each qualifying feature. Parts get IsPart and building:part=yes instead of a building
    /// tag.
    /// </summary>
    public static void AddBuildings(OsmTileData d, Dictionary<string, MvtLayer> layers, int z, int x, int y)
    {
        foreach (string layerName in new[] { "building", "building_part" })
        {
            if (!layers.TryGetValue(layerName, out MvtLayer? layer))
            {
                continue;
            }

            bool parts = layerName == "building_part";
            foreach (MvtFeature f in layer.Features)
            {
                // Only polygons are used. Underground features are dropped, whether the flag is
                // written "true" or "True".
                if (f.Type != MvtGeomType.Polygon
                    || f.GetString("is_underground") == "true" || f.GetString("is_underground") == "True"
                    // byggnader som har delar hoppas över; delarna kommer ur "building_part"
                    || (!parts && (f.GetString("has_parts") == "true" || f.GetString("has_parts") == "True")))
                {
                    continue;
                }

                foreach (List<List<MvtPoint>> poly in f.Polygons())
                {
                    // The unsigned feature id is reduced modulo long.MaxValue, so the cast to long
                    // can't produce a negative value.
                    var b = new OsmBuilding
                    {
                        Id = (long)(f.Id % 9223372036854775807UL),
                        IsPart = parts,
                    };
                    foreach (List<MvtPoint> ring in poly)
                    {
                        // Each ring is clipped against the layer extent before conversion, so a
                        // building that crosses the tile edge is cut at the border.
                        List<MvtPoint> clipped = TileMeshBuilder.ClipRingTo(ring, (int)layer.Extent);
                        if (clipped.Count < 3)
                        {
                            // If the first ring clips away, the break leaves Rings empty and the
                            // building is skipped below. A later ring that clips away is simply
                            // left out.
                            if (b.Rings.Count == 0)
                            {
                                break; // yttre ringen ligger utanför kakan
                            }
                            continue;
                        }
                        var geo = new List<(double, double)>(clipped.Count);
                        foreach (MvtPoint p in clipped)
                        {
                            // Coordinates are passed as fractions of the extent. For example,
                            // x=2048 with extent 4096 gives 0.5, the middle of the tile.
                            geo.Add(WebMercator.TileToLatLon(z, x, y, p.X / (double)layer.Extent, p.Y / (double)layer.Extent));
                        }
                        b.Rings.Add(geo);
                    }

                    if (b.Rings.Count == 0)
                    {
                        continue;
                    }

                    // saknas id härleds ett ur första punkten
                    if (b.Id == 0)
                    {
                        // Example: a first point at lat 59.3, lon 18.0 gives |593000000 + 1800000|
                        // = 594800000.
                        b.Id = (long)Math.Abs(b.Rings[0][0].Item1 * 1e7 + b.Rings[0][0].Item2 * 1e5);
                    }

                    // Parts get no building key, because Tag drops null. Whole buildings use
                    // class, or "yes" when class is missing.
                    Tag(b.Tags, "building", parts ? null : f.GetString("class") ?? "yes");
                    if (parts)
                    {
                        b.Tags["building:part"] = "yes";
                    }
                    // Source attribute names are mapped to their OSM keys, and the string values
                    // are copied as they are. Absent or empty attributes leave no key.
                    Tag(b.Tags, "height", f.GetString("height"));
                    Tag(b.Tags, "min_height", f.GetString("min_height"));
                    Tag(b.Tags, "building:levels", f.GetString("num_floors"));
                    Tag(b.Tags, "building:min_level", f.GetString("min_floor"));
                    Tag(b.Tags, "roof:shape", f.GetString("roof_shape"));
                    Tag(b.Tags, "roof:height", f.GetString("roof_height"));
                    Tag(b.Tags, "roof:direction", f.GetString("roof_direction"));
                    Tag(b.Tags, "roof:orientation", f.GetString("roof_orientation"));
                    Tag(b.Tags, "roof:colour", f.GetString("roof_color"));
                    Tag(b.Tags, "roof:material", f.GetString("roof_material"));
                    Tag(b.Tags, "building:colour", f.GetString("facade_color"));
                    Tag(b.Tags, "building:material", f.GetString("facade_material"));
                    Tag(b.Tags, "name", f.GetString("@name"));
                    d.Buildings.Add(b);
                }
            }
        }
    }

    /// <summary>
    /// Vägsegment (subtype "road") ur lagret "segment" som OSM-vägar: class blir highway,
    /// road_flags ger bridge/tunnel, och yta, lager och bredd tas ur de dominerande reglerna.
    /// </summary>
    public static void AddStreets(OsmTileData d, Dictionary<string, MvtLayer> layers, int z, int x, int y)
    {
        if (!layers.TryGetValue("segment", out MvtLayer? segment))
        {
            return;
        }
        int ext = (int)segment.Extent;
        foreach (MvtFeature line in segment.Features)
        {
            // Only line features whose subtype is road are used; other subtypes in the layer are
            // skipped.
            if (line.Type != MvtGeomType.LineString || line.GetString("subtype") != "road")
            {
                continue;
            }
            // A missing class, or the value "unknown", becomes "unclassified", so every way gets a
            // highway value.
            string cls = line.GetString("class") is string c && c != "unknown" ? c : "unclassified";
            // Flags are matched by substring on the raw attribute text. A missing attribute
            // becomes empty, so no flag matches.
            string flags = line.GetString("road_flags") ?? "";
            // Each line part becomes its own OsmWay with the same feature id. Parts with fewer
            // than two points can't form a line and are skipped.
            foreach (List<MvtPoint> chain in line.Rings)
            {
                if (chain.Count < 2)
                {
                    continue;
                }
                var w = new OsmWay { Id = (long)(line.Id % 9223372036854775807UL) };
                w.Tags["highway"] = cls;
                if (line.GetString("subclass") == "sidewalk")
                {
                    w.Tags["footway"] = "sidewalk";
                }
                Tag(w.Tags, "surface", Dominant(line.GetString("road_surface")));
                if (flags.Contains("is_bridge"))
                {
                    w.Tags["bridge"] = "yes";
                }
                if (flags.Contains("is_tunnel") || flags.Contains("is_indoor"))
                {
                    w.Tags["tunnel"] = "yes";
                }
                Tag(w.Tags, "layer", Dominant(line.GetString("level_rules")));
                Tag(w.Tags, "width", Dominant(line.GetString("width_rules")));
                foreach (MvtPoint p in chain)
                {
                    w.Points.Add(WebMercator.TileToLatLon(z, x, y, p.X / (double)ext, p.Y / (double)ext));
                }

                // öppna ändar där segmentet fortsätter utanför kakan
                w.OpenStart = Outside(chain[0], ext);
                // An end counts as open when it lies on or beyond the tile edge, as tested by
                // Outside.
                w.OpenEnd = Outside(chain[^1], ext);
                d.Ways.Add(w);
            }
        }
    }

    /// <summary>
    /// Barriärer (staket, murar, häckar, stadsmurar, vägräcken) ur lagret "infrastructure"
    /// som OSM-vägar med taggen barrier; polygoner sluts med sin första punkt.
    /// </summary>
    public static void AddBarriers(OsmTileData d, Dictionary<string, MvtLayer> layers, int z13, int x13, int y13)
    {
        if (!layers.TryGetValue("infrastructure", out MvtLayer? infra))
        {
            return;
        }
        foreach (MvtFeature f in infra.Features)
        {
            // && binds tighter than ||, so a feature is skipped when it is neither a line nor a
            // polygon, or when its subtype isn't barrier.
            if (f.Type != MvtGeomType.LineString && f.Type != MvtGeomType.Polygon
                || f.GetString("subtype") != "barrier")
            {
                continue;
            }
            string? cls = f.GetString("class");
            // Only the six listed classes pass. From here on cls is non-null, so the barrier tag
            // always gets a value.
            if (cls != "fence" && cls != "wall" && cls != "retaining_wall" && cls != "hedge"
                && cls != "city_wall" && cls != "guard_rail")
            {
                continue;
            }
            // Every ring of a polygon, holes included, becomes a separate way.
            foreach (List<MvtPoint> ring in f.Rings)
            {
                if (ring.Count < 2)
                {
                    continue;
                }
                var w = new OsmWay { Id = (long)(f.Id % 9223372036854775807UL) };
                w.Tags["barrier"] = cls;
                Tag(w.Tags, "height", f.GetString("height"));
                foreach (MvtPoint p in ring)
                {
                    w.Points.Add(WebMercator.TileToLatLon(z13, x13, y13, p.X / (double)infra.Extent, p.Y / (double)infra.Extent));
                }

                if (f.Type == MvtGeomType.Polygon)
                {
                    // Repeating the first point makes the way end where it starts, which marks it
                    // as closed.
                    w.Points.Add(w.Points[0]);
                }
                d.Ways.Add(w);
            }
        }
    }

    /// <summary>
    /// Border coordinates count as outside. With extent 4096, x=0 or x=4096 is open, while 1 to
    /// 4095 on both axes is not.
    /// </summary>
    private static bool Outside(MvtPoint p, int ext)
        => p.X <= 0 || p.Y <= 0 || p.X >= ext || p.Y >= ext;

    /// <summary>
    /// Sets k only when the value is non-empty, and overwrites any earlier value for the same key.
    /// </summary>
    private static void Tag(Dictionary<string, string> t, string k, string? v)
    {
        if (!string.IsNullOrEmpty(v))
        {
            t[k] = v!;
        }
    }

    /// <summary>
    /// Overtures regellistor (JSON-array med value/between/when): värdet från regeln
    /// med störst täckning, utan villkor (when). Vanliga strängar returneras som de är.
    /// </summary>
    private static string? Dominant(string? json)
    {
        // Null or empty input gives null. A string that doesn't start with '[' is returned
        // unchanged as a plain value.
        if (string.IsNullOrEmpty(json) || json![0] != '[')
        {
            return string.IsNullOrEmpty(json) ? null : json;
        }
        try
        {
            string? best = null;
            double bestSpan = -1;
            foreach (JToken v in JArray.Parse(json!))
            {
                JToken? val = v["value"];
                // Conditional rules (those with when) and object or array values are skipped, so
                // only an unconditional scalar value can win.
                if (val == null || val.Type is JTokenType.Object or JTokenType.Array || v["when"] != null)
                {
                    continue;
                }
                // A rule without a two-element between counts as covering the whole segment, with
                // span 1; otherwise span is end minus start. For example, paved over [0,0.3] and
                // gravel over [0.3,1] give spans 0.3 and 0.7, so gravel wins.
                double span = 1;
                if (v["between"] is JArray between && between.Count == 2)
                {
                    span = (double)between[1] - (double)between[0];
                }
                // The comparison is strictly greater, so on a tie the earlier rule is kept.
                if (span > bestSpan)
                {
                    bestSpan = span;
                    best = Convert.ToString(((JValue)val).Value, CultureInfo.InvariantCulture);
                }
            }
            // A winning value of "unknown" is treated as no value.
            return best == "unknown" ? null : best;
        }
        catch (Exception)
        {
            // Malformed JSON or non-numeric between bounds end up here and give no value instead
            // of an exception.
            return null;
        }
    }

    /// <summary>
    /// Adresspunkter (lagret housenumber) och namngivna butiks- och serveringspunkter
    /// (lagret poi) som OSM-noder.
    /// </summary>
    public static List<OsmNode> NodesFromOpenMapTiles(Dictionary<string, MvtLayer> layers, int z, int x, int y)
    {
        var nodes = new List<OsmNode>();
        if (layers.TryGetValue("housenumber", out MvtLayer? houses))
        {
            foreach (MvtFeature f in houses.Features)
            {
                // Point geometry is read from Rings, and every point of every part becomes a
                // candidate node.
                foreach (List<MvtPoint> pt in f.Rings)
                {
                    foreach (MvtPoint p in pt)
                    {
                        (double lat, double lon) = WebMercator.TileToLatLon(z, x, y, p.X / (double)houses.Extent, p.Y / (double)houses.Extent);
                        var n = new OsmNode { Lat = lat, Lon = lon };
                        Tag(n.Tags, "addr:housenumber", f.GetString("housenumber"));
                        if (n.Tags.Count > 0) // bara punkter med husnummer
                        {
                            nodes.Add(n);
                        }
                    }
                }
            }
        }

        if (layers.TryGetValue("poi", out MvtLayer? poi))
        {
            foreach (MvtFeature f in poi.Features)
            {
                string? cls = f.GetString("class");
                string? name = f.GetString("name");
                // Both a name and a listed class are required. IsShop rejects null, so cls is
                // non-null below.
                if (name == null || !IsShop(cls))
                {
                    continue;
                }
                foreach (List<MvtPoint> pt in f.Rings)
                {
                    foreach (MvtPoint p in pt)
                    {
                        (double lat, double lon) = WebMercator.TileToLatLon(z, x, y, p.X / (double)poi.Extent, p.Y / (double)poi.Extent);
                        var n = new OsmNode { Lat = lat, Lon = lon };
                        // The class itself becomes the shop value; for example, class cafe yields
                        // shop=cafe.
                        n.Tags["shop"] = cls!;
                        n.Tags["name"] = name;
                        nodes.Add(n);
                    }
                }
            }
        }

        return nodes;
    }

    /// <summary>
    /// Lists the classes accepted as shop-like points; any other class, or null, gives false.
    /// </summary>
    private static bool IsShop(string? cls) => cls switch
    {
        "shop" or "grocery" or "clothing_store" or "restaurant" or "cafe" or "fast_food" or "bar"
        or "pub" or "beer" or "alcohol_shop" or "bakery" or "ice_cream" or "jewelry" or "books"
        or "furniture" or "hardware" or "laundry" or "pharmacy" or "bank" or "florist" or "gift"
        or "shoes" or "optician" or "hairdresser" or "music" or "art_gallery" or "post" => true,
        _ => false,
    };
}
