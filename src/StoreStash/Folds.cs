using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace StoreStash
{
    /// <summary>
    /// <para>The configuration's folds: settings sit under a heading in the configuration manager's list, behind a
    /// switch that opens or closes them. A fold may hold groups, each a fold of its own under it: a group's settings
    /// show only while it and every fold above it are open.</para>
    /// <para>Where the installed configuration manager redraws its list as settings change, a closed fold's settings
    /// leave the list and an open fold's return; with any other manager every setting stays visible.</para>
    /// </summary>
    internal static class Folds
    {
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";
        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);

        /// <summary>Whether the installed configuration manager hides and shows folded settings.</summary>
        internal static bool Live { get; private set; }

        /// <summary>The manager's rebuild of its list, or null where there is none.</summary>
        internal static Action RebuildList;

        private static readonly List<Fold> folds = new List<Fold>();
        private static bool decided;
        private static bool rebuildWanted;

        /// <summary>One heading: its switch, the settings under it, its groups, and the fold it sits in.</summary>
        internal sealed class Fold
        {
            internal readonly ConfigEntry<bool> Unfolded;
            internal readonly Fold Parent;
            internal readonly string Heading;
            internal readonly List<ConfigurationManagerAttributes> SettingHints = new List<ConfigurationManagerAttributes>();
            internal readonly List<Fold> Groups = new List<Fold>();
            internal ConfigurationManagerAttributes SwitchHint;

            internal Fold(ConfigEntry<bool> unfolded, Fold parent, string heading)
            {
                Unfolded = unfolded;
                Parent = parent;
                Heading = heading;
            }

            /// <summary>Whether the fold's switch is in the list: every fold above it is open.</summary>
            internal bool Reachable => Parent == null || Parent.Open;

            /// <summary>Whether the fold's settings are in the list: it and every fold above it are open.</summary>
            internal bool Open => Unfolded.Value && Reachable;
        }

        /// <summary>A fold of its own, open to begin with, over the settings given.</summary>
        internal static Fold Add(ModuleSettings settings, string section, string key, string title, int order,
            params ConfigEntryBase[] entries)
            => Make(settings, section, key, title, order, entries, null, true);

        /// <summary>A group under <paramref name="parent"/>, closed to begin with, over the settings given.</summary>
        internal static Fold AddGroup(ModuleSettings settings, string section, string key, string title, int order,
            ConfigEntryBase[] entries, Fold parent)
            => Make(settings, section, key, title, order, entries, parent, false);

        /// <summary>Puts more settings under a fold, bound elsewhere.</summary>
        internal static void AddTo(Fold fold, ConfigEntryBase[] entries)
        {
            if (fold == null) return;
            Take(fold, entries);
            Apply(fold);
        }

        /// <summary>Decides once whether folding is live, then redraws the list whenever a fold was opened.</summary>
        internal static void Tick()
        {
            if (!decided)
            {
                decided = true;
                Live = ManagerFoldsLive();
                foreach (Fold fold in folds) Apply(fold);
            }
            if (!rebuildWanted) return;
            // Cleared before the call, so a throwing rebuild is not retried every tick; one that throws is
            // dropped, and folding goes on without redrawing.
            rebuildWanted = false;
            try { RebuildList?.Invoke(); }
            catch (Exception) { RebuildList = null; }
        }

        private static Fold Make(ModuleSettings settings, string section, string key, string title, int order,
            ConfigEntryBase[] entries, Fold parent, bool open)
        {
            ConfigEntry<bool> unfolded = settings.Bind(section, key, open, title, order,
                "Opens or closes \"" + title + "\" in the settings window.");
            Fold fold = new Fold(unfolded, parent, title);
            ConfigurationManagerAttributes hint = ModuleSettings.HintsOf(unfolded);
            if (hint != null)
            {
                // The switch reads as the heading's own toggle: no name of its own, no default button.
                hint.Category = title;
                hint.HideSettingName = true;
                hint.HideDefaultButton = true;
                fold.SwitchHint = hint;
            }
            Take(fold, entries);
            folds.Add(fold);
            parent?.Groups.Add(fold);
            Apply(fold);
            unfolded.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                // Only opening asks for a redraw: its settings must come back onto the list.
                rebuildWanted |= Live && fold.Unfolded.Value;
            };
            return fold;
        }

        private static void Take(Fold fold, IEnumerable<ConfigEntryBase> entries)
        {
            foreach (ConfigEntryBase entry in entries ?? new ConfigEntryBase[0])
            {
                ConfigurationManagerAttributes hint = ModuleSettings.HintsOf(entry);
                if (hint == null) continue;
                hint.Category = fold.Heading;
                fold.SettingHints.Add(hint);
            }
        }

        /// <summary>Shows or hides a fold's settings and switch, and its groups' under it, as the folds above say.</summary>
        private static void Apply(Fold fold)
        {
            if (fold.SwitchHint != null) fold.SwitchHint.Browsable = !Live || fold.Reachable;
            bool show = !Live || fold.Open;
            foreach (ConfigurationManagerAttributes hint in fold.SettingHints) hint.Browsable = show;
            foreach (Fold group in fold.Groups) Apply(group);
        }

        private static bool ManagerFoldsLive()
        {
            // Live only for this manager at or above the set version; any other manager leaves every setting visible.
            return Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out PluginInfo manager)
                && manager != null && manager.Metadata?.Version is System.Version version && version >= LiveFrom;
        }
    }
}
