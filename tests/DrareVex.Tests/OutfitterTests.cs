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
            new GameObject("attach").transform.SetParent(item.transform, false);
            return item;
        }

        private static ItemDrop.ItemData Give(Player player, string prefab, int amount = 1)
            => player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        private static Container Chest(Vector3 at, params (string prefab, int amount)[] holds)
        {
            Container chest = StandInWorld.MakeChest("piece_chest_wood(Clone)", at);
            foreach (var (prefab, amount) in holds)
            {
                ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = amount;
                chest.GetInventory().AddItem(data);
            }
            return chest;
        }

        private static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Taps the key with the modifiers held, as the player does.</summary>
        private static void Key(KeyCode key, params KeyCode[] held)
        {
            foreach (KeyCode modifier in held) Input.Hold(modifier);
            Engine.Frame();
            Input.Press(key);
            Engine.Frames(2);
            foreach (KeyCode modifier in held) Input.Release(modifier);
            Engine.Frame();
        }

        /// <summary>The shown button with these words.</summary>
        private static Button ButtonOf(string words)
            => Resources.FindObjectsOfTypeAll<Button>().Single(button => button.isActiveAndEnabled && button.GetComponentInChildren<Text>(true)?.text == words);

        private static void Click(string words)
        {
            ButtonOf(words).Press();
            Engine.Frames(2);
        }

        /// <summary>Types the name into the pop-up's box and saves it.</summary>
        private static void Name(string name)
        {
            Resources.FindObjectsOfTypeAll<InputField>().Single(field => field.isActiveAndEnabled).Type(name);
            Click("Save");
        }

        /// <summary>The window's status line.</summary>
        private static string Status => ((Text)typeof(LoadoutWindow).GetField("status", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).text;

        /// <summary>A loadout saved as the window saves one.</summary>
        private static Loadout Saved(Player player, string name, params LoadoutItem[] items)
        {
            Loadout loadout = new Loadout { Id = Store.NewId(), Name = name, SavedBy = player.GetPlayerID(), SavedByName = player.GetPlayerName() };
            loadout.Items.AddRange(items);
            Assert.True(Store.Save(loadout), Store.WhyNotSaved);
            return Store.Find(loadout.Id);
        }

        private static LoadoutItem Piece(string prefab, WornAs worn, int column, int count = 1)
            => new LoadoutItem { Prefab = prefab, Worn = worn, Count = count, Cell = CellKind.Hotbar, Column = column };

        private static LoadoutItem Carried(string prefab, int count, int column, int rowsUp = 0)
            => new LoadoutItem { Prefab = prefab, Count = count, Cell = CellKind.FromBottom, Column = column, RowsUp = rowsUp };

        /// <summary>Opens the window on the loadout and presses Equip; the frames the equip takes run.</summary>
        private static void Equip(Loadout loadout)
        {
            Key(KeyCode.L);
            typeof(LoadoutWindow).GetField("selectedId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, loadout.Id);
            Engine.Frames(2);
            Click("Equip now");
            Engine.Frames(30);
        }

        /// <summary>An armor stand beside the player, pointed at; its place words read "Armor stand".</summary>
        private static ArmorStand PointedStand(Player player)
        {
            Localization.instance.AddWord("piece_armorstand", "Armor stand");
            ArmorStand stand = StandInWorld.MakeArmorStand(new Vector3(1f, 0f, 1f));
            player.m_hovering = stand.m_slots[0].m_switch.gameObject;
            Engine.Frame();
            return stand;
        }

        private static IStand StandOf(ArmorStand stand) => Stands.StandOf(stand.m_slots[0].m_switch);

        /// <summary>Hangs a piece on the stand's place that takes it, as a player's E would.</summary>
        private static void Hang(ArmorStand stand, string prefab)
        {
            IStand counted = StandOf(stand);
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            int place = counted.FitFor(item);
            counted.Write(place, item);
            counted.Show(place);
        }

        private static List<string> OnStand(ArmorStand stand)
        {
            IStand counted = StandOf(stand);
            List<string> held = new List<string>();
            for (int place = 0; place < counted.Places; place++)
                if (counted.Has(place)) held.Add(counted.Read(place).m_dropPrefab.name);
            return held;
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
            Assert.Equal(1, GUIManager.InputBlocks);
            Key(KeyCode.L);
            Assert.False(LoadoutWindow.Open);
            Assert.Equal(0, GUIManager.InputBlocks);
            Key(KeyCode.L);
            Key(KeyCode.Escape);
            Assert.False(LoadoutWindow.Open);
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
            Key(KeyCode.L);
            Click("New from inventory");
            Name("Woodcutter");
            Loadout saved = Store.All.Single();
            Assert.Equal("Woodcutter", saved.Name);
            LoadoutItem worn = saved.Items.Single(item => item.Prefab == "HelmetBronze");
            Assert.Equal(WornAs.Helmet, worn.Worn);
            Assert.Equal(CellKind.Hotbar, worn.Cell);
            Assert.Equal(30, saved.Items.Single(item => item.Prefab == "Wood").Count);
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
            Assert.Equal(new Vector2i(0, 3), carried.GetAllItems().Single(i => i.m_dropPrefab.name == "Wood").m_gridPos);
            Assert.Equal(0, Count(carried, "HelmetLeather") + Count(carried, "CarrotSoup"));
            Assert.Equal(1, Count(chest.GetInventory(), "HelmetLeather"));
            Assert.Equal(5, Count(chest.GetInventory(), "CarrotSoup"));
            Assert.Equal(20, Count(chest.GetInventory(), "Wood"));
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
            InventoryGui.instance.m_playerGrid.LeftClick(wood.m_gridPos);
            Input.Release(KeyCode.LeftShift);
            Input.Release(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.True(Picks.Has(wood.m_gridPos));
            Assert.Null(InventoryGui.instance.m_dragItem);
            Transform cell = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y).transform;
            Assert.True(cell.Find("Outfitter_Pick").gameObject.activeSelf);
            InventoryGui.instance.m_playerGrid.LeftClick(new Vector2i(0, 0));
            Assert.NotNull(InventoryGui.instance.m_dragItem);
            InventoryGui.instance.Hide();
            Key(KeyCode.L);
            Click("New from inventory");
            Name("Logs");
            Assert.Equal(new[] { "Wood" }, Store.All.Single().Items.Select(item => item.Prefab));
        }

        [Fact]
        public void DraggingAnInventoryCellOntoTheLoadoutPutsThatItemInAndTheWheelAndARightClickChangeIt()
        {
            Player player = World();
            ItemDrop.ItemData sword = Give(player, "SwordIron");
            sword.m_crafterName = "Astrid";
            sword.m_crafterID = 7;
            Give(player, "Wood", 10);
            Saved(player, "Empty");
            Key(KeyCode.L);
            Click("Show inventory");
            Transform window = GameObject.Find("Outfitter_Window").transform;
            Transform inventory = GameObject.Find("Outfitter_MyInventory").transform;
            Transform Cell(Transform grid, int x, int y) => grid.GetComponentsInChildren<Transform>(true).First(t => t.name == $"Outfitter_Cell_{x}_{y}" && t.parent.GetComponent<DragSource>() == null);
            Transform inventoryGrid = inventory;
            PointerEventData left = new PointerEventData { button = PointerEventData.InputButton.Left };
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
            window.Find("Outfitter_Cell_1_3").GetComponent<WheelCatcher>().OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, 1f) });
            Assert.Equal(11, Store.All.Single().Items.Single(item => item.Prefab == "Wood").Count);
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
            Assert.Equal(10, slot.Count);
            Click("Equip now");
            Engine.Frames(30);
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
            Assert.StartsWith("OF1:", GUIUtility.systemCopyBuffer);
            Click("Paste as new");
            Assert.Equal(2, Store.All.Count);
            Loadout pasted = Store.All[1];
            Assert.NotEqual(Store.All[0].Id, pasted.Id);
            Assert.Equal(0L, pasted.SavedBy);
            Assert.Equal(Store.All[0].Items.Select(i => (i.Prefab, i.Count, i.Cell, i.Column, i.Worn)), pasted.Items.Select(i => (i.Prefab, i.Count, i.Cell, i.Column, i.Worn)));
        }

        [Fact]
        public void LoadoutsKeptOnThisPcGoToTheFileAndAFileFromANewerOutfitterIsNeverWrittenOver()
        {
            Player player = World();
            File.Delete(Store.FilePath);
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.OnThisPC;
            Saved(player, "On the PC", Carried("Wood", 5, 0));
            Assert.StartsWith(LoadoutText.Header + "\n", File.ReadAllText(Store.FilePath));
            Assert.DoesNotContain(Store.CharacterKey, player.m_customData.Keys);
            File.WriteAllText(Store.FilePath, "outfitter 9\nL\tnext");
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.WithTheCharacter;
            Engine.Frame();
            Pack.Setting<KeptWhere>(Section + " - Saving and codes", "KeptWhere").Value = KeptWhere.OnThisPC;
            Key(KeyCode.L);
            Assert.False(Store.Writable);
            Assert.Contains("newer Outfitter", Store.WhyNotWritable);
            Assert.False(ButtonOf("New (empty)").interactable);
            Assert.False(Store.Save(new Loadout { Id = Store.NewId(), Name = "Lost" }));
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
            Key(KeyCode.E, KeyCode.LeftAlt, KeyCode.LeftShift);
            Loadout saved = Store.All.Single();
            Assert.Equal("Stand 1", saved.Name);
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
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Hang(stand, "HelmetBronze");
            Hang(stand, "SwordIron");
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(30);
            Assert.Equal("HelmetBronze", player.m_helmetItem?.m_dropPrefab.name);
            Assert.Equal("SwordIron", player.RightItem?.m_dropPrefab.name);
            Assert.Empty(OnStand(stand));
            Assert.Equal(1, Count(player.GetInventory(), "HelmetLeather"));
            Engine.Seconds(4f);
            Key(KeyCode.E, KeyCode.LeftAlt);
            Engine.Frames(10);
            Assert.Equal(new[] { "HelmetBronze", "SwordIron" }, OnStand(stand).OrderBy(p => p));
            Assert.Null(player.m_helmetItem);
            Assert.Equal(1, Count(player.GetInventory(), "HelmetLeather"));
        }

        [Fact]
        public void ThePersonalKeyMakesAStandPersonalOrOrdinaryAndThePoseKeyTurnsAMarkedOne()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Key(KeyCode.H, KeyCode.LeftAlt);
            Assert.Equal(player.GetPlayerID(), StandPersonal.Read(StandOf(stand)).Item1);
            Engine.Seconds(4f);
            Key(KeyCode.H, KeyCode.LeftAlt);
            Assert.Equal(0L, StandPersonal.Read(StandOf(stand)).Item1);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            StandMark.Write(StandOf(stand), StandMark.For(guard, player.GetPlayerID(), player.GetPlayerName()));
            Pack.Setting<bool>(Section + " - Loadout Stands", "ChangePose").Value = true;
            Key(KeyCode.Backspace, KeyCode.LeftAlt);
            Assert.Equal(1, StandOf(stand).Pose);
        }

        [Fact]
        public void TheWindowKeyAtAStandShowsItsBarAndAssignPutsThePickedLoadoutOnTheStand()
        {
            Player player = World();
            ArmorStand stand = PointedStand(player);
            Loadout guard = Saved(player, "Guard", Piece("HelmetBronze", WornAs.Helmet, 0));
            Key(KeyCode.L);
            Assert.True(GameObject.Find("Outfitter_StandBar").activeInHierarchy);
            Click("Assign to stand");
            Assert.Equal(guard.Id, StandMark.Read(StandOf(stand)).Id);
            Assert.Contains("Stand: Armor stand", Resources.FindObjectsOfTypeAll<Text>().Select(text => text.text));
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
            Assert.Equal("HelmetBronze".GetStableHashCode(), stand.m_visEquipment.GetShown(VisSlot.Helmet));
            Assert.Equal("SwordIron".GetStableHashCode(), stand.m_visEquipment.GetShown(VisSlot.BackRight));
            Assert.Equal(new[] { "SwordIron" }, OnStand(stand));
            Assert.Contains("Shown, not on it: $item_helmet_bronze", stand.m_slots[0].m_switch.GetHoverText());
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
            Assert.Equal(new[] { "SwordIron" }, OnStand(stand));
            StandClaims.Hold(StandOf(stand), 3f);
            ZNetView view = stand.GetComponent<ZNetView>();
            view.Receive(99L, "RPC_RequestOwn");
            Assert.True(view.IsOwner());
            Engine.Seconds(4f);
            Key(KeyCode.E);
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
            string folder = Outfitter.Study.StudyLog.Folder;
            Assert.EndsWith("Stand-in_World", folder);
            Equip(warrior);
            Pack.Setting<bool>(Section + " - Log", "StudyLog").Value = false;
            Engine.Frame();
            string log = File.ReadAllText(Path.Combine(folder, "log.txt"));
            Assert.Contains(" game start outfitter=0.10.0 world=\"Stand-in World\"", log);
            Assert.Contains(" loadout is id=" + warrior.Id + " name=Warrior items=1", log);
            Assert.Contains(" equip#", log);
            Assert.Contains(" game end why=\"the setting was switched off\"", log);
        }
    }
}
