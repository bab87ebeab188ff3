using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace HouseTrained {
  /// <summary>
  /// Reaches Jotunn's configuration manager helpers, each through a method
  /// of its own. The mod then goes on without them when Jotunn cannot be
  /// resolved.
  /// </summary>
  internal static class ManagerLink {
    static bool broken;

    /// <summary>
    /// The manager's own rebuild of its list, or null when the manager is
    /// absent.
    /// </summary>
    internal static Action Rebuild() {
      try {
        // Any failure to reach Jotunn, including a load failure, gives null and the list rebuild
        // is skipped.
        return RebuildFromJotunn();
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>The plugin the manager edits, or null when the manager is absent.</summary>
    internal static BaseUnityPlugin Plugin() {
      // After one failure the lookup is never tried again, so a missing assembly costs a single
      // exception.
      if (broken) return null;
      try {
        return PluginFromJotunn();
      } catch (Exception) {
        broken = true;
        return null;
      }
    }

    // Jotunn's own method, in a method of its own: the call resolves the
    // assembly only when it runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Action RebuildFromJotunn() => Jotunn.Utils.ConfigManagerUtils.BuildSettingList;

    /// <summary>
    /// Kept out of line for the same reason: inlining would pull the Jotunn reference into the
    /// caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static BaseUnityPlugin PluginFromJotunn() => Jotunn.Utils.ConfigManagerUtils.Plugin;
  }
}
