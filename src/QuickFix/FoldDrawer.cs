#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace QuickFix;

internal static class FoldDrawer
{
    // The "[+]/[-]" row a section's switch draws to open or shut its settings, with "(changed)" and the settings
    // panel's changed colour whenever one of them doesn't stand at its default.
    internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings) => (entry) => Draw(entry, part, settings);

    // The same row for a title that is built as it's drawn.
    internal static Action<ConfigEntryBase> For(Func<string> part, List<ConfigEntryBase> settings) => (entry) => Draw(entry, part(), settings);

    private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
    {
        // Checked every draw, so the marker follows settings changed elsewhere.
        bool changed = Changed(settings);
        string marker = changed ? "   (changed)" : string.Empty;
        // The colour is restored in finally, so other rows never inherit it.
        Color saved = GUI.contentColor;
        var colour = ValueColour(changed);
        if (colour.HasValue) GUI.contentColor = colour.Value;
        try
        {
            // When the folds aren't live, the row is a bold label and can't be toggled.
            if (!Folds.Live)
            {
                // Plain text where the folds aren't live.
                GUILayout.Label(part + marker, TitleStyle(), GUILayout.ExpandWidth(true));
                return;
            }
            // A switch that isn't a bool counts as shut.
            bool open = entry.BoxedValue is bool on && on;
            if (GUILayout.Button((open ? "[-] " : "[+] ") + part + marker, RowStyle(), GUILayout.ExpandWidth(true))) entry.BoxedValue = !open;
        }
        finally { GUI.contentColor = saved; }
    }

    private static bool Changed(List<ConfigEntryBase> settings)
    {
        // Equals with boxed values compares by value, so a reloaded default still reads as
        // unchanged.
        foreach (var setting in settings) if (!Equals(setting.BoxedValue, setting.DefaultValue)) return true;
        return false;
    }

    // The changed/default value colours of the settings panel, read by reflection once off its plugin's type.
    private static Color? ValueColour(bool changed)
    {
        // Looked up only once; if the panel's fields are absent the row keeps the current colour.
        if (!lookedForColours)
        {
            lookedForColours = true;
            var type = ManagerLink.Plugin()?.GetType();
            changedColour = type?.GetField("_fontColorValueChanged", BindingFlags.Static | BindingFlags.Public);
            defaultColour = type?.GetField("_fontColorValueDefault", BindingFlags.Static | BindingFlags.Public);
        }
        return ((changed ? changedColour : defaultColour)?.GetValue(null) as ConfigEntry<Color>)?.Value;
    }

    private static GUIStyle RowStyle()
    {
        // Rebuilt when the skin's button style changes; font size is copied every time to follow
        // panel scaling.
        if (row == null || rowFrom != GUI.skin.button)
        {
            rowFrom = GUI.skin.button;
            row = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
        }
        row.fontSize = rowFrom.fontSize;
        return row;
    }

    // The heading the section's plain settings sit under.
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

    private static GUIStyle? row, rowFrom, title, titleFrom;
    private static bool lookedForColours;
    private static FieldInfo? changedColour, defaultColour;
}
