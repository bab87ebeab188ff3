/*
 * Records and uses wind for windmill-driven smelters, and moves items into chests. Winds stores
 * the current wind on a smelter's network object at most once per interval. It later turns that
 * record, the wind now, or a cached biome average into a power figure, plus a short text saying
 * which one was used. Stow builds StackPlanner models from live chest inventories and plans stacks
 * from ground drops or an inventory. It carries out each planned put through GroundPut or
 * ChestPut, then holds and force-sends every chest that received anything. Obliterator and Setups
 * keep per-chest caches that are cleared outright once they grow past a size.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TopperUpper.Logic;
using UnityEngine;
using DrareVex.Catalogue;
using DrareVex.Chests;

namespace TopperUpper
{
    internal static class Winds
    {
        /// <summary>
        /// The same string is hashed into KeyHash below, and that hash is the key actually read and
        /// written on the network object.
        /// </summary>
        internal const string Key = "modprojects.topperupper.wind";

        /// <summary>
        /// Minimum gap between two noting passes for one smelter, in the same units as the now
        /// passed to Note.
        /// </summary>
        internal const float NoteEvery = 30f;

        /// <summary>
        /// Change in wind that WindMath.ShouldNote is given as its threshold for writing a new
        /// value over the stored one.
        /// </summary>
        internal const float Noticeably = 0.05f;

        /// <summary>
        /// Key for the stored departure wind on the smelter's ZDO. A read that finds nothing gets
        /// -1, which every reader treats as nothing noted.
        /// </summary>
        internal static readonly int KeyHash = ("modprojects.topperupper.wind").GetStableHashCode();

        /// <summary>
        /// Biome averages keyed by the weathers, the rounded cover and the minimum wind speed they
        /// were computed from. Ordinal comparison keeps the number-built keys exact.
        /// </summary>
        private static readonly Dictionary<string, float> Averages = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Reflected float field holding the windmill's cover. It stays null when the field is
        /// absent or not a float, and CoverOf then estimates cover from power.
        /// </summary>
        private static FieldInfo cover;

        /// <summary>
        /// Looks up the cover field once. When the field can't be used, it adds a line to the
        /// caller's list of optional features that fell back.
        /// </summary>
        internal static void Resolve(List<string> missingOptional)
        {
            cover = typeof(Windmill).GetField("m_cover", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (cover != null && cover.FieldType != typeof(float))
                cover = null;

            if (cover == null)
                missingOptional.Add("the windmill's cover for its departure and biome-average wind (the game has changed: Windmill.m_cover not found; it's worked out from the windmill's power now)");
        }

        /// <summary>
        /// Called repeatedly with the current time. The wind is written only for a smelter with a
        /// windmill that is past its catch-up (or whose catch-up was lost), owned here, and fed by
        /// the feed-stations setting.
        /// </summary>
        internal static void Note(Fed fed, float now)
        {
            Smelter smelter = fed.Component as Smelter;
            if (smelter == null || smelter.m_windmill == null || EnvMan.instance == null)
                return;

            // The throttle is checked before the catch-up check, so a smelter still catching up is
            // rechecked each time the interval has passed.
            if (now - fed.WindNotedAt < NoteEvery)
                return;

            bool settled = fed.CatchUpDone || CatchUps.Lost;
            if (!settled)
                return;

            // The time is stamped before the ownership and feeding checks, so a smelter that isn't
            // eligible is also skipped for the next interval instead of being rechecked every
            // call.
            fed.WindNotedAt = now;

            if (!fed.Mine || !Settings.FeedStations.Value || !Stations.Feedable(fed) || !Stations.IsFed(fed))
                return;

            float wind = EnvMan.instance.GetWindIntensity();
            if (WindMath.ShouldNote(settled, fed.Zdo.GetFloat(KeyHash, -1f), wind, Noticeably))
                fed.Zdo.Set(KeyHash, wind);
        }

        /// <summary>
        /// Returns the power to credit a windmill-driven smelter under the chosen wind rule. The
        /// said argument gets a phrase naming the source. A departure wind that was never noted, or
        /// a biome that can't be read, falls back to the power now.
        /// </summary>
        internal static float Power(Fed fed, Smelter smelter, WindChoice choice, out string said)
        {
            Windmill windmill = smelter.m_windmill;
            float powerNow = windmill.GetPowerOutput();
            float intensityNow = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
            float coverNow = CoverOf(windmill, powerNow, intensityNow);

            switch (choice)
            {
                case WindChoice.DepartureWindSpeed:
                {
                    float departure = fed.Zdo.GetFloat(KeyHash, -1f);
                    // The -1 default means no wind was stored when the smelter was left.
                    if (departure < 0f)
                    {
                        said = string.Format("the wind now ({0:0.00} power; no wind noted when it was left)", powerNow);
                        return powerNow;
                    }

                    // Applies the windmill's present cover to the stored wind, so only the wind is
                    // taken from the past, not the shelter.
                    float power = WindMath.Power(coverNow, windmill.m_minWindSpeed, departure);
                    said = string.Format("the wind when it was left ({0:0.00} wind, {1:0.00} power)", departure, power);
                    return power;
                }
                case WindChoice.BiomeAverage:
                {
                    string biome;
                    float average = BiomeAverage(windmill, coverNow, out biome);
                    if (float.IsNaN(average))
                    {
                        said = string.Format("the wind now ({0:0.00} power; the biome's weathers couldn't be read)", powerNow);
                        return powerNow;
                    }

                    said = string.Format("the average wind of {0} ({1:0.00} power)", biome, average);
                    return average;
                }
                default:
                    said = string.Format("the wind now ({0:0.00} power)", powerNow);
                    return powerNow;
            }
        }

        /// <summary>
        /// Cover as a fraction from 0 to 1. It comes from the reflected field when it can be read.
        /// Otherwise it is inferred from how far the actual power falls short of what the current
        /// intensity should give.
        /// </summary>
        private static float CoverOf(Windmill windmill, float powerNow, float intensity)
        {
            if (cover != null)
            {
                try
                {
                    return Mathf.Clamp01((float)cover.GetValue(windmill));
                }
                catch (Exception) { }
            }

            float outputNow = WindMath.LerpStep(windmill.m_minWindSpeed, 1f, intensity);
            // For example, if 0.8 is expected and 0.6 is produced, cover is 1 - 0.6/0.8 = 0.25. At
            // or below 0.01 expected output the ratio says nothing, so cover is taken as 0.
            return outputNow > 0.01f ? Mathf.Clamp01(1f - powerNow / outputNow) : 0f;
        }

        /// <summary>
        /// Returns the weighted wind power for the windmill's biome sector, or NaN when the
        /// environment or world generator is missing or has no environment list. The biome argument
        /// is set to a readable name for the text.
        /// </summary>
        private static float BiomeAverage(Windmill windmill, float covered, out string biome)
        {
            biome = "its biome";
            if (EnvMan.instance == null || WorldGenerator.instance == null)
                return float.NaN;

            BiomeSector sector = WorldGenerator.instance.GetBiomeSector(windmill.transform.position, false);
            List<EnvEntry> entries = sector != null ? EnvMan.instance.GetAvailableEnvironments(sector) : null;
            if (entries == null)
                return float.NaN;

            biome = string.Format("the {0}", sector.Biome);
            List<WindWeather> weathers = new List<WindWeather>();
            StringBuilder key = new StringBuilder();
            foreach (EnvEntry entry in entries)
            {
                // Entries flagged as Ashlands or Deep North overrides are left out, along with
                // empty ones. They take no part in the average or in the cache key.
                if (entry == null || entry.m_env == null || entry.m_ashlandsOverride || entry.m_deepnorthOverride)
                    continue;

                weathers.Add(new WindWeather { Weight = entry.m_weight, WindMin = entry.m_env.m_windMin, WindMax = entry.m_env.m_windMax });
                key.Append(entry.m_weight).Append('/').Append(entry.m_env.m_windMin).Append('/').Append(entry.m_env.m_windMax).Append(';');
            }

            // Cover is rounded to two decimals, and the rounded value is used both in the key and
            // in the calculation, so nearby covers share one entry. For example, 0.237 becomes
            // 0.24.
            float covered100 = Mathf.Round(covered * 100f) / 100f;
            key.Append(covered100).Append('/').Append(windmill.m_minWindSpeed);
            string keyed = key.ToString();
            float cached;
            if (!Averages.TryGetValue(keyed, out cached))
            {
                cached = WindMath.BiomeAverage(weathers, covered100, windmill.m_minWindSpeed);
                // The cache is dropped wholesale rather than trimmed, so it holds at most 65
                // entries before the next new key clears it.
                if (Averages.Count > 64)
                    Averages.Clear();
                Averages[keyed] = cached;
            }

            return cached;
        }
    }

    internal static class GroundPut
    {
        /// <summary>
        /// Moves up to amount from one owned ground drop into a chest and returns settled.Leaves,
        /// which Stow.Items records as the amount stowed. It returns 0 without changes for bad
        /// input, a refused chest, a drop not owned here, or no room.
        /// </summary>
        internal static int Put(Container chest, ItemDrop drop, int amount, bool topUpOnly, bool useReserved)
        {
            if (amount <= 0 || chest == null || drop == null)
                return 0;

            // A non-null reason from WhyNot means the chest must not be used for this put.
            if (ChestUse.WhyNot(ChestClaims.MayChangeAnyMod(chest), Obliterator.Is(chest), ChestClaims.IsKeptForCraft(chest), ChestReserve.IsReserved(chest), useReserved) != null)
                return 0;

            ZNetView view = drop.GetComponent<ZNetView>();
            if (!Ours(drop, view))
                return 0;

            // Load refreshes the item data from the drop's network object before its stack is
            // read.
            drop.Load();
            ItemDrop.ItemData data = drop.m_itemData;
            if (data == null || data.m_shared == null || data.m_stack <= 0 || data.m_dropPrefab == null)
                return 0;

            Inventory inventory = chest.GetInventory();
            // For example, asked for 30 from a stack of 20 with room for 12, the part is whatever
            // PutBook.Part settles on from those three numbers, and nothing is added when that is
            // 0 or less.
            int part = PutBook.Part(amount, data.m_stack, ChestPut.Room(inventory, data, topUpOnly));
            if (part <= 0)
                return 0;

            // A clone is added so the drop's own item data is never placed into the chest. It
            // carries only the part and is never equipped.
            ItemDrop.ItemData copy = data.Clone();
            copy.m_stack = part;
            copy.m_equipped = false;

            // The count of matching items before adding, which the finally block compares against
            // to measure what actually arrived.
            int landed = ChestStock.CountSame(inventory, data);
            int left = 0;
            try
            {
                inventory.AddItem(copy);
            }
            finally
            {
                // What went in, measured rather than assumed, since something else can
                // stack with it while this runs. Never more than was asked for either way,
                // so nothing else's goods can be lost to it.
                int settleWith = Mathf.Clamp(ChestStock.CountSame(inventory, copy) - landed, 0, part);
                if (settleWith > 0)
                {
                    // Ownership is checked again after the add, because the drop may no longer be
                    // controlled here. When it isn't ours, Settle is given a stack of 0 and mine
                    // as false.
                    bool mine = Ours(drop, view);
                    PutBook.Settled settled = PutBook.Settle(settleWith, mine ? drop.m_itemData.m_stack : 0, mine);
                    try
                    {
                        if (settled.Remove)
                            ZNetScene.instance.Destroy(drop.gameObject);
                        else if (settled.Leaves > 0)
                            drop.SetStack(settled.Left);
                    }
                    finally
                    {
                        // Runs even if destroying or resizing the drop throws, so what Settle says
                        // to take back is always taken out of the chest.
                        if (settled.TakeBack > 0)
                            ChestStock.TakeBack(inventory, copy, settled.TakeBack);
                    }

                    left = settled.Leaves;
                }
            }

            return left;
        }

        /// <summary>
        /// A drop counts as ours only with a valid network view owned by this client and loaded
        /// item data. Only such drops are changed or destroyed.
        /// </summary>
        internal static bool Ours(ItemDrop drop, ZNetView view)
        {
            return drop != null && view != null && view.IsValid() && view.IsOwner() && drop.m_itemData != null;
        }
    }

    internal static class Obliterator
    {
        /// <summary>
        /// Per-chest memory of whether the chest sits under an Incinerator, so the component search
        /// runs once per chest until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<Container, bool> Known = new Dictionary<Container, bool>();

        internal static bool Is(Container chest)
        {
            if (chest == null)
                return false;

            bool cached;
            if (!Known.TryGetValue(chest, out cached))
            {
                // Cleared entirely once past 4096 entries, so the map can't grow without bound as
                // chests come and go.
                if (Known.Count > 4096)
                    Known.Clear();

                // Searches the chest's own object and its parents, so a chest built into an
                // incinerator counts.
                cached = chest.GetComponentInParent<Incinerator>() != null;
                Known[chest] = cached;
            }

            return cached;
        }
    }

    internal static class Setups
    {
        private const int Kept = 512;

        /// <summary>
        /// Parsed setups keyed by their exact text. Null and empty results are cached too, so text
        /// that parses to nothing isn't parsed again.
        /// </summary>
        private static readonly Dictionary<string, ItemPicks> Read = new Dictionary<string, ItemPicks>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the parsed picks for a setup text, or null for empty text or picks that select
        /// nothing.
        /// </summary>
        internal static ItemPicks Of(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            ItemPicks cached;
            if (!Read.TryGetValue(text, out cached))
            {
                // The limit uses >=, so the cache never holds more than 512 entries.
                if (Read.Count >= Kept)
                    Read.Clear();

                cached = ItemPicks.Parse(text);
                Read[text] = cached;
            }

            return cached != null && !cached.IsEmpty ? cached : null;
        }

        /// <summary>
        /// Gives a per-item fit function for the chest's setup, read once now and captured, or null
        /// when the chest has no usable setup. Items with no shared data fit as 0.
        /// </summary>
        internal static Func<ItemDrop.ItemData, int> Reading(Container chest)
        {
            ItemPicks picks = chest != null ? Of(ChestSetup.Read(chest)) : null;
            return picks != null
                ? (Func<ItemDrop.ItemData, int>)delegate (ItemDrop.ItemData item) { return item != null && item.m_shared != null ? picks.Fit(item.m_shared.m_name) : 0; }
                : null;
        }
    }

    internal sealed class StowResult
    {
        /// <summary>
        /// Amount stowed per chest and per item name, with Total as the sum over all of them.
        /// </summary>
        internal readonly Dictionary<Container, Dictionary<string, int>> Into = new Dictionary<Container, Dictionary<string, int>>();
        internal int Total;

        internal void Add(Container chest, string item, int amount)
        {
            Dictionary<string, int> takes;
            if (!Into.TryGetValue(chest, out takes))
                Into[chest] = takes = new Dictionary<string, int>(StringComparer.Ordinal);

            int had;
            takes.TryGetValue(item, out had);
            takes[item] = had + amount;
            Total += amount;
        }
    }

    internal static class Stow
    {
        /// <summary>
        /// Stowing always tops up partial stacks first and treats trophies like any other item.
        /// Setups, when followed, come from Setups.Reading, may overflow and take others, and don't
        /// keep held items back.
        /// </summary>
        internal static StackRules Rules(ChestRules chests, bool onlyWhereHeld, bool followSetups, bool leaveOthersMarked)
        {
            StackRules rules = new StackRules();
            rules.Chests = chests;
            rules.Trophies = TrophyRule.LikeAnyItem;
            rules.OnlyWhereHeld = onlyWhereHeld;
            rules.TopUpFirst = true;
            rules.LeaveOthersMarked = leaveOthersMarked;
            rules.Setups = followSetups ? new SetupRules { Of = Setups.Reading, KeepHeld = false, Overflow = true, Others = true } : null;
            return rules;
        }

        /// <summary>
        /// Puts owned ground drops into chests. Items, data and model are parallel lists, so the
        /// planner's put.Item indexes all three, and put.Chest indexes the lists filled by Chests.
        /// </summary>
        internal static StowResult Items(IList<ItemDrop> drops, IList<Container> chests, StackRules rules)
        {
            StowResult done = new StowResult();
            List<ItemDrop> items = new List<ItemDrop>();
            List<ItemDrop.ItemData> data = new List<ItemDrop.ItemData>();
            List<StackPlanner.Item> model = new List<StackPlanner.Item>();

            foreach (ItemDrop drop in drops)
            {
                ZNetView view = drop != null ? drop.GetComponent<ZNetView>() : null;
                // Skips drops not owned here and repeats of a drop already listed, so each drop is
                // planned once.
                if (!GroundPut.Ours(drop, view) || items.Contains(drop))
                    continue;

                drop.Load();
                ItemDrop.ItemData d = drop.m_itemData;
                if (d == null || d.m_shared == null || d.m_stack <= 0 || d.m_dropPrefab == null)
                    continue;

                items.Add(drop);
                data.Add(d);
                model.Add(new StackPlanner.Item { Name = d.m_shared.m_name, Quality = d.m_quality, WorldLevel = d.m_worldLevel, Amount = d.m_stack, MaxStack = d.m_shared.m_maxStackSize });
            }

            if (items.Count == 0)
                return done;

            List<Container> owned = new List<Container>();
            List<Inventory> contents = new List<Inventory>();
            List<StackPlanner.Chest> chestModels = new List<StackPlanner.Chest>();
            if (!Chests(chests, rules, owned, contents, chestModels))
                return done;

            // Routing tiers for each item, reshaped into the read-only list form the planner's
            // per-item callback returns.
            List<IList<IList<int>>> tiers = StackRouting.Tiers(data, owned, contents, rules).ConvertAll(delegate (List<List<int>> each)
            {
                return (IList<IList<int>>)each.ConvertAll(delegate (List<int> tier) { return (IList<int>)tier; });
            });

            IList<StackPlanner.Put> puts = StackPlanner.Plan(model, chestModels, delegate (int i) { return tiers[i]; }, rules.TopUpFirst);

            HashSet<Container> touched = new HashSet<Container>();
            try
            {
                foreach (StackPlanner.Put put in puts)
                {
                    Container chest = owned[put.Chest];
                    ItemDrop drop = items[put.Item];
                    string name = data[put.Item].m_shared.m_name;

                    // A chest stays in touched only if some put into it returned more than 0. It
                    // is dropped after a first attempt that moved nothing, and re-added by a later
                    // attempt.
                    bool first = touched.Add(chest);
                    int left = GroundPut.Put(chest, drop, put.Amount, put.TopUpOnly, rules.Chests.UseReserved);
                    if (left > 0)
                        done.Add(chest, name, left);
                    else if (first)
                        touched.Remove(chest);
                }
            }
            finally
            {
                // Whatever was put in goes out to everyone rather than living on this
                // client alone, and a chest is held against the copy the host sends back
                // only where something actually went in.
                SendAndHold(touched);
            }

            return done;
        }

        /// <summary>
        /// Same planning as Items, but the sources are stacks in the given inventory. ChestPut.Put
        /// moves them and reports how many went in.
        /// </summary>
        internal static StowResult FromInventory(Inventory from, IList<ItemDrop.ItemData> stacks, IList<Container> chests, StackRules rules)
        {
            StowResult done = new StowResult();
            List<ItemDrop.ItemData> stored = new List<ItemDrop.ItemData>();
            List<StackPlanner.Item> model = new List<StackPlanner.Item>();

            foreach (ItemDrop.ItemData data in stacks)
            {
                // A stack is used only if it is still in the source inventory and not already
                // listed, so stale or duplicate entries are skipped.
                if (data == null || data.m_shared == null || data.m_stack <= 0 || data.m_dropPrefab == null || !from.ContainsItem(data) || stored.Contains(data))
                    continue;

                stored.Add(data);
                model.Add(new StackPlanner.Item { Name = data.m_shared.m_name, Quality = data.m_quality, WorldLevel = data.m_worldLevel, Amount = data.m_stack, MaxStack = data.m_shared.m_maxStackSize });
            }

            if (stored.Count == 0)
                return done;

            List<Container> owned = new List<Container>();
            List<Inventory> contents = new List<Inventory>();
            List<StackPlanner.Chest> chestModels = new List<StackPlanner.Chest>();
            if (!Chests(chests, rules, owned, contents, chestModels))
                return done;

            List<IList<IList<int>>> tiers = StackRouting.Tiers(stored, owned, contents, rules).ConvertAll(delegate (List<List<int>> each)
            {
                return (IList<IList<int>>)each.ConvertAll(delegate (List<int> tier) { return (IList<int>)tier; });
            });

            IList<StackPlanner.Put> puts = StackPlanner.Plan(model, chestModels, delegate (int i) { return tiers[i]; }, rules.TopUpFirst);

            HashSet<Container> touched = new HashSet<Container>();
            try
            {
                foreach (StackPlanner.Put put in puts)
                {
                    Container chest = owned[put.Chest];
                    ItemDrop.ItemData data = stored[put.Item];
                    string name = data.m_shared.m_name;

                    bool first = touched.Add(chest);
                    int amountPut = ChestPut.Put(chest, from, data, put.Amount, put.TopUpOnly, rules.Chests.UseReserved);
                    if (amountPut > 0)
                        done.Add(chest, name, amountPut);
                    else if (first)
                        touched.Remove(chest);
                }
            }
            finally
            {
                // Runs even if a put throws, so chests already changed are still sent and held.
                SendAndHold(touched);
            }

            return done;
        }

        /// <summary>
        /// Plans a single unit of the sample against the chests and answers whether any put would
        /// result. Nothing is moved and no chest is reloaded.
        /// </summary>
        internal static bool WouldTake(ItemDrop.ItemData sample, IList<Container> chests, StackRules rules)
        {
            if (sample == null || sample.m_shared == null || chests == null)
                return false;

            // Planning reads the data it's given, and this isn't an item in a slot, so a
            // copy of one stack is all it's planned with; worldLevel is this world's level
            // still, which is what an item would carry once it left wherever it's set.
            ItemDrop.ItemData probe = sample.Clone();
            probe.m_stack = 1;
            probe.m_worldLevel = Game.m_worldLevel;

            List<Container> owned = new List<Container>();
            List<Inventory> contents = new List<Inventory>();
            List<StackPlanner.Chest> chestModels = new List<StackPlanner.Chest>();
            foreach (Container chest in chests)
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                // Skips missing inventories, repeats, incinerators and chests kept for crafting.
                // Reserved chests are skipped next unless the rules allow them.
                if (inventory == null || owned.Contains(chest) || Obliterator.Is(chest) || ChestClaims.IsKeptForCraft(chest))
                    continue;

                if (ChestReserve.IsReserved(chest) && !rules.Chests.UseReserved)
                    continue;

                owned.Add(chest);
                contents.Add(inventory);
                chestModels.Add(Model(inventory));
            }

            if (owned.Count == 0)
                return false;

            List<ItemDrop.ItemData> stored = new List<ItemDrop.ItemData> { probe };
            List<IList<IList<int>>> tiers = StackRouting.Tiers(stored, owned, contents, rules).ConvertAll(delegate (List<List<int>> each)
            {
                return (IList<IList<int>>)each.ConvertAll(delegate (List<int> tier) { return (IList<int>)tier; });
            });

            IList<StackPlanner.Put> puts = StackPlanner.Plan(new List<StackPlanner.Item>
            {
                new StackPlanner.Item { Name = probe.m_shared.m_name, Quality = probe.m_quality, WorldLevel = probe.m_worldLevel, Amount = 1, MaxStack = probe.m_shared.m_maxStackSize }
            }, chestModels, delegate (int i) { return tiers[i]; }, rules.TopUpFirst);
            return puts.Count > 0;
        }

        /// <summary>
        /// Snapshot of an inventory for the planner: its cell count is width times height, plus a
        /// copy of each stack's identity, amount and maximum stack size.
        /// </summary>
        private static StackPlanner.Chest Model(Inventory inventory)
        {
            StackPlanner.Chest chest = new StackPlanner.Chest { Cells = inventory.GetWidth() * inventory.GetHeight() };
            foreach (ItemDrop.ItemData data in inventory.GetAllItems())
                chest.Stacks.Add(new StackPlanner.Item { Name = data.m_shared.m_name, Quality = data.m_quality, WorldLevel = data.m_worldLevel, Amount = data.m_stack, MaxStack = data.m_shared.m_maxStackSize });

            return chest;
        }

        /// <summary>
        /// Fills the three parallel chest lists with the usable chests in the order given and
        /// returns whether any were found. Each chest is reloaded before its inventory is read, so
        /// the model starts from its latest contents.
        /// </summary>
        private static bool Chests(IList<Container> chests, StackRules rules, List<Container> owned, List<Inventory> contents, List<StackPlanner.Chest> chestModels)
        {
            foreach (Container chest in chests)
            {
                if (chest == null || owned.Contains(chest))
                    continue;

                // The same refusal test GroundPut.Put applies per put, so a refused chest is never
                // planned into.
                if (ChestUse.WhyNot(ChestClaims.MayChangeAnyMod(chest), Obliterator.Is(chest), ChestClaims.IsKeptForCraft(chest), ChestReserve.IsReserved(chest), rules.Chests.UseReserved) != null)
                    continue;

                ChestHooks.Reload(chest);
                Inventory inventory = chest.GetInventory();
                owned.Add(chest);
                contents.Add(inventory);

                StackPlanner.Chest model = new StackPlanner.Chest { Cells = inventory.GetWidth() * inventory.GetHeight() };
                foreach (ItemDrop.ItemData data in inventory.GetAllItems())
                    model.Stacks.Add(new StackPlanner.Item { Name = data.m_shared.m_name, Quality = data.m_quality, WorldLevel = data.m_worldLevel, Amount = data.m_stack, MaxStack = data.m_shared.m_maxStackSize });

                chestModels.Add(model);
            }

            return owned.Count > 0;
        }

        /// <summary>
        /// For each changed chest with a valid view, the chest is held first and then its object is
        /// force-sent. A failure on one chest is logged and the loop goes on to the rest.
        /// </summary>
        private static void SendAndHold(IEnumerable<Container> changed)
        {
            foreach (Container chest in changed)
            {
                try
                {
                    ZNetView view = ChestHooks.NetView(chest);
                    if (view != null && view.IsValid())
                    {
                        ChestClaims.Hold(chest);
                        ZDOMan.instance?.ForceSendZDO(view.GetZDO().m_uid);
                    }
                }
                catch (Exception error)
                {
                    Module.Warn(string.Format("A chest put into couldn't be sent or held: {0}", error));
                }
            }
        }
    }
}
