/*
 * Binds the module's config entries through the shared ModuleSettings, then lets MenuSettings,
 * Discovery and WidgetSettings bind theirs on the same object. ListOrders later turns the family
 * and kind order strings into an Orders value, so it reads entries that are null until Bind has
 * run. Each order string is completed by Named, which appends any family the string left out.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.Kit;
using DrareVex.Widgets;
using AddToCart.Menus;

namespace AddToCart
{
    /// <summary>
    /// The module's settings: the menus' bars, what is undiscovered, whether each tab's view is remembered, and the
    /// orders the lists' headings follow.
    /// </summary>
    internal static class Settings
    {
        internal static ConfigEntry<bool> RememberEachTab { get; private set; }
        internal static ConfigEntry<string> FamilyOrder { get; private set; }
        internal static ConfigEntry<string> KindOrder { get; private set; }
        internal static ConfigEntry<string> CategoryOrder { get; private set; }
        internal static ConfigEntry<string> MaterialOrder { get; private set; }
        internal static ConfigEntry<string> StationOrder { get; private set; }

        /// <summary>
        /// Must run before ListOrders or Named is called, since both read entries set only here.
        /// </summary>
        internal static void Bind(ModuleSettings settings)
        {
            RememberEachTab = settings.Bind("General", "RememberEachTab", true,
                "Remember each tab's group and sort", 950,
                "On (the default): the sort and headings you pick on a menu's bar are kept for that station or tool with your "
                + "character, after closing the window and after a restart. Off: they are kept while you play, and each "
                + "starts from the default sort and headings the next time.");
            FamilyOrder = settings.Bind("Orders", "FamilyOrder", string.Join(", ", Taxonomy.Families),
                "Order of the families", 509,
                "The families' order when the lists are headed by family, names parted by commas. A family left out comes "
                + "after those named, in the order out of the box.");
            // The kind order defaults to the same family names as FamilyOrder, and Named completes
            // it from that same list.
            KindOrder = settings.Bind("Orders", "KindOrder", string.Join(", ", Taxonomy.Families),
                "Order of the kinds", 508,
                "The order of the kinds in the crafting window's kind dropdown, names parted by commas. A kind left out comes "
                + "after those named, in the order out of the box.");
            // This and the next two default to empty, unlike the two lists above, which start out
            // holding every family.
            CategoryOrder = settings.Bind("Orders", "CategoryOrder", string.Empty,
                "Order of the building categories", 507,
                "The building categories' order, names parted by commas. Empty (the default): the game's order.");
            MaterialOrder = settings.Bind("Orders", "MaterialOrder", string.Empty,
                "Order of the building materials", 506,
                "The building materials' order, names parted by commas. Empty (the default): the game's order.");
            StationOrder = settings.Bind("Orders", "StationOrder", string.Empty,
                "Order of the stations", 505,
                "The crafting stations' order, names parted by commas. Empty (the default): the game's order.");
            MenuSettings.Bind(settings);
            Discovery.Bind(settings);
            // The shared room beside a button's words, which the lists popup's buttons follow.
            WidgetSettings.Bind(settings);
        }

        /// <summary>The orders as the settings say them: the named families and kinds first, the rest after in their own order.</summary>
        internal static Orders ListOrders()
        {
            // Both lists pass through Named, so each holds every family at least once.
            Orders orders = new Orders(Named(FamilyOrder.Value));
            orders.Kinds.AddRange(Named(KindOrder.Value));
            return orders;
        }

        private static List<string> Named(string line)
        {
            // Only the first item of Apply's result is used; how unknown or repeated names are
            // treated is up to Apply.
            List<string> order = Orders.Apply(line, Taxonomy.Families, null).Item1;
            // For example, with families A, B and C, and Apply giving [C], the loop appends A and
            // then B, giving C, A, B.
            foreach (string family in Taxonomy.Families)
                if (!order.Contains(family)) order.Add(family);
            return order;
        }
    }
}
