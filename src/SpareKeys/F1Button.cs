using System;
using BepInEx.Configuration;
using UnityEngine;

namespace SpareKeys;

/// <summary>
/// The switch in F1 that turns the mod on or off, with a button beside it that opens the key map window.
/// If drawing it fails once, it shows as a plain switch from then on.
/// </summary>
internal static class F1Button
{
    /// <summary>
    /// Set once on the first failure and never cleared, so a failing draw is not retried every
    /// frame.
    /// </summary>
    private static bool broken;

    /// <summary>
    /// The F1 row. Off: a switch that says so. On: the switch and a button that shows the key map; the
    /// button is greyed where it cannot open the window (out of a world, or the mod off), and says why.
    /// </summary>
    internal static void Draw(ConfigEntryBase entry)
    {
        if (broken)
        {
            // The button failed earlier; this is a plain switch, which works.
            bool plain = entry.BoxedValue is true;
            bool chosen = GUILayout.Toggle(plain, "On");
            // Writes only when the value is not a bool or differs, so a redraw with no change
            // never sets the entry.
            if (entry.BoxedValue is not bool was || was != chosen)
                entry.BoxedValue = chosen;
            return;
        }
        bool placed = false;
        try
        {
            bool on = entry.BoxedValue is true;
            bool host = Module.IsOn && KeyMapWindow.InWorld;
            GUILayout.BeginHorizontal();
            // Marks that a horizontal group is open, so the catch knows whether it must close it.
            placed = true;
            bool now = GUILayout.Toggle(on, on ? "On" : "Off", GUILayout.Width(60));
            if (now != on)
            {
                entry.BoxedValue = now;
            }
            if (on)
            {
                bool was = GUI.enabled;
                // Greyed when the mod is off or out of a world, and kept greyed if something
                // outside had already greyed the GUI.
                GUI.enabled = was && host;
                if (GUILayout.Button(host
                                         ? "Show the key map"
                                         : Module.IsOn
                                             ? "Show the key map (in a world)"
                                             : "Show the key map (Spare Keys is off)",
                                     GUILayout.ExpandWidth(true)) &&
                    host)
                {
                    KeyMapWindow.RequestOpen();
                }
                GUI.enabled = was;
            }
            // Cleared before the group is closed, so a throw from EndHorizontal itself is not
            // followed by a second close.
            placed = false;
            GUILayout.EndHorizontal();
        }
        catch (ExitGUIException)
        {
            // Unity throws this to end the GUI pass on purpose; catching it here would break that,
            // and the switch would fall back for no fault.
            throw;
        }
        catch (Exception ex)
        {
            broken = true;
            if (placed)
            {
                try
                {
                    // Closes the group left open by the throw so the layout of the rows after it
                    // stays balanced; a failure here is swallowed.
                    GUILayout.EndHorizontal();
                }
                catch (Exception)
                {
                }
            }
            Module.Log?.LogWarning("The button in F1 failed (" + ex.GetType().Name + ": " + ex.Message +
                                   "); it shows as a plain switch from now on. The key to open the key map " +
                                   "still works.");
        }
    }
}
