/*
 * Decides from a ChestUser and flags passed in whether chests may be used or fetched from. Every
 * test goes through Refuses, and a null user never refuses.
 */
using System;
using System.Collections.Generic;

namespace DrareVex.Chests
{
    internal static class FarUse
    {
        internal static bool Refuses(ChestUser user)
        {
            return user != null && !user.ClaimsFar;
        }

        internal static bool CantGet(bool owned, bool claimedHereBeyond, bool noGameAnswers, bool beyondHandOut,
            bool onVehicle, bool farPossible, ChestUser user)
        {
            // An owned chest is barred only when it is claimed here beyond and the user refuses.
            // Otherwise nothing bars it unless both noGameAnswers and beyondHandOut hold.
            if (owned)
                return claimedHereBeyond && Refuses(user);
            if (!noGameAnswers || !beyondHandOut)
                return false;
            return Refuses(user) || onVehicle || !farPossible;
        }

        internal static bool UsableFor(bool mayChange, bool claimedHereBeyond, ChestUser user)
        {
            return mayChange && (!claimedHereBeyond || !Refuses(user));
        }

        internal static bool AllUsableFor<T>(IEnumerable<T> chests, Func<T, bool> mayChange,
            Func<T, bool> claimedHereBeyond, ChestUser user)
        {
            foreach (T chest in chests)
                if (!UsableFor(mayChange(chest), claimedHereBeyond(chest), user)) return false;
            return true;
        }

        internal static bool KeepExtends(ChestUser keeping)
        {
            return !Refuses(keeping);
        }

        internal static ChestUser KeptFor(ChestUser keeping, ChestUser before)
        {
            // Falls back to before when keeping is null or refuses.
            return keeping == null || !KeepExtends(keeping) ? before : keeping;
        }

        internal static bool MayClaimAgain(ChestUser keptFor)
        {
            return !Refuses(keptFor);
        }
    }
}
