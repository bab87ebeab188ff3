using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CraftFromChests;
using HarmonyLib;
using UnityEngine;

namespace CraftFromChests;

internal static class OtherMulticraft
{
  private const string TypeName = "MyLittleUI.MultiCraft";
  internal static bool Patched;
  internal static string NotPatchedWhy;

  // What is known about MyLittleUI's Multicraft: looked up once, its switch read through reflection,
  // and the warning about it given once.
  private static bool looked;
  private static bool installed;
  private static PropertyInfo enabled;
  private static bool warned;
  internal static Type Find()
  {
    PluginInfo plugin;
    // Null when MyLittleUI isn't loaded or its type is missing; the false argument makes GetType
    // return null rather than throw.
    if (!Chainloader.PluginInfos.TryGetValue(Module.MyLittleUI, out plugin) || plugin.Instance == null) return null;
    return plugin.Instance.GetType().Assembly.GetType(TypeName, false);
  }

  // Whether their Multicraft is hidden: the patch on its CanQueue then answers no.
  internal static bool HidesTheirs => Module.IsOn && GameHooks.Batches &&
    Settings.Batches != null && Settings.Batches.Value && Settings.HideMyLittleUI.Value;

  private static int frame = -1;
  private static bool asideThisFrame;

  // Asked many times in a frame, so the answer is worked out once per frame.
  internal static bool OursStandsAside
  {
    get
    {
      if (frame != Time.frameCount) { frame = Time.frameCount; asideThisFrame = Aside(); }
      return asideThisFrame;
    }
  }

  private static bool Aside()
  {
    LookOnce();
    if (!installed) return false;
    bool hide = Settings.HideMyLittleUI.Value;
    // With their panel hidden by a working patch this mod's amount shows.
    if (Patched && hide) return false;
    // Otherwise this mod's amount stands aside while their Multicraft is on, or while that can't be read.
    bool theirs = enabled == null || (bool)enabled.GetValue(null, null);
    // The warning is given at most once per run, and only when there is a cause or the switch
    // can't be read.
    if (theirs && !warned)
    {
      warned = true;
      // When hiding is off, only the unreadable switch is a reason worth a warning.
      string cause = !hide ? null : NotPatchedWhy ?? "its Multicraft couldn't be hidden";
      string keep = enabled == null ? "whether its Multicraft is on can't be read (IsMulticraftEnabled not found)" : null;
      string notes = cause != null && keep != null ? cause + ", and " + keep : cause ?? keep;
      if (notes != null)
        Module.Log.LogWarning("MyLittleUI: " + notes + ". So that two amounts never sit beside the " +
          "Craft button, \"Craft an amount\" " + (enabled == null ?
            "stays hidden while MyLittleUI is installed." : "stays hidden while MyLittleUI's Multicraft is on."));
    }
    return theirs;
  }

  private static void LookOnce()
  {
    // Looked up once per run; a MyLittleUI loaded later is not seen.
    if (looked) return;
    looked = true;
    PluginInfo plugin;
    installed = Chainloader.PluginInfos.TryGetValue(Module.MyLittleUI, out plugin) && plugin.Instance != null;
    if (!installed) return;
    // Only a bool property is read.
    enabled = Find()?.GetProperty("IsMulticraftEnabled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    // A property of another type is dropped, so GetValue is never cast to bool from something
    // else.
    if (enabled != null && enabled.PropertyType != typeof(bool)) enabled = null;
  }
}

// Hides MyLittleUI's Multicraft by making its CanQueue answer no while this mod's amount is set to
// hide it.
[HarmonyPatch]
internal static class QuietTheirMulticraft
{
  private static MethodBase target;

  private static bool Prepare()
  {
    // Patched only when MyLittleUI has loaded first; otherwise the reason is kept.
    if (!Chainloader.PluginInfos.ContainsKey(Module.MyLittleUI))
    { OtherMulticraft.NotPatchedWhy = "it started after Craft from Chests, so its Multicraft couldn't be hidden"; target = null; return false; }
    Type multicraft = OtherMulticraft.Find();
    MethodInfo method = multicraft == null ? null :
      AccessTools.Method(multicraft, "CanQueue", new[] { typeof(InventoryGui) }, null);
    // Only a CanQueue taking an InventoryGui and returning bool is patched, since the Postfix
    // writes a bool result.
    target = method != null && method.ReturnType == typeof(bool) ? method : null;
    if (target == null)
      OtherMulticraft.NotPatchedWhy = multicraft == null ? "its MultiCraft class wasn't found (MyLittleUI has changed)"
        : "its MultiCraft.CanQueue wasn't found (MyLittleUI has changed)";
    return target != null;
  }

  private static MethodBase TargetMethod()
  {
    return target;
  }

  // A failed patch is undone and warned about, and their Multicraft is then not hidden.
  private static Exception Cleanup(MethodBase original, Exception ex, Harmony harmony)
  {
    if (ex == null)
    {
      // Patched is set only when a target was found and the patch went through without error.
      if (target != null) OtherMulticraft.Patched = true;
      return null;
    }
    OtherMulticraft.Patched = false;
    OtherMulticraft.NotPatchedWhy = "the patch on its MultiCraft.CanQueue failed (see the warning above)";
    // Each step is wrapped on its own, so a failing unpatch still lets the warning be written, and
    // no exception leaves Cleanup.
    try { if (original != null && harmony != null) harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id); }
    catch (Exception) { }
    try { Module.Log.LogWarning("MyLittleUI's Multicraft couldn't be hidden: the patch on its MultiCraft.CanQueue failed.\n" + ex); }
    catch (Exception) { }
    // Returning null swallows the error, so a failed patch doesn't stop the other patches.
    return null;
  }

  // Their CanQueue answers no while their Multicraft is hidden.
  private static void Postfix(ref bool __result)
  {
    // Only a yes is turned into no; a no from their code is left as it is.
    if (__result && OtherMulticraft.HidesTheirs) __result = false;
  }
}
