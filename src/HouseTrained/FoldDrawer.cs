using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace HouseTrained;

/// <summary>
/// Draws one fold's header row in the configuration manager: a button that shows or hides the
/// fold's entries. When any of those entries differs from its default, the header is marked and
/// coloured the way the manager colours a changed setting.
/// </summary>
internal static class FoldDrawer
{
    // Copies of the skin's button and label styles, rebuilt whenever the skin changes.
    private static GUIStyle row;
    /// <summary>
    /// The skin each copy was made from; a different skin means the copy is stale.
    /// </summary>
    private static GUIStyle rowFrom;
    private static GUIStyle title;
    private static GUIStyle titleFrom;

    private static bool lookedForColours;
    private static FieldInfo changedColour;
    private static FieldInfo defaultColour;

    internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings) =>
        entry => Draw(entry, part, settings);

    internal static Action<ConfigEntryBase> For(Func<string> title, List<ConfigEntryBase> settings) =>
        entry => Draw(entry, title(), settings);

    private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
    {
        var changed = Changed(settings);
        var changedNow = changed ? "   (changed)" : string.Empty;
        var changedColour = ValueColour(changed);

        var was = GUI.contentColor;
        if (changedColour.HasValue) GUI.contentColor = changedColour.Value;

        // The content colour is put back even on the early return, so later rows are not tinted.
        try
        {
            // Without a manager that honours folds the header is a plain bold title, since folding
            // would hide nothing.
            if (!Folds.Live)
            {
                GUILayout.Label($"{part}{changedNow}", TitleStyle(), GUILayout.ExpandWidth(true));
                return;
            }

            // A non-bool value counts as folded.
            var unfolded = entry.BoxedValue is bool b && b;
            if (GUILayout.Button($"{(unfolded ? "[-] " : "[+] ")}{part}{changedNow}", RowStyle(), GUILayout.ExpandWidth(true)))
                entry.BoxedValue = !unfolded;
        }
        finally { GUI.contentColor = was; }
    }

    private static bool Changed(List<ConfigEntryBase> settings)
    {
        // An empty list is never changed.
        foreach (var setting in settings)
            if (!Equals(setting.BoxedValue, setting.DefaultValue)) return true;

        return false;
    }

    /// <summary>The manager's colour for changed or default values, where its plugin has one.</summary>
    private static Color? ValueColour(bool changed)
    {
        // Looked up once only, even when the manager or its fields are absent, so reflection never
        // repeats each frame.
        if (!lookedForColours)
        {
            lookedForColours = true;
            var type = ManagerLink.Plugin()?.GetType();
            changedColour = type?.GetField("_fontColorValueChanged", BindingFlags.Static | BindingFlags.Public);
            defaultColour = type?.GetField("_fontColorValueDefault", BindingFlags.Static | BindingFlags.Public);
        }

        // Null when either field or the plugin is missing, and the current content colour is then
        // left as it is.
        return (changed ? changedColour : defaultColour)?.GetValue(null) is ConfigEntry<Color> entry ? entry.Value : null;
    }

    private static GUIStyle RowStyle()
    {
        // A skin swap between frames rebuilds the copy rather than keeping the old skin's look.
        if (row == null || rowFrom != GUI.skin.button)
        {
            rowFrom = GUI.skin.button;
            row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
        }

        // The font size is copied every call, so a size change on the same skin still reaches the
        // row.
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
