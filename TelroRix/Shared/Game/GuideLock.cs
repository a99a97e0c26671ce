using System;
using System.Globalization;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Figure-guide access lock. Pure logic: access is granted for a
    /// duration, it runs out, and re-entering asks for the code again.
    /// </summary>
    public static class GuideLock
    {
        /// <summary>
        /// True when the lock must be opened: the figure demands it, the
        /// caller is not admin, and the caller either has no access or its
        /// access time has passed. Admins always pass.
        /// </summary>
        public static bool NeedsUnlock(int requireAccess, int hasAccess,
            string accessUntil, bool isAdmin, DateTimeOffset now)
        {
            if (requireAccess != 1 || isAdmin) return false;
            // Access granted with no end time, or with an end time that will not parse, never runs
            // out.
            if (hasAccess != 1) return true;
            DateTimeOffset until;
            return !string.IsNullOrWhiteSpace(accessUntil)
                && DateTimeOffset.TryParse(accessUntil, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out until)
                && until <= now;
        }

        /// <summary>
        /// Time left on the granted access, or null when there is none.
        /// </summary>
        public static TimeSpan? TimeLeft(string accessUntil, DateTimeOffset now)
        {
            DateTimeOffset until;
            if (string.IsNullOrWhiteSpace(accessUntil)
                || !DateTimeOffset.TryParse(accessUntil, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out until)) return null;
            // The result turns negative once the time has passed; callers must treat that as
            // expired.
            return until - now;
        }
    }
}
