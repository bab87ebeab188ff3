/*
 * Tests the StoreStash module in a test game: quick stacking into chests by key and button, the
 * order chests are chosen in, personal and set-up chests, favorites and trash marks, sorting, and
 * interplay with other plugins. World() gives each test a fresh world with the persistent mark
 * lists emptied. Chest and Give then place containers and stacks at fixed cells before a key press
 * or button press. Assertions read chest and inventory counts, grid positions and the message
 * HUD's last line. A few tests call the pure planners (ChestOrderList, SortPlan,
 * ChestStacker.Carried) directly with hand-made inputs.
 */
using System.Linq;
using DrareVex.Catalogue;
using DrareVex.Chests;
using StoreStash;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class StoreStashTests
    {
        /// <summary>The settings window, as that plug-in draws a setting's own drawer.</summary>
        private sealed class SettingsWindow : MonoBehaviour
        {
            /// <summary>
            /// Set once per window instance. A test that makes one draws the given setting's custom
            /// drawer on every IMGUI pass for as long as the object exists.
            /// </summary>
            internal System.Action Draw;
            private void OnGUI() => Draw?.Invoke();
        }

        private const string Section = "StoreStash";

        /// <summary>A fresh world, with the pack started, and what the player carries: wood, stone and a sword.</summary>
        private static Player World()
        {
            // The favorites and trash lists are stored outside the world, so each name is toggled
            // once to take it off. The names are copied with ToList before the loop changes the
            // list.
            Player player = Pack.NewWorld();
            // The marks live in files that outlast a world: each test starts with none.
            foreach (string name in DrareVex.ItemMarks.Favorites.List.Names.ToList()) DrareVex.ItemMarks.Favorites.List.Toggle(name);
            foreach (string name in TrashMarks.List.Names.ToList()) TrashMarks.List.Toggle(name);
            // Registers display words so the messages can print "Wood" and "Stone" instead of the
            // tokens.
            Localization.instance.AddWord("item_wood", "Wood");
            Localization.instance.AddWord("item_stone", "Stone");
            return player;
        }

        /// <summary>The middle of a cell of the player's grid, where the pointer would be over it.</summary>
        private static Vector2 Over(InventoryGrid grid, int x, int y)
        {
            // Corners 0 and 2 are the bottom-left and top-right world corners, so their midpoint
            // is the centre of the cell.
            Vector3[] corners = new Vector3[4];
            ((RectTransform)grid.GetElement(x, y).transform).GetWorldCorners(corners);
            return new Vector2((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
        }

        /// <summary>Stands the chest where the player looks, within reach, for <paramref name="act"/>; then back where it was.</summary>
        internal static void PointAt(Container chest, System.Action act)
        {
            Vector3 was = chest.transform.position;
            // Puts the chest just ahead of the player. A BoxCollider is added only when none
            // exists, so the hover check can hit it. The Assert.Same makes the test fail early if
            // the chest isn't the hover object before act runs.
            chest.transform.position = new Vector3(0f, 1.5f, 1f);
            if (chest.GetComponent<BoxCollider>() == null) chest.gameObject.AddComponent<BoxCollider>();
            Engine.Frame();
            Assert.Same(chest.gameObject, Player.m_localPlayer.GetHoverObject());
            act();
            // The chest goes back afterwards, so distance-based rules in the rest of the test see
            // it at its original place.
            chest.transform.position = was;
            Engine.Frame();
        }

        /// <summary>The button of that name the pack put on the inventory window.</summary>
        private static UnityEngine.UI.Button Button(string name)
            => InventoryGui.instance.GetComponentsInChildren<UnityEngine.UI.Button>(true).Single(each => each.name == name);

        /// <summary>
        /// Every chest gets a creator id, 4242 unless one is given, through its Piece.
        /// </summary>
        private static Container Chest(string name, Vector3 at, long creator = 4242L)
        {
            Container chest = StandInWorld.MakeChest(name, at);
            chest.GetComponent<Piece>().SetCreator(creator);
            return chest;
        }

        private static ItemDrop.ItemData Give(Inventory inventory, string prefab, string name, int amount, int x, int y, int maxStack = 50)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() ?? StandInWorld.MakeItem(prefab, name, maxStack);
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = amount;
            inventory.AddItem(item, new Vector2i(x, y));
            return item;
        }

        [Fact]
        public void TheModuleStartsWithEveryPartFound()
        {
            World();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("StoreStash 0.9.0 is ready.", log);
            Assert.DoesNotContain("[Warning:StoreStash]", log);
        }

        /// <summary>
        /// Each chest holds one kind, and the quick stack key P tops each up from the player: 10 +
        /// 30 = 40 wood and 5 + 20 = 25 stone. Resin stays because no chest holds it. The message
        /// counts 30 + 20 = 50 items into 2 chests.
        /// </summary>
        [Fact]
        public void TheQuickStackKeyPutsWhatYouCarryIntoTheChestsThatHoldItAndLightsThemUp()
        {
            Player player = World();
            Inventory carried = player.GetInventory();
            Container woodChest = Chest("WoodChest", new Vector3(2f, 0f, 0f));
            Container stoneChest = Chest("StoneChest", new Vector3(4f, 0f, 0f));
            Give(woodChest.GetInventory(), "Wood", "$item_wood", 10, 0, 0);
            Give(stoneChest.GetInventory(), "Stone", "$item_stone", 5, 0, 0);
            Give(carried, "Wood", "$item_wood", 30, 0, 1);
            Give(carried, "Stone", "$item_stone", 20, 1, 1);
            Give(carried, "Resin", "$item_resin", 7, 2, 1);
            Input.Press(KeyCode.P);
            Engine.Frame();
            Assert.Equal(40, woodChest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(25, stoneChest.GetInventory().CountItems("$item_stone"));
            Assert.Equal(7, carried.CountItems("$item_resin"));
            Assert.Equal(0, carried.CountItems("$item_wood"));
            Assert.Equal("50 items into 2 chests", MessageHud.instance.m_shown.Last());
            // The chests hit are tinted gold, and the colour is cleared once LightUp.For seconds
            // have passed, with half a second to spare.
            Assert.Equal(Settings.Gold, MaterialMan.instance.GetValue(woodChest.gameObject, ShaderProps._Color));
            Engine.Seconds(LightUp.For + 0.5f);
            Assert.Null(MaterialMan.instance.GetValue(woodChest.gameObject, ShaderProps._Color));
        }

        /// <summary>
        /// Both chests hold wood, Near at 2 m and Mine at 8 m, and Mine is marked as the player's
        /// own through its ZDO. With the default order Near takes the 30 (1 + 30 = 31). With
        /// Personal first in ChestOrder, the next 30 go to Mine.
        /// </summary>
        [Fact]
        public void WhichChestFirstPutsTheRuleTickedOnTopFirst()
        {
            Player player = World();
            Container near = Chest("Near", new Vector3(2f, 0f, 0f));
            Container mine = Chest("Mine", new Vector3(8f, 0f, 0f));
            Give(near.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            Give(mine.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            ChestHooks.NetView(mine).GetZDO().Set(ChestMine.MarkKey, ChestClaims.PlayerId());
            Give(player.GetInventory(), "Wood", "$item_wood", 30, 0, 1);
            // Out of the box the nearest chest holding it comes first; the player's personal chests are off.
            Input.Press(KeyCode.P);
            Engine.Frame();
            Assert.Equal(31, near.GetInventory().CountItems("$item_wood"));
            Give(player.GetInventory(), "Wood", "$item_wood", 30, 0, 1);
            Pack.Setting<string>(Section, "ChestOrder").Value = "Personal, SetUp, Specific, Most";
            Input.Press(KeyCode.P);
            Engine.Frame();
            Assert.Equal(31, mine.GetInventory().CountItems("$item_wood"));
        }

        /// <summary>
        /// Clicks the first Down button the order drawer shows. The expected value has the personal
        /// row, still off, first and the set-up row with its two rules after it.
        /// </summary>
        [Fact]
        public void TheOrdersRowsMoveInTheSettingsWindow()
        {
            World();
            var order = Pack.Setting<string>(Section, "ChestOrder");
            new GameObject("SettingsWindow").AddComponent<SettingsWindow>().Draw = () => DrareVex.Kit.ModuleSettings.HintsOf(order).CustomDrawer(order);
            Engine.Frame();
            Assert.True(IMGUI.Shows("My personal chests"));
            // The first Down that can act is the set-up rule's: it moves down past the personal row, with its two under it.
            IMGUI.Click("Down");
            Engine.Frames(2);
            Assert.Equal("-Personal, SetUp, Specific, Most", order.Value);
        }

        /// <summary>
        /// Alt + H while pointing marks Far as the player's. With PersonalItems.Anything, H puts
        /// all 30 wood into Far even though it held none, and Near keeps its 1.
        /// </summary>
        [Fact]
        public void MarkingAChestAsYoursMakesThePersonalKeyFillOnlyIt()
        {
            Player player = World();
            Container near = Chest("Near", new Vector3(2f, 0f, 0f));
            Container far = Chest("Far", new Vector3(8f, 0f, 0f));
            Give(near.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            Give(player.GetInventory(), "Wood", "$item_wood", 30, 0, 1);
            PointAt(far, () =>
            {
                Input.Hold(KeyCode.LeftAlt);
                Input.Press(KeyCode.H);
                Engine.Frame();
                Input.Release(KeyCode.LeftAlt);
            });
            Assert.Equal("Marked as yours.", MessageHud.instance.m_shown.Last());
            Assert.True(ChestMine.IsMine(far, ChestClaims.PlayerId()));
            Assert.Contains("Yours", far.GetHoverText());
            // The personal key puts anything it may into your chests only, even where no chest of yours holds it.
            Pack.Setting<PersonalItems>(Section, "PersonalWhatGoes").Value = PersonalItems.Anything;
            Input.Press(KeyCode.H);
            Engine.Frame();
            Assert.Equal(30, far.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, near.GetInventory().CountItems("$item_wood"));
            // The button in the chest window marks it too; the personal button beside the inventory fills your chests.
            InventoryGui.instance.Show(near);
            Engine.Frame();
            Button(MineButton.ObjectName).Press();
            Engine.Frame();
            Assert.True(ChestMine.IsMine(near, ChestClaims.PlayerId()));
            InventoryGui.instance.Hide();
            Give(player.GetInventory(), "Wood", "$item_wood", 5, 0, 1);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Button("StoreStash_PersonalButton").Press();
            Engine.Frame();
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(36, far.GetInventory().CountItems("$item_wood") + near.GetInventory().CountItems("$item_wood"));
        }

        /// <summary>
        /// With the pointer over cell (1,1), a middle click stores only that 15-wood stack, so the
        /// chest has 1 + 15 = 16 and the stack at (0,1) keeps its 20.
        /// </summary>
        [Fact]
        public void TheOneStackKeyPutsAwayOnlyTheStackPointedAt()
        {
            Player player = World();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Give(chest.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            ItemDrop.ItemData kept = Give(player.GetInventory(), "Wood", "$item_wood", 20, 0, 1);
            Give(player.GetInventory(), "Wood", "$item_wood", 15, 1, 1);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Input.MoveMouse(Over(InventoryGui.instance.m_playerGrid, 1, 1));
            Engine.Frame();
            Input.Press(KeyCode.Mouse2);
            Engine.Frame();
            Assert.Equal(16, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(20, kept.m_stack);
            Assert.Equal("15 Wood into 1 chest", MessageHud.instance.m_shown.Last());
        }

        /// <summary>
        /// Stone on the hotbar cell (0,0) is still stored by the stack-all button (1 + 10 = 11),
        /// and the game's chest-stack stat counts one use. Interacting with the chest while holding
        /// the use key stores 5 more, which brings it to 16, with the game's own stack-all message.
        /// </summary>
        [Fact]
        public void PlaceStacksAndHoldingEFollowTheQuickStacksRules()
        {
            Player player = World();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Give(chest.GetInventory(), "Stone", "$item_stone", 1, 0, 0);
            // On the hotbar: the game's own Place stacks leaves it, the quick stack's rules put it away.
            Give(player.GetInventory(), "Stone", "$item_stone", 10, 0, 0);
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            InventoryGui.instance.m_stackAllButton.Press();
            Assert.Equal(11, chest.GetInventory().CountItems("$item_stone"));
            Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.ItemStackChest]);
            InventoryGui.instance.Hide();
            Give(player.GetInventory(), "Stone", "$item_stone", 5, 0, 0);
            chest.Interact(player, true, false);
            Assert.Equal(16, chest.GetInventory().CountItems("$item_stone"));
            Assert.Equal("$msg_stackall 5", MessageHud.instance.m_shown.Last());
        }

        /// <summary>
        /// Shift + right-click on the wood marks it as a favorite. P then keeps all 20 with the
        /// player and reports that there is nothing to put away, even though the chest holds wood.
        /// </summary>
        [Fact]
        public void AFavoriteMarkedWithShiftAndARightClickStaysWithYou()
        {
            Player player = World();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Give(chest.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            Give(player.GetInventory(), "Wood", "$item_wood", 20, 0, 1);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            InventoryGui.instance.m_playerGrid.RightClick(new Vector2i(0, 1));
            Input.Release(KeyCode.LeftShift);
            Engine.Frame();
            Assert.Equal("Wood: a favorite, it stays with you", MessageHud.instance.m_shown.Last());
            Assert.True(DrareVex.ItemMarks.Favorites.List.Has("$item_wood"));
            Input.Press(KeyCode.P);
            Engine.Frame();
            Assert.Equal(20, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal("Quick stack: nothing to put away", MessageHud.instance.m_shown.Last());
        }

        /// <summary>
        /// Alt + right-click marks stone for the trash. The trash can button only opens a dialog,
        /// and the 20 stone stay until its Delete button is pressed. Unmarked wood is left alone.
        /// </summary>
        [Fact]
        public void TheTrashCanDeletesTheMarkedStacksOnceYouSayYes()
        {
            Player player = World();
            Give(player.GetInventory(), "Stone", "$item_stone", 20, 0, 1);
            Give(player.GetInventory(), "Wood", "$item_wood", 5, 1, 1);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frame();
            InventoryGui.instance.m_playerGrid.RightClick(new Vector2i(0, 1));
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
            Assert.True(TrashMarks.List.Has("$item_stone"));
            Button("StoreStash_TrashCan").Press();
            Assert.True(TrashDialog.IsOpen);
            Assert.Equal(20, player.GetInventory().CountItems("$item_stone"));
            Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<UnityEngine.UI.Button>()
                .Single(each => DrareVex.Widgets.Controls.WordsOf(each).text == "Delete").Press();
            Assert.False(TrashDialog.IsOpen);
            Assert.Equal(0, player.GetInventory().CountItems("$item_stone"));
            Assert.Equal(5, player.GetInventory().CountItems("$item_wood"));
        }

        /// <summary>
        /// O sorts the inventory: the stone at hotbar cell (4,0) stays put. Below the hotbar the
        /// two wood stacks merge into 25 and, with the 7 stone, line up at x 0 and 1 on row 1.
        /// </summary>
        [Fact]
        public void TheSortKeyMergesAndLinesUpYourInventoryBelowTheHotbar()
        {
            Player player = World();
            Inventory carried = player.GetInventory();
            ItemDrop.ItemData hotbar = Give(carried, "Stone", "$item_stone", 3, 4, 0);
            Give(carried, "Wood", "$item_wood", 10, 5, 1);
            Give(carried, "Stone", "$item_stone", 7, 2, 2);
            Give(carried, "Wood", "$item_wood", 15, 6, 3);
            InventoryGui.instance.Show(null);
            Engine.Frame();
            Input.Press(KeyCode.O);
            Engine.Frame();
            Assert.Equal(new Vector2i(4, 0), hotbar.m_gridPos);
            ItemDrop.ItemData[] sorted = carried.GetAllItems().Where(each => each.m_gridPos.y > 0).OrderBy(each => each.m_gridPos.x).ToArray();
            Assert.Equal(2, sorted.Length);
            Assert.All(sorted, each => Assert.Equal(1, each.m_gridPos.y));
            Assert.Equal(new[] { 0, 1 }, sorted.Select(each => each.m_gridPos.x));
            Assert.Equal(25, sorted.Single(each => each.m_shared.m_name == "$item_wood").m_stack);
            // A chest: its own Sort button, and with SortOnOpen at EveryChest, sorted as its window opens.
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Give(chest.GetInventory(), "Wood", "$item_wood", 10, 1, 0);
            Give(chest.GetInventory(), "Wood", "$item_wood", 15, 3, 1);
            InventoryGui.instance.Show(chest);
            Engine.Frames(2);
            Assert.Equal(2, chest.GetInventory().NrOfItems());
            Button("StoreStash_ChestSortButton").Press();
            Assert.Equal(25, chest.GetInventory().GetAllItems().Single().m_stack);
            InventoryGui.instance.Hide();
            Give(chest.GetInventory(), "Wood", "$item_wood", 5, 4, 1);
            Pack.Setting<SortOnOpenChoice>(Section, "SortOnOpen").Value = SortOnOpenChoice.EveryChest;
            Engine.Frame();
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            Assert.Equal(30, chest.GetInventory().GetAllItems().Single().m_stack);
        }

        /// <summary>
        /// With MultiUserChest loaded, neither sorting on open nor the O key merges the chest's two
        /// wood stacks, and the log says why.
        /// </summary>
        [Fact]
        public void WithMultiUserChestInstalledNoChestIsSorted() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(MultiUserChest.Plugin));
            World();
            Pack.Setting<SortOnOpenChoice>(Section, "SortOnOpen").Value = SortOnOpenChoice.EveryChest;
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Give(chest.GetInventory(), "Wood", "$item_wood", 10, 1, 0);
            Give(chest.GetInventory(), "Wood", "$item_wood", 15, 3, 1);
            InventoryGui.instance.Show(chest);
            Engine.Frames(2);
            Input.Press(KeyCode.O);
            Engine.Frame();
            Assert.Equal(2, chest.GetInventory().NrOfItems());
            Assert.Contains("MultiUserChest is loaded, so chests aren't sorted", Pack.LogSince(0));
        });

        /// <summary>
        /// Alt + S in the chest window opens the setup window. Clicking the rail's "All (…)" entry
        /// and then the cell with the wood icon makes the chest's setup take wood. P then moves all
        /// 20 wood into the chest, which never held any.
        /// </summary>
        [Fact]
        public void AChestSetUpForWoodInItsSetupWindowTakesWoodItNeverHeld()
        {
            Player player = World();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Sprite woodIcon = StandInWorld.MakeItem("Wood", "$item_wood").m_itemData.m_shared.m_icons[0];
            Give(player.GetInventory(), "Wood", "$item_wood", 20, 0, 1);
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.S);
            Engine.Frame();
            Input.Release(KeyCode.LeftAlt);
            Assert.True(SetupWindow.IsOpen);
            Transform window = InventoryGui.instance.m_crafting.parent.Find("StoreStash_SetupWindow");
            // The rail's "All", then Wood's cell: a click takes it.
            Click(window.GetComponentsInChildren<SetupClicks>().First(each => each.GetComponentInChildren<UnityEngine.UI.Text>()?.text.StartsWith("All (") == true));
            Click(window.GetComponentsInChildren<SetupClicks>().First(each => each.name == "StoreStash_SetupCell"
                && each.GetComponentsInChildren<UnityEngine.UI.Image>().Any(image => image.sprite == woodIcon)));
            // Fit is positive when the parsed setup accepts the item.
            Assert.Equal(1, ItemPicks.Parse(ChestSetup.Read(chest)).Fit("$item_wood") > 0 ? 1 : 0);
            Assert.Contains("Takes: Wood", chest.GetHoverText());
            InventoryGui.instance.Hide();
            Engine.Frame();
            Input.Press(KeyCode.P);
            Engine.Frame();
            Assert.Equal(20, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal("Into set-up chests: 20 Wood → Wood", MessageHud.instance.m_shown.Last());
        }

        /// <summary>
        /// The parse keeps the first Personal and drops the repeat and the unknown "junk". SetUp
        /// keeps its "-" (off) and is followed by its two rules, and the Specific rule left out of
        /// the text is added back. Format gives "Personal, -SetUp, Most, Specific", which PutRight
        /// leaves alone by returning null.
        /// </summary>
        [Fact]
        public void TheOrderListReadsAnyTextOneWayAndKeepsTheSetupRulesUnderTheirs()
        {
            // Unknown names go, a repeat keeps its first place, a rule left out takes its usual place.
            ChestOrderList list = ChestOrderList.Parse("most, Personal, junk, -SetUp, Personal");
            Assert.Equal("Personal, -SetUp, Most, Specific", list.Format());
            Assert.Null(ChestOrderList.PutRight(list.Format()));
            // With the set-up rule off, the rules under it say nothing either.
            Assert.Equal(new[] { ChestOrder.Personal }, list.Effective());
            // The set-up rule moves with the rules under it; those move only among themselves.
            Assert.True(list.Move(1, 0));
            Assert.Equal("-SetUp, Most, Specific, Personal", list.Format());
            Assert.False(list.CanUp(1));
            Assert.True(list.Down(1));
            Assert.Equal("-SetUp, Specific, Most, Personal", list.Format());
            Assert.False(list.Move(2, 4));
        }

        /// <summary>
        /// Width 4, one row. Pinned wood at (0,0) with 45 merges in place and is topped up to
        /// MaxStack 50. That takes 5 from the 30-stack, leaving 25.
        /// </summary>
        [Fact]
        public void ASortKeepsPinnedStacksTopsUpThoseMergedInPlaceAndRefusesWhatDoesntFit()
        {
            SortEntry Entry(int index, int x, int y, int stack, string key, bool pinned = false, bool inPlace = false)
                => new SortEntry { Index = index, X = x, Y = y, Stack = stack, MaxStack = 50, MergeKey = key, Pinned = pinned, MergeInPlace = inPlace, Key = new SortKey { Name = key ?? "Sword" } };
            var pinned = Entry(0, 0, 0, 45, "Wood", true, true);
            var part = Entry(1, 1, 0, 30, "Wood");
            var sword = Entry(2, 2, 0, 1, null);
            var entries = new System.Collections.Generic.List<SortEntry> { pinned, part, sword };
            SortOutcome outcome = SortPlan.Plan(entries, 4, 0, 1, true, true, SortOrder.For(SortOrderChoice.ByName));
            Assert.True(outcome.AnyChange);
            Assert.Equal(50, pinned.NewStack);
            Assert.Equal((0, 0), (pinned.NewX, pinned.NewY));
            Assert.Equal(25, part.NewStack);
            // From the bottom: the sorted stacks end at the last cell, by name.
            Assert.Equal((2, 0), (sword.NewX, sword.NewY));
            Assert.Equal((3, 0), (part.NewX, part.NewY));
            // Two pinned stacks claim the same single cell (width 1), so the plan refuses instead
            // of moving either.
            var crowded = new System.Collections.Generic.List<SortEntry> { Entry(0, 0, 0, 1, null, true), Entry(1, 0, 0, 1, null, true) };
            Assert.NotNull(SortPlan.Plan(crowded, 1, 0, 1, true, false, SortOrder.For(SortOrderChoice.ByName)).Refused);
        }

        /// <summary>
        /// ChestStacker.Carried returns the hotbar wood and the wood below it, in that order, but
        /// never the equipped stone. HotbarRule.Off drops the hotbar stack, and a Keep predicate
        /// that matches the remaining stack leaves nothing.
        /// </summary>
        [Fact]
        public void WhatAQuickStackTakesFollowsTheHotbarAndNeverTakesWhatYouHold()
        {
            Player player = World();
            ItemDrop.ItemData onHotbar = Give(player.GetInventory(), "Wood", "$item_wood", 5, 0, 0);
            ItemDrop.ItemData held = Give(player.GetInventory(), "Stone", "$item_stone", 1, 0, 1);
            ItemDrop.ItemData below = Give(player.GetInventory(), "Wood", "$item_wood", 5, 1, 1);
            player.EquipItem(held);
            StackRules rules = Settings.Rules();
            Assert.Equal(new[] { onHotbar, below }, ChestStacker.Carried(player, rules));
            rules.Hotbar = HotbarRule.Off;
            Assert.Equal(new[] { below }, ChestStacker.Carried(player, rules));
            rules.Keep = item => item == below;
            Assert.Empty(ChestStacker.Carried(player, rules));
        }

        /// <summary>
        /// Ctrl is held through both presses: C while pointing at First copies its wood setup and V
        /// at Second pastes it, so both read the same. The player isn't crouched afterwards.
        /// </summary>
        [Fact]
        public void ASetupCopiedAndPastedPointingMakesTwoChestsAlikeAndTheTidyKeyGathersTheirWood()
        {
            Player player = World();
            Container first = Chest("First", new Vector3(2f, 0f, 0f));
            Container second = Chest("Second", new Vector3(4f, 0f, 0f));
            ItemPicks wood = new ItemPicks();
            wood.Add(ItemPick.OfItem("$item_wood"));
            Setups.Write(first, wood);
            Give(first.GetInventory(), "Wood", "$item_wood", 10, 0, 0);
            Give(second.GetInventory(), "Wood", "$item_wood", 15, 3, 1);
            // Copy at the first, paste at the second; the Ctrl they are held with doesn't make the player crouch.
            Input.Hold(KeyCode.LeftControl);
            PointAt(first, () =>
            {
                Input.Press(KeyCode.C);
                Engine.Frame();
            });
            PointAt(second, () =>
            {
                Input.Press(KeyCode.V);
                Engine.Frame();
            });
            Input.Release(KeyCode.LeftControl);
            Engine.Frame();
            Assert.False(player.m_crouchToggled);
            Assert.Equal(ChestSetup.Read(first), ChestSetup.Read(second));
            // The tidy key at the first chest: the chest holding the most keeps the kind.
            PointAt(first, () =>
            {
                Input.Hold(KeyCode.LeftAlt);
                Input.Press(KeyCode.N);
                Engine.Frame();
                Input.Release(KeyCode.LeftAlt);
            });
            Assert.Equal(0, first.GetInventory().CountItems("$item_wood"));
            Assert.Equal(25, second.GetInventory().CountItems("$item_wood"));
            Assert.StartsWith("Tidied 2 chests", MessageHud.instance.m_shown.Last());
        }

        /// <summary>
        /// With MyLittleUI loaded, the chest's hover text ends with its name and stack count.
        /// Typing a new name in the setup window changes that line to "Wood store".
        /// </summary>
        [Fact]
        public void TheSetupButtonOpensTheWindowWhoseRenameMyLittleUIsHoverFollows() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(MyLittleUI.Plugin));
            World();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            Assert.EndsWith("\nChest: 0 stacks", chest.GetHoverText());
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            Button("StoreStash_SetupButton").Press();
            Engine.Frame();
            Assert.True(SetupWindow.IsOpen);
            InventoryGui.instance.m_crafting.parent.Find("StoreStash_SetupWindow").GetComponentsInChildren<UnityEngine.UI.InputField>().First().Type("Wood store");
            Engine.Frame();
            Assert.EndsWith("\nWood store: 0 stacks", chest.GetHoverText());
        });

        /// <summary>
        /// Writes the two files into the config folder after Pack.Start and before the first world,
        /// so the pack reads them as it starts. The favorites file gives one mark and the junk file
        /// gives two trash marks.
        /// </summary>
        [Fact]
        public void HexQuickStackStoragesFavoritesAndJunkAreTakenInAtTheStart() => Pack.InOwnGame(() =>
        {
            Pack.Start(null);
            // Its files lie in the config folder before the pack's first frame, where it reads them.
            System.IO.Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "HexQuickStackStorage.favorites.txt"), "$item_wood\n");
            System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "HexQuickStackStorage.junk.txt"), "$item_stone\n$item_resin\n");
            Pack.NewWorld();
            Assert.True(DrareVex.ItemMarks.Favorites.List.Has("$item_wood"));
            Assert.Equal(2, TrashMarks.List.Count);
            string log = Pack.LogSince(0);
            Assert.Contains("Took in 1 favorites from HexQuickStackStorage.favorites.txt", log);
            Assert.Contains("Took in 2 trash marks from HexQuickStackStorage.junk.txt", log);
        });

        /// <summary>
        /// Sends a left-button pointer click straight to the control, without going through the
        /// event system.
        /// </summary>
        private static void Click(SetupClicks control)
            => control.OnPointerClick(new UnityEngine.EventSystems.PointerEventData { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });

        /// <summary>
        /// Counts how often a setting's label is drawn in the configuration window. Unfolding
        /// WhichChestsUnfolded adds one draw of "Search radius (meters)". Folding
        /// QuickStackUnfolded, the part that holds that group, brings the count back to what it was
        /// while folded.
        /// </summary>
        [Fact]
        public void AGroupOfTheSettingsFoldsUnderItsPartInTheSettingsWindow() => Pack.InOwnGame(() =>
        {
            ConfigWindow.Open();
            int shut = ConfigWindow.Drawn("Search radius (meters)");
            Pack.Setting<bool>(Section, "WhichChestsUnfolded").Value = true;
            Engine.Frames(2);
            Assert.Equal(shut + 1, ConfigWindow.Drawn("Search radius (meters)"));
            // Its part shut, the group's settings go with it.
            Pack.Setting<bool>(Section, "QuickStackUnfolded").Value = false;
            Engine.Frames(2);
            Assert.Equal(shut, ConfigWindow.Drawn("Search radius (meters)"));
        });
    }
}
