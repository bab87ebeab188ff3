using System;
using System.Collections.Generic;
using System.Reflection;

namespace ReserveStock
{
    /// <summary>The game's members Reserve Stock reaches by name, looked up once: the chest on screen and the Place stacks button's handler.</summary>
    internal static class GameHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static FieldInfo currentContainer;

        /// <summary>The chest window's Place stacks handler, or null.</summary>
        internal static MethodBase OnStackAll { get; private set; }

        /// <summary>Whether the chest whose window is open can be seen.</summary>
        internal static bool CanSeeOpenChest => currentContainer != null;

        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            currentContainer = typeof(InventoryGui).GetField("m_currentContainer", AnyInstance);
            if (currentContainer != null && currentContainer.FieldType != typeof(Container)) currentContainer = null;
            if (currentContainer == null) missingOptional.Add("InventoryGui.m_currentContainer (no padlock button in the chest window, and Place stacks isn't blocked)");

            OnStackAll = typeof(InventoryGui).GetMethod("OnStackAll", AnyInstance, null, Type.EmptyTypes, null);
            if (OnStackAll == null) missingOptional.Add("InventoryGui.OnStackAll (the Place stacks button isn't blocked at reserved chests)");
        }

        /// <summary>The chest whose window is open beside the inventory, or null.</summary>
        internal static Container OpenChest(InventoryGui gui)
        {
            if (gui == null || currentContainer == null || !InventoryGui.IsVisible()) return null;
            Container chest = currentContainer.GetValue(gui) as Container;
            return chest != null ? chest : null;
        }
    }
}
