/*
 * Heals tamed non-player characters a little at a time while walls enclose them. Tick runs Work at
 * most every quarter second, and Work gives each tame its own heal beat and calls Beat when it
 * comes due. Beat asks HealRules for the amount and hands it a delegate that runs the pen test
 * when called. The test probes a ring of directions out to the configured reach and caches the
 * answer per tame. Statics carry each call's inputs into the shared delegates, so these calls must
 * not overlap.
 */
using UnityEngine;

namespace HouseTrained
{
    /// <summary>
    /// Tames that stay inside a walled pen heal slowly all the time.
    /// </summary>
    internal static class PenHealing
    {
        private const float LookEvery = 0.25f;

        private static float nextLook;

        private static readonly System.Action work = Work;

        internal static void Tick(float now)
        {
            if (!Parts.HealOn || now < nextLook)
            {
                return;
            }

            // nextLook moves on before Work runs, so looks stay a quarter second apart whatever
            // Work does.
            nextLook = now + LookEvery;
            Module.Guard("healing tames in pens", work);
        }

        private static void Work()
        {
            float now = Time.time;
            // Each look starts with a fresh budget of pen tests, shared by every tame it visits.
            testsLeft = HealRules.MostPenTests;
            var tames = Character.GetAllCharacters();
            for (int i = 0; i < tames.Count; i++)
            {
                Character tame = tames[i];
                if (tame == null || tame.IsPlayer() || !tame.IsTamed())
                {
                    continue;
                }

                TameInfo info = Tames.Of(tame);
                if (!info.HealSeen)
                {
                    info.HealSeen = true;
                    // A tame seen for the first time only gets a first beat drawn with
                    // Random.value, which spreads out tames found on the same look.
                    info.NextHeal = HealRules.FirstBeat(now, Random.value);
                    continue;
                }

                if (now < info.NextHeal)
                {
                    continue;
                }

                // The next beat counts from this look, not from the due time, so a late look
                // pushes later beats back instead of bunching them.
                info.NextHeal = now + HealRules.Beat;
                Beat(tame, info, now);
            }
        }

        private static Character beatTame;

        private static TameInfo beatInfo;

        private static float beatNow;

        private static void Beat(Character tame, TameInfo info, float now)
        {
            // Parked in statics so the inPen delegate, made once, can read them; they are only
            // valid during the BeatAmount call.
            beatTame = tame;
            beatInfo = info;
            beatNow = now;

            float amount = HealRules.BeatAmount(
                Parts.HealOn, tame.IsOwner(), tame.IsTamed(), tame.IsDead(),
                tame.GetHealth(), tame.GetMaxHealth(), Settings.HealRate.Value, now,
                ref info.HealLast, inPen);

            beatTame = null;
            beatInfo = null;
            if (amount > 0f)
            {
                tame.Heal(amount, Settings.HealNumbers.Value);
            }
        }

        private static readonly System.Func<bool> inPen = () => InPen(beatTame, beatInfo, beatNow);

        /// <summary>
        /// Is this tame inside a walled pen? The answer is kept until the next pen check or a settings change.
        /// </summary>
        private static bool InPen(Character tame, TameInfo info, float now)
        {
            // A cached answer holds only while its check time hasn't come and it was made under
            // the current settings version.
            bool settled = info.PenVersion == Settings.Version;
            if (now < info.PenUntil && settled)
            {
                return info.InPen;
            }

            // With the budget spent, a stale answer is reused, but one made under older settings
            // counts as not in a pen.
            if (testsLeft <= 0)
            {
                return settled && info.InPen;
            }

            testsLeft--;

            // Next check time and version are set before probing, so a "not in a pen" answer is
            // cached as well.
            info.PenUntil = HealRules.NextPenCheck(now, Random.value);
            info.PenVersion = Settings.Version;

            Transform tf = tame.transform;
            float scale = tf.localScale.y;
            Vector3 here = tf.position;
            probeHere = here;
            // Walls are sought at foot height, the foot offset scaled by the tame's vertical
            // scale: offset 0.2 at scale 1.5 puts the floor 0.3 above the root.
            probeFloor = here.y + info.FootOffset * scale;

            float reach = Settings.HealReach.Value;
            probeReach = reach;
            probeTerrain = Walls.TerrainAt(here, float.NegativeInfinity);
            // Near the terrain, each direction follows the ground in stretches; otherwise one
            // level line is cast at foot height.
            probeFollows = Mathf.Abs(probeTerrain - here.y) < HealRules.OnTerrain;

            int gapsAllowed = Settings.HealGaps.Value;
            info.InPen = HealRules.Walled(walledAt, HealRules.Directions, gapsAllowed, out int closedWays);

            // Logs only when the answer differs from the last one logged for this tame, so a
            // steady state is reported once.
            if (Settings.HealLog.Value && info.PenSaid != (info.InPen ? 1 : 0))
            {
                info.PenSaid = info.InPen ? 1 : 0;
                Module.Log.LogInfo(info.InPen
                    ? string.Format("House Trained: a hurt {0} is in a pen ({1} of {2} directions walled): it heals {3}% of its health a minute (healing in pens).", info.Prefab, closedWays, HealRules.Directions, Settings.HealRate.Value)
                    : string.Format("House Trained: a hurt {0} isn't in a pen (open in more than {1} of {2} directions within {3} m): it heals as in the game (healing in pens).", info.Prefab, gapsAllowed, HealRules.Directions, reach));
            }

            return info.InPen;
        }

        private static readonly System.Func<int, bool> walledAt = WalledAt;

        private static bool WalledAt(int index)
        {
            HealRules.Direction(index, HealRules.Directions, out float x, out float z);
            probeWay = new Vector3(x, 0f, z);
            if (!probeFollows)
            {
                return Walls.PenWallBetween(probeHere, probeFloor, probeHere + (probeWay * probeReach), probeFloor);
            }

            stretchFrom = probeHere;
            stretchGround = probeTerrain;
            return HealRules.March(probeReach, HealRules.Stretch, walledBetween);
        }

        private static readonly System.Func<float, float, bool> walledBetween = WalledBetween;

        private static bool WalledBetween(float from, float to)
        {
            Vector3 stop = probeHere + (probeWay * to);
            // Each stretch runs from where the previous call stopped, at that stop's ground
            // height, so one direction's calls must come in order outward.
            float ground = Walls.TerrainAt(stop, stretchGround);
            bool walled = Walls.PenWallBetween(stretchFrom, stretchGround, stop, ground);
            stretchFrom = stop;
            stretchGround = ground;
            return walled;
        }

        // Shared with WalledAt/WalledBetween so their delegates are created only once.
        private static Vector3 probeHere;

        private static float probeFloor;

        private static float probeTerrain;

        private static float probeReach;

        private static bool probeFollows;

        private static Vector3 probeWay;

        private static Vector3 stretchFrom;

        private static float stretchGround;

        // Only so many pen tests run per look; further tames keep their last answer.
        private static int testsLeft;
    }
}
