using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AddToCart.Menus;

/// <summary>
/// The reflective links between this plugin and the game's two inventory menus, resolved once. Resolution
/// reports the names it couldn't find, so a game update that moves one of these pieces leaves that menu's
/// bar as the game has it while the rest of the mod keeps running.
/// </summary>
internal static class MenuHooks
{
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>InventoryGui.UpdateRecipeList: builds the crafting window's rows.</summary>
    internal static MethodInfo UpdateRecipeList { get; private set; }

    /// <summary>BuildUi.UpdatePieceButtons: builds the build menu's buttons.</summary>
    internal static MethodInfo UpdatePieceButtons { get; private set; }

    /// <summary>BuildUi.UpdateSearch (the filter field).</summary>
    internal static MethodInfo UpdateSearch { get; private set; }

    /// <summary>Whether the crafting window's hooks all resolved (the hook and a fresh redraw); off when false.</summary>
    internal static bool CraftingFound { get; private set; }

    /// <summary>Whether the build menus' hooks all resolved (the hook, a fresh refill, search, and navigation); off when false.</summary>
    internal static bool BuildFound { get; private set; }

    private static MethodInfo updateCraftingPanel;

    private static FieldInfo availableRecipes;

    private static PropertyInfo pairRecipe;

    private static PropertyInfo pairItem;

    private static PropertyInfo pairElement;

    private static PropertyInfo pairCanCraft;

    private static MethodInfo configureNavigation;

    private static AccessTools.FieldRef<BuildUi, List<BuildUiPieceButton>> pieceButtons;

    private static AccessTools.FieldRef<BuildUi, RectTransform> pieceView;

    private static AccessTools.FieldRef<BuildUi, PieceTable> currentTool;

    private static AccessTools.FieldRef<BuildUi, int> currentList;

    private static AccessTools.FieldRef<BuildUi, List<IPieceList>> pieceLists;

    private static FieldInfo searchField;

    /// <summary>Resolves everything the two bars reflect on, once.</summary>
    internal static void Resolve(List<string> missingOptional)
    {
        List<string> missing = new();
        // The pair type may be non-public, so it is looked up by name instead of referenced.
        Type pair = typeof(InventoryGui).GetNestedType("RecipeDataPair", BindingFlags.Public | BindingFlags.NonPublic);

        pairRecipe = Property(pair, "Recipe", typeof(Recipe), missing);
        pairItem = Property(pair, "ItemData", typeof(ItemDrop.ItemData), missing);
        pairElement = Property(pair, "InterfaceElement", typeof(GameObject), missing);
        pairCanCraft = Property(pair, "CanCraft", typeof(bool), missing);
        // The field's type is List of the nested pair, so it can only be checked once the pair
        // type is found.
        availableRecipes = pair != null
            ? Field(typeof(InventoryGui), "m_availableRecipes", typeof(List<>).MakeGenericType(pair), missing)
            : null;
        UpdateRecipeList = Method(typeof(InventoryGui), "UpdateRecipeList", new[] { typeof(List<Recipe>) }, missing);
        updateCraftingPanel = Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) }, missing);

        // Added after the lookups, which skip reporting a missing pair type themselves beyond its
        // properties, so the list names the root cause too.
        if (pair == null)
        {
            missing.Add("InventoryGui.RecipeDataPair");
        }

        // Every crafting member must be found, or none is used: the hook is cleared so it is never
        // patched.
        CraftingFound = missing.Count == 0;

        if (!CraftingFound)
        {
            UpdateRecipeList = null;

            missingOptional.Add("the crafting window's bar (" + string.Join(", ", missing) + " not found: the window stays the game's own)");
        }

        // A fresh list keeps the crafting window's missing names out of the build menus' report.
        missing = new List<string>();
        UpdatePieceButtons = Method(typeof(BuildUi), "UpdatePieceButtons", Type.EmptyTypes, missing);
        UpdateSearch = Method(typeof(BuildUi), "UpdateSearch", new[] { typeof(string) }, missing);
        configureNavigation = Method(typeof(BuildUi), "ConfigureButtonNavigation", Type.EmptyTypes, missing);
        pieceButtons = FieldRef<BuildUi, List<BuildUiPieceButton>>("m_pieceButtons", missing);
        pieceView = FieldRef<BuildUi, RectTransform>("m_pieceView", missing);
        currentTool = FieldRef<BuildUi, PieceTable>("m_currentBuildTool", missing);
        currentList = FieldRef<BuildUi, int>("m_currentPieceList", missing);
        pieceLists = FieldRef<BuildUi, List<IPieceList>>("m_pieceLists", missing);
        // Looked up directly rather than through Field because any TMP_InputField subtype is
        // accepted, not only an exact type.
        searchField = typeof(BuildUi).GetField("m_searchField", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (searchField == null || !typeof(TMP_InputField).IsAssignableFrom(searchField.FieldType))
        {
            searchField = null;

            missing.Add("BuildUi.m_searchField");
        }

        BuildFound = missing.Count == 0;

        if (!BuildFound)
        {
            // Cleared so nothing patches these methods when part of the build menus' set is
            // missing.
            UpdatePieceButtons = null;
            UpdateSearch = null;

            missingOptional.Add("the build menus' bar (" + string.Join(", ", missing) + " not found: the menus stay the game's own)");
        }
    }

    /// <summary>The current rows, as the game holds them (each carrying its pair).</summary>
    internal static IList Rows(InventoryGui gui)
    {
        return availableRecipes.GetValue(gui) as IList;
    }

    internal static Recipe RecipeOf(object pair)
    {
        return pairRecipe.GetValue(pair) as Recipe;
    }

    internal static ItemDrop.ItemData ItemOf(object pair)
    {
        return pairItem.GetValue(pair) as ItemDrop.ItemData;
    }

    internal static GameObject ElementOf(object pair)
    {
        return pairElement.GetValue(pair) as GameObject;
    }

    internal static bool CanCraftOf(object pair)
    {
        // Unboxes directly; the property was checked to be bool at resolution.
        return (bool)pairCanCraft.GetValue(pair);
    }

    /// <summary>Redraws the crafting panel without keeping the selection, while there's a local player.</summary>
    internal static void RedrawCrafting(InventoryGui gui)
    {
        if (gui != null && updateCraftingPanel != null && Player.m_localPlayer != null)
        {
            // False is passed as the panel's keep-selection flag, so the selection is reset.
            updateCraftingPanel.Invoke(gui, new object[] { false });
        }
    }

    internal static List<BuildUiPieceButton> PieceButtons(BuildUi ui)
    {
        return pieceButtons(ui);
    }

    internal static RectTransform PieceView(BuildUi ui)
    {
        return pieceView(ui);
    }

    internal static PieceTable CurrentTool(BuildUi ui)
    {
        return currentTool(ui);
    }

    /// <summary>Whether the menu is showing the page of pieces the player built most recently.</summary>
    internal static bool OnRecent(BuildUi ui)
    {
        List<IPieceList> all = pieceLists(ui);
        int current = currentList(ui);

        // The index is checked against the list so a stale or negative page index reads as not
        // recent.
        return all != null && current >= 0 && current < all.Count && all[current] is RecentPieceList;
    }

    /// <summary>The text of the filter field, or empty when the field isn't showing.</summary>
    internal static string SearchText(BuildUi ui)
    {
        TMP_InputField field = searchField.GetValue(ui) as TMP_InputField;

        // A hidden or disabled field counts as empty even when it still holds text, so its old
        // filter isn't applied.
        return field != null && field.isActiveAndEnabled
            ? field.text ?? string.Empty
            : string.Empty;
    }

    /// <summary>Refills the build menu's buttons, while a build tool is active.</summary>
    internal static void RefillBuild(BuildUi ui)
    {
        if (ui != null && UpdatePieceButtons != null && CurrentTool(ui) != null)
        {
            UpdatePieceButtons.Invoke(ui, null);
        }
    }

    /// <summary>ConfigureButtonNavigation renumbers the buttons' navigation.</summary>
    internal static void Navigation(BuildUi ui)
    {
        configureNavigation?.Invoke(ui, null);
    }

    private static MethodInfo Method(Type type, string name, Type[] parameters, List<string> lost)
    {
        MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);

        // A method that returns something is refused too, since the callers invoke it and drop the
        // result.
        if (method == null || method.ReturnType != typeof(void))
        {
            lost.Add(type.Name + "." + name);

            return null;
        }

        return method;
    }

    private static FieldInfo Field(Type type, string name, Type fieldType, List<string> lost)
    {
        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (field == null || field.FieldType != fieldType)
        {
            lost.Add(type.Name + "." + name);

            return null;
        }

        return field;
    }

    private static PropertyInfo Property(Type type, string name, Type propertyType, List<string> lost)
    {
        PropertyInfo property = type?.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // Write-only or differently typed properties are treated as missing, as the getters cast
        // what they read.
        if (property == null || property.PropertyType != propertyType || !property.CanRead)
        {
            lost.Add("RecipeDataPair." + name);

            return null;
        }

        return property;
    }

    private static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name, List<string> lost)
    {
        FieldInfo field = typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        if (field == null || field.FieldType != typeof(F))
        {
            lost.Add(typeof(T).Name + "." + name);

            return null;
        }

        // A compiled field accessor, cheaper per call than FieldInfo.GetValue in per-frame code.
        return AccessTools.FieldRefAccess<T, F>(field);
    }
}
