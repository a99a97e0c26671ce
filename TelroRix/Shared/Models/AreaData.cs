/*
 * Builds request paths for the storiesfromlocation, events and guides endpoints, and turns their
 * JSON replies into HhPlace lists, area facts and news items. TelroRixArea.Parse is the main
 * reader. It merges stories from two arrays and appends Europeana items. It fills Town, County and
 * PlaceNameOrigin from the GeoNames block, collects KB news, and reads optional distance
 * thresholds into ScoreLimits. GsEventsGuides parses events, which it also filters by distance
 * from a given point, and guides. Non-story places get their own StoryId prefixes: "eu:" for
 * Europeana, "ev:" for events and "guide:" for guides. Every coordinate is written with the
 * invariant culture, so the query strings use a decimal point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelroRix.Shared.Geo;

namespace TelroRix.Shared.Models
{
    /// <summary>
    /// Parse fills the result of one reply. Town, County, PlaceNameOrigin and ScoreLimits stay null
    /// when the reply lacks them.
    /// </summary>
    public sealed class TelroRixArea
    {
        public readonly List<HhPlace> Places = new List<HhPlace>();
        public readonly List<GsNewsFlash> News = new List<GsNewsFlash>();
        public string Town;
        public string County;
        public string PlaceNameOrigin;
        /// <summary>Sitenets egna storlekströsklar för 1–5 avståndsprickar (meter). Null = app-standard.</summary>
        public int[] ScoreLimits;

        /// <summary>
        /// Builds the full multi-source request around a point. fetchmeters is always sent.
        /// activitymeters is appended only when activityMeters is positive, so the default -1
        /// leaves it out. Example: (59.3293, 18.0686) with defaults gives
        /// "lat=59.329300&amp;lon=18.068600" and "&amp;fetchmeters=1500", followed by the pair from
        /// SwerefParams.
        /// </summary>
        public static string Query(double lat, double lon, int meters = 1500, string lang = "sv", int activityMeters = -1)
        {
            return "api/storiesfromlocation.php?lat=" + lat.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&lon=" + lon.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&UserId=-1&online=1&collectname=heritagehunter&deviceos=hh&clientbuldversion=hh-0.1"
                + "&dontlog=1&lang=" + lang + "&fetchmeters=" + meters + (activityMeters > 0 ? "&activitymeters=" + activityMeters : "")
                + "&usegeostories=1&useksam=1&useeuropeana=1&usewikipedia=1&usemusikverket=1&useisof=1&usesvenskakyrkan=1&usekb=1&functionversion=5"
                + SwerefParams(lat, lon);
        }
        private static string SwerefParams(double lat, double lon)
        {
            // Only points inside latitude 55–69.5 and longitude 10.5–24.5 get SWEREF 99
            // parameters. Outside that box an empty string is returned, and the query carries the
            // WGS 84 coordinates alone.
            if (lat < 55 || lat > 69.5 || lon < 10.5 || lon > 24.5) return "";
            var (n, e) = Sweref99.FromWgs84(lat, lon);
            return "&swelat=" + n.ToString("0.00", CultureInfo.InvariantCulture)
                 + "&swelon=" + e.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string BoxQuery(string source, double lat, double lon, double halfSideMeters, string lang = "sv")
        {
            // Latidskorrigerar boxen; boundingbox= i denna API:s valda ordning: minlon minlat maxlon maxlat.
            double dLat = halfSideMeters / 111320.0;
            // Degrees of longitude shrink with the cosine of latitude, so the same half-side needs
            // a larger dLon further north. Example: 1000 m at latitude 60 gives dLat ≈ 1000/111320
            // ≈ 0.008983 and dLon ≈ 0.017966, since cos 60° = 0.5.
            double dLon = halfSideMeters / (111320.0 * Math.Cos(lat * Math.PI / 180.0));
            // The four box values are joined with spaces and then escaped as one parameter, so the
            // spaces reach the server as %20.
            string bb = string.Join(" ", new[] { lon - dLon, lat - dLat, lon + dLon, lat + dLat }
                .Select(v => v.ToString("0.000000", CultureInfo.InvariantCulture)));
            return "api/storiesfromlocation.php?lat=" + lat.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&lon=" + lon.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&UserId=-1&online=1&collectname=heritagehunter&deviceos=hh&clientbuldversion=hh-0.1"
                + "&dontlog=1&lang=" + lang + "&use" + source + "=1&ksamhitsperpage=300&boundingbox=" + Uri.EscapeDataString(bb);
        }

        /// <summary>
        /// Asks a single source, chosen by the use&lt;source&gt;=1 flag, with activitymeters and
        /// fetchmeters both set to the same radius.
        /// </summary>
        public static string SourceQuery(string source, double lat, double lon, int meters, string lang = "sv")
        {
            // Radien styr sökningen, ingen boundingbox.
            return "api/storiesfromlocation.php?lat=" + lat.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&lon=" + lon.ToString("0.000000", CultureInfo.InvariantCulture)
                + "&UserId=-1&online=1&collectname=heritagehunter&deviceos=hh&clientbuldversion=hh-0.1"
                + "&dontlog=1&lang=" + lang + "&activitymeters=" + meters + "&fetchmeters=" + meters + "&use" + source + "=1";
        }

        /// <summary>Visningsnamn från objekttyp; matchar sitets rubriker (t.ex. "Ljud" på bloggen).</summary>
        public static string KsamItemName(string entityTypeKey, string service)
        {
            // Null inputs count as empty strings. Matching is by lower-cased substring in the
            // order below, so the first rule that hits decides. Example: type "photo" with service
            // "fmis" returns "Kulturlämning", because the service test comes before the photo
            // test. Anything unmatched, including two nulls, becomes "Objekt/föremål".
            string t = (entityTypeKey ?? "").ToLowerInvariant(), s = (service ?? "").ToLowerInvariant();
            if (s == "srdb" || s == "fmis" || s.Contains("fornsök") || t.Contains("site") || t.Contains("monument") || t.Contains("fornl")) return "Kulturlämning";
            if (t.Contains("photo") || t.Contains("foto")) return "Foto";
            if (t.Contains("building") || t.Contains("byggnad") || s == "bbr") return "Byggnad";
            if (t.Contains("painting") || t.Contains("art") || t.Contains("konst")) return "Konstverk";
            if (t.Contains("drawing") || t.Contains("teckning")) return "Teckning";
            if (t.Contains("person")) return "Historisk person";
            if (t.Contains("sound") || t.Contains("audio") || t.Contains("ljud")) return "Ljud";
            return "Objekt/föremål";
        }
        /// <summary>Sitenets GeoProvider-IDn → källans namn.</summary>
        public static string ProviderName(string provider)
        {
            // Unknown or null provider IDs fall back to "TelroRix", the same name as ID "0".
            switch (provider)
            {
                case "0": return "TelroRix";
                case "1": return "K-samsök";
                case "2": return "Musikverket";
                case "4": return "Europeana";
                case "9": return "Wikipedia";
                case "11": return "Isof";
                case "13": return "Svenska kyrkan";
                case "14": return "Användarobjekt";
                case "15": return "Evenemang";
                case "16": return "Podcast";
                case "17": return "KB";
                default: return "TelroRix";
            }
        }

        /// <summary>
        /// Each section of the reply is optional, and a missing or differently typed section is
        /// skipped without any report. JObject.Parse itself throws if the text is not a JSON
        /// object.
        /// </summary>
        public static TelroRixArea Parse(string json)
        {
            var a = new TelroRixArea();
            JObject root = JObject.Parse(json);
            // Holds keys of the form "StoryId|Name" shared by both story arrays, so a story
            // already taken from Stories is not added again from StoriesTown. Stories whose
            // coordinates do not parse are dropped before their key is recorded.
            var seen = new HashSet<string>();
            foreach (string key in new[] { "Stories", "StoriesTown" })
            {
                var arr = root[key] as JArray;
                if (arr == null) continue;
                foreach (JToken s in arr)
                {
                    HhPlace p = FromStory(s);
                    if (p != null && p.HasPosition && seen.Add(p.StoryId + "|" + p.Name)) a.Places.Add(p);
                }
            }
            // Europeana bifogas som riktiga platser (koordinater i items) — inte som antal i appen.
            var eu = root["Europeana"] as JObject;
            // Europeana items bypass the duplicate check and FromStory. They need only non-empty
            // latitude and longitude strings, and each value goes through First because the fields
            // may be arrays.
            if (eu != null && eu["items"] as JArray != null)
                foreach (JToken it in (JArray)eu["items"])
                {
                    JObject io = it as JObject;
                    if (io == null) continue;
                    string la = First(io["edmPlaceLatitude"]), lo = First(io["edmPlaceLongitude"]);
                    if (string.IsNullOrEmpty(la) || string.IsNullOrEmpty(lo)) continue;
                    a.Places.Add(new HhPlace
                    {
                        Name = First(io["title"]) ?? "Europeana",
                        StoryId = "eu:" + First(io["id"]),
                        LatitudeRaw = la,
                        LongitudeRaw = lo,
                        Image = First(io["edmPreview"]),
                        ProviderName = "Europeana",
                        Wplink = First(io["guid"]),
                        ItemType = new HhItemType { Id = "eu", ItemName = "Objekt/föremål" },
                        Description = First(io["dataProvider"]),
                    });
                }
            var geo = root["GeoNames"] as JObject;
            if (geo != null)
            {
                var om = geo["omdata"] as JObject;
                var ad = geo["address"] as JObject;
                // Town prefers omdata.town. Only when that is null or empty does it fall back
                // through the address fields town, city, village, municipality and suburb,
                // stopping at the first one for which First returns non-null.
                a.Town = First(om?["town"]);
                if (string.IsNullOrEmpty(a.Town))
                    a.Town = First(ad?["town"]) ?? First(ad?["city"]) ?? First(ad?["village"]) ?? First(ad?["municipality"]) ?? First(ad?["suburb"]);
                // County follows the same pattern: omdata.county first, then the address fields
                // county and state.
                a.County = First(om?["county"]);
                if (string.IsNullOrEmpty(a.County))
                    a.County = First(ad?["county"]) ?? First(ad?["state"]);
                var om_nd = geo["ortnamnsdata"] as JArray;
                if (om_nd != null && om_nd.Count > 0)
                {
                    var inner = om_nd[0] as JArray;
                    // ortnamnsdata may hold objects or nested arrays. The first element is used
                    // directly, or that element's own first entry when it is a non-empty array.
                    // Desc is read only if the result is an object.
                    if ((inner != null && inner.Count > 0 ? inner[0] : om_nd[0]) is JObject nd0)
                        a.PlaceNameOrigin = First(nd0["Desc"]);
                }
            }
            // Kulturarv i grannskapet — fälten FlashRubrik, FlashDesc, FlashYear, FlashUrl/FlashInfoUrl,
            // FlashPic, FlashOmTown och KbSource.
            var kb = root["KbNewsFlashes"] as JArray;
            if (kb != null)
                foreach (JToken t in kb)
                {
                    var io = t as JObject;
                    if (io == null) continue;
                    // Url prefers FlashUrl and falls back to FlashInfoUrl. The other news fields
                    // stay null when absent.
                    a.News.Add(new GsNewsFlash
                    {
                        Title = First(io["FlashRubrik"]),
                        Text = First(io["FlashDesc"]),
                        Year = First(io["FlashYear"]),
                        Url = First(io["FlashUrl"]) ?? First(io["FlashInfoUrl"]),
                        Picture = First(io["FlashPic"]),
                        Town = First(io["FlashOmTown"]),
                        Source = First(io["KbSource"]),
                    });
                }
            // Sitenets egna avståndströsklar (ScoreLimit1–5, meter; saknas = app-standard).
            JToken st = root["Settings"];
            if (st != null)
            {
                var limits = new List<int>();
                for (int i = 1; i <= 5; i++)
                {
                    JToken v = st["ScoreLimit" + i];
                    // ScoreLimit1 to ScoreLimit5 are read in order and null ones are skipped, so
                    // the array can be shorter than five and later values move up. Example: with
                    // ScoreLimit2 null, the array holds four numbers and ScoreLimit3 sits at index
                    // 1.
                    if (v != null && v.Type != JTokenType.Null) limits.Add((int)v);
                }
                // When no threshold is present, ScoreLimits stays null rather than becoming an
                // empty array.
                if (limits.Count > 0) a.ScoreLimits = limits.ToArray();
            }
            return a;
        }

        /// <summary>Ett värde som antingen är platt eller ligger först i en array.</summary>
        private static string First(JToken t)
        {
            // Unwraps a field that is either a plain value or an array. Arrays recurse into their
            // first element; empty arrays, nulls and objects give null. Scalars are rendered with
            // the invariant culture, so the number 59.3 becomes "59.3" and not "59,3".
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t is JArray ja) return ja.Count > 0 ? First(ja[0]) : null;
            if (t is JValue jv) return jv.ToString(CultureInfo.InvariantCulture);
            return null;
        }

        private static HhPlace FromStory(JToken s)
        {
            // Coordinates are read as text, and commas are later turned into points, so "59,33"
            // becomes "59.33" and parses in HhPlace. A story missing either coordinate, or one
            // that is not an object, yields null.
            string lat = s["Latitude"]?.ToString(), lon = s["Longitude"]?.ToString();
            if (string.IsNullOrEmpty(lat) || string.IsNullOrEmpty(lon)) return null;
            if (!(s is JObject)) return null;
            var it = s["ItemType"] as JObject;
            // Provider is tried first, then GeoProvider, then "0". The result is mapped to a
            // display name by ProviderName.
            string provider = (string)s["Provider"] ?? (string)s["GeoProvider"] ?? "0";
            string url = (string)s["ExternalUrl"];
            // ExternalUrl wins over Wplink, and an empty result is stored as null.
            if (string.IsNullOrEmpty(url))
            {
                url = (string)s["Wplink"];
            }

            // StoryId falls back to cid. ItemName defaults to "Berättelse" when ItemType or its
            // ItemName is missing.
            return new HhPlace
            {
                Name = (string)s["Name"],
                StoryId = (string)s["StoryId"] ?? (string)s["cid"],
                TelroRixId = (string)s["TelroRixId"],
                LatitudeRaw = lat.Replace(',', '.'),
                LongitudeRaw = lon.Replace(',', '.'),
                Image = (string)s["Image"],
                ProviderName = ProviderName(provider),
                Wplink = string.IsNullOrEmpty(url) ? null : url,
                ItemType = new HhItemType { Id = (string)it?["id"], ItemName = (string)it?["ItemName"] ?? "Berättelse" },
                Description = (string)s["ShortDesc"],
            };
        }
    }

    /// <summary>Evenemang och Guider på platsen.</summary>
    public static class GsEventsGuides
    {
        /// <summary>
        /// Formats a coordinate with six decimals and a point separator, for example 18.0686 as
        /// "18.068600".
        /// </summary>
        private static string F(double v) { return v.ToString("0.000000", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the events request with the same latitude-corrected box as BoxQuery. A null town
        /// or county is sent as an empty value, and course, speed and UserId are fixed at zero.
        /// </summary>
        public static string EventsQuery(double lat, double lon, string town, string county, double halfSideMeters)
        {
            double dLat = halfSideMeters / 111320.0;
            double dLon = halfSideMeters / (111320.0 * Math.Cos(lat * Math.PI / 180.0));
            string bb = string.Join(" ", new[] { lon - dLon, lat - dLat, lon + dLon, lat + dLat }.Select2(F));
            return "api/getventsfromlocation.php?lat=" + F(lat) + "&lon=" + F(lon) + "&course=0&speed=0&county="
                 + Uri.EscapeDataString(county ?? "") + "&town=" + Uri.EscapeDataString(town ?? "") + "&user=&UserId=0&boundingbox=" + Uri.EscapeDataString(bb);
        }
        // usekb=0 stänger bort KB-artiklarna.
        public static string GuidesQuery(double lat, double lon, string lang = "sv")
        {
            // The guides request has no radius or box; only the point, the language and fixed
            // flags are sent.
            return "api/guidesfromlocation.php?lat=" + F(lat) + "&lon=" + F(lon) + "&course=0&speed=0&pguides=0&UserId=0&lang=" + lang + "&functionversion=5&usekb=0";
        }

        /// <summary>
        /// Returns an empty list when the reply is not a JSON array. Otherwise each object becomes
        /// an event place if it has lat and lng and lies within maxMeters of (lat, lon), as
        /// measured by Meters.
        /// </summary>
        public static List<HhPlace> ParseEvents(string json, double lat, double lon, double maxMeters)
        {
            var list = new List<HhPlace>();
            var arr = JToken.Parse(json) as JArray;
            if (arr == null) return list;
            foreach (JToken t in arr)
            {
                var o = t as JObject;
                if (o == null) continue;
                // A missing or null lat or lng becomes NaN, and the NaN test skips the item before
                // any distance is computed.
                double la = (double?)o["lat"] ?? double.NaN, lo = (double?)o["lng"] ?? double.NaN;
                if (double.IsNaN(la) || double.IsNaN(lo) || Meters(lat, lon, la, lo) > maxMeters) continue;
                string when = (string)o["next_occassion"];
                DateTime dt;
                // A next_occassion value without a zone is taken as UTC and converted to the
                // device's local time. It is then shown with Swedish day, short month, year and
                // 24-hour time. Text that does not parse is kept as received.
                if (DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                    when = dt.ToLocalTime().ToString("d MMM yyyy HH:mm", new CultureInfo("sv-SE"));
                string price = (string)o["standard_price"];
                // ProviderName becomes "Evenemang · <source>" when a source is given. When gets "
                // · <price> kr" unless the price is empty or "0"; for example, "150" adds " · 150
                // kr".
                list.Add(new HhPlace
                {
                    Name = ((string)o["title"])?.Trim(),
                    StoryId = "ev:" + (string)o["id"],
                    LatitudeRaw = F(la),
                    LongitudeRaw = F(lo),
                    Image = (string)o["cover_image"],
                    ProviderName = "Evenemang" + (string.IsNullOrEmpty((string)o["source"]) ? "" : " · " + (string)o["source"]),
                    Wplink = (string)o["booking_link"],
                    ItemType = new HhItemType { Id = "event", ItemName = "Evenemang" },
                    Description = (string)o["description"],
                    When = when + (string.IsNullOrEmpty(price) || price == "0" ? "" : " · " + price + " kr"),
                    Where = (string)o["location"],
                });
            }
            return list;
        }

        /// <summary>
        /// Returns an empty list for a non-array reply. Guides need StartLatitude and
        /// StartLongitude as non-empty strings, and these are stored unchanged.
        /// </summary>
        public static List<HhPlace> ParseGuides(string json)
        {
            var list = new List<HhPlace>();
            var arr = JToken.Parse(json) as JArray;
            if (arr == null) return list;
            foreach (JToken t in arr)
            {
                var o = t as JObject;
                if (o == null) continue;
                string la = (string)o["StartLatitude"], lo = (string)o["StartLongitude"];
                if (string.IsNullOrEmpty(la) || string.IsNullOrEmpty(lo)) continue;
                int stops = 0;
                JToken ids = o["StoryIds"];
                var idsArr = ids as JArray;
                // GuideStops counts StoryIds. An array gives its length, and a string is split on
                // commas and semicolons with empty parts dropped, so "12,15;;20" gives 3. A
                // missing field gives 0.
                if (idsArr != null) stops = idsArr.Count;
                else if (ids != null) stops = ((string)ids ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
                list.Add(new HhPlace
                {
                    Name = ((string)o["Rubrik"])?.Trim(),
                    StoryId = "guide:" + (string)o["GuideId"],
                    LatitudeRaw = la,
                    LongitudeRaw = lo,
                    Image = (string)o["Picture"],
                    ProviderName = "Guide",
                    ItemType = new HhItemType { Id = "guide", ItemName = "Guide" },
                    Description = (string)o["Description"],
                    Audio = (string)o["Audio"],
                    GuideStops = stops,
                });
            }
            return list;
        }

        /// <summary>
        /// Computes a flat-plane distance in metres, scaling the longitude difference by the cosine
        /// of the first latitude. Example: a pure latitude difference of 0.01 gives 1113.2 m.
        /// </summary>
        private static double Meters(double la1, double lo1, double la2, double lo2)
        {
            double dy = (la2 - la1) * 111320, dx = (lo2 - lo1) * 111320 * Math.Cos(la1 * Math.PI / 180);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Maps each double through f lazily, as LINQ Select does. EventsQuery uses it with F to
        /// format the box values.
        /// </summary>
        private static IEnumerable<string> Select2(this IEnumerable<double> src, Func<double, string> f)
        {
            foreach (double v in src)
                yield return f(v);
        }
    }

    /// <summary>En nyhet från kulturarvsvärlden på platsen (KB:s "Kulturarv i grannskapet").</summary>
    public sealed class GsNewsFlash
    {
        /// <summary>
        /// A plain holder that TelroRixArea.Parse fills from the KbNewsFlashes fields; any field
        /// may be null.
        /// </summary>
        public string Title, Text, Year, Url, Picture, Town, Source;
    }
}
