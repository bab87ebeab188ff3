using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DrareVex.Kit;
using UnityEngine;

namespace PortionControl
{
    /// <summary>
    /// Adds buttons to the game's split window and chest window. Leaves the split window alone when another mod that adds
    /// buttons to it is installed.
    /// </summary>
    internal sealed class Module : QoLModule
    {
        internal const string Guid = "obtetia.portioncontrol";
        internal const string Name = "Portion Control";
        internal const string Version = "0.2.9";
        internal const string BetterSplitDialog = "Turbero.BetterSplitDialog";
        internal const string Abacus = "bruce.valheim.brucecomfymods.abacus";
        internal const string CurrencyPocket = "Azumatt.CurrencyPocket";

        /// <summary>Mods that add buttons to the game's split window of their own, with their names.</summary>
        internal static readonly (string guid, string name)[] Rivals = new[]
        {
            (BetterSplitDialog, "BetterSplitDialog"),
            (Abacus, "Abacus"),
        };

        private static Module current;

        internal Module() => current = this;

        internal override string Id => "PortionControl";
        internal override string DisplayName => Name;
        internal override string ModuleVersion => Version;
        internal override string SingleGuid => Guid;

        internal override string EnabledDescription =>
            "Turns the mod on or off. Off: the split window (Shift + click on a stack) and the chest window are the game's own again, at once; on brings the buttons back.";
        internal override string SwitchedOffNote => "The split window and the chest window are the game's own.";
        internal override string UpdateTask => "keeping the split window's and the chest window's buttons, and the settings' groups, up to date";

        /// <summary>CurrencyPocket is installed.</summary>
        internal static bool CurrencyPocketLoaded { get; private set; }

        /// <summary>One of Rivals is installed, so the game's split window belongs to it.</summary>
        internal static bool SplitWindowStandsAside { get; private set; }

        internal static ManualLogSource Log => current.Host.Log;
        internal static bool IsOn => current != null && current.Host != null && current.Host.IsOn;

        internal static void Guard(string task, Action work) => current.Host.Guard(task, work);

        internal override void BindSettings(ModuleSettings settings) => Settings.Bind(settings);

        internal override void Resolve(List<string> missing, List<string> missingOptional)
        {
            // A rival counts only when loaded with a live instance, not merely listed.
            List<string> rivals = Rivals
                .Where(rival => BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(rival.guid, out var info) && info.Instance != null)
                .Select(rival => rival.name)
                .ToList();
            SplitWindowStandsAside = rivals.Count > 0;
            // Told whether the split window stands aside, so its hooks can be left out while the
            // chest's are still resolved.
            GameHooks.Resolve(missing, missingOptional, SplitWindowStandsAside);

            // Only said when nothing required is missing, so it does not bury the message about
            // what is.
            if (SplitWindowStandsAside && missing.Count == 0)
            {
                string list = string.Join(" and ", rivals);
                Log.LogInfo($"{list} {(rivals.Count > 1 ? "are" : "is")} installed and adds buttons to the same split window, so Portion Control leaves the split window to it: uninstall {list} (or switch it off in the mod manager) and start the game again for Portion Control's."
                    + (GameHooks.CanUseChest ? " The chest window's -1 and Max weight still work." : string.Empty));
            }

            CurrencyPocketLoaded = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(CurrencyPocket, out var pocket) && pocket.Instance != null;
            // Irrelevant when the split window stands aside, since the one-click buttons are then
            // not shown at all.
            if (CurrencyPocketLoaded && !SplitWindowStandsAside && missing.Count == 0)
            {
                Log.LogInfo("CurrencyPocket is installed: the one-click buttons follow the setting \"With CurrencyPocket installed\" (hidden unless it says otherwise), since with it BetterSplitDialog's one-click buttons once copied coins.");
            }
        }

        internal override void Update()
        {
            // Folds first, then the split window, then the chest buttons; the undo steps take them
            // the other way round.
            Folds.Tick();
            Window.Update();
            ChestButtons.Update();
        }

        /// <summary>Steps that undo the mod's changes to the windows.</summary>
        internal override System.Collections.Generic.IEnumerable<Action> UndoSteps => new Action[] { Window.Remove, ChestButtons.Remove, Folds.OpenAll };
    }

    /// <summary>
    /// Moves items from one inventory into another through the game's own <c>MoveItemToThis</c>; <c>emptyCell</c> gives a free
    /// place to move into.
    /// </summary>
    internal static class Mover
    {
        /// <summary>Moves up to <paramref name="amount"/> of <paramref name="item"/> from one inventory into the other; the amount moved.</summary>
        internal static int Across(Inventory from, ItemDrop.ItemData item, int amount, Inventory to, Func<Inventory, ItemDrop.ItemData, Vector2i> emptyCell)
        {
            if (from == null || to == null || item == null || from == to || !from.ContainsItem(item))
            {
                return 0;
            }

            // Never more than the stack holds; a negative amount moves nothing.
            int wanted = Math.Min(amount, item.m_stack);
            int moved = 0;
            // A copy, since moving changes the target's item list while it is walked.
            foreach (ItemDrop.ItemData into in to.GetAllItems().ToList())
            {
                if (moved >= wanted)
                {
                    break;
                }

                // The source stack can run out mid-loop when the game merges all of it; stop then.
                if (!from.ContainsItem(item))
                {
                    break;
                }

                int room = into.m_shared.m_maxStackSize - into.m_stack;
                if (room > 0 && into.IsSameType(item))
                {
                    // Topping up partial stacks comes first, so a free cell is used only for what
                    // is left.
                    moved += MoveInto(from, item, Math.Min(room, wanted - moved), to, into.m_gridPos);
                }
            }

            if (moved < wanted && from.ContainsItem(item) && emptyCell != null)
            {
                Vector2i cell = emptyCell(to, item);
                // A negative coordinate or an occupied cell means no room, and the rest stays
                // where it is.
                if (cell.x >= 0 && cell.y >= 0 && to.GetItemAt(cell.x, cell.y) == null)
                {
                    moved += MoveInto(from, item, wanted - moved, to, cell);
                }
            }

            return moved;
        }

        private static int MoveInto(Inventory from, ItemDrop.ItemData item, int count, Inventory to, Vector2i cell)
        {
            if (count <= 0)
            {
                return 0;
            }

            // Counted from the stack before and after, since the game's move returns nothing; a
            // stack gone from the source counts wholly, e.g. 20 before and gone gives 20.
            int before = item.m_stack;
            to.MoveItemToThis(from, item, count, cell.x, cell.y);
            int remaining = from.ContainsItem(item) ? item.m_stack : 0;
            return Math.Max(0, before - remaining);
        }

        /// <summary>
        /// Moves everything of a container into another, stopping where nothing new fits.
        /// <paramref name="keep"/> are items that stay behind, with how many of each.
        /// </summary>
        internal static int TakeAll(Inventory from, Inventory to, IDictionary<ItemDrop.ItemData, int> keep, Func<Inventory, ItemDrop.ItemData, Vector2i> emptyCell)
        {
            if (from == null || to == null || from == to)
            {
                return 0;
            }

            int moved = 0;
            var leftover = new List<ItemDrop.ItemData>();
            // First try the same grid position in the target, which keeps the layout when the two
            // grids match; what does not fit there goes on the leftover list.
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            {
                int take = Wanted(item, keep);
                if (take > 0)
                {
                    moved += MoveInto(from, item, take, to, item.m_gridPos);
                    if (from.ContainsItem(item))
                    {
                        leftover.Add(item);
                    }
                }
            }

            foreach (ItemDrop.ItemData item in leftover)
            {
                // Checked again, since an earlier move may already have taken it.
                int take = from.ContainsItem(item) ? Wanted(item, keep) : 0;
                if (take > 0)
                {
                    moved += Across(from, item, take, to, emptyCell);
                }
            }

            return moved;
        }

        private static int Wanted(ItemDrop.ItemData item, IDictionary<ItemDrop.ItemData, int> keep)
            => item.m_stack - (keep != null && keep.TryGetValue(item, out int reserved) ? reserved : 0);

        /// <summary>One of each kind in a container, the first in reading order, to be kept behind.</summary>
        internal static Dictionary<ItemDrop.ItemData, int> OneOfEachKind(Inventory chest, bool stackableOnly)
        {
            var keep = new Dictionary<ItemDrop.ItemData, int>();
            var kinds = new HashSet<string>();

            foreach (ItemDrop.ItemData item in ReadingOrder(chest))
            {
                if (item.m_stack < 1 || (stackableOnly && item.m_shared.m_maxStackSize <= 1))
                {
                    continue;
                }

                // Keyed by shared name, so two stacks of one kind keep only the first in reading
                // order.
                if (kinds.Add(item.m_shared.m_name))
                {
                    keep[item] = 1;
                }
            }

            return keep;
        }

        /// <summary>
        /// Everything the container holds, in the order the screen shows it: top to bottom, left to right.
        /// </summary>
        internal static List<ItemDrop.ItemData> ReadingOrder(Inventory inventory)
            => inventory.GetAllItems().OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();

        /// <summary>
        /// Takes from a container, in reading order, as much of each item as the weight limit lets the taking inventory carry,
        /// leaving <paramref name="keep"/> behind; the amount moved.
        /// </summary>
        internal static int TakeMaxWeight(Inventory chest, Inventory mine, IDictionary<ItemDrop.ItemData, int> keep, float limit, float leaveFree, Func<Inventory, ItemDrop.ItemData, Vector2i> emptyCell, Func<Inventory, float> totalOf)
        {
            if (chest == null || mine == null || chest == mine)
            {
                return 0;
            }

            int moved = 0;
            foreach (ItemDrop.ItemData item in ReadingOrder(chest))
            {
                int take = chest.ContainsItem(item) ? Wanted(item, keep) : 0;
                if (take > 0)
                {
                    // The weight cap is worked out again for each item from the taking inventory
                    // as it stands, since each move adds weight.
                    int count = Weights.MostSpread(mine.GetAllItems(), totalOf(mine), item, take, limit, leaveFree);
                    if (count > 0)
                    {
                        moved += Across(chest, item, count, mine, emptyCell);
                    }
                }
            }

            return moved;
        }

        /// <summary>
        /// Carves a stack into stacks of the given sizes, each into a free cell that <paramref name="emptyCell"/> gives in
        /// <paramref name="to"/>. Stops at the first size that the stack no longer holds or no cell will take, and never moves
        /// a whole stack within the same inventory; the number of stacks made.
        /// </summary>
        internal static int IntoStacks(Inventory from, ItemDrop.ItemData item, System.Collections.Generic.IList<int> sizes, Inventory to,
            Func<Inventory, ItemDrop.ItemData, Vector2i> emptyCell)
        {
            if (from == null || to == null || item == null || sizes == null || emptyCell == null)
            {
                return 0;
            }

            int done = 0;
            foreach (int stack in sizes)
            {
                // Sizes apply in order; the first that is below 1 or bigger than what remains ends
                // the carving.
                if (stack < 1 || !from.ContainsItem(item) || item.m_stack < stack)
                {
                    break;
                }

                // Moving the whole stack within its own inventory would only relocate it, not make
                // a new stack.
                if (from == to && item.m_stack == stack)
                {
                    break;
                }

                Vector2i cell = emptyCell(to, item);
                if (cell.x < 0 || cell.y < 0 || to.GetItemAt(cell.x, cell.y) != null)
                {
                    break;
                }

                // A partial move means the target would not take it all, and further sizes would
                // fail the same way.
                if (MoveInto(from, item, stack, to, cell) != stack)
                {
                    break;
                }

                done++;
            }

            return done;
        }

        /// <summary>Weapons, tools, shields, utility, misc and trinket items.</summary>
        internal static bool TopFirst(ItemDrop.ItemData item)
        {
            if (item.IsWeapon())
            {
                return true;
            }

            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.Shield
                || type == ItemDrop.ItemData.ItemType.Utility
                || type == ItemDrop.ItemData.ItemType.Misc
                || type == ItemDrop.ItemData.ItemType.Trinket;
        }
    }

    /// <summary>
    /// Sets up the mod's part of the game's split window when the game shows it.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class ShowSplitDialogPatch
    {
        private static MethodBase TargetMethod() => GameHooks.ShowSplitDialog;

        /// <summary>
        /// Not patched at all when a rival owns the split window; the check in the body also covers
        /// switching the mod off while running.
        /// </summary>
        private static bool Prepare() => !Module.SplitWindowStandsAside;

        private static void Postfix(InventoryGui __instance, ItemDrop.ItemData __0, Inventory __1)
        {
            if (!Module.IsOn || Module.SplitWindowStandsAside)
            {
                return;
            }

            Module.Guard("setting up the split window", () => Window.Opened(__instance, __0, __1));
        }
    }

    /// <summary>
    /// Each frame while the split window is open, reads its keys before the game does, and says whether the game's own
    /// reading still runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class UpdateSplitDialogPatch
    {
        private static MethodBase TargetMethod() => GameHooks.UpdateSplitDialog;

        private static bool Prepare() => !Module.SplitWindowStandsAside;

        private static bool Prefix(InventoryGui __instance)
        {
            if (!Module.IsOn || Module.SplitWindowStandsAside)
            {
                return true;
            }

            // The game's own reading runs if the guarded work throws, since the default stays
            // true.
            bool runGame = true;
            Module.Guard("reading the split window's keys", () => runGame = Window.BeforeGameKeys(__instance));
            // False skips the game's own key reading for this frame.
            return runGame;
        }
    }
}
