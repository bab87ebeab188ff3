using System;
using System.Reflection;
using HarmonyLib;

namespace Outfitter.Stands
{
    // The game's armor stand, changed where the stands need it: its places' hover words, E at a place while a stand
    // key is held, another player's request for a stand held here, and the figure drawn with what its loadout
    // lacks. A patch that won't go on takes only its own part off (see Stands.Patching and Stands.PatchingShow).

    /// <summary>A stand's place, pointed at: the stand's own lines added, its name in place of the game's.</summary>
    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    internal static class StandHoverText
    {
        private static void Postfix(Switch __instance, ref string __result)
        {
            if (!Stands.Active || Stands.HoverLost) return;
            try
            {
                IStand stand = Stands.StandOf(__instance);
                if (stand != null) __result = StandHover.Add(stand, __result, null, __instance);
            }
            catch (Exception error)
            {
                Stands.HoverFailed(error);
            }
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.Patching("the words an armor stand shows", true, original, ex, harmony);
    }

    /// <summary>While a stand key is held, E at a stand's place does nothing: the key's own work is under way.</summary>
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    internal static class StandKeyHeld
    {
        private static bool Prefix(Switch __instance, ref bool __result)
        {
            if (!Stands.Active) return true;
            bool held = false;
            Module.Guard("keeping E off a stand", () => held = StandInput.AnyHeld() && Stands.StandOf(__instance) != null);
            if (!held) return true;
            __result = false;
            return false;
        }

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.Patching("E at an armor stand", false, original, ex, harmony);
    }

    /// <summary>Another player's request for a stand held here after a swap waits: his game gets it once the hold is over.</summary>
    [HarmonyPatch(typeof(ArmorStand), "RPC_RequestOwn")]
    internal static class StandHeldHere
    {
        private static bool Prefix(ArmorStand __instance, long sender) => !StandClaims.Drop(__instance, sender);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.Patching("an armor stand's requests", false, original, ex, harmony);
    }

    /// <summary>A figure's drawing: the pieces its stand's loadout lacks are lent to it while it is drawn.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    internal static class StandFigure
    {
        private static void Prefix(VisEquipment __instance) => GameShow.Begin(__instance);

        private static void Finalizer() => GameShow.End();

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("how an armor stand's figure is drawn", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetHelmetEquipped")]
    internal static class StandHelmet
    {
        private static void Prefix(ref int hash) => GameShow.Body(VisSlot.Helmet, ref hash);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's helmet", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetChestEquipped")]
    internal static class StandChest
    {
        private static void Prefix(ref int hash) => GameShow.Body(VisSlot.Chest, ref hash);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's chest piece", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLegEquipped")]
    internal static class StandLegs
    {
        private static void Prefix(ref int hash) => GameShow.Body(VisSlot.Legs, ref hash);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's legs", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
    internal static class StandUtility
    {
        private static void Prefix(ref int hash) => GameShow.Body(VisSlot.Utility, ref hash);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's belt", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetTrinketEquipped")]
    internal static class StandTrinket
    {
        private static void Prefix(ref int hash) => GameShow.Body(VisSlot.Trinket, ref hash);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's trinket", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetShoulderEquipped")]
    internal static class StandCape
    {
        private static void Prefix(ref int hash, ref int variant, ref int quality) => GameShow.Styled(VisSlot.Shoulder, ref hash, ref variant, ref quality);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's cape", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
    internal static class StandLeftHand
    {
        private static void Prefix(ref int hash, ref int variant, ref int quality) => GameShow.Styled(VisSlot.HandLeft, ref hash, ref variant, ref quality);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's left hand", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
    internal static class StandRightHand
    {
        private static void Prefix(ref int hash, ref int variant, ref int quality) => GameShow.Styled(VisSlot.HandRight, ref hash, ref variant, ref quality);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's right hand", original, ex, harmony);
    }

    [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
    internal static class StandBack
    {
        private static void Prefix(ref int leftItem, ref int rightItem, ref int leftVariant, ref int leftQuality, ref int rightQuality)
            => GameShow.Back(ref leftItem, ref rightItem, ref leftVariant, ref leftQuality, ref rightQuality);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("what an armor stand carries on its back", original, ex, harmony);
    }

    /// <summary>After the stand shows its supports, those holding up a lent piece show too.</summary>
    [HarmonyPatch(typeof(ArmorStand), "UpdateSupports")]
    internal static class StandSupports
    {
        private static void Postfix(ArmorStand __instance) => GameShow.Supports(__instance);

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Stands.PatchingShow("an armor stand's supports", original, ex, harmony);
    }
}
