using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Terraformer
{
  static class QuickSlots
  {
    internal const string Guid = "randyknapp.mods.equipmentandquickslots";

    private const string SlotType = "EquipmentAndQuickSlots.Slots+Slot";

    private static bool deciding;

    internal static MethodInfo Down { get; private set; }
    internal static MethodInfo Pressed { get; private set; }
    internal static MethodInfo ShortcutOf { get; private set; }

    /// <summary>Set after an error: until the game starts again, the undo and reset keys give
    /// way to quick slot keys as before.</summary>
    internal static bool Off { get; private set; }

    /// <summary>Get the keys and the method up, or settles that the quick slots' own two keys
    /// keep taking: every time until the game starts again, so nothing is changed on behalf of a
    /// slot Terraformer was never meant to give way.</summary>
    internal static void Resolve(List<string> missingOptional)
    {
      // Clears everything first, so a second call can't keep methods from an earlier call that no
      // longer fit.
      Down = Pressed = ShortcutOf = null;
      Off = false;
      // No plugin with this GUID means no warning: the quick slots simply keep their keys.
      if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null) return;
      if (!info.Instance)
      {
        missingOptional.Add("EquipmentAndQuickSlots, which hadn't started yet (a quick slot on the undo or reset key takes that key first, as before)");
        return;
      }
      try
      {
        var type = info.Instance.GetType().Assembly.GetType(SlotType, throwOnError: false);
        var down = type?.GetMethod("IsShortcutDown", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        var pressed = type?.GetMethod("IsShortcutPressed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        var key = type?.GetMethod("GetShortcut", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        // All three methods must be found with the expected return types, or none are used and
        // Prepare skips the patch.
        if (down != null && down.ReturnType == typeof(bool)
          && pressed != null && pressed.ReturnType == typeof(bool)
          && key != null && key.ReturnType == typeof(KeyboardShortcut))
        {
          Down = down; Pressed = pressed; ShortcutOf = key;
          return;
        }
      }
      catch (Exception) { }
      missingOptional.Add("EquipmentAndQuickSlots' quick slot keys as this version knows them (a quick slot on the undo or reset key takes that key first, as before)");
    }

    private static readonly QuickSlotRule.Moment Now = new QuickSlotRule.Moment
    {
      Held = key => ZInput.GetKey(key, false),
      ToolInHand = () => Controls.TerrainToolInHand(Player.m_localPlayer),
      Undo = new QuickSlotRule.Key(),
      Reset = new QuickSlotRule.Key(),
    };

    /// <summary>The answer can't change within a frame, while Update can be asked for from
    /// several slots: answer the question once per key and frame.</summary>
    internal static bool GivesWay(object slot)
    {
      if (deciding || slot == null || ShortcutOf == null || Settings.UndoBeforeQuickSlots == null || !Settings.UndoBeforeQuickSlots.Value) return false;
      // Only the main key is compared; the slot's own modifiers play no part in whether it gives
      // way.
      var key = ((KeyboardShortcut)ShortcutOf.Invoke(slot, null)).MainKey;
      // A slot with no main key never gives way, and no answer is cached for it.
      if (key == KeyCode.None) return false;
      int frame = Time.frameCount;
      // The cache holds answers for one frame only; the first call in a new frame empties it, so a
      // changed setting or key takes effect on the next frame.
      if (frame != answeredFrame) { answeredFrame = frame; Answered.Clear(); }
      if (Answered.TryGetValue(key, out bool gives)) return gives;
      // Guards against re-entry: anything QuickSlotRule.GivesWay calls that asks a slot again gets
      // false instead of recursing.
      deciding = true;
      try
      {
        var undo = Settings.UndoKey.Value;
        var reset = Settings.ResetKey.Value;
        // Read on every decision rather than kept, so switching the module or the setting off
        // counts from the next frame.
        Now.On = Module.IsOn && Settings.UndoBeforeQuickSlots.Value;
        // Modifiers are copied into arrays each time, so the rule never holds the settings' own
        // collections.
        Now.Undo.Main = undo.MainKey; Now.Undo.Modifiers = undo.Modifiers.ToArray();
        Now.Reset.Main = reset.MainKey; Now.Reset.Modifiers = reset.Modifiers.ToArray();
        gives = QuickSlotRule.GivesWay(key, Now);
        Answered[key] = gives;
        return gives;
      }
      finally { deciding = false; }
    }

    private static int answeredFrame = -1;
    private static readonly Dictionary<KeyCode, bool> Answered = new Dictionary<KeyCode, bool>();

    /// <summary>Switches off what the error applies to, so one error doesn't come back every
    /// frame; silent if not even writing the warning to the log succeeds.</summary>
    internal static void SwitchOff(string task, Exception error)
    {
      // Only the first error is logged; later ones return here, so a failure every frame doesn't
      // flood the log.
      if (Off) return;
      Off = true;
      try
      {
        Module.Log?.LogWarning($"An error while {task}: until the game starts again, a quick slot of EquipmentAndQuickSlots on the undo or reset key takes that key first, as before. The rest of Terraformer is not " +
          $"affected.\n{error}");
      }
      catch (Exception) { }
    }
  }

  /// <summary>Lets the undo or reset key go before a quick slot of EquipmentAndQuickSlots on the
  /// same key: IsShortcutDown and IsShortcutPressed answer false where the quick slot gives
  /// way.</summary>
  [HarmonyLib.HarmonyPatch]
  static class QuickSlotGivesWay
  {
    private static bool Prepare()
    {
      return QuickSlots.Down != null && QuickSlots.Pressed != null && QuickSlots.ShortcutOf != null;
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return QuickSlots.Down;
      yield return QuickSlots.Pressed;
    }

    /// <summary>
    /// Runs after other postfixes, so it sees their final result and only ever turns true into
    /// false.
    /// </summary>
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(object __instance, ref bool __result)
    {
      // A false result is left alone, and no work is done when the key isn't down.
      if (!__result || !Module.IsOn || QuickSlots.Off) return;
      try { if (QuickSlots.GivesWay(__instance)) __result = false; }
      catch (Exception ex) { QuickSlots.SwitchOff("letting the undo or reset key go before a quick slot", ex); }
    }

    /// <summary>If patching fails, removes the patches again and switches the feature off
    /// instead of passing the error on.</summary>
    private static Exception Cleanup(Exception ex, HarmonyLib.Harmony harmony)
    {
      // A null error means patching succeeded and nothing is passed on.
      if (ex == null) return null;
      foreach (var method in new MethodBase[] { QuickSlots.Down, QuickSlots.Pressed })
      {
        try { if (method != null && harmony != null) harmony.Unpatch(method, HarmonyLib.HarmonyPatchType.All, harmony.Id); }
        catch (Exception) { }
      }
      QuickSlots.SwitchOff("patching EquipmentAndQuickSlots' quick slot keys", ex);
      // Returning null swallows the patch error, so the rest of Terraformer still loads.
      return null;
    }
  }
}
