using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Hoarstone
{
    /// <summary>How the heading of a part is drawn in the settings window.</summary>
    internal static class FoldDrawer
    {
        private static GUIStyle row;
        private static GUIStyle rowFrom;
        private static GUIStyle title;
        private static GUIStyle titleFrom;
        private static bool lookedForColours;
        private static FieldInfo changedColour;
        private static FieldInfo defaultColour;

        internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings)
        {
            return entry => Draw(entry, part, settings);
        }

        /// <summary>A button that opens and closes the part, or a plain title when folding is off.</summary>
        private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
        {
            bool changed = Changed(settings);
            string badge = changed ? "   (changed)" : string.Empty;
            Color colour = GUI.contentColor;
            Color? family = ValueColour(changed);
            if (family is Color from)
            {
                GUI.contentColor = from;
            }

            try
            {
                if (!Folds.Live)
                {
                    GUILayout.Label(part + badge, TitleStyle(), GUILayout.ExpandWidth(true));
                    return;
                }

                // A value that is not a bool counts as closed.
                bool open = entry.BoxedValue is bool value && value;
                if (GUILayout.Button((open ? "[-] " : "[+] ") + part + badge, RowStyle(), GUILayout.ExpandWidth(true)))
                {
                    entry.BoxedValue = !open;
                }
            }
            finally
            {
                // The content colour is put back in finally, so a return or an exception inside
                // the drawing does not tint the rest of the window.
                GUI.contentColor = colour;
            }
        }

        /// <summary>
        /// Whether anything in the part is away from its own default value.
        /// </summary>
        private static bool Changed(List<ConfigEntryBase> settings)
        {
            foreach (ConfigEntryBase setting in settings)
            {
                if (!Equals(setting.BoxedValue, setting.DefaultValue))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The configuration manager's own colour for a changed or default value, when it has one.</summary>
        private static Color? ValueColour(bool changed)
        {
            // The lookup by reflection runs only once; if the fields are missing, the default
            // colour is used from then on.
            if (!lookedForColours)
            {
                lookedForColours = true;
                System.Type type = ManagerLink.Plugin()?.GetType();
                changedColour = type?.GetField("_fontColorValueChanged", BindingFlags.Static | BindingFlags.Public);
                defaultColour = type?.GetField("_fontColorValueDefault", BindingFlags.Static | BindingFlags.Public);
            }

            FieldInfo from = changed ? changedColour : defaultColour;
            return from?.GetValue(null) is ConfigEntry<Color> entry ? entry.Value : (Color?)null;
        }

        private static GUIStyle RowStyle()
        {
            // The style is rebuilt when the skin's button style is swapped; the font size is
            // copied every call, so size changes follow.
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }

            row.fontSize = rowFrom.fontSize;
            return row;
        }

        private static GUIStyle TitleStyle()
        {
            // The style is rebuilt when the skin's label style is swapped, the same as for the row
            // style.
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
