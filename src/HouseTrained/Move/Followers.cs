using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Move
{
    // A tame's own way to its player: stopping short of them, stepping back
    // when it touches a player who stands still, waiting behind other
    // followers, and finding its way when the game's walk gets stuck.
    internal static class Followers
    {
        private const float LogEvery = 10f;
        private const string SettleLine = "settle";
        private const string BackLine = "back";
        private const string ApartLine = "apart";

        // How a player too far above or below is judged: after this many
        // short tries the tame waits, until the player has moved this far.
        internal const int ApartTries = 2;
        internal const float ApartMoveOn = 2f;

        /// <summary>
        /// Followers seen following lately, searched by WaitsBehind for one standing in this tame's
        /// way; Note adds to it without duplicates and Tidy prunes it.
        /// </summary>
        private static readonly List<Character> Recent = new List<Character>();
        private static float nextTidy;
        /// <summary>
        /// Set by Tidy just before RemoveAll, since the cached Stale predicate cannot take the time
        /// as an argument.
        /// </summary>
        private static float tidyNow;
        /// <summary>
        /// NaN marks "not waiting apart"; callers test the x component with float.IsNaN, as NaN
        /// never compares equal.
        /// </summary>
        private static readonly Vector3 Nowhere = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// A cached delegate, so the once-a-second tidy allocates no closure.
        /// </summary>
        private static readonly System.Predicate<Character> Stale = delegate (Character tame)
        {
            // Two seconds without a Follow call counts as no longer following.
            return tame == null || tame.IsDead() || MoveInfos.Of(tame).FollowSeenAt < tidyNow - 2f;
        };

        internal static Vector3 MeasuredFrom(Vector3 him, float hisRadius, bool riding,
            Vector3 mount, float mountReach, out float radius)
        {
            // The radius goes with the point it is measured from: the mount's reach while riding,
            // else the player's own radius.
            radius = riding ? mountReach : hisRadius;
            return riding ? mount : him;
        }

        internal static bool WaitsApart(float rise, float level, float heightApart, bool waiting,
            int shortTries, float heMoved)
        {
            // Before waiting, the tame must have failed ApartTries short tries; once waiting, it
            // keeps waiting until the player has moved ApartMoveOn metres from where the wait
            // began.
            return MoveRules.Apart(rise, level, heightApart)
                && (!waiting ? shortTries >= ApartTries : heMoved < ApartMoveOn);
        }

        internal static bool HeldInPen(bool pensOn, bool freeOfPens, bool chosen, bool pennedNow)
        {
            // Every condition is needed: pens must be on, the tame not set free of them, chosen
            // for a pen and in it at this moment.
            return pensOn && !freeOfPens && chosen && pennedNow;
        }

        // True has the game's Follow run as well.
        internal static bool Before(BaseAI ai, GameObject go, float dt)
        {
            // Anything this code does not handle falls through to the game's Follow by returning
            // true.
            if (!(ai is MonsterAI) || go == null) return true;
            Character tame = MoveHooks.AiCharacter(ai);
            if (tame == null || !tame.IsTamed() || tame.IsDead() || tame.IsFlying()) return true;
            // A ridden tame is steered by its rider, so the game keeps it.
            if (Ride.Mounts.Ridden(tame)) return true;
            Player him = go.GetComponent<Player>();
            if (him == null) return true;

            float now = Time.time;
            MoveInfo m = MoveInfos.Of(tame);
            Vector3 here = tame.transform.position;

            // While the local player rides, the distance is measured to the
            // mount and its reach rather than to the player.
            Sadle sadle = him == Player.m_localPlayer ? Riding.SaddleOf(him) : null;
            Character mount = sadle != null ? sadle.GetCharacter() : null;
            bool riding = mount != null && mount != tame;
            float gapRadius;
            Vector3 there = MeasuredFrom(go.transform.position, him.GetRadius(),
                riding, riding ? mount.transform.position : Vector3.zero,
                riding ? MoveInfos.Of(mount).FrontOf(mount) : 0f, out gapRadius);
            float flat = Utils.DistanceXZ(here, there);
            float solid = Vector3.Distance(here, there);
            // Note must run before any of m's stop state is read, since a fresh follow clears it.
            Note(tame, m, him, here, solid, now);

            // How far up or down the player is, and how much of that the tame's
            // body height allows.
            float rise = Mathf.Abs(there.y - here.y);
            float heightApart = MoveRules.HeightApart(
                Tames.Of(tame).BodyHeight * tame.transform.localScale.y);

            bool stopShort = Settings.FollowStopShort.Value;
            float front = m.FrontOf(tame);
            float gap = Settings.FollowGap.Value;

            // The distance the tame needs to brake from its current speed, and
            // whether the player (or the mount) is standing still.
            float braking = MoveRules.Braking(tame.GetVelocity().magnitude,
                tame.m_acceleration, Time.fixedDeltaTime);
            Vector3 hisVelocity = riding ? mount.GetVelocity() : him.GetVelocity();
            // The squared speed is compared against 0.25, so a flat speed under 0.5 m/s counts as
            // standing still.
            float hisSpeed = hisVelocity.x * hisVelocity.x + hisVelocity.z * hisVelocity.z;
            bool hisStance = hisSpeed < 0.25f;

            bool queued = stopShort && Settings.FollowQueue.Value
                && WaitsBehind(tame, m, him, here, there, flat, front, gap, braking, now);
            FollowAct act = MoveRules.Step(stopShort, m.Settled, m.Backing, flat, solid, front,
                gapRadius, gap, braking, hisStance, queued, rise, heightApart);
            if (act != FollowAct.Move)
            {
                // Any stop or back-off ends an apart wait, so the next wait records its spot
                // afresh.
                m.ApartFrom = Nowhere;
                // Remembered so the settle line is only told on a new stop, not on every frame
                // while stopped.
                bool was = m.Settled || m.Backing;
                m.Settled = act == FollowAct.Settle;
                m.Backing = act == FollowAct.BackOff;
                // A tame only waiting in a line has not arrived yet: its walk
                // count is not reset.
                bool waiting = queued && act == FollowAct.Settle
                    && MoveRules.Space(solid, front, gapRadius) - braking > gap;
                m.WaitedOnly = waiting;
                if (!waiting)
                {
                    m.NearestToHim = solid;
                    m.NearestAt = now;
                    m.Walk.Reset(here, now);
                }
                if (m.Backing)
                {
                    Vector3 away = here - there;
                    away.y = 0f;
                    // When the tame stands almost exactly on the point, the offset has no
                    // direction, so it steps backwards along its own facing instead.
                    ai.MoveTowards(away.sqrMagnitude > 0.0001f ? away : -tame.transform.forward, false);
                    Tell(tame, m, now, BackLine, "touched you while you stood still, and steps back");
                }
                else
                {
                    ai.StopMoving();
                    if (!was && stopShort) Tell(tame, m, now, SettleLine,
                        queued ? "waits behind another follower of yours"
                        : string.Format("stops {0:0.0} m short of you", MoveRules.Space(solid, front, gapRadius)));
                }
                // The game's Follow is skipped while stopped, or it would walk the tame back in.
                return false;
            }

            // Moving again: if the stop was only the wait in a line, the walk
            // count goes on where it was.
            if (m.Settled || m.Backing)
            {
                m.Settled = m.Backing = false;
                // Touch keeps the walk's counts but marks it alive, so a wait in a line is not
                // taken as being stuck.
                if (m.WaitedOnly) m.Walk.Touch(here, now);
                else
                {
                    m.Walk.Reset(here, now);
                    m.NearestToHim = solid;
                    m.NearestAt = now;
                }
            }
            m.WaitedOnly = false;

            // Only a gain of more than a metre counts as coming closer.
            if (solid < m.NearestToHim - 1f)
            {
                m.NearestToHim = solid;
                m.NearestAt = now;
            }

            // On or near a ship, unsticking and straight walking are off.
            bool boarded = him.InNumShipVolumes > 0 || tame.InNumShipVolumes > 0;

            // Whether the tame is held inside its pen.
            bool pensOn = Parts.PensOn;
            TameInfo info = Tames.Of(tame);
            bool penned = pensOn && !Settings.FollowFreeOfPens.Value && info.Penned;
            bool held = HeldInPen(pensOn, Settings.FollowFreeOfPens.Value, info.Penned,
                penned && Ground.Penned(tame, info, now));

            // A player far away: the tame may come to them.
            if (CatchUp.Comes(ai, tame, m, him, solid, front, gap, now, boarded, held))
                return false;

            // NaN in ApartFrom means no apart wait is running.
            bool wasApart = !float.IsNaN(m.ApartFrom.x);
            if (WaitsApart(rise, flat, heightApart, wasApart, m.Walk.ShortTries,
                wasApart ? Vector3.Distance(there, m.ApartFrom) : 0f))
            {
                if (!wasApart)
                {
                    m.ApartFrom = there;
                    Tell(tame, m, now, ApartLine, string.Format("finds no way to you {0:0.0} m {1} it, and waits until you move on",
                        rise, there.y > here.y ? "above" : "below"));
                }
                ai.StopMoving();
                return false;
            }
            // The wait is over: the walk starts afresh.
            if (wasApart)
            {
                m.ApartFrom = Nowhere;
                m.Walk.Reset(here, now);
            }
            bool runs = MoveRules.Runs(stopShort, flat, solid, front, gapRadius, gap);
            // Unsticking and straight walking are turned off on or near a ship.
            m.Walk.Step(GameWalk.Shared.For(ai, tame, dt), there, runs,
                Settings.FollowUnstick.Value && !boarded, Settings.FollowStraight.Value && !boarded,
                MoveRules.FollowerStuck, false, now, heightApart);
            if (m.Walk.Happened != null) Tell(tame, m, now, m.Walk.Happened, m.Walk.Happened + " (following you)");
            return false;
        }

        // Keeps this tame among the recent followers; a tame that starts
        // following anew, or follows another player, starts its state afresh.
        private static void Note(Character tame, MoveInfo m, Player him, Vector3 here, float distance3d, float now)
        {
            // After more than a second without following, or on a change of player, the old stop,
            // wait and walk state no longer applies.
            if (m.FollowSeenAt < now - 1f || m.Following != him)
            {
                if (!Recent.Contains(tame)) Recent.Add(tame);
                m.Settled = m.Backing = false;
                m.ApartFrom = Nowhere;
                m.NearestToHim = distance3d;
                m.NearestAt = now;
                m.Walk.Reset(here, now);
            }
            m.Following = him;
            m.FollowSeenAt = now;
        }

        // Whether another follower of the same player stands in this tame's
        // way to them, so that it waits behind it.
        private static bool WaitsBehind(Character tame, MoveInfo m, Player him, Vector3 here, Vector3 there,
            float distance, float front, float gap, float braking, float now)
        {
            Vector3 toHim = there - here;
            toHim.y = 0f;
            foreach (Character other in Recent)
            {
                if (other == null || other == tame || other.IsDead()) continue;
                MoveInfo mine = MoveInfos.Of(other);
                // Only tames following the same player within the last half second count as
                // standing in the way.
                if (mine.Following != him || mine.FollowSeenAt < now - 0.5f) continue;
                Vector3 otherAt = other.transform.position;
                Vector3 dir = otherAt - here;
                dir.y = 0f;
                bool stay = mine.Settled || mine.Backing;
                // The angle between the way to the other tame and the way to the player is 0 when
                // either is almost zero, so that case does not fail.
                float angle = dir.sqrMagnitude > 0.0001f && toHim.sqrMagnitude > 0.0001f
                    ? Vector3.Angle(dir, toHim) : 0f;
                if (MoveRules.Queued(stay, distance, Utils.DistanceXZ(otherAt, there), angle,
                    dir.magnitude, front, mine.FrontOf(other), gap, braking))
                    return true;
            }
            return false;
        }

        // Drops followers that are gone, dead or no longer following, once a second.
        internal static void Tidy(float now)
        {
            if (now < nextTidy) return;
            // This runs at most once a second, however often it is called.
            nextTidy = now + 1f;
            tidyNow = now;
            Recent.RemoveAll(Stale);
        }

        internal static void Forget() { Recent.Clear(); }

        private static void Tell(Character tame, MoveInfo m, float now, string kind, string what)
        {
            // Each kind of line is told at most once every LogEvery seconds per tame.
            if (Settings.FollowMoveLog.Value && m.Log.Due(kind, now, LogEvery))
                Module.Log.LogInfo("House Trained: a " + Utils.GetPrefabName(tame.gameObject) + " " + what + " (following).");
        }
    }
}
