using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace MapViewRules
{
    /// <summary>
    /// What this mod takes out of Cartur's Map Pins, another mod, found by reflection when this one starts: whether
    /// it is installed, its trackers' drawing (Trackers.Draw) and the pins it keeps on boats, carts and tames, and its
    /// own setting that shrinks pins. Each part is optional; one not found is left out and named in the log.
    /// </summary>
    internal static class Cartur
    {
        /// <summary>Its plug-in id, which is also the Harmony id UpdatePinsPatch runs before.</summary>
        internal const string PluginGuid = "com.jekkle.valheim.carturmappins";
        private const string TrackersType = "Trackers";
        private const string TrackedPinsField = "Pins";
        private const string ShrinkSetting = "ShrinkPins";

        private static FieldInfo trackedPins;
        private static ConfigEntry<bool> shrinks;

        internal static bool Installed { get; private set; }

        /// <summary>Its method that moves the pins it keeps on boats, carts and tames; null where it isn't there.</summary>
        internal static MethodInfo TrackersDraw { get; private set; }

        internal static void Resolve(List<string> missingOptional)
        {
            Installed = Chainloader.PluginInfos.TryGetValue(PluginGuid, out PluginInfo info) && info != null;
            TrackersDraw = null;
            trackedPins = null;
            shrinks = null;
            if (!Installed) return;

            BaseUnityPlugin plugin = info.Instance;
            Type trackers = null;
            if (plugin != null)
                foreach (Type type in AccessTools.GetTypesFromAssembly(plugin.GetType().Assembly))
                    if (type.Name == TrackersType) { trackers = type; break; }
            TrackersDraw = trackers != null ? AccessTools.Method(trackers, "Draw") : null;
            FieldInfo pins = trackers != null ? AccessTools.Field(trackers, TrackedPinsField) : null;
            // Only a static list of the map's pins can be read without one of its objects.
            trackedPins = pins != null && pins.IsStatic && typeof(IEnumerable<Minimap.PinData>).IsAssignableFrom(pins.FieldType) ? pins : null;
            if (TrackersDraw == null || trackedPins == null)
                missingOptional.Add("Cartur's Map Pins' Trackers.Draw or Trackers.Pins (whenever a pin it keeps on a boat, cart or tame moves, every pin is drawn again, as without this mod)");

            if (plugin != null)
                foreach (ConfigDefinition setting in plugin.Config.Keys)
                    if (setting.Key == ShrinkSetting && plugin.Config[setting] is ConfigEntry<bool> found) { shrinks = found; break; }
            if (shrinks == null)
                missingOptional.Add("Cartur's Map Pins' setting " + ShrinkSetting + " (no warning when it shrinks pins as well as these rules)");
        }

        /// <summary>
        /// Puts the pins Cartur's Map Pins keeps on boats, carts and tames into <paramref name="into"/>, in place of what
        /// it held; false, and <paramref name="into"/> left alone, where they can't be read.
        /// </summary>
        internal static bool TrackedPins(List<Minimap.PinData> into)
        {
            if (trackedPins == null) return false;
            try
            {
                if (!(trackedPins.GetValue(null) is IEnumerable<Minimap.PinData> pins)) return false;
                into.Clear();
                into.AddRange(pins);
                return true;
            }
            catch (Exception)
            {
                // Its list changed while it was read: every pin is checked instead.
                into.Clear();
                return false;
            }
        }

        /// <summary>The warning to log where Cartur's Map Pins shrinks pins itself; null where it doesn't.</summary>
        internal static string StillShrinks()
        {
            if (shrinks == null || !shrinks.Value) return null;
            return "Cartur's Map Pins shrinks the map's pins as well (its setting " + shrinks.Definition.Section + " > " + ShrinkSetting +
                "), on top of the sizes and names of these rules: pins can be drawn smaller than either asks for. Turn that setting " +
                "off to let these rules alone size the pins.";
        }
    }
}
