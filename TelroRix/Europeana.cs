/*
 * Maps a Europeana search response, deserialized by Newtonsoft.Json, onto the app's story objects.
 * Europeana holds the response header and an array of Item records, and ToGsStories walks the
 * items and copies title, years, description, data provider, link, preview images, item type and
 * coordinates into stories created by GsHost.Stories. Only stories that GsHost.Ksam.VerifyFields
 * accepts are returned. LangAware holds one string array per language key, and MyLang picks the
 * array for the app language, with a fixed fallback order. The user's position is read once per
 * call and used to pick each story's main coordinate.
 */
using TelroRix.Ksamsok;
using Newtonsoft.Json;

namespace TelroRix
{
	public class Europeana
	{
		[JsonProperty("apikey")]
		public string Apikey { get; set; }

		[JsonProperty("success")]
		public bool Success { get; set; }

		[JsonProperty("requestNumber")]
		public long RequestNumber { get; set; }

		[JsonProperty("itemsCount")]
		public long ItemsCount { get; set; }

		[JsonProperty("totalResults")]
		public long TotalResults { get; set; }

		[JsonProperty("items")]
		public Item[] Items { get; set; }

		/// <summary>
		/// Builds one story per item and copies linked onto each. Returns an empty list, not null,
		/// when Items is null or empty. Items that fail verification are logged and dropped, so the
		/// result can be shorter than Items.
		/// </summary>
		public System.Collections.Generic.List<IGsStory> ToGsStories(bool linked = false)
		{
			var stories = new System.Collections.Generic.List<IGsStory>();
			// Read once, before the loop, so every item's coordinates are measured against the
			// same position; it is read even when there are no items.
			GsCoordinates myPos = GsGeo.CurrentLocationOrThrow();
			// -1 marks that no distance has been measured yet, since real distances are never
			// negative.
			double nearestDistance = -1;
			if (Items != null && Items.Length > 0)
			{
				foreach (var e in Items)     // not async, inner problems if done
				{
					IGsStory story = GsHost.Stories.NewGsStory();
					story.Linked = linked;
					story.GeoMediaType = 1;  // image
					story.Provider = (int)TelroRixProvider.Europeana;
					// The "Ep_" prefix keeps these ids apart from other sources' ids, such as the
					// "svk_" ids built for church results; an item id "x" becomes "Ep_x".
					story.StoryId = "Ep_" + e.Id;
					// The language-aware title wins over the plain Title array. When HasSomething
					// is true, MyLang's fallback chain covers every array HasSomething checks, so
					// the foreach gets a non-null array. Parts are joined with spaces and each is
					// capitalized.
					if (e.DcTitleLangAware != null && e.DcTitleLangAware != null && e.DcTitleLangAware.HasSomething)
					{
						foreach (string title in e.DcTitleLangAware.MyLang(GsHost.Stories.Lang))
							story.Name = story.Name + " " + title.CaptialFirst();
						// Trim drops the separator added before the first part.
						story.Name = story.Name.Trim();
					}
					else if (e.Title != null && e.Title.Length > 0)
					{
						// Used only when there is no usable language-aware title.
						foreach (string title in e.Title)
							story.Name = story.Name + " " + title.CaptialFirst();
						story.Name = story.Name.Trim();
					}
					// Every year string is added as time data; the period is fixed later by
					// SetTimePeriod, once all of them have been added.
					if (e.year != null && e.year.Length > 0)
						foreach (string year in e.year)
							story.AddTimeDataFromDateString(true, year, false);

					if (e.DcDescription != null && e.DcDescription.Length > 0)     // dc:description = Dublin Core Description
					{
						// ShortDesc comes from the first description only, run through
						// LimitPadLength(90) and then capitalized. StoryText gets all descriptions
						// joined by spaces.
						story.ShortDesc = e.DcDescription[0].LimitPadLength(90).CaptialFirst();
						foreach (string desc in e.DcDescription)
							story.StoryText = story.StoryText + " " + desc;
						story.StoryText = story.StoryText.Trim();
					}
					if (e.DataProvider != null && e.DataProvider.Length > 0)
					{
						// Each data provider goes on its own line after the description text. The
						// Trim below drops the leading newline when there was no description.
						foreach (string prov in e.DataProvider)
							story.StoryText = story.StoryText + "\n" + prov;
						story.StoryText = story.StoryText.Trim();
						// Only the first data provider becomes the story's provider user.
						GsHost.Ksam.SetProviderUser(story, e.DataProvider[0]);
					}
					// Only the first "shown at" link is used as the external URL.
					if (e.EdmIsShownAt != null && e.EdmIsShownAt.Length > 0)
						story.ExternalUrl = e.EdmIsShownAt[0].AbsoluteUri;

					if (e.EdmPreview != null && e.EdmPreview.Length > 0)
					{
						for (int i = 0; i < e.EdmPreview.Length; i++)  // main: image, image1, image2, image3
						{
							switch (i)
							{
								case 0:
									story.Image = e.EdmPreview[i].AbsoluteUri;
									break;
								case 1:
									story.StoryImage1 = e.EdmPreview[i].AbsoluteUri;
									break;
								case 2:
									story.StoryImage2 = e.EdmPreview[i].AbsoluteUri;
									break;
								case 3:
									story.StoryImage3 = e.EdmPreview[i].AbsoluteUri;
									break;
								// Previews after the fourth have no story slot and are ignored.
								default:
									break;
							}
						}
					}
					// Both calls can run for the same story, and the collection-name call runs
					// after the concept-label call.
					if (e.EdmConceptLabel != null && e.EdmConceptLabel.Length > 0) // concept
						GsHost.Stories.SetItemTypeEuropeana(story, e.EdmConceptLabel);
					if (e.EuropeanaCollectionName != null && e.EuropeanaCollectionName.Length > 0)
						GsHost.Stories.SetItemTypeEuropeana(story, e.EuropeanaCollectionName);  // "photographer", .. etc

					// Latitude and longitude strings are paired by index. The block runs only when
					// both arrays have entries and TryGetLocation succeeds.
					if (e.EdmPlaceLatitude != null && e.EdmPlaceLatitude.Length > 0 &&
						e.EdmPlaceLongitude != null && e.EdmPlaceLongitude.Length > 0 && GsHost.Stories.TryGetLocation(out double lat, out double lon))
					{  // collect the coordinates
						GsCoordinates nearest = null;
						// Reset for each item so that one item's nearest distance is not compared
						// with the next item's coordinates.
						nearestDistance = -1;
						for (int i = 0; i < e.EdmPlaceLatitude.Length; i++)
						{
							var coord = new GsCoordinates(e.EdmPlaceLatitude[i].ToDouble(), e.EdmPlaceLongitude[i].ToDouble());
							double distToMyPos = GsGeo.DistanceKm(myPos, coord);
							// Every coordinate is first added as an extra coordinate. The nearest
							// one is then removed from that list and made the main position.
							// Example: distances A 3 km, B 1 km, C 5 km give B as
							// Latitude/Longitude, with A and C left as extra coordinates.
							story.AddMCoordinate(coord.Latitude, coord.Longitude);
							// The comparison is strict, so on equal distances the earlier
							// coordinate stays nearest.
							if (nearestDistance == -1 || nearestDistance > distToMyPos)
							{
								nearest = coord;
								nearestDistance = distToMyPos;
							}
						}
						if (nearest != null)
						{
							story.RemoveMCoordinate(nearest.Latitude, nearest.Longitude);
							story.Latitude = nearest.Latitude;
							story.Longitude = nearest.Longitude;
						}
					}
					// SetTimePeriod runs only on stories that pass verification, after all of
					// their time data has been added.
					if (GsHost.Ksam.VerifyFields(story))
					{
						story.SetTimePeriod();
						stories.Add(story);
					}
					else GsHost.Log.Write("Skipping");
				}
			}
			return stories;
		}
	

		class CCoordinates : System.Collections.Generic.List<GsCoordinates>
		{

		}
	}
	/// <summary>
	/// One search result. Most fields are arrays because the API returns multi-valued fields.
	/// Properties marked NullValueHandling.Ignore keep their default when the JSON value is null.
	/// </summary>
	public class Item
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("ugc")]
		public bool[] Ugc { get; set; }
		/// <summary>
		/// Each entry is a date string passed to AddTimeDataFromDateString.
		/// </summary>
		[JsonProperty("year")]
		public string[] year { get; set; }

		[JsonProperty("completeness", NullValueHandling = NullValueHandling.Ignore)]
		public long? Completeness { get; set; }

		[JsonProperty("country")]
		public string[] Country { get; set; }

		[JsonProperty("europeanaCollectionName")]
		public string[] EuropeanaCollectionName { get; set; }

		[JsonProperty("edmPlaceAltLabelLangAware")]
		public LangAware EdmPlaceAltLabelLangAware { get; set; }

		[JsonProperty("edmDatasetName")]
		public string[] EdmDatasetName { get; set; }

		[JsonProperty("title")]
		public string[] Title { get; set; }

		[JsonProperty("dcDescription")]
		public string[] DcDescription { get; set; }

		[JsonProperty("edmPlaceLatitude")]
		public string[] EdmPlaceLatitude { get; set; }

		[JsonProperty("edmPlaceLongitude")]
		public string[] EdmPlaceLongitude { get; set; }

		/// <summary>
		/// Up to the first four previews fill Image and StoryImage1 to StoryImage3, in that order.
		/// </summary>
		[JsonProperty("edmPreview")]
		public System.Uri[] EdmPreview { get; set; }

		[JsonProperty("edmPlaceLabelLangAware")]
		public System.Collections.Generic.Dictionary<string, string[]> EdmPlaceLabelLangAware { get; set; }

		[JsonProperty("previewNoDistribute")]
		public bool PreviewNoDistribute { get; set; }

		[JsonProperty("europeanaCompleteness", NullValueHandling = NullValueHandling.Ignore)]
		public long? EuropeanaCompleteness { get; set; }

		[JsonProperty("edmPlaceLabel")]
		public EdmLabel[] EdmPlaceLabel { get; set; }

		[JsonProperty("rights")]
		public System.Uri[] Rights { get; set; }

		[JsonProperty("dataProvider")]
		public string[] DataProvider { get; set; }

		[JsonProperty("dcTitleLangAware", NullValueHandling = NullValueHandling.Ignore)]
		public LangAware DcTitleLangAware { get; set; }

		[JsonProperty("provider")]
		public string[] Provider { get; set; }

		[JsonProperty("timestamp")]
		public long Timestamp { get; set; }

		[JsonProperty("language")]
		public string[] Language { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("guid")]
		public System.Uri Guid { get; set; }

		[JsonProperty("link")]
		public System.Uri Link { get; set; }

		[JsonProperty("timestamp_created_epoch")]
		public long TimestampCreatedEpoch { get; set; }

		[JsonProperty("timestamp_update_epoch")]
		public long TimestampUpdateEpoch { get; set; }

		[JsonProperty("timestamp_created")]
		public System.DateTimeOffset TimestampCreated { get; set; }

		[JsonProperty("timestamp_update")]
		public System.DateTimeOffset TimestampUpdate { get; set; }

		[JsonProperty("edmConceptPrefLabelLangAware", NullValueHandling = NullValueHandling.Ignore)]
		public EdmConceptPrefLabelLangAware EdmConceptPrefLabelLangAware { get; set; }

		[JsonProperty("edmConcept", NullValueHandling = NullValueHandling.Ignore)]
		public System.Uri[] EdmConcept { get; set; }

		[JsonProperty("edmConceptLabel", NullValueHandling = NullValueHandling.Ignore)]
		public EdmLabel[] EdmConceptLabel { get; set; }

		[JsonProperty("edmIsShownAt", NullValueHandling = NullValueHandling.Ignore)]
		public System.Uri[] EdmIsShownAt { get; set; }

		[JsonProperty("dcCreator", NullValueHandling = NullValueHandling.Ignore)]
		public string[] DcCreator { get; set; }

		[JsonProperty("dcCreatorLangAware", NullValueHandling = NullValueHandling.Ignore)]
		public LangAware DcCreatorLangAware { get; set; }
	}

	/// <summary>
	/// Maps the JSON language-keyed object, where each key holds an array of strings.
	/// </summary>
	public class LangAware
	{    /// <summary>  language aware: can exist as any or distiected on language, Usually as title for example title = in the specific language if given or eny if not
		///  if language code valid:  returns corrct  https://europeana.github.io/rest/Search-API/search-response/#language_aware_data_and_vernacular_fields
		/// </summary>
		internal bool HasSomething
		{
			get
			{
				// The whole test is negated, so this is true as soon as any one listed array is
				// non-null and non-empty.
				return !((Def == null || Def.Length == 0) && (De == null || De.Length == 0) && (En == null || En.Length == 0) && (Fi == null || Fi.Length == 0)
								&& (Fr == null || Fr.Length == 0) && (Nl == null || Nl.Length == 0) && (No == null || No.Length == 0) && (Pl == null || Pl.Length == 0)
								&& (Sv == null || Sv.Length == 0) && (Zh == null || Zh.Length == 0));
			}
		}

		/// <summary>
		/// Returns the array for lang when it is non-empty. Otherwise, or when lang matches no case
		/// (a null lang also matches none), it tries Def, En, De, Sv, Da, Fi, Fr, Nl, No, Pl, Zh in
		/// order. Example: lang "sv" with Sv null, Def null and En ["Church"] returns En. It
		/// returns null only when every array is empty.
		/// </summary>
		internal string[] MyLang(string lang)
		{
			switch (lang)
			{
				case "da":
					if (Da != null && Da.Length > 0)
						return Da;
					break;
				case "de":
					if (De != null && De.Length > 0)
						return De;
					break;
				case "en":
					if (En != null && En.Length > 0)
						return En;
					break;
				case "fi":
					if (Fi != null && Fi.Length > 0)
						return Fi;
					break;
				case "fr":
					if (Fr != null && Fr.Length > 0)
						return Fr;
					break;
				case "nl":
					if (Nl != null && Nl.Length > 0)
						return Nl;
					break;
				case "no":
					if (No != null && No.Length > 0)
						return No;
					break;
				case "pl":
					if (Pl != null && Pl.Length > 0)
						return Pl;
					break;
				case "sv":
					if (Sv != null && Sv.Length > 0)
						return Sv;
					break;
				case "zh":
					if (Zh != null && Zh.Length > 0)
						return Zh;
					break;
			}
			if (Def != null && Def.Length > 0)
				return Def;
			if (En != null && En.Length > 0)
				return En;
			if (De != null && De.Length > 0)
				return De;
			if (Sv != null && Sv.Length > 0)
				return Sv;
			if (Da != null && Da.Length > 0)
				return Da;
			if (Fi != null && Fi.Length > 0)
				return Fi;
			if (Fr != null && Fr.Length > 0)
				return Fr;
			if (Nl != null && Nl.Length > 0)
				return Nl;
			if (No != null && No.Length > 0)
				return No;
			if (Pl != null && Pl.Length > 0)
				return Pl;
			if (Zh != null && Zh.Length > 0)
				return Zh;

			return null;   // assume to be vernacular
		}

		[JsonProperty("def")]
		public string[] Def { get; set; }

		[JsonProperty("da")]
		public string[] Da { get; set; }

		[JsonProperty("de")]
		public string[] De { get; set; }

		[JsonProperty("en")]
		public string[] En { get; set; }

		[JsonProperty("fi")]
		public string[] Fi { get; set; }

		[JsonProperty("fr")]
		public string[] Fr { get; set; }

		[JsonProperty("nl")]
		public string[] Nl { get; set; }

		[JsonProperty("no")]
		public string[] No { get; set; }

		[JsonProperty("pl")]
		public string[] Pl { get; set; }

		[JsonProperty("sv")]
		public string[] Sv { get; set; }

		[JsonProperty("zh")]
		public string[] Zh { get; set; }
	}

	public class Kvp
	{
		public string Key;

		public string[] Val;
	}

	/// <summary>
	/// Arrays of these labels are passed to SetItemTypeEuropeana.
	/// </summary>
	public class EdmLabel
	{
		[JsonProperty("def")]
		public string Def { get; set; }
	}

	public class EdmConceptPrefLabelLangAware
	{
		[JsonProperty("de")]
		public string[] De { get; set; }

		[JsonProperty("sv")]
		public string[] Sv { get; set; }

		[JsonProperty("pt")]
		public string[] Pt { get; set; }

		[JsonProperty("el")]
		public string[] El { get; set; }

		[JsonProperty("en")]
		public string[] En { get; set; }

		[JsonProperty("it")]
		public string[] It { get; set; }

		[JsonProperty("fr")]
		public string[] Fr { get; set; }

		[JsonProperty("he")]
		public string[] He { get; set; }

		[JsonProperty("nl")]
		public string[] Nl { get; set; }

		[JsonProperty("es")]
		public string[] Es { get; set; }

		[JsonProperty("sr")]
		public string[] Sr { get; set; }
	}
}
