/*
 * Draws the list's starting setting in the configuration window as one toggle button per ListStart
 * value, with ShiftE.Summary's text wrapped beneath. The summary is cached and rebuilt only during
 * Layout events, when Settings.ListVersion changes or at least a second has passed.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SousChef
{
    /// <summary>Draws the list's starting setting as a row of buttons, with a summary of which foods Shift + E puts on and which it leaves.</summary>
    internal static class ShiftEDrawer
    {
        private static string summary = string.Empty;
        /// <summary>
        /// summaryFor holds the ListVersion the text was built for; -1 forces a build on the first
        /// draw.
        /// </summary>
        private static int summaryFor = -1;
        private static float summaryAt = -10f;
        private static bool warned;
        private static GUIStyle wrapped;
        private static GUISkin wrappedFor;

        internal static void Draw(ConfigEntryBase entry)
        {
            // Rebuilding only on Layout keeps the text, and whether its label is drawn, the same
            // in the Layout and Repaint passes of a frame, since IMGUI needs the same controls in
            // both passes.
            if (Event.current.type == EventType.Layout &&
                (summaryFor != Settings.ListVersion || Time.unscaledTime - summaryAt > 1f))
            {
                summaryFor = Settings.ListVersion;
                summaryAt = Time.unscaledTime;
                // A failure shows no summary and warns only once; the list itself is left as it
                // was.
                try { summary = ShiftE.Summary(); }
                catch (Exception ex)
                {
                    summary = string.Empty;
                    if (!warned)
                    {
                        warned = true;
                        Module.Log?.LogWarning($"Couldn't show what Shift + E puts on in the settings window ({ex.GetType().Name}: {ex.Message}); the list works as before.");
                    }
                }
            }

            // keep the skin's own look, give it room for the lines instead of cutting them off at one line.
            if (wrapped == null || wrappedFor != GUI.skin) { wrappedFor = GUI.skin; wrapped = new GUIStyle(GUI.skin.label) { wordWrap = true }; }
            // Copied on every draw, so a change to the skin label's font size shows without
            // rebuilding the style.
            wrapped.fontSize = GUI.skin.label.fontSize;

            // A boxed value of any other type falls back to Recipes.
            ListStart choice = entry.BoxedValue is ListStart saved ? saved : ListStart.Recipes;
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            // The button-styled toggles act as a radio group: clicking an unselected option
            // returns true while choice differs, which writes the setting, and clicking the
            // selected one changes nothing.
            foreach (ListStart option in (ListStart[])Enum.GetValues(typeof(ListStart)))
                if (GUILayout.Toggle(choice == option, Label(option), GUI.skin.button, GUILayout.ExpandWidth(true)) && choice != option)
                    entry.BoxedValue = option;
            GUILayout.EndHorizontal();
            if (summary.Length > 0) GUILayout.Label(summary, wrapped, GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
        }

        private static string Label(ListStart choice)
        {
            switch (choice)
            {
                case ListStart.Every: return "Every food";
                case ListStart.None: return "No food";
                default: return "As the recipes use them";
            }
        }
    }
}
