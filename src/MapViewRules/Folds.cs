/*
 * Sorts settings into sections that can be folded shut in the configuration list. Add tags each
 * setting's hint object with the heading, keeps those hints with the fold's switch, and sets them
 * browsable or not at once. Live starts false, so every setting stays shown until the first Tick
 * calls Decide, which checks the loaded manager's version and reapplies every fold. While live,
 * opening a fold sets rebuildWanted, and the next Tick asks the manager to re-read its list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace MapViewRules
{
    /// <summary>
    /// Groups settings under a heading whose switch shows or hides them, where the Configuration
    /// Manager in use is recent enough to redraw its list; with any other manager every setting stays shown.
    /// </summary>
    internal static class Folds
    {
        /// <summary>
        /// The gap in order between one section's title and the next.
        /// </summary>
        internal const int OrdersPerSection = 11;

        /// <summary>
        /// Holds the hint objects rather than the entries, so Apply only has to flip Browsable.
        /// </summary>
        private sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints = new List<ConfigurationManagerAttributes>();
            internal Fold(ConfigEntry<bool> unfolded) { Unfolded = unfolded; }
        }

        private static readonly List<Fold> folds = new List<Fold>();
        /// <summary>
        /// decided is set once by Decide. rebuildWanted is set by a switch's change handler and
        /// cleared by Tick.
        /// </summary>
        private static bool decided, rebuildWanted;
        /// <summary>
        /// Module.Resolve assigns this. Null means no rebuild is asked, and it becomes null for
        /// good after a call throws.
        /// </summary>
        internal static Action RebuildList;
        /// <summary>
        /// TitleOrder counts down from FirstTitleOrder: index 0 gives 60, and index 2 gives 60 - 22
        /// = 38.
        /// </summary>
        internal static int TitleOrder(int index)
        {
            return FirstTitleOrder - OrdersPerSection * index;
        }

        /// <summary>
        /// The switch's own hints hide its name and default button, so it reads as the heading.
        /// Apply runs at once so the starting state matches the switch.
        /// </summary>
        internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
        {
            Fold fold = new Fold(unfolded);
            ConfigurationManagerAttributes title = ModuleSettings.HintsOf(unfolded);
            title.Category = heading;
            title.HideSettingName = true;
            title.HideDefaultButton = true;
            foreach (ConfigEntryBase setting in settings)
            {
                ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(setting);
                hints.Category = heading;
                fold.SettingHints.Add(hints);
            }
            folds.Add(fold);
            Apply(fold);
            // The closure keeps this fold. A rebuild is asked for only when folds are live and the
            // fold has just been opened.
            unfolded.SettingChanged += (sender, args) => { Apply(fold); rebuildWanted |= Live && fold.Unfolded.Value; };
        }

        internal static bool Live { get; private set; }

        internal static void Tick()
        {
            // The version check runs on the first Tick, before any rebuild.
            if (!decided) Decide(ManagerFoldsLive());
            if (!rebuildWanted) return;
            rebuildWanted = false;
            // A throwing rebuild is dropped, so later Ticks don't call it again.
            try { RebuildList?.Invoke(); }
            catch (Exception) { RebuildList = null; }
        }

        internal static void Decide(bool live)
        {
            decided = true;
            Live = live;
            // Folds added after this are applied by Add itself.
            foreach (Fold fold in folds) Apply(fold);
        }

        /// <summary>
        /// While live, a closed fold hides the settings it holds; while not, every setting is shown.
        /// </summary>
        private static void Apply(Fold fold)
        {
            // For example, Live false gives shown true for every fold, while Live true with a
            // closed fold gives false.
            bool shown = !Live || fold.Unfolded.Value;
            foreach (ConfigurationManagerAttributes hints in fold.SettingHints)
                hints.Browsable = shown;
        }

        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";
        private static bool ManagerFoldsLive()
        {
            PluginInfo info;
            // A missing manager, or a null record for it, means folds are not live.
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out info) || info == null) return false;
            System.Version version = info.Metadata?.Version;
            // Version 1.1.21 gives false, and 1.1.22 or later gives true.
            return version != null && version >= LiveFrom;
        }

        internal const int FirstTitleOrder = 60;
    }
}
