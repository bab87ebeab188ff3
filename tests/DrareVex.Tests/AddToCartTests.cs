/*
 * Drives the Add to Cart features through the game's own crafting window and build menu. Each test
 * builds a small world with World, opens a window with Craft or the hammer's build menu, and acts
 * as the player would through Choose, MiddleClick, Press or the filter box. Engine lets frames or
 * seconds pass, and the test then reads back what the lists show. World sets the static workbench,
 * cauldron and hammer, so it must run before Craft or any use of the hammer. Settings are changed
 * through Pack.Setting and take hold after a frame.
 */
using System.Collections.Generic;
using System.Linq;
using AddToCart;
using AddToCart.Menus;
using DrareVex.Catalogue;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace DrareVex.Tests
{
    public class AddToCartTests
    {
        /// <summary>
        /// The name that Pack looks up this plugin's host and settings by.
        /// </summary>
        private const string Section = "Add to Cart";

        /// <summary>
        /// Set anew by each call to World, so Craft must come after World in a test.
        /// </summary>
        private static CraftingStation workbench, cauldron;
        /// <summary>
        /// Set by World, whose piece table it carries; only the build-menu test equips it.
        /// </summary>
        private static ItemDrop hammer;

        /// <summary>
        /// A world where deer roam the meadows and trolls the black forest; a workbench and a cauldron with their
        /// recipes, and a hammer whose pieces are made of wood and of what the deer and trolls drop.
        /// </summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "Wood");
            ItemDrop hide = StandInWorld.MakeItem("DeerHide", "Deer hide");
            ItemDrop troll = StandInWorld.MakeItem("TrollHide", "Troll hide");
            // Each creature drops one item, so a recipe's biome is traced from what it takes back
            // to the spawner. Deer hide comes from Meadows and Plains, troll hide from the Black
            // Forest, and wood has no spawner, so what takes wood falls under Other.
            SpawnSystem spawns = new GameObject("_SpawnSystem").AddComponent<SpawnSystem>();
            spawns.m_spawners.Add(Creature("Deer", Heightmap.Biome.Meadows | Heightmap.Biome.Plains, hide));
            spawns.m_spawners.Add(Creature("Troll", Heightmap.Biome.BlackForest, troll));
            workbench = Station("Workbench");
            cauldron = Station("Cauldron");
            // Four workbench recipes: a weapon and ammo from wood, a helmet from deer hide and a
            // chest piece from troll hide. The tests expect the unsorted list in this order.
            Recipe(workbench, "Club", ItemType.OneHandedWeapon, wood);
            Recipe(workbench, "Hide cap", ItemType.Helmet, hide);
            Recipe(workbench, "Troll coat", ItemType.Chest, troll);
            Recipe(workbench, "Arrow", ItemType.Ammo, wood);
            // The cauldron's own two recipes let the per-station test see a separate list.
            Recipe(cauldron, "Stew", ItemType.Consumable, hide);
            Recipe(cauldron, "Broth", ItemType.Consumable, troll);
            hammer = StandInWorld.MakeItem("Hammer", "Hammer", 1, ItemType.Tool);
            // The hammer's table holds a repair piece with no resources, then pieces from wood,
            // deer hide, troll hide and wood again.
            PieceTable table = new GameObject("_HammerPieces").AddComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = table;
            table.m_pieces.AddRange(new[] { Piece("repair", null), Piece("Wood wall", wood), Piece("Hide rug", hide), Piece("Troll bed", troll), Piece("Chest", wood) });
            // Marked as repair, so the build test can see it stay through any biome choice.
            table.m_pieces[0].GetComponent<Piece>().m_repairPiece = true;
            // The Container is all that sets the chest apart from the wood wall, and the build
            // test finds it alone by "storage".
            table.m_pieces[4].AddComponent<Container>();
            return player;
        }

        /// <summary>
        /// Builds a spawner entry for a creature that drops one item. The prefab is left inactive
        /// so its components don't wake in the scene.
        /// </summary>
        private static SpawnSystem.SpawnData Creature(string name, Heightmap.Biome biome, ItemDrop drops)
        {
            GameObject creature = new GameObject(name);
            creature.SetActive(false);
            creature.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drops.gameObject });
            return new SpawnSystem.SpawnData { m_name = name, m_prefab = creature, m_biome = biome };
        }

        private static CraftingStation Station(string name)
        {
            GameObject go = new GameObject(name);
            CraftingStation station = go.AddComponent<CraftingStation>();
            station.m_name = name;
            return station;
        }

        /// <summary>
        /// Registers with ObjectDB a recipe at the station that makes a new item of the type from
        /// one resource. The item's prefab name drops the spaces, so "Hide cap" becomes HideCap,
        /// while the list shows "Hide cap".
        /// </summary>
        private static void Recipe(CraftingStation station, string item, ItemType type, ItemDrop from)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = StandInWorld.MakeItem(item.Replace(" ", ""), item, 1, type);
            recipe.m_craftingStation = station;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = from } };
            ObjectDB.instance.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Makes an inactive piece prefab named in lower case with underscores, which is the name
        /// Shown reads: "Wood wall" becomes wood_wall. With no item given, the piece needs no
        /// resources.
        /// </summary>
        private static GameObject Piece(string name, ItemDrop from)
        {
            GameObject go = new GameObject(name.Replace(" ", "_").ToLowerInvariant());
            go.SetActive(false);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            if (from != null) piece.m_resources = new[] { new Piece.Requirement { m_resItem = from } };
            return go;
        }

        /// <summary>Opens the crafting window at the station.</summary>
        private static Transform Craft(Player player, CraftingStation station)
        {
            // Hiding first and letting a frame pass means each call opens the window anew at the
            // given station, which the per-station test relies on.
            InventoryGui.instance.Hide();
            Engine.Frame();
            player.SetCraftingStation(station);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            // Found by name under the crafting panel; Find gives null if no bar was made.
            return InventoryGui.instance.m_crafting.Find("AddToCart_MenuBar");
        }

        /// <summary>
        /// The display names of the listed recipes, in the order the window lists them.
        /// </summary>
        private static List<string> Recipes() => InventoryGui.instance.ListedRecipes().Select(recipe => recipe.m_item.m_itemData.m_shared.m_name).ToList();

        /// <summary>The bar's dropdown that offers the words.</summary>
        private static Dropdown Offering(Transform bar, string words)
            => bar.GetComponentsInChildren<Dropdown>(true).First(dropdown => dropdown.options.Any(option => option.text.StartsWith(words)));

        /// <summary>Picks the option that starts with the words, as the player's click does, and lets a frame pass.</summary>
        private static void Choose(Transform bar, string words)
        {
            Dropdown dropdown = Offering(bar, words);
            // Setting value raises the dropdown's change as a click would. Options are matched by
            // prefix because they carry counts, as in "Meadows (1)".
            dropdown.value = dropdown.options.FindIndex(option => option.text.StartsWith(words));
            Engine.Frame();
        }

        /// <summary>
        /// The row is the parent of the TextMeshPro label equal to the item; First throws if no
        /// such row is listed.
        /// </summary>
        private static GameObject Row(string item)
            => InventoryGui.instance.m_recipeListRoot.GetComponentsInChildren<TMPro.TMP_Text>().First(text => text.text == item).transform.parent.gameObject;

        private static void MiddleClick(string item)
        {
            // The row's handler is called directly with a middle button, since no real pointer is
            // present.
            Row(item).GetComponent<RecipeStarClick>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Middle });
            Engine.Frame();
        }

        private static void Press(Transform under, string words)
        {
            // The button is the one whose child Text equals the words exactly.
            under.GetComponentsInChildren<Button>().First(button => button.GetComponentInChildren<Text>().text == words).Press();
            Engine.Frame();
        }

        [Fact]
        public void AddToCartStartsActiveWithNoMissingPart()
        {
            // A world alone is enough here. The log from its start is searched for the ready line
            // and for any "Not found" report tagged with this plugin.
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("[Info:Add to Cart] Add to Cart 0.1.0 is ready.", log);
            Assert.DoesNotContain(":Add to Cart] Not found", log);
        }

        [Fact]
        public void TheCraftingWindowsBarNarrowsSortsAndHeadsTheRecipes()
        {
            Player player = World();
            Transform bar = Craft(player, workbench);
            Assert.True(bar.gameObject.activeSelf);
            // With nothing chosen, the window keeps the game's order.
            Assert.Equal(new[] { "Club", "Hide cap", "Troll coat", "Arrow" }, Recipes());
            // The biomes come from where what a recipe takes drops: the deer's first biome, the troll's.
            Assert.Equal(new[] { "All Biomes (4)", "Meadows (1)", "Black Forest (1)", "Other (2)" }, Offering(bar, "All Biomes").options.Select(option => option.text));
            // The Black Forest leaves only the one recipe made from troll hide.
            Choose(bar, "Black Forest");
            Assert.Equal(new[] { "Troll coat" }, Recipes());
            Choose(bar, "All Biomes");
            // The kinds, counted over what the biome leaves, in the families' order.
            Assert.Equal(new[] { "All Kinds (4)", "Weapons (1)", "Armor (2)", "Ammo (1)" }, Offering(bar, "All Kinds").options.Select(option => option.text));
            Choose(bar, "Armor");
            Assert.Equal(new[] { "Hide cap", "Troll coat" }, Recipes());
            Choose(bar, "All Kinds");
            Choose(bar, "Name");
            // Sorted by name, Arrow comes first.
            Assert.Equal(new[] { "Arrow", "Club", "Hide cap", "Troll coat" }, Recipes());
            // The caption carries a "Sort:" prefix while the options begin with the sort's name,
            // which is why Offering finds this dropdown by "Name".
            Assert.Equal("Sort: Name", Offering(bar, "Name").captionText.text);
            Choose(bar, "Biome");
            // By biome, the list follows the biome options: Hide cap under Meadows, Troll coat
            // under the Black Forest, and the two wood recipes last under Other.
            Assert.Equal(new[] { "Hide cap", "Troll coat", "Arrow", "Club" }, Recipes());
            // Headings are Text objects under rows named AddToCart_MenuHeading. Their text runs on
            // after two spaces and a "<" tag, so only the part before that is compared.
            Assert.Equal(new[] { "Meadows", "Black Forest", "Other" }, InventoryGui.instance.m_recipeListRoot.GetComponentsInChildren<Text>()
                .Where(text => text.transform.parent.name == "AddToCart_MenuHeading").Select(text => text.text.Substring(0, text.text.IndexOf("  <"))));

            // Off, the window is the game's own again at once.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Engine.Frame();
            // The bar is kept but made inactive.
            Assert.False(bar.gameObject.activeSelf);
            Assert.Equal(new[] { "Club", "Hide cap", "Troll coat", "Arrow" }, Recipes());
        }

        [Fact]
        public void TheFilterBoxNarrowsOnceTypingPausesAndHoldsTheGamesKeysWhileTyping()
        {
            Player player = World();
            Transform bar = Craft(player, workbench);
            InputField filter = bar.GetComponentInChildren<InputField>();
            filter.ActivateInputField();
            filter.text = "troll";
            // Setting the text while the field is active counts as typing. One frame later all
            // four recipes still show, because narrowing waits for the typing to pause.
            Engine.Frame();
            Assert.Equal(4, Recipes().Count);
            // While the box has focus, Chat reports focus; this test takes that as the game's keys
            // being held.
            Assert.True(Chat.instance.HasFocus());
            // 0.3 seconds is past the pause, so "troll" now applies and leaves Troll coat alone.
            Engine.Seconds(0.3f);
            Assert.Equal(new[] { "Troll coat" }, Recipes());
            // Words are found in what a recipe takes and its biome too.
            filter.text = "deer meadows";
            Engine.Seconds(0.3f);
            // "deer" is found through Deer hide and "meadows" through the deer's biome; Hide cap
            // is the one recipe either word reaches.
            Assert.Equal(new[] { "Hide cap" }, Recipes());
            filter.DeactivateInputField();
            // Three frames pass after the field is left before focus is checked again.
            Engine.Frames(3);
            Assert.False(Chat.instance.HasFocus());
            // Closing the window takes the words with it.
            InventoryGui.instance.Hide();
            Engine.Frame();
            Assert.Equal("", filter.text);
        }

        [Fact]
        public void TheFilterBoxStandsAsideWhileMyLittleUIsShows() => Pack.InOwnGame(() =>
        {
            // A second plugin is started in this game, which is why the test runs in its own game.
            // Its field, MLUI_FilterField, shows, and this plugin's box is hidden.
            Pack.Start(null, typeof(MyLittleUI.Plugin));
            Player player = World();
            InputField filter = Craft(player, workbench).GetComponentInChildren<InputField>(true);
            Engine.Frame();
            Assert.True(InventoryGui.instance.m_crafting.Find("MLUI_FilterField").gameObject.activeSelf);
            Assert.False(filter.gameObject.activeInHierarchy);
            // Turning that plugin's filter setting off through its config brings this box back
            // within two frames.
            BepInEx.Bootstrap.Chainloader.PluginInfos[MyLittleUI.Plugin.Guid].Instance.Config["Crafting", "Filter field"].BoxedValue = false;
            Engine.Frames(2);
            Assert.True(filter.gameObject.activeInHierarchy);
        });

        [Fact]
        public void MiddleClickStarsARecipeAndOnAStarredOneOpensItsLists()
        {
            Player player = World();
            Craft(player, workbench);
            // A first middle-click on an unstarred recipe stars it in the game's favorites store
            // and puts a star mark on that row only.
            MiddleClick("Hide cap");
            FavoritePieceList store = GameLists.Store;
            Assert.True(GameLists.IsStarred(store, "Hide cap"));
            Assert.NotNull(Row("Hide cap").transform.Find("AddToCart_MenuStar"));
            Assert.Null(Row("Club").transform.Find("AddToCart_MenuStar"));

            // The same click on a starred recipe opens the lists popup instead.
            MiddleClick("Hide cap");
            Assert.True(MenuListsPopup.IsOpen);
            Transform popup = InventoryGui.instance.m_inventoryRoot.Find("AddToCart_MenuLists");
            // A list is made by typing its name and pressing Add List. The first list is number 0
            // and holds the recipe the popup was opened for.
            popup.GetComponentInChildren<InputField>().text = "Hunting";
            Press(popup, "Add List");
            Assert.Equal("Hunting", GameLists.ListName(store, 0));
            Assert.True(GameLists.InList(store, "Hide cap", 0));
            // A name the game refuses says why and adds nothing.
            popup = InventoryGui.instance.m_inventoryRoot.Find("AddToCart_MenuLists");
            popup.GetComponentInChildren<InputField>().text = "a;b";
            Press(popup, "Add List");
            Assert.Equal(1, GameLists.ListCount(store));
            Assert.Contains(popup.GetComponentsInChildren<Text>(), text => text.text == "a list's name can't hold , ; or |");
            // Removing from favorites both unstars the recipe and closes the popup.
            Press(popup, "Remove from Favorites");
            Assert.False(GameLists.IsStarred(store, "Hide cap"));
            Assert.False(MenuListsPopup.IsOpen);

            // Off, a middle-click does nothing.
            Pack.Setting<bool>(Section, "MiddleClickStars").Value = false;
            Engine.Frame();
            // The null-conditional lets the row have no handler once the setting is off; either
            // way, Club stays unstarred.
            Row("Club").GetComponent<RecipeStarClick>()?.OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Middle });
            Assert.False(GameLists.IsStarred(store, "Club"));
        }

        [Fact]
        public void EachStationKeepsItsSortAndFavoritesSwitchWithTheCharacter()
        {
            Player player = World();
            Transform bar = Craft(player, workbench);
            MiddleClick("Troll coat");
            // The favorites toggle narrows the workbench to its one starred recipe.
            bar.Find("AddToCart_MenuFavorites").GetComponentInChildren<Toggle>().isOn = true;
            Engine.Frame();
            Assert.Equal(new[] { "Troll coat" }, Recipes());
            Choose(bar, "Name");
            // Kept in the player's custom data under MenuMemory.Key as one tab-separated record
            // per line. The stations whose favorites switch is on come first, then each tab's view
            // with its id, its sort and a last field, here "none".
            Assert.Equal("fav\tWorkbench\nview\tcraft:Workbench\tname\tnone\n", player.m_customData[MenuMemory.Key]);

            // The cauldron, a cooking station, has its own switch and sort; the workbench keeps its own.
            Craft(player, cauldron);
            // The cauldron lists both its recipes, since its own favorites switch is off.
            Assert.Equal(new[] { "Stew", "Broth" }, Recipes());
            Craft(player, workbench);
            // Back at the workbench, its switch and its Name sort are as they were left.
            Assert.Equal(new[] { "Troll coat" }, Recipes());
            Assert.Equal("Sort: Name", Offering(bar, "Name").captionText.text);

            // One switch for every station.
            Pack.Setting<FavoritesKept>(Section, "FavoritesSwitchPer").Value = FavoritesKept.EveryStation;
            Engine.Frame();
            // With one shared switch, the workbench's own switch no longer counts, and all four
            // recipes show.
            Assert.Equal(4, Recipes().Count);
            bar.Find("AddToCart_MenuFavorites").GetComponentInChildren<Toggle>().isOn = true;
            Engine.Frame();
            Craft(player, cauldron);
            // Turned on at the workbench, the shared switch empties the cauldron's list, since
            // nothing there is starred.
            Assert.Empty(Recipes());

            // Not remembered, a sort picked holds while you play and isn't kept.
            Pack.Setting<bool>(Section, "RememberEachTab").Value = false;
            Engine.Frame();
            // Progression is chosen at the cauldron, and no cauldron record is written.
            Choose(bar, "Progression");
            Assert.DoesNotContain("craft:Cauldron", player.m_customData[MenuMemory.Key]);
        }

        [Fact]
        public void TheBuildMenusBarNarrowsByBiomeSortsAndItsFilterFindsMore()
        {
            Player player = World();
            // Equipping the hammer gives the build menu its piece table.
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            BuildUi menu = Hud.instance.m_buildUi;
            menu.OpenBuildMenu();
            Engine.Frame();
            Transform bar = menu.transform.Find("AddToCart_MenuBar");
            Assert.True(bar.gameObject.activeSelf);
            // The counts match the crafting bar's. The repair piece takes nothing and is not
            // counted, so the four counted pieces split as the hide rug in Meadows, the troll bed
            // in the Black Forest, and the wood wall and chest in Other.
            Assert.Equal(new[] { "All Biomes (4)", "Meadows (1)", "Black Forest (1)", "Other (2)" }, Offering(bar, "All Biomes").options.Select(option => option.text));
            Choose(bar, "Meadows");
            // The repair piece, a tool's action, stays whatever the biome.
            Assert.Equal(new[] { "repair", "hide_rug" }, Shown(menu));
            Choose(bar, "All Biomes");
            Choose(bar, "Name");
            // The repair piece still leads; the rest follow by display name: Chest, Hide rug,
            // Troll bed, Wood wall.
            Assert.Equal(new[] { "repair", "chest", "hide_rug", "troll_bed", "wood_wall" }, Shown(menu));

            // The game's filter finds names and materials; the bar's finds categories and biomes too.
            menu.m_searchField.text = "storage";
            Engine.Frame();
            // Only the chest answers "storage", being the one piece with a Container.
            Assert.Equal(new[] { "chest" }, Shown(menu));
            Pack.Setting<bool>(Section, "BuildFilterFindsMore").Value = false;
            Engine.Frame();
            // Left to the game's own search over names and materials, "storage" finds nothing.
            Assert.Empty(Shown(menu));
            menu.m_searchField.text = "";
            Engine.Frame();

            // Off, the menu is the game's own again at once.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Engine.Frame();
            Assert.False(bar.gameObject.activeSelf);
            // The table's own order returns.
            Assert.Equal(new[] { "repair", "wood_wall", "hide_rug", "troll_bed", "chest" }, Shown(menu));
        }

        /// <summary>The pieces of the build menu's shown buttons, in the order they stand.</summary>
        private static List<string> Shown(BuildUi menu)
            => menu.m_pieceButtons.Where(button => button.gameObject.activeSelf).OrderBy(button => button.transform.GetSiblingIndex())
                .Select(button => button.Piece.gameObject.name).ToList();
    }
}
