using System;
using System.Collections.Generic;
using DrareVex.Kit;

namespace MapViewRules
{
    // The rule sections: "All pins", one per category of Cartur's Map Pins and one
    // per group of its pickables (Kinds), the fixed sections for boats, carts and
    // tames, hand-placed pins, death markers, game markers, portals and other pins,
    // and one per name in the override list.
    internal static class Sections
    {
        // The base section every other one follows.
        internal static RuleSection All { get; private set; }
        // Cartur's Map Pins' pickables; each of its groups is a section of its own
        // following this one.
        internal static RuleSection Pickables { get; private set; }
        // The pins Cartur's Map Pins keeps on your boats, carts and tames.
        internal static RuleSection Moving { get; private set; }
        // Pins you and your friends placed by hand on the map.
        internal static RuleSection HandPlaced { get; private set; }
        // Death markers.
        internal static RuleSection Deaths { get; private set; }
        // The game's own markers: your bed, and the places it marks by itself.
        internal static RuleSection GameMarkers { get; private set; }
        // XPortal Map Picker's portal pins.
        internal static RuleSection Portals { get; private set; }
        // Pins no other section covers: over "All pins".
        internal static RuleSection Others { get; private set; }

        // The categories' sections by name, compared without case.
        private static readonly Dictionary<string, RuleSection> categories =
            new Dictionary<string, RuleSection>(StringComparer.OrdinalIgnoreCase);
        // and the pickables' groups likewise, following the Pickables section.
        private static readonly Dictionary<string, RuleSection> groups =
            new Dictionary<string, RuleSection>(StringComparer.OrdinalIgnoreCase);
        // Every override section bound so far, by its title, for reuse.
        private static readonly Dictionary<string, RuleSection> overrideSections =
            new Dictionary<string, RuleSection>(StringComparer.Ordinal);
        // The override list as it applies now, in its order, by each name's words:
        // a pin takes the section of the first name in the list that fits it.
        private static readonly List<KeyValuePair<string, RuleSection>> overrides =
            new List<KeyValuePair<string, RuleSection>>();
        /// <summary>
        /// The number of names in the override list as it applies now, sections reused or not.
        /// </summary>
        internal static int OverrideCount => overrides.Count;

        private static ModuleSettings settings;
        /// <summary>
        /// The next section's index, counted up by every Bind so override sections bound later
        /// still sort after the others.
        /// </summary>
        private static int bound;

        // Binds the sections' settings: "All pins" first, every category over it, every
        // pickables group over "Pickable", then "Boats, carts and tames", "Hand-placed
        // pins", "Death markers", "Game markers", "Portals" and "Other pins" over "All
        // pins", and then every name in the override list (ApplyOverrides).
        internal static void Bind(ModuleSettings bindWith)
        {
            settings = bindWith;
            // The base section's defaults: icons and names shown up to 100 (never hidden), no
            // shrinking, and 20% when fully zoomed out.
            All = new RuleSection("All pins", "pins", null).Bind(settings, bound++, 100, 100, 100, 20);
            foreach (Kinds.Category category in Kinds.Categories)
            {
                // The numbers passed here are ignored on a following section, which takes its
                // defaults from SectionDefaults or Follow.
                categories[category.Name] = new RuleSection(category.Part, category.Plural, "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            }
            // Requires Kinds.Categories to hold "Pickable"; without it the lookup throws and
            // nothing after is bound.
            Pickables = categories["Pickable"];
            foreach (Kinds.Category group in Kinds.Groups)
            {
                groups[group.Name] = new RuleSection(group.Part, group.Plural, "the Pickables section").Bind(settings, bound++, 0, 0, 0, 0);
            }
            Moving = new RuleSection("Boats, carts and tames", "the pins Cartur's Map Pins keeps on your boats, carts and tames", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            HandPlaced = new RuleSection("Hand-placed pins", "the pins you and your friends placed by hand", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            Deaths = new RuleSection("Death markers", "death markers", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            GameMarkers = new RuleSection("Game markers", "the game's own markers (your bed, and the places it marks by itself)", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            Portals = new RuleSection("Portals", "XPortal Map Picker's portal pins", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            Others = new RuleSection("Other pins", "the pins no other section covers", "the All pins section").Bind(settings, bound++, 0, 0, 0, 0);
            // Binds the override sections last, so their indexes follow every fixed section's.
            ApplyOverrides();
        }

        // For settings from before icons and names were apart: every section's large
        // map names switch takes its icons switch's value (Settings.CarryOverOnce).
        internal static void CarryOverShow()
        {
            foreach (RuleSection section in AllSections())
            {
                section.CarryOverShow();
            }
        }

        // Whether any section shrinks pins or hides names before a map is fully
        // zoomed out.
        internal static bool AnyShrinkOrNames()
        {
            foreach (RuleSection section in AllSections())
            {
                // A null setting counts as 100: a section that follows adds nothing here of its
                // own.
                if ((section.LargeShrinkFrom ?? 100) < 100 || (section.LargeNamesPast ?? 100) < 100 || (section.SmallShrinkFrom ?? 100) < 100)
                {
                    return true;
                }
            }
            return false;
        }

        // Every section that applies now, the override sections last.
        private static IEnumerable<RuleSection> AllSections()
        {
            // Override sections dropped from the list are not yielded, though they stay bound.
            yield return All;
            foreach (RuleSection section in categories.Values)
            {
                yield return section;
            }
            foreach (RuleSection section in groups.Values)
            {
                yield return section;
            }
            yield return Moving;
            yield return HandPlaced;
            yield return Deaths;
            yield return GameMarkers;
            yield return Portals;
            yield return Others;
            foreach (KeyValuePair<string, RuleSection> pair in overrides)
            {
                yield return pair.Value;
            }
        }

        // A category's section by its name, compared without case; null if none.
        internal static RuleSection ForCategory(string category)
        {
            RuleSection section;
            return category != null && categories.TryGetValue(category, out section) ? section : null;
        }

        internal static RuleSection ForGroup(string group)
        {
            RuleSection section;
            return group != null && groups.TryGetValue(group, out section) ? section : null;
        }

        // Lays the override list out again: binds a section for each name not seen
        // before (kept for reuse once bound), logs how many of their settings were
        // moved to this version's defaults, and has the pins sorted again (Sorter).
        internal static void ApplyOverrides()
        {
            int moved = 0;
            // Override sections are kept in overrideSections, so a name added back reuses its
            // section and its values.
            overrides.Clear();
            foreach (string name in Words.ParseList(Settings.Overrides.Value))
            {
                string head = Words.Title(name);
                RuleSection section;
                if (!overrideSections.TryGetValue(head, out section))
                {
                    // Keyed by title: two names with the same title share one section, and each
                    // still adds its own entry to the list.
                    section = new RuleSection("Override - " + head, "the pins matching \"" + head + "\"",
                        "the pin's own group or category. This section applies while \"" + head + "\" is in the override list (General)");
                    section.Bind(settings, bound++, 0, 0, 0, 0);
                    overrideSections[head] = section;
                    // Counted only for sections bound now; a reused section was counted when it
                    // was first bound.
                    moved += section.MovedLate;
                }
                // Matched by the name's signature, so word order and case don't matter.
                overrides.Add(new KeyValuePair<string, RuleSection>(Words.Signature(name), section));
            }
            if (moved > 0)
            {
                Module.Log.LogInfo("Moved " + moved + " setting(s) of the override sections bound now to this version's defaults, " +
                    "since the settings file still held the old ones. That happens once.");
            }
            // Pins already sorted may hold a section that no longer applies; sorting again gives
            // them their new one.
            Sorter.Invalidate();
        }

        // The section of the first name in the override list that matches a pin's
        // kind, key or name words; empty words match nothing.
        internal static RuleSection OverrideFor(string kindWords, string keyWords, string nameWords)
        {
            foreach (KeyValuePair<string, RuleSection> pair in overrides)
            {
                // The first entry in the list that fits wins, so the list's order is what decides
                // between names.
                if ((kindWords.Length > 0 && pair.Key == kindWords) || (keyWords.Length > 0 && pair.Key == keyWords) ||
                    (nameWords.Length > 0 && pair.Key == nameWords))
                {
                    return pair.Value;
                }
            }
            return null;
        }
    }
}
