using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using TelroRix.Ksamsok;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelroRix.Ksamsok
{
    public class Coordinates
    {
        [JsonProperty("@value")]
        public string Value { get; set; }

        [JsonProperty("@type")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Type { get; set; }

        /// <summary>
        /// Value is parsed again on every read and the result is not cached. A null Value, or any
        /// parse failure, yields null; failures are also logged.
        /// </summary>
        public Gmlwrapper KsamPoint
        {
            get
            {
                if (this.Value != null)
                {
                    try
                    {
                        // The wrapper element gives the fragment a single root so XmlSerializer
                        // can bind it to Gmlwrapper. The text is concatenated as is, so it must be
                        // well-formed XML that declares its own namespace prefixes, or Deserialize
                        // throws and the catch returns null.
                        using (var stringReader = new StringReader("<gmlwrapper>" + this.Value + "</gmlwrapper>"))
                        {
                            return (Gmlwrapper)Coordinates.serializer.Deserialize(stringReader);
                        }
                    }
                    catch (Exception ex)
                    {
                        GsHost.Log.Write(ex, "KsamPoint");
                    }
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// A single serializer for Gmlwrapper is built when the type is initialized and shared by
        /// every instance.
        /// </summary>
        public static XmlSerializer serializer = new XmlSerializer(typeof(Gmlwrapper));
    }

    /// <summary>
    /// Json.NET converter that flattens a string, array or object token into one string joined by a
    /// delimiter, and writes such a string back out as a JSON array.
    /// </summary>
    public class ArrayString : JsonConverter
    {
        /// <summary>
        /// Shared instance using the default ';' delimiter.
        /// </summary>
        public static readonly ArrayString Singleton = new ArrayString();

        private readonly char _delimiter;

        public ArrayString() : this(';')
        {
        }

        /// <summary>
        /// Receives the second argument of each [JsonConverter(typeof(ArrayString), ';')] attribute
        /// in this file.
        /// </summary>
        public ArrayString(char delimiter)
        {
            _delimiter = delimiter;
        }

        public override bool CanRead => true;

        public override bool CanWrite => true;

        /// <summary>
        /// Returns true for every type, so it places no limit on where the converter is used.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        /// <summary>
        /// Loads the whole token first and then picks a branch by its type. Strings pass through,
        /// arrays are joined, so ["x","y","z"] gives "x;y;z", and objects contribute their property
        /// values in order. Any other token is converted with ToObject&lt;string&gt;. Any exception
        /// is logged and the property receives "?" instead of failing the whole deserialization.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            try
            {
                JToken token = JToken.Load(reader);
                // Every branch logs its input and result through GsHost.Log, so each property read
                // writes several log lines.
                GsHost.Log.Write("GetStories DeserializeObject token.Type == " + Enum.GetName(typeof(JTokenType), token.Type));
                if (token.Type == JTokenType.String)
                {
                    GsHost.Log.Write("GetStories DeserializeObject token.Type == JTokenType.String: " + token.ToObject<string>());
                    return token.ToObject<string>();
                }

                if (token.Type == JTokenType.Array)
                {
                    GsHost.Log.Write("GetStories DeserializeObject token.Type == JTokenType.Array: " + string.Join(_delimiter, token.ToObject<List<string>>()));
                    // Elements are converted with ToObject<List<string>>. string.Join writes a
                    // null element as empty, so ["a",null,"b"] gives "a;;b". A nested array or
                    // object element makes the conversion throw, and the property becomes "?".
                    return string.Join(_delimiter, token.ToObject<List<string>>());
                }

                // The object has already been consumed by JToken.Load, so the loop below walks a
                // reader over the loaded token and concatenates the object's property values.
                if (token.Type == JTokenType.Object)
                {
                    StringBuilder builder = new StringBuilder();
                    // Reassigning only replaces the local reference, so the caller's reader is not
                    // moved by the reads below. The first Read lands on StartObject and the second
                    // on the first property name, or on EndObject for {}, which returns an empty
                    // string.
                    reader = token.CreateReader();
                    reader.Read();
                    reader.Read();
                    while (reader.TokenType != JsonToken.EndObject)
                    {
                        if (reader.TokenType != JsonToken.PropertyName)
                        {
                            GsHost.Log.Write("GetStories DeserializeObject Expected a property name, got: " + reader.TokenType.ToString());
                            throw new FormatException("Expected a property name, got: " + reader.TokenType.ToString());
                        }

                        string propertyName = reader.Value.ToString();
                        // The check only logs. The value under an empty name or this particular
                        // name is still read and appended below.
                        if (string.IsNullOrWhiteSpace(propertyName) || propertyName.Equals(@"http://purl.org/dc/elements/1.1/"))
                        {
                            GsHost.Log.Write("GetStories DeserializeObject Invalid propertyname");
                        }

                        reader.Read();

                        // A JSON null gives a null Value and is skipped without adding a
                        // delimiter, so {"a":"x","b":null,"c":"y"} yields "x;y". A number or
                        // boolean fails the string cast, and the outer catch returns "?".
                        string value = (string) reader.Value;
                        if (value != null)
                        {
                            if (builder.Length > 0)
                                builder.Append(_delimiter);
                            GsHost.Log.Write("GetStories DeserializeObject token.Type == JTokenType.Object: propertyName: " + propertyName + " " + value);
                            builder.Append(value);
                        }
                        else
                        {
                            GsHost.Log.Write("GetStories DeserializeObject token.Type == JTokenType.Object: propertyName: " + propertyName + " null");
                        }
                        // Steps from the value to the next property name, or to the EndObject that
                        // ends the loop.
                        reader.Read();
                    }

                    GsHost.Log.Write("GetStories DeserializeObject token.Type == JTokenType.Object: " + builder.ToString());
                    return builder.ToString();
                }

                // Covers numbers, booleans, null and the other token kinds. ToObject<string> gives
                // their text, so 42 gives "42", and a JSON null gives null.
                GsHost.Log.Write("GetStories DeserializeObject token.Type == " + Enum.GetName(typeof(JTokenType), token.Type) + " " + token.ToObject<string>());
                return token.ToObject<string>();
            }
            catch (Exception ex)
            {
                GsHost.Log.Write(ex, "GetStories DeserializeObject");
                // "?" stands in for a value that could not be read, so the surrounding object
                // still deserializes.
                return "?";
            }
        }
        
        /// <summary>
        /// Returns a List&lt;string&gt; rather than a string: the elements of an array as they are,
        /// or any other token as a one-item list.
        /// </summary>
        public object ReadJson4(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<string>>();
            }

            List<string> vals = new List<string>();
            vals.Add(token.ToObject<string>());
            return vals;
        }

        /// <summary>
        /// Works on the live reader without loading a JToken, and advances the reader itself. An
        /// array is joined until its first non-string element. An object is joined as in ReadJson.
        /// A bare string is followed by any further consecutive strings the reader yields. Any
        /// other starting token throws FormatException.
        /// </summary>
        public object ReadJson3(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.StartArray)
            {
                StringBuilder builder = new StringBuilder();
                // Each Read moves forward, so the loop stops on EndArray or on the first
                // non-string element, and the reader is left on that token.
                while (reader.Read() && reader.TokenType == JsonToken.String)
                {
                    if (builder.Length > 0)
                        builder.Append(_delimiter);
                    builder.Append((string) reader.Value);
                }

                return builder.ToString();
            }

            if (reader.TokenType == JsonToken.StartObject)
            {
                StringBuilder builder = new StringBuilder();
                // Moves from StartObject to the first property name; an empty object goes straight
                // to EndObject and returns "".
                reader.Read();
                while (reader.TokenType != JsonToken.EndObject)
                {
                    if (reader.TokenType != JsonToken.PropertyName)
                        throw new FormatException("Expected a property name, got: " + reader.TokenType.ToString());

                    var temp = reader.Value.ToString();
                    reader.Read();

                    string value = (string) reader.Value;
                    if (value != null)
                    {
                        if (builder.Length > 0)
                            builder.Append(_delimiter);
                        builder.Append(value);
                    }

                    reader.Read();
                }

                return builder.ToString();
            }

            if (reader.TokenType == JsonToken.String)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append((string) reader.Value);
                // The current string is appended before reading on, so a lone "a" gives "a". The
                // loop then reads one token past it.
                while (reader.Read() && reader.TokenType == JsonToken.String)
                {
                    if (builder.Length > 0)
                        builder.Append(_delimiter);
                    builder.Append((string) reader.Value);
                }

                return builder.ToString();
            }

            throw new FormatException("Expected start of object or start of array");
        }

        /// <summary>
        /// Joins a string array into one delimited string. Every other starting token returns
        /// existingValue unchanged.
        /// </summary>
        public object ReadJson2(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.StartArray)
                return existingValue;

            StringBuilder builder = new StringBuilder();
            while (reader.Read() && reader.TokenType == JsonToken.String)
            {
                if (builder.Length > 0)
                    builder.Append(_delimiter);
                builder.Append((string) reader.Value);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reverses the array branch of ReadJson: "a;b" is written as ["a","b"], an empty string as
        /// [""], and null as JSON null. A value that was read from an object or scalar is also
        /// written out as an array.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Values that are not strings are written through their ToString text, then split the
            // same way.
            string s = value == null ? null : value.ToString();
            if (s == null)
            {
                writer.WriteNull();
                return;
            }

            string[] parts = s.Split(_delimiter);
            writer.WriteStartArray();
            foreach (string part in parts)
                writer.WriteValue(part);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Same binding and on-demand GML parsing as Coordinates, with a separate static serializer.
    /// </summary>
    public class Ns5Coordinates
    {
        [JsonProperty("@value")]
        public string Value { get; set; }

        [JsonProperty("@type")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Type { get; set; }

        public Gmlwrapper KsamPoint
        {
            get
            {
                if (this.Value != null)
                {
                    try
                    {
                        using (var stringReader = new StringReader("<gmlwrapper>" + this.Value + "</gmlwrapper>"))
                        {
                            return (Gmlwrapper)Ns5Coordinates.serializer.Deserialize(stringReader);
                        }
                    }
                    catch (Exception ex)
                    {
                        GsHost.Log.Write(ex, "KsamPoint");
                    }
                    return null;
                }
                return null;
            }
        }

        public static XmlSerializer serializer = new XmlSerializer(typeof(Gmlwrapper));
    }

    /// <summary>
    /// GML coordinates element. cs, decimal and ts are the standard separator attributes, kept as
    /// plain text; only Cs affects ToCoordinates.
    /// </summary>
    [XmlRoot(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
    public class KsamCoordinates
    {
        [XmlAttribute(AttributeName = "cs")] public string Cs { get; set; }
        [XmlAttribute(AttributeName = "decimal")] public string Decimal { get; set; }
        [XmlAttribute(AttributeName = "ts")] public string Ts { get; set; }
        [XmlText] public string Text { get; set; }

        /// <summary>
        /// Reads only the first pair, as longitude then latitude, split on the cs attribute. With
        /// "18.06,59.33" and cs "," this gives Longitude 18.06 and Latitude 59.33. If Cs is null,
        /// the GML default "," is used.
        /// </summary>
        public KsamLatLon ToCoordinates()
        {
            if (!string.IsNullOrWhiteSpace(Text))
            {
                string[] parts = Text.Split(new string[] {Cs ?? ","}, StringSplitOptions.None);
                // Text without the separator, such as "18.06", yields a single part and therefore
                // null.
                if (parts != null && parts.Length > 1)
                {
                    return new KsamLatLon() {Longitude = parts[0].ToDouble(), Latitude = parts[1].ToDouble()};
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// XML shape of a GML Point, reached through Gmlwrapper.Point. Its coordinates use
    /// KsamCoordinates, which can turn them into a KsamLatLon.
    /// </summary>
    [XmlRoot(ElementName = "Point", Namespace = "http://www.opengis.net/gml")]
    public class KsamPoint
    {
        [XmlElement(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
        public KsamCoordinates Coordinates { get; set; }

        /// <summary>
        /// The xmlns namespace makes XmlSerializer bind this to the gml prefix declaration on the
        /// element itself.
        /// </summary>
        [XmlAttribute(AttributeName = "gml", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Gml { get; set; }

        [XmlAttribute(AttributeName = "srsName")]
        public string SrsName { get; set; }
    }

    /// <summary>
    /// Root element that Coordinates.KsamPoint wraps around the GML text. Each property binds one
    /// GML geometry element by name, and any geometry that is absent stays null.
    /// </summary>
    [XmlRoot(ElementName = "gmlwrapper")]
    public class Gmlwrapper
    {
        [XmlElement(ElementName = "MultiPoint", Namespace = "http://www.opengis.net/gml")]
        public MultiPoint MultiPoint { get; set; }
        [XmlElement(ElementName = "MultiPolygon", Namespace = "http://www.opengis.net/gml")]
        public MultiPolygon MultiPolygon { get; set; }
        [XmlElement(ElementName = "Polygon", Namespace = "http://www.opengis.net/gml")]
        public Polygon Polygon { get; set; }
        [XmlElement(ElementName = "Point", Namespace = "http://www.opengis.net/gml")]
        public KsamPoint Point { get; set; }
        [XmlElement(ElementName = "LineString", Namespace = "http://www.opengis.net/gml")]
        public KLineString LineString { get; set; }
        [XmlElement(ElementName = "MultiLineString", Namespace = "http://www.opengis.net/gml")]
        public KMultiLineString MultiLineString { get; set; }
    }

    /// <summary>
    /// The coordinates are kept as raw text and parsed only when ToCoordinatesArray is called.
    /// </summary>
    [XmlRoot(ElementName = "LineString", Namespace = "http://www.opengis.net/gml")]
    public class KLineString
    {
        [XmlElement(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
        public string Coordinates { get; set; }

        /// <summary>
        /// Copies the text into a temporary LinearRing so that line strings and rings follow the
        /// same pairing rules.
        /// </summary>
        public List<MCoordinate> ToCoordinatesArray()
        {
            return new LinearRing() {Coordinates = this.Coordinates}.ToCoordinatesArray();
        }
    }

    public class KLineStringMember
    {
        [XmlElement(ElementName = "LineString", Namespace = "http://www.opengis.net/gml")]
        public KLineString LineString { get; set; }
    }

    [XmlRoot(ElementName = "MultiLineString", Namespace = "http://www.opengis.net/gml")]
    public class KMultiLineString
    {
        /// <summary>
        /// Each entry wraps one LineString, in document order.
        /// </summary>
        [XmlElement(ElementName = "lineStringMember", Namespace = "http://www.opengis.net/gml")]
        public List<KLineStringMember> LineStringMember { get; set; }
    }

    [XmlRoot(ElementName = "LinearRing", Namespace = "http://www.opengis.net/gml")]
    public class LinearRing
    {
        [XmlElement(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
        public string Coordinates { get; set; }

        /// <summary>
        /// Splits on both commas and spaces, reads the tokens in pairs, and passes the second token
        /// of each pair first to MCoordinate. With "18.06,59.33 18.07,59.34" the tokens are 18.06,
        /// 59.33, 18.07 and 59.34, and the result is MCoordinate(59.33, 18.06) followed by
        /// MCoordinate(59.34, 18.07). Null or blank text gives an empty list, never null.
        /// </summary>
        public List<MCoordinate> ToCoordinatesArray()
        {
            List<MCoordinate> coordinates = new List<MCoordinate>();
            if (!string.IsNullOrWhiteSpace(this.Coordinates))
            {
                string[] parts = this.Coordinates.Split(new string[] {",", " "}, StringSplitOptions.None);
                // The index + 1 bound drops a trailing unpaired token, so an odd count never reads
                // past the array.
                for (int index = 0; index + 1 < parts.Length; index += 2)
                {
                    coordinates.Add(new MCoordinate(parts[index + 1].ToDouble(), parts[index].ToDouble()));
                }
            }

            return coordinates;
        }
    }

    [XmlRoot(ElementName = "outerBoundaryIs", Namespace = "http://www.opengis.net/gml")]
    public class OuterBoundaryIs
    {
        [XmlElement(ElementName = "LinearRing", Namespace = "http://www.opengis.net/gml")]
        public LinearRing LinearRing { get; set; }
    }

    [XmlRoot(ElementName = "Polygon", Namespace = "http://www.opengis.net/gml")]
    public class Polygon
    {
        [XmlElement(ElementName = "outerBoundaryIs", Namespace = "http://www.opengis.net/gml")]
        public OuterBoundaryIs OuterBoundaryIs { get; set; }

        [XmlAttribute(AttributeName = "gml", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Gml { get; set; }

        [XmlAttribute(AttributeName = "srsName")]
        public string SrsName { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "polygonMember", Namespace = "http://www.opengis.net/gml")]
    public class PolygonMember
    {
        [XmlElement(ElementName = "Polygon", Namespace = "http://www.opengis.net/gml")]
        public Polygon Polygon { get; set; }
    }

    /// <summary>
    /// Binds both a direct outerBoundaryIs and a list of polygonMember entries, so either layout of
    /// the markup fills one of them.
    /// </summary>
    [XmlRoot(ElementName = "MultiPolygon", Namespace = "http://www.opengis.net/gml")]
    public class MultiPolygon
    {
        [XmlElement(ElementName = "outerBoundaryIs", Namespace = "http://www.opengis.net/gml")]
        public OuterBoundaryIs OuterBoundaryIs { get; set; }

        [XmlAttribute(AttributeName = "gml", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Gml { get; set; }

        [XmlAttribute(AttributeName = "srsName")]
        public string SrsName { get; set; }

        [XmlText]
        public string Text { get; set; }

        [XmlElement(ElementName = "polygonMember", Namespace = "http://www.opengis.net/gml")]
        public List<PolygonMember> PolygonMember { get; set; }
    }

    [XmlRoot(ElementName = "pointMember", Namespace = "http://www.opengis.net/gml")]
    public class PointMember
    {
        [XmlElement(ElementName = "Point", Namespace = "http://www.opengis.net/gml")]
        public KPoint Point { get; set; }
    }

    /// <summary>
    /// Its members hold KPoint, whose coordinates are KCoordinates and have no parsing method,
    /// unlike Gmlwrapper.Point.
    /// </summary>
    [XmlRoot(ElementName = "MultiPoint", Namespace = "http://www.opengis.net/gml")]
    public class MultiPoint
    {
        [XmlElement(ElementName = "outerBoundaryIs", Namespace = "http://www.opengis.net/gml")]
        public OuterBoundaryIs OuterBoundaryIs { get; set; }

        [XmlAttribute(AttributeName = "gml", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Gml { get; set; }

        [XmlAttribute(AttributeName = "srsName")]
        public string SrsName { get; set; }

        [XmlText]
        public string Text { get; set; }

        [XmlElement(ElementName = "pointMember", Namespace = "http://www.opengis.net/gml")]
        public List<PointMember> PointMember { get; set; }
    }


    /// <summary>
    /// Binds the top-level "result" key of a JSON document onto the public Result field.
    /// </summary>
    public class result
    {
        [JsonProperty("result")]
        public Result Result;
    }

    /// <summary>
    /// Both labels carry the ArrayString converter, so a JSON array of places or times becomes one
    /// ';'-joined string. XML binds each label from a single element.
    /// </summary>
    [XmlRoot(ElementName = "context", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KContext
    {
        [XmlElement(ElementName = "placeLabel", Namespace = "http://kulturarvsdata.se/presentation#")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string PlaceLabel { get; set; }

        [XmlElement(ElementName = "timeLabel", Namespace = "http://kulturarvsdata.se/presentation#")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string TimeLabel { get; set; }
    }

    /// <summary>
    /// Same attributes as KsamCoordinates but without ToCoordinates; KPoint uses this shape.
    /// </summary>
    [XmlRoot(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
    public class KCoordinates
    {
        [XmlAttribute(AttributeName = "cs")] public string Cs { get; set; }
        [XmlAttribute(AttributeName = "decimal")] public string Decimal { get; set; }
        [XmlAttribute(AttributeName = "ts")] public string Ts { get; set; }
        [XmlText] public string Text { get; set; }
    }

    [XmlRoot(ElementName = "Point", Namespace = "http://www.opengis.net/gml")]
    public class KPoint
    {
        [XmlElement(ElementName = "coordinates", Namespace = "http://www.opengis.net/gml")]
        public KCoordinates Coordinates { get; set; }


        [XmlAttribute(AttributeName = "gml", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Gml { get; set; }

        [XmlAttribute(AttributeName = "srsName")]
        public string SrsName { get; set; }
    }

    /// <summary>
    /// GeoRSS where element holding one GML Point; Georss binds its xmlns:georss declaration.
    /// </summary>
    [XmlRoot(ElementName = "where", Namespace = "http://www.georss.org/georss")]
    public class KWhere
    {
        [XmlElement(ElementName = "Point", Namespace = "http://www.opengis.net/gml")]
        public KPoint Point { get; set; }

        [XmlAttribute(AttributeName = "georss", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Georss { get; set; }
    }

    /// <summary>
    /// Both the attribute and the text use ArrayString for JSON, so either may arrive as a list and
    /// is stored joined with ';'.
    /// </summary>
    [XmlRoot(ElementName = "src", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KSrc
    {
        [XmlAttribute(AttributeName = "type")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Type { get; set; }

        [XmlText]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Text { get; set; }
    }

    [XmlRoot(ElementName = "image", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KImage
    {
        [XmlElement(ElementName = "src", Namespace = "http://kulturarvsdata.se/presentation#")]
        public List<KSrc> Src { get; set; }

        [XmlElement(ElementName = "copyright", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Copyright { get; set; }

        [XmlElement(ElementName = "byline", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Byline { get; set; }

        [XmlElement(ElementName = "motive", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Motive { get; set; }

        /// <summary>
        /// Public field that receives the image element's own text content alongside its child
        /// elements.
        /// </summary>
        [XmlText] public string Sr;
    }

    [XmlRoot(ElementName = "representation", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KRepresentation
    {
        [XmlAttribute(AttributeName = "format")]
        public string Format { get; set; }

        [XmlText] public string Text { get; set; }
    }

    [XmlRoot(ElementName = "representations", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KRepresentations
    {
        [XmlElement(ElementName = "representation", Namespace = "http://kulturarvsdata.se/presentation#")]
        public List<KRepresentation> Representation { get; set; }
    }

    /// <summary>
    /// One presentation item. Where is bound in the GeoRSS namespace, while the other child
    /// elements use the item's own namespace, and Type passes through ArrayString.
    /// </summary>
    [XmlRoot(ElementName = "item", Namespace = "http://kulturarvsdata.se/presentation#")]
    public class KItem
    {
        [XmlElement(ElementName = "id", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Id { get; set; }

        [XmlElement(ElementName = "entityUri", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string EntityUri { get; set; }

        [XmlElement(ElementName = "type", Namespace = "http://kulturarvsdata.se/presentation#")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Type { get; set; }

        [XmlElement(ElementName = "idLabel", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string IdLabel { get; set; }

        [XmlElement(ElementName = "itemLabel", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string ItemLabel { get; set; }

        [XmlElement(ElementName = "description", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Description { get; set; }

        [XmlElement(ElementName = "context", Namespace = "http://kulturarvsdata.se/presentation#")]
        public KContext Context { get; set; }

        [XmlElement(ElementName = "where", Namespace = "http://www.georss.org/georss")]
        public KWhere Where { get; set; }

        [XmlElement(ElementName = "image", Namespace = "http://kulturarvsdata.se/presentation#")]
        public KImage Image { get; set; }

        [XmlElement(ElementName = "representations", Namespace = "http://kulturarvsdata.se/presentation#")]
        public KRepresentations Representations { get; set; }

        [XmlElement(ElementName = "organization", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Organization { get; set; }

        [XmlElement(ElementName = "organizationShort", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string OrganizationShort { get; set; }

        [XmlElement(ElementName = "service", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Service { get; set; }

        [XmlElement(ElementName = "version", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string Version { get; set; }

        [XmlElement(ElementName = "buildDate", Namespace = "http://kulturarvsdata.se/presentation#")]
        public string BuildDate { get; set; }

        /// <summary>
        /// Binds the xmlns:pres declaration carried on the item element.
        /// </summary>
        [XmlAttribute(AttributeName = "pres", Namespace = "http://www.w3.org/2000/xmlns/")]
        public string Pres { get; set; }
    }

    /// <summary>
    /// A List&lt;IKsamStory&gt; with a TownStory flag set at construction. The three integer fields
    /// are public and are not set anywhere in this file.
    /// </summary>
    public class KsamStories : List<IKsamStory>
    {
        public bool TownStory;
        public int numberHits;
        public int startRecord;
        public int hitsPerPage;

        public KsamStories(bool townStory = false)
        {
            TownStory = townStory;
        }
    }

    public class KsamLatLon
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    internal static class KsamExt
    {
        /// <summary>
        /// Parses a number written with either '.' or ',' as the decimal mark. Blank text and the
        /// literal zeros "0", "0.0" and "0,0" return 0.0 at once, and text that neither attempt can
        /// parse also returns 0.0.
        /// </summary>
        public static double ToDouble(this string instring)
        {
            if (string.IsNullOrWhiteSpace(instring) || instring.Equals("0") || instring.Equals("0.0") ||
                instring.Equals("0,0"))
            {
                return 0.0;
            }

            bool b = false;
            double d = 0.0;

            try
            {
                instring = instring.Trim();
                // The first attempt swaps '.' for ',' and parses with the invariant culture, where
                // ',' is a thousands separator, so "59.33" becomes "59,33" and parses as 5933.
                instring = instring.Replace(".", ",");
                d = double.Parse(instring, CultureInfo.InvariantCulture);
                // b is true only for a nonzero result with a fractional part. 5933 has none, so
                // the second attempt runs; whole numbers such as "18" also fail this test and are
                // parsed again, giving 18.
                b = System.Math.Abs(d) > double.Epsilon && !(System.Math.Abs((double) (d % 1.0)) <= 4.94e-322);
            }
            catch (System.FormatException)
            {
                b = false;
            }
            catch (System.OverflowException)
            {
                b = false;
            }

            if (!b)
            {
                try
                {
                    // The retry turns ',' into '.', so "59,33", whether it came from the input or
                    // from the step above, becomes "59.33" and parses as 59.33.
                    instring = instring.Replace(",", ".");
                    d = double.Parse(instring, System.Globalization.CultureInfo.InvariantCulture);
                    b = System.Math.Abs(d) > double.Epsilon && !(System.Math.Abs((double) (d % 1.0)) <= 4.94e-322);
                }
                catch (System.FormatException)
                {
                    b = false;
                }
                catch (System.OverflowException)
                {
                    b = false;
                }
            }

            // d holds the last successful parse. If the retry throws, the first attempt's value
            // stays, and if both attempts throw, d is still 0.0.
            return d;
        }
    }
}
