using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;
using ConfigurationManagerAttributes = DrareVex.Kit.ConfigurationManagerAttributes;

namespace UseCase;

/// <summary>
/// The head row of a group of settings: «part» with "(changed)" when any of the group's settings
/// is off its default, drawn in the manager's changed or default value colour.<br />
/// - With folds live it is a button marked [+] or [-] that turns the group's switch over.<br />
/// - Otherwise it is a bold title.
/// </summary>
internal static class FoldDrawer
{
    /// <summary>The drawer for a group's head row.</summary>
    internal static Action<ConfigEntryBase> For(string part, List<ConfigEntryBase> settings) =>
        entry => Draw(entry, part, settings);

    private static void Draw(ConfigEntryBase entry, string part, List<ConfigEntryBase> settings)
    {
        bool changed   = Changed(settings);
        string mark    = changed ? "   (changed)" : string.Empty;
        // The colour is put back in finally, so rows drawn after this one are not tinted, even
        // when drawing throws.
        Color whenValue = GUI.contentColor;

        // The row reads in the manager's own colour for a changed or a default value.
        Color? paint = ValueColour(changed);
        if (paint.HasValue)
        {
            GUI.contentColor = paint.Value;
        }

        try
        {
            if (!Folds.Live)
            {
                GUILayout.Label(part + mark, TitleStyle(), GUILayout.ExpandWidth(true));
                return;
            }

            // A switch that is not a bool reads as folded.
            bool shown = entry.BoxedValue is bool bare && bare;
            if (GUILayout.Button((shown ? "[-] " : "[+] ") + part + mark, RowStyle(),
                    GUILayout.ExpandWidth(true)))
            {
                entry.BoxedValue = !shown;
            }
        }
        finally
        {
            GUI.contentColor = whenValue;
        }
    }

    private static bool Changed(List<ConfigEntryBase> settings)
    {
        foreach (ConfigEntryBase setting in settings)
        {
            // object.Equals compares boxed values by their own Equals, so equal values in separate
            // boxes count as unchanged.
            if (!Equals(setting.BoxedValue, setting.DefaultValue))
            {
                return true;
            }
        }

        return false;
    }

    private static Color? ValueColour(bool changed)
    {
        // The manager's colour fields are looked up once; without them the row keeps the current
        // colour.
        if (!lookedForColours)
        {
            lookedForColours = true;
            Type panel = ManagerLink.Plugin()?.GetType();
            changedColour = panel?.GetField("_fontColorValueChanged",
                BindingFlags.Public | BindingFlags.Static);
            defaultColour = panel?.GetField("_fontColorValueDefault",
                BindingFlags.Public | BindingFlags.Static);
        }

        FieldInfo field = changed ? changedColour : defaultColour;
        // Null when the field is missing or of another type, so the caller leaves the colour
        // alone.
        return field?.GetValue(null) is ConfigEntry<Color> colour ? colour.Value : null;
    }

    private static GUIStyle RowStyle()
    {
        // Made again when the skin's button style is replaced, since the copy would no longer
        // follow it.
        if (row == null || rowFrom != GUI.skin.button)
        {
            rowFrom = GUI.skin.button;
            row     = new GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
        }

        // Follow the skin's font size, which the manager may change.
        row.fontSize = rowFrom.fontSize;
        return row;
    }

    private static GUIStyle TitleStyle()
    {
        if (title == null || titleFrom != GUI.skin.label)
        {
            titleFrom = GUI.skin.label;
            title     = new GUIStyle(titleFrom) { fontStyle = FontStyle.Bold };
        }

        title.fontSize = titleFrom.fontSize;
        return title;
    }

    private static GUIStyle row;
    private static GUIStyle rowFrom;
    private static GUIStyle title;
    private static GUIStyle titleFrom;
    private static bool lookedForColours;
    private static FieldInfo changedColour;
    private static FieldInfo defaultColour;
}

/// <summary>
/// Which groups of settings fold in the configuration manager. Folds are live from version
/// 1.1.22 of the manager on; before it, every setting is shown.
/// </summary>
internal static class Folds
{
    /// <summary>The first version of the manager that folds.</summary>
    private static readonly System.Version LiveFrom = new(1, 1, 22);

    /// <summary>Set by the screen: rebuilds the manager's list of settings.</summary>
    internal static Action RebuildList;

    internal static bool Live { get; private set; }

    internal static void Add(ConfigEntry<bool> unfolded, IEnumerable<ConfigEntryBase> settings, string heading)
    {
        var fold = new Fold(unfolded);

        // The switch's row carries the group's name in its own drawer, so its setting name and
        // default button are hidden.
        ConfigurationManagerAttributes unfoldedHints = ModuleSettings.HintsOf(unfolded);
        if (unfoldedHints != null)
        {
            unfoldedHints.Category            = heading;
            unfoldedHints.HideSettingName     = true;
            unfoldedHints.HideDefaultButton   = true;
        }

        foreach (ConfigEntryBase setting in settings)
        {
            ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(setting);
            if (hints == null)
            {
                continue;
            }

            hints.Category = heading;
            fold.SettingHints.Add(hints);
        }

        folds.Add(fold);
        Apply(fold);
        // Apply is also run when the switch changes, so hiding follows the switch right away.
        unfolded.SettingChanged += (_, _) =>
        {
            Apply(fold);

            // With folds live, unfolding a group rebuilds the manager's list so its rows show.
            rebuildWanted |= Live && fold.Unfolded.Value;
        };
    }

    internal static void Tick()
    {
        if (!decided)
        {
            // Decided once, on the first Tick, when the plugins are loaded and the manager's
            // version can be read.
            Decide(ManagerFoldsLive());
        }

        if (rebuildWanted)
        {
            rebuildWanted = false;
            try
            {
                RebuildList?.Invoke();
            }
            catch (Exception)
            {
                RebuildList = null; // the screen went, and a dead rebuild is not worth keeping
            }
        }
    }

    private static void Decide(bool live)
    {
        decided = true;
        Live    = live;
        foreach (Fold fold in folds)
        {
            Apply(fold);
        }
    }

    private static void Apply(Fold fold)
    {
        // With folds not live every setting is shown whatever the switch says.
        bool shown = !Live || fold.Unfolded.Value;
        foreach (ConfigurationManagerAttributes hints in fold.SettingHints)
        {
            hints.Browsable = shown;
        }
    }

    /// <summary>Whether the installed configuration manager is recent enough to fold.</summary>
    private static bool ManagerFoldsLive()
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out BepInEx.PluginInfo plugin) ||
            plugin == null)
        {
            return false;
        }

        System.Version version = plugin.Metadata?.Version;
        return version != null && version >= LiveFrom;
    }

    private sealed class Fold
    {
        internal readonly ConfigEntry<bool> Unfolded;
        internal readonly List<ConfigurationManagerAttributes> SettingHints = new();

        internal Fold(ConfigEntry<bool> unfolded) => Unfolded = unfolded;
    }

    private const string LiveManagerGuid = "_shudnal.ConfigurationManager";

    private static readonly List<Fold> folds             = new();
    private static bool decided;
    private static bool rebuildWanted;
}
