using System;
using System.Collections.Generic;

namespace CraftFromChests
{
    /// A crafting or cooking conversion: the item added and the item it becomes, and whether the one it becomes is
    /// edible.
    internal sealed class MealConversion
    {
        internal string From;
        internal string To;

        /// Whether the item the conversion ends at is one to eat or drink.
        internal bool ToConsumable;
    }

    /// A chest as the count reads it: where it is, whether it is reserved, and what's in it.
    internal sealed class MealChest
    {
        internal double X;
        internal double Z;
        internal bool Reserved;

        /// What the chest holds, each name with its count.
        internal readonly List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>();
    }

    /// The rules of the feature, on plain values.
    internal static class MealRules
    {
        internal const string DefaultFormat = "{0} in chests";
        internal const string DefaultBothFormat = "{0} in chests ({1} unfinished)";
        internal const string NumberFormat = "{0}";
        internal const string NumberBothFormat = "{0} ({1})";
        internal const string DefaultDescriptionFormat = "In chests: {0}";
        internal const string DefaultDescriptionBothFormat = "In chests: {0} ({1} unfinished)";

        internal static bool IsFoodOrDrink(bool consumable, bool stationInput, bool namedAsAConsumable = false)
        {
            return consumable || stationInput || namedAsAConsumable;
        }

        /// The names of the items marked consumable.
        internal static HashSet<string> ConsumableNames(IEnumerable<KeyValuePair<string, bool>> items)
        {
            HashSet<string> consumable = new HashSet<string>(StringComparer.Ordinal);
            if (items != null)
            {
                foreach (KeyValuePair<string, bool> item in items)
                {
                    if (item.Value && item.Key != null)
                    {
                        consumable.Add(item.Key);
                    }
                }
            }

            return consumable;
        }

        /// The formats for the rows: the numbers-only form, otherwise the ones chosen.
        internal static void RowFormats(MealWords words, string format, string bothFormat,
            out string rowFormat, out string rowBothFormat)
        {
            if (words == MealWords.JustTheNumber)
            {
                rowFormat = NumberFormat;
                rowBothFormat = NumberBothFormat;
                return;
            }

            rowFormat = format;
            rowBothFormat = bothFormat;
        }

        /// Whether the chosen surface includes the recipe rows.
        internal static bool InRows(MealWhere where)
        {
            return where != MealWhere.Description;
        }

        /// Whether the chosen surface includes the item description.
        internal static bool InDescription(MealWhere where)
        {
            return where != MealWhere.RowEnd;
        }

        /// One colored line for the description, ending in a line feed; null when there is no text.
        internal static string DescriptionLine(string text, string colorHex)
        {
            if (text == null)
            {
                return null;
            }

            // An empty color gives the plain text; the line always ends in a line feed so the
            // description continues below it.
            return string.IsNullOrEmpty(colorHex) ? text + "\n" : "<color=#" + colorHex + ">" + text + "</color>\n";
        }

        /// For each item a conversion starts with, the consumables it can become, in order, each once.
        internal static Dictionary<string, List<string>> Becomes(IEnumerable<MealConversion> conversions)
        {
            Dictionary<string, List<string>> becomes = new Dictionary<string, List<string>>();
            if (conversions != null)
            {
                foreach (MealConversion conversion in conversions)
                {
                    if (conversion == null || conversion.From == null || conversion.To == null || !conversion.ToConsumable)
                    {
                        continue;
                    }

                    if (!becomes.TryGetValue(conversion.From, out List<string> kinds))
                    {
                        kinds = new List<string>();
                        becomes[conversion.From] = kinds;
                    }

                    // Each finished form is listed once, in the order first met, even when several
                    // conversions make it.
                    if (!kinds.Contains(conversion.To))
                    {
                        kinds.Add(conversion.To);
                    }
                }
            }

            return becomes;
        }

        /// Whether a station counts as cooking: never when listed in 'never', always when listed in 'also', and
        /// otherwise by how many of its recipes make food or drink, per the rule.
        internal static bool IsCookingStation(string prefab, IEnumerable<bool> makesFoodOrDrink, string also, string never, MealStationRule rule = MealStationRule.MostRecipes)
        {
            // 'never' is checked first, so a name in both lists is never a cooking station.
            if (Names(never).Contains(prefab ?? string.Empty))
            {
                return false;
            }

            if (Names(also).Contains(prefab ?? string.Empty))
            {
                return true;
            }

            int foodRecipes = 0;
            int total = 0;
            if (makesFoodOrDrink != null)
            {
                foreach (bool foodOrDrink in makesFoodOrDrink)
                {
                    total++;
                    if (foodOrDrink)
                    {
                        foodRecipes++;
                    }
                }
            }

            // With the most-recipes rule, half or more counts: 2 of 4 food recipes makes a cooking
            // station, 1 of 3 doesn't. A station with no food recipes never counts.
            return foodRecipes != 0 && (rule == MealStationRule.AnyRecipe || foodRecipes * 2 >= total);
        }

        /// A comma-separated list of names, case-insensitive and with the ends trimmed.
        internal static HashSet<string> Names(string list)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(list))
            {
                foreach (string part in list.Split(','))
                {
                    string name = part.Trim();
                    if (name.Length > 0)
                    {
                        names.Add(name);
                    }
                }
            }

            return names;
        }

        /// Whether an open crafting menu counts at all, at a station ('atStation') that cooks or not ('cooking').
        internal static bool MenuCounts(MealMenus menus, bool atStation, bool cooking)
        {
            // Away from a station, only the every-menu choice counts; at one, the menu counts when
            // that is chosen, every station is, or the station cooks.
            if (!atStation)
            {
                return menus == MealMenus.EveryMenu;
            }

            return menus != MealMenus.CookingStations || cooking;
        }

        internal static MealSource Source(MealChests which, MealAwayFromGround away, bool groundOn, bool onGround)
        {
            if (which == MealChests.ChestRange)
            {
                return MealSource.ChestRange;
            }

            // Ground is used only when it is on and the player is on the ground; otherwise the
            // away choice decides between no chests at all and those in range.
            return groundOn && onGround ? MealSource.Ground : away == MealAwayFromGround.Nothing ? MealSource.None : MealSource.ChestRange;
        }

        /// Whether the reserved chests count.
        internal static bool CountsReserved(MealReserved mode, bool craftingUsesReserved)
        {
            return mode == MealReserved.Counted ||
                (mode == MealReserved.FollowReservedChests && craftingUsesReserved);
        }

        /// Whether a row is shown at all: every row, or only the food and drink rows.
        internal static bool RowShows(MealRows rows, bool foodOrDrink)
        {
            return rows == MealRows.EveryRecipe || foodOrDrink;
        }

        /// What the chests hold, by name: reserved ones only when they count, and only those in the area when one
        /// is given.
        internal static Dictionary<string, int> Count(IEnumerable<MealChest> chests, bool reservedCounts, Func<double, double, bool> inArea)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();

            foreach (MealChest chest in chests)
            {
                if (chest != null && (!chest.Reserved || reservedCounts) && (inArea == null || inArea(chest.X, chest.Z)))
                {
                    foreach (KeyValuePair<string, int> item in chest.Items)
                    {
                        Add(counts, item.Key, item.Value);
                    }
                }
            }

            return counts;
        }

        /// Adds an amount to a name's count, capped at int.MaxValue; nothing for no name or no amount.
        internal static void Add(Dictionary<string, int> counts, string name, int amount)
        {
            if (name == null || amount <= 0)
            {
                return;
            }

            counts.TryGetValue(name, out int current);
            long total = (long)current + amount;
            // Sums are held at int.MaxValue and never wrap to a negative number.
            counts[name] = total > int.MaxValue ? int.MaxValue : (int)total;
        }

        /// A row's number: the chests' count, plus what the player is carrying when that counts.
        internal static int Total(Dictionary<string, int> inChests, Dictionary<string, int> carried, string name, bool carriedCounts)
        {
            // Done in long so a chest count and a carried count near int.MaxValue don't overflow
            // before the cap.
            long total = (long)Of(inChests, name) + (carriedCounts ? Of(carried, name) : 0);
            return total > int.MaxValue ? int.MaxValue : (int)total;
        }

        /// A name's count, or 0 when there is none.
        private static int Of(Dictionary<string, int> counts, string name)
        {
            if (counts == null || name == null || !counts.TryGetValue(name, out int count))
            {
                return 0;
            }

            return count;
        }

        /// What a recipe's row counts: what the product becomes, or the product itself when it becomes nothing.
        internal static IList<string> MealsOf(string product, Dictionary<string, List<string>> becomes)
        {
            if (product == null || becomes == null || !becomes.TryGetValue(product, out List<string> kinds) || kinds.Count <= 0)
            {
                // A product that becomes nothing counts as itself, so the list always has one or
                // more entries; a null product gives a list holding null.
                return new[] { product };
            }

            return kinds;
        }

        /// A recipe's row text: the count of what it makes, or of what that becomes, or both.
        internal static string RowText(MealWhat what, string format, string bothFormat, bool showNone, string product,
            Dictionary<string, List<string>> becomes, Dictionary<string, int> inChests, Dictionary<string, int> carried, bool carriedCounts,
            string fallback = "{0} in chests", string bothFallback = "{0} in chests ({1} unfinished)")
        {
            int total = Total(inChests, carried, product, carriedCounts);
            IList<string> meals = MealsOf(product, becomes);
            // The plain count is used when nothing else is made from the product, when it only
            // becomes itself, or when only the product is wanted.
            if (meals.Count <= 0 || meals.Count == 1 && meals[0] == product || what == MealWhat.WhatTheRecipeMakes)
            {
                return Text(format, total, showNone, fallback);
            }

            // The finished forms are summed in long and capped, as in Total.
            long over = 0;
            foreach (string made in meals)
            {
                over += Total(inChests, carried, made, carriedCounts);
            }

            int count = over > int.MaxValue ? int.MaxValue : (int)over;
            return what == MealWhat.TheMeal
                ? Text(format, count, showNone, fallback)
                : TextOfTwo(bothFormat, count, total, showNone, bothFallback);
        }

        /// A label's text in the chosen format, or the fallback when the format can't hold the count; null for a
        /// count of nothing unless 'showNone'.
        internal static string Text(string format, int count, bool showNone, string fallback = "{0} in chests")
        {
            if (count <= 0 && !showNone)
            {
                return null;
            }

            string number = Short(Math.Max(0, count));
            // A format with no {0} would drop the number, so the fallback is used; a badly written
            // format that throws on formatting also falls back.
            if (string.IsNullOrEmpty(format) || !format.Contains("{0"))
            {
                format = fallback;
            }

            try
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, number);
            }
            catch (System.FormatException)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, fallback, number);
            }
        }

        /// A label's text with two counts, finished and unfinished, in the chosen format (see Text).
        internal static string TextOfTwo(string format, int meal, int made, bool showNone, string fallback = "{0} in chests ({1} unfinished)")
        {
            // With two counts, the line is left out only when both are zero.
            if (meal <= 0 && made <= 0 && !showNone)
            {
                return null;
            }

            string first = Short(Math.Max(0, meal));
            string second = Short(Math.Max(0, made));
            if (string.IsNullOrEmpty(format) || !format.Contains("{0") || !format.Contains("{1"))
            {
                format = fallback;
            }

            try
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, first, second);
            }
            catch (System.FormatException)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, fallback, first, second);
            }
        }

        /// A count in short form: the full number under a thousand, otherwise thousands or millions with one decimal.
        internal static string Short(int number)
        {
            // One decimal at most, with a trailing zero dropped: 1500 is "1.5K", 2000 is "2K",
            // 2500000 is "2.5M"; "0.#" rounds, so 999999 shows as "1000K".
            if (number >= 1000000)
            {
                return (number / 1e6).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
            }

            if (number >= 1000)
            {
                return (number / 1e3).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";
            }

            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
