using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace NapTime
{
    // What a key setting asks, and what it names, read one way everywhere. The game reads a key through its own key map
    // (ZInput); a key the game can't read is passed over, once logged, and that setting does nothing until it's changed.
    internal static class Keys
    {
        // The keys a setting has already failed to read: logged once, passed over after. A changed setting has a new
        // text, so it is read again.
        private static readonly HashSet<string> Unreadable = new HashSet<string>(StringComparer.Ordinal);

        // The key is held (and its modifiers down with it).
        internal static bool Held(KeyboardShortcut key)
        {
            // A setting with no main key reads as not held, and ToString isn't needed for it.
            if (key.MainKey == KeyCode.None) return false;
            string text = key.ToString();
            // A text that failed once is passed over, so the warning is logged once per text and
            // not every frame.
            if (Unreadable.Contains(text)) return false;
            try
            {
                // GetKeyDown as well as GetKey, so a press that starts this frame counts; every
                // modifier must be held with it.
                return (ZInput.GetKey(key.MainKey, false) || ZInput.GetKeyDown(key.MainKey, false))
                    && key.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
            }
            catch (Exception)
            {
                // A changed setting has a new text and is tried again; this one stays skipped.
                Unreadable.Add(text);
                Module.Warn("The key \"" + text + "\" in Nap Time's settings can't be read by the game (it isn't in the game's"
                    + " own key map), so it does nothing. Pick another one.");
                return false;
            }
        }

        // The key as text: modifiers first, each name spaced out, empty when there is no key - for a settings panel's
        // row to show.
        internal static string Text(KeyboardShortcut key)
        {
            // No main key: the row shows nothing, modifiers included.
            if (key.MainKey == KeyCode.None) return string.Empty;
            var parts = new List<string>();
            foreach (KeyCode code in key.Modifiers.Concat(new[] { key.MainKey })) parts.Add(Spaced(code));
            return string.Join(" + ", parts);
        }

        private static string Spaced(KeyCode code)
        {
            string text = code.ToString();
            // Digit keys such as "Alpha5" show as "5"; only a name of six letters is cut, so
            // longer names keep their text.
            if (text.StartsWith("Alpha", StringComparison.Ordinal) && text.Length == 6) return text.Substring(5);
            var spaced = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                // A space goes only where an upper-case letter follows a lower-case one: "LeftAlt"
                // becomes "Left Alt", while a run of capitals stays together.
                if (i > 0 && char.IsUpper(text[i]) && !char.IsUpper(text[i - 1])) spaced.Append(' ');
                spaced.Append(text[i]);
            }
            return spaced.ToString();
        }
    }
}
