using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace SousChef
{
    /// <summary>
    /// Draws a section's heading in the settings window: a button that folds and unfolds it where
    /// folding works, a bold label otherwise, marked when any of its settings differs from its default.
    /// </summary>
    internal static class FoldDrawer
    {
        private const string OpenMark = "[-] ";
        private const string ShutMark = "[+] ";

        private static GUIStyle row;
        private static GUIStyle rowFrom;
        private static GUIStyle title;
        private static GUIStyle titleFrom;

        private static bool lookedForColors;
        private static FieldInfo changedColor;
        private static FieldInfo defaultColor;

        /// <summary>
        /// The manager's own font color for a changed or an unchanged value, read from it; null where
        /// the manager or its color isn't there.
        /// </summary>
        private static Color? ValueColor(bool changed)
        {
            // The lookup by reflection runs only once; if a field is missing, null is kept and the
            // skin's color stands.
            if (!lookedForColors)
            {
                lookedForColors = true;
                var theirs = ManagerLink.Plugin()?.GetType();
                changedColor = theirs?.GetField(
                    "_fontColorValueChanged", BindingFlags.Public | BindingFlags.Static);
                defaultColor = theirs?.GetField(
                    "_fontColorValueDefault", BindingFlags.Public | BindingFlags.Static);
            }

            var field = changed ? changedColor : defaultColor;
            // Null when the field is gone or isn't a Color entry, and then the heading keeps its
            // current color.
            return (field?.GetValue(null) as ConfigEntry<Color>)?.Value;
        }

        /// <summary>
        /// Gives the manager a drawer for one heading, bound to that part's settings.
        /// </summary>
        internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings) =>
            entry => Draw(entry, part, settings);

        private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
        {
            bool changed = Changed(settings);
            string marker = changed ? "   (changed)" : string.Empty;

            // The color is put back in finally, so later rows aren't tinted even when the label
            // path returns early.
            var previous = GUI.contentColor;
            if (ValueColor(changed) is Color colored)
                GUI.contentColor = colored;

            try
            {
                // Without live folding the heading is only a label, since clicking it would hide
                // nothing.
                if (!Folds.Live)
                {
                    GUILayout.Label(part + marker, TitleStyle(),
                        GUILayout.ExpandWidth(true));
                    return;
                }

                // A value that isn't a bool counts as shut.
                bool open = entry.BoxedValue is bool value && value;
                if (GUILayout.Button((open ? OpenMark : ShutMark) + part + marker, RowStyle(),
                        GUILayout.ExpandWidth(true)))
                    entry.BoxedValue = !open;
            }
            finally { GUI.contentColor = previous; }
        }

        /// <summary>
        /// Compares boxed values with Equals, so value types compare by value and not by reference.
        /// </summary>
        private static bool Changed(List<ConfigEntryBase> settings)
        {
            foreach (var one in settings)
                if (!Equals(one.BoxedValue, one.DefaultValue))
                    return true;
            return false;
        }

        /// <summary>
        /// Row and title styles built on the current skin's button and label, rebuilt when the skin
        /// changes, with the skin's font size.
        /// </summary>
        private static GUIStyle RowStyle()
        {
            // A skin swap makes a cached style stale, so the style is rebuilt from the new skin.
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }
            // The font size is copied on every call, because the skin's size can change without
            // the skin itself changing.
            row.fontSize = rowFrom.fontSize;
            return row;
        }

        private static GUIStyle TitleStyle()
        {
            if (title == null || titleFrom != GUI.skin.label)
            {
                titleFrom = GUI.skin.label;
                title = new GUIStyle(titleFrom) { fontStyle = FontStyle.Bold };
            }
            title.fontSize = titleFrom.fontSize;
            return title;
        }
    }
}
