// A plain stand-in for PlantEverything, another mod whose cultivator removes what was planted: its plug-in, by the id
// Pick Me Not looks for, and its remove. With the cultivator in hand, the game's remove of a plant pointed at goes by
// the mod's own check, PieceRemovalPatches.PlayerRemovePiece.CanRemove(Piece, Player), not by the game's. The rest
// of the mod isn't made.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Advize_PlantEverything
{
    [BepInPlugin("advize.PlantEverything", "PlantEverything", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony(Info.Metadata.GUID).PatchAll(typeof(Plugin).Assembly);
    }

    internal static class PieceRemovalPatches
    {
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        internal static class PlayerRemovePiece
        {
            /// <summary>A plant pointed at with the cultivator in hand goes if <see cref="CanRemove"/> allows it, in
            /// place of the game's remove.</summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                GameObject hovering = __instance.GetHoverObject();
                Piece piece = hovering != null ? hovering.GetComponentInParent<Piece>() : null;
                if (piece == null || !Planted(piece) || !Cultivating(__instance)) return true;
                __result = CanRemove(piece, __instance);
                if (__result)
                {
                    piece.DropResources(null);
                    ZNetScene.instance.Destroy(piece.gameObject);
                }
                return false;
            }

            /// <summary>Whether the player may take the piece up: a plant, with the cultivator in hand.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool CanRemove(Piece piece, Player player) => Planted(piece) && Cultivating(player);

            private static bool Planted(Piece piece) => piece.GetComponent<Plant>() != null || piece.GetComponent<Pickable>() != null;

            private static bool Cultivating(Player player) => player.m_rightItem != null && player.m_rightItem.m_shared.m_name == "$item_cultivator";
        }
    }
}
