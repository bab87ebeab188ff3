/*
 * Represents a key combination as one main key id plus a sorted, duplicate-free array of modifier
 * ids, with a negative main id meaning "not set". Because the constructor sorts the modifiers,
 * Same can compare two modifier sets element by element and Within can test containment in one
 * forward pass. Describe and LayerText build display text, ordering modifiers by
 * KeyCatalog.ModifierRank rather than by id and joining names with " + ".
 */
using System.Collections.Generic;
using System.Linq;

namespace SpareKeys
{
    internal readonly struct Combo
    {
        internal readonly int Main;
        internal readonly int[] Mods;
        internal Combo(int main, IEnumerable<int> mods = null)
        {
            Main = main;
            // The main key is filtered out of the modifiers, so new Combo(5, {5, 3, 3}) gets Mods
            // {3}.
            Mods = Sorted(mods == null ? null : mods.Where(id => id != main));
        }

        internal bool IsNone { get { return Main < 0; } }
        /// <summary>
        /// Every empty modifier list shares this one array, so Sorted never hands back a fresh
        /// empty array.
        /// </summary>
        internal static readonly int[] NoMods = new int[0];
        internal static readonly Combo None = new Combo(-1, null);

        internal static int[] Sorted(IEnumerable<int> ids)
        {
            if (ids == null) return NoMods;
            int[] sorted = ids.Distinct().OrderBy(id => id).ToArray();
            return sorted.Length == 0 ? NoMods : sorted;
        }

        /// <summary>
        /// Both arrays must already be in Sorted order; the same ids in another order compare
        /// unequal.
        /// </summary>
        internal static bool Same(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int index = 0; index < a.Length; index++) if (a[index] != b[index]) return false;
            return true;
        }

        /// <summary>
        /// Both arrays must be sorted ascending, and whole is walked only once. For part {2,5} and
        /// whole {1,2,4,5}, at skips 1 and matches 2, then skips 4 and matches 5, giving true; for
        /// part {3}, at stops on 4, which differs from 3, giving false.
        /// </summary>
        internal static bool Within(int[] part, int[] whole)
        {
            int at = 0;
            foreach (int id in part)
            {
                while (at < whole.Length && whole[at] < id) at++;
                if (at == whole.Length || whole[at] != id) return false;
                at++;
            }
            return true;
        }

        internal string Text { get { return IsNone ? "Not set" : Describe(Main, Mods); } }

        internal static string Describe(int main, int[] mods)
        {
            IEnumerable<string> names = mods.OrderBy(KeyCatalog.ModifierRank).Select(KeyCatalog.NameOf);
            // The modifier names come first in rank order, and the main key's name is always
            // appended last.
            return string.Join(" + ", names.Concat(new[] { KeyCatalog.NameOf(main) }).ToArray());
        }

        internal static string LayerText(int[] layer)
        {
            if (layer.Length == 0) return "nothing held";
            return string.Join(" + ", layer.OrderBy(KeyCatalog.ModifierRank).Select(KeyCatalog.NameOf).ToArray()) + " held";
        }
    }
}
