namespace TelroRix.Shared.Game
{
    /// <summary>
    /// The content-label axis. Every media payload carries provider + item
    /// type; the UI derives a factual label from them.
    /// </summary>
    public static class ContentLabel
    {
        public enum Kind
        {
            Fact = 0,
            Legend = 1,
            Game = 2,
            Spel = Game,
            Close = Game,
        }

        public const int ProviderIsof = 11;
        public const int TimePeriodFantasy = 60;

        /// Language key for the "approximate place" label.
        public const string ApproxPlaceKey = "ContentApproxPlace";

        /// Classifies a media item from its provider, item type and time period.
        public static Kind Classify(int provider, int itemTypeId, int timePeriodId,
            bool gameFigure = false)
        {
            // The game rule is checked first, so a game figure from the ISOF provider is still
            // labelled Game.
            if (gameFigure || timePeriodId == TimePeriodFantasy) return Kind.Game;
            // Item types 29 to 45 inclusive count as legend for every provider.
            if (provider == ProviderIsof || (itemTypeId >= 29 && itemTypeId <= 45))
                return Kind.Legend;
            return Kind.Fact;
        }

        public static string LangKey(Kind k)
        {
            switch (k)
            {
                case Kind.Game: return "ContentGame";
                case Kind.Legend: return "ContentLegend";
                default: return "ContentFact";
            }
        }

        /// <summary>
        /// The place-level rule: ISOF positions are approximate, and
        /// invisible item types are kind-icon-only points - either way the
        /// media is placed approximately.
        /// </summary>
        public static bool ApproximatePlace(int provider, bool invisibleItemType)
        {
            return provider == ProviderIsof || invisibleItemType;
        }

        /// Licence short form per source provider.
        public static string SourceLicense(int provider)
        {
            switch (provider)
            {
                case 9: return "CC BY-SA";
                case 11: return "CC BY 4.0";
                case 17: return "PDM";
                // Unknown providers return null, not an empty string, so callers must handle null.
                default: return null;
            }
        }
    }
}
