using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace MapViewRules
{
    // How a section's heading is drawn in the configuration manager's option list: while folds are live, the "enabled" entry as a button
    // carrying the part's name that opens or closes the section; otherwise a bold label.
    internal static class FoldDrawer
    {
        /// <summary>
        /// Cached styles, so a new GUIStyle isn't built every OnGUI call.
        /// </summary>
        private static GUIStyle row;
        private static GUIStyle title;

        // The skin style each was derived from, so that it is derived again when the skin changes.
        private static GUIStyle rowFrom;
        private static GUIStyle titleFrom;

        // The configuration manager's colours for a changed and an unchanged value, found by reflection.
        private static bool lookedForColours;
        private static FieldInfo changedColour;
        private static FieldInfo defaultColour;

        /// <summary>
        /// Returns a drawer bound to its section for the configuration manager's custom drawer
        /// slot.
        /// </summary>
        internal static Action<ConfigEntryBase> For(RuleSection section) => entry => Draw(entry, section);

        private static void Draw(ConfigEntryBase entry, RuleSection section)
        {
            // A section whose values changed is marked and tinted the way a changed value is.
            bool changed = section.Changed();
            string mark = changed ? "   (changed)" : string.Empty;
            // Saved and put back in `finally` so the tint never spills onto later entries, even
            // when a draw throws.
            Color content = GUI.contentColor;
            if (ValueColour(changed) is Color coloured)
            {
                GUI.contentColor = coloured;
            }

            try
            {
                if (!Folds.Live)
                {
                    GUILayout.Label(section.Part + mark, TitleStyle(), GUILayout.ExpandWidth(true));
                    return;
                }

                // A non-bool or null value counts as closed.
                bool open = entry.BoxedValue is true;
                if (GUILayout.Button((open ? "[-] " : "[+] ") + section.Part + mark, RowStyle(), GUILayout.ExpandWidth(true)))
                {
                    // Writing the entry toggles the section; the configuration manager saves it
                    // like any other value.
                    entry.BoxedValue = !open;
                }
            }
            finally
            {
                GUI.contentColor = content;
            }
        }

        // The configuration manager's colour for a changed or an unchanged value; null while it can't be found.
        private static Color? ValueColour(bool changed)
        {
            // Looked up only once; if the fields are missing the heading just keeps the normal
            // colour.
            if (!lookedForColours)
            {
                lookedForColours = true;
                Type plugin = ManagerLink.Plugin()?.GetType();
                changedColour = plugin?.GetField("_fontColorValueChanged", BindingFlags.Public | BindingFlags.Static);
                defaultColour = plugin?.GetField("_fontColorValueDefault", BindingFlags.Public | BindingFlags.Static);
            }

            FieldInfo found = changed ? changedColour : defaultColour;
            return found?.GetValue(null) is ConfigEntry<Color> colour ? colour.Value : (Color?)null;
        }

        // The skin's button, anchored left.
        private static GUIStyle RowStyle()
        {
            // Rebuilt when the skin's button is a different object, since GUI.skin can change
            // between windows.
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }

            // Font size is copied every call because the skin's size can change without the style
            // object changing.
            row.fontSize = rowFrom.fontSize;
            return row;
        }

        // The skin's label, in bold.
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
