using System;
using UnityEngine;

namespace HouseTrained.Fight
{
    // The fighting rules, apart from the game: what post a tame is on, how far it may go for a
    // creature and for what reason, what beats what, when it hunts, gives up, joins an Attack or
    // is sent back inside. Pure: every fact comes in as an argument.
    internal static class FightRules
    {
        /// <summary>What a press of the Attack key does.</summary>
        internal enum Press { Nothing, Sic, Heel }

        /// <summary>A chase that neither closed in nor attacked for this long while it sensed the enemy is given up, s.</summary>
        internal const float GiveUpSensed = 20f;

        /// <summary>The same, while it could neither see nor hear the enemy, s.</summary>
        internal const float GiveUpUnsensed = 10f;

        /// <summary>Taking up the same enemy again within this long keeps the chase's counts, s.</summary>
        internal const float SameChase = 5f;

        /// <summary>
        /// The post of a tame: following, staying at its spot, patrolling its mark, keeping to a
        /// Hoarstone's ground, or nothing of ours (Plain) for one that isn't a tame.
        /// </summary>
        internal static Post PostOf(bool tamed, bool following, bool staying, bool patrolMark, bool onGround)
        {
            if (!tamed) return Post.Plain;
            if (following) return Post.Following;
            if (staying) return patrolMark ? Post.Patrol : Post.Stay;
            return onGround ? Post.Ground : Post.Plain;
        }

        /// <summary>How far a follower goes for an enemy: the setting, or with 0 the kind's own alert range.</summary>
        internal static float FollowReach(int setting, float alertRange) => setting > 0 ? setting : alertRange;

        /// <summary>
        /// The radius a staying or patrolling tame roams: the patrol radius, the stay radius, or
        /// with 0 twice its own wander (scaled by the pens' wander), past which it walks back.
        /// </summary>
        internal static float Area(Post post, int stayRadius, int patrolRadius, float randomMoveRange, float wander)
        {
            switch (post)
            {
                case Post.Patrol: return patrolRadius;
                case Post.Stay: return stayRadius > 0 ? stayRadius : 2f * randomMoveRange * wander;
                default: return 0f;
            }
        }

        // The order of the reasons: a later one takes over from an earlier one.
        private static int Rank(Why why)
        {
            switch (why)
            {
                case Why.Sic: return 5;
                case Why.Defend: return 4;
                case Why.HitBy: return 3;
                case Why.Hunt: return 2;
                case Why.Game: return 1;
                default: return 0;
            }
        }

        /// <summary>Whether a wish takes over from the reason the tame fights now.</summary>
        internal static bool Beats(Why wish, Why now) => wish != Why.None && Rank(wish) > Rank(now);

        /// <summary>What stands: what it was sent at, else who threatens, else what hit it.</summary>
        internal static Why WishOf(bool sic, bool defend, bool hitBy)
            => sic ? Why.Sic : defend ? Why.Defend : hitBy ? Why.HitBy : Why.None;

        /// <summary>
        /// Whether the tame may go for the creature for that reason now: not while held off it by
        /// a Call back or a given-up chase (unless it hit since, or is in reach), and only within
        /// the distances its reason and post allow.
        /// </summary>
        internal static bool MayGoFor(Tame tame, Candidate c, Func<Vector3, bool> inside)
        {
            // Called back from it: held for a while, unless it hit the tame since.
            if (c.Why != Why.Sic && c.HeeledFrom && tame.Now < tame.HeeledUntil && !(c.HitAt > tame.HeeledAt)) return false;
            // Given up on: held for a while, unless it hit the tame or the player since, or the
            // tame's weapon reaches it.
            if (c.GaveUpOn && tame.Now < tame.GaveUpUntil && !(c.HitAt > tame.GaveUpAt)
                && !(c.ThreatHitAt > tame.GaveUpWorld) && !c.InReach) return false;

            var limits = tame.Limits;
            switch (c.Why)
            {
                case Why.Sic:
                    return Vector3.Distance(c.At, c.Player) <= limits.SicChase;
                case Why.Defend:
                    return Vector3.Distance(c.At, c.Player) <= limits.DefendReach;
                case Why.None:
                    return false;
            }

            switch (tame.Post)
            {
                case Post.Following:
                    return Vector3.Distance(c.At, c.Player) <= limits.FollowReach;
                case Post.Stay:
                case Post.Patrol:
                    return Flat(c.At, tame.Spot) <= limits.Area + limits.Chase;
                case Post.Ground:
                    if (inside == null || inside(c.At)) return true;
                    if (c.Why == Why.HitBy && limits.ChaseFromGround && c.InReach) return true;
                    if (!tame.GroundFight) return false;
                    // A hunt off the ground keeps within its distance of where it began.
                    return c.Why != Why.Hunt || float.IsNaN(c.Anchor.x) || Flat(c.At, c.Anchor) <= limits.HuntBeyond + limits.Chase;
                default:
                    return true;
            }
        }

        /// <summary>Whether a tame on that post hunts at all.</summary>
        internal static bool Hunts(Post post, bool huntOn, bool patrolHunts, Limits limits, bool groundFight, bool indoors)
        {
            switch (post)
            {
                case Post.Stay: return huntOn && limits.HuntStay > 0;
                case Post.Patrol: return patrolHunts;
                case Post.Ground: return huntOn && indoors;
                default: return false;
            }
        }

        /// <summary>
        /// Whether prey at that distance from the spot lies where the post hunts: around a
        /// staying tame's spot, in the patrol area, or on the ground and up to its distance beyond.
        /// </summary>
        internal static bool InHuntArea(Post post, Limits limits, float fromSpot, bool onGround, float beyond)
        {
            switch (post)
            {
                case Post.Stay: return fromSpot <= limits.HuntStay;
                case Post.Patrol: return fromSpot <= limits.Area;
                case Post.Ground: return onGround || limits.HuntBeyond > 0 && beyond <= limits.HuntBeyond;
                default: return false;
            }
        }

        /// <summary>
        /// How far a point lies beyond the edge of the ground, walking back toward
        /// <paramref name="toward"/> (a point on it) in half-metre steps: 0 inside, infinity
        /// when the edge isn't met within <paramref name="within"/>.
        /// </summary>
        internal static float Beyond(Func<Vector3, bool> inside, Vector3 point, Vector3 toward, float within)
        {
            if (inside(point)) return 0f;
            var way = toward - point;
            way.y = 0f;
            var length = way.magnitude;
            if (!(length > 0f)) return float.PositiveInfinity;
            var step = way / length * 0.5f;
            var reach = Mathf.Min(length, Mathf.Max(0f, within) + 0.5f);
            var at = point;
            for (var gone = 0.5f; gone <= reach; gone += 0.5f)
            {
                at += step;
                if (inside(at)) return gone;
            }
            return float.PositiveInfinity;
        }

        /// <summary>Whether a creature is prey: alive, a wild creature to be seen, and a harmless animal only when those are hunted.</summary>
        internal static bool Prey(bool dead, bool player, bool tamed, bool sleeping, bool flying, bool swimming,
            bool skipTarget, bool known, bool harmless, bool animals, bool excluded)
        {
            if (dead || player || tamed || sleeping || flying || swimming || skipTarget || !known || excluded) return false;
            return !harmless || animals;
        }

        /// <summary>Whether a threat still counts: it hit within the memory, or (TargetedYou) it is after the player.</summary>
        internal static bool Threat(DefendWhen when, double attackedAt, double targetedAt, double now, int memory)
        {
            if (!double.IsNaN(attackedAt) && now - attackedAt <= memory) return true;
            return when == DefendWhen.TargetedYou && !double.IsNaN(targetedAt) && now - targetedAt <= memory;
        }

        /// <summary>Whether a tame on that post defends the players near it.</summary>
        internal static bool Defends(DefendWhich which, Post post)
        {
            switch (which)
            {
                case DefendWhich.Followers: return post == Post.Following;
                case DefendWhich.FollowersAndStaying: return post == Post.Following || post == Post.Stay || post == Post.Patrol;
                default: return true;
            }
        }

        /// <summary>Whether a follower that far from the player joins his Attack.</summary>
        internal static bool Joins(float distance, int within) => distance <= within;

        /// <summary>Whether the tame is in the player's Attack: it joined it, and no let-go came after it.</summary>
        internal static bool InCommand(long seq, long letGoSeq, bool joined) => joined && seq > letGoSeq;

        /// <summary>Whether the same enemy taken up again keeps the chase's counts: soon after, and not after giving up on it.</summary>
        internal static bool KeepsCounts(bool same, float sinceLast, bool wentOff) => same && !wentOff && sinceLast <= SameChase;

        /// <summary>Whether a chase that neither closed in nor attacked for so long is given up.</summary>
        internal static bool GivesUp(bool sensed, float sinceCloser, float sinceAttack)
        {
            var limit = sensed ? GiveUpSensed : GiveUpUnsensed;
            return sinceCloser > limit && sinceAttack > limit;
        }

        /// <summary>Whether a ridden mount standing still keeps its target that far from where it stopped.</summary>
        internal static bool RiddenKeeps(bool stillOn, StillFight mode, float fromMark, float reach)
        {
            if (!stillOn) return true;
            switch (mode)
            {
                case StillFight.Never: return false;
                case StillFight.Chases: return fromMark <= reach;
                default: return true;
            }
        }

        /// <summary>
        /// What a press of the Attack key does: on the creature they're after, Call back; on
        /// another they may go for, Attack; anywhere else while an Attack is on, Call back when
        /// that's allowed.
        /// </summary>
        internal static Press OnPress(bool pointed, bool goable, bool onTarget, bool attackOn, bool callsBackAnywhere)
        {
            if (onTarget) return Press.Heel;
            if (goable) return Press.Sic;
            return attackOn && callsBackAnywhere ? Press.Heel : Press.Nothing;
        }

        /// <summary>The next word's number: past the last, and the world's time in milliseconds where known, so it keeps rising across sessions.</summary>
        internal static long NextSeq(long seq, double worldNow)
        {
            var next = seq + 1;
            if (!double.IsNaN(worldNow) && worldNow * 1000d > next) next = (long)(worldNow * 1000d);
            return next;
        }

        /// <summary>Whether a patrolling tame patrols the whole of the ground its spot is on.</summary>
        internal static bool PatrolsGround(bool marked, bool patrolOn, bool patrolGround, bool groundLive, bool grounded, bool spotInside)
            => marked && patrolOn && patrolGround && groundLive && grounded && spotInside;

        /// <summary>Whether a staying tame outside its area, standing idle and calm, is sent back inside now.</summary>
        internal static bool SendsBack(bool stayReturn, bool reached, bool alert, float off, float area, float now, float nextNudge)
            => stayReturn && reached && !alert && off > area && now >= nextNudge;

        /// <summary>Whether the wander is sized to the area: on patrol, or with a stay radius set.</summary>
        internal static bool SizesWander(Post post, int stayRadius) => post == Post.Patrol || post == Post.Stay && stayRadius > 0;

        /// <summary>The wander range for an area: as picking a new point, between half and all of it.</summary>
        internal static float WanderRange(float area, bool picking, float random)
            => picking ? area * (0.5f + 0.5f * Mathf.Clamp01(random)) : area;

        private static float Flat(Vector3 a, Vector3 b)
        {
            var x = a.x - b.x;
            var z = a.z - b.z;
            return Mathf.Sqrt(x * x + z * z);
        }
    }
}
