/*
 * Builds, caches and evaluates ordered lists of rule sections that decide how a pin is drawn.
 * Chains.Get keys each combination of up to three sections by reference and keeps one Chain for it
 * for the rest of the process, ending the list with Sections.All. Chain.Work walks the list so the
 * first section that sets a value wins, with fallbacks where none does. It then turns those
 * settings and the zoom level into a Decision about hiding the icon and name and shrinking the
 * icon. Chain.Decide keeps the last Decision and reuses it until the pass number or map kind
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MapViewRules
{
    // The rule sections that apply to a pin, most specific first: each setting
    // is taken from the first section that has it.
    internal sealed class Chain
    {
        private readonly RuleSection[] levels;
        private bool decidedLarge;
        private Decision decided;
        /// <summary>
        /// -1 makes the first Decide compute a result unless it is given pass -1.
        /// </summary>
        private int decidedPass = -1;

        internal Chain(RuleSection[] levels)
        {
            this.levels = levels;
        }

        internal IList<RuleSection> Levels { get { return levels; } }

        // Worked out once per pass and map.
        internal Decision Decide(bool large, float level, int pass)
        {
            // The level isn't part of this check: a second call in the same pass for the same map
            // kind returns the earlier Decision, even with a different level.
            if (pass != decidedPass || large != decidedLarge)
            {
                decided = Work(levels, large, level);
                decidedPass = pass;
                decidedLarge = large;
            }
            return decided;
        }

        internal static Decision Work(IList<RuleSection> levels, bool large, float level)
        {
            // These are the fallbacks when no section sets a value. Every threshold and size
            // starts at 100, so with no settings shrinkFrom < 100 fails and nothing shrinks.
            bool shown = true;
            bool namesShown = true;
            int iconsPast = 100;
            int namesPast = 100;
            int shrinkFrom = 100;
            int smallest = 100;
            // Each flag stops later, less specific sections from overriding a value already found.
            bool haveShown = false;
            bool haveNamesShown = false;
            bool haveIconsPast = false;
            bool haveNamesPast = false;
            bool haveShrinkFrom = false;
            bool haveSmallest = false;

            foreach (RuleSection section in levels)
            {
                if (!haveShown)
                {
                    bool? value = large ? section.LargeShown : section.SmallShown;
                    if (value.HasValue)
                    {
                        shown = value.Value;
                        haveShown = true;
                    }
                }
                // Name settings are read only for the large map; on the small one, namesShown and
                // namesPast keep their fallbacks and are never used.
                if (large && !haveNamesShown)
                {
                    bool? value = section.LargeNamesShown;
                    if (value.HasValue)
                    {
                        namesShown = value.Value;
                        haveNamesShown = true;
                    }
                }
                if (!haveIconsPast)
                {
                    int? value = large ? section.LargeIconsPast : section.SmallIconsPast;
                    if (value.HasValue)
                    {
                        iconsPast = value.Value;
                        haveIconsPast = true;
                    }
                }
                if (large && !haveNamesPast)
                {
                    int? value = section.LargeNamesPast;
                    if (value.HasValue)
                    {
                        namesPast = value.Value;
                        haveNamesPast = true;
                    }
                }
                if (!haveShrinkFrom)
                {
                    int? value = large ? section.LargeShrinkFrom : section.SmallShrinkFrom;
                    if (value.HasValue)
                    {
                        shrinkFrom = value.Value;
                        haveShrinkFrom = true;
                    }
                }
                if (!haveSmallest)
                {
                    int? value = large ? section.LargeSmallest : section.SmallSmallest;
                    if (value.HasValue)
                    {
                        smallest = value.Value;
                        haveSmallest = true;
                    }
                }
            }

            int whole = ZoomLevel.Whole(level);
            Decision decision = new Decision { Size = 1f };
            // The test is strict: with iconsPast 20, a whole level of 20 keeps the icon and 21
            // passes it.
            bool pastIcons = whole > iconsPast;

            if (!large)
            {
                decision.HideIcon = !shown || pastIcons;
            }
            else
            {
                // Example: large map, iconsPast 20, namesPast 10, whole 15. The icon stays (15 >
                // 20 is false), but the name goes (15 > 10), so HideIcon is false, HideName is
                // true and NameAlone is false.
                bool icon = shown && !pastIcons;
                bool name = namesShown && !pastIcons && !(whole > namesPast);
                // The pin is hidden only when both icon and name are gone; a name without its icon
                // is marked NameAlone.
                decision.HideIcon = !icon && !name;
                decision.HideName = !name;
                decision.NameAlone = !icon && name;
            }

            // Icons shrink from shrinkFrom towards smallest percent at full zoom-out.
            if (!decision.HideIcon && !decision.NameAlone && shrinkFrom < 100 && level > shrinkFrom)
            {
                // The shrinkFrom < 100 test keeps 100 - shrinkFrom from being zero. Example:
                // shrinkFrom 50, smallest 40, level 75 gives smallestSize 0.4, along 0.5 and Size
                // 0.7. Lerp clamps along, and smallest is clamped to 10..100.
                float smallestSize = Mathf.Clamp(smallest, 10, 100) / 100f;
                float along = (level - shrinkFrom) / (100f - shrinkFrom);
                decision.Size = Mathf.Lerp(1f, smallestSize, along);
            }
            return decision;
        }
    }

    // One chain per combination of sections, made once and kept.
    internal static class Chains
    {
        /// <summary>
        /// This cache is never cleared, so each chain lives for the rest of the process; keys
        /// compare sections by reference.
        /// </summary>
        private static readonly Dictionary<Combination, Chain> made = new Dictionary<Combination, Chain>();

        internal static Chain Get(RuleSection over, RuleSection group, RuleSection own)
        {
            Combination combination = new Combination(over, group, own);
            if (made.TryGetValue(combination, out Chain chain))
            {
                return chain;
            }

            // Capacity 4 holds at most three given sections plus Sections.All. Nulls are skipped,
            // and own is left out when it is Sections.All so it isn't listed twice at the end.
            List<RuleSection> levels = new List<RuleSection>(4);
            if (over != null) { levels.Add(over); }
            if (group != null) { levels.Add(group); }
            if (own != null && !ReferenceEquals(own, Sections.All)) { levels.Add(own); }
            levels.Add(Sections.All);

            chain = new Chain(levels.ToArray());
            // Later calls with the same three objects get this Chain, and its Decide cache with
            // it.
            made[combination] = chain;
            return chain;
        }

        private readonly struct Combination : IEquatable<Combination>
        {
            private readonly RuleSection over;
            private readonly RuleSection group;
            private readonly RuleSection own;

            internal Combination(RuleSection over, RuleSection group, RuleSection own)
            {
                this.over = over;
                this.group = group;
                this.own = own;
            }

            public bool Equals(Combination other)
            {
                // Two distinct section objects with equal contents still make different chains.
                return ReferenceEquals(over, other.over) && ReferenceEquals(group, other.group) && ReferenceEquals(own, other.own);
            }

            public override bool Equals(object obj)
            {
                return obj is Combination other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Null sections hash as 0, and the 31 multipliers keep the three positions apart,
                // so the same sections in another order usually hash differently.
                return ((over?.GetHashCode() ?? 0) * 31 + (group?.GetHashCode() ?? 0)) * 31 + (own?.GetHashCode() ?? 0);
            }
        }
    }
}
