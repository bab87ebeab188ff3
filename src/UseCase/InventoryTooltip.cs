using System.Reflection;
using HarmonyLib;
using DrareVex.Catalogue;
using UnityEngine;

namespace UseCase;

// ---------------------------------------------------------------- The screens
//
// Where the game builds a tooltip, what it is about is noted for the panel.

/// <summary>
/// The game's own item tooltip: notes which item it is about.
/// </summary>
[HarmonyPatch]
internal static class InventoryTooltipPatch
{
    private static MethodBase TargetMethod() { return GameHooks.CreateItemTooltip; }

    private static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        // Items with no shared data carry no name to note.
        if (!Module.IsOn || !Settings.ShowPanel.Value || item?.m_shared == null) return;
        Sources.Note(tooltip, item.m_shared.m_name, Where.Inventory);
    }
}

/// <summary>
/// The cost tooltips: what a recipe in the crafting menu asks for, and the requirements a
/// build piece asks for.
/// </summary>
[HarmonyPatch]
internal static class CostTooltipPatch
{
    private static MethodBase TargetMethod() { return GameHooks.SetupRequirement; }

    private static void Postfix(Transform elementRoot, Piece.Requirement req, bool __result)
    {
        // Only requirements the game actually set up are noted; a false result leaves the element
        // hidden or stale.
        if (!__result || !Module.IsOn || !Settings.ShowPanel.Value ||
            req?.m_resItem == null || elementRoot == null) return;

        var tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip == null) return;

        // Which Hud list the element belongs to decides whether it is a build cost or a crafting
        // cost, and so which setting and pin rule apply.
        Sources.Note(tooltip, req.m_resItem.m_itemData.m_shared.m_name,
                     IsBuildPanel(elementRoot) ? Where.BuildCost : Where.CraftingCost);
    }

    /// <summary>Whether the element is one of the requirement items the Hud shows for a build piece.</summary>
    private static bool IsBuildPanel(Transform elementRoot)
    {
        var panel = Hud.instance != null ? Hud.instance.m_requirementItems : null;
        if (panel == null) return false;

        foreach (var req in panel)
            if (req != null && req.transform == elementRoot) return true;
        return false;
    }
}

/// <summary>
/// The trader's tooltips: the store's trader and rows are read through <c>GameHooks</c>, and each
/// row is noted with the ware it offers.
/// </summary>
[HarmonyPatch]
internal static class TraderTooltipPatch
{
    private static bool Prepare() { return GameHooks.FillList != null; }

    private static MethodBase TargetMethod() { return GameHooks.FillList; }

    private static void Postfix(StoreGui __instance)
    {
        if (!Module.IsOn || !Settings.ShowPanel.Value) return;

        Module.Guard("noting the trader's wares", () =>
        {
            var trader = GameHooks.StoreTrader(__instance);
            var rows = GameHooks.StoreItems(__instance);
            if (trader == null || rows == null) return;

            var wares = trader.GetAvailableItems();
            // Rows and wares are paired by position, and only as far as the shorter list goes.
            for (int i = 0; i < rows.Count && i < wares.Count; i++)
            {
                var tooltip = rows[i] != null ? rows[i].GetComponent<UITooltip>() : null;
                if (wares[i]?.m_prefab != null)
                    Sources.Note(tooltip, wares[i].m_prefab.m_itemData.m_shared.m_name, Where.Trader);
            }
        });
    }
}
