/*
 * Holds one player's progress through a guide and merges two copies of it without losing anything
 * either copy has earned. Visit is the one path that adds or upgrades a visited place, and
 * IsVisited, IsPhysical and Merge all go through the private linear Find. Merge replays the other
 * copy's visits through Visit before it takes in skipped ids, so a place visited in either copy
 * never stays skipped. ToStateJson and Parse move the data to and from JSON with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TelroRix.Shared.Game
{
    public class GuideProgress
    {
        public string GuideId { get; set; }

        public int Started { get; set; }

        public int Done { get; set; }

        public string Updated { get; set; }

        /// <summary>
        /// Named "error" in JSON and left out entirely when it is null on serialization.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; set; }

        public class VisitedPlace
        {
            public string StoryId { get; set; }

            public int Physical { get; set; }

            public int TimePeriod { get; set; }
        }

        public List<VisitedPlace> Visited { get; set; } = new List<VisitedPlace>();

        public List<string> Skipped { get; set; } = new List<string>();

        public List<int> PlayedNews { get; set; } = new List<int>();

        public List<string> Solved { get; set; } = new List<string>();

        /// <summary>Has the player seen this place at all (read it, listened to it, been there)?</summary>
        public bool IsVisited(string storyId)
        {
            return Find(storyId) != null;
        }

        /// <summary>Was the player standing right next to it, or did they only tap it?</summary>
        public bool IsPhysical(string storyId)
        {
            // A place that is not found counts as 0, so an unknown or empty id is never physical.
            return (Find(storyId)?.Physical ?? 0) == 1;
        }

        /// <summary>How many places the player has really been to, where they stood.</summary>
        public int PhysicalCount
        {
            get
            {
                int n = 0;
                foreach (VisitedPlace place in Visited)
                {
                    if (place.Physical == 1) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Linear search that returns the first entry with this id. Null or empty ids return null,
        /// so they never count as visited.
        /// </summary>
        private VisitedPlace Find(string storyId)
        {
            if (string.IsNullOrEmpty(storyId)) return null;

            foreach (VisitedPlace place in Visited)
            {
                if (place.StoryId == storyId) return place;
            }

            return null;
        }

        public void Visit(string storyId, bool physical, int timePeriod = 0)
        {
            if (string.IsNullOrEmpty(storyId)) return;

            VisitedPlace place = Find(storyId);
            if (place == null)
            {
                place = new VisitedPlace
                {
                    StoryId = storyId,
                    TimePeriod = timePeriod
                };

                Visited.Add(place);
            }

            // Physical only ever goes from 0 to 1 here, so a later tap after standing there keeps
            // the stronger record.
            if (physical)
            {
                place.Physical = 1;
            }

            // The first non-zero time period sticks: an existing place with 3 keeps 3 when visited
            // again with 5, but one still at 0 takes the new value.
            if (place.TimePeriod == 0) place.TimePeriod = timePeriod;

            // Visiting ends any earlier skip of the same place.
            Skipped.Remove(storyId);
        }

        /// <summary>Take the other copy in; keep everything either one has earned.</summary>
        public void Merge(GuideProgress other)
        {
            if (other == null) return;

            foreach (VisitedPlace place in other.Visited ?? new List<VisitedPlace>())
            {
                Visit(place.StoryId, place.Physical == 1, place.TimePeriod);
            }

            // Runs after the visits above, so an id that this copy has now visited is not added
            // back to Skipped.
            foreach (string storyId in other.Skipped ?? new List<string>())
            {
                if (!IsVisited(storyId) && !Skipped.Contains(storyId))
                {
                    Skipped.Add(storyId);
                }
            }

            foreach (int root in other.PlayedNews ?? new List<int>())
            {
                if (!PlayedNews.Contains(root)) PlayedNews.Add(root);
            }

            foreach (string stepPair in other.Solved ?? new List<string>())
            {
                if (!string.IsNullOrEmpty(stepPair) && !Solved.Contains(stepPair))
                {
                    Solved.Add(stepPair);
                }
            }

            // Counters take the larger of the two values rather than a sum: Done 4 here and 6
            // there gives 6.
            Started = Math.Max(Started, other.Started);
            Done = Math.Max(Done, other.Done);

            // "yyyy-MM-ddTHH:mm:ssZ" sorts the same way as the dates it stands for.
            if (string.CompareOrdinal(other.Updated ?? "", Updated ?? "") > 0)
            {
                Updated = other.Updated;
            }
        }

        /// <summary>The player's own progress, without the guide id, update time or error.</summary>
        public string ToStateJson()
        {
            // An anonymous object keeps only the progress fields, serialized in this order and
            // under these names.
            var pure = new
            {
                Visited,
                Skipped,
                PlayedNews,
                Solved,
                Started,
                Done
            };

            return JsonConvert.SerializeObject(pure);
        }

        public static GuideProgress Parse(string json)
        {
            try
            {
                // Any failure, including null or malformed input, yields null instead of an
                // exception; the JSON text null also gives null.
                return JsonConvert.DeserializeObject<GuideProgress>(json);
            }
            catch
            {
                return null;
            }
        }
    }
}
