/*
 * Maps a story item to a PlaceKind, first by its numeric type id and then by its name. A
 * recognised id decides the kind outright, whatever the name says. An id that is null, not a
 * number or not listed passes the name to FromItemName. That method tries an exact match, then a
 * search for creature word parts, and ends in Other.
 */
using System;
using TelroRix.Shared.Models;

namespace TelroRix.Shared.Game
{
    /// <summary>
    /// Which kind of place a story item is, from its item type id or its name.
    /// </summary>
    public static class PlaceKinds
    {
        /// <summary>The kind of the thing, going on itemTypeId then its name.</summary>
        public static PlaceKind FromItemType(string itemTypeId, string itemName)
        {
            // The server's ids first. Any id that is not one of them falls through to reading
            // the name.
            if (int.TryParse(itemTypeId, out int id))
            {
                // Example: id "17" gives Person even with the name "kyrka". Id "99" with that name
                // falls through and gives Church, which no id reaches.
                switch (id)
                {
                    case 0:
                    case 23:
                    case 28:
                        return PlaceKind.Story;
                    case 1:
                        return PlaceKind.Artifact;
                    case 2:
                    case 8:
                        return PlaceKind.Photo;
                    case 5:
                    case 25:
                    case 51:
                    case 52:
                        return PlaceKind.Sound;
                    case 9:
                        return PlaceKind.Artwork;
                    case 15:
                        return PlaceKind.Relic;
                    case 16:
                        return PlaceKind.Building;
                    case 17:
                    case 42:
                    case 46:
                    case 47:
                    case 48:
                        return PlaceKind.Person;
                    case 29:
                    case 30:
                    case 32:
                    case 33:
                    case 34:
                    case 35:
                    case 36:
                    case 37:
                    case 38:
                    case 39:
                    case 40:
                    case 41:
                    case 44:
                    case 45:
                        return PlaceKind.Creature;
                    case 49:
                        return PlaceKind.Guide;
                    case 53:
                        return PlaceKind.Event;
                }
            }

            return FromItemName(itemName);
        }

        public static PlaceKind FromItemType(HhItemType type)
        {
            // A null type passes null for both id and name, which ends in Other.
            return FromItemType(type?.Id, type?.ItemName);
        }

        public static PlaceKind FromItemName(string itemName)
        {
            // Trimmed and lower-cased with the invariant culture, so " Kyrka " matches the "kyrka"
            // case.
            string name = (itemName ?? "").Trim().ToLowerInvariant();

            switch (name)
            {
                case "telrorix":
                case "berättelse":
                case "företagshistoria":
                    return PlaceKind.Story;
                case "kulturlämning":
                    return PlaceKind.Relic;
                case "objekt/föremål":
                    return PlaceKind.Artifact;
                case "byggnad":
                    return PlaceKind.Building;
                case "kyrka":
                    return PlaceKind.Church;
                case "foto":
                case "teckning":
                    return PlaceKind.Photo;
                case "ljud":
                case "musik":
                case "musikstycke":
                    return PlaceKind.Sound;
                case "konstverk":
                    return PlaceKind.Artwork;
                case "historisk person":
                case "historisk karaktär":
                case "historisk inspelad person":
                    return PlaceKind.Person;
                case "bergväsen":
                    return PlaceKind.Creature;
                case "resande":
                    return PlaceKind.Person;
                case "evenemang":
                    return PlaceKind.Event;
                case "guide":
                    return PlaceKind.Guide;
            }

            // Reached only when no exact name matched. It is not trimmed, because it is only
            // searched for contained substrings.
            string lower = (itemName ?? "").ToLowerInvariant();
            string[] creatureWords = { "väsen", "djävul", "spök", "gast", "tomte", "tomtar", "troll",
                "övernaturlig", "häx", "jätte", "näck" };
            // The first word part found anywhere in the name gives Creature, e.g. "Trollkällan"
            // contains "troll". A null or empty name matches nothing and gives Other.
            foreach (string word in creatureWords)
            {
                if (lower.Contains(word)) return PlaceKind.Creature;
            }

            return PlaceKind.Other;
        }
    }
}
