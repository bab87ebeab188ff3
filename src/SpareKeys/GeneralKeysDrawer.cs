using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SpareKeys;

/// <summary>
/// How F1 shows the general keybindings setting: the text box holding what is left out, then one tick
/// per general keybinding bound now, sorted by module (tick to keep, untick to leave out).
/// </summary>
/// <remarks>
/// If drawing the list fails once, it shows as the plain text box from then on, which still works.
/// </remarks>
internal static class GeneralKeysDrawer
{
    /// <summary>The keybindings the list shows, gathered on the layout pass and kept for the ticks.</summary>
    private static List<Hints.Candidate> shown = new();

    /// <summary>
    /// Set once on the first failure and never cleared; from then on only the text box is drawn.
    /// </summary>
    private static bool broken;

    /// <summary>The general keybindings row: the text box it has always shown, then the list.</summary>
    internal static void Draw(ConfigEntryBase entry)
    {
        // A value that is not a string reads as empty, so the text box and the list work on "".
        string text = entry.BoxedValue as string ?? string.Empty;
        if (broken)
        {
            string now = GUILayout.TextField(text, GUILayout.ExpandWidth(true));
            if (now != text) entry.BoxedValue = now;
            return;
        }
        bool open = false;
        try
        {
            //The keybindings are gathered on the layout pass, so the layout and the repaint that follows
            //draw the same rows.
            if (Event.current is { type: EventType.Layout })
            {
                //Only keybindings that apply anywhere, by module and then in their own order.
                shown = Module.IsOn
                            ? Collector.HintCandidates.Where(candidate => candidate.Anywhere)
                                       .OrderBy(candidate => candidate.Module, StringComparer.OrdinalIgnoreCase)
                                       .ThenBy(candidate => candidate.Order).ToList()
                            : new List<Hints.Candidate>();
            }
            GUILayout.BeginVertical();
            open = true;
            //The text box with what is left out.
            string now = GUILayout.TextField(text, GUILayout.ExpandWidth(true));
            // The new text is used for the list at once, so the ticks below match what was typed
            // this frame.
            if (now != text) { entry.BoxedValue = now; text = now; }
            if (shown.Count == 0)
            {
                GUILayout.Label(Module.IsOn
                                    ? "No general keybindings are bound now."
                                    : "Spare Keys is off: its list shows when it's on.");
            }
            // Parsed once for all the ticks, and parsed again only after a tick changes the text.
            List<Hints.LeftOutEntry> taken = Hints.ReadLeftOut(text);
            foreach (Hints.Candidate candidate in shown)
            {
                //A tick is a keybinding that is kept; no tick is one that is left out.
                bool wanted = !Hints.IsLeftOut(candidate, taken);
                string key = string.Join(" + ", Hints.ShortNames(candidate.Combo));
                // Shows when a keybinding is left out through its whole module rather than on its
                // own.
                string whole = Hints.LeftOutByModule(candidate, taken) ? " (left out with all of " + candidate.Module + ")" : string.Empty;
                bool tick = GUILayout.Toggle(wanted, " " + candidate.Module + ": " + candidate.Words(HintTool.None) + " (" + key + ")" + whole);
                if (tick != wanted)
                {
                    // Untick leaves the keybinding out, tick keeps it; the text is rebuilt and
                    // written back at once so the next rows read the new state.
                    text = Hints.Toggle(text, candidate, !tick, shown);
                    entry.BoxedValue = text;
                    taken = Hints.ReadLeftOut(text);
                }
            }
            open = false;
            GUILayout.EndVertical();
        }
        catch (ExitGUIException)
        {
            throw;
        }
        catch (Exception ex)
        {
            broken = true;
            // Closes the vertical group left open by the throw so the rest of F1 lays out; a
            // failure while closing is swallowed.
            if (open)
            {
                try
                {
                    GUILayout.EndVertical();
                }
                catch (Exception)
                {
                }
            }
            Module.Log?.LogWarning("The list of general keybindings in F1 failed (" + ex.GetType().Name + ": " + ex.Message +
                                   "); it shows as a plain text box from now on, which works the same.");
        }
    }
}
