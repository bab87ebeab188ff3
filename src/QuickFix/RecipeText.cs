using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuickFix
{
    // The settings' recipe line as the mod reads it: "Name" for one of that material,
    // "Name:amount" for more, entries separated by commas or semicolons.
    internal struct RecipePart
    {
        internal string Name;
        internal int Amount;
        internal RecipePart(string name, int amount) { Name = name; Amount = amount; }
    }

    internal static class RecipeText
    {
        internal const string DefaultRecipe = "Stone:5";
        internal const string DefaultStation = "piece_stonecutter";
        // The most for one amount.
        internal const int MostOfOne = 9999;
        static readonly char[] Separators = { ',', ';' };
        static readonly char[] StationSeparators = { ',', ';', ' ', '\t', '\r', '\n' };
        static readonly char[] NotInAName = { ' ', '\t', '\r', '\n', ':' };

        // The entries of `text` as ingredients; an entry with no amount is the name with one. A name
        // with nothing in it, or an amount that isn't one between one and the most, is reported in
        // `problems` (ignored when not given) and left out. The same name twice counts once, its
        // amounts added (capped at the most). Empty for empty text.
        internal static List<RecipePart> Parse(string text, List<string> problems)
        {
            List<RecipePart> parts = new List<RecipePart>();
            if (string.IsNullOrEmpty(text))
                return parts;
            // A stray comma or semicolon gives empty entries, skipped below.
            string[] lines = text.Split(Separators);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                string name = line;
                int amount = 1;
                int colon = line.IndexOf(':');
                if (colon >= 0)
                {
                    name = line.Substring(0, colon).Trim();
                    // Invariant culture, so "5" means five whatever the player's locale; "Stone:0"
                    // or "Stone:x" goes to problems.
                    if (!int.TryParse(line.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) ||
                        amount < 1 || amount > MostOfOne)
                    {
                        if (problems != null)
                            problems.Add(line);
                        continue;
                    }
                }
                // Colons or whitespace left inside a name, as in "Stone:5:2", reject the entry.
                if (name.Length == 0 || name.IndexOfAny(NotInAName) >= 0)
                {
                    if (problems != null)
                        problems.Add(line);
                    continue;
                }
                int existing = parts.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0)
                    parts[existing] = new RecipePart(parts[existing].Name, Math.Min(MostOfOne, parts[existing].Amount + amount));
                else
                    parts.Add(new RecipePart(name, amount));
            }
            return parts;
        }
        // What the station setting asks for: names separated by commas, semicolons or spaces, the
        // first one `known` accepts being the station; every other name goes to `problems`. Empty
        // text means by hand; names but none known, NoneKnown.
        internal static StationPick PickStation(string text, Func<string, bool> known, List<string> problems, out string station)
        {
            station = null;
            if (string.IsNullOrEmpty(text))
                return StationPick.ByHand;
            bool glossed = false;
            // Spaces separate too, so a name can't contain one.
            foreach (string raw in text.Split(StationSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                    continue;
                glossed = true;
                // After the first known name, every later name goes to problems, known or not.
                if (station == null && known != null && known(name))
                    station = name;
                else if (problems != null)
                    problems.Add(name);
            }
            // Separators alone count as empty text, so by hand.
            return !glossed ? StationPick.ByHand : station == null ? StationPick.NoneKnown : StationPick.Station;
        }

        // The mod's stone by its prefab name.
        internal static bool NamesTheStone(string name)
        {
            return string.Equals(name, Gear.OwnPrefab, StringComparison.OrdinalIgnoreCase);
        }
        // A stack size held between one and 999.
        internal static int StackSize(int setting)
        {
            return Math.Max(1, Math.Min(999, setting));
        }
        // A loaded stack is never cut by a stack size smaller than it.
        internal static int LoadAllows(int stack, int max)
        {
            // A stack of 120 with a stack size of 50 loads as 120, and stays 50 if it holds only
            // 30.
            return Math.Max(max, stack);
        }
    }
}
