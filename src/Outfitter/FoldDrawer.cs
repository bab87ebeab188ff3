using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Outfitter;

/// <summary>
/// Draws a folding category's toggle as one button that names the category. The button is marked, and coloured in the
/// manager's changed colour, when any setting in the category differs from its default. Where folding is not live, the
/// name is drawn as a bold label instead.
/// </summary>
internal static class FoldDrawer
{
    private static GUIStyle row;
    private static GUIStyle rowFrom;
    private static GUIStyle title;
    private static GUIStyle titleFrom;
    private static bool lookedForColours;
    private static FieldInfo changedColour;
    private static FieldInfo defaultColour;

    /// <summary>
    /// Returns a drawer bound to one category: the part name and the settings whose values decide
    /// the changed mark.
    /// </summary>
    internal static System.Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings) =>
        entry => Draw(entry, part, settings);

    private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
    {
        // The content colour is restored however the draw ends.
        bool changed = Changed(settings);
        string mark = changed ? "   (changed)" : string.Empty;
        Color before = GUI.contentColor;
        Color? coloured = ValueColour(changed);
        if (coloured != null) GUI.contentColor = coloured.Value;
        try
        {
            if (!Folds.Live)
            {
                GUILayout.Label(part + mark, TitleStyle(), GUILayout.ExpandWidth(true));
                return;
            }

            // A value that is not a bool counts as folded, so the first press opens it.
            bool unfolded = entry.BoxedValue is bool value && value;
            if (GUILayout.Button((unfolded ? "[-] " : "[+] ") + part + mark, RowStyle(), GUILayout.ExpandWidth(true)))
            {
                // Setting BoxedValue raises the fold's SettingChanged, which re-applies
                // browsability and may ask for a rebuild.
                entry.BoxedValue = !unfolded;
            }
        }
        finally
        {
            GUI.contentColor = before;
        }
    }

    private static bool Changed(List<ConfigEntryBase> settings)
    {
        foreach (ConfigEntryBase setting in settings)
        {
            // Object.Equals compares the boxed values, so equal values count as unchanged even
            // when they are separate boxes.
            if (!Equals(setting.BoxedValue, setting.DefaultValue)) return true;
        }

        return false;
    }

    // The manager's value colours, read from its plugin once. A manager without them leaves the colour as it is, and the
    // mark beside the name still tells a changed category.
    private static Color? ValueColour(bool changed)
    {
        // Looked up only once, even when nothing is found; a manager loaded later is not seen.
        if (!lookedForColours)
        {
            lookedForColours = true;
            Type manager = ManagerLink.Plugin()?.GetType();
            changedColour = manager?.GetField("_fontColorValueChanged", BindingFlags.Public | BindingFlags.Static);
            defaultColour = manager?.GetField("_fontColorValueDefault", BindingFlags.Public | BindingFlags.Static);
        }

        // Either field may be null, and then no colour is set.
        object entry = (changed ? changedColour : defaultColour)?.GetValue(null);
        return entry is ConfigEntry<Color> colour ? colour.Value : null;
    }

    // Copies of the current skin's styles, made again when the skin changes.
    private static GUIStyle RowStyle()
    {
        // Reference comparison: a different skin object means a new copy, so changes the skin
        // makes are not carried over into an old copy.
        if (row == null || rowFrom != GUI.skin.button)
        {
            rowFrom = GUI.skin.button;
            row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
        }

        // Font size is copied on every draw so a size change on the same skin still shows.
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
