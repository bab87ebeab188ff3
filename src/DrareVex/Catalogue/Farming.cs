/*
 * Works out which items count as farmed from a list of plantings, and whether a farmed item should
 * also be offered under the Nature/Farming section. From collects every cost and yield name of
 * each planting that yields at least one non-empty name. ListsAlso then takes that farmed flag
 * together with the item's family and section. Names are compared ordinally in all of the sets.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Catalogue
{
    internal static class Farming
    {
        internal const string Family = "Nature";
        internal const string Member = "Farming";

        /// <summary>
        /// Ordinal comparison makes family matching case-sensitive, so "food" is not in this set.
        /// </summary>
        internal static readonly HashSet<string> Families = new HashSet<string>(StringComparer.Ordinal)
        {
            "Food",
            "Nature",
        };

        internal static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            "TurnipSeeds", "Turnip",
            "OnionSeeds", "Onion",
            "CarrotSeeds", "Carrot",
            "Barley", "Flax", "MushroomJotunPuffs", "MushroomMagecap",
            "OatSeeds", "PoteitrSeeds", "Poteitr",
            "KaleSeeds", "Kale",
            "VineberrySeeds", "VineGreenSeeds", "Vineberry",
        };

        // Which items are farmed: the costs and yields of every planting that yields something.
        internal static HashSet<string> From(IEnumerable<PlantingFacts> plantings)
        {
            var farmed = new HashSet<string>(StringComparer.Ordinal);
            // Null input gives an empty set rather than null, so callers can always call Contains
            // on the result.
            if (plantings == null)
                return farmed;

            foreach (PlantingFacts planting in plantings)
            {
                // A planting with no real yield adds nothing, not even its costs. For example,
                // Costs ["TurnipSeeds"] with Picked [""] is skipped entirely.
                if (planting == null || !Any(planting.Picked))
                    continue;

                Add(farmed, planting.Costs);
                Add(farmed, planting.Picked);
            }

            return farmed;
        }

        /// <summary>
        /// Returns true at the first non-null, non-empty name. An empty list gives false.
        /// </summary>
        private static bool Any(List<string> names)
        {
            foreach (string name in names)
            {
                if (!string.IsNullOrEmpty(name))
                    return true;
            }
            return false;
        }

        private static void Add(HashSet<string> farmed, List<string> names)
        {
            foreach (string name in names)
            {
                if (!string.IsNullOrEmpty(name))
                    farmed.Add(name);
            }
        }

        // Offered under Nature as well as under the family the item is filed in.
        internal static bool ListsAlso(bool farmed, string family, string section)
        {
            // For example, farmed "Turnip" filed in Food gives true. The same item filed under
            // Nature/Farming gives false because it is already listed there. Any family outside
            // Families gives false.
            return farmed && family != null && Families.Contains(family)
                          && !(family == Family && section == Member);
        }
    }
}
