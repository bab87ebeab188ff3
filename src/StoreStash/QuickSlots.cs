using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace StoreStash;

/// <summary>
/// EquipmentAndQuickSlots, looked for once: its quick slots and equipment sit in rows below the inventory's own, which
/// quick stack, one stack, sorting and the trash can never touch.
/// </summary>
internal static class QuickSlots
{
    internal const string Guid = "randyknapp.mods.equipmentandquickslots";

    internal static void Resolve(List<string> missingOptional)
    {
        if (Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance != null) Module.Log.LogInfo("EquipmentAndQuickSlots is loaded: its rows are left as they are.");
    }
}
