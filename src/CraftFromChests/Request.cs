using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Chests;
using UnityEngine;

namespace CraftFromChests;

// ===== from chests =====================================================

// The stock a craft, a refill or a learning calls for is the player's
// whole inventory plus what the chests nearby hold.
//
// The survey is cached and thrown away when it gets old, when the rules
// change, when the player moves or when it is invalidated.

internal static class Stock
{
    // How long a survey is trusted for within one frame's burst of
    // questions, short enough that nothing a player does can be missed
    private const float MaxAge = 0.25f;

    /// <summary>
    /// The survey, its time, position and rules key belong together; a cached survey is trusted
    /// only while all four still match.
    /// </summary>
    private static ChestSurvey survey;
    private static float surveyedAt;
    private static Vector3 surveyedFrom;
    private static int surveyedWith;

    // Counted only from the chests this client may change.
    private static ChestSurvey owned;
    private static float ownedAt;
    private static Vector3 ownedFrom;
    private static int ownedWith;

    private static readonly ChestSurvey Empty = new ChestSurvey();

    internal static ChestSurvey Forced = null;
    internal static ChestSurvey ForcedOwned = null;

    internal static void Invalidate()
    {
        survey = null;
        owned = null;
        MealTotals.Stale();
    }

    internal static void InvalidateOwned() { owned = null; }

    // The last ones held back in chests open elsewhere, summed per key.
    private static readonly Dictionary<string, int> sharedLast = new Dictionary<string, int>();
    private static ChestSurvey sharedFor;

    // Only the chests this client may change count here.
    internal static ChestSurvey Owned()
    {
        // A forced owned survey wins, and without one the forced full survey stands in for it.
        if (Forced != null) return ForcedOwned ?? Forced;

        var player = Player.m_localPlayer;
        if (player == null || Game.instance == null) return Empty;

        var rules = Settings.Rules();
        var foreignOthers = rules.Skip;
        // The configured skip is wrapped rather than replaced, so chests another client owns are
        // skipped on top of whatever the rules already skip.
        rules.Skip = delegate(Container chest)
        {
            return !Request.Mine(chest) || (foreignOthers != null && foreignOthers(chest));
        };
        // The extra bit keeps the owned cache apart when a configured skip was present, since
        // RulesKey alone sees the wrapped skip as always set.
        var with = RulesKey(rules) * 7 + (foreignOthers != null ? 1 : 0);

        var now = Time.unscaledTime;
        var from = player.transform.position;
        // A move of more than one unit, since the squared length is compared with 1, or a survey
        // older than MaxAge forces a new one.
        if (owned == null || now - ownedAt > MaxAge || with != ownedWith ||
            (from - ownedFrom).sqrMagnitude > 1f)
        {
            owned = ChestStock.Survey(from, rules);
            ownedAt = now;
            ownedFrom = from;
            ownedWith = with;
        }
        return owned;
    }

    internal static int OwnedFor(string name, int beyondCarried)
    {
        var owned = Owned();
        // With last ones not lifted, only the stock beyond the ones left behind counts.
        if (!LastOne.LiftedNow) return owned.StockOf(name);
        var withheld = LastOnePlan.Allowance(beyondCarried, LeavingOneOf(name));
        return LastOnePlan.Gives(owned.StockOf(name), owned.WholeOf(name) - owned.StockOf(name),
                                 withheld);
    }

    // What each number of stock means when nothing is held back; kept
    // in one place so the display and the recipe check cannot disagree.
    private static int Pick(ChestSurvey from, string key, bool lifted)
    {
        // The whole count is reduced by the last ones held in chests open elsewhere, so those are
        // never offered as if they could be taken.
        return LastOneRule.Count(from.StockOf(key),
                                 from.WholeOf(key) - (lifted ? SharedLastOnes(from, key) : 0),
                                 lifted);
    }

    private static int SharedLastOnes(ChestSurvey from, string key)
    {
        int held;
        // Reference equality on the survey is the cache key, so the shared counts are rebuilt once
        // per new survey object.
        if (from != sharedFor)
        {
            sharedFor = from;
            sharedLast.Clear();
            // Only counted for the player's own current survey.
            if (Forced == null && from == survey && Player.m_localPlayer != null)
            {
                var rules = Settings.Rules();
                foreach (var chest in ChestFinder.Find(surveyedFrom, rules))
                {
                    if (!ChestFinder.OpenElsewhere(chest) || !ChestShare.CanShare(chest)) continue;
                    if (!rules.UseReserved && ChestReserve.IsReserved(chest)) continue;
                    // Both the plain name and the stock key are collected, so lookups by either
                    // one find the held-back count.
                    var seen = new HashSet<string>();
                    foreach (var item in chest.GetInventory().GetAllItems())
                    {
                        seen.Add(item.m_shared.m_name);
                        seen.Add(ChestStock.KeyOf(item));
                    }
                    foreach (var each in seen)
                    {
                        // Kept is the count with last ones minus the count without, which is how
                        // many the leave-one rule holds back in this chest.
                        var kept = ChestStock.Count(chest, each) -
                                   ChestStock.Count(chest, each, rules.LeaveOne);
                        if (kept > 0)
                        {
                            int total;
                            sharedLast.TryGetValue(each, out total);
                            sharedLast[each] = total + kept;
                        }
                    }
                }
            }
        }
        return sharedLast.TryGetValue(key, out held) ? held : 0;
    }

    internal static ChestSurvey Current()
    {
        if (Forced != null) return Forced;

        var player = Player.m_localPlayer;
        if (player == null || Game.instance == null) return Empty;

        var rules = Settings.Rules();
        var with = RulesKey(rules);
        var now = Time.unscaledTime;
        var from = player.transform.position;
        if (survey == null || now - surveyedAt > MaxAge || with != surveyedWith ||
            (from - surveyedFrom).sqrMagnitude > 1f)
        {
            survey = ChestStock.Survey(from, rules);
            surveyedAt = now;
            surveyedFrom = from;
            surveyedWith = with;
        }
        return survey;
    }

    internal static int Of(string name) { return Pick(Current(), name, LastOne.LiftedNow); }

    /// <summary>
    /// Counts the stock that leaves one behind, whatever the lifted setting.
    /// </summary>
    internal static int LeavingOneOf(string name) { return Current().StockOf(name); }
    internal static int WholeOf(string name)
    {
        var current = Current();
        return current.WholeOf(name) - SharedLastOnes(current, name);
    }
    internal static int LeavingOneAt(string name, int quality, int maxQuality)
    {
        return Current().StockOf(KeyAt(name, quality, maxQuality));
    }

    internal static int ReservedOf(string name) { return Current().ReservedOf(name); }

    // What the player has of one particular quality, for costs that ask
    // for a specific level.
    internal static int At(string name, int quality, int maxQuality)
    {
        return Pick(Current(), KeyAt(name, quality, maxQuality), LastOne.LiftedNow);
    }

    // The key inventory stacks are compared on, but for one particular
    // quality rather than whatever is first in the list; kept in one
    // place so the check and the maps it is looked up in cannot disagree.
    internal static string KeyAt(string name, int quality, int maxQuality)
    {
        // A quality below 1, or any quality but 1 for an item with one level, maps to a key no
        // stack uses, so such costs count zero.
        if (quality < 1) return "\n";
        // For example "Sword" at quality 3 of 4 becomes "Sword@3"; an item with a single level
        // keeps its bare name.
        return maxQuality > 1 ? name + "@" + quality : (quality == 1 ? name : "\n");
    }

    internal static ItemDrop.ItemData Sample(string key)
    {
        ItemDrop.ItemData item;
        return Current().Samples.TryGetValue(key, out item) ? item : null;
    }

    private static int RulesKey(ChestRules rules)
    {
        // Range's hash and four flags are mixed with 31, so changing any of these rules changes
        // the key and throws out the cached survey.
        return ((((rules.Range.GetHashCode() * 31 + (rules.OnlyBuiltByMe ? 1 : 0)) * 31 +
                  (rules.LeaveOne ? 1 : 0)) * 31 + (rules.UseReserved ? 1 : 0)) * 31 +
                (rules.Skip != null ? 1 : 0));
    }
}

// One request for materials from the chests nearby, with what is wanted,
// what is still left and the chests it has changed.
internal sealed class Request
{
    internal readonly ChestRules Rules;
    internal readonly Action<Request> Done;
    /// <summary>
    /// These counters and flags are only declared here and are set by the code that drives the
    /// request.
    /// </summary>
    internal int InUse, NoAnswer, Dropped;
    internal bool NoRoom, Finished, Cancelled;
    // Which asking this request belongs to.
    internal int Round;

    internal int ArrivedOf(string key)
    {
        int held;
        return Arrived.TryGetValue(key, out held) ? held : 0;
    }

    internal int ArrivedByName(string name)
    {
        var total = 0;
        foreach (var each in Arrived)
        {
            string thisName;
            int level;
            ChestStock.Parse(each.Key, out thisName, out level);
            if (thisName == name) total += each.Value;
        }
        return total;
    }

    internal readonly Dictionary<string, int> Wanted = new Dictionary<string, int>();
    internal readonly Dictionary<string, int> Left = new Dictionary<string, int>();
    internal readonly List<Container> Ready = new List<Container>();
    internal readonly Dictionary<string, int> Arrived = new Dictionary<string, int>();
    internal readonly HashSet<Container> Tried = new HashSet<Container>();

    internal Request(IDictionary<string, int> wanted, ChestRules rules, Action<Request> done,
                     IDictionary<string, int> lastOnes = null)
    {
        Rules = rules;
        Done = done;
        foreach (var pair in wanted)
        {
            // Zero or negative amounts are dropped, so they never keep Covered false.
            if (pair.Value <= 0) continue;
            Wanted[pair.Key] = pair.Value;
            Left[pair.Key] = pair.Value;
        }
        // Last ones are only allowed for what is wanted, and never more
        // than is wanted of it.
        if (lastOnes != null && rules.LeaveOne)
        {
            foreach (var pair in lastOnes)
            {
                if (pair.Value > 0 && Wanted.ContainsKey(pair.Key))
                {
                    // For example wanting 3 with 5 last ones allowed stores 3.
                    LastOnes[pair.Key] = Math.Min(pair.Value, Wanted[pair.Key]);
                }
            }
        }
    }

    // How many last ones may be taken of each key, and how many have been
    // planned and taken so far.
    internal readonly Dictionary<string, int> LastOnes = new Dictionary<string, int>();
    readonly Dictionary<string, int> lastOnesPlanned = new Dictionary<string, int>();
    readonly Dictionary<string, int> lastOnesTaken = new Dictionary<string, int>();

    internal int LastOnesToPlan(string key) { return Allowed(key) - Of(lastOnesPlanned, key); }
    internal int LastOnesToTake(string key) { return Allowed(key) - Of(lastOnesTaken, key); }

    internal void PlannedLastOnes(IDictionary<string, int> planned)
    {
        foreach (var each in planned) lastOnesPlanned[each.Key] = Of(lastOnesPlanned, each.Key) + each.Value;
    }

    int Allowed(string key) { int allowed; return LastOnes.TryGetValue(key, out allowed) ? allowed : 0; }
    static int Of(Dictionary<string, int> counts, string key)
    {
        int held;
        return counts.TryGetValue(key, out held) ? held : 0;
    }

    /// <summary>
    /// An empty request counts as covered.
    /// </summary>
    internal bool Covered { get { return Left.Values.All(amount => amount <= 0); } }

    internal int Count(string key)
    {
        var stock = 0;
        var beyondKeptBack = 0;
        var toLeave = LastOnesToTake(key);
        foreach (var chest in Ready)
        {
            // Chests this client may not change, or reserved ones the rules leave alone, add
            // nothing even though they are Ready.
            if (!Mine(chest) || !Usable(chest)) continue;
            var kept = ChestStock.Count(chest, key, Rules.LeaveOne);
            stock += kept;
            // Held-back items are only added when some last ones may still be taken of this key.
            if (toLeave > 0) beyondKeptBack += ChestStock.Count(chest, key) - kept;
        }
        return LastOnePlan.Gives(stock, beyondKeptBack, toLeave);
    }

    internal bool Usable(Container chest)
    {
        return Rules.UseReserved || !ChestReserve.IsReserved(chest);
    }

    internal int Remove(string key, int amount)
    {
        return LastOnePlan.Take(key, amount, LastOnes.Keys,
                                LastOnesToTake,
                                delegate(string each, int want, bool last)
                                {
                                    // The last-one pass takes without leaving one; every other
                                    // pass leaves one when the rules say so.
                                    return RemoveFrom(each, want, !last && Rules.LeaveOne);
                                },
                                TookLastOnes);
    }

    void TookLastOnes(string key, int amount) { lastOnesTaken[key] = Of(lastOnesTaken, key) + amount; }

    int RemoveFrom(string key, int amount, bool leaveOne)
    {
        var got = 0;
        foreach (var chest in Settings.InTakeOrder(Ready))
        {
            if (got >= amount) break;
            if (!Mine(chest)) continue;
            // A chest is marked changed before taking, and the mark is taken back only if it was
            // new and nothing came out, so chests changed earlier stay marked.
            var first = changed.Add(chest);
            var took = ChestStock.Remove(chest, key, amount - got, leaveOne, Rules.UseReserved);
            if (took > 0) got += took;
            else if (first) changed.Remove(chest);
        }
        return got;
    }

    internal int MoveTo(Inventory inventory, string key, int amount)
    {
        return LastOnePlan.Take(key, amount, LastOnes.Keys,
                                LastOnesToTake,
                                delegate(string each, int want, bool last)
                                {
                                    // Works like Remove, but what is taken goes into the given
                                    // inventory instead of being dropped.
                                    return MoveFrom(inventory, each, want, !last && Rules.LeaveOne);
                                },
                                TookLastOnes);
    }

    int MoveFrom(Inventory inventory, string key, int amount, bool leaveOne)
    {
        var got = 0;
        foreach (var chest in Settings.InTakeOrder(Ready))
        {
            if (got >= amount) break;
            if (!Mine(chest)) continue;
            var first = changed.Add(chest);
            var took = ChestStock.Take(chest, inventory, key, amount - got, leaveOne, Rules.UseReserved);
            if (took > 0) got += took;
            else if (first) changed.Remove(chest);
        }
        return got;
    }

    // Puts what was taken back into this request's chests, in take order; each chest that took some is sent with the rest.
    internal int PutBack(Inventory inventory, ItemDrop.ItemData stack, int amount)
    {
        var put = 0;
        foreach (var chest in Settings.InTakeOrder(Ready))
        {
            if (put >= amount || !inventory.ContainsItem(stack)) break;
            var took = ChestPut.Put(chest, inventory, stack, amount - put, false, Rules.UseReserved);
            if (took > 0) { put += took; changed.Add(chest); }
        }
        return put;
    }

    private readonly HashSet<Container> changed = new HashSet<Container>();

    // Sent once per touched chest.
    internal void Send()
    {
        foreach (var chest in changed)
        {
            try
            {
                var net = chest != null ? ChestHooks.NetView(chest) : null;
                if (net != null && net.IsValid())
                {
                    // The chest is held before its data is forced out, and a failure on one chest
                    // is logged without stopping the others.
                    ChestClaims.Hold(chest);
                    ZDOMan.instance.ForceSendZDO(net.GetZDO().m_uid);
                }
            }
            catch (Exception error)
            {
                Module.Log.LogWarning("A chest taken from couldn't be sent or held: " + error);
            }
        }
        // Only a request that actually changed chests throws away the cached surveys.
        if (changed.Count > 0) Stock.Invalidate();
        // Clearing after sending means a second Send sends nothing until more is taken.
        changed.Clear();
    }

    // Reloads every chest of this request that this client may change.
    internal void Refresh()
    {
        foreach (var chest in Ready)
        {
            if (Mine(chest)) ChestHooks.Reload(chest);
        }
    }

    // The chests whose network view another client owns.
    internal int TakenOver
    {
        get { return Ready.Count(chest =>
        {
            var net = chest != null ? ChestHooks.NetView(chest) : null;
            return net != null && net.IsValid() && !net.IsOwner();
        }); }
    }

    // The chests this client may change but the rules leave alone as reserved.
    internal int ReservedSince
    {
        get { return Ready.Count(chest => Mine(chest) && !Usable(chest)); }
    }

    internal static bool Mine(Container chest)
    {
        return ChestClaims.MayChange(chest, Module.Chests);
    }
}
