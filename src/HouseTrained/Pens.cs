/*
 * Keeps penned tames on their side of walls through entry points run before and after game calls,
 * all skipped for tames that are not penned or that are following with FollowFreeOfPens on. Ground
 * contact with a creature's top or a too-high wall edge is dropped. Birth and grow-up hooks record
 * the parent or young in static fields, and the matching After calls use them to move offspring.
 * Sight, attack and enemy choice are filtered by wall and path checks. Idle hooks pick and watch
 * wander walks through the shared GameWorld, which Start must prime before its query methods are
 * used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace HouseTrained
{
    /// <summary>Keeps penned tames on their side of the walls: what they stand on, where their young are
    ///     put, what they see and chase, and where they wander.</summary>
    internal static class Pens
    {
        /// <summary>
        /// Seconds passed to info.Log.Due with each message, which limits how often the same line
        /// is repeated for one tame.
        /// </summary>
        private const float LogEvery = 10f;
        private const string OnCreatureLine = "doesn't stand on a creature";
        /// <summary>
        /// Filled with the measured height to two decimals, and only when Telling says the line is
        /// due.
        /// </summary>
        private const string ClimbLine = "doesn't climb a piece's edge {0:0.00} m up";
        private const string LetGoLine = "let go of {0} behind a wall, out of reach";
        /// <summary>
        /// Caps path queries in one AfterFindEnemy call at 3, so a crowd of walled-off enemies
        /// costs at most three navigation lookups.
        /// </summary>
        private const int MostPathQueries = 3;
        /// <summary>
        /// Used twice: as seconds between head casts in WallAhead, and as the 0.1 m step in
        /// Unstick's walk toward the young one's spot.
        /// </summary>
        private const float CastEvery = 0.1f;
        /// <summary>
        /// Seconds WalkAway waits before the next ease-out try when all of its directions fail,
        /// replacing the usual 0.5 s.
        /// </summary>
        private const float AwayAgain = 5f;
        private const string NowhereLine = "found nowhere to wander that fits, so it stands";
        private const string CantFinishLine = "stopped a walk it can't finish";
        private const string GoesNowhereLine = "ended a walk that went nowhere";
        private const string HeadLine = "stopped before its head reached a wall";
        private const string AwayLine = "walked away from the wall its head was in";

        /// <summary>
        /// Drops the tame's current ground contact when it stands on a creature's top or on a wall
        /// edge above its step limit, then logs it and may nudge the tame off the creature.
        /// Terrain, tames that are not penned, free followers, and ridden tames when PensRidden is
        /// off are left alone.
        /// </summary>
        internal static void BeforeGroundContact(Character tame)
        {
            TameInfo info = Tames.Of(tame);
            // With PensRidden off, a ridden tame is exempt.
            if (!info.Penned || (!Settings.PensRidden.Value && Ride.Mounts.Ridden(tame))
                || FreeFollower(tame.GetBaseAI())) return;

            Collider ground = GameHooks.GroundCollider(tame);
            if (ground == null) return;

            // Creature is tested first, so a collider that passes both tests counts as a creature.
            GroundKind what = Walls.IsCreature(ground) ? GroundKind.Creature
                : Walls.IsWall(ground) ? GroundKind.WallPiece : GroundKind.Terrain;
            if (what == GroundKind.Terrain) return;
            // Where the foot is standing need not be where the body is, so check it and not the body.
            if (what == GroundKind.Creature && !OnTopOf(ground, GameHooks.GroundPoint(tame))) return;

            // A positive Step setting overrides every tame; at 0 or below, each tame uses its own
            // step height.
            float limit = Settings.Step.Value > 0f ? Settings.Step.Value : info.OwnStep;

            // Where the first reading is over the limit, measure the face itself.
            float over = 0f;
            if (what == GroundKind.WallPiece && Settings.NoClimbing.Value)
            {
                Vector3 at = GameHooks.GroundPoint(tame);
                Transform pose = tame.transform;
                float height = pose.localScale.y;
                // First reading with a slope factor of 1; the face under the foot is sampled only
                // when this reading is already over the limit.
                over = GroundRule.Height(at.y, pose.position.y, info.FootOffset, height, info.BodyRadius, 1f);
                if (over > limit)
                {
                    // The second reading feeds the face normal, the tame's last ground normal and
                    // whether FaceUnder found a face into SlopeUp.
                    bool raised = Walls.FaceUnder(ground, at, out Vector3 normal);
                    over = GroundRule.Height(at.y, pose.position.y, info.FootOffset, height, info.BodyRadius,
                        GroundRule.SlopeUp(raised, normal, tame.GetLastGroundNormal()));
                }
            }

            // When Clears is false the contact stands and nothing below runs, including logging
            // and nudging.
            if (!GroundRule.Clears(what, over, limit, Settings.NoStacking.Value, Settings.NoClimbing.Value))
                return;

            GameHooks.ResetGroundContact(tame);
            float now = Time.time;
            // The creature line has fixed text, so Tell is enough; the climb line is formatted
            // only when due, which skips string.Format when no log is written.
            if (what == GroundKind.Creature) Tell(info, now, OnCreatureLine);
            else if (Telling(info, now, ClimbLine)) Say(info, string.Format(ClimbLine, over));

            // Nudging needs creature ground, a positive Nudge setting and info.Nudge.OnCreature's
            // consent at this time.
            float push = Settings.Nudge.Value;
            if (what != GroundKind.Creature || push <= 0f
                || !info.Nudge.OnCreature(now)) return;
            // Both rigidbodies are needed for the direction. VelocityChange adds push straight to
            // the velocity, whatever the mass.
            Rigidbody body = GameHooks.Body(tame);
            Rigidbody other = ground.attachedRigidbody;
            if (body != null && other != null)
                body.AddForce(NudgeWatch.Away(
                    tame.transform.position, other.position, tame.transform.right) * push, ForceMode.VelocityChange);
        }

        /// <summary>Whether the thing the tame is standing on is the body of a creature that is not a
        ///     player, and the contact is on top of it. Resolved once per rigidbody.</summary>
        private static bool OnTopOf(Collider ground, Vector3 contact)
        {
            // A collider with no rigidbody is never a creature's top.
            Rigidbody body = ground.attachedRigidbody;
            if (body == null) return false;
            if (!CharacterOf.TryGetValue(body, out Character on))
            {
                // Once over 256 entries the whole cache is cleared to bound its growth; a null
                // result is cached too, so bodies without a Character are looked up only once.
                if (CharacterOf.Count > 256) CharacterOf.Clear();
                on = body.GetComponent<Character>();
                CharacterOf[body] = on;
            }
            // Players are never counted, so tames may still stand on them.
            if (on == null || on is Player) return false;
            return GroundRule.OnTop(contact.y, on.GetCenterPoint().y);
        }

        // ---------------------------------------------------------------------------------------
        // Where a newborn is put.
        // ---------------------------------------------------------------------------------------

        private static Character parent;
        /// <summary>
        /// Snapshot of the parent's position and facing taken at BeforeBirth; Place measures walls
        /// and spots from here, not from where the parent is later.
        /// </summary>
        private static Vector3 parentAt;
        private static Vector3 parentForward;
        private static float parentOffset;
        /// <summary>
        /// Set only between BeforeBirth and AfterBirth for a penned parent; AfterSetLevel and
        /// AfterSetQuality act on births only while it is true.
        /// </summary>
        private static bool birthNoted;

        /// <summary>Notes the parent of a birth.</summary>
        internal static void BeforeBirth(Procreation procreation)
        {
            // Cleared first so that a birth by a parent that is not penned cannot reuse the
            // previous parent's data.
            birthNoted = false;
            Character by = procreation.GetComponent<Character>();
            if (by == null || !by.IsTamed() || !Tames.Of(by).Penned) return;
            parent = by;
            parentAt = by.transform.position;
            parentForward = by.transform.forward;
            // The larger of the two offsets bounds the spawn area; anything made within it plus 1
            // m horizontally is taken as the offspring.
            parentOffset = Mathf.Max(procreation.m_spawnOffset, procreation.m_spawnOffsetMax);
            birthNoted = true;
        }

        /// <summary>
        /// Also drops the parent reference so it is not held after the birth.
        /// </summary>
        internal static void AfterBirth() { birthNoted = false; parent = null; }

        /// <summary>Puts a newborn on the parent's side of the wall, or moves a grown-up out of the wall
        ///     it grew up in.</summary>
        internal static void AfterSetLevel(Character created)
        {
            if (created == null) return;
            Vector3 at = created.transform.position;
            // Excludes the parent itself and anything outside parentOffset + 1 m on the ground
            // plane; with an offset of 3, a creature 3.5 m away qualifies and one 4.5 m away does
            // not.
            if (birthNoted && Parts.BirthsOn && created != parent && Utils.DistanceXZ(at, parentAt) <= parentOffset + 1f)
            {
                TameInfo info = Tames.Of(created);
                float height = created.transform.localScale.y;
                // Body radius and height are scaled by the newborn's Y scale before being passed
                // to Place.
                Place(created.transform, created.GetComponent<Rigidbody>(),
                    info.BodyRadius * height, info.BodyHeight * height, "a newborn");
                return;
            }
            // A grown-up counts only if it appears within 0.1 m of where the noted young stood
            // (squared distance under 0.01), is not that young one, and is a penned tame.
            if (growNoted && Parts.GrowUpsOn && created != young && (at - youngAt).sqrMagnitude < 0.01f
                && created.IsTamed() && Tames.Of(created).Penned)
            {
                Unstick(created);
            }
        }

        /// <summary>Puts a dropped egg on the parent's side of the wall.</summary>
        internal static void AfterSetQuality(ItemDrop egg)
        {
            // An egg uses a fixed 0.2 m radius and 0.4 m height in place of a body size.
            if (birthNoted && Parts.BirthsOn && egg != null && Utils.DistanceXZ(egg.transform.position, parentAt) <= parentOffset + 1f)
                Place(egg.transform, egg.GetComponent<Rigidbody>(), 0.2f, 0.4f, "an egg");
        }

        /// <summary>
        /// Needs the parent noted at BeforeBirth. Leaves the newborn where it is when no wall
        /// separates it from the parent. Otherwise it goes to the first spot from
        /// Placement.AroundParent that is on the parent's side with room for its capsule, or onto
        /// the parent's own spot if none passes.
        /// </summary>
        private static void Place(Transform newborn, Rigidbody body, float radius, float tall, string what)
        {
            TameInfo info = Tames.Of(parent);
            float parentHeight = parent.transform.localScale.y;
            float foot = parentAt.y + info.FootOffset * parentHeight;
            float topY = info.BodyHeight * parentHeight;
            // Already on the parent's side, so it is left alone.
            if (!Walls.BetweenSpots(parentAt, newborn.position, foot, topY)) return;

            // The test capsule's lower centre sits 0.1 m above the parent's foot plus one radius.
            // The upper centre is never below it: for an egg with foot 10, both are 10.3, so the
            // test is a single sphere.
            float low = foot + 0.1f + radius;
            float high = Mathf.Max(low, foot + 0.1f + tall - radius);
            // Fallback when no candidate passes: the parent's recorded position.
            Vector3 chosen = parentAt;
            foreach (Vector3 spot in Placement.AroundParent(parentAt, parentForward, parentOffset))
            {
                if (Walls.BetweenSpots(parentAt, spot, foot, topY) || Walls.Overlapping(
                    new Vector3(spot.x, low, spot.z), new Vector3(spot.x, high, spot.z), radius, out _) != 0) continue;
                chosen = spot;
                break;
            }
            newborn.position = chosen;
            // Set on the rigidbody too, so body and transform agree on the new spot.
            if (body != null) body.position = chosen;
            if (Settings.PensLog.Value)
                Module.Log.LogInfo(("House Trained put " + what + " of "
                    + Utils.GetPrefabName(parent.gameObject) + " on its side of the wall (tames in pens)."));
        }

        // ---------------------------------------------------------------------------------------
        // Where a grown-up is put.
        // ---------------------------------------------------------------------------------------

        private static Character young;
        private static Vector3 youngAt;
        /// <summary>
        /// Set only between BeforeGrowUp and AfterGrowUp for a tamed young one; AfterSetLevel
        /// checks it before unsticking.
        /// </summary>
        private static bool growNoted;

        internal static void BeforeGrowUp(Character growing, Vector3 at, bool tamed)
        {
            // Reset first so an untamed grow-up cannot reuse the last young one's spot.
            growNoted = false;
            if (!tamed) return;
            young = growing;
            youngAt = at;
            growNoted = true;
        }

        internal static void AfterGrowUp() { growNoted = false; young = null; }

        /// <summary>Moves a penned tame that grew up at the given point out of what it overlaps.</summary>
        internal static void UnstickNew(Character created, Vector3 grewAt)
        {
            // For callers that know where the young one stood without the noted grow-up state; the
            // same penned-tame and GrowUpsOn tests apply.
            if (created != null && Parts.GrowUpsOn && created.IsTamed() && Tames.Of(created).Penned)
                Unstick(created, grewAt);
        }

        /// <summary>Moves a grown-up out of what it overlaps, toward where the young one stood.</summary>
        private static void Unstick(Character adult) { Unstick(adult, youngAt); }

        /// <summary>
        /// Pushes the adult out of overlapping colliders in up to 3 passes. Each pass ends early if
        /// nothing overlaps. Position and rigidbody are written only when something moved it.
        /// </summary>
        private static void Unstick(Character adult, Vector3 youngAt)
        {
            CapsuleCollider collider = adult.GetComponent<CapsuleCollider>();
            if (collider == null) return;
            Transform pose = adult.transform;
            Vector3 start = pose.position;
            bool moved = false;
            for (int pass = 0; pass < 3; pass++)
            {
                Bounds at = collider.bounds;
                // The collider's bounds are at the current pose, so they are shifted to the trial
                // position built up so far.
                at.center += start - pose.position;
                // Capsule from the bounds: the ends are inset by the X extent and the radius is
                // the larger horizontal extent. With extents (0.5, 1, 0.5), the ends are at centre
                // ±0.5 m and the radius is 0.5.
                int found = Walls.Overlapping(at.center - Vector3.up * (at.extents.y - at.extents.x),
                    at.center + Vector3.up * (at.extents.y - at.extents.x),
                    Mathf.Max(at.extents.x, at.extents.z), out Collider[] near);

                bool hit = false;
                for (int i = 0; i < found; i++)
                {
                    Collider other = near[i];
                    // Colliders found by the capsule test but not actually penetrating at the
                    // trial pose are skipped.
                    if (!Physics.ComputePenetration(collider, start, pose.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out Vector3 pushOut, out float pushDepth))
                    {
                        continue;
                    }
                    // A non-convex mesh collider cannot give a closest point, so its bounds are used.
                    Vector3 stuckAt = other is MeshCollider mesh && !mesh.convex
                        ? other.bounds.ClosestPoint(youngAt) : other.ClosestPoint(youngAt);
                    Vector3 away = youngAt - stuckAt;
                    // Only horizontal movement is used, so the adult is never lifted or sunk.
                    away.y = 0f;
                    pushOut.y = 0f;
                    // A negative dot means the physics push leads away from where the young one
                    // stood, through to the far side. The adult then steps toward that spot in 0.1
                    // m steps until it no longer penetrates.
                    if (away.sqrMagnitude > 0.0001f && Vector3.Dot(pushOut, away) < 0f)
                    {
                        pushOut = away.normalized;
                        pushDepth = CastEvery;
                        // Depth starts at 0.1 and grows by 0.1 while still penetrating, for at
                        // most 40 steps, so it is capped at about 4.1 m.
                        for (int step = 0; step < 40 && Physics.ComputePenetration(collider, start + pushOut * pushDepth,
                            pose.rotation, other, other.transform.position, other.transform.rotation,
                            out _, out _); pushDepth += CastEvery, step++)
                        {
                        }
                    }
                    else
                    {
                        // A push with no real horizontal part, such as a purely vertical one, is
                        // ignored.
                        if (!(pushOut.sqrMagnitude > 1e-6f)) continue;
                        pushOut.Normalize();
                    }

                    // An extra 0.05 m clears the contact. Later colliders in the same pass are
                    // tested from this shifted start.
                    start += pushOut * (pushDepth + 0.05f);
                    hit = true;
                }

                if (!hit) break;
                moved = true;
            }
            if (!moved) return;

            pose.position = start;
            Rigidbody body = adult.GetComponent<Rigidbody>();
            if (body != null) body.position = start;
            if (Settings.PensLog.Value)
                Module.Log.LogInfo(("House Trained moved a new "
                    + Utils.GetPrefabName(adult.gameObject) + " out of the wall it grew up in (tames in pens)."));
        }

        // ---------------------------------------------------------------------------------------
        // What a penned tame sees and chases.
        // ---------------------------------------------------------------------------------------

        internal static void AfterCanSee(BaseAI ai, Character target, ref bool seen)
        {
            // Only ever turns sight off; a target the game could not see stays unseen.
            Character tame = Chosen(ai, out TameInfo info);
            if (tame != null && BehindWall(tame, info, target)) seen = false;
        }

        /// <summary>
        /// True for any tame the pens do not apply to.
        /// </summary>
        internal static bool MayAttack(MonsterAI ai, Character target)
        {
            Character tame = Chosen(ai, out TameInfo info);
            return tame == null || !BehindWall(tame, info, target);
        }

        /// <summary>Swaps an enemy behind a wall for the nearest one that is not behind one, or that can
        ///     be reached by a path.</summary>
        internal static void AfterFindEnemy(BaseAI ai, ref Character found)
        {
            // Keeps an enemy behind a wall if a path reaches it. Otherwise it picks the nearest
            // sensed, awake enemy with no wall between or with a path, and sets found to null when
            // none qualifies.
            Character tame = Chosen(ai, out TameInfo info);
            if (tame == null || !Walls.Between(tame.GetCenterPoint(), found.GetCenterPoint())) return;

            float now = Time.time;
            // info.Far holds enemies already found unreachable, so their path query is not
            // repeated while it still knows them.
            if (!info.Far.Knows(found, now))
            {
                if (HasPath(ai, tame, found)) return;
                info.Far.Remember(found, now);
            }

            Vector3 here = ai.transform.position;
            // Shared static list, cleared before and after use.
            Candidates.Clear();
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == null || other == found || other == tame || other.IsDead() || other.m_aiSkipTarget
                    || !BaseAI.IsEnemy(tame, other)) continue;
                BaseAI otherAi = other.GetBaseAI();
                if (otherAi != null && otherAi.IsSleeping()) continue;
                if (ai.CanSenseTarget(other))
                    Candidates.Add(new Candidate(Vector3.Distance(other.transform.position, here), other));
            }
            // Candidate.CompareTo orders by distance only, nearest first.
            Candidates.Sort();

            Character chosen = null;
            int queries = 0;
            foreach (Candidate candidate in Candidates)
            {
                if (!Walls.Between(tame.GetCenterPoint(), candidate.Enemy.GetCenterPoint()))
                {
                    chosen = candidate.Enemy;
                    break;
                }
                // Only path queries count toward the cap; candidates with no wall between cost
                // none. Unreachable ones are remembered for later calls.
                if (queries < MostPathQueries && !info.Far.Knows(candidate.Enemy, now))
                {
                    queries++;
                    if (HasPath(ai, tame, candidate.Enemy))
                    {
                        chosen = candidate.Enemy;
                        break;
                    }
                    info.Far.Remember(candidate.Enemy, now);
                }
            }
            Candidates.Clear();
            found = chosen;
        }

        /// <summary>Lets go of a target that has stayed behind a wall and out of reach for long enough.</summary>
        internal static void AfterUpdateTarget(MonsterAI ai, ref bool canHear, ref bool canSee)
        {
            // Checked at most every 0.5 s per tame. When info.LetGo reports the target out of
            // reach long enough (LetGoAfter), it clears the target, the hear and see results and
            // the target info.
            Character target = GameHooks.TargetCreature(ai);
            if (target == null) return;
            Character tame = Chosen(ai, out TameInfo info);
            float now = Time.time;
            if (tame == null || now < info.NextLetGoCheck) return;
            info.NextLetGoCheck = now + 0.5f;
            if (!info.LetGo.Check(target, OutOfReach(ai, tame, target), now, Settings.LetGoAfter.Value)) return;

            info.LetGo.Reset();
            GameHooks.TargetCreature(ai) = null;
            canHear = false;
            canSee = false;
            GameHooks.SetTargetInfo(ai, ZDOID.None);
            // A tame hurt within the last 5 s stays alerted.
            if (GameHooks.TimeSinceHurt(ai) > 5f) GameHooks.SetAlerted(ai, false);
            if (Telling(info, now, LetGoLine))
                Say(info, string.Format(LetGoLine, Utils.GetPrefabName(target.gameObject)));
        }

        /// <summary>
        /// The wall test is cached for 0.25 s per target; a different target forces a new test.
        /// </summary>
        private static bool BehindWall(Character tame, TameInfo info, Character target)
        {
            float now = Time.time;
            if (info.SightTarget != target || now >= info.SightUntil)
            {
                info.SightTarget = target;
                info.SightUntil = now + 0.25f;
                info.SightBlocked = Walls.Between(tame.GetCenterPoint(), target.GetCenterPoint());
            }
            return info.SightBlocked;
        }

        private static bool OutOfReach(BaseAI ai, Character tame, Character enemy)
        {
            // The path query runs only when a wall is between them.
            return Walls.Between(tame.GetCenterPoint(), enemy.GetCenterPoint()) && !HasPath(ai, tame, enemy);
        }

        private static bool HasPath(BaseAI ai, Character tame, Character enemy)
        {
            // Without pathfinding, every enemy counts as reachable, so none is dropped for lack of
            // navigation.
            return Pathfinding.instance == null
                || Pathfinding.instance.HavePath(tame.transform.position, enemy.transform.position, ai.m_pathAgentType);
        }

        // ---------------------------------------------------------------------------------------
        // Where a penned tame wanders.
        // ---------------------------------------------------------------------------------------

        internal static void BeforeIdle(BaseAI ai)
        {
            // Picks new wander points when the game's wander timer has run out, and while standing
            // still eases the tame away from a wall its head is in. Skips flying, swimming and
            // ridden tames, and the frame in which WalksHomeFrame was set.
            Character tame = Chosen(ai, out TameInfo info);
            if (tame == null || tame.IsFlying() || tame.IsSwimming() || Ride.Mounts.Ridden(tame)
                || info.WalksHomeFrame == Time.frameCount) return;

            Vector3 here = tame.transform.position;
            Vector3 centre = Centre(ai, info, here, out bool far);
            // Far from the wander centre, the walk home is left to the game.
            if (far) return;

            float now = Time.time;
            ref float timer = ref GameHooks.WanderTimer(ai);
            ref bool reached = ref GameHooks.WanderReached(ai);
            ref Vector3 target = ref GameHooks.WanderTarget(ai);
            // A new point is picked only when the timer has run out; otherwise only the ease-out
            // check below runs.
            if (timer <= 0f)
            {
                if (Parts.WanderOn && World.Start(ai, tame, info, now))
                {
                    float range = Fight.Roam.PensRange(ai, Settings.Range.Value);
                    if (WanderPick.Pick(centre, here, tame.transform.forward, range, Settings.Tries.Value,
                        Settings.WallMargin.Value, Random, World, out Vector3 point))
                    {
                        Walk(ai, info, here, now, ref reached, ref target, point);
                    }
                    else
                    {
                        // Marked reached so AfterIdle watches nothing until the next pick.
                        reached = true;
                        Tell(info, now, NowhereLine);
                    }
                    // Reset whenever World.Start succeeds, found point or not: with an interval of
                    // 4 s, the next pick comes after 4 to 6 s.
                    timer = UnityEngine.Random.Range(ai.m_randomMoveInterval, ai.m_randomMoveInterval * 1.5f);
                }
                return;
            }

            // While standing, checked at most every 0.5 s: a wall within reach.Ahead of the head
            // starts a short walk away from it.
            if (reached && Parts.EaseOutOn && now >= info.NextEaseOut)
            {
                info.NextEaseOut = now + 0.5f;
                Reach reach = info.ReachNow(tame.transform);
                if (Walls.AheadOfHead(here, tame.transform.forward, reach, reach.Ahead, Foot(tame, info))
                    && World.Start(ai, tame, info, now))
                    WalkAway(ai, tame, info, here, now, ref reached, ref target, reach);
            }
        }

        /// <summary>
        /// Watches a walk in progress and ends it when its path is gone, it stops getting anywhere,
        /// or a wall is ahead of the head.
        /// </summary>
        internal static void AfterIdle(BaseAI ai)
        {
            Character tame = Chosen(ai, out TameInfo info);
            if (tame == null || tame.IsFlying() || tame.IsSwimming() || Ride.Mounts.Ridden(tame)) return;

            ref bool reached = ref GameHooks.WanderReached(ai);
            float now = Time.time;
            Vector3 here = tame.transform.position;
            if (reached || !World.Start(ai, tame, info, now)) return;

            Centre(ai, info, here, out bool far);
            // A far tame is left to the game's walk home; FreshWalk is cleared so a later walk
            // does not start in the wrong phase.
            if (far)
            {
                info.FreshWalk = false;
                return;
            }

            Vector3 target = GameHooks.WanderTarget(ai);
            // A target changed since the last call is a new walk: the stuck watch restarts and the
            // walk ends if World.HavePath finds no path.
            if (Parts.WanderOn && target != info.Picked)
            {
                info.Picked = target;
                info.Stuck.Restart(here, now);
                if (!World.HavePath(here, target, out _))
                {
                    Stop(tame, ref reached);
                    Tell(info, now, CantFinishLine);
                    return;
                }
            }

            Vector3 moveDir = tame.GetMoveDir();
            // FreshWalk is used by only one phase decision. Outside the Heading phase the stuck
            // watch restarts, so turning in place never counts as stuck.
            WalkPhase phase = Heading.Phase(info.FreshWalk, moveDir, ai.m_moveMinAngle);
            info.FreshWalk = false;
            if (phase != WalkPhase.Heading)
            {
                info.Stuck.Restart(here, now);
                // While turning at a creep toward a wall, movement is zeroed for this frame
                // without ending the walk.
                if (phase == WalkPhase.Turning && Parts.HeadsOn && Heading.Creeping(moveDir) && WallAhead(tame, info, here, now))
                    tame.SetMoveDir(Vector3.zero);
                return;
            }

            if (Parts.WanderOn && info.Stuck.Stuck(here, now, Settings.Stuck.Value))
            {
                Stop(tame, ref reached);
                Tell(info, now, GoesNowhereLine);
                return;
            }

            if (Parts.HeadsOn && WallAhead(tame, info, here, now))
            {
                Stop(tame, ref reached);
                Tell(info, now, HeadLine);
            }
        }

        /// <summary>
        /// The head cast runs at most every CastEvery seconds; in between it returns the last
        /// result. The look-ahead grows with horizontal speed through Travel.Ahead.
        /// </summary>
        private static bool WallAhead(Character tame, TameInfo info, Vector3 here, float now)
        {
            if (now < info.NextHeadCast) return info.WallWasAhead;
            info.NextHeadCast = now + CastEvery;
            Reach reach = info.ReachNow(tame.transform);
            Vector3 velocity = tame.GetVelocity();
            velocity.y = 0f;
            float ahead = Travel.Ahead(reach.Ahead, Settings.HeadMargin.Value, velocity.magnitude, tame.m_acceleration, Travel.LookGap);
            info.WallWasAhead = Walls.AheadOfHead(here, tame.transform.forward, reach, ahead, Foot(tame, info));
            return info.WallWasAhead;
        }

        private static void Stop(Character tame, ref bool reached)
        {
            reached = true;
            tame.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Starts a walk to the point and resets the watch state. NextHeadCast = now forces a fresh
        /// head cast. The last path time, where that hook exists, is set far in the past.
        /// </summary>
        private static void Walk(BaseAI ai, TameInfo info, Vector3 here, float now, ref bool reached, ref Vector3 target, Vector3 point)
        {
            target = point;
            reached = false;
            info.Picked = point;
            info.Stuck.Restart(here, now);
            info.NextHeadCast = now;
            info.WallWasAhead = false;
            info.FreshWalk = true;
            if (GameHooks.LastPathTime != null) GameHooks.LastPathTime(ai) = -1000f;
        }

        /// <summary>
        /// Tries spots straight behind, then turned 45° each way, at max(2, reach.Ahead): with an
        /// Ahead of 1.2 m that is 2 m. The first spot WanderPick.Takes accepts becomes the walk.
        /// </summary>
        private static void WalkAway(BaseAI ai, Character tame, TameInfo info, Vector3 here, float now,
            ref bool reached, ref Vector3 target, Reach reach)
        {
            Vector3 back = -tame.transform.forward;
            back.y = 0f;
            // When the tame faces straight up or down there is no horizontal back, so nothing is
            // tried.
            if (back.sqrMagnitude < 1e-6f) return;
            back.Normalize();
            float distance = Mathf.Max(2f, reach.Ahead);
            foreach (float turn in AwayTurns)
            {
                Vector3 candidate = here + WanderPick.Turn(back, turn * Mathf.Deg2Rad) * distance;
                if (WanderPick.Takes(here, candidate, Settings.WallMargin.Value, World, out Vector3 point))
                {
                    Walk(ai, info, here, now, ref reached, ref target, point);
                    Tell(info, now, AwayLine);
                    return;
                }
            }
            info.NextEaseOut = now + AwayAgain;
        }

        /// <summary>
        /// Passes the patrol point only when the hook exists and reports one; WanderCentre.Of sets
        /// far.
        /// </summary>
        private static Vector3 Centre(BaseAI ai, TameInfo info, Vector3 here, out bool far)
        {
            Vector3 patrol = Vector3.zero;
            bool hasPatrol = GameHooks.PatrolPointOf != null && GameHooks.PatrolPointOf(ai, out patrol);
            return WanderCentre.Of(here, hasPatrol, patrol, Following.ToldToStay(GameHooks.AiCharacter(ai), info),
                Parts.FarHomeOn, ai.m_randomMoveRange, out far);
        }

        private static float Foot(Character tame, TameInfo info)
        {
            return info.FootOffset * tame.transform.localScale.y;
        }

        /// <summary>
        /// Base speed times the enemy size factor, times 1 + world level × the world's move
        /// multiplier when a Game instance exists: at level 2 with 0.1, the factor is 1.2.
        /// </summary>
        private static float WalkSpeed(Character tame)
        {
            return tame.m_speed * Game.m_enemySpeedSize
                * (Game.instance != null ? 1f + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier : 1f);
        }

        /// <summary>
        /// Rejects a patrol point farther than the random move range × FarHomeTimes horizontally,
        /// unless the tame was told to stay: with range 10 and 3, beyond 30 m.
        /// </summary>
        internal static void AfterPatrolPoint(BaseAI ai, Vector3 point, ref bool result)
        {
            if (!result) return;
            Character tame = Chosen(ai, out TameInfo info);
            if (tame != null && !Following.ToldToStay(tame, info)
                && Utils.DistanceXZ(point, tame.transform.position) > ai.m_randomMoveRange * Settings.FarHomeTimes.Value)
                result = false;
        }

        // ---------------------------------------------------------------------------------------
        // Shared.
        // ---------------------------------------------------------------------------------------

        private static Character Chosen(BaseAI ai, out TameInfo info)
        {
            // info is set for any tamed creature, even when null is returned for one that is not
            // penned or that follows freely.
            info = null;
            Character tame = GameHooks.AiCharacter != null ? GameHooks.AiCharacter(ai) : null;
            if (tame == null || !tame.IsTamed()) return null;
            info = Tames.Of(tame);
            if (!info.Penned || FreeFollower(ai)) return null;
            return tame;
        }

        private static bool FreeFollower(BaseAI ai)
        {
            // Only a MonsterAI with a follow target counts, and only with both the follow part and
            // FollowFreeOfPens on.
            if (Parts.FollowOn && Settings.FollowFreeOfPens.Value && ai is MonsterAI monster)
                return monster.GetFollowTarget() != null;
            return false;
        }

        private static void Tell(TameInfo info, float now, string what)
        {
            if (Telling(info, now, what)) Say(info, what);
        }

        private static bool Telling(TameInfo info, float now, string what)
        {
            // False whenever pen logging is off, so Log.Due is not consulted then.
            return Settings.PensLog.Value && info.Log.Due(what, now, LogEvery);
        }

        private static void Say(TameInfo info, string what)
        {
            Module.Log.LogInfo(("House Trained: a " + info.Prefab + " " + what + " (tames in pens)."));
        }

        /// <summary>
        /// Clears both the birth and the grow-up state.
        /// </summary>
        internal static void Forget()
        {
            AfterBirth();
            AfterGrowUp();
        }

        private static readonly System.Func<float, float, float> Random = (low, high) => UnityEngine.Random.Range(low, high);
        /// <summary>
        /// One instance shared by all tames; its fields describe whichever tame called Start last.
        /// </summary>
        private static readonly GameWorld World = new GameWorld();
        /// <summary>
        /// Order matters: straight back is tried first.
        /// </summary>
        private static readonly float[] AwayTurns = { 0f, 45f, -45f };
        private static readonly Dictionary<Rigidbody, Character> CharacterOf = new Dictionary<Rigidbody, Character>();
        private static readonly List<Candidate> Candidates = new List<Candidate>();

        /// <summary>
        /// Sortable record of an enemy and its distance from the tame.
        /// </summary>
        private readonly struct Candidate : System.IComparable<Candidate>
        {
            internal readonly float Distance;
            internal readonly Character Enemy;

            internal Candidate(float distance, Character enemy)
            {
                Distance = distance;
                Enemy = enemy;
            }

            public int CompareTo(Candidate other) { return Distance.CompareTo(other.Distance); }
        }

        /// <summary>The game's navigation mesh, paths and walls as the wander picker sees them.</summary>
        private sealed class GameWorld : IWanderWorld
        {
            private BaseAI ai;
            private Character character;
            private TameInfo info;
            private Transform root;
            private float level;
            private NavMeshQueryFilter filter;
            private readonly List<Vector3> corners = new List<Vector3>();

            /// <summary>
            /// Binds the world to one tame and builds its nav-mesh filter. Returns false without
            /// pathfinding or the agent hook, and otherwise whether the tame is on its own mesh, a
            /// result cached per tame for 1 s.
            /// </summary>
            internal bool Start(BaseAI forAi, Character tame, TameInfo forInfo, float now)
            {
                Pathfinding pathfinding = Pathfinding.instance;
                if (pathfinding == null || GameHooks.AgentId == null) return false;
                ai = forAi;
                character = tame;
                info = forInfo;
                root = tame.transform;
                // Candidates are snapped at this height, not at their own.
                level = root.position.y;
                filter = new NavMeshQueryFilter
                {
                    agentTypeID = GameHooks.AgentId(pathfinding, forAi.m_pathAgentType),
                    areaMask = -1
                };
                if (now >= forInfo.OwnMeshUntil)
                {
                    forInfo.OwnMeshUntil = now + 1f;
                    forInfo.OnOwnMesh = NavMesh.SamplePosition(root.position + Vector3.up * 0.5f, out NavMeshHit _, 1.5f, filter);
                }
                return forInfo.OnOwnMesh;
            }

            public bool Snap(Vector3 candidate, out Vector3 onMesh)
            {
                // Samples 0.5 m above the tame's level within 2 m. On failure the candidate comes
                // back unchanged with false.
                if (NavMesh.SamplePosition(new Vector3(candidate.x, level + 0.5f, candidate.z), out NavMeshHit hit, 2f, filter))
                {
                    onMesh = hit.position;
                    return true;
                }
                onMesh = candidate;
                return false;
            }

            public bool Valid(Vector3 point)
            {
                return (GameHooks.ValidWanderPoint == null || GameHooks.ValidWanderPoint(ai, point))
                    && Ground.MayWanderTo(ai, point);
            }

            public bool Clear(Vector3 point, Vector3 facing, float margin)
            {
                float height = root.localScale.y;
                return Walls.Room(point, facing, info.BodyRadius * height, info.BodyHeight * height, margin);
            }

            /// <summary>
            /// arrival defaults to the straight line and becomes the last path segment when there
            /// are at least two corners; the path must also keep its corners inside. corners is
            /// reused between calls.
            /// </summary>
            public bool HavePath(Vector3 from, Vector3 to, out Vector3 arrival)
            {
                arrival = to - from;
                Pathfinding pathfinding = Pathfinding.instance;
                if (pathfinding == null || !pathfinding.GetPath(from, to, corners, ai.m_pathAgentType, true, false, true))
                    return false;
                if (corners.Count >= 2) arrival = corners[corners.Count - 1] - corners[corners.Count - 2];
                return Ground.CornersStayInside(ai, corners);
            }

            public bool HeadClear(Vector3 point, Vector3 facing)
            {
                if (!Parts.HeadsOn) return true;
                Reach reach = info.ReachNow(root);
                float foot = Foot(character, info);
                // Looks past the head by the margin plus the distance PastArrival gives for the
                // tame's walk speed and acceleration.
                float ahead = reach.Ahead + Settings.HeadMargin.Value
                    + Travel.PastArrival(WalkSpeed(character), character.m_acceleration);
                return !Walls.AheadOfHead(point - Vector3.up * foot, facing, reach, ahead, foot);
            }
        }
    }
}
