/*
 * Turns a raw JSON search response into a collection of stories, one for each record that passes
 * the host's field check. ParseDataKsam cuts and rewraps the response text, parses it, walks
 * Result.result.records, creates a story for each record and hands every node of the record's
 * "@graph" and then its "@context" to KsamKeys.AddData. AddData picks a branch from the node's
 * "@type" and fills name, id, text, pictures, media links, measurements, licence, item type and
 * provider user. Along the way it calls CheckCoordinate, which also reads time data and parses GML
 * strings into latitude, longitude and polygon data. The story is passed by ref through these
 * helpers and changed in place, so the order of nodes decides which values win: some fields are
 * overwritten by later nodes and others are filled only while still empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace TelroRix.Ksamsok
{
    /// <summary>
    /// Describes the same JSON shape for Json.NET binding, while the static methods below read the
    /// response by hand through JTokens.
    /// </summary>
    public class Result
    {
        [JsonProperty("result")]
        public ResultClass ResultResult { get; set; }

        /// <summary>
        /// Held as long here, while ParseDataKsam reads the same key through an int cast.
        /// </summary>
        [JsonProperty("totalHits")]
        public long TotalHits { get; set; }


        [JsonProperty("records")]
        public RecordElement[] Records { get; set; }

        [JsonProperty("echo")]
        public Echo Echo { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
        
        /// <summary>
        /// Returns the text between the end of the first FirstString and the start of the first
        /// LastString. Both searches begin at index 0, so LastString must first occur after
        /// FirstString; otherwise the computed length is negative and Substring throws. Example:
        /// STR "a{X}b", FirstString "{", LastString "}" gives Pos1 = 1 + 1 = 2 and Pos2 = 3, so the
        /// result is "X".
        /// </summary>
        public static string Between(string STR, string FirstString, string LastString)
        {
            int Pos1 = STR.IndexOf(FirstString) + FirstString.Length;
            // Searched from the start of STR, not from Pos1.
            int Pos2 = STR.IndexOf(LastString);
            return STR.Substring(Pos1, Pos2 - Pos1);
        }

        /// <summary>
        /// Returns null only when the response holds a literal null Result. In every other case it
        /// returns the stories object, which may be empty or partly filled if an exception stopped
        /// the parse. linked and istownstory are copied onto each story, and towndesc is used only
        /// when istownstory is true.
        /// </summary>
        public static KsamStories ParseDataKsam(string responseString, bool linked = false, bool istownstory = false, string towndesc = "")
        {
            // Created before the try so that the catch path can still return it, together with any
            // stories added before the failure.
            KsamStories stories = new KsamStories(istownstory);
            try
            {
                // A plain text match on one exact spacing, with one space after the colon, so a
                // null written with other spacing is not caught here and goes on to the parse
                // below.
                if (responseString.Contains("\"Result\": null"))
                    return null;

                // Example with compact input '{"Result": {"result": {"totalHits": 1}},"Europeana":
                // {}}': Between keeps '"result": {"totalHits": 1}},'. The wrap below drops the
                // trailing comma and rebuilds '{"Result": {"result": {"totalHits": 1}}}', which no
                // longer holds the sibling key.
                string Result = "\"Result\": {";
                string Europeana = "\"Europeana\":";
                if (responseString.Contains(Europeana))
                    responseString = Between(responseString, Result, Europeana);

                // Without the cut, the text still opens with its own brace. That brace is removed
                // and a comma is appended so that the one-character trim below removes the comma
                // instead of real content.
                if (responseString.StartsWith("{"))
                {
                    responseString = responseString.Substring(1).Trim() + ",";
                }

                // Always drops exactly one trailing character and restores the "Result" wrapper
                // and a closing brace. An empty string at this point makes Substring throw, which
                // the catch below logs.
                responseString = "{" + Result + responseString.Substring(0, responseString.Length - 1) + "}";

                // Malformed text makes JObject.Parse throw. The catch then returns the still empty
                // stories object.
                var jobject = JObject.Parse(responseString);
                if (jobject != null)
                {
                    // The path walked is Result, then result, then records, then each element's
                    // record. A missing level leaves the stories empty, with no error.
                    var rt = jobject.SelectToken(KsamKeys.Result);
                    if (rt != null)
                    {

                        var jresults = rt.SelectToken(KsamKeys.result);
                        if (jresults != null)
                        {
                            if (stories != null)
                            {
                                // The explicit int conversion throws when totalHits is missing or
                                // not numeric, which ends parsing before any record is read.
                                int totalHits = (int)jresults.SelectToken(KsamKeys.totalHits);
                                stories.numberHits = totalHits;
                            }

                            var jrecords = jresults.SelectToken(KsamKeys.records);
                            if (jrecords != null)
                            {
                                // Elements that have no "record" child are skipped without a log
                                // entry.
                                foreach (var jrecord in jrecords)
                                {
                                    var jr = jrecord.SelectToken(KsamKeys.record);
                                    if (jr != null)
                                    {
                                        // The host creates the story, and the lines below
                                        // overwrite its defaults with the values every record of
                                        // this provider shares.
                                        var s = GsHost.Ksam.NewStory();
                                        s.TownStory = istownstory ? 1 : 0;
                                        if (s.TownStory == 1)
                                            s.om_town = towndesc;

                                        s.EmbryoLevel = 5;
                                        // Checked again after both node passes: if nothing has set
                                        // it by then, a warning is logged, but the record is still
                                        // verified and can be kept.
                                        s.ItemTypeSet = false;
                                        s.Linked = linked;
                                        s.GeoMediaType = 1;
                                        s.Provider = (int)TelroRixProvider.Ksam;

                                        // The graph nodes run before the context nodes. Fields
                                        // that AddData overwrites end up with context values,
                                        // while first-wins fields such as StoryId, Audio and Video
                                        // keep graph values.
                                        var graph = jr.SelectToken(KsamKeys.graph);
                                        if (graph != null)
                                        {
                                            // Given the whole graph token first, so a graph that
                                            // is a single object can supply coordinates and time
                                            // data before the per-node pass.
                                            KsamKeys.CheckCoordinate(graph, ref s);
                                            foreach (var g in graph)
                                            {
                                                // Each node has its own try, so one failing node is
                                                // logged and the remaining nodes of the record are
                                                // still applied.
                                                try
                                                {
                                                    KsamKeys.AddData(g, ref s);
                                                }
                                                catch (Exception exc)
                                                {
                                                    GsHost.Log.Write(exc, "No itemtype", "ContentSync");
                                                }
                                            }
                                        }

                                        var context = jr.SelectToken(KsamKeys.context);
                                        if (context != null)
                                        {
                                            foreach (var g in context)
                                            {
                                                try
                                                {
                                                    KsamKeys.AddData(g, ref s);
                                                }
                                                catch (Exception exc)
                                                {
                                                    GsHost.Log.Write(exc, "No itemtype", "ContentSync");
                                                }
                                            }
                                        }

                                        if (!s.ItemTypeSet)
                                        {
                                            GsHost.Log.Write("No itemtype", "ContentSync");

                                        }

                                        // SetTimePeriod runs only for stories that pass, and only
                                        // after the time data from every node of both passes has
                                        // been added. Rejected stories are logged and dropped.
                                        if (GsHost.Ksam.VerifyFields(s))
                                        {
                                            s.SetTimePeriod();
                                            // Writes a marker log line for names containing one
                                            // fixed text. The story is not changed.
                                            if (s.Name != null && s.Name.ToLower().Contains("sandberg"))
                                            {
                                                GsHost.Log.Write("break sandberg", "ContentSync");
                                            }

                                            stories.Add(s);
                                        }
                                        else
                                        {
                                            GsHost.Log.Write("Skipping");
                                        }
                                    }
                                }
                            }

                            // Read from inside result, not from the top-level Result. A missing
                            // startRecord or hitsPerPage throws here, and the stories already
                            // added are still returned through the catch.
                            var jechos = jresults.SelectToken(KsamKeys.echo);
                            if (jechos != null && stories != null)
                            {
                                stories.startRecord = (int)jechos.SelectToken(KsamKeys.startRecord);
                                stories.hitsPerPage = (int)jechos.SelectToken(KsamKeys.hitsPerPage);
                            }
                        }
                    }
                }

                return stories;
            }
            catch (Exception ex)
            {
                // Every failure inside the try ends up here. The partly filled stories object is
                // then returned, not null.
                GsHost.Log.DeserializeError(ex, "Ksam");
            }

            return stories;
        }

        public static class KsamKeys
        {
            public const string about = "about";
            public const string Result = "Result";
            public const string echo = "echo";
            public const string startRecord = "startRecord";
            public const string hitsPerPage = "hitsPerPage";
            public const string result = "result";
            public const string totalHits = "totalHits";
            public const string records = "records";
            public const string record = "record";
            public const string graph = "@graph";
            public const string context = "@context";
            public const string desc = "desc";


            public const string type = "type";
            public const string xtype = "@type";


            public const string name = "name";
            public const string presentation = "presentation";
            public const string coordinates = "coordinates";
            public const string number = "number";
            public const string itemLabel = "itemLabel";

            public const string serviceName = "serviceName";

            public const string thumbnailSource = "thumbnailSource";
            public const string copyright = "copyright";
            public const string lowresSource = "lowresSource";
            public const string highresSource = "highresSource";
            public const string mediaLicense = "mediaLicense";
            public const string mediaMotiveWord = "mediaMotiveWord";
            public const string mediaType = "mediaType";
            public const string byline = "byline";
            public const string link = "link";
            public const string url = "url";

            public const string id = "@id";

            public const string fromTime = "fromTime";
            public const string toTime = "toTime";

            public const string fromPeriodName = "fromPeriodName";
            public const string fromPeriodId = "fromPeriodId";
            public const string toPeriodName = "toPeriodName";
            public const string toPeriodId = "toPeriodId";

            public const string Type_itemType = "itemType";
            public const string Type_ItemMaterial = "ItemMaterial";
            public const string Type_ItemSpecification = "ItemSpecification";
            public const string Type_Beskrivning = "Beskrivning";
            public const string Type_Nyckelord = "Nyckelord";
            public const string Type_Id = "Id";
            public const string Type_Titel = "Titel";
            public const string Type_Lankar = "Länkar";
            public const string Type_Vikt = "Vikt";
            public const string Type_Antal_Fragment = "Antal Fragment";
            public const string Type_Antal = "Antal";
            public const string Type_Interiorbeskrivning = "Interiörbeskrivning";
            public const string Type_Exteriorbeskrivning = "Exteriörbeskrivnin";
            public const string Type_Byggnadsbeteckning = "Byggnadsbeteckning";
            public const string Type_HistoriskaUrsprungligaKategorier = "Historiska/ursprungliga kategorier";
            public const string Type_Historik = "Histori";
            public const string Type_Fasadmaterial = "Fasadmaterial";
            public const string Type_Nuvarande_kategorier = "Nuvarande kategorier";

            public const string Type_Byggnadsdel = "Byggnadsdel";
            public const string Type_Taktackningsmaterial = "Taktäckningsmateria";
            public const string Type_Takform = "Takfor";
            public const string Type_Anlaggningsnamn = "Anläggningsnamn";
            public const string Type_Terrang = "Terräng";
            public const string Type_Lamningstyp = "Lämningstyp";
            public const string Type_Fornlamningsnummer = "Fornlämningsnumme";
            public const string Type_Anmarkning = "Anmärkning";
            public const string Type_Bildbeteckning = "Bildbeteckning";
            public const string Type_Fotosyfte = "Fotosyfte";
            public const string Type_Inventarienummer = "Inventarienummer";
            public const string Type_Material = "Material";
            public const string Type_SHM_Foremalsidentitet = "SHM Föremålsidentitet";
            public const string Type_Godstyp = "Godstyp";
            public const string Type_Del = "Del";
            public const string Type_Undernummer = "Undernumme";
            public const string Type_Sakord = "Sakord";
            public const string Type_Typ = "Typ";

            public const string XType_Media = "Media";
            public const string XType_ItemName = "ItemName";
            public const string XType_ItemNumber = "ItemNumber";
            public const string XType_ItemDescription = "ItemDescription";
            public const string XType_Context = "Context";
            public const string XType_Image = "Image";
            public const string XType_Entity = "Entity";
            public const string XType_id = "@id";
            public const string XType_rdf_syntax = "http://www.w3.org/1999/02/22-rdf-syntax-ns#XMLLiteral";
            public const string XType_ItemMeasurement = "ItemMeasurement";
            public const string XType_ns5_ItemMaterial = "ns5:ItemMaterial";
            public const string XType_ns5_ItemDescription = "ns5:ItemDescription";
            public const string XType_ns5_ItemName = "ns5:ItemName";
            public const string XType_ns5_Image = "ns5:Image";
            public const string XType_ns5_Context = "ns5:Context";
            public const string XType_ns5_ItemNumber = "ns5:ItemNumber";
            public const string XType_ns5_ItemSpecification = "ns5:ItemSpecification";
            public const string XType_ns5_Entity = "ns5:Entity";
            public const string XType_ns7_ItemDescription = "ns7:ItemDescription";
            public const string XType_ns7_ItemName = "ns7:ItemName";
            public const string XType_ns7_Image = "ns7:Image";
            public const string XType_ns7_Context = "ns7:Context";
            public const string XType_ns7_ItemNumber = "ns7:ItemNumber";
            public const string XType_ns7_ItemSpecification = "ns7:ItemSpecification";
            public const string XType_ns7_Entity = "ns7:Entity";
            public const string XType_soch_ItemInscription = "soch:ItemInscription";
            public const string XType_soch_ItemDescription = "soch:ItemDescription";
            public const string XType_soch_ItemName = "soch:ItemName";
            public const string XType_soch_Image = "soch:Image";
            public const string XType_soch_Context = "soch:Context";
            public const string XType_soch_ItemNumber = "soch:ItemNumber";
            public const string XType_soch_ItemSpecification = "soch:ItemSpecification";
            public const string XType_soch_Entity = "soch:Entity";
            public const string XType_ksam_ItemDescription = "ksam:ItemDescription";
            public const string XType_ksam_ItemName = "ksam:ItemName";
            public const string XType_ksam_Image = "ksam:Image";
            public const string XType_ksam_Context = "ksam:Context";
            public const string XType_ksam_ItemNumber = "ksam:ItemNumber";
            public const string XType_ksam_ItemSpecification = "ksam:ItemSpecification";
            public const string XType_ksam_Entity = "ksam:Entity";

            public static string PrintDebug(object obj)
            {
                // Indented JSON of any object, for log output.
                return JsonConvert.SerializeObject(obj, Formatting.Indented);
            }

            /// <summary>
            /// Adds start and end times to the story: true marks a start value and false an end
            /// value. Only object tokens are read, and a key whose value is not a string is
            /// ignored. The same token can supply both a date and a period id for each side.
            /// </summary>
            public static void CheckTimeData(JToken token, ref IKsamStory s)
            {
                try
                {
                    if (token == null)
                        return;

                    if (token.Type != JTokenType.Object)
                        return;

                    DateTime temp;
                    var fromTimeToken = token.SelectToken(fromTime);
                    if (fromTimeToken != null)
                    {
                        if (fromTimeToken.Type == JTokenType.String)
                        {
                            string ts = (string)fromTimeToken;
                            // Short strings are taken as a bare year: "1850" becomes "1850-01-01"
                            // and parses as 1 January 1850. Longer strings are passed to TryParse
                            // unchanged, and a string that does not parse adds nothing.
                            if (ts.Length < 5)
                                ts = ts + "-01-01";

                            if (DateTime.TryParse(ts, out temp))
                                s.AddTimeData(true, temp);
                        }
                    }

                    var toTimeToken = token.SelectToken(toTime);
                    if (toTimeToken != null)
                    {
                        if (toTimeToken.Type == JTokenType.String)
                        {
                            string ts = (string)toTimeToken;
                            if (ts.Length < 5)
                                ts = ts + "-01-01";

                            if (DateTime.TryParse(ts, out temp))
                                s.AddTimeData(false, temp);
                        }
                    }

                    var fromPeriodIdToken = token.SelectToken(fromPeriodId);
                    if (fromPeriodIdToken != null)
                    {
                        if (fromPeriodIdToken.Type == JTokenType.String)
                        {
                            // Period ids are passed on as raw strings, with no format check here.
                            s.AddTimeData(true, (string)fromPeriodIdToken);
                        }
                    }

                    var toPeriodIdToken = token.SelectToken(toPeriodId);
                    if (toPeriodIdToken != null)
                    {
                        if (toPeriodIdToken.Type == JTokenType.String)
                        {
                            s.AddTimeData(false, (string)toPeriodIdToken);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Logs and returns. Time data added before the exception stays on the story.
                    GsHost.Log.Write(exc, "CheckTimeData");
                }
            }

            /// <summary>
            /// Reads time data, then finds one GML string, parses it as XML and writes geometry to
            /// the story. Shapes are applied in this order: Point, Polygon, MultiPolygon, lines,
            /// MultiPoint. A later shape can overwrite latitude, longitude or PolygonData set by an
            /// earlier one. Centers and line midpoints are used only when there is no Point, but
            /// the MultiPolygon text and MultiPoint point branches write coordinates even when a
            /// Point exists.
            /// </summary>
            public static void CheckCoordinate(JToken token, ref IKsamStory s)
            {
                if (token == null)
                {
                    return;
                }

                // Runs before the coordinate search, so time data is taken even from nodes without
                // geometry.
                CheckTimeData(token, ref s);

                try
                {
                    var gml = token.SelectToken(coordinates);

                    if (gml == null)
                    {
                        if (token is JObject jObject)
                        {
                            // Only JObject tokens are searched for the prefixed names, and the
                            // first non-null one in the listed order wins.
                            gml = jObject["ksam:coordinates"]
                                ?? jObject["ns5:coordinates"]
                                ?? jObject["ns7:coordinates"]
                                ?? jObject["soch:coordinates"];
                        }
                    }

                    if (gml == null)
                    {
                        // When the node itself has no coordinates, a context child is searched.
                        // The keys are tried in this order: "@context", "Context", then the ns5,
                        // ns7 and soch forms.
                        var contextToken = token.SelectToken(context);
                        if (contextToken == null)
                            contextToken = token.SelectToken(XType_Context);

                        if (contextToken == null)
                            contextToken = token.SelectToken(XType_ns5_Context);

                        if (contextToken == null)
                            contextToken = token.SelectToken(XType_ns7_Context);

                        if (contextToken == null)
                            contextToken = token.SelectToken(XType_soch_Context);

                        if (contextToken != null)
                        {
                            // For an array, the first element that has a coordinates child wins,
                            // and null elements are skipped through the null-conditional call. For
                            // any other token, only its direct child is read.
                            if (contextToken.Type == JTokenType.Array)
                            {
                                foreach (var c in contextToken)
                                {
                                    var temp = c?.SelectToken(coordinates);
                                    if (temp != null)
                                    {
                                        gml = temp;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                gml = contextToken.SelectToken(coordinates);
                            }
                        }
                    }

                    // Unwraps a literal object of the form {"@value": "..."} to its inner value,
                    // so that it reaches the string check below.
                    if (gml != null && gml.Type == JTokenType.Object && gml["@value"] != null)
                    {
                        gml = gml["@value"];
                    }
                    // Only string geometry is parsed. Arrays, numbers and objects without "@value"
                    // leave the story unchanged.
                    if (gml != null && gml.Type == JTokenType.String)
                    {
                        try
                        {
                            var serializer = new XmlSerializer(typeof(Gmlwrapper));

                            // Wrapping gives the GML fragment a single root element, so that
                            // sibling geometry elements deserialize together into one Gmlwrapper.
                            using (TextReader reader = new StringReader("<gmlwrapper>" + (string)gml + "</gmlwrapper>"))
                            {
                                Gmlwrapper domain_status = (Gmlwrapper)serializer.Deserialize(reader);

                                if (domain_status != null)
                                {
                                    if (domain_status.Point != null && domain_status.Point.Coordinates != null)
                                    {
                                        KsamLatLon p = domain_status.Point.Coordinates.ToCoordinates();
                                        if (gml != null)
                                        {
                                            s.Latitude = p.Latitude;
                                            s.Longitude = p.Longitude;
                                        }
                                    }

                                    // The polygon's outer ring becomes PolygonData. Its center
                                    // sets the position only when no Point was given, and a null
                                    // center leaves the position unchanged.
                                    if (domain_status.Polygon != null
                                        && domain_status.Polygon.OuterBoundaryIs != null
                                        && domain_status.Polygon.OuterBoundaryIs.LinearRing != null
                                        && !string.IsNullOrWhiteSpace(domain_status.Polygon.OuterBoundaryIs.LinearRing.Coordinates))
                                    {
                                        s.PolygonData = domain_status.Polygon.OuterBoundaryIs.LinearRing.ToCoordinatesArray();

                                        if (domain_status.Point == null && s.PolygonData != null)
                                        {
                                            MCoordinate center = s.CenterCoordinate();

                                            if (center != null)
                                            {
                                                s.Latitude = center.lat;
                                                s.Longitude = center.lng;
                                            }
                                        }
                                    }

                                    // Three alternative shapes are tried in order: an outer ring
                                    // on the MultiPolygon itself, then polygon members, then raw
                                    // text.
                                    if (domain_status.MultiPolygon != null)
                                    {
                                        if (domain_status.MultiPolygon.OuterBoundaryIs != null
                                            && domain_status.MultiPolygon.OuterBoundaryIs.LinearRing != null
                                            && !string.IsNullOrWhiteSpace(domain_status.MultiPolygon.OuterBoundaryIs.LinearRing.Coordinates))
                                        {
                                            s.PolygonData = domain_status.MultiPolygon.OuterBoundaryIs.LinearRing.ToCoordinatesArray();

                                            if (domain_status.Point == null && s.PolygonData != null)
                                            {
                                                MCoordinate center = s.CenterCoordinate();

                                                if (center != null)
                                                {
                                                    s.Latitude = center.lat;
                                                    s.Longitude = center.lng;
                                                }
                                            }
                                        }
                                        else if (domain_status.MultiPolygon.PolygonMember != null && domain_status.MultiPolygon.PolygonMember.Count > 0)
                                        {
                                            // Rings with fewer than 3 coordinates are dropped.
                                            // Example: members with 5, 12 and 2 coordinates leave
                                            // two rings, PolygonData becomes the 12-point ring and
                                            // PolygonParts holds both. With a single ring,
                                            // PolygonParts is set to null. On equal counts the
                                            // ordering keeps member order, so the earlier ring
                                            // wins.
                                            var polygons = new List<List<MCoordinate>>();

                                            foreach (var polygonMember in domain_status.MultiPolygon.PolygonMember)
                                            {
                                                var linearRing = polygonMember?.Polygon?.OuterBoundaryIs?.LinearRing;
                                                if (linearRing != null)
                                                {
                                                    var polyCoords = linearRing.ToCoordinatesArray();
                                                    if (polyCoords.Count >= 3)
                                                        polygons.Add(polyCoords);
                                                }
                                            }

                                            if (polygons.Count > 0)
                                            {
                                                s.PolygonData = polygons.OrderByDescending(p => p.Count).First();
                                                s.PolygonParts = polygons.Count > 1 ? polygons : null;
                                            }

                                            // If no member ring qualified, PolygonData still holds
                                            // any value set earlier, and the center is computed
                                            // from that.
                                            if (domain_status.Point == null && s.PolygonData != null)
                                            {
                                                MCoordinate center = s.CenterCoordinate();

                                                if (center != null)
                                                {
                                                    s.Latitude = center.lat;
                                                    s.Longitude = center.lng;
                                                }
                                            }
                                        }
                                        else if (!string.IsNullOrWhiteSpace(domain_status.MultiPolygon.Text))
                                        {
                                            try
                                            {
                                                // The text is read as "longitude,latitude":
                                                // "10.5,20.25" gives Longitude 10.5 and Latitude
                                                // 20.25. Values after the second comma are ignored.
                                                string[] s1 = domain_status.MultiPolygon.Text.Split(",");
                                                if (s1 != null && s1.Length > 1)
                                                {
                                                    s.Latitude = s1[1].ToDouble();
                                                    s.Longitude = s1[0].ToDouble();
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                GsHost.Log.Write(exc, "CheckCoordinate k.MultiPolygon.Text");
                                            }
                                        }
                                    }

                                    // The LineString and every MultiLineString member are pooled,
                                    // and the line with the most coordinates is picked. On equal
                                    // counts the earlier one wins, so LineString comes before
                                    // members.
                                    var allLineCoords = new List<List<MCoordinate>>();

                                    if (domain_status.LineString != null)
                                        allLineCoords.Add(domain_status.LineString.ToCoordinatesArray());

                                    if (domain_status.MultiLineString?.LineStringMember != null)
                                    {
                                        foreach (var member in domain_status.MultiLineString.LineStringMember)
                                        {
                                            if (member?.LineString != null)
                                                allLineCoords.Add(member.LineString.ToCoordinatesArray());
                                        }
                                    }

                                    var latk = allLineCoords
                                        .Where(l => l != null && l.Count > 0)
                                        .OrderByDescending(l => l.Count)
                                        .FirstOrDefault();

                                    if (latk != null && domain_status.Point == null)
                                    {
                                        // Takes the middle vertex by integer division: 5 points
                                        // give index 2, the third point, and 4 points also give
                                        // index 2. This replaces a polygon center set earlier in
                                        // the same call.
                                        MCoordinate m = latk[latk.Count / 2];

                                        s.Latitude = m.lat;
                                        s.Longitude = m.lng;
                                    }

                                    // A ring on the MultiPoint is used first. Otherwise only the
                                    // first point member's text is used, and if there are no
                                    // members, the MultiPoint's own text.
                                    if (domain_status.MultiPoint != null)
                                    {
                                        if (domain_status.MultiPoint.OuterBoundaryIs != null
                                            && domain_status.MultiPoint.OuterBoundaryIs.LinearRing != null
                                            && !string.IsNullOrWhiteSpace(domain_status.MultiPoint.OuterBoundaryIs.LinearRing.Coordinates))
                                        {
                                            s.PolygonData = domain_status.MultiPoint.OuterBoundaryIs.LinearRing.ToCoordinatesArray();

                                            if (domain_status.Point == null && s.PolygonData != null)
                                            {
                                                MCoordinate center = s.CenterCoordinate();

                                                if (center != null)
                                                {
                                                    s.Latitude = center.lat;
                                                    s.Longitude = center.lng;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (domain_status.MultiPoint.PointMember != null
                                                && domain_status.MultiPoint.PointMember.Count() > 0)
                                            {
                                                try
                                                {
                                                    // A first member without a Point or coordinates
                                                    // throws here. The exception is caught and logged,
                                                    // and the position stays unchanged.
                                                    string[] s1 = domain_status.MultiPoint.PointMember[0].Point.Coordinates.Text.Split(",");
                                                    if (s1 != null && s1.Length > 1)
                                                    {
                                                        s.Latitude = s1[1].ToDouble();
                                                        s.Longitude = s1[0].ToDouble();
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    GsHost.Log.Write(exc, "CheckCoordinate k.MultiPolygon.Text");
                                                }
                                            }
                                            else if (!string.IsNullOrWhiteSpace(domain_status.MultiPoint.Text))
                                            {
                                                try
                                                {
                                                    string[] s1 = domain_status.MultiPoint.Text.Split(",");
                                                    if (s1 != null && s1.Length > 1)
                                                    {
                                                        s.Latitude = s1[1].ToDouble();
                                                        s.Longitude = s1[0].ToDouble();
                                                    }
                                                }
                                                catch (Exception exc)
                                                {
                                                    GsHost.Log.Write(exc, "CheckCoordinate k.MultiPolygon.Text");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Covers XML parse and deserialization failures. The story keeps
                            // whatever was set before the throw.
                            GsHost.Log.Write(exc, "KsamPoint");
                        }
                    }
                }
                catch (Exception exc)
                {
                    GsHost.Log.Write(exc, "KsamPoint");
                }
            }

            /// <summary>
            /// The first id wins: StoryId is set only while it is still blank, and only from an id
            /// that starts with "http" (case-sensitive). A later id, or an id not starting that
            /// way, is ignored.
            /// </summary>
            public static void SetStoryId(ref IKsamStory s, string id)
            {
                if (string.IsNullOrWhiteSpace(s.StoryId) && !string.IsNullOrWhiteSpace(id) && id.StartsWith("http"))
                {
                    s.StoryId = id;
                }
            }

            /// <summary>
            /// Static, so it is shared by every call on every thread. In the methods shown it is
            /// only ever assigned false.
            /// </summary>
            public static bool doBreak { get; set; }

            public static bool AddData(JToken token, ref IKsamStory s)
            {
                if (token == null || token.Type != JTokenType.Object)
                    return false;

                // Reset on each call before it is returned below, and by CheckName inside this
                // call.
                doBreak = false;
                string type = string.Empty;
                string xtype = string.Empty;

                CheckCoordinate(token, ref s);

                var xxtype = token.SelectToken(KsamKeys.xtype);
                if (xxtype != null)
                {
                    // When "@type" is an array or an object instead of a string, xtype stays empty
                    // and the node goes to the default branch with no unknown-type log.
                    if (xxtype.Type == JTokenType.String)
                    {
                        xtype = (string)xxtype;
                        CheckCoordinate(xxtype, ref s);
                    }
                }


                var tp = token.SelectToken(KsamKeys.type);
                {
                    if (tp != null)
                    {
                        if (tp.Type == JTokenType.String)
                        {
                            // type stays empty when "type" is missing or not a string, so none of
                            // the type comparisons below match.
                            type = (string)tp;
                        }
                    }
                }

                switch (xtype)
                {
                    // Both the unprefixed and the prefixed ItemSpecification values land here:
                    // coordinates, name and id are taken.
                    case KsamKeys.Type_ItemSpecification:
                    case KsamKeys.XType_ns5_ItemSpecification:
                    case KsamKeys.XType_ns7_ItemSpecification:
                    case KsamKeys.XType_soch_ItemSpecification:
                    case KsamKeys.XType_ksam_ItemSpecification:
                        CheckCoordinate(token, ref s);
                        CheckName(token, type, ref s);
                        CheckId(token, ref s);
                        break;

                    // These two Type_ values are compared with "@type" here, and only coordinates
                    // are taken.
                    case KsamKeys.Type_ItemMaterial:
                        CheckCoordinate(token, ref s);
                        break;

                    case KsamKeys.Type_Nyckelord:
                        CheckCoordinate(token, ref s);
                        break;


                    // Needs both link and mediaType as strings, and mediaType is matched in
                    // lowercase. Audio and Video are filled only while empty, while images always
                    // go to SetPicture. Example: "image/jpeg" calls SetPicture with the link and
                    // the byline, or an empty byline. "audio/mpeg" when Audio is already set
                    // matches no branch, so nothing is stored.
                    case KsamKeys.XType_Media:
                        CheckCoordinate(token, ref s);

                        var copyright = token.SelectToken(KsamKeys.copyright);
                        var byline = token.SelectToken(KsamKeys.byline);
                        var link = token.SelectToken(KsamKeys.link);
                        var mediaType = token.SelectToken(KsamKeys.mediaType);
                        if (link != null && link.Type == JTokenType.String && mediaType != null && mediaType.Type == JTokenType.String)
                        {
                            string slink = (string)link;
                            string smediaType = ((string)mediaType).ToLower();

                            if (smediaType.Contains("audio") && string.IsNullOrWhiteSpace(s.Audio))
                            {
                                s.Audio = slink;
                            }
                            else if (smediaType.Contains("video") && string.IsNullOrWhiteSpace(s.Video))
                            {
                                s.Video = slink;
                            }
                            else if (smediaType.Contains("image"))
                            {
                                string bylineText = string.Empty;

                                if (byline != null && byline.Type == JTokenType.String)
                                    bylineText = (string)byline;

                                s.SetPicture(slink, bylineText);
                            }
                        }
                        break;

                    // The picture source is chosen by priority: highres, then lowres, then
                    // thumbnail, counting only string values. MediaMotive is set before the source
                    // check, so it is kept even when no picture is stored.
                    case KsamKeys.XType_Image:
                    case KsamKeys.XType_ns5_Image:
                    case KsamKeys.XType_ns7_Image:
                    case KsamKeys.XType_soch_Image:
                    case KsamKeys.XType_ksam_Image:
                        var thumbnailSource = token.SelectToken(KsamKeys.thumbnailSource);
                        var cpright = token.SelectToken(KsamKeys.copyright);
                        var lowresSource = token.SelectToken(KsamKeys.lowresSource);
                        var highresSource = token.SelectToken(KsamKeys.highresSource);
                        var mediaLicense = token.SelectToken(KsamKeys.mediaLicense);

                        var mediaMotiveWord = token.SelectToken(KsamKeys.mediaMotiveWord);
                        var mediaTyp = token.SelectToken(KsamKeys.mediaType);


                        var by = token.SelectToken(KsamKeys.byline);

                        string bySource = string.Empty;
                        string source = string.Empty;

                        if (mediaMotiveWord != null && mediaMotiveWord.Type == JTokenType.String)
                        {
                            s.MediaMotive = (string)mediaMotiveWord;
                        }

                        if (mediaMotiveWord != null && mediaMotiveWord.Type == JTokenType.Array)
                        {
                            // An array motive is joined with spaces: ["a", "b"] becomes "a b". An
                            // array holding objects makes ToObject throw, and the per-node catch
                            // in ParseDataKsam handles it.
                            s.MediaMotive = string.Join(' ', mediaMotiveWord.ToObject<List<string>>());
                        }

                        if (highresSource != null && highresSource.Type == JTokenType.String)
                        {
                            source = (string)highresSource;
                        }
                        else if (lowresSource != null && lowresSource.Type == JTokenType.String)
                        {
                            source = (string)lowresSource;
                        }
                        else if (thumbnailSource != null && thumbnailSource.Type == JTokenType.String)
                        {
                            source = (string)thumbnailSource;
                        }

                        // No usable source: this leaves the switch with no picture. The steps
                        // after the switch still run.
                        if (string.IsNullOrWhiteSpace(source))
                            break;

                        if (by != null && by.Type == JTokenType.String)
                        {
                            bySource = (string)by;
                        }

                        s.SetPicture(source, bySource);

                        break;

                    case KsamKeys.XType_ItemNumber:
                    case KsamKeys.XType_ns5_ItemNumber:
                    case KsamKeys.XType_ns7_ItemNumber:
                    case KsamKeys.XType_soch_ItemNumber:
                    case KsamKeys.XType_ksam_ItemNumber:
                        CheckCoordinate(token, ref s);
                        break;

                    case KsamKeys.XType_Context:
                    case KsamKeys.XType_ns5_Context:
                    case KsamKeys.XType_ns7_Context:
                    case KsamKeys.XType_soch_Context:
                    case KsamKeys.XType_ksam_Context:
                        CheckCoordinate(token, ref s);
                        break;

                    // Takes coordinates from the node and from its "presentation" string. That
                    // string is also deserialized as XML into KItem to get description, provider
                    // user and position. After that, url, licence and id are read from the node
                    // itself.
                    case KsamKeys.XType_ns7_Entity:
                    case KsamKeys.XType_ns5_Entity:
                    case KsamKeys.XType_soch_Entity:
                    case KsamKeys.XType_ksam_Entity:
                    case KsamKeys.XType_Entity:
                        CheckCoordinate(token, ref s);

                        // With one key, the helper reduces to a plain SelectToken. Passing a null
                        // result to CheckCoordinate returns at once.
                        var present = SelectToken(token, KsamKeys.presentation);
                        CheckCoordinate(present, ref s);

                        if (present != null && present.Type == JTokenType.String)
                        {
                            try
                            {
                                var serializer = new XmlSerializer(typeof(KItem));

                                using (TextReader reader = new StringReader((string)present))
                                {
                                    KItem presentObobj = (KItem)serializer.Deserialize(reader);

                                    if (!string.IsNullOrWhiteSpace(presentObobj.Description))
                                    {
                                        // Skipped when the text already contains this description,
                                        // so repeated nodes add it once. Text is appended with no
                                        // separator: "A" followed by "B" gives "AB", and a null
                                        // StoryText simply becomes the description.
                                        if (s.StoryText == null || !s.StoryText.Contains(presentObobj.Description))
                                            s.StoryText += presentObobj.Description;
                                    }

                                    // Organization is tried first. OrganizationShort is used only
                                    // if HasProviderUser is still false afterwards. Values
                                    // starting with "http" or "object" are skipped.
                                    if (!s.HasProviderUser && presentObobj.Organization != null && !presentObobj.Organization.StartsWith("http") && !presentObobj.Organization.StartsWith("object"))
                                    {
                                        GsHost.Ksam.SetProviderUser(s, presentObobj.Organization);
                                    }

                                    if (!s.HasProviderUser && presentObobj.OrganizationShort != null && !presentObobj.OrganizationShort.StartsWith("http") && !presentObobj.OrganizationShort.StartsWith("object"))
                                    {
                                        GsHost.Ksam.SetProviderUser(s, presentObobj.OrganizationShort);
                                    }

                                    if (presentObobj.Where != null)
                                    {
                                        if (presentObobj.Where.Point != null && presentObobj.Where.Point.Coordinates != null && presentObobj.Where.Point.Coordinates.Text != null)
                                        {
                                            // Coordinate text is "longitude,latitude", so index 1
                                            // is latitude. When Where exists but has no point, no
                                            // position is taken and the raw-text fallback below is
                                            // not used.
                                            string[] s1 = presentObobj.Where.Point.Coordinates.Text.Split(",");
                                            if (s1 != null && s1.Length > 1)
                                            {
                                                s.Latitude = s1[1].ToDouble();
                                                s.Longitude = s1[0].ToDouble();
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // When Where is missing, the first coordinates element is
                                        // cut out of the raw XML text. Example:
                                        // '<gml:coordinates>10.5,20.25</gml:coordinates>' gives
                                        // split3 = ["", "10.5,20.25"], so Latitude is 20.25 and
                                        // Longitude is 10.5.
                                        if (((string)present).Contains("<gml:coordinates"))
                                        {
                                            try
                                            {
                                                string[] split = ((string)present).Split(new[] { "<gml:coordinates" }, StringSplitOptions.None);

                                                if (split != null && split.Length > 1)
                                                {
                                                    string[] split2 = split[1].Split(new[] { "</gml:coordinates>" }, StringSplitOptions.None);

                                                    if (split2 != null && split2.Length > 0)
                                                    {
                                                        string[] split3 = split2[0].Split(new[] { ">" }, StringSplitOptions.None);

                                                        if (split3 != null && split3.Length > 1)
                                                        {
                                                            string[] s1 = split3[1].Split(",");
                                                            if (s1 != null && s1.Length > 1)
                                                            {
                                                                s.Latitude = s1[1].ToDouble();
                                                                s.Longitude = s1[0].ToDouble();
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                GsHost.Log.Write(exc.Message, "ContentSync");
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // A presentation that fails to deserialize is logged. The url,
                                // licence and id steps below still run.
                                GsHost.Log.Write(exc, "KsamPoint presentation");
                            }
                        }

                        var externalUrl = token.SelectToken(KsamKeys.url);
                        if (externalUrl != null && externalUrl.Type == JTokenType.String)
                        {
                            // Overwrites any earlier ExternalUrl, whereas the link-text path for
                            // descriptions fills it only while empty.
                            s.ExternalUrl = (string)externalUrl;
                        }

                        if (s is IKsamLicensed ksam)
                        {
                            // "itemLicense.@id" is preferred, then "itemLicense" as a plain
                            // string. A null result from Short leaves ItemLicense unchanged. Only
                            // stories implementing IKsamLicensed get a licence.
                            string license = KsamLicense.Short((string)token.SelectToken("itemLicense.@id") ?? (string)token.SelectToken("itemLicense"));
                            if(license != null)
                                ksam.ItemLicense = license;
                        }

                        CheckId(token, ref s);
                        break;
                    case KsamKeys.XType_ItemName:
                    case KsamKeys.XType_ns5_ItemName:
                    case KsamKeys.XType_ns7_ItemName:
                    case KsamKeys.XType_soch_ItemName:
                    case KsamKeys.XType_ksam_ItemName:
                        CheckCoordinate(token, ref s);

                        // CheckName also runs after the switch for every node, so this call only
                        // comes first for these two labels.
                        if (type == KsamKeys.Type_Titel
                            || type == KsamKeys.Type_Nuvarande_kategorier
                            )
                        {
                            CheckName(token, type, ref s);
                        }
                        break;

                    case KsamKeys.XType_id:
                        CheckCoordinate(token, ref s);
                        CheckId(token, ref s);
                        break;

                    case KsamKeys.XType_ItemMeasurement:
                        try
                        {
                            // val stays 0 when "value" is missing or not a string, so Antal or
                            // Vikt is then written as 0.
                            double val = 0;
                            var value = token.SelectToken("value");
                            if (value != null)
                            {
                                if (value.Type == JTokenType.String)
                                    val = ((string)value).ToDouble();
                            }

                            if (type == KsamKeys.Type_Antal)
                            {
                                // The int cast truncates toward zero: "3.7" becomes 3. Both count
                                // labels write Antal, so the last such node processed wins.
                                s.Antal = (int)val;
                            }
                            else if (type == KsamKeys.Type_Antal_Fragment)
                            {
                                s.Antal = (int)val;
                            }
                            else if (type == KsamKeys.Type_Vikt)
                            {
                                s.Vikt = val;
                            }
                        }
                        catch (Exception exc)
                        {
                            GsHost.Log.Write(exc, "XType_ItemMeasurement");
                        }
                        break;

                    case KsamKeys.XType_soch_ItemInscription:
                    case KsamKeys.XType_soch_ItemDescription:
                    case KsamKeys.XType_ns7_ItemDescription:
                    case KsamKeys.XType_ns5_ItemDescription:
                    case KsamKeys.XType_ksam_ItemDescription:
                    case KsamKeys.XType_ItemDescription:
                        // Coordinates and id are taken for all description kinds. Beskrivning
                        // appends desc to the text, and Länkar sorts link text into YouTube,
                        // audio, video or external URL, checked in that order on lowercase text.
                        CheckCoordinate(token, ref s);
                        CheckId(token, ref s);

                        if (type == KsamKeys.Type_Beskrivning)
                        {
                            var desc = token.SelectToken(KsamKeys.desc);
                            if (desc != null && desc.Type == JTokenType.String)
                            {
                                if (s.StoryText == null || !s.StoryText.Contains((string)desc))
                                    s.StoryText += (string)desc;
                            }
                        }
                        else if (type == KsamKeys.Type_Lankar)
                        {
                            var desc = token.SelectToken(KsamKeys.desc);
                            if (desc != null && desc.Type == JTokenType.String)
                            {
                                string s1 = (string)desc;

                                if (s1.ToLower().Contains("youtube"))
                                {
                                    string url1 = GetUrlFromText(s1);
                                    // This break leaves the whole switch, not only the if. The
                                    // steps after the switch still run.
                                    if (string.IsNullOrWhiteSpace(url1))
                                        break;

                                    // The text after the last '/' is used as the code. A URL that
                                    // ends with '/' gives an empty code and stores nothing.
                                    string code = url1.Split('/').Last();
                                    if (string.IsNullOrWhiteSpace(code))
                                        break;

                                    s.YouTubeVideo = "https://www.youtube.com/embed/" + code;
                                }
                                else if (s1.ToLower().Contains("audio") && string.IsNullOrWhiteSpace(s.Audio))
                                {
                                    string url1 = GetUrlFromText(s1);
                                    if (string.IsNullOrWhiteSpace(url1))
                                        break;
                                    s.Audio = url1;
                                }
                                else if (s1.ToLower().Contains("video") && string.IsNullOrWhiteSpace(s.Video))
                                {
                                    string url1 = GetUrlFromText(s1);
                                    if (string.IsNullOrWhiteSpace(url1))
                                        break;
                                    s.Video = url1;
                                }
                                else if (s1.ToLower().Contains("http") && string.IsNullOrWhiteSpace(s.ExternalUrl))
                                {
                                    string url1 = GetUrlFromText(s1);
                                    if (string.IsNullOrWhiteSpace(url1))
                                        break;
                                    s.ExternalUrl = url1;
                                }
                            }
                        }

                        break;

                    // Listed so that this kind skips the default branch: no unknown-type log, and
                    // no extra name or id step inside the switch. The steps after the switch still
                    // apply.
                    case KsamKeys.XType_ns5_ItemMaterial:
                        break;

                    default:
                        // Only a non-empty unknown "@type" is logged. Nodes with no string "@type"
                        // fall through here without a log, and still supply coordinates, name and
                        // id.
                        if (!string.IsNullOrWhiteSpace(xtype))
                        {

                            GsHost.Log.Write("Unknown Itemtype: " + xtype, "ContentSync");
                        }

                        CheckCoordinate(token, ref s);
                        CheckName(token, type, ref s);
                        CheckId(token, ref s);

                        break;
                }

                // Runs for every object node whatever its kind, so a name can come from any node.
                CheckName(token, type, ref s);

                var itemType = token.SelectToken(KsamKeys.Type_itemType);

                // The item type may arrive as a plain string or as {"@id": "..."}. The object form
                // is reduced to its string.
                if (itemType != null && itemType.Type == JTokenType.Object && itemType["@id"] != null)
                {
                    if (itemType["@id"].Type == JTokenType.String)
                    {
                        itemType = itemType["@id"];
                    }
                }

                // Mapped only while the story still reports a default item type and the host has
                // item types loaded.
                if (itemType != null && itemType.Type == JTokenType.String && s.ItemTypeIsDefault && GsHost.Ksam.HasItemTypes)
                {
                    GsHost.Ksam.SetItemTypeByProvider(s, TelroRixProvider.Ksam, (string)itemType);
                    if (s.ItemTypeId == 2)
                    {
                        GsHost.Log.Write("");
                    }
                }

                // Runs at the end of every AddData call, after that call's name check, so for item
                // type 2 the media motive takes back the name whenever a node has just changed it.
                if (s.HasItemType && s.ItemTypeId == 2 && !string.IsNullOrWhiteSpace(s.MediaMotive))
                {
                    s.Name = s.MediaMotive;
                }

                var serviceName = token.SelectToken(KsamKeys.serviceName);
                // Values starting with "http", "object" or "site" are skipped. Unlike the
                // presentation path, this call does not check HasProviderUser, so a later node's
                // serviceName is applied again.
                if (serviceName != null && !((string)serviceName).StartsWith("http") && !((string)serviceName).StartsWith("object") && !((string)serviceName).StartsWith("site"))
                {
                    GsHost.Ksam.SetProviderUser(s, (string)serviceName);
                }

                return doBreak;
            }

            /// <summary>
            /// Returns the first non-null result among up to three keys, and blank keys are
            /// skipped. Example: key1 missing and key2 present returns key2's token.
            /// </summary>
            static JToken SelectToken(JToken token, string key1, string key2 = "", string key3 = "")
            {
                var rtoken = token.SelectToken(key1);

                if (rtoken == null && !string.IsNullOrWhiteSpace(key2))
                {
                    rtoken = token.SelectToken(key2);
                }

                if (rtoken == null && !string.IsNullOrWhiteSpace(key3))
                {
                    rtoken = token.SelectToken(key3);
                }

                return rtoken;
            }

            private static void CheckId(JToken token, ref IKsamStory s)
            {
                // Only a string "@id" is used. SetStoryId then applies its first-wins rule.
                var eid = token.SelectToken(KsamKeys.id);
                if (eid != null && eid.Type == JTokenType.String)
                {
                    SetStoryId(ref s, (string)eid);
                }
            }

            private static bool CheckName(JToken token, string itemType, ref IKsamStory s)
            {
                try
                {
                    // Returns true here, unlike the doBreak value returned at the end.
                    if (token == null || s == null) return true;

                    var nm = token.SelectToken(name);
                    if (nm != null)
                    {
                        if (itemType == KsamKeys.Type_Titel ||
                            string.IsNullOrWhiteSpace(s.Name) ||
                            (nm.Type == JTokenType.String && s.Name.Length < ((string)nm).Length))
                        {
                            // Names starting with "plantyp" in any case are left unused, through
                            // this empty branch.
                            if (nm.Type == JTokenType.String && ((string)nm).ToLower().StartsWith("plantyp"))
                            {

                            }
                            else if (nm.Type == JTokenType.String)
                            {
                                if (((string)nm).StartsWith("Sandberg"))
                                {
                                    // Marker log line only. The name is still assigned below.
                                    GsHost.Log.Write("Break");
                                }

                                s.Name = (string)nm;
                            }
                            else if (nm.Type == JTokenType.Object)
                            {
                                var val = nm.SelectToken(KsamKeys.name);
                                if (val != null && val.Type == JTokenType.String)
                                {
                                    s.Name = (string)val;
                                }
                                else
                                {
                                    val = nm.SelectToken("@value");
                                    if (val != null && val.Type == JTokenType.String && !((string)val).ToLower().StartsWith("plantyp"))
                                    {
                                        s.Name = (string)val;
                                    }
                                }
                            }
                        }
                    }

                    var ilabel = token.SelectToken(KsamKeys.itemLabel);
                    if (ilabel != null && ilabel.Type == JTokenType.String)
                    {
                        // With no name yet, any itemLabel is taken, even one starting with
                        // "plantyp". An existing name is replaced only by a longer label that does
                        // not start that way.
                        if (string.IsNullOrWhiteSpace(s.Name) || (s.Name.Length < ((string)ilabel).Length && !((string)ilabel).ToLower().StartsWith("plantyp")))
                        {
                            s.Name = (string)ilabel;
                        }
                    }
                }
                catch (Exception exc)
                {
                    GsHost.Log.Write(exc, "KsamKeys.CheckName", "ContentSync");
                }

                // Marker log line only. It runs even when the try above failed.
                if (!string.IsNullOrWhiteSpace(s.Name) && s.Name.StartsWith("Sandberg"))
                {
                    GsHost.Log.Write("Break");
                }

                return doBreak;
            }

            public static string GetUrlFromText(string text)
            {
                // Takes the first match, running from "www" or "http" to the next whitespace or the
                // end of the text. Spaces and ")" are then removed everywhere in the match. Null is
                // returned when there is no match.
                MatchCollection m = Regex.Matches(text, @"(www\S+|http\S+)([\s]|$)");
                // Any text starting with "http" or "www" counts as a match. The trailing
                // whitespace caught by the pattern is removed by Trim.
                if (m.Count > 0)
                    return m[0].Value.ToString().Replace(" ", "").Replace(")", "").Trim();

                // Callers treat this null as blank and store nothing.
                return null;
            }
        }
    }
}
