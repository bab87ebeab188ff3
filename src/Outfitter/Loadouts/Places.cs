using System;

namespace Outfitter.Loadouts
{
    /// <summary>
    /// Where a loadout item sits, asked both ways: from a grid cell to a saved
    /// place, and from a saved place back to a cell on this player's grid.
    /// </summary>
    internal static class Places
    {
        // The saved place of a grid cell, complete with its named slot. A cell
        // that is neither a row nor a slot is saved as no cell.
        internal static void Of(int x, int y, GridShape grid, LoadoutItem into)
        {
            into.Cell = CellKind.None;
            into.Column = 0;
            into.RowsUp = 0;
            into.SlotId = string.Empty;
            if (x < 0 || x >= grid.Width || y < 0) {
                return;
            }
            // Row 0 is the hotbar. The other rows are saved counted up from the bottom, so with
            // four rows y=1 is saved as RowsUp 2.
            if (y == 0) {
                into.Cell = CellKind.Hotbar;
                into.Column = x;
            } else if (y < grid.Rows) {
                into.Cell = CellKind.FromBottom;
                into.Column = x;
                // Counting from the bottom keeps an item in the same place relative to the bottom
                // row when a grid has a different number of rows.
                into.RowsUp = grid.Rows - 1 - y;
            } else {
                string id = grid.SlotAt(x, y);
                if (id != null) {
                    into.Cell = CellKind.Slot;
                    into.SlotId = id;
                }
            }
        }

        // The cell a loadout item wants on this player's grid, or false if the
        // grid hasn't that cell or slot.
        internal static bool CellFor(LoadoutItem item, GridShape grid, out int x, out int y)
        {
            x = -1;
            y = -1;
            switch (item.Cell) {
                case CellKind.Hotbar:
                    if (item.Column >= 0 && item.Column < grid.Width) {
                        x = item.Column;
                        y = 0;
                        return true;
                    }
                    return false;
                case CellKind.FromBottom: {
                    // With Rows 4, a RowsUp of 2 gives row 1. The row must be 1 or more so that a
                    // place counted up from the bottom never falls into the hotbar on a shorter
                    // grid.
                    int row = grid.Rows - 1 - item.RowsUp;
                    if (row >= 1 && item.Column >= 0 && item.Column < grid.Width) {
                        x = item.Column;
                        y = row;
                        return true;
                    }
                    return false;
                }
                case CellKind.Slot: {
                    SlotCell slot;
                    // Slots are looked up by id only, so a slot comes back wherever this grid has
                    // put it.
                    if (grid.Slots.TryGetValue(item.SlotId, out slot)) {
                        x = slot.X;
                        y = slot.Y;
                        return true;
                    }
                    return false;
                }
                default:
                    return false;
            }
        }

        // A named slot whose id starts with "Quick".
        internal static bool IsQuickSlot(LoadoutItem item)
        {
            return item.Cell == CellKind.Slot && item.SlotId.StartsWith("Quick", StringComparison.Ordinal);
        }
    }
}
