using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using DrareVex.Kit;
using UnityEngine;

namespace HouseTrained;

/// <summary>
/// Feeding a creature from your hand. The game that owns the creature does the eating:
/// on this game when it looks after the creature, otherwise an ask goes to the owner
/// over a routed call and its answer settles the food held out.
/// </summary>
internal static class HandFeed
{
    /// <summary>
    /// Both route names are registered on each new routed connection; a second registration of the
    /// same name throws, which Register catches.
    /// </summary>
    internal const string AskName = "modprojects.housetrained.feed";
    internal const string AnswerName = "modprojects.housetrained.fed";
    /// <summary>
    /// Written as the first int of every ask and answer; OnAsk drops an ask whose version is below
    /// 1.
    /// </summary>
    internal const int Protocol = 1;

    /// <summary>An answer given up on is remembered this long, then forgotten for good.</summary>
    internal const float LateFor = 60f;

    /// <summary>
    /// A handoff happened in the current frame: set when a feeding takes the frame.
    /// </summary>
    internal static bool Claimed;

    /// <summary>
    /// Holds the asks still waiting for an answer, keyed by creature, and how many of each food
    /// they have held out.
    /// </summary>
    internal static readonly FeedLedger<ZDOID> Ledger = new();

    private static ZRoutedRpc registeredOn;
    private static bool listening;
    private static bool toldNotListening;

    /// <summary>seam: the routed invoke, replaced by the tests.</summary>
    internal static Action<long, string, ZPackage> Send = (target, name, package) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(target, name, package);

    /// <summary>seam: the clock that times an ask out, replaced by the tests.</summary>
    internal static Func<float> Clock = () => Time.time;

    /// <summary>
    /// Kept as one delegate so each served ask hands Module.Guard the same instance.
    /// </summary>
    private static readonly Action serve = Serve;

    /// <summary>
    /// Asks that timed out, by ask id, so a late "fed" can still take its food; entries go after
    /// LateFor seconds.
    /// </summary>
    private static readonly Dictionary<int, Late> GivenUp = new();
    /// <summary>
    /// Scratch list for Tick, since GivenUp can't be changed while it is being enumerated.
    /// </summary>
    private static readonly List<int> Forgotten = new();

    /// <summary>
    /// The feeding rules of one feeding, copied from Settings, or read from an ask.
    /// </summary>
    internal readonly struct Rules
    {
        internal readonly FeedWhen When;
        internal readonly bool WildToo;
        internal readonly int MealHeal;
        internal readonly TameRefusal Refusal;

        internal Rules(FeedWhen when, bool wildToo, int mealHeal,
                       TameRefusal refusal = TameRefusal.KeepItAndSayWhy)
        {
            When = when;
            WildToo = wildToo;
            MealHeal = mealHeal;
            Refusal = refusal;
        }

        internal static Rules Now() => new(Settings.FeedTiming.Value,
                                           Settings.FeedWild.Value,
                                           Settings.FeedHeal.Value,
                                           Settings.FeedRefused.Value);
    }

    /// <summary>An ask given up on: the food it held out, and since when.</summary>
    private readonly struct Late
    {
        internal readonly string Kind;
        internal readonly float Since;

        internal Late(string kind, float since)
        {
            Kind = kind;
            Since = since;
        }
    }

    /// <summary>
    /// Returns true when the frame was ours: fed, told why, or an ask sent. False leaves
    /// the frame to the game.
    /// </summary>
    internal static bool Use(Tameable tameable, Humanoid user, ItemDrop.ItemData item)
    {
        // Only the local player's own use is handled; any other user, or an item with no shared
        // data, leaves the frame to the game.
        if (user is not Player player || player != Player.m_localPlayer
            || tameable == null || item?.m_shared == null)
            return false;

        Character creature = tameable.GetComponent<Character>();
        MonsterAI ai = tameable.GetComponent<MonsterAI>();
        ZNetView view = tameable.GetComponent<ZNetView>();
        if (creature == null || ai == null || view == null || !view.IsValid())
            return false;

        string kind = item.m_shared.m_name;
        Rules rules = Rules.Now();
        FeedVerdict verdict = Judge(tameable, creature, ai, kind, rules);
        string hover = tameable.GetHoverName();

        // The feeding rules say no to this frame: not ours.
        if (verdict == FeedVerdict.Game)
            return false;

        // Set before the not-hungry message as well, so that frame also counts as handled.
        Claimed = true;
        if (verdict == FeedVerdict.NotHungry)
        {
            Tell(player, $"{hover} isn't hungry.");
            return true;
        }

        // Only the owning game may change the creature's data, so any other game has to ask the
        // owner.
        if (view.IsOwner())
            FeedHere(player, item, tameable, creature, ai, kind, rules);
        else
            AskOwner(player, view, kind, hover, rules);
        return true;
    }

    private static FeedVerdict Judge(Tameable tameable, Character creature, MonsterAI ai,
                                     string kind, Rules rules) =>
        FeedRules.Decide(creature.IsTamed(), rules.WildToo, FeedRules.Eats(Eaten(ai), kind),
                         tameable.IsHungry(), rules.When, rules.Refusal,
                         ai.IsAlerted(), creature.IsDead());

    /// <summary>The names of the foods the creature eats.</summary>
    private static IEnumerable<string> Eaten(MonsterAI ai)
    {
        if (ai.m_consumeItems == null) yield break;
        foreach (ItemDrop food in ai.m_consumeItems)
            if (food != null && food.m_itemData?.m_shared != null)
                yield return food.m_itemData.m_shared.m_name;
    }

    private static ItemDrop FoodOf(MonsterAI ai, string kind)
    {
        if (ai.m_consumeItems != null)
            foreach (ItemDrop food in ai.m_consumeItems)
                if (food != null && food.m_itemData?.m_shared != null && food.m_itemData.m_shared.m_name == kind)
                    return food;
        return null;
    }

    /// <summary>The owner's game: one held food leaves the inventory, eaten here and now.</summary>
    private static void FeedHere(Player player, ItemDrop.ItemData used, Tameable tameable,
                                 Character creature, MonsterAI ai, string kind, Rules rules)
    {
        Inventory inventory = player.GetInventory();
        // The item used may already have left the inventory; in that case any unequipped stack of
        // the same food stands in for it.
        ItemDrop.ItemData hand = inventory.ContainsItem(used) ? used : OneOf(inventory, kind);
        string shown = Shown(kind);
        if (hand == null)
        {
            Tell(player, $"You have no {shown} left.");
            return;
        }

        // An ask already holds that last item.
        if (!Ledger.CanPromise(kind, inventory.CountItems(kind)))
        {
            Tell(player, $"Your last {shown} is already held out to a creature.");
            return;
        }

        // Taken before the removal, because removing the last item can empty or drop the original
        // stack.
        ItemDrop.ItemData eaten = hand.Clone(); // given back if the eating doesn't happen
        eaten.m_stack = 1;
        bool taken = false;
        bool fed = false;
        try
        {
            taken = TakeOut(inventory, hand, kind, out Exception inventoryFailure);

            // The failure surfaces after the food is given back in the finally below.
            if (inventoryFailure != null)
                ExceptionDispatchInfo.Capture(inventoryFailure).Throw();
            if (!taken)
            {
                Tell(player, $"The {shown} couldn't be taken from your inventory.");
                return;
            }
            Eat(tameable, creature, ai, kind, rules.MealHeal, ref fed);
        }
        finally
        {
            // Runs even when the removal or a handler throws, so food that left the inventory
            // uneaten comes back.
            if (taken && !fed)
                GiveBack(player, inventory, eaten);
        }
        Tell(player, fed ? $"{tameable.GetHoverName()} ate {shown} from your hand."
                         : $"{tameable.GetHoverName()} wasn't fed.");
    }

    /// <summary>
    /// The eating once the food is gone: the creature's eating handlers, the feeding timer,
    /// the effects and the heal. A handler that throws is warned about, and the meal still
    /// counts. <paramref name="fed"/> is set once the eating itself completed.
    /// </summary>
    private static void Eat(Tameable tameable, Character creature, MonsterAI ai, string kind,
                            int mealHeal, ref bool fed)
    {
        ZDO zdo = creature.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null)
            return;

        // Read before the handlers run, so the timer is only written if no handler has already
        // changed it.
        long lastFeeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0);
        ItemDrop food = FoodOf(ai, kind);

        // Each handler on its own, so one that throws doesn't skip the ones after.
        if (ai.m_onConsumedItem is { } handlers)
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                // An invocation list with a non-Action<ItemDrop> entry would throw on the cast
                // here; that throw is caught and warned about like any other.
                try { ((Action<ItemDrop>)handler)(food); }
                catch (Exception failure)
                {
                    Module.Warn("House Trained fed a creature, and a handler of its eating ("
                                + $"{handler.Method.DeclaringType?.FullName}.{handler.Method.Name}) "
                                + $"failed: {failure.Message}");
                }
            }
        // Set once the handlers are through, so a failure in the effects or the heal below still
        // counts the meal as eaten.
        fed = true;

        // A handler that eats through the game's own Consume sets the timer itself.
        if (zdo.GetLong(ZDOVars.s_tameLastFeeding, 0) == lastFeeding && ZNet.instance != null)
            zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);

        try
        {
            if (creature is Humanoid humanoid)
                humanoid.m_consumeItemEffects.Create(creature.transform.position, Quaternion.identity);
            creature.GetComponent<ZSyncAnimation>()?.SetTrigger("consume");
            float healed = FeedRules.MealHeal(creature.GetMaxHealth(), mealHeal);
            if (healed > 0)
                creature.Heal(healed);
        }
        catch (Exception failure)
        {
            Module.Warn("House Trained fed a creature, but couldn't show it eating "
                        + $"or heal it: {failure.Message}");
        }
    }

    // ---- another game's creature: over the network ----------------------------------

    private static void AskOwner(Player player, ZNetView view, string kind, string name, Rules rules)
    {
        ZDO zdo = view.GetZDO();
        long owner = zdo.GetOwner();
        // Without the routes, an answer could never come back, so no ask is sent.
        if (!listening)
        {
            Tell(player, $"{name} wasn't fed: another player's game looks after it, and this copy "
                         + "of House Trained can't ask it.");
            return;
        }
        // An owner of 0 means no peer looks after the creature right now, so there is nobody to
        // send to.
        if (owner == 0)
        {
            Tell(player, $"{name} wasn't fed: no game looks after it this moment. Try again.");
            return;
        }

        ZDOID creature = zdo.m_uid;
        // Only one ask per creature is open at a time.
        if (Ledger.Busy(creature))
        {
            Tell(player, $"{name} is already being fed.");
            return;
        }

        // An ask already holds that last item.
        int carried = player.GetInventory().CountItems(kind);
        string shown = Shown(kind);
        if (!Ledger.CanPromise(kind, carried))
        {
            Tell(player, $"Your last {shown} is already held out to a creature.");
            return;
        }

        // The timeout starts now; Tick gives up on the ask once the ledger calls it overdue.
        int id = Ledger.Start(kind, creature, shown, name, Clock());
        SendAsk(owner, id, creature, kind, rules);
    }

    private static void SendAsk(long owner, int ask, ZDOID creature, string kind, Rules rules)
    {
        // The layout must match what OnAsk reads: protocol, ask id, creature, food, then when,
        // wild and heal. Refusal isn't sent, so the owner applies the Rules default.
        ZPackage package = new();
        package.Write(Protocol);
        package.Write(ask);
        package.Write(creature);
        package.Write(kind);
        package.Write((int)rules.When);
        package.Write(rules.WildToo);
        package.Write(rules.MealHeal);
        Send(owner, AskName, package);
    }

    private static void OnAsk(long sender, ZPackage package)
    {
        try
        {
            // Every field is read before the version check, so a short package throws and is
            // warned about instead of being answered.
            int version = package.ReadInt();
            int ask = package.ReadInt();
            ZDOID creature = package.ReadZDOID();
            string kind = package.ReadString();
            Rules rules = new((FeedWhen)package.ReadInt(), package.ReadBool(),
                              package.ReadInt());
            if (version < 1)
                return;

            FeedAnswer answer = FeedAnswer.Off;
            if (Module.IsOn) // switched off, every ask is answered Off
            {
                // Serve takes no arguments, so the ask is passed to it through these fields. The
                // value of served after Guard returns becomes the answer.
                serving = creature;
                servingKind = kind;
                servingRules = rules;
                // If Serve throws before setting an answer, the asker still hears NotFed.
                served = FeedAnswer.NotFed;
                Module.Guard("feeding a creature another player holds food out to", serve);
                answer = served;
            }
            Answer(sender, ask, answer);
        }
        catch (Exception failure)
        {
            Module.Warn($"A friend's feed couldn't be read: {failure.Message}");
        }
    }

    /// <summary>The answering game's end of an ask: find the creature here, eat if it can.</summary>
    private static ZDOID serving;
    private static string servingKind;
    private static Rules servingRules;
    private static FeedAnswer served;

    private static void Serve()
    {
        GameObject instance = ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(serving) : null;
        Tameable tameable = instance != null ? instance.GetComponent<Tameable>() : null;
        Character creature = instance != null ? instance.GetComponent<Character>() : null;
        MonsterAI ai = instance != null ? instance.GetComponent<MonsterAI>() : null;
        ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
        if (tameable == null || creature == null || ai == null || view == null || !view.IsValid()
            || creature.IsDead())
        {
            served = FeedAnswer.Gone;
            return;
        }
        if (!view.IsOwner()) // ownership moved between the asking and now
        {
            served = FeedAnswer.NotOwner;
            return;
        }

        FeedVerdict verdict = Judge(tameable, creature, ai, servingKind, servingRules);
        if (verdict != FeedVerdict.Feed)
        {
            served = FeedRules.AnswerFor(verdict);
            return;
        }
        bool fed = false;
        try
        {
            Eat(tameable, creature, ai, servingKind, servingRules.MealHeal, ref fed);
        }
        finally
        {
            // Fed is reported as soon as the eating itself is done, even if something later in Eat
            // or after it throws.
            if (fed)
                served = FeedAnswer.Fed;
        }
    }

    private static void Answer(long target, int ask, FeedAnswer answer)
    {
        ZPackage package = new();
        package.Write(Protocol);
        package.Write(ask);
        package.Write((int)answer);
        Send(target, AnswerName, package);
    }

    private static void OnAnswer(long sender, ZPackage package)
    {
        try
        {
            package.ReadInt(); // protocol
            int ask = package.ReadInt();
            FeedAnswer answer = (FeedAnswer)package.ReadInt();
            Settle(ask, answer, Clock());
        }
        catch (Exception failure)
        {
            Module.Warn($"A friend's answer to a feed couldn't be read: {failure.Message}");
        }
    }

    /// <summary>
    /// One answer, and the held-out food it settles. Only a "fed" takes the food from the
    /// inventory.
    /// </summary>
    private static void Settle(int ask, FeedAnswer answer, float now)
    {
        Player player = Player.m_localPlayer;
        FeedLedger<ZDOID>.Ask waiting = Ledger.Find(ask);
        // No pending ask with that id: it either timed out, or the routes were registered again
        // and the ledger was cleared.
        if (waiting == null)
        {
            // A late "fed" to an ask already given up on: the food was eaten after all.
            if (answer == FeedAnswer.Fed && GivenUp.TryGetValue(ask, out Late late))
            {
                GivenUp.Remove(ask);
                // The food was given up on but not removed, so a late "fed" takes it out now.
                if (player == null || !TakeOne(player.GetInventory(), late.Kind))
                    Module.Warn($"A creature ate {late.Kind} from your hand after its answer was given "
                                + "up on, and it was no longer in your inventory.");
            }
            return;
        }

        // The owner changed games while we waited: the same food may go again, at the new owner.
        if (answer == FeedAnswer.NotOwner && player != null && Module.IsOn
            && Retry(player, waiting, now))
            return;

        // The food is freed here from the ledger; only a Fed answer then takes it from the
        // inventory.
        Ledger.Settle(ask);
        if (player == null)
            return;

        string name = waiting.CreatureShown;
        switch (answer)
        {
            case FeedAnswer.Fed:
                if (TakeOne(player.GetInventory(), waiting.Kind))
                    Tell(player, $"{name} ate {waiting.ItemShown} from your hand.");
                else
                    Module.Warn($"A creature ate {waiting.Kind} from your hand, and it had left your "
                                + "inventory meanwhile.");
                break;
            case FeedAnswer.NotHungry:
                Tell(player, $"{name} isn't hungry.");
                break;
            case FeedAnswer.Off:
                Tell(player, $"{name} wasn't fed: the game looking after it has House Trained switched off.");
                break;
            case FeedAnswer.Gone:
                Tell(player, $"{name} wasn't fed: it's gone.");
                break;
            case FeedAnswer.NotOwner:
                Tell(player, $"{name} wasn't fed: it was changing hands between games. Try again.");
                break;
            default:
                Tell(player, $"{name} wasn't fed.");
                break;
        }
    }

    /// <summary>
    /// Ownership moved while the food was held out. If this game now owns the creature,
    /// feed it here; otherwise ask the new owner again. False when neither can be done.
    /// </summary>
    private static bool Retry(Player player, FeedLedger<ZDOID>.Ask waiting, float now)
    {
        GameObject instance = ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(waiting.Creature) : null;
        ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
            return false;

        if (view.IsOwner())
        {
            Tameable tameable = instance.GetComponent<Tameable>();
            Character creature = instance.GetComponent<Character>();
            MonsterAI ai = instance.GetComponent<MonsterAI>();
            ItemDrop.ItemData item = OneOf(player.GetInventory(), waiting.Kind);
            // Settled before feeding here, or FeedHere's CanPromise would count this food as still
            // held out.
            Ledger.Settle(waiting.Id);
            if (tameable == null || creature == null || ai == null || item == null)
            {
                Tell(player, $"{waiting.CreatureShown} wasn't fed.");
                return true;
            }
            Rules rules = Rules.Now();
            switch (Judge(tameable, creature, ai, waiting.Kind, rules))
            {
                case FeedVerdict.Feed:
                    FeedHere(player, item, tameable, creature, ai, waiting.Kind, rules);
                    break;
                case FeedVerdict.NotHungry:
                    Tell(player, $"{waiting.CreatureShown} isn't hungry.");
                    break;
                default:
                    Tell(player, $"{waiting.CreatureShown} wasn't fed.");
                    break;
            }
            return true;
        }

        long owner = view.GetZDO().GetOwner();
        // The retry is an ask in its own right, with its own time.
        if (owner == 0 || !Ledger.Again(waiting.Id, now))
            return false;
        SendAsk(owner, waiting.Id, waiting.Creature, waiting.Kind, Rules.Now());
        return true;
    }

    /// <summary>Each frame: overdue asks are given up on, old ones forgotten, and the routes registered.</summary>
    internal static void Tick(float now)
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // A new ZRoutedRpc instance means a new connection; registrations on the old one don't
        // carry over.
        if (rpc != null && rpc != registeredOn)
            Register(rpc);

        List<FeedLedger<ZDOID>.Ask> overdue = Ledger.Overdue(now);
        if (overdue is not null)
            foreach (FeedLedger<ZDOID>.Ask ask in overdue)
            {
                GivenUp[ask.Id] = new Late(ask.Kind, now);
                if (Player.m_localPlayer != null)
                    Tell(Player.m_localPlayer,
                         $"{ask.CreatureShown} wasn't fed: the game looking after it didn't answer "
                         + "(that player may not run House Trained).");
            }

        if (GivenUp.Count > 0)
        {
            Forgotten.Clear();
            foreach (var entry in GivenUp)
                if (now - entry.Value.Since > LateFor || now < entry.Value.Since)
                    Forgotten.Add(entry.Key);
            foreach (int id in Forgotten)
                GivenUp.Remove(id);
        }
    }

    /// <summary>
    /// First sight of this game connection: the last one's asks go, and the routes are registered.
    /// </summary>
    private static void Register(ZRoutedRpc rpc)
    {
        registeredOn = rpc;
        // Ask ids from an old connection would never be answered on the new one.
        Ledger.Clear();
        GivenUp.Clear();
        listening = false;
        try
        {
            rpc.Register<ZPackage>(AskName, OnAsk);
            rpc.Register<ZPackage>(AnswerName, OnAnswer);
            listening = true;
        }
        catch (ArgumentException)
        {
            if (!toldNotListening)
            {
                toldNotListening = true;
                Module.Warn("Another copy of House Trained serves feeding from the hand; this "
                            + "copy feeds only creatures this game looks after.");
            }
        }
    }

    // ---- small inventory helpers ----------------------------------------------------

    /// <summary>One item of the named food, not equipped.</summary>
    private static ItemDrop.ItemData OneOf(Inventory inventory, string kind)
    {
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_name == kind && !item.m_equipped)
                return item;
        return null;
    }

    /// <summary>
    /// Remove one of the named food. A handler of the removal that throws is warned about;
    /// the result still says whether the item left.
    /// </summary>
    private static bool TakeOne(Inventory inventory, string kind)
    {
        ItemDrop.ItemData item = inventory is not null ? OneOf(inventory, kind) : null;
        if (item is null)
            return false;
        bool removed = TakeOut(inventory, item, kind, out Exception failure);
        if (failure is not null)
            Module.Warn($"Another mod's handler failed as House Trained took {kind} from your "
                        + $"inventory: {failure.Message}");
        return removed;
    }

    /// <summary>
    /// Remove exactly this stack, and decide how it went: the count before and after tells
    /// whether the item left, whatever the removal returned or threw. A throw is handed back
    /// in <paramref name="error"/>.
    /// </summary>
    internal static bool TakeOut(Inventory inventory, ItemDrop.ItemData stack, string kind,
                                 out Exception error)
    {
        error = null;
        int before = inventory.CountItems(kind);
        bool returned = false;
        bool failed = false;
        try
        {
            returned = inventory.RemoveOneItem(stack);
        }
        catch (Exception failure)
        {
            failed = true;
            error = failure;
        }

        return FeedRules.LeftHim(returned, failed, before, inventory.CountItems(kind));
    }

    private static void GiveBack(Player player, Inventory inventory, ItemDrop.ItemData item)
    {
        // If the inventory is full, the food is dropped in front of the player, a metre up, so it
        // isn't lost.
        if (inventory.AddItem(item))
            return;

        Transform at = player.transform;
        ItemDrop.DropItem(item, 1, at.position + at.forward + Vector3.up, at.rotation);
    }

    /// <summary>What the food is called, for a message.</summary>
    private static string Shown(string kind) =>
        Localization.instance is not { } localization ? kind : localization.Localize(kind);

    // ---- the light touch ------------------------------------------------------------

    // Messages go to the centre of the screen.
    private static void Tell(Player player, string text) => Say.Center(text);
}
