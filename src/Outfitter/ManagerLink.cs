using System.Runtime.CompilerServices;
using BepInEx;

namespace Outfitter;

/// <summary>
/// Where the configuration manager is reached, through Jotunn's ConfigManagerUtils: its own plugin and its list
/// rebuild. Every call is guarded and fails safe to null.
/// </summary>
internal static class ManagerLink
{
    private static bool broken;

    /// <summary>
    /// The manager's list rebuild, or null where it cannot be reached.
    /// </summary>
    internal static System.Action Rebuild()
    {
        try
        {
            // Any failure to reach Jotunn, including a missing assembly, gives null, so folds open
            // with no rebuild.
            return RebuildFromJotunn();
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The manager's own plugin, or null. After one failure it is not asked again.
    /// </summary>
    internal static BaseUnityPlugin Plugin()
    {
        // Unlike Rebuild, this is called on draws, so a failure is cached to avoid throwing every
        // frame.
        if (broken)
        {
            return null;
        }

        try
        {
            return PluginFromJotunn();
        }
        catch (System.Exception)
        {
            broken = true;
            return null;
        }
    }

    // Kept out of the methods that use them and never inlined, so Jotunn is only resolved when these run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static System.Action RebuildFromJotunn() => Jotunn.Utils.ConfigManagerUtils.BuildSettingList;

    /// <summary>
    /// Resolving Jotunn fails only inside these calls, where the callers' catch can handle it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static BaseUnityPlugin PluginFromJotunn() => Jotunn.Utils.ConfigManagerUtils.Plugin;
}
