using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace BarNone
{
    // The sky part: plants, beehives, wisp fountains and windmills are judged without the listed pieces above them.

    [HarmonyPatch]
    internal static class HaveRoofPatch
    {
        private static bool Prepare() { return GameHooks.HaveRoof != null; }
        private static MethodBase TargetMethod() { return GameHooks.HaveRoof; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SkyRoof, original, ex, harmony);
        }

        // Only a roof the game found is looked at again, without the listed pieces.
        private static void Postfix(Plant __instance, ref bool __result, bool __runOriginal)
        {
            // Only a true result from a real run is checked again, so this can only take a roof
            // away, never add one.
            if (!__result || !__runOriginal || !SkyPart.PlantsOn) return;

            try { __result = SkyPart.RoofRemains(__instance); }
            catch (Exception ex) { Broken.Running(Feature.SkyRoof, "letting the sky through to a plant", ex); }
        }
    }

    [HarmonyPatch]
    internal static class HaveGrowSpacePatch
    {
        private static bool Prepare() { return GameHooks.HaveGrowSpace != null; }
        private static MethodBase TargetMethod() { return GameHooks.HaveGrowSpace; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SkySpace, original, ex, harmony);
        }

        // Only a plant the game found without space is looked at again, without the listed pieces.
        private static void Postfix(Plant __instance, ref bool __result, bool __runOriginal)
        {
            // Only a plant the game said lacks space is rechecked, so this can only grant space,
            // never remove it.
            if (__result || !__runOriginal || !SkyPart.SpaceOn) return;

            try { __result = SkyPart.HasSpace(__instance); }
            catch (Exception ex) { Broken.Running(Feature.SkySpace, "leaving listed pieces out of a plant's space", ex); }
        }
    }

    [HarmonyPatch]
    internal static class BeehiveFreeSpacePatch
    {
        private static bool Prepare() { return GameHooks.BeehivesReady; }
        private static MethodBase TargetMethod() { return GameHooks.BeehiveFreeSpace; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SkyBeehives, original, ex, harmony);
        }

        // The hive's cover at its cover point, without the listed pieces, against the hive's own maximum.
        private static void Postfix(Beehive __instance, ref bool __result, bool __runOriginal)
        {
            // A hive with no cover limit or no cover point keeps the game's verdict.
            if (__result || !__runOriginal || !SkyPart.BeehivesOn || __instance.m_maxCover <= 0f || __instance.m_coverPoint == null) return;

            // The cover is measured again at the same point with listed pieces ignored, and
            // compared with the hive's own limit.
            try { __result = SkyRules.FreeSpace(SkyPart.CoverWithoutListed(__instance.m_coverPoint.position), __instance.m_maxCover); }
            catch (Exception ex) { Broken.Running(Feature.SkyBeehives, "leaving listed pieces out of a beehive's cover", ex); }
        }
    }

    [HarmonyPatch]
    internal static class WispFreeSpacePatch
    {
        private static bool Prepare() { return GameHooks.WispsReady; }
        private static MethodBase TargetMethod() { return GameHooks.WispFreeSpace; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SkyWisps, original, ex, harmony);
        }

        // The fountain's cover at its cover point, without the listed pieces, against the fountain's own maximum.
        private static void Postfix(WispSpawner __instance, ref bool __result, bool __runOriginal)
        {
            if (__result || !__runOriginal || !SkyPart.WispsOn || __instance.m_maxCover <= 0f || __instance.m_coverPoint == null) return;

            try { __result = SkyRules.FreeSpace(SkyPart.CoverWithoutListed(__instance.m_coverPoint.position), __instance.m_maxCover); }
            catch (Exception ex) { Broken.Running(Feature.SkyWisps, "leaving listed pieces out of a wisp fountain's cover", ex); }
        }
    }

    // After the game's cover check, the windmill's cover is measured again at its propeller without the listed pieces.
    [HarmonyPatch]
    internal static class WindmillCheckCoverPatch
    {
        private static bool Prepare() { return GameHooks.WindmillsReady; }
        private static MethodBase TargetMethod() { return GameHooks.WindmillCheckCover; }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        {
            return Broken.Patching(Feature.SkyWindmills, original, ex, harmony);
        }

        private static void Postfix(Windmill __instance, bool __runOriginal)
        {
            // Without a propeller there is no point to measure at, so the game's cover stays.
            if (!__runOriginal || !SkyPart.WindmillsOn || __instance.m_propeller == null) return;

            try
            {
                float cover = SkyPart.CoverWithoutListed(__instance.m_propeller.transform.position);
                // A negative measurement is treated as no result, and the game's value is kept.
                if (cover >= 0f) GameHooks.SetWindmillCover(__instance, cover);
            }
            catch (Exception ex) { Broken.Running(Feature.SkyWindmills, "leaving listed pieces out of a windmill's cover", ex); }
        }
    }
}
