using System;

namespace Terraformer.Trees;

// One build bar line, rebuilt only when something on it changed: the sapling, the tree, the size or whether it locks.
internal sealed class BarCache {
  private int index = -1;
  private object sapling;
  private float? size;
  private bool locks;
  private string text;

  // The line to use next, either made by the caller or built from the tree's numbers.
  internal string Get(object forSapling, int forIndex, float? forSize, bool forLocks, Func<string> make) {
    if (Stale(forSapling, forIndex, forSize, forLocks)) text = make();
    return text;
  }

  internal string Get(object forSapling, int forIndex, float? forSize, bool forLocks,
                      string treeShown, int count, float min, float max) {
    if (Stale(forSapling, forIndex, forSize, forLocks))
      text = TreeRules.BarText(treeShown, forIndex, count, forSize, min, max, forLocks);

    return text;
  }

  private bool Stale(object forSapling, int forIndex, float? forSize, bool forLocks) {
    // The sapling is compared by reference, so a different sapling object rebuilds the line even
    // when everything else matches.
    if (text != null && ReferenceEquals(forSapling, sapling) && forIndex == index && forSize == size && forLocks == locks)
      return false;

    sapling = forSapling; index = forIndex; size = forSize; locks = forLocks;
    return true;
  }
}
