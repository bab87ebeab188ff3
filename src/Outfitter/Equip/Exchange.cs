using System;
using System.Collections.Generic;
using UnityEngine;
using DrareVex.Chests;
using Outfitter.Loadouts;
using Outfitter.Study;

namespace Outfitter.Equip
{
    internal sealed class Exchange
    {
        const int Rounds = 3;
        internal const string Task = "putting a loadout on";
        // A stand-in chest for stock lent out of what the wearer already owns. It is not stored
        // anywhere, so it lasts only as long as the views that name it.
        internal static readonly object LentStock = new object();

        readonly EquipRequest request;
        readonly EquipRules rules;
        readonly IWearer wearer;
        readonly Action<Exchange> settled;
        int round;
        bool cancelled;
        // Shared takes were put off to a later round in this one.
        bool sharesDeferred;
        // Shared takes have been put off before, so they are not put off again.
        bool deferredBefore;
        internal int LogId;

        // Chests that failed to answer or were reserved, so they are not asked again.
        readonly HashSet<Container> failed = new HashSet<Container>();
        // Shared chests whose owner's game answered that it is not the owner.
        readonly HashSet<Container> notOwner = new HashSet<Container>();
        // Chests away or unanswered, which the routing leaves alone.
        readonly HashSet<Container> away = new HashSet<Container>();
        // The chests asked for in the current round.
        List<Container> asked = new List<Container>();
        // The chests this session may put things back into - not shared ones.
        List<Container> nearby = new List<Container>();
        // Shared chests whose takes were put off to the next round.
        List<ChestView> pendingShared = new List<ChestView>();

        internal bool Over { get; private set; }
        internal readonly EquipResult Result = new EquipResult();
        internal readonly HashSet<ItemDrop.ItemData> StayOn = new HashSet<ItemDrop.ItemData>();
        internal readonly Dictionary<ItemDrop.ItemData, WornAs> OffHands = new Dictionary<ItemDrop.ItemData, WornAs>();
        // Taken off because the plan sends it away.
        internal readonly HashSet<ItemDrop.ItemData> OffToGo = new HashSet<ItemDrop.ItemData>();
        internal readonly Dictionary<LoadoutItem, string> Reasons = new Dictionary<LoadoutItem, string>();
        internal EquipPlan LastPlan { get; private set; }

        // Chests in reach, offered as they are.
        internal static List<ChestView> Found(EquipRequest request, IWearer wearer)
        {
            var views = new List<ChestView>();
            var from = request.Centre ?? wearer.Position;
            foreach (var chest in ChestFinder.Find(from, Settings.ChestRules()))
            {
                var view = View(request, chest, from);
                if (view != null) views.Add(view);
            }
            return views;
        }

        // The lent items copied into a pretend inventory, offered as a chest. Null when
        // nothing is lent.
        internal static ChestView LentView(List<ItemDrop.ItemData> lent)
        {
            if (lent == null || lent.Count == 0) return null;
            var lentOut = new Inventory("Outfitter_Lent", null, lent.Count, 1);
            foreach (var item in lent) if (item != null && item.m_stack > 0) lentOut.AddItem(item.Clone());
            return new ChestView { Chest = LentStock, Contents = lentOut, Near = true };
        }

        internal static bool IsLent(Take take) => take?.Chest?.Chest == LentStock;

        internal Exchange(EquipRequest request, EquipRules rules, IWearer wearer, Action<Exchange> settled)
        {
            this.request = request;
            this.rules = rules;
            this.wearer = wearer;
            this.settled = settled;
        }

        internal void Cancel()
        {
            cancelled = true;
            Over = true;
        }

        // False only when the first round could not start.
        internal bool NextRound()
        {
            // Once the session is over, further calls do nothing and report that the round was
            // handled.
            if (Over) return true;
            // The session ends after three rounds, or as soon as the module is off, the session
            // was cancelled or the wearer is gone.
            if (round >= Rounds || !Module.IsOn || cancelled || wearer.Gone)
            {
                Finish();
                return true;
            }
            // Without a requested centre, chests are looked for around the wearer's current
            // position.
            var from = request.Centre ?? wearer.Position;

            // The chests in reach that have not failed and can be claimed.
            var views = new List<ChestView>();
            nearby = new List<Container>();
            foreach (var chest in ChestFinder.Find(from, Settings.ChestRules()))
            {
                // A chest that failed or was reserved in an earlier round is not counted as away
                // again; it is simply skipped.
                if (failed.Contains(chest)) continue;
                if (ChestClaims.CantClaim(chest, Module.Chests))
                {
                    away.Add(chest);
                    continue;
                }
                var view = View(request, chest, from);
                // a shared chest whose owner's game said it is not the owner is left out
                if (view == null || (view.Shared && notOwner.Contains(chest)))
                {
                    away.Add(chest);
                    continue;
                }
                views.Add(view);
                if (!view.Shared) nearby.Add(chest);
            }
            // Routing only into nearby chests means a put never goes into a shared chest, and
            // chests counted as away are kept out of the routing.
            var plan = PlanRouted(views, nearby, Away(), out var puts);
            // Reasons are rebuilt every round, so only wants still missing something in this plan
            // carry one.
            Reasons.Clear();
            foreach (var want in plan.Wants) if (want.Missing > 0 && want.Why != null) Reasons[want.First] = want.Why;
            var furniture = new List<Container>();
            var shares = new Dictionary<Container, ShareTake>();
            // Takes from shared chests wait for a later round when there are puts to make first,
            // once per session.
            bool sharesDeferred = puts.Count > 0 && !deferredBefore && round + 1 < Rounds;
            // The field is set only when a shared take is actually skipped below, so a plan with
            // puts but no shared takes does not count as deferred.
            this.sharesDeferred = false;
            var deferredShares = new List<ChestView>();
            foreach (var take in plan.Takes)
            {
                var chest = (Container)take.Chest.Chest;
                if (take.Chest.Shared)
                {
                    // Taken through the owner's game rather than claimed here.
                    if (sharesDeferred)
                    {
                        this.sharesDeferred = true;
                        if (!deferredShares.Contains(take.Chest)) deferredShares.Add(take.Chest);
                        continue;
                    }
                    if (!shares.TryGetValue(chest, out var share)) shares[chest] = share = new ShareTake(chest);
                    share.Add(take.Key, take.Amount);
                }
                else if (!furniture.Contains(chest)) furniture.Add(chest);
            }
            // Chests that only receive puts also have to be claimed, so they join the chests that
            // give takes.
            foreach (var put in puts) if (!furniture.Contains(put.Chest)) furniture.Add(put.Chest);
            // Shared takes always need the claim path, so a session with any of them is never
            // handled as already held.
            bool mine = furniture.TrueForAll(Mine) && shares.Count == 0;
            // After the first round, a round with nothing to claim and nothing to share ends the
            // session.
            if (round > 0 && furniture.Count == 0 && shares.Count == 0)
            {
                Finish();
                return true;
            }
            // Chests that are already held can still be used while claims are busy.
            if (!mine && ChestClaims.Busy)
            {
                // Claims are busy: the first round can be tried again later.
                if (round == 0) return false;
                Finish();
                return true;
            }
            // The round counts as started before the claims go out, and is counted back below if
            // they cannot start.
            round++;
            asked = furniture;
            if (LogId > 0 && StudyLog.On)
            {
                StudyLog.Plan(LogId, "round" + round + "-from-copies", plan);
                StudyLog.Round(LogId, round, furniture, shares.Keys, this.sharesDeferred);
            }
            // The deferral state is saved so that a failed claim start can restore it, and shares
            // can be put off again in a later try.
            bool deferHis = deferredBefore;
            deferredBefore |= this.sharesDeferred;
            pendingShared = this.sharesDeferred ? deferredShares : new List<ChestView>();
            if (mine)
            {
                // Every chest may be changed here already, so no claim needs to be waited for.
                var mineHeld = new ClaimResult();
                mineHeld.Held.AddRange(furniture);
                // The round settles at once, with all of the furniture treated as held.
                Module.Guard(Task, () => Settled(mineHeld));
                return true;
            }
            if (!ChestClaims.Start(Module.Chests, furniture, shares.Values, Settings.ChestRules(), Settled, Task))
            {
                // A failed start undoes this round's count and deferral, and only the first round
                // reports failure so it can be tried again.
                round--;
                deferredBefore = deferHis;
                pendingShared = new List<ChestView>();
                if (round == 0) return false;
                Finish();
            }
            return true;
        }

        // A plan with its puts routed. When the routing cannot place everything the plan sends
        // away, the plan is made again knowing how much of each item can leave.
        EquipPlan PlanRouted(List<ChestView> views, List<Container> chests, ICollection<Container> awayNow, out List<Planned> puts)
        {
            // Each plan reads the views as they are now, so planning again later sees the contents
            // after any moves.
            var plan = EquipPlanner.Plan(Input(views));
            // The food pick is made once and kept for later rounds.
            if (foods == null) foods = new Dictionary<LoadoutItem, FoodChoice>(plan.Foods);
            puts = Route(plan, chests, awayNow);
            var placed = new Dictionary<ItemDrop.ItemData, int>();
            foreach (var put in puts)
                placed[put.Away.Item] = placed.TryGetValue(put.Away.Item, out var was) ? was + put.Amount : put.Amount;
            bool fits = true;
            foreach (var want in plan.Aways)
                fits &= (placed.TryGetValue(want.Item, out var was) ? was : 0) >= want.Amount;
            if (fits) return plan;
            var replanInput = Input(views);
            // The new plan may send away only as many of each item as the first routing could
            // place, and none of any item it could not place.
            replanInput.Leaves = item => placed.TryGetValue(item, out var n) ? n : 0;
            plan = EquipPlanner.Plan(replanInput);
            // The second plan is routed once and returned, even if the routing still cannot place
            // everything.
            puts = Route(plan, chests, awayNow);
            return plan;
        }

        // A plan over the views given, routed into the unshared chests among them.
        internal EquipPlan PlanFound(List<ChestView> views)
        {
            var chests = new List<Container>();
            foreach (var view in views)
                if (!view.Shared && view.Chest is Container co) chests.Add(co);
            return PlanRouted(views, chests, Away(), out _);
        }

        Dictionary<LoadoutItem, FoodChoice> foods;

        // The claims have been answered: plan again over the chests held, take off, put away
        // and take, then decide whether another round is worth it.
        void Settled(ClaimResult held)
        {
            var deciding = LogId > 0 && StudyLog.On;
            if (deciding) StudyLog.Claimed(LogId, held);
            // Claim failures from every round add up in the same result.
            Result.ChestsInUse += held.InUse;
            Result.ChestsNoAnswer += held.NoAnswer;
            bool otherChangedIt = false;
            // A shared chest gives through its owner's game during the claim, so what it gave and
            // dropped is counted here, before any local move.
            foreach (var share in held.Shared)
            {
                Result.Fetched += share.GivenInAll;
                Result.Dropped += share.Dropped;
                switch (share.Status)
                {
                    case ShareStatus.NoAnswer:
                        Result.ChestsNoAnswer++;
                        otherChangedIt = true;
                        break;
                    case ShareStatus.Refused:
                        Result.ChestsInUse++;
                        otherChangedIt = true;
                        break;
                    case ShareStatus.NotOwner:
                        otherChangedIt = true;
                        notOwner.Add(share.Chest);
                        break;
                }
                // A chest whose owner's game says it is not the owner can come back as a plain
                // chest in a later round; any other shared chest is not asked again.
                if (share.Status != ShareStatus.NotOwner) failed.Add(share.Chest);
            }
            bool contention = held.InUse + held.NoAnswer + held.Gone > 0;
            foreach (var chest in asked)
                if (!held.Held.Contains(chest)) { failed.Add(chest); away.Add(chest); }

            // The claims are already answered, but nothing is moved if the session ended or the
            // wearer became unavailable meanwhile.
            if (cancelled || !Module.IsOn || wearer.Unavailable) { Finish(); return; }

            var from = request.Centre ?? wearer.Position;
            var furnitureNow = new List<ChestView>();
            var piecesNow = new List<Container>();
            bool reserved = false;
            // Near chests first, in the order they were found.
            foreach (var chest in NearestFirst(held.Held))
            {
                // Contents are read again now that the chest is held, so this plan sees what is
                // actually inside.
                ChestHooks.Reload(chest);
                if (ChestReserve.IsReserved(chest)) { Result.ChestsReserved++; failed.Add(chest); reserved = true; continue; }
                var view = View(request, chest, from);
                // A held chest is planned as a local chest even if it was open elsewhere when it
                // was found.
                if (view != null) { view.Shared = false; furnitureNow.Add(view); piecesNow.Add(chest); }
            }
            // Shared chests whose takes were put off to this round, unless they failed since.
            foreach (var view in pendingShared)
                if (view.Chest is Container co && !failed.Contains(co) && !notOwner.Contains(co)) furnitureNow.Add(view);
            // Chests in reach that were not held cannot take a put either.
            var awayNow = Away();
            // A nearby chest that ended up not held is kept out of this routing even if it
            // answered earlier.
            foreach (var chest in nearby) if (!held.Held.Contains(chest)) awayNow.Add(chest);
            // Only held, non-reserved chests receive puts; deferred shared views can only supply
            // takes.
            var plan = PlanRouted(furnitureNow, piecesNow, awayNow, out var puts);
            LastPlan = plan;
            if (deciding) StudyLog.Plan(LogId, "round" + round + "-chests-his", plan);

            // The items a chest was found for.
            var routed = new HashSet<ItemDrop.ItemData>();
            foreach (var put in puts) routed.Add(put.Away.Item);
            var goesAway = new Dictionary<ItemDrop.ItemData, Away>();
            foreach (var away in plan.Aways) goesAway[away.Item] = away;

            // Items some want already counts as had.
            var alreadyHoldingIt = new HashSet<ItemDrop.ItemData>();
            foreach (var want in plan.Wants)
                foreach (var have in want.Have) alreadyHoldingIt.Add(have.Item);

            var puttingBackOn = new List<ItemDrop.ItemData>();
            var rearranged = new List<Container>();
            var placed = new Dictionary<Away, int>();
            var inventory = wearer.Inventory;
            try
            {
                // Queued equip actions are cleared so the game does not redo them over the changes.
                foreach (var got in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                    if (wearer.Queued(got)) wearer.ClearQueued(got);

                foreach (var item in plan.TakeOff)
                {
                    bool replaced = Replaced(plan, item);
                    bool goingAway = goesAway.ContainsKey(item);
                    bool plannedForIt = rules.OffWithoutChestFor(item);
                    // Whether an item comes off depends on whether it is going away, has a chest
                    // to go into, is replaced, or the rules allow it off without a chest.
                    if (ComesOff.InExchange(goingAway, routed.Contains(item), replaced, plannedForIt))
                    {
                        if (goingAway) OffToGo.Add(item);
                        // A hidden hand item counts as worn in that hand.
                        var worn = wearer.WornAs(item);
                        // A hidden item has no worn slot, so it is matched against the hidden
                        // right and left hand items.
                        if (worn == WornAs.None) worn = item == wearer.HiddenRight ? WornAs.RightHand
                            : item == wearer.HiddenLeft ? WornAs.LeftHand : WornAs.None;
                        wearer.Unequip(item, rules.Effects);
                        StayOn.Remove(item);
                        if (worn == WornAs.RightHand || worn == WornAs.LeftHand) OffHands[item] = worn;
                        if (ComesOff.BackOnIfStillHere(goingAway, replaced, plannedForIt)) puttingBackOn.Add(item);
                        if (request.Keeps(item) && !alreadyHoldingIt.Contains(item)
                            && !Result.TakenOff.Contains(item)) Result.TakenOff.Add(item);
                        if (deciding) StudyLog.TookOff(LogId, item, true, goingAway
                            ? (routed.Contains(item) ? "goes-into-a-chest" : "goes-away-no-chest-takes-it")
                            : (replaced ? "replaced" : "stays-with-you"));
                    }
                    else
                    {
                        // An item that stays on is skipped by the puts below, even if a chest was
                        // found for it.
                        StayOn.Add(item);
                        if (deciding) StudyLog.TookOff(LogId, item, false, "no-chest-takes-it-and-nothing-replaces-it");
                    }
                }

                foreach (var put in puts)
                {
                    // A put for an item that stays on is skipped, because the item could not come
                    // off.
                    if (StayOn.Contains(put.Away.Item))
                    {
                        if (deciding) StudyLog.Line(LogId, "put-skipped", LogText.Pair("prefab", Capture.PrefabOf(put.Away.Item) ?? "?") + " " + LogText.Pair("planned", put.Amount) + " " + LogText.Pair("why", "it-stays-on"));
                        continue;
                    }
                    // A chest is held and sent once at the end if anything went into or out of it.
                    bool changing = !rearranged.Contains(put.Chest);
                    if (changing) rearranged.Add(put.Chest);
                    int was = ChestPut.Put(put.Chest, inventory, put.Away.Item, put.Amount, put.TopUpOnly, Settings.ChestRules().UseReserved);
                    if (deciding) StudyLog.Put(LogId, put.Chest, put.Away.Item, put.Amount, was);
                    if (was > 0)
                    {
                        Result.PutAway += was;
                        placed[put.Away] = placed.TryGetValue(put.Away, out var done) ? done + was : was;
                    }
                    else if (changing) rearranged.Remove(put.Chest);
                }
                foreach (var take in plan.Takes)
                {
                    // Shared chests give through their owner's game, not here.
                    if (take.Chest.Shared)
                    {
                        if (deciding) StudyLog.Line(LogId, "take-by-friend", LogText.Pair("key", take.Key) + " " + LogText.Pair("planned", take.Amount) + " " + LogText.Pair("why", "a-friend's-open-chest-gives-it-through-their-game"));
                        continue;
                    }
                    var chest = (Container)take.Chest.Chest;
                    bool changing = !rearranged.Contains(chest);
                    if (changing) rearranged.Add(chest);
                    // Gear is taken one copy at a time, so the amount taken can be less than
                    // planned.
                    int took = TakeFrom(chest, take, inventory);
                    if (deciding) StudyLog.Took(LogId, take, took);
                    // A take of the last ones uses up that much of what may still be taken.
                    if (took > 0 && take.Last && rules.LastAllowed != null
                        && rules.LastAllowed.TryGetValue(take.Key, out int was))
                        rules.LastAllowed[take.Key] = Math.Max(0, was - took);
                    if (took > 0) Result.Fetched += took;
                    else if (changing) rearranged.Remove(chest);
                }

                // Back on last, once the rest are in their places
                foreach (var item in puttingBackOn)
                    if (inventory.ContainsItem(item)) StayOn.Add(item);
            }
            finally
            {
                // Each chest put into or taken from is held and sent, whatever went wrong above.
                foreach (var chest in rearranged)
                {
                    // Holding the chest and forcing its network object out makes other players see
                    // the new contents now rather than at the next sync.
                    try { ChestClaims.Hold(chest); ZDOMan.instance.ForceSendZDO(ChestHooks.NetView(chest).GetZDO().m_uid); }
                    catch (Exception e) { Module.Warn("A chest Outfitter put into or took from couldn't be sent or held: " + e); }
                }
            }
            // What was meant to go away and is still in the inventory.
            Result.StayedWithHim.Clear();
            bool moveFailed = false;
            foreach (var away in plan.Aways)
            {
                // An away with no successful put counts as zero placed.
                placed.TryGetValue(away, out int done);
                // An item counts as failed to move only if it is still in the inventory, so one
                // that left some other way is not reported.
                if (done < away.Amount && inventory.ContainsItem(away.Item))
                {
                    moveFailed = true;
                    if (!Result.StayedWithHim.Contains(away.Item)) Result.StayedWithHim.Add(away.Item);
                }
            }

            // Listeners are told before the next round starts, so they see this round's result.
            settled.Invoke(this);

            bool retryHis = this.sharesDeferred;
            this.sharesDeferred = false;
            // Shared chests are tried again only if they were put off and the new plan still takes
            // from one.
            bool sharesLeft = retryHis && plan.Takes.Exists(take => take.Chest.Shared);
            pendingShared = new List<ChestView>();
            // Another round only when something is left to do and something changed that may
            // let it be done.
            if ((plan.MissingCount > 0 || moveFailed || sharesLeft)
                && (contention || reserved || otherChangedIt || retryHis)) NextRound();
            else Finish();
        }

        // Whether what the item is worn as is filled by something else in the plan.
        bool Replaced(EquipPlan plan, ItemDrop.ItemData item)
        {
            var worn = wearer.WornAs(item);
            if (worn == WornAs.None) worn = item == wearer.HiddenRight ? WornAs.RightHand
                : item == wearer.HiddenLeft ? WornAs.LeftHand : WornAs.None;
            if (worn == WornAs.RightHand || worn == WornAs.LeftHand)
                // A hand item is only replaced when the hands change and the freed hand is filled.
                return plan.HandsChange && HandFilled(plan, worn, item);
            foreach (var want in plan.Wants)
            {
                // A want of the same slot that has nothing and takes nothing cannot replace the
                // item.
                if (want.Worn != worn || want.HaveCount + want.TakeCount == 0) continue;
                // The item is replaced only by another item, never by itself.
                foreach (var have in want.Have) if (!ReferenceEquals(have.Item, item)) return true;
                if (want.TakeCount > 0) return true;
            }
            return false;
        }

        // Whether a hand want fills the hand the item came off: the same hand, or an item
        // type that cannot be worn beside it in the game's own pairing.
        static bool HandFilled(EquipPlan plan, WornAs hand, ItemDrop.ItemData item)
        {
            foreach (var want in plan.Wants)
            {
                if (want.Worn != WornAs.RightHand && want.Worn != WornAs.LeftHand) continue;
                if (want.HaveCount + want.TakeCount == 0) continue;
                // A want met only by the item itself and taking nothing fills nothing.
                bool holdsOther = false;
                // The flag is set when the want holds any item other than the one coming off.
                foreach (var have in want.Have) holdsOther |= !ReferenceEquals(have.Item, item);
                if (!holdsOther && want.TakeCount == 0) continue;
                if (want.Worn == hand) return true;
                var offing = item.m_shared.m_itemType;
                var filling = want.Template.m_shared.m_itemType;
                // Another hand's want fills the freed hand only when the game would not pair the
                // two item types; the left hand is checked with the arguments swapped.
                if (!(hand == WornAs.LeftHand ? Dress.Beside(filling, offing) : Dress.Beside(offing, filling))) return true;
            }
            return false;
        }

        // Item types that take up both hands.
        internal static bool BothHands(ItemDrop.ItemData.ItemType type)
            => type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.Bow
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Tool;

        // Gear is taken one copy at a time, the copy the plan meant; anything else by the
        // amount planned.
        int TakeFrom(Container chest, Take take, Inventory inventory)
        {
            if (take.Want.Gear)
            {
                var copy = FindCopy(chest.GetInventory(), take);
                if (copy == null) return 0;
                // The planned copy is matched up again in the chest, and only that stack is taken,
                // never its look-alikes.
                return ChestStock.Take(chest, inventory, EquipPlanner.KeyOf(copy), 1, false, false, stack => !ReferenceEquals(stack, copy));
            }
            // LeaveOne keeps one in the chest except when a take is marked as the last ones.
            return ChestStock.Take(chest, inventory, take.Key, take.Amount, rules.LeaveOne && !take.Last, Settings.ChestRules().UseReserved);
        }

        // The stack the take planned against, or the best matching one otherwise.
        ItemDrop.ItemData FindCopy(Inventory contents, Take take)
        {
            var first = take.Copy;
            ItemDrop.ItemData likeIt = null;
            var input = new PlanInput { PrefabOf = Capture.PrefabOf };
            foreach (var stack in contents.GetAllItems())
            {
                // Empty stacks and stacks below the required world level are never chosen.
                if (stack.m_stack <= 0 || stack.m_worldLevel < rules.WorldLevel) continue;
                if (!EquipPlanner.SameKind(input, stack, take.Want)) continue;
                if (!Matching.Answers(stack, take.Want.First, rules)) continue;
                // Broken items are passed over only for wants that are worn.
                if (take.Want.Worn != WornAs.None && Matching.Broken(stack)) continue;
                // The planned copy wins as soon as it is found; otherwise the best match by
                // Compare is kept.
                if (first != null && SameCopy(stack, first)) return stack;
                if (likeIt == null || Matching.Compare(stack, likeIt, rules) < 0) likeIt = stack;
            }
            return likeIt;
        }

        static bool SameCopy(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => ReferenceEquals(a, b)
            || a.m_quality == b.m_quality && a.m_variant == b.m_variant && a.m_worldLevel == b.m_worldLevel
               && a.m_crafterID == b.m_crafterID && a.m_gridPos.x == b.m_gridPos.x && a.m_gridPos.y == b.m_gridPos.y
               && Math.Abs(a.m_durability - b.m_durability) < 0.011f && a.m_shared.m_name == b.m_shared.m_name;
        void Finish() => Over = true;

        internal PlanInput Input(List<ChestView> views)
        {
            var input = new PlanInput
            {
                Loadout = request.Loadout,
                Rules = rules,
                Grid = wearer.Grid,
                Inventory = wearer.Inventory,
                WornAs = wearer.WornAs,
                HiddenRight = wearer.HiddenRight,
                HiddenLeft = wearer.HiddenLeft,
                // When the favourite marks cannot be read, every item counts as a favourite
                Favourite = FavouriteOf(),
                PrefabOf = Capture.PrefabOf,
                Template = Codes.Template,
                TakenOff = request.TakenOff,
                KeepsTakenOff = request.KeepsTakenOff,
                Stays = request.Stays,
                KeptEarlier = Result.TakenOff,
                OffToGo = OffToGo,
                FoodsChosen = foods,
            };
            input.Chests.AddRange(views);
            return input;
        }

        static bool Everything(ItemDrop.ItemData item) => true;

        // A chest as the planner sees it: contents as they are. A chest open elsewhere is
        // offered as shared, and only when it may be shared.
        internal static ChestView View(EquipRequest request, Container chest, Vector3 centre)
        {
            bool his = ChestFinder.OpenElsewhere(chest);
            // A chest open elsewhere that cannot be shared is left out completely.
            if (his && !ChestShare.CanShare(chest)) return null;
            var pos = ChestFinder.Where(chest);
            return new ChestView
            {
                Chest = chest,
                Contents = chest.GetInventory(),
                Distance = Vector3.Distance(pos, centre),
                Near = request.NearFirst != null && Vector3.Distance(pos, request.NearFirst.Value) <= request.NearRange,
                Shared = his,
                Fit = Setups.Reading(chest),
            };
        }

        // Every item is a favourite if the marks can't be read. Replaceable, so the favourite
        // test can be stood in for.
        internal static Func<Func<ItemDrop.ItemData, bool>> FavouriteOf = ()
            => DrareVex.ItemMarks.Favorites.List.Readable
                ? new Func<ItemDrop.ItemData, bool>(DrareVex.ItemMarks.Favorites.IsFavorite)
                : Everything;

        // So much of an item sent away, into a chest.
        internal sealed class Planned
        {
            internal Container Chest;
            internal Away Away;
            internal int Amount;
            internal bool TopUpOnly;
        }

        // Where the items the plan sends away go, counted as stacks and cells for StackPlanner,
        // in the chest tiers StackRouting allows for each item.
        internal List<Planned> Route(EquipPlan plan, List<Container> chests, ICollection<Container> awayNow)
        {
            var routedPuts = new List<Planned>();
            // With nothing to send away or no chest to send it into, there are no puts.
            if (plan.Aways.Count == 0 || chests.Count == 0) return routedPuts;
            var items = new List<ItemDrop.ItemData>();
            var wanted = new List<StackPlanner.Item>();
            foreach (var away in plan.Aways)
            {
                items.Add(away.Item);
                wanted.Add(new StackPlanner.Item
                {
                    Name = away.Item.m_shared.m_name,
                    Quality = away.Item.m_quality,
                    WorldLevel = away.Item.m_worldLevel,
                    Amount = away.Amount,
                    MaxStack = away.Item.m_shared.m_maxStackSize,
                });
            }
            var contents = new List<Inventory>();
            var counted = new List<StackPlanner.Chest>();
            foreach (var chest in chests)
            {
                var inside = chest.GetInventory();
                contents.Add(inside);
                // The room in a chest is counted as its width times its height in cells, e.g. 8 by
                // 4 makes 32.
                var room = new StackPlanner.Chest { Cells = inside.GetWidth() * inside.GetHeight() };
                foreach (var stack in inside.GetAllItems())
                    room.Stacks.Add(new StackPlanner.Item
                    {
                        Name = stack.m_shared.m_name,
                        Quality = stack.m_quality,
                        WorldLevel = stack.m_worldLevel,
                        Amount = stack.m_stack,
                        MaxStack = stack.m_shared.m_maxStackSize,
                    });
                counted.Add(room);
            }
            var putRules = PutRules();
            var tiers = StackRouting.Tiers(items, chests, contents, putRules, awayNow)
                .ConvertAll(each => (IList<IList<int>>)each.ConvertAll(tier => (IList<int>)tier));
            foreach (var put in StackPlanner.Plan(wanted, counted, i => tiers[i], putRules.TopUpFirst))
                routedPuts.Add(new Planned { Chest = chests[put.Chest], Away = plan.Aways[put.Item], Amount = put.Amount, TopUpOnly = put.TopUpOnly });
            return routedPuts;
        }

        // What an Outfitter put-away is allowed into: partial stacks are topped up first, and
        // set-up chests are used first when the setting says so.
        internal static DrareVex.Chests.StackRules PutRules()
            => new DrareVex.Chests.StackRules
            {
                Chests = Settings.ChestRules(),
                Trophies = TrophyRule.AnyTrophyChest,
                OnlyWhereHeld = !Settings.PutAnyChest.Value,
                TopUpFirst = true,
                LeaveOthersMarked = Settings.LeaveOthersMarked.Value,
                Setups = Settings.PutSetUpFirst.Value ? new DrareVex.Chests.SetupRules
                {
                    Of = Setups.Reading,
                    KeepHeld = Settings.KeepHeld.Value,
                    Overflow = Settings.PutOverflow.Value,
                    Others = Settings.PutOthers.Value,
                } : null,
                AllRows = true,
            };

        // The chests away so far, plus the ones in reach still waited on.
        HashSet<Container> Away()
        {
            var set = new HashSet<Container>(away);
            // Chests still being waited on are added fresh on every call, so they are not recorded
            // as away for good.
            foreach (var chest in ChestFinder.WaitedOn(request.Centre ?? wearer.Position, Settings.ChestRules())) set.Add(chest);
            return set;
        }

        // The held chests in the order they were found, then the rest, duplicates dropped.
        List<Container> NearestFirst(List<Container> held)
        {
            var ordered = new List<Container>(held.Count);
            // Walking nearby first keeps held chests in the order they were found.
            foreach (var chest in nearby) if (held.Contains(chest) && !ordered.Contains(chest)) ordered.Add(chest);
            foreach (var chest in held) if (!ordered.Contains(chest)) ordered.Add(chest);
            return ordered;
        }

        static bool Mine(Container chest) => ChestClaims.MayChange(chest, Module.Chests);
    }
}
