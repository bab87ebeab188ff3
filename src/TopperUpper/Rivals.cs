using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TopperUpper;

// The installed mods that feed lights and stations themselves, read off the plugin registry. While one is there,
// Topper-Upper feeds none and puts nothing away from them; its loose-item pickup keeps working.
internal static class Rivals
{
    internal const string AutomaticFuel = "TastyChickenLegs.AutomaticFuel";
    internal const string LazyVikings = "blacks7ar.LazyVikings";

    private static readonly (string Guid, string Name)[] Known = new[]
    {
        (AutomaticFuel, "AutomaticFuel"),
        (LazyVikings, "LazyVikings"),
    };

    /// <summary>
    /// Holds display names, not plugin ids; Resolve rebuilds it on each call.
    /// </summary>
    internal static readonly List<string> Found = new List<string>();

    // True when a rival is installed
    internal static bool Any => Found.Count > 0;

    /// <summary>
    /// Set before Resolve runs, so a throw in it still leaves the look done.
    /// </summary>
    private static bool lookedAtFirstTurn;
    /// <summary>
    /// Kept across Resolve calls, so the warning shows once per session even if the rivals change.
    /// </summary>
    private static bool told;

    // One look, whenever the first pass runs (not at startup, which is before the plugins all run, and not every frame)
    internal static void AtFirstTurn()
    {
        if (lookedAtFirstTurn) return;
        lookedAtFirstTurn = true;
        Resolve();
    }

    internal static void Resolve()
    {
        Found.Clear();
        foreach ((string guid, string name) in Known)
        {
            // A registered plugin without a live instance counts as absent, so a mod that failed
            // to load does not switch feeding off.
            if (Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info) && info.Instance != null)
            { Found.Add(name); continue; }
        }
        if (Any && !told)
        {
            told = true;
            // With two rivals the text reads "A and B are"; with one, "A is".
            Module.Warn(string.Join(" and ", Found) + (Found.Count > 1 ? " are" : " is")
                + " installed and feeds lights and stations itself, so Topper-Upper feeds none and puts nothing away from them"
                + " (its loose-item pickup leaves what lies at their outputs too), so the two never feed the same thing."
                + " Its loose-item pickup works otherwise as set."
                + " Uninstall " + string.Join(" and ", Found) + " (or switch it off in the mod manager) to use Topper-Upper.");
        }
    }
}
