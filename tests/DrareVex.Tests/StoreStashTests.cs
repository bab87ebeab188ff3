using System.Linq;
using DrareVex.Chests;
using StoreStash;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class StoreStashTests
    {
        private const string Section = "StoreStash";

        /// <summary>A fresh world, with the pack started, and what the player carries: wood, stone and a sword.</summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            return player;
        }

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
            int mark = Pack.LogMark;
            World();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("StoreStash 0.9.0 is ready.", log);
            Assert.DoesNotContain("[Warning:StoreStash]", log);
        }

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
            Assert.True(MaterialMan.instance.TryGetValue(woodChest.gameObject, ShaderProps._Color, out Color lit));
            Assert.Equal(Settings.Gold, lit);
            Engine.Seconds(LightUp.For + 0.5f);
            Assert.False(MaterialMan.instance.TryGetValue(woodChest.gameObject, ShaderProps._Color, out lit));
        }
    }
}
