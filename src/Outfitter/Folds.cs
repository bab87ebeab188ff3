using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace Outfitter;

/// <summary>
/// Categories that fold in the configuration manager. Each fold is a bool setting filed under its heading as the
/// category's toggle; while it is shut, the settings filed under that heading are marked not browsable.
///
/// Folding is live only with a manager new enough to draw the toggle as one button. With any other, or with none, every
/// setting stays shown.
/// </summary>
internal static class Folds
{
    // The plugin GUID of the manager that folds from LiveFrom on.
    private const string LiveManagerGuid = "_shudnal.ConfigurationManager";

    // The first version of that manager that folds.
    private static readonly System.Version LiveFrom = new(1, 1, 22);

    /// <summary>
    /// Every fold ever added, kept so that Decide can re-apply them once Live is known.
    /// </summary>
    private static readonly List<Fold> folds = new();

    private static bool decided;
    private static bool rebuildWanted;

    // Held as a request rather than called from the drawer: the press that flips a fold happens inside the drawer, and the
    // rebuild runs on the next tick.
    internal static System.Action RebuildList;

    /// <summary>
    /// Whether the installed manager is one that folds.
    /// </summary>
    internal static bool Live { get; private set; }

    // Decides once, on the first tick, whether folding is live, and runs a rebuild asked for since the last tick. A rebuild
    // that throws is not tried again.
    internal static void Tick()
    {
        if (!decided)
        {
            // Called from the first tick rather than at Add, so managers loaded after this module
            // are still seen.
            Decide(ManagerFoldsLive());
        }

        if (rebuildWanted)
        {
            // Cleared before the call, so a throwing rebuild is not asked for again on every tick.
            rebuildWanted = false;

            try
            {
                RebuildList?.Invoke();
            }
            catch (System.Exception)
            {
                // Dropping the action stops later rebuilds; folds still hide and show their
                // settings.
                RebuildList = null;
            }
        }
    }

    private static void Decide(bool live)
    {
        decided = true;
        Live = live;
        foreach (Fold fold in folds)
        {
            Apply(fold);
        }
    }

    internal static void Add(ConfigEntry<bool> unfolded, System.Collections.Generic.IEnumerable<ConfigEntryBase> settings, string heading)
    {
        Fold fold = new(unfolded);
        // A fold toggle without manager hints still folds its settings but keeps its own name and
        // default button.
        ConfigurationManagerAttributes folder = ModuleSettings.HintsOf(unfolded);
        if (folder != null)
        {
            folder.Category = heading;

            // The toggle's button names the category itself.
            folder.HideSettingName = true;
            folder.HideDefaultButton = true;
        }

        foreach (ConfigEntryBase setting in settings)
        {
            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(setting);
            // Settings without hints cannot be hidden and are left out of the fold.
            if (hints == null) continue;

            hints.Category = heading;
            fold.SettingHints.Add(hints);
        }

        folds.Add(fold);

        // Applied at once, with Live still false before the first tick, so every setting shows
        // until Decide runs.
        Apply(fold);
        unfolded.SettingChanged += (_, _) =>
        {
            Apply(fold);

            // An opened fold asks the list to be rebuilt on the next tick.
            rebuildWanted |= Live && fold.Unfolded.Value;
        };
    }

    private sealed class Fold
    {
        internal readonly ConfigEntry<bool> Unfolded;
        internal readonly List<ConfigurationManagerAttributes> SettingHints = new();

        internal Fold(ConfigEntry<bool> unfolded) => Unfolded = unfolded;
    }

    private static void Apply(Fold fold)
    {
        // While folding is not live every setting stays browsable, whatever the toggle holds.
        bool open = !Live || fold.Unfolded.Value;
        foreach (ConfigurationManagerAttributes hints in fold.SettingHints)
        {
            hints.Browsable = open;
        }
    }

    private static bool ManagerFoldsLive()
    {
        // An older version of the manager, or none at all, keeps folding off.
        if (Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out PluginInfo info) && info != null)
        {
            System.Version version = info.Metadata?.Version;
            if (version != null && version >= LiveFrom) return true;
        }

        return false;
    }
}
