using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Equip
{
    /// <summary>
    /// Puts the player in a loadout once its items are with him: the worn pieces on (the right hand first, then the
    /// left, then the body), what the plan takes off off, what stays on back on, and each item into its saved cell.
    /// </summary>
    internal static class Dress
    {
        /// <summary>
        /// Dresses the wearer as the plan says. True once every piece that can go on is on (or in the game's queue);
        /// false while the game won't put gear on, so the caller tries again.
        /// </summary>
        internal static bool Run(EquipPlan plan, PlanInput input, IWearer w, EquipRules rules, EquipResult result,
            HashSet<ItemDrop.ItemData> stayOn, Dictionary<ItemDrop.ItemData, WornAs> offHands)
        {
            if (plan == null || w == null || w.Gone) return false;
            List<Want> wearing = new List<Want>();
            foreach (Want want in plan.Wants)
                if (want.Worn != WornAs.None && want.Have.Count > 0) wearing.Add(want);
            // The right hand before the left, the hands before the body, so the game's own hand rules see the
            // main hand filled first.
            wearing.Sort((a, b) => Order(a.Worn).CompareTo(Order(b.Worn)));
            bool toPutOn = wearing.Exists(want => !OnAlready(input, w, want.Have[0].Item, want.Worn));
            if (toPutOn && rules.Instant && !w.CanEquipNow) return false;

            // What the plan takes off comes off now, unless the exchange left it on.
            foreach (ItemDrop.ItemData item in plan.TakeOff)
                if (stayOn == null || !stayOn.Contains(item))
                    if (w.WornAs(item) != WornAs.None) w.Unequip(item, rules.Effects);

            List<string> notOn = new List<string>();
            foreach (Want want in wearing)
            {
                ItemDrop.ItemData item = want.Have[0].Item;
                if (OnAlready(input, w, item, want.Worn)) continue;
                bool on = rules.Instant ? w.Equip(item, rules.Effects) : w.QueueEquip(item);
                if (on) result.PiecesPutOn.Add(item);
                else notOn.Add(Messages.NameOf(want.First));
            }

            // What came off but had nowhere to go goes back on, where the loadout leaves its place free.
            if (stayOn != null)
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(stayOn))
                {
                    if (!w.Inventory.ContainsItem(item) || w.WornAs(item) != WornAs.None || w.Queued(item)) continue;
                    WornAs place = offHands != null && offHands.TryGetValue(item, out WornAs hand) ? hand : Matching.BodyPlace(item.m_shared.m_itemType);
                    if (place == WornAs.None || Taken(wearing, place, item.m_shared.m_itemType)) continue;
                    if (rules.Instant ? w.Equip(item, rules.Effects) : w.QueueEquip(item)) result.PiecesPutOn.Add(item);
                }

            if (rules.Places == PlacesKept.AsSaved && input?.Grid != null) PutInPlaces(plan, input.Grid, w.Inventory, rules);
            result.Equipped = result.PiecesPutOn.Count;
            foreach (string name in notOn)
                if (!result.NotPutOn.Contains(name)) result.NotPutOn.Add(name);
            return true;
        }

        /// <summary>
        /// Whether a type held in the right hand and one held in the left may be held together, as the game pairs
        /// hands: neither takes both hands.
        /// </summary>
        internal static bool Beside(ItemDrop.ItemData.ItemType right, ItemDrop.ItemData.ItemType left)
            => !Exchange.BothHands(right) && !Exchange.BothHands(left);

        private static int Order(WornAs worn) => worn == WornAs.RightHand ? 0 : worn == WornAs.LeftHand ? 1 : 2;

        /// <summary>Whether the piece is on in its place already: worn there, put away from that hand, or queued.</summary>
        private static bool OnAlready(PlanInput input, IWearer w, ItemDrop.ItemData item, WornAs place)
        {
            if (w.Queued(item)) return true;
            WornAs now = w.WornAs(item);
            if (now == WornAs.None && item == w.HiddenRight) now = WornAs.RightHand;
            if (now == WornAs.None && item == w.HiddenLeft) now = WornAs.LeftHand;
            // A hand item counts as on in either hand: the game chooses the hand by its type.
            bool hand = place == WornAs.RightHand || place == WornAs.LeftHand;
            return now == place || hand && (now == WornAs.RightHand || now == WornAs.LeftHand);
        }

        /// <summary>Whether the loadout puts something in that place, or a piece in the other hand that can't be held beside it.</summary>
        private static bool Taken(List<Want> wearing, WornAs place, ItemDrop.ItemData.ItemType type)
        {
            foreach (Want want in wearing)
            {
                if (want.Worn == place) return true;
                if (want.Template == null) continue;
                ItemDrop.ItemData.ItemType other = want.Template.m_shared.m_itemType;
                if (place == WornAs.RightHand && want.Worn == WornAs.LeftHand && !Beside(type, other)) return true;
                if (place == WornAs.LeftHand && want.Worn == WornAs.RightHand && !Beside(other, type)) return true;
            }
            return false;
        }

        /// <summary>Moves what each want has into the cells its items were saved in, as the place rules say.</summary>
        private static void PutInPlaces(EquipPlan plan, GridShape grid, Inventory inventory, EquipRules rules)
        {
            HashSet<ItemDrop.ItemData> placed = new HashSet<ItemDrop.ItemData>();
            foreach (Want want in plan.Wants)
            {
                List<ItemDrop.ItemData> have = new List<ItemDrop.ItemData>();
                foreach (Use use in want.Have)
                    if (inventory.ContainsItem(use.Item) && !placed.Contains(use.Item) && !have.Contains(use.Item)) have.Add(use.Item);
                List<LoadoutItem> homeless = new List<LoadoutItem>();
                // What already sits in one of its cells stays there.
                foreach (LoadoutItem saved in want.Items)
                {
                    if (!Places.CellFor(saved, grid, out int x, out int y))
                    {
                        if (Places.IsQuickSlot(saved)) homeless.Add(saved);
                        continue;
                    }
                    ItemDrop.ItemData there = have.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
                    if (there != null)
                    {
                        have.Remove(there);
                        placed.Add(there);
                    }
                }
                foreach (LoadoutItem saved in want.Items)
                {
                    if (have.Count == 0) break;
                    if (!Places.CellFor(saved, grid, out int x, out int y)) continue;
                    ItemDrop.ItemData item = have[0];
                    if (item.m_gridPos.x == x && item.m_gridPos.y == y) continue;
                    if (MoveTo(item, x, y, grid, inventory, rules.Taken, placed))
                    {
                        have.RemoveAt(0);
                        placed.Add(item);
                    }
                }
                // A quick-slot item without its slot goes to a free cell, the hotbar first when the rule says so.
                foreach (LoadoutItem saved in homeless)
                {
                    if (have.Count == 0) break;
                    ItemDrop.ItemData item = have[0];
                    have.RemoveAt(0);
                    placed.Add(item);
                    bool hotbar = rules.QuickSlotsWithout == QuickSlotItemsWithout.HotbarIfFree;
                    if ((item.m_gridPos.y == 0) != hotbar && FreeCell(grid, inventory, hotbar, out int x, out int y) && (y == 0) == hotbar)
                        item.m_gridPos = new Vector2i(x, y);
                }
            }
        }

        /// <summary>
        /// Moves an item into a cell: an empty one at once; a taken one by moving what is there to a free cell, or
        /// not at all when the rule says the item uses the next free cell (it stays where it landed).
        /// </summary>
        private static bool MoveTo(ItemDrop.ItemData item, int x, int y, GridShape grid, Inventory inventory, CellTaken taken, HashSet<ItemDrop.ItemData> placed)
        {
            ItemDrop.ItemData there = inventory.GetItemAt(x, y);
            if (there != null)
            {
                if (taken != CellTaken.MoveTheOtherItem || placed.Contains(there)) return false;
                // The other item takes a free cell, or, with none free, the cell the item leaves.
                if (FreeCell(grid, inventory, false, out int fx, out int fy)) there.m_gridPos = new Vector2i(fx, fy);
                else there.m_gridPos = item.m_gridPos;
            }
            item.m_gridPos = new Vector2i(x, y);
            return true;
        }

        /// <summary>The first free cell of the main rows (the hotbar first when asked), reading each row from the left.</summary>
        private static bool FreeCell(GridShape grid, Inventory inventory, bool hotbarFirst, out int x, out int y)
        {
            for (int pass = 0; pass < 2; pass++)
                for (y = 0; y < grid.Rows; y++)
                {
                    // The first pass reads only the hotbar when it comes first, else only the rows above it.
                    if ((pass == 0) != (hotbarFirst ? y == 0 : y > 0)) continue;
                    for (x = 0; x < grid.Width; x++)
                        if (inventory.GetItemAt(x, y) == null) return true;
                }
            x = y = -1;
            return false;
        }
    }

    /// <summary>The rule for whether a worn piece the loadout doesn't wear comes off in an exchange.</summary>
    internal static class ComesOff
    {
        /// <summary>
        /// Whether it comes off now: what doesn't go away always does (it is carried or kept); what goes away does
        /// when a chest takes it, the loadout puts something in its place, or the rule takes it off without a chest.
        /// </summary>
        internal static bool InExchange(bool goingAway, bool routed, bool replaced, bool offWithoutChest)
            => !goingAway || routed || replaced || offWithoutChest;

        /// <summary>
        /// Whether it goes back on when it is still with the player after the puts: it came off only for a chest
        /// that didn't take it, and nothing took its place.
        /// </summary>
        internal static bool BackOnIfStillHere(bool goingAway, bool replaced, bool offWithoutChest)
            => goingAway && !replaced && !offWithoutChest;
    }
}
