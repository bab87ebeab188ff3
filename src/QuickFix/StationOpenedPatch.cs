/*
 * When a player first uses a crafting station, with the mod and its OnUse setting on, runs
 * Stations.Opened.
 */
using HarmonyLib;
using UnityEngine;

namespace QuickFix;

[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
internal static class StationOpenedPatch
{
  private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
  {
    if (!Module.IsOn || !Settings.OnUse.Value || repeat)
    {
      return;
    }

    Module.Guard("repairing at a crafting station", delegate ()
    {
      Stations.Opened(__instance, user, repeat);
    });
  }
}
