using System.Collections.Generic;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// Which cells a player's grid has: Width by Rows proper cells, and up to
    /// Height rows in all, the extra ones holding only named slots.
    /// </summary>
    internal sealed class GridShape
    {
        internal int Width = 8;
        internal int Rows = 4;
        /// <summary>
        /// Height counts the proper rows too: with Rows 4 and Height 6 there are two extra rows,
        /// and those hold only slots.
        /// </summary>
        internal int Height = 4;
        internal readonly Dictionary<string, SlotCell> Slots = new Dictionary<string, SlotCell>();

        // The named slot at a cell, or null.
        internal string SlotAt(int x, int y)
        {
            // This is a linear search; a cell with two slots gives whichever the dictionary lists
            // first.
            foreach (KeyValuePair<string, SlotCell> slot in Slots) {
                if (slot.Value.X == x && slot.Value.Y == y) {
                    return slot.Key;
                }
            }
            return null;
        }

        // True if a cell can hold an item: a proper cell everywhere, and on the
        // extra rows only for a slot.
        internal bool Usable(int x, int y)
        {
            // With Width 8, Rows 4 and Height 5, cell (3,4) is usable only if a slot sits there,
            // and (8,0) never is.
            return x >= 0 && x < Width && y >= 0 && (y < Rows || y < Height && SlotAt(x, y) != null);
        }
    }
}
