/*
 * Keeps one cached record per creature and writes log lines when a tame dies or its world record
 * is removed. Tames builds a TameInfo from the creature's components the first time it is asked.
 * Of refreshes the record's settings flags when Settings.Version changes and clears its pens when
 * the pens epoch moves. The two Harmony prefixes copy their arguments into static fields and pass
 * a cached delegate to TameWatch.Safely, which calls Died or Removed. After the first exception,
 * Safely stops all further log writing.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained
{
    // What is known about each tame, found from the creature itself and refreshed when the settings change.
    internal static class Tames
    {
        /// <summary>
        /// The table holds each Character weakly, so a creature that is gone takes its TameInfo
        /// with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, TameInfo> Infos = new ConditionalWeakTable<Character, TameInfo>();
        /// <summary>
        /// The callback is stored once, so each lookup passes the same delegate instead of
        /// converting the method group again.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, TameInfo>.CreateValueCallback Make = Create;

        /// <summary>
        /// Starts at int.MinValue so that the first Refresh parses the lists, as long as the
        /// settings version differs from that value.
        /// </summary>
        private static int listsVersion = int.MinValue;
        /// <summary>
        /// The parsed name lists are shared by every tame and are rebuilt together, once per
        /// settings version.
        /// </summary>
        private static Names spareList;
        private static Names pensList;
        private static Names neverList;
        private static Names followList;
        private static Names groundList;
        private static Names passList;

        /// <summary>
        /// ForgetAllPens moves this counter forward, and each TameInfo remembers the value it last
        /// matched.
        /// </summary>
        private static int pensEpoch;

        internal static TameInfo Of(Character creature)
        {
            // The first lookup for a creature runs Create; later lookups return the same instance.
            TameInfo info = Infos.GetValue(creature, Make);
            if (info.Version != Settings.Version) Refresh(info);
            // The pens are cleared and the epoch is recorded, so each tame forgets them at most
            // once per ForgetAllPens call.
            if (info.PensEpoch != pensEpoch) { info.ForgetPens(); info.PensEpoch = pensEpoch; }
            return info;
        }

        // Makes every tame forget its pens the next time it is looked at.
        internal static void ForgetAllPens()
        {
            pensEpoch++;
        }

        /// <summary>
        /// Reads only what the creature's components fix at creation; the flags that depend on
        /// settings are left for Refresh.
        /// </summary>
        private static TameInfo Create(Character creature)
        {
            TameInfo info = new TameInfo
            {
                Prefab = Utils.GetPrefabName(creature.gameObject),
                Token = creature.m_name ?? string.Empty
            };
            // Falls back to the raw token when localization isn't ready yet.
            info.Shown = Localization.instance != null ? Localization.instance.Localize(info.Token) : info.Token;

            CapsuleCollider hull = creature.GetComponent<CapsuleCollider>();
            info.BodyRadius = hull != null ? hull.radius : 0.5f;
            // Upright capsule with height 2, radius 0.5 and centre y 1: half is 1, FootOffset is 0
            // and BodyHeight is 2. Without a capsule, FootOffset keeps its default and BodyHeight
            // becomes 1.5.
            if (hull != null) Body(hull.direction, hull.center.y, hull.radius, hull.height, out info.FootOffset, out info.BodyHeight);
            else info.BodyHeight = 1.5f;

            // A known entry for the prefab comes first, then a reach derived from the capsule, and
            // last a fixed reach.
            if (!HeadReach.TryKnown(info.Prefab, out info.Reach))
                info.Reach = hull != null ? HeadReach.FromCapsule(hull.direction, hull.center.y, hull.center.z, hull.radius, hull.height)
                                          : new Reach(1.3f, 1.5f, 0.25f);

            LevelEffects weather = creature.GetComponentInChildren<LevelEffects>();
            // Model is set only when the LevelEffects sits on a child transform, not on the
            // creature's root.
            info.Model = weather != null && weather.transform != creature.transform ? weather.transform : null;

            BaseAI brain = creature.GetBaseAI();
            info.OwnStep = brain != null ? Step(brain.m_pathAgentType) : 0.3f;

            MovementDamage trampler = creature.GetComponent<MovementDamage>();
            info.HasTrample = trampler != null && trampler.m_runDamageObject != null;

            Tameable tameable = creature.GetComponent<Tameable>();
            info.Commandable = tameable != null && tameable.m_commandable;
            // IsSummon receives the unsummon distance, the logout timeout and whether an owner
            // skill is levelled.
            info.Summon = tameable != null && FollowRules.IsSummon(tameable.m_unsummonDistance, tameable.m_unsummonOnOwnerLogoutSeconds, tameable.m_levelUpOwnerSkill != Skills.SkillType.None);
            info.Young = creature.GetComponent<Growup>() != null;

            return info;
        }

        // The foot offset and height of a creature's capsule: half the height along the capsule's axis when it stands upright, the radius otherwise.
        internal static void Body(int direction, float centerY, float radius, float height, out float footOffset, out float bodyHeight)
        {
            // Only direction 1, the Y axis, uses the height. A capsule on the X axis with radius
            // 0.4 gives half 0.4 at any height, so BodyHeight is 0.8.
            float half = direction == 1 ? Mathf.Max(height / 2f, radius) : radius;
            footOffset = centerY - half;
            bodyHeight = 2f * half;
        }

        // The step a creature can take: longer for the big bodies, 0.3 for the rest.
        internal static float Step(Pathfinding.AgentType agent)
        {
            // These four agent types get 0.6; every other type gets 0.3.
            if (agent == Pathfinding.AgentType.TrollSize || agent == Pathfinding.AgentType.HugeSize
                || agent == Pathfinding.AgentType.Abomination || agent == Pathfinding.AgentType.SeekerQueen) return 0.6f;
            return 0.3f;
        }

        private static void Refresh(TameInfo info)
        {
            int version = Settings.Version;
            // The lists are parsed once per version for all tames, but each tame's flags below are
            // recomputed on its own refresh.
            if (listsVersion != version)
            {
                listsVersion = version;
                spareList = Names.From(Settings.SpareList.Value);
                pensList = Names.From(Settings.PensList.Value);
                neverList = Names.From(Settings.FfNever.Value);
                followList = Names.From(Settings.FollowList.Value);
                groundList = Names.From(Settings.GroundList.Value);
                passList = Names.From(Settings.PassList.Value);
            }
            // Chooses weighs the which-setting against the list. Each name is matched by prefab,
            // token or shown name, while FriendlyNever and Passes only ask whether the name is in
            // the list.
            info.Spared = Names.Chooses(Settings.SpareWhich.Value, spareList, info.Prefab, info.Token, info.Shown);
            info.Penned = Names.Chooses(Settings.PensWhich.Value, pensList, info.Prefab, info.Token, info.Shown);
            info.FriendlyNever = neverList.HasAny(info.Prefab, info.Token, info.Shown);
            info.Follows = Names.Chooses(Settings.FollowWhich.Value, followList, info.Prefab, info.Token, info.Shown);
            info.Grounded = Names.Chooses(Settings.GroundWhich.Value, groundList, info.Prefab, info.Token, info.Shown);
            info.Passes = passList.HasAny(info.Prefab, info.Token, info.Shown);
            // The version is recorded last, so Of won't call Refresh again until the settings
            // change.
            info.Version = version;
        }
    }

    // Writes tames' deaths and removals to the log.
    internal static class TameWatch
    {
        private static AccessTools.FieldRef<Character, HitData> lastHit;
        /// <summary>
        /// Set on the first call, so the field lookup is tried only once, even when it fails.
        /// </summary>
        private static bool lastHitLooked;

        // Runs a log writer; the first failure turns the writing off for the rest of the session.
        internal static void Safely(string what, Action write)
        {
            // Once set, nothing here clears failed, so the rest of the session writes no lines.
            if (failed) return;
            try
            {
                write();
            }
            catch (Exception caught)
            {
                failed = true;
                Module.Log.LogWarning("House Trained: writing " + what + " to the log failed, so tames' deaths and removals aren't written for the rest of this session (" + caught.GetType().Name + ": " + caught.Message + ").");
            }
        }
        private static bool failed;

        internal static void Died(Character tame)
        {
            // Summoned tames are skipped, which leaves only real tames in the log.
            if (tame == null || !tame.IsTamed() || Summoned(tame.gameObject)) return;
            ZNetView view = tame.GetComponent<ZNetView>();
            // Only the game that owns the creature's network view writes the line.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            string named = zdo != null ? zdo.GetString(ZDOVars.s_tamedName) : string.Empty;
            HitData hit = LastHit(tame);
            Character attacker = hit?.GetAttacker();
            // The cast makes Unity's null check apply, so a destroyed attacker counts as none. The
            // text then falls back to the hit type, and then to a fixed phrase.
            string killer = (UnityEngine.Object)attacker != null ? Localization.instance.Localize(attacker.m_name) : (hit != null ? string.Format("{0} damage", hit.m_hitType) : "nothing it was hit by");
            Module.Log.LogInfo("House Trained: the tame " + Kind(tame.m_name, null) + Named(named) + " died at " + Place(tame.transform.position) + ", last hit by " + killer + ". (A tame that dies drops its saddle and its loot where it fell.)");
        }

        // Reads the removed ZDOs out of the package and puts it back where it was.
        internal static void Removed(long sender, ZPackage package)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (package == null || zdoMan == null) return;
            // The read position is saved here and restored in the finally block, so the patched
            // RPC reads the package from the same place.
            int start = package.GetPos();
            try
            {
                // The package holds a count followed by that many ZDOIDs.
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    // This runs as a prefix, before the destroy, so the ZDOs can still be looked
                    // up here.
                    ZDO zdo = zdoMan.GetZDO(package.ReadZDOID());
                    if (zdo == null || !zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                    Character creature = prefab != null ? prefab.GetComponent<Character>() : null;
                    if (creature == null || Summoned(prefab)) continue;
                    string named = zdo.GetString(ZDOVars.s_tamedName, string.Empty);
                    string what = Kind(creature.m_name, prefab.name) + Named(named) + " at " + Place(zdo.GetPosition());
                    // A young creature that leaves the world is reported as likely grown up, not
                    // as removed.
                    if (prefab.GetComponent<Growup>() != null)
                        Module.Log.LogInfo("House Trained: the tamed young " + what + " left the world, removed by " + Who(sender) + ": most likely it grew up (the game puts the grown one in its place).");
                    else
                        Module.Log.LogInfo("House Trained: the tame " + what + " was removed from the world by " + Who(sender) + " (its record deleted). (A death removes it too, after the line saying it died, on the game that looked after it.)");
                }
            }
            finally
            {
                package.SetPos(start);
            }
        }

        private static bool Summoned(GameObject creature)
        {
            Tameable tameable = creature != null ? creature.GetComponent<Tameable>() : null;
            // A positive unsummon distance or a positive logout timeout marks a creature as a
            // summon.
            return tameable != null && (tameable.m_unsummonDistance > 0f || tameable.m_unsummonOnOwnerLogoutSeconds > 0f);
        }

        // The last hit is read out of the Character's field, looked up once.
        private static HitData LastHit(Character tame)
        {
            if (!lastHitLooked)
            {
                lastHitLooked = true;
                try
                {
                    // The accessor is built only after the field is found. A failure leaves
                    // lastHit null, so LastHit returns null.
                    if (AccessTools.Field(typeof(Character), "m_lastHit") != null)
                        lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
                }
                catch (Exception)
                {
                    lastHit = null;
                }
            }
            if (lastHit == null) return null;
            return lastHit(tame);
        }

        private static string Kind(string token, string prefab)
        {
            // Uses the localized token, then the prefab name, and finally "creature".
            string shown = !string.IsNullOrEmpty(token) && Localization.instance != null ? Localization.instance.Localize(token) : token;
            if (!string.IsNullOrEmpty(shown)) return shown;
            return prefab ?? "creature";
        }

        private static string Named(string name)
        {
            if (!string.IsNullOrEmpty(name)) return " \"" + name + "\"";
            return string.Empty;
        }

        private static string Place(Vector3 at)
        {
            // Rounds to whole numbers with the invariant culture: (12.6, 30.2, -4.4) becomes "x
            // 13, y 30, z -4".
            return string.Format(CultureInfo.InvariantCulture, "x {0:0}, y {1:0}, z {2:0}", at.x, at.y, at.z);
        }

        private static string Who(long sender)
        {
            // Checks the local session, then the server peer, then each player whose character's
            // UserID matches, and otherwise gives the raw id.
            if (sender == ZDOMan.GetSessionID()) return "your own game";
            ZNet net = ZNet.instance;
            if (net != null)
            {
                ZNetPeer server = net.GetServerPeer();
                if (server != null && server.m_uid == sender) return "the server";
                foreach (ZNet.PlayerInfo player in net.GetPlayerList())
                {
                    ZDOID character = player.m_characterID;
                    if (character.UserID == sender) return player.m_name + "'s game";
                }
            }
            return string.Format("another game (its id {0})", sender);
        }
    }

    [HarmonyPatch]
    internal static class TameDeathLogPatch
    {
        /// <summary>
        /// Carries the instance to the cached delegate, so no closure is created per death.
        /// </summary>
        private static Character dying;

        /// <summary>
        /// Harmony skips this patch when the feature is marked broken.
        /// </summary>
        private static bool Prepare() => !Broken.Is(Feature.TameDeathLog);

        private static MethodBase TargetMethod() => AccessTools.Method(typeof(Character), "OnDeath");

        /// <summary>
        /// Passes patching errors to Broken along with the feature they belong to.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.TameDeathLog, typeof(TameDeathLogPatch), original, ex, harmony);

        private static void Prefix(Character __instance)
        {
            // The null check covers the case where LogTames hasn't been bound yet.
            if (!Module.IsOn || Settings.LogTames == null || !Settings.LogTames.Value || __instance == null || !__instance.IsTamed()) return;
            dying = __instance;
            TameWatch.Safely("a tame's death", work);
            // Cleared afterwards so the static field doesn't keep the dead creature referenced.
            dying = null;
        }
        private static readonly Action work = () => TameWatch.Died(dying);
    }

    // RPC_DestroyZDO, where a creature's record is removed from the world.
    [HarmonyPatch]
    internal static class TameRemovedLogPatch
    {
        private static long from;
        private static ZPackage removed;

        /// <summary>
        /// The patch is skipped when the RPC method can't be found.
        /// </summary>
        private static bool Prepare()
            => TargetMethod() != null && !Broken.Is(Feature.TameRemovedLog);

        private static MethodBase TargetMethod() => AccessTools.Method(typeof(ZDOMan), "RPC_DestroyZDO",
            new[] { typeof(long), typeof(ZPackage) });

        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.TameRemovedLog, typeof(TameRemovedLogPatch), original, ex, harmony);

        /// <summary>
        /// __0 and __1 are the RPC's sender id and package, taken by position.
        /// </summary>
        private static void Prefix(long __0, ZPackage __1)
        {
            if (!Module.IsOn || Settings.LogTames == null || !Settings.LogTames.Value || __1 == null) return;
            from = __0;
            removed = __1;
            TameWatch.Safely("removed tames", work);
            // Only the package is cleared; from keeps the last sender until the next call
            // overwrites it.
            removed = null;
        }
        private static readonly Action work = () => TameWatch.Removed(from, removed);
    }
}
