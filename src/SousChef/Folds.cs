using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace SousChef
{
    /// <summary>
    /// The folding of every part's settings under its own heading.
    ///
    /// With a configuration manager new enough to fold, a part's settings are hidden while its
    /// switch is folded away. Otherwise nothing is hidden.
    /// </summary>
    internal static class Folds
    {
        /// <summary>The first manager version that folding works with.</summary>
        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);

        /// <summary>
        /// This plugin GUID is the only one checked; any other manager never turns folding on.
        /// </summary>
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";

        private sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints =
                new List<ConfigurationManagerAttributes>();

            internal Fold(ConfigEntry<bool> unfolded) => Unfolded = unfolded;
        }

        private static readonly List<Fold> folds = new List<Fold>();

        private static bool decided;

        /// <summary>A part was unfolded while folding is live: the list wants rebuilding.</summary>
        private static bool rebuildWanted;

        /// <summary>Rebuilds the settings list on screen; null where there's none.</summary>
        internal static Action RebuildList;

        internal static bool Live { get; private set; }

        /// <summary>
        /// One part: its switch and its settings grouped under a heading, the settings hidden while
        /// the switch is folded away.
        /// </summary>
        internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
        {
            // The hint lists are filled before the SettingChanged handler is attached, so Apply
            // sees them all.
            var fold = new Folds.Fold(unfolded);

            var open = ModuleSettings.HintsOf(unfolded);
            if (open != null)
            {
                open.Category = heading;
                // The switch row shows only the drawn heading, without a name or default button.
                open.HideSettingName = true;
                open.HideDefaultButton = true;
            }

            foreach (var setting in settings)
            {
                var attributes = ModuleSettings.HintsOf(setting);
                if (attributes != null)
                {
                    attributes.Category = heading;
                    fold.SettingHints.Add(attributes);
                }
            }

            folds.Add(fold);
            // Runs at once, but until Decide the Live flag is false, so everything stays shown.
            Apply(fold);

            unfolded.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                // Only unfolding asks for a rebuild; folding relies on Browsable alone.
                rebuildWanted |= Live && fold.Unfolded.Value;
            };
        }

        internal static void Tick()
        {
            // Decided on the first tick rather than at load, so the manager plugin has had time to
            // be loaded.
            if (!decided)
                Decide(ManagerFoldsLive());

            if (rebuildWanted)
            {
                rebuildWanted = false;
                // The rebuild runs on the tick, not inside the change handler, so it happens
                // outside the manager's own drawing.
                try { RebuildList?.Invoke(); }
                catch (Exception)
                {
                    // A rebuild that failed isn't tried again.
                    RebuildList = null;
                }
            }
        }

        private static void Decide(bool live)
        {
            decided = true;
            Live = live;
            foreach (var fold in folds)
                Apply(fold);
        }

        private static void Apply(Fold fold)
        {
            // Without live folding every setting is shown, whatever its switch says.
            bool show = !Live || fold.Unfolded.Value;
            foreach (var hints in fold.SettingHints)
                hints.Browsable = show;
        }

        /// <summary>
        /// True when the configuration manager is loaded and its plugin version is at least
        /// <see cref="LiveFrom"/>.
        /// </summary>
        private static bool ManagerFoldsLive()
        {
            // A missing or null plugin entry means no folding.
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out var info) || info == null)
                return false;

            var version = info.Metadata?.Version;
            return version != null && version >= LiveFrom;
        }
    }
}
