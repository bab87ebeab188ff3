/*
 * Checks the item stand icons module. Most tests call World() for a fresh world with the module
 * on. Each then changes one module setting, runs two frames and reads back which stand mark a slot
 * shows through StandBadge.ShownOn. The static item and stand fields are overwritten on every
 * World() call, so nothing carries from one test to the next.
 */
using System.Linq;
using DrareVex.ItemStands;
using ItemStandIcons;
using TMPro;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class ItemStandIconsTests
    {
        /// <summary>
        /// Config section of the module, used both to look up its settings and to pick its own
        /// lines out of the log.
        /// </summary>
        private const string Section = "Item Stand Icons";
        /// <summary>
        /// Name of the mark object that ShownOn looks for under a slot.
        /// </summary>
        private const string Mark = "ItemStandIcons_StandMark";

        /// <summary>
        /// Kept static so the helpers and tests can reach what World() created.
        /// </summary>
        private static ItemDrop sword, trophy;
        private static ItemStand wallStand;

        /// <summary>
        /// A fresh world with the module on (the scene's wall stand takes one-handed weapons, its flat one trophies), a
        /// sword and a trophy carried in the first row, and the inventory open.
        /// </summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            Pack.Setting<bool>(Section, "Enabled").Value = true;
            // The scene's wall stand prefab, which the aiming test clones into the world.
            wallStand = ZNetScene.instance.GetPrefab("itemstand").GetComponent<ItemStand>();
            sword = Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            trophy = Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy);
            // Added in this order, so the tests read the sword at column 0 and the trophy at
            // column 1 of the first row.
            player.GetInventory().AddItem(sword.gameObject, 1);
            player.GetInventory().AddItem(trophy.gameObject, 1);
            InventoryGui.instance.Show(null);
            // Two frames let the open inventory fill its slots before any assertion reads them.
            Engine.Frames(2);
            return player;
        }

        /// <summary>An item with a model to hang on a stand.</summary>
        private static ItemDrop Item(string prefab, string name, ItemDrop.ItemData.ItemType type)
        {
            ItemDrop item = StandInWorld.MakeItem(prefab, name, 1, type);
            // Gives the item an empty child named attach, the model the summary above asks for.
            new GameObject("attach").transform.SetParent(item.transform, false);
            return item;
        }

        /// <summary>
        /// Reads the mark on the grid element at column x of the first row.
        /// </summary>
        private static Fit InInventory(int x) => StandBadge.ShownOn(InventoryGui.instance.m_playerGrid.GetElement(x, 0).transform, Mark);

        /// <summary>
        /// Hotbar slots are found by name, so slot 0 holds the sword and slot 2 is empty.
        /// </summary>
        private static Fit OnHotbar(int slot) => StandBadge.ShownOn(Hud.instance.transform.Find("HotKeyBar").Find("Slot" + slot), Mark);

        [Fact]
        public void StartsActiveWithNothingMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            // Keeps only log lines tagged with this section, such as ones ending in ":Item Stand
            // Icons]".
            string[] own = Pack.LogSince(0).Split('\n').Where(line => line.Contains(":" + Section + "]")).ToArray();
            Assert.Contains(own, line => line.Contains("is ready"));
            Assert.DoesNotContain(own, line => line.Contains("Warning") || line.Contains("Error"));
        }

        [Fact]
        public void IconsAreMarkedWithTheStandsThatTakeTheirItemInEachPlace()
        {
            World();
            // The one-handed sword fits the wall stand and the trophy the flat one, both in the
            // inventory and on the hotbar.
            Assert.Equal(Fit.Wall, InInventory(0));
            Assert.Equal(Fit.Flat, InInventory(1));
            Assert.Equal(Fit.Wall, OnHotbar(0));
            Assert.Equal(Fit.None, OnHotbar(2));
            // At the trader, the row of what a stand takes.
            Trader trader = new GameObject("trader").AddComponent<Trader>();
            // A trader with one trade item, the trophy, so the first store row shows it.
            trader.m_items.Add(new Trader.TradeItem { m_prefab = trophy });
            StoreGui.instance.Show(trader);
            Engine.Frames(2);
            Assert.Equal(Fit.Flat, StandBadge.ShownOn(StoreGui.instance.Rows[0].transform.Find("icon"), Mark));
            // A place switched off shows none.
            Pack.Setting<bool>(Section, "OnHotbar").Value = false;
            Engine.Frames(2);
            Assert.Equal(Fit.None, OnHotbar(0));
            Assert.Equal(Fit.Wall, InInventory(0));
        }

        [Fact]
        public void TheLookSettingsDecideTheMarksText()
        {
            World();
            Transform host = InventoryGui.instance.m_playerGrid.GetElement(0, 0).transform;
            // Under the default look no visible "V" text is present; switching to Letters adds
            // one.
            Assert.DoesNotContain(host.GetComponentsInChildren<TMP_Text>(true), text => text.text == "V" && text.gameObject.activeInHierarchy);
            Pack.Setting<MarkLook>(Section, "Look").Value = MarkLook.Letters;
            Engine.Frames(2);
            Assert.Contains(host.GetComponentsInChildren<TMP_Text>(true), text => text.text == "V" && text.gameObject.activeInHierarchy);
        }

        [Fact]
        public void WithAHoldKeyTheMarksShowOnlyWhileItIsHeld()
        {
            World();
            // Once a hold key is set, marks are hidden until that key is down.
            Pack.Setting<BepInEx.Configuration.KeyboardShortcut>(Section, "HoldKey").Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(Fit.None, InInventory(0));
            Input.Hold(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(Fit.Wall, InInventory(0));
            Input.Release(KeyCode.LeftAlt);
            Engine.Frames(2);
            Assert.Equal(Fit.None, InInventory(0));
        }

        [Fact]
        public void WhileAimingOnlyTheAimedStandsMarksShow()
        {
            Player player = World();
            Pack.Setting<bool>(Section, "OnlyWhileAiming").Value = true;
            Engine.Frames(2);
            Assert.Equal(Fit.None, InInventory(0));
            // A wall stand in front of the player, where he looks.
            ItemStand stand = Object.Instantiate(wallStand.gameObject, new Vector3(0f, 1.5f, 1f), Quaternion.identity).GetComponent<ItemStand>();
            stand.gameObject.AddComponent<BoxCollider>();
            Engine.Frames(2);
            // Confirms the player is aiming at the stand; the added collider is what makes it
            // hoverable.
            Assert.Equal(stand.gameObject, player.GetHoverObject());
            // An item stand shows the item stands' marks; the armor stand's would not.
            Assert.Equal(Fit.Wall, InInventory(0));
            Assert.Equal(Fit.Flat, InInventory(1));
            // WhatFitsIt keeps only items the aimed wall stand takes, so the trophy loses its
            // mark.
            Pack.Setting<AimMarks>(Section, "AimingShows").Value = AimMarks.WhatFitsIt;
            Engine.Frames(2);
            Assert.Equal(Fit.Wall, InInventory(0));
            Assert.Equal(Fit.None, InInventory(1));
        }

        [Fact]
        public void OnlyTheListedStandsCountByTheirLists()
        {
            World();
            Pack.Setting<StandCheck>(Section, "Rule").Value = StandCheck.StandListsOnly;
            // The listed stand is the flat one, so only its lists are checked.
            Pack.Setting<string>(Section, "Stands").Value = "itemstandh";
            Engine.Frames(2);
            // Only the flat stand counts, and by its lists, which name no items: it takes anything with a model.
            Assert.Equal(Fit.Flat, InInventory(0));
            Assert.Equal(Fit.Flat, InInventory(1));
        }
    }
}
