using System;
using HarmonyLib;

namespace HouseTrained.Move
{
    // The plumbing the two patches share: which half of the part is on
    // (the module switch and its own settings), its update and its off.
    internal static class MovePart
    {
        /// <summary>
        /// A cached delegate, so the per-update Guard call does not allocate.
        /// </summary>
        private static readonly Action watchRider = Strays.WatchRider;

        private static bool failed;
        private static bool wasFollow;
        private static bool wasStrays;

        internal static bool FollowOn;
        internal static bool StraysOn;

        internal static void Tick(float now)
        {
            bool on = !failed && Parts.ModuleOn;
            // Following is only taken over when at least one of its settings is on.
            FollowOn = on && !MoveHooks.Is(MoveFeature.Follow)
                && (Settings.FollowStopShort.Value || Settings.FollowUnstick.Value
                    || Settings.FollowStraight.Value || Settings.FollowCatchUp.Value);
            StraysOn = on && Settings.Strays.Value && !MoveHooks.Is(MoveFeature.Strays);
            Strays.ChasesFromGround = on && Settings.Strays.Value && Settings.StrayChase.Value;
            // Either half switching off drops what the other's reads rely on.
            if ((wasFollow && !FollowOn) || (wasStrays && !StraysOn))
            {
                MoveInfos.ForgetAll();
                if (!FollowOn) Followers.Forget();
            }
            wasFollow = FollowOn;
            wasStrays = StraysOn;

            Followers.Tidy(now);
            if (StraysOn) Guard("watching for a rider getting off", watchRider);
            else Strays.Forget();
        }

        // An error in this part switches it off until the game is started
        // again, rather than repeating in the update loop.
        internal static void Guard(string task, Action work)
        {
            // Once failed, nothing in this part runs again until the game is started again.
            if (failed) return;
            try
            {
                work();
            }
            catch (Exception error)
            {
                failed = true;
                // Off also resets the flags that were read before the error.
                Off();
                Module.Warn("House Trained's following and strays stopped after an error while "
                    + task + ": tames follow and walk as in the game until "
                    + "the game is started again. The rest of House Trained is not affected.\n" + error);
            }
        }

        internal static void Off()
        {
            FollowOn = false;
            StraysOn = false;
            Strays.ChasesFromGround = false;
            wasFollow = wasStrays = false;
            Followers.Forget();
            MoveInfos.ForgetAll();
            Strays.Forget();
        }
    }
}
