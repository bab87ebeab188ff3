/*
 * Harmony patches that run the local player's stone repair through StoneRepair. Using a stone from
 * the hotbar starts a repair instead of equipping it. The action-queue update ticks the repair,
 * the action-progress query shows its bar, clearing the queue cancels it, and the player's
 * controls are passed in so movement or attacks can be checked. Except for the start, each patch
 * acts only when StoneRepair.IsHis says the player is doing a repair.
 */
using HarmonyLib;
using UnityEngine;

namespace QuickFix;

[HarmonyPatch(typeof(Player), "ToggleEquipped", new[] { typeof(ItemDrop.ItemData) })]
internal static class StonePressPatch
{
  private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
  {
    if (!Module.IsOn || !Settings.Stone.Value || __instance != Player.m_localPlayer)
    {
      return true;
    }

    StoneKind kind = StoneKinds.Using(item);
    if (kind == null)
    {
      return true;
    }

    // Reports the toggle as handled and skips the game's equip.
    __result = true;
    Module.Guard("starting a stone repair", delegate ()
    {
      StoneRepair.Press(__instance, item, kind);
    });
    return false;
  }
}

[HarmonyPatch(typeof(Player), "UpdateActionQueue", new[] { typeof(float) })]
internal static class StoneTickPatch
{
  private static void Postfix(Player __instance, float dt)
  {
    if (!StoneRepair.IsHis(__instance))
    {
      return;
    }

    // TickStep takes no arguments, so the player and frame time are set first.
    StoneRepair.SetStep(__instance, dt);
    Module.Guard("running a Sharpening Stone repair", StoneRepair.TickStep);
  }
}

[HarmonyPatch(typeof(Player), "GetActionProgress",
  new[] { typeof(string), typeof(float), typeof(Player.MinorActionData) },
  new[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
internal static class StoneBarPatch
{
  private static void Postfix(Player __instance, ref string name, ref float progress, ref Player.MinorActionData data)
  {
    if (StoneRepair.IsHis(__instance))
    {
      StoneRepair.Bar(__instance, ref name, ref progress, ref data);
    }
  }
}

[HarmonyPatch(typeof(Player), "ClearActionQueue")]
internal static class StoneCancelPatch
{
  private static void Postfix(Player __instance)
  {
    if (!StoneRepair.IsHis(__instance))
    {
      return;
    }

    Module.Guard("canceling a stone repair", delegate ()
    {
      StoneRepair.Cancel(__instance, "Repair canceled");
    });
  }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class StoneControlsPatch
{
  private static void Postfix(Player __instance, Vector3 movedir, bool attack, bool secondaryAttack, bool autoRun)
  {
    if (!StoneRepair.IsHis(__instance))
    {
      return;
    }

    // Primary and secondary attacks count as one input.
    StoneRepair.SetControls(__instance, movedir, attack || secondaryAttack, autoRun);
    Module.Guard("watching for a canceled repair", StoneRepair.ControlsStep);
  }
}
