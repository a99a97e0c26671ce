/*
 * Defines Json.NET-mapped classes for place descriptions and for Wikipedia parse responses, and
 * turns parsed Wikipedia pages into story objects. WikipediaElements.ToGsStories walks each
 * element and reads its Parse data: title, page id, wikibase item, coordinates, images, year, and
 * the extract found in Querydata under the page id. It fills a new story from GsHost.Stories with
 * these values. Each element is converted inside its own try block, so a failing element is logged
 * and skipped while the rest continue. Only stories accepted by GsHost.Ksam.VerifyFields are
 * returned.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;

#pragma warning disable 1591
namespace TelroRix
{
	public class PlaceInfo
	{
		[JsonProperty("Tillganglighetsanpassad")]
		public bool Tillganglighetsanpassad { get; set; }

		[JsonProperty("LokalBeskrivning")]
		public string LokalBeskrivning { get; set; }

		[JsonProperty("Teleslinga")]
		public bool Teleslinga { get; set; }

		[JsonProperty("Toalett")]
		public bool Toalett { get; set; }

		[JsonProperty("ImageUrls")]
		public Uri[] ImageUrls { get; set; }

		[JsonProperty("WiFi")]
		public bool WiFi { get; set; }

		[JsonProperty("LaddningsStation")]
		public bool LaddningsStation { get; set; }
	}

	/// <summary>
	/// Only Church carries an explicit JsonProperty; the other properties bind by their own names
	/// under Json.NET's default naming.
	/// </summary>
	public class PlaceTypes
	{
		[JsonProperty("Church")]
		public PlaceType Church { get; set; }
		public PlaceType Cemetery { get; set; }
		public PlaceType MountainChurch { get; set; }
		public PlaceType ParishHome { get; set; }
		public PlaceType Secretariat { get; set; }
		public PlaceType Chapel { get; set; }
		public PlaceType BellTower { get; set; }
		public PlaceType Crematorium { get; set; }
		public PlaceType ChurchOfPilgrimage { get; set; }
		public PlaceType Ruin { get; set; }
		public PlaceType PointOfInterestChurch { get; set; }
		public PlaceType RoadChurch { get; set; }
		public PlaceType SummerChurch { get; set; }
		public PlaceType PollingStation { get; set; }
		public PlaceType MainPollingStation { get; set; }
		public PlaceType NonDomestic { get; set; }
		public PlaceType AmbulatingActivity { get; set; }
	}

	public class PlaceType
	{
		[JsonProperty("Description")]
		public string Description { get; set; }

		[JsonProperty("OpenHours")]
		public string OpenHours { get; set; }

		[JsonProperty("ImageUrls")]
		public Uri[] ImageUrls { get; set; }
	}

	/// <summary>
	/// A list of parsed Wikipedia pages that can be converted as a batch into stories.
	/// </summary>
	public class WikipediaElements : List<WikipediaElement>
	{
		/// <summary>
		/// An image file name is placed between this prefix and the suffix below, so "Tower.jpeg"
		/// becomes the prefix + "Tower.jpg" + "?width=200".
		/// </summary>
		public static string ImgageUrlPre = "https://commons.wikimedia.org/wiki/Special:FilePath/";
		public static string ImgageUrlPost = "?width=200";

		public List<IGsStory> ToGsStories()
		{
			var ret = new List<IGsStory>();

			// This call sits outside the per-item try, so any exception it raises leaves the
			// method before any element is processed.
			var myCurrentLocation = GsGeo.CurrentLocationOrThrow();

			foreach (var item in this)
			{
				try
				{
					var storyItem = GsHost.Stories.NewGsStory();

					storyItem.Provider = (int)TelroRixProvider.WikiPedia;

					// Strips HTML tags from the display title, then decodes entities, so "<i>St
					// &amp; Mary</i>" becomes "St & Mary".
					storyItem.Name = WebUtility.HtmlDecode
					(
						Regex.Replace(item.Parse.Displaytitle ?? "", "<[^>]*>", "")
						).Trim();
						;

					// If the display title is missing or strips down to nothing, the plain page
					// title is used instead.
					if (string.IsNullOrEmpty(storyItem.Name))
						storyItem.Name = item.Parse.Title;

					var wikiDataBase = "https://www.wikidata.org/wiki/";

					var hasWikiBase = item.Parse.Pageid == 0 && !string.IsNullOrEmpty(item.Parse.WikibaseItem);

					// {"wikibase_item":"Q60499111"}


					storyItem.ExternalUrl = hasWikiBase? wikiDataBase + item.Parse.WikibaseItem: "http://" + GsHost.Stories.Lang+ ".wikipedia.org/?curid=" + item.Parse.Pageid;

					// Without geodata, Latitude and Longitude keep whatever values the new story
					// started with.
					if (item.Parse.Geodata != null)
					{
						storyItem.Latitude = item.Parse.Geodata.Lat;
						storyItem.Longitude = item.Parse.Geodata.Lon;
					}

					// At most four images are used: index 0 becomes the main Image and indexes 1
					// to 3 fill StoryImage1 to StoryImage3. Any further images fall through the
					// switch.
					if (item?.Parse.Images != null && item.Parse.Images.Length > 0)
					{
						for (var i = 0; i < item.Parse.Images.Length; i++)
						{
							switch (i)
							{
								case 0:
									// Replace changes every "jpeg" anywhere in the name, not only
									// the extension.
									storyItem.Image = ImgageUrlPre + item.Parse.Images[i].Replace("jpeg", "jpg") + ImgageUrlPost;
									break;

								case 1:
									storyItem.StoryImage1 = ImgageUrlPre + item.Parse.Images[i].Replace("jpeg", "jpg") + ImgageUrlPost;
									break;

								case 2:
									storyItem.StoryImage2 = ImgageUrlPre + item.Parse.Images[i].Replace("jpeg", "jpg") + ImgageUrlPost;
									break;

								case 3:
									storyItem.StoryImage3 = ImgageUrlPre + item.Parse.Images[i].Replace("jpeg", "jpg") + ImgageUrlPost;
									break;
							}
						}
					}

					storyItem.StoryId = "Wiki_" + (hasWikiBase? item.Parse.WikibaseItem: (item.Parse.Pageid).ToString());

					if (!string.IsNullOrEmpty(item.Parse.GsYear))
					{
						storyItem.AddTimeDataFromDateString(true, item.Parse.GsYear, true);
					}

					// The extract is looked up by the page id as a string key, which matches the
					// keys of Query.Pages. A missing key or a null Querydata throws, and the catch
					// below skips the element.
					storyItem.StoryText = item.Parse.Querydata.Query.Pages[(item.Parse.Pageid + "")].Extract;

					// SetTimePeriod runs and the story is kept only after the fields pass
					// verification.
					if (GsHost.Ksam.VerifyFields(storyItem))
					{
						storyItem.SetTimePeriod();
						ret.Add(storyItem);
					}
					else
					{
						GsHost.Log.Write("Skipping");
					}
				}
				catch (Exception e)
				{
					// Logging here rather than rethrowing lets the loop go on to the next element.
					GsHost.Log.Write(e, "WikipediaElements ToStories");
				}
			}

			return ret;
		}
	}

	public class WikipediaElement
	{
		[JsonProperty("parse")]
		public Parse Parse { get; set; }
	}

	public class Parse
	{
		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("pageid")]
		public long Pageid { get; set; }

		[JsonProperty("links")]
		public Link[] Links { get; set; }

		[JsonProperty("images")]
		public string[] Images { get; set; }

		[JsonProperty("externallinks")]
		public string[] Externallinks { get; set; }

		[JsonProperty("displaytitle")]
		public string Displaytitle { get; set; }

		[JsonProperty("wikitext")]
		public Wikitext Wikitext { get; set; }

		[JsonProperty("geodata")]
		public Geodata Geodata { get; set; }

		[JsonProperty("querydata")]
		public Querydata Querydata { get; set; }

		[JsonProperty("wikibase_item")]
		public string WikibaseItem { get; set; }

		[JsonProperty("gs_year")]
		public string GsYear { get; set; }
	}

	/// <summary>
	/// On deserialization, NullValueHandling.Ignore means a JSON null leaves the property at its
	/// default instead of being assigned.
	/// </summary>
	public class WikiPage
	{
		[JsonProperty("pageid")]
		public long Pageid { get; set; }

		[JsonProperty("missing", NullValueHandling = NullValueHandling.Ignore)]
		public string Missing { get; set; }

		[JsonProperty("ns", NullValueHandling = NullValueHandling.Ignore)]
		public long? Ns { get; set; }

		[JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
		public string Title { get; set; }

		[JsonProperty("extract", NullValueHandling = NullValueHandling.Ignore)]
		public string Extract { get; set; }
	}

	/// <summary>
	/// Keys are page ids in string form, which is how ToGsStories looks up an extract.
	/// </summary>
	public class Query
	{
		[JsonProperty("pages")]
		public Dictionary<string, WikiPage> Pages { get; set; }
	}

	public class WikiExtractPage
	{
		[JsonProperty("pageid")]
		public long Pageid { get; set; }

		[JsonProperty("ns")]
		public long Ns { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("extract")]
		public string Extract { get; set; }
	}

	public class Querydata
	{
		[JsonProperty("batchcomplete")]
		public string Batchcomplete { get; set; }

		[JsonProperty("query")]
		public Query Query { get; set; }
	}

	public class Geodata
	{
		[JsonProperty("pageid")]
		public long Pageid { get; set; }

		[JsonProperty("ns")]
		public long Ns { get; set; }

		[JsonProperty("title")]
		public string Title { get; set; }

		[JsonProperty("lat")]
		public double Lat { get; set; }

		[JsonProperty("lon")]
		public double Lon { get; set; }

		[JsonProperty("dist")]
		public double Dist { get; set; }

		[JsonProperty("primary")]
		public string Primary { get; set; }
	}

	public class Link
	{
		[JsonProperty("ns")]
		public long Ns { get; set; }

		[JsonProperty("exists")]
		public string Exists { get; set; }

		/// <summary>
		/// The JSON key "*" holds the link text and is bound to this property.
		/// </summary>
		[JsonProperty("*")]
		public string Empty { get; set; }
	}

	public class Wikitext
	{
		/// <summary>
		/// As in Link, the JSON key "*" holds the page's content.
		/// </summary>
		[JsonProperty("*")]
		public string Empty { get; set; }
	}
}
