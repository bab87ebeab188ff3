/*
 * Adds three Harmony patches for the Grinding Wheel and Smith's Anvil, each doing nothing unless
 * Module.IsOn and its own setting are on. The first lets the local player's interact press repair
 * at one of these pieces. The second appends a line to the piece's hover text. The third steps in
 * after the game rates a placement ghost, but only when the sole problem is a missing station.
 * Pieces.Which decides which piece, if any, an object is.
 */
using HarmonyLib;
using UnityEngine;

namespace QuickFix;

[HarmonyPatch(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
internal static class InteractPatch
{
  private static bool Prefix(Player __instance, GameObject go, bool hold)
  {
    if (!Module.IsOn || !Settings.PressE.Value || go == null || __instance != Player.m_localPlayer)
    {
      return true;                                    // off, nothing hit, or not this player
    }

    // Besides the piece kind, this gives the StationExtension that the gesture below is aimed at.
    RepairPiece piece = Pieces.Which(go, out StationExtension extension);
    if (piece == RepairPiece.None)
    {
      return true;
    }

    // Only a fresh press repairs; a held key, an attack or a dodge skips straight to the return
    // below.
    if (!hold && !__instance.InAttack() && !__instance.InDodge())
    {
      Module.Guard("repairing at a Grinding Wheel or Smith's Anvil", delegate ()
      {
        Pieces.Repair(__instance, piece, extension, true);

        GameHooks.InteractGesture(__instance, extension.gameObject);
      });
    }

    // The game's own Interact still runs when the hit object has an Interactable in its parents;
    // otherwise it is skipped.
    return go.GetComponentInParent<Interactable>() != null;
  }
}

[HarmonyPatch(typeof(StationExtension), nameof(StationExtension.GetHoverText))]
internal static class HoverTextPatch
{
  private static void Postfix(StationExtension __instance, ref string __result)
  {
    if (!Module.IsOn || !Settings.PressE.Value || __instance == null)
    {
      return;
    }

    RepairPiece piece = Pieces.Which(__instance.GetComponent<Piece>());
    if (piece == RepairPiece.None)
    {
      return;
    }

    // A ref parameter can't be captured by a lambda, so the text is built in a local and written
    // back afterwards.
    string text = __result;

    Module.Guard("showing what a Grinding Wheel or Smith's Anvil repairs", delegate ()
    {
      text += Pieces.HoverLine(piece);
    });

    __result = text;
  }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost", typeof(bool))]
internal static class PlacementPatch
{
  private static void Postfix(Player __instance)
  {
    if (!Module.IsOn || !Settings.PlaceAnywhere.Value || __instance != Player.m_localPlayer)
    {
      return;                                         // off, or not this player
    }

    // Any other placement status is left exactly as the game set it.
    if (GameHooks.PlacementStatus(__instance) != Player.PlacementStatus.ExtensionMissingStation)
    {
      return;
    }

    Module.Guard("placing a Grinding Wheel or Smith's Anvil with no Forge near", delegate ()
    {
      Pieces.AllowWithoutForge(__instance);
    });
  }
}
