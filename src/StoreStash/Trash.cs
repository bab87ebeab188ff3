/*
 * Decides which stacks in the local player's inventory the trash can deletes, and whether a
 * carried stack may go, then deletes them after an optional question. Clicked is the entry point:
 * it either judges the carried stack through JudgeCarried and Judge, or builds a TrashPlan through
 * Marked and Classify. It then hands the deletion to AskFirst as a callback. That callback can run
 * frames later, so DeleteMarked and DeleteCarried each check the inventory again before removing
 * anything. AskFirst, Refresh and LetGo are swappable delegates, so this logic can run with other
 * hooks in their place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using DrareVex.Chests;
using DrareVex.ItemMarks;
using UnityEngine;

namespace StoreStash;

/// <summary>
/// Deletes the stacks marked as trash, or the carried item, from the inventory.
/// </summary>
internal static class Trash
{
    /// <summary>How many kinds the plan question names before it gives up and says how many more there are.</summary>
    internal const int KindsNamed = 6;
    /// <summary>The question asked before deleting.</summary>
    internal static Action<string, string, Action> AskFirst = TrashDialog.Open;
    /// <summary>Refreshes the panel once something's deleted.</summary>
    internal static Action<InventoryGui> Refresh = SortHooks.RefreshCrafting;
    /// <summary>Lets go of the carried stack.</summary>
    internal static Action<InventoryGui> LetGo = GameHooks.LetGoOfDrag;

    /// <summary>What the trash can would delete from the player's inventory now.</summary>
    internal static TrashPlan Marked(Player player)
        => Marked(player.GetInventory(), StackItems.GameRows(player), item => ChestHooks.Worn(player, item),
            Favorites.IsFavorite, TrashMarks.List.Has, ChestHooks.InHisHand);

    /// <summary>Sorts every stack into deleted or kept, the deleted ones by row, then column.</summary>
    internal static TrashPlan Marked(Inventory inventory, int gameRows, Func<ItemDrop.ItemData, bool> worn,
        Func<ItemDrop.ItemData, bool> favorite, Func<ItemDrop.ItemData, bool> marked, Func<ItemDrop.ItemData, bool> inHand)
    {
        // Each stack lands in at most one place: Goes adds it to the plan, each Kept fate raises
        // its counter, and Untouched or InHand stacks are neither added nor counted.
        var plan = new TrashPlan();
        foreach (var item in inventory.GetAllItems())
        {
            switch (Classify(item, gameRows, worn, favorite, marked, inHand))
            {
                case Fate.Goes: plan.Add(item); break;
                case Fate.KeptHotbar: plan.KeptHotbar++; break;
                case Fate.KeptWorn: plan.KeptWorn++; break;
                case Fate.KeptFavorite: plan.KeptFavorites++; break;
                case Fate.KeptQuest: plan.KeptQuest++; break;
            }
        }

        // Orders the deleted stacks by row, then by column, so a stack at column 2 of row 1 comes
        // before one at column 0 of row 2.
        plan.Stacks.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
            ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
            : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return plan;
    }

    /// <summary>How many stacks would go now.</summary>
    internal static int CountMarked(Player player)
    {
        // Runs the same classification as Marked but only counts, with no plan and no sort. Its
        // result must match Marked's Goes stacks, so a change to the arguments here belongs in
        // Marked too.
        var gameRows = StackItems.GameRows(player);
        var count = 0;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (Classify(item, gameRows, each => ChestHooks.Worn(player, each), Favorites.IsFavorite,
                    TrashMarks.List.Has, ChestHooks.InHisHand) == Fate.Goes)
                count++;
        }
        return count;
    }

    /// <summary>What becomes of one stack.</summary>
    internal static Fate Classify(ItemDrop.ItemData item, int gameRows, Func<ItemDrop.ItemData, bool> worn,
        Func<ItemDrop.ItemData, bool> favorite, Func<ItemDrop.ItemData, bool> marked, Func<ItemDrop.ItemData, bool> inHand)
    {
        // A stack that is empty, lies outside rows 0 to gameRows-1, or has no trash mark is
        // Untouched, so the checks below only ever see marked stacks in the game's rows.
        if (item?.m_shared == null || item.m_stack <= 0 || item.m_gridPos.y < 0 || item.m_gridPos.y >= gameRows || !marked(item))
            return Fate.Untouched;
        // The checks run in this order, so a marked, worn favorite on row 0 counts only as
        // KeptHotbar, and each kept stack is counted once.
        if (item.m_gridPos.y == 0) return Fate.KeptHotbar;
        if (item.m_equipped || worn(item)) return Fate.KeptWorn;
        if (favorite(item)) return Fate.KeptFavorite;
        if (item.m_shared.m_questItem) return Fate.KeptQuest;
        // A stack that passes every kept check still stays while it is in the player's hand.
        return inHand(item) ? Fate.InHand : Fate.Goes;
    }

    /// <summary>Whether the carried stack may be deleted, and why not.</summary>
    internal static CarriedVerdict Judge(ItemDrop.ItemData item, Inventory from, Inventory mine, Inventory chest, bool chestHis,
        int gameRows, bool worn, bool favorite, bool keptToo)
    {
        // The checks go from the most basic to the ones that depend on settings: no stack, a stack
        // no longer in its source, worn, quest, then source and row, then favorite.
        if (item?.m_shared == null || from == null) return CarriedVerdict.NotCarrying;
        if (!from.ContainsItem(item) || item.m_stack <= 0) return CarriedVerdict.Gone;
        if (worn || item.m_equipped) return CarriedVerdict.Worn;
        if (item.m_shared.m_questItem) return CarriedVerdict.Quest;
        // From the player's own inventory, row 0 and any row at or past gameRows are kept unless
        // keptToo is set. With keptToo false, a stack carried from row 0 returns KeptRow. A stack
        // from the open chest, with chestHis true, gets no row check at all.
        if (from == mine)
        {
            if (!keptToo && (item.m_gridPos.y <= 0 || item.m_gridPos.y >= gameRows)) return CarriedVerdict.KeptRow;
        }
        else if (from != chest || !chestHis)
        {
            return CarriedVerdict.NotHis;
        }
        // keptToo lets favorites go as well as stacks from kept rows.
        return !favorite || keptToo ? CarriedVerdict.Deletable : CarriedVerdict.Favorite;
    }

    /// <summary>Judges what the player carries on the panel now.</summary>
    internal static CarriedVerdict JudgeCarried(Player player, InventoryGui gui, out ItemDrop.ItemData item, out Inventory from, out int amount)
    {
        if (!SortHooks.Carried(gui, out item, out from, out amount)) return CarriedVerdict.NotCarrying;
        var chest = GameHooks.OpenChest(gui);
        var chestInventory = chest != null ? chest.GetInventory() : null;
        // The chest only counts as the player's when it is owned, in use and MayTouch allows it;
        // otherwise Judge refuses anything carried from it as NotHis.
        var chestHis = chest != null && chest.IsOwner() && chest.IsInUse() && ChestAccess.MayTouch(chest);
        return Judge(item, from, player.GetInventory(), chestInventory, chestHis, StackItems.GameRows(player),
            ChestHooks.Worn(player, item), Favorites.IsFavorite(item), TrashSettings.CarriedKept.Value);
    }

    /// <summary>A click on the trash can.</summary>
    internal static void Clicked()
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        if (!Module.IsOn || !TrashSettings.On.Value || player == null || gui == null || player.IsDead()
            || player.IsTeleporting() || TrashDialog.IsOpen) return;
        // A carried stack takes its own path, which checks only the files it needs, so the
        // readability check below applies only to deleting marked stacks.
        if (SortHooks.Carried(gui, out _, out _, out _)) { ClickedCarrying(player, gui); return; }
        if (!Favorites.List.Readable || !TrashMarks.List.Readable)
        {
            Messages.TopLeft("Trash: your favorites or trash marks file can't be read, so nothing was deleted (see the log)");
            return;
        }

        var plan = Marked(player);
        // An empty plan still carries its kept counters, so the message can say why nothing went.
        if (plan.Stacks.Count == 0) { Messages.TopLeft(NothingText(plan)); return; }
        // With a question, the deletion runs later from the dialog's callback, using this plan;
        // without one it runs at once.
        if (Asks(plan.Stacks.Count))
        {
            AskFirst("Delete marked items?", PlanText(plan), () => DeleteMarked(plan));
            return;
        }
        DeleteMarked(plan);
    }

    /// <summary>A click on the trash can while carrying a stack.</summary>
    private static void ClickedCarrying(Player player, InventoryGui gui)
    {
        ItemDrop.ItemData item;
        Inventory from;
        int amount;
        if (!TrashSettings.Carried.Value)
        {
            Messages.TopLeft("Trash: put down what you're carrying first (StoreStash: the can doesn't take carried items)");
            return;
        }
        // Only the favorites file matters here, and only when CarriedKept is off, because with
        // keptToo set Judge never looks at the favorite flag.
        if (!TrashSettings.CarriedKept.Value && !Favorites.List.Readable)
        {
            Messages.TopLeft("Trash: your favorites file can't be read, so nothing was deleted (see the log)");
            return;
        }

        var verdict = JudgeCarried(player, gui, out item, out from, out amount);
        if (verdict != CarriedVerdict.Deletable) { Messages.TopLeft(RefusedText(verdict, item)); return; }
        // The carried amount is held to between 1 and the stack size: 0 carried from a stack of 5
        // becomes 1, and 9 becomes 5. DeleteCarried clamps the same way when it compares.
        amount = Mathf.Clamp(amount, 1, item.m_stack);
        var what = $"{Name(item)} ×{amount}";
        // A carried stack counts as one stack for Asks.
        if (Asks(1))
        {
            AskFirst("Delete this?", what, () => DeleteCarried(item, from, amount));
            return;
        }
        DeleteCarried(item, from, amount);
    }

    /// <summary>Whether to ask before deleting this many stacks.</summary>
    internal static bool Asks(int stacks)
    {
        switch (TrashSettings.Ask.Value)
        {
            case TrashAsk.MoreThanOneStack: return stacks > 1;
            case TrashAsk.Never: return false;
            // Any setting other than MoreThanOneStack or Never asks; with MoreThanOneStack, a
            // single stack goes without a question.
            default: return true;
        }
    }

    /// <summary>Deletes the planned stacks that would still go now.</summary>
    private static void DeleteMarked(TrashPlan asked)
    {
        var player = Player.m_localPlayer;
        if (player == null || !Module.IsOn || !TrashSettings.On.Value) return;
        if (!Favorites.List.Readable || !TrashMarks.List.Readable)
        {
            Messages.TopLeft("Trash: your favorites or trash marks file can't be read, so nothing was deleted (see the log)");
            return;
        }

        // The plan was made when the can was clicked, and the question may have stayed open since.
        // So only stacks that would still go now are deleted, and each amount taken is capped at
        // the stack's current size.
        var stillGoing = new HashSet<ItemDrop.ItemData>(Marked(player).Stacks);
        var inventory = player.GetInventory();
        var items = 0;
        var kinds = new HashSet<string>();
        foreach (var stack in asked.Stacks)
        {
            if (!stillGoing.Contains(stack)) continue;
            var before = stack.m_stack;
            var take = Math.Min(asked.AmountOf(stack), before);
            if (take <= 0 || !inventory.RemoveItem(stack, take)) continue;
            // The removed amount is read back from the inventory rather than taken from take. A
            // stack of 10 removed in full is no longer contained, which gives 10; a stack cut from
            // 10 to 6 gives 4.
            var gone = before - (inventory.ContainsItem(stack) ? stack.m_stack : 0);
            if (gone <= 0) continue;
            items += gone;
            // Kinds are counted by the item's shared name, so two stacks of one kind count once.
            kinds.Add(stack.m_shared.m_name);
        }

        // Refresh only runs when at least one item went.
        After(items > 0);
        if (TrashSettings.Message.Value)
            Messages.TopLeft(items > 0 ? DeletedText(kinds.Count, items, asked) : "Trash: nothing deleted, the marked items had moved");
    }

    /// <summary>Deletes the carried stack, if it's still what was asked about.</summary>
    private static void DeleteCarried(ItemDrop.ItemData item, Inventory from, int amount)
    {
        var player = Player.m_localPlayer;
        var gui = InventoryGui.instance;
        if (player == null || gui == null || !Module.IsOn || !TrashSettings.On.Value) return;
        // The callback may run frames after the question. So the carried stack is judged again,
        // and it must be the same stack, from the same inventory, with the same clamped amount;
        // any change cancels the deletion.
        if (JudgeCarried(player, gui, out var now, out var nowFrom, out var nowAmount) != CarriedVerdict.Deletable
            || now != item || nowFrom != from || Mathf.Clamp(nowAmount, 1, item.m_stack) != amount)
        {
            Messages.TopLeft("Trash: nothing deleted, what you carried had changed");
            return;
        }

        var what = $"{Name(item)} ×{amount}";
        var deleted = from.RemoveItem(item, amount);
        // The carried stack is let go whether or not RemoveItem succeeded.
        LetGo(gui);
        After(deleted);
        if (TrashSettings.Message.Value)
            Messages.TopLeft(deleted ? "Deleted " + what : "Trash: nothing deleted, it had moved");
    }

    private static void After(bool deleted)
    {
        if (deleted) Refresh(InventoryGui.instance);
    }

    private static string Name(ItemDrop.ItemData item) => Sorter.Localize(item.m_shared.m_name) ?? item.m_shared.m_name;

    /// <summary>The question's text: the counts, the first kinds, and what's kept.</summary>
    internal static string PlanText(TrashPlan plan)
    {
        // The heading uses the plan's own totals; the lines below add up AmountOf for each kind,
        // grouped by shared name.
        var lines = new List<string> { Count(plan.Kinds, "kind", "kinds") + ", " + Count(plan.Items, "item", "items") + ":" };
        var kinds = plan.Stacks
            .GroupBy(stack => stack.m_shared.m_name)
            .Select(group => (name: Name(group.First()), amount: group.Sum(stack => plan.AmountOf(stack))))
            .ToList();
        // Only the first KindsNamed kinds get a line, in the order of the sorted stacks. With 8
        // kinds, 6 are listed and "and 2 more kinds" follows.
        foreach (var (name, amount) in kinds.Take(KindsNamed))
            lines.Add($"{name} ×{amount}");
        if (kinds.Count > KindsNamed)
            lines.Add("and " + Count(kinds.Count - KindsNamed, "more kind", "more kinds"));
        var kept = KeptText(plan);
        if (kept != null) lines.Add("Kept: " + kept + ".");
        return string.Join("\n", lines);
    }

    internal static string DeletedText(int kinds, int items, TrashPlan plan)
    {
        var kept = KeptText(plan);
        var text = "Deleted " + Count(kinds, "kind", "kinds") + ", " + Count(items, "item", "items");
        return kept == null ? text : text + " (kept: " + kept + ")";
    }

    internal static string NothingText(TrashPlan plan)
    {
        var kept = KeptText(plan);
        // Kept stacks are explained first; the modifier hint shows only when nothing kept needs
        // explaining and a modifier key is set.
        if (kept != null) return "Trash: nothing deleted, marked items there are kept (" + kept + ")";
        var key = TrashSettings.Modifier.Value;
        if (key != KeyCode.None)
            return "Trash: nothing marked as trash in your inventory (" + Settings.Spaced(key) + " + right-click an item to mark its kind)";
        return "Trash: nothing marked as trash in your inventory";
    }

    internal static string RefusedText(CarriedVerdict verdict, ItemDrop.ItemData item)
    {
        // A refusal can come with no item, as with NotCarrying, so the name falls back to "It".
        var name = item?.m_shared != null ? Name(item) : "It";
        switch (verdict)
        {
            case CarriedVerdict.Worn: return "Trash: " + name + " is something you wear or hold, so it's never deleted";
            case CarriedVerdict.Quest: return "Trash: " + name + " is a quest item, so it's never deleted";
            case CarriedVerdict.Favorite: return "Trash: " + name + " is a favorite, so it's kept (StoreStash's settings can allow it)";
            case CarriedVerdict.KeptRow: return "Trash: " + name + " is from your hotbar or quick slots, so it's kept (StoreStash's settings can allow it)";
            case CarriedVerdict.NotHis: return "Trash: only items from your inventory or the chest you have open can be deleted";
            // NotCarrying, Gone and Deletable all end up here.
            default: return "Trash: nothing deleted, what you carried had moved";
        }
    }

    /// <summary>
    /// Returns null rather than an empty string when nothing was kept, and the callers test for
    /// that null.
    /// </summary>
    private static string KeptText(TrashPlan plan)
    {
        var parts = new List<string>();
        if (plan.KeptHotbar > 0) parts.Add($"{plan.KeptHotbar} on the hotbar");
        if (plan.KeptWorn > 0) parts.Add($"{plan.KeptWorn} worn");
        if (plan.KeptFavorites > 0) parts.Add(Count(plan.KeptFavorites, "favorite", "favorites"));
        if (plan.KeptQuest > 0) parts.Add(Count(plan.KeptQuest, "quest item", "quest items"));
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// Uses the singular only for exactly 1: Count(1, "kind", "kinds") gives "1 kind", and Count(0,
    /// ...) gives "0 kinds".
    /// </summary>
    private static string Count(int number, string one, string many) => $"{number} {(number == 1 ? one : many)}";

    /// <summary>What becomes of a stack when the trash can is clicked.</summary>
    internal enum Fate
    {
        Untouched,
        Goes,
        KeptHotbar,
        KeptWorn,
        KeptFavorite,
        KeptQuest,
        /// <summary>
        /// A marked stack that would otherwise go but is in the player's hand; it is neither
        /// deleted nor counted in a plan.
        /// </summary>
        InHand,
    }
}
