/*
 * Parses a JSON church and place directory response and turns each result into a story.
 * ParseResponse first rewrites empty arrays under listed property names to null, then deserializes
 * through a wrapper whose root key is "Kyrkodata". It returns null on failure. ToGsStories, called
 * on the parsed object, maps contact details, coordinates, images, audio and name into new
 * stories, gives each a building item type, and keeps those that pass verification.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TelroRix
{
	public class Kyrkodata
	{
		[JsonProperty("TotalHits")]
		public long TotalHits { get; set; }

		[JsonProperty("Results")]
		public KResult[] Results { get; set; }

		/// <summary>
		/// Needed because the response nests the payload under a "Kyrkodata" root key.
		/// </summary>
		private class KyrkodataHolder
		{
			[JsonProperty("Kyrkodata")]
			public Kyrkodata Kyrkodata { get; set; }
		}

		public static Kyrkodata ParseResponse(string responseString)
		{
			StringBuilder builder = new StringBuilder(responseString);

			foreach (string prop in new string[] { "ContactInfo", "Church", "Cemetery", "MountainChurch", "ParishHome", "Secretariat", "Chapel", "BellTower", "Crematorium",
			"ChurchOfPilgrimage", "Ruin", "PointOfInterestChurch", "RoadChurch", "SummerChurch", "PollingStation", "MainPollingStation", "NonDomestic", "AmbulatingActivity" })
			{
				// These properties map to single objects, and a JSON [] would not fit them, so
				// they become null instead. The match is literal: only the exact text name, colon,
				// one space and [] is rewritten, and other spacing is left as it is.
				builder.Replace("\"" + prop + "\": []", "\"" + prop + "\": null");
			}
			try
			{
				string s = builder.ToString();
				// The ?. yields null when the input deserializes to no object, for example the
				// literal text null.
				return JsonConvert.DeserializeObject<KyrkodataHolder>(s, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })?.Kyrkodata;
			}
			catch (Exception ex)
			{
				// Any parse failure is logged and turned into a null return, so callers must check
				// for null.
				GsHost.Log.DeserializeError(ex, "ParseKyrkoData");
			}
			return null;
		}

		public List<IGsStory> ToGsStories()
		{
			// Returns null, not an empty list, when there are no results. Otherwise the list may
			// still be empty if nothing passes verification.
			if (Results == null || Results.Count() < 1)
				return null;

			string urlPref = "https://svenskakyrkan.se/";
			var list = new List<IGsStory>();
			foreach (var res in Results)
			{
				var story = GsHost.Stories.NewGsStory();
				story.EmbryoLevel = 5;     // spec: GsStory Builder will replace 5-stars
				// Cleared here because SetItemTypeById assigns the type near the end.
				story.ItemTypeSet = false;
				story.GeoMediaType = 1;  // image
				story.Provider = (int)TelroRixProvider.SvenskaKyrkan;
				// grund information
				if (res.ContactInfo != null)
				{
					story.Adress = res.ContactInfo.Address;
					// Parts are joined with spaces, and a null part adds nothing but its space.
					// Address "A", PostalCode "P", City "C" and VisitingAddress null give "A P C "
					// with a trailing space.
					story.Adress = story.Adress + " " + res.ContactInfo.PostalCode;
					story.Adress = story.Adress + " " + res.ContactInfo.City;
					story.Adress = story.Adress + " " + res.ContactInfo.VisitingAddress;
					story.Email = res.ContactInfo.Email;
					story.ExternalUrl = res.ContactInfo.Url?.OriginalString;
				}
				if (res.Geolocation != null && res.Geolocation.Coordinates != null)
				{
					// Coordinates come in longitude, latitude order, so index 0 goes to Longitude.
					// At least two entries are expected.
					story.Longitude = res.Geolocation.Coordinates[0];
					story.Latitude = res.Geolocation.Coordinates[1];
				}
				story.StoryId = "svk_" + res.Id;                      //  Id
				if (res.PlaceInfo != null)
				{
					if (res.PlaceInfo.ImageUrls != null && res.PlaceInfo.ImageUrls.Count() > 0)
					{
						// Each URL fills the first empty slot among Image and StoryImage1 to
						// StoryImage3, and the loop stops once all four are set. The relative
						// paths are prefixed with the site root.
						foreach (var uri in res.PlaceInfo.ImageUrls)
						{
							if (story.Image == null)
								story.Image = urlPref + uri.OriginalString;
							else if (story.StoryImage1 == null)
								story.StoryImage1 = urlPref + uri.OriginalString;
							else if (story.StoryImage2 == null)
								story.StoryImage2 = urlPref + uri.OriginalString;
							else if (story.StoryImage3 == null)
								story.StoryImage3 = urlPref + uri.OriginalString;
							else break;
						}
					}
					// StoryText is set only when PlaceInfo exists, from its local description.
					story.StoryText = res.PlaceInfo.LokalBeskrivning;
				}

				// Every result gets the same fixed provider user.
				GsHost.Ksam.SetProviderUser(story, "svenskakyrkan");
				// media
				if (res.Media != null)
				{
					if (res.Media.Audio != null)          // Sound 
					{
						// The audio URL is relative too and gets the same prefix.
						story.Sound1 = urlPref + res.Media.Audio.Url;
						story.Sound1Desc = res.Media.Audio.Description;
						story.Sound1Name = res.Media.Audio.Title;
						story.Sound1Link = res.Media.Audio.ProviderRef;
					}

					if (res.Media.Images != null && res.Media.Images.Count() > 0)
					{
						foreach (var im in res.Media.Images)
						{
							if (story.Image == null)
							{
								story.Image = urlPref + im.Url;
								if (!string.IsNullOrWhiteSpace(im.Title))
									story.ImageCopyRight = im.Title;
								if (!string.IsNullOrWhiteSpace(im.ProviderRef))
									story.ImageCopyRight = story.ImageCopyRight + im.ProviderRef;
							}
							else if (story.StoryImage1 == null)
							{
								story.StoryImage1 = urlPref + im.Url;
							}
							else if (story.StoryImage2 == null)
							{
								story.StoryImage2 = urlPref + im.Url;
							}
							else if (story.StoryImage3 == null)
							{
								story.StoryImage3 = urlPref + im.Url;
							}
							else break;
						}
					}
				}

				story.Name = res.Name;
				// Every result gets the building type, whatever its PlaceTypes say.
				GsHost.Stories.SetItemTypeById(story, (int)ItemTypeEnum.Byggnad);
				// Results that fail verification are dropped without a log entry.
				if (GsHost.Ksam.VerifyFields(story))
				{
					list.Add(story);
				}
			}
			return list;
		}
	}

	/// <summary>
	/// One directory entry. Its Guid Id becomes the story id after the "svk_" prefix.
	/// </summary>
	public class KResult
	{
		[JsonProperty("Id")]
		public Guid Id { get; set; }

		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("Slug")]
		public string Slug { get; set; }

		[JsonProperty("Published")]
		public string Published { get; set; }

		[JsonProperty("Created")]
		public string Created { get; set; }

		[JsonProperty("Changed")]
		public string Changed { get; set; }

		[JsonProperty("ContactInfo")]
		public ContactInfo ContactInfo { get; set; }

		[JsonProperty("OrganizationalInfo")]
		public OrganizationalInfo OrganizationalInfo { get; set; }

		[JsonProperty("Geolocation")]
		public Geolocation Geolocation { get; set; }

		[JsonProperty("AdmInfoSe")]
		public AdmInfoSe AdmInfoSe { get; set; }

		[JsonProperty("PlaceInfo")]
		public PlaceInfo PlaceInfo { get; set; }

		[JsonProperty("Media")]
		public KMedia Media { get; set; }

		[JsonProperty("PlaceTypes")]
		public PlaceTypes PlaceTypes { get; set; }
	}

	public class AdmInfoSe
	{
		[JsonProperty("LkfInfo")]
		public LkfInfo[] LkfInfo { get; set; }
	}
	public class LkfInfo
	{
		[JsonProperty("Lkf")]
		public string Lkf { get; set; }

		[JsonProperty("LansNamn")]
		public string LansNamn { get; set; }

		[JsonProperty("KommunNamn")]
		public string KommunNamn { get; set; }

		[JsonProperty("Land")]
		public string Land { get; set; }
	}

	public class ContactInfo
	{
		[JsonProperty("Address")]
		public string Address { get; set; }

		[JsonProperty("PostalCode")]
		public string PostalCode { get; set; }

		[JsonProperty("City")]
		public string City { get; set; }

		[JsonProperty("VisitingAddress")]
		public string VisitingAddress { get; set; }

		[JsonProperty("Phone")]
		public Phone Phone { get; set; }

		[JsonProperty("Email")]
		public string Email { get; set; }

		[JsonProperty("Url")]
		public Uri Url { get; set; }
	}
	public class Phone
	{
		[JsonProperty("CountryCode")]
		public long CountryCode { get; set; }

		[JsonProperty("AreaCode")]
		public long AreaCode { get; set; }

		[JsonProperty("Number")]
		public long Number { get; set; }
	}
	public class Geolocation
	{
		[JsonProperty("Type")]
		public string Type { get; set; }

		[JsonProperty("Coordinates")]
		public double[] Coordinates { get; set; }

		[JsonProperty("Crs")]
		public Crs Crs { get; set; }
	}

	public class Crs
	{
		[JsonProperty("Type")]
		public string Type { get; set; }

		[JsonProperty("Properties")]
		public KyrkoCrsProperties Properties { get; set; }
	}

	public class KyrkoCrsProperties
	{
		[JsonProperty("Urn")]
		public string Urn { get; set; }
	}
	public class OrganizationalInfo
	{
		[JsonProperty("EnhetsId")]
		public long EnhetsId { get; set; }

		[JsonProperty("Enhetsnamn")]
		public string Enhetsnamn { get; set; }

		[JsonProperty("Enhetstyp")]
		public string Enhetstyp { get; set; }

		[JsonProperty("Lkf")]
		public string[] Lkf { get; set; }

		[JsonProperty("Skp")]
		public string Skp { get; set; }
	}

	public class KAudio
	{
		[JsonProperty("Tags")]
		public string[] Tags { get; set; }

		[JsonProperty("Url")]
		public string Url { get; set; }

		[JsonProperty("ProviderRef")]
		public string ProviderRef { get; set; }

		[JsonProperty("Provider")]
		public string Provider { get; set; }

		[JsonProperty("Title")]
		public string Title { get; set; }

		[JsonProperty("Description")]
		public string Description { get; set; }
	}

	public class KImage
	{
		[JsonProperty("Tags")]
		public string[] Tags { get; set; }

		[JsonProperty("Url")]
		public string Url { get; set; }

		[JsonProperty("ProviderRef")]
		public string ProviderRef { get; set; }

		[JsonProperty("Provider")]
		public string Provider { get; set; }

		[JsonProperty("Title")]
		public string Title { get; set; }

		[JsonProperty("Description")]
		public string Description { get; set; }
	}

	public class KMedia
	{
		[JsonProperty("Audio")]
		public KAudio Audio { get; set; }

		[JsonProperty("Images")]
		public KImage[] Images { get; set; }
	}
}
