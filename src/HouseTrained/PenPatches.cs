/*
 * Hooks creature level, growth, hatching, sight, attack, target and movement routines and hands
 * each call to Pens. Each patch checks its Parts switches, copies its arguments into static fields
 * and runs a delegate created once under Module.Guard. Some patches then write the possibly
 * changed values back into Harmony's result or ref arguments. The grow-up and hatch patches
 * bracket the game's update: Pens.AfterGrowUp runs at the start of each prefix and again in a
 * finalizer, and Pens.BeforeGrowUp runs in between. The idle patch calls Pens.BeforeIdle and
 * Pens.AfterIdle around idle movement.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace HouseTrained;
[HarmonyPatch]
internal static class SetLevelPatch
{
  private static Character created;
  private static bool Prepare ()
  {
    return GameHooks.SetLevel != null && ! Broken.Is (Feature.PensSetLevel);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.SetLevel;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensSetLevel, typeof (SetLevelPatch), original, ex, harmony);
  }
  private static void Postfix (Character __instance, bool __runOriginal)
  {
    // Runs after SetLevel when either births or grow-ups are enabled.
    if (! __runOriginal || (! Parts.BirthsOn && ! Parts.GrowUpsOn)) return;
    created = __instance;
    Module.Guard ("putting a newborn or a grown-up inside", work);
    created = null;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    Pens.AfterSetLevel (created);
  }
}
[HarmonyPatch]
internal static class GrowUpPatch
{
  private static Growup growing;
  private static bool Prepare ()
  {
    return GameHooks.GrowupGrowUpdate != null && GameHooks.SetLevel != null && ! Broken.Is (Feature.PensGrowUps);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.GrowupGrowUpdate;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensGrowUps, typeof (GrowUpPatch), original, ex, harmony);
  }
  private static void Prefix (Growup __instance)
  {
    // Runs even when grow-ups are off, so each update begins with the same call the finalizer
    // makes.
    Pens.AfterGrowUp ();
    if (! Parts.GrowUpsOn) return;
    growing = __instance;
    Module.Guard ("noting a young growing up", work);
    growing = null;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    // A Growup with no Character component is passed over.
    var character = growing.GetComponent<Character> ();
    if (character != null)
      Pens.BeforeGrowUp (character, character.transform.position, character.IsTamed ());
  }
  private static Exception Finalizer (Exception __exception)
  {
    Pens.AfterGrowUp ();
    return __exception;
  }
}
[HarmonyPatch]
internal static class HatchPatch
{
  private static EggGrow egg;
  private static bool Prepare ()
  {
    return GameHooks.EggGrowUpdate != null && GameHooks.SetLevel != null && ! Broken.Is (Feature.PensHatching);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.EggGrowUpdate;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensHatching, typeof (HatchPatch), original, ex, harmony);
  }
  private static void Prefix (EggGrow __instance)
  {
    Pens.AfterGrowUp ();
    if (! Parts.GrowUpsOn) return;
    egg = __instance;
    Module.Guard ("noting an egg hatching", work);
    egg = null;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    // An egg has no Character yet, so null is passed along with the egg's position and tamed flag.
    Pens.BeforeGrowUp (null, egg.transform.position, egg.m_tamed);
  }
  private static Exception Finalizer (Exception __exception)
  {
    Pens.AfterGrowUp ();
    return __exception;
  }
}
[HarmonyPatch]
internal static class SightPatch
{
  private static BaseAI ai;
  private static Character target;
  private static bool seen;
  private static bool Prepare ()
  {
    return GameHooks.CanSeeTarget != null && GameHooks.AiCharacter != null && ! Broken.Is (Feature.PensSight);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.CanSeeTarget;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensSight, typeof (SightPatch), original, ex, harmony);
  }
  private static void Postfix (BaseAI __instance, Character __0, ref bool __result, bool __runOriginal)
  {
    // Only a target the game can see is checked. seen starts true, and the result becomes whatever
    // Pens leaves it as.
    if (! __result || ! Parts.SightOn || ! __runOriginal || __0 == null)
      return;
    ai = __instance;
    target = __0;
    seen = true;
    Module.Guard ("hiding an enemy behind a wall", work);
    ai = null;
    target = null;
    __result = seen;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    Pens.AfterCanSee (ai, target, ref seen);
  }
}
[HarmonyPatch]
internal static class AttackPatch
{
  private static Humanoid self;
  private static MonsterAI ai;
  private static Character target;
  private static bool attack;
  private static bool Prepare ()
  {
    return GameHooks.StartAttack != null && GameHooks.AiCharacter != null && ! Broken.Is (Feature.PensAttack);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.StartAttack;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensAttack, typeof (AttackPatch), original, ex, harmony);
  }
  private static bool Prefix (Humanoid __instance, Character __0, ref bool __result)
  {
    // Players' attacks, and calls without an attacker or a target, go ahead untouched.
    if (! Parts.SightOn || __0 == null || __instance == null || __instance.IsPlayer ())
      return true;
    self = __instance;
    target = __0;
    attack = true;
    Module.Guard ("holding an attack across a wall", work);
    self = null;
    ai = null;
    target = null;
    if (attack)
      return true;
    // A prefix returning false skips StartAttack, and the attack reports that it did not start.
    __result = false;
    return false;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    ai = self.GetBaseAI () as MonsterAI;
    // The attack is allowed when the attacker has no MonsterAI, the target is not an enemy, or
    // Pens.MayAttack agrees.
    attack = ai == null || ! BaseAI.IsEnemy (self, target) || Pens.MayAttack (ai, target);
  }
}
[HarmonyPatch]
internal static class FindEnemyPatch
{
  private static BaseAI ai;
  private static Character found;
  private static bool Prepare ()
  {
    return GameHooks.FindEnemy != null && GameHooks.AiCharacter != null && ! Broken.Is (Feature.PensFindEnemy);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.FindEnemy;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensFindEnemy, typeof (FindEnemyPatch), original, ex, harmony);
  }
  private static void Postfix (BaseAI __instance, ref Character __result, bool __runOriginal)
  {
    if (__result == null || ! Parts.LetGoOn || ! __runOriginal)
      return;
    ai = __instance;
    found = __result;
    Module.Guard ("passing over an enemy behind a wall", work);
    // Pens may replace the found enemy, or clear it to null.
    __result = found;
    ai = null;
    found = null;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    Pens.AfterFindEnemy (ai, ref found);
  }
}
[HarmonyPatch]
internal static class LetGoPatch
{
  private static MonsterAI ai;
  private static bool hear;
  private static bool see;
  private static bool Prepare ()
  {
    return GameHooks.UpdateTarget != null && GameHooks.TargetCreature != null && GameHooks.TimeSinceHurt != null && GameHooks.SetTargetInfo != null && GameHooks.SetAlerted != null && GameHooks.AiCharacter != null && ! Broken.Is (Feature.PensLetGo);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.UpdateTarget;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensLetGo, typeof (LetGoPatch), original, ex, harmony);
  }
  private static void Postfix (MonsterAI __instance, ref bool __2, ref bool __3, bool __runOriginal)
  {
    if (! Parts.LetGoOn || ! __runOriginal)
      return;
    ai = __instance;
    // Both ref flags are copied out, passed to Pens by reference and written back, so the game
    // sees whatever Pens sets.
    hear = __2;
    see = __3;
    Module.Guard ("letting go of an enemy behind a wall", work);
    __2 = hear;
    __3 = see;
    ai = null;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    Pens.AfterUpdateTarget (ai, ref hear, ref see);
  }
}
[HarmonyPatch]
internal static class IdlePatch
{
  private static BaseAI ai;
  private static bool Prepare ()
  {
    return GameHooks.IdleMovement != null && GameHooks.AiCharacter != null && GameHooks.WanderTarget != null && GameHooks.WanderTimer != null && GameHooks.WanderReached != null && ! Broken.Is (Feature.PensWander);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.IdleMovement;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensWander, typeof (IdlePatch), original, ex, harmony);
  }
  private static void Prefix (BaseAI __instance)
  {
    // The prefix runs whenever wandering or heads are on, even if another prefix later skips the
    // original. The postfix below also requires that the original ran.
    if (! Parts.WanderOn && ! Parts.HeadsOn)
      return;
    ai = __instance;
    Module.Guard ("a tame's wandering in its pen", before);
    ai = null;
  }
  private static void Postfix (BaseAI __instance, bool __runOriginal)
  {
    if (! __runOriginal || ! Parts.WanderOn && ! Parts.HeadsOn)
      return;
    ai = __instance;
    Module.Guard ("watching a tame's walk in its pen", after);
    ai = null;
  }
  private static readonly Action before = Before;
  private static readonly Action after = After;
  private static void Before ()
  {
    Pens.BeforeIdle (ai);
  }
  private static void After ()
  {
    Pens.AfterIdle (ai);
  }
}
[HarmonyPatch]
internal static class FarHomePatch
{
  private static BaseAI ai;
  private static Vector3 point;
  private static bool has;
  private static bool Prepare ()
  {
    return GameHooks.GetPatrolPoint != null && GameHooks.AiCharacter != null && ! Broken.Is (Feature.PensFarHome);
  }
  private static MethodBase TargetMethod ()
  {
    return GameHooks.GetPatrolPoint;
  }
  private static Exception Cleanup (MethodBase original, Exception ex, Harmony harmony)
  {
    return Broken.Patching (Feature.PensFarHome, typeof (FarHomePatch), original, ex, harmony);
  }
  private static void Postfix (BaseAI __instance, ref Vector3 __0, ref bool __result, bool __runOriginal)
  {
    if (! __result || ! Parts.FarHomeOn || ! __runOriginal)
      return;
    ai = __instance;
    // Only a found patrol point is checked; the point is passed by value, so Pens can reject it
    // through has but cannot move it.
    point = __0;
    has = true;
    Module.Guard ("ignoring a far-away spawn point", work);
    ai = null;
    __result = has;
  }
  private static readonly Action work = Work;
  private static void Work ()
  {
    Pens.AfterPatrolPoint (ai, point, ref has);
  }
}
