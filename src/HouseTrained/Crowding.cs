using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HouseTrained
{
  /// <summary>Crowding as a pen counts it: a tame's own range and limit, and whether its eggs count.</summary>
  internal static class Crowding
  {
    /// <summary>The creatures a pen's crowding is settable for, with the game's own range and most.</summary>
    internal static readonly Kind[] Kinds = new[]
    {
      new Kind("Boar", "Boar", 10f, 5),
      new Kind("Wolf", "Wolf", 10f, 4),
      new Kind("Lox", "Lox", 20f, 4),
      new Kind("Hen", "Hen", 10f, 10),
      new Kind("Asksvin", "Asksvin", 10f, 10),
      new Kind("Moose", "Moose", 10f, 5),
    };

    /// <summary>
    /// Pairs the game's own range and limit with the player's settings; Range and Most are left
    /// null here and must be bound before Before reads their Value.
    /// </summary>
    internal sealed class Kind
    {
      internal readonly string Prefab;
      internal readonly string Shown;
      internal readonly float GameRange;
      internal readonly int GameMost;
      internal BepInEx.Configuration.ConfigEntry<float> Range;
      internal BepInEx.Configuration.ConfigEntry<int> Most;
      internal Kind(string prefab, string shown, float gameRange, int gameMost)
      {
        Prefab = prefab;
        Shown = shown;
        GameRange = gameRange;
        GameMost = gameMost;
      }
    }

    private static readonly Dictionary<string, Kind> ByPrefab = new Dictionary<string, Kind>();

    /// <summary>A pen's crowding setting for a prefab name, or null when none is settable for it.</summary>
    internal static Kind Of(string prefab)
    {
      // Filled lazily on first lookup; a later duplicate prefab name in Kinds would overwrite the
      // earlier one.
      if (ByPrefab.Count == 0)
      {
        foreach (var each in Kinds) { ByPrefab[each.Prefab] = each; }
      }
      Kind kind;
      // A null prefab name or an unlisted creature gives null, and callers then keep the game's
      // values.
      return prefab != null && ByPrefab.TryGetValue(prefab, out kind) ? kind : null;
    }

    /// <summary>Puts a tame's crowding settings in for the game's count and returns the game's own values
    /// to put back afterwards, or null when nothing changed.</summary>
    internal static CrowdState Before(Procreation procreation)
    {
      if (procreation == null) { return null; }
      var kind = Of(Utils.GetPrefabName(procreation.gameObject));
      var range = procreation.m_totalCheckRange;
      var most = procreation.m_maxCreatures;
      // A setting of zero or below keeps the game's value, so an unlisted kind gets a setting of 0
      // and changes nothing here.
      var nextRange = CrowdRules.Range(kind != null ? kind.Range.Value : 0f, range);
      var nextMost = CrowdRules.Most(kind != null ? kind.Most.Value : 0, most);
      // Eggs are left out of the count only when the offspring is an item.
      if (Parts.EggsOn && CrowdRules.OffspringIsItem(procreation.m_offspring != null, OffspringHasAI(procreation)))
      {
        // Set even when the range and limit are unchanged, so the egg count patch can act on its
        // own; After clears it again.
        EggsLeftOut = procreation;
      }
      // Nothing is written back when the values already match, which spares the postfix any work.
      if (nextRange == range && nextMost == most) { return null; }
      procreation.m_totalCheckRange = nextRange;
      procreation.m_maxCreatures = nextMost;
      return new CrowdState(procreation, range, most);
    }

    internal static void After(CrowdState state)
    {
      // Cleared before the null check, so the eggs marker ends with every count, even one that
      // changed no values.
      EggsLeftOut = null;
      if (state?.Procreation != null)
      {
        state.Procreation.m_totalCheckRange = state.Range;
        state.Procreation.m_maxCreatures = state.Most;
      }
    }

    /// <summary>
    /// Holds the tame being counted only for the length of one Procreate call; the count patch
    /// reads it to decide whether to skip an egg prefab.
    /// </summary>
    internal static Procreation EggsLeftOut;

    /// <summary>Whether a prefab the game's count is asked about is the egg of the tame being counted
    /// while eggs are left out of crowding: creatures still count.</summary>
    internal static bool LeftOut(GameObject prefab)
    {
      var procreation = EggsLeftOut;
      // Matched by prefab name, and only when the prefab has no BaseAI, so a hatched chick of the
      // same name still counts as a creature.
      return procreation != null && prefab != null && procreation.m_offspring != null
        && prefab.name == procreation.m_offspring.name && prefab.GetComponent<BaseAI>() == null;
    }

    /// <summary>Whether the offspring prefab has an AI, that is, is a creature rather than an item.</summary>
    private static bool OffspringHasAI(Procreation procreation)
    {
      return procreation.m_offspring != null && procreation.m_offspring.GetComponent<BaseAI>() != null;
    }
  }

  /// <summary>The game's crowding values to put back after a count.</summary>
  internal sealed class CrowdState
  {
    internal readonly Procreation Procreation;
    internal readonly float Range;
    internal readonly int Most;

    internal CrowdState(Procreation procreation, float range, int most)
    {
      Procreation = procreation;
      Range = range;
      Most = most;
    }
  }

  /// <summary>The settings against the game's values: a setting above zero replaces the game's.</summary>
  internal static class CrowdRules
  {
    internal static float Range(float setting, float game)
    {
      return setting > 0f ? setting : game;
    }

    internal static int Most(int setting, int game)
    {
      // Zero or below keeps the game's limit; for example a setting of 0 against a game limit of
      // 10 gives 10.
      return setting <= 0 ? game : setting;
    }

    internal static bool OffspringIsItem(bool hasOffspring, bool offspringHasAI)
    {
      return hasOffspring && !offspringHasAI;
    }

    internal static bool Crowded(int ownKind, int offspring, bool offspringIsItem, bool eggsLeftOut, int most)
    {
      // With eggs left out, a hen with 4 of its kind and 7 eggs nearby against a limit of 10 gives
      // 4 >= 10, not crowded; counting the eggs gives 11 >= 10, crowded.
      return ownKind + (offspringIsItem && eggsLeftOut ? 0 : offspring) >= most;
    }
  }

  /// <summary>Puts a tame's crowding settings in while the game's breeding runs its count, and the
  /// game's back afterwards.</summary>
  [HarmonyPatch]
  internal static class CrowdPatch
  {
    /// <summary>
    /// Static fields carry the instance in and the result out of the cached delegate, so
    /// Module.Guard takes no closure on each call.
    /// </summary>
    private static Procreation procreation;
    private static CrowdState state;

    private static bool Prepare() => GameHooks.CrowdProcreate != null && !Broken.Is(Feature.Crowding);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.CrowdProcreate;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
      Broken.Patching(Feature.Crowding, typeof(CrowdPatch), original, ex, harmony);

    private static void Prefix(Procreation __instance, out CrowdState __state)
    {
      // The marker is cleared first, so a value left over from an earlier call that threw never
      // leaks into this count.
      __state = null;
      Crowding.EggsLeftOut = null;
      if (!Parts.CrowdOn || __instance == null) { return; }
      procreation = __instance;
      state = null;
      Module.Guard("counting a tame's crowding", work);
      __state = state;
      // Cleared right after use so no stale tame is held between breeding calls.
      procreation = null;
      state = null;
    }

    private static readonly Action work = Work;

    private static void Work()
    {
      state = Crowding.Before(procreation);
    }

    /// <summary>Puts the game's values back.</summary>
    [HarmonyPriority(800)]
    private static void Postfix(CrowdState __state)
    {
      Crowding.After(__state);
    }

    /// <summary>Puts the game's values back even when the method or a patch on it threw.</summary>
    private static Exception Finalizer(CrowdState __state, Exception __exception)
    {
      Crowding.After(__state);
      // The original exception, if any, is passed on unchanged rather than swallowed.
      return __exception;
    }
  }

  /// <summary>Leaves a tame's own eggs out of the game's count of nearby instances while its crowding
  /// is counted.</summary>
  [HarmonyPatch]
  internal static class CrowdCountPatch
  {
    private static GameObject prefab;
    private static bool leftOut;

    /// <summary>
    /// Only useful together with the breeding patch, which sets the marker it reads.
    /// </summary>
    private static bool Prepare() => GameHooks.NrOfInstances != null && GameHooks.CrowdProcreate != null && !Broken.Is(Feature.CrowdingEggs);

    private static System.Reflection.MethodBase TargetMethod() => GameHooks.NrOfInstances;

    private static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
      Broken.Patching(Feature.CrowdingEggs, typeof(CrowdCountPatch), original, ex, harmony);

    private static bool Prefix(GameObject __0, ref int __result)
    {
      // Passes straight through outside a crowding count, so other callers of the instance count
      // are never affected.
      if (Crowding.EggsLeftOut == null || !Parts.EggsOn || __0 == null) { return true; }
      prefab = __0;
      leftOut = false;
      Module.Guard("leaving eggs out of a tame's crowding", work);
      prefab = null;
      if (!leftOut) { return true; }
      // A count of zero for the tame's own egg prefab leaves those eggs out of crowding; skipping
      // the original saves the search.
      __result = 0;
      return false;
    }

    private static readonly Action work = Work;

    private static void Work()
    {
      leftOut = Crowding.LeftOut(prefab);
    }
  }
}
