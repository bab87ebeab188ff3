using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SpareKeys
{
    /// <summary>
    /// Everything read from other mods, and everything said about them.
    ///
    /// None of these classes belongs to Spare Keys. The game's own KeyboardMouseSettings is
    /// read only to follow the Controls menu when its bind window is open; the configuration
    /// manager is read only to know whether it is open and whether it waits for a key, and only
    /// to draw the panel beside its window while it waits; each entry is only the bit of it that
    /// hands the settings back.
    ///
    /// Everything is found once, and what isn't there costs nothing.
    /// </summary>
    internal static class Reach
    {
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        // The two configuration managers, by their GUIDs.
        internal const string ShudnalCm = "_shudnal.ConfigurationManager";
        internal const string BepInExCm = "com.bepis.bepinex.configurationmanager";

        // Another mod that uses Insert as well.
        internal const string Bindrune = "isimp.Bindrune";

        private static FieldInfo buttons;          // ZInput.m_buttons: the game's own binds, a Dictionary<string, ButtonDef>
        private static FieldInfo binds;            // Terminal.m_binds: the console's own, a Dictionary<KeyCode, List<string>>
        private static FieldInfo bindDialog;       // KeyboardMouseSettings.m_bindDialog
        private static FieldInfo selectedKey;      // KeyboardMouseSettings.m_selectedKey
        private static object manager;
        private static Func<bool> displaying;      // ConfigurationManager.Manager.DisplayingWindow
        private static FieldInfo windowRect;       // Manager.currentWindowRect, scaled
        private static PropertyInfo scale;         // Manager.ScaleFactor
        private static Func<bool> picking;         // SettingFieldDrawer.SettingKeyboardShortcut
        private static FieldInfo pickingEntry;     // SettingFieldDrawer._currentKeyboardShortcutToSet
        private static FieldInfo editPicking;      // SettingEditWindow._currentKeyboardShortcutToSet: the shortcut being picked in a setting's own window
        private static FieldInfo editWindow;       // Manager._configSettingWindow
        private static PropertyInfo editOpen;      // SettingEditWindow.IsOpen
        private static FieldInfo editRect;         // SettingEditWindow._windowRect, scaled

        internal static void Resolve(List<string> missingOptional)
        {
            buttons = typeof(ZInput).GetField("m_buttons", AnyInstance);
            if (buttons == null || !typeof(IDictionary).IsAssignableFrom(buttons.FieldType))
            {
                // A field whose type no longer reads as an IDictionary is dropped here, so
                // GameButtons never has to cast blindly.
                buttons = null;
                missingOptional.Add("ZInput.m_buttons (the game's own keys are taken from its defaults, without your rebinds)");
            }

            binds = typeof(Terminal).GetField("m_binds", AnyStatic);
            if (binds == null || !typeof(IDictionary).IsAssignableFrom(binds.FieldType))
            {
                // Cleared like the game's buttons, so ConsoleBinds returns an empty list rather
                // than failing.
                binds = null;
                missingOptional.Add("Terminal.m_binds (your console binds aren't counted)");
            }

            bindDialog = typeof(Valheim.SettingsGui.KeyboardMouseSettings).GetField("m_bindDialog", AnyInstance);
            selectedKey = typeof(Valheim.SettingsGui.KeyboardMouseSettings).GetField("m_selectedKey", AnyInstance);
            if (bindDialog == null || bindDialog.FieldType != typeof(GameObject)
                || selectedKey == null || selectedKey.FieldType != typeof(Valheim.SettingsGui.KeySetting))
            {
                // Both are cleared together: Binding reads selectedKey without checking it,
                // relying on bindDialog being null whenever either is missing.
                selectedKey = null;
                bindDialog = null;
                missingOptional.Add("KeyboardMouseSettings.m_bindDialog or m_selectedKey (no panel beside the game's Controls menu)");
            }
        }

        internal static bool ControlsPanelPossible => bindDialog != null;

        /// <summary>
        /// Every action of the game's input system, as its own Unity action path (read at the
        /// moment it's asked, and so including the rebinds the player has made).
        /// </summary>
        internal static List<KeyValuePair<string, string>> GameButtons()
        {
            // Null rather than an empty list when nothing can be read, so a caller can tell "no
            // actions" from "couldn't look".
            if (buttons == null || ZInput.instance == null
                || buttons.GetValue(ZInput.instance) is not IDictionary dict)
                return null;

            var result = new List<KeyValuePair<string, string>>();
            foreach (DictionaryEntry entry in dict)
            {
                if (entry.Key is not string name || entry.Value is not ZInput.ButtonDef def)
                    continue;
                string path;
                try { path = def.GetActionPath(true); }
                catch (Exception) { continue; }   // one action that doesn't read says little; the rest still do
                result.Add(new KeyValuePair<string, string>(name, path));
            }
            return result;
        }

        /// <summary>
        /// The console's own binds, which are KeyCodes only.
        /// </summary>
        internal static List<KeyValuePair<KeyCode, List<string>>> ConsoleBinds()
        {
            var result = new List<KeyValuePair<KeyCode, List<string>>>();
            if (binds != null && binds.GetValue(null) is IDictionary dict)
                foreach (DictionaryEntry entry in dict)
                    if (entry.Key is KeyCode key && entry.Value is List<string> script)
                        result.Add(new KeyValuePair<KeyCode, List<string>>(key, new List<string>(script)));
            return result;
        }

        /// <summary>
        /// Is the game's own keyboard-and-mouse panel waiting for a picked key? Which key of it.
        /// </summary>
        internal static bool Binding(Valheim.SettingsGui.KeyboardMouseSettings settings,
                                     out GameObject dialog, out string button)
        {
            dialog = null;
            button = null;
            if (bindDialog == null || settings == null)
                return false;

            // The dialog is handed back even when it is inactive, so a caller can still place
            // itself beside it.
            dialog = bindDialog.GetValue(settings) as GameObject;
            var key = selectedKey.GetValue(settings) as Valheim.SettingsGui.KeySetting;
            button = key?.m_keyName;
            // Only an active dialog counts as waiting; button may still be null when no key is
            // selected.
            return dialog != null && dialog.activeInHierarchy;
        }

        internal static bool F1PanelPossible { get; private set; }

        /// <summary>Is Bindrune installed (it uses Insert too)?</summary>
        internal static bool BindruneThere { get; private set; }

        /// <summary>
        /// Is ComfyMods' Shortcuts installed, which makes the game's own fixed keys settings?
        /// </summary>
        internal static bool ShortcutsThere { get; private set; }

        /// <summary>At the first frame: by then the set of plugins is final.</summary>
        internal static void AtFirstFrame()
        {
            foreach (PluginInfo plug in Chainloader.PluginInfos.Values)
            {
                string id = plug?.Metadata?.GUID ?? string.Empty;
                // Either the GUID or the displayed name is enough; the flags only ever turn on, so
                // one match among many plugins holds.
                BindruneThere |= id.Equals(Bindrune, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(plug?.Metadata?.Name, "Bindrune", StringComparison.OrdinalIgnoreCase);
                // Both a "shortcuts" part and one of the two author parts are needed, so an
                // unrelated mod with "shortcuts" in its GUID doesn't count.
                ShortcutsThere |= id.IndexOf("shortcuts", StringComparison.OrdinalIgnoreCase) >= 0
                    && (id.IndexOf("redseiko", StringComparison.OrdinalIgnoreCase) >= 0
                        || id.IndexOf("comfy", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (BindruneThere)
                Module.Log?.LogInfo("Bindrune is installed and uses Insert too: Spare Keys leaves Insert to it. Set \"Key to open the key map\" to another key to open the key map with a key of its own, or use its button in F1.");
            if (ShortcutsThere)
                Module.Log?.LogInfo("ComfyMods' Shortcuts is installed: the game's fixed keys it makes settings of are read from its settings.");
            // Done here rather than in Resolve because the managers are plugins, and the set of
            // plugins is only final at the first frame.
            ResolveManager();
        }

        private static void ResolveManager()
        {
            // The shudnal manager is preferred; the BepInEx one is looked at only when shudnal's
            // is absent or has no instance.
            if (!Chainloader.PluginInfos.TryGetValue(ShudnalCm, out PluginInfo plugin) || plugin.Instance == null)
            {
                // The other manager: no panel beside it, but it can still be closed.
                if (Chainloader.PluginInfos.TryGetValue(BepInExCm, out PluginInfo other) && other.Instance != null)
                {
                    // Closing works on either manager, since Closer needs only a public bool
                    // DisplayingWindow.
                    Closer(other.Instance);
                    Module.Log?.LogInfo("BepInEx's own configuration manager is installed, not shudnal's: the panel beside it while picking a key stays off (the key map's own key and window work as usual).");
                }
                return;
            }
            Type type = plugin.Instance.GetType();
            // Closer runs before the member checks, so the manager can still be closed even if the
            // panel beside it stays off.
            Closer(plugin.Instance);

            Assembly code = type.Assembly;
            Type drawer = code.GetType("ConfigurationManager.SettingFieldDrawer");
            Type editor = code.GetType("ConfigurationManager.SettingEditWindow");

            PropertyInfo displaying = type.GetProperty("DisplayingWindow", AnyInstance);
            FieldInfo rect = type.GetField("currentWindowRect", AnyInstance);
            PropertyInfo scale = type.GetProperty("ScaleFactor", AnyInstance);
            PropertyInfo picking = drawer?.GetProperty("SettingKeyboardShortcut", AnyStatic);
            // Set when the picking begins and cleared when it's recorded, so one read tells which
            // setting is waiting for a key.
            FieldInfo editPicking = editor?.GetField("_currentKeyboardShortcutToSet", AnyStatic);
            FieldInfo pickingEntry = drawer?.GetField("_currentKeyboardShortcutToSet", AnyStatic);
            FieldInfo editWindow = type.GetField("_configSettingWindow", AnyInstance);
            PropertyInfo editOpen = editor?.GetProperty("IsOpen", AnyInstance);
            FieldInfo editRect = editor?.GetField("_windowRect", AnyInstance);

            // A wrong type only loses the edit window's position; it doesn't turn the whole panel
            // off like the four checks below.
            if (editRect != null && editRect.FieldType != typeof(Rect)) editRect = null;

            var missing = new List<string>();
            // Only these four are required; the edit-window members are optional, and each use of
            // them checks for null.
            if (displaying == null || displaying.PropertyType != typeof(bool) || displaying.GetGetMethod(true) == null)
                missing.Add("DisplayingWindow");
            if (rect == null || rect.FieldType != typeof(Rect)) missing.Add("currentWindowRect");
            if (scale == null || scale.PropertyType != typeof(float)) missing.Add("ScaleFactor");
            if (picking == null || picking.PropertyType != typeof(bool) || picking.GetGetMethod(true) == null)
                missing.Add("SettingFieldDrawer.SettingKeyboardShortcut");
            if (missing.Count > 0)
            {
                Module.Log?.LogWarning(
                    $"The configuration manager ({plugin.Metadata.Name} {plugin.Metadata.Version}) has changed: " +
                    $"{string.Join(", ", missing)} not found. The panel beside it while picking a key stays off; " +
                    "everything else works.");
                return;
            }

            try
            {
                // Bound once to the instance so the every-frame check is a plain delegate call,
                // not reflection.
                Reach.displaying = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), plugin.Instance, displaying.GetGetMethod(true));
                // A static getter, so no target is bound.
                Reach.picking = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), picking.GetGetMethod(true));
            }
            catch (Exception error)
            {
                Module.Log?.LogWarning(
                    $"The configuration manager ({plugin.Metadata.Name} {plugin.Metadata.Version}) can't be asked whether it waits for a key " +
                    $"({error.GetType().Name}). The panel beside it while picking a key stays off; everything else works.");
                return;
            }
            // Nothing is stored until both delegates are made, so F1PanelPossible is never true
            // with half the members set.
            Reach.manager = plugin.Instance;
            Reach.windowRect = rect;
            Reach.scale = scale;
            Reach.pickingEntry = pickingEntry;
            Reach.editPicking = editPicking;
            Reach.editWindow = editWindow;
            Reach.editOpen = editOpen;
            Reach.editRect = editRect;
            F1PanelPossible = true;
        }

        /// <summary>The public DisplayingWindow property, looked for along the type's chain.</summary>
        private static void Closer(object target)
        {
            // Public only: the flags keep Public and Instance and drop NonPublic.
            PropertyInfo open = target.GetType().GetProperty("DisplayingWindow", AnyInstance & ~BindingFlags.NonPublic);
            // It must be writable too, since CloseManager closes the window by setting it to
            // false.
            if (open != null && open.PropertyType == typeof(bool) && open.CanRead && open.CanWrite)
            {
                closeTarget = target;
                closeSwitch = open;
            }
        }
        private static object closeTarget;
        private static PropertyInfo closeSwitch;

        /// <summary>Is the configuration manager open (has the key map's panel anything to sit beside)?</summary>
        internal static bool ManagerOpen => F1PanelPossible && displaying();

        /// <summary>Is any of the installed configuration managers open?</summary>
        internal static bool AnyManagerOpen => closeTarget != null && (bool)closeSwitch.GetValue(closeTarget);

        /// <summary>Close the open manager.</summary>
        internal static void CloseManager()
        {
            // Setting false only when it reads true avoids writing to a closed manager.
            if (AnyManagerOpen) closeSwitch.SetValue(closeTarget, false);
        }

        /// <summary>
        /// The pack's own modules that have an Active switch and are switched off.
        /// </summary>
        internal static HashSet<string> StoppedPackModules()
        {
            var stopped = new HashSet<string>(StringComparer.Ordinal);
            try { foreach (var host in PackHosts()) if (!host.Active()) stopped.Add(host.Name); }
            catch (Exception) { packHosts ??= new List<PackHost>(); }
            return stopped;
        }

        /// <summary>Their number, for the line in F1.</summary>
        internal static int StoppedPackModuleCount()
        {
            int count = 0;
            try { foreach (var host in PackHosts()) if (!host.Active()) count++; }
            catch (Exception) { packHosts ??= new List<PackHost>(); return 0; }
            return count;
        }

        private sealed class PackHost { internal string Name; internal Func<bool> Active; }
        private static List<PackHost> packHosts;

        private static List<PackHost> PackHosts()
        {
            // Built once; plugins added later aren't seen, and a failure while building leaves the
            // cache unset until the catch above fills it.
            if (packHosts != null) return packHosts;
            var result = new List<PackHost>();
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                string id = plugin?.Metadata?.GUID ?? string.Empty;
                // Only the pack's own plugins, by their "obtetia." prefix; CodeScan skips the
                // same prefix.
                if (plugin?.Instance == null || !id.StartsWith("obtetia.", StringComparison.OrdinalIgnoreCase))
                    continue;
                Type pluginType = plugin.Instance.GetType();
                // A plugin keeps its hosts under .hosts, or a single one under .host.
                var field = pluginType.GetField("hosts", AnyInstance | BindingFlags.Public);
                var hostField = pluginType.GetField("host", AnyInstance | BindingFlags.Public);
                // A collection under "hosts" wins; otherwise a single "host" value is wrapped in a
                // one-element array.
                IEnumerable hosts = field?.GetValue(plugin.Instance) as IEnumerable
                    ?? (hostField?.GetValue(plugin.Instance) is object o ? new[] { o } : null);
                if (hosts == null) continue;
                foreach (object host in hosts)
                {
                    Type hostType = host?.GetType();
                    PropertyInfo active = hostType?.GetProperty("Active", AnyInstance | BindingFlags.Public);
                    object module = hostType?.GetProperty("Module", AnyInstance | BindingFlags.Public)?.GetValue(host);
                    string name = module?.GetType().GetProperty("DisplayName", AnyInstance | BindingFlags.Public)?.GetValue(module) as string;
                    MethodInfo getter = active?.PropertyType == typeof(bool) ? active.GetGetMethod(true) : null;
                    // A host with no bool Active getter or no display name is skipped rather than
                    // reported with an empty name.
                    if (getter != null && !string.IsNullOrEmpty(name))
                        result.Add(new PackHost { Name = name, Active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), host, getter) });
                }
            }
            packHosts = result;
            return packHosts;
        }

        /// <summary>
        /// The one wrapper the waiting setting comes back in, remade only when the setting behind it is new
        /// (this is called every frame of a run, and the picked value doesn't change while it waits).
        /// </summary>
        private static object likeFor;
        private static ConfigEntryLike like;

        internal static bool PickingInManager(out ConfigEntryLike entry, out bool inEdit)
        {
            entry = null;
            inEdit = false;
            if (!ManagerOpen)
            {
                // The cache is cleared whenever the manager isn't open, so a reopening never
                // reuses a wrapper from before.
                like = null;
                likeFor = null;
                return false;
            }

            bool picked = picking();
            // The drawer's entry is read only while its flag says it is picking.
            object pickedEntry = picked ? pickingEntry?.GetValue(null) : null;
            // A setting having its own window: the same wait, on the window's own switch.
            if (!picked && editPicking != null && OpenEditWindow() is object)
            {
                pickedEntry = editPicking.GetValue(null);
                inEdit = pickedEntry != null;
            }
            // Picking with no readable entry still returns true, with a wrapper made from null
            // that carries only empty strings.
            if (!picked && pickedEntry == null)
            {
                like = null;
                likeFor = null;
                return false;
            }
            // Compared by reference: a new entry object makes a new wrapper, the same one keeps
            // the old wrapper for as long as it waits.
            if (like == null || pickedEntry != likeFor)
            {
                likeFor = pickedEntry;
                like = ConfigEntryLike.Of(pickedEntry);
            }
            entry = like;
            return true;
        }

        /// <summary>The setting's own window, if one is open.</summary>
        private static object OpenEditWindow()
        {
            object window = editWindow?.GetValue(manager);
            return window != null && editOpen?.GetValue(window) is bool open && open ? window : null;
        }

        private static float Scale()
        {
            float factor = (float)scale.GetValue(manager);
            // A zero, negative or NaN factor falls back to 1, so the rectangles below never
            // collapse to zero size or turn NaN.
            return factor > 0f && !float.IsNaN(factor) ? factor : 1f;
        }

        /// <summary>Where the window is on the screen.</summary>
        internal static Rect ManagerRect()
        {
            Rect rect = (Rect)windowRect.GetValue(manager);
            float factor = Scale();
            // The manager keeps its rectangle in unscaled units; e.g. x 100 and width 400 at scale
            // 1.5 become 150 and 600 on screen.
            return new Rect(rect.x * factor, rect.y * factor, rect.width * factor, rect.height * factor);
        }

        /// <summary>Where a setting's own window is, while it is open: the panel beside the two of them.</summary>
        internal static Rect? EditRect()
        {
            // Null both when the edit window is closed and when its rectangle field wasn't found.
            object window = editRect != null ? OpenEditWindow() : null;
            if (window == null) return null;
            Rect rect = (Rect)editRect.GetValue(window);
            float factor = Scale();
            return new Rect(rect.x * factor, rect.y * factor, rect.width * factor, rect.height * factor);
        }

    }

    /// <summary>
    /// One setting of the picking panel, however the manager offers it: with its ConfigEntryBase
    /// when it has one, or only its displayed name.
    /// </summary>
    internal sealed class ConfigEntryLike
    {
        /// <summary>
        /// True only for settings whose type is KeyCode, which can't hold modifier keys.
        /// </summary>
        internal bool KeyCodeOnly;
        internal ConfigEntryBase Entry;

        internal static ConfigEntryLike Of(object picked)
        {
            var like = new ConfigEntryLike();
            if (picked == null) return like;

            try
            {
                Type type = picked.GetType();
                // Entry and DispName are looked up as public properties, because GetProperty is
                // called with no flags.
                if (type.GetProperty("Entry")?.GetValue(picked) is ConfigEntryBase entry)
                {
                    like.Entry = entry;
                    like.Name = Collector.DisplayNameOf(entry);
                    like.Value = entry.GetSerializedValue();
                    like.KeyCodeOnly = entry.SettingType == typeof(KeyCode);
                }
                else
                {
                    // Without an entry only the name is known; Value stays empty.
                    like.Name = type.GetProperty("DispName")?.GetValue(picked) as string ?? string.Empty;
                }
                // Read in both branches, so the owning plugin is known whether or not an entry
                // was.
                if (type.GetProperty("PluginInfo")?.GetValue(picked) is BepInPlugin plugin)
                {
                    like.Plugin = plugin.Name;
                    like.PluginId = plugin.GUID;
                }
            }
            catch (Exception)
            {
                // Another build of the manager without the member this one wants: what was read so far stays.
            }
            return like;
        }
        internal string Plugin = string.Empty;
        internal string PluginId = string.Empty;
        internal string Name = string.Empty;
        internal string Value = string.Empty;
    }

}
