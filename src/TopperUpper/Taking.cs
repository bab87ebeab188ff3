using System;
using System.Collections.Generic;
using DrareVex.Chests;
using DrareVex.Kit;
using TopperUpper.Logic;
using UnityEngine;

namespace TopperUpper
{
    // Chests

    // The chests nearby, and what's been taken from them.
    internal sealed class Taking
    {
        private readonly bool leaveOne;
        private readonly bool useReserved;
        private bool finished;

        private readonly List<Container> chests = new List<Container>();
        private readonly HashSet<Container> changed = new HashSet<Container>();
        private readonly HashSet<Container> fresh = new HashSet<Container>();
        private readonly Dictionary<string, List<KeyValuePair<int, int>>> removed =
            new Dictionary<string, List<KeyValuePair<int, int>>>(StringComparer.Ordinal);

        internal Taking(IEnumerable<Container> candidates, bool leaveOne, bool useReserved)
        {
            this.leaveOne = leaveOne;
            this.useReserved = useReserved;

            foreach (Container chest in candidates)
            {
                // Destroyed chests and repeats are skipped, so each chest takes part once, in the
                // order first seen.
                if (!chest || chests.Contains(chest))
                {
                    continue;
                }

                bool reserved = ChestReserve.IsReserved(chest);
                if (ChestUse.WhyNot(ChestClaims.MayChangeAnyMod(chest), Obliterator.Is(chest), ChestClaims.IsKeptForCraft(chest), reserved,
                    useReserved) != null)
                {
                    // The reserve is what's being kept back here, so count it separately from the rest.
                    if (reserved && !useReserved)
                    {
                        // Only reserved chests left out for being reserved are counted; one
                        // refused for another reason while the reserve is in use isn't.
                        ReservedLeftOut++;
                    }

                    continue;
                }

                chests.Add(chest);
            }
        }

        internal IReadOnlyList<Container> Chests => chests;

        // How many of the chests were left out because they're reserved. Counted once per chest, and nothing if the reserved ones
        // take part as well.
        internal int ReservedLeftOut { get; private set; }

        // The most of an item the chests could give up, keeping a last one back if asked to.
        internal int CanGive(string key)
        {
            int sum = 0;

            foreach (Container chest in chests)
            {
                if (Holds(chest, key))
                {
                    // Only chests that hold the item are counted, and each is reloaded the first
                    // time it's asked about.
                    sum += ChestStock.Count(chest, key, leaveOne, false);
                }
            }

            return sum;
        }

        // Gives up exactly one of the item, if there's one to give.
        internal bool TakeOne(string key)
        {
            if (finished)
            {
                return false;
            }

            foreach (Container chest in chests)
            {
                if (!Holds(chest, key))
                {
                    continue;
                }

                // Marked as changed before removing, so a chest that gives nothing is dropped
                // again only if this call was the one that added it; a chest changed earlier
                // stays.
                bool opened = changed.Add(chest);
                if (ChestStock.Remove(chest, key, 1, leaveOne, useReserved, false) == 1)
                {
                    return true;
                }

                if (opened)
                {
                    changed.Remove(chest);
                }
            }

            return false;
        }

        // Gives up as much of the item as asked for, from as many chests as there are, noting down what's given by level.
        internal int Take(string key, int amount)
        {
            int took = 0;

            if (finished || amount <= 0)
            {
                return took;
            }

            foreach (Container chest in chests)
            {
                // Keeps looping once the amount is met rather than breaking; later chests are
                // skipped without being reloaded.
                if (took >= amount || !Holds(chest, key))
                {
                    continue;
                }

                bool opened = changed.Add(chest);
                int want = amount - took;
                // Only the amount still wanted is asked of this chest, so with 5 wanted and 3 from
                // the first chest, the next is asked for 2.
                int got = Measure.Take(want, () => Levels(chest, key), () => ChestStock.Remove(chest, key, want, leaveOne, useReserved, false),
                                       (level, left) => Note(key, level, left));
                took += got;

                // A chest that gave nothing isn't sent in Finish, unless an earlier take had
                // already changed it.
                if (got == 0 && opened)
                {
                    changed.Remove(chest);
                }
            }

            return took;
        }

        internal IReadOnlyDictionary<string, List<KeyValuePair<int, int>>> Removed => removed;

        private void Note(string key, int level, int amount)
        {
            // Each key gets its own list of level and amount pairs, in the order given; the same
            // level can appear more than once.
            if (!removed.TryGetValue(key, out List<KeyValuePair<int, int>> spots))
            {
                removed[key] = spots = new List<KeyValuePair<int, int>>();
            }

            spots.Add(new KeyValuePair<int, int>(level, amount));
        }

        // How much of the item the chest holds, by world level, matching the quality asked for if any.
        private static IDictionary<int, int> Levels(Container chest, string key)
        {
            ChestStock.Parse(key, out string name, out int quality);
            Dictionary<int, int> levels = new Dictionary<int, int>();
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (inventory == null)
            {
                return levels;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Items without shared data are skipped rather than failing the whole count.
                if (item?.m_shared == null || item.m_shared.m_name != name)
                {
                    continue;
                }

                // A negative quality from the key means any quality matches.
                if (quality >= 0 && item.m_quality != quality)
                {
                    continue;
                }

                // A missing level reads as 0, so stacks of the same level add up.
                levels.TryGetValue(item.m_worldLevel, out int have);
                levels[item.m_worldLevel] = have + item.m_stack;
            }

            return levels;
        }

        // Whether the chest holds the item - reloading the chest the first time it's asked about, and looking again.
        private bool Holds(Container chest, string key)
        {
            Inventory inventory = chest.GetInventory();
            if (inventory == null || !inventory.ContainsItemByName(key))
            {
                return false;
            }

            // Reloaded only on the first question per chest, and only when it already seems to
            // hold the item, then checked again since the reload can change what it holds.
            if (fresh.Add(chest))
            {
                ChestHooks.Reload(chest);
                inventory = chest.GetInventory();
            }

            return inventory != null && inventory.ContainsItemByName(key);
        }

        // How many chests have been changed.
        internal int ChangedCount => changed.Count;

        // Holds and sends the chests that were changed.
        internal void Finish()
        {
            if (finished)
            {
                return;
            }

            // Set before sending, so a second call does nothing and any later take or TakeOne
            // gives nothing.
            finished = true;

            // One chest failing to send or hold is logged and the rest are still sent.
            foreach (Container chest in changed)
            {
                try
                {
                    ZNetView view = chest ? ChestHooks.NetView(chest) : null;
                    if (view != null && view.IsValid())
                    {
                        ChestClaims.Hold(chest);
                        ZDOMan.instance?.ForceSendZDO(view.GetZDO().m_uid);
                    }
                }
                catch (Exception ex)
                {
                    Module.Warn($"A chest taken from couldn't be sent or held: {ex}");
                }
            }
        }
    }

    // Feeding a piece

    internal static class Feeding
    {
        // Takes the stock behind the grants out of the chests one unit at a time, and returns what went in.
        internal static List<Given> Carry(IList<Grant> grants, Taking taking, Action<Grant, int> add)
        {
            // One unit at a time, so every unit is taken from whichever chest still holds one.
            return TopperUpper.Logic.Carry.Out(grants, taking.TakeOne, add);
        }

        // Notes down what the chests have given up.
        internal static void Count(List<Given> given)
        {
            foreach (Given item in given)
            {
                Counts.Took(item.Grant.Input, item.Amount, item.Grant.Product, item.Products);
            }
        }

        // Tells what's been added, in whichever place was asked for, and logs it if asked to.
        internal static void Tell(Fed fed, List<Given> given, int chests, bool byHand)
        {
            // Nothing is shown or logged when nothing was added.
            if (given.Count == 0)
            {
                return;
            }

            List<string> parts = new List<string>();
            foreach (Given item in given)
            {
                parts.Add($"{item.Amount} {Names.Item(item.Grant.Input)}");
            }

            string what = string.Join(", ", parts);
            string message = $"Added {what} to the {Names.Of(fed)}";

            switch (Settings.Say.Value)
            {
                case SayAdded.TopLeft: Say.TopLeft(message, true); break;
                case SayAdded.Centre: Say.Center(message); break;
                default: break;
            }

            if (Settings.LogFeeds.Value)
            {
                Vector3 at = fed.Position;
                Module.Log.LogInfo($"Fed {Names.Of(fed)} ({fed.Prefab} at {at.x:0},{at.y:0},{at.z:0}): {what}, from {chests} chest(s)" +
                                   (byHand ? ", sent to the friend's game that looks after it" : string.Empty) + ".");
            }
        }
    }
}
