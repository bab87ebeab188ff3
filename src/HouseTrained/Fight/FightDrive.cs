/*
 * Handles three kinds of orders for tames: patrolling where they stand, keeping a roaming tame
 * within an area round its patrol spot, and sending following tames at a creature or calling them
 * back. A patrol order is a bool on the tame's ZDO. The game that owns the ZDO writes it directly.
 * From any other game, Patrols sends a routed RPC to the owner, and the owner answers with a state
 * code. Roam.BeforeIdle and Roam.AfterIdle must run as a pair around the AI's idle step: the first
 * swaps in a sized m_randomMoveRange and returns the old one, and the second puts it back. SicHeel
 * writes a sequence number and a target id to the local player's ZDO, and tames report the
 * sequence they heard in their own ZDO.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HouseTrained.Ride;
using Jotunn.Managers;
using UnityEngine;

namespace HouseTrained.Fight
{
    /// <summary>
    /// Orders a tame to patrol where it stands, also when another player's game looks after it.
    /// </summary>
    internal static class Patrols
    {
        /// <summary>
        /// The ask package carries Protocol, the tame's ZDOID and the wanted bool; the answer
        /// carries Protocol, the same ZDOID and an int state.
        /// </summary>
        internal const string AskName = "modprojects.housetrained.patrol";
        internal const string AnswerName = "modprojects.housetrained.patrolled";
        /// <summary>
        /// OnAsk ignores any ask whose first int differs from this value; OnAnswer reads that int
        /// and discards it.
        /// </summary>
        internal const int Protocol = 1;

        internal static readonly int MarkHash = "modprojects.housetrained.patrol".GetStableHashCode();
        /// <summary>
        /// ZRoutedRpc instance the handlers were last registered on; Tick registers again whenever
        /// ZRoutedRpc.instance is a different object.
        /// </summary>
        private static ZRoutedRpc registeredOn;
        /// <summary>
        /// True only once both Register calls have succeeded; while false, Toggle refuses to ask
        /// another game.
        /// </summary>
        private static bool listening;
        /// <summary>
        /// Pending remote asks keyed by the tame's ZDOID, one per tame. An entry leaves on its
        /// answer, after the Tick timeout, or when Register or Forget clears the table.
        /// </summary>
        private static readonly Dictionary<ZDOID, Asked> Waiting = new Dictionary<ZDOID, Asked>();
        /// <summary>
        /// Scratch list that collects timed-out keys, so Waiting is not changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<ZDOID> Overdue = new List<ZDOID>();

        /// <summary>
        /// Keeps what was asked so the reply can be worded: the tame's hover name, the Time.time it
        /// was sent, and the requested state.
        /// </summary>
        private readonly struct Asked
        {
            internal readonly string Name;

            internal readonly float At;
            internal readonly bool On;

            internal Asked(string name, float at, bool on)
            {
                Name = name;
                At = at;
                On = on;
            }
        }

        /// <summary>Whether the tame has a patrol order, read off its ZDO at most once a second.</summary>
        internal static bool Marked(Character tame, FightInfo info, float now)
        {
            // The ZDO is read only when the cache has run out. A read at 10.2 s serves every call
            // until 11.2 s. Order and AfterCommand set PatrolMarkUntil to 0 so that the next call
            // reads again.
            if (now >= info.PatrolMarkUntil)
            {
                info.PatrolMarkUntil = now + 1f;
                ZNetView view = tame.GetComponent<ZNetView>();
                // A missing or invalid view counts as not marked.
                info.PatrolMark = view != null && view.IsValid() && view.GetZDO().GetBool(MarkHash, false);
            }

            return info.PatrolMark;
        }


        /// <summary>
        /// Runs on the AI's patrol-point lookup. For a marked, tamed patrol on live ground,
        /// FightRules.PatrolsGround can clear has, so the caller sees no patrol point.
        /// </summary>
        internal static void AfterPatrolPoint(BaseAI ai, Vector3 point, ref bool has)
        {
            if (!Settings.PatrolGround.Value || !Ground.Live || FightHooks.AiCharacter == null)
            {
                return;
            }

            Character tame = FightHooks.AiCharacter.Invoke(ai);
            if (tame == null || !tame.IsTamed())
            {
                return;
            }

            FightInfo info = FightInfos.Of(tame);
            float now = Time.time;
            if (!Marked(tame, info, now))
            {
                return;
            }

            // Ground.Inside is recomputed only when the point moves or two seconds have passed.
            if (point != info.SpotChecked || now >= info.SpotUntil)
            {
                info.SpotChecked = point;
                info.SpotUntil = now + 2f;
                info.SpotInside = Ground.Inside(point);
            }

            if (FightRules.PatrolsGround(true, Parts.PatrolOn, true, true, Tames.Of(tame).Grounded, info.SpotInside))
            {
                has = false;
            }
        }

        /// <summary>Whether a tame here can take a patrol order.</summary>
        internal static bool Applies(Tameable tameable)
        {
            // The tame must be tamed, have a MonsterAI, and be either commandable by this game or
            // already commanded from here.
            if (!Parts.PatrolOn || tameable == null || !tameable.IsTamed() || tameable.GetComponent<MonsterAI>() == null
                || (!Following.CommandableByGame(tameable) && !Following.CommandedHere(tameable)))
            {
                return false;
            }

            Character tame = tameable.GetComponent<Character>();
            // Dead, ridden and summoned tames take no patrol order.
            return tame != null && !tame.IsDead() && !Fighting.Ridden(tame) && !Tames.Of(tame).Summon;
        }

        /// <summary>
        /// Adds a key line to the hover text. It returns the text unchanged when the hover setting
        /// is off, the tame doesn't qualify, or the key has no printable name.
        /// </summary>
        internal static string Hover(Tameable tameable, string text)
        {
            if (!Settings.PatrolHover.Value || !Applies(tameable))
            {
                return text;
            }

            string command = Keys.Text(Settings.PatrolKey.Value);
            if (command.Length == 0)
            {
                return text;
            }

            Character tame = tameable.GetComponent<Character>();
            return text + FollowRules.KeyLine(command,
                Marked(tame, FightInfos.Of(tame), Time.time) ? "Stop patrolling" : "Patrol");
        }

        internal static void Tick(float now)
        {
            ZRoutedRpc rpcs = ZRoutedRpc.instance;
            // Registration comes first so the answer handler exists before any ask sent in this
            // same call.
            if (rpcs != null && !ReferenceEquals(rpcs, registeredOn))
            {
                Register(rpcs);
            }

            if (Waiting.Count > 0)
            {
                Overdue.Clear();
                foreach (KeyValuePair<ZDOID, Asked> pair in Waiting)
                {
                    // An ask is dropped after 4 s, or when now is earlier than its stamp. For
                    // example, an ask sent at 10 s is dropped at 14.1 s with a message.
                    if (now - pair.Value.At > 4f || now < pair.Value.At)
                    {
                        Overdue.Add(pair.Key);
                    }
                }

                foreach (ZDOID uid in Overdue)
                {
                    Say(Waiting[uid].Name + " wasn't changed: the game looking after it didn't answer"
                        + " (it may not run this version of House Trained).");
                    Waiting.Remove(uid);
                }
            }

            Tameable pointed = CommandKeys.ThisFrame().Patrol;
            // Applies is checked again because the tame's state may have changed since the key was
            // read.
            if (pointed != null && Applies(pointed))
            {
                Toggle(pointed, now);
            }
        }

        /// <summary>
        /// Returns the tame the player aims at only on a press and only if it can take a patrol
        /// order, otherwise null.
        /// </summary>
        internal static Tameable Decide(Player player, bool pressed)
        {
            if (!pressed || player == null || !Parts.PatrolOn)
            {
                return null;
            }

            Tameable tameable = CommandKeys.TameAt(player);
            if (!Applies(tameable))
            {
                return null;
            }

            return tameable;
        }

        private static void Toggle(Tameable tameable, float now)
        {
            Character tame = tameable.GetComponent<Character>();
            ZNetView view = tameable.GetComponent<ZNetView>();
            if (tame == null || view == null || !view.IsValid())
            {
                return;
            }

            string name = tameable.GetHoverName();
            // The wanted state is the inverse of the current mark, so each press flips it.
            bool on = !view.GetZDO().GetBool(MarkHash, false);
            // The owning game writes the order at once and reports the result straight away.
            if (view.IsOwner())
            {
                Say(Order(tame, on) ? Done(name, tame, on) : name + " couldn't be changed.");
                return;
            }

            long keeper = view.GetZDO().GetOwner();
            // An owner of 0 means nobody holds the ZDO, so there is no one to send the ask to.
            if (!listening || keeper == 0L)
            {
                Say(name + " wasn't changed: no game this copy of House Trained can ask looks after it"
                    + " this moment. Try again.");
                return;
            }

            ZDOID uid = view.GetZDO().m_uid;
            // A second press while an ask is still pending is ignored until it is answered or
            // times out.
            if (Waiting.ContainsKey(uid))
            {
                return;
            }

            // The entry is stored before sending so that OnAnswer can find it by ZDOID.
            Waiting[uid] = new Asked(name, now, on);
            ZPackage question = new ZPackage();
            question.Write(Protocol);
            question.Write(uid);
            question.Write(on);
            ZRoutedRpc.instance.InvokeRoutedRPC(keeper, AskName, question);
        }

        private static string Done(string name, Character tame, bool on)
        {
            if (!on)
            {
                return name + " stays here.";
            }

            Vector3 spot = tame.transform.position;
            // The ground wording is used only when ground patrol is enabled, the ground is live,
            // the tame is grounded and it stands inside; otherwise the message names the
            // configured radius.
            return Settings.PatrolGround.Value && Ground.Live && Tames.Of(tame).Grounded && Ground.Inside(spot)
                ? name + " patrols the Hoarstone's ground."
                : string.Format("{0} patrols here, {1} m around.", name, Settings.PatrolRadius.Value);
        }

        /// <summary>
        /// Only the owner may write. The order clears following, sets the patrol point and the stay
        /// flag for both on and off, then stores the mark. So turning patrol off leaves the tame
        /// staying, which matches the "stays here" message.
        /// </summary>
        internal static bool Order(Character tame, bool on)
        {
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            MonsterAI ai = tame != null ? tame.GetComponent<MonsterAI>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner() || ai == null || !tame.IsTamed()
                || tame.IsDead() || Fighting.Ridden(tame))
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            ai.SetFollowTarget(null);
            // The follow string is written only when it is non-empty, so a tame that wasn't
            // following gets no extra write.
            if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, "")))
            {
                zdo.Set(ZDOVars.s_follow, string.Empty);
            }

            ai.SetPatrolPoint();
            if (!zdo.GetBool(Following.StayHash, false))
            {
                zdo.Set(Following.StayHash, true);
            }

            zdo.Set(MarkHash, on);
            FightInfo info = FightInfos.Of(tame);
            // The three caches are reset so the next Marked, spot and stay reads see the new state
            // at once.
            info.PatrolMarkUntil = 0f;
            info.SpotUntil = 0f;
            Tames.Of(tame).StayMarkUntil = 0f;
            return true;
        }


        /// <summary>A command ends a tame's patrol order; a pressed one also recalls it from the creature it was sent at.</summary>
        internal static void AfterCommand(Tameable tameable, ZDOID commander, bool pressed)
        {
            ZNetView view = tameable != null ? tameable.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(MarkHash, false))
            {
                zdo.Set(MarkHash, false);
            }

            Character tame = tameable.GetComponent<Character>();
            if (tame != null)
            {
                FightInfos.Of(tame).PatrolMarkUntil = 0f;
            }

            if (!pressed)
            {
                return;
            }

            GameObject who = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(commander) : null;
            Player by = who != null ? who.GetComponent<Player>() : null;
            // CommandOf returns sequence 0 for a null player, and the null check below then stops.
            long seq = SicHeel.CommandOf(by).Seq;
            // Each sequence acts once per tame. If LetGoHash holds 5, a command with seq 5 does
            // nothing, and seq 6 is recorded and goes on.
            if (by == null || seq <= zdo.GetLong(SicHeel.LetGoHash, 0L))
            {
                return;
            }

            zdo.Set(SicHeel.LetGoHash, seq);
            FightInfo info;
            if (tame == null || !FightInfos.TryOf(tame, out info) || info.SicTarget == null)
            {
                return;
            }

            if (FightHooks.Target != null)
            {
                MonsterAI ai = tame.GetComponent<MonsterAI>();
                // The AI's target is cleared only if it is still the creature the tame was sent
                // at. That creature is recorded in HeeledFrom for 8 s.
                if (ai != null && FightHooks.Target.Invoke(ai) == info.SicTarget)
                {
                    FightHooks.Target.Invoke(ai) = null;
                    info.HeeledFrom = info.SicTarget;
                    info.HeeledUntil = Time.time + 8f;
                    info.EndChase();
                }
            }

            info.SicTarget = null;
            info.SicJoined = false;
        }

        /// <summary>
        /// Switching instance drops every pending ask. If Register throws ArgumentException,
        /// listening stays false and remote asks are refused.
        /// </summary>
        private static void Register(ZRoutedRpc rpc)
        {
            registeredOn = rpc;
            Waiting.Clear();
            listening = false;
            try
            {
                rpc.Register<ZPackage>(AskName, OnAsk);
                rpc.Register<ZPackage>(AnswerName, OnAnswer);
                listening = true;
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Answers with a state code: 0 when Patrol is off here, 1 when done, 2 when this game no
        /// longer owns the tame, 3 when it isn't found or the order failed, and 4 when it is
        /// ridden. OnAnswer words each of these.
        /// </summary>
        private static void OnAsk(long sender, ZPackage package)
        {
            try
            {
                if (package.ReadInt() != Protocol)
                {
                    return;
                }

                ZDOID uid = package.ReadZDOID();
                bool on = package.ReadBool();
                int state = 0;
                if (Parts.PatrolOn)
                {
                    GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
                    Character tame = found != null ? found.GetComponent<Character>() : null;
                    ZNetView view = found != null ? found.GetComponent<ZNetView>() : null;
                    state = tame == null || view == null || !view.IsValid() ? 3
                        : !view.IsOwner() ? 2
                        : Fighting.Ridden(tame) ? 4 : 1;
                    if (state == 1)
                    {
                        // The arguments go through static fields into the shared serve delegate.
                        // served is reset first, so a run that never sets it reports 3.
                        servingTame = tame;
                        servingOn = on;
                        served = false;
                        Module.Guard("changing a tame's patrol for another player", serve);
                        state = served ? 1 : 3;
                    }
                }

                ZPackage answer = new ZPackage();
                answer.Write(Protocol);
                answer.Write(uid);
                answer.Write(state);
                // The reply goes back only to the sender; a read failure sends nothing, and the
                // asker then times out.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerName, answer);
            }
            catch (Exception error)
            {
                Module.Warn("A friend's patrol command couldn't be read: " + error.Message);
            }
        }

        private static void OnAnswer(long sender, ZPackage package)
        {
            try
            {
                package.ReadInt();
                ZDOID uid = package.ReadZDOID();
                int state = package.ReadInt();
                Asked asked;
                // An answer for an ask that has already timed out, or was never made here, is
                // ignored.
                if (!Waiting.TryGetValue(uid, out asked))
                {
                    return;
                }

                Waiting.Remove(uid);
                switch (state)
                {
                    case 1:
                        Say(asked.On ? asked.Name + " patrols where it stands." : asked.Name + " stays here.");
                        break;
                    case 0:
                        Say(asked.Name + " wasn't changed: the game looking after it has Patrol switched off.");
                        break;
                    case 2:
                        Say(asked.Name + " wasn't changed: it was changing hands between games. Try again.");
                        break;
                    case 4:
                        Say(asked.Name + " wasn't changed: someone is riding it.");
                        break;
                    default:
                        Say(asked.Name + " wasn't changed.");
                        break;
                }
            }
            catch (Exception error)
            {
                Module.Warn("A friend's answer to a patrol command couldn't be read: " + error.Message);
            }
        }

        /// <summary>
        /// One delegate is reused for every ask. It takes its input from servingTame and servingOn
        /// and leaves the result in served.
        /// </summary>
        private static readonly Action serve = () =>
        {
            served = Order(servingTame, servingOn);
        };

        private static Character servingTame;
        private static bool servingOn;
        private static bool served;

        private static void Say(string text)
        {
            DrareVex.Kit.Say.Center(text);
        }

        /// <summary>
        /// Drops pending asks without any message.
        /// </summary>
        internal static void Forget()
        {
            Waiting.Clear();
        }
    }

    /// <summary>
    /// How much ground a tame sent to roam covers, kept round the spot it was sent to.
    /// </summary>
    internal static class Roam
    {
        /// <summary>
        /// The AI whose m_randomMoveRange is currently sized between BeforeIdle and AfterIdle;
        /// PensRange reads it.
        /// </summary>
        internal static BaseAI Sizing;

        /// <summary>
        /// Returns NaN when it leaves the range alone, otherwise the original range for AfterIdle
        /// to restore. It can still send the tame back when it returns NaN.
        /// </summary>
        internal static float BeforeIdle(BaseAI ai)
        {
            if (!Parts.RoamOn || !(ai is MonsterAI monster) || monster.GetFollowTarget() != null)
            {
                return float.NaN;
            }

            Character tame = FightHooks.AiCharacter.Invoke(ai);
            if (tame == null || !tame.IsTamed() || tame.IsDead() || Mounts.Ridden(tame)
                || !FightHooks.PatrolPointOf.Invoke(ai, out Vector3 spot))
            {
                return float.NaN;
            }

            FightInfo info = FightInfos.Of(tame);
            float now = Time.time;
            // A tame with a patrol mark roams the patrol area; otherwise it uses the stay area.
            Post mode = Parts.PatrolOn && Patrols.Marked(tame, info, now) ? Post.Patrol : Post.Stay;
            // Penned tames scale by the Range setting as a percentage: a setting of 50 gives 0.5.
            float area = Parts.WanderOn && Tames.Of(tame).Penned ? Settings.Range.Value / 100f : 1f;
            int stayArea = Settings.StayRadius.Value;
            float ground = FightRules.Area(mode, stayArea, Settings.PatrolRadius.Value,
                ai.m_randomMoveRange, area);
            Vector3 gone = tame.transform.position;
            // Only horizontal distance counts, so height differences don't push a tame back.
            float off = Mathf.Sqrt((gone.x - spot.x) * (gone.x - spot.x) + (gone.z - spot.z) * (gone.z - spot.z));
            // A ref into the AI's wander timer; zeroing it here on a send-back also passes timer
            // <= 0 to WanderRange below.
            ref float timer = ref FightHooks.WanderTimer.Invoke(ai);
            bool alert = FightHooks.Target.Invoke(monster) != null || ai.IsAlerted();
            bool sendBack = FightRules.SendsBack(Settings.StayReturn.Value,
                FightHooks.WanderReached.Invoke(ai), alert, off, ground, now, info.NextNudge);
            if (sendBack)
            {
                // Send-backs happen at most every 3 s per tame.
                info.NextNudge = now + 3f;
                timer = 0f;
                // The log line repeats at most every 10 s per tame.
                if (Settings.FightLog.Value && info.Log.Due("back inside", now, 10f))
                {
                    Module.Log.LogInfo(string.Format(
                        "House Trained: a {0} walks back inside the area it roams, {1:0} m from its spot (fighting).",
                        Utils.GetPrefabName(tame.gameObject), off));
                }
            }

            if (!FightRules.SizesWander(mode, stayArea))
            {
                return float.NaN;
            }

            float own = ai.m_randomMoveRange;
            // The original range is kept and returned, so AfterIdle can put it back after the idle
            // step uses the sized one.
            ai.m_randomMoveRange = FightRules.WanderRange(ground, timer <= 0f, UnityEngine.Random.value);
            Sizing = ai;
            return own;
        }

        internal static void AfterIdle(BaseAI ai, float own)
        {
            // Sizing is cleared only if it still points at this AI, so a different AI's sizing is
            // left alone.
            if (ReferenceEquals(Sizing, ai))
            {
                Sizing = null;
            }

            if (!float.IsNaN(own) && ai != null)
            {
                ai.m_randomMoveRange = own;
            }
        }

        /// <summary>
        /// While this AI is being sized, its range already includes the pen scaling from BeforeIdle
        /// and is returned unchanged. Otherwise it is scaled: range 20 at 50 percent gives 10.
        /// </summary>
        internal static float PensRange(BaseAI ai, int percent)
        {
            return ReferenceEquals(Sizing, ai) ? ai.m_randomMoveRange : ai.m_randomMoveRange * percent / 100f;
        }
    }

    /// <summary>
    /// Sends a tame at the creature its player points at, and recalls them all.
    /// </summary>
    internal static class SicHeel
    {
        /// <summary>
        /// LetGoHash on a tame holds the last command sequence it let go of; HeardHash holds the
        /// last one it heard, and Count compares against it.
        /// </summary>
        internal static readonly int LetGoHash = "modprojects.housetrained.sicletgo".GetStableHashCode();
        internal static readonly int HeardHash = "modprojects.housetrained.sicheard".GetStableHashCode();

        /// <summary>What was last read off one player's ZDO.</summary>
        private sealed class Heard
        {
            internal byte[] Bytes;
            internal SicCommand Command;
        }

        /// <summary>
        /// Seconds after sending before the "how many went" message is shown.
        /// </summary>
        internal const float SayAfter = 1f;

        /// <summary>A named creature missing from view this long is taken as gone.</summary>
        internal const float GoneAfter = 3f;

        /// <summary>
        /// The local commander's sequence; FightRules.NextSeq advances it from its old value and
        /// the world time.
        /// </summary>
        private static long seq;
        private static ZDOID target = ZDOID.None;
        private static string targetName = string.Empty;
        /// <summary>
        /// Time the named creature was first missing from view, or NaN while it is seen.
        /// </summary>
        private static float missingSince = float.NaN;
        /// <summary>
        /// When the pending count message is due, or NaN when none is pending.
        /// </summary>
        private static float sayAt = float.NaN;
        private static bool sayHeel;
        /// <summary>
        /// The sequence a tame must have heard to count. A recall with no target uses
        /// long.MinValue, so every following tame counts as having heard it.
        /// </summary>
        private static long saySeq;
        private static Player commander;
        /// <summary>
        /// Follower count cached for half a second for the crosshair line.
        /// </summary>
        private static int followersNear;
        private static float followersUntil;
        private static BepInEx.Configuration.KeyboardShortcut linesFor;
        private static bool linesMade;
        private static readonly Dictionary<ZDOID, Heard> Heards = new Dictionary<ZDOID, Heard>();

        /// <summary>The player's last attack or recall order, read off its ZDO.</summary>
        internal static SicCommand CommandOf(Player player)
        {
            // A null player or an invalid view gives sequence 0 with no target.
            if (player == null)
            {
                return new SicCommand(0L, ZDOID.None);
            }

            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return new SicCommand(0L, ZDOID.None);
            }

            byte[] bytes = zdo.GetByteArray(FightRecords.SicHash);
            ZDOID playerId = player.GetZDOID();
            Heard heard;
            if (!Heards.TryGetValue(playerId, out heard))
            {
                heard = new Heard();
                Heards[playerId] = heard;
            }

            // Comparison is by reference, so an unchanged array is not parsed again.
            if (!ReferenceEquals(heard.Bytes, bytes))
            {
                heard.Bytes = bytes;
                FightRecords.ReadSic(bytes, out heard.Command);
            }

            return heard.Command;
        }

        /// <summary>Whether a creature can be named to the tames.</summary>
        internal static bool Goable(Player player, Character creature)
        {
            return creature != null && player != null && !creature.IsPlayer() && !creature.IsTamed()
                   && !creature.IsDead() && BaseAI.IsEnemy(player, creature)
                   // A creature that has no ZDO can't be found again by its id.
                   && (creature.GetComponent<ZNetView>()?.IsValid() ?? false);
        }

        /// <summary>
        /// A change of local player resets the sequence, target and pending message, so nothing
        /// carries over to the new commander.
        /// </summary>
        internal static void Tick(float now)
        {
            Player player = Player.m_localPlayer;
            if (!ReferenceEquals(player, commander))
            {
                commander = player;
                seq = 0L;
                target = ZDOID.None;
                sayAt = float.NaN;
            }

            if (player == null)
            {
                return;
            }

            if (!target.IsNone())
            {
                GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(target) : null;
                Character creature = found != null ? found.GetComponent<Character>() : null;
                // A target seen alive keeps it. One seen dead drops it at once, and one out of
                // view is dropped after GoneAfter: missing from 20 s, it is dropped at 23 s.
                if (creature != null && !creature.IsDead())
                {
                    missingSince = float.NaN;
                }
                else if (creature != null || (!float.IsNaN(missingSince) && now - missingSince >= GoneAfter))
                {
                    target = ZDOID.None;
                    // The cleared target is published with the same sequence, so tames see that
                    // the target is gone.
                    Write(player);
                }
                else if (float.IsNaN(missingSince))
                {
                    missingSince = now;
                }
            }

            if (!float.IsNaN(sayAt) && now >= sayAt)
            {
                sayAt = float.NaN;
                if (Settings.SicSay.Value)
                {
                    SayHowMany(player);
                }
            }

            // With the part switched off, any open attack order is recalled and keys are not
            // handled.
            if (!Parts.SicOn)
            {
                CallOff();
                return;
            }

            CommandKeys.Outcome outcome = CommandKeys.ThisFrame();
            if (outcome.AttackNobody && Settings.SicSay.Value)
            {
                DrareVex.Kit.Say.Center(string.Format("No tame follows you within {0} m.", Settings.SicWithin.Value));
            }

            switch (outcome.Attack)
            {
                case FightRules.Press.Sic:
                    if (Goable(player, outcome.AttackAt))
                    {
                        Send(player, outcome.AttackAt, now);
                    }
                    break;

                case FightRules.Press.Heel:
                    Heel(player);
                    sayHeel = true;
                    sayAt = now + 0.5f;
                    break;
            }
        }

        internal static FightRules.Press Decide(Player player, bool pressed, out Character pointed, out bool sayNobody)
        {
            pointed = null;
            sayNobody = false;
            if (!pressed || player == null || !Parts.SicOn)
            {
                return FightRules.Press.Nothing;
            }

            pointed = player.GetHoverCreature();
            bool goable = Goable(player, pointed);
            // withYou holds only when this player is the commander and has a target out.
            bool withYou = player == commander && !target.IsNone();
            FightRules.Press press = FightRules.OnPress(pointed != null, goable,
                goable && withYou && pointed.GetZDOID() == target, withYou,
                CommandRules.CallsBackAnywhere(Settings.SicHeelAnywhere.Value, player.InPlaceMode()));
            if (press != FightRules.Press.Sic)
            {
                return press;
            }

            int ignored;
            // Passing long.MaxValue makes the heard count meaningless; only the ready count is
            // used.
            int ready = Count(player, long.MaxValue, out ignored);
            return CommandRules.Attack(press, ready > 0, GameButtons.On(Settings.SicKey.Value.MainKey).Count > 0, out sayNobody);
        }

        private static void Heel(Player player)
        {
            // A recall with no open target counts every following tame as having heard it.
            saySeq = target.IsNone() ? long.MinValue : seq;
            seq = FightRules.NextSeq(seq, Threats.WorldNow());
            target = ZDOID.None;
            Write(player);
        }

        internal static void CallOff()
        {
            Player player = Player.m_localPlayer;
            // Only the current commander with a target out is recalled, and the pending message is
            // cancelled.
            if (player == null || target.IsNone() || player != commander)
            {
                return;
            }

            Heel(player);
            sayAt = float.NaN;
        }

        private static void Send(Player player, Character creature, float now)
        {
            int total;
            // With no following tame in range nothing is written, so the sequence doesn't advance.
            if (Count(player, long.MaxValue, out total) == 0)
            {
                if (Settings.SicSay.Value)
                {
                    DrareVex.Kit.Say.Center(string.Format("No tame follows you within {0} m.", Settings.SicWithin.Value));
                }

                return;
            }

            seq = FightRules.NextSeq(seq, Threats.WorldNow());
            target = creature.GetZDOID();
            targetName = creature.GetHoverName();
            missingSince = float.NaN;
            Write(player);
            saySeq = seq;
            sayHeel = false;
            // Said a moment later, so the tames have time to hear the order.
            sayAt = now + SayAfter;
        }

        /// <summary>
        /// Only the owner of the player's ZDO writes the command; otherwise the call does nothing.
        /// </summary>
        private static void Write(Player player)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(FightRecords.SicHash, FightRecords.WriteSic(new SicCommand(seq, target)));
            }
        }

        private static void SayHowMany(Player player)
        {
            int heard;
            int ready = Count(player, saySeq, out heard);
            if (sayHeel)
            {
                DrareVex.Kit.Say.Center(heard == 1
                    ? "Called back: 1 tame comes back."
                    : string.Format("Called back: {0} tames come back.", heard));
                return;
            }

            string took = heard == 1
                ? "1 tame goes for the " + targetName + "."
                : string.Format("{0} tames go for the {1}.", heard, targetName);
            // Tames in range that haven't reached the command's sequence are reported as not
            // going. With 3 ready and 2 heard, it shows "2 tames go for the …" plus a line that 1
            // didn't go.
            int missing = ready - heard;
            DrareVex.Kit.Say.Center(missing <= 0 ? took
                : took + (missing == 1
                    ? " 1 didn't go: the game looking after it may not run this version of House Trained."
                    : string.Format(" {0} didn't go: the game looking after them may not run this version"
                        + " of House Trained.", missing)));
        }

        /// <summary>Tames following the player close enough to send, and how many of them have heard the given command.</summary>
        internal static int Count(Player player, long command, out int heard)
        {
            heard = 0;
            int ready = 0;
            string name = player.GetPlayerName();
            float within = Settings.SicWithin.Value;
            Vector3 at = player.transform.position;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer() || !character.IsTamed() || character.IsDead()
                    || Fighting.Ridden(character)
                    || Vector3.Distance(character.transform.position, at) > within)
                {
                    continue;
                }

                ZNetView view = character.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || zdo.GetString(ZDOVars.s_follow, "") != name)
                {
                    continue;
                }

                ready++;
                if (zdo.GetLong(HeardHash, 0L) >= command)
                {
                    heard++;
                }
            }

            return ready;
        }

        private static string sicLine = string.Empty;
        private static string heelLine = string.Empty;

        /// <summary>
        /// Adds "Attack", or "Call back" on the current target, under the crosshair for a creature
        /// that can be named. It adds nothing when no following tame is near and the creature isn't
        /// the target.
        /// </summary>
        internal static string Crosshair(Player player, string text)
        {
            if (!Parts.SicOn || !Settings.SicHover.Value || player == null)
            {
                return text;
            }

            Character pointed = player.GetHoverCreature();
            if (!Goable(player, pointed))
            {
                return text;
            }

            bool with = pointed.GetZDOID() == target;

            // With no following tame near to send, no line is offered.
            float now = Time.time;
            if (now >= followersUntil)
            {
                followersUntil = now + 0.5f;
                int ignored;
                followersNear = Count(player, long.MaxValue, out ignored);
            }

            if (!with && followersNear == 0)
            {
                return text;
            }

            MakeLines(Settings.SicKey.Value);
            string line = with ? heelLine : sicLine;
            if (line.Length == 0)
            {
                return text;
            }

            return string.IsNullOrEmpty(text) ? line : text + "\n" + line;
        }

        /// <summary>
        /// The two lines are rebuilt only when the key differs from the last one used; a key with
        /// no printable name gives empty lines.
        /// </summary>
        private static void MakeLines(BepInEx.Configuration.KeyboardShortcut key)
        {
            if (linesMade && key.Equals(linesFor))
            {
                return;
            }

            linesMade = true;
            linesFor = key;

            string name = Keys.Text(key);
            sicLine = name.Length == 0 ? string.Empty : "[<color=yellow><b>" + name + "</b></color>] Attack";
            heelLine = name.Length == 0 ? string.Empty : "[<color=yellow><b>" + name + "</b></color>] Call back";
        }

        /// <summary>
        /// Drops the per-player cache and any pending count message; the current target and
        /// sequence stay.
        /// </summary>
        internal static void Forget()
        {
            Heards.Clear();
            sayAt = float.NaN;
        }
    }
}
