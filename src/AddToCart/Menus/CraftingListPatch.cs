/*
 * Hooks the game's crafting list refresh, the chat focus check, and the build menu's grid fill and
 * search through Harmony, and hands each one to CraftingMenu or BuildMenu. The target methods come
 * from MenuHooks; when one of them is null, Prepare returns false and only that patch is skipped.
 * Every patch sends patching errors to MenuGuard.Patching with its menu kind, and what that
 * returns is what Cleanup gives back to Harmony. TypingPatch can only turn a false result into
 * true, never the reverse.
 */
using System;
using System.Reflection;
using DrareVex.Catalogue;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace AddToCart.Menus
{
    // After the game has filled the crafting list; the low priority lets
    // other postfixes run first.
    [HarmonyPatch]
    internal static class CraftingListPatch
    {
        /// <summary>
        /// Harmony calls Prepare before patching, and a false result leaves the game's method
        /// untouched, so a hook that was not found disables only this patch.
        /// </summary>
        private static bool Prepare()
        {
            return MenuHooks.UpdateRecipeList != null;
        }

        private static MethodBase TargetMethod()
        {
            return MenuHooks.UpdateRecipeList;
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(InventoryGui __instance)
        {
            CraftingMenu.AfterRecipeList(__instance);
        }

        /// <summary>
        /// Harmony passes any exception raised while patching to this method; the exception
        /// returned is the one Harmony throws, and null suppresses it.
        /// </summary>
        private static Exception Cleanup(
            MethodBase original, Exception ex, Harmony harmony)
        {
            return MenuGuard.Patching(MenuKind.Crafting, original, ex, harmony);
        }
    }

    // While a menu field holds the keys, chat is reported as having focus,
    // so the game leaves its own key handling alone.
    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    internal static class TypingPatch
    {
        private static void Postfix(ref bool __result)
        {
            // A true result from the game or another postfix is always kept; focus is only added
            // while MenuGuard.CraftingOn is set and the crafting menu holds the keys.
            if (!__result && MenuGuard.CraftingOn && CraftingMenu.HoldsKeys)
            {
                __result = true;
            }
        }

        private static Exception Cleanup(
            MethodBase original, Exception ex, Harmony harmony)
        {
            return MenuGuard.Patching(MenuKind.Crafting, original, ex, harmony);
        }
    }

    // Before and after the build menu fills its piece grid.
    [HarmonyPatch]
    internal static class BuildGridPatch
    {
        private static bool Prepare()
        {
            return MenuHooks.UpdatePieceButtons != null;
        }

        private static MethodBase TargetMethod()
        {
            return MenuHooks.UpdatePieceButtons;
        }

        /// <summary>
        /// The prefix runs before the game fills the grid and the postfix runs after it, so
        /// BeforeFill and AfterFill enclose a single fill.
        /// </summary>
        private static void Prefix()
        {
            BuildMenu.BeforeFill();
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(BuildUi __instance)
        {
            BuildMenu.AfterFill(__instance);
        }

        private static Exception Cleanup(
            MethodBase original, Exception ex, Harmony harmony)
        {
            return MenuGuard.Patching(MenuKind.Build, original, ex, harmony);
        }
    }

    // After the build menu's search has filled the grid.
    [HarmonyPatch]
    internal static class BuildSearchPatch
    {
        private static bool Prepare()
        {
            return MenuHooks.UpdateSearch != null;
        }

        private static MethodBase TargetMethod()
        {
            return MenuHooks.UpdateSearch;
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(BuildUi __instance)
        {
            BuildMenu.AfterSearch(__instance);
        }

        private static Exception Cleanup(
            MethodBase original, Exception ex, Harmony harmony)
        {
            return MenuGuard.Patching(MenuKind.Build, original, ex, harmony);
        }
    }
}
