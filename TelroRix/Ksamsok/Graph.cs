/*
 * Maps one JSON object whose keys carry prefixes such as ':', '@', 'ns5:', 'ns7:' and 'foaf:' onto
 * flat properties through Json.NET attributes, with one property for each distinct key string.
 * Most text values pass through the ArrayString converter, and each attribute hands it its own
 * separator character (',', ';' or ':'). Link-like values bind to Uri, and a few nested objects
 * bind to Coordinates or to a string dictionary. Every mapped key uses NullValueHandling.Ignore,
 * so absent or null values leave the property null and null properties are left out when written
 * back. Ns5PresentationItem adds a computed view: it takes the '@value' text from the
 * 'ns5:presentation' dictionary and parses it as XML into a KItem.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace TelroRix.Ksamsok
{
	/// <summary>
	/// Holds optional values only: there is no constructor and no validation, so every property
	/// starts null and only keys present in the input get filled. The same term often appears under
	/// several prefixes (bare, ':' and 'ns5:'), and each spelling is mapped to a separate property,
	/// so a value lands only in the property whose attribute matches the exact key used in the
	/// input.
	/// </summary>
	public class Graph
	{
		#region Properties

		/// <summary>
		/// JsonConverter(typeof(ArrayString), ',') makes Json.NET construct an ArrayString for this
		/// property alone, passing ',' as its constructor argument; the character differs from
		/// property to property, so copy the exact argument when adding a similar key, because
		/// changing it changes how that converter is set up.
		/// </summary>
		[JsonProperty(":spec", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Spec { get; set; }

		[JsonProperty("@type", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string GraphType { get; set; }

		[JsonProperty(":type", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Type { get; set; }

		[JsonProperty("@id", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Id { get; set; }

		[JsonProperty(":provinceName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ProvinceName { get; set; }

		/// <summary>
		/// Bare keys like 'municipality' bind to Uri with no converter, while the ':'-prefixed name
		/// keys like ':municipalityName' carry the text through ArrayString.
		/// </summary>
		[JsonProperty("municipality", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Municipality { get; set; }

		/// <summary>
		/// Both ':fromTime' and ':toTime' pass ';' as the separator, whereas the 'ns5:' pair
		/// further down pass ';' for 'ns5:fromTime' and ':' for 'ns5:toTime'.
		/// </summary>
		[JsonProperty(":fromTime", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string FromTime { get; set; }

		[JsonProperty(":toTime", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string ToTime { get; set; }

		[JsonProperty(":municipalityName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string MunicipalityName { get; set; }

		[JsonProperty(":countyName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string CountyName { get; set; }

		[JsonProperty(":toPeriodId", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ToPeriodId { get; set; }

		/// <summary>
		/// Coordinates is bound directly with no ArrayString converter; the same type also receives
		/// the ':presentation' and 'ns5:coordinates' keys.
		/// </summary>
		[JsonProperty(":coordinates", NullValueHandling = NullValueHandling.Ignore)]
		public Coordinates Coordinates { get; set; }

		[JsonProperty(":fromPeriodId", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string FromPeriodId { get; set; }

		[JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Country { get; set; }

		[JsonProperty(":periodAuth", NullValueHandling = NullValueHandling.Ignore)]
		public Uri PeriodAuth { get; set; }

		[JsonProperty(":contextLabel", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ContextLabel { get; set; }

		[JsonProperty("contextType", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ContextType { get; set; }

		[JsonProperty("county", NullValueHandling = NullValueHandling.Ignore)]
		public Uri County { get; set; }

		[JsonProperty(":parishName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ParishName { get; set; }

		[JsonProperty("parish", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Parish { get; set; }

		/// <summary>
		/// The property name is lower-case because 'serviceName', ':serviceName' and
		/// 'ns5:serviceName' are three distinct keys bound to serviceName, ServiceName and
		/// Ns5ServiceName; the JSON key comes from the attribute, so renaming any of these C#
		/// properties leaves its key unchanged.
		/// </summary>
		[JsonProperty("serviceName", NullValueHandling = NullValueHandling.Ignore)]
		public string serviceName { get; set; }

		[JsonProperty("province", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Province { get; set; }

		[JsonProperty(":placeName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string PlaceName { get; set; }

		[JsonProperty(":toPeriodName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ToPeriodName { get; set; }

		[JsonProperty(":countryName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string CountryName { get; set; }

		[JsonProperty("contextSuperType", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ContextSuperType { get; set; }

		[JsonProperty(":fromPeriodName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string FromPeriodName { get; set; }

		/// <summary>
		/// ':qualifier' has no converter, so its value goes through Json.NET's default string
		/// handling rather than through ArrayString.
		/// </summary>
		[JsonProperty(":qualifier", NullValueHandling = NullValueHandling.Ignore)]
		public string Qualifier { get; set; }

		[JsonProperty(":unit", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Unit { get; set; }

		[JsonProperty(":value", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Value { get; set; }

		[JsonProperty(":number", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Number { get; set; }

		[JsonProperty(":material", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Material { get; set; }

		[JsonProperty(":desc", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Desc { get; set; }

		[JsonProperty(":name", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Name { get; set; }

		[JsonProperty("foaf:organization", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string FoafOrganization { get; set; }

		[JsonProperty(":isPartOf", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string IsPartOf { get; set; }

		[JsonProperty(":url", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Url { get; set; }

		[JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Subject { get; set; }

		[JsonProperty("itemMeasurement", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemMeasurement { get; set; }

		/// <summary>
		/// The bare key 'collection' binds here as a Uri, while ':collection' binds to the string
		/// property Collection near the end, so the two C# names differ although the terms match.
		/// </summary>
		[JsonProperty("collection", NullValueHandling = NullValueHandling.Ignore)]
		public Uri GraphCollection { get; set; }

		/// <summary>
		/// ':' is the separator passed here and for ':createdDate', 'ns5:createdDate',
		/// 'ns5:buildDate' and 'ns5:lastChangedDate', while ':lastChangedDate' passes ','.
		/// </summary>
		[JsonProperty(":buildDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string BuildDate { get; set; }

		[JsonProperty("itemLicense", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ItemLicense { get; set; }

		[JsonProperty(":mediaType", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string MediaType { get; set; }

		/// <summary>
		/// 'itemClass' passes ':' to the converter, whereas 'ns5:itemClassName' passes ';'.
		/// </summary>
		[JsonProperty("itemClass", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string ItemClass { get; set; }

		[JsonProperty(":lastChangedDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string LastChangedDate { get; set; }

		[JsonProperty(":test", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Test { get; set; }

		[JsonProperty(":createdDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string CreatedDate { get; set; }

		[JsonProperty("itemNumber", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemNumber { get; set; }

		[JsonProperty("itemSpecification", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemSpecification { get; set; }

		[JsonProperty("dataQuality", NullValueHandling = NullValueHandling.Ignore)]
		public Uri DataQuality { get; set; }

		[JsonProperty("itemSuperType", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ItemSuperType { get; set; }

		/// <summary>
		/// ':presentation' reuses Coordinates, while 'ns5:presentation' is read as a string
		/// dictionary and feeds Ns5PresentationItem.
		/// </summary>
		[JsonProperty(":presentation", NullValueHandling = NullValueHandling.Ignore)]
		public Coordinates Presentation { get; set; }

		[JsonProperty("itemMaterial", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemMaterial { get; set; }

		[JsonProperty("itemName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemName { get; set; }

		[JsonProperty(":serviceOrganization", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ServiceOrganization { get; set; }

		[JsonProperty(":itemLabel", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemLabel { get; set; }

		[JsonProperty("itemType", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ItemType { get; set; }

		[JsonProperty(":museumdatUrl", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string MuseumdatUrl { get; set; }

		[JsonProperty(":isFoundIn", NullValueHandling = NullValueHandling.Ignore)]
		public Uri IsFoundIn { get; set; }

		[JsonProperty("itemDescription", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemDescription { get; set; }

		[JsonProperty("context", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Context { get; set; }

		[JsonProperty(":serviceName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ServiceName { get; set; }

		[JsonProperty("itemLicenseUrl", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ItemLicenseUrl { get; set; }

		[JsonProperty(":highresSource", NullValueHandling = NullValueHandling.Ignore)]
		public Uri HighresSource { get; set; }

		/// <summary>
		/// The key 'mediaLicenseUrl' binds here, while 'mediaLicense:Url' binds to MediaLicenseUrl
		/// further down, so property names do not match their keys one to one.
		/// </summary>
		[JsonProperty("mediaLicenseUrl", NullValueHandling = NullValueHandling.Ignore)]
		public Uri GraphMediaLicenseUrl { get; set; }

		[JsonProperty(":thumbnailSource", NullValueHandling = NullValueHandling.Ignore)]
		public Uri ThumbnailSource { get; set; }

		[JsonProperty(":lowresSource", NullValueHandling = NullValueHandling.Ignore)]
		public Uri LowresSource { get; set; }

		[JsonProperty(":byline", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Byline { get; set; }

		[JsonProperty(":copyright", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Copyright { get; set; }

		[JsonProperty("mediaLicense", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string MediaLicense { get; set; }

		[JsonProperty(":itemKeyWord", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string ItemKeyWord { get; set; }

		[JsonProperty(":thumbnail", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Thumbnail { get; set; }

		[JsonProperty("image", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Image { get; set; }

		/// <summary>
		/// Prefixes such as 'ns5:' and 'ns7:' are matched as literal parts of the key string;
		/// Json.NET does no namespace resolution, so the same term under another prefix string
		/// would not bind to any of these properties.
		/// </summary>
		[JsonProperty("ns5:type", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Ns5Type { get; set; }

		[JsonProperty("ns5:number", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Number { get; set; }

		[JsonProperty("ns5:desc", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Desc { get; set; }

		[JsonProperty("ns5:mediaType", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Ns5MediaType { get; set; }

		[JsonProperty("ns5:copyright", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Copyright { get; set; }

		[JsonProperty("ns5:lowresSource", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Ns5LowresSource { get; set; }

		[JsonProperty("ns5:byline", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Byline { get; set; }

		/// <summary>
		/// The key contains a colon in the middle ('mediaLicense:Url'), unlike the prefixed keys,
		/// and it is matched as the whole literal string.
		/// </summary>
		[JsonProperty("mediaLicense:Url", NullValueHandling = NullValueHandling.Ignore)]
		public Uri MediaLicenseUrl { get; set; }

		[JsonProperty("ns5:mediaLicense", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Ns5MediaLicense { get; set; }

		/// <summary>
		/// 'thumbnail:Source' binds here, ':thumbnailSource' binds to ThumbnailSource and
		/// 'ns5:thumbnailSource' binds to Ns5ThumbnailSource; all three are Uri.
		/// </summary>
		[JsonProperty("thumbnail:Source", NullValueHandling = NullValueHandling.Ignore)]
		public Uri GraphThumbnailSource { get; set; }

		[JsonProperty("ns5:mediaMotiveWord", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5MediaMotiveWord { get; set; }

		[JsonProperty("ns5:fromTime", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Ns5FromTime { get; set; }

		[JsonProperty("ns7:name", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns7Name { get; set; }

		/// <summary>
		/// This key passes ':' as the separator while its partner 'ns5:fromTime' passes ';'.
		/// </summary>
		[JsonProperty("ns5:toTime", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string Ns5ToTime { get; set; }

		[JsonProperty("ns5:parishName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ParishName { get; set; }

		[JsonProperty("ns5:municipalityName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5MunicipalityName { get; set; }

		[JsonProperty("ns5:countyName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5CountyName { get; set; }

		[JsonProperty("ns5:coordinates", NullValueHandling = NullValueHandling.Ignore)]
		public Coordinates Ns5Coordinates { get; set; }

		[JsonProperty("ns5:provinceName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ProvinceName { get; set; }

		[JsonProperty("ns5:createdDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string Ns5CreatedDate { get; set; }

		[JsonProperty("ns5:itemClassName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Ns5ItemClassName { get; set; }

		[JsonProperty("ns5:presentation", NullValueHandling = NullValueHandling.Ignore)]
		public Dictionary<string, string> Ns5Presentation { get; set; }

		[JsonProperty("ns5:serviceName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ServiceName { get; set; }

		[JsonProperty("ns5:serviceOrganization", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ServiceOrganization { get; set; }

		[JsonProperty("ns5:url", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Ns5Url { get; set; }

		[JsonProperty("ns5:lastChangedDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string Ns5LastChangedDate { get; set; }

		[JsonProperty("ns5:buildDate", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ':')]
		public string Ns5BuildDate { get; set; }

		[JsonProperty("ns5:itemKeyWord", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ItemKeyWord { get; set; }

		[JsonProperty("ns5:thumbnail", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Ns5Thumbnail { get; set; }

		[JsonProperty("ns5:itemLabel", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ItemLabel { get; set; }

		/// <summary>
		/// 'context:Label' binds here, separate from ':contextLabel', which binds to ContextLabel.
		/// </summary>
		[JsonProperty("context:Label", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string GraphContextLabel { get; set; }

		[JsonProperty("ns5:spec", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Spec { get; set; }

		[JsonProperty("ns5:cadastralUnit", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5CadastralUnit { get; set; }

		[JsonProperty("ns5:name", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Name { get; set; }

		/// <summary>
		/// The bare 'hasPart' binds here, while ':hasPart' binds to HasPart below; both pass ',' to
		/// the converter.
		/// </summary>
		[JsonProperty("hasPart", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string GraphHasPart { get; set; }

		/// <summary>
		/// 'ns5:itemTitle' has no converter, unlike the other 'ns5:' text keys, so it uses
		/// Json.NET's default string handling.
		/// </summary>
		[JsonProperty("ns5:itemTitle", NullValueHandling = NullValueHandling.Ignore)]
		public string Ns5ItemTitle { get; set; }

		[JsonProperty("ns5:placeName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5PlaceName { get; set; }

		[JsonProperty("architect", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Architect { get; set; }

		[JsonProperty("ns7:fullName", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns7FullName { get; set; }

		[JsonProperty("ns7:organization", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns7Organization { get; set; }

		[JsonProperty("ns7:title", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns7Title { get; set; }

		[JsonProperty("ns5:material", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5Material { get; set; }

		[JsonProperty("was_created_by", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string WasCreatedBy { get; set; }

		[JsonProperty("ns5:itemColor", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string Ns5ItemColor { get; set; }

		[JsonProperty("ns5:thumbnailSource", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Ns5ThumbnailSource { get; set; }

		[JsonProperty(":hasPart", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string HasPart { get; set; }

		[JsonProperty(":hasFind", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ',')]
		public string HasFind { get; set; }

		[JsonProperty(":link", NullValueHandling = NullValueHandling.Ignore)]
		public Uri Link { get; set; }

		/// <summary>
		/// ':timeText' and ':time' both skip ArrayString and bind as plain strings.
		/// </summary>
		[JsonProperty(":timeText", NullValueHandling = NullValueHandling.Ignore)]
		public string TimeText { get; set; }

		[JsonProperty(":time", NullValueHandling = NullValueHandling.Ignore)]
		public string Time { get; set; }

		/// <summary>
		/// String-typed counterpart of the bare 'collection' key, which binds to the Uri property
		/// GraphCollection.
		/// </summary>
		[JsonProperty(":collection", NullValueHandling = NullValueHandling.Ignore)]
		public string Collection { get; set; }

		[JsonProperty("media", NullValueHandling = NullValueHandling.Ignore), JsonConverter(typeof(ArrayString), ';')]
		public string Media { get; set; }

		[JsonProperty(":hasParent", NullValueHandling = NullValueHandling.Ignore)]
		public Uri HasParent { get; set; }
		#endregion Properties

		/// <summary>
		/// Computed on every read with no caching: each access builds a new XmlSerializer and
		/// parses the XML again, so a caller that needs the item more than once should keep the
		/// returned reference. It has no setter and returns a new KItem each time, so changes made
		/// to that object are never written back into Ns5Presentation.
		/// </summary>
		public KItem Ns5PresentationItem
		{
			get
			{
				// Both checks are needed: Ns5Presentation stays null when 'ns5:presentation' is
				// absent, and ContainsKey avoids the KeyNotFoundException the indexer would throw.
				// For example, {"@value": "<xml…>"} goes on to parsing, while {"other": "x"} falls
				// through to the final return null.
				if (Ns5Presentation != null && Ns5Presentation.ContainsKey("@value")) // Alt format
				{
					// The try covers serializer construction, reader creation and parsing, so
					// malformed XML, a root element that KItem does not accept (Deserialize throws
					// InvalidOperationException) and a null '@value' entry (StringReader throws
					// ArgumentNullException) are all caught here.
					try
					{
						// The constructor that takes only a Type is the form for which the
						// framework caches its generated serialization code, so building one on
						// each access does not regenerate that code every time.
						XmlSerializer mySerializer = new XmlSerializer(typeof(KItem));
						// The using disposes the reader even when Deserialize throws; the cast
						// matches because the serializer was built for KItem.
						using (StringReader sr = new StringReader(Ns5Presentation["@value"]))
						{
							return (KItem)mySerializer.Deserialize(sr);
						}
					}
					catch (Exception ex)
					{
						// The exception is logged under the tag "KsamPoint" and then swallowed, so
						// callers see only null and cannot tell a parse failure apart from a
						// missing '@value'.
						GsHost.Log.Write(ex, "KsamPoint");
					}
					// Reached only after an exception inside the try; a successful parse returns
					// from inside the using block.
					return null;
				}

				// Reached when 'ns5:presentation' was absent or null in the input, or when its
				// dictionary had no '@value' key.
				return null;
			}
		}
	}
}
