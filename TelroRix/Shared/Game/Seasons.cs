using System;
using System.Collections.Generic;
using TelroRix.Shared.Models;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// The current season, one per calendar quarter, read off the UTC clock alone so that
    /// every caller gets the same answer.
    /// </summary>
    public static class Seasons
    {
        /// <summary>
        /// Key under which a goal for the season may be stored; DefaultGoal applies without it.
        /// </summary>
        public const string GoalRuleKey = "SeasonGoal";

        public const int DefaultGoal = 5;

        /// <summary>Seasons before this year and quarter do not count.</summary>
        public const int FirstYear = 2026;

        /// <summary>
        /// Quarters are 1 to 4, so this is the last quarter of FirstYear.
        /// </summary>
        public const int FirstQuarter = 4;

        /// <summary>
        /// Four fixed themes, one per quarter, in calendar order, each with the sets that
        /// belong to it.
        /// </summary>
        public static readonly IReadOnlyList<Theme> Themes = new List<Theme>
        {
            new Theme("winter", "runristning", "kyrka", "gransmarke", "labyrint"),
            new Theme("spring", "kalla", "kvarn", "fangstgrop"),
            new Theme("summer", "fornborg", "hallristning", "rose"),
            new Theme("autumn", "gravfalt", "hog", "stensattning"),
        };

        public static Season For(DateTime when)
        {
            // Months 1-3 give 1, 4-6 give 2, 7-9 give 3, 10-12 give 4; November gives (11-1)/3+1 =
            // 4.
            int quarter = (when.Month - 1) / 3 + 1;
            // Themes must keep exactly four entries in quarter order, since the quarter indexes
            // them.
            return new Season { Year = when.Year, Quarter = quarter, Theme = Themes[quarter - 1] };
        }

        public static Season Current()
        {
            // Using UTC keeps the quarter change at the same instant for every caller, whatever
            // the local zone.
            return For(DateTime.UtcNow);
        }

        /// <summary>Whether the season is the first one or later.</summary>
        public static bool Counts(Season s)
        {
            return s.Year > FirstYear || (s.Year == FirstYear && s.Quarter >= FirstQuarter);
        }

        public sealed class Theme
        {
            public string Id;
            public string[] SetIds;

            public Theme(string id, params string[] sets)
            {
                Id = id;
                SetIds = sets;
            }

            public string LangKey
            {
                get { return "Season_" + Id; }
            }
        }

        public sealed class Season
        {
            public int Year;
            public int Quarter;
            public Theme Theme;

            /// <summary>Year and quarter, as in "2026Q4".</summary>
            public string Id
            {
                get { return Year.ToString() + "Q" + Quarter.ToString(); }
            }

            public DateTime FromUtc
            {
                // Quarter 4 of 2026 starts at 1 October 2026 00:00 UTC.
                get { return new DateTime(Year, (Quarter - 1) * 3 + 1, 1, 0, 0, 0, DateTimeKind.Utc); }
            }

            public DateTime ToUtc
            {
                // End is exclusive: the next quarter's start.
                get { return FromUtc.AddMonths(3); }
            }

            public bool Contains(string setId)
            {
                // Exact, case-sensitive match on the set id.
                foreach (string id in Theme.SetIds)
                {
                    if (id == setId) return true;
                }

                return false;
            }
        }
    }
}
