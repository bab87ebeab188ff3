using UnityEngine;

namespace PickMeNot
{
    /// <summary>
    /// Ward protection of a plant's spot, by the game's own rules.
    /// </summary>
    internal static class Ward
    {
        /// <summary>The game's own question: may the player build here, as the wards over the place decide. Read at
        /// each check, so a ward switched on later still says no.</summary>
        internal static bool LetsMeBuild(Vector3 at)
        {
            // The radius is zero, so only wards over this exact point count. Both flags are off,
            // so the check shows nothing and doesn't flash the ward.
            return PrivateArea.CheckAccess(at, 0f, false, false);
        }

        /// <summary>Whether the place is one where the game keeps you from building (the start's stones, a trader's
        /// camp); <see cref="LockRules.MayBuildHere"/> joins it to the ward.</summary>
        internal static bool NoBuildPlace(Vector3 at)
        {
            return Location.IsInsideNoBuildLocation(at);
        }

        internal static bool MayBuildHere(Vector3 at)
        {
            return LockRules.MayBuildHere(NoBuildPlace(at), LetsMeBuild(at));
        }

        /// <summary>Shows the player the game's own no entry, flashing the ward's marker where it draws one.</summary>
        internal static void Flash(Vector3 at)
        {
            // Only the flash is wanted here, so the answer is dropped.
            PrivateArea.CheckAccess(at, 0f, true, false);
        }
    }
}
