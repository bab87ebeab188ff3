using System.Reflection;
using HarmonyLib;
using DrareVex.Catalogue;
using UnityEngine;

namespace UseCase;

/// <summary>
/// The placement: once the game has updated the tooltip the pointer is on, the panel is drawn
/// beside it.
/// </summary>
[HarmonyPatch]
internal static class TooltipPlacedPatch
{
    private static MethodBase TargetMethod() { return GameHooks.TooltipLateUpdate; }

    private static void Postfix(UITooltip __instance)
    {
        // Only the tooltip the game currently shows draws a panel; others updating in the same
        // frame are ignored.
        if (!Module.IsOn || __instance != GameHooks.Current()) return;

        Module.Guard("showing the panel beside a tooltip", () =>
        {
            Panel.Follow(__instance);
        });
    }
}

/// <summary>
/// An offering bowl being started: noted as an altar seen.
/// </summary>
[HarmonyPatch]
internal static class AltarLoadedPatch
{
    private static bool Prepare() { return GameHooks.BowlStart != null; }

    private static MethodBase TargetMethod() { return GameHooks.BowlStart; }

    private static void Postfix(OfferingBowl __instance)
    {
        if (!Module.IsOn || !Settings.ShowPanel.Value) return;

        Module.Guard("noting an altar seen", () => Places.Loaded(__instance));
    }
}

/// <summary>
/// A door that asks for a key, being loaded: noted as a locked door seen.
/// </summary>
[HarmonyPatch]
internal static class DoorLoadedPatch
{
    private static bool Prepare() { return GameHooks.DoorAwake != null; }

    private static MethodBase TargetMethod() { return GameHooks.DoorAwake; }

    private static void Postfix(Door __instance)
    {
        // Only doors that ask for a key are noted; others are not locked doors.
        if (!Module.IsOn || !Settings.ShowPanel.Value || __instance == null || __instance.m_keyItem == null) return;

        Module.Guard("noting a locked door seen", () => Places.Loaded(__instance));
    }
}
