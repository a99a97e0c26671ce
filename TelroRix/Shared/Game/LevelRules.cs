using System;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// How points turn into levels: a level is read off the player's score. A level is an
    /// index from 0 up to 4; the defaults below are used when no limits are given.
    /// </summary>
    public static class LevelRules
    {
        /// <summary>
        /// Must rise in order; FromScore stops at the first limit above the score. With these, 1599
        /// is level 1 and 1600 is level 2.
        /// </summary>
        public static readonly int[] DefaultLimits = { 100, 1600, 4800, 12600, 28000 };

        /// <summary>
        /// Matches the five NameKeys and the levels 0 to 4.
        /// </summary>
        public const int Count = 5;

        /// <summary>Translation keys for the level titles, one per level.</summary>
        public static readonly string[] NameKeys =
        {
            "Scout",
            "Vandrare",
            "Upptäckare",
            "Expeditionsledare",
            "Expeditions professor"
        };

        /// <summary>
        /// The level a score reaches, 0 to 4. Only the first four limits are compared; a score
        /// of the fourth limit or more is level 4.
        /// </summary>
        public static int FromScore(int score, int[] limits)
        {
            // Fewer than four limits, or null, falls back to the defaults and does not throw.
            int[] l = (limits != null && limits.Length >= 4) ? limits : DefaultLimits;
            for (int i = 0; i < 4; i++)
            {
                if (score < l[i]) return i;
            }

            return 4;
        }

        /// <summary>
        /// The band a level spans: from the score where it starts to the score where the next
        /// one starts. For the last level <c>ToPoints</c> is the fifth limit when one above the
        /// fourth is given, and -1 otherwise.
        /// </summary>
        public static (int FromPoints, int ToPoints) Range(int level, int[] limits)
        {
            // Out-of-range levels are clamped to 0..4 and never index past the array.
            int[] l = (limits != null && limits.Length >= 4) ? limits : DefaultLimits;
            if (level < 0) level = 0;
            if (level > 4) level = 4;

            int from = level == 0 ? 0 : l[level - 1];
            // With the defaults, level 4 spans 12600 to 28000; with exactly four limits, ToPoints
            // is -1 for that level.
            int to = level < 4 ? l[level] : (l.Length > 4 && l[4] > l[3] ? l[4] : -1);
            return (from, to);
        }
    }
}
