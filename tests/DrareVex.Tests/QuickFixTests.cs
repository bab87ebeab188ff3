/*
 * Tests for the Quick Fix module that drive the game through frames, key presses, clicks and
 * setting changes, then check durability, on-screen messages and piece counts. Most tests start
 * with World, which places a forge and gives the player a worn club made from wood and a worn
 * sword made from iron, each with a forge recipe. The static forge, club and sword fields are
 * replaced on every World call, and Gear and Wheel read forge, so World has to run before them.
 * Settings are found by a section name and a key, with the section names kept in the constants
 * below.
 */
using System.Linq;
using QuickFix;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class QuickFixTests
    {
        private const string Section = "Quick Fix";
        /// <summary>
        /// The part sections join the module's name and the part's name with " - ", and
        /// Pack.Setting takes one of these together with a key.
        /// </summary>
        private const string Pieces = "Quick Fix - Wheel and Anvil";
        private const string Near = "Quick Fix - Near stations";
        private const string StonePart = "Quick Fix - Sharpening Stone";
        private const string ItemPart = "Quick Fix - Stone item";

        /// <summary>
        /// Static and reassigned by each World call, so a test sees only the objects from its own
        /// World; Gear and Wheel link recipes and extensions to whatever forge holds at the time
        /// they are called.
        /// </summary>
        private static CraftingStation forge;
        private static ItemDrop.ItemData club, sword;

        /// <summary>A fresh world with a forge, a worn wooden club and a worn iron sword, both made at the forge, in the player's inventory.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            forge = new GameObject("forge").AddComponent<CraftingStation>();
            forge.m_name = "$piece_forge";
            // Placed 30 units along x so the player starts out of its reach;
            // ComingNearAStationRepairsOncePerApproach relies on this to see no repair before it
            // moves the player to x=28.
            forge.transform.position = new Vector3(30f, 0f, 0f);
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            ItemDrop iron = StandInWorld.MakeItem("Iron", "$item_iron");
            // The material decides which piece repairs an item: the wheel's default setting covers
            // the wood-made club but leaves the iron-made sword, as
            // ETheGrindingWheelRepairsWhatItsSettingCovers checks.
            club = Gear(player, "Club", "$item_club", wood);
            sword = Gear(player, "SwordIron", "$item_sword_iron", iron);
            return player;
        }

        /// <summary>
        /// Makes a one-handed weapon that uses durability, registers a forge recipe that needs 4 of
        /// the material, and puts one in the inventory; the held copy is worn down to 10, so a
        /// repair shows as a rise from 10 to GetMaxDurability.
        /// </summary>
        private static ItemDrop.ItemData Gear(Player player, string prefab, string name, ItemDrop material)
        {
            ItemDrop item = StandInWorld.MakeItem(prefab, name, 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            item.m_itemData.m_shared.m_useDurability = true;
            item.m_itemData.m_shared.m_skillType = Skills.SkillType.Clubs;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = item;
            recipe.m_craftingStation = forge;
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = material, m_amount = 4 } };
            ObjectDB.instance.m_recipes.Add(recipe);
            // Tests compare the ItemData that AddItem returns, not the prefab's item, because
            // durability is set and repaired on the held one.
            ItemDrop.ItemData held = player.GetInventory().AddItem(item.gameObject, 1);
            held.m_durability = 10f;
            return held;
        }

        /// <summary>A Grinding Wheel of the forge.</summary>
        private static GameObject Wheel(Transform under = null)
        {
            // Its StationExtension points at the current forge, which is how a repair from the
            // wheel finds the station whose recipes decide what gets repaired.
            GameObject wheel = new GameObject("forge_ext3", typeof(ZNetView));
            // Parented without keeping its world position; under the inactive "assets" object in
            // AWheelIsPlacedWithNoForgeNear it stays inactive and serves only as the piece table's
            // prefab.
            if (under != null) wheel.transform.SetParent(under, false);
            wheel.AddComponent<Piece>().m_name = "$piece_forge_ext3";
            wheel.AddComponent<StationExtension>().m_craftingStation = forge;
            return wheel;
        }

        /// <summary>
        /// Matches part of any line MessageHud has shown, so a count such as "repaired 1 item" can
        /// be checked without the rest of the message.
        /// </summary>
        private static bool Said(string part) => MessageHud.instance.m_shown.Any(line => line.Contains(part));

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            // Keeps only the log lines tagged with this section after a colon, such as ":Quick
            // Fix]", so warnings from other modules can't fail the test.
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }

        [Fact]
        public void ETheGrindingWheelRepairsWhatItsSettingCovers()
        {
            World();
            // A wheel where the player looks.
            GameObject wheel = Wheel();
            // Set at eye height within reach; the BoxCollider gives the hover something to hit, so
            // E is handled by the wheel.
            wheel.transform.position = new Vector3(0f, 1.5f, 1f);
            wheel.AddComponent<BoxCollider>();
            // The hover offers Repair before anything is pressed.
            Assert.Contains("Repair", wheel.GetComponent<StationExtension>().GetHoverText());
            PressE();
            // Wood is no metal bar: the wheel repairs the club, and the sword is left to the anvil.
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            Assert.Equal(10f, sword.m_durability);
            Assert.True(Said("repaired 1 item"));
            // Once the wheel's setting is All, the same press also covers the iron sword.
            Pack.Setting<WhatItRepairs>(Pieces, "Wheel").Value = WhatItRepairs.All;
            PressE();
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
        }

        /// <summary>
        /// Runs one frame, presses E, then runs two more frames, so the results of the press can be
        /// asserted as soon as the call returns.
        /// </summary>
        private static void PressE()
        {
            Engine.Frame();
            Input.Press(KeyCode.E);
            Engine.Frames(2);
        }

        [Fact]
        public void AWheelIsPlacedWithNoForgeNear()
        {
            Player player = World();
            // The inactive parent keeps the prefab wheel out of FindObjectsOfType, which skips
            // inactive objects, so only wheels that are actually placed are counted.
            GameObject assets = new GameObject("assets");
            assets.SetActive(false);
            GameObject wheel = Wheel(assets.transform);
            // A piece table whose only piece is the wheel, given to the hammer so that equipping
            // the hammer offers the wheel for building.
            PieceTable table = new GameObject("_HammerPieces").AddComponent<PieceTable>();
            table.m_pieces.Add(wheel);
            ItemDrop hammer = StandInWorld.MakeItem("Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
            hammer.m_itemData.m_shared.m_buildPieces = table;
            player.EquipItem(player.GetInventory().AddItem(hammer.gameObject, 1));
            Engine.Frames(2);
            // A left click places the wheel even though the only forge is 30 units away.
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            Assert.Equal(2, Object.FindObjectsOfType<StationExtension>().Length);

            // Off, the game's rule stands.
            Pack.Setting<bool>(Pieces, "PlaceAnywhere").Value = false;
            Engine.Frame();
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            // The count stays at 2 after the second click, so with PlaceAnywhere off the placement
            // was refused.
            Assert.Equal(2, Object.FindObjectsOfType<StationExtension>().Length);
        }

        [Fact]
        public void OpeningAStationRepairsWhatTheGameWould()
        {
            Player player = World();
            // With OnUse on, opening the station repairs both items, because both have forge
            // recipes; the wheel by default leaves the sword.
            Pack.Setting<bool>(Near, "OnUse").Value = true;
            forge.Interact(player, false, false);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            Assert.True(Said("Repaired 2 items at the $piece_forge"));
        }

        /// <summary>The mod's own stones, that many, in the player's inventory.</summary>
        private static ItemDrop.ItemData Stones(Player player, int count)
        {
            // Looks up the mod's stone by its prefab name, and the Assert stops the test at once
            // if it isn't registered; every caller runs a frame after World before calling this.
            GameObject prefab = ObjectDB.instance.GetItemPrefab("QuickFix_SharpeningStone");
            Assert.NotNull(prefab);
            return player.GetInventory().AddItem(prefab, count);
        }

        [Fact]
        public void TheModsOwnStoneIsAnItemWithItsSettingsName()
        {
            Player player = World();
            Engine.Frame();
            // Asked for 30, the returned stack holds 20, the stone's default maximum stack.
            ItemDrop.ItemData stone = Stones(player, 30);
            Assert.Equal("Whetstone", Localization.instance.Localize(stone.m_shared.m_name));
            Assert.Equal(20, stone.m_stack);
            // The game's own stone is a thing apart.
            Assert.Equal("$item_sharpeningstone", ObjectDB.instance.GetItemPrefab("SharpeningStone").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Name and StackSize reach a stone already in the inventory: two frames later the same
            // item shows the new name and a maximum stack of 50.
            Pack.Setting<string>(ItemPart, "Name").Value = "Hone";
            Pack.Setting<int>(ItemPart, "StackSize").Value = 50;
            Engine.Frames(2);
            Assert.Equal("Hone", Localization.instance.Localize(stone.m_shared.m_name));
            Assert.Equal(50, stone.m_shared.m_maxStackSize);
        }

        [Fact]
        public void UsingTheStoneRepairsTheMostWornOverABarAndUsesAStone()
        {
            Player player = World();
            Engine.Frame();
            ItemDrop.ItemData stone = Stones(player, 3);
            // Equipping the stone starts a timed repair of both worn items, not an instant one:
            // after one frame the progress names two items but the club is still at 10.
            player.ToggleEquipped(stone);
            Engine.Frame();
            player.GetActionProgress(out string name, out float progress, out _);
            Assert.Equal("Repairing 2 items", name);
            Assert.Equal(10f, club.m_durability);
            Engine.Seconds(2.5f);
            // Half of its whole durability each, one second an item.
            Assert.Equal(60f, club.m_durability, 1);
            Assert.Equal(60f, sword.m_durability, 1);
            // Three stones less the one spent on the run leaves two.
            Assert.Equal(2, player.GetInventory().CountItems(stone.m_shared.m_name));
            Assert.True(Said("repaired 2 items"));

            // Pressed again while it runs, it stops, costing nothing.
            player.ToggleEquipped(player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == stone.m_shared.m_name));
            Engine.Frame();
            player.ToggleEquipped(player.GetInventory().GetAllItems().First(item => item.m_shared.m_name == stone.m_shared.m_name));
            Engine.Seconds(2.5f);
            Assert.Equal(60f, club.m_durability, 1);
            Assert.Equal(2, player.GetInventory().CountItems(stone.m_shared.m_name));
        }

        [Fact]
        public void AStoneThatWearsKeepsItsWornOneInACellOfItsOwn()
        {
            Player player = World();
            // PercentPerUse makes a run wear the stone down instead of using one up.
            Pack.Setting<StoneCost>(StonePart, "Cost").Value = StoneCost.PercentPerUse;
            Engine.Frame();
            ItemDrop.ItemData stone = Stones(player, 3);
            player.ToggleEquipped(stone);
            // 3 s is long enough for the two-item run to finish.
            Engine.Seconds(3f);
            ItemDrop.ItemData[] stacks = player.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == stone.m_shared.m_name).ToArray();
            // The worn stone is split off into a stack of its own, so two stacks still hold all
            // three stones.
            Assert.Equal(2, stacks.Length);
            Assert.Equal(3, stacks.Sum(each => each.m_stack));
            ItemDrop.ItemData worn = stacks.Single(each => each.m_durability < each.GetMaxDurability());
            Assert.Equal(1, worn.m_stack);
            // The run took a quarter of the worn stone's durability, leaving 75% of its maximum.
            Assert.Equal(worn.GetMaxDurability() * 0.75f, worn.m_durability, 1);
        }

        [Fact]
        public void ComingNearAStationRepairsOncePerApproach()
        {
            Player player = World();
            // NearStations is on, but the player is far from the forge at x=30, so 1.5 s passes
            // with no repair.
            Pack.Setting<bool>(Near, "NearStations").Value = true;
            Engine.Seconds(1.5f);
            Assert.Equal(10f, club.m_durability);
            // At x=28 the player is 2 units from the forge, close enough for the approach to
            // repair both items.
            player.transform.position = new Vector3(28f, 0f, 0f);
            Engine.Seconds(1.5f);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            Assert.True(Said("Repaired 2 items"));
            // Still near: nothing more happens until the next approach.
            club.m_durability = 10f;
            Engine.Seconds(1.5f);
            Assert.Equal(10f, club.m_durability);

            // Near a Grinding Wheel, once NearPieces is on, what the wheel's setting covers: the club, not the sword.
            Wheel().transform.position = new Vector3(-30f, 0f, 0f);
            sword.m_durability = 10f;
            player.transform.position = new Vector3(-28f, 0f, 0f);
            Engine.Seconds(1.5f);
            Assert.Equal(10f, club.m_durability);
            Pack.Setting<bool>(Near, "NearPieces").Value = true;
            Engine.Seconds(1.5f);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            Assert.Equal(10f, sword.m_durability);
        }

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Grinding Wheel and Smith's Anvil", "Repair with the Use key"));
    }
}
