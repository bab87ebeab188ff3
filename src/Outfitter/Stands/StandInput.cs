/*
 * Reads the Stand hotkeys each frame and runs the matching action on the hovered stand. Update
 * checks that keys may be used, picks the pressed shortcut with the most modifiers, then finds the
 * hovered stand and compares that entry against each setting. All key reads go through the
 * replaceable KeyDown and KeyHeld delegates. A shortcut whose read throws is recorded in Failed
 * and skipped until its bound value changes or Forget clears the record. Text formats a shortcut
 * for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter.Stands
{
    /// <summary>
    /// Polls the Stand hotkeys while one is hovered.
    /// </summary>
    internal static class StandInput
    {
        internal static void Update()
        {
            if (!Stands.CanUseKeys())
                return;

            var key = Pressed();
            if (key == null)
                return;

            var stand = Stands.Hovered();
            if (stand == null)
                return;

            // The comparison is between ConfigEntry objects, so the branch matches the entry
            // itself rather than its key value.
            if (key == StandSettings.SaveKey)
                StandJob.Save(stand);
            else if (key == StandSettings.EquipKey)
                StandJob.Equip(stand);
            else if (key == StandSettings.PersonalKey)
                StandEdits.TogglePersonal(stand);
            else if (key == StandSettings.PoseKey)
                StandJob.Pose(stand);
        }

        /// <summary>The most-specific matching hotkey. A combination takes priority over a plain key when both are bound.</summary>
        internal static ConfigEntry<KeyboardShortcut>? Pressed()
        {
            ConfigEntry<KeyboardShortcut>? best = null;
            foreach (var entry in Keys())
            {
                // Strict greater-than means a tie keeps the entry that comes first in Keys. For
                // example, with Ctrl+S and S both bound and pressed, Ctrl+S has 1 modifier against
                // 0, so it wins.
                if (Down(entry) && (best == null || Modifiers(entry.Value) > Modifiers(best.Value)))
                    best = entry;
            }
            return best;
        }

        static IEnumerable<ConfigEntry<KeyboardShortcut>> Keys()
        {
            yield return StandSettings.SaveKey;
            yield return StandSettings.EquipKey;
            yield return StandSettings.PersonalKey;
            // When ChangePose is off, the pose key is never read, so the pose branch in Update
            // can't be reached.
            if (StandSettings.ChangePose.Value)
                yield return StandSettings.PoseKey;
        }

        static int Modifiers(KeyboardShortcut key) => key.Modifiers.Count();

        /// <summary>True if any hotkey's key and modifiers are all held.</summary>
        internal static bool AnyHeld()
        {
            foreach (var entry in Keys())
                if (Held(entry))
                    return true;
            return false;
        }

        static bool Down(ConfigEntry<KeyboardShortcut>? entry) => Read(entry, down: true);
        static bool Held(ConfigEntry<KeyboardShortcut>? entry) => Read(entry, down: false);

        static bool Read(ConfigEntry<KeyboardShortcut>? entry, bool down)
        {
            if (entry == null) return false;
            var key = entry.Value;
            // A failed entry is skipped only while its value still equals the shortcut that
            // failed. Rebinding it in the settings makes it readable again.
            if (key.MainKey == KeyCode.None || Failed.TryGetValue(entry, out var failed) && failed.Equals(key))
                return false;
            try
            {
                // Only the main key is tested for a fresh press when down is true. Modifiers are
                // always tested as held, so they may be pressed earlier.
                if (!(down ? KeyDown(key.MainKey) : KeyHeld(key.MainKey)))
                    return false;
                foreach (var modifier in key.Modifiers)
                    if (!KeyHeld(modifier))
                        return false;
                return true;
            }
            catch (Exception e)
            {
                // Recording the failure stops the next frames from reading this shortcut again,
                // which keeps the warning from repeating.
                Failed[entry] = key;
                Module.Warn($"The key {key} ({entry.Definition.Key}) can't be read ({e.Message}); choose another in the settings.");
                return false;
            }
        }

        /// <summary>The key rendered like "Ctrl + Shift + Home": modifiers, then the main key. Number keys drop their prefix.</summary>
        internal static string Text(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None)
                return "(no key)";
            // Modifiers are ordered Alt, then Ctrl, then Shift, then any others, with ties broken
            // by numeric KeyCode. The main key always comes last.
            var parts = key.Modifiers.OrderBy(ModifierRank).ThenBy(code => (int)code).Concat(new[] { key.MainKey });
            return string.Join(" + ", parts.Select(Spaced));
        }

        static int ModifierRank(KeyCode code) => code switch
        {
            KeyCode.RightAlt or KeyCode.LeftAlt or KeyCode.AltGr => 0,
            KeyCode.RightControl or KeyCode.LeftControl => 1,
            KeyCode.RightShift or KeyCode.LeftShift => 2,
            _ => 3,
        };

        static string Spaced(KeyCode code)
        {
            var name = code.ToString();
            // Only "Alpha" followed by one character is shortened, so Alpha5 becomes "5".
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
                return name.Substring(5);

            var text = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before a capital that follows a non-capital, so LeftControl becomes
                // "Left Control" and AltGr becomes "Alt Gr". Runs of capitals stay together.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                    text.Append(' ');
                text.Append(name[i]);
            }
            return text.ToString();
        }

        /// <summary>Clears the keys that could not be read, so they are tried again.</summary>
        internal static void Forget() => Failed.Clear();

        /// <summary>
        /// These delegates are internal and writable, so other code can replace how keys are read.
        /// </summary>
        internal static Func<KeyCode, bool> KeyDown = key => ZInput.GetKeyDown(key, false);
        internal static Func<KeyCode, bool> KeyHeld = key => ZInput.GetKey(key, false);

        static readonly Dictionary<ConfigEntry<KeyboardShortcut>, KeyboardShortcut> Failed = new Dictionary<ConfigEntry<KeyboardShortcut>, KeyboardShortcut>();
    }
}
