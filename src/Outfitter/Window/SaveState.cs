using System;

namespace Outfitter.Window;

/// <summary>What the save buttons are worked out from: the list's state, the open loadout and the highlights.</summary>
internal sealed class SaveState
{
    internal bool Writable;
    internal string WhyNotWritable;
    internal bool Full;
    internal string FullWords;
    /// <summary>The open loadout's name, or null.</summary>
    internal string Open;
    /// <summary>The highlight key in words, or null with none set.</summary>
    internal string KeyWords;
    /// <summary>The game inventory's pick key in words, or null.</summary>
    internal string PickKeyWords;
    internal int LoadoutHighlights;
    /// <summary>Whether the settings save only the picked cells.</summary>
    internal bool SavesPicks;
    internal int Picks;
}

/// <summary>How a save button shows: whether it acts, whether it is lit, and its hover words.</summary>
internal sealed class SaveButton
{
    internal bool Acts;
    internal bool Lit;
    internal string Words;
}

/// <summary>What a save from the inventory takes.</summary>
internal enum InventoryTake { Everything, Picked }

/// <summary>What a click on a cell does.</summary>
internal enum CellClick { Nothing, Clear, ClearAndEdit, Highlight, PickedOnlyByKey }

/// <summary>Which highlights a click clears.</summary>
[Flags]
internal enum Cleared { None = 0, Loadout = 1, Inventory = 2 }

/// <summary>How wide the window's canvas content is.</summary>
internal static class WindowSizes
{
    /// <summary>The window's width, and the panel's beside it when one shows.</summary>
    internal static float ContentWidth(float width, bool besides, float panel) => width + (besides ? panel : 0f);
}
