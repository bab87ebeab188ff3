/*
 * Finds the game's UI methods that the patches attach to, along with the private fields those
 * patches need to read, using reflection grouped by the place on screen. It then offers typed
 * readers for those fields. Resolve must run first. For each group whose method, fields or nested
 * type don't all match by name and exact type, it sets the group's MethodInfo property to null.
 * That makes the matching patch's Prepare return false, so the patch is never applied. Each reader
 * uses its stored FieldInfo without a null check, so it needs its group to have resolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ItemStandIcons
{
    /// <summary>
    /// Every place an item icon is drawn, found by reflection, and the reads of the game's data those
    /// places need. A place the game no longer has drops its marks, not the mod.
    /// </summary>
    internal static class GameHooks
    {
        /// <summary>
        /// Matches instance members whether public or not, so the game's private fields and methods
        /// are found too.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Set by Resolve and left null when a field is absent or of another type.
        /// </summary>
        private static FieldInfo gridInventory;
        private static FieldInfo gridElements;
        private static FieldInfo hotbarElements;
        private static FieldInfo hotbarItems;
        private static FieldInfo elementObject;

        private static FieldInfo availableRecipes;
        private static FieldInfo selectedRecipe;
        /// <summary>
        /// pairRecipe is needed by both the crafting-list group and the chosen-recipe group;
        /// pairElement is needed only by the crafting list.
        /// </summary>
        private static PropertyInfo pairRecipe;
        private static PropertyInfo pairElement;

        private static FieldInfo storeRows;
        private static FieldInfo storeTrader;

        /// <summary>
        /// Each property stays null when its group is incomplete, and the patch classes' Prepare
        /// returns false for null, so that place gets no patch at all.
        /// </summary>
        internal static MethodInfo GridUpdateGui { get; private set; }
        internal static MethodInfo HotbarUpdateIcons { get; private set; }
        internal static MethodInfo AddRecipeToList { get; private set; }
        internal static MethodInfo UpdateRecipe { get; private set; }
        internal static MethodInfo SetupRequirement { get; private set; }
        internal static MethodInfo HideRequirement { get; private set; }
        internal static MethodInfo SetupPieceInfo { get; private set; }
        internal static MethodInfo FillStoreList { get; private set; }

        /// <summary>
        /// Whatever it cannot confirm drops a group of marks, not the mod: the inventory and chests,
        /// the hotbar, the crafting list, the chosen recipe, the ingredients and the build menu's costs,
        /// and the trader. Only when none of them is found is the module reported as missing.
        /// </summary>
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Labels of the groups that failed, reported only when at least one group survived.
            List<string> gone = new List<string>();
            // Counts the groups found whole; zero means nothing in the game's UI matched.
            int kept = 0;

            // The parameter list picks one exact overload, so a changed signature gives null
            // rather than binding to a different method.
            GridUpdateGui = typeof(InventoryGrid).GetMethod(
                "UpdateGui",
                AnyInstance,
                null,
                new Type[] { typeof(Player), typeof(ItemDrop.ItemData) },
                null);
            gridInventory = Field(typeof(InventoryGrid), "m_inventory", typeof(Inventory));
            gridElements = Field(typeof(InventoryGrid), "m_elements", typeof(List<InventoryElement>));
            if (GridUpdateGui == null || gridInventory == null || gridElements == null)
            {
                // Nulling the method is what switches the patch off when only a field is missing,
                // since GridPatch.Prepare looks at the method alone.
                GridUpdateGui = null;
                gone.Add("the inventory and chests (InventoryGrid.UpdateGui, m_inventory, m_elements)");
            }
            else
            {
                kept++;
            }

            HotbarUpdateIcons = typeof(HotkeyBar).GetMethod(
                "UpdateIcons",
                AnyInstance,
                null,
                new Type[] { typeof(Player) },
                null);
            // ElementData is nested and may be private, so its type is looked up to build
            // List<ElementData> for the exact field-type test in Field.
            Type element = typeof(HotkeyBar).GetNestedType("ElementData", BindingFlags.Public | BindingFlags.NonPublic);
            hotbarElements = element != null
                ? Field(typeof(HotkeyBar), "m_elements", typeof(List<>).MakeGenericType(element))
                : null;
            hotbarItems = Field(typeof(HotkeyBar), "m_items", typeof(List<ItemDrop.ItemData>));
            elementObject = element != null ? Field(element, "m_go", typeof(GameObject)) : null;
            if (HotbarUpdateIcons == null || hotbarElements == null || hotbarItems == null || elementObject == null)
            {
                HotbarUpdateIcons = null;
                gone.Add("the hotbar (HotkeyBar.UpdateIcons, m_elements, m_items, ElementData.m_go)");
            }
            else
            {
                kept++;
            }

            // One nested type feeds two groups: without it, both properties and both recipe fields
            // stay null.
            Type pair = typeof(InventoryGui).GetNestedType("RecipeDataPair", BindingFlags.Public | BindingFlags.NonPublic);
            pairRecipe = pair != null ? pair.GetProperty("Recipe", AnyInstance) : null;
            pairElement = pair != null ? pair.GetProperty("InterfaceElement", AnyInstance) : null;
            // A property that exists but has another type, or has no getter, counts as missing,
            // because RecipeOf and RowOf read and cast it.
            if (pairRecipe == null || pairRecipe.PropertyType != typeof(Recipe) || !pairRecipe.CanRead)
            {
                pairRecipe = null;
            }
            if (pairElement == null || pairElement.PropertyType != typeof(GameObject) || !pairElement.CanRead)
            {
                pairElement = null;
            }

            AddRecipeToList = typeof(InventoryGui).GetMethod(
                "AddRecipeToList",
                AnyInstance,
                null,
                new Type[] { typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool) },
                null);
            availableRecipes = pair != null
                ? Field(typeof(InventoryGui), "m_availableRecipes", typeof(List<>).MakeGenericType(pair))
                : null;
            if (AddRecipeToList == null || availableRecipes == null || pairRecipe == null || pairElement == null)
            {
                AddRecipeToList = null;
                gone.Add("the crafting list (InventoryGui.AddRecipeToList, m_availableRecipes, RecipeDataPair)");
            }
            else
            {
                kept++;
            }

            UpdateRecipe = typeof(InventoryGui).GetMethod(
                "UpdateRecipe",
                AnyInstance,
                null,
                new Type[] { typeof(Player), typeof(float) },
                null);
            // m_selectedRecipe must be of the pair type itself; SelectedRecipe reads its Recipe
            // property through RecipeOf.
            selectedRecipe = pair != null ? Field(typeof(InventoryGui), "m_selectedRecipe", pair) : null;
            if (UpdateRecipe == null || selectedRecipe == null || pairRecipe == null)
            {
                UpdateRecipe = null;
                gone.Add("the chosen recipe (InventoryGui.UpdateRecipe, m_selectedRecipe)");
            }
            else
            {
                kept++;
            }

            // Both requirement methods are looked up among static members, and SetupRequirement
            // must match the six-parameter overload.
            SetupRequirement = typeof(InventoryGui).GetMethod(
                "SetupRequirement",
                AnyStatic,
                null,
                new Type[] { typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int) },
                null);
            HideRequirement = typeof(InventoryGui).GetMethod(
                "HideRequirement",
                AnyStatic,
                null,
                new Type[] { typeof(Transform) },
                null);
            SetupPieceInfo = typeof(Hud).GetMethod(
                "SetupPieceInfo",
                AnyInstance,
                null,
                new Type[] { typeof(Piece) },
                null);
            // The bool return is required because RequirementPatch takes __result as a bool.
            if (SetupRequirement == null || SetupRequirement.ReturnType != typeof(bool) || HideRequirement == null)
            {
                SetupRequirement = null;
                HideRequirement = null;
                gone.Add("the ingredients and the build menu's costs (InventoryGui.SetupRequirement, HideRequirement)");
            }
            else
            {
                // The build menu's cost panel depends on the ingredient rows. A missing
                // SetupPieceInfo is reported but does not undo this group, and PieceInfoPatch
                // checks both.
                kept++;
                if (SetupPieceInfo == null)
                {
                    gone.Add("the build menu's costs (Hud.SetupPieceInfo)");
                }
            }

            // Type.EmptyTypes selects the parameterless FillList.
            FillStoreList = typeof(StoreGui).GetMethod(
                "FillList",
                AnyInstance,
                null,
                Type.EmptyTypes,
                null);
            storeRows = Field(typeof(StoreGui), "m_itemList", typeof(List<GameObject>));
            storeTrader = Field(typeof(StoreGui), "m_trader", typeof(Trader));
            if (FillStoreList == null || storeRows == null || storeTrader == null)
            {
                FillStoreList = null;
                gone.Add("the trader (StoreGui.FillList, m_itemList, m_trader)");
            }
            else
            {
                kept++;
            }

            // With nothing found, the module itself is reported missing and the partial losses are
            // not listed.
            if (kept == 0)
            {
                missing.Add("every place item icons are drawn (the game has changed)");
                return;
            }

            // Six groups are counted. If only the trader's fields are gone, kept is five and
            // missingOptional gets one line ending in ": no marks there".
            foreach (string name in gone)
            {
                missingOptional.Add(name + ": no marks there");
            }
        }

        /// <summary>
        /// Returns the field only when its declared type equals fieldType exactly. A renamed or
        /// retyped field gives null, and so does a field of a derived or merely compatible type.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            FieldInfo field = type.GetField(name, AnyInstance);
            return field != null && field.FieldType == fieldType ? field : null;
        }

        internal static Inventory InventoryOf(InventoryGrid grid)
        {
            // The as cast gives null instead of throwing when the stored value is null or of
            // another type.
            return gridInventory.GetValue(grid) as Inventory;
        }

        internal static List<InventoryElement> ElementsOf(InventoryGrid grid)
        {
            return gridElements.GetValue(grid) as List<InventoryElement>;
        }

        internal static IList HotbarElements(HotkeyBar bar)
        {
            return hotbarElements.GetValue(bar) as IList;
        }

        /// <summary>
        /// element is one item of the list returned by HotbarElements; null gives null.
        /// </summary>
        internal static GameObject ObjectOf(object element)
        {
            return element != null ? elementObject.GetValue(element) as GameObject : null;
        }

        internal static List<ItemDrop.ItemData> HotbarItems(HotkeyBar bar)
        {
            return hotbarItems.GetValue(bar) as List<ItemDrop.ItemData>;
        }

        internal static IList AvailableRecipes(InventoryGui gui)
        {
            return availableRecipes.GetValue(gui) as IList;
        }

        /// <summary>
        /// pair is an entry of AvailableRecipes or the value held in m_selectedRecipe; null gives
        /// null.
        /// </summary>
        internal static Recipe RecipeOf(object pair)
        {
            return pair != null ? pairRecipe.GetValue(pair) as Recipe : null;
        }

        internal static GameObject RowOf(object pair)
        {
            return pair != null ? pairElement.GetValue(pair) as GameObject : null;
        }

        internal static Recipe SelectedRecipe(InventoryGui gui)
        {
            // Two reflective reads in a row: first the pair in m_selectedRecipe, then its Recipe
            // property.
            return RecipeOf(selectedRecipe.GetValue(gui));
        }

        internal static List<GameObject> StoreRows(StoreGui store)
        {
            return storeRows.GetValue(store) as List<GameObject>;
        }

        internal static Trader StoreTrader(StoreGui store)
        {
            return storeTrader.GetValue(store) as Trader;
        }
    }
}
