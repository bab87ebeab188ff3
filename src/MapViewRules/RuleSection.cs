using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace MapViewRules
{
    // One group of rules for how the large map and the minimap draw a set of pins:
    // whether they draw them, past which zoom they stop drawing their icons and their
    // names, from which zoom they shrink them, and how small they are fully zoomed out.
    // The "icons" settings hide every drawing of the pin. Turning them off and the
    // names on shows a group's names alone on its pins, and the other way round shows
    // its icons alone. The minimap never draws names, so it has no names settings.
    //
    // "All pins" is the base section. Every other section follows another one: a
    // setting left at "Follow" (-1 for the numbers) takes that section's value.
    // The numbers are zooms as percentages, 0 fully zoomed in and 100 fully out, or
    // sizes as percentages of a pin's normal size.
    internal sealed class RuleSection
    {
        /// <summary>
        /// Stored in the number settings of a following section; Number turns it into null so the
        /// value comes from the section it follows.
        /// </summary>
        internal const int Follow = -1;
        /// <summary>
        /// The smallest size the base section takes, in percent; following sections may go down to
        /// -1 to follow instead.
        /// </summary>
        internal const int SmallestSize = 10;

        private ConfigEntry<bool> unfolded;
        private ConfigEntry<bool> largeShownBase;
        private ConfigEntry<bool> smallShownBase;
        private ConfigEntry<Shown> largeShown;
        private ConfigEntry<bool> largeNamesShownBase;
        private ConfigEntry<Shown> largeNamesShown;
        private ConfigEntry<Shown> smallShown;
        private ConfigEntry<int> largeIcons;
        private ConfigEntry<int> largeNames;
        private ConfigEntry<int> largeShrink;
        private ConfigEntry<int> largeSmallest;
        private ConfigEntry<int> smallIcons;
        private ConfigEntry<int> smallShrink;
        private ConfigEntry<int> smallSmallest;

        /// <summary>
        /// Filled by Bind in the order the settings are shown; Folds opens and closes these rows
        /// with the section's title row, and Changed compares them with their defaults.
        /// </summary>
        private readonly List<ConfigEntryBase> values = new List<ConfigEntryBase>();

        internal RuleSection(string part, string plural, string follows)
        {
            Part = part;
            Plural = plural;
            Follows = follows;
        }

        internal string Part { get; }

        internal string Plural { get; }

        internal string Follows { get; }

        internal bool IsBase => Follows == null;

        /// <summary>
        /// The base section has no "Follow" choice and binds plain bools; a following section's
        /// Shown decodes to null on Follow.
        /// </summary>
        internal bool? LargeShown => !IsBase ? Decode(largeShown.Value) : largeShownBase.Value;
        internal bool? LargeNamesShown => !IsBase ? Decode(largeNamesShown.Value) : largeNamesShownBase.Value;
        internal bool? SmallShown => !IsBase ? Decode(smallShown.Value) : smallShownBase.Value;
        /// <summary>
        /// Null means "take the followed section's value"; the base section never returns null.
        /// </summary>
        internal int? LargeIconsPast => Number(largeIcons);
        internal int? LargeNamesPast => Number(largeNames);
        internal int? LargeShrinkFrom => Number(largeShrink);
        internal int? LargeSmallest => Number(largeSmallest);
        internal int? SmallIconsPast => Number(smallIcons);
        internal int? SmallShrinkFrom => Number(smallShrink);
        internal int? SmallSmallest => Number(smallSmallest);
        // How many of this section's settings were moved to this version's defaults
        // when they were bound, because the settings file still held the old ones:
        // Sections logs it.
        internal int MovedLate { get; private set; }

        // Binds every setting of this section, all under the section's own name.
        internal RuleSection Bind(ModuleSettings settings, int index, int icons, int names, int shrinkFrom, int smallest)
        {
            // Added to every number hint on a following section; empty on the base section, which
            // has no -1.
            string followsNow = IsBase ? string.Empty : " -1: the same as " + Follows + ".";
            // The lowest value a zoom setting takes: 0 on the base section, -1 (Follow) on every
            // other one.
            int follow = IsBase ? 0 : RuleSection.Follow;
            // For example, the base section's size settings run 10 to 100 and a following
            // section's run -1 to 100, so 0 to 9 are accepted there too.
            int smallestMin = IsBase ? RuleSection.SmallestSize : RuleSection.Follow;
            AcceptableValueRange<int> panningRange = new AcceptableValueRange<int>(follow, 100);
            AcceptableValueRange<int> sizeRange = new AcceptableValueRange<int>(smallestMin, 100);
            // The sections' order in the window comes from the index, and each setting takes a
            // lower order below its title so it sorts under it.
            int showingOrder = Folds.TitleOrder(index);
            // Only following sections read these; the base section takes the numbers passed in.
            SectionDefaults defaults = SectionDefaults.For(Part);

            // Binds one setting under the section's own name, its hint led by that name.
            ConfigEntry<T> BindRule<T>(string key, T defaultValue, string displayName, int order, string description,
                AcceptableValueBase range = null, Action<ConfigEntryBase> drawer = null)
            {
                return settings.Bind(Part, key, defaultValue, displayName, order, Part + ": " + description, range, drawer);
            }

            // On a following section whose default isn't the "Follow" value, a settings
            // file still holding "Follow" gets this version's default, counted in MovedLate.
            void MoveToDefault<T>(ConfigEntry<T> entry, T followValue)
            {
                // Only a following section whose new default differs from Follow is moved, so a
                // Follow left in the file changes only where the default changed too.
                if (!IsBase && !Equals(entry.DefaultValue, followValue) && settings.MovedDefault(entry, followValue, 1))
                {
                    MovedLate++;
                }
            }

            // The fold switch is bound under the section's title order, so its row works as the
            // section's heading.
            unfolded = settings.Bind(Part, "Unfolded", false, Part, showingOrder,
                "Whether this section's settings show open in the settings window (F1), " +
                    "under its title row (" + Part + "); a click on the row opens or " +
                    "closes it. Only how that window shows them: the rules are the same " +
                    "either way.", null, FoldDrawer.For(this));

            // A pin's icon and its name are on and off at their own zooms, and the two
            // shown settings are, too: turning a pin's icon off and its name on is how
            // its name shows on the pin alone, turning its name off and its icon on how
            // its icon shows alone, and turning both off isn't drawing it at all.
            if (IsBase)
            {
                // The base section binds bools and not Shown, since it has nothing to follow.
                largeShownBase = BindRule("LargeMapShow", true, "Large map: icons", showingOrder - 1,
                    "Whether the large map draws pins' icons. Their names have a " +
                        "switch of their own, below: a name whose icon is hidden " +
                        "is drawn alone, where its pin is. Every other section follows " +
                        "this one unless it says otherwise.");
                largeNamesShownBase = BindRule("LargeMapNames", true, "Large map: names", showingOrder - 2,
                    "Whether the large map draws pins' names, with their icons or, where the " +
                        "icons are hidden, alone. With both hidden, a pin isn't drawn at all and " +
                        "can't be clicked. Every other section follows this one unless it says " +
                        "otherwise.");
            }
            else
            {
                largeShown = BindRule("LargeMapShow", defaults.LargeShow, "Large map: icons", showingOrder - 1,
                    "Whether the large map draws the icons of " + Plural + ". Their names " +
                        "have a switch of their own, below: a name whose icon is hidden is " +
                        "drawn alone, where its pin is. Follow: the same as " + Follows + ".");
                MoveToDefault(largeShown, Shown.Follow);
                largeNamesShown = BindRule("LargeMapNames", defaults.LargeNames, "Large map: names", showingOrder - 2,
                    "Whether the large map draws the names of " + Plural + ", with their icons " +
                        "or, where the icons are hidden, alone. With both hidden, a pin isn't drawn at " +
                        "all and can't be clicked. Follow: the same as " + Follows + ".");
                MoveToDefault(largeNamesShown, Shown.Follow);
            }
            // The large map's icons and names past-zoom settings of a following section take
            // defaults per part (SectionDefaults); the other numbers default to Follow.
            largeIcons = BindRule("LargeMapIconsPast", IsBase ? icons : defaults.LargeIconsPast, "Large map: hide icons past zoom", showingOrder - 3,
                "Past this zoom the large map stops drawing " + Plural + ", icons and names; 100 never hides them. " +
                    "0 is fully zoomed in and 100 fully out; the zoom readout (General) shows where you are, and the button fills it in." + followsNow,
                panningRange, ZoomDrawer.For(false, follow));
            // Skipped on the base section and where the default is Follow itself.
            MoveToDefault(largeIcons, RuleSection.Follow);
            largeNames = BindRule("LargeMapNamesPast", IsBase ? names : defaults.LargeNamesPast, "Large map: hide names past zoom", showingOrder - 4,
                "Past this zoom the large map stops drawing the names of " + Plural + " (their icons, if " +
                    "shown, stay); 100 never hides them. A hidden name shows while the pointer is over its pin " +
                    "(General). 0 is fully zoomed in and 100 fully out; the zoom readout (General) shows where " +
                    "you are, and the button fills it in." + followsNow,
                panningRange, ZoomDrawer.For(false, follow));
            MoveToDefault(largeNames, RuleSection.Follow);
            // Not moved: its default is Follow, so a file holding Follow already matches it.
            largeShrink = BindRule("LargeMapShrinkFrom", IsBase ? shrinkFrom : RuleSection.Follow, "Large map: shrink from zoom", showingOrder - 5,
                "Past this zoom the large map draws " + Plural + " smaller and smaller, down to the " +
                    "size below when zoomed fully out; 100 never shrinks them. 0 is fully zoomed in and 100 " +
                    "fully out; the zoom readout (General) shows where you are, and the button fills it in." + followsNow,
                panningRange, ZoomDrawer.For(false, follow));
            largeSmallest = BindRule("LargeMapSmallest", IsBase ? smallest : RuleSection.Follow, "Large map: size fully zoomed out (%)", showingOrder - 6,
                "How big the large map draws " + Plural + " when zoomed fully out, as a " +
                    "percentage of their normal size (" + RuleSection.SmallestSize + " to 100)." + followsNow, sizeRange);
            if (IsBase)
            {
                smallShownBase = BindRule("MinimapShow", true, "Minimap: show", showingOrder - 7,
                    "Whether the minimap draws pins at all. Every other " +
                        "section follows this one unless it says otherwise.");
            }
            else
            {
                smallShown = BindRule("MinimapShow", defaults.MinimapShow, "Minimap: show", showingOrder - 7,
                    "Whether the minimap draws " + Plural + ". Follow: the same as " + Follows + ".");
                MoveToDefault(smallShown, Shown.Follow);
            }
            // The minimap's icons past-zoom starts at the same value as the large map's on the
            // base section.
            smallIcons = BindRule("MinimapIconsPast", IsBase ? icons : RuleSection.Follow, "Minimap: hide icons past zoom", showingOrder - 8,
                "Past this zoom the minimap stops drawing " + Plural + "; 100 never hides them. The minimap " +
                    "never draws names. 0 is fully zoomed in and 100 fully out; the zoom readout (General) " +
                    "shows where you are, and the button fills it in." + followsNow,
                panningRange, ZoomDrawer.For(true, follow));
            smallShrink = BindRule("MinimapShrinkFrom", IsBase ? shrinkFrom : RuleSection.Follow, "Minimap: shrink from zoom", showingOrder - 9,
                "Past this zoom the minimap draws " + Plural + " smaller and smaller, down to the size below when zoomed " +
                    "fully out; 100 never shrinks them. 0 is fully zoomed in and 100 fully out; the zoom readout (General) " +
                    "shows where you are, and the button fills it in." + followsNow,
                panningRange, ZoomDrawer.For(true, follow));
            smallSmallest = BindRule("MinimapSmallest", IsBase ? smallest : RuleSection.Follow, "Minimap: size fully zoomed out (%)", showingOrder - 10,
                "How big the minimap draws " + Plural + " when zoomed fully out, as a " +
                    "percentage of their normal size (" + RuleSection.SmallestSize + " to 100)." + followsNow, sizeRange);

            // The cast gives both branches one type, ConfigEntryBase, whichever entry is bound.
            values.Add(IsBase ? largeShownBase : (ConfigEntryBase)largeShown);
            values.Add(IsBase ? largeNamesShownBase : (ConfigEntryBase)largeNamesShown);
            values.AddRange(new ConfigEntryBase[] { largeIcons, largeNames, largeShrink, largeSmallest });
            values.Add(IsBase ? smallShownBase : (ConfigEntryBase)smallShown);
            values.AddRange(new ConfigEntryBase[] { smallIcons, smallShrink, smallSmallest });
            // Must come after values is filled, so the fold takes every setting of the section.
            Folds.Add(unfolded, values, settings.SectionOf("General"));
            // A change draws every pin again, so an edit shows as soon as it's made.
            if (IsBase)
            {
                Watch(largeShownBase);
                Watch(largeNamesShownBase);
                Watch(smallShownBase);
            }
            else
            {
                Watch(largeShown);
                Watch(largeNamesShown);
                Watch(smallShown);
            }
            // Every number setting is watched, on the base section and on following ones alike.
            foreach (ConfigEntry<int> number in new[] { largeIcons, largeNames, largeShrink, largeSmallest, smallIcons, smallShrink, smallSmallest })
            {
                Watch(number);
            }

            // Returned so a section can be made and bound in one expression.
            return this;
        }

        // For settings from before icons and names were apart: the large map's names
        // switch takes the value of its icons switch (Settings.CarryOverOnce).
        internal void CarryOverShow()
        {
            // Only the large map's switches are touched; the minimap has no names switch.
            if (IsBase)
            {
                largeNamesShownBase.Value = largeShownBase.Value;
            }
            else
            {
                largeNamesShown.Value = largeShown.Value;
            }
        }

        // Whether any setting of this section is not at its default value.
        internal bool Changed()
        {
            foreach (ConfigEntryBase setting in values)
            {
                // Compared boxed, so an int or enum at its default counts as unchanged whatever
                // its type.
                if (!Equals(setting.BoxedValue, setting.DefaultValue))
                {
                    return true;
                }
            }
            return false;
        }

        private static void Watch<T>(ConfigEntry<T> entry)
        {
            // The handler is never removed, so each entry is watched once per Bind.
            entry.SettingChanged += delegate { Drawing.RequestRedraw(); };
        }

        private static bool? Decode(Shown shown)
        {
            switch (shown)
            {
                case Shown.Hide:
                    return false;
                case Shown.Show:
                    return true;
            }
            // Shown.Follow, and any other value, decodes to null.
            return null;
        }

        // The setting's percentage; for -1, null on a following section (it takes
        // the section it follows) and 0 on the base one.
        private int? Number(ConfigEntry<int> entry)
        {
            int shown = entry.Value;
            if (shown >= 0)
            {
                return shown;
            }
            // On the base section -1 is below its range, so it is read as 0 there.
            return IsBase ? 0 : (int?)null;
        }
    }
}
