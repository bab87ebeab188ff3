using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained {
  /// <summary>
  /// When the butcher knife keeps its durability. Also when its hit spares
  /// a young or kept tame.
  /// </summary>
  internal static class KnifeRules {
    // The game's butcher knife, by shared name or by drop prefab.
    internal static bool IsKnife(string sharedName, string dropPrefab)
      => sharedName == Knife.Token || dropPrefab == Knife.Prefab;

    // The durability after the swing. If keeping is on and the swing burnt
    // some, it is the durability before instead.
    internal static float Kept(bool on, float before, float after) => on && after < before ? before : after;

    // The young part alone: a knife swing on a young tame.
    internal static bool SparesSent(bool on, bool swinging, bool tamed, bool young)
      => on && swinging && tamed && young;

    // The young part alone: a player's knife hit, knife in hand, landing on a
    // young tame the target's owner holds.
    internal static bool SparesLanding(bool on, bool owner, bool tamed, bool young, bool byPlayer, bool knives, bool knifeInHand)
      => on && owner && tamed && young && byPlayer && knives && knifeInHand;

    // A young tame while its part is on, or a kept one while that part is on.
    internal static bool Spared(bool youngOn, bool young, bool keptOn, bool kept)
      => (youngOn && young) || (keptOn && kept);

    // A knife swing on a tame that one of the parts spares.
    internal static bool SparesSentToo(bool youngOn, bool keptOn, bool swinging, bool tamed, bool young, bool kept)
      => swinging && tamed && Spared(youngOn, young, keptOn, kept);

    // A player's knife hit, knife in hand, landing on a tame the target's
    // owner holds and one of the parts spares.
    internal static bool SparesLandingToo(bool youngOn, bool keptOn, bool owner, bool tamed, bool young, bool kept,
      bool byPlayer, bool knives, bool knifeInHand)
      => owner && tamed && byPlayer && knives && knifeInHand && Spared(youngOn, young, keptOn, kept);
  }

  /// <summary>
  /// Puts back the durability a local player's knife swing burns. It also
  /// marks the swing for the spare of young and kept tames.
  /// </summary>
  [HarmonyPatch]
  internal static class KnifeAttackPatch {
    /// <summary>
    /// All three reflected hooks are required: the prefix reads the attacker and weapon through
    /// them.
    /// </summary>
    static bool Prepare() => GameHooks.AttackTrigger != null && GameHooks.AttackCharacter != null
      && GameHooks.AttackWeapon != null && !Broken.Is(Feature.KnifeWear);
    static MethodBase TargetMethod() => GameHooks.AttackTrigger;
    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.KnifeWear, typeof(KnifeAttackPatch), original, ex, harmony);

    static void Prefix(Attack __instance, out KnifeSwing __state) {
      __state = null;
      // Cleared at every entry so a swing that threw in a previous frame cannot leave it set.
      Knife.Swinging = false;
      if ((!Parts.KnifeWearOn && !Parts.KnifeYoungOn && !Parts.KeepOn) || __instance == null) return;
      // Work reads the attack through this static, since Guard takes only a parameterless action;
      // it is cleared right after.
      attack = __instance;
      knife = false;
      Module.Guard("a butcher knife's attack", work);
      attack = null;
      if (!knife) return;
      var weapon = GameHooks.AttackWeapon(__instance);
      // Keep records the wear setting at the swing's start, so a swing started with wear off is
      // never given back.
      __state = new KnifeSwing(weapon, weapon.m_durability, Parts.KnifeWearOn);
      // Set only when a spare part is on, so the send patch stays idle for a wear-only swing.
      Knife.Swinging = Parts.KnifeYoungOn || Parts.KeepOn;
    }

    static void Work() {
      var human = GameHooks.AttackCharacter(attack);
      knife = human != null && human == Player.m_localPlayer && Knife.Is(GameHooks.AttackWeapon(attack));
    }

    static Exception Finalizer(KnifeSwing __state, Exception __exception) {
      // The finalizer runs even when the original throws, so the flag cannot outlive the swing.
      Knife.Swinging = false;
      if (__state != null && __state.Keep && __state.Weapon != null) {
        __state.Weapon.m_durability = KnifeRules.Kept(true, __state.Before, __state.Weapon.m_durability);
      }
      // Returning the exception passes it on unchanged; the finalizer only restores durability.
      return __exception;
    }

    static readonly Action work = Work;
    static Attack attack;
    static bool knife;
  }

  /// <summary>
  /// The same giveback when a local player blocks with the butcher knife.
  /// </summary>
  [HarmonyPatch]
  internal static class KnifeBlockPatch {
    static bool Prepare() => GameHooks.HumanoidBlock != null && !Broken.Is(Feature.KnifeBlock);
    static MethodBase TargetMethod() => GameHooks.HumanoidBlock;
    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.KnifeBlock, typeof(KnifeBlockPatch), original, ex, harmony);

    static void Prefix(Humanoid __instance, out KnifeSwing __state) {
      __state = null;
      if (!Parts.KnifeWearOn || __instance == null) return;
      blocker = __instance;
      knife = null;
      Module.Guard("a butcher knife's block", work);
      blocker = null;
      // The weapon found by Work is copied into the state and the static cleared, so no item
      // reference is left behind between blocks.
      if (knife != null) __state = new KnifeSwing(knife, knife.m_durability, true);
      knife = null;
    }

    static void Work() {
      var current = blocker == Player.m_localPlayer ? blocker.GetCurrentWeapon() : null;
      knife = Knife.Is(current) ? current : null;
    }

    static Exception Finalizer(KnifeSwing __state, Exception __exception) {
      if (__state != null && __state.Weapon != null) {
        __state.Weapon.m_durability = KnifeRules.Kept(true, __state.Before, __state.Weapon.m_durability);
      }
      return __exception;
    }

    static readonly Action work = Work;
    static Humanoid blocker;
    static ItemDrop.ItemData knife;
  }

  /// <summary>One knife swing's weapon, its durability before, and whether to keep it.</summary>
  internal sealed class KnifeSwing {
    internal readonly ItemDrop.ItemData Weapon;
    internal readonly float Before;
    internal readonly bool Keep;

    internal KnifeSwing(ItemDrop.ItemData weapon, float before, bool keep) {
      Weapon = weapon;
      Before = before;
      Keep = keep;
    }
  }

  /// <summary>
  /// The knife spare while a local knife swing runs. A spared tame's damage
  /// is not sent.
  /// </summary>
  [HarmonyPatch]
  internal static class KnifeSendPatch {
    static bool Prepare() => GameHooks.KnifeDamage != null && !Broken.Is(Feature.KnifeSend);
    static MethodBase TargetMethod() => GameHooks.KnifeDamage;
    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.KnifeSend, typeof(KnifeSendPatch), original, ex, harmony);

    static bool Prefix(Character __instance) {
      if (!Knife.Swinging || (!Parts.KnifeYoungOn && !Parts.KeepOn) || __instance == null) return true;
      target = __instance;
      send = true;
      Module.Guard("sparing a young tame from the butcher knife", work);
      target = null;
      // Guard leaves send true if Work throws, so a failed check lets the damage through.
      return send;
    }

    static void Work() => send = Knife.Send(target);

    static readonly Action work = Work;
    static Character target;
    static bool send;
  }

  /// <summary>
  /// The knife spare for a knife hit landing on a tame. A spared tame's hit
  /// is dropped.
  /// </summary>
  [HarmonyPatch]
  internal static class KnifeLandPatch {
    static bool Prepare() => GameHooks.CharacterRpcDamage != null && !Broken.Is(Feature.KnifeLand);
    static MethodBase TargetMethod() => GameHooks.CharacterRpcDamage;
    static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
      => Broken.Patching(Feature.KnifeLand, typeof(KnifeLandPatch), original, ex, harmony);

    static bool Prefix(Character __instance, HitData __1) {
      // Only hits with the knives skill are inspected; every other hit passes without touching the
      // statics.
      if ((!Parts.KnifeYoungOn && !Parts.KeepOn) || __1 == null || __1.m_skill != Skills.SkillType.Knives || __instance == null) return true;
      target = __instance;
      hit = __1;
      land = true;
      Module.Guard("sparing a young tame from the butcher knife", work);
      target = null;
      hit = null;
      // As with sending, a failed check leaves land true and the hit goes ahead.
      return land;
    }

    static void Work() => land = Knife.Land(target, hit);

    static readonly Action work = Work;
    static Character target;
    static HitData hit;
    static bool land;
  }
}
