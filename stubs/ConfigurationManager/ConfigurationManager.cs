// Stand-in for shudnal's configuration manager, the F1 settings window, another mod that Spare Keys stands a panel
// beside: its plug-in (whether its window is shown, where, at what scale), the setting whose shortcut waits for a
// key in the list or in a setting's own edit window, and that window. Only what the pack reaches; its members and
// id are the stand-in's own, written from the pack's lookups.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin(Guid, "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public const string Guid = "_shudnal.ConfigurationManager";

        /// <summary>Whether the settings window is shown.</summary>
        public bool DisplayingWindow { get; set; }

        /// <summary>Where the window is, in its own unscaled units.</summary>
        public Rect currentWindowRect = new Rect(100f, 100f, 600f, 700f);

        public float ScaleFactor { get; set; } = 1f;

        /// <summary>The window a single setting is edited in.</summary>
        private readonly SettingEditWindow _configSettingWindow = new SettingEditWindow();

        public SettingEditWindow EditWindow => _configSettingWindow;
    }

    /// <summary>One setting as the window lists it: its entry, the name shown, and the plug-in it belongs to.</summary>
    public class SettingEntryBase
    {
        public SettingEntryBase(ConfigEntryBase entry, BepInPlugin owner)
        {
            Entry = entry;
            DispName = entry != null ? entry.Definition.Key : "";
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
