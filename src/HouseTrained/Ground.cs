namespace HouseTrained;

using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.HoarstoneGround;
using DrareVex.Kit;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Keeps tames to the ground a Hoarstone makes. A wandering tame that leaves
/// walks back, a following one waits at the edge for the player it follows,
/// a guarding one goes for enemies on the ground, and "Return to base" sends
/// a tame home, also when another player's game looks after it.
/// </summary>
static class Ground
{
    internal const string AskName = "obtetia.housetrained.home";
    internal const string AnswerName = "obtetia.housetrained.homed";

    internal const int Protocol = 1;

    /// <summary>How far to look for a Hoarstone when nothing records where a tame's home is.</summary>
    internal const float StoneSearch = 1500f;

    /// <summary>No progress this long and a tame walking home counts as stuck (secs).</summary>
    internal const float HomeStuck = 10f;

    /// <summary>Stuck this long before the walk home is given up or started over (secs).</summary>
    internal const float HomeGiveUp = 20f;

    /// <summary>No closing in on its quarry this long and a hunt ends (secs).</summary>
    internal const float HuntStuck = 12f;

    /// <summary>How many routes to an enemy all tames together may work out per second.</summary>
    internal const int GuardPathsPerSecond = 4;

    /// <summary>How often one kind of line is logged for a tame (secs).</summary>
    private const float LogEvery = 10f;

    /// <summary>Until when Intruders below is current (secs).</summary>
    static float intrudersUntil;

    /// <summary>Routes left to work out this second.</summary>
    static int pathsLeft;

    /// <summary>When the budget above is renewed (secs).</summary>
    static float pathsUntil;

    /// <summary>This part of the mod is on.</summary>
    internal static bool Live;

    /// <summary>Where the pen being asked about is (reused).</summary>
    static Vector3 penHere;

    /// <summary>Its floor level.</summary>
    static float penFloor;

    /// <summary>Its size.</summary>
    static float penReach;

    /// <summary>The routed-call hub Register last ran on, to redo when a new one starts.</summary>
    static ZRoutedRpc? registeredOn;

    /// <summary>The two routed calls are registered and answered.</summary>
    static bool listening;

    /// <summary>The tame another player asked to send home, while that is being done.</summary>
    static Character? servingTame;

    /// <summary>Where it is being sent.</summary>
    static Vector3 servingTarget;

    /// <summary>Whether it was sent.</summary>
    static bool served;

    /// <summary>The log kind a hunt is told under.</summary>
    const string HuntLine = "goes for an enemy on the ground (guarding)";

    /// <summary>
    /// Whether a point is on a ground, counting the layers the settings allow.
    /// </summary>
    internal static bool Inside(Vector3 point) =>
        DrareVex.HoarstoneGround.Ground.Inside(point, GroundRules.Layers(Settings.GroundOthers.Value));

    /// <summary>Where an animal is, what kind of animal it is, and where that is decided.</summary>
    internal static GroundState StateOf(Character? tame, BaseAI? ai, out TameInfo? info)
    {
        info = null;
        if (!Live || tame == null || ai == null || !tame.IsTamed() || tame.IsDead())
        {
            return GroundState.None;
        }

        info = Tames.Of(tame);
        if (!info.Grounded || info.Summon)
        {
            return GroundState.None;
        }

        //   A ridden tame keeps to no ground: any home it was sent to is
        // cleared, so it doesn't walk off there once the rider gets off.
        if (HouseTrained.Ride.Mounts.Ridden(tame))
        {
            info.LastInsideAt = float.NaN;
            ZNetView? rideView = tame.GetComponent<ZNetView>();
            ZDO? rideZdo = rideView != null && rideView.IsValid() ? rideView.GetZDO() : null;
            // Only the owner writes the record, and only when a home is set, so riding doesn't
            // send a write every frame.
            if (rideZdo != null && rideView!.IsOwner()
                && rideZdo.GetVec3(HomeHash, Vector3.zero) != Vector3.zero)
            {
                rideZdo.Set(HomeHash, Vector3.zero);
            }

            return info.Ground = GroundState.None;
        }

        float now = Time.time;
        // The state is kept for a quarter second, and worked out again at once when the settings
        // change, since Settings.Version is stored with it.
        if (now < info.GroundUntil && info.GroundVersion == Settings.Version)
        {
            return info.Ground;
        }

        info.GroundUntil = now + 0.25f;
        info.GroundVersion = Settings.Version;

        ZNetView? view = tame.GetComponent<ZNetView>();
        ZDO? zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return info.Ground = GroundState.None;
        }

        Vector3 position = tame.transform.position;
        bool ownerFollow = ai is MonsterAI owned && owned.GetFollowTarget() != null;
        bool inside = Inside(position);

        Vector3 patrol = Vector3.zero;
        bool havePatrol = GameHooks.PatrolPointOf != null
                          && GameHooks.PatrolPointOf(ai, out patrol);

        // A non-zero Home record means the tame was sent home; Vector3.zero is the "none" value
        // throughout, so clearing a home is done by writing zero.
        bool homeForced = zdo.GetVec3(HomeHash, Vector3.zero) != Vector3.zero;

        GroundState before = info.Ground;
        // Compares against the state from before this pass; a change restarts the walk-home clocks
        // below.
        GroundState state = GroundRules.Classify(
            ownerFollow, inside, havePatrol, havePatrol && Inside(patrol), homeForced,
            GroundRules.LeftJustNow(now, info.LastInsideAt), out bool home);
        bool owner = view!.IsOwner();

        if (inside)
        {
            //   Inside is where the tame wanders home to, so wherever it
            // is now is its ground.
            info.LastInside = position;
            info.LastInsideAt = now;
            info.LeftNoted = false;

            // Back inside, a home it was sent to is done with, unless it follows someone, where
            // the clause further down applies.
            if (homeForced && owner && !ownerFollow)
            {
                zdo.Set(HomeHash, Vector3.zero);
            }
        }
        else
        {
            //   On leaving, the owner saves the last point it was on the
            // ground, once, when that is more than 8 m from what is saved.
            if (owner && !info.LeftNoted && !float.IsNaN(info.LastInsideAt))
            {
                info.LeftNoted = true;
                if ((zdo.GetVec3(BaseHash, Vector3.zero) - info.LastInside)
                    .sqrMagnitude > 8f * 8f)
                {
                    zdo.Set(BaseHash, info.LastInside);
                }
            }

            //   Being followed is the thing it should be doing, not something
            // done wrong, so the grace above stops too.
            if (ownerFollow)
            {
                // NaN in LastInsideAt switches off the just-left grace for the rules and for the
                // Base write above.
                info.LastInsideAt = float.NaN;
            }
        }

        // Following voids any home it was walked back to, because being
        // followed leaves the ground on purpose.
        if (ownerFollow && homeForced && owner)
        {
            zdo.Set(HomeHash, Vector3.zero);
        }

        // When the rules say so, the last point on the ground becomes the
        // home it walks back to.
        if (home && owner)
        {
            zdo.Set(HomeHash, info.LastInside);
        }

        if (state != before)
        {
            info.HomeWalk.Restart(position, now);
            info.HomeStuckSince = float.NaN;
            // NaN never equals any Vector3, so BeforeIdle sees a new home next time and picks a
            // fresh target.
            info.HomeFor = new Vector3(float.NaN, float.NaN, float.NaN);

            // Back on the ground, the wander point it had is taken as
            // reached, so it picks a new one.
            if (before == GroundState.Returning && state == GroundState.Inside
                && GameHooks.WanderReached != null)
            {
                GameHooks.WanderReached(ai) = true;
            }

            Tell(info, now, StateLine(state));
        }

        return info.Ground = state;
    }

    /// <summary>The log line for a ground state.</summary>
    static string StateLine(GroundState state) => state switch
    {
        GroundState.Inside => "is on a Hoarstone's ground",
        GroundState.Returning => "is off the ground it keeps to, and goes back",
        GroundState.Away => "is off any ground it keeps to (told to stay there, or never on it)",
        GroundState.Following => "follows a player",
        _ => "isn't kept to a ground",
    };

    /// <summary>
    /// The point a tame walks to on its way home: a little way into the
    /// ground along the way from where it is, or the home itself when no
    /// such point is found.
    /// </summary>
    static Vector3 Deeper(Vector3 from, Vector3 home)
    {
        Vector3 deeper;
        // Walks from the tame toward home in 4 m steps, up to 4 m past the home, for a point 1 m
        // into the ground; falls back to the home itself when none is found.
        return GroundRules.MarchIn(
            from, home, inside, depth: 1f, most: Vector3.Distance(from, home) + 4f,
            step: 4f, point: out deeper)
            ? deeper
            : home;
    }

    /// <summary>The point a tame goes back to: its patrol point when that is on
    /// the ground, else the home it was sent to, else the last ground it was on.</summary>
    static Vector3 HomeOf(Character tame, BaseAI ai, TameInfo info)
    {
        if (GameHooks.PatrolPointOf != null
            && GameHooks.PatrolPointOf(ai, out Vector3 here)
            && Inside(here))
        {
            return here;
        }

        ZDO? zdo = tame.GetComponent<ZNetView>()?.GetZDO();
        Vector3 point = zdo != null ? zdo.GetVec3(HomeHash, Vector3.zero) : Vector3.zero;
        // Vector3.zero means no home was recorded, and the last point on the ground is used.
        return point != Vector3.zero ? point : info.LastInside;
    }


    /// <summary>
    /// Called before IdleMovement/RandomMovement; false when the animal is
    /// off its ground and walks home instead of the game's own idling.
    /// </summary>
    internal static bool BeforeIdle(BaseAI ai, float dt)
    {
        Character tame = GameHooks.AiCharacter!(ai);
        GroundState state = StateOf(tame, ai, out TameInfo? info);

        // Off the ground on purpose — chasing something into a fight, attacking —
        // isn't wandering off, and leaving that off means letting it go home and
        // then standing still while its owner is being killed.
        bool fighting = ai is MonsterAI fight && GameHooks.GroundTargetCreature != null
                        && GameHooks.GroundTargetCreature(fight) != null;
        // Returning true lets the game's own idling run; flying tames are left to it too.
        if (!GroundRules.WalksHome(state, fighting, Settings.GroundFight.Value)
            || tame.IsFlying())
        {
            return true;
        }

        float now = Time.time;
        Vector3 position = tame.transform.position;

        Vector3 home = HomeOf(tame, ai, info);
        // HomeFor starts as NaN after a restart, which never equals a position, so this is always
        // taken then.
        if (home != info.HomeFor)
        {
            // One target per ground point, chosen once, so the stuck clock
            // and the replan clock have somewhere fixed to measure against.
            info.HomeFor = home;
            info.HomeTarget = Deeper(position, home);
            info.HomeStuckSince = float.NaN;
            info.HomeWalk.Restart(position, now);
        }

        info.WalksHomeFrame = Time.frameCount;
        ZNetView? view = tame.GetComponent<ZNetView>();

        // When Homeward takes the walk over, the one here starts over next time.
        if (HouseTrained.Home.Homeward.Walk(tame, view, home,
            "walks back to the Hoarstone's ground"))
        {
            info.HomeFor = new Vector3(float.NaN, float.NaN, float.NaN);
            info.HomeStuckSince = float.NaN;
            info.HomeWalk.Restart(tame.transform.position, now);
            info.GroundUntil = 0f;
            return false;
        }

        // MoveTo true means the current target was reached; a new one is chosen at most every 2 s.
        // LastPathTime set far in the past makes the AI plan its route again at once.
        if (GameHooks.MoveTo!(ai, dt, info.HomeTarget, 1f, ai.IsAlerted()) && now >= info.ReplanAt)
        {
            info.ReplanAt = now + 2f;
            if (GameHooks.LastPathTime != null)
            {
                GameHooks.LastPathTime(ai) = -1000f;
            }

            Vector3 next = Deeper(position, home);
            // A next point less than 1 m (squared 1) from the current one counts as the same; when
            // it is the same and the tame is still outside, the home itself becomes the target.
            if ((next - info.HomeTarget).sqrMagnitude > 1f)
            {
                info.HomeTarget = next;
            }
            else if (!Inside(position))
            {
                info.HomeTarget = home;
            }
        }

        // Stuck: no progress for HomeStuck (10 s) by the HomeWalk measure.
        bool stuck = info.HomeWalk.Stuck(position, now, HomeStuck);

        // Not stuck: moving more than 3 m from where it stalled ends the stall.
        if (!stuck)
        {
            // The 3 m release is measured from where the stall began, so small shuffles don't
            // reset the stall clock.
            if (!float.IsNaN(info.HomeStuckSince)
                && (position - info.HomeStallAt).sqrMagnitude > 3f * 3f)
            {
                info.HomeStuckSince = float.NaN;
            }

            return false;
        }

        // On first stalling it tries the nearest point of the ground on its
        // way instead.
        if (float.IsNaN(info.HomeStuckSince))
        {
            info.HomeStuckSince = now;
            info.HomeStallAt = position;

            Vector3 nearest;
            if (GroundRules.MarchIn(
                position, home, inside, depth: 1f,
                most: Vector3.Distance(position, home) + 4f, step: 4f, point: out nearest)
                && (nearest - info.HomeTarget).sqrMagnitude > 1f)
            {
                info.HomeTarget = nearest;
                info.HomeWalk.Restart(position, now);
                Tell(info, now, "found no way to its home, and tries the nearest point of the ground on its way");
                return false;
            }
        }

        // Gives up only after HomeGiveUp (20 s) of stalling from when the stall began.
        if (now - info.HomeStuckSince < HomeGiveUp)
        {
            return false;
        }

        // Stuck a long while: the home is forgotten only when the rules say
        // so, given whether any route is there; otherwise it keeps its home
        // and tries again.
        bool route = Pathfinding.instance != null
                     && Pathfinding.instance.HavePath(
                         position, info.HomeTarget, ai.m_pathAgentType);
        bool forget = HouseTrained.Home.HomeRules.ForgetsHome(
            HouseTrained.Home.Homeward.NearestPlayer(position),
            HouseTrained.Home.Homeward.InsideHere(info.HomeTarget) > 0f, route);
        if (!forget)
        {
            info.HomeStuckSince = float.NaN;
            info.HomeFor = new Vector3(float.NaN, float.NaN, float.NaN);
            info.HomeWalk.Restart(position, now);
            if (GameHooks.LastPathTime != null)
            {
                GameHooks.LastPathTime(ai) = -1000f;
            }

            Tell(info, now, "found no way home for a while, keeps its home and tries again");
            return false;
        }

        // Only the owner clears the home; others just stop the walk locally.
        ZDO? zdo = view?.GetZDO();
        if (zdo != null && tame.IsOwner())
        {
            zdo.Set(HomeHash, Vector3.zero);
        }

        // Grace and cached state are dropped so the next StateOf works the state out afresh and
        // the tame no longer counts as just having left.
        info.LastInsideAt = float.NaN;
        info.HomeStuckSince = float.NaN;
        info.GroundUntil = 0f;
        Tell(info, now, "found no way back to the ground, and stays where it is");
        return true;
    }


    /// <summary>
    /// Called after the game's idle movement. A tame on the ground whose
    /// wander point is off the ground, or whose route there leaves it, gets
    /// a point on the ground instead, or stands where it is.
    /// </summary>
    internal static void AfterIdle(BaseAI ai)
    {
        Character tame = GameHooks.AiCharacter!(ai);
        if (StateOf(tame, ai, out TameInfo? info) != GroundState.Inside
            || tame.IsFlying() || tame.IsSwimming())
        {
            return;
        }

        // Refs into the AI's own fields.
        ref bool reached = ref GameHooks.WanderReached!(ai);
        ref Vector3 target = ref GameHooks.WanderTarget!(ai);

        // A target already checked or reached isn't checked again, which keeps the route lookup
        // here to once per new wander point.
        if (reached || target == info.WanderChecked)
        {
            return;
        }

        float now = Time.time;
        Vector3 position = tame.transform.position;

        if (Inside(target) && PathStaysInside(ai, position, target))
        {
            info.WanderChecked = target;
            return;
        }

        //   A new point is picked around its patrol point when that is on
        // the ground, else around itself, at most once a second.
        Vector3 around = position;
        if (GameHooks.PatrolPointOf != null
            && GameHooks.PatrolPointOf(ai, out Vector3 here) && Inside(here))
        {
            around = here;
        }

        // The repick clock advances even when the pick fails, so failing picks are tried at most
        // once a second.
        bool repick = now >= info.RepickAt;
        if (repick)
        {
            info.RepickAt = now + 1f;
        }

        if (repick && World.Start(ai)
            && WanderPick.Pick(around, position, tame.transform.forward,
                ai.m_randomMoveRange, tries: 6, margin: 0f, random: Random, world: World, point: out Vector3 pick))
        {
            target = pick;
            info.WanderChecked = pick;
            reached = false;
            if (GameHooks.LastPathTime != null)
            {
                GameHooks.LastPathTime(ai) = -1000f;
            }

            Tell(info, now, "picked a place on the ground instead of one off it");
            return;
        }

        // With no point found the tame is marked as having arrived and stopped, so the game
        // doesn't walk it to the point off the ground.
        reached = true;
        tame.SetMoveDir(Vector3.zero);
        Tell(info, now, "found nowhere on the ground to wander to, so it stands");
    }

    /// <summary>
    /// Whether the game may take a wander point: a tame on its ground takes
    /// only points on the ground.
    /// </summary>
    internal static bool MayWanderTo(BaseAI ai, Vector3 point)
    {
        if (!Live || GameHooks.AiCharacter == null)
        {
            return true;
        }

        return StateOf(GameHooks.AiCharacter(ai), ai, out _) != GroundState.Inside
               || Inside(point);
    }

    /// <summary>
    /// A route stays on the ground when its corners do and the straight runs
    /// between them do too, which a planner doesn't promise.
    /// </summary>
    internal static bool CornersStayInside(BaseAI ai, List<Vector3>? corners)
    {
        if (!Live || GameHooks.AiCharacter == null || corners == null
            || StateOf(GameHooks.AiCharacter(ai), ai, out _) != GroundState.Inside)
        {
            return true;
        }

        // Corners are sampled every 2 m along each flat run (height ignored); a route with 0 or 1
        // corners passes.
        for (int i = 1; i < corners.Count; i++)
        {
            Vector3 from = corners[i - 1];
            Vector3 run = corners[i] - from;
            run.y = 0f;
            float length = run.magnitude;
            // A zero-length run skips the loop, so no division by a zero length happens.
            for (float at = 0f; at < length; at += 2f)
            {
                // Checks the far corner too, since sampling stops before the end of the run.
                if (!Inside(from + run * (at / length)))
                {
                    return false;
                }
            }

            if (!Inside(corners[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether a route stays where the animal is committed to being.</summary>
    static bool PathStaysInside(BaseAI ai, Vector3 from, Vector3 to)
    {
        Corners.Clear();
        // With no path found, the straight line from start to end is checked instead.
        if (Pathfinding.instance == null
            || !Pathfinding.instance.GetPath(from, to, Corners, ai.m_pathAgentType, false, true, false))
        {
            Corners.Clear();
            Corners.Add(from);
            Corners.Add(to);
        }

        return CornersStayInside(ai, Corners);
    }


    /// <summary>
    /// Called before MonsterAI.UpdateAI aims a following tame at its player:
    /// unless the setting lets it follow off the ground, a tame on the ground
    /// that would have to leave it waits at the ground's edge instead.
    /// False when the game's steering is not to be run.
    /// </summary>
    internal static bool BeforeFollow(BaseAI ai, GameObject go, float dt)
    {
        if (Settings.GroundFollow.Value || go == null)
        {
            return true;
        }

        Character tame = GameHooks.AiCharacter!(ai);
        if (StateOf(tame, ai, out TameInfo? info) != GroundState.Following || tame.IsFlying())
        {
            return true;
        }

        Vector3 position = tame.transform.position;
        float now = Time.time;
        // EdgeHold and EdgeWas are kept for half a second between checks.
        if (now >= info.EdgeUntil)
        {
            // Worked out twice a second.
            info.EdgeUntil = now + 0.5f;
            // Holds only while the tame is itself on the ground; Edge searches toward the player
            // in 2 m steps for the last point inside.
            info.EdgeHold = Inside(position)
                            && GroundRules.Edge(
                                position, go.transform.position, inside,
                                margin: 1f, step: 2f, point: out info.EdgeWas);
        }

        if (!info.EdgeHold)
        {
            return true;
        }

        // Stops within a meter of the edge point, or once it arrives there.
        if ((info.EdgeWas - position).sqrMagnitude < 1f * 1f
            || GameHooks.MoveTo!(ai, dt, info.EdgeWas, 0.5f, false))
        {
            ai.StopMoving();
        }

        Tell(info, now, "waits at the ground's edge for the player it follows");
        return false;
    }


    /// <summary>
    /// After MonsterAI.UpdateTarget has settled on a target, before it acts.
    /// A hunt the tame started goes on or ends; a target the game picked is
    /// let go when it is off the ground, unless fighting off it is allowed;
    /// and with no target a guarding tame picks an enemy on the ground.
    /// </summary>
    internal static void AfterUpdateTarget(MonsterAI ai, ref bool canHear, ref bool canSee)
    {
        Character tame = GameHooks.AiCharacter!(ai);
        GroundState state = StateOf(tame, ai, out TameInfo? info);
        if (state == GroundState.None)
        {
            return;
        }

        float now = Time.time;

        // A target it has: its own hunt goes on.
        Character? current = GameHooks.GroundTargetCreature!(ai);
        if (current != null)
        {
            // A hunt the tame started is told from a target the game picked by comparing with
            // info.Hunting.
            if (current == info.Hunting)
            {
                Hunt(ai, tame, info, current, canHear || canSee, now);
                return;
            }

            // Picked by the game: let go when off the ground, unless
            // fighting there is allowed.
            info.Hunting = null;
            if (!Settings.GroundFight.Value && GroundRules.LetGoOutside(
                    state, false,
                    Inside(current.transform.position),
                    GameHooks.GroundTimeSinceHurt!(ai)))
            {
                Drop(ai, ref canHear, ref canSee);
                Tell(info, now, "let go of an enemy off the ground");
            }

            return;
        }

        // No target of its own: guarding picks from the enemies on the ground.
        info.Hunting = null;
        Vector3 patrol;
        bool quarry = GameHooks.PatrolPointOf != null
                      && GameHooks.PatrolPointOf(ai, out patrol);
        // Guarding needs the setting, the right state, a patrol point, not being ridden and a
        // weapon meant for enemies; a tame mid-attack or one barred from targeting doesn't pick.
        if (!GroundRules.Guards(Settings.GroundGuard.Value, state, quarry,
                HouseTrained.Ride.Mounts.Ridden(tame), CanFight(tame, info, now), false)
            || tame.InAttack()
            || tame is Humanoid bespoke && bespoke.m_aiCannotTargetOthers)
        {
            return;
        }

        Character? pick = Pick(ai, tame, info, now);
        if (pick == null)
        {
            return;
        }

        Start(ai, tame, info, pick, now);
    }

    /// <summary>
    /// Sets an enemy on the ground as the tame's target, the way the game's
    /// own target pick does, and starts the hunt.
    /// </summary>
    static void Start(MonsterAI ai, Character tame, TameInfo info, Character enemy, float now)
    {
        GameHooks.GroundTargetCreature!(ai) = enemy;
        GameHooks.TargetStatic!(ai) = null;
        GameHooks.LastKnownTargetPos!(ai) = enemy.transform.position;
        GameHooks.BeenAtLastPos!(ai) = false;
        GameHooks.TimeSinceAttacking!(ai) = 0f;
        GameHooks.TimeSinceSensed!(ai) = 0f;
        // Set alerted and target info as the game's own pick would, so the rest of UpdateAI treats
        // this target like one the game chose.
        GameHooks.GroundAlerted!(ai, true);
        GameHooks.GroundTargetInfo!(ai, enemy.GetZDOID());
        if (GameHooks.LastPathTime != null)
        {
            GameHooks.LastPathTime(ai) = -1000f;
        }

        info.Hunting = enemy;
        info.HuntSentTo = enemy.transform.position;
        info.HuntCloser = Vector3.Distance(tame.transform.position, enemy.transform.position);
        info.HuntCloserAt = now;
        Tell(info, now, HuntLine, "goes for a " + Utils.GetPrefabName(enemy.gameObject) + " on the ground (guarding)");
    }

    /// <summary>
    /// A hunt once it is on: keeps the target while the animal cannot sense
    /// it, steers on to where its quarry was last seen, and ends it when the
    /// rules say so, given whether the quarry is gone, dead or on the ground
    /// and how long the animal hasn't closed in.
    /// </summary>
    static void Hunt(MonsterAI ai, Character tame, TameInfo info, Character enemy, bool sensed, float now)
    {
        float distance = Vector3.Distance(tame.transform.position, enemy.transform.position);
        // Only closing by more than 1 m counts as progress, so jitter doesn't keep the hunt alive.
        if (distance < info.HuntCloser - 1f)
        {
            info.HuntCloser = distance;
            info.HuntCloserAt = now;
        }

        // enemy is used at once after the null test here, so a destroyed quarry must not reach
        // this call.
        if (GroundRules.HuntOver(enemy == null, enemy.IsDead(), Inside(enemy.transform.position),
            now - info.HuntCloserAt, HuntStuck))
        {
            info.Hunting = null;

            // Only a hunt that ended by getting nowhere marks a living quarry
            // as out of reach for a while.
            if (!enemy.IsDead() && now - info.HuntCloserAt >= HuntStuck)
            {
                info.GuardFar.Remember(enemy, now);
            }

            // A sensed target is left for the game's own AI to drop or keep; an unsensed one is
            // dropped here, with throwaway flags.
            if (!sensed)
            {
                bool no = false, ne = false;
                Drop(ai, ref no, ref ne);
            }

            Tell(info, now, "ended its hunt");
            return;
        }

        if (sensed)
        {
            return;
        }

        // Out of sight but still the quarry: keep the last known position
        // pointing at where it was seen, and head for it rather than wait for a
        // sight that never comes again.
        GameHooks.TimeSinceSensed!(ai) = 0f;
        GameHooks.TimeSinceAttacking!(ai) = 0f;
        Vector3 seen = enemy.transform.position;
        GameHooks.LastKnownTargetPos!(ai) = seen;
        // Sends on when the quarry moved over 2 m (squared 4) from where it was sent, or when
        // SendOnAgain says so.
        if ((seen - info.HuntSentTo).sqrMagnitude > 2f * 2f
            || GroundRules.SendOnAgain(GameHooks.BeenAtLastPos!(ai), distance, 2f))
        {
            info.HuntSentTo = seen;
            GameHooks.BeenAtLastPos!(ai) = false;
        }
    }

    static void Drop(MonsterAI ai, ref bool canHear, ref bool canSee)
    {
        GameHooks.GroundTargetCreature!(ai) = null;
        canHear = false;
        canSee = false;
        GameHooks.GroundTargetInfo!(ai, ZDOID.None);
        // Stays alerted if hurt within the last 5 s, so letting go of one target doesn't calm a
        // tame under attack.
        if (GameHooks.GroundTimeSinceHurt!(ai) > 5f)
        {
            GameHooks.GroundAlerted!(ai, false);
        }
    }

    /// <summary>
    /// The enemy to go for, or none: a creature standing on the ground, close
    /// enough to mind, and that the animal can get to, nearest first.
    /// Reachability is by route rather than in a straight line because half
    /// the things worth guarding against are the other side of something.
    /// </summary>
    static Character? Pick(MonsterAI ai, Character tame, TameInfo info, float now)
    {
        RefreshIntruders(now);
        if (Intruders.Count == 0)
        {
            return null;
        }

        Vector3 position = tame.transform.position;
        Character? best = null;
        float bestDistance = float.MaxValue;
        foreach (Character intruder in Intruders)
        {
            if (intruder == null || intruder.IsDead() || !BaseAI.IsEnemy(tame, intruder)
                || info.GuardFar.Knows(intruder, now))
            {
                continue;
            }

            float distance = Vector3.Distance(position, intruder.transform.position);
            // Nearest within GroundGuardReach, among living enemies not marked out of reach.
            if (distance >= bestDistance
                || !GroundRules.WithinReach(distance, Settings.GroundGuardReach.Value))
            {
                continue;
            }

            best = intruder;
            bestDistance = distance;
        }

        if (best == null)
        {
            return null;
        }

        // A penned tame goes only as the penned setting allows, given
        // whether a gate is open.
        bool penned = Penned(tame, info, now);
        // The pen checks come after the nearest enemy is found, so walls and gates are only probed
        // when there is someone to go for.
        if (!GroundRules.PennedMayGo(Settings.GroundGuardPenned.Value, penned, penned && GateOpen(tame, info, now)))
        {
            return null;
        }

        // Then one the animal cannot reach at all: untargetable for a while, so
        // the next one further off gets its chance rather than this one being
        // worked out over and over.
        if (now >= pathsUntil)
        {
            pathsUntil = now + 1f;
            pathsLeft = GuardPathsPerSecond;
        }

        if (pathsLeft <= 0)
        {
            return null;
        }

        pathsLeft--;
        // No pathfinding means the enemy counts as reachable.
        if (Pathfinding.instance != null
            && !Pathfinding.instance.HavePath(
                position, best.transform.position, ((BaseAI)ai).m_pathAgentType))
        {
            info.GuardFar.Remember(best, now);
            return null;
        }

        return best;
    }

    /// <summary>
    /// The characters on the ground that may be enemies, refreshed once a second.
    /// </summary>
    static void RefreshIntruders(float now)
    {
        if (now < intrudersUntil)
        {
            return;
        }

        // Shared by all tames; refreshed at most once a second.
        intrudersUntil = now + 1f;
        Intruders.Clear();

        bool animals = Settings.GroundGuardAnimals.Value;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null)
            {
                continue;
            }

            BaseAI? ai = character.GetBaseAI();
            // Sleeping, flying, swimming, tamed, player and skip-target characters are left out by
            // the rules; harmless factions count only when the animals setting is on.
            if (!GroundRules.Intruder(
                    character.IsDead(), character.IsPlayer(), character.IsTamed(),
                    ai != null && ai.IsSleeping(), character.IsFlying(),
                    character.IsSwimming(), character.m_aiSkipTarget,
                    true,
                    GroundRules.Harmless(character.GetFaction()), animals)
                || !Inside(character.transform.position))
            {
                continue;
            }

            Intruders.Add(character);
        }
    }

    /// <summary>Whether the tame carries a weapon meant for enemies (checked every 10 s).</summary>
    internal static bool CanFight(Character tame, TameInfo info, float now)
    {
        if (now < info.CanFightUntil)
        {
            return info.CanFight;
        }

        info.CanFightUntil = now + 10f;
        info.CanFight = false;
        if (tame is Humanoid humanoid && humanoid.GetInventory() != null)
        {
            foreach (ItemDrop.ItemData? item in humanoid.GetInventory().GetAllItems())
            {
                // An enemy-targeted weapon, not just any weapon.
                if (item?.m_shared != null && item.IsWeapon()
                    && item.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy)
                {
                    info.CanFight = true;
                    break;
                }
            }
        }

        return info.CanFight;
    }


    /// <summary>Whether the tame is walled in: walls around it, within the pen
    /// reach, in enough of sixteen directions (checked every 5 s).</summary>
    internal static bool Penned(Character tame, TameInfo info, float now)
    {
        if (now < info.GuardPenUntil)
        {
            return info.GuardPenned;
        }

        info.GuardPenUntil = now + 5f;
        penHere = tame.transform.position;
        // Floor is the tame's foot level: FootOffset scaled by its height scale. Penned reads
        // these statics through WalledAt, so they must be set before Walled runs.
        penFloor = penHere.y + info.FootOffset * tame.transform.localScale.y;
        penReach = Settings.GroundPenReach.Value;
        // Sixteen rays out to the pen reach; Walled decides from the allowed gaps whether enough
        // are walled.
        info.GuardPenned = HealRules.Walled(walledAt, HealRules.Directions, Settings.HealGaps.Value, out _);
        return info.GuardPenned;
    }


    static bool WalledAt(int index)
    {
        // Index goes from 0 to 15 around the tame; the wall test is level, at foot height both
        // ends.
        HealRules.Direction(index, HealRules.Directions, out float dx, out float dz);
        return Walls.PenWallBetween(
            penHere, penFloor, penHere + new Vector3(dx, 0f, dz) * penReach, penFloor);
    }

    /// <summary>Whether an open door is within the pen reach around the tame (checked every second).</summary>
    internal static bool GateOpen(Character tame, TameInfo info, float now)
    {
        if (now < info.GateUntil)
        {
            return info.GateOpen;
        }

        info.GateUntil = now + 1f;
        Vector3 position = tame.transform.position;
        float floor = position.y + info.FootOffset * tame.transform.localScale.y;
        info.GateOpen = Walls.OpenDoorInRing(position, floor, Settings.GroundPenReach.Value, HealRules.Directions);
        return info.GateOpen;
    }

    /// <summary>Whether "Return to base" applies to a tame.</summary>
    internal static bool ReturnApplies(Tameable tameable)
    {
        Character? tame = tameable != null ? tameable.GetComponent<Character>() : null;
        if (tame == null || !Live)
        {
            return false;
        }

        TameInfo info = Tames.Of(tame);
        return GroundRules.ReturnApplies(
            Parts.KeepToGroundOn, Settings.GroundReturn.Value, true, tameable.IsTamed(), info.Grounded,
            info.Summon, Inside(tame.transform.position)) && !HouseTrained.Ride.Mounts.Ridden(tame)
            && HasWayHome(tame, info);
    }

    /// <summary>
    /// Whether this tame has somewhere to go back to at all (checked every 2 s).
    /// </summary>
    static bool HasWayHome(Character tame, TameInfo info)
    {
        float now = Time.time;
        if (now < info.ReturnWayUntil)
        {
            return info.ReturnWay;
        }

        info.ReturnWayUntil = now + 2f;
        ZDO? zdo = tame.GetComponent<ZNetView>()?.GetZDO();
        // Target without marching only asks whether a home exists, which keeps this check cheap;
        // repeated within 2 s, the stored answer is used.
        info.ReturnWay = zdo != null && Target(tame, zdo, out _, march: false);
        return info.ReturnWay;
    }

    /// <summary>
    /// Whether the game's own Use on a tame is skipped: the local player holds
    /// the "Return to base" key, that key shares the Use button, and the
    /// command applies to the tame.
    /// </summary>
    internal static bool SkipGameUse(Tameable tameable, Humanoid user)
    {
        if (!Live || user == null || user != Player.m_localPlayer || !Settings.GroundReturn.Value
            || Riding.GettingOnByKey)
        {
            return false;
        }

        KeyboardShortcut key = Settings.GroundReturnKey.Value;
        // Only skipped when the key shares Use's button, since otherwise the game's Use would not
        // have been fired by this press.
        return Keys.Held(key) && GameButtons.Shares(key.MainKey, "Use") && ReturnApplies(tameable);
    }

    /// <summary>
    /// The tame a press sends home, or none: when nothing applies, or when
    /// getting on the saddle of that tame takes the press.
    /// </summary>
    internal static Tameable? ReturnDecide(Player player, bool pressed)
    {
        if (!pressed || player == null || !Live || !Settings.GroundReturn.Value)
        {
            return null;
        }

        Tameable? tame = HouseTrained.Fight.CommandKeys.TameAt(player);
        if (tame == null || !ReturnApplies(tame))
        {
            return null;
        }

        Sadle? sadle = Riding.GetOnAt(player);
        // Getting on the saddle of this same tame wins over sending it home.
        return HouseTrained.Fight.CommandRules.ReturnYields(
                Riding.TakesGetOnPress(player), sadle != null && sadle.GetTameable() == tame)
            ? null
            : tame;
    }


    /// <summary>
    /// Adds the "Return to base" key to a tame's hover text where it applies
    /// and a key is set; otherwise the text stays as it is.
    /// </summary>
    internal static string ReturnLine(Tameable tameable, string text)
    {
        string key = Keys.Text(Settings.GroundReturnKey.Value);
        // An empty key text means no key is bound, so nothing is added.
        return key.Length > 0 && ReturnApplies(tameable) ? text + FollowRules.KeyLine(key, "Return to base") : text;
    }


    // ------------------------------------------------------------------
    // Homeward, across characters (peers)
    // ------------------------------------------------------------------

    /// <summary>
    /// Each frame: registers the routed calls on a new game, writes off asks
    /// no one answered, and sends home the tame the key was pressed on.
    /// </summary>
    internal static void Tick(float now)
    {
        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        // A new hub (a new game) registers anew; Register clears pending asks from the old one.
        if (rpc != null && rpc != registeredOn)
        {
            Register(rpc);
        }

        if (Waiting.Count > 0)
        {
            Overdue.Clear();
            foreach (KeyValuePair<ZDOID, Asked> pair in Waiting)
            {
                // An ask counts as unanswered after 4 s; a clock earlier than the ask also writes
                // it off.
                if (now - pair.Value.At > 4f || now < pair.Value.At)
                {
                    Overdue.Add(pair.Key);
                }
            }

            // Removed in a second pass, since Waiting can't change while being iterated.
            foreach (ZDOID id in Overdue)
            {
                Say(Waiting[id].Name + " wasn't sent home: the game looking after it didn't answer (it may not run House Trained).");
                Waiting.Remove(id);
            }
        }

        Tameable? pressed = HouseTrained.Fight.CommandKeys.ThisFrame().Return;
        if (pressed != null && Live && Settings.GroundReturn.Value && ReturnApplies(pressed))
        {
            SendHome(pressed, now);
        }
    }

    /// <summary>
    /// Sends a tame home: right here when this game looks after it, else by
    /// asking the game that does.
    /// </summary>
    static void SendHome(Tameable tameable, float now)
    {
        Character? tame = tameable.GetComponent<Character>();
        ZNetView? view = tameable.GetComponent<ZNetView>();
        if (tame == null || view == null || !view.IsValid())
        {
            return;
        }

        string name = tameable.GetHoverName();
        if (!Target(tame, view.GetZDO(), out Vector3 target))
        {
            Say(string.Format("{0} has no Hoarstone's ground to go back to: none is known within {1:0} m.", name, StoneSearch));
            return;
        }

        if (view.IsOwner())
        {
            Say(Order(tame, target) ? name + " heads back to the Hoarstone's ground." : name + " couldn't be sent home.");
            return;
        }

        long owner = view.GetZDO().GetOwner();
        // Owner 0 means no game holds the tame; without listening registered, no answer could
        // arrive either.
        if (!listening || owner == 0L)
        {
            Say(name + " wasn't sent home: no game this copy of House Trained can ask looks after it this moment. Try again.");
            return;
        }

        ZDOID id = view.GetZDO().m_uid;
        // One pending ask per tame; a repeat press waits for the first answer or its 4 s timeout.
        if (Waiting.ContainsKey(id))
        {
            return;
        }

        Waiting[id] = new Asked(name, now);
        // Order: protocol, id, target; OnAsk reads them in the same order.
        var package = new ZPackage();
        package.Write(Protocol);
        package.Write(id);
        package.Write(target);
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, AskName, package);
    }

    /// <summary>
    /// Where a tame is sent home to: the home it was sent to, its patrol point
    /// on the ground, the last point it was on the ground, or else the nearest
    /// Hoarstone. When marching, a point a little way into the ground is taken.
    /// False when there is nowhere to go.
    /// </summary>
    static bool Target(Character tame, ZDO record, out Vector3 target, bool march = true)
    {
        Vector3 position = tame.transform.position;
        Vector3 home = record.GetVec3(HomeHash, Vector3.zero);
        BaseAI? ai = tame.GetBaseAI();
        // Order of choice: home it was sent to, patrol point on the ground, last point on the
        // ground (Base), then the nearest Hoarstone within StoneSearch (1500 m).
        if (home == Vector3.zero && ai != null && GameHooks.PatrolPointOf != null
            && GameHooks.PatrolPointOf(ai, out Vector3 patrol) && Inside(patrol))
        {
            home = patrol;
        }

        if (home == Vector3.zero)
        {
            home = record.GetVec3(BaseHash, Vector3.zero);
        }

        bool stone = false;
        if (home == Vector3.zero)
        {
            if (!DrareVex.HoarstoneGround.Ground.NearestStone(position, StoneSearch, out home))
            {
                // Target gets the tame's own position when nothing is found, only because an out
                // parameter must be set.
                target = position;
                return false;
            }

            stone = true;
        }

        if (!march)
        {
            target = home;
            return true;
        }

        float distance = Vector3.Distance(position, home);
        if (!GroundRules.MarchIn(position, home, inside, 1f, distance + 4f, 4f, out target))
        {
            // With no inside point found, a stone's position is moved beside the stone, since the
            // stone itself isn't a place to stand.
            target = stone ? HouseTrained.Home.HomeRules.BesideStone(home, position) : home;
        }

        return true;
    }

    /// <summary>
    /// Sends a tame this game looks after home: it stops following, staying
    /// and patrolling, and gets the target as its home.
    /// </summary>
    static bool Order(Character tame, Vector3 target)
    {
        ZNetView? view = tame.GetComponent<ZNetView>();
        MonsterAI? ai = tame.GetComponent<MonsterAI>();
        // The owner alone may write the ZDO; a ridden tame isn't sent.
        if (view == null || !view.IsValid() || !view.IsOwner() || ai == null || !tame.IsTamed()
            || tame.IsDead() || HouseTrained.Ride.Mounts.Ridden(tame))
        {
            return false;
        }

        ZDO zdo = view.GetZDO();
        ai.SetFollowTarget(null);
        // Following is cleared both on the AI and in the follow record, so it doesn't come back
        // when the record is read again.
        zdo.Set(ZDOVars.s_follow, string.Empty);
        ai.ResetPatrolPoint();
        if (zdo.GetBool(Following.StayHash, false))
        {
            zdo.Set(Following.StayHash, false);
        }

        if (zdo.GetBool(HouseTrained.Fight.Patrols.MarkHash, false))
        {
            zdo.Set(HouseTrained.Fight.Patrols.MarkHash, false);
        }

        zdo.Set(HomeHash, target == Vector3.zero ? HouseTrained.Home.HomeRules.ZeroStandIn : target);
        TameInfo info = Tames.Of(tame);
        // GroundUntil zero makes the next StateOf work the state out afresh and pick up the new
        // home.
        info.GroundUntil = 0f;
        info.HomeStuckSince = float.NaN;
        info.HomeTarget = target;
        info.HomeWalk.Restart(tame.transform.position, Time.time);
        Tell(info, Time.time, "was sent home (\"Return to base\")");
        return true;
    }

    /// <summary>Registers the two routed calls on a game's hub.</summary>
    static void Register(ZRoutedRpc rpc)
    {
        registeredOn = rpc;
        Waiting.Clear();
        // listening stays false until both calls register; if the second fails, the first stays
        // registered but no asks are sent.
        listening = false;
        try
        {
            rpc.Register<ZPackage>(AskName, OnAsk);
            rpc.Register<ZPackage>(AnswerName, OnAnswer);
            listening = true;
        }
        catch (ArgumentException)
        {
            // A name already taken: this copy doesn't listen.
        }
    }

    /// <summary>
    /// Another player asks to send home a tame this game looks after. The
    /// answer: 0 switched off, 1 sent, 2 changing hands, 3 not sent.
    /// </summary>
    static void OnAsk(long sender, ZPackage package)
    {
        try
        {
            int protocol = package.ReadInt();
            ZDOID id = package.ReadZDOID();
            Vector3 target = package.ReadVector3();
            // The fields are read before the protocol check so the package is always read in one
            // order; asks below protocol 1 get no answer and time out.
            if (protocol < 1)
            {
                return;
            }

            int result = 0;
            if (Live && Settings.GroundReturn.Value)
            {
                GameObject? found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character? tame = found != null ? found.GetComponent<Character>() : null;
                ZNetView? view = found != null ? found.GetComponent<ZNetView>() : null;
                // 3: no such tame here; 2: found but this game no longer owns it; 1: it can be
                // sent here.
                result = tame == null || view == null || !view.IsValid() ? 3 : !view.IsOwner() ? 2 : 1;
                if (result == 1)
                {
                    servingTame = tame;
                    servingTarget = target;
                    served = false;
                    // The send-home runs through a static delegate so Module.Guard can wrap it;
                    // the tame and target are handed over in static fields first, and served stays
                    // false if Order throws, which turns the answer into 3.
                    Module.Guard("sending a tame home for another player", serve);
                    result = served ? 1 : 3;
                }
            }

            var answer = new ZPackage();
            answer.Write(Protocol);
            answer.Write(id);
            answer.Write(result);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerName, answer);
        }
        catch (Exception e)
        {
            Module.Warn("A friend's \"Return to base\" couldn't be read: " + e.Message);
        }
    }

    /// <summary>The answer to a send-home this game asked for.</summary>
    static void OnAnswer(long sender, ZPackage package)
    {
        try
        {
            package.ReadInt();
            ZDOID id = package.ReadZDOID();
            int result = package.ReadInt();
            // An answer with no pending ask (timed out, or a new game) is dropped.
            if (!Waiting.TryGetValue(id, out Asked asked))
            {
                return;
            }

            Waiting.Remove(id);
            switch (result)
            {
                case 1:
                    Say(asked.Name + " heads back to the Hoarstone's ground.");
                    break;
                case 0:
                    Say(asked.Name + " wasn't sent home: the game looking after it has this part of House Trained, or Hoarstone, switched off.");
                    break;
                case 2:
                    Say(asked.Name + " wasn't sent home: it was changing hands between games. Try again.");
                    break;
                default:
                    Say(asked.Name + " wasn't sent home.");
                    break;
            }
        }
        catch (Exception e)
        {
            Module.Warn("A friend's answer to \"Return to base\" couldn't be read: " + e.Message);
        }
    }

    static void Say(string text) => DrareVex.Kit.Say.Center(text);

    static void Tell(TameInfo? info, float now, string what) => Tell(info, now, what, what);

    /// <summary>Logs a line for a tame, each kind at most every <see cref="LogEvery"/> seconds.</summary>
    static void Tell(TameInfo? info, float now, string kind, string what)
    {
        // Each kind of line is logged at most every 10 s per tame; Hunt's start passes a fixed
        // kind so naming different enemies doesn't beat that limit.
        if (info != null && Settings.GroundLog.Value && info.GroundLog.Due(kind, now, LogEvery))
        {
            Module.Log.LogInfo("House Trained: a " + info.Prefab + " " + what + " (with the Hoarstone).");
        }
    }

    /// <summary>Drops what is kept between frames.</summary>
    internal static void Forget()
    {
        Intruders.Clear();
        intrudersUntil = 0f;
        Waiting.Clear();
    }

    /// <summary>
    /// ZDO key of the home a tame was sent to.
    /// </summary>
    internal static readonly int HomeHash = "obtetia.housetrained.home".GetStableHashCode();

    /// <summary>ZDO key of the last point it was on the ground before leaving it.</summary>
    internal static readonly int BaseHash = "obtetia.housetrained.base".GetStableHashCode();

    /// <summary>
    /// Cached delegates, so passing Inside and Random.Range doesn't allocate each call.
    /// </summary>
    static readonly Func<Vector3, bool> inside = Inside;

    static readonly Func<float, float, float> Random = UnityEngine.Random.Range;
    static readonly GroundWorld World = new GroundWorld();
    static readonly List<Character> Intruders = new List<Character>();
    static readonly List<Vector3> Corners = new List<Vector3>();
    static readonly Func<int, bool> walledAt = WalledAt;

    /// <summary>One "Return to base" asked of another game and not answered yet.</summary>
    readonly struct Asked
    {
        public readonly string Name;
        public readonly float At;
        public Asked(string name, float at) { Name = name; At = at; }
    }

    /// <summary>Pending sends-home, by the tame's id, so the answer finds what to name.</summary>
    static readonly Dictionary<ZDOID, Asked> Waiting = new();

    /// <summary>Ids to be written off, reused.</summary>
    static readonly List<ZDOID> Overdue = new();

    /// <summary>
    /// Reads servingTame and servingTarget set just before Module.Guard runs it in OnAsk, so those
    /// two must be set before each call.
    /// </summary>
    static readonly Action serve = () => served = Order(servingTame!, servingTarget);

    /// <summary>
    /// Where a new wander point on the ground is looked for: snapped to the
    /// nav mesh, on the ground, with a route there that stays on it.
    /// </summary>
    sealed class GroundWorld : IWanderWorld
    {
        BaseAI? ai;
        float level;
        NavMeshQueryFilter filter;
        bool snaps;

        public bool Start(BaseAI forAi)
        {
            ai = forAi;
            level = forAi.transform.position.y;

            snaps = Pathfinding.instance != null && GameHooks.AgentId != null;
            if (snaps)
            {
                filter = new NavMeshQueryFilter
                {
                    agentTypeID = GameHooks.AgentId!(Pathfinding.instance, forAi.m_pathAgentType),
                    areaMask = NavMesh.AllAreas,
                };
            }

            return true;
        }

        public bool Snap(Vector3 candidate, out Vector3 onMesh)
        {
            onMesh = candidate;
            if (!snaps)
            {
                return true;
            }

            // Probed half a metre above the AI's height, within 2 m, so a point on another level
            // is not taken.
            var probe = new Vector3(candidate.x, level + 0.5f, candidate.z);
            if (NavMesh.SamplePosition(probe, out NavMeshHit hit, 2f, filter))
            {
                onMesh = hit.position;
                return true;
            }

            return false;
        }

        public bool Valid(Vector3 point) =>
            Ground.Inside(point) && (GameHooks.ValidWanderPoint == null
                                     || GameHooks.ValidWanderPoint(ai!, point));

        public bool Clear(Vector3 point, Vector3 facing, float margin) => true;

        public bool HavePath(Vector3 from, Vector3 to, out Vector3 arrival)
        {
            arrival = to - from;
            Pathfinding? pathfinding = Pathfinding.instance;
            // Without pathfinding any point is taken; otherwise both a full route and its staying
            // on the ground are needed.
            return pathfinding == null
                   || pathfinding
                       .GetPath(from, to, corners, ai!.m_pathAgentType, true, true, true)
                       && CornersStayInside(ai, corners);
        }

        public bool HeadClear(Vector3 point, Vector3 facing) => true;

        readonly List<Vector3> corners = new List<Vector3>();
    }
}
