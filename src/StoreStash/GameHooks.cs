using System;
using System.Collections.Generic;
using System.Reflection;

namespace StoreStash;

/// <summary>
/// The game's members the quick stack, Place stacks, holding E, sorting and the chest window's buttons reach by
/// name, looked up once: the chest on screen, the carried stack let go, the Place stacks button's handler, and the
/// chest's answer to a held E.
/// </summary>
internal static class GameHooks
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    private static FieldInfo currentContainer;
    private static MethodInfo setupDragItem;

    /// <summary>The chest window's Place stacks handler, or null.</summary>
    internal static MethodBase OnStackAll { get; private set; }

    /// <summary>A chest's answer to a held E (its second argument true when the stacking goes ahead), or null.</summary>
    internal static MethodBase StackResponse { get; private set; }

    /// <summary>Place stacks can be taken over: its handler is there, and the chest it is for can be seen.</summary>
    internal static bool CanTakeOverPlaceStacks => OnStackAll != null && currentContainer != null;

    internal static void Resolve(List<string> missing, List<string> missingOptional)
    {
        currentContainer = typeof(InventoryGui).GetField("m_currentContainer", AnyInstance);
        if (currentContainer == null || currentContainer.FieldType != typeof(Container))
        {
            currentContainer = null;
            missing.Add("InventoryGui.m_currentContainer");
        }

        OnStackAll = typeof(InventoryGui).GetMethod("OnStackAll", AnyInstance, null, Type.EmptyTypes, null);
        if (OnStackAll == null) missingOptional.Add("InventoryGui.OnStackAll (Place stacks stays the game's own)");

        MethodInfo response = typeof(Container).GetMethod("RPC_StackResponse", AnyInstance);
        ParameterInfo[] parameters = response?.GetParameters();
        StackResponse = parameters != null && parameters.Length == 2 && parameters[1].ParameterType == typeof(bool) ? response : null;
        if (StackResponse == null) missingOptional.Add("Container.RPC_StackResponse (holding E stays the game's own)");

        setupDragItem = typeof(InventoryGui).GetMethod("SetupDragItem", AnyInstance, null,
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, null);
        if (setupDragItem == null) missingOptional.Add("InventoryGui.SetupDragItem (a carried stack stays on the cursor through a sort or Place stacks)");
    }

    /// <summary>The chest whose window is open beside the inventory, or null.</summary>
    internal static Container OpenChest(InventoryGui gui)
    {
        if (gui == null || currentContainer == null || !InventoryGui.IsVisible()) return null;
        Container chest = currentContainer.GetValue(gui) as Container;
        // A destroyed chest compares equal to null.
        return chest != null ? chest : null;
    }

    /// <summary>Lets go of the stack on the cursor, so it isn't dropped back where things moved from under it.</summary>
    internal static void LetGoOfDrag(InventoryGui gui)
    {
        if (gui != null && setupDragItem != null) setupDragItem.Invoke(gui, new object[] { null, null, 1 });
    }
}
