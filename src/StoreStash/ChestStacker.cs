using System;
using System.Collections.Generic;
using DrareVex.Chests;

namespace StoreStash
{
    /// <summary>What a stack into chests came to: where things went, how many, and the chests left out and why.</summary>
    internal sealed class StackResult
    {
        /// <summary>The chests something went into, in the order they first took something.</summary>
        internal readonly List<Container> ChestsUsed = new List<Container>();

        /// <summary>Per chest, how many of each item (by its shared name) went in.</summary>
        internal readonly Dictionary<Container, Dictionary<string, int>> MovedInto = new Dictionary<Container, Dictionary<string, int>>();

        internal int Moved;

        /// <summary>Nothing carried was to be stacked at all.</summary>
        internal bool NoItems;

        internal int ChestsInUse;
        internal int ChestsNoAnswer;
        internal int ChestsOutOfReach;
        internal int ChestsReserved;

        internal void Count(Container chest, string name, int amount)
        {
            if (amount <= 0) return;
            Moved += amount;
            if (!MovedInto.TryGetValue(chest, out Dictionary<string, int> kinds))
            {
                MovedInto[chest] = kinds = new Dictionary<string, int>(StringComparer.Ordinal);
                ChestsUsed.Add(chest);
            }
            kinds.TryGetValue(name, out int had);
            kinds[name] = had + amount;
        }
    }

    /// <summary>
    /// Stacks what the player carries into chests by the rules: the chests that may take anything are claimed from
    /// their owners, then each stack goes into its chests a tier at a time (StackRouting), onto the stacks of its
    /// kind there and into empty cells, as the room allows. One stack runs at a time.
    /// </summary>
    internal static class ChestStacker
    {
        /// <summary>Whether a stack is running; a new one can't start until it ends.</summary>
        internal static bool Busy { get; private set; }

        /// <summary>Starts a stack into <paramref name="chests"/>; false when one is running or chests are being claimed.</summary>
        internal static bool Start(ChestUser user, StackRules rules, Container[] chests, Action<StackResult> done)
        {
            if (Busy || ChestClaims.Busy || rules == null || done == null) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            StackResult result = new StackResult();
            List<ItemDrop.ItemData> items = Carried(player, rules);
            if (items.Count == 0)
            {
                result.NoItems = true;
                user.Guard("stacking into chests", () => done(result));
                return true;
            }

            // Only the chests that could take something are claimed; the rest are left to their owners.
            List<Container> wanted = new List<Container>();
            foreach (Container chest in chests ?? new Container[0])
            {
                if (chest == null || wanted.Contains(chest)) continue;
                if (ChestFinder.OpenElsewhere(chest)) { result.ChestsInUse++; continue; }
                if (ChestClaims.CantClaim(chest, user)) { result.ChestsOutOfReach++; continue; }
                wanted.Add(chest);
            }
            wanted = Takers(items, wanted, rules);

            Busy = true;
            bool started = ChestClaims.Start(user, wanted, claim =>
            {
                try { Stack(user, rules, claim, result); }
                finally { Busy = false; }
                done(result);
            });
            if (!started) Busy = false;
            return started;
        }

        /// <summary>The chests that take at least one of the items, in the order given.</summary>
        private static List<Container> Takers(List<ItemDrop.ItemData> items, List<Container> chests, StackRules rules)
        {
            List<Inventory> contents = chests.ConvertAll(chest => chest.GetInventory());
            List<List<List<int>>> tiers = StackRouting.Tiers(items, chests, contents, rules);
            HashSet<int> taking = new HashSet<int>();
            foreach (List<List<int>> item in tiers)
                foreach (List<int> tier in item)
                    taking.UnionWith(tier);
            List<Container> takers = new List<Container>();
            for (int i = 0; i < chests.Count; i++)
                if (taking.Contains(i)) takers.Add(chests[i]);
            return takers;
        }

        /// <summary>The stacks the rules let go: the inventory's own rows, never what is worn, held or a quest's, the
        /// hotbar as set, favorites kept, trophies as set, and only the picked stack where one is picked.</summary>
        internal static List<ItemDrop.ItemData> Carried(Player player, StackRules rules)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            Inventory inventory = player.GetInventory();
            int rows = rules.AllRows ? inventory.GetHeight() : StackItems.GameRows(player);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_stack <= 0) continue;
                int row = item.m_gridPos.y;
                if (row < 0 || row >= rows) continue;
                if (ChestHooks.Worn(player, item) || item.m_equipped || ChestHooks.InHisHand(item) || item.m_shared.m_questItem) continue;
                if (rules.Pick != null && !rules.Pick(item)) continue;
                if (rules.Trophies == TrophyRule.Never && StackItems.IsTrophy(item)) continue;
                bool kept = rules.Keep != null && rules.Keep(item);
                if (row == 0)
                {
                    if (rules.Hotbar == HotbarRule.Off) continue;
                    if (rules.Hotbar == HotbarRule.UnfavoritedOnly && kept) continue;
                }
                else if (kept) continue;
                items.Add(item);
            }
            return items;
        }

        /// <summary>Puts the items into the chests the claim gave this game, by the rules, and counts what went where.</summary>
        private static void Stack(ChestUser user, StackRules rules, ClaimResult claim, StackResult result)
        {
            result.ChestsInUse += claim.InUse;
            result.ChestsNoAnswer += claim.NoAnswer;
            Player player = Player.m_localPlayer;
            if (player == null) return;

            List<Container> chests = new List<Container>();
            foreach (Container chest in claim.Held)
            {
                if (chest == null) continue;
                // What changed while the owners answered: a chest reserved or closed to the player meanwhile.
                if (!rules.Chests.UseReserved && ChestReserve.IsReserved(chest)) { result.ChestsReserved++; continue; }
                if (!ChestAccess.MayTouch(chest)) continue;
                if (!ChestClaims.MayChange(chest, user)) { result.ChestsOutOfReach++; continue; }
                chests.Add(chest);
            }

            List<ItemDrop.ItemData> items = Carried(player, rules);
            if (items.Count == 0 || chests.Count == 0) return;
            List<Inventory> contents = chests.ConvertAll(chest => chest.GetInventory());
            List<List<List<int>>> tiers = StackRouting.Tiers(items, chests, contents, rules);

            List<StackPlanner.Item> planned = items.ConvertAll(item => new StackPlanner.Item
            {
                Name = item.m_shared.m_name, Quality = item.m_quality, WorldLevel = item.m_worldLevel,
                Amount = item.m_stack, MaxStack = item.m_shared.m_maxStackSize,
            });
            List<StackPlanner.Chest> room = contents.ConvertAll(inventory =>
            {
                StackPlanner.Chest chest = new StackPlanner.Chest { Cells = inventory.GetWidth() * inventory.GetHeight() };
                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                    chest.Stacks.Add(new StackPlanner.Item
                    {
                        Name = held.m_shared.m_name, Quality = held.m_quality, WorldLevel = held.m_worldLevel,
                        Amount = held.m_stack, MaxStack = held.m_shared.m_maxStackSize,
                    });
                return chest;
            });

            Inventory from = player.GetInventory();
            foreach (StackPlanner.Put put in StackPlanner.Plan(planned, room, i => tiers[i].ConvertAll(tier => (IList<int>)tier), rules.TopUpFirst))
            {
                ItemDrop.ItemData stack = items[put.Item];
                Container chest = chests[put.Chest];
                string name = stack.m_shared.m_name;
                int moved = ChestPut.Put(chest, from, stack, put.Amount, put.TopUpOnly, rules.Chests.UseReserved);
                if (moved <= 0) continue;
                result.Count(chest, name, moved);
                ChestClaims.Hold(chest);
            }
        }
    }
}
