using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using DrareVex.Chests;
using UnityEngine;

namespace CraftFromChests
{
    // Crafting with what the chests hold: a started craft asks them for its materials, and they count towards its recipes.
    internal static class Crafting
    {
        // How far short of its end the craft's bar is held while the chests are still sending.
        private const float WaitShortOfTheEnd = 0.05f;
        private const string NoLongerCarried = "Couldn't craft it: you no longer carry what it needs. Press Craft again to use the chests.";

        /// <summary>
        /// The one craft being waited on; a new start or a finished consume drops it and marks its
        /// request cancelled.
        /// </summary>
        private static Craft craft;

        /// <summary>
        /// Set by whatever takes the materials during the game's consume, so a refusal is not
        /// reported for a craft that did consume.
        /// </summary>
        internal static bool Consumed;

        /// <summary>Set while the game's crafting consume runs, so what borrows from the chests can tell.</summary>
        internal static bool InDoCrafting { get; private set; }

        /// <summary>The recipe the game's crafting runs for, while <c>DoCrafting</c> runs.</summary>
        internal static Recipe CraftingRecipe { get; private set; }

        /// <summary>The request whose stock counts towards the recipe while the game's crafting runs.</summary>
        internal static Request Consuming { get; private set; }

        /// <summary>Whether the recipe's check failed while the game's crafting ran.</summary>
        internal static bool Refused { get; private set; }

        internal static bool On => Module.IsOn && Settings.CraftFromChests.Value;

        /// <summary>
        /// Called after every consume, even a thrown one, so no flag or request outlives one craft.
        /// </summary>
        internal static void Reset()
        {
            Drop();
            Consuming = null;
            CraftingRecipe = null;
            InDoCrafting = false;
            Refused = false;
        }

        private static void Drop()
        {
            if (craft != null)
            {
                // Cancelled before it is let go, so the request stops sending even though nothing
                // here refers to it any more.
                craft.Request.Cancelled = true;
                craft = null;
            }
        }

        /// <summary>
        /// Drops the request once no craft is running; while one is, the chests that hold what it asked for are kept for it.
        /// </summary>
        internal static void Update()
        {
            if (craft == null) return;

            var gui = InventoryGui.instance;
            // A negative timer means the game is not crafting; the request is then dropped, even
            // while the feature is switched off.
            if (gui == null || GameHooks.Read<float>(GameHooks.CraftTimer, gui) < 0f)
            {
                Drop();
                return;
            }

            if (!On) return;
            // Only the chests that are ready are kept, and only while the feature is on; a
            // finished or cancelled craft releases them by not renewing the claim.
            foreach (var container in craft.Request.Ready) ChestClaims.KeepForCraft(container, Module.Chests);
        }

        /// <summary>
        /// Asks the chests for what a just-started craft needs beyond what the player carries, with the quality, the multi-crafting
        /// amount and the crafting station the game's crafting acts on.
        /// </summary>
        internal static void Started(InventoryGui gui)
        {
            // A new start always replaces the previous request, so two crafts never ask the chests
            // at once.
            Drop();

            var player = Player.m_localPlayer;
            var recipe = GameHooks.Read<Recipe>(GameHooks.CraftRecipe, gui);
            if (player == null || recipe == null) return;
            // With no cost nothing is consumed, so nothing is asked of the chests.
            if (player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;

            var upgradeItem = GameHooks.Read<ItemDrop.ItemData>(GameHooks.CraftUpgradeItem, gui);
            // An upgrade crafts the next quality; a fresh item is quality 1. An item at quality 2
            // gives 3.
            var quality = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;
            // Multi-crafting multiplies every need: a requirement of 5 at an amount of 4 asks for
            // 20.
            var multiplier = GameHooks.Read<bool>(GameHooks.MultiCrafting, gui) ? gui.m_multiCraftAmount : 1;
            var wanted    = new Dictionary<string, int>();
            string onlyKey = null;
            var onlyAmount = 0;

            if (recipe.m_requireOnlyOneIngredient)
            {
                // For a one-of-choices recipe only a single choice is asked for, and nothing at
                // all when the carried already cover one.
                if (!OnlyOneShort(player, recipe, quality, multiplier, out onlyKey, out onlyAmount)) return;
                wanted[onlyKey] = onlyAmount;
            }
            else
            {
                Wants(player, recipe, quality, multiplier, wanted);
            }

            // Nothing to ask for: no request is made, and the bar is not held.
            if (wanted.Count == 0) return;
            craft = new Craft { Recipe = recipe, OnlyOneKey = onlyKey, OnlyOneAmount = onlyAmount,
                                Request = Supply.Start(wanted, null) };
        }

        /// <summary>
        /// Holds the craft's bar short of its end while what it asked for is still on the way. Once the request is finished, the bar
        /// waits only while a chest is still confirming, and for at most six seconds.
        /// </summary>
        internal static void HoldTheBar(InventoryGui gui, Player player, ref float dt)
        {
            if (craft == null) return;
            var finished = craft.Request.Finished;

            if (finished)
            {
                // Finished with no chest still confirming: the bar runs free, and the far wait is
                // reset for any later confirmation.
                if (!ChestClaims.Confirming(craft.Request.Ready, Module.Chests)) { craft.FarWaitSince = -1f; return; }

                // The six-second window starts at the first frame a finished request still waits
                // on a chest; past it the bar is let go.
                if (craft.FarWaitSince < 0f) craft.FarWaitSince = Time.time;
                else if (Time.time - craft.FarWaitSince > 6f) return;
            }

            var timer = GameHooks.Read<float>(GameHooks.CraftTimer, gui);
            if (timer < 0f) return;

            // Example: a bar of 2 seconds stops at 1.95 until the chests are done.
            var length = BarLength(gui, player) - WaitShortOfTheEnd;
            // The step is cut so the timer lands on the held point, never past it, and never goes
            // below zero.
            if (timer + dt >= length) dt = Mathf.Max(0f, length - timer);
        }

        /// <summary>The duration of the craft's bar, the way the game's crafting computes it.</summary>
        private static float BarLength(InventoryGui gui, Player player)
        {
            var station = player.GetCurrentCraftingStation();
            var upgradeItem = GameHooks.Read<ItemDrop.ItemData>(GameHooks.CraftUpgradeItem, gui);
            var quality = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;

            // An upgrader station's bar grows with the quality; otherwise multi-crafting has its
            // own duration.
            var length = station != null && station.m_upgrader
                ? gui.m_upgraderDuration + quality * gui.m_upgraderDurationPerLevel
                : GameHooks.Read<bool>(GameHooks.MultiCrafting, gui) ? gui.m_multiCraftDuration : gui.m_craftDuration;
            // Skill shortens the bar: a factor of 0.5 with a maximum decrease of 0.5 gives 0.75 of
            // the length.
            if (station != null && station.m_craftingSkill != Skills.SkillType.None)
                length *= 1f - player.GetSkillFactor(station.m_craftingSkill) * gui.m_craftDurationSkillMaxDecrease;

            return length;
        }

        /// <summary>
        /// Whether the game's crafting consume should run: the finished request becomes the stock that counts, and for a one-of-choices
        /// recipe the choice asked for is moved into the inventory. False, with a message, when the player no longer has it.
        /// </summary>
        internal static bool BeforeCrafting(InventoryGui gui, Player player)
        {
            // These are set before anything can return, so the recipe check and the finalizer see
            // the state of this consume.
            InDoCrafting = true;
            Consuming = null;
            Consumed = false;
            Refused = false;

            var recipe = GameHooks.Read<Recipe>(GameHooks.CraftRecipe, gui);
            CraftingRecipe = recipe;
            if (recipe == null || player != Player.m_localPlayer) return true;

            // The request's stock counts only for the same recipe, once everything has arrived and
            // the request was not cancelled.
            if (craft != null && craft.Recipe == recipe && craft.Request.Finished && !craft.Request.Cancelled)
            {
                Consuming = craft.Request;
                Consuming.Refresh();
            }

            // The game consumes the first stack of whichever ingredient it finds enough of, so the choice must be carried.
            if (!recipe.m_requireOnlyOneIngredient || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return true;

            var upgradeItem = GameHooks.Read<ItemDrop.ItemData>(GameHooks.CraftUpgradeItem, gui);
            var quality = upgradeItem == null ? 1 : upgradeItem.m_quality + 1;
            var multiplier = GameHooks.Read<bool>(GameHooks.MultiCrafting, gui) ? gui.m_multiCraftAmount : 1;
            // The choice is already carried, so nothing needs moving.
            if (CarriesOnlyOne(player, recipe, quality, multiplier)) return true;

            if (Consuming != null && craft.OnlyOneKey != null)
            {
                var sent = 0;
                // The request is sent on even if the move throws, so what was kept back does not
                // stay held.
                try { sent = Consuming.MoveTo(player.GetInventory(), craft.OnlyOneKey, craft.OnlyOneAmount); }
                finally { Consuming.Send(); }
                // Succeeds only when the move made the carried enough on their own, since the game
                // takes the stack from the inventory.
                if (sent > 0 && CarriesOnlyOne(player, recipe, quality, multiplier)) return true;
            }

            if (craft == null) Messages.Center(NoLongerCarried);
            else Messages.Refused(Consuming ?? craft.Request, "the ingredient");
            // A refused consume clears its own state here, because the game's method does not run.
            InDoCrafting = false;
            Consuming = null;
            CraftingRecipe = null;
            return false;
        }

        /// <summary>Tells of a craft refused for lack of materials, then drops the request.</summary>
        internal static void AfterCrafting()
        {
            var player = Player.m_localPlayer;
            // Reported only when the recipe check failed and nothing was consumed, and the craft
            // was not free.
            if (Refused && !Consumed && player != null && !player.NoCostCheat() && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                if (craft != null) Messages.Refused(craft.Request, "the materials");
                else Messages.Center(NoLongerCarried);
            }

            InDoCrafting = false;
            Consuming = null;
            CraftingRecipe = null;
            Refused = false;
            // The request is dropped after every consume, whether or not it crafted.
            Drop();
        }

        // Whether the carried plus the chests cover a recipe; while the game's crafting runs, only what the request holds counts.
        internal static bool HaveWithChests(Player player, Recipe recipe, int qualityLevel, int amount)
        {
            // Station and DLC checks come first, so the chests never make up for a missing station
            // or DLC.
            if (!player.RequiredCraftingStation(recipe, qualityLevel, true)) return false;

            var dlc = recipe.m_item.m_itemData.m_shared.m_dlc;
            if (dlc.Length > 0 && !global::DLCMan.instance.IsDLCInstalled(dlc)) return false;

            // Outside this craft's consume, and for one-of-choices recipes, the chests' full stock
            // counts.
            if (!InDoCrafting || Consumed || recipe != CraftingRecipe || recipe.m_requireOnlyOneIngredient)
                return Enough(player, recipe, qualityLevel, amount, null);

            // During the consume only the arrived request counts, so the game never takes more
            // than was sent.
            var enough = Consuming != null && Enough(player, recipe, qualityLevel, amount, Consuming);
            if (!enough) Refused = true;
            return enough;
        }

        /// <summary>
        /// Whether what the player carries plus what is in the chests (or what a request holds) covers a recipe's requirements, any
        /// one of them for a one-of-choices recipe.
        /// </summary>
        private static bool Enough(Player player, Recipe recipe, int qualityLevel, int amount, Request held)
        {
            var station   = player.GetCurrentCraftingStation();
            var inventory = player.GetInventory();

            foreach (var requirement in recipe.m_resources)
            {
                // An upgrader station counts only upgrader requirements, and anywhere else only
                // the others.
                if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
                if (station == null && requirement.m_upgraderResource) continue;
                if (!requirement.m_resItem) continue;

                var name   = requirement.m_resItem.m_itemData.m_shared.m_name;
                var need   = requirement.GetAmount(qualityLevel) * amount;
                var chests = 0;

                for (var quality = 1; quality < requirement.m_resItem.m_itemData.m_shared.m_maxQuality + 1; quality++)
                {
                    var key = Stock.KeyAt(name, quality, requirement.m_resItem.m_itemData.m_shared.m_maxQuality);
                    // Counted per quality, not added across qualities, so one stack of a single
                    // quality has to cover the need.
                    var have = inventory.CountItems(name, quality, true) + (held != null ? held.Count(key) : Stock.At(name, quality, requirement.m_resItem.m_itemData.m_shared.m_maxQuality));
                    chests = Mathf.Max(chests, have);
                }

                if (recipe.m_requireOnlyOneIngredient)
                {
                    if (chests >= need) return true;
                }
                else if (chests < need) return false;
            }

            // An all-of recipe that got here met every requirement; a one-of recipe met none of
            // them.
            return !recipe.m_requireOnlyOneIngredient;
        }

        /// <summary>
        /// The first ingredient of a recipe enough of which the carried and the chests hold together, as a stack from the chests' stock.
        /// </summary>
        internal static ItemDrop.ItemData FirstInChests(Player player, Recipe recipe, int qualityLevel, int multiplier, out int amount, out int extraAmount)
        {
            amount = 0;
            extraAmount = 0;

            var station = player.GetCurrentCraftingStation();
            var inventory = player.GetInventory();

            for (var pass = 0; pass < 2; pass++)
            {
                // The second pass, which may take a chest's last one, runs only while that is
                // allowed right now.
                if (pass == 1 && !LastOne.LiftedNow) break;
                foreach (var requirement in recipe.m_resources)
                {
                    if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
                    if (station == null && requirement.m_upgraderResource) continue;
                    if (!requirement.m_resItem) continue;

                    var shared = requirement.m_resItem.m_itemData.m_shared;
                    var need   = requirement.GetAmount(qualityLevel) * multiplier;

                    for (var quality = 1; quality <= shared.m_maxQuality; quality++)
                    {
                        if (inventory.CountItems(shared.m_name, quality, true) + InChests(shared, quality, pass) < need) continue;

                        // A sample stack from the chests stands in for the game's item; a quality
                        // with no sample is skipped.
                        var stack = Stock.Sample(Stock.KeyAt(shared.m_name, quality, shared.m_maxQuality));
                        if (stack == null) continue;

                        amount = need;
                        extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                        return stack;
                    }
                }
            }

            return null;
        }

        /// <summary>The stock of a quality in the chests: on the first pass leaving one in its chest, on the second all of it.</summary>
        private static int InChests(ItemDrop.ItemData.SharedData shared, int quality, int pass)
            => pass == 0
                ? Stock.LeavingOneAt(shared.m_name, quality, shared.m_maxQuality)
                : Stock.At(shared.m_name, quality, shared.m_maxQuality);

        /// <summary>
        /// What a recipe asks of the chests, per stock: for each requirement the carried do not cover, the first quality the chests
        /// make enough of, or else the rest by name.
        /// </summary>
        private static void Wants(Player player, Recipe recipe, int qualityLevel, int multiplier, Dictionary<string, int> wanted)
        {
            var station   = player.GetCurrentCraftingStation();
            var inventory = player.GetInventory();

            foreach (var requirement in recipe.m_resources)
            {
                // A requirement not counted at this station asks for nothing.
                if (!Taking.Counts(requirement, station)) continue;

                var shared = requirement.m_resItem.m_itemData.m_shared;
                var need   = requirement.GetAmount(qualityLevel) * multiplier;
                if (need <= 0) continue;

                string leaveKey = null;
                var leaveAmount = 0;
                var enough      = false;

                for (var pass = 0; pass < 2 && leaveKey == null && !enough; pass++)
                {
                    if (pass == 1 && !LastOne.LiftedNow) break;

                    for (var quality = 1; quality <= shared.m_maxQuality && leaveKey == null; quality++)
                    {
                        var carried = inventory.CountItems(shared.m_name, quality, true);
                        // The carried of one quality cover the need, so nothing is asked for this
                        // requirement.
                        if (carried >= need) { enough = true; break; }
                        if (carried + InChests(shared, quality, pass) < need) continue;

                        leaveKey   = Stock.KeyAt(shared.m_name, quality, shared.m_maxQuality);
                        // Example: a need of 10 with 4 carried asks the chests for 6 of that
                        // quality.
                        leaveAmount = need - carried;
                    }
                }
                if (enough) continue;

                // No single quality is enough: the rest is asked by name and counted across
                // qualities, which the chests may still not fill.
                if (leaveKey == null)
                {
                    leaveKey = shared.m_name;
                    leaveAmount = need - inventory.CountItems(shared.m_name);
                }
                if (leaveAmount <= 0) continue;

                wanted.TryGetValue(leaveKey, out var already);
                // Requirements that share a key add up rather than overwrite each other.
                wanted[leaveKey] = already + leaveAmount;
            }
        }

        /// <summary>Whether the carried alone are enough of any one of the recipe's requirements.</summary>
        private static bool CarriesOnlyOne(Player player, Recipe recipe, int qualityLevel, int multiplier)
        {
            var station   = player.GetCurrentCraftingStation();
            var inventory = player.GetInventory();

            foreach (var requirement in recipe.m_resources)
            {
                if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
                if (station == null && requirement.m_upgraderResource) continue;
                if (!requirement.m_resItem) continue;

                var shared = requirement.m_resItem.m_itemData.m_shared;
                var need   = requirement.GetAmount(qualityLevel) * multiplier;
                // Starts at quality 0, unlike the other loops, and checks every quality up to the
                // maximum.
                for (var quality = 0; quality <= shared.m_maxQuality; quality++)
                    if (inventory.CountItems(shared.m_name, quality, true) >= need) return true;
            }

            return false;
        }

        /// <summary>
        /// Whether a one-of-choices recipe needs the chests, and then the stock and the amount still missing of the first choice the
        /// carried and the chests make enough of.
        /// </summary>
        private static bool OnlyOneShort(Player player, Recipe recipe, int qualityLevel, int multiplier, out string key, out int amount)
        {
            key = null;
            amount = 0;

            if (CarriesOnlyOne(player, recipe, qualityLevel, multiplier)) return false;

            var station    = player.GetCurrentCraftingStation();
            var inventory  = player.GetInventory();

            for (var pass = 0; pass < 2; pass++)
            {
                if (pass == 1 && !LastOne.LiftedNow) break;

                foreach (var requirement in recipe.m_resources)
                {
                    if (station != null && station.m_upgrader != requirement.m_upgraderResource) continue;
                    if (station == null && requirement.m_upgraderResource) continue;
                    if (!requirement.m_resItem) continue;

                    var shared = requirement.m_resItem.m_itemData.m_shared;
                    var need   = requirement.GetAmount(qualityLevel) * multiplier;

                    for (var quality = 1; quality <= shared.m_maxQuality; quality++)
                    {
                        var carried = inventory.CountItems(shared.m_name, quality, true);
                        if (carried + InChests(shared, quality, pass) < need) continue;

                        key    = Stock.KeyAt(shared.m_name, quality, shared.m_maxQuality);
                        amount = need - carried;
                        // The first choice that is enough decides; a carried stock that already
                        // covers it needs nothing from the chests.
                        return amount > 0;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The game's consume of a craft that the request counts towards: what the player doesn't carry of each
        /// requirement is taken from the request's chests, and the game then takes the rest from the inventory.
        /// </summary>
        internal static void ConsumeShort(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (!InDoCrafting || Consuming == null || player != Player.m_localPlayer) return;
            var station = player.GetCurrentCraftingStation();
            try
            {
                foreach (var requirement in requirements)
                {
                    if (!Taking.Counts(requirement, station)) continue;
                    var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    var rest = requirement.GetAmount(qualityLevel) * multiplier - player.GetInventory().CountItems(name);
                    if (rest > 0) Consuming.Remove(name, rest);
                }
            }
            finally
            {
                Consuming.Send();
            }
            Consumed = true;
        }

        /// <summary>A running craft and the request made for it.</summary>
        private sealed class Craft
        {
            internal Recipe Recipe;
            internal Request Request;
            internal string OnlyOneKey;
            internal int OnlyOneAmount;
            /// <summary>
            /// A negative value means the far wait has not started.
            /// </summary>
            internal float FarWaitSince = -1f;
        }
    }

    // A recipe counts as craftable with what the chests hold too.
    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Recipe), typeof(bool), typeof(int), typeof(int))]
    internal static class CountRecipeWithChests
    {
        private static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // A pass from the game, or a discovery check, is left unchanged so that recipes are
            // not discovered from the chests.
            if (__result | discover || !Crafting.On || __instance != Player.m_localPlayer || recipe == null || recipe.m_item == null) return;

            var result = false;
            Module.Guard("counting a recipe's materials in the chests", () => result = Crafting.HaveWithChests(__instance, recipe, qualityLevel, amount));
            __result = result;
        }
    }

    // The game's first required ingredient may come from the chests.
    [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
    internal static class FirstIngredientInChests
    {
        private static void Postfix(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result)
        {
            // Only the player's own inventory is looked at, and never during the consume, where
            // the stock held in the request decides.
            if (__result != null || !Crafting.On || Crafting.InDoCrafting || __instance != Player.m_localPlayer || recipe == null || inventory != __instance.GetInventory()) return;
            if (__instance.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)) return;

            ItemDrop.ItemData found = null;
            var foundAmount = 0;
            var foundExtra  = 0;
            Module.Guard("looking in the chests for a recipe's ingredient", () => found = Crafting.FirstInChests(__instance, recipe, qualityLevel, craftMultiplier, out foundAmount, out foundExtra));

            if (found != null) { __result = found; amount = foundAmount; extraAmount = foundExtra; }
        }
    }

    // A craft started by the button asks the chests for its materials.
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class AskChestsAtTheCraftButton
    {
        private static void Prefix(InventoryGui __instance, out bool __state)
        {
            // Already crafting when the button goes down: another craft is not started by it.
            __state = GameHooks.CraftTimer != null && GameHooks.Read<float>(GameHooks.CraftTimer, __instance) >= 0f;
        }

        private static void Postfix(InventoryGui __instance, bool __state)
        {
            if (__state || GameHooks.CraftTimer == null) return;

            var started = GameHooks.Read<float>(GameHooks.CraftTimer, __instance) >= 0f;
            // Runs of crafts are told about the press even when crafting from chests is off.
            if (Batches.On || Batches.Running)
                Module.Guard("starting a run of crafts", () => Batches.Pressed(__instance, started));
            if (!started || !Crafting.On) return;

            // The request is made only after the game has actually started the timer.
            Module.Guard("asking the chests for a craft's materials", () => { Crafting.Started(__instance); LastOne.Used(LastOneUse.Crafting); });
        }
    }

    // Holds the game's crafting bar while the chests are still sending.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class WaitForTheChests
    {
        private static void Prefix(InventoryGui __instance, Player player, ref float dt)
        {
            if (!Crafting.On || player == null) return;

            var step = dt;
            Module.Guard("holding the crafting bar for the chests", () => Crafting.HoldTheBar(__instance, player, ref step));
            // The cut step is copied back because a ref parameter cannot be captured in the
            // lambda.
            dt = step;
        }
    }

    // The game's consume takes what the player doesn't carry from the chests the craft asked.
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class ConsumeFromHeldChests
    {
        private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (Crafting.On && Crafting.Consuming != null)
                Module.Guard("taking a craft's materials from the chests", () => Crafting.ConsumeShort(__instance, requirements, qualityLevel, multiplier));
        }
    }

    // Around the game's crafting consume.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftFromHeldChests
    {
        private static bool Prefix(InventoryGui __instance, Player player, bool __runOriginal)
        {
            if (!__runOriginal || !Crafting.On) return true;

            var craft = true;
            Module.Guard("crafting from chests", () => craft = Crafting.BeforeCrafting(__instance, player));
            return craft;
        }

        private static void Finalizer()
        {
            // A finalizer runs even when the game's method throws, so the state is always reset
            // here.
            if (Crafting.InDoCrafting || Crafting.Consuming != null) Module.Guard("finishing a craft from chests", Crafting.AfterCrafting);
            Crafting.Reset();
        }
    }
}
