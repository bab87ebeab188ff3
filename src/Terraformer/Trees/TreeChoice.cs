using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Terraformer.Trees;

// What was chosen for one sapling, as kept between runs: the tree's name and the size it will take. Either can be left
// out, and a choice with neither is empty.
internal sealed class TreeChoice {
  internal string Tree;
  internal float? Size;

  internal bool IsEmpty { get { return string.IsNullOrEmpty(Tree) && Size == null; } }

  // The whole of what was chosen, as one setting: each sapling's name, then its tree and its size. Saplings without
  // either are left out. The tree's name isn't written where it can't be read back.
  internal static string Format(IDictionary<string, TreeChoice> choices) {
    var text = new StringBuilder();

    foreach (var entry in choices) {
      var choice = entry.Value;

      // A sapling name holding a separator is dropped whole, since its line couldn't be split
      // apart again.
      if (choice == null || choice.IsEmpty || !Plain(entry.Key)) continue;

      var bits = new List<string>();
      if (!string.IsNullOrEmpty(choice.Tree) && Plain(choice.Tree)) bits.Add("t=" + choice.Tree);
      // Invariant culture keeps the decimal point a dot, so the setting reads back the same in any
      // language; "0.####" keeps at most four decimals.
      if (choice.Size != null && TreeRules.IsNumber(choice.Size.Value)) bits.Add("s=" + choice.Size.Value.ToString("0.####", CultureInfo.InvariantCulture));
      if (bits.Count == 0) continue;

      if (text.Length > 0) text.Append(';');

      text.Append(entry.Key).Append(':').Append(string.Join(",", bits));
    }

    return text.ToString();
  }

  internal static Dictionary<string, TreeChoice> Parse(string text) {
    var choices = new Dictionary<string, TreeChoice>();
    if (string.IsNullOrEmpty(text)) return choices;

    foreach (var entry in text.Split(';')) {
      int sep = entry.IndexOf(':');
      // An entry with no colon, or with one at the start, has no sapling name and is skipped.
      if (sep <= 0) continue;

      var choice = new TreeChoice();
      foreach (var bit in entry.Substring(sep + 1).Split(',')) {
        int eq = bit.IndexOf('=');
        // A bit with nothing before its '=' is skipped; an unknown key is passed over, so a reader
        // ignores what it doesn't know.
        if (eq <= 0) continue;

        string key = bit.Substring(0, eq).Trim(), value = bit.Substring(eq + 1).Trim();
        if (key == "t" && value.Length > 0) { choice.Tree = value; continue; }

        if (key == "s" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float size)
            && TreeRules.IsNumber(size))
          choice.Size = size;
      }

      string sapling = entry.Substring(0, sep).Trim();
      // A later entry for the same sapling replaces an earlier one.
      if (sapling.Length > 0 && !choice.IsEmpty) choices[sapling] = choice;
    }

    return choices;
  }

  // A name holding one of :;,= couldn't be read back, so it is left out of the file.
  private static bool Plain(string name) {
    return !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { ':', ';', ',', '=' }) < 0;
  }
}
