using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace QuickFix;

/// <summary>
/// Lets a stack of the mod's stone that is bigger than the game allows load whole. The stack size is
/// put back once the load is done.
/// </summary>
[HarmonyPatch]
static class OwnStoneLoadPatch
{
    /// <summary>
    /// The parameter list must match one overload of Inventory.AddItem exactly; if the game changes
    /// it, this returns null and the patch is skipped.
    /// </summary>
    internal static MethodBase Target() => AccessTools.Method(
        typeof(Inventory), nameof(Inventory.AddItem),
        [typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool), typeof(bool)]);

    /// <summary>
    /// Harmony skips the whole patch when this returns false, so a missing overload never fails the
    /// load.
    /// </summary>
    static bool Prepare() => Target() != null;

    static MethodBase TargetMethod() => Target()!;

    static void Prefix(int prefabHash, int stack, out int __state)
    {
        // Zero means nothing to restore, so the finalizer does nothing unless AllowLoad gave a
        // positive value.
        __state = 0;
        if (!OwnStone.Made) return;
        // Whatever AllowLoad returns is handed to EndLoad after the load, so a positive value must
        // be what EndLoad needs to put the stack size back.
        try { __state = OwnStone.AllowLoad(prefabHash, stack); }
        catch (Exception e) { __state = 0; OwnStone.PatchFailed("letting a large stack of the stone load whole", e); }
    }

    /// <summary>
    /// A finalizer runs even when AddItem throws, so the stack size is put back on every path;
    /// returning the exception unchanged lets it propagate as before.
    /// </summary>
    static Exception Finalizer(Exception __exception, int __state)
    {
        if (__state > 0)
            try
            {
                OwnStone.EndLoad(__state);
            }
            catch (Exception e) { OwnStone.PatchFailed("putting the stone's stack size back after a load", e); }
        return __exception;
    }
}
