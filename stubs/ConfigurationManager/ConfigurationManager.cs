// Stand-in for shudnal's configuration manager, the F1 settings window, another mod that the pack reaches: its plug-in
// (whether its window is shown, where, at what scale, its key that another window may hold off, its list of every
// plug-in's settings and the drawing of that list, with its own texts and colours for switches and values), its toggle
// style, the setting whose shortcut waits for a key in the list or in a setting's own edit window, and that window.
// Only what the pack reaches; its members and id are the stand-in's own, written from the pack's lookups.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin(Guid, "Configuration Manager", "1.1.22")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string Guid = "_shudnal.ConfigurationManager";

        /// <summary>The texts of a switch that is on and off.</summary>
        public static ConfigEntry<string> _enabledText, _disabledText;

        /// <summary>The colour of a value changed from its default, and of one at it.</summary>
        public static ConfigEntry<Color> _fontColorValueChanged, _fontColorValueDefault;

        /// <summary>The background of the window's controls, and of a switch that is on.</summary>
        public static ConfigEntry<Color> _widgetBackgroundColor, _enabledBackgroundColor;

        private bool displayingWindow;

        /// <summary>The settings listed, as the list was last built.</summary>
        private readonly List<SettingEntryBase> settings = new List<SettingEntryBase>();

        /// <summary>Whether the settings window is shown; showing it builds its list again.</summary>
        public bool DisplayingWindow
        {
            get => displayingWindow;
            set
            {
                if (value && !displayingWindow) BuildSettingList();
                displayingWindow = value;
            }
        }

        /// <summary>While set (by another window that takes the keys), the window's key doesn't show or hide it.</summary>
        public bool OverrideHotkey;

        /// <summary>Where the window is, in its own unscaled units.</summary>
        public Rect currentWindowRect = new Rect(100f, 100f, 600f, 700f);

        public float ScaleFactor { get; set; } = 1f;

        /// <summary>The window a single setting is edited in.</summary>
        private readonly SettingEditWindow _configSettingWindow = new SettingEditWindow();

        public SettingEditWindow EditWindow => _configSettingWindow;

        private void Awake()
        {
            _enabledText = Config.Bind("Looks", "Enabled text", "Enabled", "The text of a switch that is on.");
            _disabledText = Config.Bind("Looks", "Disabled text", "Disabled", "The text of a switch that is off.");
            _fontColorValueChanged = Config.Bind("Looks", "Changed value colour", new Color(0.9f, 0.9f, 0.5f, 1f), "The colour of a value off its default.");
            _fontColorValueDefault = Config.Bind("Looks", "Default value colour", Color.white, "The colour of a value at its default.");
            _widgetBackgroundColor = Config.Bind("Looks", "Widget colour", new Color(0.6f, 0.6f, 0.6f, 1f), "The background of the controls.");
            _enabledBackgroundColor = Config.Bind("Looks", "Enabled colour", new Color(0.5f, 0.8f, 0.5f, 1f), "The background of a switch that is on.");
        }

        /// <summary>F1 shows or hides the window, unless another window holds the key.</summary>
        private void Update()
        {
            if (!OverrideHotkey && Input.GetKeyDown(KeyCode.F1)) DisplayingWindow = !DisplayingWindow;
        }

        /// <summary>Lists every plug-in's settings again, leaving out those that aren't browsable now.</summary>
        public void BuildSettingList()
        {
            settings.Clear();
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                if (plugin.Instance == null) continue;
                foreach (ConfigEntryBase entry in plugin.Instance.Config.Values)
                {
                    if (Hint(entry, "Browsable") as bool? != false) settings.Add(new SettingEntryBase(entry, plugin.Metadata));
                }
            }
        }

        /// <summary>
        /// Draws the listed settings while the window shows: each one's name unless its hints hide it, then its own
        /// drawer where it has one, else a switch for an on/off value. One that has turned unbrowsable is left out at
        /// once; one that has turned browsable waits for the list to be built again.
        /// </summary>
        private void OnGUI()
        {
            if (!displayingWindow) return;
            foreach (SettingEntryBase setting in settings)
            {
                ConfigEntryBase entry = setting.Entry;
                if (Hint(entry, "Browsable") as bool? == false) continue;
                if (Hint(entry, "HideSettingName") as bool? != true) GUILayout.Label(setting.DispName);
                if (Hint(entry, "CustomDrawer") is Action<ConfigEntryBase> drawer) drawer(entry);
                else if (entry.BoxedValue is bool on) Switch(entry, on);
            }
        }

        /// <summary>An on/off value: its texts, the toggle style for a value at or off its default, and the colours.</summary>
        private static void Switch(ConfigEntryBase entry, bool on)
        {
            Color content = GUI.contentColor, background = GUI.backgroundColor;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = on ? _enabledBackgroundColor.Value : _widgetBackgroundColor.Value;
            bool atDefault = entry.DefaultValue is bool fallback && fallback == on;
            bool switched = GUILayout.Toggle(on, on ? _enabledText.Value : _disabledText.Value, ConfigurationManagerStyles.GetToggleStyle(atDefault));
            GUI.contentColor = content;
            GUI.backgroundColor = background;
            if (switched != on) entry.BoxedValue = switched;
        }

        /// <summary>A field of the hints in a setting's tags, found as the settings windows find them: by the type's name.</summary>
        internal static object Hint(ConfigEntryBase entry, string field)
        {
            foreach (object tag in entry.Description.Tags)
            {
                if (tag != null && tag.GetType().Name == "ConfigurationManagerAttributes") return tag.GetType().GetField(field)?.GetValue(tag);
            }
            return null;
        }
    }

    /// <summary>The window's styles.</summary>
    public static class ConfigurationManagerStyles
    {
        /// <summary>The style of a switch: the skin's toggle in the colour of a value at its default, or off it.</summary>
        public static GUIStyle GetToggleStyle(bool isDefaultValue)
        {
            GUIStyle style = new GUIStyle(GUI.skin.toggle);
            style.normal.textColor = style.onNormal.textColor = (isDefaultValue ? ConfigurationManager._fontColorValueDefault : ConfigurationManager._fontColorValueChanged).Value;
            return style;
        }
    }

    /// <summary>One setting as the window lists it: its entry, the name shown, and the plug-in it belongs to.</summary>
    public class SettingEntryBase
    {
        public SettingEntryBase(ConfigEntryBase entry, BepInPlugin owner)
        {
            Entry = entry;
            DispName = entry == null ? "" : ConfigurationManager.Hint(entry, "DispName") as string ?? entry.Definition.Key;
            PluginInfo = owner;
        }

        public ConfigEntryBase Entry { get; }
        public string DispName { get; }
        public BepInPlugin PluginInfo { get; }
    }

    /// <summary>Draws the settings in the list; a shortcut's button, clicked, makes it wait for a key.</summary>
    public static class SettingFieldDrawer
    {
        private static SettingEntryBase _currentKeyboardShortcutToSet;

        /// <summary>Whether a shortcut in the list waits for a key.</summary>
        public static bool SettingKeyboardShortcut => _currentKeyboardShortcutToSet != null;

        /// <summary>The player clicks a shortcut's button in the list: it waits for a key.</summary>
        public static void ClickToSet(SettingEntryBase setting) => _currentKeyboardShortcutToSet = setting;

        /// <summary>The wait ends (a key was given, or it was cancelled).</summary>
        public static void StopWaiting() => _currentKeyboardShortcutToSet = null;
    }

    /// <summary>The window one setting is edited in, beside the list.</summary>
    public class SettingEditWindow
    {
        private static SettingEntryBase _currentKeyboardShortcutToSet;
        private Rect _windowRect = new Rect(720f, 100f, 400f, 300f);

        public bool IsOpen { get; private set; }

        /// <summary>The setting is opened in the window, and its shortcut waits for a key.</summary>
        public void OpenToSet(SettingEntryBase setting)
        {
            IsOpen = true;
            _currentKeyboardShortcutToSet = setting;
        }

        public void Close()
        {
            IsOpen = false;
            _currentKeyboardShortcutToSet = null;
        }
    }
}
