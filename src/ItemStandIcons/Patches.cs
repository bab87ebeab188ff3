using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemStandIcons
{
    /// <summary>
    /// The player's whole inventory, and every other grid the game shows, such as chests.
    /// Low priority, so it runs after most other postfixes.
    /// </summary>
    [HarmonyPatch]
    internal static class GridPatch
    {
        private static bool Prepare()
        {
            return GameHooks.GridUpdateGui != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.GridUpdateGui;
        }

        /// <summary>
        /// Low priority puts this postfix after most others, so marks go on top of what they draw.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(InventoryGrid __instance)
        {
            // Busy is false when there is nothing to mark, so the whole pass is skipped.
            if (!Places.Busy)
            {
                return;
            }

            Module.Guard("marking an inventory", delegate
            {
                Places.AfterGrid(__instance);
            });
        }
    }

    /// <summary>
    /// The hotbar.
    /// </summary>
    [HarmonyPatch]
    internal static class HotbarPatch
    {
        private static bool Prepare()
        {
            return GameHooks.HotbarUpdateIcons != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.HotbarUpdateIcons;
        }

        [HarmonyPriority(Priority.Low)]
        private static void Postfix(HotkeyBar __instance)
        {
            if (!Places.Busy)
            {
                return;
            }

            Module.Guard("marking the hotbar", delegate
            {
                Places.AfterHotbar(__instance);
            });
        }
    }

    /// <summary>
    /// Each recipe row added to the crafting list.
    /// </summary>
    [HarmonyPatch]
    internal static class RecipeListPatch
    {
        private static bool Prepare()
        {
            return GameHooks.AddRecipeToList != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.AddRecipeToList;
        }

        /// <summary>
        /// Runs without the Busy check, unlike most patches here.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            Module.Guard("marking the crafting list", delegate
            {
                Places.AfterAddRecipe(__instance);
            });
        }
    }

    /// <summary>
    /// The recipe the crafting panel has chosen, on every refresh of it.
    /// </summary>
    [HarmonyPatch]
    internal static class ChosenRecipePatch
    {
        private static bool Prepare()
        {
            return GameHooks.UpdateRecipe != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.UpdateRecipe;
        }

        private static void Postfix(InventoryGui __instance)
        {
            if (!Places.Busy)
            {
                return;
            }

            Module.Guard("marking the chosen recipe", delegate
            {
                Places.AfterUpdateRecipe(__instance);
            });
        }
    }

    /// <summary>
    /// One ingredient row on the crafting panel or the build menu's cost panel.
    /// </summary>
    [HarmonyPatch]
    internal static class RequirementPatch
    {
        private static bool Prepare()
        {
            return GameHooks.SetupRequirement != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.SetupRequirement;
        }

        /// <summary>
        /// Positional arguments are used so the patch does not depend on the game's parameter
        /// names.
        /// </summary>
        private static void Postfix(Transform __0, Piece.Requirement __1, bool __result)
        {
            if (!Places.Busy)
            {
                return;
            }

            Module.Guard("marking an ingredient", delegate
            {
                Places.AfterSetupRequirement(__0, __1, __result);
            });
        }
    }

    /// <summary>
    /// Clearing an ingredient row.
    /// </summary>
    [HarmonyPatch]
    internal static class HideRequirementPatch
    {
        private static bool Prepare()
        {
            return GameHooks.HideRequirement != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.HideRequirement;
        }

        private static void Postfix(Transform __0)
        {
            if (!Places.Busy)
            {
                return;
            }

            Module.Guard("clearing an ingredient", delegate
            {
                Places.AfterHideRequirement(__0);
            });
        }
    }

    /// <summary>
    /// The build menu's own cost panel for the chosen piece. Bound only when the game has both the
    /// method and the ingredient rows it fills.
    /// </summary>
    [HarmonyPatch]
    internal static class PieceInfoPatch
    {
        private static bool Prepare()
        {
            return GameHooks.SetupPieceInfo != null && GameHooks.SetupRequirement != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.SetupPieceInfo;
        }

        private static void Postfix(Hud __instance, Piece __0)
        {
            if (!Places.Busy)
            {
                return;
            }

            // This label is what Guard reports if the pass fails.
            Module.Guard("clearing the build panel's station row", delegate
            {
                Places.AfterSetupPieceInfo(__instance, __0);
            });
        }
    }

    /// <summary>
    /// A trader's panel, after the game has filled its list.
    /// </summary>
    [HarmonyPatch]
    internal static class TraderPatch
    {
        private static bool Prepare()
        {
            return GameHooks.FillStoreList != null;
        }

        private static MethodBase TargetMethod()
        {
            return GameHooks.FillStoreList;
        }

        /// <summary>
        /// Runs without the Busy check, like the crafting list patch.
        /// </summary>
        private static void Postfix(StoreGui __instance)
        {
            Module.Guard("marking the trader's list", delegate
            {
                Places.AfterFillStore(__instance);
            });
        }
    }
}
