/*
 * Adds a fill hint to the hover text of smelters, fireplaces, cooking stations, shield generators
 * and turrets, using Harmony postfixes that run after the game has built each string. Every patch
 * checks the global Stations.On switch and a per-station toggle on GameHooks. It then passes the
 * finished text through Stations.Hint inside Module.Guard and writes the result back. Smelters get
 * two patches, one for ore and one for fuel, and cooking stations get two, one for the main hover
 * and one for the oven fuel switch. The patches keep no state of their own.
 */
using HarmonyLib;

namespace CraftFromChests;

[HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
internal static class HintSmelterOre
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.Smelters)
        {
            string hovered = __result;
            // A lambda cannot capture a ref parameter, so the text is copied to a local, rewritten
            // inside the guard and then copied back. If Hint throws, the assignment never runs, so
            // once Guard returns the game's own text is left unchanged.
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

[HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
internal static class HintSmelterFuel
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.Smelters)
        {
            string hovered = __result;
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

// Only fires that can be refilled and do not burn forever get the hint.
[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
internal static class HintFire
{
    private static void Postfix(Fireplace __instance, ref string __result)
    {
        if (Stations.On && GameHooks.Fireplaces &&
            __instance.m_canRefill && !__instance.m_infiniteFuel)
        {
            string hovered = __result;
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

[HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
internal static class HintCookingStation
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.CookingStations)
        {
            string hovered = __result;
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

/// <summary>
/// The oven fuel switch has its own hover method, separate from GetHoverText, but it shares the
/// CookingStations toggle.
/// </summary>
[HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
internal static class HintOvenFuel
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.CookingStations)
        {
            string hovered = __result;
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

[HarmonyPatch(typeof(ShieldGenerator), "OnHoverAddFuel")]
internal static class HintShieldFuel
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.ShieldGenerators)
        {
            string hovered = __result;
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}

[HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
internal static class HintBallista
{
    private static void Postfix(ref string __result)
    {
        if (Stations.On && GameHooks.Turrets)
        {
            string hovered = __result;
            // This uses the same copy-and-write-back pattern, gated on the Turrets toggle.
            Module.Guard("adding the fill hint", () => hovered = Stations.Hint(hovered));
            __result = hovered;
        }
    }
}
