using System.Reflection;
using HarmonyLib;

namespace ZFighter
{
    [HarmonyPatch]
    internal static class AwakePatch
    {
        private static MethodBase TargetMethod()
        {
            return GameHooks.Awake;
        }

        /// <summary>
        /// Runs only while the module is on. Pieces that woke while it was off are taken in when it is switched on.
        /// </summary>
        private static void Postfix(WearNTear __instance)
        {
            if (Module.IsOn) Tracker.Woke(__instance);
        }
    }

    [HarmonyPatch]
    internal static class OnDestroyPatch
    {
        private static MethodBase TargetMethod()
        {
            return GameHooks.OnDestroy;
        }

        private static void Postfix(WearNTear __instance)
        {
            if (Module.IsOn) Tracker.Destroyed(__instance);
        }
    }
}
