using System;
using TelroRix.Shared.Models;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Which wells count as old.
    /// </summary>
    public static class WellRules
    {
        /// <summary>Dated before this year counts as old.</summary>
        public const int OldBefore = 1900;

        /// <summary>
        /// Manholes never count. Springs and finds whose id starts with "raa:" always count.
        /// Anything else counts when it has a year before <see cref="OldBefore"/>.
        /// </summary>
        public static bool IsOld(string kind, string id, int year)
        {
            // Order matters: a manhole is excluded even if its id starts with "raa:".
            if (kind == "manhole") return false;
            if (kind == "spring") return true;
            // Case-sensitive prefix; a null id is treated as empty.
            if ((id ?? "").StartsWith("raa:")) return true;
            // A year of 0 or less means undated and never counts.
            return year > 0 && year < OldBefore;
        }
    }
}
