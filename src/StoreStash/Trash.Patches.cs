using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StoreStash;

/// <summary>
/// Keeps the inventory panel open while the trash question shows, and in the frame it closes.
/// </summary>
[HarmonyPatch]
internal static class HoldInventoryOpen
{
    private static bool Prepare() => SortHooks.InventoryUpdate != null;
    private static MethodBase TargetMethod() => SortHooks.InventoryUpdate;

    private static void Prefix(InventoryGui __instance)
    {
        if (!Module.IsOn) return;
        // The panel is kept open for the frame the window closes in, so the same Esc or button
        // press doesn't also close the inventory.
        if (TrashDialog.IsOpen || TrashDialog.ClosedInFrame == Time.frameCount) SortHooks.HoldOpen(__instance);
    }
}
