using System.IO;
using DrareVex.ItemMarks;

namespace StoreStash;

/// <summary>
/// The favorite marks, and a one-time, read-only import of the HexQuickStackStorage favorites list.
/// </summary>
internal static class FavoriteMarks
{
    /// <summary>This mod's favorite marks on the panel's items, driven by its settings.</summary>
    internal static readonly MarkUser User = new MarkUser(
        "StoreStash",
        Favorites.List,
        0,
        () => Module.IsOn,
        Module.Guard,
        () => Settings.FavoriteModifier.Value,
        () => Settings.Borders.Value,
        () => Settings.BorderColor.Value,
        () => Settings.InChestWindows.Value,
        Toggled);

    private static bool importTried;

    /// <summary>Each frame, cheap: takes the Hex favorites in once when the mod's on and importing is allowed.</summary>
    internal static void Update()
    {
        if (importTried || !Module.IsOn || !Settings.ImportHex.Value) return;
        // Set before importing, so a failed import is never tried again this session.
        importTried = true;
        int taken = Favorites.ImportFromHex();
        if (taken >= 0)
        {
            Module.Log.LogInfo($"Took in {taken} favorites from {Favorites.HexFile} (read only; never again). " +
                               $"Your favorites: {Favorites.List.Count}, in {Path.GetFileName(Favorites.List.FilePath)}.");
        }
    }

    /// <summary>Takes this mod's favorite marks off the panel's items.</summary>
    internal static void Hide() => ItemMarks.HideBorders(User);

    /// <summary>The message after an item's favorite mark is toggled.</summary>
    private static void Toggled(ItemDrop.ItemData item, bool marked, bool saved)
    {
        var name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        Messages.TopLeft(!saved ? $"{name}: unchanged, your favorites file couldn't be saved (see the log)"
            : marked ? $"{name}: a favorite, it stays with you" : $"{name}: no longer a favorite");
    }
}
