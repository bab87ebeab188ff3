using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace CraftFromChests
{
    // Turns the craft button into a set of crafts run one after the other - as many as the player
    // asked, made from the chests too. Each craft goes through the game's own press, in whole
    // batches of the game's multiplier while enough is left and the batch can be made, and in
    // single crafts for the rest. A run ends when the number is reached, when the selection or
    // the station changes, or when even one more craft can't be made.
    //
    // A batch's crafting skill raise is split into one raise per craft (BatchMath.SplitRaise).
    internal static class Batches
    {
        // The message shown when even one craft won't go
        private const string OutOfMaterials = "out of materials";

        // The run the player asked for and how far it has come. Null when no run is on.
        private sealed class Run
        {
            internal RunTally Tally;
            internal Recipe Recipe;
            internal CraftingStation Station;
            internal int Variant;
            internal int InBar;           // the craft the game is making for us right now, 0 between crafts
            internal bool PressNext;      // our press, due as soon as the game is done
            internal bool Watching;       // the craft in the bar, still allowed to come out empty
            internal int CountBefore;
        }

        private static Run run;
        private static int amount = 1;
        private static bool pressing;                   // inside our own FireCraft, so the prefix steps aside
        private static int lastWheelFrame;              // one wheel step is one frame
        private static Recipe lastTarget;               // what the number was chosen for
        private static int lastVariant = -1;
        private static Recipe makeableRecipe;
        private static CraftingStation makeableStation;
        private static int makeableMost;                // the topmost the cap asked for, when counted
        private static int makeableCount = 1;
        private static float makeableUntil;             // until when the counted cap is reused (MakeableSoon)

        // The skill a run's base craft levels and how many crafts were asked - DoCrafting's last word before it says Raise
        private static Skills.SkillType splitSkill;
        private static int splitInto;
        private static bool splitting;                  // inside BatchMath.SplitRaise's five raises

        // One press from us Shift may not turn into the game's own - x5 would run under the one label
        internal static bool HidingBatchButtons;

        /// <summary>
        /// OursStandsAside turns the feature off whenever the other multicraft takes over.
        /// </summary>
        internal static bool On => Module.IsOn && GameHooks.Batches
            && Settings.Batches.Value && !OtherMulticraft.OursStandsAside;
        internal static int Amount => run != null ? run.Tally.Remaining : amount;
        internal static bool Running => run != null;
        // Whether the next crafting skill raise may be split into single steps
        internal static bool SplitArmed => splitSkill != 0 && !splitting;

        // What the number may climb to: the Most amount ceiling, cut back to what the stock can
        // make. Amount never counts up to it; Makeable + BatchMath.Most do.
        internal static int Ceiling
        {
            get
            {
                int most = Settings.MostAmount.Value;
                Player player = Player.m_localPlayer;
                Recipe recipe = Target(InventoryGui.instance, player);
                return recipe == null ? most : Mathf.Clamp(MakeableSoon(player, recipe, most), 1, most);
            }
        }

        internal static void Reset()
        {
            run = null;
            amount = 1;
            pressing = false;
            HidingBatchButtons = false;
            splitSkill = 0;
            splitting = false;
            lastTarget = null;
            lastVariant = -1;
            makeableRecipe = null;
        }

        // True when the press left would be one we should make into a run: the number is on
        // and what is selected is unclaimed. When it isn't, our patch (and the panel) step
        // aside and the game's own x5 math runs as before.
        internal static bool PressMakesARun(InventoryGui gui)
        {
            // A press already in a run, or one of our own, always belongs to it, even after the
            // setting is switched off mid-run.
            return pressing || run != null || On && amount > 1 && Target(gui, Player.m_localPlayer) != null;
        }

        // The recipe the craft button would make next: a recipe selected in the craft tab, no
        // upgrade item, and no upgrader station
        internal static Recipe Target(InventoryGui gui, Player player)
        {
            if (gui == null || player == null || !InventoryGui.IsVisible() || !gui.InCraftTab()) return null;
            object selected = GameHooks.SelectedRecipe.GetValue(gui);
            Recipe recipe = (Recipe)GameHooks.SelectedRecipeRecipe.GetValue(selected);
            if (recipe == null || recipe.m_item == null) return null;
            // A selected upgrade item means the button upgrades rather than crafts, so there is no
            // run.
            if (GameHooks.SelectedRecipeItem.GetValue(selected) != null) return null;
            CraftingStation station = player.GetCurrentCraftingStation();
            return station != null && station.m_upgrader ? null : recipe;
        }

        // Whether our panel and its number should show: the craft button is visible, no run is
        // on, and there is a recipe a run could be made of
        internal static bool PanelWanted(InventoryGui gui)
        {
            if (!On || run != null || gui == null || gui.m_craftButton == null
                || !gui.m_craftButton.gameObject.activeInHierarchy) return false;
            return Target(gui, Player.m_localPlayer) != null;
        }

        // The number the highlights and the button's craft count multiply: what is left of
        // the run for its own recipe, the game's own number every other time
        internal static int LabelMultiplier(int gameMultiplier)
        {
            if (!On || !Settings.WholeAmount.Value) return gameMultiplier;
            int left = Amount;
            if (left <= 1) return gameMultiplier;
            Recipe selected = Target(InventoryGui.instance, Player.m_localPlayer);
            return selected != null && (run == null || run.Recipe == selected) ? left : gameMultiplier;
        }

        // One step up or down, by one or by five, and the Most key reads the stock
        internal static void Change(int direction, bool mostOrOne)
        {
            // A run's number was fixed at its first craft - changing it mid-way changes nothing
            if (!On || run != null) return;

            int most = Settings.MostAmount.Value;
            if (mostOrOne || Settings.Held(Settings.MostKey.Value))
            {
                if (direction < 0) { amount = 1; return; }
                Player player = Player.m_localPlayer;
                Recipe recipe = Target(InventoryGui.instance, player);
                // With no recipe selected, Most falls back to 1.
                amount = BatchMath.Most(recipe == null ? 1 : Makeable(player, recipe, most), most);
                return;
            }
            int wanted = BatchMath.Step(amount, direction, Settings.Held(Settings.StepFiveKey.Value),
                Settings.StepsOnFives.Value, most);
            // Up only to the stock: the cap is where going on would ask for a craft that won't be
            // paid for
            amount = direction > 0 ? Mathf.Min(wanted, Mathf.Max(amount, Ceiling)) : wanted;
        }

        // The amount belongs to one recipe and one variant of it: choosing another starts the
        // number over at 1, and a number above what the stock can make comes down to it
        private static void FollowSelection(InventoryGui gui, Player player)
        {
            Recipe recipe = Target(gui, player);
            int variant = recipe == null ? -1 : GameHooks.Read<int>(GameHooks.SelectedVariant, gui);
            if (recipe != lastTarget || variant != lastVariant)
            {
                lastTarget = recipe;
                lastVariant = variant;
                amount = 1;
                return;
            }
            if (amount > 1 && recipe != null)
            {
                int most = Settings.MostAmount.Value;
                // Amount is only lowered here, never raised. The counted cap is clamped to
                // 1..most, so amount stays at least 1.
                amount = Mathf.Min(amount, Mathf.Clamp(MakeableSoon(player, recipe, most), 1, most));
            }
        }

        // The makeable count, reused for a short while as long as the recipe, the station and
        // the ceiling stay the same
        private static int MakeableSoon(Player player, Recipe recipe, int most)
        {
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();
            if (recipe != makeableRecipe || station != makeableStation || most != makeableMost
                || Time.unscaledTime >= makeableUntil)
            {
                makeableRecipe = recipe;
                makeableStation = station;
                makeableMost = most;
                makeableCount = Makeable(player, recipe, most);
                // A quarter-second before counting again
                makeableUntil = Time.unscaledTime + 0.25f;
            }
            return makeableCount;
        }

        // Per frame, always - the inventory can change without any input of the player's
        internal static void Update()
        {
            if (run == null && !On) return;
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (run != null)
            {
                // Leaving the inventory, the player or the setting ends the run silently, without
                // a stop message.
                if (!On || gui == null || player == null || !InventoryGui.IsVisible()) EndRun(null);
                else FollowRun(gui, player);
            }
            else if (gui != null && player != null) FollowSelection(gui, player);

            // Over the batch panel, the wheel is the number's too - and a single notch must be
            // a single step, so a step counts once in a few frames
            if (!On || !BatchPanel.Hovered || !BatchPanel.Showing) return;
            float wheel = ZInput.GetMouseScrollWheel();
            // Frames within 2 of the last counted notch are dropped. A wheel that reports over
            // several frames still moves the number by one.
            if (wheel == 0f || Time.frameCount - lastWheelFrame <= 2) return;
            lastWheelFrame = Time.frameCount;
            Change(wheel > 0f ? 1 : -1, false);
        }

        // The run follows the bar: once a craft is done the next press is ours, and the run
        // ends with a craft that stopped or with a selection that changed
        private static void FollowRun(InventoryGui gui, Player player)
        {
            float timer = GameHooks.Read<float>(GameHooks.CraftTimer, gui);
            if (run.InBar > 0)
            {
                // A craft stopped before it finished only shows in the timer
                if (timer < 0f && !run.Watching) EndRun(null);
                return;
            }
            // The next press waits until the timer goes below zero, that is, until the game has no
            // craft in progress.
            if (!run.PressNext || timer >= 0f) return;
            // The bar is settled: the next craft is ours, or the claim ended. Our press goes
            // through the game's own OnCraftPressed - whose prefix sees us and steps aside
            if (Target(gui, player) != run.Recipe || player.GetCurrentCraftingStation() != run.Station
                || GameHooks.Read<int>(GameHooks.SelectedVariant, gui) != run.Variant)
            { EndRun(null); return; }
            string why = CannotCraftOne(player, run.Recipe);
            if (why != null) { EndRun(why); return; }
            run.PressNext = false;
            pressing = true;
            // The flag must be up before the invoke. The prefix and PressMakesARun read it, so the
            // press becomes a run step and not the game's own x5.
            try { GameHooks.CraftPressed.Invoke(gui, null); }
            finally { pressing = false; }
        }

        // The game's own path into OnCraftPressed - started is whether it made it to the
        // recipe check. A press of ours that didn't start ends the run
        internal static void Pressed(InventoryGui gui, bool started)
        {
            if (!started)
            {
                // Only our own press ending early ends the run. A player's press that fails its
                // check leaves the run alone.
                if (pressing && run != null) EndRun(null);
                return;
            }
            Player player = Player.m_localPlayer;
            Recipe recipe = GameHooks.Read<Recipe>(GameHooks.CraftRecipe, gui);
            ItemDrop.ItemData upgradeItem = GameHooks.Read<ItemDrop.ItemData>(GameHooks.CraftUpgradeItem, gui);
            if (run == null)
            {
                // A run starts only from a press the player made, for more than one craft, and for
                // the recipe the craft tab shows now.
                if (!On || pressing || amount <= 1 || upgradeItem != null || recipe == null
                    || player == null || Target(gui, player) != recipe) return;
                run = new Run { Tally = new RunTally(amount), Recipe = recipe,
                    Station = player.GetCurrentCraftingStation(),
                    Variant = GameHooks.Read<int>(GameHooks.CraftVariant, gui) };
            }
            // A press for something other than the run's recipe ends it
            else if (recipe != run.Recipe || upgradeItem != null || player == null) { EndRun(null); return; }

            // Batch math: whole batches while a whole batch is left
            // and can be made, single crafts for the last ones
            int multiply = gui.m_multiCraftAmount;
            // A batch is only tried while at least a whole batch is left. With 4 left and a
            // multiplier of 5, CanBatch is never asked and the run goes one by one.
            bool batchOnThisStep = Settings.BatchesOfFive.Value && multiply > 1 && run.Tally.Remaining >= multiply;
            int next = BatchMath.NextSize(run.Tally.Remaining, multiply,
                Settings.BatchesOfFive.Value, batchOnThisStep && CanBatch(gui, player, recipe, multiply));
            // Setting the game's multi-craft flag after the game read its own input decides the
            // size of this press. For example, with 7 remaining and a multiplier of 5, the first
            // press is a batch of 5, and the next two go as singles.
            GameHooks.MultiCrafting.SetValue(gui, next > 1);
            run.InBar = next;
            run.PressNext = false;
        }

        // The game's own path into OnCraftCancelPressed - the run ends where it stands
        internal static void Cancelled() => EndRun(null);

        // Just before DoCrafting: the skill a batch levels is named for the split raise, and the
        // run's craft in the bar is watched until it is over
        internal static void BeforeCraft(InventoryGui gui, Player player, bool crafts)
        {
            Recipe recipe = GameHooks.Read<Recipe>(GameHooks.CraftRecipe, gui);
            bool multiplies = GameHooks.Read<bool>(GameHooks.MultiCrafting, gui);
            // The split skill is cleared on every craft. A raise armed by an earlier craft can
            // never split a later, unrelated raise.
            splitSkill = default(Skills.SkillType);
            if (crafts && multiplies && Module.IsOn && Settings.SkillWhole.Value
                && recipe != null && recipe.m_craftingStation != null
                && recipe.m_craftingStation.m_craftingSkill != default(Skills.SkillType)
                && gui.m_multiCraftAmount > 1)
            {
                splitSkill = recipe.m_craftingStation.m_craftingSkill;
                splitInto = gui.m_multiCraftAmount;
            }
            if (run == null || run.InBar == 0 || recipe != run.Recipe || player == null) return;
            // Watching is set only here, for a craft of the run's recipe. A craft that never
            // reaches DoCrafting leaves it false, so FollowRun's timer check can end the run.
            run.Watching = true;
            // The count before the craft is what AfterCraft compares against. Items added by
            // anything else in the same frame would count as made.
            run.CountBefore = player.GetInventory().CountItems(recipe.m_item.m_itemData.m_shared.m_name, -1, false);
        }

        // Just after DoCrafting: a craft that added items counts toward the run, one that
        // added nothing ends it
        internal static void AfterCraft(Player player)
        {
            // The split is disarmed right after the craft, so a raise from outside DoCrafting
            // keeps the game's own form.
            splitSkill = default(Skills.SkillType);
            if (run == null || !run.Watching) return;
            run.Watching = false;
            int made = run.InBar;
            run.InBar = 0;
            // Made goes by the craft in the bar, not by how many items arrived. A batch whose
            // stack merged or rounded still counts as InBar crafts.
            if (player == null || player.GetInventory().CountItems(run.Recipe.m_item.m_itemData.m_shared.m_name, -1, false) <= run.CountBefore)
            {
                // A craft came out empty: the reason is told when it can be named
                EndRun(player == null ? null :
                    CannotCraftOne(player, run.Recipe) ?? (NoRoom(player, run.Recipe) ? "no room in your inventory" : "a craft didn't happen"));
                return;
            }
            if (run.Tally.Made(made)) run.PressNext = true;
            else EndRun(null);
        }

        // True when the raise is the batch's named skill and splits into more than one step:
        // the game's own raise stands down and RaiseInSteps does the steps
        internal static bool ClaimRaise(Skills.SkillType skill, float factor)
        {
            if (splitting || splitSkill == default || skill != splitSkill) return false;
            // It is disarmed before splitting, so only the first matching raise after a batch is
            // split.
            splitSkill = default(Skills.SkillType);
            // A factor of 0 or less keeps one raise (SplitRaise returns 1), so the game's own
            // raise goes through.
            return BatchMath.SplitRaise(factor, splitInto, out _) > 1;
        }

        // The batch's raise as one raise per craft
        internal static void RaiseInSteps(Skills skills, Skills.SkillType skill, float factor)
        {
            int steps = BatchMath.SplitRaise(factor, splitInto, out float each);
            splitting = true;
            // The guard flag stops these raises from being claimed again by the same prefix.
            try { for (int i = 0; i < steps; i++) skills.RaiseSkill(skill, each); }
            finally { splitting = false; }
        }

        private static void EndRun(string why)
        {
            if (run == null) return;
            RunTally tally = run.Tally;
            run = null;
            // Keeping what was asked for is what that setting means
            amount = Settings.KeepAmount != null && Settings.KeepAmount.Value ? Mathf.Max(1, tally.Start) : 1;
            if (why != null && Settings.StopMessage.Value)
                Messages.TopLeft($"Crafting stopped after {tally.Done} of {tally.Start}: {why}.");
        }

        // Why not even one more craft can be made: the station can't be used, or the materials
        // are short - null when one craft would go
        private static string CannotCraftOne(Player player, Recipe recipe)
        {
            CraftingStation station = recipe.GetRequiredStation(1);
            CraftingStation current = player.GetCurrentCraftingStation();
            if (station != null && (current == null || !current.CheckUsable(player, false)))
                return "the station can't be used";
            // A free craft never reports missing materials, even when the inventory holds none.
            if (!Free(player) && !player.HaveRequirements(recipe, false, 1))
                return OutOfMaterials;
            return null;
        }

        // No room in the inventory for one craft's result
        private static bool NoRoom(Player player, Recipe recipe) =>
            !player.GetInventory().CanAddItem(recipe.m_item.gameObject, Mathf.Max(1, recipe.m_amount));

        // Free means the game itself skips the material check - NoCostCheat covers it, and so
        // does the no craft cost global key
        private static bool Free(Player player) =>
            player.NoCostCheat() || (UnityEngine.Object)ZoneSystem.instance != (UnityEngine.Object)null
            && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);

        // A batch goes out when the materials cover the whole batch and the result - with the
        // crafting bonus the station may add - still fits in the inventory
        private static bool CanBatch(InventoryGui gui, Player player, Recipe recipe, int batch)
        {
            // The requirements are checked for the whole batch, not per craft.
            if (!Free(player) && !player.HaveRequirements(recipe, false, 1, batch)) return false;
            Inventory inventory = player.GetInventory();
            int output;
            if (recipe.m_requireOnlyOneIngredient)
            {
                int reqIndex, amount;
                if (player.GetFirstRequiredItem(inventory, recipe, 1, out reqIndex, out amount, batch) == null)
                    return false;
                ItemDrop.ItemData requiredItem;
                output = recipe.GetAmount(1, out amount, out requiredItem, batch);
            }
            else output = recipe.m_amount * batch;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null && station.m_craftingSkill != default(Skills.SkillType)
                && recipe.m_item.m_itemData.m_shared.m_maxStackSize > 1)
                output += BatchMath.MostBonus(batch, gui.m_craftBonusAmount);
            // At least 1 is checked, so a result of 0 still needs room for one item.
            return inventory.CanAddItem(recipe.m_item.gameObject, Mathf.Max(1, output));
        }

        // The largest number of crafts the stock makes, up to most - or one when none can be
        // made, the count the game's own highlight and label show then
        private static int Makeable(Player player, Recipe recipe, int most)
        {
            if (player == null) return 1;
            // A free craft takes no materials at all: the most is what it can make
            if (Free(player)) return most;
            // When even one craft can't be paid for, 1 is returned, not 0, to match the game's own
            // label.
            if (!player.HaveRequirements(recipe, false, 1)) return 1;

            if (recipe.m_requireOnlyOneIngredient) return OnlyOneMakeable(player, recipe, most);

            // Every other recipe: the largest count the requirements meet, found by a search
            // bounded by most
            int known = 1, unknown = Mathf.Max(1, most);
            while (known < unknown)
            {
                // The midpoint rounds up, so the search always moves. For example, with known=1
                // and unknown=2 it tries n=2, and ends with 1 or 2.
                int n = (known + unknown + 1) / 2;
                if (player.HaveRequirements(recipe, false, 1, n)) known = n;
                else unknown = n - 1;
            }
            return known;
        }

        // One material makes any craft: the number is the sum of what each known material
        // delivers, counted in the inventory and - while crafting from chests is on - in the
        // stock, up to most
        private static int OnlyOneMakeable(Player player, Recipe recipe, int most)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            Inventory inventory = player.GetInventory();
            bool stocking = Crafting.On;
            int count = 0;
            foreach (Piece.Requirement need in recipe.m_resources)
            {
                if (need == null || need.m_resItem == null) continue;
                // Only the materials that fit the station are counted: upgrader resources at an
                // upgrader, the others elsewhere.
                if (station != null ? station.m_upgrader != need.m_upgraderResource :
                    need.m_upgraderResource) continue;
                string name = need.m_resItem.m_itemData.m_shared.m_name;
                int amount = need.GetAmount(1);
                if (amount <= 0 || !player.IsKnownMaterial(name)) continue;
                int stockOf = inventory.CountItems(name, -1, true);
                if (stocking) stockOf += Stock.Of(name);
                // Whole crafts only. For example, 7 of a material needing 3 adds 2.
                count += stockOf / amount;
                // Enough for the most: the remaining materials add nothing
                if (count >= most) return most;
            }
            return Mathf.Max(1, count);
        }
    }

    // While a run's press goes through OnCraftPressed, the game's own batch buttons read as not
    // pressed, so Shift can't turn the press into the game's own x5
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class ShiftIsTheRunsOwn
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(InventoryGui __instance)
        {
            if (!Module.IsOn && !Batches.Running) return;
            Module.Guard("starting a run of crafts", () =>
            {
                if (Batches.PressMakesARun(__instance))
                {
                    Batches.HidingBatchButtons = true;
                    // The game's cached batch-button touch flag is cleared too. TouchMultiCrafting
                    // may be absent, so it is only set when found.
                    GameHooks.TouchMultiCrafting?.SetValue(__instance, false);
                }
            });
        }

        /// <summary>
        /// This runs even when OnCraftPressed throws, so the buttons never stay hidden past one
        /// press.
        /// </summary>
        private static void Finalizer() => Batches.HidingBatchButtons = false;
    }

    // The batch buttons read as not pressed while HidingBatchButtons is on; anything else is
    // left alone
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) })]
    internal static class HideTheBatchButtons
    {
        private static bool Prefix(string name, ref bool __result)
        {
            // Only the two batch button names are hidden, and only during the press.
            if (!Batches.HidingBatchButtons || name != "AltPlace" && name != "JoyLStick") return true;
            __result = false;
            return false;
        }

        // When this patch can't be applied, it alone stays down for the session and the
        // logger says so
        private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, HarmonyLib.Harmony harmony)
        {
            if (ex == null) return null;
            // Each step has its own try, so a failed unpatch still logs. Returning null swallows
            // the error and lets the other patches stay.
            try { if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id); }
            catch (Exception) { }
            try { Module.Log.LogWarning("Couldn't keep Shift from the game's own x5 at a run's press of Craft: with Shift held, a run's " +
                $"craft can be the game's x5 or refused when five won't fit.\n{ex}"); }
            catch (Exception) { }
            return null;
        }
    }

    // Cancel stops the run where it stands - see Batches.Cancelled
    [HarmonyPatch(typeof(InventoryGui), "OnCraftCancelPressed")]
    internal static class EndTheRunAtCancel
    {
        private static void Prefix()
        {
            if (Batches.Running) Module.Guard("ending a run of crafts", Batches.Cancelled);
        }
    }

    // Each craft is watched around DoCrafting: Batches.BeforeCraft before it, Batches.AfterCraft
    // after it
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class FollowEachCraft
    {
        /// <summary>
        /// This runs late among the prefixes. __runOriginal then says whether an earlier prefix let
        /// the craft go.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(InventoryGui __instance, Player player, bool __runOriginal)
        {
            if (Module.IsOn) Module.Guard("following a run of crafts",
                () => Batches.BeforeCraft(__instance, player, __runOriginal));
        }

        private static void Finalizer() => Module.Guard("following a run of crafts",
            () => Batches.AfterCraft(Player.m_localPlayer));
    }

    // A batch's raise of the station's skill comes as one raise per craft (BatchMath.SplitRaise).
    // Everything else keeps the game's own raise
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) })]
    internal static class KeepTheSkillWhole
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            if (!Batches.SplitArmed || !Module.IsOn) return true;
            bool go = true;
            Module.Guard("raising a crafting skill in single steps", () =>
            {
                if (Batches.ClaimRaise(skillType, factor))
                {
                    go = false;
                    Batches.RaiseInSteps(__instance, skillType, factor);
                }
            });
            return go;
        }
    }

    // The run's arithmetic, apart from the game's UI
    internal static class BatchMath
    {
        // The next craft's batch size - 0 when nothing is left: a whole batch when batches are on,
        // a whole batch is left and it can be made, a single craft otherwise
        internal static int NextSize(int remaining, int batchSize, bool batchesOn, bool batchPossible)
        {
            if (remaining <= 0) return 0;
            return batchesOn && batchSize > 1 && remaining >= batchSize && batchPossible
                ? batchSize : 1;
        }

        // The ask split the way a run plays it: whole batches and what is left of them by hand
        internal static (int batches, int singles) Split(int amount, int batchSize)
        {
            if (amount <= 0) return (0, 0);
            if (batchSize <= 1) return (0, amount);
            // For example, 12 with a batch of 5 gives (2, 2).
            return (amount / batchSize, amount % batchSize);
        }

        // One press on Up/Down: in steps of one or five, except the fives snap to the next
        // multiple of 5 - the first press after 3 reaches 5
        internal static int Step(int amount, int direction, bool five, bool snap, int most)
        {
            most = Math.Max(1, most);
            if (direction == 0) return Clamp(amount, 1, most);
            int result = five && snap
                ? (direction > 0 ? (amount / 5 + 1) * 5 : ((amount - 1) / 5) * 5)
                : amount + Math.Sign(direction) * (five ? 5 : 1);
            return Clamp(result, 1, most);
        }

        // What the Most key asks: as many as the stock can make, within 1 and most
        internal static int Most(int makeable, int most) => Clamp(makeable, 1, Math.Max(1, most));

        // A batch's skill raise said as the steps it is: one equal share per craft. A lone craft
        // keeps the game's own one raise
        internal static int SplitRaise(float value, int batchSize, out float each)
        {
            if (batchSize <= 1 || value <= 0f) { each = value; return 1; }
            // Each craft's share is the batch's raise divided by its size. For example, 1.0 over 5
            // crafts is 0.2 five times.
            each = value / batchSize;
            return batchSize;
        }

        // The most crafting bonus a batch can add on top of its result: the bonus amount times
        // 1 + 2 + ... + batchSize
        internal static int MostBonus(int batchSize, int bonusAmount) =>
            batchSize > 0 && bonusAmount > 0 ? bonusAmount * batchSize * (batchSize + 1) / 2 : 0;

        private static int Clamp(int value, int low, int high)
            => value < low ? low : value > high ? high : value;
    }

    // Crafts asked, crafts made - Made says whether the run carries on
    internal sealed class RunTally
    {
        internal RunTally(int amount)
        {
            Start = amount;
            Remaining = amount;
        }

        internal int Start { get; }
        internal int Remaining { get; private set; }
        internal int Done { get; private set; }

        // True while there is something left to go for
        internal bool Made(int size)
        {
            // Zero or a negative size changes nothing and only reports whether the run goes on.
            if (size <= 0) return Remaining > 0;
            Done += size;
            // Done can pass Start when a batch is larger than what was left, but Remaining never
            // goes below 0.
            Remaining = Math.Max(0, Remaining - size);
            return Remaining > 0;
        }
    }
}
