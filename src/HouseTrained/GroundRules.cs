using System;
using UnityEngine;

namespace HouseTrained
{
    //
    // The pure core of Trained Tames.
    //
    // Everything it decides -- whether a tame stays on the Hoarstone's ground, whether it walks
    // back, whether it guards or hunts -- is arithmetic and sits here where a test can reach every
    // rule without loading the game.
    //
    internal static class GroundRules
    {
        // How recently a point has to have been out to count as having just left.
        internal const float JustLeft = 10f;
        /// <summary>
        /// How far past the first inside point the way home looks on for a deeper point, in the
        /// same units as the positions.
        /// </summary>
        internal const float Depth = 4f;
        /// <summary>
        /// Spacing between the points tried along a line; a smaller step finds the boundary closer
        /// but calls the inside test more often.
        /// </summary>
        internal const float Step = 1f;

        /// <summary>
        /// The heading shown to the user spells out the Hoarstone's state; any value other than On
        /// or Off reads as not installed.
        /// </summary>
        internal static string Title(DrareVex.HoarstoneGround.Ground.Standing hoarstone)
        {
            switch (hoarstone)
            {
                case DrareVex.HoarstoneGround.Ground.Standing.On: return "With the Hoarstone (works only while Hoarstone is on: it is)";
                case DrareVex.HoarstoneGround.Ground.Standing.Off: return "With the Hoarstone (works only while Hoarstone is on: it's switched off)";
                default: return "With the Hoarstone (works only while Hoarstone is on: it isn't installed)";
            }
        }

        // What the line of sight a tame is shown through is allowed to hit.
        internal static int Layers(bool othersToo) { return 1 | (othersToo ? 2 : 0); }

        //
        // How the ground sees a tame that belongs to a player.
        //
        internal static GroundState Classify(
            bool following, bool inside, bool hasPatrol, bool patrolInside,
            bool hasHome, bool justLeft, out bool writeHome)
        {
            // Cleared first so that every return path except the just-left one leaves the home
            // unwritten.
            writeHome = false;
            // The order of these checks sets the priority: following beats inside, inside beats a
            // patrol, and a patrol beats a stored home.
            if (following) return GroundState.Following;
            if (inside) return GroundState.Inside;
            // With a patrol point, whether the tame returns depends only on where that point lies,
            // not on any stored home.
            if (hasPatrol) return patrolInside ? GroundState.Returning : GroundState.Away;
            if (hasHome) return GroundState.Returning;
            if (justLeft)
            {
                // Only a tame that left within the last JustLeft seconds gets a home written; one
                // that has been out longer stays Away.
                writeHome = true;
                return GroundState.Returning;
            }
            return GroundState.Away;
        }

        internal static bool LeftJustNow(float now, float lastInsideAt)
        {
            // A NaN time means never inside. A time in the future is also rejected, so a clock
            // that reads earlier than the stored time never counts as just left. For example, now
            // 25 with last 18 is 7, which is within 10.
            return !float.IsNaN(lastInsideAt) && now - lastInsideAt <= JustLeft && now >= lastInsideAt;
        }

        // Whether a tame that is returning should walk back now. A tame with a target it is
        // allowed to fight keeps after it instead.
        internal static bool WalksHome(GroundState state, bool hasTarget, bool fightAllowed)
        {
            // For example, Returning with a target but fighting not allowed still walks home.
            return state == GroundState.Returning && !(hasTarget && fightAllowed);
        }

        // Whether a tame should be let back out of the ground. While it is coming back or standing
        // inside, with no fighting allowed and no target inside, it is free to step outside again --
        // but only if it has not been hurt in the last five seconds.
        internal static bool LetGoOutside(GroundState state, bool fightAllowed, bool targetInside, float timeSinceHurt)
        {
            // The strict > means exactly 5 seconds since being hurt still keeps the tame in.
            return (state == GroundState.Inside || state == GroundState.Returning) &&
                   !fightAllowed && !targetInside &&
                   timeSinceHurt > 5f;
        }

        // Whether this tame, being told to stay, should be set walking home. Only a chosen tame,
        // not summoned and outside, while the part, the return and the Hoarstone are all on.
        internal static bool ReturnApplies(bool partOn, bool returnOn, bool hoarstoneOn,
            bool tamed, bool chosen, bool summon, bool inside)
        {
            // Every flag must hold; any one false leaves the tame where it is.
            return partOn && returnOn && hoarstoneOn && tamed && chosen && !summon && !inside;
        }

        //
        // The way home.
        //
        // Walks the line towards the goal in steps, up to a little past it but no further than
        // the most allowed, and at the first point inside the boundary looks on for as much as
        // the depth and keeps the furthest point that is still inside.
        //
        internal static bool MarchIn(Vector3 from, Vector3 toward, Func<Vector3, bool> inside,
            float step, float most, float depth, out Vector3 point)
        {
            // Preset to the goal so the out value is defined even when no inside point is found.
            point = toward;
            var to = toward - from;
            // Only the horizontal distance counts, so a height difference neither lengthens the
            // walk nor tilts the direction.
            to.y = 0f;
            var distance = to.magnitude;
            // When already at the goal, succeed only if the starting point itself is inside.
            if (distance < 0.001f) return inside(from) && Assign(from, out point);
            var direction = to / distance;
            // For example, with distance 20, depth 4 and most 30, the search runs to 24; with most
            // 15 it stops at 15.
            var limit = Mathf.Min(distance + depth, most);
            for (var along = 0f; along <= limit; along += step)
            {
                var next = from + direction * along;
                if (!inside(next)) continue;
                // Look on, and keep the furthest point that is still inside.
                var best = along;
                // The look-on is capped by the overall limit too, so the kept point never lies
                // past the limit.
                for (var further = along + step; further <= Mathf.Min(along + depth, limit); further += step)
                {
                    if (!inside(from + direction * further)) break;
                    best = further;
                }
                point = from + direction * best;
                // The height is taken from the goal, because the walk along the line ignored
                // height.
                point.y = toward.y;
                return true;
            }
            return false;
        }

        private static bool Assign(Vector3 value, out Vector3 point)
        {
            point = value;
            return true;
        }

        //
        // The edge of the ground, towards a player standing outside it.
        //
        // Walks the line from the tame towards the player while it stays inside, and stops the
        // margin short of where it runs out.
        //
        internal static bool Edge(Vector3 tame, Vector3 player, Func<Vector3, bool> inside,
            float step, float margin, out Vector3 point)
        {
            point = tame;
            // Returns false with the point left at the tame, so a caller can tell there is no edge
            // to find.
            if (inside(player)) return false; // the person is on the ground; no call for this
            var to = player - tame;
            to.y = 0f;
            var distance = to.magnitude;
            // A player straight above or below counts as found, with the edge at the tame itself.
            if (distance < 0.001f) return true;
            var direction = to / distance;
            var last = 0f; // the furthest the line from the tame is known to carry inside
            for (var along = step; along <= distance; along += step)
            {
                // The tame's own spot is not tested; a line that leaves at once gives last 0 and
                // the point stays at the tame.
                if (!inside(tame + direction * along)) break;
                last = along;
            }
            // Clamped at zero so the margin never pushes the point behind the tame. For example,
            // last 7 with margin 2 gives 5.
            point = tame + direction * Mathf.Max(0f, last - margin);
            return true;
        }

        //
        // What a penned tame is being let do.
        //
        // An unpenned tame may always go; a penned one only when the rule says always, or when
        // the rule is through an open gate and the gate is open.
        //
        internal static bool PennedMayGo(PennedGuard rule, bool penned, bool gateOpen)
        {
            // && binds tighter than ||, so the gate only matters for ThroughAnOpenGate.
            return !penned || rule == PennedGuard.Always || rule == PennedGuard.ThroughAnOpenGate && gateOpen;
        }

        // Whether a tame stands guard: guarding on, inside, no patrol, not ridden, able to fight
        // and without a target already.
        internal static bool Guards(bool guardOn, GroundState state, bool hasPatrol, bool ridden, bool canFight, bool hasTarget)
        {
            return guardOn && state == GroundState.Inside && !hasPatrol && !ridden && canFight && !hasTarget;
        }

        //
        // What a tame standing guard counts as an intruder.
        //
        internal static bool Intruder(bool dead, bool player, bool tamed, bool asleep, bool flying,
            bool swimming, bool skipped, bool enemy, bool harmless, bool harmlessToo)
        {
            // Harmless creatures are intruders only when harmlessToo is set; every other flag must
            // be clear.
            return !dead && !player && !tamed && !asleep && !flying && !swimming && !skipped &&
                   enemy && (!harmless || harmlessToo);
        }

        // Whether a distance is within reach; no reach set means any distance.
        internal static bool WithinReach(float distance, int reach) { return reach <= 0 || distance <= reach; }

        // Whether a tame's hunt is over: the foe gone, dead or off the ground, or the tame no
        // closer for as long as it may be stuck.
        internal static bool HuntOver(bool enemyGone, bool enemyDead, bool enemyInside, float noCloserFor, float stuckFor)
        {
            // Any single condition ends the hunt; stuckFor of zero or less ends it at once.
            return enemyGone || enemyDead || !enemyInside || noCloserFor >= stuckFor;
        }

        // Whether a tame that has arrived should be sent on again. Only once the foe is further
        // than its attack reach plus a metre, and never less than three metres.
        internal static bool SendOnAgain(bool arrived, float distanceToEnemy, float attackReach)
        {
            // For example, a reach of 1.5 gives a threshold of 3, while a reach of 4 gives 5.
            return arrived && distanceToEnemy > Mathf.Max(3f, attackReach + 1f);
        }

        // Whether a creature counts as harmless: animals and plants.
        internal static bool Harmless(Character.Faction faction) { return faction == Character.Faction.AnimalsVeg; }
    }
}
