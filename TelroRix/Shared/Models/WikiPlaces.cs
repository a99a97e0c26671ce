/*
 * Builds a Wikipedia geosearch request and turns the returned pages into HhPlace entries, with an
 * item type guessed from words in the title and description. Url asks in one call for coordinates,
 * a thumbnail and a short description per page. Parse reads the formatversion=2 reply, where pages
 * is an array, and skips pages without coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.Models
{
    /// <summary>
    /// Wikipedia geosearch som platskälla.
    /// </summary>
    public static class WikiPlaces
    {
        /// <summary>origin=* = anonym CORS-begäran.</summary>
        public static string Url(string lang, double lat, double lon, int radius = 3000, int limit = 50)
        {
            // Bifogar pageimages och beskrivning i samma svar — en bild per plats, inte bara rubrik/koordinat.
            return "https://" + lang + ".wikipedia.org/w/api.php?action=query&format=json&formatversion=2&origin=*"
                 + "&generator=geosearch&ggscoord=" + lat.ToString(CultureInfo.InvariantCulture) + "%7C" + lon.ToString(CultureInfo.InvariantCulture)
                 + string.Format("&ggsradius={0}&ggslimit={1}&prop=coordinates%7Cpageimages%7Cdescription&piprop=thumbnail&pithumbsize=640&pilimit={2}&colimit={3}", radius, limit, limit, limit);
        }

        public static List<HhPlace> Parse(string json, string lang)
        {
            var list = new List<HhPlace>();
            // A missing query or pages node, or a pages node that is not an array, gives an empty
            // list.
            var pages = JObject.Parse(json)["query"]?["pages"] as JArray;
            if (pages == null) return list;
            foreach (JToken p in pages)
            {
                // Only the first coordinate entry of a page is used, and pages without one are
                // skipped.
                JToken coord = p["coordinates"]?[0];
                if (coord == null) continue;
                string title = (string)p["title"];
                string desc = (string)p["description"] ?? "";
                // Title and description are joined with a space before matching, so a title ending
                // in "bro" still matches the word "bro " through that space.
                string name = GuessItemName(title + " " + desc);
                // StoryId "wiki:<lang>:<pageid>" keeps ids from different languages apart. The
                // link replaces spaces with underscores before escaping, so "Stora torget" ends in
                // "/wiki/Stora_torget".
                list.Add(new HhPlace
                {
                    Name = title,
                    StoryId = "wiki:" + lang + ":" + (string)p["pageid"],
                    LatitudeRaw = ((double)coord["lat"]).ToString(CultureInfo.InvariantCulture),
                    LongitudeRaw = ((double)coord["lon"]).ToString(CultureInfo.InvariantCulture),
                    Image = (string)p["thumbnail"]?["source"],
                    ProviderName = "Wikipedia",
                    Wplink = "https://" + lang + ".wikipedia.org/wiki/" + Uri.EscapeDataString(title.Replace(' ', '_')),
                    ItemType = new HhItemType { Id = "wiki", ItemName = name },
                    Description = desc,
                });
            }
            return list;
        }

        /// <summary>
        /// Wikipedia har ingen objekttyp — valda ord i rubrik och beskrivning avgör vilken typ som passar.
        /// </summary>
        public static string GuessItemName(string text)
        {
            // Matching is by lower-cased substring, and the categories are tested in the order
            // below, so the first one that hits wins. Example: "Runsten vid kyrkan" returns
            // "Kulturlämning" even though it contains "kyrka". "Church museum" returns
            // "Objekt/föremål" because museum is tested before buildings.
            string t = text.ToLowerInvariant();
            bool Has(params string[] words) { foreach (string w in words) if (t.Contains(w)) return true; return false; }
            if (Has("runestone", "runsten", "ruin", "archaeolog", "fornlämning", "burial", "grave", "megalith", "grav", "hillfort", "fornborg"))
                return "Kulturlämning";
            if (Has("statue", "sculpture", "staty", "skulptur", "monument", "memorial", "minnesmärke", "fountain", "fontän", "painting", "målning", "gallery", "galleri"))
                return "Konstverk";
            if (Has("museum", "museet")) return "Objekt/föremål";
            // Short words also match inside longer ones; "hus" hits any text containing those
            // letters. "bro " carries a trailing space, so only "bro" followed by a space counts.
            if (Has("church", "cathedral", "chapel", "basilica", "kyrka", "kapell", "monastery", "kloster", "castle", "palace", "slott", "fortress", "fästning", "tower", "torn", "bridge", "bro ", "building", "byggnad", "house", "hus", "hall", "town hall", "rådhus", "theatre", "teater", "opera", "gate", "station"))
                return "Byggnad";
            if (Has("composer", "musician", "concert", "konsert", "music")) return "Musik";
            // Text without any of the words, including empty text, falls back to "Berättelse".
            // Music words are tested after buildings, so "Concert hall" returns "Byggnad".
            return "Berättelse";
        }
    }
}
