/*
 * Lets Building.BeforePlacing decide whether the game's placement runs, reporting false when it
 * refuses; afterwards, any placement that failed goes to Building.NotPlaced, while a local
 * player's successful one is noted as a building use of a chest's last one.
 */
using HarmonyLib;

namespace CraftFromChests
{
    // Lets a piece be placed with what the chests hold.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class PlaceFromChests
    {
        private static bool Prefix(Player __instance, Piece piece, bool __runOriginal, ref bool __result)
        {
            // When another prefix already skipped the game's placement, the outcome is left as it
            // stands.
            if (!__runOriginal || !Building.On || __instance != Player.m_localPlayer || piece == null) return true;

            var place = false;
            Module.Guard("placing a piece from chests", () => place = Building.BeforePlacing(__instance, piece));
            if (!place) __result = false;
            return place;
        }

        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result) Building.NotPlaced();
            else if (Building.On && __instance == Player.m_localPlayer)
                Module.Guard("noting a piece placed with a chest's last one", () => LastOne.Used(LastOneUse.Building));
        }
    }
}
