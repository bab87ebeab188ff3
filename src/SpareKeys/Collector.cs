using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SpareKeys
{
    /// <summary>
    /// Reads the world: every mod's settings, the game's buttons (and any mod's Jotunn
    /// buttons), the console's own binds, and the shortcuts someone else has moved.
    /// </summary>
    internal static class Collector
    {
        private static KeyTable table;
        private static bool debugModeSeen;
        private static bool dirty = true;
        private static float nextLook;
        private static string bindsSeen;
        private static bool rebindSeen;
        private static bool forced;
        private static float built;

        private static string tableSignature;
        private static float nextStopLook;
        private static int stoppedSeen = -1;

        /// <summary>
        /// The key table, built again when it was forced, when debug mode changed, or when
        /// something it reads changed at least half a second ago.
        /// </summary>
        internal static KeyTable Table
        {
            get
            {
                bool debugNow = DebugModeOn();
                // The table is rebuilt at once when forced or when debug mode flips; a plain dirty
                // mark waits until half a second has passed since the last build, so a burst of
                // setting changes costs one rebuild.
                if (table == null || forced || debugNow != debugModeSeen
                    || (dirty && Time.unscaledTime - built >= 0.5f))
                {
                    // The flags are cleared before reading, so a change that lands during the read
                    // marks the table dirty again rather than being lost.
                    dirty = false;
                    forced = false;
                    debugModeSeen = debugNow;
                    built = Time.unscaledTime;
                    Options options = Settings.ReadOptions(debugNow);
                    List<Use> uses = ReadAll();
                    string signature = Signature(uses, options);
                    // Version only moves when the signature differs, so a rebuild that reads the
                    // same keys leaves drawers with nothing to redraw.
                    if (table == null || signature != tableSignature)
                    {
                        tableSignature = signature;
                        table = new KeyTable(uses, options);
                        Version++;
                    }
                }
                return table;
            }
        }

        /// <summary>
        /// What the table is made of: every key, binding, list and flag. A rebuild that
        /// reads the same things keeps the table it already has.
        /// </summary>
        private static string Signature(List<Use> uses, Options options)
        {
            StringBuilder sb = new StringBuilder();
            // Every option that changes how a use is judged goes into the signature; an option
            // left out here would leave a stale table after it changed.
            sb.Append((int)options.Plain).Append((int)options.Code)
              .Append(options.MenusTypingWindows).Append((int)options.Debug)
              .Append(options.DebugModeOn).Append(options.ConsoleBinds)
              .Append(options.SwitchedOffModules).Append(options.Gamepad)
              .Append((int)options.Shared).Append((int)options.Unknown).Append('\n');
            foreach (Use use in uses)
            {
                // Fields are joined with '|' and uses with a newline so two different lists of
                // uses are unlikely to run together into the same text.
                sb.Append(use.OwnerId).Append('|').Append(use.Owner).Append('|').Append(use.What).Append('|')
                  .Append(use.Section).Append('|').Append(use.Detail).Append('|').Append(use.Main).Append('|')
                  .Append(string.Join(",", use.Mods)).Append('|').Append(use.Place.Signature).Append('|')
                  .Append(use.When).Append('|').Append(use.Known).Append((int)use.Kind).Append(use.Maybe).Append(use.Held).Append(use.Loose)
                  .Append(use.OverGame).Append(use.DebugMode).Append(use.SwitchedOff).Append('|')
                  .Append(use.TakesButtons == null ? "-" : string.Join(",", use.TakesButtons)).Append(use.TakesExactly).Append('|')
                  .Append(string.Join(",", use.StoppedBy ?? Combo.NoMods)).Append('|')
                  .Append(use.TakesMods == null ? "-" : string.Join(",", use.TakesMods)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Counts the table's versions: it goes up each time a different table is built.</summary>
        internal static int Version { get; private set; }

        /// <summary>Called by the patches when something they trust says the table changed.</summary>
        internal static void MarkDirty()
        {
            // Forced skips the half-second wait that a plain dirty mark has to sit out.
            forced = true;
        }

        /// <summary>
        /// Looks, about once a second, at what the game's buttons and the console's binds are
        /// bound to now, and at once when a rebinding has just ended.
        /// </summary>
        internal static void Watch()
        {
            bool rebinding = ZInput.s_IsRebindActive;
            // A rebinding is caught on its falling edge, so the map follows the new key at once
            // instead of waiting for the once-a-second look.
            if (rebindSeen && !rebinding) // a rebinding has just ended
            {
                dirty = hintsDirty = true;
            }
            rebindSeen = rebinding;

            // Reading the game's buttons and the console's binds is kept to once a second.
            if (Time.unscaledTime < nextLook)
            {
                return;
            }
            nextLook = Time.unscaledTime + 1f;

            string binds = BindsNow();
            // The first look always differs from the null seen value, so it marks both the table
            // and the hints dirty once.
            if (binds != bindsSeen)
            {
                bindsSeen = binds;
                dirty = hintsDirty = true;
            }
        }

        private static string BindsNow()
        {
            StringBuilder sb = new StringBuilder();
            // When the game can't be asked, an empty list stands in, so only the console binds go
            // into the text.
            foreach (KeyValuePair<string, string> button in Reach.GameButtons() ?? new List<KeyValuePair<string, string>>())
            {
                sb.Append(button.Key).Append('=').Append(button.Value).Append(';');
            }
            foreach (KeyValuePair<KeyCode, List<string>> bind in Reach.ConsoleBinds())
            {
                // The key is written as its number, so a renamed enum member does not read as a
                // change.
                sb.Append((int)bind.Key).Append(':').Append(string.Join("|", bind.Value)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Debug mode on, with the console's cheats enabled.
        /// </summary>
        private static bool DebugModeOn()
        {
            try
            {
                // Any exception while asking the game counts as debug mode off, so the table
                // getter never throws from here.
                return Player.m_debugMode && Console.instance != null && Console.instance.IsCheatsEnabled();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the watches off the config files and throws away the table and the hints.
        /// </summary>
        internal static void Forget()
        {
            // Both pairs of handlers are taken off every file, since a file was given only one of
            // them and removing one it never had does nothing.
            foreach (ConfigFile file in watched)
            {
                file.SettingChanged -= SettingChanged;
                file.ConfigReloaded -= Reloaded;
                file.SettingChanged -= PackSettingChanged;
                file.ConfigReloaded -= PackReloaded;
            }
            watched.Clear();
            // With table null, the next read of Table builds it again whatever the signature was.
            table = null;
            dirty = hintsDirty = true;
            candidates = new List<Hints.Candidate>();
            // A null signature makes the next hints read take its result and raise HintsVersion.
            hintsSignature = null;
        }

        private static void SettingChanged(object sender, SettingChangedEventArgs args)
        {
            dirty = true;
        }

        private static void Reloaded(object sender, EventArgs args)
        {
            dirty = true;
        }

        private static void PackSettingChanged(object sender, SettingChangedEventArgs args)
        {
            dirty = hintsDirty = true;
        }

        private static void PackReloaded(object sender, EventArgs args)
        {
            dirty = hintsDirty = true;
        }

        private static readonly HashSet<ConfigFile> watched = new HashSet<ConfigFile>();

        /// <summary>One of Pack Settings' stop keys turned a module off (or on): the hints depend on that.</summary>
        internal static void WatchStopped()
        {
            // Checked at most once a second.
            if (Time.unscaledTime < nextStopLook)
            {
                return;
            }
            nextStopLook = Time.unscaledTime + 1f;
            int now = Reach.StoppedPackModuleCount();
            if (now != stoppedSeen)
            {
                // The first count only sets the baseline; stoppedSeen starts at -1 so that first
                // reading does not mark the hints dirty.
                if (stoppedSeen >= 0)
                {
                    hintsDirty = true;
                }
                stoppedSeen = now;
            }
        }

        /// <summary>
        /// What this setting is called, as whoever declared it said: DrareVex'
        /// TypeDrawer labels come from the entry's tags, whose exact type is private
        /// to that mod, so this reads whatever answers to the name.
        /// </summary>
        internal static string DisplayNameOf(ConfigEntryBase entry)
        {
            // A null entry, description or tag list is read as no tags, and the setting's own key
            // is used instead.
            foreach (object tag in entry?.Description?.Tags ?? Array.Empty<object>())
            {
                FieldInfo field = tag?.GetType().GetField("DispName", BindingFlags.Instance | BindingFlags.Public);
                // An empty DispName is passed over, as if the tag held no name.
                if (field?.GetValue(tag) is string name && name.Length > 0)
                {
                    return name;
                }
            }
            return entry?.Definition.Key ?? string.Empty;
        }

        /// <summary>
        /// The player's own "this matters only while…" sentences (<see cref="Whens"/>), after the known ones.
        /// </summary>
        internal static List<Whens.Line> WhenLines { get; private set; } = new List<Whens.Line>();

        private static string whensSeen;

        /// <summary>The sentences known for other mods' keys.</summary>
        private const string KnownWhens =
            "authorone.PlanBuild: Toggle = walking about/radial menu, hand another mod's build tool;"
            + "authorone.PlanBuild: Mirror = walking about/radial menu, hand another mod's build tool;"
            + "authorone.PlanBuild: ShiftModifier = walking about/radial menu, hand another mod's build tool;"
            + "authorone.PlanBuild: CtrlModifier = walking about/radial menu, hand another mod's build tool;"
            + "authorone.PlanBuild: AltModifier = walking about/radial menu, hand another mod's build tool;"
            + "authorone.PlanBuild: Blueprint Marketplace GUI toggle key = world | main menu | window PlanBuild's marketplace;"
            + "authortwo.PlantEasily: EnableModKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: EnableSnappingKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: ToggleAutoReplantKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: IncreaseXKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: IncreaseYKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: DecreaseXKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: DecreaseYKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: KeyboardModifierKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: GamepadModifierKey = world, hand the cultivator;"
            + "authortwo.PlantEasily: KeyboardHarvestModifierKey = world, at something to pick/a beehive;"
            + "com.authorthree.valheim.carturmappins: AutoPinningKey = world/inventory/map/menu;"
            + "AuthorFour.ForsakenPowersPlusRemastered: ForsakenPowerHotkey = anywhere;"
            + "AuthorFour.ForsakenPowersPlusRemastered: ResetPowerHotkey = anywhere;"
            + "com.AuthorFive.ValheimPerformanceOverhaul_WATER: Settings Menu Hotkey = anywhere;"
            + "com.AuthorFive.ValheimPerformanceOverhaul_WATER: Batch Hotkey = anywhere;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 1 = world;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 2 = world;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 3 = world;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 4 = world;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 5 = world;"
            + "authorsix.mods.equipmentandquickslots: Quick slot hotkey 6 = world;"
            + "authorsix.mods.equipmentandquickslots: Equipment Panel Drag Key = inventory;"
            + "_authorseven.ConfigurationManager: Show config manager = anywhere;"
            + "_authorseven.ConfigurationManager: Reset position and size = anywhere;"
            + "_authorseven.ConfigurationManager: Reset scale = anywhere;"
            + "authorseven.MyLittleUI: Link item modifier = inventory, over an item;"
            + "authorseven.MyLittleUI: Hold to inspect chat modifier = world";

        /// <summary>
        /// The known sentences with the player's own list after them.
        /// </summary>
        /// <remarks>
        /// A line of the player's list that does not take is logged once, each time the list changes.
        /// </remarks>
        private static List<Whens.Line> ReadWhens()
        {
            // A null list is read as empty, so it compares equal to an empty list already seen.
            string custom = Settings.WhensList.Value ?? string.Empty;
            List<string> notTaken = new List<string>();
            // The known lines are read first and the player's own are appended after them.
            List<Whens.Line> lines = Whens.ReadList(KnownWhens, null);
            lines.AddRange(Whens.ReadList(custom, notTaken));
            // Lines that don't take are logged only when the list's text changes, not on every
            // rebuild.
            if (custom != whensSeen)
            {
                whensSeen = custom;
                foreach (string line in notTaken)
                {
                    Module.Log?.LogWarning("\"Whens for other mods' keys\": " + line + ".");
                }
            }
            return lines;
        }

        /// <summary>
        /// Reads all the mods' configs, the game's buttons, the fixed keys and the console's binds.
        /// </summary>
        private static List<Use> ReadAll()
        {
            List<Use> uses = new List<Use>();
            // WhenLines is set before the settings are read, since ReadSettings passes it to every
            // setting it turns into a use.
            WhenLines = ReadWhens();
            HashSet<string> packModules = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> packValues = new Dictionary<string, string>(StringComparer.Ordinal);
            List<Use> settings = ReadSettings(packModules, false, packValues);
            uses.AddRange(settings);

            // The game's buttons, or their defaults when the game can't be asked
            List<KeyValuePair<string, string>> buttons = Reach.GameButtons() ?? GameKeys.Defaults().ToList();
            // What each button is bound to now, by default or by the player's own choosing
            Dictionary<string, Combo> boundKey = ButtonKeys(buttons);
            // The pack's buttons need the button map built just above, so this must come after
            // ButtonKeys.
            uses.AddRange(ModKeys.FromPackButtons(PackValue(packValues), PackModuleOn(packValues), ButtonKey(boundKey), false));
            foreach (KeyValuePair<string, string> button in buttons)
            {
                // These buttons are skipped only when the shortcuts are there; otherwise they
                // would be counted twice, once as a game button and once as a shortcut.
                if (Reach.ShortcutsThere && MovedByShortcuts(button.Key))
                {
                    continue; // the shortcuts are read instead
                }
                // A button the game doesn't know is tried as a Jotunn button, which looks at the
                // settings already read to find its mod.
                Use use = GameKeys.FromButton(button.Key, button.Value)
                    ?? ModKeys.FromJotunnButton(button.Key, button.Value, PluginName, settings);
                if (use != null)
                {
                    uses.Add(use);
                }
            }

            uses.AddRange(GameKeys.FixedKeys(Reach.ShortcutsThere));

            // The console's own binds: they are in no config, so they must be asked for
            foreach (KeyValuePair<KeyCode, List<string>> bind in Reach.ConsoleBinds())
            {
                Use use = ModKeys.FromConsoleBind(bind.Key, bind.Value);
                if (use != null)
                {
                    uses.Add(use);
                }
            }

            // The fixed keys of the pack's modules that no setting declares
            uses.AddRange(ModKeys.PackFixed(packModules.Contains));

            // What the mods' own code asks for
            uses.AddRange(CodeScan.Uses());

            // When opening the key map is left to Bindrune, the pack's own OpenKey is taken off
            // the map so it does not clash with it.
            if (KeyMapWindow.LeftToBindrune)
            {
                uses.RemoveAll(use => use.OwnerId == "pack:Spare Keys" && use.Detail == "OpenKey");
            }
            return uses;
        }

        /// <summary>The game's buttons the shortcuts have moved: the console and the hotbar keys.</summary>
        private static bool MovedByShortcuts(string button)
        {
            // "Hotbar" followed by at most four characters matches the numbered hotbar buttons;
            // HotbarUse is the same length but is not one of them, so it is named apart.
            return button == "Console"
                || (button.StartsWith("Hotbar", StringComparison.Ordinal)
                    && button.Length <= 10
                    && button != "HotbarUse");
        }

        /// <summary>
        /// What a GUID's mod is called, from BepInEx's own records (null for a mod not loaded).
        /// </summary>
        private static string PluginName(string id)
        {
            return Chainloader.PluginInfos.TryGetValue(id, out PluginInfo info) ? info.Metadata.Name : null;
        }

        /// <summary>Counts the hints list's own versions, for those who draw it.</summary>
        internal static int HintsVersion { get; private set; }

        private static bool hintsDirty = true;
        /// <summary>
        /// Starts at float's lowest value, so the first read is never held back by the
        /// quarter-second wait.
        /// </summary>
        private static float hintsRead = -3.4028235E+38f;
        private static string hintsSignature;
        private static List<Hints.Candidate> candidates = new List<Hints.Candidate>();

        /// <summary>
        /// The hints' candidates, read again at most four times a second once something they
        /// depend on has changed.
        /// </summary>
        internal static List<Hints.Candidate> HintCandidates
        {
            get
            {
                // At most four reads a second, and only after something has marked the hints
                // dirty.
                if (hintsDirty && Time.unscaledTime - hintsRead >= 0.25f)
                {
                    hintsDirty = false;
                    hintsRead = Time.unscaledTime;
                    Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Only the pack's modules are read here; the module set is thrown away because
                    // only the values matter.
                    List<Use> uses = ReadSettings(new HashSet<string>(StringComparer.Ordinal), true, values);
                    Dictionary<string, Combo> bound = ButtonKeys(Reach.GameButtons() ?? GameKeys.Defaults().ToList());
                    HashSet<string> stopped = Reach.StoppedPackModules();
                    Func<string, bool> on = PackModuleOn(values);
                    // A module counts as running only if its setting switches it on and no stop
                    // key has stopped it.
                    Func<string, bool> running = module => on(module) && !stopped.Contains(module);
                    uses.AddRange(ModKeys.FromPackButtons(PackValue(values), running, ButtonKey(bound), true));
                    List<Hints.Candidate> found = Hints.Candidates(uses, PackValue(values), running, ButtonKey(bound), module => stopped.Contains(module));
                    string signature = Hints.Describe(found);
                    // HintsVersion moves only when the described result differs from the last one.
                    if (signature != hintsSignature)
                    {
                        hintsSignature = signature;
                        candidates = found;
                        HintsVersion++;
                    }
                }
                return candidates;
            }
        }

        /// <summary>
        /// What each of the game's buttons is bound to <i>now</i> (its default, or the
        /// player's own choosing).
        /// </summary>
        /// <param name="buttons">The game's buttons and the path each is bound to.</param>
        private static Dictionary<string, Combo> ButtonKeys(IEnumerable<KeyValuePair<string, string>> buttons)
        {
            Dictionary<string, Combo> bound = new Dictionary<string, Combo>(StringComparer.Ordinal);
            // The game's own buttons hold no modifier: the key is read from the path alone
            foreach (KeyValuePair<string, string> button in buttons)
            {
                int code = KeyCatalog.IdOfPath(button.Value);
                // The first entry for a button wins; a path with no known key (code below zero)
                // leaves the button out, and ButtonKey then answers None.
                if (code >= 0 && !bound.ContainsKey(button.Key))
                {
                    bound[button.Key] = new Combo(code, null);
                }
            }
            return bound;
        }

        /// <summary>The key a button is bound to now (<see cref="Combo.None"/> if it is not known).</summary>
        private static Func<string, Combo> ButtonKey(Dictionary<string, Combo> bound)
        {
            return button => bound.TryGetValue(button, out Combo key) ? key : Combo.None;
        }

        /// <summary>One of a module's settings, as its configuration holds it (null if it is not there: no guess).</summary>
        private static Func<string, string, string> PackValue(Dictionary<string, string> values)
        {
            // Module and key are joined with a newline, the same way ReadSettings fills the
            // values.
            return (module, key) => values.TryGetValue(module + "\n" + key, out string value) ? value : null;
        }

        /// <summary>Whether a module is switched on (a module with no switch is on).</summary>
        private static Func<string, bool> PackModuleOn(Dictionary<string, string> values)
        {
            // Only the exact text "false" counts as off; a missing switch or any other value means
            // on.
            return module => !values.TryGetValue(module + "\n" + "Enabled", out string value) || value != "false";
        }

        /// <summary>For <see cref="KeyMapWindow"/>'s binds, once saved: the hints are read again.</summary>
        internal static void MarkHintsDirty()
        {
            hintsDirty = true;
        }

        /// <summary>
        /// What the mods' settings say a key is used for: every setting that holds a key.
        /// </summary>
        private static List<Use> ReadSettings(HashSet<string> packModules, bool packOnly = false, Dictionary<string, string> values = null)
        {
            List<Use> uses = new List<Use>();
            var seen = new HashSet<ConfigFile>();
            // The sections of the pack's own config: a module loaded as its own plugin is read there
            BepInEx.PluginInfo own = Chainloader.PluginInfos.TryGetValue("obtetia.drarevex", out PluginInfo o) && o.Instance != null ? o : null;
            HashSet<string> packed = new HashSet<string>(StringComparer.Ordinal);
            if (own != null)
            {
                foreach (ConfigDefinition definition in own.Instance.Config.Keys)
                {
                    packed.Add(definition.Section);
                }
            }

            // A copy is iterated so that plugins added while reading can't break the loop.
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values.ToList())
            {
                ConfigFile config = info?.Instance != null ? info.Instance.Config : null;
                // Plugins that share one config file are read only once.
                if (config == null || !seen.Add(config))
                {
                    continue;
                }
                // Handlers are hooked once per file for the whole session; a pack config's changes
                // also mark the hints dirty.
                if (watched.Add(config))
                {
                    if ((info.Metadata.GUID ?? string.Empty).StartsWith("obtetia.", StringComparison.OrdinalIgnoreCase))
                    {
                        config.SettingChanged += PackSettingChanged;
                        config.ConfigReloaded += PackReloaded;
                    }
                    else
                    {
                        config.SettingChanged += SettingChanged;
                        config.ConfigReloaded += Reloaded;
                    }
                }
                string id = info.Metadata.GUID;
                string plugin = info.Metadata.Name;
                bool ourOwn = string.Equals(id, "obtetia.drarevex", StringComparison.OrdinalIgnoreCase);
                // A module that is also loaded as its own plugin is skipped when the pack's config
                // has a section by its name, so its keys are not counted twice.
                if (!ourOwn && ModKeys.PackModuleOf(id, plugin, null) != null && packed.Contains(plugin))
                {
                    continue; // the pack's own module: its settings are read in the pack's config
                }
                if (packOnly && !ourOwn && ModKeys.PackModuleOf(id, plugin, null) == null)
                {
                    continue; // only the pack's modules are asked for
                }
                foreach (ConfigDefinition definition in config.Keys.ToList())
                {
                    ConfigEntryBase entry = config[definition];
                    if (values != null)
                    {
                        string modOwner = ModKeys.PackModuleOf(id, plugin, definition.Section);
                        // The first value seen for a module's key wins; later duplicates are
                        // ignored.
                        if (modOwner != null && !values.ContainsKey(modOwner + "\n" + definition.Key))
                        {
                            values[modOwner + "\n" + definition.Key] = entry.GetSerializedValue();
                        }
                    }
                    string type = entry.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut"
                        : entry.SettingType == typeof(KeyCode) ? "KeyCode"
                        : entry.SettingType == typeof(string) ? "String"
                        : null;
                    if (type == null)
                    {
                        continue; // a toggle, a number, a colour: no key there
                    }
                    // A text setting counts only when its name looks like a key's.
                    if (type == "String" && !ModKeys.LooksLikeKeyName(definition.Key))
                    {
                        continue; // a text setting that does not look like a key
                    }
                    string packModule = ModKeys.PackModuleOf(id, plugin, definition.Section);
                    if (packModule != null)
                    {
                        packModules.Add(packModule);
                    }

                    var record = new SettingRecord
                    {
                        PluginId = id,
                        PluginName = plugin,
                        Section = definition.Section,
                        Key = definition.Key,
                        DisplayName = DisplayNameOf(entry),
                        Type = type,
                        Value = entry.GetSerializedValue(),
                        PackModule = packModule,
                        ModuleOn = packModule == null || ModuleOn(config, ourOwn ? packModule : ModuleSettingsGeneral),
                        Sibling = key => Value(config, definition.Section, key),
                        Elsewhere = (section, key) => Value(config, section, key)
                    };
                    Use use = ModKeys.FromSetting(record, out string unread, WhenLines);
                    // Keyed on plugin and definition, so each unreadable setting is logged only
                    // once for the whole session.
                    if (unread != null && loggedUnreadable.Add(id + "\n" + definition))
                    {
                        // Once per setting
                        Module.Log?.LogInfo(plugin + "'s setting \"" + record.DisplayName + "\" holds " + unread + ", a key the game can't read: left off the map.");
                    }
                    if (use != null)
                    {
                        uses.Add(use);
                    }
                }
            }
            return uses;
        }

        /// <summary>The settings whose unreadable key has already been logged.</summary>
        private static readonly HashSet<string> loggedUnreadable = new HashSet<string>();

        /// <summary>
        /// A setting's own use, read from its config file as a template (null if it holds no key).
        /// </summary>
        internal static Use SelfFor(ConfigEntryLike like)
        {
            ConfigEntryBase entry = like?.Entry;
            ConfigFile config = entry?.ConfigFile;
            if (config == null)
            {
                return null;
            }
            // Only these three types can hold a key; anything else gives no template.
            string type = entry.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut"
                : entry.SettingType == typeof(KeyCode) ? "KeyCode"
                : entry.SettingType == typeof(string) ? "String"
                : null;
            if (type == null)
            {
                return null;
            }
            ConfigDefinition definition = entry.Definition;
            bool ourOwn = string.Equals(like.PluginId, "obtetia.drarevex", StringComparison.OrdinalIgnoreCase);
            string packModule = ModKeys.PackModuleOf(like.PluginId, like.Plugin, definition.Section);
            var record = new SettingRecord
            {
                PluginId = like.PluginId,
                PluginName = like.Plugin,
                Section = definition.Section,
                Key = definition.Key,
                DisplayName = DisplayNameOf(entry),
                Type = type,
                Value = entry.GetSerializedValue(),
                PackModule = packModule,
                ModuleOn = packModule == null || ModuleOn(config, ourOwn ? packModule : ModuleSettingsGeneral),
                Sibling = key => Value(config, definition.Section, key),
                Elsewhere = (section, key) => Value(config, section, key)
            };
            return ModKeys.Template(record, WhenLines);
        }

        /// <summary>Whether a section's "Enabled" is not switched off</summary>
        private static bool ModuleOn(ConfigFile config, string section)
        {
            return Value(config, section, "Enabled") != "false";
        }

        /// <summary>The value a setting holds, as the file does (or null if it is not there)</summary>
        private static string Value(ConfigFile config, string section, string key)
        {
            var definition = new ConfigDefinition(section, key);
            return config.ContainsKey(definition) ? config[definition].GetSerializedValue() : null;
        }

        /// <summary>Writes the clashes to the log once, when the game's key map is first known</summary>
        internal static void LogClashesOnce()
        {
            // Waits until the game's input exists; from then on it runs only once, even when
            // logging is off.
            if (clashesLogged || ZInput.instance == null)
            {
                return;
            }
            clashesLogged = true;
            if (!Settings.LogClashes.Value)
            {
                return;
            }
            // Reading Table here may build it for the first time.
            List<KeyState> clashing = Table.Clashes();
            if (clashing.Count == 0)
            {
                Module.Log?.LogInfo("No clashes: no two things use the same key at once, as far as can be seen.");
                return;
            }
            var sb = new StringBuilder(clashing.Count + " " + (clashing.Count == 1 ? "clash" : "clashes") + ", as far as can be seen:");
            foreach (KeyState key in clashing)
            {
                sb.Append("\n  " + Combo.Describe(key.Key, key.Layer) + (key.Status == Status.MaybeClash ? " (maybe)" : string.Empty)
                    + ": " + Browse.Users(key, 10, true) + ". " + Browse.Why(key));
            }
            Module.Log?.LogInfo(sb.ToString());
        }

        private static bool clashesLogged;
        private const string ModuleSettingsGeneral = "General";
    }
}
