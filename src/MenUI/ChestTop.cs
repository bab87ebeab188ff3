using UnityEngine.UI;

namespace MenUI
{
    /// <summary>
    /// Opens a container's window at its top row: when one is newly shown, its grid is scrolled to the top and the
    /// gamepad's selection put on the top row, once per opening, so scrolling is the player's after that.
    /// </summary>
    internal static class ChestTop
    {
        // The container whose opening has been seen, so each opening is handled once; null while none is open.
        private static Container seen;

        internal static void AfterFrame(bool on)
        {
            Container chest = GameHooks.OpenChest(out InventoryGrid grid, out bool panelUp);
            if (chest == null || !panelUp)
            {
                // Closed, so the next time it is shown is a new opening.
                seen = null;
                return;
            }

            // A compared reference, so another chest opened straight after this one counts as a new opening.
            if ((object) chest == (object) seen)
            {
                return;
            }

            seen = chest;

            // An opening seen while off is left as the game has it, and isn't taken up later when switched on.
            if (!on || !Settings.ChestsOpenAtTop.Value || grid == null)
            {
                return;
            }

            ScrollRect scroll = grid.GetComponentInParent<ScrollRect>();
            if (scroll != null)
            {
                scroll.verticalNormalizedPosition = 1f;     // the top
            }

            grid.SetSelection(new Vector2i(0, 0));
        }
    }
}
