using System;
using System.Collections.Generic;

namespace Terraformer.Trees;

/// <summary>
///     A player's picked tree per sapling, seeded from the remembered list, written back (debounced) whenever one
///     changes, and keyed by prefab name - instance ids do not survive a reload.
/// </summary>
internal static class TreeMemory
{
    private static readonly Dictionary<string, TreeChoice> Choices = [];

    /// <summary>
    /// dirty means a change is waiting; unsaved means the last save failed even though Value may
    /// already match.
    /// </summary>
    private static bool loaded, dirty, unsaved, warnedUnsaved;
    private static float changedAt;

    /// <summary>The remembered choice for a sapling, if any.</summary>
    internal static TreeChoice? Of(string? sapling) => sapling is not null && Choices.TryGetValue(sapling, out TreeChoice? choice) ? choice : null;

    internal static void SetTree(string? sapling, string tree, float now) => Change(sapling, now, c => c.Tree = tree);

    internal static void SetSize(string? sapling, float size, float now) => Change(sapling, now, c => c.Size = size);

    private static void Change(string? sapling, float now, Action<TreeChoice> change)
    {
        if (sapling is null)
        {
            return;
        }

        // A sapling gets its first choice object on its first change; a null name is ignored,
        // never stored.
        if (!Choices.TryGetValue(sapling, out TreeChoice? choice))
        {
            choice = new TreeChoice();
            Choices[sapling] = choice;
        }

        change(choice);
        dirty = true;
        changedAt = now;
    }

    /// <summary>Picks up where the last session left off, once per session.</summary>
    internal static void LoadOnce()
    {
        // Before the settings exist this is a no-op, and it is tried again on the next call; once
        // loaded it never reloads, so live changes aren't overwritten.
        if (loaded || TreeSettings.Remembered is null)
        {
            return;
        }

        loaded = true;

        foreach (KeyValuePair<string, TreeChoice> each in TreeChoice.Parse(TreeSettings.Remembered.Value))
        {
            Choices[each.Key] = each.Value;
        }
    }

    /// <summary>Writes the remembered list back a few seconds after the last change. A failed save is retried a few seconds later.</summary>
    internal static void WriteIfDue(float now, bool atOnce = false)
    {
        // Debounced: the list is written only once 3 seconds have passed since the last change,
        // unless atOnce asks for it now.
        if (!dirty || (!atOnce && now - changedAt < 3f) || TreeSettings.Remembered is null)
        {
            return;
        }

        dirty = false;
        string wanted = TreeChoice.Format(Choices);

        try
        {
            if (TreeSettings.Remembered.Value != wanted)
            {
                TreeSettings.Remembered.Value = wanted;
            }
            else if (unsaved)
            {
                TreeSettings.Remembered.ConfigFile.Save();
            }

            unsaved = false;
        }
        // ConfigFile.Save() can throw System.IO.IOException or UnauthorizedAccessException on a locked/offline folder.
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
            unsaved = true;
            dirty = true;
            // Resetting the time pushes the retry back by the same 3-second wait.
            changedAt = now; // try again a few seconds later
            if (!warnedUnsaved)
            {
                warnedUnsaved = true;
                Module.Log.LogWarning(
                    $"The remembered trees couldn't be saved just now ({error.Message}); trying again.");
            }
        }
    }
}
