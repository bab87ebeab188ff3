using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace HouseTrained {
  /// <summary>
  /// Reads the mod's key settings through the game's ZInput. The game may
  /// refuse to read a key. Such a key is remembered and reads as not pressed
  /// from then on.
  /// </summary>
  internal static class Keys {
    /// <summary>
    /// Grows once per unreadable key and is never emptied, so a key the game refused stays dead
    /// until restart.
    /// </summary>
    static readonly HashSet<KeyCode> Unreadable = new HashSet<KeyCode>();
    // Ctrl and Alt on either side, and AltGr.
    static readonly KeyCode[] CtrlAlt = {
      KeyCode.LeftControl, KeyCode.RightControl,
      KeyCode.LeftAlt, KeyCode.RightAlt,
      KeyCode.AltGr
    };

    internal static bool Pressed(KeyboardShortcut key) => Read(key, true);
    internal static bool Held(KeyboardShortcut key) => Read(key, false);

    /// <summary>
    /// Pressed, and no Ctrl or Alt is held beyond those among the key's own
    /// modifiers.
    /// </summary>
    internal static bool PressedStrictly(KeyboardShortcut key) {
      // Pressed is checked first so the Ctrl/Alt scan runs only on the frame the shortcut fires.
      return Pressed(key) && OnlyItsCtrlAlt(key.Modifiers, KeyCode => State(KeyCode, false));
    }

    /// <summary>
    /// True when no Ctrl or Alt is held except the key's own.
    /// </summary>
    internal static bool OnlyItsCtrlAlt(IEnumerable<KeyCode> own, Func<KeyCode, bool> held) {
      // A null modifier list counts as no modifiers, so any held Ctrl or Alt then fails the check.
      var marked = new HashSet<KeyCode>(own ?? Enumerable.Empty<KeyCode>());
      foreach (var modifier in CtrlAlt) {
        if (!marked.Contains(modifier) && held(modifier)) return false;
      }
      return true;
    }

    /// <summary>
    /// Whether the game can read a key setting's main key and all of its
    /// modifiers.
    /// </summary>
    internal static bool Usable(KeyboardShortcut key) {
      if (key.MainKey == KeyCode.None || !Readable(key.MainKey)) {
        return false;
      }
      foreach (var modifier in key.Modifiers) {
        if (!Readable(modifier)) {
          return false;
        }
      }
      return true;
    }

    static bool Readable(KeyCode code) {
      if (!ZInput.IsKeyCodeValid(code) || Unreadable.Contains(code)) return false;
      // The probe read itself is what records a refusal; the set is checked again afterwards
      // because the read's own result only says whether the key is held.
      State(code, false); // a refusal lands it in Unreadable
      return !Unreadable.Contains(code);
    }

    static bool Read(KeyboardShortcut key, bool down) {
      // Only the main key needs the down edge; modifiers count when merely held, so holding Ctrl
      // then tapping the main key fires.
      if (key.MainKey == KeyCode.None || !State(key.MainKey, down)) {
        return false;
      }
      foreach (var modifier in key.Modifiers) {
        if (!State(modifier, false)) {
          return false;
        }
      }
      return true;
    }

    static bool State(KeyCode code, bool down) {
      if (Unreadable.Contains(code)) {
        return false;
      }
      try {
        return down ? ZInput.GetKeyDown(code, false) : ZInput.GetKey(code, false);
      } catch (Exception) {
        Unreadable.Add(code);
        Module.Warn($"The key \"{code}\" in House Trained's settings can't be read by the game (it isn't in the game's own key "
          + "map), so it does nothing. Pick another one.");
        return false;
      }
    }

    /// <summary>
    /// A shortcut as a readable line for the player, "Alpha2" as "2" and
    /// "PageDown" as "Page Down".
    /// </summary>
    internal static string Text(KeyboardShortcut key) {
      if (key.MainKey == KeyCode.None) return string.Empty;
      var parts = new List<string>();
      foreach (var modifier in key.Modifiers.Concat(new[] { key.MainKey })) {
        parts.Add(Spaced(modifier));
      }
      return string.Join(" + ", parts);
    }

    static string Spaced(KeyCode code) {
      var raw = code.ToString();
      // Only "Alpha0" to "Alpha9" are six long, so "Alpha2" gives "2" and longer names keep their
      // prefix.
      if (raw.StartsWith("Alpha", StringComparison.Ordinal) && raw.Length == 6) return raw.Substring(5);
      var text = new System.Text.StringBuilder();
      for (var i = 0; i < raw.Length; i++) {
        // A space goes only before a capital that follows a non-capital, so "PageDown" gives "Page
        // Down" and a run of capitals stays together.
        if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) {
          text.Append(' ');
        }
        text.Append(raw[i]);
      }
      return text.ToString();
    }

    /// <summary>
    /// Whether the mod may act on keys now. This needs a living local player
    /// outside a cutscene. No chat focus, console, text input, menu, text
    /// viewer, map, inventory, store or radial may be open.
    /// </summary>
    internal static bool TakesKeys() {
      var player = Player.m_localPlayer;
      // The cast makes the test use Unity's null, so a destroyed player counts as absent.
      if ((UnityEngine.Object)player == null || player.IsDead() || player.InCutscene()) return false;
      if ((UnityEngine.Object)Chat.instance != null && Chat.instance.HasFocus()) return false;
      if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
      if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
      if (Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible()) return false;
      if (Hud.InRadial()) return false;
      return true;
    }

    /// <summary>Whether a key setting's main key is held.</summary>
    internal static bool MainHeld(KeyCode code) => code != KeyCode.None && State(code, false);
  }
}
