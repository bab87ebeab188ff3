using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Fight
{
    /// <summary>State the patches set for each other, consulted only when it matters.</summary>
    internal sealed class FightInfo
    {
        /// <summary>The enemy on foot this creature has been set on, or null.</summary>
        internal Character Chasing;

        /// <summary>Why it was set on.</summary>
        internal Why ChaseWhy;

        internal float ChaseCloser;

        internal float ChaseCloserAt;

        /// <summary>Where it last walked toward.</summary>
        internal Vector3 ChaseSentTo;

        internal float ChaseAttackAt;

        // ---- place -------------------------------------------------------------------------
        /// <summary>The last enemy this creature knew of, and when.</summary>
        internal Character LastEnemy;

        /// <summary>
        /// Negative infinity makes "time since" checks treat it as long ago before anything has
        /// been seen.
        /// </summary>
        internal float LastEnemyAt = float.NegativeInfinity;

        /// <summary>Who it gave up on, and until when.</summary>
        internal Character GaveUpOn;
        internal float GaveUpUntil;
        internal float GaveUpAt = float.NegativeInfinity;
        internal float GaveUpHitAt = float.NegativeInfinity;

        /// <summary>
        /// Kept as a double, unlike the float clocks around it, so it uses a separate time base.
        /// </summary>
        internal double GaveUpWorld = double.NegativeInfinity;

        /// <summary>The point it walks back to.</summary>
        internal Vector3 HuntAnchor = new Vector3(float.NaN, float.NaN, float.NaN);

        /// <summary>
        /// Clears the chase and its anchor together so a later chase does not walk back to a stale
        /// point; the give-up and hit records are kept.
        /// </summary>
        internal void EndChase()
        {
            Chasing = null;
            ChaseWhy = Why.None;
            HuntAnchor = new Vector3(float.NaN, float.NaN, float.NaN);
        }

        /// <summary>Who struck it last, and when.</summary>
        internal Character HitBy;
        internal float HitAt = float.NegativeInfinity;

        // ---- telling off the caller ----------------------------------------------------
        internal bool SicJoined;
        internal Character SicTarget;

        /// <summary>
        /// The lowest value, so any real sequence number counts as newer.
        /// </summary>
        internal long SicSeq = long.MinValue;

        /// <summary>Who it was heeled off, and when.</summary>
        internal Character HeeledFrom;
        internal float HeeledAt = float.NegativeInfinity;
        internal float HeeledUntil;
        internal float HeeledHitAt = float.NegativeInfinity;

        internal float NextNudge;

        internal float NextDefend;

        internal Character DefendWish;

        internal float NextHunt;

        // ---- patrol points ------------------------------------------------------------
        internal bool PatrolMark;
        internal float PatrolMarkUntil;

        internal bool   SpotInside;

        /// <summary>
        /// NaN components mean no spot has been checked yet; NaN never compares equal, so any
        /// position counts as new.
        /// </summary>
        internal Vector3 SpotChecked   = new Vector3(float.NaN, float.NaN, float.NaN);
        internal float   SpotUntil;

        internal readonly LogGate Log = new LogGate();
        internal readonly FarMemory Far = new FarMemory();

        /// <summary>
        /// Read through TryOf where possible so creatures never in a fight do not gain a record.
        /// </summary>
        internal readonly List<DefendEntry> DefendNow = new List<DefendEntry>();
    }

    /// <summary>A struck enemy still worth minding, with when it was struck (see <see cref="FightInfo.DefendNow"/>).</summary>
    internal readonly struct DefendEntry
    {
        internal readonly Character Enemy;
        internal readonly Player Player;
        internal readonly double HitAt;
        internal DefendEntry(Character enemy, Player player, double hitAt)
        {
            Enemy = enemy;
            Player = player;
            HitAt = hitAt;
        }
    }

    internal static class FightInfos
    {
        /// <summary>
        /// Weakly keyed, so an entry lives only as long as its creature and needs no removal when
        /// the creature is destroyed.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, FightInfo> Infos =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, FightInfo>();

        /// <summary>
        /// Creates an empty record on first use; use TryOf to look without creating one.
        /// </summary>
        internal static FightInfo Of(Character creature) => Infos.GetOrCreateValue(creature);
        internal static bool TryOf(Character creature, out FightInfo info) => Infos.TryGetValue(creature, out info);
    }
}
