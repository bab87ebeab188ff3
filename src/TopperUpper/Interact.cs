/*
 * Harmony prefixes that stop the game's own interaction with a fed object while that object's
 * Topper-Upper key is held. They also stop a chest from opening while the local player is linking
 * a station's chests. Each prefix asks Interact.Skip or SkipChest. On yes it sets the result to
 * false and returns false, which skips the game's method; on no it returns true and the game acts
 * as usual. Only the local player's use is affected, and nothing is affected while the mod is off.
 */
using HarmonyLib;
using UnityEngine;

namespace TopperUpper;

/// <summary>
/// Keeps the game from acting on its own use key while the Topper-Upper key is held on an
/// object the mod feeds, and keeps a chest from opening while a station's chests are being
/// linked.
/// </summary>
internal static class Interact
{
    /// <summary>Whether the local player's interaction with this object is to be skipped: the
    /// mod is on, the object can be toggled, and its Topper-Upper key is held.</summary>
    internal static bool Skip(MonoBehaviour component, Humanoid user)
    {
        // Other players' or creatures' interactions are never held back.
        if (!Module.IsOn || user == null || !ReferenceEquals(user, Player.m_localPlayer)) { return false; }

        bool skip = false;

        // skip starts false, so if the guarded check never sets it, the game's interaction goes
        // ahead.
        Module.Guard("keeping the game's E from acting while the key is held", () =>
        {
            Fed fed = Registry.Of(component);

            // Only objects that Marks.Toggleable accepts are held back. A light checks the light
            // key and a station the station key, and Held needs every modifier down along with the
            // main key.
            skip = fed != null && Marks.Toggleable(fed)
                   && Keys.Held(fed.IsLight ? Settings.LightKey.Value : Settings.StationKey.Value);
        });

        return skip;
    }

    /// <summary>Whether the local player is linking a station's chests right now, so a chest
    /// the game would open is picked instead.</summary>
    internal static bool SkipChest(Humanoid user)
    {
        // The linking state alone decides this: any chest the local player uses while
        // Links.Linking is set is not opened, whatever key is down.
        return Module.IsOn && user != null && ReferenceEquals(user, Player.m_localPlayer)
               && Links.Linking != null;
    }
}

/// <summary>A chest isn't opened while a station's chests are being linked.</summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
internal static class ChestNotOpenedWhileLinking
{
    /// <summary>
    /// Priority.First and HarmonyBefore order this prefix ahead of other prefixes on
    /// Container.Interact, so the skip is set before they run.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("shudnal.MyLittleUI")]
    private static bool Prefix(Humanoid __0, ref bool __result)
    {
        if (!Interact.SkipChest(__0)) { return true; }

        // A false result tells the caller that no interaction happened.
        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
internal static class FireNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Fireplace __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}

/// <summary>
/// The smelter's switch handlers take the user as their second argument, hence __1 here rather than
/// __0.
/// </summary>
[HarmonyPatch(typeof(Smelter), "OnAddOre")]
internal static class SmelterOreNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Smelter __instance, Humanoid __1, ref bool __result)
    {
        if (!Interact.Skip(__instance, __1)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(Smelter), "OnAddFuel")]
internal static class SmelterFuelNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Smelter __instance, Humanoid __1, ref bool __result)
    {
        if (!Interact.Skip(__instance, __1)) { return true; }

        __result = false;

        return false;
    }
}

/// <summary>
/// Emptying is held back too, so pressing use together with the key doesn't empty the smelter's
/// output.
/// </summary>
[HarmonyPatch(typeof(Smelter), "OnEmpty")]
internal static class SmelterEmptyNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Smelter __instance, Humanoid __1, ref bool __result)
    {
        if (!Interact.Skip(__instance, __1)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
internal static class FermenterNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Fermenter __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
internal static class ShieldNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(ShieldGenerator __instance, Humanoid __1, ref bool __result)
    {
        if (!Interact.Skip(__instance, __1)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
internal static class OvenFuelNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(CookingStation __instance, Humanoid __1, ref bool __result)
    {
        if (!Interact.Skip(__instance, __1)) { return true; }

        __result = false;

        return false;
    }
}

/// <summary>
/// OnInteract is the cooking station's own food handler; it is blocked alongside its fuel switch
/// above.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "OnInteract")]
internal static class OvenFoodNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(CookingStation __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}

/// <summary>
/// The ballista, beehive and sap collector follow the same pattern, with the user as the first
/// argument.
/// </summary>
[HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
internal static class BallistaNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Turret __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
internal static class BeehiveNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Beehive __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}

[HarmonyPatch(typeof(SapCollector), nameof(SapCollector.Interact))]
internal static class SapNotUsedWhileKeyHeld
{
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(SapCollector __instance, Humanoid __0, ref bool __result)
    {
        if (!Interact.Skip(__instance, __0)) { return true; }

        __result = false;

        return false;
    }
}
