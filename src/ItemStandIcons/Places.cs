using System.Collections.Generic;
using HarmonyLib;
using DrareVex.ItemStands;
using UnityEngine;
using UnityEngine.UI;

namespace ItemStandIcons;

/// <summary>
/// Every place an item can be seen wears the mark: each inventory cell, the hotbar, the crafting
/// list, the chosen recipe, and every cost in the build hud. Listed by row root, not strings.
/// Every part checks <see cref="Settings.Showing"/> first: turned off, or taken off, they let go.
/// </summary>
internal static class Places
{
    private const string Mark = "ItemStandIcons_StandMark";
    private const string ArmorMark = "ItemStandIcons_ArmorMark";
    private const float Cell = 64f;      // the grid prefab's own size

    /// <summary>
    /// Set whenever any place draws with showing on. While it is true, the passes still run after
    /// showing is turned off, so old marks get taken down.
    /// </summary>
    private static bool shown;

    internal static bool Busy => shown || Settings.Showing;

    // -------------------------------------------------------------------
    // The refresh. Called every frame, and every frame does the same.
    // -------------------------------------------------------------------

    private sealed class Row
    {
        internal Transform Icon;
        internal GameObject Prefab;
    }

    // The crafting list and the trader list, rebuild by rebuild, each its own row set. Kept: drawing again is only moving things.
    private static readonly List<Row> RecipeRows = new();
    private static readonly List<Row> TraderRows = new();

    internal static void Tick()
    {
        // Rows whose icon object has been destroyed compare equal to null in Unity. They are
        // dropped before drawing so no destroyed transform is touched.
        RecipeRows.RemoveAll(row => row.Icon == null);
        TraderRows.RemoveAll(row => row.Icon == null);

        if (!Settings.Showing)
        {
            // Hides only once. After HideAll clears shown, later ticks return at once.
            if (shown) HideAll();
            return;
        }

        var look = Settings.CurrentLook;
        var rule = Settings.CurrentRule;

        if (RecipeRows.Count > 0 && InventoryGui.IsVisible()) DressRows(RecipeRows, Settings.InCraftingList.Value, look, rule);
        if (TraderRows.Count > 0 && StoreGui.IsVisible()) DressRows(TraderRows, Settings.AtTrader.Value, look, rule);
    }

    // Nothing open any more: take everything off.
    internal static void HideAll()
    {
        StandBadge.HideAll(Mark);
        StandBadge.HideAll(ArmorMark);
        Aim.Forget();
        shown = false;
    }

    // -------------------------------------------------------------------
    // One spot: draw the mark with the stand facing the way it fits.
    // -------------------------------------------------------------------

    private static void Put(Transform host, Fit fit, StandLook look, float icon)
    {
        StandBadge.Show(host, Mark, fit & Fit.Both, look, icon);
        StandBadge.Show(host, ArmorMark, fit & Fit.Armor, look, icon);
    }

    private static void Hide(Transform host)
    {
        StandBadge.Hide(host, Mark);
        StandBadge.Hide(host, ArmorMark);
    }

    // -------------------------------------------------------------------
    // The places it fits, one rule.
    // -------------------------------------------------------------------
    private static Fit FitOf(GameObject prefab, StandRule rule, bool yourItems)
    {
        if (prefab == null) return Fit.None;
        return Aim.Filter(StandFit.Of(prefab, rule), prefab, yourItems);
    }

    // One row a time, on all of them: crafting list, trader list.
    private static void DressRows(List<Row> rows, bool on, StandLook look, StandRule rule)
    {
        foreach (var row in rows)
        {
            // With the place switched off the row is still drawn with no fit, which clears any
            // mark it had.
            var fit = on ? FitOf(row.Prefab, rule, false) : Fit.None;
            Put(row.Icon, fit, look, IconSize(row.Icon, 32f));
        }

        // Only a drawing pass sets shown. A clearing pass leaves it as it was.
        if (on) shown = true;
    }

    // Made for the icon it is on: the mark takes up the same room as the icon.
    private static float IconSize(Transform icon, float fallback) =>
        icon is RectTransform rect && rect.rect.height > 1f ? rect.rect.height : fallback;

    // -------------------------------------------------------------------
    // The grids: the inventory window, its grids, every chest.
    // -------------------------------------------------------------------

    // Every cell is drawn: the content of the cells in use, and nothing in the empty ones.
    internal static void AfterGrid(InventoryGrid grid)
    {
        var gui = InventoryGui.instance;
        if (gui == null || grid == null) return;

        var inventoryGrid = grid == gui.m_playerGrid;
        var on = Settings.Showing && (inventoryGrid ? Settings.InInventory.Value : Settings.InChests.Value);
        // Off and nothing ever drawn means there is nothing to clear, so the grid work is skipped.
        if (!on && !shown) return;

        var inventory = GameHooks.InventoryOf(grid);
        var elements = GameHooks.ElementsOf(grid);
        if (inventory == null || elements == null) return;

        // A null look is passed only together with no fit, so every mark comes off.
        var look = on ? Settings.CurrentLook : null;
        var rule = Settings.CurrentRule;

        At.Clear();
        if (on)
        {
            shown = true;
            // Items are found by grid position, because cells are matched to items by where they
            // sit, not by their order in the list.
            foreach (var item in inventory.GetAllItems())
                At[Key(item.m_gridPos.x, item.m_gridPos.y)] = item;
        }

        foreach (var element in elements)
        {
            if (element == null) continue;

            var fit = Fit.None;
            if (on && At.TryGetValue(Key(element.Position.x, element.Position.y), out var item))
                fit = FitOf(StandFit.PrefabOf(item), rule, inventoryGrid);

            Put(element.transform, fit, look, Cell);
        }
        At.Clear();
    }

    /// <summary>
    /// Cell position packed into one key, y times 1024 plus x. For example (3, 2) gives 2051.
    /// Columns stay apart only while x is below 1024.
    /// </summary>
    private static int Key(int x, int y) => y * 1024 + x;      // a grid is 8 wide; 1024 keeps them apart

    // -------------------------------------------------------------------
    // The hotbar. Its items are not in the grid's list.
    // -------------------------------------------------------------------

    internal static void AfterHotbar(HotkeyBar bar)
    {
        var on = Settings.Showing && Settings.OnHotbar.Value;
        if (bar == null || (!on && !shown)) return;

        var slots = GameHooks.HotbarElements(bar);
        if (slots == null) return;

        var look = on ? Settings.CurrentLook : null;
        var rule = Settings.CurrentRule;

        At.Clear();
        var items = on ? GameHooks.HotbarItems(bar) : null;
        if (items != null)
        {
            shown = true;
            foreach (var item in items)
                if (item != null) At[item.m_gridPos.x] = item;
        }

        for (var i = 0; i < slots.Count; i++)
        {
            var element = GameHooks.ObjectOf(slots[i]);
            if (element == null) continue;

            // Every slot is drawn: the content of the filled ones, and nothing in the empty ones.
            var fit = Fit.None;
            if (At.TryGetValue(i, out var item))
                fit = FitOf(StandFit.PrefabOf(item), rule, true);      // the hotbar is yours too

            Put(element.transform, fit, look, Cell);
        }
        At.Clear();
    }

    // -------------------------------------------------------------------
    // The crafting list, and the icon at the bottom of it.
    // -------------------------------------------------------------------

    // Called as each row is added. A list of one is a new rebuild.
    // The last added row is the new one: the other rows are already on rows, and more may follow.
    internal static void AfterAddRecipe(InventoryGui gui)
    {
        var recipes = GameHooks.AvailableRecipes(gui);
        if (recipes is null || recipes.Count == 0) return;

        // Rows are added one at a time, so a list of one means the list was rebuilt and the old
        // rows are gone.
        if (recipes.Count == 1) RecipeRows.Clear();

        var newest = recipes[recipes.Count - 1];
        var row = GameHooks.RowOf(newest);
        var icon = row != null ? row.transform.Find("icon") : null;
        // Returns early if this icon is already the last row, so a repeated call does not add the
        // same row twice.
        if (icon == null || (RecipeRows.Count > 0 && RecipeRows[RecipeRows.Count - 1].Icon == icon)) return;

        var recipe = GameHooks.RecipeOf(newest);
        var prefab = recipe != null && recipe.m_item != null ? recipe.m_item.gameObject : null;
        var added = new Row { Icon = icon, Prefab = prefab };
        RecipeRows.Add(added);

        // Only the new row is drawn here. The rows already kept are drawn by Tick.
        if (Settings.Showing)
            DressRows(new List<Row> { added }, Settings.InCraftingList.Value, Settings.CurrentLook, Settings.CurrentRule);
    }

    internal static void AfterUpdateRecipe(InventoryGui gui)
    {
        var on = Settings.Showing && Settings.OnChosenRecipe.Value;
        if (gui == null || (!on && !shown)) return;

        var fit = Fit.None;
        if (on)
        {
            shown = true;
            var recipe = GameHooks.SelectedRecipe(gui);
            // The fit is worked out once and shared by the recipe icon and the upgrade icon.
            fit = recipe != null && recipe.m_item != null ? FitOf(recipe.m_item.gameObject, Settings.CurrentRule, false) : Fit.None;
        }

        var look = on ? Settings.CurrentLook : null;

        // A turned off icon gets no mark.
        var recipeIcon = gui.m_recipeIcon;
        if (recipeIcon != null)
            Put(recipeIcon.transform, recipeIcon.enabled ? fit : Fit.None, look, IconSize(recipeIcon.transform, Cell));

        // The upgrade icon only while it is shown.
        var upgradeIcon = gui.m_upgradeItemIcon;
        if (upgradeIcon != null)
            Put(upgradeIcon.transform, upgradeIcon.enabled && upgradeIcon.gameObject.activeInHierarchy
                                       ? fit : Fit.None, look, IconSize(upgradeIcon.transform, 32f));
    }

    // -------------------------------------------------------------------
    // The build and repair costs: every cost is a row root.
    // -------------------------------------------------------------------

    internal static void AfterSetupRequirement(Transform root, Piece.Requirement requirement, bool filled)
    {
        if (root == null) return;

        var hud = Hud.instance;
        // The root must belong to the hud cost rows or to the recipe ingredient rows. Any other
        // caller's rows are left alone.
        var inHud = Contains(hud != null ? hud.m_requirementItems : null, root);
        // The crafting list is checked only when the root is not in the hud, so a root in the hud
        // is never counted as both.
        var inCrafting = !inHud
                      && Contains(InventoryGui.instance != null ? InventoryGui.instance.m_recipeRequirementList : null, root);
        if (!inHud && !inCrafting) return;

        // Build costs also need GameHooks.SetupPieceInfo to exist.
        var on = Settings.Showing && (inHud ? Settings.OnBuildCosts.Value && GameHooks.SetupPieceInfo != null
                                            : Settings.OnIngredients.Value);
        if (!on && !shown) return;

        var fit = Fit.None;
        if (on)
        {
            shown = true;
            // An empty row still gets Put with no fit, so a mark from its earlier use is cleared.
            if (filled && requirement?.m_resItem != null)
                fit = FitOf(requirement.m_resItem.gameObject, Settings.CurrentRule, false);
        }

        // Empty row or filled one alike: the mark is there, the row only states what fits.
        Put(root, fit, on ? Settings.CurrentLook : null, Cell);
    }

    // Leaving the crafting list or an old piece's hud: the rows belong to others then.
    internal static void AfterHideRequirement(Transform root) => Hide(root);

    // Left over rows, the ones a piece does not use, lose their mark.
    internal static void AfterSetupPieceInfo(Hud hud, Piece piece)
    {
        var rows = hud != null ? hud.m_requirementItems : null;
        if (rows is null) return;

        var used = piece != null && piece.m_resources != null ? piece.m_resources.Length : 0;
        // Rows from the used count up to the end belong to no resource of this piece. Zero used
        // clears them all.
        for (var i = used; i < rows.Length; i++)
            if (rows[i] != null) Hide(rows[i].transform);
    }

    private static bool Contains(GameObject[] rows, Transform root)
    {
        if (rows is null) return false;
        foreach (var row in rows)
            if (row != null && row.transform == root) return true;
        return false;
    }

    // -------------------------------------------------------------------
    // The trader list. Its rows hold no item: the trade does, so
    // the place knows each row's item from the store itself. Matched by the
    // icon's own sprite, which the store fills the same way it fills the rows.
    // -------------------------------------------------------------------

    private static Sprite PictureOf(Trader.TradeItem trade) =>
        trade.m_icon != null ? trade.m_icon : trade.m_prefab?.m_itemData?.m_shared?.m_icons is { Length: > 0 } icons ? icons[0] : null;

    internal static void AfterFillStore(StoreGui store)
    {
        // The old rows are cleared first, so a failed match below leaves no rows from the store's
        // last fill.
        TraderRows.Clear();

        var rows = GameHooks.StoreRows(store);
        var trader = GameHooks.StoreTrader(store);
        var trades = rows != null && trader != null ? trader.GetAvailableItems() : null;
        // Rows are paired with trades by index. That pairing only holds when the counts are equal,
        // so otherwise nothing is kept.
        if (trades is null || trades.Count != rows.Count) return;

        for (var i = 0; i < rows.Count; i++)
        {
            var icon = rows[i] != null ? rows[i].transform.Find("icon") : null;
            var prefab = trades[i]?.m_prefab;
            if (icon == null || prefab == null) continue;

            var image = icon.GetComponent<Image>();
            // The sprite check confirms that row i really shows trade i. A row that does not match
            // gets no mark.
            if (image is not null && image.sprite == PictureOf(trades[i]))
                TraderRows.Add(new Row { Icon = icon, Prefab = prefab.gameObject });
        }

        if (Settings.Showing) DressRows(TraderRows, Settings.AtTrader.Value, Settings.CurrentLook, Settings.CurrentRule);
    }

    /// <summary>
    /// Scratch map shared by the grid and hotbar passes, filled and cleared inside each call. It is
    /// never left holding items between calls.
    /// </summary>
    private static readonly Dictionary<int, ItemDrop.ItemData> At = new();
}
