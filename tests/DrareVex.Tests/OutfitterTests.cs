/*
 * Plays the loadout module from the player's side. A fresh world gets the game items the loadouts
 * use. Each test acts through keys, the window's labelled buttons, pop-up answers, drag and
 * pointer events, and armor stands, then reads back the stored loadouts, the player's gear and
 * inventory, chests, stands, and status or hover text. The helpers share one timing rule: Key,
 * Click, Answer and Equip each run the frames their action needs, so a test can assert right after
 * calling them. Most tests build loadouts directly with Saved, Piece and Carried rather than
 * through the window, so each one exercises a single feature against the module's Store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DrareVex.Kit;
using Jotunn.Managers;
using Outfitter;
using Outfitter.Equip;
using Outfitter.Loadouts;
using Outfitter.Stands;
using Outfitter.Window;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Text = UnityEngine.UI.Text;
using Type = ItemDrop.ItemData.ItemType;

namespace DrareVex.Tests
{
    /// <summary>Outfitter's jobs, from the plug-in's start, as the player does them: keys, the window's buttons, the stands.</summary>
    public class OutfitterTests
    {
        /// <summary>
        /// Sections are this name alone or this name, " - " and a part, the rule Set applies.
        /// </summary>
        private const string Section = "Outfitter";

        /// <summary>A fresh world with the game's items for loadouts in it, and the player standing at the origin.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            Make("HelmetBronze", "$item_helmet_bronze", Type.Helmet);
            Make("HelmetLeather", "$item_helmet_leather", Type.Helmet);
            Make("ArmorBronzeChest", "$item_chest_bronze", Type.Chest);
            Make("SwordIron", "$item_sword_iron", Type.OneHandedWeapon);
            Make("ShieldWood", "$item_shield_wood", Type.Shield);
            Make("CapeDeerHide", "$item_cape_deerhide", Type.Shoulder);
            // Wood is the only item made with a stack argument other than 1, besides the foods.
            // Carrot soup gets 15 food and queen's jam 30, so food rules have a clear lower and
            // higher choice.
            Make("Wood", "$item_wood", Type.Material, 50);
            Make("CarrotSoup", "$item_carrotsoup", Type.Consumable, 10).m_itemData.m_shared.m_food = 15f;
            Make("QueensJam", "$item_queensjam", Type.Consumable, 10).m_itemData.m_shared.m_food = 30f;
            Engine.Frame();
            return player;
        }

        /// <summary>An item of the game: gear gets an attach point, so a stand can hold it.</summary>
        private static ItemDrop Make(string prefab, string name, Type type, int stack = 1)
        {
            ItemDrop item = StandInWorld.MakeItem(prefab, name, stack, type);
            // The empty "attach" child is added to every item made here, whatever its type.
            new GameObject("attach").transform.SetParent(item.transform, false);
            return item;
        }

        /// <summary>
        /// Adds one item, or a stack of the given size, from the prefab and returns the inventory's
        /// item data, which tests then equip or place.
        /// </summary>
        private static ItemDrop.ItemData Give(Player player, string prefab, int amount = 1)
            => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        private static Container Chest(Vector3 at, params (string prefab, int amount)[] holds)
        {
            Container chest = StandInWorld.MakeChest("piece_chest_wood(Clone)", at);
            foreach (var (prefab, amount) in holds)
            {
                // Each stack is a clone of the prefab's item data with its own count, so the
                // prefab is never changed. Two tuples of the same prefab make two separate adds.
                ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = amount;
                chest.GetInventory().AddItem(data);
            }
            return chest;
        }

        /// <summary>
        /// Sums stacks of every item whose prefab name matches across all cells, so split stacks
        /// count together.
        /// </summary>
        private static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Taps the key with the modifiers held, as the player does.</summary>
        private static void Key(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode modifier in held) Input.Hold(modifier);
            // A frame with only the modifiers down comes first, so the module sees them held when
            // the key arrives. Two frames after the press let the action run. The final frame
            // after release clears the held state before the next step.
            Engine.Frame();
            Input.Press(key);
            Engine.Frames(2);
            foreach (KeyCode modifier in held) Input.Release(modifier);
            Engine.Frame();
        }

        /// <summary>The shown button with these words.</summary>
        private static Button ButtonOf(string words)
            => Resources.FindObjectsOfTypeAll<Button>().Single(button => button.isActiveAndEnabled && button.GetComponentInChildren<Text>(true)?.text == words);

        /// <summary>
        /// Two frames after the press give the window time to act on the click and rebuild.
        /// </summary>
        private static void Click(string words)
        {
            ButtonOf(words).Press();
            Engine.Frames(2);
        }

        /// <summary>Types the name into the pop-up's box and saves it.</summary>
        private static void Name(string name)
        {
            // The pop-up is found by name, and its only input field gets the name before Save is
            // pressed.
            GameObject.Find("Outfitter_PopupPanel").GetComponentInChildren<InputField>().Type(name);
            Answer("Save");
        }

        /// <summary>The messages shown, each as one line.</summary>
        private static List<string> Said => MessageHud.instance.m_shown.Select(line => line.Replace('\n', ' ')).ToList();

        /// <summary>The window's status line.</summary>
        private static string Status => ((Text)typeof(LoadoutWindow).GetField("status", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).text;

        /// <summary>A loadout saved as the window saves one.</summary>
        private static Loadout Saved(Player player, string name, params LoadoutItem[] items)
        {
            // The loadout gets a fresh ID and the player as saver. If the save fails, the assert
            // shows the store's reason. The return value is the store's own copy found by ID, not
            // the object built here.
            Loadout loadout = new Loadout { Id = Store.NewId(), Name = name, SavedBy = player.GetPlayerID(), SavedByName = player.GetPlayerName() };
            loadout.Items.AddRange(items);
            Assert.True(Store.Save(loadout), Store.WhyNotSaved);
            return Store.Find(loadout.Id);
        }

        /// <summary>
        /// Pieces sit in the hotbar row at a column and carry the slot they are worn in.
        /// </summary>
        private static LoadoutItem Piece(string prefab, WornAs worn, int column, int count = 1)
            => new LoadoutItem { Prefab = prefab, Worn = worn, Count = count, Cell = CellKind.Hotbar, Column = column };

        /// <summary>
        /// Carried items count rows up from the bottom. With RowsUp 0 and column 0 the item lands
        /// at grid cell (0, 3), as the equip test asserts.
        /// </summary>
        private static LoadoutItem Carried(string prefab, int count, int column, int rowsUp = 0)
            => new LoadoutItem { Prefab = prefab, Count = count, Cell = CellKind.FromBottom, Column = column, RowsUp = rowsUp };

        /// <summary>The window's list row that shows the loadout's name.</summary>
        private static Clicks Row(string name)
            => GameObject.Find("Outfitter_List").GetComponentsInChildren<Clicks>().Single(c => c.name == "Row" && c.GetComponentInChildren<Text>().text.Replace("  (worn)", "") == name);

        /// <summary>Opens the window, clicks the loadout's row and presses Equip; the frames the equip takes run.</summary>
        private static void Equip(Loadout loadout)
        {
            // L opens the window only when it is shut, since the same key also closes it.
            if (!LoadoutWindow.Open) Key(KeyCode.L);
            Engine.Frame();
            Row(loadout.Name).OnPointerClick(LeftClick);
            Engine.Frames(2);
            Click("Equip now");
            // Thirty frames give the equip, which takes several frames, time to finish before the
            // caller asserts.
            Engine.Frames(30);
        }

        /// <summary>An armor stand in front of the player, its first place where he looks; its place words read "Armor stand".</summary>
        private static ArmorStand PointedStand(Player player)
        {
            // Adds the word the window's stand bar and hover text use for the stand's name.
            Localization.instance.AddWord("piece_armorstand", "Armor stand");
            ArmorStand stand = StandInWorld.MakeArmorStand(new Vector3(0f, 0f, 1f));
            GameObject place = stand.m_slots[0].m_switch.gameObject;
            // The first place's switch is raised to 1.5 units and given a box collider so the
            // player's look finds it. The assert fails early if he hovers anything else.
            place.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            place.AddComponent<BoxCollider>();
            Engine.Frame();
            Assert.Same(place, player.GetHoverObject());
            return stand;
        }

        /// <summary>
        /// Every stand check goes through the module's IStand view of the stand's first place.
        /// </summary>
        private static IStand StandOf(ArmorStand stand) => Stands.StandOf(stand.m_slots[0].m_switch);

        /// <summary>The player hangs a piece on the stand by hand: he uses it at the stand, and it goes to the place that takes it.</summary>
        private static void Hang(ArmorStand stand, string prefab)
        {
            Player player = Player.m_localPlayer;
            // A freshly given piece is used on the stand, and true means the stand took it into a
            // fitting place.
            Assert.True(stand.m_slots[0].m_switch.UseItem(player, Give(player, prefab)));
        }

        private static List<string> OnStand(ArmorStand stand)
        {
            IStand counted = StandOf(stand);
            List<string> held = new List<string>();
            // Walks every place in order and records the prefab names of those that hold an item.
            for (int place = 0; place < counted.Places; place++)
                if (counted.Has(place)) held.Add(counted.Read(place).m_dropPrefab.name);
            return held;
        }

        /// <summary>The pop-up's button with these words.</summary>
        private static void Answer(string words)
        {
            // Thirty frames follow the press, since an answer such as "Equip what's here" starts
            // an equip.
            GameObject.Find("Outfitter_PopupPanel").GetComponentsInChildren<Button>().Single(button => button.isActiveAndEnabled && button.GetComponentInChildren<Text>(true).text == words).Press();
            Engine.Frames(30);
        }

        private static T Set<T>(string part, string key, T value)
        {
            // A null part writes to the main section. The value is returned so a test can keep
            // what it set.
            Pack.Setting<T>(part == null ? Section : Section + " - " + part, key).Value = value;
            return value;
        }

        [Fact]
        public void AfterTheStartOutfitterIsActiveWithNoPartMissing()
        {
            World();
            ModuleHost host = Pack.Host(Section);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Outfitter 0.10.0 is ready.", log);
            // No warning or error tagged with the module may appear anywhere in the log since
            // start.
            Assert.DoesNotContain("[Warning:Outfitter]", log);
            Assert.DoesNotContain("[Error:Outfitter]", log);
            Assert.True(Stands.Active);
        }

        [Fact]
        public void TheWindowKeyOpensAndClosesTheWindowAndEscapeClosesItButNotOverChat()
        {
            World();
            Key(KeyCode.L);
            Assert.True(LoadoutWindow.Open);
            // While the window is open, Jotunn's GUI manager counts one input block. Closing
            // removes it, so the count is back to 0.
            Assert.Equal(1, GUIManager.InputBlocks);
            Key(KeyCode.L);
            Assert.False(LoadoutWindow.Open);
            Assert.Equal(0, GUIManager.InputBlocks);
            Key(KeyCode.L);
            // Escape closes an open window, which the key pressed just before had opened.
            Key(KeyCode.Escape);
            Assert.False(LoadoutWindow.Open);
            // With a chat box focused, L goes to the chat and the window stays shut.
            new GameObject("Chat").AddComponent<Chat>().m_focused = true;
            Key(KeyCode.L);
            Assert.False(LoadoutWindow.Open);
        }

        [Fact]
        public void NewFromInventorySavesWhatTheWearerCarriesAndWearsInTheirCells()
        {
            Player player = World();
            ItemDrop.ItemData helmet = Give(player, "HelmetBronze");
            player.EquipItem(helmet);
            Give(player, "Wood", 30);
            player.EquipItem(Give(player, "SwordIron"));
            // HideHandItems puts the sword away, and the saved loadout still lists it as the
            // right-hand piece.
            player.HideHandItems();
            Key(KeyCode.L);
            Click("New from inventory");
            Name("Woodcutter");
            Loadout saved = Store.All.Single();
            Assert.Equal("Woodcutter", saved.Name);
            LoadoutItem worn = saved.Items.Single(item => item.Prefab == "HelmetBronze");
            Assert.Equal(WornAs.Helmet, worn.Worn);
            Assert.Equal(CellKind.Hotbar, worn.Cell);
            Assert.Equal(30, saved.Items.Single(item => item.Prefab == "Wood").Count);
            Assert.Equal(WornAs.RightHand, saved.Items.Single(item => item.Prefab == "SwordIron").Worn);
            // With default storage, loadouts go into the character's custom data under
            // Store.CharacterKey.
            Assert.True(player.m_customData.ContainsKey(Store.CharacterKey));
        }
    
        [Fact]
        public void EquipPutsTheLoadoutOnFromTheChestsAndPutsAwayWhatItDoesNotHold()
        {
            Player player = World();
            ItemDrop.ItemData leather = Give(player, "HelmetLeather");
            player.EquipItem(leather);
            Give(player, "CarrotSoup", 5);
            Container chest = Chest(new Vector3(2f, 0f, 0f), ("HelmetBronze", 1), ("SwordIron", 1), ("Wood", 40));
            Loadout warrior = Saved(player, "Warrior", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("SwordIron", WornAs.RightHand, 1), Carried("Wood", 20, 0));
            Equip(warrior);
            Inventory carried = player.GetInventory();
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Equal("SwordIron", player.RightItem?.m_dropPrefab.name);
            Assert.Equal(20, Count(carried, "Wood"));
            // The 20 wood are taken from the chest's 40 and placed at (0, 3), the bottom-row
            // column 0 that Carried asked for.
            Assert.Equal(new Vector2i(0, 3), carried.GetAllItems().Single(i => i.m_dropPrefab.name == "Wood").m_gridPos);
            // The leather helmet and the soup are not in the loadout, so the asserts below find
            // them moved into the chest.
            Assert.Equal(0, Count(carried, "HelmetLeather") + Count(carried, "CarrotSoup"));
            Assert.Equal(1, Count(chest.GetInventory(), "HelmetLeather"));
            Assert.Equal(5, Count(chest.GetInventory(), "CarrotSoup"));
            Assert.Equal(20, Count(chest.GetInventory(), "Wood"));
            // The status line begins with the loadout's name once it is on.
            Assert.StartsWith("Warrior on:", Status);
        }
    
        [Fact]
        public void HoldingThePickKeyAClickInTheGamesInventoryPicksTheCellAndNewFromInventoryTakesOnlyThose()
        {
            Player player = World();
            Give(player, "SwordIron");
            ItemDrop.ItemData wood = Give(player, "Wood", 10);
            InventoryGui.instance.Show(null);
            Engine.Frames(2);
            Input.Hold(KeyCode.LeftShift);
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frame();
            // With Shift and Alt held over a frame, the click picks the cell. It gets an
            // Outfitter_Pick marker and nothing is lifted to drag.
            InventoryGui.instance.m_playerGrid.Click(wood.m_gridPos);
            Input.Release(KeyCode.LeftShift);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.True(Picks.Has(wood.m_gridPos));
            Assert.Null(InventoryGui.instance.m_dragItem);
            Transform cell = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y).transform;
            Assert.True(cell.Find("Outfitter_Pick").gameObject.activeSelf);
            // After release, a plain click on (0, 0) lifts the item as the game normally does.
            InventoryGui.instance.m_playerGrid.Click(new Vector2i(0, 0));
            Assert.NotNull(InventoryGui.instance.m_dragItem);
            InventoryGui.instance.Hide();
            Key(KeyCode.L);
            Click("New from inventory");
            Name("Logs");
            // Only the picked wood cell goes into the new loadout; the sword, not picked, is left
            // out.
            Assert.Equal(new[] { "Wood" }, Store.All.Single().Items.Select(item => item.Prefab));
        }

        [Fact]
        public void DraggingAnInventoryCellOntoTheLoadoutPutsThatItemInAndTheWheelAndARightClickChangeIt()
        {
            Player player = World();
            ItemDrop.ItemData sword = Give(player, "SwordIron");
            // The crafter fields are set so the drop can be checked to carry them into the loadout
            // item.
            sword.m_crafterName = "Astrid";
            sword.m_crafterID = 7;
            Give(player, "Wood", 10);
            Saved(player, "Empty");
            Key(KeyCode.L);
            Click("Show inventory");
            Transform window = GameObject.Find("Outfitter_Window").transform;
            Transform inventory = GameObject.Find("Outfitter_MyInventory").transform;
            // Several objects can bear a cell's name. Requiring a parent without a DragSource
            // picks the cell object that carries one itself.
            Transform Cell(Transform grid, int x, int y) => grid.GetComponentsInChildren<Transform>(true).First(t => t.name == $"Outfitter_Cell_{x}_{y}" && t.parent.GetComponent<DragSource>() == null);
            Transform inventoryGrid = inventory;
            PointerEventData left = new PointerEventData { button = PointerEventData.InputButton.Left };
            // The sword's cell and the wood at (1, 0) are each dropped on the window's cell in the
            // same column at row 3, in the begin, drop, end order the event system uses.
            foreach (Vector2i from in new[] { sword.m_gridPos, new Vector2i(1, 0) })
            {
                DragSource source = Cell(inventoryGrid, from.x, from.y).GetComponent<DragSource>();
                source.OnBeginDrag(left);
                window.Find($"Outfitter_Cell_{from.x}_3").GetComponent<DropTarget>().OnDrop(left);
                source.OnEndDrag(left);
            }
            Engine.Frames(2);
            Loadout edited = Store.All.Single();
            LoadoutItem put = edited.Items.Single(item => item.Prefab == "SwordIron");
            Assert.Equal("Astrid", put.CrafterName);
            Assert.Equal(WornAs.RightHand, put.Worn);
            // One scroll step up over the wood's cell raises its count from 10 to 11.
            window.Find("Outfitter_Cell_1_3").GetComponent<WheelCatcher>().OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, 1f) });
            Assert.Equal(11, Store.All.Single().Items.Single(item => item.Prefab == "Wood").Count);
            // A right click on the sword's cell takes it out of the loadout.
            window.Find("Outfitter_Cell_0_3").GetComponent<Clicks>().OnPointerClick(new PointerEventData { button = PointerEventData.InputButton.Right });
            Assert.DoesNotContain(Store.All.Single().Items, item => item.Prefab == "SwordIron");
        }

        [Fact]
        public void AFoodSlotTakesTheFoodItsRulePrefersFromTheChestsAtEquip()
        {
            Player player = World();
            Chest(new Vector3(2f, 0f, 0f), ("CarrotSoup", 10), ("QueensJam", 10), ("QueensJam", 10));
            Saved(player, "Supper");
            Key(KeyCode.L);
            Click("Add a food slot");
            LoadoutItem slot = Store.All.Single().Items.Single();
            Assert.NotNull(slot.Food);
            // A new food slot comes with a rule and a count of 10, but no fixed item.
            Assert.Equal(10, slot.Count);
            Click("Equip now");
            Engine.Frames(30);
            // All 10 come from queen's jam, worth 30 food against the soup's 15, and no soup is
            // taken.
            Assert.Equal(10, Count(player.GetInventory(), "QueensJam"));
            Assert.Equal(0, Count(player.GetInventory(), "CarrotSoup"));
        }

        [Fact]
        public void CopyCodePutsAShareCodeOnTheClipboardAndPasteAsNewAddsItsLoadout()
        {
            Player player = World();
            Saved(player, "Shared", Piece("HelmetBronze", WornAs.Helmet, 0), Carried("Wood", 20, 2));
            Key(KeyCode.L);
            Click("Copy code");
            // A share code begins with the "OF1:" prefix.
            Assert.StartsWith("OF1:", GUIUtility.systemCopyBuffer);
            Click("Paste as new");
            Assert.Equal(2, Store.All.Count);
            Loadout pasted = Store.All[1];
            Assert.NotEqual(Store.All[0].Id, pasted.Id);
            // The pasted copy gets its own ID and no saver (0), while its items match the
            // original's field by field.
            Assert.Equal(0L, pasted.SavedBy);
            Assert.Equal(Store.All[0].Items.Select(i => (i.Prefab, i.Count, i.Cell, i.Column, i.Worn)), pasted.Items.Select(i => (i.Prefab, i.Count, i.Cell, i.Column, i.Worn)));
            // Text that isn't a code leaves the list at two loadouts, and the status explains why.
            GUIUtility.systemCopyBuffer = "hello";
            Click("Paste as new");
            Assert.Equal(2, Store.All.Count);
            Assert.StartsWith("Couldn't read the clipboard as a loadout: ", Status);
        }

        [Fact]
        public void RenameDuplicateAndDeleteActOnTheLoadoutPickedInTheList()
        {
            Player player = World();
            Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            Saved(player, "Scout", Carried("Wood", 5, 0));
            Key(KeyCode.L);
            Row("Scout").OnPointerClick(LeftClick);
            Engine.Frame();
            Click("Rename");
            Name("Ranger");
            Click("Duplicate");
            Name("Ranger two");
            // The duplicate of the renamed loadout goes to the end and carries its single wood
            // item.
            Assert.Equal(new[] { "Guard", "Ranger", "Ranger two" }, Store.All.Select(l => l.Name));
            Assert.Equal("Wood", Store.All[2].Items.Single().Prefab);
            Click("Delete");
            Answer("Delete");
            Assert.Equal(new[] { "Guard", "Ranger" }, Store.All.Select(l => l.Name));
        }

        [Fact]
        public void LoadoutsKeptOnThisPcGoToTheFileAndAFileFromANewerOutfitterIsNeverWrittenOver()
        {
            Player player = World();
            // The old file is removed so the first save writes it afresh. Saving on this PC puts
            // the header line first and leaves the character's data without the key.
            File.Delete(Store.FilePath);
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.OnThisPC;
            Saved(player, "On the PC", Carried("Wood", 5, 0));
            Assert.StartsWith(LoadoutText.Header + "\n", File.ReadAllText(Store.FilePath));
            Assert.DoesNotContain(Store.CharacterKey, player.m_customData.Keys);
            // Version 9 in the header marks the file as written by a newer module. Switching
            // storage away and back makes the store read it again.
            File.WriteAllText(Store.FilePath, "outfitter 9\nL\tnext");
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.WithTheCharacter;
            Engine.Frame();
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.OnThisPC;
            Key(KeyCode.L);
            Assert.False(Store.Writable);
            Assert.Contains("newer Outfitter", Store.WhyNotWritable);
            Assert.False(ButtonOf("New (empty)").interactable);
            Assert.False(Store.Save(new Loadout { Id = Store.NewId(), Name = "Lost" }));
            // The store refuses writes, the "New (empty)" button is disabled, and the file is left
            // byte for byte as written.
            Assert.Equal("outfitter 9\nL\tnext", File.ReadAllText(Store.FilePath));
            File.Delete(Store.FilePath);
        }

        [Fact]
        public void TheSaveKeyAtAStandSavesWhatTheWearerHasAsAStandLoadoutAndMarksTheStandPersonal()
        {
            Player player = World();
            player.EquipItem(Give(player, "HelmetBronze"));
            Give(player, "Wood", 5);
            ArmorStand stand = PointedStand(player);
            Pack.Setting<StandNaming>(Section + " - Loadout Stands", "Naming").Value = StandNaming.UseTheNameFilledIn;
            // Alt+Shift+E is the save key at a stand, pressed while the player points at it.
            Key(KeyCode.E, KeyCode.LeftAlt, KeyCode.LeftShift);
            Loadout saved = Store.All.Single();
            Assert.Equal("Stand 1", saved.Name);
            // The stand's mark records the new loadout's ID and the player as marker. The same
            // save also makes him the stand's personal owner.
            StandMark mark = StandMark.Read(StandOf(stand));
            Assert.Equal(saved.Id, mark.Id);
            Assert.Equal(player.GetPlayerID(), mark.By);
            Assert.Equal(player.GetPlayerID(), StandPersonal.Read(StandOf(stand)).Item1);
        }

        [Fact]
        public void TheEquipKeyAtAStandPutsItsLoadoutOnAndPressedAgainHangsItBack()
        {
            Player player = World();
            ItemDrop.ItemData leather = Give(player, "HelmetLeather");
            player.EquipItem(leather);
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("SwordIron", WornAs.RightHand, 1));
            // The mark is written directly, so only the equip key is under test.
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "HelmetBronze");
            Hang(stand, "SwordIron");
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(30);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Equal("SwordIron", player.RightItem?.m_dropPrefab.name);
            Assert.Empty(OnStand(stand));
            // Both pieces come off the stand. The leather helmet the bronze one replaced stays in
            // the inventory.
            Assert.Equal(1, Count(player.GetInventory(), "HelmetLeather"));
            // Four seconds pass before the second press, as in the other tests that press a stand
            // key twice.
            Engine.Seconds(4f);
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(10);
            // Sorting makes the check independent of place order. The stand gets both pieces back,
            // and the leather helmet is not put back on.
            Assert.Equal(new[] { "HelmetBronze", "SwordIron" }, OnStand(stand).OrderBy(p => p));
            Assert.Null(player.m_helmetItem);
            Assert.Equal(1, Count(player.GetInventory(), "HelmetLeather"));
        }

        [Fact]
        public void ThePersonalKeyMakesAStandPersonalOrOrdinaryAndThePoseKeyTurnsAMarkedOne()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            // Alt+H makes the stand personal to the player. Pressed again, the owner reads 0, an
            // ordinary stand.
            Key(KeyCode.H, KeyCode.LeftAlt);
            Assert.Equal(player.GetPlayerID(), StandPersonal.Read(StandOf(stand)).Item1);
            Engine.Seconds(4f);
            Key(KeyCode.H, KeyCode.LeftAlt);
            Assert.Equal(0L, StandPersonal.Read(StandOf(stand)).Item1);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Pack.Setting<bool>(Section + " - Loadout Stands", "ChangePose").Value = true;
            // With ChangePose on, Alt+Backspace moves the marked stand to pose 1.
            Key(KeyCode.Backspace, KeyCode.LeftAlt);
            Assert.Equal(1, StandOf(stand).Pose);
        }

        [Fact]
        public void TheWindowKeyAtAStandShowsItsBarWhoseButtonsAssignRenameAndUnassignTheStand()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            Key(KeyCode.L);
            // Opening the window while pointing at a stand shows the stand bar.
            Assert.True(GameObject.Find("Outfitter_StandBar").activeInHierarchy);
            Click("Assign to stand");
            Assert.Equal(guard.Id, StandMark.Read(StandOf(stand)).Id);
            // The bar's label uses the word added for the stand's piece name.
            Assert.Contains("Stand: Armor stand", Resources.FindObjectsOfTypeAll<Text>().Select(text => text.text));
            Click("Rename stand");
            Name("Guard post");
            Assert.Equal("Guard post", StandTitle.Read(StandOf(stand)));
            // Unassigning clears the stand's mark but keeps the loadout in the store.
            Click("Unassign");
            Assert.False(StandMark.Read(StandOf(stand)).Marked);
            Assert.Equal(guard.Id, Store.All.Single().Id);
        }

        [Fact]
        public void AMarkedStandsHoverWordsNameItsLoadoutTheKeyAndItsOwnName()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "HelmetBronze");
            StandTitle.Write(StandOf(stand), "Guard post");
            string words = stand.m_slots[0].m_switch.GetHoverText();
            // The stand's own title leads the hover text, followed by the loadout's name and the
            // equip key in the game's yellow bold style.
            Assert.StartsWith("Guard post\n", words);
            Assert.Contains("Loadout: Guard", words);
            Assert.Contains("[<color=yellow><b>Left Alt + E</b></color>] Put it on", words);
        }

        [Fact]
        public void AMarkedStandDrawsThePiecesItsLoadoutLacksOnItsFigureInThisGameOnly()
        {
            Player player = World();
            player.EquipItem(Give(player, "HelmetBronze"));
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("SwordIron", WornAs.RightHand, 1));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "SwordIron");
            Engine.Frames(2);
            // The helmet the loadout lists but the stand lacks is drawn by stable hash in the
            // visible-equipment helmet slot. The held sword is drawn on the back.
            Assert.Equal("HelmetBronze".GetStableHashCode(), stand.m_visEquipment.GetShown(VisSlot.Helmet));
            Assert.Equal("SwordIron".GetStableHashCode(), stand.m_visEquipment.GetShown(VisSlot.BackRight));
            // Only the sword is actually on the stand. The helmet exists only as drawing and as
            // the "Shown, not on it" hover line.
            Assert.Equal(new[] { "SwordIron" }, OnStand(stand));
            Assert.Contains("Shown, not on it: $item_helmet_bronze", stand.m_slots[0].m_switch.GetHoverText());
            // With ShowLacks off, the helmet slot draws hash 0, nothing.
            Pack.Setting<ShowLacks>(Section + " - Loadout Stands", "ShowLacks").Value = ShowLacks.Off;
            Engine.Frames(2);
            Assert.Equal(0, stand.m_visEquipment.GetShown(VisSlot.Helmet));
        }

        [Fact]
        public void WhileAStandKeyIsHeldEDoesNotEmptyTheStandAndAStandHeldAfterASwapWaitsForOthers()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Hang(stand, "SwordIron");
            Input.Hold(KeyCode.LeftAlt);
            Key(KeyCode.E);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
            // With Alt held, E is a stand key, so the game's own E does not empty the stand.
            Assert.Equal(new[] { "SwordIron" }, OnStand(stand));
            // Holding the stand's claim for 3 seconds keeps ownership here when peer 99 asks for
            // it.
            StandClaims.Hold(StandOf(stand), 3f);
            ZNetView view = stand.GetComponent<ZNetView>();
            view.Receive(99L, "RPC_RequestOwn");
            Assert.True(view.IsOwner());
            Engine.Seconds(4f);
            Key(KeyCode.E);
            // After 4 seconds the hold has lapsed. A plain E now empties the stand, and the next
            // request hands ownership to peer 99.
            Assert.Empty(OnStand(stand));
            view.Receive(99L, "RPC_RequestOwn");
            Assert.Equal(99L, view.GetZDO().GetOwner());
        }

        [Fact]
        public void TheStudyLogWritesAFolderForTheWorldWithTheLoadoutsAndEachEquip()
        {
            Player player = World();
            Loadout warrior = Saved(player, "Warrior", Piece("HelmetBronze", WornAs.Helmet, 0));
            Pack.Setting<bool>(Section + " - Log", "StudyLog").Value = true;
            Engine.Frames(2);
            // The folder ends with the world's name, its space replaced by an underscore.
            string folder = Outfitter.Study.StudyLog.Folder;
            Assert.EndsWith("Stand-in_World", folder);
            Equip(warrior);
            Pack.Setting<bool>(Section + " - Log", "StudyLog").Value = false;
            Engine.Frame();
            string log = File.ReadAllText(Path.Combine(folder, "log.txt"));
            // The log opens with the module version and world, records each loadout and every
            // equip, and ends with the reason the setting was turned off.
            Assert.Contains(" game start outfitter=0.10.0 world=\"Stand-in World\"", log);
            Assert.Contains(" loadout is id=" + warrior.Id + " name=Warrior items=1", log);
            Assert.Contains(" equip#", log);
            Assert.Contains(" game end why=\"the setting was switched off\"", log);
        }
    
        [Fact]
        public void AnInventoryModWithSlotsOfItsOwnKeepsOutfitterOffAndSaysWhy() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(ExtraSlots.Plugin));
            World();
            // Starting the inventory mod with the pack keeps the module inactive, the log says
            // why, and L no longer opens the window.
            Assert.False(Pack.Host(Section).Active);
            Assert.Contains("Outfitter is off. ExtraSlots gives your inventory rows or slots of its own, which Outfitter doesn't know", Pack.LogSince(0));
            Key(KeyCode.L);
            Assert.False(LoadoutWindow.Open);
        });

        [Fact]
        public void ALoadoutFileReadsBackWhatWasWrittenAndMovesUpAVersionOnlyForFoodSlotsAndFlags()
        {
            World();
            Loadout plain = new Loadout { Id = "a1", Name = "Plain", SavedBy = 5, SavedByName = "Astrid" };
            plain.Items.Add(new LoadoutItem { Prefab = "SwordIron", Quality = 3, Variant = 1, Worn = WornAs.RightHand, Cell = CellKind.Hotbar, Column = 2, CrafterId = 9, CrafterName = "Bo", Data = "00000000000000ff" });
            string text = LoadoutText.Write(new[] { plain });
            Assert.StartsWith(LoadoutText.Header + "\n", text);
            LoadoutItem back = LoadoutText.Read(text).Loadouts.Single().Items.Single();
            // Every item field, including the crafter and the data string, survives a write and
            // read.
            Assert.Equal((3, 1, WornAs.RightHand, CellKind.Hotbar, 2, 9L, "Bo", "00000000000000ff"), (back.Quality, back.Variant, back.Worn, back.Cell, back.Column, back.CrafterId, back.CrafterName, back.Data));
            Loadout flagged = plain.Clone();
            flagged.FavouritesGo = false;
            flagged.Items.Add(new LoadoutItem { Count = 5, Cell = CellKind.FromBottom, RowsUp = 1, Food = new FoodRule { Health = new FoodRange(20, null), Of = FoodStat.Health, First = FoodFirst.Amount } });
            text = LoadoutText.Write(new[] { flagged });
            // Turning FavouritesGo off and adding a food slot makes the writer use the third
            // header. A plain loadout keeps the first.
            Assert.StartsWith(LoadoutText.Header3 + "\n", text);
            Loadout read = LoadoutText.Read(text).Loadouts.Single();
            Assert.False(read.FavouritesGo);
            Assert.True(read.Items[1].Food.SameAs(flagged.Items[1].Food));
            // The appended loadout line repeats ID a1. The reader keeps one loadout and counts two
            // lines skipped.
            ReadLoadouts broken = LoadoutText.Read(text + "\nL\ta1\t5\tAgain\tAstrid\nI\tSwordIron");
            Assert.Single(broken.Loadouts);
            Assert.Equal(2, broken.Skipped);
            ReadLoadouts newer = LoadoutText.Read("outfitter 9\nL");
            Assert.False(newer.Readable);
            Assert.True(newer.NewerVersion);
            // "outfitter 9" is unreadable and flagged as newer. Plain "hello" is unreadable but
            // not newer.
            Assert.False(LoadoutText.Read("hello").NewerVersion);
        }

        [Fact]
        public void AShareCodeCarriesPlacesOnlyWhenSetAndSaysWhyItCantBeRead()
        {
            World();
            Loadout loadout = new Loadout { Id = "b2", Name = "Camp" };
            loadout.Items.Add(Carried("Wood", 20, 3, 1));
            // With CodesCarryPlaces off, a code keeps counts but drops cells, so the read item's
            // cell is None.
            Set("Saving and codes", "CodesCarryPlaces", false);
            Loadout read = Codes.Read(Codes.Write(loadout), out string why);
            Assert.Null(why);
            Assert.Equal((CellKind.None, 20), (read.Items.Single().Cell, read.Items.Single().Count));
            // A food slot switches the code to the food prefix.
            loadout.Items.Add(new LoadoutItem { Count = 3, Food = FoodRule.AnyFood() });
            Assert.StartsWith(ShareCode.FoodPrefix, Codes.Write(loadout));
            // Text without the code's prefix is named as not a code. The prefix followed by bad
            // data is reported as damaged.
            Assert.Null(Codes.Read("hello", out why));
            Assert.Contains("isn't an Outfitter code", why);
            Assert.Null(Codes.Read("OF1:!!", out why));
            Assert.Contains("damaged", why);
        }

        [Fact]
        public void SwapGearOnlyChangesTheGearAndLeavesTheRestOfTheInventoryAsItIs()
        {
            Player player = World();
            player.EquipItem(Give(player, "HelmetLeather"));
            Give(player, "CarrotSoup", 5);
            Container chest = Chest(new Vector3(2f, 0f, 0f), ("HelmetBronze", 1), ("Wood", 40));
            Loadout loadout = Saved(player, "Helmet only", Piece("HelmetBronze", WornAs.Helmet, 0), Carried("Wood", 20, 0));
            Set("Equipping", "Mode", EquipMode.SwapGearOnly);
            Equip(loadout);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Equal(5, Count(player.GetInventory(), "CarrotSoup"));
            // SwapGearOnly fetches no wood and leaves the soup. Only the leather helmet goes to
            // the chest.
            Assert.Equal(0, Count(player.GetInventory(), "Wood"));
            Assert.Equal(1, Count(chest.GetInventory(), "HelmetLeather"));
        }

        [Fact]
        public void MissingItemsAreAskedAboutAndCancelLeavesEverythingWhileEquipWhatsHereGoesOn()
        {
            Player player = World();
            Chest(new Vector3(2f, 0f, 0f), ("HelmetBronze", 1));
            Loadout loadout = Saved(player, "Half", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("SwordIron", WornAs.RightHand, 1));
            Equip(loadout);
            // The missing-items pop-up lists the sword with "x1: none nearby".
            Assert.Contains("x1: none nearby", Resources.FindObjectsOfTypeAll<Text>().Where(t => t.isActiveAndEnabled).Select(t => t.text));
            Answer("Cancel");
            Assert.Null(player.m_helmetItem);
            // Cancel leaves the helmet off and says so in the status.
            Assert.Contains("not put on, you canceled it", Status);
            Click("Equip now");
            // Answering "Equip what's here" puts on the helmet and reports the one missing sword.
            Answer("Equip what's here");
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Contains("1 missing ($item_sword_iron: none nearby)", Status);
            // With Missing set to Cancel, the equip stops without asking. The helmet was taken off
            // first so a change would show.
            Set("Equipping", "Missing", MissingItems.Cancel);
            player.UnequipItem(player.m_helmetItem);
            Click("Equip now");
            Engine.Frames(30);
            Assert.Null(player.m_helmetItem);
        }

        [Fact]
        public void WornGearTheLoadoutCantReplaceStaysOnAndComesOffOnlyIntoAChestWhenSoSet()
        {
            Player player = World();
            ItemDrop.ItemData leather = Give(player, "HelmetLeather");
            ItemDrop.ItemData cape = Give(player, "CapeDeerHide");
            player.EquipItem(leather);
            player.EquipItem(cape);
            Loadout loadout = Saved(player, "Bronze", Piece("HelmetBronze", WornAs.Helmet, 0), Carried("Wood", 5, 0));
            Chest(new Vector3(2f, 0f, 0f), ("Wood", 10));
            // The chest holds only wood, so the bronze helmet is missing. With PutAnyChest off, no
            // chest takes the worn gear, and both the leather helmet and the cape stay on.
            Set("Equipping", "WornNotInLoadout", WornNotInLoadout.ComesOffOnlyIntoAChest);
            Set("Chests", "PutAnyChest", false);
            Equip(loadout);
            Answer("Equip what's here");
            Assert.Same(leather, player.m_helmetItem);
            Assert.Same(cape, player.m_shoulderItem);
            // ComesOff with KeepWornWhenMissing off takes both off even though the helmet has no
            // replacement. The cape ends in the inventory.
            Set("Equipping", "WornNotInLoadout", WornNotInLoadout.ComesOff);
            Set("Equipping", "KeepWornWhenMissing", false);
            Click("Equip now");
            Answer("Equip what's here");
            Assert.Null(player.m_helmetItem);
            Assert.Null(player.m_shoulderItem);
            Assert.True(player.GetInventory().ContainsItem(cape));
        }

        [Fact]
        public void WithTheGamesOwnEquipTimeEachPieceGoesOnThroughTheGamesQueueInTurn()
        {
            Player player = World();
            Give(player, "HelmetBronze");
            Give(player, "ArmorBronzeChest");
            Loadout loadout = Saved(player, "Slow", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("ArmorBronzeChest", WornAs.Chest, 1));
            Set("Equipping", "EquipTime", EquipTime.TheGamesOwn);
            Equip(loadout);
            // Under the game's own equip time, the helmet is still off after the equip's frames
            // but queued in the game's equip queue.
            Assert.Null(player.m_helmetItem);
            Assert.True(player.IsEquipActionQueued(player.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "HelmetBronze")));
            // Two and a half seconds let the game's queue put on the helmet and then the chest
            // piece.
            Engine.Seconds(2.5f);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Equal("ArmorBronzeChest", player.m_chestItem?.m_dropPrefab.name);
        }

        [Fact]
        public void FoodSlotsOfOneStatGetDifferentFoodsTheLowestInTheLeftmostCell()
        {
            Player player = World();
            Chest(new Vector3(2f, 0f, 0f), ("QueensJam", 10), ("QueensJam", 5), ("CarrotSoup", 10), ("CarrotSoup", 5));
            LoadoutItem left = Carried("", 5, 0), right = Carried("", 5, 1);
            left.Food = FoodRule.AnyFood();
            right.Food = FoodRule.AnyFood();
            Loadout loadout = Saved(player, "Meals", left, right);
            Equip(loadout);
            // Both slots take any food. The lower one, soup at 15 food, goes in the leftmost cell,
            // and jam at 30 goes right.
            Assert.Equal("CarrotSoup", player.GetInventory().GetItemAt(0, 3)?.m_dropPrefab.name);
            Assert.Equal("QueensJam", player.GetInventory().GetItemAt(1, 3)?.m_dropPrefab.name);
            // The right slot's count of 5 limits the jam taken, even though a stack of 10 is in
            // the chest.
            Assert.Equal(5, player.GetInventory().GetItemAt(1, 3).m_stack);
        }

        [Fact]
        public void PastedCellsGoToTheirOwnCellsWhenFreeElseTheFirstFreeAllOrNothing()
        {
            Player player = World();
            GridShape shape = GameHooks.Shape(player);
            Loadout target = new Loadout { Id = "c3", Name = "Target" };
            target.Items.Add(Carried("Wood", 5, 0));
            List<LoadoutItem> copied = new List<LoadoutItem> { Carried("CarrotSoup", 3, 0), Carried("QueensJam", 2, 1) };
            // The target's wood already holds column 0's bottom cell. The soup copied for that
            // cell goes to the first free cell, (0, 0), while the jam's own cell (1, 3) is free
            // and used.
            Loadout pasted = CellClipboard.Paste(target, shape, copied, Codes.Template, out string why);
            Assert.Null(why);
            Assert.Equal(new Vector2i(0, 0), Cell(pasted, "CarrotSoup", shape));
            Assert.Equal(new Vector2i(1, 3), Cell(pasted, "QueensJam", shape));
            Loadout full = new Loadout { Id = "c4", Name = "Full" };
            // Filling every cell except x + y = 0 leaves one free cell for two copied items.
            for (int y = 0; y < shape.Rows; y++)
                for (int x = 0; x < shape.Width; x++)
                    if (x + y > 0) { LoadoutItem item = Carried("Wood", 1, 0); Places.Of(x, y, shape, item); full.Items.Add(item); }
            // Since both cannot fit, nothing is pasted and the reason says so.
            Assert.Null(CellClipboard.Paste(full, shape, copied, Codes.Template, out why));
            Assert.Contains("nothing was pasted", why);
        }

        private static Vector2i Cell(Loadout loadout, string prefab, GridShape shape)
        {
            // CellFor turns an item's stored place back into grid x and y.
            Places.CellFor(loadout.Items.Single(item => item.Prefab == prefab), shape, out int x, out int y);
            return new Vector2i(x, y);
        }

        [Fact]
        public void TheListKeepsAtMostAHundredLoadoutsAndMovesAndDeletesThemInPlace()
        {
            Player player = World();
            // Store.Most loadouts fill the store, so the next save fails with Store.FullWords.
            for (int i = 0; i < Store.Most; i++) Saved(player, "L" + i);
            Assert.True(Store.Full);
            Assert.False(Store.Save(new Loadout { Id = Store.NewId(), Name = "One too many" }));
            Assert.Equal(Store.FullWords, Store.WhyNotSaved);
            // Moving the sixth loadout to the front and then deleting it leaves L0, L1, L2
            // leading.
            Assert.True(Store.Move(Store.All[5].Id, 0));
            Assert.Equal("L5", Store.All[0].Name);
            Assert.True(Store.Delete(Store.All[0].Id));
            Assert.Equal(new[] { "L0", "L1", "L2" }, Store.All.Take(3).Select(l => l.Name));
            // The character's data holds Store.Most − 1 loadouts after the delete, so the change
            // was written.
            Assert.Equal(Store.Most - 1, LoadoutText.Read(player.m_customData[Store.CharacterKey]).Loadouts.Count);
        }

        [Fact]
        public void AnotherPlayersStandIsLeftAloneUnlessSetAndThenItsCopyOfTheLoadoutGoesOn()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Loadout theirs = new Loadout { Id = "d5", Name = "Hers" };
            theirs.Items.Add(Piece("HelmetBronze", WornAs.Helmet, 0));
            // Owner 999 marks the stand as another player's.
            StandMark.Write(StandOf(stand), StandMark.For(theirs, 999L, "Astrid"));
            Hang(stand, "HelmetBronze");
            Key(KeyCode.E, KeyCode.LeftAlt);
            Assert.Null(player.m_helmetItem);
            Assert.Equal("This stand holds Astrid's loadout Hers: your settings leave others' stands alone.", Said.Last());
            // With others' stands allowed, Alt+E puts on their copy of the loadout from the stand
            // without adding it to the player's store.
            Set("Loadout Stands", "OthersStands", OthersStands.IMayPutTheirLoadoutOn);
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(30);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Empty(Store.All);
        }

        [Fact]
        public void AnotherOfMyStandsLendsAPieceTheLoadoutNeedsAndNothingElseHas()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            // The second stand, 4 units away, holds the cape for another loadout, which the
            // pointed stand's loadout also needs.
            ArmorStand other = StandInWorld.MakeArmorStand(new Vector3(4f, 0f, 0f));
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0), Piece("CapeDeerHide", WornAs.Cape, 1));
            Loadout scout = Saved(player, "Scout", Piece("CapeDeerHide", WornAs.Cape, 0));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            StandMark.Write(StandOf(other), StandMark.For(scout, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "HelmetBronze");
            Hang(other, "CapeDeerHide");
            Engine.Frame();
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(30);
            Assert.Equal("CapeDeerHide", player.m_shoulderItem?.m_dropPrefab.name);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            // The cape comes off the other stand onto the player, and a message names the loadout
            // it came from.
            Assert.Empty(OnStand(other));
            Assert.Contains("$item_cape_deerhide came off Scout's stand.", Said);
        }

        [Fact]
        public void AnotherPlayersPersonalStandRefusesMyKeys()
        {
            Player player = World();
            player.EquipItem(Give(player, "HelmetBronze"));
            ArmorStand stand = PointedStand(player);
            // Owner 999 makes the stand another player's personal one, so the save key saves
            // nothing and leaves no mark.
            StandPersonal.Write(StandOf(stand), 999L, "Astrid");
            Key(KeyCode.E, KeyCode.LeftAlt, KeyCode.LeftShift);
            Assert.Empty(Store.All);
            Assert.False(StandMark.Read(StandOf(stand)).Marked);
            Assert.StartsWith("This is Astrid's personal stand", Said.Last());
        }
    
        /// <summary>
        /// One shared left-click event serves every OnPointerClick call in these tests.
        /// </summary>
        private static readonly PointerEventData LeftClick = new PointerEventData { button = PointerEventData.InputButton.Left };

        [Fact]
        public void TheNearbyItemsDrawerListsTheChestsItemsAndAClickPutsOneInTheFirstFreeCell()
        {
            Player player = World();
            Chest(new Vector3(2f, 0f, 0f), ("Wood", 40), ("CarrotSoup", 3));
            Saved(player, "Builder");
            Key(KeyCode.L);
            Click("Show nearby items");
            Transform drawer = GameObject.Find("Outfitter_Drawer").transform;
            List<Clicks> thumbnails = drawer.GetComponentsInChildren<Clicks>().Where(c => c.name == "Outfitter_DrawerItem").ToList();
            Assert.Equal(2, thumbnails.Count);
            // The wood thumbnail is the one whose label reads 39.
            Clicks wood = thumbnails.Single(c => c.GetComponentsInChildren<Text>().Any(t => t.text == "39"));
            wood.OnPointerClick(LeftClick);
            Engine.Frames(2);
            LoadoutItem put = Store.All.Single().Items.Single();
            // The click adds a wood item with a count of 50 at cell (0, 3).
            Assert.Equal(("Wood", 50), (put.Prefab, put.Count));
            Assert.Equal(new Vector2i(0, 3), Cell(Store.All.Single(), "Wood", GameHooks.Shape(player)));
        }

        [Fact]
        public void HighlightedCellsAreCopiedAndPastedIntoAnotherLoadout()
        {
            Player player = World();
            Saved(player, "From", Carried("Wood", 20, 0), Carried("CarrotSoup", 3, 1), Carried("QueensJam", 2, 2));
            Saved(player, "To");
            Key(KeyCode.L);
            Transform window = GameObject.Find("Outfitter_Window").transform;
            // Shift held over a frame makes the clicks highlight cells 0 and 2. The copy button's
            // label counts them.
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            window.Find("Outfitter_Cell_0_3").GetComponent<Clicks>().OnPointerClick(LeftClick);
            window.Find("Outfitter_Cell_2_3").GetComponent<Clicks>().OnPointerClick(LeftClick);
            Input.Release(KeyCode.LeftShift);
            Engine.Frame();
            Click("Copy cells (2)");
            // The second row is "To", selected so the paste goes there.
            GameObject.Find("Outfitter_List").GetComponentsInChildren<Clicks>().Where(c => c.name == "Row").ElementAt(1).OnPointerClick(LeftClick);
            Engine.Frame();
            Click("Paste cells (2)");
            // The two highlighted cells paste in order; the soup in cell 1 was not highlighted.
            Assert.Equal(new[] { "Wood", "QueensJam" }, Store.All[1].Items.Select(item => item.Prefab));
        }

        [Fact]
        public void ReplaceFromInventoryAsksFirstAndKeepsTheLoadoutsFoodSlots()
        {
            Player player = World();
            Give(player, "SwordIron");
            LoadoutItem slot = Carried("", 5, 7);
            slot.Food = FoodRule.AnyFood();
            Loadout old = Saved(player, "Old", Carried("Wood", 20, 0), slot);
            Key(KeyCode.L);
            // Replacing asks first. Answering "Replace" swaps in the inventory's sword and keeps
            // the food slot, whose prefab stays empty.
            Click("Replace from inventory");
            Answer("Replace");
            Loadout replaced = Store.Find(old.Id);
            Assert.Equal(new[] { "SwordIron", "" }, replaced.Items.Select(item => item.Prefab));
            Assert.NotNull(replaced.Items[1].Food);
        }

        [Fact]
        public void MoveToStandMovesTheLoadoutAndItsGearOntoTheStandChosen()
        {
            Player player = World();
            ArmorStand from = PointedStand(player);
            ArmorStand to = StandInWorld.MakeArmorStand(new Vector3(5f, 0f, 0f));
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            StandMark.Write(StandOf(from), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(from, "HelmetBronze");
            Key(KeyCode.L);
            Click("Move to stand…");
            // The stand menu row ending in ": free" is the other stand, the only one without a
            // mark.
            GameObject.Find("Outfitter_StandMenu").GetComponentsInChildren<Clicks>().Single(c => c.GetComponentInChildren<Text>().text.EndsWith(": free")).OnPointerClick(LeftClick);
            Engine.Frames(2);
            Assert.Equal(guard.Id, StandMark.Read(StandOf(to)).Id);
            Assert.False(StandMark.Read(StandOf(from)).Marked);
            // The mark and the helmet both move to the chosen stand, and the first is left
            // unmarked and empty.
            Assert.Equal(new[] { "HelmetBronze" }, OnStand(to));
            Assert.Empty(OnStand(from));
        }

        [Fact]
        public void EquipInTheWindowPutsOnALoadoutFromItsStandNearby()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "HelmetBronze");
            // The loadout's helmet comes off its stand nearby when equipped from the window.
            Equip(guard);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Empty(OnStand(stand));
        }
    
        [Fact]
        public void WithEquipmentAndQuickSlotsItsSlotsAreSavedAndFilledAndFullyReplaceLeavesAQuickSlotTheLoadoutLeavesEmpty()
        {
            Pack.InOwnGame(() =>
            {
                // Starts the quick-slot mod with the pack. Worn gear then sits in row 4 and quick
                // slots in row 5, beyond the main rows.
                Pack.Start(null, typeof(EquipmentAndQuickSlots.EquipmentAndQuickSlots));
                Player player = World();
                ItemDrop.ItemData helmet = Give(player, "HelmetBronze");
                player.EquipItem(helmet);
                ItemDrop.ItemData soup = Give(player, "CarrotSoup", 5);
                Engine.Frame();
                Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
                // The player drags the soup into the second quick slot.
                soup.m_gridPos = new Vector2i(1, 5);
                Key(KeyCode.L);
                Click("New from inventory");
                Name("Slotted");
                Assert.Equal(("Helmet", CellKind.Slot), (Store.All[0].Items[0].SlotId, Store.All[0].Items[0].Cell));
                // Items in the mod's rows are saved by slot ID instead of column and row.
                Assert.Equal(("Quick2", CellKind.Slot), (Store.All[0].Items[1].SlotId, Store.All[0].Items[1].Cell));
                player.UnequipItem(helmet);
                Engine.Frame();
                // Unequipping moves the helmet back into the main rows.
                Assert.True(helmet.m_gridPos.y < 4);
                Give(player, "Wood", 10);
                Container chest = Chest(new Vector3(2f, 0f, 0f));
                LoadoutItem slotted = Store.All[0].Items[0].Clone();
                Equip(Saved(player, "Helmet only", slotted));
                Assert.Same(helmet, player.m_helmetItem);
                Assert.Equal(new Vector2i(0, 4), helmet.m_gridPos);
                // The loadout holds only the helmet's slot. The soup in a quick slot it leaves
                // empty stays, and the wood goes to the chest.
                Assert.Equal(5, Count(player.GetInventory(), "CarrotSoup"));
                Assert.Equal(10, Count(chest.GetInventory(), "Wood"));
            });
        }
    
        [Fact]
        public void AButtonsHoverHelpShowsAfterAMomentAndTheWindowSizeScalesTheWindow()
        {
            World();
            Key(KeyCode.L);
            // Hovering a button for 0.6 seconds shows its help box. With HoverHelp off, the same
            // wait shows nothing.
            Tip tip = ButtonOf("New (empty)").GetComponent<Tip>();
            tip.OnPointerEnter(new PointerEventData());
            Engine.Seconds(0.6f);
            GameObject box = GameObject.Find("Outfitter_Tip");
            Assert.True(box.activeSelf);
            Assert.StartsWith("Makes an empty loadout", box.GetComponentInChildren<Text>().text);
            tip.OnPointerExit(new PointerEventData());
            Set("Window and keys", "HoverHelp", false);
            tip.OnPointerEnter(new PointerEventData());
            Engine.Seconds(0.6f);
            Assert.False(box.activeSelf);
            Canvas canvas = GameObject.Find("Outfitter_Canvas").GetComponent<Canvas>();
            Set("Window and keys", "WindowSize", WindowSize.Small);
            Engine.Frame();
            float small = canvas.scaleFactor;
            Set("Window and keys", "WindowSize", WindowSize.Large);
            Engine.Frame();
            Assert.Equal(1f, small);
            // The small window size scales the canvas by 1, and the large size by more.
            Assert.True(canvas.scaleFactor > small);
        }

        /// <summary>
        /// ConfigWindow.Folds is given a part's section name and one of its entries' display names.
        /// </summary>
        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Window and keys", "Window key"));
    }
}
