using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuickFix
{
    // Lets stones of the chosen kinds wear: while on, the kind's shared data uses durability and cannot be repaired, and
    // worn stacks are kept apart from whole ones. Off puts back what the game had.
    internal static class StoneWear
    {
        /// <summary>
        /// Player key under which the inventory row count is read back as text; see GameRows.
        /// </summary>
        private const string RowsKey = "invrows";

        internal static bool On => StoneKinds.AnyWears; // anything for the hooks to do?
        internal static bool Wears(ItemDrop.ItemData item) => StoneKinds.Wearing(item) != null; // is item a stone of a chosen kind?

        private static float nextSweep;

        /// <summary>
        /// Call once per frame. Wires or unwires each kind's shared data to match the module and
        /// settings, and rechecks the inventory at most once a second, or at once when a kind has
        /// just been wired.
        /// </summary>
        internal static void Follow(bool moduleOn)
        {
            // Computed before the loop, so every kind gets swept in the same call once the second
            // has passed.
            bool sweepDue = moduleOn && Time.time >= nextSweep;
            foreach (var kind in StoneKinds.All)
            {
                var shared = kind.Shared();                             // this kind's shared data; null where missing
                var target = moduleOn && Settings.StoneWears && StoneKinds.Uses(kind) ? shared : null;
                // Unwiring comes before wiring, so a kind whose shared data was swapped gets the
                // old one restored before the new one is changed.
                if (kind.Applied != null && kind.Applied != target)     // not wearing this kind any more (off, setting off, or its shared data changed)
                    PutBack(kind);
                if (target != null && kind.Applied == null)             // wearing it not yet wired (new shared, or starting to wear)
                {
                    // Stored only when the kind is first wired, so the game's own values survive
                    // calls made while it stays wired.
                    kind.HadDurability = target.m_useDurability;        // as the game set it
                    kind.CouldBeRepaired = target.m_canBeReparied;
                    target.m_useDurability = true;
                    target.m_canBeReparied = false;
                    kind.Applied = target;
                    // A newly wired kind is swept now, not when the timer comes round, so existing
                    // stacks share the changed data straight away. It stays false while the module
                    // is off.
                    sweepDue = moduleOn;
                }
                if (sweepDue && kind.Applied != null)
                    Sweep(kind, kind.Applied);
            }
            if (sweepDue)
                nextSweep = Time.time + 1f;
        }

        internal static void PutBack()
        {
            foreach (var kind in StoneKinds.All)
                PutBack(kind);
        }

        /// <summary>
        /// Restores the game's two flags on the stored shared data, then points the inventory's
        /// stacks back at it. Applied is cleared first, so a second call does nothing.
        /// </summary>
        private static void PutBack(StoneKind kind)
        {
            if (kind.Applied == null) return;
            kind.Applied.m_useDurability = kind.HadDurability;
            kind.Applied.m_canBeReparied = kind.CouldBeRepaired;
            var shared = kind.Applied;
            kind.Applied = null;
            Sweep(kind, shared);                // back to the game's stone everywhere at once
        }

        /// <summary>
        /// Points every inventory stack of the kind at shared, so a flag change on it reaches them
        /// all. Does nothing without a local player or shared data.
        /// </summary>
        internal static void Sweep(StoneKind kind, ItemDrop.ItemData.SharedData shared)
        {
            var inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inventory == null || shared == null) return;
            foreach (var it in inventory.GetAllItems())
                if (kind.Is(it) && it.m_shared != shared) it.m_shared = shared; // same reference as prefabs, never a copy
        }

        /// <summary>
        /// At least 1, so the 0.001 "worn" margin and any division by it hold even when an item
        /// reports a maximum durability of zero.
        /// </summary>
        internal static float Max(ItemDrop.ItemData stone) => Mathf.Max(1f, stone.GetMaxDurability());

        // Every stack of this kind: worn stacks first, least durability first, then the given first stack ahead of the
        // others, then the rest in inventory order
        internal static List<ItemDrop.ItemData> Stacks(Inventory inventory, StoneKind kind, ItemDrop.ItemData first)
        {
            var list = new List<ItemDrop.ItemData>();
            foreach (var it in inventory.GetAllItems())
                if (kind.Is(it) && it.m_stack > 0) list.Add(it);
            // Records each stack's index before sorting, since List.Sort is not stable. Ties then
            // keep inventory order.
            var place = new Dictionary<ItemDrop.ItemData, int>();
            for (int i = 0; i < list.Count; i++) place[list[i]] = i;    // inventory order, for ties
            list.Sort((a, b) => {
                // Anything more than 0.001 below the maximum counts as worn, so rounding on a
                // whole stack does not mark it worn.
                bool ta = a.m_durability < Max(a) - Rules.Tiny;
                bool tb = b.m_durability < Max(b) - Rules.Tiny;
                if (ta != tb) return ta ? -1 : 1;                       // worn stacks first
                if (ta && a.m_durability != b.m_durability) return a.m_durability.CompareTo(b.m_durability); // lower durability first
                bool fa = a == first, fb = b == first;                  // then the given first stack
                if (fa != fb) return fa ? -1 : 1;
                return place[a].CompareTo(place[b]);                    // and the rest in the order the inventory holds them
            });
            return list;
        }

        // Units of this kind in the inventory
        internal static int Count(Inventory inventory, StoneKind kind)
        {
            int count = 0;
            foreach (var it in inventory.GetAllItems())
                if (kind.Is(it)) count += Mathf.Max(0, it.m_stack);
            return count;
        }

        internal static List<StoneStack> Read(List<ItemDrop.ItemData> stacks)
        {
            var list = new List<StoneStack>(stacks.Count);
            // Durability is clamped to 0..Max here, so the plan never sees a value that is
            // negative or above the maximum.
            foreach (var it in stacks) list.Add(new StoneStack(it.m_stack, Mathf.Clamp(it.m_durability, 0f, Max(it))));
            return list;
        }

        // Takes cost worth of stone from the stacks as planned and sets the durability of what remains; worn stacks of more
        // than one unit are then split
        internal static bool Wear(Inventory inventory, int gameRows, StoneKind kind, ItemDrop.ItemData first, float cost)
        {
            var stacks = Stacks(inventory, kind, first);
            if (stacks.Count == 0) return false;
            // The maximum is read from the first sorted stack and used as the plan's maximum for
            // every stack.
            float max = Max(stacks[0]);
            if (!Rules.PlanWear(Read(stacks), max, cost, out var taken, out var worn)) return false;

            var shared = kind.Shared();
            for (int i = 0; i < stacks.Count; i++)
            {
                var it = stacks[i];
                for (int u = 0; u < taken[i]; u++)
                    if (!TakeOne(inventory, kind, it)) return false;
                // A stack the removals emptied is skipped. Only stacks that remain get the current
                // shared data and their planned durability.
                if (inventory.ContainsItem(it) && it.m_stack > 0)
                {
                    if (shared != null) it.m_shared = shared;
                    it.m_durability = worn[i];
                }
            }
            // Sorting again with no preferred first stack, so the split works on where the stacks
            // are after the removals.
            foreach (var it in Stacks(inventory, kind, null))              // worn stacks of more than one unit get split
                if (it.m_stack > 1 && it.m_durability < Max(it) - Rules.Tiny) SplitWorn(inventory, gameRows, kind, it);
            return true;
        }

        // Removes one unit, from stack while the inventory still holds it, otherwise from the first stack of this kind;
        // true only if the count went down by exactly one
        internal static bool TakeOne(Inventory inventory, StoneKind kind, ItemDrop.ItemData stack)
        {
            int had = Count(inventory, kind);
            if (had <= 0) return false;
            // Falls back to the first stack of the kind when the given stack is null, is gone, or
            // is another kind. The count check afterwards catches a removal that took more or
            // fewer than one unit.
            var target = stack != null && kind.Is(stack) && inventory.ContainsItem(stack) && stack.m_stack > 0
                ? stack
                : ((Func<ItemDrop.ItemData>)(() => {
                    foreach (var it in inventory.GetAllItems())
                        if (kind.Is(it) && it.m_stack > 0) return it;
                    return null;
                }))();
            return target != null && inventory.RemoveOneItem(target) && Count(inventory, kind) == had - 1;
        }

        internal static bool Worn(ItemDrop.ItemData stone) => stone.m_durability < Max(stone) - Rules.Tiny;

        // Set while a worn stack of a wearing kind is being added: the stack, its units, and how many units the game has
        // asked for so far; otherwise empty
        internal struct Adding { internal ItemDrop.ItemData Stone; internal int Units; internal int Asked; }
        private static Adding adding;

        /// <summary>
        /// Returns the previous state for EndAdd to put back, so nested adds restore the outer one.
        /// </summary>
        internal static Adding BeginAdd(ItemDrop.ItemData item)
        {
            var before = adding;
            adding = Wears(item) && Worn(item) ? new Adding { Stone = item, Units = item.m_stack } : default;
            return before;
        }
        internal static void EndAdd(Adding before) { adding = before; }

        // The stack the game should add to: the last unit of a worn stack being added gets a stack of its own, and a worn
        // stack found takes nothing more, so a whole stack with room is offered instead
        internal static ItemDrop.ItemData Chosen(Inventory inventory, string name, int quality, float worldLevel, ItemDrop.ItemData found)
        {
            if (found == null || StoneKinds.WearingNamed(name) == null) return found;
            if (adding.Stone != null)                                     // the units the game asks for, one per call,
            {                                                             // the added stone's own the last of them
                // With Units = 3, the calls with Asked 0 and 1 get a normal stack, and the call
                // with Asked 2 gets null, so that last unit gets a slot of its own.
                bool lastUnit = adding.Asked == adding.Units - 1;
                adding.Asked++;
                if (lastUnit) return null;
            }
            if (!Worn(found)) return found;
            return WholeStackWithRoom(inventory, found, name, quality, worldLevel);
        }

        // Another whole stone stack with room, or nothing, so the game makes a stack of its own
        private static ItemDrop.ItemData WholeStackWithRoom(Inventory inventory, ItemDrop.ItemData not, string name, int quality, float worldLevel)
        {
            foreach (var other in inventory.GetAllItems())
            {
                if (other == not) continue;
                if (other.m_shared.m_name == name && other.m_quality == quality && other.m_stack < other.m_shared.m_maxStackSize
                    && other.m_worldLevel == worldLevel && !Worn(other))
                    return other;
            }
            return null;
        }

        // Whether stack of item fits, its own units not counted among what its stacks take
        internal static bool CanAdd(Inventory inventory, ItemDrop.ItemData item, int stack)
        {
            if (stack <= 0) stack = item.m_stack;
            // Free cells are the grid size minus the item count, which assumes every item fills
            // exactly one cell.
            int freeCells = inventory.GetWidth() * inventory.GetHeight() - inventory.GetAllItems().Count;
            // A worn stack only ever goes into an empty cell, so it needs one free cell.
            if (Worn(item)) return freeCells >= 1;                        // a worn stack never joins another
            int room = 0;
            foreach (var it in inventory.GetAllItems())
                if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality
                    && it.m_worldLevel == item.m_worldLevel && it.m_stack < it.m_shared.m_maxStackSize && !Worn(it))
                    room += it.m_shared.m_maxStackSize - it.m_stack;
            // Example: 2 free cells with a maximum stack of 50, plus 10 room left in partly filled
            // whole stacks, gives room for 110 units.
            return room + Mathf.Max(0, freeCells) * item.m_shared.m_maxStackSize >= stack;
        }

        // Dropping onto a worn stack is refused, and so is moving a whole worn stack onto another
        internal static bool RefusesDrag(ItemDrop.ItemData onto, ItemDrop.ItemData item, int moving)
        {
            // moving below the stack size means part of a worn stack is being split off, and that
            // is allowed.
            return Worn(onto) || (Worn(item) && moving >= item.m_stack);
        }

        // Moves one unit of a worn stack to a free slot and gives it the wear, leaving the rest of the stack whole
        private static void SplitWorn(Inventory inventory, int gameRows, StoneKind kind, ItemDrop.ItemData stack)
        {
            float durability = stack.m_durability;
            int rows = Mathf.Min(gameRows, inventory.GetHeight()), width = inventory.GetWidth();
            // Only the game's rows are searched, limited to the inventory height. If none is free,
            // nothing is split.
            for (int pass = 0; pass < 2; pass++)                          // the rows below the first; only if none is free, the first row
            {
                for (int end = pass == 0 ? rows : Mathf.Min(1, rows), y = pass == 0 ? 1 : 0; y < end; y++)
                for (int x = 0; x < width; x++)
                {
                    if (inventory.GetItemAt(x, y) != null) continue;
                    int whole = stack.m_stack;
                    inventory.MoveItemToThis(inventory, stack, 1, x, y);
                    var moved = inventory.GetItemAt(x, y);
                    // The wear moves to the single unit only when the move clearly took exactly
                    // one unit. Either way, only the first free cell is tried.
                    if (moved != null && kind.Is(moved) && moved.m_stack == 1 && stack.m_stack == whole - 1)
                    {
                        moved.m_durability = durability;
                        stack.m_durability = Max(stack);
                    }
                    return;
                }
            }
        }

        internal static int GameRows(Player player)
        {
            int rows = 4;                                                 // when the player has no stored value
            if (player.TryGetUniqueKeyValue(RowsKey, out string text) && int.TryParse(text, out int value))
                rows = Mathf.Clamp(value, 1, 9);
            return rows;
        }
    }
}
