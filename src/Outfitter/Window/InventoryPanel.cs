/*
 * Keeps a window of the local player's inventory up to date by polling. Refresh is throttled to
 * one look every LookEvery seconds. Each look builds a text signature of the picks version, the
 * highlight flag, the grid shape and every item. Only when that signature differs from the last
 * one drawn does it reshape the GridView, label equipment slots, fill in items and reapply picks.
 * Every entry point does nothing until Build has made the panel. Hovering rewrites the line under
 * the grid, dragging turns one cell into a DragItem, and the Highlight all button replaces the
 * picks with every occupied usable cell.
 */
using static Outfitter.Equip.Messages;
using Outfitter.Loadouts;
using DrareVex.Widgets;
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Outfitter.Window;

using Text = UnityEngine.UI.Text;

/// <summary>
/// The "My inventory" window: the player's item grid, looked at again a few times a second.
/// Hovering a cell shows what is under it; dragging one sets a loadout item going in.
/// </summary>
internal static class InventoryPanel
{
    private const float Top = 70;
    private const float GridRoom = 600;
    /// <summary>How often the panel looks again.</summary>
    private const float LookEvery = 0.2f;

    private static GameObject panel;
    private static GridView grid;
    private static Text hint;
    private static Text under;
    private static Button allButton;
    private static GridShape shape;
    /// <summary>
    /// Signature of the last drawn state. Null never matches a State result, because
    /// StringBuilder.ToString does not return null, so setting it to null forces a redraw on the
    /// next look.
    /// </summary>
    private static string shown;
    private static float nextLook;
    private static Vector2i? hovered;

    /// <summary>A real cell was clicked: toggle its pick.</summary>
    internal static Action<Vector2i> Clicked;
    /// <summary>Whether the highlight key is currently held.</summary>
    internal static Func<bool> Highlighting = () => false;

    internal static float Width => 640;
    internal static bool Shown => panel != null && panel.activeSelf;

    internal static void Build(Transform windowRoot, float x, float y, float height)
    {
        if (panel != null)
        {
            Object.Destroy(panel);
        }

        // Without this reset, a rebuilt panel whose inventory is unchanged would keep its fresh,
        // empty grid, because the signature would still match.
        shown = null;
        hovered = null;
        panel = Jotunn.Managers.GUIManager.Instance.CreateWoodpanel(windowRoot, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, Width, height, false);
        panel.name = "Outfitter_MyInventory";
        Ui.Place(panel, x, y, Width, height);
        var body = panel.transform;

        Ui.Label(body, "My inventory", 20, 12, 300, 34, 22, TextAnchor.MiddleLeft, Ui.Orange, true);
        var wide = Controls.ClusterWidth(Ui.Room, "Highlight all");
        allButton = Ui.Button(body, "Highlight all", Width - 20 - wide, 16, wide, 30, () => Module.Guard("highlighting every cell", HighlightAll));
        Ui.Help(allButton, "Highlights every cell of your inventory that holds an item: then Copy cells, or New from inventory.");
        hint = Ui.Label(body, string.Empty, 20, 46, Width - 40, 22, 13, TextAnchor.MiddleLeft, Ui.Quiet);

        // Drops are refused here, so these cells only give items out and never receive them.
        grid = new GridView(body, 20, Top, takesDrops: false);
        grid.Clicked = cell => Clicked?.Invoke(cell);
        grid.Hovered = cell => { hovered = cell; ShowUnder(); };
        grid.DragFrom = DragFrom;

        under = Ui.Label(body, string.Empty, 20, height - 64, Width - 40, 44, 14, TextAnchor.UpperLeft, Ui.Plain);
        panel.SetActive(false);
    }

    internal static void SetShown(bool open)
    {
        if (panel == null)
        {
            return;
        }

        // The setting overrides the request, so with the panel disabled it stays hidden even when
        // open is true.
        open &= Settings.InventoryPanel.Value;
        if (panel.activeSelf != open)
        {
            panel.SetActive(open);
        }

        hovered = null;
        shown = null;
        // A zero deadline passes the throttle on the next Refresh, because unscaledTime is never
        // negative.
        nextLook = 0;
    }

    internal static void Forget()
    {
        if (panel != null)
        {
            panel.SetActive(false);
        }

        shown = null;
        hovered = null;
    }

    /// <summary>Redraws the grid when what it shows has changed since the last look; most calls find nothing new.</summary>
    internal static void Refresh(Player player, int picksVersion)
    {
        if (panel == null || !panel.activeSelf || player == null)
        {
            return;
        }

        if (!Settings.InventoryPanel.Value)
        {
            SetShown(false);
            return;
        }

        // Unscaled time keeps the throttle running while game time is paused or slowed. For
        // example, after a look at 3.0 the deadline becomes 3.2, so a call at 3.05 returns here.
        var now = Time.unscaledTime;
        if (now < nextLook)
        {
            return;
        }

        nextLook = now + LookEvery;
        // The button is drawn quiet when held-key picking is active, where HighlightAll does
        // nothing, or when the inventory is empty.
        Ui.Set(allButton, Settings.Picking.Value == PickingCells.HeldKeyAndClicks || player.GetInventory().GetAllItems().Count == 0 ? Ui.Look.Quiet : Ui.Look.Action);
        var highlighting = Highlighting();
        var text = State(player, picksVersion, highlighting);
        if (text == shown)
        {
            return;
        }

        shown = text;
        shape = GameHooks.Shape(player);
        grid.Shape(shape, GridRoom);
        foreach (var slot in shape.Slots)
        {
            // A slot key starting with "Quick" loses those five characters. Labels go in first,
            // and Set then clears the label wherever an item's icon is drawn.
            grid.Label(slot.Value.X, slot.Value.Y, slot.Key.StartsWith("Quick", StringComparison.Ordinal) ? slot.Key.Substring(5) : slot.Key);
        }
        foreach (var it in player.GetInventory().GetAllItems())
        {
            var pos = it.m_gridPos;
            if (shape.Usable(pos.x, pos.y))
            {
                // Items whose position lies outside the shape are skipped. A quality of 0 is
                // passed for items with a maximum quality of 1, so no level number appears.
                grid.Set(pos.x, pos.y, it.GetIcon(), it.m_stack, it.m_shared.m_maxQuality > 1 ? it.m_quality : 0, player.IsItemEquiped(it), false, Picks.Has(pos), null);
            }
        }
        // This marks every pick, including picks on empty cells, which the item loop above never
        // touches.
        foreach (var pick in Picks.All())
        {
            grid.Pick(pick.x, pick.y, true);
        }
        var keys = LoadoutWindow.HighlightKeyWords();
        hint.text = highlighting && keys != null
            ? $"{keys} + click highlights a cell (again: off). Drag a cell into the loadout: that very item goes in."
            : "Drag a cell into the loadout: that very item goes in.";
        ShowUnder();
    }

    /// <summary>A signature of everything the grid and its picks show, so a change is noticed on the next look.</summary>
    private static string State(Player player, int picksVersion, bool highlighting)
    {
        var sb = new StringBuilder();
        // Pick changes show up only through picksVersion. Per item, the name, position, stack and
        // worn mark are recorded, so a stack going from 3 to 4 changes the string and triggers a
        // redraw.
        sb.Append(picksVersion).Append(highlighting ? 'h' : '-');
        var shape = GameHooks.Shape(player);
        sb.Append(shape.Rows).Append('/').Append(shape.Height).Append('/').Append(shape.Slots.Count).Append(';');
        foreach (var it in player.GetInventory().GetAllItems())
        {
            sb.Append(it.m_shared.m_name).Append(it.m_gridPos.x).Append(',').Append(it.m_gridPos.y).Append(':')
              .Append(it.m_stack).Append(player.IsItemEquiped(it) ? '*' : ' ').Append(';');
        }
        return sb.ToString();
    }

    private static void ShowUnder()
    {
        var player = Player.m_localPlayer;
        if (under == null || player == null)
        {
            return;
        }

        // The item is read from the live inventory rather than from what the grid last drew.
        ItemDrop.ItemData it = hovered.HasValue ? player.GetInventory().GetItemAt(hovered.Value.x, hovered.Value.y) : null;
        if (it == null)
        {
            // With nothing under the pointer, the line shows the pick count instead: 1 gives "1
            // cell highlighted." and 3 gives "3 cells highlighted.".
            under.text = Picks.Count > 0 ? $"{Picks.Count} cell{(Picks.Count == 1 ? "" : "s")} highlighted." : string.Empty;
            return;
        }
        under.text = Equip.Messages.Localize.Invoke(it.m_shared.m_name)
                   + (it.m_stack > 1 ? " x" + it.m_stack : string.Empty)
                   + (player.IsItemEquiped(it) ? ", worn" : string.Empty)
                   + (Picks.Has(hovered.Value) ? ", highlighted" : string.Empty);
    }

    private static DragItem DragFrom(Vector2i cell)
    {
        var player = Player.m_localPlayer;
        if (player == null || shape == null || !shape.Usable(cell.x, cell.y))
        {
            return null;
        }
        var it = player.GetInventory().GetItemAt(cell.x, cell.y);
        if (it == null)
        {
            return null;
        }
        // Only this one cell is captured. An empty result means nothing could be recorded for it,
        // so no drag starts.
        var one = Capture.Cells(player, string.Empty, new[] { cell });
        if (one.Items.Count == 0)
        {
            return null;
        }
        var kept = one.Items[0];
        // Sample is the live inventory item, while Exact and the copied fields come from the
        // captured record.
        return new DragItem
        {
            Prefab = kept.Prefab,
            Quality = kept.Quality,
            Variant = kept.Variant,
            Count = kept.Count,
            Sample = it,
            Exact = kept,
            Icon = it.GetIcon()
        };
    }

    /// <summary>Highlights every occupied cell of the inventory.</summary>
    private static void HighlightAll()
    {
        var player = Player.m_localPlayer;
        // With held-key picking, highlighting is left to the key and clicks, so the button has no
        // effect.
        if (player == null || Settings.Picking.Value == PickingCells.HeldKeyAndClicks)
        {
            return;
        }
        var shape = GameHooks.Shape(player);
        var all = new List<Vector2i>();
        foreach (var it in player.GetInventory().GetAllItems())
        {
            if (shape.Usable(it.m_gridPos.x, it.m_gridPos.y))
            {
                all.Add(it.m_gridPos);
            }
        }
        // This replaces the current picks rather than adding to them. Zeroing nextLook makes the
        // next Refresh look again at once.
        Picks.Set(all);
        nextLook = 0;
    }
}
