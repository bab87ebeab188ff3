using System;
using System.Collections.Generic;

namespace Outfitter.Equip;

/// Decides who wears what and which emptied things go away, without touching the game.
/// Every slot of the loadout turns into something it works out before anything moves.
internal static class EquipPlanner
{
    /// Looks at the loadout and the inventory and works out the whole change. Items are told apart
    /// by name and, when the rules say so, by quality. Empty cells in the loadout are left alone.
    internal static EquipPlan Plan(PlanInput input)
    {
        EquipPlan plan = new EquipPlan();
        EquipRules rules = input.Rules;
        List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>(input.Inventory.GetAllItems());
        Dictionary<ItemDrop.ItemData, int> used = new Dictionary<ItemDrop.ItemData, int>();
        // Food is chosen before the wants are made, because MakeWants looks each food slot up in
        // plan.Foods.
        if (rules.Mode != EquipMode.SwapGearOnly) foreach (KeyValuePair<Outfitter.Loadouts.LoadoutItem, FoodChoice> pick in FoodPick.Choose(input)) plan.Foods[pick.Key] = pick.Value;

        MakeWants(input, plan);
        // What is already in a saved cell, or already worn, goes in first and stays there.
        foreach (Want want in Ordered(plan.Wants))
        {
            // A food slot with nothing chosen already carries its Missing count and reason from
            // FoodWant.
            if (want.Template == null && want.IsFoodSlot) continue;
            if (want.Template == null) { want.Missing = want.Count; want.Why = "not in your game"; continue; }
            if (want.Gear)
            {
                ItemDrop.ItemData worn = BestCarried(input, want, carried, used);
                // A piece of gear is used whole, so marking 1 in used keeps other wants from
                // picking the same copy.
                if (worn != null) { used[worn] = 1; want.Have.Add(new Use { Item = worn, Amount = 1 }); want.HaveCount = 1; }
            }
            else OwnCells(input, want, carried, used);
        }
        // Saved cells and worn gear are claimed for every want in the loop above before any loose
        // stack is shared out here. Otherwise an earlier want could take items sitting in a later
        // want's saved cell.
        foreach (Want want in Ordered(plan.Wants))
        {
            if (want.Template == null || want.Gear || want.HaveCount >= want.Count) continue;
            UseStacks(input, want, carried, used);
        }

        // Then the chests. Gear gets one whole thing at a time; the rest is taken from stacks,
        // leaving the last one on a chest when the rules say so; when that is not enough, the
        // last ones are fetched too, one from each chest.
        HashSet<ItemDrop.ItemData> chosen = new HashSet<ItemDrop.ItemData>();
        Dictionary<ChestView, Dictionary<string, int>> taken = new Dictionary<ChestView, Dictionary<string, int>>();
        Dictionary<string, int> lastLeft = rules.LastAllowed == null ? null : new Dictionary<string, int>(rules.LastAllowed);
        foreach (Want want in Ordered(plan.Wants))
        {
            int needed = want.Count - want.HaveCount;
            if (want.Template == null || needed <= 0) continue;
            if (want.Gear) PlanGear(input, want, chosen);
            else PlanStackable(input, want, needed, taken, lastLeft);
            want.Missing = MissingOf(input, want);
            if (want.Missing > 0 && want.Why == null) want.Why = NotEnough(rules, want.TakeCount > 0);
        }

        // What leaves the body, what is left in an extra stack, and what stays where it is.
        // The kept gear is worked out before anything is taken off, then taking off and the
        // plan are done again until neither changes what is kept.
        HashSet<ItemDrop.ItemData> kept = KeptOn(input, plan, carried, used);
        DecideWhatGoes(input, plan, carried, used, kept);
        // The take amounts are copied before Fit trims them, so CellsShort can still measure the
        // room the untrimmed plan would have needed.
        List<KeyValuePair<Take, int>> planned = new List<KeyValuePair<Take, int>>();
        foreach (Take take in TakeOrder(input, plan)) planned.Add(new KeyValuePair<Take, int>(take, take.Amount));
        Fit(input, plan);

        // Kept pieces only ever grow, because each round unions the new set in. The loop therefore
        // settles once a round adds nothing new, and eight rounds bound it if it never does.
        for (int round = 0; round < 8; round++)
        {
            HashSet<ItemDrop.ItemData> now = KeptOn(input, plan, carried, used);
            if (now.IsSubsetOf(kept)) break;
            kept.UnionWith(now);
            DecideWhatGoes(input, plan, carried, used, kept);
            Fit(input, plan);
        }

        plan.CellsShort = CellsShort(input, plan, planned);
        plan.Takes.AddRange(TakeOrder(input, plan));
        foreach (Take take in plan.Takes) if (!plan.TakeChests.Contains(take.Chest)) plan.TakeChests.Add(take.Chest);
        plan.HandsChange = HandsChange(input, plan);
        // NoChests is true only when nothing is fetched from or put into any chest.
        plan.NoChests = plan.Takes.Count == 0 && plan.Aways.Count == 0;
        return plan;
    }

    /// How many of a want are still missing after what is carried and what is taken.
    internal static int MissingOf(PlanInput input, Want want)
    {
        int have = want.HaveCount + want.TakeCount;
        int missing = want.Count - have;
        // A food slot asking for a stat minimum counts as met once enough for it is in hand.
        if (missing > 0 && want.IsFoodSlot && want.Template != null && want.First.Food.First == Outfitter.Loadouts.FoodFirst.Stat
            && have >= FoodPick.Enough(want.First, want.Template, input.Rules.FoodStatAtLeast)) return 0;
        return missing;
    }

    /// <summary>
    /// The wording depends on whether the rules limit fetching to chests set up for the item.
    /// </summary>
    private static string NotEnough(EquipRules rules, bool some) => rules.FetchFrom != FetchFrom.SetUpChestsOnly
        ? (some ? "not enough nearby" : "none nearby")
        : (some ? "not enough in the chests set up for it" : "none in the chests set up for it");

    /// Whether the plan moves anything into, out of or between the hands.
    private static bool HandsChange(PlanInput input, EquipPlan plan)
    {
        foreach (Want want in plan.Wants)
        {
            if (want.Worn != Outfitter.Loadouts.WornAs.RightHand && want.Worn != Outfitter.Loadouts.WornAs.LeftHand) continue;
            if (want.TakeCount > 0) return true;
            foreach (Use use in want.Have) if (WornNow(input, use.Item) != want.Worn) return true;
        }
        foreach (ItemDrop.ItemData item in plan.TakeOff)
        {
            Outfitter.Loadouts.WornAs now = WornNow(input, item);
            if (now == Outfitter.Loadouts.WornAs.RightHand || now == Outfitter.Loadouts.WornAs.LeftHand) return true;
        }
        return false;
    }

    /// Turns the loadout into what it is wanting together, item by item.
    private static void MakeWants(PlanInput input, EquipPlan plan)
    {
        EquipRules rules = input.Rules;
        Dictionary<string, Want> merged = new Dictionary<string, Want>();
        foreach (Outfitter.Loadouts.LoadoutItem saved in input.Loadout.Items)
        {
            if (saved.Food != null)
            {
                // The food is worked out for the whole loadout first, so every food slot says
                // what it is doing even when there is nothing for it.
                if (plan.Foods.TryGetValue(saved, out FoodChoice chosen)) plan.Wants.Add(FoodWant(saved, chosen));
                continue;
            }
            ItemDrop.ItemData template = input.Template(saved.Prefab);
            // Only gear counts in a gear-only swap; the rest is left alone.
            if (template != null && rules.Mode == EquipMode.SwapGearOnly && !Matching.IsGear(template.m_shared.m_itemType, rules)) continue;
            bool gear = template != null && Matching.Single(template);
            // Cells with the same item and quality make one want, unless the rules top up;
            // gear never merges.
            if (!gear && template != null && rules.TopUp == TopUp.PerItem)
            {
                // Items with a single quality level merge under quality 0, so cells saved at
                // different qualities still join one want.
                string mergeKey = saved.Prefab + "@" + (template.m_shared.m_maxQuality > 1 ? saved.Quality : 0);
                if (merged.TryGetValue(mergeKey, out Want before))
                {
                    before.Items.Add(saved);
                    before.Count += Math.Max(1, saved.Count);
                    if (before.Worn == Outfitter.Loadouts.WornAs.None) before.Worn = WornIfFits(saved, template);
                    continue;
                }
            }
            Want want = new Want
            {
                Template = template, Prefab = saved.Prefab, Gear = gear,
                Worn = WornIfFits(saved, template), Count = gear ? 1 : Math.Max(1, saved.Count),
            };
            want.Items.Add(saved);
            if (template != null)
            {
                string name = template.m_shared.m_name;
                // The quality is part of the key only for items that have more than one quality
                // level. The same key is used to count chest stock and chest takes.
                want.Key = template.m_shared.m_maxQuality > 1 ? name + "@" + saved.Quality : name;
                if (!gear && rules.TopUp == TopUp.PerItem) merged[saved.Prefab + "@" + (template.m_shared.m_maxQuality > 1 ? saved.Quality : 0)] = want;
            }
            plan.Wants.Add(want);
        }
    }

    private static Want FoodWant(Outfitter.Loadouts.LoadoutItem slot, FoodChoice food)
    {
        if (food?.Template == null)
        {
            Want none = new Want { Count = Math.Max(1, slot.Count), Why = food?.Why ?? "no food nearby meets it" };
            none.Missing = none.Count;
            // A food slot with no food still lists its slot, so it can report its reason.
            none.Items.Add(slot);
            return none;
        }
        return SlotWant(slot, food.Prefab, food.Template);
    }

    /// What a slot looks like once its item has been found.
    internal static Want SlotWant(Outfitter.Loadouts.LoadoutItem slot, string prefab, ItemDrop.ItemData template) => new Want
    {
        Template = template, Prefab = prefab, Gear = false, Worn = Outfitter.Loadouts.WornAs.None,
        Count = FoodPick.Target(slot, template),
        Key = template.m_shared.m_maxQuality > 1 ? template.m_shared.m_name + "@" + slot.Quality : template.m_shared.m_name,
        Items = { slot },
    };

    /// <summary>
    /// A saved place that the item's type cannot be worn in becomes None.
    /// </summary>
    private static Outfitter.Loadouts.WornAs WornIfFits(Outfitter.Loadouts.LoadoutItem item, ItemDrop.ItemData template)
        => template != null && Matching.WornFits(item.Worn, template.m_shared.m_itemType) ? item.Worn : Outfitter.Loadouts.WornAs.None;

    /// Where a want is to end up, whether or not anything is there to do it.
    internal static Outfitter.Loadouts.WornAs PlaceOf(Want want) => want.Template == null ? want.First.Worn : want.Worn;

    /// Whether an item in the character is the thing this want is about: same name and same prefab.
    internal static bool SameKind(PlanInput input, ItemDrop.ItemData item, Want want)
        => want.Template != null && item.m_shared.m_name == want.Template.m_shared.m_name
            && input.PrefabOf(item) == want.Prefab;

    /// Gear with a place on the body first, other gear next, everything else last; ties keep the
    /// loadout's order.
    private static List<Want> Ordered(List<Want> wants)
    {
        List<Want> outStuff = new List<Want>(wants);
        Dictionary<Want, int> index = new Dictionary<Want, int>();
        for (int i = 0; i < wants.Count; i++) index[wants[i]] = i;
        // List.Sort is not stable, so the original position breaks ties and keeps the loadout's
        // order.
        outStuff.Sort((a, b) => Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b)) : index[a].CompareTo(index[b]));
        return outStuff;
    }

    /// The best carried copy for a piece of gear: first one already worn in its place, then by the
    /// rules, then one in its saved cell.
    private static ItemDrop.ItemData BestCarried(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
    {
        Outfitter.Loadouts.LoadoutItem saved = want.First;
        EquipRules rules = input.Rules;
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in carried)
        {
            if (used.ContainsKey(item) || item.m_stack <= 0 || !SameKind(input, item, want) || !Matching.Answers(item, saved, rules)) continue;
            // Something to be worn must not be broken.
            if (want.Worn != Outfitter.Loadouts.WornAs.None && Matching.Broken(item)) continue;
            if (best == null || Better(input, want, item, best)) best = item;
        }
        return best;
    }

    private static bool Better(PlanInput input, Want want, ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        EquipRules rules = input.Rules;
        // A copy already worn in the want's own place beats any other copy.
        bool aHere = WornNow(input, a) != Outfitter.Loadouts.WornAs.None && WornNow(input, a) == want.Worn;
        bool bHere = WornNow(input, b) != Outfitter.Loadouts.WornAs.None && WornNow(input, b) == want.Worn;
        if (aHere != bHere) return aHere;
        int rule = Matching.Compare(a, b, rules);
        if (rule != 0) return rule < 0;
        bool aHome = InSavedCell(input, want.First, a), bHome = InSavedCell(input, want.First, b);
        return aHome && !bHome;
    }

    private static bool InSavedCell(PlanInput input, Outfitter.Loadouts.LoadoutItem li, ItemDrop.ItemData item)
        => Outfitter.Loadouts.Places.CellFor(li, input.Grid, out int x, out int y) && item.m_gridPos.x == x && item.m_gridPos.y == y;

    /// Where an item is at right now, whatever the save says.
    internal static Outfitter.Loadouts.WornAs WornNow(PlanInput input, ItemDrop.ItemData item)
    {
        Outfitter.Loadouts.WornAs now = input.WornAs(item);
        if (now != Outfitter.Loadouts.WornAs.None) return now;
        // A hidden weapon still counts as in its hand.
        if (item != null && item == input.HiddenRight) return Outfitter.Loadouts.WornAs.RightHand;
        if (item != null && item == input.HiddenLeft) return Outfitter.Loadouts.WornAs.LeftHand;
        return Outfitter.Loadouts.WornAs.None;
    }

    /// What is already in a cell the loadout saves counts first.
    private static void OwnCells(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
    {
        EquipRules rules = input.Rules;
        foreach (ItemDrop.ItemData item in carried)
        {
            if (want.HaveCount >= want.Count) return;
            if (item.m_stack <= 0 || !SameKind(input, item, want) || !Matching.Answers(item, want.First, rules)) continue;
            bool home = false;
            foreach (Outfitter.Loadouts.LoadoutItem li in want.Items) home |= InSavedCell(input, li, item);
            if (!home) continue;
            used.TryGetValue(item, out int usedHere);
            // A stack shared between wants only offers what earlier wants have not used.
            int use = Math.Min(item.m_stack - usedHere, want.Count - want.HaveCount);
            if (use <= 0) continue;
            used[item] = usedHere + use;
            want.Have.Add(new Use { Item = item, Amount = use });
            want.HaveCount += use;
        }
    }

    /// Then what is carried elsewhere of the same kind counts, from wherever it is.
    private static void UseStacks(PlanInput input, Want want, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
    {
        List<ItemDrop.ItemData> here = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in carried)
        {
            if (item.m_stack <= 0 || !SameKind(input, item, want) || !Matching.Answers(item, want.First, input.Rules)) continue;
            // Partly used stacks stay candidates for whatever is left over on them.
            if (!used.TryGetValue(item, out int usedHere) || usedHere < item.m_stack) here.Add(item);
        }
        // A saved cell first, then what is worn, then what is protected, then the rest, quick slots
        // last; the bigger stack goes first.
        here.Sort((a, b) => { int target = Target(a), top = Target(b); return target != top ? target.CompareTo(top) : b.m_stack.CompareTo(a.m_stack); int Target(ItemDrop.ItemData item) { foreach (Outfitter.Loadouts.LoadoutItem li in want.Items) if (InSavedCell(input, li, item)) return 0; return WornNow(input, item) != Outfitter.Loadouts.WornAs.None ? 1 : InQuickSlot(input, item) ? 4 : Protected(input, item) ? 2 : 3; } });
        int needed = want.Count - want.HaveCount;
        foreach (ItemDrop.ItemData item in here)
        {
            if (needed <= 0) return;
            used.TryGetValue(item, out int usedHere);
            int use = Math.Min(item.m_stack - usedHere, needed);
            if (use <= 0) continue;
            Use note = want.Have.Find(had => had.Item == item);
            if (note != null) note.Amount += use; else want.Have.Add(new Use { Item = item, Amount = use });
            used[item] = usedHere + use;
            want.HaveCount += use;
            needed -= use;
        }
    }

    /// Picks the chest copy of a piece of gear that the rules like best.
    private static void PlanGear(PlanInput input, Want want, HashSet<ItemDrop.ItemData> chosen)
    {
        Outfitter.Loadouts.LoadoutItem saved = want.First;
        EquipRules rules = input.Rules;
        ChestView fromChest = null;
        ItemDrop.ItemData found = null;
        bool broken = false;
        foreach (ChestView chest in input.Chests)
        {
            if (chest.Contents == null) continue;
            foreach (ItemDrop.ItemData item in chest.Contents.GetAllItems())
            {
                if (chosen.Contains(item) || item.m_stack <= 0) continue;
                // Lower world levels only count from the lent stock.
                if (item.m_worldLevel < rules.WorldLevel && !IsLent(chest)) continue;
                if (!SameKind(input, item, want) || !Matching.Answers(item, saved, rules) || !Allowed(rules, chest, item)) continue;
                // A broken copy is noted here only so the reason can say so.
                if (want.Worn != Outfitter.Loadouts.WornAs.None && Matching.Broken(item)) { broken = true; continue; }
                if (found == null || BetterCopy(rules, item, chest, found, fromChest)) { found = item; fromChest = chest; }
            }
        }
        if (found == null)
        {
            if (broken) want.Why = "only broken ones nearby";
            else if (rules.FetchFrom == FetchFrom.SetUpChestsOnly) want.Why = "none in the chests set up for it";
            return;
        }
        chosen.Add(found);
        // From a shared chest only the key is recorded, not a particular copy.
        Take take = new Take { Chest = fromChest, Copy = fromChest.Shared ? null : found, Key = KeyOf(found), Amount = 1, Want = want };
        want.Takes.Add(take);
        want.TakeCount = 1;
    }

    private static bool BetterCopy(EquipRules rules, ItemDrop.ItemData a, ChestView chestA, ItemDrop.ItemData b, ChestView chestB)
    {
        // A copy from the lent stock always wins, then an unbroken one.
        if (IsLent(chestA) != IsLent(chestB)) return IsLent(chestA);
        bool ab = Matching.Broken(a), bb = Matching.Broken(b);
        if (ab != bb) return bb;
        // Unless the rules ask for exact quality, the higher quality wins.
        if (rules.Quality != GearQuality.Exact && a.m_quality != b.m_quality) return a.m_quality > b.m_quality;
        int tierA = Tier(rules, chestA, a), tierB = Tier(rules, chestB, b);
        if (tierA != tierB) return tierA < tierB;
        int result = Matching.Compare(a, b, rules);
        if (result != 0) return result < 0;
        if (chestA.Shared != chestB.Shared) return !chestA.Shared;
        return chestA.Distance < chestB.Distance;
    }

    /// Where a chest stands when a piece is taken out of it: the lent stock first, then near chests
    /// before far ones, each with the ones set up for the item ahead unless any chest will do.
    private static int Tier(EquipRules rules, ChestView chest, ItemDrop.ItemData item)
    {
        // The tiers run: lent -1; near and set up 0; near and not set up 1; far and set up 2; far
        // and not set up 3. When any chest will do, the set-up step is skipped.
        if (IsLent(chest)) return -1;
        int tier = chest.Near ? 0 : 2;
        if (rules.FetchFrom != FetchFrom.AnyChest && !chest.SetUpFor(item)) tier++;
        return tier;
    }

    /// Whether a chest may be taken from under the rules; the lent stock always may.
    internal static bool Allowed(EquipRules rules, ChestView chest, ItemDrop.ItemData item)
        => rules.FetchFrom != FetchFrom.SetUpChestsOnly || chest.SetUpFor(item) || IsLent(chest);

    /// Whether a chest is the lent stock.
    internal static bool IsLent(ChestView chest) => chest != null && chest.Chest == Exchange.LentStock;

    /// What makes one piece of gear, and one stack of it, the same as another of its sort.
    internal static string KeyOf(ItemDrop.ItemData item)
        => item.m_shared.m_maxQuality > 1 ? item.m_shared.m_name + "@" + item.m_quality : item.m_shared.m_name;

    /// Whether any take fetches the last ones from a chest.
    internal static bool TakesLastOnes(EquipPlan plan) => plan != null && plan.Takes.Exists(take => take.Last);

    /// How many of a want's takes are last ones.
    internal static int LastOnesOf(Want want)
    {
        int result = 0;
        foreach (Take take in want.Takes) if (take.Last) result += take.Amount;
        return result;
    }

    /// Taking a stackable item from the allowed chests. The last one on a chest is left there when
    /// the rules say so; when that is not enough and the rules allow it, the last ones are taken
    /// too, one from each chest, as far as the allowance for it goes.
    private static void PlanStackable(PlanInput input, Want want, int needed, Dictionary<ChestView, Dictionary<string, int>> taken, Dictionary<string, int> lastLeft)
    {
        EquipRules rules = input.Rules;
        List<ChestView> inReach = new List<ChestView>();
        foreach (ChestView chest in input.Chests)
        {
            if (chest.Contents == null || !Allowed(rules, chest, want.Template)) continue;
            inReach.Add(chest);
        }
        // Lent stock first, then by tier, then the closest.
        inReach.Sort((a, b) => { int tierA = Tier(rules, a, want.Template), tierB = Tier(rules, b, want.Template); return tierA != tierB ? tierA.CompareTo(tierB) : a.Distance.CompareTo(b.Distance); });
        foreach (ChestView chest in inReach)
        {
            if (needed <= 0) break;
            bool lent = IsLent(chest);
            // The lent stock counts every world level; other chests only count items at or above
            // the rules' level.
            int inChest = CountKey(chest.Contents, want, lent ? 0 : rules.WorldLevel);
            // One item stays behind in each chest when the rules ask for it. The lent stock is
            // never held back this way.
            if (rules.LeaveOne && inChest > 0 && !lent) inChest--;
            if (!taken.TryGetValue(chest, out Dictionary<string, int> here)) taken[chest] = here = new Dictionary<string, int>();
            here.TryGetValue(want.Key, out int alreadyHere);
            // alreadyHere is what earlier wants with the same key have already claimed from this
            // chest, so two wants cannot count the same items twice.
            int use = Math.Min(inChest - alreadyHere, needed);
            if (use <= 0) continue;
            here[want.Key] = alreadyHere + use;
            want.Takes.Add(new Take { Chest = chest, Key = want.Key, Amount = use, Want = want });
            want.TakeCount += use;
            needed -= use;
        }

        // Still not enough: take the last one from each chest, as far as the allowance goes.
        if (needed <= 0 || !rules.LeaveOne || !rules.LastOnes) return;
        // Without an allowance list the limit is int.MaxValue, which means there is no cap.
        int left = int.MaxValue;
        // With an allowance list, only what is on it may give up its last ones.
        if (lastLeft != null && !lastLeft.TryGetValue(want.Key, out left)) return;
        foreach (ChestView chest in inReach)
        {
            if (needed <= 0) break;
            if (left <= 0) break;
            if (IsLent(chest) || chest.Shared) continue;
            int inChest = CountKey(chest.Contents, want, rules.WorldLevel);
            if (!taken.TryGetValue(chest, out Dictionary<string, int> here)) taken[chest] = here = new Dictionary<string, int>();
            here.TryGetValue(want.Key, out int alreadyHere);
            // At most one last item is taken from each chest in this pass.
            int use = Math.Min(Math.Min(inChest - alreadyHere, needed), 1);
            if (use <= 0) continue;
            here[want.Key] = alreadyHere + use;
            want.Takes.Add(new Take { Chest = chest, Key = want.Key, Amount = use, Want = want, Last = true });
            want.TakeCount += use;
            needed -= use;
            left -= use;
        }
        // The remaining allowance is written back, so later wants with the same key share what is
        // left of it.
        if (lastLeft != null) lastLeft[want.Key] = left;
    }

    internal static int CountKey(Inventory contents, Want want, int worldLevel)
    {
        int result = 0;
        foreach (ItemDrop.ItemData item in contents.GetAllItems()) if (OfKey(item, want, worldLevel)) result += item.m_stack;
        return result;
    }

    private static bool OfKey(ItemDrop.ItemData item, Want want, int worldLevel)
    {
        ItemDrop.ItemData template = want.Template;
        return item.m_stack > 0 && item.m_shared.m_name == template.m_shared.m_name && item.m_worldLevel >= worldLevel
            && (template.m_shared.m_maxQuality <= 1 || item.m_quality == want.First.Quality);
    }

    /// Decides what comes off the body, what is put away, and why the rest stays.
    private static void DecideWhatGoes(PlanInput input, EquipPlan plan, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used, HashSet<ItemDrop.ItemData> keep)
    {
        EquipRules rules = input.Rules;
        plan.TakeOff.Clear();
        plan.Aways.Clear();
        plan.KeptOn.Clear();
        plan.Staying.Clear();
        // What is kept on is listed as such.
        foreach (ItemDrop.ItemData item in carried) if (keep.Contains(item)) plan.KeptOn.Add(item);
        Dictionary<ItemDrop.ItemData, Outfitter.Loadouts.WornAs> usedBy = new Dictionary<ItemDrop.ItemData, Outfitter.Loadouts.WornAs>();
        foreach (Want want in plan.Wants) foreach (Use use in want.Have) usedBy[use.Item] = want.Worn;
        foreach (ItemDrop.ItemData item in carried)
        {
            if (item.m_stack <= 0) continue;
            bool worn = WornNow(input, item) != Outfitter.Loadouts.WornAs.None;
            if (used.TryGetValue(item, out int usedHere) && usedHere > 0)
            {
                // A worn piece used by a want with no place on the body comes off.
                if (worn && usedBy.TryGetValue(item, out Outfitter.Loadouts.WornAs wearing) && wearing == Outfitter.Loadouts.WornAs.None && !keep.Contains(item)) plan.TakeOff.Add(item);
                int extra = item.m_stack - usedHere;
                // The part of a used stack beyond what the wants need goes away only when it is
                // not worn and not protected.
                if (extra > 0 && rules.ExtraGoesAway && !worn && Protection(input, item, false) == null)
                    plan.Aways.Add(new Away { Item = item, Amount = extra });
                else if (extra > 0) plan.Staying[item] = worn ? "worn" : !rules.ExtraGoesAway ? "more-than-the-count-kept" : Protection(input, item, false);
                continue;
            }
            if (keep.Contains(item)) { plan.Staying[item] = "keep-wearing-mine"; continue; }
            // A piece kept in an earlier step stays for the stand.
            if (!worn && input.KeptEarlier != null && input.KeptEarlier.Contains(item)) { plan.Staying[item] = "going-onto-a-stand"; continue; }
            // Worn pieces and those the game marked to go count as on the body.
            bool onBody = worn || input.OffToGo != null && input.OffToGo.Contains(item);
            bool wanted = !onBody && OfAWantedKind(input, plan, item);
            bool goes_away;
            if (wanted) goes_away = rules.ExtraGoesAway && Protection(input, item, false) == null;
            else if (rules.Mode == EquipMode.FullyReplace) goes_away = !Protected(input, item);
            else goes_away = onBody && Matching.IsGear(item.m_shared.m_itemType, rules) && !Protected(input, item);
            if (!goes_away) { plan.Staying[item] = Protection(input, item, !wanted) ?? (wanted ? "more-than-the-count-kept" : "the-mode-leaves-it"); continue; }
            if (worn)
            {
                plan.TakeOff.Add(item);
                // A worn piece that input.Keeps keeps is taken off but not put away.
                if (input.Keeps(item)) { plan.Staying[item] = "going-onto-a-stand"; continue; }
            }
            plan.Aways.Add(new Away { Item = item, Amount = item.m_stack });
        }
    }

    private static bool Protected(PlanInput input, ItemDrop.ItemData item) => Protection(input, item) != null;

    /// What keeps a piece with the character whatever the loadout wants: quest items, what goes
    /// onto a stand, favourites under the rules, and, when asked, a quick slot the loadout leaves
    /// empty. The first that applies is given.
    private static string Protection(PlanInput input, ItemDrop.ItemData item, bool quickSlots = true)
    {
        if (item.m_shared.m_questItem) return "quest-item";
        if (input.Stays != null && input.Stays(item)) return "for-a-stand";
        if (!input.Rules.FavouritesGoFor(input.Loadout))
        {
            if (input.Rules.LeaveFavourites && input.Favourite != null && input.Favourite(item)
                && (!input.Rules.FavouriteGearSwaps || !Matching.IsGear(item.m_shared.m_itemType, input.Rules))) return "favorite";
        }
        if (quickSlots && KeptInQuickSlot(input.Rules, input.Grid, input.Loadout, item)) return "quick-slot-the-loadout-leaves-empty";
        return null;
    }

    /// Whether a piece sits in a quick-slot cell the rules keep.
    internal static bool KeptInQuickSlot(EquipRules rules, Outfitter.Loadouts.GridShape grid, Outfitter.Loadouts.Loadout loadout, ItemDrop.ItemData item)
        => item != null && KeepsQuickCell(rules, grid, loadout, item.m_gridPos.x, item.m_gridPos.y);

    /// Whether a cell keeps what is in it because, when fully replacing, the rules hold the quick
    /// slots the loadout leaves empty.
    internal static bool KeepsQuickCell(EquipRules rules, Outfitter.Loadouts.GridShape grid, Outfitter.Loadouts.Loadout loadout, int x, int y)
    {
        // Quick cells are held only when fully replacing and the rules do not include quick slots
        // in that mode.
        if (rules == null || rules.Mode != EquipMode.FullyReplace || rules.QuickSlotsInFullyReplace || grid == null) return false;
        string id = grid.SlotAt(x, y);
        return id != null && grid.Slots[id].Quick && !SavedIn(loadout, grid, x, y);
    }

    /// Whether the loadout keeps an item in this exact cell.
    internal static bool SavedIn(Outfitter.Loadouts.Loadout loadout, Outfitter.Loadouts.GridShape grid, int x, int y)
    {
        if (loadout == null || grid == null) return false;
        foreach (Outfitter.Loadouts.LoadoutItem li in loadout.Items)
            if (li != null && Outfitter.Loadouts.Places.CellFor(li, grid, out int sx, out int sy) && sx == x && sy == y) return true;
        return false;
    }

    /// Whether a piece sits in a quick slot.
    internal static bool InQuickSlot(PlanInput input, ItemDrop.ItemData item)
    {
        string id = input.Grid?.SlotAt(item.m_gridPos.x, item.m_gridPos.y);
        return id != null && input.Grid.Slots[id].Quick;
    }

    /// Whether a piece is of a kind some want asks for.
    private static bool OfAWantedKind(PlanInput input, EquipPlan plan, ItemDrop.ItemData item)
    {
        foreach (Want want in plan.Wants) if (SameKind(input, item, want)) return true;
        return false;
    }

    /// Which worn pieces stay on because the loadout's piece for that place is not to be had, or
    /// because of a missing piece in the other hand. What a want already uses is not kept.
    private static HashSet<ItemDrop.ItemData> KeptOn(PlanInput input, EquipPlan plan, List<ItemDrop.ItemData> carried, Dictionary<ItemDrop.ItemData, int> used)
    {
        HashSet<ItemDrop.ItemData> keep = new HashSet<ItemDrop.ItemData>();
        // With the rule off, nothing is kept, and every worn piece is judged on its own.
        if (!input.Rules.KeepWornWhenMissing) return keep;
        HashSet<Outfitter.Loadouts.WornAs> unfilled = new HashSet<Outfitter.Loadouts.WornAs>();
        HashSet<Outfitter.Loadouts.WornAs> filled = new HashSet<Outfitter.Loadouts.WornAs>();
        List<KeyValuePair<Outfitter.Loadouts.WornAs, ItemDrop.ItemData.ItemType>> missingHands = new List<KeyValuePair<Outfitter.Loadouts.WornAs, ItemDrop.ItemData.ItemType>>();
        foreach (Want want in plan.Wants)
        {
            Outfitter.Loadouts.WornAs dest = PlaceOf(want);
            if (dest == Outfitter.Loadouts.WornAs.None) continue;
            // A place counts as filled once anything is had or taken for it, even when that is
            // fewer than the want's count.
            if (want.HaveCount + want.TakeCount > 0) filled.Add(dest);
            else { unfilled.Add(dest); if (want.Template != null && (dest == Outfitter.Loadouts.WornAs.RightHand || dest == Outfitter.Loadouts.WornAs.LeftHand)) missingHands.Add(new KeyValuePair<Outfitter.Loadouts.WornAs, ItemDrop.ItemData.ItemType>(dest, want.Template.m_shared.m_itemType)); }
        }
        foreach (ItemDrop.ItemData item in carried)
        {
            Outfitter.Loadouts.WornAs now = WornNow(input, item);
            if (now == Outfitter.Loadouts.WornAs.None || filled.Contains(now) || used.ContainsKey(item)) continue;
            // Its own place is left empty, or a missing piece in the other hand leaves it standing.
            if (unfilled.Contains(now) || DisplacedByMissing(now, item.m_shared.m_itemType, missingHands)) keep.Add(item);
        }
        return keep;
    }

    /// Whether a piece in a hand is held on by a missing piece in the other hand that could not
    /// have been worn beside it.
    private static bool DisplacedByMissing(Outfitter.Loadouts.WornAs now, ItemDrop.ItemData.ItemType type, List<KeyValuePair<Outfitter.Loadouts.WornAs, ItemDrop.ItemData.ItemType>> missingHands)
    {
        if (now != Outfitter.Loadouts.WornAs.RightHand && now != Outfitter.Loadouts.WornAs.LeftHand) return false;
        foreach (KeyValuePair<Outfitter.Loadouts.WornAs, ItemDrop.ItemData.ItemType> wants in missingHands)
        {
            if (wants.Key == now) continue;
            // Beside takes the right-hand type first and the left-hand type second, so the
            // arguments are swapped by which hand is missing.
            if (!(wants.Key == Outfitter.Loadouts.WornAs.LeftHand ? Dress.Beside(type, wants.Value) : Dress.Beside(wants.Value, type))) return true;
        }
        return false;
    }

    /// Orders the takes: pieces for places freed by what leaves first, then other worn places, then
    /// other gear, then the rest.
    private static List<Take> TakeOrder(PlanInput input, EquipPlan plan)
    {
        HashSet<Outfitter.Loadouts.WornAs> freed = new HashSet<Outfitter.Loadouts.WornAs>();
        int Rank(Want want)
        {
            if (want.Worn == Outfitter.Loadouts.WornAs.None) return want.Gear ? 2 : 3;
            return freed.Contains(want.Worn) ? 0 : 1;
        }
        foreach (KeyValuePair<ItemDrop.ItemData, int> leaving in Leaving(input, plan))
        {
            Outfitter.Loadouts.WornAs now = WornNow(input, leaving.Key);
            // A place counts as freed only when the whole stack leaves it.
            if (now != Outfitter.Loadouts.WornAs.None && leaving.Value >= leaving.Key.m_stack) freed.Add(now);
        }
        List<Take> outTakes = new List<Take>();
        // The ranks run from 0 to 3. Within a rank, takes keep the order of the wants.
        for (int current = 0; current < 4; current++)
            foreach (Want want in plan.Wants) if (Rank(want) == current) outTakes.AddRange(want.Takes);
        return outTakes;
    }

    /// Trims takes to what the inventory has room for, in take order.
    private static void Fit(PlanInput input, EquipPlan plan)
    {
        Room room = RoomOf(input, plan);
        Dictionary<ItemDrop.ItemData, int> takenFrom = new Dictionary<ItemDrop.ItemData, int>();
        foreach (Take take in TakeOrder(input, plan))
        {
            int fit = Arrives(input, take, take.Amount, room, takenFrom);
            if (fit >= take.Amount) continue;
            Want want = take.Want;
            want.TakeCount -= take.Amount - fit;
            take.Amount = fit;
            // A take trimmed to nothing is dropped, and the want's Missing is counted again from
            // the lower TakeCount.
            if (fit <= 0) want.Takes.Remove(take);
            want.Missing = MissingOf(input, want);
            want.Why = "no room in your inventory";
        }
    }

    /// How many more cells the takes as first planned would need than the inventory has free.
    private static int CellsShort(PlanInput input, EquipPlan plan, List<KeyValuePair<Take, int>> planned)
    {
        Room room = RoomOf(input, plan);
        int free = room.Free;
        // With Free raised to int.MaxValue, Arrives never runs out of cells, and the number of
        // cells it claims can be read back as the drop. For example, 3 free cells and takes
        // needing 5 leave Free at MaxValue - 5, giving 5 - 3 = 2 cells short.
        room.Free = int.MaxValue;
        Dictionary<ItemDrop.ItemData, int> takenFrom = new Dictionary<ItemDrop.ItemData, int>();
        foreach (KeyValuePair<Take, int> take in planned) Arrives(input, take.Key, take.Value, room, takenFrom);
        // This is worked in long, and the result is never below zero when everything fits.
        long afterward = int.MaxValue - room.Free;
        return (int)Math.Max(0L, afterward - free);
    }

    /// The free cells and the room on stacks the inventory will have once what leaves has gone.
    /// Only the main rows and the quick slots count as cells.
    private static Room RoomOf(PlanInput input, EquipPlan plan)
    {
        Outfitter.Loadouts.GridShape grid = input.Grid;
        Dictionary<ItemDrop.ItemData, int> leaving = Leaving(input, plan);
        Room room = new Room();
        for (int y = 0; y < grid.Height; y++)
            for (int x = 0; x < grid.Width; x++)
            {
                // Cells count only in the main rows, or when they are quick slots outside those
                // rows.
                bool usable = y < grid.Rows || grid.SlotAt(x, y) is string held && grid.Slots[held].Quick;
                if (!usable) continue;
                ItemDrop.ItemData item = input.Inventory.GetItemAt(x, y);
                // A cell also counts as free when all of its stack is leaving.
                if (item == null || (leaving.TryGetValue(item, out int away) && away >= item.m_stack)) room.Free++;
            }
        // Room left on the stacks that stay.
        foreach (ItemDrop.ItemData item in input.Inventory.GetAllItems())
        {
            if (Matching.Single(item)) continue;
            leaving.TryGetValue(item, out int away);
            int left = item.m_stack - away;
            // Staying stacks offer their room up to the max stack size.
            if (left > 0) room.Add(item, item.m_shared.m_maxStackSize - left);
        }
        return room;
    }

    /// How much of each item leaves the inventory.
    private static Dictionary<ItemDrop.ItemData, int> Leaving(PlanInput input, EquipPlan plan)
    {
        Dictionary<ItemDrop.ItemData, int> answer = new Dictionary<ItemDrop.ItemData, int>();
        foreach (Away away in plan.Aways) { answer.TryGetValue(away.Item, out int before); answer[away.Item] = before + away.Amount; }
        // input.Leaves can cap how much of an item actually leaves, and the amount never goes
        // below zero.
        if (input.Leaves != null) foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(answer.Keys)) answer[item] = Math.Max(0, Math.Min(answer[item], input.Leaves(item)));
        return answer;
    }

    /// How much of a take fits into the inventory: onto stacks with room first, then into free
    /// cells. Gear takes a cell of its own.
    private static int Arrives(PlanInput input, Take take, int amount, Room room, Dictionary<ItemDrop.ItemData, int> takenFrom)
    {
        if (amount <= 0) return 0;
        // Each piece of gear needs one free cell of its own.
        if (take.Want.Gear) return room.Free > 0 ? Claim() : 0;
        // What each stack in the chest still has.
        List<KeyValuePair<ItemDrop.ItemData, int>> stacks = new List<KeyValuePair<ItemDrop.ItemData, int>>();
        if (take.Chest.Contents != null) foreach (ItemDrop.ItemData inside in take.Chest.Contents.GetAllItems())
            {
                if (!OfKey(inside, take.Want, IsLent(take.Chest) ? 0 : input.Rules.WorldLevel)) continue;
                takenFrom.TryGetValue(inside, out int spare);
                if (inside.m_stack - spare > 0) stacks.Add(new KeyValuePair<ItemDrop.ItemData, int>(inside, inside.m_stack - spare));
            }
        // The stacks in the chest's own take order.
        stacks.Sort((a, b) => DrareVex.Chests.ChestStock.TakeOrder(a.Key, b.Key, a.Value, b.Value));
        int fromHere = 0;
        foreach (KeyValuePair<ItemDrop.ItemData, int> stack in stacks)
        {
            if (fromHere >= amount) break;
            ItemDrop.ItemData item = stack.Key;
            int wanted = Math.Min(stack.Value, amount - fromHere);
            int onto = Math.Min(wanted, room.Space(item));
            room.Use(item, onto);
            int moved = wanted;
            int deeper = wanted - onto;
            if (deeper > 0)
            {
                moved = onto;
                // Whatever does not fit onto existing stacks opens one new cell, which then offers
                // the rest of a full stack. For example, with a max stack of 50, a need of 30 and
                // room for 10 on a carried stack: 10 go onto it, 20 open a cell, and that cell
                // leaves room for 30 more.
                if (room.Free > 0) { room.Free--; room.Add(item, item.m_shared.m_maxStackSize - deeper); moved = wanted; }
            }
            takenFrom.TryGetValue(item, out int alreadyTaken);
            takenFrom[item] = alreadyTaken + moved;
            fromHere += moved;
            // Once a stack only partly arrives there is no free cell left, so the later stacks
            // would not arrive either.
            if (moved < wanted) break;
        }
        return fromHere;

        int Claim() { room.Free--; return 1; }
    }

    /// Where a want stands in Ordered: gear with a place on the body, other gear, the rest.
    internal static int Rank(Want w) => !w.Gear ? 2 : w.Worn == Outfitter.Loadouts.WornAs.None ? 1 : 0;

    /// The free cells an inventory has left, and the room left on its stacks.
    private sealed class Room
    {
        internal int Free;
        private readonly Dictionary<string, int> stacks = new Dictionary<string, int>(); // what can still be put onto each stack

        /// What stacks with what: same name, quality and world level.
        private static string Kind(ItemDrop.ItemData item) => item.m_shared.m_name + "\n" + item.m_quality + "\n" + item.m_worldLevel;
        internal int Space(ItemDrop.ItemData item) => stacks.TryGetValue(Kind(item), out int room) ? room : 0;
        internal void Add(ItemDrop.ItemData item, int space) { if (space > 0) stacks[Kind(item)] = Space(item) + space; }
        internal void Use(ItemDrop.ItemData item, int amount) { if (amount > 0) stacks[Kind(item)] = Space(item) - amount; }
    }
}
