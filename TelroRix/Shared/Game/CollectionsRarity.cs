/*
 * Turns a place type's total count in Sweden into one of four rarity tiers, and each tier into a
 * language key that the caller localises.
 */
namespace TelroRix.Shared.Game
{
    // Collections rarity - pure logic. Localising the labels is the
    // caller's job (keys below).
    public static partial class Collections
    {
        public enum Rarity
        {
            Common = 0,
            Uncommon = 1,
            Rare = 2,
            VeryRare = 3,
        }

        /// <summary>
        /// Bounds are inclusive: 100 is VeryRare, 101 Rare, 2000 Uncommon and 2001 Common. Zero or
        /// negative counts land in VeryRare.
        /// </summary>
        public static Rarity RarityFromCount(int totalInSweden)
        {
            if (totalInSweden <= 100) return Rarity.VeryRare;
            if (totalInSweden <= 500) return Rarity.Rare;
            if (totalInSweden <= 2000) return Rarity.Uncommon;
            return Rarity.Common;
        }

        /// Language key for the label.
        public static string RarityLangKey(Rarity r)
        {
            // Common and any value outside the enum fall to the default key.
            switch (r)
            {
                case Rarity.VeryRare: return "RarityVeryRare";
                case Rarity.Rare: return "RarityRare";
                case Rarity.Uncommon: return "RarityUncommon";
                default: return "RarityCommon";
            }
        }
    }
}
