using HarmonyLib;

namespace GrandEntrance;

/// <summary>
/// Notes a key press at a door before the game handles it. Once the door has reacted, the doors beside it are moved the same way.
/// </summary>
[HarmonyPatch(typeof(Door), nameof(Door.Interact))]
internal static class DoorPress
{
    /// <summary>
    /// The state carries the noted press from before the game's handling to after it, so the
    /// decision rests on the door as it was before it reacted.
    /// </summary>
    private static void Prefix(Door __instance, Humanoid __0, bool __1, out Doors.Press __state)
    {
        var noted = (Doors.Press)null;
        if (Module.IsOn)
            Module.Guard("noting a press at a door", () => noted = Doors.Before(__instance, __0, __1));
        __state = noted;
    }

    private static void Postfix(bool __result, Doors.Press __state, bool __runOriginal)
    {
        // A prefix skipped by another patch means the game never handled the press, so no other
        // door follows.
        if (__state == null || !__runOriginal || !Module.IsOn)
            return;
        Module.Guard("opening or closing the doors nearby", () => Doors.After(__state, __result));
    }
}
