using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Terraformer;

// Each placement frame, the terrain tools read their keys, with the rotation as it was before the game's update.
[HarmonyPatch]
internal static class UpdatePlacementPatch
{
    private static MethodBase TargetMethod() => GameHooks.UpdatePlacement;

    /// <summary>
    /// The rotation is read before the game's update can change it, and passed to the postfix in
    /// __state.
    /// </summary>
    private static void Prefix(Player __instance, out int __state)
    {
        __state = GameHooks.PlaceRotation(__instance);
    }

    private static void Postfix(Player __instance, bool takeInput, int __state)
    {
        if (!Module.IsOn || __instance != Player.m_localPlayer)
        {
            return;
        }
        Module.Guard("reading the terrain tools' keys", delegate { Controls.Frame(__instance, takeInput, __state); });
    }
}

// After the game places its ghost, the terrain tools' ghost is placed.
[HarmonyPatch]
internal static class UpdatePlacementGhostPatch
{
    private static MethodBase TargetMethod() => GameHooks.UpdatePlacementGhost;

    private static void Postfix(Player __instance, bool flashGuardStone)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        if (!Module.IsOn)
        {
            // The mod is switched off: the marks are hidden and the ghost's scale is put back.
            Marks.Hide();
            Module.Guard("putting a terrain tool's marker back", delegate { Ghost.Unscale(__instance); });
            return;
        }
        Module.Guard("placing a terrain tool's ghost", delegate { Ghost.After(__instance, flashGuardStone); });
    }
}

// Placing a piece starts a terrain stroke; a stroke that refuses stops the placement.
[HarmonyPatch]
internal static class TryPlacePiecePatch
{
    private static MethodBase TargetMethod() => GameHooks.TryPlacePiece;

    private static bool Prefix(Player __instance, Piece piece, ref bool __result, bool __runOriginal)
    {
        // Another prefix already skipped the original, so no stroke is begun for it.
        if (!__runOriginal || !Module.IsOn)
        {
            return true;
        }
        bool place = true;
        Module.Guard("starting a terrain stroke", delegate { place = Strokes.Begin(__instance, piece); });
        if (!place)
        {
            __result = false;
        }
        // Returning false skips the game's placement and reports it as not placed.
        return place;
    }

    // The stroke ends however the placement went.
    private static Exception? Finalizer(Exception? __exception)
    {
        Strokes.End();
        return __exception;
    }
}

// While a terrain tool is being adjusted, the piece counts as rotatable, which keeps the camera still.
[HarmonyPatch]
internal static class CanRotatePiecePatch
{
    private static MethodBase TargetMethod() => GameHooks.CanRotatePiece;

    private static void Postfix(Player __instance, ref bool __result)
    {
        // Already rotatable by the game: nothing to add.
        if (__result || !Module.IsOn)
        {
            return;
        }
        bool adjusting = false;
        Module.Guard("keeping the camera still", delegate { adjusting = Controls.Adjusting(__instance); });
        if (adjusting)
        {
            __result = true;
        }
    }
}

// While a terrain tool is being adjusted, the camera's distance is held at what it was when the frame's update began.
[HarmonyPatch]
internal static class UpdateCameraPatch
{
    private static MethodBase TargetMethod() => GameHooks.UpdateCamera;

    private static void Prefix(GameCamera __instance)
    {
        // Cleared every update, so a hold from an earlier frame never carries over when the mod is
        // off or there's no player.
        CameraHold.Held = false;
        Player? player = Player.m_localPlayer;
        if (!Module.IsOn || player == null)
        {
            return;
        }
        bool adjusting = false;
        Module.Guard("keeping the camera still", delegate { adjusting = Controls.Adjusting(player); });
        CameraHold.Held = adjusting;
        // Read before the game's update so the postfix can undo any zoom the wheel caused.
        CameraHold.Distance = GameHooks.CameraDistance(__instance);
    }

    // The held distance is put back after the update.
    private static void Postfix(GameCamera __instance)
    {
        if (CameraHold.Held)
        {
            GameHooks.CameraDistance(__instance) = CameraHold.Distance;
            // Cleared once restored, so GetCameraPosition only overrides during this update.
            CameraHold.Held = false;
        }
    }
}

// The held distance also applies where the camera's position is worked out.
[HarmonyPatch]
internal static class GetCameraPositionPatch
{
    private static MethodBase TargetMethod() => GameHooks.GetCameraPosition;

    /// <summary>
    /// Camera position can be worked out during the update, before the postfix restores it, so the
    /// held distance is put in here too.
    /// </summary>
    private static void Prefix(GameCamera __instance)
    {
        if (CameraHold.Held)
        {
            GameHooks.CameraDistance(__instance) = CameraHold.Distance;
        }
    }
}

// After the object database registers its items, the terrain tools are registered.
[HarmonyPatch]
internal static class UpdateRegistersPatch
{
    private static MethodBase TargetMethod() => GameHooks.UpdateRegisters;

    private static void Postfix(ObjectDB __instance)
    {
        Module.Guard("registering the terrain tools", delegate { Pieces.AfterRegistry(__instance); });
    }
}

// A terrain operation woken during a stroke is widened to the stroke's size.
[HarmonyPatch]
internal static class TerrainOpAwakePatch
{
    private static MethodBase TargetMethod() => GameHooks.TerrainOpAwake;

    private static void Prefix(TerrainOp __instance)
    {
        if (Strokes.Current is null)
        {
            return;
        }
        Module.Guard("widening a terrain stroke", delegate { Strokes.Widen(__instance); });
    }
}

// The game packs a terrain operation's settings; the stroke's own data is packed with them.
[HarmonyPatch]
internal static class SerializePatch
{
    private static MethodBase TargetMethod() => GameHooks.Serialize;

    private static void Postfix(ZPackage pkg, GameObject prefab)
    {
        if (Strokes.Current is null)
        {
            return;
        }
        Module.Guard("packing a terrain stroke", delegate { Strokes.Write(pkg, prefab); });
    }
}

// The game reads the settings back; the stroke's own data is read with them.
[HarmonyPatch]
internal static class DeserializePatch
{
    private static MethodBase TargetMethod() => GameHooks.Deserialize;

    private static void Postfix(ZPackage pkg, TerrainOp.Settings __result)
    {
        Module.Guard("unpacking a terrain stroke", delegate { Strokes.Read(pkg, __result); });
    }
}

// Before an operation is applied to the ground, the ground is claimed for the current stroke.
[HarmonyPatch]
internal static class ApplyOperationPatch
{
    private static MethodBase TargetMethod() => GameHooks.ApplyOperation;

    private static void Prefix(TerrainComp __instance, TerrainOp modifier)
    {
        if (Strokes.Current is null)
        {
            return;
        }
        Module.Guard("claiming the ground for a terrain stroke", delegate { Strokes.Claim(__instance, modifier); });
    }
}

// After the operation's RPC has run, the arriving stroke is done with.
[HarmonyPatch]
internal static class RpcApplyOperationPatch
{
    private static MethodBase TargetMethod() => GameHooks.RpcApplyOperation;

    private static Exception? Finalizer(Exception? __exception)
    {
        Strokes.Done();
        return __exception;
    }
}

// An arriving stroke lends the operation its size; afterwards, whether the zone's data changed is noted for undo.
[HarmonyPatch]
internal static class DoOperationPatch
{
    private static MethodBase TargetMethod() => GameHooks.DoOperation;

    private static void Prefix(TerrainComp __instance, TerrainOp.Settings modifier, out uint __state)
    {
        // The revision is taken before Lend changes the settings, so the postfix sees whether this
        // operation itself changed the zone.
        __state = Revision(__instance);
        if (Strokes.Arriving is null)
        {
            return;
        }
        Module.Guard("lending a terrain stroke its size", delegate { Strokes.Lend(modifier); });
    }

    private static void Postfix(TerrainComp __instance, TerrainOp.Settings modifier, uint __state)
    {
        // Only the current stroke is noted for undo.
        if (!Strokes.IsCurrent(modifier))
        {
            return;
        }
        bool wrote = Revision(__instance) != __state;
        Module.Guard("noting what the game saved of a stroke, for undo", delegate { Undo.Saved(__instance, wrote); });
    }

    // The zone's data revision, or 0u when it has no valid ZDO.
    private static uint Revision(TerrainComp compiler)
    {
        ZNetView? view = compiler != null ? compiler.GetComponent<ZNetView>() : null;
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo is null ? 0u : zdo.DataRevision;
    }

    /// <summary>
    /// Runs even when the operation throws, so a lent size is always put back.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception)
    {
        Strokes.Restore();
        return __exception;
    }
}

// Terraformer's own strokes are applied by Terraformer instead of the game; the game's own strokes run the game's code as before.
[HarmonyPatch]
internal static class InternalDoOperationPatch
{
    private static MethodBase TargetMethod() => GameHooks.InternalDoOperation;

    private static bool Prefix(TerrainComp __instance, Vector3 pos, Vector3 rot, TerrainOp.Settings modifier, out ulong __state)
    {
        // The zone's paint, noted before the stroke lands.
        ulong before = 0UL;
        // Noted before either the game or Terraformer applies the stroke; zero means nothing was
        // noted.
        Module.Guard("noting a zone's paint before a stroke", delegate { before = Strokes.PaintBefore(__instance, modifier, pos); });
        __state = before;
        // The ground around the current stroke, noted for undo.
        if (Strokes.IsCurrent(modifier))
        {
            Module.Guard("noting the ground round a stroke, for undo", delegate { Strokes.Working(__instance, pos, rot); });
        }
        // Only strokes Terraformer owns skip the game's code; the game's own strokes run as
        // before.
        if (!Strokes.IsOwnWork(modifier))
        {
            return true;
        }
        Module.Guard("applying a terrain stroke of Terraformer's own", delegate { Strokes.ApplyOwn(__instance, pos, rot, modifier); });
        return false;
    }

    // A zone whose paint was noted is made sure to be saved.
    private static void Postfix(TerrainComp __instance, ulong __state)
    {
        // Zero means no paint was noted, so there's nothing to check.
        if (__state == 0UL)
        {
            return;
        }
        Module.Guard("making sure a repainted zone is saved", delegate { Strokes.SaveIfRepainted(__instance, __state); });
    }
}
