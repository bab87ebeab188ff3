using UnityEngine;

namespace DrareVex.Chests
{
    /// <summary>Moves a stack of items into one of your chests.</summary>
    internal static class ChestPut
    {
        /// <summary>Puts up to <paramref name="amount"/> of <paramref name="stack"/> onto the stacks
        /// already in the chest and, unless <paramref name="topUpOnly"/>, into its empty slots. Returns
        /// how much moved. Nothing moves when the chest isn't yours, is reserved (unless
        /// <paramref name="useReserved"/>), or the stack can't be moved.</summary>
        internal static int Put(Container chest, Inventory from, ItemDrop.ItemData stack, int amount,
            bool topUpOnly, bool useReserved)
        {
            // && binds tighter than ||, so a reserved chest blocks the put only while useReserved
            // is false; ownership is checked before anything else.
            if (!Mine(chest) || !useReserved && ChestReserve.IsReserved(chest)
                || !Movable(from, stack))
            {
                return 0;
            }
            return Transfer(chest.GetInventory(), from, stack, amount, topUpOnly);
        }

        /// <summary>Moves up to <paramref name="amount"/> of <paramref name="stack"/> from one of your
        /// chests into another. Nothing moves when either chest isn't yours, they are the same chest,
        /// either is reserved (unless <paramref name="useReserved"/>), or the stack can't be moved.
        /// Returns how much moved.</summary>
        internal static int Move(Container source, Container target, ItemDrop.ItemData stack,
            int amount, bool topUpOnly, bool useReserved)
        {
            // Both chests must be yours, since one loses items and the other gains them; a chest
            // moved into itself is refused before ownership is looked at.
            if (source == null || target == null || source == target || !Mine(source) || !Mine(target))
            {
                return 0;
            }
            if (!useReserved && (ChestReserve.IsReserved(source) || ChestReserve.IsReserved(target)))
            {
                return 0;
            }
            Inventory from = source.GetInventory();
            if (!Movable(from, stack))
            {
                return 0;
            }
            return Transfer(target.GetInventory(), from, stack, amount, topUpOnly);
        }

        /// <summary>Room for <paramref name="like"/> in a chest: onto its stacks there, and in its
        /// empty slots unless <paramref name="topUpOnly"/>.</summary>
        internal static int Room(Inventory into, ItemDrop.ItemData like, bool topUpOnly)
        {
            int room = FreeStackSpace(into, like);
            if (!topUpOnly)
            {
                // Each empty slot counts as one full stack; Max(1, ...) counts a slot as one item
                // when the stack size is 0 or less. Example: 3 empty slots of a 50-stack item add
                // 150.
                room += into.GetEmptySlots() * Mathf.Max(1, like.m_shared.m_maxStackSize);
            }
            return room;
        }

        /// <summary>Room left in the stacks already in a chest that <paramref name="like"/> would join:
        /// none if it doesn't stack.</summary>
        internal static int FreeStackSpace(Inventory into, ItemDrop.ItemData like)
        {
            // An item that doesn't stack never joins an existing stack, so only empty slots can
            // take it.
            if (like.m_shared.m_maxStackSize <= 1)
            {
                return 0;
            }
            int room = 0;
            foreach (ItemDrop.ItemData it in into.GetAllItems())
            {
                // Only stacks with the same name, quality and world level count, and full ones add
                // nothing. Example: stacks of 30 and 50 with a maximum of 50 give 20.
                if (it.m_shared.m_name == like.m_shared.m_name && it.m_quality == like.m_quality
                    && it.m_worldLevel == like.m_worldLevel && it.m_stack < it.m_shared.m_maxStackSize)
                {
                    room += it.m_shared.m_maxStackSize - it.m_stack;
                }
            }
            return room;
        }

        /// <summary>Adds the most that both the room in the target and the source stack allow, removes
        /// from the source what arrived, and takes back out of the target what arrived but could not
        /// be removed. Returns how much moved.</summary>
        private static int Transfer(Inventory into, Inventory from, ItemDrop.ItemData stack,
            int amount, bool topUpOnly)
        {
            // The move is capped by the request, the source stack and the target's room; zero or a
            // negative amount moves nothing.
            int move = Mathf.Min(amount, stack.m_stack);
            move = Mathf.Min(move, Room(into, stack, topUpOnly));
            if (move <= 0)
            {
                return 0;
            }
            // A copy goes in, never the source stack itself, so the source count changes only
            // through RemoveItem below.
            ItemDrop.ItemData taken = stack.Clone();
            taken.m_stack = move;
            taken.m_equipped = false;
            // Arrival is measured by counting matching items before and after the add; the result
            // is clamped to 0..move.
            int arrivedBefore = ChestStock.CountSame(into, stack);
            int arrived = 0;
            try
            {
                into.AddItem(taken);
            }
            finally
            {
                // This runs in finally, so even when AddItem throws, whatever arrived is matched
                // by a removal from the source or taken back, and the exception still propagates.
                arrived = Mathf.Clamp(ChestStock.CountSame(into, stack) - arrivedBefore, 0, move);
                if (arrived > 0)
                {
                    // The source stack may have shrunk or left its inventory meanwhile; never
                    // remove more than it now holds.
                    int removed = from.ContainsItem(stack)
                        ? Mathf.Min(stack.m_stack, arrived) : 0;
                    if (removed > 0 && !from.RemoveItem(stack, removed))
                    {
                        removed = 0;
                    }
                    // Whatever arrived but couldn't be removed from the source is taken back out
                    // of the chest, so no items are created; the result is only what both sides
                    // agree on.
                    if (removed < arrived)
                    {
                        ChestStock.TakeBack(into, taken, arrived - removed);
                        arrived = removed;
                    }
                }
            }
            return arrived;
        }

        /// <summary>
        /// A chest is yours only when your game owns its valid network object.
        /// </summary>
        private static bool Mine(Container chest)
        {
            ZNetView view = chest != null ? ChestHooks.NetView(chest) : null;
            return view != null && view.IsValid() && view.IsOwner();
        }

        /// <summary>A stack still in <paramref name="from"/> that is neither equipped, in hand, nor
        /// worn by the local player.</summary>
        private static bool Movable(Inventory from, ItemDrop.ItemData stack)
        {
            if (from == null || stack == null || stack.m_stack <= 0 || !from.ContainsItem(stack)
                || stack.m_equipped || ChestHooks.InHisHand(stack))
            {
                return false;
            }
            Player me = Player.m_localPlayer;
            // The worn check applies only when the source is the local player's own inventory;
            // with no local player, nothing counts as worn.
            return me == null || from != me.GetInventory() || !ChestHooks.Worn(me, stack);
        }
    }
}
