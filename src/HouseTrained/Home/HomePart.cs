using System;

namespace HouseTrained.Home
{
    // The plumbing of walking home far away: whether it is on (the module on, and no error
    // since the start), its tick, its off, and putting home the tames still walking as you
    // leave the world (a portal, a respawn far off, logging out).
    internal static class HomePart
    {
        private static bool failed;
        private static Player lastPlayer;
        private static bool wasTeleporting;

        internal static bool On;

        internal static void Tick(float now)
        {
            bool on = !failed && Parts.ModuleOn;
            if (On && !on) Homeward.Forget();
            On = on;
            if (!On) return;

            // Leaving the world, or this part of it: the local player is gone or another, or a
            // portal has begun to take him away.
            var me = Player.m_localPlayer;
            bool teleporting = me != null && me.IsTeleporting();
            if ((lastPlayer != null && me != lastPlayer) || (teleporting && !wasTeleporting)) Homeward.Leaving();
            lastPlayer = me;
            wasTeleporting = teleporting;

            Homeward.Tick(now);
        }

        // An error in this part switches it off until the game is started again, rather than
        // repeating in the update loop.
        internal static void Guard(string task, Action work)
        {
            if (failed) return;
            try
            {
                work();
            }
            catch (Exception error)
            {
                failed = true;
                Off();
                Module.Warn("House Trained's walking home far away stopped after an error while "
                    + task + ": tames walking home stop at the edge of your game's reach, as in the game, until "
                    + "the game is started again. The rest of House Trained is not affected.\n" + error);
            }
        }

        internal static void Off()
        {
            On = false;
            lastPlayer = null;
            wasTeleporting = false;
            Homeward.Forget();
        }
    }
}
