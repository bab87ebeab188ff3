/*
 * Shows the trash button on the inventory panel each frame, and hides it whenever the module, the
 * trash or the button setting is off or the panel isn't visible. Its colour and tip come from
 * Trash: JudgeCarried while a stack is carried, CountMarked otherwise. A click runs Trash.Clicked
 * under Module.Guard. The tip text is kept in tip and rebuilt only when the code packed into
 * tipFor changes.
 */
using UnityEngine;

namespace StoreStash;

/// <summary>
/// The trash can for the InventoryGui panel.
/// </summary>
internal static class TrashCan
{
    internal const float Size = 36f;
    internal static readonly Vector2 Place = new Vector2(32f, 140f);
    internal static readonly Color Ready = Color.white;
    internal static readonly Color Carrying = new Color(1f, 0.5f, 0.42f, 1f);
    internal static readonly Color Idle = new Color(0.55f, 0.55f, 0.55f, 1f);
    private static readonly SortTrashButton Can = new SortTrashButton(
        "StoreStash_TrashCan",
        () => SortTrashPictures.Trash,
        26f,
        () => Module.Guard("using the trash can", Trash.Clicked));
    private static string tip;
    private static int tipFor = -1;

    /// <summary>Puts the can up, and writes its tip again only when it changes.</summary>
    internal static void Update()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (!Module.IsOn || !TrashSettings.On.Value || !TrashSettings.Button.Value || gui == null
            || gui.m_player == null || player == null || !InventoryGui.IsVisible()) { Can.Hide(); return; }
        Color colour;
        var marked = 0;
        // While a stack is carried, the colour follows the carried verdict and marked stays 0, so
        // the tip reads as if nothing were marked.
        if (SortHooks.Carried(gui, out _, out _, out _))
        {
            colour = TrashSettings.Carried.Value
                     && Trash.JudgeCarried(player, gui, out _, out _, out _) == CarriedVerdict.Deletable
                ? Carrying : Idle;
        }
        else
        {
            marked = Trash.CountMarked(player);
            colour = marked > 0 ? Ready : Idle;
        }

        WriteTip(marked);
        Can.Show(gui, gui.m_player, new Vector2(1f, 0.5f), Place + TrashSettings.ButtonOffset.Value, Size, tip, colour, true);
    }

    /// <summary>Takes the can out.</summary>
    internal static void Remove() { Can.Remove(); }

    /// <summary>The tip; redone only when the count, the modifier or Carried has changed.</summary>
    private static void WriteTip(int marked)
    {
        var key = TrashSettings.Modifier.Value;
        // Packs the marked count into the low 16 bits, the key code from bit 16 up, and the
        // Carried setting into bit 30. With 3 marked, no modifier and Carried on, the code is 3 |
        // 1 << 30.
        var code = marked & 0xFFFF | (int)key << 16
                   | (TrashSettings.Carried.Value ? 1 << 30 : 0);
        // A null tip forces the first build, whatever the code is.
        if (code == tipFor && tip != null) return;
        tipFor = code;
        var marker = key == KeyCode.None ? "marked as trash"
            : "marked as trash (" + Settings.Spaced(key) + " + right-click)";
        var low = marked == 0 ? "Nothing marked would go now."
            : $"{marked} marked {(marked == 1 ? "stack" : "stacks")} would go now.";
        var carried = TrashSettings.Carried.Value ? " Carrying an item? Click here to delete just that." : string.Empty;
        tip = "Trash: deletes every item " + marker + " from your inventory, but never what's on the hotbar, what you wear or hold, favorites or quest items. " + low + carried;
    }
}
