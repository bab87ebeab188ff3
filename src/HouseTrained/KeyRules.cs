using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained {
  /// <summary>
  /// How a key's input path is matched to a binding of the game. Also which
  /// of the game's own buttons lie on a key by default.
  /// </summary>
  internal static class KeyRules {
    /// <summary>
    /// Whether a bound action path and the path a key emits are the same
    /// binding. Empty paths never match, nor do paths that end in "/None".
    /// </summary>
    internal static bool SamePath(string bound, string key) {
      // Blank paths never match, so a key with no path shares no buttons.
      if (string.IsNullOrWhiteSpace(bound) || string.IsNullOrWhiteSpace(key)) return false;
      var a = bound.Trim();
      var b = key.Trim();
      return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase)
        && !a.EndsWith("/None", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The names of the game's own buttons on a key by default. They are
    /// used when the game's bindings cannot be read. The list is empty for a
    /// key no button holds by default.
    /// </summary>
    internal static IEnumerable<string> DefaultButtons(KeyCode key) {
      switch (key) {
        case KeyCode.Q: return new[] { "AutoRun", "TabLeft" };
        case KeyCode.E: return new[] { "Use", "TabRight" };
        case KeyCode.F: return new[] { "GP" };
        case KeyCode.R: return new[] { "Hide" };
        case KeyCode.X: return new[] { "Sit" };
        case KeyCode.V: return new[] { "AutoPickup" };
        case KeyCode.C: return new[] { "ToggleWalk" };
        case KeyCode.G: return new[] { "OpenRadial" };
        case KeyCode.T: return new[] { "OpenEmote" };
        default: return System.Array.Empty<string>();
      }
    }
  }
}
