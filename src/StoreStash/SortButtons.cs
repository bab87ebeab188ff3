/*
 * Shows and places two Sort buttons while the inventory is open: one on the player's panel and one
 * beside an open chest's stack-all button. Update runs the checks that decide whether each button
 * is shown, and places it. Both click handlers look up their state again when clicked, then hand
 * off to Sorting inside Module.Guard. Tooltip text is rebuilt only when a settings fingerprint
 * changes or KeyChanged has flagged the key binding as new. Remove takes both buttons down.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash
{
    internal static class SortButtons
    {
        // The Sort button on the player's panel, and one beside a sortable chest's stack-all button.
        internal const float Size = 36f;
        /// <summary>
        /// Space between the chest's Sort button and the stack-all button, used by LeftOf.
        /// </summary>
        internal const float Gap = 4f;
        /// <summary>
        /// Base position of the player's button; the ButtonOffset setting is added to it on every
        /// Update.
        /// </summary>
        internal static readonly Vector2 Place = new Vector2(32f, 6f);
        /// <summary>
        /// The key's text isn't part of the tip fingerprint, so a rebinding can only reach the tips
        /// through this flag.
        /// </summary>
        internal static void KeyChanged() => keyChanged = true;

        /// <summary>
        /// The click checks Module.IsOn again, because the button can still be clicked after
        /// sorting has been turned off.
        /// </summary>
        private static readonly SortTrashButton Mine = new SortTrashButton(
            "StoreStash_SortButton", () => SortTrashPictures.Sort, 26f, () =>
            {
                Module.Guard("sorting from the button", () =>
                {
                    if (Module.IsOn) Sorting.SortMine(fromButton: true);
                });
            });

        /// <summary>
        /// The chest is looked up when the button is clicked, not taken from Update, so the click
        /// sorts whichever chest is open at that moment.
        /// </summary>
        private static readonly SortTrashButton Chest = new SortTrashButton(
            "StoreStash_ChestSortButton", () => SortTrashPictures.Sort, 26f, () =>
            {
                Module.Guard("sorting the chest from its button", () =>
                {
                    var chest = Module.IsOn ? GameHooks.OpenChest(InventoryGui.instance) : null;
                    if (chest != null) Sorting.SortChest(chest, fromButton: true);
                });
            });

        /// <summary>
        /// Starts true so the first visible frame builds both tips.
        /// </summary>
        private static bool keyChanged = true;
        private static int tipsFor = -1;
        private static string mineTip;
        private static string chestTip;

        internal static void Update()
        {
            var gui = InventoryGui.instance;
            // Every condition must hold for either button to appear; otherwise both are hidden
            // below.
            bool open = Module.IsOn && SortSettings.On.Value && SortHooks.CanSort && gui != null && InventoryGui.IsVisible();
            if (open) WriteTips();

            // The player's button is parented to gui.m_player, so it is hidden when that is
            // missing.
            if (open && SortSettings.Button.Value && gui.m_player != null)
                Mine.Show(gui, gui.m_player, new Vector2(1f, 0f), Place + SortSettings.ButtonOffset.Value, Size, mineTip);
            else Mine.Hide();

            var chest = open && SortSettings.ChestButton.Value ? GameHooks.OpenChest(gui) : null;
            // The stack-all button supplies the chest button's parent, anchor and position, so
            // without it (or its parent) there is no chest button.
            var stack = gui != null && gui.m_stackAllButton != null ? (RectTransform)gui.m_stackAllButton.transform : null;
            if (chest != null && stack != null && stack.parent != null && Sorting.Shown(chest) && Sorting.Sortable(chest))
            {
                // The chest's button goes just left of the stack-all button, under the same parent.
                var position = LeftOf(stack.anchoredPosition, stack.rect.size, stack.pivot) + SortSettings.ChestButtonOffset.Value;
                // Worked example: a stack-all button at (100, 20), size (40, 30), pivot (0.5, 0.5)
                // gives x = 100 − 20 − 4 − 18 = 58 and y = 20. The chest offset setting is added
                // after that.
                Chest.Show(gui, stack.parent, stack.anchorMin, position, Size, chestTip);
            }
            else Chest.Hide();
        }

        private static void WriteTips()
        {
            // The order's value takes the low bits and the three keep flags take bits 4–6. For
            // example, an order value of 2 with KeepHotbar and KeepFavorites gives 2 | 16 | 64 =
            // 82.
            int fingerprint = (int)SortSettings.Order.Value |
                              (SortSettings.KeepHotbar.Value ? 1 << 4 : 0) |
                              (SortSettings.KeepWorn.Value ? 1 << 5 : 0) |
                              (SortSettings.KeepFavorites.Value ? 1 << 6 : 0);
            if (!keyChanged && fingerprint == tipsFor) return;
            keyChanged = false;
            tipsFor = fingerprint;

            // The order and what it won't move are both things a player asked for,
            // and nothing else in the inventory says either.
            mineTip = "Sort (" + Settings.KeyText(SortSettings.Key.Value) + "): your inventory, " + OrderWords() + ". " + KeptWords();
            // The chest tip leaves out the kept-items sentence, because the hotbar, worn and
            // favorites settings only shape the player's own sort.
            chestTip = "Sort this chest, " + OrderWords() + ".";
        }

        internal static void Remove()
        {
            Mine.Remove();
            Chest.Remove();
        }

        // Left of the stack button's left edge by the gap, at its vertical centre; the Sort
        // button's pivot is centred, so its centre sits half its size further left.
        internal static Vector2 LeftOf(Vector2 stackPosition, Vector2 stackSize, Vector2 stackPivot) =>
            new Vector2(stackPosition.x - stackSize.x * stackPivot.x - Gap - Size / 2f,
                        stackPosition.y + stackSize.y * (0.5f - stackPivot.y));

        /// <summary>
        /// Any order not tested here, including the pack order, falls through to the last wording.
        /// </summary>
        private static string OrderWords() => SortSettings.Order.Value == SortOrderChoice.ByType
            ? "by type"
            : SortSettings.Order.Value == SortOrderChoice.ByName
                ? "by name"
                : SortSettings.Order.Value == SortOrderChoice.ByWeight
                    ? "heaviest first"
                    : SortSettings.Order.Value == SortOrderChoice.ByValue
                        ? "most valuable first"
                        : "in the pack's order (families, then progression)";

        // Naming only the settings that are on keeps the tip true whichever way they
        // are set.
        private static string KeptWords()
        {
            var kept = new List<string>();
            if (SortSettings.KeepHotbar.Value) kept.Add("the hotbar");
            if (SortSettings.KeepWorn.Value) kept.Add("what you wear");
            if (SortSettings.KeepFavorites.Value) kept.Add("your favorites");
            if (kept.Count == 0) return "Everything is sorted.";
            // Two names are joined with "and", and three become "the hotbar, what you wear and
            // your favorites".
            string names = kept.Count == 1 ? kept[0] : string.Join(", ", kept.GetRange(0, kept.Count - 1)) + " and " + kept[kept.Count - 1];
            // Plural when more than one is kept, or when favorites is the only one ("your
            // favorites stay"). Hotbar alone gives "The hotbar stays where it is."
            bool plural = kept.Count > 1 || (!SortSettings.KeepHotbar.Value && !SortSettings.KeepWorn.Value);
            // Capitalises only the first character of the joined names.
            return char.ToUpperInvariant(names[0]) + names.Substring(1) + (plural ? " stay where they are." : " stays where it is.");
        }
    }
}
