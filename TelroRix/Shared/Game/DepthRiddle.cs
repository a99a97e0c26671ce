using System;
using System.Collections.Generic;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Riddle helpers: the riddle line with the answer name hidden as "…",
    /// and the answer choices drawn with decoys from nearby story places.
    /// Deterministic per answer.
    /// </summary>
    public static class DepthRiddle
    {
        // The answer plus decoys from `pool` (answer excluded), shuffled with
        // a seed keyed on the answer.
        public static List<string> Choices(string answer, IEnumerable<string> pool, int count = 3)
        {
            answer = answer ?? "";
            var decoys = new List<string>();
            // Null pool entries, empty entries, duplicates and the answer itself are dropped. If
            // too few decoys remain, the list comes back shorter than count.
            foreach (var p in pool ?? new string[0])
                if (!string.IsNullOrEmpty(p) && p != answer && !decoys.Contains(p)) decoys.Add(p);
            // Sorting first makes the draw independent of pool order, so the same answer and the
            // same set of places always give the same choices.
            decoys.Sort(string.CompareOrdinal);
            // Both the decoy draw and the final shuffle consume this one generator. Reordering
            // them changes every result.
            var rnd = new Lcg(Fnv(answer));
            var out_ = new List<string> { answer };
            while (out_.Count < count && decoys.Count > 0)
            {
                var i = rnd.Next(decoys.Count);
                out_.Add(decoys[i]);
                decoys.RemoveAt(i);
            }
            // A Fisher-Yates shuffle moves the answer away from index 0.
            for (var i = out_.Count - 1; i > 0; i--)
            {
                var j = rnd.Next(i + 1);
                var tmp = out_[i]; out_[i] = out_[j]; out_[j] = tmp;
            }
            return out_;
        }

        // The riddle line with the name hidden. The line is returned as is
        // when the name or the line is empty.
        public static string Hide(string line, string name)
        {
            return !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(line)
                ? line.Replace(name, "…") : line;
        }

        static uint Fnv(string s)
        {
            uint h = 2166136261;
            foreach (var ch in s) { h ^= ch; h *= 16777619; }
            return h;
        }

        sealed class Lcg
        {
            uint _s;
            /// <summary>
            /// A zero seed is replaced by 1.
            /// </summary>
            public Lcg(uint seed) { _s = seed == 0 ? 1u : seed; }
            public int Next(int max)
            {
                _s = _s * 1664525u + 1013904223u;
                // Dropping the low 8 bits avoids the short cycles of the low bits of this
                // recurrence.
                return max <= 0 ? 0 : (int)((_s >> 8) % (uint)max);
            }
        }
    }
}
