using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HouseTrained {
  /// <summary>
  /// The names of the game's own buttons that share a key's bindings. They
  /// are read from the game's bindings. When those cannot be read, the
  /// game's default keys stand in.
  /// </summary>
  internal static class GameButtons {
    const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    // The names a key stands for, kept for a second so the per-frame reads
    // after the first cost a table lookup.
    static readonly Dictionary<KeyCode, Found> Cache = new Dictionary<KeyCode, Found>();

    /// <summary>
    /// The game's bindings for a key, or what KeyRules says when those
    /// cannot be read.
    /// </summary>
    internal static List<string> On(KeyCode key) {
      var now = UnityEngine.Time.realtimeSinceStartup;
      if (!Cache.TryGetValue(key, out var found)) {
        Cache[key] = found = new Found { At = float.NegativeInfinity };
      }
      // The second test refreshes when the clock reads earlier than the stored time; the first
      // call always refreshes because At starts at negative infinity.
      if (now - found.At < 1f && now >= found.At) {
        return found.Names;
      }
      found.At = now;
      // The list is cleared and refilled in place, so a list handed out earlier changes too.
      found.Names.Clear();
      try {
        if (!Read(key, found.Names)) found.Names.AddRange(KeyRules.DefaultButtons(key));
      } catch (Exception) {
        // a failed read falls back to the defaults alone
        found.Names.Clear();
        // A throw can leave part of a read in the list, so it is cleared again before the defaults
        // go in.
        found.Names.AddRange(KeyRules.DefaultButtons(key));
      }
      return found.Names;
    }

    /// <summary>Whether a game button lies on a key.</summary>
    internal static bool Shares(KeyCode key, string button) => key != KeyCode.None && On(key).Contains(button);

    /// <summary>Whether any of the game buttons on a key reads pressed this frame.</summary>
    internal static bool AnyDown(KeyCode key) {
      if (ZInput.instance == null || key == KeyCode.None) return false;
      foreach (var button in On(key)) {
        // Held and down are both checked so a button is caught on its first frame as well as while
        // held.
        if (ZInput.GetButton(button) || ZInput.GetButtonDown(button)) return true;
      }
      return false;
    }

    /// <summary>
    /// Resets the game's buttons on a key that read held or pressed, so the
    /// game does not act on them.
    /// </summary>
    internal static void KeepFrom(KeyCode key) {
      if (ZInput.instance == null || key == KeyCode.None) return;
      foreach (var button in On(key)) {
        if (ZInput.GetButton(button) || ZInput.GetButtonDown(button)) {
          ZInput.ResetButtonStatus(button);
        }
      }
    }

    /// <summary>
    /// Reads the game into `into` and reports whether it could; false keeps
    /// the KeyRules defaults.
    /// </summary>
    static bool Read(KeyCode key, List<string> into) {
      // The reflection lookup is tried once; after a failed lookup every call returns false and
      // the defaults stand.
      if (!looked) {
        looked = true;
        keyPath = typeof(ZInput).GetMethod("KeyCodeToPath", AnyStatic, null,
          new[] { typeof(KeyCode), typeof(bool) }, null);
        buttonsField = typeof(ZInput).GetField("m_buttons", AnyInstance);
        if (keyPath == null || keyPath.ReturnType != typeof(string)
          || buttonsField == null
          || !typeof(Dictionary<string, ZInput.ButtonDef>).IsAssignableFrom(buttonsField.FieldType)) {
          keyPath = null;
          buttonsField = null;
          Module.Log?.LogInfo("House Trained: the game's own key bindings couldn't be read, so its default keys stand in for "
            + "them (auto-run on Q) where a key of House Trained's is kept from the game's.");
        }
      }
      if (keyPath == null || buttonsField == null || ZInput.instance == null) return false;
      // A null path is possible here; SamePath then matches nothing, and the method still returns
      // true with an empty list.
      var path = keyPath.Invoke(null, new object[] { key, false }) as string;
      if (!(buttonsField.GetValue(ZInput.instance) is Dictionary<string, ZInput.ButtonDef> buttons)) return false;
      foreach (var pair in buttons) {
        if (pair.Value != null && KeyRules.SamePath(pair.Value.GetActionPath(true), path)) {
          into.Add(pair.Key);
        }
      }
      return true;
    }

    static bool looked;
    static MethodInfo keyPath;
    static FieldInfo buttonsField;

    // The names a key stands for and when they were read.
    sealed class Found {
      internal float At;
      internal readonly List<string> Names = new List<string>();
    }
  }
}
