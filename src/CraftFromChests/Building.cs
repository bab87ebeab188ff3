using System.Collections.Generic;
using DrareVex.Chests;
using UnityEngine;

namespace CraftFromChests
{
    /// <summary>
    /// Building with what the chests hold: as soon as a piece is picked, the chests holding what its cost needs beyond
    /// what the player carries are asked for, so that placing isn't kept waiting; placing moves the rest out of them
    /// into the inventory, where the game's placing takes it, and a placing that fails puts it back.
    /// </summary>
    internal static class Building
    {
        private static Piece askedFor;
        private static Request request;
        /// <summary>What the last placing moved into the inventory, and from which request, until the game says whether it placed.</summary>
        private static readonly Dictionary<ItemDrop.ItemData, int> moved = new Dictionary<ItemDrop.ItemData, int>();
        private static Request movedBy;

        internal static bool On => Module.IsOn && Settings.BuildFromChests.Value;

        /// <summary>Asks the chests for the piece picked, once per piece and again after each placing.</summary>
        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            Piece piece = On && player != null && player.InPlaceMode() ? player.GetSelectedPiece() : null;
            if (piece == askedFor && (request == null || !request.Cancelled)) return;
            Drop();
            askedFor = piece;
            if (piece != null && !Free(player, piece)) request = Ask(player, piece);
        }

        /// <summary>Before the game places a piece: moves what its cost needs beyond what is carried out of the chests. False, with a message, when they can't give it.</summary>
        internal static bool BeforePlacing(Player player, Piece piece)
        {
            moved.Clear();
            movedBy = null;
            if (Free(player, piece)) return true;
            Dictionary<string, int> wanted = Short(player, piece);
            if (wanted.Count == 0) return true;
            // A request that its chests no longer cover (a chest filled or built since) is made again.
            if (piece != askedFor || request == null || request.Cancelled || request.Finished && !Covers(request, wanted))
            {
                Drop();
                askedFor = piece;
                request = Ask(player, piece);
            }
            if (!request.Finished)
            {
                Messages.Short(request, "the materials");
                return false;
            }
            Inventory inventory = player.GetInventory();
            request.Refresh();
            try
            {
                foreach (var want in wanted)
                {
                    var before = Stacks(inventory, want.Key);
                    request.MoveTo(inventory, want.Key, want.Value);
                    foreach (var stack in Stacks(inventory, want.Key))
                    {
                        before.TryGetValue(stack.Key, out int had);
                        if (stack.Value > had) moved[stack.Key] = stack.Value - had;
                    }
                }
            }
            finally
            {
                request.Send();
            }
            movedBy = request;
            // The request is used up: the next piece is asked for again.
            request = null;
            askedFor = null;
            if (Short(player, piece).Count == 0) return true;
            NotPlaced();
            Messages.Short(movedBy, "the materials");
            return false;
        }

        /// <summary>The game didn't place the piece: what was moved into the inventory for it goes back to the chests it may.</summary>
        internal static void NotPlaced()
        {
            Player player = Player.m_localPlayer;
            if (player == null || movedBy == null || moved.Count == 0) { moved.Clear(); return; }
            Inventory inventory = player.GetInventory();
            foreach (var stack in moved) movedBy.PutBack(inventory, stack.Key, stack.Value);
            moved.Clear();
            movedBy.Send();
            movedBy = null;
        }

        /// <summary>How many of the piece the player could place with what it carries and the chests give; int.MaxValue when it costs nothing.</summary>
        internal static int HowMany(Player player, Piece piece, bool leavingOne)
        {
            if (Free(player, piece)) return int.MaxValue;
            int most = int.MaxValue;
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null) continue;
                int need = requirement.GetAmount(0);
                if (need <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                int have = player.GetInventory().CountItems(name) + (leavingOne ? Stock.LeavingOneOf(name) : Stock.Of(name));
                most = Mathf.Min(most, have / need);
            }
            return most;
        }

        /// <summary>The last ones count now, or no longer: the piece is asked for again with the new allowance.</summary>
        internal static void LiftChanged() => Drop();

        internal static void Reset()
        {
            Drop();
            moved.Clear();
            movedBy = null;
        }

        private static void Drop()
        {
            if (request != null) request.Cancelled = true;
            request = null;
            askedFor = null;
        }

        private static Request Ask(Player player, Piece piece)
        {
            Dictionary<string, int> wanted = Short(player, piece);
            return Supply.Start(wanted, null);
        }

        private static bool Covers(Request asked, Dictionary<string, int> wanted)
        {
            foreach (var want in wanted) if (asked.Count(want.Key) < want.Value) return false;
            return true;
        }

        /// <summary>What the piece's cost needs beyond what the player carries, by name.</summary>
        private static Dictionary<string, int> Short(Player player, Piece piece)
        {
            var wanted = new Dictionary<string, int>();
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement == null || requirement.m_resItem == null) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                wanted.TryGetValue(name, out int already);
                wanted[name] = already + requirement.GetAmount(0);
            }
            var shortOf = new Dictionary<string, int>();
            foreach (var want in wanted)
            {
                int missing = want.Value - player.GetInventory().CountItems(want.Key);
                if (missing > 0) shortOf[want.Key] = missing;
            }
            return shortOf;
        }

        private static bool Free(Player player, Piece piece)
            => player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)
               || piece.m_resources == null || piece.m_resources.Length == 0;

        private static Dictionary<ItemDrop.ItemData, int> Stacks(Inventory inventory, string name)
        {
            var stacks = new Dictionary<ItemDrop.ItemData, int>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == name) stacks[item] = item.m_stack;
            return stacks;
        }
    }
}
