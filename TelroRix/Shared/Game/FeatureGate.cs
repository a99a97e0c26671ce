namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Feature unlocks by player level: claim at 1, collections at 1,
    /// underworld at 2, co-op at 3. Game_Settings keys override min-level
    /// per feature; test mode opens everything.
    /// </summary>
    public static class FeatureGate
    {
        public enum Feature
        {
            Claim,
            Collections,
            Underworld,
            Coop,
            Hunts,
            Guide,
        }

        /// <summary>
        /// Game_Settings key with a story cid: stories up to and including
        /// it are open to everyone; a greater cid means the normal level
        /// rule applies. Absent key = no bypass.
        /// </summary>
        public const string AllOpenBeforeCidKey = "FeatureAllOpenBeforeCid";

        public static int DefaultMinLevel(Feature f)
        {
            switch (f)
            {
                case Feature.Claim: return 1;
                case Feature.Collections: return 1;
                case Feature.Underworld: return 2;
                case Feature.Coop: return 3;
                default: return 0;
            }
        }

        /// Game_Settings key per feature.
        public static string RuleKey(Feature f) { return "Feature_" + f + "_MinLevel"; }
        /// Intro headline / body translation keys.
        public static string NewTitleKey(Feature f) { return "FeatureNew_" + f; }
        public static string NewDescKey(Feature f) { return "FeatureNewDesc_" + f; }

        /// <param name="minLevel">Game_Settings override, -1 = use default.</param>
        /// <param name="cid">The caller's current story; -1 = unknown.</param>
        /// <param name="allOpenBeforeCid">Game_Settings
        /// AllOpenBeforeCidKey value; 0 = no bypass.</param>
        public static bool IsOpen(Feature f, int level, int minLevel, int cid,
            int allOpenBeforeCid, bool testMode, bool openedBefore)
        {
            // A feature opened once stays open even if the player's level later drops or the
            // min-level rises.
            if (testMode || openedBefore) return true;
            // The bypass applies only when both values are positive. An unknown cid of -1 and a
            // setting of 0 both fall through to the level rule.
            if (cid > 0 && allOpenBeforeCid > 0 && cid <= allOpenBeforeCid) return true;
            // An override of 0 opens the feature to every level; only a negative value falls back
            // to the default.
            int min = minLevel >= 0 ? minLevel : DefaultMinLevel(f);
            return level >= min;
        }
    }
}
