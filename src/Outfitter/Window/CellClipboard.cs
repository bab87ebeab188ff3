using System;
using System.Collections.Generic;
using Outfitter.Loadouts;

namespace Outfitter.Window;

/// <summary>
/// Outfitter's own clipboard of loadout cells: items copied from a loadout's or the inventory's highlighted cells,
/// pasted into a loadout each into its own cell when free, else the first free one, all or nothing.
/// </summary>
internal static class CellClipboard
{
    private static readonly List<LoadoutItem> held = new List<LoadoutItem>();

    internal static int Count => held.Count;

    /// <summary>Goes up with every copy.</summary>
    internal static int Version { get; private set; }

    /// <summary>Where the items were copied from, in words.</summary>
    internal static string From { get; private set; } = string.Empty;

    /// <summary>Copies of what is held.</summary>
    internal static List<LoadoutItem> Items() => held.ConvertAll(item => item.Clone());

    internal static void Set(IEnumerable<LoadoutItem> items, string from)
    {
        held.Clear();
        foreach (LoadoutItem item in items) held.Add(item.Clone());
        From = from ?? string.Empty;
        Version++;
    }

    /// <summary>Copies of the loadout's items whose cells are among <paramref name="cells"/>, in the loadout's order.</summary>
    internal static List<LoadoutItem> FromLoadout(Loadout loadout, GridShape shape, ICollection<Vector2i> cells)
    {
        List<LoadoutItem> items = new List<LoadoutItem>();
        if (loadout == null || shape == null || cells == null) return items;
        foreach (LoadoutItem item in loadout.Items)
            if (Places.CellFor(item, shape, out int x, out int y) && cells.Contains(new Vector2i(x, y))) items.Add(item.Clone());
        return items;
    }

    /// <summary>
    /// The loadout with the items put in: each in its own cell when that is free and takes it, else in the first
    /// free cell that takes it. Null, with why, when not all of them fit.
    /// </summary>
    internal static Loadout Paste(Loadout loadout, GridShape shape, List<LoadoutItem> items, Func<string, ItemDrop.ItemData> template, out string why)
    {
        why = null;
        if (loadout == null || shape == null || items == null || items.Count == 0) return null;
        Loadout pasted = loadout.Clone();
        int foods = pasted.FoodSlots;
        foreach (LoadoutItem copied in items)
        {
            LoadoutItem item = copied.Clone();
            ItemDrop.ItemData made = item.Food == null && template != null ? template(item.Prefab) : null;
            ItemDrop.ItemData.ItemType type = item.Food != null ? ItemDrop.ItemData.ItemType.Consumable
                : made != null ? made.m_shared.m_itemType : ItemDrop.ItemData.ItemType.Misc;
            if (pasted.Items.Count >= 128) { why = "A loadout holds at most 128 items: not all of them fit."; return null; }
            if (item.Food != null && ++foods > 16) { why = "A loadout holds at most 16 food slots: not all of them fit."; return null; }
            if (!Places.CellFor(item, shape, out int x, out int y) || LoadoutEdit.At(pasted, shape, x, y) != null || !LoadoutEdit.Takes(shape, x, y, type))
            {
                if (!FirstFree(pasted, shape, type, out x, out y))
                {
                    why = "There's no free cell in " + loadout.Name + " for all " + items.Count + " of them: nothing was pasted.";
                    return null;
                }
            }
            Places.Of(x, y, shape, item);
            Wear(pasted, shape, x, y, item, item.Worn != WornAs.None, type);
            pasted.Items.Add(item);
        }
        return pasted;
    }

    /// <summary>
    /// The loadout with this very item (its maker and data too) in the cell, in place of what was there; worn as
    /// it was, or, with <paramref name="wear"/>, where its place is free.
    /// </summary>
    internal static Loadout PutExact(Loadout loadout, GridShape shape, int x, int y, LoadoutItem item, Func<string, ItemDrop.ItemData> template,
        bool wear, out string why)
    {
        why = null;
        if (loadout == null || shape == null || item == null) return null;
        ItemDrop.ItemData made = template != null ? template(item.Prefab) : null;
        if (made == null) { why = "That item isn't in this game."; return null; }
        ItemDrop.ItemData.ItemType type = made.m_shared.m_itemType;
        if (!LoadoutEdit.Takes(shape, x, y, type))
        {
            why = shape.SlotAt(x, y) != null ? "The " + shape.SlotAt(x, y) + " slot doesn't take that." : "There's no cell there.";
            return null;
        }
        Loadout put = loadout.Clone();
        LoadoutItem there = LoadoutEdit.At(put, shape, x, y);
        if (there != null) put.Items.Remove(there);
        if (put.Items.Count >= 128) { why = "A loadout holds at most 128 items."; return null; }
        LoadoutItem copy = item.Clone();
        copy.Food = null;
        Places.Of(x, y, shape, copy);
        Wear(put, shape, x, y, copy, wear, type);
        put.Items.Add(copy);
        return put;
    }

    /// <summary>
    /// How an item put in a cell is worn: a gear slot wears its place, taking it off others outside the slots; else
    /// it is worn (as saved, or where its place is free) only when nothing else is worn there.
    /// </summary>
    private static void Wear(Loadout loadout, GridShape shape, int x, int y, LoadoutItem item, bool wear, ItemDrop.ItemData.ItemType type)
    {
        WornAs slot = LoadoutEdit.SlotWears(shape, x, y);
        if (slot != WornAs.None)
        {
            LoadoutEdit.Unwear(loadout, shape, slot, keepSlot: true);
            item.Worn = slot;
            return;
        }
        bool displayed = item.Displayed;
        if (!wear || item.Food != null)
        {
            item.Worn = WornAs.None;
        }
        else if (item.Worn != WornAs.None)
        {
            if (loadout.Items.Exists(other => other.Worn == item.Worn)) item.Worn = WornAs.None;
        }
        else
        {
            item.Worn = LoadoutEdit.FreeWear(loadout, type, out LoadoutItem torch);
            if (torch != null) torch.Worn = WornAs.LeftHand;
        }
        if (item.Shown.HasValue) LoadoutEdit.KeepDisplayed(item, displayed);
    }

    /// <summary>The first free cell that takes the type: the rows from the top, each from the left, then the slots.</summary>
    private static bool FirstFree(Loadout loadout, GridShape shape, ItemDrop.ItemData.ItemType type, out int x, out int y)
    {
        for (y = 0; y < shape.Height; y++)
            for (x = 0; x < shape.Width; x++)
                if (shape.Usable(x, y) && LoadoutEdit.At(loadout, shape, x, y) == null && LoadoutEdit.Takes(shape, x, y, type)) return true;
        x = y = -1;
        return false;
    }
}
