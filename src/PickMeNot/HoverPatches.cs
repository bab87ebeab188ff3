using HarmonyLib;

namespace PickMeNot;

/// <summary>
/// Adds the lock's lines to a pickable's hover text, after every other mod has written its own.
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
internal static class PickableHover
{
    /// <summary>
    /// Last, so the game pick line other mods may have moved is looked for in their finished text.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Pickable __instance, ref string __result)
    {
        if (!Module.IsOn || __instance == null)
            return;

        // Copied out because a ref parameter can't be used in the lambda.
        var text = __result;
        Module.Guard("showing a plant's lock in its hover text", () => text = Hover.OfPickable(__instance, text));
        __result = text;
    }
}

/// <summary>
/// Adds the lock's lines to a growing plant's hover text, after every other mod has written its own.
/// </summary>
[HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
internal static class PlantHover
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Plant __instance, ref string __result)
    {
        if (!Module.IsOn || __instance == null)
            return;

        // Copied out because a ref parameter can't be used in the lambda.
        var text = __result;
        Module.Guard("showing a growing plant's lock in its hover text", () => text = Hover.OfPlant(__instance, text));
        __result = text;
    }
}
