using System;
using System.Collections.Generic;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Collections - places sharing a heritage type. This file is the
    /// portable data + pure logic (sets, eras and matching).
    /// </summary>
    public static partial class Collections
    {
        public sealed class Set
        {
            public string Id;
            public string KsamLabel; // matched case-insensitively after trim
            public string LangKey { get { return "Coll_" + Id; } }
            public Set(string id, string label) { Id = id; KsamLabel = label; }
        }

        public sealed class Era
        {
            public string Id;
            public string LangKey;
            /// <summary>
            /// Years are whole signed numbers: 500 BC is -500. Adjacent eras share a bound, so each
            /// year falls in exactly one era.
            /// </summary>
            public int From; // BC negative, From inclusive, To exclusive
            public int To;
            public Era(string id, string key, int from, int to)
            { Id = id; LangKey = key; From = from; To = to; }
        }

        public static readonly IReadOnlyList<Set> Sets = new List<Set>
        {
            new Set("runristning", "Runristning"),
            new Set("hallristning", "Hällristning"),
            new Set("fornborg", "Fornborg"),
            new Set("labyrint", "Labyrint"),
            new Set("gravfalt", "Gravfält"),
            new Set("hog", "Hög"),
            new Set("rose", "Röse"),
            new Set("stensattning", "Stensättning"),
            new Set("kalla", "Källa med tradition"),
            new Set("kyrka", "Kyrka"),
            new Set("kvarn", "Kvarn"),
            new Set("fangstgrop", "Fångstgrop"),
            new Set("gransmarke", "Gränsmärke"),
        };

        public static readonly IReadOnlyList<Era> Timeline = new List<Era>
        {
            new Era("stone", "Stenålder", -12000, -1700),
            new Era("bronze", "Bronsålder", -1700, -500),
            new Era("iron", "Järnålder", -500, 800),
            new Era("viking", "Vikingatid", 800, 1050),
            new Era("medieval", "Medeltid", 1050, 1520),
            new Era("c16", "1500-tal", 1520, 1600),
            new Era("c17", "1600-tal", 1600, 1700),
            new Era("c18", "1700-tal", 1700, 1800),
            new Era("c19", "1800-tal", 1800, 1900),
            new Era("c20", "1900-tal", 1900, 2000),
            new Era("c21", "2000-tal", 2000, 2100),
        };

        /// <summary>
        /// Place name match: the name can be "Kvarn (Krogenäshögen, Boken)" -
        /// strip " (...)" then match case-insensitively after trim. Null when
        /// the place fits no collection set.
        /// </summary>
        public static Set Match(string placeName)
        {
            if (string.IsNullOrEmpty(placeName)) return null;
            var lbl = placeName;
            // Only a " (" with a space before it starts the suffix. A leading "(" at index 0
            // leaves the name as it is, because ld must be above 0.
            int ld = lbl.IndexOf(" (", StringComparison.Ordinal);
            if (ld > 0) lbl = lbl.Substring(0, ld);
            lbl = lbl.Trim();
            // The first label that matches wins; labels are unique, so order does not matter.
            foreach (var s in Sets)
                if (string.Equals(lbl, s.KsamLabel, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }
}
