using System;


using System.Reflection;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

using UnityEngine;

namespace DrareVex.ItemStands
{
    /// <summary>
    /// The seam between the marks and Item Stand Icons, its own release. When that plugin is loaded, its own settings (read from its BepInEx config, section "General") and its public "ShowsMarks" switch decide the look and the rule the stand marks follow; a view can also be given directly through Current.
    /// </summary>
    internal static class StandShare
    {
        /// <summary>Its own plugin.</summary>
        internal const string ModuleGuid = "obtetia.itemstandicons";

        // The keys of the plugin's own settings, in its own section.
        internal const string KeyEnabled = "Enabled";
        internal const string KeyShowMarks = "ShowMarks";
        internal const string KeyMarkWall = "MarkWallOnly";
        internal const string KeyMarkFlat = "MarkFlatOnly";
        internal const string KeyMarkBoth = "MarkBoth";
        internal const string KeyLook = "Look";
        internal const string KeyBothShape = "BothShape";
        internal const string KeyColour = "Colour";
        internal const string KeyOutline = "Outline";
        internal const string KeySize = "Size";
        internal const string KeyPlace = "Place";
        internal const string KeyNudgeRight = "NudgeRight";
        internal const string KeyNudgeUp = "NudgeUp";
        internal const string KeyHoldKey = "HoldKey";
        internal const string KeyRule = "Rule";
        internal const string KeyStands = "Stands";
        internal const string KeyOtherStands = "OtherStands";
        internal const string KeyMarkArmor = "MarkArmor";
        internal const string KeyArmorPlace = "ArmorPlace";
        internal const string KeyArmorNudgeRight = "ArmorNudgeRight";
        internal const string KeyArmorNudgeUp = "ArmorNudgeUp";
        internal const string KeyArmorStands = "ArmorStands";

        /// <summary>
        /// The change count Find last built the look and rule at; starting at -1 makes the first
        /// call build even when no setting has changed yet.
        /// </summary>
        private static int builtVersion = -1;

        // The plugin, found once through the chainloader, its settings, its show-marks switch, and what was last built from them. Null while the plugin isn't loaded.
        private static ConfigFile singleFile;

        private static BepInEx.BaseUnityPlugin singlePlugin;
        private static PropertyInfo singleShows;
        private static bool lookedForSingle;
        private static int singleVersion;
        private static StandLook singleLook;
        private static StandRule singleRule;
        private static StandView singleView;

        private static ConfigFile SingleFile()
        {
            // The chainloader is asked until the plugin is found; after that the same file, or
            // null, is returned without asking again.
            if (lookedForSingle)
            {
                return singleFile;
            }

            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(ModuleGuid, out info))
            {
                return null;
            }

            // Set only once the plugin is found, so the warning below and the event hook happen at
            // most once.
            lookedForSingle = true;
            singlePlugin = info?.Instance;
            singleFile = singlePlugin != null ? singlePlugin.Config : null;
            // The plugin's own show-marks switch: a public bool property, used to decide whether its look shows the marks.
            singleShows = singlePlugin?.GetType().GetProperty(ShowsMarksProperty, BindingFlags.Public | BindingFlags.Instance);
            // A property of another type is treated as absent, so GetValue below can only return a
            // bool or throw.
            if (singleShows != null && singleShows.PropertyType != typeof(bool))
            {
                singleShows = null;
            }
            // Without that property the marks are never shown in its look, and it says so (once).
            if (singlePlugin != null && singleShows == null)
            {
                StandFit.Warn?.Invoke("Item Stand Icons (its own release) has no public \"ShowsMarks\", so its switch can't be followed and \"AsItemStandIcons\" shows no marks; update it (\"Always\" shows them in its look without it).");
            }

            if (singleFile != null)
            {
                // Every setting change bumps the count, which makes Find rebuild the look and rule
                // on its next call.
                singleFile.SettingChanged += delegate { singleVersion++; };
            }

            return singleFile;
        }

        /// <summary>Its own plugin's switch to read: a public bool property.</summary>
        internal const string ShowsMarksProperty = "ShowsMarks";

        private static object Value(ConfigFile file, string key)
        {
            ConfigDefinition definition = new ConfigDefinition("General", key);
            // Only settings under "General" count; a missing key or entry gives null, which each
            // reader turns into its fallback.
            return file.ContainsKey(definition) ? file[definition]?.BoxedValue : null;
        }

        internal static Func<StandView> Current { get; set; }

        internal static StandView Find()
        {
            // A view given through Current wins over the plugin's settings, and the plugin isn't
            // looked up at all then.
            Func<StandView> current = Current;
            if (current != null)
            {
                return current();
            }
            ConfigFile single = SingleFile();
            if (single == null)
            {
                return null;
            }
            // Rebuilt only on a change, so the settings aren't read and built again every time; the change count is bumped by the settings event above.
            if (builtVersion != singleVersion || singleLook == null)
            {
                builtVersion = singleVersion;
                singleLook = LookFrom(key => Value(single, key));
                singleRule = RuleFrom(key => Value(single, key));
            }
            // Whether its look shows the marks, on its own switch; the view is kept while that, the look and the rule are all unchanged.
            bool showing;
            try
            {
                object flag = singleShows != null && singlePlugin != null ? singleShows.GetValue(singlePlugin) : null;
                // Any non-bool result, or a getter that throws, counts as not showing.
                showing = flag is bool ? (bool)flag : false;
            }
            catch (Exception)
            {
                showing = false;
            }
            // Keeping the same instance while nothing changed lets callers compare views by
            // reference.
            if (singleView == null || singleView.Showing != showing || !ReferenceEquals(singleView.Look, singleLook) || !ReferenceEquals(singleView.Rule, singleRule))
            {
                singleView = new StandView(showing, singleLook, singleRule);
            }
            return singleView;
        }

        /// <summary>
        /// The look from the given setting values; a value that is missing or of another type falls back to the default look's.
        /// </summary>
        internal static StandLook LookFrom(Func<string, object> value)
        {
            StandLook fallback = StandLook.Default;
            bool wall = Bool(value(KeyMarkWall), fallback.Wall);
            bool flat = Bool(value(KeyMarkFlat), fallback.Flat);
            bool both = Bool(value(KeyMarkBoth), fallback.Both);
            bool wood = Bool(value(KeyMarkArmor), fallback.Armor);
            MarkLook look = Choice(value(KeyLook), fallback.Look);
            BothShape bothShape = Choice(value(KeyBothShape), fallback.BothShape);
            // The setting is read twice here; a value that isn't a Color falls back to the default
            // look's colour.
            Color colour = value(KeyColour) is Color ? (Color)value(KeyColour) : fallback.Colour;
            bool outline = Bool(value(KeyOutline), fallback.Outline);
            float size = Number(value(KeySize), fallback.Size);
            MarkPlace place = Choice(value(KeyPlace), fallback.Place);
            // The nudges default to zero rather than to the default look.
            float right = Number(value(KeyNudgeRight), 0f);
            float up = Number(value(KeyNudgeUp), 0f);
            MarkPlace armorPlace = Choice(value(KeyArmorPlace), fallback.ArmorPlace);
            float armorRight = Number(value(KeyArmorNudgeRight), 0f);
            float armorUp = Number(value(KeyArmorNudgeUp), 0f);
            return new StandLook(wall, flat, both, wood, look, bothShape, colour, outline, size, place, right, up, armorPlace, armorRight, armorUp);
        }

        /// <summary>The same, for which stands the marks may put their own look on (the item stand's own prefab name, and whether another mod's stand counts).</summary>
        internal static StandRule RuleFrom(Func<string, object> value)
        {
            // Any rule other than GameCheck gives false; a missing Stands or ArmorStands setting
            // gives the given name lists.
            return new StandRule(
                Choice(value(KeyRule), StandCheck.GameCheck) == StandCheck.GameCheck,
                value(KeyStands) as string ?? "itemstand, itemstandh",
                Bool(value(KeyOtherStands), false),
                value(KeyArmorStands) as string ?? "ArmorStand");
        }

        // A setting that isn't a keyboard shortcut counts as held.
        internal static bool KeyHeld(object setting)
        {
            return !(setting is KeyboardShortcut) || KeyHeld((KeyboardShortcut)setting);
        }

        internal static bool KeyHeld(KeyboardShortcut key)
        {
            // A shortcut with no main key counts as held, so an empty binding never blocks.
            if (key.MainKey == KeyCode.None)
            {
                return true;
            }
            if (!ZInput.GetKey(key.MainKey, false))
            {
                return false;
            }
            // Every modifier must also be held; extra keys held beyond them don't matter.
            foreach (KeyCode modifier in key.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Bool(object value, bool fallback)
        {
            return value is bool ? (bool)value : fallback;
        }

        private static float Number(object value, float fallback)
        {
            // Ints and doubles are widened or narrowed to float; anything else, including null,
            // gives the fallback.
            return value is float ? (float)value : value is int ? (int)value : value is double ? (float)(double)value : fallback;
        }

        private static T Choice<T>(object value, T fallback) where T : struct
        {
            T parsed;
            // Parsing goes through the value's text, so an enum of the plugin's own type with
            // matching names maps across, and a string setting does too.
            return value != null && Enum.TryParse(value.ToString(), out parsed) ? parsed : fallback;
        }
    }
}
