using HouseTrained.Keep;
using HarmonyLib;
using UnityEngine;
using System;
using DrareVex.Kit;

namespace HouseTrained.Keep;

/// <summary>
/// The two places where a tame's keep line is written: its own hover text, and its
/// saddle's hover text when the cursor is on the saddle instead. Both run late, so that
/// other mods that change the same text have done so before this does.
/// </summary>
internal static class KeepHooks
{
  public enum Piece { TameText, SaddleText }

  // A piece whose patch failed is not tried again until the game is started again.
  static readonly bool[] lost = new bool[Enum.GetValues(typeof(Piece)).Length];

  /// <summary>
  /// Prepare checks this, so a piece that failed is skipped on any later patching pass instead of
  /// failing again.
  /// </summary>
  public static bool Lost(Piece piece) => lost[(int)piece];

  /// <summary>Called when patching a line has failed, to take it back down.</summary>
  public static Exception Patching(Piece piece, Type patchClass, System.Reflection.MethodBase original, Exception error, Harmony harmony)
  {
    // Harmony calls Cleanup after every patch attempt, with a null error when nothing went wrong;
    // then there's nothing to take back.
    if (error == null) return null;
    // Marked before taking back, so that a later Prepare refuses this piece.
    lost[(int)piece] = true;
    Broken.TakeBack(patchClass, original, harmony);
    // The warning is wrapped so that a failing log can't throw out of Cleanup.
    try
    {
      Module.Warn("House Trained couldn't change " + (piece == Piece.TameText ? "a tame's hover text (Tameable.GetHoverText)" : "a saddle's hover text (Sadle.GetHoverText)") + " (another mod's patch on the same method may have failed first): it doesn't say a tame is kept from the butcher knife there, " + "nor show the keep key (both still work) until the game is started again. The rest of House Trained is not affected.\n" + error);
    }
    catch (Exception) { }
    // Returning null tells Harmony the error has been dealt with, so the other patches still go
    // on.
    return null;
  }
}

/// <summary>
/// Writes the keep line, and the key that keeps or lets go, into a tame's hover text.
/// </summary>
[HarmonyPatch]
static class KeepTameTextPatch
{
  static bool Prepare() => GameHooks.TameableHover != null && !KeepHooks.Lost(KeepHooks.Piece.TameText);

  static System.Reflection.MethodBase TargetMethod() => GameHooks.TameableHover;

  // Every way of patching this has failed: the game says nothing, the keep is there.
  static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
    KeepHooks.Patching(KeepHooks.Piece.TameText, typeof(KeepTameTextPatch), original, ex, harmony);

  static Tameable tameable;
  static string text;

  [HarmonyPriority(Priority.Low)]
  static void Postfix(Tameable __instance, ref string __result, bool __runOriginal)
  {
    // With __runOriginal false, a prefix skipped the game's method, and the text isn't the game's
    // to add to.
    if (!__runOriginal || !Parts.KeepOn || __instance == null || string.IsNullOrEmpty(__result)) return;
    // Handed through fields, so the guarded action needs no closure.
    tameable = __instance; text = __result;
    Module.Guard("a tame's kept line", work);
    // If Work fails, text still holds the game's own text, so __result is left as it was. The
    // fields are cleared so the tame isn't held after the call.
    __result = text; tameable = null; text = null;
  }

  static readonly Action work = Work;

  static void Work() => text = Kept.Hover(tameable, text);
}

/// <summary>
/// Writes the same keep line into the hover text of a tame's saddle, for the tame the
/// saddle belongs to.
/// </summary>
[HarmonyPatch]
static class KeepSaddleTextPatch
{
  static bool Prepare() => GameHooks.SadleHover != null && !KeepHooks.Lost(KeepHooks.Piece.SaddleText);

  static System.Reflection.MethodBase TargetMethod() => GameHooks.SadleHover;

  // Every way of patching this has failed: the game says nothing, the keep is there.
  static Exception Cleanup(System.Reflection.MethodBase original, Exception ex, Harmony harmony) =>
    KeepHooks.Patching(KeepHooks.Piece.SaddleText, typeof(KeepSaddleTextPatch), original, ex, harmony);

  static Sadle saddle;
  static string text;

  [HarmonyPriority(Priority.Low)]
  static void Postfix(Sadle __instance, ref string __result, bool __runOriginal)
  {
    if (!__runOriginal || !Parts.KeepOn || __instance == null || string.IsNullOrEmpty(__result)) return;
    saddle = __instance; text = __result;
    Module.Guard("a saddle's kept line", work);
    __result = text; saddle = null; text = null;
  }

  static readonly Action work = Work;

  // Untamed, there's no tame for it.
  static void Work()
  {
    Tameable tameable = saddle.GetTameable();
    if (tameable != null && text.IndexOf('\n') >= 0) text = Kept.Hover(tameable, text);
  }
}
