using System;
using System.Reflection;
using HarmonyLib;
using DrareVex.Kit;

namespace HouseTrained;

// The egg-and-sapling sweep, one key's press. Postfix on the drop's interaction: when the local
// player picks up a growable drop while holding the key, the drops around it are picked up too.
[HarmonyPatch]
internal static class EggPickupPatch
{
    // The press being handled, handed from Postfix to Work through fields so the guard needs no
    // new delegate per press.
    private static ItemDrop pointed;
    /// <summary>
    /// Set only for the span of one Postfix call and cleared after it, so Work never sees an
    /// earlier press.
    /// </summary>
    private static Player player;

    // Only patched when the game's method was found and the feature is not marked broken.
    private static bool Prepare() =>
        GameHooks.ItemDropInteract != null && !Broken.Is(Feature.EggsPickup);

    private static MethodBase TargetMethod() => GameHooks.ItemDropInteract;

    /// <summary>
    /// A failure while patching marks the feature broken through Broken.Patching, so Prepare skips
    /// it after that.
    /// </summary>
    private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony) =>
        Broken.Patching(Feature.EggsPickup, typeof(EggPickupPatch), original, ex, harmony);

    /// <summary>
    /// __0 is the one who interacts and __1 says whether the interaction is a repeat; a held key
    /// fires repeats, which would sweep again.
    /// </summary>
    private static void Postfix(ItemDrop __instance, Humanoid __0, bool __1, bool __runOriginal)
    {
        // Off, skipped original, a repeated interaction, or not the local player.
        if (!Parts.EggsAroundOn || !__runOriginal || __1 || __instance == null || __0 == null ||
            !ReferenceEquals(__0, Player.m_localPlayer))
        {
            return;
        }
        // Only with the key held, and only on a growable drop that is not a piece or in tar.
        if (!Keys.Held(Settings.EggsKey.Value) || __instance.GetComponent<EggGrow>() == null ||
            __instance.IsPiece() || __instance.InTar())
        {
            return;
        }
        pointed = __instance;
        player = (Player)__0;
        // Module.Guard wraps the sweep under that label, and the fields are cleared after it
        // either way.
        Module.Guard("picking up the eggs around", work);
        pointed = null;
        player = null;
    }

    private static void Work()
    {
        Eggs.PickAround(pointed, player);
    }

    /// <summary>
    /// One delegate made once and reused, so a press makes no new one.
    /// </summary>
    private static readonly Action work = Work;
}
