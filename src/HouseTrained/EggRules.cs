using System;
using System.Collections.Generic;

namespace HouseTrained
{
  /// <summary>What a pen counts as an egg, what warmth an egg is picked up at, and how many may be carried
  /// when more than one is close.</summary>
  internal static class EggRules
  {
    /// <summary>Whether one egg counts toward what's being picked up: every egg while asked for that,
    /// otherwise only another of the one being pointed at.</summary>
    internal static bool Counts(
      EggKinds which,
      string pointedKind,
      string kind,
      float distance,
      float radius)
    {
      // Anything beyond the radius never counts, whatever kind is asked for.
      if (distance > radius) { return false; }
      return which == EggKinds.EveryEgg || string.Equals(kind, pointedKind, StringComparison.Ordinal);
    }

    /// <summary>Whether an egg may be picked up as it is, on its own terms and the player's.</summary>
    internal static bool Takes(
      bool warming,
      EggWarmth warmth,
      bool seen,
      bool onlySeen,
      bool othersWard,
      bool skipWards)
    {
      // EveryEgg ignores warmth; OnlyCold takes eggs not warming, and any other value takes only
      // warming ones.
      var onTerm = warmth == EggWarmth.EveryEgg
        || (warmth == EggWarmth.OnlyCold ? !warming : warming);
      return onTerm && (seen || !onlySeen)
        && !(othersWard && skipWards);
    }

    /// <summary>The warmth an egg is picked up at, given whether leaving warm eggs was on and the
    /// player's preference.</summary>
    internal static EggWarmth CarriedWarmth(bool leaveWarmingWasOn, EggWarmth now)
    {
      // When leaving warm eggs behind was on and the preference is still at its default, cold-only
      // is kept; for example (true, default) gives OnlyCold.
      return leaveWarmingWasOn && now == default(EggWarmth) ? EggWarmth.OnlyCold : now;
    }

    /// <summary>The pickup radius from the setting: 10 when unset, otherwise held between 1 and 20.</summary>
    internal static float Radius(float setting)
    {
      // NaN gives 10, while 0 gives 1 and 35 gives 20.
      return float.IsNaN(setting) ? 10f : Math.Max(1f, Math.Min(20f, setting));
    }

    /// <summary>The stacks a pickup takes fresh, given each one's size and room. Reserved stacks lead: they
    /// fill first and aren't picked up again.</summary>
    internal static List<int> Plan(
      IList<EggSeen> eggs,
      Func<string, int, int> freeStackSpace,
      int emptySlots,
      out int picked,
      out int leftBehind)
    {
      picked = 0;
      leftBehind = 0;
      var place = new List<int>();
      if (eggs == null || eggs.Count == 0) { return place; }
      var order = new List<int>(eggs.Count);
      for (var each = 0; each < eggs.Count; each++) { order.Add(each); }
      order.Sort((int a, int b) =>
      {
        // The reserved stack first; then nearest first; ties by id, so the order is unique up front
        // rather than left to a sort's own rearranging.
        if (eggs[a].Reserved != eggs[b].Reserved) { return eggs[a].Reserved ? -1 : 1; }
        var byDistance = eggs[a].Distance.CompareTo(eggs[b].Distance);
        return byDistance != 0 ? byDistance : eggs[a].Id.CompareTo(eggs[b].Id);
      });
      var caches = new Dictionary<string, int>(StringComparer.Ordinal);
      var free = Math.Max(0, emptySlots);
      foreach (var each in order)
      {
        var egg = eggs[each];
        // Stack size and stack limit are floored at 1, so a zero or negative size still plans one
        // egg and avoids a division by zero.
        var stack = Math.Max(1, egg.Stack);
        var room = Math.Max(1, egg.MaxStack);
        // One query per kind per pickup, topped up as slots are planned.
        var key = (egg.Name ?? string.Empty) + "\n" + egg.WorldLevel;
        int stackSpace;
        if (!caches.TryGetValue(key, out stackSpace))
        {
          stackSpace = Math.Max(0, freeStackSpace(egg.Name ?? string.Empty, egg.WorldLevel));
        }
        // Part of the stack first tops up existing stacks of the same kind, and only the remainder
        // needs empty slots.
        var perTopUp = Math.Min(stack, stackSpace);
        var beyond = stack - perTopUp;
        // Rounds up: 7 eggs left over with a stack limit of 5 need (7 + 4) / 5 = 2 slots.
        var slots = (beyond + room - 1) / room;
        if (slots > free)
        {
          // A stack that doesn't fit leaves the free space as it was, so later smaller stacks of
          // the same kind may still fit.
          caches[key] = stackSpace;
          if (!egg.Reserved) { leftBehind += stack; }
          continue;
        }
        free -= slots;
        // Room left on the kind is what the top-up didn't use plus the unused part of the new
        // slots: with 3 free, 10 eggs and a limit of 5, 3 top up, 7 need 2 slots, and 3 - 3 + (10
        // - 7) = 3 remain.
        caches[key] = stackSpace - perTopUp + (slots * room - beyond);
        if (!egg.Reserved)
        {
          picked += stack;
          place.Add(each);
        }
      }
      return place;
    }

    /// <summary>The line the player sees about one pickup: how many more were picked up, what didn't fit,
    /// how far the radius reaches.</summary>
    internal static string Line(int picked, int leftBehind, float radius)
    {
      // One decimal at most: 10 shows as "10 m" and 2.5 as "2.5 m".
      var span = string.Format("{0:0.#} m", radius);
      if (picked == 0 && leftBehind == 0)
      {
        return "No other eggs within " + span;
      }
      var took = picked == 1 ? "1 more egg picked up" : picked + " more eggs picked up";
      if (leftBehind == 0)
      {
        return took;
      }
      if (picked == 0)
      {
        return "No room for " + (leftBehind == 1 ? "1 more egg" : leftBehind + " more eggs");
      }
      return took + ", no room for " + leftBehind + " more";
    }
  }
}
