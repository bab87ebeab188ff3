using System;
using UnityEngine;

namespace HouseTrained.Move;

/// <summary>
///     Works out where a strayed tame belongs (a marked spot, its base or its pen) and walks it back there,
///     logging when it sets out and when it gets home.
/// </summary>
internal static class Strays
{
    private static Sadle rodeLast;

    /// <summary>
    ///     The farthest a walk home marches in one go.
    /// </summary>
    private const float MarchFarthest = 100f;

    /// <summary>
    ///     How often, in seconds, the same kind of line is logged for one tame.
    /// </summary>
    private const float LogEvery = 10f;

    private const string BackLine = "back";

    private const string HeadsLine = "heads";

    internal static readonly int PenHomeHash = StringExtensionMethods.GetStableHashCode("modprojects.housetrained.penhome");

    internal static readonly int LeftByRiderHash = StringExtensionMethods.GetStableHashCode("modprojects.housetrained.leftbyrider");

    internal static bool ChasesFromGround;

    /// <summary>
    ///     Whether the tame the local player just stopped riding gets marked as left by its rider.
    /// </summary>
    internal static bool MarksRider(bool rodeAFrameAgo, bool sameSaddleNow, bool owner, bool tamed, bool dead, bool marked)
    {
        // Marks only once, and only on the tame's owner.
        return rodeAFrameAgo && !sameSaddleNow && owner && tamed && !dead && !marked;
    }

    /// <summary>
    ///     Whether the left-by-rider mark is cleared because the tame has somewhere else to be again.
    /// </summary>
    internal static bool ClearsRiderMark(bool marked, bool owner, bool followsByRecord, bool hasSpot, GroundState ground, bool atPen, bool homeOnRecord)
    {
        // Any new place to be clears the mark, including a returning base state with a home on
        // record.
        return marked && owner && (followsByRecord || hasSpot || ground == GroundState.Inside || atPen || (ground == GroundState.Returning && homeOnRecord));
    }

    /// <summary>
    ///     How far outside its pen home a tame is.
    /// </summary>
    internal static float OutsidePen(bool pennedNow, float toPenHome)
    {
        // Counts 3 m around the pen home as inside, and being penned now as always inside.
        return pennedNow ? 0f : toPenHome - 3f;
    }

    /// <summary>
    ///     Whether a base home is dropped: it is no longer inside a base and the tame is close to it, or it was found bare before.
    /// </summary>
    internal static bool DropsGroundHome(bool onAGround, float toHome, bool foundBareBefore)
    {
        return !onAGround && (toHome <= 3f || foundBareBefore);
    }

    /// <summary>
    ///     Runs before a tame's idle turn. Returns false when the stray walk took the turn over.
    /// </summary>
    internal static bool BeforeIdle(BaseAI ai, float dt)
    {
        MonsterAI monsterAi = ai as MonsterAI;
        if (monsterAi == null || monsterAi.GetFollowTarget() != null)
        {
            return true;
        }

        Character tame = MoveHooks.AiCharacter(ai);
        if (tame == null || !tame.IsTamed() || tame.IsDead())
        {
            return true;
        }

        if (tame.IsFlying() || Ride.Mounts.Ridden(tame))
        {
            return true;
        }

        if (tame.InNumShipVolumes > 0)
        {
            return true;
        }

        TameInfo info = Tames.Of(tame);
        ZNetView view = tame.GetComponent<ZNetView>();
        ZDO record = view != null && view.IsValid() ? view.GetZDO() : null;

        if (info.Summon)
        {
            return true;
        }

        if (record == null || !view.IsOwner())
        {
            return true;
        }

        var now = Time.time;
        MoveInfo m = MoveInfos.Of(tame);
        // A gap of more than 0.3 s between idle turns restarts the calm timer, so a tame coming
        // out of other work is not sent home at once.
        if (now - m.LastIdleAt > 0.3f)
        {
            m.CalmSince = now;
        }

        m.LastIdleAt = now;
        var here = tame.transform.position;

        // The home is worked out again at most every half second.
        if (now >= m.KindUntil)
        {
            m.KindUntil = now + 0.5f;
            HomeOf(ai, tame, info, record, m, here, now);
        }

        if (m.Kind == HomeKind.None)
        {
            End(tame, m, now, false);
            return true;
        }

        var outside = Outside(tame, info, m, here, now);
        var toTarget = Utils.DistanceXZ(here, m.Target);

        if (MoveRules.Back(outside, toTarget))
        {
            End(tame, m, now, true);
            return true;
        }

        // Only progress of more than 1 m counts, so drifting near the same distance lets the
        // hand-over timer run.
        if (toTarget < m.HomeNearest - 1f)
        {
            m.HomeNearest = toTarget;
            m.HomeNearestAt = now;
        }

        bool handsOver = MoveRules.HandsOver(outside, now - m.HomeNearestAt);
        if (!MoveRules.Strays(true, m.Kind, outside, Settings.StrayMargin.Value, handsOver, m.Stray, now - m.CalmSince))
        {
            // While the tame is not yet strays it can still be told it is about to walk home.
            if (HouseTrained.Home.HomeRules.AboutToWalk(m.Kind != HomeKind.None, outside))
            {
                HouseTrained.Home.Homeward.About(tame, view);
            }

            return true;
        }

        if (!m.Stray)
        {
            m.Stray = true;
            m.Home.Reset(here, now);
            Tell(tame, m, now, HeadsLine, string.Format("is {0:0} m from home ({1}), and makes its way back", toTarget, m.Kind));
        }

        // Marks this frame as taken by the walk home.
        info.WalksHomeFrame = Time.frameCount;

        // A tame whose bag is open stays put while someone uses it.
        if (BagOpen(tame))
        {
            ai.StopMoving();
            return false;
        }

        // When the other home walk takes over, the own walk starts fresh so its stuck timers do
        // not carry across.
        if (HouseTrained.Home.Homeward.Walk(tame, view, m.Center, "makes its way back (a stray)"))
        {
            m.Home.Reset(tame.transform.position, now);
            m.HomeNearest = float.PositiveInfinity;
            m.HomeNearestAt = now;
            m.TargetUntil = 0f;
            return false;
        }

        // Without the hurt timer hook the tame counts as never hurt, so hurt never makes it run.
        var sinceHurt = MoveHooks.SinceHurt != null ? MoveHooks.SinceHurt(ai) : float.MaxValue;
        bool runs = MoveRules.RunsHome(Settings.StrayPace.Value, ai.IsAlerted(), sinceHurt);
        var stance = MoveRules.HeightApart(info.BodyHeight * tame.transform.localScale.y);
        m.Home.Step(GameWalk.Shared.For(ai, tame, dt), m.Target, runs, true, true, MoveRules.StrayStuck, true, now, stance);

        if (m.Home.Happened != null)
        {
            Tell(tame, m, now, m.Home.Happened, m.Home.Happened + " (on its way home)");
        }

        return false;
    }

    /// <summary>
    ///     Ends a stray walk, logging it when the tame got home.
    /// </summary>
    private static void End(Character tame, MoveInfo m, float now, bool home)
    {
        if (m.Stray && home)
        {
            Tell(tame, m, now, BackLine, "is home again");
        }

        m.Stray = false;
        m.HomeNearest = float.PositiveInfinity;
        m.HomeNearestAt = now;
    }

    /// <summary>
    ///     Works out which home the tame has, its centre and area, and the point to walk to.
    /// </summary>
    private static void HomeOf(BaseAI ai, Character tame, TameInfo tameInfo, ZDO record, MoveInfo m, Vector3 here, float now)
    {
        // A follow kept in the record counts even when no live follow target is set.
        var followsByRecord = !string.IsNullOrEmpty(record.GetString(ZDOVars.s_follow, ""));
        var hasSpot = MoveHooks.PatrolPointOf(ai, out Vector3 spot);
        var groundKept = Ground.Live && tameInfo.Grounded;
        GroundState ground = groundKept ? Ground.StateOf(tame, ai, out _) : GroundState.None;
        Vector3 groundHome = groundKept ? GroundHomeOf(tame, tameInfo, record, ground) : Nowhere;
        if (!float.IsNaN(groundHome.x))
        {
            // The same base home, within 1 m, that was found bare before is dropped at once, not
            // only once the tame reaches it.
            var foundBareBefore = !float.IsNaN(m.NoGroundAt.x) && (m.NoGroundAt - groundHome).sqrMagnitude < 1f;
            if (DropsGroundHome(Ground.Inside(groundHome), Utils.DistanceXZ(here, groundHome), foundBareBefore))
            {
                m.NoGroundAt = groundHome;
                groundHome = Nowhere;
            }
        }

        // A pen home is looked at only when no follow, spot or base state applies.
        Vector3 penHome = !followsByRecord && !hasSpot && (!groundKept || ground == GroundState.None) && Settings.StrayPens.Value && Parts.PensOn && tameInfo.Penned
            ? PenHomeOf(tame, tameInfo, record, m, here, now)
            : Nowhere;
        var atPen = !float.IsNaN(penHome.x) && OutsidePen(Ground.Penned(tame, tameInfo, now), Utils.DistanceXZ(here, penHome)) <= 0f;

        var marked = record.GetBool(LeftByRiderHash, false);
        if (ClearsRiderMark(marked, record.IsOwner(), followsByRecord, hasSpot, ground, atPen, record.GetVec3(Ground.HomeHash, Vector3.zero) != Vector3.zero))
        {
            record.Set(LeftByRiderHash, false);
            marked = false;
        }

        var leftByRider = marked && Settings.StrayLeftMount.Value;
        HomeKind kind = MoveRules.KindOf(false, followsByRecord, hasSpot, groundKept, ground, !float.IsNaN(groundHome.x), Settings.StrayPens.Value, !float.IsNaN(penHome.x), leftByRider);

        Vector3 center;
        var area = 0f;
        switch (kind)
        {
            case HomeKind.Spot:
                center = spot;
                area = SpotArea(ai, tame, tameInfo, now);
                break;

            case HomeKind.Ground:
                center = groundHome;
                break;

            case HomeKind.Pen:
                center = penHome;
                break;

            default:
                m.Kind = HomeKind.None;
                return;
        }

        // A new kind or a centre moved more than 1 m resets progress and forces a new target.
        if (kind != m.Kind || (center - m.Center).sqrMagnitude > 1f)
        {
            m.HomeNearest = float.PositiveInfinity;
            m.HomeNearestAt = now;
            m.TargetFor = Nowhere;
        }

        m.Kind = kind;
        m.Center = center;
        m.Area = area;

        // The target is chosen again every 2 s or on a new centre; for a base it marches inward no
        // farther than the distance plus 4 m, capped at 100 m.
        if (m.TargetFor != center || now >= m.TargetUntil)
        {
            m.TargetFor = center;
            m.TargetUntil = now + 2f;
            var farthest = Math.Min(Vector3.Distance(here, center) + 4f, MarchFarthest);
            m.Target = kind == HomeKind.Ground && GroundRules.MarchIn(here, center, inside, 1f, farthest, 4f, out Vector3 inward) ? inward : center;
        }
    }

    /// <summary>
    ///     How far outside its home the tame is, by the kind of home it has.
    /// </summary>
    private static float Outside(Character tame, TameInfo tameInfo, MoveInfo m, Vector3 here, float now)
    {
        switch (m.Kind)
        {
            case HomeKind.Spot:
                return MoveRules.OutsideSpot(Utils.DistanceXZ(here, m.Center), m.Area);

            case HomeKind.Ground:
            {
                // Outside a base counts from a margin 1 m past the stray margin.
                var margin = Settings.StrayMargin.Value + 1f;
                var beyond = HouseTrained.Fight.FightRules.Beyond(inside, here, m.Center, margin);
                if (!float.IsInfinity(beyond))
                {
                    return beyond;
                }

                // When the base edge can't be measured, the distance is never less than the
                // margin, so the tame still counts as outside.
                return Math.Max(margin, Utils.DistanceXZ(here, m.Center));
            }

            case HomeKind.Pen:
                return OutsidePen(Ground.Penned(tame, tameInfo, now), Utils.DistanceXZ(here, m.Center));

            default:
                return 0f;
        }
    }

    /// <summary>
    ///     The area around a marked spot the tame may keep to.
    /// </summary>
    private static float SpotArea(BaseAI ai, Character tame, TameInfo tameInfo, float now)
    {
        var patrolled = Parts.PatrolOn && HouseTrained.Fight.Patrols.Marked(tame, HouseTrained.Fight.FightInfos.Of(tame), now);
        // With wander on for a penned tame the area scales by the range over 100.
        var scale = Parts.WanderOn && tameInfo.Penned ? Settings.Range.Value / MarchFarthest : 1f;
        return HouseTrained.Fight.FightRules.Area(patrolled ? HouseTrained.Fight.Post.Patrol : HouseTrained.Fight.Post.Stay, Settings.StayRadius.Value, Settings.PatrolRadius.Value, ai.m_randomMoveRange, scale);
    }

    /// <summary>
    ///     The base home kept for a tame, by its base state.
    /// </summary>
    internal static Vector3 GroundHomeOf(Character tame, TameInfo tameInfo, ZDO record, GroundState ground)
    {
        if (record == null)
        {
            return Nowhere;
        }

        if (ground == GroundState.Returning)
        {
            // A recorded home of exactly zero counts as none, and then the last point inside is
            // used.
            return record.GetVec3(Ground.HomeHash, Vector3.zero) is var boosted && boosted != Vector3.zero ? boosted :

                !float.IsNaN(tameInfo.LastInsideAt) ? tameInfo.LastInside : Nowhere;
        }

        if (ground != GroundState.Away)
        {
            return Nowhere;
        }

        Vector3 at = record.GetVec3(Ground.BaseHash, Vector3.zero);
        return at == Vector3.zero ? Nowhere : at;
    }

    /// <summary>
    ///     The base home of a returning tame, read from its own record.
    /// </summary>
    internal static Vector3 GroundHomeFor(Character tame, GroundState ground)
    {
        if (ground != GroundState.Returning || tame == null)
        {
            return Nowhere;
        }

        ZNetView view = tame.GetComponent<ZNetView>();
        return GroundHomeOf(tame, Tames.Of(tame), view != null && view.IsValid() ? view.GetZDO() : null, ground);
    }

    /// <summary>
    ///     The pen home of a tame, read once from its record and moved when it is penned somewhere new.
    /// </summary>
    private static Vector3 PenHomeOf(Character tame, TameInfo tameInfo, ZDO record, MoveInfo m, Vector3 here, float now)
    {
        if (!m.PenHomeRead)
        {
            m.PenHomeRead = true;
            Vector3 kept = record.GetVec3(PenHomeHash, Vector3.zero);
            // Read once; a stored zero stands for no pen home.
            m.PenHome = kept == Vector3.zero ? Nowhere : kept;
        }

        if (Parts.PensOn && tameInfo.Penned && Ground.Penned(tame, tameInfo, now))
        {
            var had = !float.IsNaN(m.PenHome.x);
            // A pen found within the reach of the old one keeps the old home.
            if (MoveRules.NewPen(had, had ? Utils.DistanceXZ(m.PenHome, here) : 0f, Settings.GroundPenReach.Value))
            {
                m.PenHome = here;
                record.Set(PenHomeHash, here);
            }
        }

        return m.PenHome;
    }

    /// <summary>
    ///     Marks the tame the local player just stopped riding as left by its rider.
    /// </summary>
    internal static void WatchRider()
    {
        Sadle rodeNow = Player.m_localPlayer != null ? Riding.SaddleOf(Player.m_localPlayer) : null;
        Sadle before = rodeLast;
        rodeLast = rodeNow;

        // Acts only on the frame the local player leaves one saddle; no change or no saddle before
        // does nothing.
        if (before == null || ReferenceEquals(before, rodeNow))
        {
            return;
        }

        Character tame = before.GetCharacter();
        ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid() && MarksRider(before != null, ReferenceEquals(before, rodeNow), view.IsOwner(), tame.IsTamed(), tame.IsDead(), view.GetZDO().GetBool(LeftByRiderHash, false)))
        {
            view.GetZDO().Set(LeftByRiderHash, true);
        }
    }

    internal static void Forget()
    {
        rodeLast = null;
    }

    /// <summary>
    ///     Whether the bag on the tame's saddle is in use.
    /// </summary>
    private static bool BagOpen(Character tame)
    {
        Tameable t = tame.GetComponent<Tameable>();
        Container bag = t != null && t.m_saddle != null ? HouseTrained.Saddle.Bags.At(t.m_saddle) : null;
        return bag != null && bag.IsInUse();
    }

    private static void Tell(Character tame, MoveInfo m, float now, string kind, string what)
    {
        // Each kind of line is logged at most once per 10 s for each tame.
        if (!Settings.StrayLog.Value || !m.Log.Due(kind, now, LogEvery))
        {
            return;
        }

        Module.Log.LogInfo("House Trained: a " + Utils.GetPrefabName(tame.gameObject) + " " + what + " (strays).");
    }

    private static readonly Func<Vector3, bool> inside = Ground.Inside;

    private static readonly Vector3 Nowhere = new Vector3(float.NaN, float.NaN, float.NaN);
}
