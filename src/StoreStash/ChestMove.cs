using System;
using System.Collections.Generic;
using DrareVex.Chests;

namespace StoreStash
{
    /// <summary>One move between two chests: so many of a kind, onto the stacks there only or into cells too.</summary>
    internal sealed class MoveOrder
    {
        internal Container From;
        internal Container To;
        /// <summary>The item's shared name; a name ending in "@" and a number is followed by "@-1" (any quality).</summary>
        internal string Key;
        internal int Amount;
        internal bool TopUpOnly;
    }

    /// <summary>What a run of moves came to: how many items moved, and the chests left out and why.</summary>
    internal sealed class MoveResult
    {
        internal int Moved;
        internal int ChestsInUse;
        internal int ChestsNoAnswer;
        internal int ChestsReserved;
    }

    /// <summary>
    /// Runs moves between chests this game holds (a tidy has claimed them): each order takes its kind from one chest's
    /// stacks into the other, as much as the room allows. A chest no longer held, open elsewhere, or reserved meanwhile
    /// is left alone and counted. One run at a time.
    /// </summary>
    internal static class ChestMove
    {
        internal static bool Busy { get; private set; }

        /// <summary>Runs the orders, then tells <paramref name="done"/>; false when a run is going on already.</summary>
        internal static bool Start(ChestUser user, List<MoveOrder> orders, bool useReserved, Action<MoveResult> done)
        {
            if (Busy || orders == null || done == null) return false;
            Busy = true;
            MoveResult result = new MoveResult();
            try
            {
                Run(user, orders, useReserved, result);
            }
            finally
            {
                Busy = false;
            }
            user.Guard("moving things between chests", () => done(result));
            return true;
        }

        private static void Run(ChestUser user, List<MoveOrder> orders, bool useReserved, MoveResult result)
        {
            // Each chest is judged once, the first time an order names it.
            Dictionary<Container, bool> usable = new Dictionary<Container, bool>();
            HashSet<Container> changed = new HashSet<Container>();
            foreach (MoveOrder order in orders)
            {
                if (order == null || order.Amount <= 0 || !Usable(order.From, user, useReserved, usable, result)
                    || !Usable(order.To, user, useReserved, usable, result)) continue;
                Parse(order.Key, out string name, out int quality);
                int left = order.Amount;
                // A copy of the list: moving changes the chest's own.
                foreach (ItemDrop.ItemData stack in new List<ItemDrop.ItemData>(order.From.GetInventory().GetAllItems()))
                {
                    if (left <= 0) break;
                    if (!ChestStock.Matches(stack, name, quality)) continue;
                    int moved = ChestPut.Move(order.From, order.To, stack, left, order.TopUpOnly, useReserved);
                    if (moved <= 0) continue;
                    left -= moved;
                    result.Moved += moved;
                    changed.Add(order.From);
                    changed.Add(order.To);
                }
            }
            foreach (Container chest in changed)
            {
                ChestClaims.Hold(chest);
                ZNetView view = ChestHooks.NetView(chest);
                if (view != null && view.IsValid()) ZDOMan.instance?.ForceSendZDO(view.GetZDO().m_uid);
            }
        }

        private static bool Usable(Container chest, ChestUser user, bool useReserved, Dictionary<Container, bool> usable, MoveResult result)
        {
            if (chest == null) return false;
            if (usable.TryGetValue(chest, out bool known)) return known;
            bool ok = false;
            if (ChestFinder.OpenElsewhere(chest)) result.ChestsInUse++;
            else if (!useReserved && ChestReserve.IsReserved(chest)) result.ChestsReserved++;
            else if (!ChestClaims.MayChange(chest, user)) result.ChestsNoAnswer++;
            else ok = true;
            usable[chest] = ok;
            return ok;
        }

        /// <summary>The item name and quality a key names; -1: any quality.</summary>
        internal static void Parse(string key, out string name, out int quality)
        {
            name = key ?? string.Empty;
            quality = -1;
            int at = name.LastIndexOf('@');
            if (at > 0 && int.TryParse(name.Substring(at + 1), out int level))
            {
                quality = level;
                name = name.Substring(0, at);
            }
        }
    }
}
