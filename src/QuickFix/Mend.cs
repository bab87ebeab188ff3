/*
 * Harmony patches on Inventory and ItemDrop that change how stones of a kind that wears stack and
 * move, and do nothing unless Module.IsOn. They let StoneWear pick the stack a stone joins, narrow
 * the game's answer on room, and skip ground auto-stacking for such stones. They also bracket both
 * AddItem overloads with StoneWear.BeginAdd and EndAdd. For drags into a cell, a merge can be
 * refused, and a part split off a worn stack is set to full durability.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuickFix;

[HarmonyPatch(typeof(Inventory), "FindFreeStackItem", new[] { typeof(string), typeof(int), typeof(float) })]
internal static class StoneStackPatch
{
  private static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
  {
    // Only a stack the game has already found for a wearing kind is reconsidered.
    if (__result == null || !Module.IsOn || StoneKinds.WearingNamed(name) == null)
    {
      return;
    }

    // A ref result can't be used inside a lambda, so it goes through a local.
    ItemDrop.ItemData found = __result;
    Module.Guard("choosing the stack a stone joins", delegate ()
    {
      found = StoneWear.Chosen(__instance, name, quality, worldLevel, found);
    });
    __result = found;
  }
}

[HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class StoneRoomPatch
{
  private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
  {
    // Can only turn a yes into a no; a no from the game stands.
    if (!__result || !Module.IsOn || !StoneWear.Wears(item))
    {
      return;
    }

    // Starting at true keeps the game's yes unless StoneWear.CanAdd returns false.
    bool fits = true;
    Module.Guard("checking the room for a stone", delegate ()
    {
      fits = StoneWear.CanAdd(__instance, item, stack);
    });
    __result = fits;
  }
}

[HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
internal static class StoneGroundPatch
{
  private static bool Prefix(ItemDrop __instance)
  {
    // Returning false skips the game's auto-stacking, only for stones that wear while the mod is
    // on.
    return !Module.IsOn || __instance == null || !StoneWear.Wears(__instance.m_itemData);
  }
}

[HarmonyPatch]
internal static class StoneAddPatch
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) });
    yield return AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) });
  }

  private static void Prefix(ItemDrop.ItemData item, out AddState __state)
  {
    __state = default;
    if (!Module.IsOn || !StoneWear.Wears(item))
    {
      return;
    }

    __state.Before = StoneWear.BeginAdd(item);
    __state.Set = true;
  }

  /// <summary>
  /// A finalizer runs even when AddItem throws, so each BeginAdd gets its EndAdd; returning the
  /// exception lets it propagate unchanged.
  /// </summary>
  private static Exception Finalizer(Exception __exception, AddState __state)
  {
    if (__state.Set)
    {
      StoneWear.EndAdd(__state.Before);
    }

    return __exception;
  }
}

[HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
internal static class StoneDragPatch
{
  private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result, out DragState __state)
  {
    __state = default;
    StoneKind kind = Module.IsOn ? StoneKinds.Wearing(item) : null;
    if (kind == null)
    {
      return true;
    }

    DragState state = default;
    bool refuse = false;
    Module.Guard("keeping a worn stone in a cell of its own", delegate ()
    {
      ItemDrop.ItemData there = __instance.GetItemAt(x, y);
      // A drag can't move more than the stack holds.
      int moving = Mathf.Min(amount, item.m_stack);
      if (there == null)
      {
        // Into an empty cell, only a partial move of a worn stack is recorded for the postfix.
        state = new DragState { Item = item, X = x, Y = y, PartOfWorn = moving < item.m_stack && StoneWear.Worn(item) };
        return;
      }

      // The same item, or a stone of another kind, is left to the game.
      if (there == item || !kind.Is(there))
      {
        return;
      }

      // Free space in the target, capped by the amount moved: a maximum of 20 holding 15, with 10
      // moving, gives 5.
      int room = Mathf.Min(there.m_shared.m_maxStackSize - there.m_stack, moving);
      refuse = room > 0 && StoneWear.RefusesDrag(there, item, room);
    });

    __state = state;
    if (refuse)
    {
      __result = false;
      // A refused merge reports failure and skips the game's AddItem.
      return false;
    }

    return true;
  }

  private static void Postfix(Inventory __instance, DragState __state)
  {
    if (!__state.PartOfWorn || !Module.IsOn)
    {
      return;
    }

    DragState state = __state;
    Module.Guard("keeping a worn stone in a cell of its own", delegate ()
    {
      ItemDrop.ItemData there = __instance.GetItemAt(state.X, state.Y);
      StoneKind kind = StoneKinds.Of(state.Item);
      if (there != null && there != state.Item && kind != null && kind.Is(there))
      {
        // The part split off a worn stack into the empty cell gets full durability; the worn stack
        // keeps its own.
        there.m_durability = StoneWear.Max(there);
      }
    });
  }
}
