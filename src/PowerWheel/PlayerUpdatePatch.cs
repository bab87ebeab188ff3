using System.Reflection;
using HarmonyLib;

namespace PowerWheel
{
    // The hook that takes the key: runs before Player.Update of the local
    // player, notes that it ran, and hands the key handling to Keys while the
    // mod is on. The target method comes from GameHooks.
    [HarmonyPatch]
    internal static class PlayerUpdatePatch
    {
        private static MethodBase TargetMethod() { return GameHooks.PlayerUpdate; }

        private static void Prefix(Player __instance)
        {
            // Only the local player's update counts; other players' updates are ignored.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            PatchCheck.Ran();
            // While the mod is off the key state is cleared every frame, and the game handles F
            // unchanged.
            if (!Module.IsOn) { Keys.Reset(); return; }
            Keys.BeforePlayerUpdate(__instance);
        }
    }
}
