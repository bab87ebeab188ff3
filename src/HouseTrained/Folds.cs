/*
 * Hides each group's settings in the configuration manager until that group's header toggle is on,
 * but only once a manager able to fold rows is found. Add records each group and sets its setting
 * hints. Tick, called repeatedly, decides once whether folding is live, reapplies every group, and
 * then invokes RebuildList after a group was opened. Until that decision Live is false, so every
 * setting stays browsable.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace HouseTrained;

/// <summary>
/// Which list entries wait behind their header, and the entries one of FoldDrawer's rows works for.
/// </summary>
internal static class Folds
{
    private const string LiveManagerGuid = "_shudnal.ConfigurationManager";
    /// <summary>
    /// Folding is live only from this manager version up, so 1.1.21 leaves every setting shown.
    /// </summary>
    private static readonly System.Version LiveFrom = new(1, 1, 22);
    private static readonly List<Fold> folds = new();
    private static bool decided;

    private static bool rebuildWanted;
    internal static Action RebuildList;

    internal static bool Live { get; private set; }

    internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
    {
        var fold = new Fold(unfolded);

        // The toggle is shown under the heading without its name or default button, so only the
        // header row appears.
        var folded = ModuleSettings.HintsOf(unfolded);
        if (folded != null)
        {
            folded.Category = heading;
            folded.HideSettingName = true;
            folded.HideDefaultButton = true;
        }

        foreach (var setting in settings)
        {
            var hint = ModuleSettings.HintsOf(setting);
            // A setting without hints cannot be hidden, so it stays out of the fold.
            if (hint == null) continue;

            hint.Category = heading;
            fold.SettingHints.Add(hint);
        }

        folds.Add(fold);
        Apply(fold);

        unfolded.SettingChanged += delegate
        {
            Apply(fold);
            // Only opening a fold while live asks for a rebuild; closing one only hides its
            // settings.
            rebuildWanted |= Live && fold.Unfolded.Value;
        };
    }

    /// <summary>Decides once whether folds are live, and rebuilds the manager's list when a fold opened.</summary>
    internal static void Tick()
    {
        if (!decided) Decide(ManagerFoldsLive());

        if (!rebuildWanted) return;

        rebuildWanted = false;
        // A rebuild callback that throws is dropped, so later opens no longer try it.
        try { RebuildList?.Invoke(); }
        catch (Exception) { RebuildList = null; }
    }

    private static void Decide(bool live)
    {
        decided = true;
        Live = live;
        foreach (var fold in folds) Apply(fold);
    }

    private static void Apply(Fold fold)
    {
        var shown = !Live || fold.Unfolded.Value;
        foreach (var hint in fold.SettingHints)
            hint.Browsable = shown;
    }

    private static bool ManagerFoldsLive()
    {
        if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out var info) || info == null) return false;

        var version = info.Metadata?.Version;
        return version != null && version >= LiveFrom;
    }

    private sealed class Fold
    {
        internal readonly ConfigEntry<bool> Unfolded;
        internal readonly List<ConfigurationManagerAttributes> SettingHints = new();
        internal Fold(ConfigEntry<bool> unfolded) { Unfolded = unfolded; }
    }
}
