using System;
using System.Collections.Generic;
using DrareVex.Catalogue;

namespace AddToCart.Menus;

/// <summary>
/// The two menus' bars as a whole: resolving their hooks, following the settings every frame, handing the
/// menus back to the game, and choosing which arrangement each tab shows.
/// </summary>
internal static class MenuBars
{
    /// <summary>
    /// Counts the changes to the list orders read from the settings.
    /// </summary>
    internal static int OrdersVersion { get; private set; }

    /// <summary>Resolves both windows' hooks and reports what couldn't be found.</summary>
    internal static void Resolve(List<string> missingOptional)
    {
        MenuHooks.Resolve(missingOptional);
    }

    /// <summary>
    /// Follows the list orders and both menus' settings. Each step runs on its own, and one that throws takes
    /// only that menu's bar off and hides it.
    /// </summary>
    internal static void Tick()
    {
        // The crafting menu is named here only so a failure has a bar to take off; the new orders
        // are read by both menus.
        Safely(MenuKind.Crafting, "reading the list orders", () => ListOrders());
        Safely(MenuKind.Crafting, "following the crafting window's settings", CraftingMenu.Tick);
        Safely(MenuKind.Build, "following the build menus' settings", BuildMenu.Tick);
    }

    /// <summary>
    /// Hands both windows back as the game has them: hides both bars, redraws the crafting window when it's
    /// showing, and refills the build menus.
    /// </summary>
    internal static void Undo()
    {
        Quietly(CraftingMenu.Hide);
        Quietly(() => { if (InventoryGui.instance != null && InventoryGui.IsVisible()) { CraftingMenu.Redraw(); } });
        Quietly(BuildMenu.Hide);
        Quietly(BuildMenu.Refill);
    }

    /// <summary>
    /// Puts a tab on its arrangement: the remembered one when tabs are remembered and one is on record; the
    /// customer's own earlier choice when tabs aren't remembered and one was made; otherwise the given one.
    /// </summary>
    internal static void View(string menu, MenuPick pick, string sort, string group)
    {
        // With remembering on, a tab on record wins over anything chosen this session; with it
        // off, a choice made this session wins over the given default.
        if (Remembers())
        {
            if (MenuMemory.View(menu, out string remembered, out string grouped))
            {
                pick.Sort = remembered;
                pick.Group = grouped;

                return;
            }
        }
        else if (pick.ViewChosen)
        {
            return;
        }

        pick.Sort = sort;
        pick.Group = group;
    }

    /// <summary>
    /// Sets a tab's arrangement as the customer's choice, and keeps it on record when tabs are remembered.
    /// </summary>
    internal static void Choose(string menu, MenuPick pick, string sort, string group)
    {
        pick.Sort = sort;
        pick.Group = group;
        pick.ViewChosen = true;

        if (Remembers())
        {
            MenuMemory.KeepView(menu, sort, group);
        }
    }

    /// <summary>Whether each tab's arrangement is remembered: on unless the setting says otherwise.</summary>
    private static bool Remembers()
    {
        // A missing setting counts as on, so remembering works before the settings are bound.
        return Settings.RememberEachTab == null || Settings.RememberEachTab.Value;
    }

    /// <summary>
    /// The last value seen for each of the five order settings, in the order checked below; all
    /// start null, so the first read always rebuilds and counts a version.
    /// </summary>
    private static readonly string[] OrdersFrom = new string[5];

    private static Orders orders = Orders.Default;

    /// <summary>
    /// The list orders, rebuilt from the settings whenever one of the five order settings changed, counting a
    /// new version each time.
    /// </summary>
    internal static Orders ListOrders()
    {
        // Before the settings exist the default orders stand and the version stays 0.
        if (Settings.CategoryOrder == null)
        {
            return orders;
        }

        // Non-short-circuit | so every Swap runs and records its value; with || a change in the
        // first would leave the later ones stale and rebuild again next frame.
        if (Swap(0, Settings.CategoryOrder.Value)
            | Swap(1, Settings.MaterialOrder.Value)
            | Swap(2, Settings.KindOrder.Value)
            | Swap(3, Settings.StationOrder.Value)
            | Swap(4, Settings.FamilyOrder.Value))
        {
            orders = Settings.ListOrders();

            ++OrdersVersion;
        }

        return orders;
    }

    /// <summary>
    /// Records the value and reports whether it differs from the last one seen at that slot.
    /// </summary>
    private static bool Swap(int at, string value)
    {
        if (OrdersFrom[at] == value)
        {
            return false;
        }

        OrdersFrom[at] = value;

        return true;
    }

    private static void Safely(MenuKind menu, string task, Action work)
    {
        try
        {
            work();
        }
        catch (Exception error)
        {
            MenuGuard.Lose(menu, "an error while " + task, error);

            // Hiding goes through Quietly because the bar may be half torn down already and a
            // second throw must not escape the frame's tick.
            Quietly(menu == MenuKind.Crafting ? CraftingMenu.Hide : BuildMenu.Hide);
        }
    }

    /// <summary>Only for undoing our own work: runs a step and ignores whatever it throws.</summary>
    private static void Quietly(Action step)
    {
        try
        {
            step();
        }
        catch (Exception)
        {
        }
    }
}
