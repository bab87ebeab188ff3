using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace Hoarstone
{
    /// <summary>
    /// <para>The configuration's folds: settings sit under a heading in the configuration manager's list, behind a
    /// switch that opens or closes them.
    /// </para>
    /// <para>Where the installed configuration manager redraws its list as settings change, a closed fold's settings
    /// leave the list and an open fold's return; with any other manager every setting stays visible.
    /// See <see cref="Live"/>.</para>
    /// </summary>
    internal static class Folds
    {
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";
        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);

        /// <summary>Whether the installed configuration manager hides and shows folded settings.</summary>
        internal static bool Live { get; private set; }

        internal static System.Action RebuildList;

        private static readonly List<Fold> folds = new List<Fold>();
        private static bool decided;
        private static bool rebuildWanted;

        /// <summary>Decides once whether folding is live, then redraws the list whenever a fold was opened.</summary>
        internal static void Tick()
        {
            // The manager's presence is checked on the first tick rather than at registration, so
            // every fold added before then is reapplied once the answer is known.
            if (!decided) { Decide(ManagerFoldsLive()); }

            if (rebuildWanted)
            {
                // Cleared before the call, so a throwing rebuild is not retried on every tick.
                rebuildWanted = false;
                // A rebuild that throws drops the callback for good, so later ticks no longer try
                // it and folding goes on without redrawing.
                try { RebuildList?.Invoke(); }
                catch (Exception) { RebuildList = null; }
            }
        }

        private static void Decide(bool live)
        {
            decided = true;
            Live = live;
            foreach (var fold in folds) { Apply(fold); }
        }

        internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
        {
            var fold = new Fold(unfolded);

            var hint = ModuleSettings.HintsOf(unfolded);
            if (hint != null)
            {
                // The switch itself stays visible under the heading with no name or default
                // button, so it reads as the heading's toggle.
                hint.Category = heading;
                hint.HideSettingName = true;
                hint.HideDefaultButton = true;
            }

            foreach (var setting in settings)
            {
                var settingHint = ModuleSettings.HintsOf(setting);
                if (settingHint != null)
                {
                    settingHint.Category = heading;
                    fold.SettingHints.Add(settingHint);
                }
            }

            folds.Add(fold);
            // Applied at once so a fold registered closed starts hidden when folding is already
            // live.
            Apply(fold);

            unfolded.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                // Only opening asks for a redraw; closing just marks the settings not browsable.
                rebuildWanted |= Live && fold.Unfolded.Value;   // opening a fold needs its settings back on the list
            };
        }

        /// <summary>Where the manager folds live, a closed fold's settings are hidden from the list; otherwise they stay
        /// visible.
        /// </summary>
        private static void Apply(Fold fold)
        {
            bool show = !Live || fold.Unfolded.Value;
            foreach (var hint in fold.SettingHints) { hint.Browsable = show; }
        }

        private static bool ManagerFoldsLive()
        {
            PluginInfo manager;
            // Live only for this manager at or above the set version; any other manager, or a
            // missing or unreadable version, leaves every setting visible.
            return Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out manager)
               && manager != null
               && manager.Metadata?.Version is System.Version v && v >= LiveFrom;
        }

        private sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints = new List<ConfigurationManagerAttributes>();
            internal Fold(ConfigEntry<bool> unfolded) { Unfolded = unfolded; }
        }
    }
}
