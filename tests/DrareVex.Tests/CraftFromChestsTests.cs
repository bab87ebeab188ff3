/*
 * Drives Craft from Chests through a fresh world per test: crafting, building, filling a smelter,
 * requirement counts with reserved chests, a crafting amount, the last-one key, ground areas, meal
 * counts, and standing down beside other mods. World() starts the world at a workbench, clears the
 * module's cached chest and meal counts, and rebuilds the static wood item, which the other
 * helpers use for recipes and chests. The helpers make chests, recipes, a hammer with one piece, a
 * smelter and a mead base. Tests then press keys or buttons, advance frames or seconds, and check
 * inventories, chest contents, UI texts and messages. Pure rules such as LastOnePlan and
 * GroundArea are called directly.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CraftFromChests;
using DrareVex.Chests;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>
    /// The name is used both as the module's host name and as its settings section.
    /// </summary>
    public class CraftFromChestsTests
    {
        private const string Section = "Craft from Chests";

        /// <summary>
        /// Rebuilt on each World() call and shared by the helpers below; a test that skips World()
        /// sets it itself before use.
        /// </summary>
        private static ItemDrop wood;

        /// <summary>A fresh world with wood in the item database, standing at a workbench.</summary>
        private static Player World(out CraftingStation bench)
        {
            Player player = Pack.NewWorld();
            // Only the stand-in's doing: it enters the next world with no time gone by, within the moment these counts are kept.
            Stock.Invalidate();
            // Forgets the meal totals as well, so meal counts from a previous world do not show in
            // this one.
            MealTotals.Forget();
            wood = StandInWorld.MakeItem("Wood", "$item_wood");
            bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            bench.m_craftingSkill = Skills.SkillType.Crafting;
            // The player stands at this bench, so recipes made for it show when crafting opens.
            player.SetCraftingStation(bench);
            return player;
        }

        private static Container Chest(Vector3 at, ItemDrop item, int amount)
        {
            Container chest = StandInWorld.MakeChest("piece_chest_wood", at);
            // A zero amount leaves the chest empty rather than adding an empty stack.
            if (amount > 0) chest.GetInventory().AddItem(item.gameObject, amount);
            return chest;
        }

        /// <summary>A recipe at the station of one item made of that many of the material.</summary>
        private static Recipe Recipe(string prefab, string name, CraftingStation station, ItemDrop material, int amount)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = StandInWorld.MakeItem(prefab, name, 20);
            recipe.m_craftingStation = station;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = material, m_amount = amount } };
            // Added to the item database's recipes, so the crafting list shows it next to the
            // others made in this world.
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        private static InventoryGui OpenCrafting()
        {
            InventoryGui.instance.Show(null);
            Engine.Frame();
            return InventoryGui.instance;
        }

        /// <summary>
        /// Counts by the item's shared name, which is how inventories key their stacks.
        /// </summary>
        private static int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);

        /// <summary>
        /// Searches every message shown so far, so a message from earlier in the same test also
        /// matches.
        /// </summary>
        private static bool Said(string part) => MessageHud.instance.m_shown.Any(line => line.Contains(part));

        private static void Tap(KeyCode key, KeyCode modifier = KeyCode.None)
        {
            // The modifier is held for a frame before the key, so it counts when the key is read;
            // releasing it afterwards takes another frame.
            if (modifier != KeyCode.None) { Input.Hold(modifier); Engine.Frame(); }
            Input.Press(key);
            Engine.Frames(2);
            if (modifier != KeyCode.None) { Input.Release(modifier); Engine.Frame(); }
        }

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            Assert.True(Pack.Host(Section).IsOn);
            // Keeps only log lines tagged with ":Craft from Chests]", so other modules' warnings
            // do not fail this test.
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains("[") && line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }

        [Fact]
        public void TheKeySwitchesTheModOffAndOn()
        {
            Pack.NewWorld();
            // Alt+O toggles the mod, and each toggle shows an on/off message.
            Tap(KeyCode.O, KeyCode.LeftAlt);
            Assert.False(Pack.Host(Section).IsOn);
            Assert.True(Said(Section + ": off"));
            Tap(KeyCode.O, KeyCode.LeftAlt);
            Assert.True(Pack.Host(Section).IsOn);
            Assert.True(Said(Section + ": on"));
        }

        [Fact]
        public void CraftingTakesWhatIsShortFromTheChestsAndSaysWhyWhenTheyChange()
        {
            Player player = World(out CraftingStation bench);
            Recipe club = Recipe("Club", "$item_club", bench, wood, 5);
            player.GetInventory().AddItem(wood.gameObject, 2);
            Container chest = Chest(new Vector3(3f, 0f, 0f), wood, 10);
            InventoryGui gui = OpenCrafting();
            // Needs 5 wood while 2 are carried; the craft takes the 3 that are short from the
            // chest.
            gui.m_craftButton.Press();
            Engine.Seconds(3f);
            Assert.Equal(1, Count(player.GetInventory(), club.m_item));
            Assert.Equal(0, Count(player.GetInventory(), wood));
            // Three came from the chest, which keeps its last one anyway.
            Assert.Equal(7, Count(chest.GetInventory(), wood));

            // The chest is emptied while the bar runs: the craft is refused, and the message says why.
            gui.m_craftButton.Press();
            Engine.Frame();
            chest.GetInventory().RemoveItem("$item_wood", 7);
            // After the chest loses its 7 wood, nothing is left to make up the 5, so at the end of
            // the craft bar the club count stays at 1.
            Engine.Seconds(3f);
            Assert.Equal(1, Count(player.GetInventory(), club.m_item));
            Assert.True(Said("Couldn't craft it: what you carry or the chests changed during the craft"));
        }

        /// <summary>A hammer in hand whose one piece, a wall, costs four wood, picked.</summary>
        private static Piece Hammer(Player player)
        {
            // Under an inactive root, as an asset is: the prefab never wakes, its copies do.
            GameObject assets = new GameObject("assets");
            assets.SetActive(false);
            GameObject prefab = new GameObject("wood_wall", typeof(ZNetView));
            prefab.transform.SetParent(assets.transform, false);
            Piece wall = prefab.AddComponent<Piece>();
            wall.m_name = "$piece_woodwall";
            wall.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } };
            PieceTable table = new GameObject("_HammerPieces").AddComponent<PieceTable>();
            table.m_pieces.Add(prefab);
            ItemDrop hammer = StandInWorld.MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
            hammer.m_itemData.m_shared.m_buildPieces = table;
            // No crafting station, so only the hammer's building is in play.
            player.SetCraftingStation(null);
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            Engine.Frames(2);
            return wall;
        }

        [Fact]
        public void PlacingTakesWhatIsShortFromTheChestsAndTheNameSaysHowMany()
        {
            Player player = World(out _);
            Piece wall = Hammer(player);
            // One carried wood plus the chest's 9 spares (10 minus the last one) makes 10; at 4
            // per wall that is two walls.
            player.GetInventory().AddItem(wood.gameObject, 1);
            Container chest = Chest(new Vector3(-3f, 0f, 0f), wood, 10);
            // The chests are counted again a moment later.
            Engine.Seconds(0.5f);
            // One carried and nine the chest spares make two walls.
            Assert.Contains(">2</color>)", Hud.instance.m_buildSelection.text);
            int before = Piece.s_allPieces.Count(piece => piece.m_name == wall.m_name);
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            // One more wall stands. The carried wood went first, and 3 came from the chest,
            // leaving 7.
            Assert.Equal(before + 1, Piece.s_allPieces.Count(piece => piece.m_name == wall.m_name));
            Assert.Equal(0, Count(player.GetInventory(), wood));
            Assert.Equal(7, Count(chest.GetInventory(), wood));
            Engine.Seconds(0.5f);
            // Seven left, one kept: 6 spares, which is enough for one wall.
            Assert.Contains(">1</color>)", Hud.instance.m_buildSelection.text);

            // A placement the game refuses (under a ward) puts what it took back, and the chest is sent again.
            PrivateArea ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            // The ward is put where the ghost would place the wall, so this placement is refused.
            ward.transform.position = player.GetPlacementGhost().transform.position;
            ward.m_radius = 2f;
            Engine.Frame();
            // Counts the chest's forced sends before the refused placement, to compare against
            // afterwards.
            ZDOID chestId = chest.GetComponent<ZNetView>().GetZDO().m_uid;
            int sent = ZDOMan.instance.m_forceSent.Count(id => id == chestId);
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            Assert.Equal(before + 1, Piece.s_allPieces.Count(piece => piece.m_name == wall.m_name));
            // The 3 taken for the refused wall went back, so the chest is at 7 again.
            Assert.Equal(7, Count(chest.GetInventory(), wood));
            // What went back sends the chest once more than the take alone does (twice).
            Assert.Equal(sent + 3, ZDOMan.instance.m_forceSent.Count(id => id == chestId));
        }

        [Fact]
        public void RequirementsCountTheChestsAndALockShowsWhatReservedChestsHold()
        {
            Player player = World(out CraftingStation bench);
            Recipe("Club", "$item_club", bench, wood, 5);
            player.GetInventory().AddItem(wood.gameObject, 2);
            Chest(new Vector3(3f, 0f, 0f), wood, 10);
            Container reserved = Chest(new Vector3(0f, 0f, 3f), wood, 6);
            // A reserved chest: by default its 6 wood are left out of the count and shown on the
            // lock badge instead.
            reserved.GetComponent<ZNetView>().GetZDO().Set(ChestReserve.Key, true);
            InventoryGui gui = OpenCrafting();
            Engine.Frames(2);
            Transform requirement = gui.m_recipeRequirementList[0].transform;
            // 2 carried plus 9 spares from the 10-wood chest gives 11, against the 5 needed.
            Assert.Equal("11/5", requirement.Find("res_amount").GetComponent<TMP_Text>().text);
            Transform badge = requirement.Find("CraftFromChests_Lock");
            Assert.True(badge != null && badge.gameObject.activeSelf);
            // The badge shows all 6 in the reserved chest, without keeping one back.
            Assert.Equal("6", badge.Find("count").GetComponent<TMP_Text>().text);

            // Used as usual, the reserved chest counts and the lock goes.
            Pack.Setting<ReservedChests>(Section, "ReservedChests").Value = ReservedChests.UsedAsUsual;
            Engine.Seconds(0.5f);
            // Counted as usual, the reserved chest adds 5 (6 minus its last one): 2 + 9 + 5 = 16.
            Assert.Equal("16/5", requirement.Find("res_amount").GetComponent<TMP_Text>().text);
            Assert.False(badge.gameObject.activeSelf);
        }

        /// <summary>A smelter taking copper ore, ten at most, with the switch its ore goes in by.</summary>
        private static Smelter Smelter(ItemDrop ore)
        {
            GameObject go = new GameObject("smelter", typeof(ZNetView));
            // Kept inactive while the smelter is set up, so it wakes with its conversion, fuel and
            // ore switch already in place.
            go.SetActive(false);
            go.transform.position = new Vector3(0f, 0f, 2f);
            Smelter smelter = go.AddComponent<Smelter>();
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = wood });
            smelter.m_fuelItem = wood;
            GameObject slot = new GameObject("add_ore");
            slot.transform.SetParent(go.transform, false);
            smelter.m_addOreSwitch = slot.AddComponent<Switch>();
            go.SetActive(true);
            return smelter;
        }

        /// <summary>
        /// The smelter's queue is kept in its ZDO as strings "item0", "item1" and so on, with an
        /// empty string for a free place.
        /// </summary>
        private static string Queued(Smelter smelter, int place) => smelter.GetComponent<ZNetView>().GetZDO().GetString("item" + place);

        [Fact]
        public void PressingEOnAStationWithNothingOnYouTakesFromTheChests()
        {
            Player player = World(out _);
            ItemDrop ore = StandInWorld.MakeItem("CopperOre", "$item_copperore");
            Smelter smelter = Smelter(ore);
            Container chest = Chest(new Vector3(3f, 0f, 0f), ore, 6);
            // The player carries no ore, so the switch takes one from the chest: 6 becomes 5.
            Assert.True(smelter.m_addOreSwitch.Interact(player, false, false));
            Assert.Equal("CopperOre", Queued(smelter, 0));
            Assert.Equal(5, Count(chest.GetInventory(), ore));
            Assert.True(Said("(from chests)"));
            Assert.Contains("Fill from what you carry and the chests", smelter.m_addOreSwitch.GetHoverText());

            // With the fill key held, as many as the chest spares go in.
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            // Holding the fill key, the chest's 5 minus its last one gives 4 more, which fill
            // places 1 to 4. Place 5 stays empty and the chest keeps 1.
            Assert.True(smelter.m_addOreSwitch.Interact(player, false, false));
            Input.Release(KeyCode.LeftShift);
            Assert.Equal("CopperOre", Queued(smelter, 4));
            Assert.Equal("", Queued(smelter, 5));
            Assert.Equal(1, Count(chest.GetInventory(), ore));
        }

        [Fact]
        public void TheAmountBesideCraftMakesThatManyOneAfterAnother()
        {
            Player player = World(out CraftingStation bench);
            Recipe arrows = Recipe("ArrowWood", "$item_arrowwood", bench, wood, 2);
            Container chest = Chest(new Vector3(3f, 0f, 0f), wood, 20);
            InventoryGui gui = OpenCrafting();
            Transform panel = gui.m_craftButton.transform.parent.Find("CraftFromChests_Amount");
            Assert.True(panel != null && panel.gameObject.activeSelf);
            Button more = panel.Find("More").GetComponent<Button>();
            // Three presses take the amount from 1 to 4.
            for (int i = 0; i < 3; i++) more.Press();
            Engine.Frame();
            Assert.Equal("4", panel.Find("Number").GetComponent<TMP_Text>().text);
            // Wood for four: the amount shows what they all need.
            Assert.Equal("19/8", gui.m_recipeRequirementList[0].transform.Find("res_amount").GetComponent<TMP_Text>().text);
            gui.m_craftButton.Press();
            // Twelve seconds cover four crafts one after another. The chest goes from 20 to 12,
            // and the amount goes back to 1 afterwards.
            Engine.Seconds(12f);
            Assert.Equal(4, Count(player.GetInventory(), arrows.m_item));
            Assert.Equal(12, Count(chest.GetInventory(), wood));
            Assert.Equal("1", panel.Find("Number").GetComponent<TMP_Text>().text);

            // A right click on + goes to the most the chest makes.
            panel.Find("More").GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Engine.Frame();
            Assert.Equal("5", panel.Find("Number").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void MyLittleUIsMulticraftIsHiddenForTheAmountOrTheAmountStandsAside() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(MyLittleUI.Plugin));
            World(out CraftingStation bench);
            Recipe("ArrowWood", "$item_arrowwood", bench, wood, 2);
            InventoryGui gui = OpenCrafting();
            Transform panel = gui.m_craftButton.transform.parent.Find("CraftFromChests_Amount");
            // Out of the box its Multicraft can't queue, and the amount shows.
            Assert.True(panel.gameObject.activeSelf);
            Assert.False(MyLittleUI.MultiCraft.CanQueue(gui));
            // With the hide setting off, Multicraft can queue again and the amount panel hides
            // instead.
            Pack.Setting<bool>(Section, "HideMyLittleUIMulticraft").Value = false;
            Engine.Frames(2);
            Assert.True(MyLittleUI.MultiCraft.CanQueue(gui));
            Assert.False(panel.gameObject.activeSelf);
        });

        [Fact]
        public void AFiveFoldCraftRaisesTheSkillInFiveSteps()
        {
            Player player = World(out CraftingStation bench);
            Recipe("ArrowWood", "$item_arrowwood", bench, wood, 1);
            Chest(new Vector3(3f, 0f, 0f), wood, 20);
            InventoryGui gui = OpenCrafting();
            // Shift held on the craft button makes a five-fold craft here; the key is released
            // right after the press.
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            gui.m_craftButton.Press();
            Input.Release(KeyCode.LeftShift);
            Engine.Seconds(5f);
            List<KeyValuePair<Skills.SkillType, float>> raises = player.GetSkills().m_raises;
            // Five separate raises of 1 each, one per item made, rather than a single raise of 5.
            Assert.Equal(5, raises.Count);
            Assert.All(raises, raise => Assert.Equal(1f, raise.Value));
        }

        [Fact]
        public void TheLastOneKeyLetsEachChestGiveItsLastOne()
        {
            Player player = World(out CraftingStation bench);
            Recipe club = Recipe("Club", "$item_club", bench, wood, 5);
            Container chest = Chest(new Vector3(3f, 0f, 0f), wood, 5);
            InventoryGui gui = OpenCrafting();
            // The chest's 5 wood minus the last one gives 4 spares, one short of 5.
            Assert.False(player.HaveRequirements(club, false, 1));
            // O without a modifier, unlike Alt+O, lets chests give their last one for a single
            // use.
            Tap(KeyCode.O);
            Assert.True(Said("Chests give their last one"));
            Assert.True(player.HaveRequirements(club, false, 1));
            gui.m_craftButton.Press();
            Engine.Seconds(3f);
            Assert.Equal(1, Count(player.GetInventory(), club.m_item));
            Assert.Equal(0, Count(chest.GetInventory(), wood));
            // A tap ends after one use.
            Assert.True(Said("Each chest keeps its last one again"));
        }

        [Fact]
        public void LastOnesAreTakenOnlyAfterTheSparesAndOnlyAsManyAsAllowed()
        {
            // Allowance gives 3 for (7, 4) and 0 for (3, 4).
            Assert.Equal(3, LastOnePlan.Allowance(7, 4));
            Assert.Equal(0, LastOnePlan.Allowance(3, 4));
            Assert.Equal(6, LastOnePlan.Gives(4, 5, 2));
            var calls = new List<string>();
            int took = 0;
            // Asked for 5 wood, the spares give 2. Last ones are then asked for 2, the number the
            // per-key function returns, although 3 are still short; both are counted, so 4 in all,
            // and the callback is told 2 last ones were taken.
            int got = LastOnePlan.Take("$item_wood", 5, new[] { "$item_wood" }, key => 2,
                (key, want, last) => { calls.Add(want + (last ? " last" : "")); return last ? want : 2; }, (key, n) => took += n);
            Assert.Equal(4, got);
            Assert.Equal(new[] { "5", "2 last" }, calls);
            Assert.Equal(2, took);
            // A key that may take no last ones stops at the spares.
            Assert.Equal(2, LastOnePlan.Take("$item_stone", 5, new[] { "$item_wood" }, key => 2, (key, want, last) => last ? want : 2, (key, n) => { }));
            Assert.True(LastOneRule.MadeUpByLastOnes(true, 1, 3, 5, 5));
            Assert.False(LastOneRule.MadeUpByLastOnes(true, 2, 3, 5, 5));
            Assert.True(LastOneRule.OnlyItsModifiers(new[] { KeyCode.LeftAlt }, key => key == KeyCode.LeftAlt || key == KeyCode.O, KeyCode.O));
            Assert.False(LastOneRule.OnlyItsModifiers(new KeyCode[0], key => key == KeyCode.LeftControl, KeyCode.O));
            Assert.True(LastOneRule.TerrainTool("_HoePieces"));
            Assert.False(LastOneRule.Lifts(true, false, false, LastOneUse.Crafting, true, true, true));
            Assert.True(LastOneRule.Lifts(false, true, true, LastOneUse.Building, true, true, true));
            Assert.False(LastOneRule.Lifts(false, true, true, LastOneUse.Crafting, true, true, true));
        }

        [Fact]
        public void TheGroundAreaGrowsAFewQuestionsAFrameAndHoldsOnlyItsOwnGround()
        {
            // Two pads of ground, ten meters square, apart.
            bool Inside(double x, double z) => x >= 0 && x < 10 && z >= 0 && z < 10 || x >= 20 && x < 30 && z >= 0 && z < 10;
            // (15, 5) lies between the two pads, so no area starts there.
            Assert.Null(GroundArea.Start(15, 5, Inside, 1000));
            GroundArea area = GroundArea.Start(5, 5, Inside, 1000);
            // With 50 questions per call the area is not finished on the first call; the loop
            // counts how many calls it takes.
            Assert.False(area.Grow(50));
            int frames = 1;
            while (!area.Grow(50)) frames++;
            Assert.True(frames >= 2);
            Assert.True(area.Holds(0.2, 9.9, Inside));
            // (25, 5) is ground, but it lies on the other pad, which the area grown from (5, 5)
            // never reaches.
            Assert.False(area.Holds(25, 5, Inside));
            Assert.False(area.Holds(12, 5, Inside));
            // A limit stops the search, whole or not.
            GroundArea small = GroundArea.Start(5, 5, Inside, 10);
            // With a limit of 10 questions the search ends early and reports done, yet the far
            // corner (9, 9) is not in the area.
            Assert.True(small.Grow(1000));
            Assert.False(small.Holds(9, 9, Inside));
        }

        /// <summary>A mead base made at the station, which a fermenter makes into the mead returned.</summary>
        private static ItemDrop MeadBase(CraftingStation bench)
        {
            ItemDrop mead = StandInWorld.MakeItem("MeadHealthMinor", "$item_mead_hp_minor", 10, ItemDrop.ItemData.ItemType.Consumable);
            Recipe basis = Recipe("MeadBaseHealthMinor", "$item_meadbase_hp_minor", bench, wood, 1);
            GameObject fermenter = new GameObject("fermenter");
            // Kept inactive and only registered as a prefab, so its fermenter conversion from base
            // to mead can be looked up without one standing in the world.
            fermenter.SetActive(false);
            fermenter.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = basis.m_item, m_to = mead });
            ZNetScene.instance.m_prefabs.Add(fermenter);
            return mead;
        }

        [Fact]
        public void MealCountsShowAtTheRowsEndAndInTheDescription()
        {
            World(out CraftingStation bench);
            ItemDrop mead = MeadBase(bench);
            // Most of the workbench's recipes make no food: it is no cooking station, and every station counts.
            Recipe("Club", "$item_club", bench, wood, 5);
            Recipe("ArrowWood", "$item_arrowwood", bench, wood, 2);
            Chest(new Vector3(3f, 0f, 0f), mead, 3);
            InventoryGui gui = OpenCrafting();
            Engine.Frames(2);
            // Row 0 is the mead base, since MeadBase added its recipe before the club and the
            // arrows; its label counts the 3 meads in the chest.
            Transform label = gui.m_availableRecipes[0].InterfaceElement.transform.Find("CraftFromChests_MealCount");
            Assert.Equal("3 in chests", label.GetComponent<TMP_Text>().text);
            // Limited to cooking stations, the workbench shows no meal counts.
            Pack.Setting<MealMenus>(Section, "MealMenus").Value = MealMenus.CookingStations;
            Engine.Frames(2);
            Assert.False(label.gameObject.activeSelf);
            Pack.Setting<MealMenus>(Section, "MealMenus").Value = MealMenus.EveryStation;

            // Moved to the description, the count appears there in colored text, and the row label
            // stays hidden.
            Pack.Setting<MealWhere>(Section, "MealWhere").Value = MealWhere.Description;
            Engine.Frames(2);
            Assert.StartsWith("<color=#", gui.m_recipeDecription.text);
            Assert.Contains(">In chests: 3</color>", gui.m_recipeDecription.text);
            Assert.False(label.gameObject.activeSelf);
        }

        [Fact]
        public void OnHoarstoneGroundTheMealCountsEveryChestOnItHoweverFar()
        {
            Player player = HoarstoneTests.World();
            HoarstoneTests.Walls(-12f, 0f, 5, 3);
            wood = StandInWorld.MakeItem("Wood", "$item_wood");
            CraftingStation bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            // The bench at (0, 0, 6) is about 10.8 m from the chest at (10, 0, 10), which is
            // beyond the 5 m range set below.
            bench.transform.position = new Vector3(0f, 0f, 6f);
            ItemDrop mead = MeadBase(bench);
            // One chest on the ground, out of the chest range; one far off it.
            Chest(new Vector3(10f, 0f, 10f), mead, 3);
            Chest(new Vector3(60f, 0f, 60f), mead, 4);
            HoarstoneTests.Settle();
            // A hoarstone placed after the walls settle turns their ground into Hoarstone ground;
            // the count below finds the chest on it.
            HoarstoneTests.PlaceStone(player);
            HoarstoneTests.Settle(1f);
            Pack.Setting<float>(Section, "Range").Value = 5f;
            Pack.Setting<MealChests>(Section, "MealChests").Value = MealChests.HoarstoneGround;
            player.SetCraftingStation(bench);
            InventoryGui gui = OpenCrafting();
            // Forty frames leave room for work that is spread over frames before the count is
            // read. Only the 3 meads on the ground count; the 4 at (60, 0, 60) lie off it.
            Engine.Frames(40);
            Assert.Equal("3 in chests", gui.m_availableRecipes[0].InterfaceElement.transform.Find("CraftFromChests_MealCount").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void WithARivalInstalledItStandsDownAndSaysWhy()
        {
            Pack.InOwnGame(() =>
            {
                // AzuCraftyBoxes starts alongside the pack, so Craft from Chests is never active
                // in this game.
                Pack.Start(null, typeof(AzuCraftyBoxes.Plugin));
                Player player = World(out CraftingStation bench);
                Assert.False(Pack.Host(Section).Active);
                Assert.Contains("AzuCraftyBoxes is installed, and two mods taking from the same chests at once could lose or copy items.", Pack.LogSince(0));
                // The chests aren't used: the wood in one makes no club.
                Recipe club = Recipe("Club", "$item_club", bench, wood, 5);
                Chest(new Vector3(3f, 0f, 0f), wood, 10);
                // With the mod inactive the chest's wood is not counted, so the club's 5 wood are
                // missing.
                Assert.False(player.HaveRequirements(club, false, 1));
            });
        }
    }
}
