/*
 * Defines the object tree that Newtonsoft.Json fills when a search response is deserialized. A
 * ResultClass root holds a hit count, an array of RecordElement wrappers, an Echo object and a
 * version string. Each RecordElement holds one RecordRecord, whose "@context" object becomes a
 * Context and whose "@graph" array becomes Graph items. Binding goes by the JsonProperty strings,
 * not the C# names, so renaming a property is harmless but editing an attribute string breaks the
 * mapping. The types hold no logic and share no state; the serializer sets every value through the
 * public setters.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TelroRix.Ksamsok {
    /// <summary>
    /// Root of the tree. Any key missing from the JSON leaves its property at the default: Records,
    /// Echo and Version stay null and TotalHits stays 0. Code reading a result should check for
    /// those defaults rather than assume every key was sent.
    /// </summary>
    public class ResultClass
    {
        /// <summary>
        /// Declared long rather than int, so a count above int.MaxValue (2,147,483,647) still fits
        /// without overflow.
        /// </summary>
        [JsonProperty("totalHits")]
        public long TotalHits { get; set; }
        
        /// <summary>
        /// Each element of the JSON array becomes one RecordElement. An empty array gives a
        /// zero-length array, while a missing or null "records" key leaves the property null, so
        /// loops over it need a null check first.
        /// </summary>
        [JsonProperty("records")]
        public RecordElement[] Records { get; set; }
        
        /// <summary>
        /// Filled from the nested "echo" object, or left null when the response omits it. A
        /// property may share its type's name, and C# resolves Echo here by context.
        /// </summary>
        [JsonProperty("echo")]
        public Echo Echo { get; set; }
        
        /// <summary>
        /// Kept as the raw JSON string; nothing here parses or compares it.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }

    /// <summary>
    /// Holds values reported back in the "echo" object. StartRecord and HitsPerPage are long like
    /// TotalHits, so arithmetic that mixes them stays in 64 bits.
    /// </summary>
    public class Echo
    {
        [JsonProperty("startRecord")]
        public long StartRecord { get; set; }
        
        [JsonProperty("query")]
        public string Query { get; set; }
        
        [JsonProperty("method")]
        public string Method { get; set; }
        
        [JsonProperty("hitsPerPage")]
        public long HitsPerPage { get; set; }
    }

    /// <summary>
    /// Adds one level of nesting: each array item is an object whose only mapped key is "record".
    /// Under default serializer settings, any other key on the item is ignored rather than raising
    /// an error.
    /// </summary>
    public class RecordElement
    {
        [JsonProperty("record")]
        public RecordRecord Record { get; set; }
    }

    /// <summary>
    /// Both JSON keys start with '@', which a C# identifier cannot contain, so the JsonProperty
    /// attributes supply the real names.
    /// </summary>
    public class RecordRecord
    {
        [JsonProperty("@context")]
        public Context Context { get; set; }
        
        [JsonProperty("@graph")]
        public Graph[] Graph { get; set; }
    }

    public class Context
    {
        /// <summary>
        /// Binds the JSON key whose name is empty, which no C# identifier can spell; the property
        /// name Empty is only a label for it.
        /// </summary>
        [JsonProperty("", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Empty { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a JSON null for this key is skipped on read, leaving the
        /// property null. When the object is written back out, a null property is omitted from the
        /// output. Most members below repeat this setting.
        /// </summary>
        [JsonProperty("countryName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string CountryName { get; set; }

        [JsonProperty("periodAuth", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string PeriodAuth { get; set; }

        [JsonProperty("test", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Test { get; set; }

        [JsonProperty("isFoundIn", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string IsFoundIn { get; set; }

        [JsonProperty("parishName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ParishName { get; set; }

        [JsonProperty("placeName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string PlaceName { get; set; }

        [JsonProperty("provinceName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ProvinceName { get; set; }

        [JsonProperty("itemMeasurement", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemMeasurement { get; set; }

        [JsonProperty("fromTime", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string FromTime { get; set; }

        /// <summary>
        /// Unlike most of its neighbours, this has no NullValueHandling. Serializing a Context
        /// whose Type is null therefore writes the key with a null value instead of dropping it.
        /// The same holds for rdf, dataQuality, itemSuperType, createdDate and the other members
        /// declared without the setting.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Type { get; set; }

        [JsonProperty("itemLicense", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemLicense { get; set; }

        [JsonProperty("toPeriodName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ToPeriodName { get; set; }

        /// <summary>
        /// The separator switches to ',' here. The char is the only per-property argument
        /// ArrayString receives, so changing it affects this key alone.
        /// </summary>
        [JsonProperty("municipalityName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string MunicipalityName { get; set; }

        /// <summary>
        /// No JsonConverter attribute, so the JSON string becomes a Uri directly and ArrayString is
        /// not involved.
        /// </summary>
        [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Time { get; set; }

        [JsonProperty("fromPeriodId", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string FromPeriodId { get; set; }

        [JsonProperty("contextLabel", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ContextLabel { get; set; }

        [JsonProperty("parish", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Parish { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Value { get; set; }

        [JsonProperty("province", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Province { get; set; }

        /// <summary>
        /// A Uri member without NullValueHandling, so a null value is written out as an explicit
        /// null when serializing.
        /// </summary>
        [JsonProperty("rdf")]
        public Uri Rdf { get; set; }

        [JsonProperty("fromPeriodName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string FromPeriodName { get; set; }

        [JsonProperty("itemSpecification", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemSpecification { get; set; }

        /// <summary>
        /// No NullValueHandling, so on output a null value is written rather than left out.
        /// </summary>
        [JsonProperty("dataQuality")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string DataQuality { get; set; }

        [JsonProperty("itemSuperType")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemSuperType { get; set; }

        /// <summary>
        /// Uses ':' as its separator, as do toPeriodId and lastChangedDate; every other converted
        /// string member uses ';' or ','.
        /// </summary>
        [JsonProperty("createdDate")]
        [JsonConverter(typeof(ArrayString), ':')]
        public string CreatedDate { get; set; }

        [JsonProperty("itemMaterial", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemMaterial { get; set; }

        /// <summary>
        /// Together with foaf and georss just below, a plain Uri member that skips JSON nulls and
        /// has no converter.
        /// </summary>
        [JsonProperty("geoF", NullValueHandling = NullValueHandling.Ignore)]
        public Uri GeoF { get; set; }

        [JsonProperty("foaf", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Foaf { get; set; }

        [JsonProperty("georss", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Georss { get; set; }

        [JsonProperty("number")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Number { get; set; }

        /// <summary>
        /// Uri member with no NullValueHandling, so a null value still appears in serialized
        /// output.
        /// </summary>
        [JsonProperty("pres")]
        public Uri Pres { get; set; }

        [JsonProperty("url")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Url { get; set; }

        [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Country { get; set; }

        [JsonProperty("itemLabel")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemLabel { get; set; }

        [JsonProperty("county", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string County { get; set; }

        [JsonProperty("presentation")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Presentation { get; set; }

        [JsonProperty("owl")]
        public Uri Owl { get; set; }

        [JsonProperty("isPartOf", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string IsPartOf { get; set; }

        [JsonProperty("museumdatUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string MuseumdatUrl { get; set; }

        [JsonProperty("spec", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Spec { get; set; }

        [JsonProperty("desc", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Desc { get; set; }

        /// <summary>
        /// One of the three ':' separators; the neighbouring fromPeriodId uses ',' instead, so the
        /// two are handled differently by the converter.
        /// </summary>
        [JsonProperty("toPeriodId", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ':')]
        public string ToPeriodId { get; set; }

        [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Subject { get; set; }

        [JsonProperty("municipality", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Municipality { get; set; }

        [JsonProperty("qualifier", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Qualifier { get; set; }

        [JsonProperty("collection", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Collection { get; set; }

        /// <summary>
        /// No NullValueHandling, and ';' as the separator, unlike the ',' used by most
        /// media-related keys further down.
        /// </summary>
        [JsonProperty("mediaType")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string MediaType { get; set; }

        [JsonProperty("serviceName")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ServiceName { get; set; }

        [JsonProperty("rdfs")]
        public Uri Rdfs { get; set; }

        [JsonProperty("countyName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string CountyName { get; set; }

        [JsonProperty("organization", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Organization { get; set; }

        /// <summary>
        /// ':' separator and no NullValueHandling, matching createdDate.
        /// </summary>
        [JsonProperty("lastChangedDate")]
        [JsonConverter(typeof(ArrayString), ':')]
        public string LastChangedDate { get; set; }

        [JsonProperty("itemClass", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemClass { get; set; }

        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Name { get; set; }

        /// <summary>
        /// Written out even when null, since NullValueHandling is not set.
        /// </summary>
        [JsonProperty("contextSuperType")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ContextSuperType { get; set; }

        [JsonProperty("itemNumber")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemNumber { get; set; }

        [JsonProperty("coordinates")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Coordinates { get; set; }

        [JsonProperty("itemName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemName { get; set; }

        [JsonProperty("itemType")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemType { get; set; }

        [JsonProperty("toTime", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ToTime { get; set; }

        [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string Material { get; set; }

        [JsonProperty("contextType")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ContextType { get; set; }

        [JsonProperty("serviceOrganization")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ServiceOrganization { get; set; }

        [JsonProperty("unit", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Unit { get; set; }

        [JsonProperty("itemDescription", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemDescription { get; set; }

        /// <summary>
        /// Named ContextContext because C# forbids a member with the same name as its enclosing
        /// type, Context. The JSON key it binds is still "context".
        /// </summary>
        [JsonProperty("context")]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ContextContext { get; set; }

        /// <summary>
        /// Uri member with no converter; it is serialized as null rather than omitted when unset.
        /// </summary>
        [JsonProperty("gml")]
        public Uri Gml { get; set; }

        [JsonProperty("buildDate")]
        [JsonConverter(typeof(ArrayString), ';')]
        public string BuildDate { get; set; }

        [JsonProperty("itemLicenseUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string ItemLicenseUrl { get; set; }

        [JsonProperty("mediaLicenseUrl", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ';')]
        public string MediaLicenseUrl { get; set; }

        /// <summary>
        /// From here through mediaLicense the string members all use ',' and skip nulls.
        /// </summary>
        [JsonProperty("itemKeyWord", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemKeyWord { get; set; }

        [JsonProperty("highresSource", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string HighresSource { get; set; }

        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Image { get; set; }

        [JsonProperty("copyright", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Copyright { get; set; }

        [JsonProperty("thumbnail", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Thumbnail { get; set; }

        [JsonProperty("byline", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Byline { get; set; }

        [JsonProperty("lowresSource", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string LowresSource { get; set; }

        [JsonProperty("thumbnailSource", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ThumbnailSource { get; set; }

        [JsonProperty("mediaLicense", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string MediaLicense { get; set; }

        /// <summary>
        /// dc and dcterms just below are plain Uri members that skip JSON nulls.
        /// </summary>
        [JsonProperty("dc", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Dc { get; set; }

        [JsonProperty("dcterms", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Dcterms { get; set; }

        [JsonProperty("itemClassName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemClassName { get; set; }

        /// <summary>
        /// The numbered keys ns5, ns6 and ns7 each get their own Uri property. Under default
        /// settings, any other numbered key in the JSON has no property to bind to and is dropped
        /// on read.
        /// </summary>
        [JsonProperty("ns5", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Ns5 { get; set; }

        [JsonProperty("ns6", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Ns6 { get; set; }

        [JsonProperty("ns7", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Ns7 { get; set; }

        [JsonProperty("mediaMotiveWord", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string MediaMotiveWord { get; set; }

        [JsonProperty("cadastralUnit", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string CadastralUnit { get; set; }

        [JsonProperty("itemTitle", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemTitle { get; set; }

        [JsonProperty("hasPart", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string HasPart { get; set; }

        [JsonProperty("architect", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Architect { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Title { get; set; }

        [JsonProperty("fullName", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string FullName { get; set; }

        /// <summary>
        /// The JSON key uses underscores and is mapped to a PascalCase property. The attribute
        /// string, not the property name, must match the data.
        /// </summary>
        [JsonProperty("was_created_by", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string WasCreatedBy { get; set; }

        [JsonProperty("itemColor", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string ItemColor { get; set; }

        [JsonProperty("hasFind", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string HasFind { get; set; }

        /// <summary>
        /// A Uri member like crm below, filled directly from the JSON string without ArrayString.
        /// </summary>
        [JsonProperty("bio", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Bio { get; set; }

        [JsonProperty("media", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Media { get; set; }

        [JsonProperty("link", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string Link { get; set; }

        [JsonProperty("crm", NullValueHandling = NullValueHandling.Ignore)]
        public Uri Crm { get; set; }

        /// <summary>
        /// ',' separator with nulls skipped, the same settings as hasParent below.
        /// </summary>
        [JsonProperty("timeText", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string TimeText { get; set; }

        /// <summary>
        /// Last mapped key. Supporting a new key means adding another property with its own
        /// JsonProperty name, plus a chosen ArrayString separator when the value is read as a
        /// string.
        /// </summary>
        [JsonProperty("hasParent", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(ArrayString), ',')]
        public string HasParent { get; set; }
    }
}
