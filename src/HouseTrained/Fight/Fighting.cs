using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Fight
{
    // Combat for tames. A tame defends its owner or the players near it, goes for what
    // it was sent at, comes back when called back off, hits back, hunts while on a post,
    // and keeps or gives up a chase — all as one decision. The methods run where
    // MonsterAI picks a target.
    internal static class Fighting
    {
        private struct Situation
        {
            public Character Tame;
            public MonsterAI Ai;
            public FightInfo Info;
            public global::Player Player;
            public Vector3 FollowAt; // Following's mark, else None

            // the tame as the rules see it
            public Tame Rules;

            public Post Post => Rules.Post;
            public Vector3 Here => Rules.Here;
            public float Now => Rules.Now;
        }

        // --- the decision ----------------------------------------------------------------

        // Whether a tame holds its leash: one following or keeping to a patrol mark does,
        // unless it is being ridden while the ride's hold-still part is off.
        internal static bool HoldsLeash(MonsterAI ai)
        {
            if (!Parts.FightOn || FightHooks.AiCharacter == null) return false;
            var tame = FightHooks.AiCharacter(ai);
            if (tame == null || !tame.IsTamed() || (!Ride.RideParts.StillOn && Ride.Mounts.Ridden(tame))) return false;
            return ai.GetFollowTarget() != null
                || (FightHooks.PatrolPointOf != null && FightHooks.PatrolPointOf(ai, out var patrol));
        }

        internal static void AfterTarget(MonsterAI ai, ref bool hear, ref bool see)
        {
            var tame = FightHooks.AiCharacter(ai);
            if (tame == null || !Parts.FightOn) return;
            var target = FightHooks.Target(ai);

            // a wild creature going for a player is recorded as that player's threat
            if (!tame.IsTamed())
            {
                if (target is global::Player player) Threats.Targets(tame, player);
                return;
            }

            if (target != null && Ride.Mounts.Ridden(tame))
            {
                RiddenChase(ai, tame, target, ref hear, ref see);
                return;
            }

            if (!Size(ai, tame, out var at)) return;
            var info = at.Info;

            // a tame following its owner hears what it was sent at or called back from
            var current = target;
            if (at.Post == Post.Following && at.Player != null)
            {
                HearSic(ref at, target, ref hear, ref see);
                // HearSic can start or drop a chase through Drop, so the target is read again
                // rather than taken from the stale local.
                current = FightHooks.Target(ai); // a chase the hearing started
            }
            else info.SicTarget = null;

            // A pick that is not allowed for the reason it was made is dropped here,
            // every tick, until it stops.
            RefreshThreats(ref at);
            // Threats are refreshed first so that WhyOf and Allows read this tick's DefendNow
            // list.
            var why = WhyOf(ref at, current, out var measuredFrom, out var threatHitAt);
            if (current != null && !Allows(ref at, current, why, measuredFrom, threatHitAt))
            {
                Drop(ai, ref hear, ref see);
                if (Telling(info, at.Now, LetGoLine))
                    Say("let go of a " + Utils.GetPrefabName(current.gameObject)
                        + " (" + why + ", " + at.Post + ")");
                // Only a chase this code began is ended here; a target the vanilla code picked
                // carries no chase state.
                if (current == info.Chasing) info.EndChase();
                current = null;
                why = Why.None;
            }

            // A better wish — what it was sent at, a threat, what hit it — takes over
            // when FightRules.Beats says so and the tame can get to it.
            var better = Wish(ref at, out var wishWhy);
            // Reachable is tested last because it may use up one of the few path searches allowed
            // each second.
            if (better != null && better != current && FightRules.Beats(wishWhy, why) && Reachable(ref at, better, false))
            {
                Start(ref at, better, wishWhy, ref hear, ref see);
                if (Telling(info, at.Now, GoesLine))
                    Say("goes for a " + Utils.GetPrefabName(better.gameObject) + " (" + wishWhy + ")");
                return;
            }

            // keep the chase; let go once it is shaken off
            if (current != null && current == info.Chasing)
                Keep(ref at, current, hear || see, ref hear, ref see);
            else if (info.Chasing != null && current != info.Chasing)
                info.EndChase(); // the vanilla code moved it elsewhere
        }

        // A tame with nothing to fight may go hunting, on its post's terms.
        internal static void AfterTargetLate(MonsterAI ai, ref bool hear, ref bool see)
        {
            var tame = FightHooks.AiCharacter(ai);
            if (tame == null || !tame.IsTamed() || FightHooks.Target(ai) != null || !Parts.FightOn) return;
            if (!Size(ai, tame, out var at)) return;
            var info = at.Info;

            // Only Inside counts as indoors for hunting; Returning does not, though Size treats
            // both as inside when settling the post.
            var indoors = at.Rules.Ground == GroundState.Inside;
            if (!FightRules.Hunts(at.Post, Parts.HuntOn, Parts.PatrolOn && !Broken.Is(Feature.FightHunt),
                    at.Rules.Limits, Settings.GroundFight.Value, indoors)
                || at.Now < info.NextHunt || tame.InAttack()) return;
            // The next hunt try comes one second later even if this one finds nothing, which
            // spaces out the prey scans per tame.
            info.NextHunt = at.Now + 1f;

            var tameInfo = Tames.Of(tame);
            if (!Ground.CanFight(tame, tameInfo, at.Now)) return;
            var penned = Ground.Penned(tame, tameInfo, at.Now);
            if (!GroundRules.PennedMayGo(Settings.HuntPenned.Value, penned,
                    penned && Ground.GateOpen(tame, tameInfo, at.Now))) return;

            var prey = PickPrey(ref at);
            if (prey == null || !Reachable(ref at, prey, true)) return;

            Start(ref at, prey, Why.Hunt, ref hear, ref see);
            if (Telling(info, at.Now, HuntsLine))
                Say("hunts a " + Utils.GetPrefabName(prey.gameObject) + " (" + at.Post + ")");
        }

        private static void RiddenChase(
            MonsterAI ai, Character mount, Character target, ref bool hear, ref bool see)
        {
            var reach = FightRules.FollowReach(Settings.FollowReach.Value, ai.m_alertRange);
            var fromMark = Vector3.Distance(target.transform.position, Ride.Still.StoppedAt(mount));
            if (!FightRules.RiddenKeeps(Ride.RideParts.StillOn, Settings.RideStillFight.Value, fromMark, reach))
                Drop(ai, ref hear, ref see);
        }

        // The situation for one tame that may fight, its post settled by FightRules.PostOf.
        // False for one that is dead, ridden or kept from targeting, or that has no post.
        private static bool Size(MonsterAI ai, Character tame, out Situation at)
        {
            at = default;
            if (tame.IsDead() || Ride.Mounts.Ridden(tame) || tame.m_aiCannotTargetOthers) return false;

            var now = Time.time;
            var info = FightInfos.Of(tame);

            var follow = ai.GetFollowTarget();
            var patrolAt = Vector3.zero;
            // A tame that follows never counts as patrolling, even when a patrol point is also
            // set.
            var patrolling = follow == null && FightHooks.PatrolPointOf != null
                && FightHooks.PatrolPointOf(ai, out patrolAt);
            // a mark that has lapsed is none at all
            var patrol = patrolling && Parts.PatrolOn && Patrols.Marked(tame, info, now);
            var ground = Ground.Live ? Ground.StateOf(tame, ai, out var tameInfo) : default(GroundState);
            var inside = ground == GroundState.Inside || ground == GroundState.Returning;
            var post = FightRules.PostOf(true, follow != null, patrolling, patrol, inside);

            // While penned, with wandering on, Range is read as a percentage of the random move
            // range: 50 gives a factor of 0.5. Otherwise the factor is 1.
            var wander = Parts.WanderOn && Tames.Of(tame).Penned ? Settings.Range.Value / 100f : 1f;

            at = new Situation
            {
                Tame = tame,
                Ai = ai,
                Info = info,
                Player = follow != null ? follow.GetComponent<global::Player>() : null,
                FollowAt = follow != null ? follow.transform.position : None,

                Rules = new Tame
                {
                    Post = post,
                    Here = tame.transform.position,
                    Spot = patrolAt,
                    Ground = ground,
                    GroundFight = Settings.GroundFight.Value,
                    SinceHurt = FightHooks.SinceHurt(ai),
                    Now = now,
                    HeeledUntil = info.HeeledUntil,
                    GaveUpUntil = info.GaveUpUntil,
                    HeeledAt = info.HeeledAt,
                    GaveUpAt = info.GaveUpAt,
                    GaveUpWorld = info.GaveUpWorld,

                    Limits = new Limits
                    {
                        FollowReach = FightRules.FollowReach(Settings.FollowReach.Value, ai.m_alertRange),
                        DefendReach = Settings.DefendReach.Value,
                        SicChase = Settings.SicChase.Value,
                        Area = FightRules.Area(post, Settings.StayRadius.Value, Settings.PatrolRadius.Value,
                            ai.m_randomMoveRange, wander),
                        Chase = Settings.StayChase.Value,
                        HuntStay = Settings.HuntStay.Value,
                        HuntBeyond = Settings.HuntBeyond.Value,
                        ChaseFromGround = Move.Strays.ChasesFromGround,
                    },

                    Home = Move.Strays.GroundHomeFor(tame, ground),
                },
            };
            // Plain tames are filled in but refused, so the callers stop for them.
            return post != Post.Plain;
        }

        // What brought a creature the tame may fight. Reach is measured from the followed
        // player, or from the player it is defending; a threat's hit time comes with it.
        private static Why WhyOf(ref Situation at, Character target, out global::Player measuredFrom,
            out double threatHitAt)
        {
            measuredFrom = at.Player;
            threatHitAt = double.NaN;
            if (target == null) return Why.None;
            var info = at.Info;
            // A running chase keeps its reason only while that reason still holds. Sic needs the
            // same sent target, and Defend needs a threat still on the list, or else it falls
            // through to a fresh look.
            if (target == info.Chasing)
                switch (info.ChaseWhy)
                {
                    case Why.Sic:
                        if (target == info.SicTarget) return Why.Sic;
                        break;
                    case Why.Defend:
                        if (Threatens(info, target, out var enemyFrom, out threatHitAt))
                        {
                            measuredFrom = enemyFrom;
                            return Why.Defend;
                        }
                        break;
                    case Why.Hunt:
                        return Why.Hunt;
                    case Why.HitBy:
                        return Why.HitBy;
                }

            if (info.SicTarget != null && target == info.SicTarget) return Why.Sic;
            if (Threatens(info, target, out var fromPlayer, out threatHitAt))
            {
                measuredFrom = fromPlayer;
                return Why.Defend;
            }
            // A hit counts for hit-back only within LogEvery (10 s) of it, the same window Wish
            // uses.
            if (Parts.HitBackOn && target == info.HitBy && at.Now - info.HitAt <= LogEvery)
                return Why.HitBy;
            return Why.Game;
        }

        // Whether a fight for that reason may be gone on with now, as FightRules.MayGoFor
        // decides it. Reach is measured from the given player, else the followed mark.
        private static bool Allows(ref Situation at, Character creature, Why why, global::Player measuredFrom,
            double threatHitAt = double.NaN)
        {
            var info = at.Info;
            var reference = measuredFrom != null ? measuredFrom.transform.position
                : at.Post == Post.Following ? at.FollowAt : None;
            var candidate = new Candidate
            {
                Why = why,
                At = creature.transform.position,
                Player = reference,
                Anchor = creature != info.Chasing || info.ChaseWhy != Why.Hunt ? None : info.HuntAnchor,
                HeeledFrom = creature == info.HeeledFrom,
                GaveUpOn = creature == info.GaveUpOn,
                HitAt = LastHit(info, creature),
                ThreatHitAt = threatHitAt,
            };
            // Weapon reach is tested only where it can change the outcome: for an enemy given up
            // on whose give-up time still runs, or for a hit-back on Ground when chasing from the
            // grounds is allowed. Elsewhere InReach stays false and no wall test is paid for.
            candidate.InReach = (candidate.GaveUpOn && at.Now < info.GaveUpUntil
                    || why == Why.HitBy && at.Post == Post.Ground && at.Rules.Limits.ChaseFromGround)
                && InReach(at.Tame, creature);
            return FightRules.MayGoFor(at.Rules, candidate, inside);
        }

        // Whether the creature is within the reach of the tame's weapon, allowing for the
        // creature's body, with no wall between them.
        private static bool InReach(Character tame, Character creature)
        {
            var weapon = (tame as Humanoid)?.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return false;
            if (!RideRules.InAttackReach(
                    Vector3.Distance(creature.transform.position, tame.transform.position),
                    creature.GetRadius(), weapon.m_shared.m_aiAttackRange)) return false;
            return !Walls.Between(tame.GetCenterPoint(), creature.GetCenterPoint());
        }

        // The last hit a creature gave the tame, as the hit-back, the heel and the
        // give-up each remember it.
        private static float LastHit(FightInfo info, Character creature)
        {
            // Negative infinity stands for "never hit", so Math.Max takes the latest of the three
            // records.
            var when = creature == info.HitBy ? info.HitAt : float.NegativeInfinity;
            if (creature == info.HeeledFrom) when = Math.Max(when, info.HeeledHitAt);
            if (creature == info.GaveUpOn) when = Math.Max(when, info.GaveUpHitAt);
            return when;
        }

        // What stands: what was sent at, else what or who threatens, else what hit.
        private static Character Wish(ref Situation at, out Why why)
        {
            var info = at.Info;

            var sic = info.SicTarget;
            // Sic wins first and blocks the others; defend blocks hit-back in the same way.
            var sicWins = sic != null && Alive(sic) && BaseAI.IsEnemy(at.Tame, sic)
                && Allows(ref at, sic, Why.Sic, at.Player);

            var defend = info.DefendWish;
            var defendWins = !sicWins && defend != null && Alive(defend)
                && Threatens(info, defend, out var defendFrom, out var defendHitAt)
                && Allows(ref at, defend, Why.Defend, defendFrom, defendHitAt);

            var hit = info.HitBy;
            var hitWins = !sicWins && !defendWins
                && Parts.HitBackOn && hit != null && at.Now - info.HitAt <= LogEvery
                && Alive(hit) && !hit.IsPlayer() && BaseAI.IsEnemy(at.Tame, hit)
                && Allows(ref at, hit, Why.HitBy, at.Player);

            why = FightRules.WishOf(sicWins, defendWins, hitWins);
            return why == Why.Sic ? sic : why == Why.Defend ? defend : why == Why.HitBy ? hit : null;
        }

        // --- sic and heel: what the owner sends the tame at, and calls it back from ---------

        private static void HearSic(ref Situation at, Character target, ref bool hear, ref bool see)
        {
            var info = at.Info;
            // With sic off, the sent target is cleared every tick so it cannot linger.
            if (!Parts.SicOn) { info.SicTarget = null; return; }

            var cmd = SicHeel.CommandOf(at.Player); // what this tame's owner has said, if it is with them
            var tameView = at.Tame.GetComponent<ZNetView>();
            var tameZdo = tameView != null && tameView.IsValid() ? tameView.GetZDO() : null;
            var letGoSeq = tameZdo != null ? tameZdo.GetLong(SicHeel.LetGoHash, 0L) : 0L;

            // A new word: the tame joins it if it already heard it, or if it is near
            // enough to the player when it was said.
            if (cmd.Seq != info.SicSeq)
            {
                var was = info.SicTarget;
                info.SicSeq = cmd.Seq;
                var heard = tameZdo != null
                    && tameZdo.GetLong(SicHeel.HeardHash, 0L) == cmd.Seq;
                // A word that is not newer than the let-go mark on the tame's ZDO is never joined.
                info.SicJoined = cmd.Active && cmd.Seq > letGoSeq
                    && (heard
                        || FightRules.Joins(Vector3.Distance(at.Here, at.Player.transform.position),
                            Settings.SicWithin.Value));
                info.SicTarget = null;

                // Called back off: what it was sent at is let go for a while, and a chase
                // on it ends here.
                if (was != null && !cmd.Active)
                {
                    info.HeeledFrom = was;
                    info.HeeledAt = at.Now;
                    info.HeeledHitAt = float.NegativeInfinity;
                    // The tame is kept off what it was called back from for 8 seconds. The rules
                    // copy is updated too, so Allows sees the heel this same tick.
                    info.HeeledUntil = at.Now + 8f;

                    at.Rules.HeeledAt = info.HeeledAt;
                    at.Rules.HeeledUntil = info.HeeledUntil;

                    if (target == was)
                    {
                        Drop(at.Ai, ref hear, ref see);
                        info.EndChase();
                    }
                    if (Telling(info, at.Now, HeelLine)) Say("comes back (Call back)");
                }

                // Heard: only the tame's owner writes that the word was heard.
                if (info.SicJoined && tameZdo != null && tameView.IsOwner()
                    && tameZdo.GetLong(SicHeel.HeardHash, 0L) != cmd.Seq)
                    tameZdo.Set(SicHeel.HeardHash, cmd.Seq);
            }

            if (!FightRules.InCommand(cmd.Seq, letGoSeq, info.SicJoined) || !cmd.Active)
            {
                info.SicTarget = null;
                return;
            }

            // What the player sent it at — a living creature, never a tame.
            var sent = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(cmd.Target) : null;
            var sentTo = sent != null ? sent.GetComponent<Character>() : null;
            // A tame is never taken as a sent target, nor is anything dead or gone.
            info.SicTarget = sentTo != null && Alive(sentTo) && !sentTo.IsTamed() ? sentTo : null;
        }

        // --- defending: the threat lists, the threats that stand, what to do about it ---

        private static void RefreshThreats(ref Situation at)
        {
            var info = at.Info;
            if (!Parts.DefendOn || !FightRules.Defends(Settings.DefendWhich.Value, at.Post))
            {
                info.DefendWish = null;
                info.DefendNow.Clear();
                return;
            }
            // Threat lists are rebuilt at most twice a second per tame.
            if (at.Now < info.NextDefend) return;
            info.NextDefend = at.Now + 0.5f;

            info.DefendNow.Clear();
            info.DefendWish = null;

            var world = Threats.WorldNow();
            // With no world time, threats cannot be aged, so none are collected.
            if (double.IsNaN(world)) return;

            var reach = Settings.DefendReach.Value;
            var nearest = float.MaxValue;

            // A following tame defends only the player it follows, whatever others are near.
            if (at.Post == Post.Following)
            {
                if (at.Player != null) Collect(ref at, at.Player, world, reach, ref nearest);
                return;
            }

            // Otherwise every living player within reach of the tame.
            foreach (var player in global::Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                if (Vector3.Distance(player.transform.position, at.Here) > reach) continue;
                Collect(ref at, player, world, reach, ref nearest);
            }
        }

        private static void Collect(ref Situation at, global::Player player, double world,
            float reach, ref float best)
        {
            Threats.For(player, ThreatList);
            var when = Settings.DefendWhen.Value;
            var memory = Settings.DefendMemory.Value;
            foreach (var threat in ThreatList)
            {
                if (!FightRules.Threat(when, threat.AttackedAt, threat.TargetedAt, world, memory)) continue;

                if (ZNetScene.instance == null) continue;
                var go = ZNetScene.instance.FindInstance(threat.Who);
                var enemy = go != null ? go.GetComponent<Character>() : null;
                if (enemy == null || !Alive(enemy) || enemy.IsTamed() || enemy.IsPlayer()
                    || !BaseAI.IsEnemy(at.Tame, enemy)) continue;
                if (Vector3.Distance(enemy.transform.position, player.transform.position) > reach) continue;

                at.Info.DefendNow.Add(new DefendEntry(enemy, player, threat.AttackedAt));

                // the nearest to the tame that is not known to be out of reach and that
                // may be gone for
                var from = Vector3.Distance(enemy.transform.position, at.Here);
                // The cheap distance and far-memory tests run before Allows, which is the costly
                // one.
                if (from >= best || at.Info.Far.Knows(enemy, at.Now)) continue;
                if (!Allows(ref at, enemy, Why.Defend, player, threat.AttackedAt)) continue;
                best = from;
                at.Info.DefendWish = enemy;
            }
        }

        private static bool Threatens(FightInfo info, Character enemy, out global::Player player, out double hitAt)
        {
            foreach (var entry in info.DefendNow)
                if (entry.Enemy == enemy)
                {
                    player = entry.Player;
                    hitAt = entry.HitAt;
                    return true;
                }
            player = null;
            hitAt = double.NaN;
            return false;
        }

        // --- hunting: the nearest prey the tame's post allows ----------------------------

        private static Character PickPrey(ref Situation at)
        {
            RefreshPrey(at.Now);
            Character best = null;
            var bestFrom = float.MaxValue;

            var chase = at.Rules.Limits;
            foreach (var creature in PreyList)
            {
                if (creature == null || !Alive(creature)) continue;
                if (at.Info.Far.Knows(creature, at.Now)) continue;

                var offset = creature.transform.position - at.Rules.Spot;
                var from = Vector3.Distance(creature.transform.position, at.Here);
                // Prey farther than PreyFarthest (150) is never taken, whatever the post allows.
                if (from >= bestFrom || from > PreyFarthest) continue;
                if (!BaseAI.IsEnemy(at.Tame, creature)) continue;
                // On Ground, how far prey outside the grounds lies beyond them counts too.
                var went = creature.transform.position;
                var inside = at.Post == Post.Ground && Ground.Inside(went);
                var beyond = at.Post == Post.Ground && !inside
                    ? FightRules.Beyond(Fighting.inside, went, at.Here, chase.HuntBeyond) : 0f;
                if (!FightRules.InHuntArea(at.Post, chase, Level(offset), inside, beyond)) continue;
                if (!Allows(ref at, creature, Why.Hunt, null)) continue;

                best = creature;
                bestFrom = from;
            }
            return best;
        }

        // The creatures that count as prey, gathered at most once a second, less those the
        // settings name as never to be hunted.
        private static void RefreshPrey(float now)
        {
            // The prey list is shared by all tames and rebuilt at most once a second.
            if (now < preyUntil) return;
            preyUntil = now + 1f;
            // the never-hunt list is parsed again only when the settings change
            if (neverVersion != Settings.Version || never == null)
            {
                neverVersion = Settings.Version;
                never = Names.From(Settings.HuntNever.Value);
            }

            PreyList.Clear();
            var animals = Settings.HuntAnimals.Value;
            foreach (var creature in Character.GetAllCharacters())
            {
                if (creature == null) continue;
                var ai = creature.GetBaseAI();
                if (!FightRules.Prey(creature.IsDead(), creature.IsPlayer(), creature.IsTamed(),
                        ai != null && ai.IsSleeping(), creature.IsFlying(), creature.IsSwimming(),
                        creature.m_aiSkipTarget, true, GroundRules.Harmless(creature.GetFaction()), animals, false))
                    continue;
                var named = creature.m_name ?? string.Empty;
                if (never.HasAny(Utils.GetPrefabName(creature.gameObject), named,
                        Localization.instance != null ? Localization.instance.Localize(named) : named))
                    continue;
                PreyList.Add(creature);
            }
        }

        // --- the setter the decision takes -----------------------------------------------

        // Sets the enemy as the tame's target through the AI's own fields, and starts the
        // chase's counts afresh unless the same enemy is taken up again.
        private static void Start(ref Situation at, Character enemy, Why why, ref bool hear, ref bool see)
        {
            var ai = at.Ai;
            var info = at.Info;
            var now = at.Now;

            FightHooks.Target(ai) = enemy;
            FightHooks.TargetStatic(ai) = null;
            FightHooks.LastKnown(ai) = enemy.transform.position;
            FightHooks.BeenThere(ai) = false;
            FightHooks.SinceAttacking(ai) = 0f;
            FightHooks.SinceSensed(ai) = 0f;
            FightHooks.SetAlerted(ai, true);
            FightHooks.SetTargetInfo(ai, enemy.GetZDOID());
            if (FightHooks.LastPathTime != null) FightHooks.LastPathTime(ai) = -1000f;
            hear = ai.CanHearTarget(enemy);
            see = ai.CanSeeTarget(enemy);

            // a new enemy starts the giving-up count over; the same one just re-enters
            var wentOff = enemy == info.GaveUpOn && info.GaveUpAt >= info.LastEnemyAt;
            if (!FightRules.KeepsCounts(enemy == info.LastEnemy, now - info.LastEnemyAt, wentOff))
            {
                // A fresh chase measures "getting closer" from here, so GivesUp times from this
                // moment and not from an older chase.
                info.ChaseCloser = Vector3.Distance(at.Here, enemy.transform.position);
                info.ChaseCloserAt = now;
                info.ChaseAttackAt = now;
            }
            info.LastEnemy = enemy;
            info.LastEnemyAt = now;
            info.Chasing = enemy;
            info.ChaseWhy = why;
            info.ChaseSentTo = enemy.transform.position;
            info.HuntAnchor = why == Why.Hunt && at.Post == Post.Ground ? at.Here : None;
        }

        // --- a chase already on: keep it, or shake it off -------------------------------

        private static void Keep(ref Situation at, Character enemy, bool sensed, ref bool hear, ref bool see)
        {
            var ai = at.Ai;
            var info = at.Info;
            var now = at.Now;
            var dist = Vector3.Distance(at.Here, enemy.transform.position);

            // Only a gain of more than one unit counts as closing in, so jitter around a steady
            // distance does not reset the give-up clock. For example, with ChaseCloser 10, a
            // distance of 9.5 leaves it alone and 8.9 resets it.
            if (dist < info.ChaseCloser - 1f) { info.ChaseCloser = dist; info.ChaseCloserAt = now; }
            if (at.Tame.InAttack()) info.ChaseAttackAt = now;
            info.LastEnemyAt = now;

            if (FightRules.GivesUp(sensed, now - info.ChaseCloserAt, now - info.ChaseAttackAt))
            {
                info.GaveUpOn = enemy;
                info.GaveUpAt = now;
                info.GaveUpHitAt = float.NegativeInfinity;
                info.GaveUpWorld = Threats.WorldNow();
                // An enemy given up on is refused for 30 seconds, unless the rules let a hit or
                // weapon reach override that.
                info.GaveUpUntil = now + 30f;
                // A given-up sic also drops the joined word, so the tame does not take it up
                // again.
                if (info.ChaseWhy == Why.Sic) { info.SicJoined = false; info.SicTarget = null; }
                info.EndChase();
                Drop(ai, ref hear, ref see);
                if (Telling(info, now, GaveUpLine))
                    Say("gave up on a " + Utils.GetPrefabName(enemy.gameObject) + " it got nowhere with");
                return;
            }

            // Neither seen nor heard: the AI's timers are held, and the tame is sent on to
            // where the enemy is now once it has moved or the last point was reached.
            if (sensed) return;

            // With both timers held at zero, the vanilla AI does not lose a target it cannot sense
            // while this chase is still being judged here.
            FightHooks.SinceSensed(ai) = 0f;
            FightHooks.SinceAttacking(ai) = 0f;
            var known = enemy.transform.position;
            FightHooks.LastKnown(ai) = known;
            // 4 is the squared distance, so the tame is sent on again once the enemy has moved
            // more than 2 units from where it was last sent.
            if ((known - info.ChaseSentTo).sqrMagnitude > 4f
                || GroundRules.SendOnAgain(FightHooks.BeenThere(ai),
                    Vector3.Distance(at.Here, enemy.transform.position), 2f))
            {
                info.ChaseSentTo = known;
                FightHooks.BeenThere(ai) = false;
            }
        }

        // --- shared small helpers ---------------------------------------------------------

        private static void Drop(MonsterAI ai, ref bool hear, ref bool see)
        {
            FightHooks.Target(ai) = null;
            hear = false;
            see = false;
            FightHooks.SetTargetInfo(ai, global::ZDOID.None);
            // The alert stays while the tame was hurt within the last 5 seconds.
            if (FightHooks.SinceHurt(ai) > 5f) FightHooks.SetAlerted(ai, false);
        }

        // Whether the tame can get to the enemy: not one known to be out of reach; one
        // in plain view at once; else a path is looked for, a few a second at most, and
        // an enemy with none is remembered as out of reach.
        private static bool Reachable(ref Situation at, Character enemy, bool alwaysPath)
        {
            if (at.Info.Far.Knows(enemy, at.Now)) return false;
            // A path search is skipped when there is a clear line, except for hunts, which always
            // need a path.
            if (!alwaysPath && !Walls.Between(at.Tame.GetCenterPoint(), enemy.GetCenterPoint())) return true;

            // The path budget is shared across all tames: PathsPerSecond searches in each
            // one-second window. Once spent, the enemy counts as unreachable without being
            // remembered as far.
            if (at.Now >= pathsUntil)
            {
                pathsUntil = at.Now + 1f;
                pathsLeft = PathsPerSecond;
            }
            if (pathsLeft <= 0) return false;
            pathsLeft--;

            if (Pathfinding.instance == null
                || Pathfinding.instance.HavePath(at.Here, enemy.transform.position, at.Ai.m_pathAgentType))
                return true;
            at.Info.Far.Remember(enemy, at.Now);
            return false;
        }

        // A tame hurt by a creature remembers who hit it and when.
        internal static void AfterHurt(MonsterAI ai, Character attacker)
        {
            var tame = FightHooks.AiCharacter(ai);
            if (tame == null || attacker == null || !tame.IsTamed() || attacker.IsPlayer() || attacker == tame)
                return;

            var info = FightInfos.Of(tame);
            var now = Time.time;
            info.HitBy = attacker;
            info.HitAt = now;
            if (attacker == info.HeeledFrom) info.HeeledHitAt = now;
            if (attacker == info.GaveUpOn) info.GaveUpHitAt = now;
        }

        internal static void Tick(float now)
        {
            Threats.Tick(now, Parts.ModuleOn);
            SicHeel.Tick(now);
            Patrols.Tick(now);
        }

        internal static void Forget()
        {
            SicHeel.CallOff();
            Threats.Forget();
            SicHeel.Forget();
            Patrols.Forget();
            PreyList.Clear();
            preyUntil = 0f;
        }

        // Whether the local player is riding the tame in its saddle.
        internal static bool Ridden(Character tame)
        {
            var tameable = tame != null ? tame.GetComponent<Tameable>() : null;
            var saddle = tameable != null ? tameable.m_saddle : null;
            if (saddle == null || !saddle.isActiveAndEnabled) return false;
            var player = global::Player.m_localPlayer;
            // True only for the local player; riders on other clients are not seen here.
            return player != null && player.GetDoodadController() as Sadle == saddle;
        }

        // Whether the creature is alive and still in the world.
        private static bool Alive(Character creature)
        {
            if (creature == null || creature.IsDead()) return false;
            var view = creature.GetComponent<ZNetView>();
            // A destroyed or unsynced network view counts as gone, even if the object is not yet
            // dead.
            return view != null && view.IsValid();
        }

        // The horizontal length of an offset.
        private static float Level(Vector3 offset)
        {
            // The height difference is ignored, so prey on a slope above or below the spot is
            // judged by ground distance alone.
            return Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z);
        }

        // Whether a line of that kind should be logged now.
        private static bool Telling(FightInfo info, float now, string kind)
        {
            return Settings.FightLog.Value && info.Log.Due(kind, now, LogEvery);
        }

        // --- what stands can be said onto the logger, throttled ---------------------------

        private const float LogEvery = 10f;

        private const string LetGoLine = "let go";
        private const string GoesLine = "goes for";
        private const string HuntsLine = "hunts";
        private const string HeelLine = "heel";
        private const string GaveUpLine = "gave up";

        private static void Say(string what)
        {
            Module.Log.LogInfo("House Trained: a tame " + what + " (fighting).");
        }

        // --- the constants and state the decision acts on ---------------------------------

        // Paths looked for each second, across all tames.
        internal const int PathsPerSecond = 4;

        // The farthest prey is looked for.
        internal const float PreyFarthest = 150f;

        private static int pathsLeft;
        private static float pathsUntil;
        private static float preyUntil;
        private static Names never;
        private static int neverVersion = int.MinValue;

        // One cached list, refilled rather than reallocated: valid only for the pick
        // about to read it.
        private static readonly List<Character> PreyList = new List<Character>();

        // The players' recorded threats, refilled for each player in turn.
        private static readonly List<Threat> ThreatList = new List<Threat>();

        /// <summary>
        /// Held as a delegate so FightRules.Beyond can test a point against the grounds without
        /// knowing Ground.
        /// </summary>
        private static readonly Func<Vector3, bool> inside = Ground.Inside;

        /// <summary>
        /// NaN in every axis marks "no position": any distance taken from it is NaN, and every
        /// comparison with NaN is false, so a reach test against None never passes as near.
        /// </summary>
        private static readonly Vector3 None = new Vector3(float.NaN, float.NaN, float.NaN);
    }
}
