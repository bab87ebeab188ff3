/*
 * Attaches Harmony patches to the game methods FightHooks resolves and hands each call to the
 * Fighting, Threats, Roam, Patrols and SicHeel rules. Each patch applies only when its Prepare
 * finds its hooks resolved and its feature not marked broken. A patching failure goes through
 * Cleanup to Broken.Patching for that one feature. At call time a patch copies the game's
 * arguments into static fields, runs a cached delegate through Module.Guard, then writes any
 * results back to the game's ref parameters. Those fields are the only channel between patch and
 * delegate, so they are set just before the Guard call and read straight after it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained.Fight
{
    // The patches that put fighting into the game, on the members FightHooks resolves. Each gates
    // itself on its hook and feature, and a failure to patch marks only its own feature broken.

    /// <summary>
    /// A tame choosing and keeping a target (MonsterAI.UpdateTarget): the game's own leash is held
    /// off a tame whose leash fighting holds, then the fight decision runs on what the game chose.
    /// </summary>
    [HarmonyPatch]
    internal static class FightTargetPatch
    {
        /// <summary>
        /// Values handed into and out of the cached delegates below; ai is set to null after each
        /// Guard call so no tame stays referenced here between calls.
        /// </summary>
        private static MonsterAI ai;
        private static bool hear, see;
        private static bool holds;

        /// <summary>
        /// Patched only when UpdateTarget and the two other hooks this patch needs resolved, and
        /// FightTarget hasn't already been marked broken.
        /// </summary>
        private static bool Prepare() => FightHooks.UpdateTarget != null && FightHooks.AiCharacter != null
            && FightHooks.Target != null && !Broken.Is(Feature.FightTarget);
        private static MethodBase TargetMethod() => FightHooks.UpdateTarget;
        /// <summary>
        /// Harmony calls this after patching; a failure marks only FightTarget broken, and whatever
        /// Broken.Patching returns is what Harmony rethrows, with null letting the failure pass.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightTarget, typeof(FightTargetPatch), original, ex, harmony);

        /// <summary>The game lets go of a target past its alert range from the tame's owner or spot; fighting keeps its own distances instead.</summary>
        private static void Prefix(MonsterAI __instance, out float __state)
        {
            // NaN in the state tells the postfix the alert range was left alone, so it has nothing
            // to put back.
            __state = float.NaN;
            if (__instance == null) return;
            ai = __instance;
            Module.Guard("whether a tame's fighting holds its leash", hold);
            ai = null;
            if (!holds) return;
            __state = __instance.m_alertRange;
            // With the range at float.MaxValue no target is ever past it, so the game's own
            // distance check keeps whatever it has; the real value travels in __state to be
            // restored.
            __instance.m_alertRange = float.MaxValue;
        }

        private static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3, float __state, bool __runOriginal)
        {
            if (__instance == null) return;
            // The range is put back before the run-original check, so a call whose original was
            // skipped still gets its alert range back.
            if (!float.IsNaN(__state)) __instance.m_alertRange = __state;
            if (!__runOriginal) return;
            // __2 and __3 are UpdateTarget's third and fourth parameters, taken by ref;
            // AfterTarget may change them, and the new values are written back into the game's
            // call.
            ai = __instance; hear = __2; see = __3;
            Module.Guard("a tame choosing what to fight", after);
            __2 = hear; __3 = see; ai = null;
        }

        /// <summary>
        /// Built once, so each Guard call reuses the same delegate instead of a new closure; each
        /// reads the fields the prefix or postfix set just before.
        /// </summary>
        private static readonly Action hold = () => holds = Fighting.HoldsLeash(ai);
        private static readonly Action after = () => Fighting.AfterTarget(ai, ref hear, ref see);
    }

    /// <summary>A tame with nothing to fight goes hunting: after every other patch on the target has had its say.</summary>
    [HarmonyPatch]
    internal static class FightHuntPatch
    {
        private static MonsterAI ai;
        private static bool hear, see;

        private static bool Prepare() => FightHooks.UpdateTarget != null && FightHooks.AiCharacter != null
            && FightHooks.Target != null && !Broken.Is(Feature.FightHunt);
        private static MethodBase TargetMethod() => FightHooks.UpdateTarget;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightHunt, typeof(FightHuntPatch), original, ex, harmony);

        /// <summary>
        /// Priority.Last runs this postfix after the other postfixes on UpdateTarget,
        /// FightTargetPatch's included, so hunting starts from the target and flags they settled
        /// on.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MonsterAI __instance, ref bool __2, ref bool __3, bool __runOriginal)
        {
            if (!__runOriginal || __instance == null) return;
            ai = __instance; hear = __2; see = __3;
            // Same ref pass-through as the target patch: AfterTargetLate may change hear and see,
            // and they are copied back to __2 and __3.
            Module.Guard("a tame hunting", work);
            __2 = hear; __3 = see; ai = null;
        }

        private static readonly Action work = () => Fighting.AfterTargetLate(ai, ref hear, ref see);
    }

    /// <summary>A tame hurt remembers who hit it (MonsterAI.OnDamaged).</summary>
    [HarmonyPatch]
    internal static class FightHurtPatch
    {
        private static MonsterAI ai;
        private static Character attacker;

        private static bool Prepare() => FightHooks.OnDamaged != null && FightHooks.AiCharacter != null && !Broken.Is(Feature.FightHurt);
        private static MethodBase TargetMethod() => FightHooks.OnDamaged;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightHurt, typeof(FightHurtPatch), original, ex, harmony);

        private static void Postfix(MonsterAI __instance, Character __1, bool __runOriginal)
        {
            // __1 is OnDamaged's second parameter, the attacker; hits with no attacker are
            // skipped, as are calls whose original didn't run.
            if (!__runOriginal || __instance == null || __1 == null) return;
            ai = __instance; attacker = __1;
            Module.Guard("a tame hurt", work);
            ai = null; attacker = null;
        }

        private static readonly Action work = () => Fighting.AfterHurt(ai, attacker);
    }

    /// <summary>A hit landing on you is heard, so your tames can defend you (Character.RPC_Damage).</summary>
    [HarmonyPatch]
    internal static class FightPlayerHitPatch
    {
        private static Character attacker;

        private static bool Prepare() => FightHooks.PlayerHit != null && !Broken.Is(Feature.FightPlayerHit);
        private static MethodBase TargetMethod() => FightHooks.PlayerHit;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightPlayerHit, typeof(FightPlayerHitPatch), original, ex, harmony);

        private static void Prefix(Character __instance, HitData __1)
        {
            // A prefix, so it runs before the hit is applied; only hits on the local player count,
            // and nothing is noted while Parts.DefendOn is off.
            if (!Parts.DefendOn || __1 == null || __instance == null || __instance != Player.m_localPlayer) return;
            attacker = __1.GetAttacker();
            Module.Guard("a hit on you", work);
            attacker = null;
        }

        private static readonly Action work = () => Threats.HitOnLocal(attacker);
    }

    /// <summary>A staying or patrolling tame's roam, sized round its spot (BaseAI.IdleMovement).</summary>
    [HarmonyPatch]
    internal static class FightIdlePatch
    {
        private static BaseAI ai;
        /// <summary>
        /// Carries BeforeIdle's value out of the delegate in the prefix and back into AfterIdle in
        /// the postfix.
        /// </summary>
        private static float own;

        private static bool Prepare() => FightHooks.IdleMovement != null && FightHooks.WanderTimer != null
            && FightHooks.WanderReached != null && !Broken.Is(Feature.FightIdle);
        private static MethodBase TargetMethod() => FightHooks.IdleMovement;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightIdle, typeof(FightIdlePatch), original, ex, harmony);

        private static void Prefix(BaseAI __instance, out float __state)
        {
            __state = float.NaN;
            if (__instance == null) return;
            // own starts as NaN so a failing BeforeIdle leaves NaN in __state rather than an
            // earlier call's value.
            ai = __instance; own = float.NaN;
            Module.Guard("a staying tame's roam", before);
            // __state keeps the value for this call between prefix and postfix; the shared field
            // is only the way in and out of the delegate.
            __state = own; ai = null;
        }

        private static void Postfix(BaseAI __instance, float __state)
        {
            if (__instance == null) return;
            // AfterIdle is handed whatever the prefix stored, NaN included, and it runs whether or
            // not the original ran.
            ai = __instance; own = __state;
            Module.Guard("a staying tame's roam, put back", after);
            ai = null;
        }

        private static readonly Action before = () => own = Roam.BeforeIdle(ai);
        private static readonly Action after = () => Roam.AfterIdle(ai, own);
    }

    /// <summary>A tame patrolling a Hoarstone's ground roams all of it, not round its spot (BaseAI.GetPatrolPoint).</summary>
    [HarmonyPatch]
    internal static class FightPatrolPointPatch
    {
        private static BaseAI ai;
        private static Vector3 point;
        private static bool has;

        private static bool Prepare() => FightHooks.GetPatrolPoint != null && !Broken.Is(Feature.FightPatrolPoint);
        private static MethodBase TargetMethod() => FightHooks.GetPatrolPoint;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightPatrolPoint, typeof(FightPatrolPointPatch), original, ex, harmony);

        private static void Postfix(BaseAI __instance, ref Vector3 __0, ref bool __result, bool __runOriginal)
        {
            // Only a point the game found is looked at; point is passed by value, so
            // AfterPatrolPoint can change only whether a point counts as found, never where it is.
            if (!__runOriginal || !__result || __instance == null) return;
            ai = __instance; point = __0; has = __result;
            Module.Guard("a patrolling tame's spot", work);
            __result = has; ai = null;
        }

        private static readonly Action work = () => Patrols.AfterPatrolPoint(ai, point, ref has);
    }

    /// <summary>Follow or stay said to a tame ends its patrol and, said by a player, its Attack (Tameable.RPC_Command).</summary>
    [HarmonyPatch]
    internal static class FightCommandPatch
    {
        private static Tameable tame;
        private static ZDOID commander;
        private static bool pressed;

        private static bool Prepare() => FightHooks.Command != null && !Broken.Is(Feature.FightCommand);
        private static MethodBase TargetMethod() => FightHooks.Command;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightCommand, typeof(FightCommandPatch), original, ex, harmony);

        private static void Postfix(Tameable __instance, ZDOID __1, bool __2, bool __runOriginal)
        {
            if (!__runOriginal || __instance == null) return;
            // __1 is the commander's ZDOID and __2 the pressed flag, as RPC_Command received them;
            // commander isn't cleared afterwards since a ZDOID holds no object.
            tame = __instance; commander = __1; pressed = __2;
            Module.Guard("a tame told to follow or stay", work);
            tame = null;
        }

        private static readonly Action work = () => Patrols.AfterCommand(tame, commander, pressed);
    }

    /// <summary>A tame's text shows the Patrol key (Tameable.GetHoverText).</summary>
    [HarmonyPatch]
    internal static class FightTameHoverPatch
    {
        private static Tameable tame;
        private static string text;

        private static bool Prepare() => FightHooks.TameHover != null && !Broken.Is(Feature.FightTameHover);
        private static MethodBase TargetMethod() => FightHooks.TameHover;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightTameHover, typeof(FightTameHoverPatch), original, ex, harmony);

        private static void Postfix(Tameable __instance, ref string __result, bool __runOriginal)
        {
            // A null text is left alone; otherwise whatever Hover returns replaces the game's
            // text.
            if (!__runOriginal || __instance == null || __result == null) return;
            tame = __instance; text = __result;
            Module.Guard("the Patrol key on a tame", work);
            __result = text; tame = null;
        }

        private static readonly Action work = () => text = Patrols.Hover(tame, text);
    }

    /// <summary>A saddle's text shows its tame's Patrol key (Sadle.GetHoverText).</summary>
    [HarmonyPatch]
    internal static class FightSaddleHoverPatch
    {
        private static Tameable tame;
        private static string text;

        private static bool Prepare() => FightHooks.SaddleHover != null && !Broken.Is(Feature.FightSaddleHover);
        private static MethodBase TargetMethod() => FightHooks.SaddleHover;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightSaddleHover, typeof(FightSaddleHoverPatch), original, ex, harmony);

        private static void Postfix(Sadle __instance, ref string __result, bool __runOriginal)
        {
            if (!__runOriginal || __instance == null || __result == null) return;
            // The saddle's text is keyed to the tame it belongs to; a saddle with no Tameable
            // keeps the game's text unchanged.
            tame = __instance.GetTameable();
            if (tame == null) return;
            text = __result;
            Module.Guard("the Patrol key on a saddle", work);
            __result = text; tame = null;
        }

        private static readonly Action work = () => text = Patrols.Hover(tame, text);
    }

    /// <summary>The Attack key under the crosshair, on a creature your followers may be sent at (Hud.UpdateCrosshair).</summary>
    [HarmonyPatch]
    internal static class FightCrosshairPatch
    {
        private static Hud hud;
        private static Player player;

        private static bool Prepare() => FightHooks.Crosshair != null && !Broken.Is(Feature.FightCrosshair);
        private static MethodBase TargetMethod() => FightHooks.Crosshair;
        private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
            => Broken.Patching(Feature.FightCrosshair, typeof(FightCrosshairPatch), original, ex, harmony);

        private static void Postfix(Hud __instance, Player __0, bool __runOriginal)
        {
            // Skipped when the HUD has no hover-name label to read or write.
            if (!__runOriginal || __instance == null || __0 == null || __instance.m_hoverName == null) return;
            hud = __instance; player = __0;
            Module.Guard("the Attack key under the crosshair", work);
            hud = null; player = null;
        }

        private static void Work()
        {
            string text = hud.m_hoverName.text;
            string shown = SicHeel.Crosshair(player, text);
            // The label is written only when Crosshair returned a different string (C# compares
            // strings by value here), so an unchanged frame leaves it as the game set it.
            if (shown != text) hud.m_hoverName.text = shown;
        }

        /// <summary>
        /// The method group becomes one delegate up front, reused by every Guard call.
        /// </summary>
        private static readonly Action work = Work;
    }
}
