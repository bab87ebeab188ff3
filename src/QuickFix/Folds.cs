/*
 * Hides a section's settings in the configuration manager until that section's toggle is on, but
 * only once a manager that rebuilds its list live has been found; until then, and without one,
 * every setting stays browsable. Add tags the toggle and the section's settings with the heading
 * and applies the current state at once. Tick runs each frame: its first call decides liveness and
 * re-applies every fold added so far, and later calls run RebuildList when a toggle has just been
 * unfolded.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace QuickFix
{
    // Sections of settings that fold under a toggle. They fold only when a settings manager that
    // rebuilds its list live is installed; otherwise every setting stays shown.
    internal static class Folds
    {
        const string LiveManagerGuid = "_shudnal.ConfigurationManager";
        static readonly System.Version LiveFrom = new System.Version(1, 1, 22);
        static readonly List<Fold> folds = new List<Fold>();
        /// <summary>
        /// Set on the first Tick; liveness is checked only once, so a manager that loads later is
        /// not noticed.
        /// </summary>
        static bool decided;
        static bool rebuildWanted;
        internal static Action RebuildList;

        internal static bool Live { get; private set; }

        internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
        {
            Fold fold = new Fold(unfolded);
            DrareVex.Kit.ConfigurationManagerAttributes toggleHints = DrareVex.Kit.ModuleSettings.HintsOf(unfolded);
            if (toggleHints != null)
            {
                toggleHints.Category = heading;
                toggleHints.HideSettingName = true;
                toggleHints.HideDefaultButton = true;
            }
            foreach (ConfigEntryBase setting in settings)
            {
                DrareVex.Kit.ConfigurationManagerAttributes hints = DrareVex.Kit.ModuleSettings.HintsOf(setting);
                if (hints == null)
                    continue;
                hints.Category = heading;
                fold.SettingHints.Add(hints);
            }
            folds.Add(fold);
            Apply(fold);
            unfolded.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                // Only unfolding while Live asks for a list rebuild; folding again just clears
                // Browsable. The next Tick consumes the flag.
                rebuildWanted |= Live && fold.Unfolded.Value;
            };
        }

        internal static void Tick()
        {
            if (!decided)
                Decide(ManagerFoldsLive());
            if (!rebuildWanted)
                return;
            rebuildWanted = false;
            try
            {
                if (RebuildList != null)
                    RebuildList();
            }
            catch (Exception)
            {
                // A rebuild that throws is dropped for good, so later unfolds only change
                // Browsable.
                RebuildList = null;
            }
        }

        static void Decide(bool live)
        {
            decided = true;
            Live = live;
            foreach (Fold fold in folds)
                Apply(fold);
        }

        static void Apply(Fold fold)
        {
            // Without a live manager everything is shown; for example, Live true with the toggle
            // off gives shown false.
            bool shown = !Live || fold.Unfolded.Value;
            foreach (DrareVex.Kit.ConfigurationManagerAttributes hints in fold.SettingHints)
                hints.Browsable = shown;
        }

        static bool ManagerFoldsLive()
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out info) || info == null)
                return false;
            System.Version version = info.Metadata != null ? info.Metadata.Version : null;
            // A plugin with this GUID but no metadata, or a version below 1.1.22, counts as not
            // live.
            return version != null && version >= LiveFrom;
        }

        sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<DrareVex.Kit.ConfigurationManagerAttributes> SettingHints = new List<DrareVex.Kit.ConfigurationManagerAttributes>();

            internal Fold(ConfigEntry<bool> unfolded)
            {
                Unfolded = unfolded;
            }
        }
    }
}
