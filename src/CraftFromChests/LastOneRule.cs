using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromChests
{
    /// <summary>
    /// The rules of the key that lets chests give up the last one they keep, on plain values: what is taking from
    /// the chests now, whether the last ones count for it, what a press may do, and how the counts read.
    /// </summary>
    internal static class LastOneRule
    {
        /// <summary>The modifier keys a press may not have held beyond its own.</summary>
        private static readonly KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand,
        };

        /// <summary>What takes from the chests now: a station being filled, else the open crafting menu, else placing.</summary>
        internal static LastOneUse UseNow(bool atStation, bool invVisible, bool placing)
        {
            if (atStation) return LastOneUse.Stations;
            if (invVisible) return LastOneUse.Crafting;
            return placing ? LastOneUse.Building : LastOneUse.None;
        }

        /// <summary>
        /// Whether the chests give up their last ones for the use: only while they keep one at all, while the key is
        /// active (or the held key while placing, for building), and while the key works for that use.
        /// </summary>
        internal static bool Lifts(bool active, bool heldWhilePlacing, bool leavesOne, LastOneUse use, bool building, bool crafting, bool stations)
        {
            if (!leavesOne) return false;
            switch (use)
            {
                case LastOneUse.Building: return building && (active || heldWhilePlacing);
                case LastOneUse.Crafting: return crafting && active;
                case LastOneUse.Stations: return stations && active;
                default: return false;
            }
        }

        /// <summary>The line a tap says: what the last ones now count for, and how it ends.</summary>
        internal static string OnText(bool once, float seconds, bool building, bool crafting, bool stations, string keyName)
        {
            var uses = new List<string>();
            if (building) uses.Add(once ? "the next piece" : "building");
            if (crafting) uses.Add(once ? "the next craft" : "crafting");
            if (stations) uses.Add(once ? "the next station filled" : "filling stations");
            string what = uses.Count == 0 ? "" : " for " + (uses.Count == 1 ? uses[0] : string.Join(", ", uses.Take(uses.Count - 1)) + " or " + uses[uses.Count - 1]);
            string end = seconds > 0f ? " (" + seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s at most)" : "";
            return "Chests give their last one" + what + end + "; " + keyName + " again to stop";
        }

        /// <summary>The key the keyboard reports for a modifier: AltGr comes as the right Alt.</summary>
        internal static KeyCode Physical(KeyCode key) => key == KeyCode.AltGr ? KeyCode.RightAlt : key;

        /// <summary>
        /// Whether the held key makes the last ones count while placing: building may use them, its key and
        /// modifiers are down, a piece is being placed, the tool isn't the hoe or cultivator, and the game takes keys.
        /// </summary>
        internal static bool HeldWhilePlacing(bool forBuilding, bool down, bool modifiersHeld, bool placing, bool terrainTool, bool takesKeys)
            => forBuilding && down && modifiersHeld && placing && !terrainTool && takesKeys;

        /// <summary>Whether a building tool's table is the hoe's or the cultivator's, by its name.</summary>
        internal static bool TerrainTool(string tableName)
            => !string.IsNullOrEmpty(tableName)
               && (tableName.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) >= 0 || tableName.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Whether every modifier of the shortcut is down and no other modifier is.</summary>
        internal static bool OnlyItsModifiers(IEnumerable<KeyCode> modifiers, Func<KeyCode, bool> isDown, KeyCode main)
        {
            var own = new HashSet<KeyCode>(modifiers ?? Enumerable.Empty<KeyCode>());
            if (own.Any(modifier => !isDown(modifier))) return false;
            return Modifiers.All(other => other == main || own.Contains(other) || !isDown(other));
        }

        /// <summary>Whether the game's own debug keys take the press: with its test commands on, Shift and N is the game's.</summary>
        internal static bool GameTakesShiftN(bool showTests, KeyCode main, IEnumerable<KeyCode> mods, bool shift)
            => showTests && main == KeyCode.N && (shift || (mods ?? Enumerable.Empty<KeyCode>()).Any(mod => mod == KeyCode.LeftShift || mod == KeyCode.RightShift));

        /// <summary>
        /// Whether a press may count now: always to end what a tap started; else while placing for building, in the
        /// crafting menu for crafting, and elsewhere for stations.
        /// </summary>
        internal static bool MayPress(bool building, bool crafting, bool stations, bool placing, bool invVisible, bool latched)
        {
            if (latched) return true;
            if (placing) return building;
            return invVisible ? crafting : stations;
        }

        /// <summary>What the chests give: all of it while the last ones count, else what they give leaving one.</summary>
        internal static int Count(int stock, int whole, bool lifted) => lifted ? Math.Max(stock, whole) : stock;

        /// <summary>Whether only the chests' last ones make up the need: not enough leaving one, enough with them.</summary>
        internal static bool MadeUpByLastOnes(bool lifted, int have, int leavingOne, int whole, int need)
            => lifted && have + leavingOne < need && have + whole >= need;
    }

    /// <summary>How many of the chests' last ones a request may take, and taking them only after what the chests spare.</summary>
    internal static class LastOnePlan
    {
        /// <summary>The last ones needed: what is wanted beyond what is carried, less what the chests give leaving one.</summary>
        internal static int Allowance(int beyondCarried, int leavingOne) => Math.Max(0, beyondCarried - Math.Max(0, leavingOne));

        /// <summary>What the chests give: their stock leaving one, and of the last ones kept no more than the allowance.</summary>
        internal static int Gives(int stock, int beyondKept, int allowance)
            => Math.Max(0, stock) + Math.Max(0, Math.Min(beyondKept, allowance));

        /// <summary>
        /// Takes an amount of a key: first what the chests spare, then, for a key that may take last ones, the rest
        /// from their last ones, up to what may still be taken of them. Returns how many were taken.
        /// </summary>
        internal static int Take(string key, int amount, IEnumerable<string> lastOneKeys, Func<string, int> toTake,
            Func<string, int, bool, int> remove, Action<string, int> took)
        {
            if (amount <= 0) return 0;
            int got = remove(key, amount, false);
            if (got >= amount || lastOneKeys == null || !lastOneKeys.Contains(key)) return got;
            int may = Math.Min(amount - got, toTake(key));
            if (may <= 0) return got;
            int last = remove(key, may, true);
            if (last > 0) took(key, last);
            return got + last;
        }
    }
}
