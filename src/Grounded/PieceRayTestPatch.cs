/*
 * Swaps the game's hit for the local player's piece placement for a floor aim while the module is
 * on and the key is active. The postfix passes its inputs to FindAim through statics, runs it
 * under Module.Guard, clears the statics, and writes all five results only when an aim came back;
 * a null aim or a throwing job leaves the game's hit as it was.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Grounded;

[HarmonyPatch]
internal static class PieceRayTestPatch
{
    // Handed to the guarded job through statics, so the job needs no closure.
    private static Player? player;
    private static bool forWater;
    private static Vector3 gamePoint;
    private static Aim? aim;

    private static MethodBase TargetMethod()
    {
        return GameHooks.PieceRayTest;
    }

    private static void Postfix(Player __instance, bool water, ref bool __result,
        ref Vector3 point, ref Vector3 normal,
        ref Piece? piece, ref Heightmap? heightmap, ref Collider? waterSurface)
    {
        if (!Module.IsOn || !__result || __instance != Player.m_localPlayer) return;
        player = __instance;
        forWater = water;
        gamePoint = point;
        // Cleared first, so an aim left from an earlier call can't be taken for this one.
        aim = null;
        Module.Guard("laying a piece on the floor", Work);
        Aim? onFloor = aim;
        player = null;
        aim = null;
        if (onFloor == null) return;
        point = onFloor.Point;
        normal = onFloor.Normal;
        piece = onFloor.Piece;
        heightmap = onFloor.Heightmap;
        waterSurface = onFloor.WaterSurface;
    }

    private static void FindAim()
    {
        if (KeyState.Active) aim = Placement.Find(player!, forWater, gamePoint);
    }

    private static readonly System.Action Work = FindAim;
}

/// <summary>What the camera's ray lands on when the hit is taken down to the floor's own.</summary>
internal sealed class Aim
{
    internal Vector3 Point;
    internal Vector3 Normal;
    internal Piece Piece = null!;
    internal Heightmap Heightmap = null!;
    internal Collider? WaterSurface;
}
