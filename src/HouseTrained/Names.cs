using System;
using System.Collections.Generic;
using System.Text;

namespace HouseTrained {
  /// <summary>
  /// A creature list setting, split on commas, semicolons or line breaks.
  /// Each entry may be a prefab name, "EvilForest", or the inspect name
  /// "Evil Forest", in any capitals.
  /// </summary>
  internal sealed class Names {
    readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

    internal static Names From(string line) {
      var list = new Names();
      if (string.IsNullOrWhiteSpace(line)) return list;
      // Empty pieces between separators are dropped, and pieces that are empty once normalised are
      // skipped below.
      foreach (var piece in line.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) {
        var name = Normal(piece);
        if (name.Length > 0) list.names.Add(name);
      }
      return list;
    }

    internal bool IsEmpty => names.Count == 0;
    internal int Count => names.Count;

    /// <summary>
    /// Whether a creature is chosen: every one when the choice is all,
    /// otherwise only a kind the list names.
    /// </summary>
    internal static bool Chooses(WhichTames which, Names list, string prefab, string token, string shown)
      => which == WhichTames.EveryTame || (list != null && list.HasAny(prefab, token, shown));

    /// <summary>Prefab name, "$token" or inspect name alike, spaces and capitals aside.</summary>
    internal bool HasAny(string prefab, string token = null, string shown = null)
      => names.Count > 0 && (Has(prefab) || Has(token) || Has(shown));

    bool Has(string name) => !string.IsNullOrEmpty(name) && names.Contains(Normal(name));

    internal static string Normal(string name) {
      if (name == null) return string.Empty;
      var value = name.Trim();
      // Only a "(Clone)" at the very end is cut, so a spawned "Boar(Clone)" matches "Boar".
      if (value.EndsWith("(Clone)", StringComparison.Ordinal)) value = value.Substring(0, value.Length - "(Clone)".Length);
      var keep = new StringBuilder(value.Length);
      foreach (var c in value) {
        switch (c) {
          // Spaces, underscores, tabs and "$" are dropped and the rest lowered, so "Evil Forest",
          // "evil_forest" and "EvilForest" all become "evilforest".
          case ' ': continue;
          case '_': continue;
        }
        switch (c) {
          case '\t': continue;
          case '$': continue;
        }
        keep.Append(char.ToLowerInvariant(c));
      }
      return keep.ToString();
    }
  }
}
