using System;
using System.Collections.Generic;
using System.Linq;
using ItemData = ItemDrop.ItemData;

namespace DrareVex.Chests
{
    /// <summary>
    /// Which chests a sorted item prefers — every rule there is, as one pure function of the
    /// chest, its contents, the items, and the rules.
    /// </summary>
    internal static class StackRouting
    {
        // How a chest ranks, one element of the key a chest is ordered by. Richer is always lower:
        // comparable as integers, with -1 for a chest that stays out of the sort altogether.
        internal const int MeantFor = 0;
        internal const int TrophyChest = 1;
        internal const int OtherTrophyChest = 2;
        internal const int AnyChest = 3;

        internal static bool Accepts(Container chest, Inventory contents, ItemData item, StackRules rules) =>
            Rank(chest, contents, item, rules) >= 0;

        /// <summary>Where this chest stands for this item, or -1 when it shouldn't be sorted into.</summary>
        internal static int Rank(Container chest, Inventory contents, ItemData item, StackRules rules) =>
            Rank(chest, contents, item, rules, SetupOf(chest, rules));

        private static int Rank(Container chest, Inventory contents, ItemData item, StackRules rules,
            Func<ItemData, int> setup)
        {
            // The filter runs first, so a rejected chest is never scanned.
            if (rules.Filter != null && !rules.Filter(chest, item))
            {
                return -1;
            }

            // Chests marked by another player rank -1, whatever they hold.
            if (rules.LeaveOthersMarked && ChestMine.MarkedByOther(chest, ChestClaims.PlayerId()))
            {
                return -1;
            }

            bool holdsIt = contents.ContainsItemByName(item.m_shared.m_name);
            if (setup != null)
            {
                // A chest with a setup skips the trophy and OnlyWhereHeld rules. Its setup and
                // KeepHeld alone decide it.
                return Rank(setup(item) > 0, holdsIt, rules.Setups);
            }

            bool isTrophy = StackItems.IsTrophy(item);
            bool holdsATrophy = false;
            bool holdsItsBiome = false;
            // A held item already ranks MeantFor, so the chest is scanned for trophies only when
            // that cannot decide it.
            if (!holdsIt && isTrophy && UsesTrophyChests(rules.Trophies))
            {
                // Any trophy chest needs no biome: the first trophy found decides it.
                bool anyTrophy = rules.Trophies == TrophyRule.AnyTrophyChest;
                Heightmap.Biome biome = anyTrophy
                    ? Heightmap.Biome.None
                    : BiomeOf(item.m_shared.m_name, rules.TrophyBiome);
                // Without rules, TrophiesHeld stops at the first trophy and never reads a biome.
                TrophiesHeld(contents, biome, anyTrophy ? null : rules, out holdsATrophy, out holdsItsBiome);
            }

            return Rank(holdsIt, isTrophy, holdsATrophy, holdsItsBiome, rules);
        }

        // The meaning on its own, over the parts it reads — what the chest already holds, and
        // whether the item is a trophy.
        internal static int Rank(bool holdsIt, bool isTrophy, bool holdsATrophy, StackRules rules) =>
            Rank(holdsIt, isTrophy, holdsATrophy, holdsATrophy, rules);

        internal static int Rank(bool holdsIt, bool isTrophy, bool holdsATrophy, bool holdsItsBiome, StackRules rules)
        {
            if (holdsIt)
            {
                return MeantFor;
            }

            if (isTrophy)
            {
                switch (rules.Trophies)
                {
                    case TrophyRule.AnyTrophyChest:
                        if (holdsATrophy)
                        {
                            return TrophyChest;
                        }

                        break;
                    case TrophyRule.SameBiomeTrophyChest:
                        // A chest with trophies of the item's biome comes first, then any other
                        // trophy chest.
                        if (holdsItsBiome)
                        {
                            return TrophyChest;
                        }

                        if (holdsATrophy)
                        {
                            return OtherTrophyChest;
                        }

                        break;
                    case TrophyRule.SameBiomeTrophyChestOnly:
                        // Only a chest that already carries trophies of the item's biome takes it.
                        return holdsItsBiome ? TrophyChest : -1;
                }
            }

            // This covers non-trophies and trophies that no trophy rule placed. OnlyWhereHeld is
            // what keeps them out of arbitrary chests.
            return rules.OnlyWhereHeld ? -1 : AnyChest;
        }

        internal static bool UsesTrophyChests(TrophyRule rule) =>
            rule == TrophyRule.AnyTrophyChest ||
            rule == TrophyRule.SameBiomeTrophyChest ||
            rule == TrophyRule.SameBiomeTrophyChestOnly;

        /// <summary>
        /// Whether a chest holds a trophy, and whether it holds one of the biome being read — the
        /// two things Rank reads off a chest for a trophy. Without rules only the first is asked.
        /// </summary>
        internal static void TrophiesHeld(Inventory contents, Heightmap.Biome biome, StackRules rules,
            out bool any, out bool ofBiome)
        {
            any = false;
            ofBiome = false;

            foreach (ItemData held in contents.GetAllItems())
            {
                if (held?.m_shared == null || !StackItems.IsTrophy(held))
                {
                    continue;
                }

                // Once any trophy is seen it stays true, and the scan goes on looking for the
                // biome. A chest with trophies of other biomes only returns any = true.
                any = true;
                if (rules == null)
                {
                    // Any trophy decides it.
                    return;
                }

                // When TrophyBiome is null, every trophy and the item both read as Biome.None, so
                // any trophy counts as one of the item's biome.
                if (BiomeOf(held.m_shared.m_name, rules.TrophyBiome) == biome)
                {
                    ofBiome = true;
                    return;
                }
            }
        }

        private static Heightmap.Biome BiomeOf(string sharedName, Func<string, Heightmap.Biome> reading) =>
            reading != null && sharedName != null ? reading(sharedName) : Heightmap.Biome.None;

        /// <summary>Where a chest with a setup stands for this item, before anything else is asked of it.</summary>
        internal static int Rank(bool setupTakesIt, bool holdsIt, SetupRules setups)
        {
            // The setup either fits the item, or the chest holds it and KeepHeld is on. For
            // example, with a fit of 0, a held item and KeepHeld on, the rank is MeantFor. Without
            // KeepHeld it is -1.
            if (!setupTakesIt && !(holdsIt && setups != null && setups.KeepHeld))
            {
                return -1;
            }

            return MeantFor;
        }

        /// <summary>
        /// Which chests take each item, in the order each is sorted into them.
        /// </summary>
        internal static List<List<int>> Candidates(IList<ItemData> items, IList<Container> chests,
            IList<Inventory> contents, StackRules rules)
        {
            var candidates = new List<List<int>>();
            foreach (List<List<int>> tiers in Tiers(items, chests, contents, rules))
            {
                var all = new List<int>();
                foreach (List<int> tier in tiers)
                {
                    // Columns still holding NoChests add nothing, so only the item's own chests
                    // remain, in tier order.
                    all.AddRange(tier);
                }

                candidates.Add(all);
            }

            return candidates;
        }

        /// <summary>
        /// Each item's chests a tier at a time — the whole rule set where Candidates keeps only
        /// the order. Every item's tiers are aligned to the same columns.
        /// </summary>
        /// <param name="away">Setup chests outside this sort. One whose setup fits the item beyond
        /// SecondPlace counts as a home the item has elsewhere.</param>
        internal static List<List<List<int>>> Tiers(IList<ItemData> items, IList<Container> chests,
            IList<Inventory> contents, StackRules rules, ICollection<Container> away = null)
        {
            // Read once, where the loops below asked.
            var setupOf = new Func<ItemData, int>[chests.Count];
            for (int i = 0; i < chests.Count; i++)
            {
                setupOf[i] = SetupOf(chests[i], rules);
            }

            var order = Effective(rules.Order, rules.Setups != null);

            // Read once per chest, and only when the order uses it.
            Func<int, bool> personalAt = null;
            // Personal is asked only once per chest, and only when the effective order uses that
            // rule.
            if (rules.Personal != null && order.Contains(ChestOrder.Personal))
            {
                var pinned = new bool[chests.Count];
                for (int i = 0; i < chests.Count; i++)
                {
                    pinned[i] = chests[i] != null && rules.Personal(chests[i]);
                }

                personalAt = i => pinned[i];
            }

            // Setup chests outside this sort, with their setups.
            var awaySetups = new List<Container>();
            var awaySetupOf = new List<Func<ItemData, int>>();
            if (away != null && rules.Setups != null)
            {
                foreach (Container chest in away)
                {
                    Func<ItemData, int> setup = chest != null ? SetupOf(chest, rules) : null;
                    // A chest that is also in this sort is ranked as a local chest, so it never
                    // counts as a home elsewhere.
                    if (setup == null || chests.Contains(chest))
                    {
                        continue;
                    }

                    awaySetups.Add(chest);
                    awaySetupOf.Add(setup);
                }
            }

            var tiersPerItem = new List<List<Tier>>(items.Count);

            // Per item: chests whose setup fits it, and the rest.
            var homes = new List<Place>();
            var rest = new List<Place>();
            foreach (ItemData item in items)
            {
                homes.Clear();
                rest.Clear();
                for (int at = 0; at < chests.Count; at++)
                {
                    // Every chest with a negative rank is left out of both lists, including setup
                    // chests that don't fit the item.
                    int rank = Rank(chests[at], contents[at], item, rules, setupOf[at]);
                    if (rank < 0)
                    {
                        continue;
                    }

                    // A chest without a setup has a fit of 0, so it always lands in rest.
                    int fit = setupOf[at] != null ? setupOf[at](item) : 0;
                    bool personal = personalAt != null && personalAt(at);
                    if (fit > 0)
                    {
                        homes.Add(new Place(at, rank, fit, Held(contents[at], item.m_shared.m_name),
                            setUp: true, personal: personal));
                    }
                    else
                    {
                        rest.Add(new Place(at, rank, 0, 0, setUp: setupOf[at] != null, personal: personal));
                    }
                }

                // A setup chest outside this sort that fits the item beyond SecondPlace and would
                // take it.
                bool homeAway = false;
                foreach (Container chest in awaySetups)
                {
                    // awaySetups is filled only when rules.Setups is non-null, so SecondPlace can
                    // be read here.
                    if (awaySetupOf[awaySetups.IndexOf(chest)](item) <= rules.Setups.SecondPlace)
                    {
                        continue;
                    }

                    // Fitting the item is not enough on its own. The away chest must also pass the
                    // filter and the marking checks.
                    if (Rank(chest, chest.GetInventory(), item, rules, awaySetupOf[awaySetups.IndexOf(chest)]) < 0)
                    {
                        continue;
                    }

                    homeAway = true;
                    break;
                }

                tiersPerItem.Add(OrderTiers(homes, rest, rules.Setups, order, homeAway));
            }

            // Every item's tiers come back at the same width, so column c means the same tier for
            // every item.
            return Aligned(tiersPerItem, Band(order));
        }

        /// <summary>
        /// Every item's chests behind the same columns. Each tier's keys gain one key, the tier's
        /// negated index, inserted at the band; the distinct keys across all items are sorted,
        /// highest first, and each item's chests are placed in its tiers' columns.
        /// </summary>
        internal static List<List<List<int>>> Aligned(List<List<Tier>> perItem, int band)
        {
            var extended = new Dictionary<string, int[]>(StringComparer.Ordinal);
            var tableOf = new List<List<string>>(perItem.Count);
            foreach (List<Tier> groups in perItem)
            {
                var names = new List<string>(groups.Count);
                for (int i = 0; i < groups.Count; i++)
                {
                    int[] keys = groups[i].Keys;
                    // The band is clamped into 0..keys.Length, so a band past the end appends the
                    // tier index. For example, keys [2,1,5,0] with band 2 and tier 1 become
                    // [2,1,-1,5,0].
                    int at = Math.Min(Math.Max(band, 0), keys.Length);
                    var widened = new int[keys.Length + 1];
                    Array.Copy(keys, 0, widened, 0, at);
                    // The index is negated so that, under the highest-first sort, an item's
                    // earlier tier takes the earlier column among keys that share the same prefix.
                    widened[at] = -i;
                    Array.Copy(keys, at, widened, at + 1, keys.Length - at);
                    string name = string.Join(",", widened);
                    // Equal keys from different items produce the same string, so they share one
                    // column. Only the distinct keys widen the table.
                    extended[name] = widened;
                    names.Add(name);
                }

                tableOf.Add(names);
            }

            var distinct = new List<int[]>(extended.Values);
            // CompareKeys is called with its arguments swapped, which gives a descending sort.
            distinct.Sort((a, b) => CompareKeys(b, a));
            var indexOf = new Dictionary<string, int>(distinct.Count, StringComparer.Ordinal);
            for (int i = 0; i < distinct.Count; i++)
            {
                indexOf[string.Join(",", distinct[i])] = i;
            }

            // At least one column, so a sort with nothing in it still holds an empty table.
            int width = Math.Max(1, distinct.Count);
            var table = new List<List<List<int>>>(perItem.Count);
            for (int i = 0; i < perItem.Count; i++)
            {
                var chestsOf = new List<List<int>>(width);
                for (int index = 0; index < width; index++)
                {
                    chestsOf.Add(NoChests);
                }

                for (int group = 0; group < perItem[i].Count; group++)
                {
                    // Slots keep the shared NoChests list unless a tier fills them. The tier's
                    // list replaces the slot and NoChests itself is never added to.
                    chestsOf[indexOf[tableOf[i][group]]] = perItem[i][group].Chests;
                }

                table.Add(chestsOf);
            }

            return table;
        }

        /// <summary>Where the tier index goes among a tier's keys — after the first key and the order's rules up to SetUp, or after all of them without SetUp.</summary>
        internal static int Band(List<ChestOrder> order) =>
            1 + (order.IndexOf(ChestOrder.SetUp) is int set && set >= 0 ? set + 1 : order.Count);

        // Lexicographic — a key earlier in the list decides first. A prefix sorts below its
        // extension.
        private static int CompareKeys(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i].CompareTo(b[i]);
                }
            }

            // When one key is a prefix of the other, the shorter one compares lower, so it comes
            // later in a highest-first sort.
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// The rules that apply, each once. SetUp needs setups; Specific and Most read what a
        /// setup fits, so they apply only after SetUp. Unknown rules are dropped.
        /// </summary>
        internal static List<ChestOrder> Effective(IList<ChestOrder> order, bool setups)
        {
            var applied = new List<ChestOrder>(4);
            bool sawSetup = false;
            // A null order reads DefaultOrder, and a repeated rule keeps only its first place. For
            // example, [Most, SetUp, Most, Specific] becomes [SetUp, Most, Specific]. The first
            // Most is dropped because it comes before SetUp.
            foreach (ChestOrder rule in (IEnumerable<ChestOrder>)order ?? DefaultOrder)
            {
                if (applied.Contains(rule))
                {
                    continue;
                }

                if (rule == ChestOrder.SetUp)
                {
                    if (!setups)
                    {
                        continue;
                    }

                    sawSetup = true;
                }
                else if (rule == ChestOrder.Specific || rule == ChestOrder.Most)
                {
                    // Specific and Most score only homes, and homes are told apart by SetUp.
                    // Before SetUp, or without setups, these rules are skipped.
                    if (!setups || !sawSetup)
                    {
                        continue;
                    }
                }
                else if (rule != ChestOrder.Personal)
                {
                    continue;
                }

                applied.Add(rule);
            }

            return applied;
        }

        /// <summary>The number a chest's place holds for a rule, bigger first.</summary>
        internal static int Key(ChestOrder rule, Place place, bool home)
        {
            switch (rule)
            {
                case ChestOrder.SetUp: return home ? 1 : 0;
                case ChestOrder.Specific: return home ? place.Fit : 0;
                case ChestOrder.Most: return home ? place.Held : 0;
                case ChestOrder.Personal: return place.Personal ? 1 : 0;
            }

            return 0;
        }

        /// <summary>Every chest in an item's keep, in tiers, first tier first; at least one tier.</summary>
        internal static List<List<int>> Order(List<Place> homes, List<Place> rest, SetupRules setups,
            IList<ChestOrder> order, bool homeAway = false)
        {
            List<List<int>> tiers = OrderTiers(homes, rest, setups, Effective(order, setups != null), homeAway)
                .ConvertAll(tier => tier.Chests);
            // An item with no chest still gets one empty tier.
            if (tiers.Count == 0)
            {
                tiers.Add(new List<int>());
            }

            return tiers;
        }

        /// <summary>The item's chests, first tier first, each tier with its keys.</summary>
        internal static List<Tier> OrderTiers(List<Place> homes, List<Place> rest, SetupRules setups,
            List<ChestOrder> order, bool homeAway)
        {
            int second = setups?.SecondPlace ?? 0;
            var overflow = new List<Place>(homes.Count);
            var hotbar = new List<Place>();
            foreach (Place home in homes)
            {
                (home.Fit > 0 && home.Fit <= second ? hotbar : overflow).Add(home);
            }

            // A home elsewhere reserves the item just as a local overflow home does, even when no
            // chest in this sort fits it that well.
            bool reserving = overflow.Count > 0 || homeAway;

            // Setup chests that fit the item beyond SecondPlace come first, then the other chests
            // the setup rules let in, then the setup chests with a small fit.
            var places = new List<Place>(homes.Count + rest.Count);
            places.AddRange(overflow);
            int reservedUpto = overflow.Count;
            foreach (Place place in rest)
            {
                // With a home for the item, the others take it only under Overflow; without one,
                // under Others, or when they have a setup of their own.
                if (setups == null ||
                    (reserving ? setups.Overflow : setups.Others || place.SetUp))
                {
                    places.Add(place);
                }
            }

            int cutoff = places.Count;

            // While the item is reserved and Overflow is off, the small-fit setup chests are left
            // out entirely. Then cutoff equals places.Count and no tier numbers are assigned.
            if (!reserving || setups == null || setups.Overflow)
            {
                places.AddRange(hotbar);
            }

            // Column 0 ranks the tiers; one column per rule after it.
            int width = order.Count + 1;
            var keys = new int[places.Count, width];
            for (int i = 0; i < places.Count; i++)
            {
                for (int column = 0; column < order.Count; column++)
                {
                    // A place counts as a home only if it is an overflow home or a small-fit
                    // hotbar home. Chests in rest score 0 under SetUp, Specific and Most even when
                    // they have a setup of their own.
                    keys[i, column + 1] = Key(order[column], places[i], i < reservedUpto || i >= cutoff);
                }
            }

            System.Comparison<int> by = (a, b) =>
            {
                for (int c = 0; c < width; c++)
                {
                    if (keys[a, c] != keys[b, c])
                    {
                        // Keys compare reversed, so a bigger key sorts first. Column 0 therefore
                        // puts tier 2 ahead of 1 ahead of 0.
                        return keys[b, c].CompareTo(keys[a, c]);
                    }
                }

                // List.Sort is not stable, so equal keys fall back to rank, lowest first, and then
                // to chest index. This keeps the order repeatable from one sort to the next.
                return places[a].Rank == places[b].Rank
                    ? places[a].Chest.CompareTo(places[b].Chest)
                    : places[a].Rank.CompareTo(places[b].Rank);
            };

            for (int i = 0; i < places.Count; i++)
            {
                // Column 0 starts equal for every place, so the first sort below is decided by the
                // order's rules, then rank, then chest index alone. Only after that sort are the
                // tier numbers written.
                keys[i, 0] = 2;
            }

            // Tier numbers only matter when small-fit setup chests were appended after the cutoff.
            // Otherwise every place keeps 2 and the order's rules alone split the tiers.
            if (cutoff < places.Count)
            {
                var ordered = new List<int>(cutoff);
                for (int i = 0; i < cutoff; i++)
                {
                    ordered.Add(i);
                }

                ordered.Sort(by);
                int home = -1;
                for (int i = 0; i < ordered.Count; i++)
                {
                    // The last place that is a home or already holds the item.
                    if (ordered[i] < reservedUpto || places[ordered[i]].Rank == MeantFor)
                    {
                        home = i;
                    }
                }

                // What sorts after that goes below the small-fit setup chests.
                for (int i = home + 1; i < ordered.Count; i++)
                {
                    keys[ordered[i], 0] = 0;
                }

                for (int i = cutoff; i < places.Count; i++)
                {
                    keys[i, 0] = 1;
                }
            }

            var sorted = new List<int>(places.Count);
            for (int i = 0; i < places.Count; i++)
            {
                sorted.Add(i);
            }

            sorted.Sort(by);
            var tiers = new List<Tier>();
            for (int i = 0; i < sorted.Count; i++)
            {
                // Places with the same key in every column, tier number included, share a tier.
                // Rank and chest index only order chests inside a tier.
                if (i == 0 || !SameKeys(keys, sorted[i - 1], sorted[i], width))
                {
                    var tierKeys = new int[width];
                    for (int column = 0; column < width; column++)
                    {
                        tierKeys[column] = keys[sorted[i], column];
                    }

                    tiers.Add(new Tier(tierKeys));
                }

                tiers[tiers.Count - 1].Chests.Add(places[sorted[i]].Chest);
            }

            return tiers;
        }

        private static bool SameKeys(int[,] keys, int a, int b, int rules)
        {
            for (int c = 0; c < rules; c++)
            {
                if (keys[a, c] != keys[b, c])
                {
                    return false;
                }
            }

            return true;
        }

        // The chest's setup: how well it fits each item, or null without one.
        private static Func<ItemData, int> SetupOf(Container chest, StackRules rules) =>
            rules.Setups?.Of != null && chest != null ? rules.Setups.Of(chest) : null;

        /// <summary>How many of an item an inventory holds, by name.</summary>
        internal static int Held(Inventory contents, string name)
        {
            int held = 0;
            foreach (ItemData datum in contents.GetAllItems())
            {
                // Matching is by shared name, and the stacks add up. Two stacks of 20 and 30 give
                // 50.
                if (datum.m_shared.m_name == name)
                {
                    held += datum.m_stack;
                }
            }

            return held;
        }

        /// <summary>Whether an inventory holds any trophy.</summary>
        internal static bool HoldsAnyTrophy(Inventory contents)
        {
            foreach (ItemData held in contents.GetAllItems())
            {
                // This reads m_shared through IsTrophy without the null check that TrophiesHeld
                // makes.
                if (StackItems.IsTrophy(held))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The order that is used where none is set.</summary>
        internal static readonly ChestOrder[] DefaultOrder = { ChestOrder.SetUp, ChestOrder.Specific, ChestOrder.Most };

        /// <summary>The answer every plan starts with, shared by all of them — it is only ever read.</summary>
        private static readonly List<int> NoChests = new List<int>();

        /// <summary>
        /// Keys holds one column for the tier number followed by one per rule. Chests gathers the
        /// chest indices that share them, in sorted order.
        /// </summary>
        internal sealed class Tier
        {
            internal readonly int[] Keys;
            internal readonly List<int> Chests = new List<int>();

            internal Tier(int[] keys)
            {
                Keys = keys;
            }
        }

        /// <summary>Everything seen about one chest for one item, before the order is applied to it.</summary>
        internal readonly struct Place
        {
            /// <summary>
            /// Chest is an index into the chests and contents lists that were passed to Tiers, not
            /// a container.
            /// </summary>
            internal readonly int Chest;
            internal readonly int Rank;
            internal readonly int Fit;
            /// <summary>
            /// Held is counted only for homes. Places in rest carry 0.
            /// </summary>
            internal readonly int Held;
            internal readonly bool SetUp;
            internal readonly bool Personal;

            internal Place(int chest, int rank, int fit, int held, bool setUp, bool personal = false)
            {
                Chest = chest;
                Rank = rank;
                Fit = fit;
                Held = held;
                SetUp = setUp;
                Personal = personal;
            }
        }
    }

    /// <summary>Everything StackRouting needs to be told that is up to the user. Plain data, so it can be tried without a world.</summary>
    internal sealed class StackRules
    {
        internal TrophyRule Trophies;

        /// <summary>How hotbar items are treated.</summary>
        internal HotbarRule Hotbar = HotbarRule.UnfavoritedOnly;

        /// <summary>
        /// Whether an item goes only to chests that already hold it or otherwise take it, rather
        /// than to any chest.
        /// </summary>
        internal bool OnlyWhereHeld = true;

        internal bool TopUpFirst = true;

        /// <summary>Whether chests another player has marked are left out.</summary>
        internal bool LeaveOthersMarked;

        internal Func<ItemData, bool> Keep;

        /// <summary>Whether a chest takes this item at all.</summary>
        internal Func<Container, ItemData, bool> Filter;

        internal Func<ItemData, bool> Pick;

        internal bool AllRows;
        internal SetupRules Setups;

        /// <summary>The rules chests are ordered by; DefaultOrder when null.</summary>
        internal IList<ChestOrder> Order;

        /// <summary>Whether a chest is the player's own; such chests rank first under the Personal rule.</summary>
        internal Func<Container, bool> Personal;

        /// <summary>The biome a trophy stands for — asked of the item by its shared name.</summary>
        internal Func<string, Heightmap.Biome> TrophyBiome;

        /// <summary>
        /// Chest-level settings, kept apart from the routing rules above.
        /// </summary>
        internal ChestRules Chests = new ChestRules();
    }

    /// <summary>How chests with a setup take the items it fits.</summary>
    internal sealed class SetupRules
    {
        internal Func<Container, Func<ItemDrop.ItemData, int>> Of;

        /// <summary>Whether a setup chest that already holds the item takes it even where the setup doesn't fit it.</summary>
        internal bool KeepHeld;

        /// <summary>Whether other chests still take an item that has a setup chest for it.</summary>
        internal bool Overflow = true;

        /// <summary>Whether chests without a setup take an item that has no setup chest for it.</summary>
        internal bool Others = true;

        /// <summary>Largest fit that ranks behind the other chests rather than ahead of them.</summary>
        internal int SecondPlace = 1;
    }
}
