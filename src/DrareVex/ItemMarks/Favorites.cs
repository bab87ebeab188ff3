using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace DrareVex.ItemMarks
{
    internal static class Favorites
    {
        // The favorites file of HexQuickStackStorage, in the same folder, which can be taken in once.
        internal const string HexFile = "HexQuickStackStorage.favorites.txt";

        internal static readonly MarkList List = new MarkList("favorites", "favorites, the items quick stack leaves with you (and sorting and trash leave where they are).");

        internal static bool IsFavorite(ItemDrop.ItemData item)
        {
            return List.Has(item);
        }

        /// <summary>
        /// Returns the count of names added, or -1 when the file was taken before, is absent,
        /// unreadable or couldn't be saved.
        /// </summary>
        internal static int ImportFromHex()
        {
            return List.Import(Path.Combine(MarkList.Folder(), HexFile), HexFile);
        }
    }
}
