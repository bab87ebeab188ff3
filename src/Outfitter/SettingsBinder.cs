using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Kit;

namespace Outfitter;

/// <summary>Attaches the module's settings page in QoL Settings' style.</summary>
/// <remarks>
/// Settings take the orders of the tab from the top down, in the order they were bound, and
/// a setting bound while a part is open is folded with that part.
/// </remarks>
internal sealed class SettingsBinder
{
    /// <summary>
    /// Every header and setting goes through this, so their order in the window follows the order
    /// of the calls to this binder.
    /// </summary>
    private readonly ModuleSettings bound;

    // The bottom of the tab's order range.
    private readonly int bottom;

    // The order of the next header or switch.
    private int order;

    // The switch of the part currently being bound, and the settings under it.
    private ConfigEntry<bool> foldUnfolded;
    private List<ConfigEntryBase> foldSettings;

    /// <summary>
    /// Orders run downward from top to bottom, both ends included; top 100 and bottom 91 give ten
    /// orders.
    /// </summary>
    internal SettingsBinder(ModuleSettings settings, int top, int bottom)
    {
        bound = settings;
        order = top;
        this.bottom = bottom;
    }

    /// <summary>Starts a part: the switch above it, and what it folds.</summary>
    internal void BeginFold(string part)
    {
        // Parts do not nest: a second BeginFold before EndFold throws rather than losing the open
        // part.
        if (foldSettings is not null)
            throw new InvalidOperationException($"The section \"{part}\" was opened before the one before it was closed.");

        // The drawer is handed this list now and sees the settings added to it later by Add.
        List<ConfigEntryBase> settings = new List<ConfigEntryBase>();
        foldUnfolded = bound.Bind(part, "Unfolded", false, part, NextOrder(),
            "Opens and closes this part of the settings in the window. It changes nothing else.",
            null, FoldDrawer.For(part, settings));
        foldSettings = settings;
    }

    /// <summary>Ends a part.</summary>
    internal void EndFold()
    {
        if (foldSettings is null)
            throw new InvalidOperationException("A section was closed that was never opened.");

        // Only at the close is the switch tied to its settings, so a part left open is never
        // registered.
        Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));

        // Clearing both lets the next BeginFold pass its check and stops later settings joining
        // this part.
        foldUnfolded = null;
        foldSettings = null;
    }

    /// <summary>
    /// Binds a setting, saves it when it changes, and - being bound while a part is open -
    /// folds it with that part.
    /// </summary>
    internal ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description, AcceptableValueBase range = null, Action<ConfigEntryBase> drawer = null)
    {
        ConfigEntry<T> entry = bound.Bind(part, key, value, name, NextOrder(), description, range, drawer);

        // Every change, from the window or the file, goes to Settings.Changed.
        entry.SettingChanged += (_, _) => Settings.Changed();

        // A setting is folded with the part it was bound under.
        foldSettings?.Add(entry);

        Settings.All.Add(entry);

        return entry;
    }

    private int NextOrder()
    {
        // The check comes before the decrement, so bottom itself is still handed out; one call
        // past it throws.
        if (order < bottom)
            throw new InvalidOperationException($"Out of setting orders: this range ends at {bottom}.");

        // Post-decrement: the caller gets the current order and the next call gets one less.
        return order--;
    }
}
