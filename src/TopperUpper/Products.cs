using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Chests;
using DrareVex.Kit;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper
{
    // Puts the finished goods lying at a station's output into chests nearby. Stations that can hand over their own
    // goods are told to do so first.
    internal static class Products
    {
        // How far from a station's output its goods are looked for.
        internal const float Reach = 1.5f;

        #region putting goods away

        // Only on this game's own fed stations, with nothing left to catch up, and not while a rival mod is around.
        internal static void Look(Fed fed, float now)
        {
            // Pending catch-ups come first so goods aren't moved while the station's state is
            // still being brought up to date.
            if (!Settings.FeedStations.Value || Rivals.Any || !fed.Mine || !Stations.Feedable(fed) || !Stations.IsFed(fed)
                || CatchUps.Pending(fed)) return;

            ZDO zdo = fed.Zdo;

            // A finished fermenter is tapped, a smelter that stacks its output empties early, and a full beehive or
            // sap collector is emptied.
            switch (fed.Component)
            {
                case Fermenter kiln:
                    if (Settings.TapFermenter.Value && FermenterReady(kiln, zdo))
                    {
                        // Counted before the tap, while the ZDO still holds the content that says
                        // what was produced.
                        Fermenter.ItemConversion running = Stations.ConversionOf(kiln, zdo.GetInt(ZDOVars.s_content, 0));
                        if (running?.m_to != null) Counts.NoteTap(running.m_to.m_itemData.m_shared.m_name, running.m_producedItems);
                        fed.View.InvokeRPC("RPC_Tap", Array.Empty<object>());
                    }
                    break;
                case Smelter smelter:
                    // Only a smelter that spawns its output as a stack, and only when something
                    // has been processed.
                    if (smelter.m_spawnStack && Settings.EmptyWindmillEarly.Value && zdo.GetInt(ZDOVars.s_spawnAmount, 0) > 0)
                        fed.View.InvokeRPC("RPC_EmptyProcessed", Array.Empty<object>());
                    break;
                case Beehive hive:
                    // A max of 0 would make any level count as full, so such hives and collectors
                    // are never emptied.
                    if (hive.m_maxHoney > 0 && zdo.GetInt(ZDOVars.s_level, 0) >= hive.m_maxHoney)
                        fed.View.InvokeRPC("RPC_Extract", Array.Empty<object>());
                    break;
                case SapCollector collector:
                    if (collector.m_maxLevel > 0 && zdo.GetInt(ZDOVars.s_level, 0) >= collector.m_maxLevel)
                        fed.View.InvokeRPC("RPC_Extract", Array.Empty<object>());
                    break;
            }

            Transform output = Stations.OutputOf(fed);
            if (output == null) return;

            HashSet<string> products = Stations.ProductsOf(fed);

            // The station's own products lying at its output, once they've lain there for WaitBeforePutting seconds.
            List<ItemDrop> ready = new List<ItemDrop>();
            // Game time, not Time.time, since spawn times on the ZDO are stored as DateTime ticks.
            DateTime time = ZNet.instance.GetTime();
            foreach (ItemDrop drop in Lying.At(output.position, Reach))
            {
                ZNetView view = drop.GetComponent<ZNetView>();
                // Only drops that are ours, can be picked up and are this station's own products;
                // anything else lying there stays.
                if (!GroundPut.Ours(drop, view) || !drop.m_autoPickup || drop.m_itemData.m_shared == null
                    || !products.Contains(drop.m_itemData.m_shared.m_name)) continue;

                long spawned = view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
                // A spawn time of 0 means unknown, so such a drop counts as ready at once.
                if (spawned > 0L && (time - new DateTime(spawned)).TotalSeconds < Settings.WaitBeforePutting.Value) continue;

                ready.Add(drop);
            }

            if (ready.Count == 0) return;

            PutAway(fed, ready, null);
        }

        // Puts a station's goods away one kind at a time. They go into its linked output chests as far as the plan
        // says, and the rest into the chests in reach, linked ones excepted. `leftByChoice` gets the kinds that the
        // plan leaves on the ground.
        internal static void PutAway(Fed fed, List<ItemDrop> ready, HashSet<string> leftByChoice = null)
        {
            // The linked output chests are taken out of the general pass below, so goods never go
            // into them outside the plan.
            Links.Resolve(fed, out List<Container> links, out List<Container> outputs);

            StowResult moved = new StowResult();
            List<Container> everyone = null;
            foreach (IGrouping<string, ItemDrop> group in ready.GroupBy(drop => drop.m_itemData.m_shared.m_name))
            {
                List<ItemDrop> drops = group.ToList();

                // The plan works on the whole group's count: for example, three drops of 20, 20
                // and 10 ask for 50.
                OutputPlan plan = OutputChoice.Decide(drops.Sum(drop => drop.m_itemData.m_stack), outputs.Count > 0,
                    LinkedRoom(outputs, group.Key), Settings.NoLinkedOutput.Value,
                    Settings.LinkedOutputFull.Value);
                if (plan.Leave > 0) leftByChoice?.Add(group.Key);
                if (plan.IntoLinked > 0)
                {
                    Vector3 at = fed.Position;
                    // Nearest linked chest first.
                    List<Container> envelopes = outputs.OrderBy(chest => (chest.transform.position - at).sqrMagnitude).ToList();
                    StackRules rules = Stow.Rules(Settings.Rules(250f), false, false, false);
                    // Linked chests may take reserved slots, which the general pass doesn't use.
                    rules.Chests.UseReserved = true;
                    Merge(moved, Stow.Items(drops, envelopes, rules));
                }
                if (plan.PutAway > 0)
                {
                    // What's still lying there after the linked pass.
                    drops = drops.Where(drop => drop != null && GroundPut.Ours(drop, drop.GetComponent<ZNetView>())
                        && drop.m_itemData.m_stack > 0).ToList();
                    if (drops.Count == 0) continue;

                    ChestRules inReach = Settings.Rules(Settings.StationOutputReach);
                    // Found once per call and shared by every kind, with the linked outputs left
                    // out.
                    List<Container> those = everyone ?? (everyone = ChestFinder.Find(fed.Position, inReach, false)
                        .Where(chest => !outputs.Contains(chest)).ToList());
                    StowResult lot = Stow.Items(drops, those, Stow.Rules(inReach, Settings.OnlyWhereHeld.Value,
                        Settings.FollowSetups.Value, Settings.LeaveOthersMarked.Value));
                    Merge(moved, lot);
                }
            }

            Tell(fed, moved);
        }

        // The room the linked output chests have left for `product`. It counts the rest of each partial stack of it
        // at this world level, plus a full stack for each empty slot.
        internal static int LinkedRoom(List<Container> outputs, string product)
        {
            ItemDrop template = RuleLists.ItemByShared(product);
            if (template == null || outputs == null) return 0;

            // At least 1, so a stack size of 0 still counts an empty slot as room.
            int size = Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize);
            int world = Game.m_worldLevel;
            int room = 0;
            foreach (Container chest in outputs)
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory == null) continue;

                foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                    if (held.m_shared.m_name == product && held.m_quality == 1 && held.m_worldLevel == world
                        && held.m_stack < size) room += size - held.m_stack;
                room += inventory.GetEmptySlots() * size;
            }

            return room;
        }

        // A fermenter with something in it whose fermentation time has run out.
        private static bool FermenterReady(Fermenter fermenter, ZDO zdo)
        {
            if (zdo.GetInt(ZDOVars.s_content, 0) == 0) return false;

            long started = zdo.GetLong(ZDOVars.s_startTime, 0L);
            // A start time of 0 means no start recorded, so it isn't ready.
            if (started == 0L) return false;

            return (ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds > fermenter.m_fermentationDuration;
        }

        #endregion

        // Adds one result's moves into another, chest by chest.
        private static void Merge(StowResult into, StowResult from)
        {
            foreach (KeyValuePair<Container, Dictionary<string, int>> chest in from.Into)
                foreach (KeyValuePair<string, int> item in chest.Value) into.Add(chest.Key, item.Key, item.Value);
        }

        private static void Tell(Fed fed, StowResult moved)
        {
            // Says nothing when nothing moved.
            if (moved.Total <= 0) return;

            // Adds up each item over all chests, so the message names each kind once.
            Dictionary<string, int> lot = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Dictionary<string, int> chest in moved.Into.Values)
                foreach (KeyValuePair<string, int> item in chest)
                { lot.TryGetValue(item.Key, out int have); lot[item.Key] = have + item.Value; }

            string what = string.Join(", ", lot.Select(each => $"{each.Value} {Names.Item(each.Key)}"));
            string message = "Put away " + what + " from the " + Names.Of(fed);

            switch (Settings.Say.Value)
            {
                case SayAdded.TopLeft: Say.TopLeft(message, true); break;
                case SayAdded.Centre: Say.Center(message); break;
            }

            if (Settings.LogFeeds.Value)
                Module.Log.LogInfo($"{message} into {moved.Into.Count} chest(s).");
        }
    }
}
