/*
 * Harmony patches that let Spare and Friendly decide what happens to hits, attacks and grudges.
 * Each checks its Parts flag and its argument, parks the game's arguments in static fields, runs a
 * cached parameterless Work delegate through Module.Guard, clears the fields and uses Work's
 * result. Buildings and crops are caught twice, where damage is sent and where the RPC lands, and
 * either prefix can drop the hit by returning false. Character hits are judged before they are
 * dealt. Attacks, area objects and projectiles go to Friendly as they are set up, and HurtPatch
 * notes grudges that EnemyPatch reads.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace HouseTrained
{
    /// <summary>A hit on a building, where it is sent; a spared hit is not sent.</summary>
    [HarmonyPatch]
    internal static class SpareSendPatch
    {
        /// <summary>
        /// Static fields carry the arguments to Work, which has no parameters, so one cached
        /// delegate serves every call with no closure.
        /// </summary>
        static WearNTear piece;
        static HitData hit;
        /// <summary>
        /// Starts true before each guarded call, so the hit still goes out unless Spare.Send
        /// returns false.
        /// </summary>
        static bool send;

        /// <summary>
        /// Each Prepare pairs the hooks its patch needs with its feature not being marked broken; a
        /// false return makes Harmony leave the method unpatched.
        /// </summary>
        static bool Prepare()
        { return GameHooks.WearNTearDamage != null && !Broken.Is(Feature.SpareSend); }

        static MethodBase TargetMethod()
        { return GameHooks.WearNTearDamage; }

        /// <summary>
        /// Harmony rethrows whatever Cleanup returns, so Broken.Patching decides whether a patching
        /// failure goes further.
        /// </summary>
        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.SpareSend, typeof(SpareSendPatch), original, ex, harmony); }

        /// <summary>
        /// __0 is the hit; a false return makes Harmony skip the game's damage method, so the hit
        /// is never sent.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData __0)
        {
            if (!Parts.SpareOn || __0 == null)
            { return true; }
            piece = __instance;
            hit = __0;
            send = true;
            Module.Guard("sparing a building", work);
            // Both fields are cleared so no piece or hit is held between calls.
            piece = null;
            hit = null;
            return send;
        }

        static readonly Action work = Work;

        static void Work()
        { send = Spare.Send(piece, hit); }
    }

    /// <summary>A hit on a building, where it lands; a spared hit is not dealt.</summary>
    [HarmonyPatch]
    internal static class SpareLandPatch
    {
        static WearNTear piece;
        static HitData hit;
        static bool land;

        /// <summary>
        /// The network-view hook is needed as well, since Work passes the piece's view to
        /// Spare.Land.
        /// </summary>
        static bool Prepare()
        { return GameHooks.WearNTearRpcDamage != null && GameHooks.PieceView != null && !Broken.Is(Feature.SpareLand); }

        static MethodBase TargetMethod()
        { return GameHooks.WearNTearRpcDamage; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.SpareLand, typeof(SpareLandPatch), original, ex, harmony); }

        /// <summary>
        /// __1 is the RPC's second argument, the hit; returning false drops the damage where it
        /// lands.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData __1)
        {
            if (!Parts.SpareOn || __1 == null)
            { return true; }
            piece = __instance;
            hit = __1;
            land = true;
            Module.Guard("sparing a building", work);
            piece = null;
            hit = null;
            return land;
        }

        static readonly Action work = Work;

        /// <summary>
        /// The view is fetched here, inside the guarded call, rather than in the prefix.
        /// </summary>
        static void Work()
        { land = Spare.Land(piece, GameHooks.PieceView(piece), hit); }
    }

    /// <summary>A hit on a crop, where it is sent; a spared hit is not sent.</summary>
    [HarmonyPatch]
    internal static class CropsSendPatch
    {
        static Destructible crop;
        static HitData hit;
        static bool send;

        static bool Prepare()
        { return GameHooks.DestructibleDamage != null && !Broken.Is(Feature.CropsSend); }

        static MethodBase TargetMethod()
        { return GameHooks.DestructibleDamage; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.CropsSend, typeof(CropsSendPatch), original, ex, harmony); }

        /// <summary>
        /// Same shape as the building send patch, but gated on CropsOn, which also needs SpareOn.
        /// </summary>
        static bool Prefix(Destructible __instance, HitData __0)
        {
            if (!Parts.CropsOn || __0 == null)
            { return true; }
            crop = __instance;
            hit = __0;
            send = true;
            Module.Guard("sparing a crop", work);
            crop = null;
            hit = null;
            return send;
        }

        static readonly Action work = Work;

        static void Work()
        { send = Spare.Send(crop, hit); }
    }

    /// <summary>A hit on a crop, where it lands; a spared hit is not dealt.</summary>
    [HarmonyPatch]
    internal static class CropsLandPatch
    {
        static Destructible crop;
        static HitData hit;
        static bool land;

        /// <summary>
        /// Needs the Destructible view hook, which Work passes to Spare.Land with the crop.
        /// </summary>
        static bool Prepare()
        { return GameHooks.DestructibleRpcDamage != null && GameHooks.DestructibleView != null && !Broken.Is(Feature.CropsLand); }

        static MethodBase TargetMethod()
        { return GameHooks.DestructibleRpcDamage; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.CropsLand, typeof(CropsLandPatch), original, ex, harmony); }

        /// <summary>
        /// __1 is the hit; a false return drops it where the RPC lands.
        /// </summary>
        static bool Prefix(Destructible __instance, HitData __1)
        {
            if (!Parts.CropsOn || __1 == null)
            { return true; }
            crop = __instance;
            hit = __1;
            land = true;
            Module.Guard("sparing a crop", work);
            crop = null;
            hit = null;
            return land;
        }

        static readonly Action work = Work;

        static void Work()
        { land = Spare.Land(crop, GameHooks.DestructibleView(crop), hit); }
    }

    /// <summary>A hit on a character is judged before it is dealt; a friendly hit that
    /// is not allowed is dropped.</summary>
    [HarmonyPatch]
    internal static class JudgePatch
    {
        static Character target;
        static HitData hit;
        static bool send;

        static bool Prepare()
        { return GameHooks.CharacterDamage != null && !Broken.Is(Feature.FriendlyJudge); }

        static MethodBase TargetMethod()
        { return GameHooks.CharacterDamage; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FriendlyJudge, typeof(JudgePatch), original, ex, harmony); }

        /// <summary>
        /// A false return skips the game's damage method, so a friendly hit that Friendly.Judge
        /// refuses never reaches the target.
        /// </summary>
        static bool Prefix(Character __instance, HitData __0)
        {
            if (!Parts.FriendlyOn || __0 == null)
            { return true; }
            target = __instance;
            hit = __0;
            // Stays true if the guarded call ends without assigning, so the hit is let through.
            send = true;
            Module.Guard("judging a friendly hit", work);
            target = null;
            hit = null;
            return send;
        }

        static readonly Action work = Work;

        static void Work()
        { send = Friendly.Judge(target, hit); }
    }

    /// <summary>An attack, as it starts, may be let hit friends.</summary>
    [HarmonyPatch]
    internal static class AttackStartPatch
    {
        static Attack attack;
        static Humanoid attacker;

        static bool Prepare()
        { return GameHooks.AttackStart != null && !Broken.Is(Feature.FriendlyAttacks); }

        static MethodBase TargetMethod()
        { return GameHooks.AttackStart; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FriendlyAttacks, typeof(AttackStartPatch), original, ex, harmony); }

        /// <summary>
        /// Nothing is returned, so this patch never stops the attack; Friendly only gets to act on
        /// it before it starts.
        /// </summary>
        static void Prefix(Attack __instance, Humanoid __0)
        {
            // Comparing as a UnityEngine.Object uses Unity's equality, so a destroyed attacker is
            // treated as null too.
            if (!Parts.FriendlyOn || __0 == (UnityEngine.Object)null)
            { return; }

            attack = __instance;
            attacker = __0;
            Module.Guard("letting an attack hit friends", work);
            attack = null;
            attacker = null;
        }

        static readonly Action work = Work;

        /// <summary>
        /// Time.time is read inside the guarded call and handed over with the attack.
        /// </summary>
        static void Work()
        { Friendly.AtAttackStart(attack, attacker, Time.time); }
    }

    /// <summary>An area object, once it is set up, may be let hit friends.</summary>
    [HarmonyPatch]
    internal static class AreaSetupPatch
    {
        static Aoe area;
        static Character owner;

        static bool Prepare()
        { return GameHooks.AoeSetup != null && !Broken.Is(Feature.FriendlyAreaObjects); }

        static MethodBase TargetMethod()
        { return GameHooks.AoeSetup; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FriendlyAreaObjects, typeof(AreaSetupPatch), original, ex, harmony); }

        /// <summary>
        /// __runOriginal is false when another prefix skipped the setup; then the area object is
        /// left alone.
        /// </summary>
        static void Postfix(Aoe __instance, Character __0, bool __runOriginal)
        {
            if (!__runOriginal || !Parts.FriendlyOn || __0 == (UnityEngine.Object)null)
            { return; }

            area = __instance;
            owner = __0;
            Module.Guard("letting an area object hit friends", work);
            area = null;
            owner = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Friendly.AfterAreaSetup(area, owner); }
    }

    /// <summary>A projectile's blast may be let hit friends; its own friendly flags are
    /// kept before and put back afterwards, whatever happened.</summary>
    [HarmonyPatch]
    internal static class BlastPatch
    {
        static Projectile shot;

        static bool Prepare()
        { return GameHooks.ProjectileDoAoe != null && GameHooks.ProjectileOwner != null && !Broken.Is(Feature.FriendlyBlasts); }

        static MethodBase TargetMethod()
        { return GameHooks.ProjectileDoAoe; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FriendlyBlasts, typeof(BlastPatch), original, ex, harmony); }

        /// <summary>
        /// The flags are saved before the FriendlyOn check, so the finalizer can restore them with
        /// friendly on or off.
        /// </summary>
        static void Prefix(Projectile __instance, out BlastState __state)
        {
            __state = new BlastState(__instance.m_hitFriendly, __instance.m_noDamageFriendly);
            if (!Parts.FriendlyOn)
            { return; }

            shot = __instance;
            Module.Guard("letting a blast hit friends", work);
            shot = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Friendly.BeforeBlast(shot); }

        /// <summary>
        /// Harmony runs this whether or not the hooked method threw; AfterBlast gets the saved
        /// flags, and any exception is passed on unchanged.
        /// </summary>
        static Exception Finalizer(Projectile __instance, BlastState __state, Exception __exception)
        {
            Friendly.AfterBlast(__instance, __state);
            return __exception;
        }
    }

    /// <summary>A projectile, once it is set up, may be let stop on friends.</summary>
    [HarmonyPatch]
    internal static class ShotSetupPatch
    {
        static Projectile shot;
        static Character owner;

        static bool Prepare()
        { return GameHooks.ProjectileSetup != null && !Broken.Is(Feature.FriendlyProjectiles); }

        static MethodBase TargetMethod()
        { return GameHooks.ProjectileSetup; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FriendlyProjectiles, typeof(ShotSetupPatch), original, ex, harmony); }

        /// <summary>
        /// Skipped when the setup did not run or has no owner; otherwise Friendly sees the
        /// projectile after the game's own setup.
        /// </summary>
        static void Postfix(Projectile __instance, Character __0, bool __runOriginal)
        {
            if (!__runOriginal || !Parts.FriendlyOn || __0 == (UnityEngine.Object)null)
            { return; }

            shot = __instance;
            owner = __0;
            Module.Guard("letting a projectile stop on friends", work);
            shot = null;
            owner = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Friendly.AfterProjectileSetup(shot, owner); }
    }

    /// <summary>A hurt creature notes a grudge against the one who hurt it.</summary>
    [HarmonyPatch]
    internal static class HurtPatch
    {
        static MonsterAI ai;
        static Character attacker;

        /// <summary>
        /// Needs the AI-to-character hook, which Work calls.
        /// </summary>
        static bool Prepare()
        { return GameHooks.MonsterOnDamaged != null && GameHooks.AiCharacter != null && !Broken.Is(Feature.FightBackHurt); }

        static MethodBase TargetMethod()
        { return GameHooks.MonsterOnDamaged; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FightBackHurt, typeof(HurtPatch), original, ex, harmony); }

        /// <summary>
        /// __1 is the attacker; the AI is turned into its character through GameHooks.AiCharacter
        /// inside Work.
        /// </summary>
        static void Postfix(MonsterAI __instance, Character __1, bool __runOriginal)
        {
            if (!__runOriginal || !Parts.FightBackOn || __1 == (UnityEngine.Object)null)
            { return; }

            ai = __instance;
            attacker = __1;
            Module.Guard("noting a grudge", work);
            ai = null;
            attacker = null;
        }

        static readonly Action work = Work;

        static void Work()
        { Friendly.AfterHurt(GameHooks.AiCharacter(ai), attacker); }
    }

    /// <summary>Two that are not enemies by the game's say are enemies while one holds a
    /// grudge against the other.</summary>
    [HarmonyPatch]
    internal static class EnemyPatch
    {
        static Character first;
        static Character second;
        static bool enemies;

        static bool Prepare()
        { return GameHooks.IsEnemy != null && !Broken.Is(Feature.FightBackEnemy); }

        static MethodBase TargetMethod()
        { return GameHooks.IsEnemy; }

        static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
        { return Broken.Patching(Feature.FightBackEnemy, typeof(EnemyPatch), original, ex, harmony); }

        /// <summary>
        /// __0 and __1 are the two characters the game compared; __result is its answer, changed by
        /// reference.
        /// </summary>
        static void Postfix(Character __0, Character __1, ref bool __result, bool __runOriginal)
        {
            // A pair the game already calls enemies is never changed; with no grudges held the
            // check ends before anything else.
            if (__result || Friendly.Grudges.Count == 0 || !Parts.FightBackOn || !__runOriginal)
            { return; }

            first = __0;
            second = __1;
            // Starts false, so the result stays false unless Friendly.Grudge says otherwise.
            enemies = false;
            Module.Guard("telling a grudge", work);
            first = null;
            second = null;
            // Only a false result can be turned true here, never the other way.
            __result = enemies;
        }

        static readonly Action work = Work;

        /// <summary>
        /// Friendly.Grudge gets the two characters in the order the game passed them.
        /// </summary>
        static void Work()
        { enemies = Friendly.Grudge(first, second); }
    }
}
