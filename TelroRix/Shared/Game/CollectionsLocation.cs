using System;

namespace TelroRix.Shared.Game
{
    public static partial class Collections
    {

        /// Normalises a county name: strips a trailing " län" and a
        /// trailing genitive "s" ("Blekinges" -> "Blekinge").
        public static string KsamCounty(string county)
        {
            if (string.IsNullOrWhiteSpace(county)) return "";
            var c = county.Trim();
            // The " län" suffix is removed before the "s", so "Blekinges län" becomes "Blekinge".
            if (c.EndsWith(" län", StringComparison.OrdinalIgnoreCase)) c = c.Substring(0, c.Length - 4).TrimEnd();
            // The length guard keeps names of three letters or fewer intact. Any other name ending
            // in a lowercase "s" loses it.
            if (c.EndsWith("s", StringComparison.Ordinal) && c.Length > 3) c = c.Substring(0, c.Length - 1);
            return c;
        }
        /// Time period for a year; null when the year fits no era.
        public static Era EraForYear(int year)
        {
            foreach (var e in Timeline)
                if (year >= e.From && year < e.To) return e;
            return null;
        }
    }
}
