using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

#nullable disable

namespace PortionControl
{
    internal static class Folds
    {
        // the first version of the configuration manager that hides settings whose Browsable is off; this or a later one
        // gets folds, an older one the flat list
        private static readonly System.Version LiveFrom = new System.Version(1, 1, 22);
        private const string LiveManagerGuid = "_shudnal.ConfigurationManager";

        // whether the manager's version was looked at yet: done the first time this module ticks, when every plugin is loaded
        private static bool decided;

        internal static bool Live { get; private set; }

        // a title row of its own for a group of settings: its click opens and shuts every setting of the group
        internal static ConfigEntry<bool> TitleRow(ModuleSettings settings, string key, string title, int order)
        {
            var fold = new Fold(title);
            // The value is whether the group is open; it starts shut, and Draw replaces the
            // manager's own drawing of this row.
            var unfold = settings.Bind("General", key, false, title, order,
                $"Opens and closes the settings of \"{title}\" in a configuration manager's window (F1). Changes nothing in the game.",
                null, entry => Draw(entry, fold));
            fold.Unfolded = unfold;
            folds.Add(fold);
            return unfold;
        }

        // the settings of a title row's group, hidden while their title row is shut
        internal static void Add(ConfigEntry<bool> row, string heading, params ConfigEntryBase[] settings)
        {
            // A row made by something other than TitleRow has no fold, and its settings are left
            // as they are.
            Fold fold = folds.Find(each => each.Unfolded == row);
            if (fold == null) return;

            ConfigurationManagerAttributes header = ModuleSettings.HintsOf(row);
            if (header != null)
            {
                // the title row draws itself: no setting name and no reset button beside it
                header.Category = heading;
                header.HideSettingName = true;
                header.HideDefaultButton = true;
            }
            foreach (ConfigEntryBase entry in settings)
            {
                ConfigurationManagerAttributes hints = ModuleSettings.HintsOf(entry);
                if (hints != null)
                {
                    hints.Category = heading;
                    fold.SettingHints.Add(hints);
                }
                fold.Settings.Add(entry);
            }
            Apply(fold);
            // the manager's list is rebuilt on the next tick once a fold is opened, so the settings show up
            row.SettingChanged += (sender, args) =>
            {
                Apply(fold);
                // Only opening asks for a rebuild: a shut group's settings just turn unbrowsable.
                if (Live && fold.Unfolded.Value) rebuildWanted |= true;
            };
        }

        // decides on the first tick whether the manager folds; afterwards rebuilds its list when a fold was opened
        internal static void Tick()
        {
            // Deciding waits for the first tick so the manager plugin has been loaded by then.
            if (!decided) Decide(ManagerFoldsLive());

            if (rebuildWanted)
            {
                rebuildWanted = false;
                if (!lookedForRebuild)
                {
                    lookedForRebuild = true;
                    // The entry point is looked up once, and stays null if Jotunn couldn't supply
                    // it.
                    rebuildList = ManagerLink.Rebuild();
                }
                try { rebuildList?.Invoke(); }
                catch (Exception) { rebuildList = null; }  // the manager's entry point failed: it is not called again
            }
        }

        private static bool rebuildWanted;
        private static Action rebuildList;
        private static bool lookedForRebuild;

        // every setting shown again, whatever its fold says
        internal static void OpenAll()
        {
            // Not Live makes Apply show every setting, whatever its row says.
            Live = false;
            foreach (Fold fold in folds) Apply(fold);
        }

        private static void Decide(bool live)
        {
            decided = true;
            Live = live;
            foreach (Fold fold in folds) Apply(fold);
        }

        private static void Apply(Fold fold)
        {
            // With the manager folding nothing, every setting stays browsable, since a hidden one
            // couldn't be opened.
            bool showing = !Live || fold.Unfolded.Value;
            foreach (ConfigurationManagerAttributes hints in fold.SettingHints) hints.Browsable = showing;
        }

        // whether the configuration manager is loaded in a version that hides settings whose Browsable is off;
        // false when the manager isn't loaded at all
        private static bool ManagerFoldsLive()
        {
            if (!Chainloader.PluginInfos.TryGetValue(LiveManagerGuid, out var info) || info == null) return false;

            System.Version version = info.Metadata?.Version;
            return version != null && version >= LiveFrom;
        }

        // the title row: a button with a +/- sign where the manager folds, a bold label where it doesn't; "(changed)" when
        // any setting of the group is off its default, in the manager's own colours for values
        private static void Draw(ConfigEntryBase entry, Fold fold)
        {
            bool changed = fold.Changed();
            string mark = changed ? "   (changed)" : string.Empty;

            // the content colour is given back in the finally, also when drawing throws
            Color keep = GUI.contentColor;
            if (ValueColour(changed) is Color colour) GUI.contentColor = colour;
            try
            {
                if (!Live)
                {
                    GUILayout.Label(fold.Title + mark, TitleStyle(), GUILayout.ExpandWidth(true));
                    return;
                }

                // Anything but a boolean true counts as shut.
                var unfolded = entry.BoxedValue is bool flag && flag;
                if (GUILayout.Button((unfolded ? "[-] " : "[+] ") + fold.Title + mark, RowStyle(), GUILayout.ExpandWidth(true)))
                {
                    entry.BoxedValue = !unfolded;
                }
            }
            finally { GUI.contentColor = keep; }
        }

        // the manager's own colour for changed or default values, read off its plugin's static fields, looked up once
        private static Color? ValueColour(bool changed)
        {
            if (!lookedForColours)
            {
                lookedForColours = true;
                var type = ManagerLink.Plugin()?.GetType();
                changedColour = type?.GetField("_fontColorValueChanged", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                defaultColour = type?.GetField("_fontColorValueDefault", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            }
            System.Reflection.FieldInfo field = changed ? changedColour : defaultColour;
            // Null when the manager or its field isn't there, and the colour is then left as the
            // skin's.
            return field?.GetValue(null) is ConfigEntry<Color> colour ? colour.Value : (Color?)null;
        }

        private static UnityEngine.GUIStyle RowStyle()
        {
            // made again whenever the skin's button style is another one
            if (row == null || rowFrom != GUI.skin.button)
            {
                rowFrom = GUI.skin.button;
                row = new UnityEngine.GUIStyle(rowFrom) { alignment = TextAnchor.MiddleLeft };
            }
            // Font size is copied on each call, since it can change on the same style without the
            // style being another one.
            row.fontSize = rowFrom.fontSize;
            return row;
        }

        private static UnityEngine.GUIStyle TitleStyle()
        {
            // a bold copy of the skin's label style, made again whenever that is another one
            if (titleStyle == null || titleFrom != GUI.skin.label)
            {
                titleFrom = GUI.skin.label;
                titleStyle = new UnityEngine.GUIStyle(titleFrom) { fontStyle = FontStyle.Bold };
            }
            titleStyle.fontSize = titleFrom.fontSize;
            return titleStyle;
        }

        private static readonly List<Fold> folds = new List<Fold>();
        private static System.Reflection.FieldInfo changedColour;
        private static System.Reflection.FieldInfo defaultColour;
        private static bool lookedForColours;

        private static UnityEngine.GUIStyle row;
        private static UnityEngine.GUIStyle rowFrom;

        private static UnityEngine.GUIStyle titleStyle;
        private static UnityEngine.GUIStyle titleFrom;

        /// <summary>
        /// A group of settings in the manager's window that a click on its title row folds shut and opens again.
        /// </summary>
        private sealed class Fold
        {
            internal readonly string Title;
            internal ConfigEntry<bool> Unfolded;
            internal readonly List<ConfigurationManagerAttributes> SettingHints = new List<ConfigurationManagerAttributes>();
            internal readonly List<ConfigEntryBase> Settings = new List<ConfigEntryBase>();

            internal Fold(string title) { Title = title; }

            // true while any setting of the group is off its default
            internal bool Changed()
            {
                foreach (ConfigEntryBase setting in Settings)
                {
                    // Object Equals compares boxed values by value, so a boxed int equal to the
                    // default isn't counted as changed.
                    if (!Equals(setting.BoxedValue, setting.DefaultValue)) return true;
                }
                return false;
            }
        }
    }
}
