/*
 * Tests for the Reserve Stock module. Chests are built with Chest, filled with Give, and reserved
 * in one of three ways: the Left Alt + E key, the padlock button in the chest window, or by
 * writing ChestReserve.Key on the chest's ZDO directly. The tests then check IsReserved, the hover
 * text, the messages, and that Place stacks, holding E and HexQuickStackStorage's quick stack
 * leave reserved chests alone. Exact message and log texts, including the version in the ready
 * line, are asserted, so any change to their wording has to be made here too.
 */
using System.Linq;
using DrareVex.Chests;
using ReserveStock;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class ReserveStockTests
    {
        private const string Section = "Reserve Stock";

        private static Container Chest(string name, Vector3 at)
        {
            Container chest = StandInWorld.MakeChest(name, at);
            // Every chest here is given the same fixed creator id on its Piece.
            chest.GetComponent<Piece>().SetCreator(4242L);
            return chest;
        }

        private static void Give(Inventory inventory, string prefab, string name, int amount, int x, int y)
        {
            // Uses the registered ObjectDB prefab when there is one, otherwise makes a new item
            // with that prefab name and token; the stack is set on a clone, which is placed in
            // cell (x, y).
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() ?? StandInWorld.MakeItem(prefab, name);
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = amount;
            inventory.AddItem(item, new Vector2i(x, y));
        }

        [Fact]
        public void TheModuleStartsWithEveryPartFound()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            // With HexQuickStackStorage not loaded, the ready line says so;
            // HexQuickStackStoragesQuickStackAndPlaceStacksLeaveReservedChestsAlone checks the
            // wording for when it is installed.
            Assert.Contains("Reserve Stock 0.1.18 is ready. HexQuickStackStorage isn't installed.", log);
            Assert.DoesNotContain("[Warning:Reserve Stock]", log);
        }

        [Fact]
        public void TheKeyReservesThePointedChestWithoutOpeningItAndItsHoverSaysSo()
        {
            Pack.NewWorld();
            // Where the player looks, within reach.
            Container chest = Chest("Chest", new Vector3(0f, 1.5f, 1f));
            // The collider lets the hover land on the chest, so the key and GetHoverText act on
            // it.
            chest.gameObject.AddComponent<BoxCollider>();
            Engine.Frame();
            // ShowKeyHint adds the Left Alt + E prompt, in yellow bold, to the chest's hover.
            Pack.Setting<bool>(Section, "ShowKeyHint").Value = true;
            Assert.Contains("[<color=yellow><b>Left Alt + E</b></color>] Reserve", chest.GetHoverText());
            // E is pressed with it: the chest doesn't open.
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.E);
            Engine.Frame();
            // Alt is released only after a frame has handled E together with Alt, so the press
            // reserves the chest instead of opening it.
            Input.Release(KeyCode.LeftAlt);
            Engine.Frame();
            Assert.True(ChestReserve.IsReserved(chest));
            Assert.Equal("Chest reserved.", MessageHud.instance.m_shown.Last());
            Assert.False(InventoryGui.IsVisible());
            string hover = chest.GetHoverText();
            Assert.Contains(">Reserved</color>", hover);
            Assert.Contains("] Unreserve", hover);
            // Again: the key frees it.
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.E);
            Engine.Frame();
            Input.Release(KeyCode.LeftAlt);
            // A second Left Alt + E on a reserved chest frees it.
            Assert.False(ChestReserve.IsReserved(chest));
        }

        [Fact]
        public void ThePadlockInTheChestWindowReservesAndFreesTheChest()
        {
            Pack.NewWorld();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            // The padlock sits beside the Place stacks button under the same parent and is found
            // there by its name.
            UnityEngine.UI.Button padlock = InventoryGui.instance.m_stackAllButton.transform.parent.Find("ReserveStock_Button").GetComponent<UnityEngine.UI.Button>();
            padlock.Press();
            Engine.Frame();
            Assert.True(ChestReserve.IsReserved(chest));
            UnityEngine.UI.Image lockImage = padlock.GetComponentsInChildren<UnityEngine.UI.Image>().Single(each => each.name == "ReserveStock_Lock");
            // While the chest is reserved, the lock image inside the padlock takes ReservedColor.
            Assert.Equal(ReserveLock.ReservedColor, lockImage.color);
            padlock.Press();
            Engine.Frame();
            Assert.False(ChestReserve.IsReserved(chest));
            Assert.Equal("Chest no longer reserved.", MessageHud.instance.m_shown.Last());
        }

        [Fact]
        public void PlaceStacksAndHoldingEDoNothingAtAReservedChestWhenSet()
        {
            Player player = Pack.NewWorld();
            Container chest = Chest("Chest", new Vector3(2f, 0f, 0f));
            // Reserves the chest by writing its flag on the ZDO directly, without going through
            // the key or the padlock.
            ChestHooks.NetView(chest).GetZDO().Set(ChestReserve.Key, true);
            Give(chest.GetInventory(), "Stone", "$item_stone", 1, 0, 0);
            Give(player.GetInventory(), "Stone", "$item_stone", 10, 0, 1);
            Pack.Setting<bool>(Section, "BlockPlaceStacks").Value = true;
            InventoryGui.instance.Show(chest);
            Engine.Frame();
            // With BlockPlaceStacks on, Place stacks moves nothing: the chest keeps its one stone,
            // and the message explaining why is compared with its line breaks turned into spaces.
            InventoryGui.instance.m_stackAllButton.Press();
            Assert.Equal(1, chest.GetInventory().CountItems("$item_stone"));
            Assert.Equal("This chest is reserved: Place stacks leaves it alone (Reserve Stock's setting).", MessageHud.instance.m_shown.Last().Replace('\n', ' '));
            InventoryGui.instance.Hide();
            // Interact with hold set to true is the hold-E path, and it is blocked as well.
            chest.Interact(player, true, false);
            Assert.Equal(1, chest.GetInventory().CountItems("$item_stone"));
            Pack.Setting<bool>(Section, "BlockPlaceStacks").Value = false;
            chest.Interact(player, true, false);
            // With the setting off, the same hold moves all ten stones: 1 + 10 = 11.
            Assert.Equal(11, chest.GetInventory().CountItems("$item_stone"));
        }

        [Fact]
        public void HexQuickStackStoragesQuickStackAndPlaceStacksLeaveReservedChestsAlone() => Pack.InOwnGame(() =>
        {
            // HexQuickStackStorage installed beside the pack, loaded first (StoreStash then stands aside for it).
            Pack.Start(null, typeof(HexQuickStackStorage.HexPlugin));
            Player player = Pack.NewWorld();
            Assert.Contains("Reserve Stock 0.1.18 is ready. HexQuickStackStorage is installed: its quick stack leaves reserved chests alone.", Pack.LogSince(0));
            Container reserved = Chest("Reserved", new Vector3(2f, 0f, 0f));
            Container free = Chest("Free", new Vector3(4f, 0f, 0f));
            ChestHooks.NetView(reserved).GetZDO().Set(ChestReserve.Key, true);
            Give(reserved.GetInventory(), "Stone", "$item_stone", 1, 0, 0);
            Give(free.GetInventory(), "Wood", "$item_wood", 1, 0, 0);
            Give(player.GetInventory(), "Stone", "$item_stone", 10, 0, 1);
            Give(player.GetInventory(), "Wood", "$item_wood", 10, 1, 1);
            // Quick stack within 20 units moves 10 items: the ten wood go to the free chest, while
            // the ten stones stay, since the only chest holding stone is reserved.
            Assert.Equal(10, HexQuickStackStorage.HexPlugin.QuickStack(player, 20f));
            Assert.Equal(1, reserved.GetInventory().CountItems("$item_stone"));
            Assert.Equal(11, free.GetInventory().CountItems("$item_wood"));
            // Its Place stacks at the reserved chest, with the setting on.
            Pack.Setting<bool>(Section, "BlockPlaceStacks").Value = true;
            // With BlockPlaceStacks on, its Place stacks at the reserved chest moves nothing and
            // returns 0, so the player still carries all ten stones.
            Assert.Equal(0, HexQuickStackStorage.HexPlugin.QuickStackOne(player, reserved));
            Assert.Equal(10, player.GetInventory().CountItems("$item_stone"));
        });
    }
}
