using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using DrareVex.Kit;
using UnityEngine;

namespace MapViewRules
{
    // This mod's general settings, the override list waiting for the settings
    // window to close, and the one-time carry of settings from before icons and
    // names were apart.
    internal static class Settings
    {
        private static BepInEx.BaseUnityPlugin manager;
        private static PropertyInfo managerWindowOpen;
        private static bool lookedForManager;
        /// <summary>
        /// The GUIDs of ConfigurationManager builds whose window Tick waits on; tried in order.
        /// </summary>
        private static readonly string[] ManagerGuids =
        {
            "_shudnal.ConfigurationManager",
            "com.bepis.bepinex.configurationmanager",
        };

        internal static ConfigEntry<bool> Enabled { get; private set; }
        // Whether both maps draw a corner's readout of their zoom (ZoomReadout).
        internal static ConfigEntry<bool> ZoomReadout { get; private set; }
        internal static ConfigEntry<Corner> ReadoutCornerLarge { get; private set; }
        internal static ConfigEntry<Corner> ReadoutCornerMinimap { get; private set; }
        internal static ConfigEntry<bool> NameUnderPointer { get; private set; }
        internal static ConfigEntry<FriendsMapShows> FriendsMap { get; private set; }
        internal static ConfigEntry<string> Overrides { get; private set; }
        internal static ConfigEntry<float> PinRedrawPixels { get; private set; }
        internal static ConfigEntry<float> MovingPinStep { get; private set; }

        // The override list out of the box.
        internal const string DefaultOverrides = "Cloudberry,Lox,Boar,Wolf";

        // The rules' version this mod writes (CarryOverOnce).
        private const int RulesNow = 2;

        private static ModuleSettings bound;

        // Binds the general settings, then the rule sections (Sections), then the
        // rules' version.
        internal static void Bind(ModuleSettings settings)
        {
            Enabled = settings.Enabled;
            ZoomReadout = settings.Bind("General", "ZoomReadout", false, "Zoom readout", 90,
                "Shows the map's zoom in a corner of the large map and of the minimap, as you zoom: 0 fully zoomed in, 100 fully out, the same numbers " +
                    "every zoom setting of this mod takes. Find the zoom you like, then type its number in, or press the button beside the setting.");
            ReadoutCornerLarge = settings.Bind("General", "ReadoutCornerLargeMap", Corner.TopLeft, "Readout corner, large map", 89,
                "Which corner of the large map the zoom readout sits in.");
            ReadoutCornerMinimap = settings.Bind("General", "ReadoutCornerMinimap", Corner.BottomLeft, "Readout corner, minimap", 88,
                "Which corner of the minimap the zoom readout sits in.");
            NameUnderPointer = settings.Bind("General", "NameUnderPointer", true, "Name under the pointer", 80,
                "On the large map, a pin whose name these rules hide shows its name while the pointer is over it, so no pin is ever unnamed. Off: hidden names stay hidden.");
            FriendsMap = settings.Bind("General", "FriendsMap", FriendsMapShows.Everything, "Friends' map", 75,
                "What both maps draw of the map your friends gave you through a cartography table. Everything: as the game draws it. ExploredGroundOnly: their explored ground, and " +
                    "none of the pins they placed by hand (every pin drawn with one of Cartur's Map Pins' icons still shows). PinsOnly: their pins, and none of their explored ground. " +
                    "Only what is drawn changes: nothing is deleted, and a table shares everything as before. A pin you clicked to keep is yours. The game's own shared-map checkbox " +
                    "on the large map still hides both.");
            PinRedrawPixels = settings.Bind("General", "PinRedrawPixels", 4f, "Redraw all pins after the map moves (pixels)", 73,
                "While you move, the game draws every pin on the map again at every frame, which costs frame rate when the map holds many pins. This " +
                    "mod slides the drawn pins along with the map instead, as smoothly as the game moves them, and draws them all again only once the map " +
                    "has moved this many pixels on your screen, and once more when you stop: a pin coming into view at the map's edge shows up at most this " +
                    "far late. Pins that move by themselves follow the next setting. Zooming, opening or closing the map, a pin " +
                    "added or removed, and pings still redraw them all at once. 0 draws them all at every frame, as the game does.",
                new AcceptableValueRange<float>(0f, 10f));
            // A file still holding 2 gets this version's default of 4.
            settings.MovedDefault(PinRedrawPixels, 2f, 2);
            MovingPinStep = settings.Bind("General", "MovingPinStepPixels", 1f, "Pins that move by themselves step (pixels)", 72,
                "A boat's, cart's or tame's pin (Cartur's Map Pins) or another player's is moved once it has moved this far on your screen, without every " +
                    "pin on the map being drawn again. Small values keep it smooth and cost next to nothing. 0 moves it every time it moves. Applies while " +
                    "\"Redraw all pins after the map moves\" is above 0.",
                new AcceptableValueRange<float>(0f, 10f));
            Overrides = settings.Bind("General", "Overrides", DefaultOverrides, "Pins with their own rules", 70,
                "Kinds or pin names that get a section of rules of their own, apart from their group or category, separated by commas: a kind as Cartur's Map Pins names it " +
                    "(Cloudberry, Raspberry, Tin) or a pin's name as the map shows it (Draugr Elite Spawner), in any word order and case. The list is read when this window " +
                    "closes: a section \"Override - <its words>\" is there, last under this heading, the next time it opens. The first name in the list that fits a pin wins. A name " +
                    "taken off the list stops applying, and its section goes at the next start; added back, it has its values again. Out of the box: " + DefaultOverrides + ".");
            // A file still holding the empty list gets DefaultOverrides.
            settings.MovedDefault(Overrides, string.Empty, 1);
            // A change draws every pin again, so an edit shows as soon as it's made.
            ZoomReadout.SettingChanged += delegate { Drawing.RequestRedraw(); };
            NameUnderPointer.SettingChanged += delegate { Drawing.RequestRedraw(); };
            FriendsMap.SettingChanged += delegate { Drawing.RequestRedraw(); };
            PinRedrawPixels.SettingChanged += delegate { Drawing.RequestRedraw(); };
            // An override list change is applied once it has settled and the settings
            // window is closed (Tick).
            Overrides.SettingChanged += delegate { overridesChangedAt = Time.realtimeSinceStartup; };
            // The rule sections bind after the general settings, since ApplyOverrides reads
            // Overrides.
            Sections.Bind(settings);
            bound = settings;
            // The settings' version, kept by the mod and not shown in the settings
            // window: CarryOverOnce.
            rulesVersion = settings.Bind("General", "RulesVersion", 1, "Rules version", 71,
                "Which version of this mod's rules the settings file holds (2: icons and names apart). Kept by the mod; not shown in the settings window.");
            // Hidden from the window; only CarryOverOnce writes it.
            ModuleSettings.HintsOf(rulesVersion).Browsable = false;
        }

        // Once, for settings from before icons and names were apart: every section's
        // large map names switch takes the value of its icons switch, and so do those
        // of override sections no longer in the list, which the settings file keeps as
        // orphaned entries. The rules' version in the settings file marks it done.
        private static ConfigEntry<int> rulesVersion;

        internal static void CarryOverOnce()
        {
            // A file without RulesVersion binds its default 1, so older settings are carried over;
            // one already at 2 is left.
            if (rulesVersion == null || rulesVersion.Value >= RulesNow)
            {
                return;
            }
            Sections.CarryOverShow();
            int carried = CarryOverUnlisted();
            // Written after carrying, so a failure before it leaves the carry to run again at the
            // next start.
            rulesVersion.Value = RulesNow;
            Module.Log.LogInfo("Settings from before Map View Rules 0.2.0: each section's \"Large map: names\" takes the value of its \"Large map: show\", now " +
                "\"Large map: icons\", so the maps look as they did" + (carried > 0 ? " (" + carried + " of them for names no longer in the override list)." : "."));
        }

        private static int CarryOverUnlisted()
        {
            // OrphanedEntries is read by reflection and may be absent; then only bound sections
            // are carried.
            PropertyInfo orphaned = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            System.Collections.Generic.Dictionary<ConfigDefinition, string> entries = orphaned != null
                ? orphaned.GetValue(rulesVersion.ConfigFile, null) as System.Collections.Generic.Dictionary<ConfigDefinition, string>
                : null;
            if (entries == null)
            {
                // No orphaned entries to be had: nothing to carry.
                return 0;
            }
            // Override sections' titles start with this, so their orphaned entries are found by
            // prefix.
            string overridePrefix = bound.SectionOf("Override - ");
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ConfigDefinition, string>> additions =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ConfigDefinition, string>>();
            foreach (System.Collections.Generic.KeyValuePair<ConfigDefinition, string> entry in entries)
            {
                if (entry.Key.Key != "LargeMapShow" || !entry.Key.Section.StartsWith(overridePrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                ConfigDefinition names = new ConfigDefinition(entry.Key.Section, "LargeMapNames");
                // A names entry already in the file is kept as it is.
                if (!entries.ContainsKey(names))
                {
                    additions.Add(new System.Collections.Generic.KeyValuePair<ConfigDefinition, string>(names, entry.Value));
                }
            }
            // Added after the loop, since entries can't change while it is being enumerated.
            foreach (System.Collections.Generic.KeyValuePair<ConfigDefinition, string> entry in additions)
            {
                entries[entry.Key] = entry.Value;
            }
            if (additions.Count > 0)
            {
                // Orphaned entries are saved with the file, so the names values reach the sections
                // when their names come back.
                rulesVersion.ConfigFile.Save();
            }
            return additions.Count;
        }

        // While the override list waits for the settings window to close (Tick),
        // realtimeSinceStartup when its last change was, -1 when nothing waits.
        private const float OverridesSettle = 2.5f;
        private static float overridesChangedAt = -1f;

        // Applies a waiting override list change at once.
        internal static void ApplyMovedOverrides()
        {
            if (overridesChangedAt < 0f)
            {
                return;
            }
            overridesChangedAt = -1f;
            Sections.ApplyOverrides();
        }

        // Applies a waiting override list change once it has settled for
        // OverridesSettle seconds and the settings window is closed.
        internal static void Tick()
        {
            // Both the settle time and a closed window are needed: a list being typed in an open
            // window waits.
            if (overridesChangedAt >= 0f && Time.realtimeSinceStartup - overridesChangedAt >= OverridesSettle && !ManagerWindowOpen())
            {
                overridesChangedAt = -1f;
                Sections.ApplyOverrides();
                // Pins take their sections at the next drawing.
                Drawing.RequestRedraw();
            }
        }

        // Whether ConfigurationManager's settings window is shown now: false when no
        // known build of it is there.
        private static bool ManagerWindowOpen()
        {
            // Looked up once; a manager loaded later isn't found.
            if (!lookedForManager)
            {
                lookedForManager = true;
                foreach (string guid in ManagerGuids)
                {
                    PluginInfo info;
                    if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Instance == null)
                    {
                        continue;
                    }
                    PropertyInfo window = info.Instance.GetType().GetProperty("DisplayingWindow", BindingFlags.Instance | BindingFlags.Public);
                    // Only a parameterless bool property is taken, so the cast below matches its
                    // type.
                    if (window != null && window.PropertyType == typeof(bool) && window.GetIndexParameters().Length == 0)
                    {
                        manager = info.Instance;
                        managerWindowOpen = window;
                        break;
                    }
                }
            }
            if (manager == null)
            {
                return false;
            }
            try
            {
                return (bool)managerWindowOpen.GetValue(manager, null);
            }
            catch (Exception)
            {   // its window can't be asked: carries on as if it isn't shown.
                return false;
            }
        }

    }
}
