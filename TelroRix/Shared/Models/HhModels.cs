/*
 * Holds a place or story from the stories API, with JSON names mapped by JsonProperty, plus a
 * small item-type class. Coordinates are kept as raw text and parsed on demand with the invariant
 * culture, and HasPosition tells whether both parse. Members marked JsonIgnore are neither read
 * from nor written to JSON. When, Where and GuideStops among them are set by the event and guide
 * parsers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelroRix.Shared.Models
{
    /// <summary>En plats/berättelse med bild- och ljudfält.</summary>
    public class HhPlace
    {
        [JsonProperty("Name")]
        public string Name;

        [JsonProperty("Image")]
        public string Image;

        [JsonProperty("StoryId")]
        public string StoryId;

        [JsonProperty("TelroRixId")]
        public string TelroRixId;

        /// <summary>
        /// Raw coordinate text. Latitude parses it on every read and gives NaN when it is null or
        /// not an invariant-culture number.
        /// </summary>
        [JsonProperty("Latitude")]
        public string LatitudeRaw;

        [JsonProperty("Longitude")]
        public string LongitudeRaw;

        [JsonProperty("ProviderName")]
        public string ProviderName;

        [JsonProperty("ProviderImage")]
        public string ProviderImage;

        [JsonProperty("ProviderUrl")]
        public string ProviderUrl;

        [JsonProperty("Wplink")]
        public string Wplink;

        [JsonProperty("ItemType")]
        public HhItemType ItemType;

        /// <summary>
        /// ClaimUserRaw and DiscovererRaw are typed object, so whatever Json.NET produces for these
        /// fields is kept without conversion to a model type.
        /// </summary>
        [JsonProperty("claimUser")]
        public object ClaimUserRaw;

        [JsonProperty("Discoverer")]
        public object DiscovererRaw;

        [JsonProperty("ClusterStories")]
        public List<HhPlace> ClusterStories;

        [JsonProperty("Description")]
        public string Description;

        [JsonProperty("StoryImage1")]
        public string StoryImage1;

        [JsonProperty("StoryImage2")]
        public string StoryImage2;

        [JsonProperty("StoryImage3")]
        public string StoryImage3;

        /// <summary>Direkt-URL till berättelsens ljud.</summary>
        [JsonProperty("Audio")]
        public string Audio;

        [JsonProperty("Music")]
        public string Music;

        [JsonProperty("TimePeriodId")]
        public string TimePeriodId;
        [JsonProperty("HideBgMusic")]
        public string HideBgMusic;
        [JsonProperty("HasOwnBackroundMusic")]
        public string HasOwnBackroundMusic;

        [JsonProperty("Sound1")]
        public string Sound1;

        [JsonProperty("StoryText")]
        public string StoryText;

        /// <summary>Bilder i visningsordning, utan dubbletter (objektbilden först).</summary>
        [JsonIgnore]
        public List<string> Images
        {
            get
            {
                // The order is Image, StoryImage1, StoryImage2, StoryImage3, and blank entries and
                // exact repeats are skipped. Example: Image "a.jpg", StoryImage1 "a.jpg" and
                // StoryImage2 "b.jpg" give ["a.jpg", "b.jpg"]. A new list is built on every read.
                var r = new List<string>();
                foreach (string s in new[] { Image, StoryImage1, StoryImage2, StoryImage3 })
                    if (!string.IsNullOrWhiteSpace(s) && !r.Contains(s)) r.Add(s);
                return r;
            }
        }

        /// <summary>Evenemangens tid och plats.</summary>
        [JsonIgnore]
        public string When, Where;
        /// <summary>Guidens antal platser/anekdoter.</summary>
        [JsonIgnore]
        public int GuideStops;

        [JsonIgnore]
        public double Latitude => ParseD(LatitudeRaw);

        [JsonIgnore]
        public double Longitude => ParseD(LongitudeRaw);

        /// <summary>
        /// True only when both coordinate strings parse. TelroRixArea.Parse drops stories for which
        /// this is false.
        /// </summary>
        [JsonIgnore]
        public bool HasPosition => !double.IsNaN(Latitude) && !double.IsNaN(Longitude);

        private static double ParseD(string s)
        {
            double d;
            // The Float style with the invariant culture accepts "59.33" and "5.933e1" but not
            // "59,33", which gives NaN.
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }
    }

    public class HhItemType
    {
        /// <summary>
        /// The JSON name is lower-case "id", unlike the other names in these models.
        /// </summary>
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("ItemName")]
        public string ItemName;
    }
}
