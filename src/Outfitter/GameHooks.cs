/*
 * Looks up three private game fields by reflection and reads them later: the player's hidden hand
 * items and the inventory window's dragged object. Shape builds the player's grid from the
 * inventory's width and height and a visible row count from Eaqs, the player's "invrows" key or a
 * default of 4.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Outfitter.Loadouts;

namespace Outfitter;

/// <summary>
/// The game's reflected names, in one place: a renamed one shows in start-up's missing list.
/// </summary>
internal static class GameHooks
{
    private static FieldInfo hiddenRight;
    private static FieldInfo hiddenLeft;
    private static FieldInfo dragGo;

    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        hiddenRight = Field(typeof(Humanoid), "m_hiddenRightItem", typeof(ItemDrop.ItemData), missing);
        hiddenLeft = Field(typeof(Humanoid), "m_hiddenLeftItem", typeof(ItemDrop.ItemData), missing);
        dragGo = Field(typeof(InventoryGui), "m_dragGo", typeof(UnityEngine.GameObject), missing);
    }

    private static FieldInfo Field(System.Type type, string name, System.Type fieldType, List<string> missing)
    {
        FieldInfo found = AccessTools.Field(type, name);
        // A field found by name but with a different type counts as missing, so a changed type is
        // reported at start-up and not met at a cast later.
        if (found == null || found.FieldType != fieldType)
        {
            missing.Add(type.Name + "." + name);
            return null;
        }

        return found;
    }

    internal static ItemDrop.ItemData HiddenRight(Player player) => player != null
        ? (ItemDrop.ItemData)hiddenRight.GetValue(player)
        : null;

    internal static ItemDrop.ItemData HiddenLeft(Player player) => player != null
        ? (ItemDrop.ItemData)hiddenLeft.GetValue(player)
        : null;

    internal static bool Dragging()
    {
        InventoryGui gui = InventoryGui.instance;
        return gui != null && (UnityEngine.GameObject)dragGo.GetValue(gui) != null;
    }

    internal static GridShape Shape(Player player)
    {
        Inventory inventory = player.GetInventory();
        GridShape shape = new()
        {
            Width = inventory.GetWidth(),
            Height = inventory.GetHeight(),
        };

        // Minus one means no answer, so both an unusable Eaqs and a zero or negative count from it
        // fall back below.
        int rows = Eaqs.Usable ? Eaqs.VisibleRows() : -1;
        if (rows <= 0)
        {
            rows = 4;
            if (player.TryGetUniqueKeyValue("invrows", out string value)
                && LoadoutText.TryInt(value, out int parsed))
            {
                rows = parsed;
            }
        }

        // A stored "invrows" of 0 becomes 1, and 7 rows on a grid 5 high becomes 5.
        shape.Rows = UnityEngine.Mathf.Clamp(rows, 1, shape.Height);
        Eaqs.AddSlots(shape);

        return shape;
    }
}
