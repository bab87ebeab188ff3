using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;

namespace PortionControl;

/// <summary>
/// Reaches the private members of Valheim's inventory window and split dialog by reflection.
///
/// Whatever cannot be found is reported by <see cref="Resolve"/>, and the features that need it are left out.
/// </summary>
internal static class GameHooks
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static FieldInfo? splitItem;
    private static FieldInfo? splitInventory;
    private static FieldInfo? currentContainer;
    private static FieldInfo? panel;
    private static FieldInfo? amountText;
    private static FieldInfo? okButton;

    private static Action<InventoryGui>? splitOk;
    private static Action<InventoryGui>? splitCancel;

    private static Func<Inventory, bool, Vector2i>? findEmptySlot;
    private static Func<Inventory, ItemDrop.ItemData, bool>? topFirst;

    /// <summary>Sets what the cursor holds; given nothing, it clears the cursor.</summary>
    private static Action<InventoryGui, ItemDrop.ItemData?, Inventory?, int>? setupDragItem;

    /// <summary>Valheim's method that opens the split dialog.</summary>
    internal static MethodInfo? ShowSplitDialog { get; private set; }

    /// <summary>Valheim's method that updates the split dialog's text.</summary>
    internal static MethodInfo? UpdateSplitDialog { get; private set; }

    /// <summary>Whether the open chest, the split cancel and the search for a free cell were all found.</summary>
    internal static bool CanMoveAcross => currentContainer != null && splitCancel != null && findEmptySlot != null;

    /// <summary>Whether the open chest and the search for a free cell were both found.</summary>
    internal static bool CanUseChest => currentContainer != null && findEmptySlot != null;

    /// <summary>
    /// Resolves every name, or notes which were missing.
    /// </summary>
    /// <param name="missing">What the split dialog cannot work without.</param>
    /// <param name="missingOptional">What cannot be had, each with what is then lost.</param>
    /// <param name="splitWindowStandsAside">Whether another mod replaces the split window, so that what it would need is only noted as optional.</param>
    internal static void Resolve(List<string> missing, List<string> missingOptional, bool splitWindowStandsAside)
    {
        Type inventoryGui = typeof(InventoryGui);
        List<string> ownMissing = new();

        // The parameter types are spelled out so that only the overload taking an item and an
        // inventory matches.
        ShowSplitDialog = inventoryGui.GetMethod("ShowSplitDialog", AnyInstance, null, new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory) }, null);
        if (ShowSplitDialog == null) ownMissing.Add("InventoryGui.ShowSplitDialog");

        UpdateSplitDialog = inventoryGui.GetMethod("UpdateSplitDialog", AnyInstance, null, Type.EmptyTypes, null);
        if (UpdateSplitDialog == null) ownMissing.Add("InventoryGui.UpdateSplitDialog");

        splitOk = Action(inventoryGui, "OnSplitOk", ownMissing);
        splitItem = Field(inventoryGui, "m_splitItem", typeof(ItemDrop.ItemData), ownMissing);
        splitInventory = Field(inventoryGui, "m_splitInventory", typeof(Inventory), ownMissing);

        Type dialog = typeof(global::SplitDialog);
        panel = Field(dialog, "m_panel", typeof(RectTransform), ownMissing);
        amountText = Field(dialog, "m_splitAmount", typeof(TMP_Text), ownMissing);
        okButton = Field(dialog, "m_splitOkButton", typeof(Button), ownMissing);

        // With another mod owning the split window, these are only optional, so the split dialog
        // features still load without them.
        if (splitWindowStandsAside) foreach (string name in ownMissing) missingOptional.Add(name + " (the split window is another mod's anyway)");
        else missing.AddRange(ownMissing);

        List<string> moveMissing = new();

        splitCancel = Action(inventoryGui, "OnSplitCancel", moveMissing);
        currentContainer = Field(inventoryGui, "m_currentContainer", typeof(Container), moveMissing);

        // The return type is checked as well as the name, because the delegate cast would throw if
        // it differed.
        MethodInfo? empty = typeof(Inventory).GetMethod("FindEmptySlot", AnyInstance, null, new Type[] { typeof(bool) }, null);
        if (empty != null && empty.ReturnType == typeof(Vector2i)) findEmptySlot = (Func<Inventory, bool, Vector2i>)Delegate.CreateDelegate(typeof(Func<Inventory, bool, Vector2i>), empty);
        else moveMissing.Add("Inventory.FindEmptySlot");

        // Optional and unreported when missing: EmptyCell then asks Mover which end to search
        // from.
        MethodInfo? order = typeof(Inventory).GetMethod("TopFirst", AnyInstance, null, new Type[] { typeof(ItemDrop.ItemData) }, null);
        if (order != null && order.ReturnType == typeof(bool)) topFirst = (Func<Inventory, ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<Inventory, ItemDrop.ItemData, bool>), order);

        foreach (string name in moveMissing)
        {
            // When another mod owns the split window, a missing split cancel costs nothing here,
            // so it goes unreported; otherwise each missing name carries what it costs.
            string? reason = splitWindowStandsAside ? name == "InventoryGui.OnSplitCancel" ? null : "the chest window's buttons then don't show" : name == "InventoryGui.OnSplitCancel" ? "Max weight's amount then goes on the cursor, and a right-click splits nothing" : "Max weight's amount then goes on the cursor, a right-click splits nothing, and the chest window's buttons don't show";
            if (reason != null) missingOptional.Add(name + " (" + reason + ")");
        }

        MethodInfo? drag = inventoryGui.GetMethod("SetupDragItem", AnyInstance, null, new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, null);
        // Cleared by passing a null item and inventory; without it, ClearCursor does nothing.
        if (drag != null && drag.ReturnType == typeof(void)) setupDragItem = (Action<InventoryGui, ItemDrop.ItemData?, Inventory?, int>)Delegate.CreateDelegate(typeof(Action<InventoryGui, ItemDrop.ItemData?, Inventory?, int>), drag);
        else missingOptional.Add("InventoryGui.SetupDragItem (the chest window's buttons then leave a stack on the cursor where it is, as they find it)");
    }

    private static FieldInfo? Field(Type type, string name, Type fieldType, List<string> missing)
    {
        FieldInfo? field = type.GetField(name, AnyInstance);
        // A field of the right name but an unrelated type counts as missing, so the casts in the
        // getters can rely on it.
        if (field == null || !fieldType.IsAssignableFrom(field.FieldType)) { missing.Add(type.Name + "." + name); return null; }
        return field;
    }

    private static Action<InventoryGui>? Action(Type type, string name, List<string> missing)
    {
        MethodInfo? method = type.GetMethod(name, AnyInstance, null, Type.EmptyTypes, null);
        // Only a parameterless method returning void can be bound as an Action on the window.
        if (method == null || method.ReturnType != typeof(void)) { missing.Add(type.Name + "." + name); return null; }
        return (Action<InventoryGui>)Delegate.CreateDelegate(typeof(Action<InventoryGui>), method);
    }

    /// <summary>
    /// These throw if the field was not found; callers are expected to use them only when Resolve
    /// reported nothing missing.
    /// </summary>
    internal static ItemDrop.ItemData? SplitItem(InventoryGui gui) => (ItemDrop.ItemData?)splitItem!.GetValue(gui);
    internal static Inventory? SplitInventory(InventoryGui gui) => (Inventory?)splitInventory!.GetValue(gui);
    /// <summary>
    /// Unlike the others, this returns null when the field is missing, as chest features check
    /// CanUseChest.
    /// </summary>
    internal static Container? CurrentContainer(InventoryGui gui) => currentContainer == null ? null : (Container?)currentContainer.GetValue(gui);

    /// <summary>Whether the chest window can be used: yes without a window or without a take-all button, else as far as that button is interactable.</summary>
    internal static bool ChestTouchable(InventoryGui? gui) => gui == null || gui.m_takeAllButton == null || gui.m_takeAllButton.interactable;

    internal static void SplitOk(InventoryGui gui) => splitOk!(gui);

    internal static void ClearCursor(InventoryGui gui) => setupDragItem?.Invoke(gui, null, null, 1);

    internal static void SplitCancel(InventoryGui gui) => splitCancel!(gui);

    internal static RectTransform Panel(SplitDialog dialog) => (RectTransform)panel!.GetValue(dialog);
    internal static TMP_Text AmountText(SplitDialog dialog) => (TMP_Text)amountText!.GetValue(dialog);
    internal static Button OkButton(SplitDialog dialog) => (Button)okButton!.GetValue(dialog);

    /// <summary>
    /// The next free cell of the inventory. Valheim is asked which end to search from; if that method is gone, <see cref="Mover"/> decides.
    /// </summary>
    internal static Vector2i EmptyCell(Inventory inventory, ItemDrop.ItemData item)
    {
        // The game's own choice wins when it is found, so empty cells are searched in the same
        // order as the game's.
        bool topFirst = GameHooks.topFirst == null ? Mover.TopFirst(item) : GameHooks.topFirst(inventory, item);
        // Callers must check CanUseChest first, since this throws when FindEmptySlot is missing.
        return findEmptySlot!(inventory, topFirst);
    }
}
