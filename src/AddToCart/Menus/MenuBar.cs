using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DrareVex.Catalogue;
using DrareVex.Kit;

namespace AddToCart.Menus
{
    /// <summary>
    /// The picking bar over the menus: a biome and a kind to narrow the shelf, the Favorites switch, a sort and headings, and a
    /// filter box.
    ///
    /// <para>The biome and the kind are the same dropdowns from the station windows and Add to Cart's shopping list, their
    /// options counted over the recipes the other picks leave.</para>
    /// </summary>
    internal static class MenuRules
    {
        /// <summary>
        /// The options a dropdown left out do not narrow the recipes they are counted over, or a single pick would empty
        /// every other one of its options of the recipes.
        /// </summary>
        internal enum Except
        {
            Nothing,
            Biome,
            Kind,
        }

        /// <summary>The game's own order of a shelf, unsorted.</summary>
        internal const string GameOrder = "game";

        /// <summary>
        /// Fixed rows answer only to the typed query. The except named is skipped so a dropdown's
        /// own pick does not narrow the counts of its options. A null row, or a row without a
        /// listing, never passes.
        /// </summary>
        internal static bool Passes(MenuRow row, MenuPick pick, Except except = Except.Nothing)
        {
            if (row?.Listing == null) return false;
            if (row.Fixed) return Browse.Matches(row.Listing, pick.Query);

            // An empty or null biome pick means every biome. The comparison is an exact,
            // case-sensitive string match.
            if (except != Except.Biome && !string.IsNullOrEmpty(pick.Biome)
                && row.Listing.Biome != pick.Biome) return false;
            if (except != Except.Kind && !string.IsNullOrEmpty(pick.Kind)
                && row.Listing.Kind != pick.Kind) return false;
            // Favorites applies whatever is excepted, so the dropdowns count only starred recipes
            // while the switch is on.
            if (pick.FavoritesOnly && !row.Starred) return false;
            return Browse.Matches(row.Listing, pick.Query);
        }

        /// <summary>The recipes a whole pick shows, for counting its options.</summary>
        internal static List<MenuRow> Narrow(IEnumerable<MenuRow> rows, MenuPick pick)
        {
            // No except here, so this is exactly what the bar shows.
            return rows.Where(row => Passes(row, pick)).ToList();
        }

        /// <summary>The biome options, "All" first and each counted over the biomed recipes the other picks leave.</summary>
        internal static List<MenuChoice> BiomeChoices(IList<MenuRow> rows, MenuPick pick)
        {
            // Fixed rows are left out, so "All Biomes" counts only recipes a biome can narrow,
            // counted as if no biome were picked.
            var list = rows.Where(row => !row.Fixed && Passes(row, pick, Except.Biome)).ToList();
            var counts = new Dictionary<string, int>();
            foreach (var row in list)
            {
                // A null biome cannot be a dictionary key, so every listing counted here needs
                // one. An empty biome becomes an option of its own.
                counts.TryGetValue(row.Listing.Biome, out int c);
                counts[row.Listing.Biome] = c + 1;
            }
            // The picked biome stays an option, counted 0, even when the other picks leave none of
            // it, so the pick can still be seen and undone.
            if (!string.IsNullOrEmpty(pick.Biome) && !counts.ContainsKey(pick.Biome)) counts[pick.Biome] = 0;

            // "All" counts every row the other picks leave. With 3 Meadows and 2 Plains rows it
            // reads "All Biomes (5)". Its null value means no biome is picked.
            var options = new List<MenuChoice> { new MenuChoice { Value = null, Label = "All Biomes", Count = list.Count } };
            // The game's biome rank comes first. Names only break ties between equal ranks,
            // ignoring case.
            foreach (var each in counts.OrderBy(each => Taxonomy.BiomeRank(each.Key))
                .ThenBy(each => each.Key, Names))
                options.Add(new MenuChoice { Value = each.Key, Label = each.Key, Count = each.Value });
            return options;
        }

        /// <summary>The kind options, "All" first, in the game's own order, counted over the recipes the other picks leave.</summary>
        internal static List<MenuChoice> KindChoices(IList<MenuRow> rows, MenuPick pick, Orders orders)
        {
            var list = rows.Where(row => !row.Fixed && Passes(row, pick, Except.Kind)).ToList();
            var counts = new Dictionary<string, int>();
            foreach (var row in list)
            {
                string kind = row.Listing.Kind;
                // Kindless recipes count toward "All Kinds" but get no option. With 4 rows, one of
                // them kindless, "All" reads 4 while the options add up to 3.
                if (string.IsNullOrEmpty(kind)) continue;
                counts.TryGetValue(kind, out int c);
                counts[kind] = c + 1;
            }
            // As with the biome, a picked kind that nothing matches stays listed, counted 0.
            if (!string.IsNullOrEmpty(pick.Kind) && !counts.ContainsKey(pick.Kind)) counts[pick.Kind] = 0;

            var options = new List<MenuChoice> { new MenuChoice { Value = null, Label = "All Kinds", Count = list.Count } };
            foreach (var each in counts.OrderBy(each => orders.KindPlace(each.Key))
                .ThenBy(each => each.Key, Names))
                options.Add(new MenuChoice { Value = each.Key, Label = each.Key, Count = each.Value });
            return options;
        }

        /// <summary>Whether a dropdown is worth showing: at least two options to pick between.</summary>
        internal static bool Worth(IList<MenuChoice> choices, string picked)
        {
            // A pick in place keeps the dropdown shown so it can be cleared, even when nothing
            // else is left.
            if (!string.IsNullOrEmpty(picked)) return true;
            // "All" (null value) and options counted 0 do not count. All (5), Meadows (5), Plains
            // (0) gives one option, so the dropdown is hidden.
            return choices.Count(choice => choice.Value != null && choice.Count > 0) >= 2;
        }

        /// <summary>The sort dropdown's options: the game's own order, then the sorts that stand for a list.</summary>
        internal static List<SortOption> SortChoices(IList<Listing> shown)
        {
            // The game's order always leads, so a shelf always offers at least one sort.
            var offered = new List<SortOption>
                { new SortOption { Id = GameOrder, Label = "Game's Order" } };
            offered.AddRange(Browse.SortOptions(shown));
            return offered;
        }

        /// <summary>The option for a master setting's sort, or the game's own order where the rows cannot be sorted that way.</summary>
        internal static string SortOf(IList<SortOption> offered, string wanted)
            => offered.Any(option => option.Id == wanted) ? wanted : GameOrder;

        /// <summary>The group dropdown's options for the crafting shelf, under the kind picked.</summary>
        internal static List<GroupOption> GroupChoices(IList<Listing> shown, MenuPick pick, Orders orders)
            => Browse.GroupOptions(Shelf.Craft, SelectionOf(pick), shown, orders);

        /// <summary>The option for a master setting's heading mode, or the mode for a dimension a mod added.</summary>
        internal static GroupOption GroupOf(IList<GroupOption> offered, string wanted)
            => offered.FirstOrDefault(option => option.Id == wanted)
               ?? offered.FirstOrDefault(option => option.Id == "auto" && option.Label != "Auto"
                                                   && option.Dimension?.Id == wanted)
               ?? offered.FirstOrDefault(option => option.Id == "none");

        /// <summary>The same picks as a bar's dropdowns say them, for counting a tick against what it would show.</summary>
        internal static Selection SelectionOf(MenuPick pick)
        {
            // Only the kind reaches the selection. The biome pick plays no part in the group
            // options.
            if (!string.IsNullOrEmpty(pick.Kind)) return new Selection(Pick.Kind, pick.Kind);
            return Selection.All;
        }

        /// <summary>
        /// The shelf arranged as the sort and the headings say: one section without headings, or a section per value of the
        /// heading's dimension ("Other" where a row has none), in the dimension's order and then by name.
        /// </summary>
        internal static List<MenuSection> Arrange(IEnumerable<MenuRow> shown, string sort,
                                                  GroupOption group, bool canMakeFirst)
        {
            // Rows are sorted once before grouping. Each section then keeps the sort's order,
            // because rows are added to it in sequence.
            var byRow = RowOrder(sort, canMakeFirst);
            var sorted = shown.OrderBy(row => row, Comparer<MenuRow>.Create(byRow)).ToList();

            // A null group, "none", or an option without a dimension gives one section with a null
            // heading. Place draws no heading for it.
            if (group == null || group.Id == "none" || group.Dimension == null)
            {
                var all = new MenuSection();
                all.Rows.AddRange(sorted);
                return new List<MenuSection> { all };
            }

            var groups = new Dictionary<string, MenuSection>();
            foreach (var row in sorted)
            {
                string value = group.Dimension.Key(row.Listing);
                // Every row with an empty key lands under "Other", together with any rows whose
                // real value is "Other".
                if (string.IsNullOrEmpty(value)) value = "Other";
                if (!groups.TryGetValue(value, out var section))
                    groups[value] = section = new MenuSection { Heading = value };
                section.Rows.Add(row);
            }

            var dimension = group.Dimension;
            // Sections are ordered by the dimension's own order, then by heading ignoring case.
            // The dictionary's order plays no part.
            return groups.Values.OrderBy(section => dimension.Order(section.Heading))
                .ThenBy(section => section.Heading, Names).ToList();
        }

        /// <summary>One section's order: fixed rows first, then what can be made (where asked), then the sort, then the
        /// game's own order.</summary>
        internal static Comparison<MenuRow> RowOrder(string sort, bool canMakeFirst)
        {
            // Null, empty and the game's order all mean no sorter. Rows then fall through to
            // CanMake and Index.
            var bySort = sort == GameOrder || string.IsNullOrEmpty(sort) ? null : Browse.Sorter(sort);
            return (a, b) =>
            {
                // Fixed rows lead every section whatever the sort or canMakeFirst.
                if (a.Fixed != b.Fixed) return a.Fixed ? -1 : 1;
                // b is compared to a, so rows that can be made come before those that cannot.
                int order = canMakeFirst ? b.CanMake.CompareTo(a.CanMake) : 0;
                if (order == 0 && bySort != null) order = bySort(a.Listing, b.Listing);
                // Index breaks the last tie, keeping the game's order among equal keys and making
                // the order total.
                if (order == 0) order = a.Index.CompareTo(b.Index);
                return order;
            };
        }

        /// <summary>
        /// Whether the box's typing finds a listing: the game's own words first, then, where asked, the mod's own match
        /// over the listing.
        /// </summary>
        internal static bool BuildFinds(string typed, IEnumerable<string> gameWords, Listing listing, bool findsMore)
        {
            // Spaces are removed and the text lowercased, so "iron nails" looks for "ironnails".
            // Contains is ordinal and case-sensitive, so the game's words must already be
            // lowercase and without spaces to match.
            string term = (typed ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
            // Empty or space-only typing finds every listing.
            if (term.Length == 0) return true;
            if (gameWords != null && gameWords.Any(words => words != null && words.Contains(term))) return true;
            // The mod's match gets the typing as typed, not the squashed term.
            return findsMore && listing != null && Browse.Matches(listing, typed);
        }

        /// <summary>The collection a recipe's star belongs to under this setting: the game's station where the stars are told
        /// apart, one collection the stations share otherwise.</summary>
        internal static string FavoritesKey(FavoritesKept kept, string station, bool cooking)
        {
            // EveryStation shares one key, "*". CookingTogether sends cooking stations to
            // "~cooking" and the rest to their own station. Any other setting keys by station. A
            // null station shares the empty key.
            switch (kept)
            {
                case FavoritesKept.EveryStation: return "*";
                case FavoritesKept.CookingTogether:
                    if (cooking) return "~cooking";
                    break;
            }
            return station ?? string.Empty;
        }

        /// <summary>Whether a station cooks: where more than half of the recipes it can make are food or meads.</summary>
        internal static bool Cooking(IEnumerable<string> kindsMadeThere)
        {
            int made = 0, cooking = 0;
            foreach (string kind in kindsMadeThere ?? Enumerable.Empty<string>())
            {
                made++;
                if (kind == "Food" || kind == "Meads and Potions") cooking++;
            }
            // Strictly more than half: 4 of 8 is not cooking, 5 of 8 is. A station with no recipes
            // never cooks.
            return made > 0 && cooking * 2 > made;
        }

        /// <summary>The vertical places a list is laid out at, in the game's points from the top of the content: each section's
        /// own heading, then its rows, the headings' places collected too.</summary>
        internal static float Place(IList<MenuSection> sections, float space, float heading,
                                    List<(MenuRow row, float at)> rows, List<(string label, int count, float at)> headings)
        {
            // Results are appended to rows and headings, which are not cleared here. The return
            // value is the total height. A headed section with 2 rows, heading 30 and space 40,
            // puts the heading at 0 and the rows at 30 and 70, and returns 110.
            float at = 0f;
            foreach (var section in sections)
            {
                if (section.Heading != null)
                {
                    headings.Add((section.Heading, section.Rows.Count, at));
                    at += heading;
                }
                foreach (var row in section.Rows) { rows.Add((row, at)); at += space; }
            }
            return at;
        }

        /// <summary>How a dropdown's option reads: its words and how many listings it counts.</summary>
        internal static string Words(MenuChoice choice) => choice.Label + " (" + choice.Count + ")";

        /// <summary>What the empty grid says, telling what to do about the picks that caused it. A window on Favorites with
        /// nothing starred says where the star is.</summary>
        internal static string Empty(MenuPick pick, bool middleClick)
        {
            // The star hint shows only when Favorites is the sole pick. Any biome, kind or
            // non-blank typing gives the general line.
            if (pick.FavoritesOnly && string.IsNullOrEmpty(pick.Biome) && string.IsNullOrEmpty(pick.Kind)
                && string.IsNullOrWhiteSpace(pick.Query))
                return middleClick
                    ? "No favorites here. Untick the star beside the tabs, then middle-click a recipe to star it."
                    : "No favorites here. Untick the star beside the tabs to see every recipe.";
            return "Nothing here for what is picked above.";
        }

        /// <summary>The note under an empty grid whose picks still cared: the biome left nothing from the recipes
        /// around it, although the window holds recipes, which says to pick another biome rather than start over.</summary>
        internal static string EmptyGrid(MenuPick pick, int shown, int found)
        {
            // Only an empty grid in a window that found recipes gets the note, and only when a
            // biome is picked.
            if (shown != 0 || found <= 0) return null;
            if (string.IsNullOrEmpty(pick.Biome)) return null;
            return "Nothing here from " + pick.Biome + ": pick All Biomes or another biome.";
        }

        /// <summary>
        /// Invariant and case-insensitive, so name order does not change with the player's culture.
        /// </summary>
        private static readonly StringComparer Names = StringComparer.Create(CultureInfo.InvariantCulture, true);
    }

    /// <summary>
    /// The menus' picks, read at the point of use so the configuration file's own edits and the in-game page's land at once; a
    /// control wired at build must name its key at that moment instead.
    /// </summary>
    internal static class MenuSettings
    {
        /// <summary>The group's part name in the configuration file's headings.</summary>
        internal const string Part = "Menus";

        internal static ConfigEntry<bool> Crafting { get; private set; }
        internal static ConfigEntry<bool> Build { get; private set; }
        internal static ConfigEntry<FavoritesKept> FavoritesPer { get; private set; }
        internal static ConfigEntry<bool> MiddleClickStars { get; private set; }
        internal static ConfigEntry<bool> CraftableFirst { get; private set; }
        internal static ConfigEntry<MenuSort> CraftingSort { get; private set; }
        internal static ConfigEntry<MenuHeadings> CraftingHeadings { get; private set; }
        internal static ConfigEntry<bool> CraftingFilterBox { get; private set; }
        internal static ConfigEntry<bool> BuildFindsMore { get; private set; }
        internal static ConfigEntry<MenuSort> BuildSort { get; private set; }

        /// <summary>Binds the group's settings.</summary>
        internal static void Bind(ModuleSettings settings)
        {
            Crafting = settings.Bind(Part, "CraftingWindow", true,
                "Crafting window: narrow and sort", 619,
                "On (the default): the game's crafting window, at every station and by hand, gets a bar: a biome and a kind "
                + "to narrow its list, Favorites (only the recipes you starred), a sort and headings, and a filter box; "
                + "middle-click a recipe to star it. Off: the crafting window is the game's own again, at once.");
            Build = settings.Bind(Part, "BuildMenus", true,
                "Build menus: narrow and sort", 618,
                "On (the default): the build menus (hammer, hoe, cultivator …) get a bar under the pieces: a biome to narrow "
                + "what the open tab shows, and a sort. It shows for a tool whose pieces come from two biomes or more. Off: "
                + "the build menus are the game's own again, at once.");
            FavoritesPer = settings.Bind(Part, "FavoritesSwitchPer", FavoritesKept.CookingTogether,
                "Crafting window: Favorites switch kept", 617,
                "The crafting window's Favorites switch (the star beside the tabs: only the recipes you starred) is remembered "
                + "with your character, after closing the window and after a restart. CookingTogether (the default): one "
                + "switch shared by the cooking and fermenting stations (the cauldron, the food preparation table, the mead "
                + "ketill, and any other station whose recipes are mostly food or meads), and its own for each other kind of "
                + "station, so switching it on at the cauldron leaves the forge as it was. PerStation: each kind of station "
                + "its own. EveryStation: one switch for every station.");
            MiddleClickStars = settings.Bind(Part, "MiddleClickStars", true,
                "Crafting window: middle-click stars", 616,
                "On (the default): a middle-click on a recipe in the crafting window stars it; on a recipe already starred it opens "
                + "your lists, as Add to Cart's window does, where Remove from Favorites takes the star away. The stars and lists "
                + "are the game's own favorites, the same as in Add to Cart's window. Off: the middle-click does nothing there.");
            CraftableFirst = settings.Bind(Part, "CraftableFirst", true,
                "Crafting window: what you can craft first", 615,
                "With a sort picked on the bar (Progression, Name, Health …). On (the default): what you can craft now comes"
                + " first, as the game lists it, then the sort. Off: the sort alone. Game's Order is always the game's own.");
            CraftingSort = settings.Bind(Part, "CraftingSort", MenuSort.GameOrder,
                "Crafting window: default sort", 614,
                "How a station's list is sorted until you pick another sort on its bar, which each kind of station then "
                + "remembers with your character while \"Remember each tab's group and sort\" is on (off: while you play). "
                + "GameOrder (the default): as the game lists it. Progression: in the order you unlock things, Meadows to the "
                + "Deep North. Name: A to Z.");
            CraftingHeadings = settings.Bind(Part, "CraftingHeadings", MenuHeadings.None,
                "Crafting window: default headings", 613,
                "The headings of a station's list until you pick others on its bar (remembered the same way). None (the "
                + "default): one list, as the game draws it. Auto: headings that follow the kind picked (the kinds, or a "
                + "kind's weapon types, tool uses, food types …). Biome: a heading per biome.");
            CraftingFilterBox = settings.Bind(Part, "CraftingFilterBox", true,
                "Crafting window: filter box", 612,
                "On (the default): a filter box under the recipe list. Every word you type must be found in a recipe's name, "
                + "what it costs, its kind, its station or its biome. It stays hidden while MyLittleUI's own craft list filter "
                + "shows in the same place. Off: no box.");
            BuildFindsMore = settings.Bind(Part, "BuildFilterFindsMore", true,
                "Build menus: filter finds more", 611,
                "On (the default): the build menu's own filter box also finds pieces by their categories, biome and station "
                + "(\"plains\", \"lighting\", \"stonecutter\"), besides their names and materials. Off: it finds what the game's finds.");
            BuildSort = settings.Bind(Part, "BuildSort", MenuSort.GameOrder,
                "Build menus: default sort", 610,
                "How a build tool's pieces are sorted until you pick another sort on its bar, which each tool then remembers "
                + "the same way. The Recent tab always keeps the game's order, newest first. GameOrder (the default): as the "
                + "game lists them. Progression: Meadows to the Deep North, then the game's order. Name: A to Z.");
        }

        /// <summary>The sort's id on a shelf's option list, which names no prefab.</summary>
        internal static string SortId(MenuSort sort)
        {
            // Every other sort, GameOrder included, maps to the game's order.
            switch (sort)
            {
                case MenuSort.Progression: return "progression";
                case MenuSort.Name: return "name";
            }
            return MenuRules.GameOrder;
        }

        /// <summary>The mode's id on a shelf's option list.</summary>
        internal static string GroupId(MenuHeadings headings)
        {
            // Every other mode, None included, maps to "none".
            switch (headings)
            {
                case MenuHeadings.Auto: return "auto";
                case MenuHeadings.Biome: return "biome";
            }
            return "none";
        }
    }
}
