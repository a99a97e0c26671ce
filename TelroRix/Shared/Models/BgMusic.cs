using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelroRix.Shared.Models
{
    /// <summary>One background track (an entry of BackgroundMusic in
    /// storiesFromLocation). Property names match the JSON exactly so the
    /// array survives a round-trip.</summary>
    public sealed class BgTrack
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("TimePeriodId")] public string TimePeriodId;   // "-1" story, "0" generic
        [JsonProperty("Url")] public string Url;
        [JsonProperty("Title")] public string Title;
        [JsonProperty("Artist")] public string Artist;
        [JsonProperty("Album")] public string Album;
        [JsonProperty("Musicians")] public string Musicians;
        [JsonProperty("InfoUrl")] public string InfoUrl;
        [JsonProperty("StoryBgMusicId")] public string StoryBgMusicId;  // "0" generic, else story audio id
        [JsonProperty("GenericId")] public string GenericId;            // BgMusicId value "1".."16"
        [JsonProperty("VF")] public string VolumeFactorRaw;
        [JsonProperty("Type")] public string Type;                      // "Story" | "Generic" | "Quiz"

        /// <summary>
        /// A missing, unparsable, zero or negative value reads as full volume 1.
        /// </summary>
        [JsonIgnore]
        public float VolumeFactor =>
            float.TryParse(VolumeFactorRaw, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) && v > 0
                ? v : 1f;

        [JsonIgnore]
        public string Credit =>
            (Title ?? "").Trim() +
            (string.IsNullOrWhiteSpace(Artist) ? "" : " – " + Artist.Trim());
    }

    /// <summary>Background music selection for stories, guides and quizzes.</summary>
    public static class BgMusic
    {
        /// <summary>Full stories-from-location endpoint → tracks.</summary>
        public static List<BgTrack> Parse(string storiesFromLocationJson)
        {
            var list = new List<BgTrack>();
            if (string.IsNullOrEmpty(storiesFromLocationJson)) return list;
            // A missing or non-array BackgroundMusic gives an empty list; malformed JSON at the
            // top level still throws.
            JToken bg = JObject.Parse(storiesFromLocationJson)["BackgroundMusic"];
            if (bg is JArray arr)
                foreach (var t in arr)
                {
                    BgTrack b = null;
                    // One bad entry is skipped without losing the rest.
                    try { b = t.ToObject<BgTrack>(); } catch { }
                    // Tracks without a Url can't be played, so they never enter the list.
                    if (b != null && !string.IsNullOrWhiteSpace(b.Url)) list.Add(b);
                }
            return list;
        }

        public static string Serialize(List<BgTrack> tracks)
            => JsonConvert.SerializeObject(tracks);

        public static List<BgTrack> Deserialize(string json)
        {
            // Null or invalid JSON gives an empty list, so callers never see null.
            try { return JsonConvert.DeserializeObject<List<BgTrack>>(json) ?? new List<BgTrack>(); }
            catch { return new List<BgTrack>(); }
        }

        /// <summary>
        /// Accepts "1" or "true" in any case; everything else, null included, counts as false.
        /// </summary>
        static bool Flag(string v) => v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Track for a HISTORY story. Own story music always wins; otherwise a
        /// track tagged with this story's id, else a generic one for its era
        /// no story claims. Returns null = use the story's own music unchanged.
        /// </summary>
        public static BgTrack ForStory(IList<BgTrack> tracks, string storyId,
            string timePeriodId, string hideBgMusic,
            string hasOwnMusic, IList<string> recent, Random rnd)
        {
            if (tracks == null || tracks.Count == 0) return null;
            // A hidden-music or own-music flag always yields null, so the story keeps its own
            // audio.
            if (Flag(hideBgMusic) || Flag(hasOwnMusic)) return null;
            if (!string.IsNullOrEmpty(storyId) && storyId != "0")
            {
                // A track tagged with this exact story id wins over any era pick.
                var direct = tracks.FirstOrDefault(t => t.StoryBgMusicId == storyId);
                if (direct != null) return direct;
            }
            // Era "0" and "-1" aren't real eras, so they fall through to null.
            if (!string.IsNullOrEmpty(timePeriodId) && timePeriodId != "0" && timePeriodId != "-1")
                return PickFrom(tracks.Where(t => t.TimePeriodId == timePeriodId
                        && (t.StoryBgMusicId == "0" || string.IsNullOrEmpty(t.StoryBgMusicId))).ToList(),
                    recent, rnd);
            return null; // era 0 and nothing tagged → keep the story's own music
        }

        /// <summary>Track for a GUIDE story (BgMusicId = 1..16): one of the
        /// tracks with that generic id. null → no music at all.</summary>
        public static BgTrack ForGuide(IList<BgTrack> tracks, string bgMusicId,
            IList<string> recent, Random rnd)
        {
            // No null or empty check on tracks here, unlike the other pickers; a null list throws.
            if (!string.IsNullOrEmpty(bgMusicId) && bgMusicId != "0")
                return PickFrom(tracks.Where(t => t.GenericId == bgMusicId).ToList(), recent, rnd);
            return null;
        }

        /// <summary>
        /// Track for a quiz: its era's music when the quiz is tagged with one,
        /// else the cross-era generic pool. Returns null if there are no tracks
        /// or neither pool has any.
        /// </summary>
        public static BgTrack ForQuiz(IList<BgTrack> tracks, int quizTimePeriodId,
            IList<string> recent, Random rnd)
        {
            if (tracks == null || tracks.Count == 0) return null;

            BgTrack pick = null;
            // Eras of 0 or below skip straight to the generic pool.
            if (quizTimePeriodId > 0)
            {
                var tp = quizTimePeriodId.ToString(CultureInfo.InvariantCulture);
                pick = PickFrom(tracks.Where(x => x.TimePeriodId == tp
                            && (x.StoryBgMusicId == "0" || string.IsNullOrEmpty(x.StoryBgMusicId))).ToList(),
                        recent, rnd);
            }

            // No era music for this era (or no era at all) → generic pool.
            return pick ?? Generic(tracks, recent, rnd);
        }

        /// <summary>Any generic (era-agnostic) track, avoiding the recent list.</summary>
        public static BgTrack Generic(IList<BgTrack> tracks, IList<string> recent, Random rnd)
            => PickFrom(tracks.Where(t => t.TimePeriodId == "0").ToList(), recent, rnd);

        static BgTrack PickFrom(List<BgTrack> pool, IList<string> recent, Random rnd)
        {
            if (pool.Count == 0) return null;
            // Avoids recent ids where it can; if every track was recent, the whole pool is used so
            // something still plays. A null recent list means no exclusions.
            var fresh = pool.Where(t => recent == null || !recent.Contains(t.Id)).ToList();
            var use = fresh.Count > 0 ? fresh : pool;
            return use[rnd.Next(use.Count)];
        }
    }
}
