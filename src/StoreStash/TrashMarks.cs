using System.IO;
using UnityEngine;
using HarmonyLib;
using DrareVex.ItemMarks;

namespace StoreStash;

/// <summary>
/// The trash marks, and a one-time, read-only import of the HexQuickStackStorage junk list.
/// </summary>
internal static class TrashMarks
{
    internal const string HexFile = "HexQuickStackStorage.junk.txt";

    /// <summary>
    /// The list of kinds marked as trash.
    /// </summary>
    internal static readonly MarkList List = new MarkList(
        "trash",
        "trash marks, the items StoreStash's trash can deletes from your inventory (never from the hotbar, never what you wear, never a favorite).");

    /// <summary>This mod's marks on the panel's items, driven by its settings.</summary>
    internal static readonly MarkUser User = new MarkUser(
        "StoreStash",
        List,
        1,
        () => Module.IsOn && TrashSettings.On.Value,
        Module.Guard,
        () => TrashSettings.Modifier.Value,
        () => TrashSettings.Borders.Value,
        () => TrashSettings.BorderColor.Value,
        () => TrashSettings.InChestWindows.Value,
        Toggled);

    private static bool importTried;

    /// <summary>
    /// Each frame, cheap: takes the junk list in once when the mod's on and importing is allowed (read only, never
    /// written, never tried again).
    /// </summary>
    internal static void Update()
    {
        if (importTried || !Module.IsOn || !TrashSettings.On.Value || !TrashSettings.ImportHex.Value) return;
        // The flag is set before importing, so a failed or throwing import is never tried again
        // this session.
        importTried = true;
        var taken = List.Import(Path.Combine(MarkList.Folder(), HexFile), HexFile);
        // A negative result means the file wasn't taken in, and nothing is logged.
        if (taken >= 0)
        {
            Module.Log.LogInfo($"Took in {taken} trash marks from {HexFile} (read only; never again). " +
                               $"Your trash marks: {List.Count}, in {Path.GetFileName(List.FilePath)}.");
        }
    }

    /// <summary>Takes this mod's marks off the panel's items.</summary>
    internal static void Hide() => DrareVex.ItemMarks.ItemMarks.HideBorders(User);

    /// <summary>The message after an item's trash mark is toggled.</summary>
    private static void Toggled(ItemDrop.ItemData item, bool marked, bool saved)
    {
        var prose = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        Messages.TopLeft(ToggledText(prose, marked, saved, Favorites.IsFavorite(item)));
    }

    /// <summary>The message after an item's trash mark is toggled; the favorite note when a marked kind is one.</summary>
    internal static string ToggledText(string name, bool marked, bool saved, bool favorite)
    {
        if (!saved) return $"{name}: unchanged, your trash marks file couldn't be saved (see the log)";
        if (!marked) return $"{name}: no longer trash";
        // A favorite can be marked as trash, but the message says the can will still keep it, just
        // as Classify keeps favorites.
        return favorite ? $"{name}: marked as trash, but it's a favorite, so the trash can keeps it" : $"{name}: marked as trash";
    }
}
