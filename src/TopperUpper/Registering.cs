/*
 * Harmony postfixes, which run after the game's own method. Each one reads the piece's network
 * view through a GameHooks reader and passes it to Registry.Add. That call drops the piece when
 * the view is null, has no ZDO, or its component is already noted, so a second wake of the same
 * component adds nothing.
 */
using HarmonyLib;
using UnityEngine;

namespace TopperUpper
{
    // Notes each fed piece as the game wakes it. Shield generators are noted at Start and the rest at Awake. Each
    // patch only records the piece, and only when its hook is available.
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class NoteFireplace
    {
        /// <summary>
        /// A fireplace whose view can't be read at wake time is never noted, because nothing here
        /// retries it.
        /// </summary>
        private static void Postfix(Fireplace __instance)
        { if (GameHooks.Fireplaces) Registry.Add(__instance, FedType.Fire, GameHooks.Read<ZNetView>(GameHooks.FireplaceView, __instance)); }
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class NoteSmelter
    {
        /// <summary>
        /// The bathtub also comes in here as a smelter, but Fed.IsLight counts it as a light.
        /// </summary>
        private static void Postfix(Smelter __instance)
        { if (GameHooks.Smelters) Registry.Add(__instance, FedType.Smelter, GameHooks.Read<ZNetView>(GameHooks.SmelterView, __instance)); }
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class NoteFermenter
    {
        /// <summary>
        /// Only a fermenter is also handed to CatchUps.Watch when Registry.Add notes it.
        /// </summary>
        private static void Postfix(Fermenter __instance)
        { if (GameHooks.Fermenters) Registry.Add(__instance, FedType.Fermenter, GameHooks.Read<ZNetView>(GameHooks.FermenterView, __instance)); }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class NoteShieldGenerator
    {
        private static void Postfix(ShieldGenerator __instance)
        { if (GameHooks.ShieldGenerators) Registry.Add(__instance, FedType.Shield, GameHooks.Read<ZNetView>(GameHooks.ShieldView, __instance)); }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class NoteCookingStation
    {
        private static void Postfix(CookingStation __instance)
        { if (GameHooks.CookingStations) Registry.Add(__instance, FedType.Cooking, GameHooks.Read<ZNetView>(GameHooks.CookingView, __instance)); }
    }

    [HarmonyPatch(typeof(Turret), "Awake")]
    internal static class NoteTurret
    {
        private static void Postfix(Turret __instance)
        { if (GameHooks.Turrets) Registry.Add(__instance, FedType.Turret, GameHooks.Read<ZNetView>(GameHooks.TurretView, __instance)); }
    }

    /// <summary>
    /// Beehives and sap collectors are noted but never fed, since Stations.Wants returns false for
    /// them. Products.Look only empties them.
    /// </summary>
    [HarmonyPatch(typeof(Beehive), "Awake")]
    internal static class NoteBeehive
    {
        private static void Postfix(Beehive __instance)
        { if (GameHooks.Beehives) Registry.Add(__instance, FedType.Beehive, GameHooks.Read<ZNetView>(GameHooks.BeehiveView, __instance)); }
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class NoteSapCollector
    {
        /// <summary>
        /// FedType.Sap is the value Stations and Products match through the SapCollector component.
        /// </summary>
        private static void Postfix(SapCollector __instance)
        { if (GameHooks.SapCollectors) Registry.Add(__instance, FedType.Sap, GameHooks.Read<ZNetView>(GameHooks.SapView, __instance)); }
    }
}
