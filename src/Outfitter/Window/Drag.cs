using System;
using System.Collections.Generic;
using Outfitter.Loadouts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window;

/// <summary>What a click on a cell does, and what it clears.</summary>
internal static class CellRules
{
    /// <summary>
    /// The click rules need modifier keys to keep a highlight.
    /// </summary>
    internal const bool InventoryTakesOver = true;

    internal static CellClick OnLoadout(bool keyHeld, bool loadoutOpen, bool usable)
    {
        // Without the key a loadout click always clears and edits, whatever is open or usable.
        if (!keyHeld)
            return CellClick.ClearAndEdit;

        if (!(loadoutOpen && usable))
            return CellClick.Nothing;

        return CellClick.Highlight;
    }

    internal static CellClick OnInventory(bool keyHeld, bool windowMayPick, bool usable)
    {
        if (keyHeld)
        {
            if (windowMayPick)
                return usable ? CellClick.Highlight : CellClick.Nothing;

            // When the window may not pick, a held key is left to the key's own handling.
            return CellClick.PickedOnlyByKey;
        }

        return CellClick.Clear;
    }

    internal static CellClick OnBackground(bool keyHeld)
    {
        return keyHeld ? CellClick.Nothing : CellClick.Clear;
    }

    /// <summary>Highlights a cell, or takes its highlight off; whether it is highlighted now.</summary>
    internal static bool Toggle<T>(ISet<T> highlighted, T cell)
    {
        // Remove tells whether the cell was there, so one lookup both tests and clears.
        if (highlighted.Remove(cell))
            return false;

        highlighted.Add(cell);
        return true;
    }

    internal static bool LoadoutTakesOver(int loadoutHighlights)
    {
        return loadoutHighlights > 0;
    }

    internal static bool CountsAsClick(bool moved, bool ignoresDrags, bool itemDrag, bool right)
    {
        // A press that moved still counts as a click unless drags are ignored, an item is dragged
        // or it is the right button.
        return !moved || !(ignoresDrags || itemDrag || right);
    }

    internal static Cleared ClearedBy(CellClick click, bool inventoryShown)
    {
        if (click != CellClick.Clear && click != CellClick.ClearAndEdit)
            return Cleared.None;

        // The loadout is always cleared, and the inventory only while it is shown.
        return Cleared.Loadout | (inventoryShown ? Cleared.Inventory : Cleared.None);
    }
}

/// <summary>An item being carried by a drag.</summary>
internal sealed class DragItem
{
    internal string Prefab;
    internal int Variant;
    internal ItemDrop.ItemData Sample;
    internal Vector2i? FromCell;
    internal LoadoutItem Exact;
    internal Sprite Icon;
    internal int Quality = 1;
    internal int Count = 1;
}

/// <summary>An item held between the things it is dragged over.</summary>
/// <remarks>
/// The ghost is shown only for the length of the drag, drawn above its siblings and excused
/// from every raycast: it must never be the thing a drop lands on.
///
/// The held item travels as a single static the drag handlers set and read.
/// </remarks>
internal static class Drag
{
    private static GameObject ghost;
    private static Image ghostImage;

    /// <summary>The item being dragged, or <c>null</c> when nothing is.</summary>
    internal static DragItem Current { get; private set; }

    /// <summary>Starts carrying an item, and shows it following the pointer.</summary>
    internal static void Begin(DragItem item, PointerEventData data)
    {
        // Any earlier drag ends first, so an item that is null still leaves nothing carried.
        Cancel();

        if (item is null)
            return;

        Current = item;

        if (ghost == null)
        {
            // The ghost is made once and kept hidden between drags.
            ghost = Ui.Box("Outfitter_Drag", Ui.CanvasRoot(), 0, 0, 48f, 48f);

            ghostImage = ghost.AddComponent<Image>();
            ghostImage.preserveAspect = true;
            ghostImage.raycastTarget = false;

            // The ghost is the pointer's, not something to drop onto.
            CanvasGroup group = ghost.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
        }

        ghostImage.sprite = item.Icon;
        // With no icon the image is disabled so an empty image is not drawn.
        ghostImage.enabled = item.Icon != null;

        ghost.SetActive(true);
        // Last sibling draws on top of what is under the pointer.
        ghost.transform.SetAsLastSibling();

        // Placed at once so the ghost does not flash at its old position.
        Move(data);
    }

    /// <summary>Follows the pointer while an item is being carried.</summary>
    /// <remarks>
    /// Pinned to the centre so the position can be set directly.
    /// </remarks>
    internal static void Move(PointerEventData data)
    {
        if (ghost == null || Current is null || data is null)
            return;

        // Null camera suits a screen-space overlay canvas; if the point does not map, the ghost
        // stays where it is.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)Ui.CanvasRoot(),
                data.position, null, out Vector2 position))
        {
            RectTransform rect = (RectTransform)ghost.transform;

            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
        }
    }

    /// <summary>
    /// Drops the carried item onto a cell.
    /// </summary>
    internal static void DropOn(Vector2i cell)
    {
        DragItem item = Current;

        if (item is null)
            return;

        // Current is not cleared here; the drag ends in OnEndDrag, which still runs after the
        // drop.
        Module.Guard("dropping an item on a loadout's cell", () => DroppedOnCell?.Invoke(item, cell));
    }

    internal static Action<DragItem, Vector2i> DroppedOnCell;

    /// <summary>An item was clicked without being dragged.</summary>
    internal static Action<DragItem, bool> Clicked;

    /// <summary>Lets go of whatever is being carried.</summary>
    internal static void Cancel()
    {
        Current = null;

        if (ghost != null)
            ghost.SetActive(false);
    }
}

/// <summary>
/// Something an item can be dragged out of.
/// </summary>
/// <remarks>
/// Only the left button starts a drag; the middle and right buttons are ignored.
/// </remarks>
internal sealed class DragSource : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    internal Func<DragItem> Make;

    public void OnBeginDrag(PointerEventData data)
    {
        // Any other button, or no maker, starts no drag, so OnDrag and OnEndDrag find nothing
        // carried.
        if (data.button != PointerEventData.InputButton.Left || Make is null)
            return;

        Module.Guard("starting a drag", () =>
        {
            // There may be nothing to drag here, and a drag from that is nothing.
            DragItem item = Make();

            if (item is not null)
                Drag.Begin(item, data);
        });
    }

    public void OnDrag(PointerEventData data)
    {
        if (Drag.Current is not null)
            Module.Guard("dragging", () => Drag.Move(data));
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (Drag.Current is not null)
            Module.Guard("ending a drag", Drag.Cancel);
    }

    /// <summary>Lets go of the carried item when the source goes away mid-drag.</summary>
    private void OnDisable()
    {
        // Without this a disabled source would leave its ghost on screen and Current still set.
        if (Drag.Current is not null)
            Module.Guard("ending a drag", Drag.Cancel);
    }
}

/// <summary>A loadout's cell that an item can be dropped on.</summary>
/// <remarks>
/// Dropping when nothing is being dragged lands on nothing.
/// </remarks>
internal sealed class DropTarget : MonoBehaviour, IDropHandler
{
    internal Vector2i Cell;

    public void OnDrop(PointerEventData data)
    {
        if (Drag.Current is not null)
            Drag.DropOn(Cell);
    }
}

/// <summary>Catches the wheel over a loadout's cell.</summary>
internal sealed class WheelCatcher : MonoBehaviour, IScrollHandler
{
    internal Action<int> Turned;

    public void OnScroll(PointerEventData data)
    {
        // Not notches but the direction.
        int notches = data.scrollDelta.y > 0 ? 1 : data.scrollDelta.y < 0 ? -1 : 0;

        if (notches != 0 && Turned is not null)
            Module.Guard("turning the wheel over a loadout's cell", () => Turned(notches));
    }
}
