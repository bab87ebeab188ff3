/*
 * Exercises the shared core that the pack's modules build on: module start-up, the list picker and
 * chest-range setting drawers, item marks, the day cycle, the answer to a friend's hello,
 * Hoarstone ground, and chest counting, taking, claiming and routing. Most tests first call
 * World(), which makes a fresh world and adds an object whose OnGUI runs whatever drawer is stored
 * in the static Window.Draw. A test then draws a setting, advances frames, feeds input or RPCs,
 * and asserts on settings, inventories, ZDO owners or sent packets. Window.Draw is shared static
 * state, so World() clears it before each new drawer is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Catalogue;
using DrareVex.Chests;
using DrareVex.DayCycle;
using DrareVex.HoarstoneGround;
using DrareVex.ItemMarks;
using DrareVex.Kit;
using DrareVex.ListPicker;
using DrareVex.Serving;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>The shared core's jobs, run from the plug-in's start as the modules that use them call them.</summary>
    public class CoreTests
    {
        /// <summary>Calls a drawer inside the frame's GUI passes, as the settings window does.</summary>
        private sealed class Window : MonoBehaviour
        {
            /// <summary>
            /// Static, so every Window object calls the same drawer; a test sets it after World()
            /// and it runs on each GUI pass until the next World() clears it.
            /// </summary>
            internal static Action Draw;
            private void OnGUI() => Draw?.Invoke();
        }

        /// <summary>
        /// Makes a new world, drops any drawer left by an earlier test, and adds a fresh Window so
        /// a drawer set afterwards is called during the frame's GUI passes.
        /// </summary>
        private static Player World()
        {
            Player player = Pack.NewWorld();
            Window.Draw = null;
            new GameObject("SettingsWindow").AddComponent<Window>();
            return player;
        }

        /// <summary>
        /// Makes a chest at the given spot and fills it with one stack per (item, amount) pair.
        /// </summary>
        private static Container Chest(Vector3 at, params (ItemDrop item, int amount)[] holds)
        {
            Container chest = StandInWorld.MakeChest("piece_chest_wood(Clone)", at);
            foreach (var (item, amount) in holds)
            {
                // Clones the item's data so that setting m_stack changes only this chest's stack,
                // not the template that later chests and tests clone again.
                ItemDrop.ItemData data = item.m_itemData.Clone();
                data.m_stack = amount;
                chest.GetInventory().AddItem(data);
            }
            return chest;
        }

        [Fact]
        public void TheModulesUsingTheCoreStartWithNothingOfItMissing()
        {
            // World() is called only to start the pack; the player it returns is not needed here.
            World();
            // Each module looks up the core's parts it uses as it starts (item marks, the day cycle, the nap skipper,
            // the chest hooks, the list picker, the item stands); a part not found would keep it off or leave a job out.
            foreach (string module in new[] { "StoreStash", "Outfitter", "World Settings", "Nap Time", "Craft from Chests", "Item Stand Icons", "Grounded" })
                Assert.True(Pack.Host(module).Active, module);
            // Reads the whole log from position 0, which covers every module's start in this
            // world.
            string start = Pack.LogSince(0);
            Assert.DoesNotContain("Not found, so left out", start);
            Assert.DoesNotContain(" is off.", start);
        }

        [Fact]
        public void ThePickButtonOpensThePickerWhoseClicksAddAndRemove()
        {
            World();
            // Grounded's list of floors, drawn by the settings window.
            ConfigEntry<string> list = Pack.Setting<string>("Grounded", "Floors");
            // A one-entry list, so each click below can be checked against an exact comma-joined
            // value.
            list.Value = "stone_floor_2x2";
            // Runs the setting's own custom drawer on each GUI pass, the way the settings window
            // would show this row.
            Window.Draw = () => ModuleSettings.HintsOf(list).CustomDrawer(list);
            Engine.Frame();
            Assert.True(IMGUI.Shows("Pick"));
            IMGUI.Click("Pick");
            // Two frames let the click be handled and the picker window draw its first frame.
            Engine.Frames(2);
            Assert.True(PickerWindow.IsOpen);
            // Every piece of the stand-in's game shows, sorted by progression.
            Assert.True(IMGUI.Shows("All · not grouped · 5 shown"));
            Assert.True(IMGUI.Shows("Sort: Progression"));
            // Types into the picker's search field by its control name; only the one piece whose
            // name matches "wood" stays listed.
            IMGUI.Type("DrareVex_ListPicker_Search", "wood");
            Engine.Frames(2);
            Assert.True(IMGUI.Shows("All · not grouped · 1 shown · searching \"wood\""));
            // A click on the one picture shown adds it to the setting's text, a second takes it out.
            IMGUI.Send(new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(240f, 150f) });
            Engine.Frame();
            Assert.Equal("stone_floor_2x2,wood_wall", list.Value);
            // The same spot clicked again removes the entry, leaving the text as it was before the
            // picker opened.
            IMGUI.Send(new Event { type = EventType.MouseDown, button = 0, mousePosition = new Vector2(240f, 150f) });
            Engine.Frame();
            Assert.Equal("stone_floor_2x2", list.Value);
            IMGUI.Click("Done");
            Engine.Frames(2);
            Assert.False(PickerWindow.IsOpen);
        }

        [Fact]
        public void ProgressionRanksTheBiomesInTheOrderTheWorldOpensThem()
        {
            // The game's biome values put the swamp and the mountain before the black forest, and the ash lands
            // before the mistlands.
            Assert.True(Biomes.Order(Heightmap.Biome.BlackForest) < Biomes.Order(Heightmap.Biome.Swamp));
            Assert.True(Biomes.Order(Heightmap.Biome.Swamp) < Biomes.Order(Heightmap.Biome.Mountain));
            Assert.True(Biomes.Order(Heightmap.Biome.Mistlands) < Biomes.Order(Heightmap.Biome.AshLands));
            // BiomeRank takes a biome name rather than an enum value; "Ocean" ranks ahead of the
            // catch-all "Other".
            Assert.True(Taxonomy.BiomeRank("Ocean") < Taxonomy.BiomeRank("Other"));
        }

        [Fact]
        public void TheRangeRowMakesEveryModFollowOnTheSecondClick()
        {
            World();
            // Craft from Chests' own range, listed under the range every mod shares.
            ConfigEntry<float> own = Pack.Setting<float>("Craft from Chests", "Range");
            // 40 is a value that differs from the shared range, so the row text and the later
            // reset to 0 can both be told apart from it.
            own.Value = 40f;
            ConfigEntry<bool> forEvery = Pack.Setting<bool>(ChestSettings.Section, "RangeForEveryMod");
            // Draws only the row of the switch that makes every mod follow the shared range; its
            // drawer also lists each mod's own range beneath it.
            Window.Draw = () => ModuleSettings.HintsOf(forEvery).CustomDrawer(forEvery);
            Engine.Frame();
            Assert.True(IMGUI.Shows("  Craft from Chests (crafting, building, filling stations): Chest range (meters) = 40, its own: 40 m now"));
            // The first click only arms a confirmation: the next assert shows the mod's own range
            // is still 40.
            IMGUI.Click("Make every mod follow \"Chest range\" for good");
            Engine.Frames(2);
            Assert.Equal(40f, own.Value);
            Assert.True(IMGUI.Shows("Click again to set 1 setting below to 0"));
            // The second click sets each listed own range to 0, and 0 makes RangeOf fall back to
            // the shared range, 150 m here, as the row text then shows.
            IMGUI.Click("Click again to set 1 setting below to 0");
            Engine.Frames(2);
            Assert.Equal(0f, own.Value);
            Assert.Equal(ChestSettings.SharedRange, ChestSettings.RangeOf(own));
            Assert.True(IMGUI.Shows("  Craft from Chests (crafting, building, filling stations): Chest range (meters) = 0, follows the range above: 150 m now"));
            // The switch overrides every own range while it is on.
            own.Value = 20f;
            IMGUI.Click(" Off");
            Engine.Frame();
            // After the click on " Off" the switch still reads on, and RangeOf keeps giving the
            // shared 150 m even though the own value is now 20.
            Assert.True(forEvery.Value);
            Assert.Equal(150f, ChestSettings.RangeOf(own));
        }

        [Fact]
        public void AFavoriteMarkShowsItsRingAndIsKeptInItsFile()
        {
            Player player = World();
            // The favorite is kept under the item's shared name "$item_resin", not under its
            // prefab name.
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            player.GetInventory().AddItem(resin.m_itemData.Clone());
            MarkList list = Favorites.List;
            // A frame so the inventory grid builds its element for the new item before it is
            // clicked.
            Engine.Frame();
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // Without Store Stash's modifier the game's own right click runs.
            grid.RightClick(new Vector2i(0, 0));
            Assert.False(list.Has("$item_resin"));
            Assert.NotNull(InventoryGui.instance.m_lastRightClicked);
            // Cleared so the later Assert.Null shows that the game's handler did not run on the
            // modified click.
            InventoryGui.instance.m_lastRightClicked = null;
            Input.Hold(KeyCode.LeftShift);
            // The frame lets the held LeftShift register as a modifier before the right click.
            Engine.Frame();
            grid.RightClick(new Vector2i(0, 0));
            Input.Release(KeyCode.LeftShift);
            Assert.True(list.Has("$item_resin"));
            Assert.Null(InventoryGui.instance.m_lastRightClicked);
            Engine.Frame();
            // The ring is a child of the slot named after the core's assembly plus
            // "_Mark_favorites"; it is looked up after a frame, so the grid has redrawn.
            Transform ring = grid.GetElement(0, 0).transform.Find(typeof(MarkList).Assembly.GetName().Name + "_Mark_favorites");
            Assert.True(ring != null && ring.gameObject.activeSelf);
            Assert.Contains("$item_resin", File.ReadAllText(list.FilePath));
            // A new MarkList for "favorites" reads the file back, which shows the mark was written
            // to disk and not only kept in memory.
            Assert.True(new MarkList("favorites", "read again.").Has("$item_resin"));
        }

        [Fact]
        public void TheDayNightWeatherAndWindFollowTheCycleHandedIn()
        {
            World();
            EnvMan env = EnvMan.instance;
            // World Settings hands the cycle in, from its own world's lengths once they have settled a second.
            Pack.Setting<float>("World Settings", "OwnDayMinutes").Value = 10f;
            Pack.Setting<float>("World Settings", "OwnNightMinutes").Value = 5f;
            Pack.Setting<float>("World Settings", "OwnWeatherMinutes").Value = 2f;
            Pack.Setting<float>("World Settings", "OwnWindMinutes").Value = 1.5f;
            // 1.5 s passes the one-second wait for the lengths to settle. Day plus night is 10 + 5
            // = 15 min, which is 900 s; the weather's 2 min is 120 s; the wind's 1.5 min is 90 s.
            Engine.Seconds(1.5f);
            Assert.Equal(900L, env.m_dayLengthSec);
            Assert.Equal(120L, env.m_environmentDuration);
            Assert.Equal(90L, env.m_windPeriodDuration);
            Engine.Frame();
            double now = ZNet.instance.GetTimeSeconds();
            // The sky fraction comes from a 900 s day that includes 300 s of night (the 5
            // minutes), checked to three decimal places.
            Assert.Equal(CycleMath.SkyFraction(now, 900, 300), env.GetDayFraction(), 3);
            // The sleep's skip aims at the next morning of the held day.
            env.SkipToMorning();
            // 13 s is given for the skip to finish; the clock must then land within 1.5 s after
            // the computed morning of the 900/300 cycle.
            Engine.Seconds(13f);
            double morning = CycleMath.SkipTarget(now, 900, 300);
            Assert.InRange(ZNet.instance.GetTimeSeconds(), morning, morning + 1.5);
            // Switching World Settings off at once restores the environment's lengths, 1200 s for
            // the day and 20 s for the weather, with no frame needed.
            Pack.Setting<bool>("World Settings", "Enabled").Value = false;
            Assert.Equal(1200L, env.m_dayLengthSec);
            Assert.Equal(20L, env.m_environmentDuration);
            // A frame off, so World Settings forgets the lengths it settled on before the next world.
            Engine.Frame();
        }

        [Fact]
        public void AFriendsHelloIsAnsweredWithEveryServedModule()
        {
            World();
            // Nap hours 8 and 16, so the answer below can be checked for these exact values.
            Pack.Setting<float>("Nap Time", "OwnNapFrom").Value = 8f;
            Pack.Setting<float>("Nap Time", "OwnNapUntil").Value = 16f;
            ZNet.instance.m_peers.Add(new ZNetPeer(77L, false) { m_playerName = "Friend" });
            // A frame after the peer joins, so the pack can decide that it answers hellos in this
            // game.
            Engine.Frame();
            Assert.True(HostPack.AnswersHere);
            ZPackage hello = new ZPackage();
            // The hello carries a number, the name of the RPC to answer with, a description and a
            // count of 0.
            hello.Write(1);
            hello.Write("modprojects.friend.answer");
            hello.Write("Friend's pack 1.0");
            hello.Write(0);
            // Delivered as if peer 77 had sent it; the answer is recorded in m_sent, not sent over
            // a network.
            ZRoutedRpc.instance.Receive(77L, "modprojects.serverpack.hello", hello);
            // Single also shows that exactly one packet went to peer 77 for this hello.
            ZRoutedRpc.Sent sent = ZRoutedRpc.instance.m_sent.Single(each => each.Target == 77L);
            Assert.Equal("modprojects.friend.answer", sent.Method);
            ZPackage answer = (ZPackage)sent.Parameters[0];
            answer.SetPos(0);
            Assert.Equal(1, answer.ReadInt());
            Assert.Contains("in the host's game", answer.ReadString());
            Dictionary<string, Dictionary<string, string>> served = new Dictionary<string, Dictionary<string, string>>();
            // Each module entry is an id, a string that is skipped, an on flag, and a count
            // followed by that many key/value string pairs. Only entries flagged on are kept.
            for (int modules = answer.ReadInt(); modules > 0; modules--)
            {
                string id = answer.ReadString();
                answer.ReadString();
                bool on = answer.ReadBool();
                Dictionary<string, string> read = new Dictionary<string, string>();
                for (int n = answer.ReadInt(); n > 0; n--) read[answer.ReadString()] = answer.ReadString();
                if (on) served[id] = read;
            }
            // Nap Time's own world's hours, beside World Settings' day.
            Assert.Equal("8", served["NapTimeServer"]["from"]);
            Assert.Equal("16", served["NapTimeServer"]["until"]);
            Assert.Contains("WorldSettingsServer", served.Keys);
            // A hello with a reply name not of the project's own is not answered.
            ZPackage stranger = new ZPackage();
            stranger.Write(1);
            stranger.Write("other.answer");
            stranger.Write("x");
            stranger.Write(0);
            ZRoutedRpc.instance.Receive(77L, "modprojects.serverpack.hello", stranger);
            // Still only the one packet from the first hello, so the stranger's hello got no
            // answer.
            Assert.Single(ZRoutedRpc.instance.m_sent, each => each.Target == 77L);
        }

        [Fact]
        public void HoarstonesGroundIsAnsweredWhileHoarstoneIsOn()
        {
            World();
            // Nine walls a player put up, 6 m apart: a settlement, to Hoarstone's rules, once its pass has gone by.
            for (int i = 0; i < 9; i++)
            {
                // i % 3 and i / 3 lay the nine walls on a 3 × 3 grid at 0, 6 and 12 m on each
                // axis, so (6, 0, 6) is the middle wall.
                GameObject wall = UnityEngine.Object.Instantiate(StandInPrefabs.Get("wood_wall"), new Vector3(i % 3 * 6f, 0f, i / 3 * 6f), Quaternion.identity);
                // Each wall is credited to the local player, since the walls are to count as ones
                // a player put up.
                wall.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            }
            // Nine seconds lets Hoarstone's pass come round before its work is waited on.
            Engine.Seconds(9f);
            // Runs at least two frames and then keeps going while Hoarstone's work reports
            // Running, up to 1000 frames. The 2 ms sleep gives that work real time between frames.
            for (int i = 0; i < 1000 && (i < 2 || Hoarstone.Work.Running); i++)
            {
                System.Threading.Thread.Sleep(2);
                Engine.Frame();
            }
            Vector3 middle = new Vector3(6f, 0f, 6f);
            Assert.Equal(Ground.Standing.On, Ground.Now);
            // The middle of the walls counts as settlement ground for the question "without a
            // hoarstone", but not for "with a hoarstone", since no stone was placed.
            Assert.True(Ground.Inside(middle, Ground.WithoutAHoarstone));
            Assert.False(Ground.Inside(middle, Ground.WithAHoarstone));
            // Switched off, Hoarstone's ground answers nothing.
            Pack.Setting<bool>("Hoarstone", "Enabled").Value = false;
            Assert.Equal(Ground.Standing.Off, Ground.Now);
            Assert.False(Ground.Inside(middle, Ground.WithoutAHoarstone));
        }

        [Fact]
        public void ChestsInRangeAreCountedAndTakenFromLeavingOneAndReservedOnesAlone()
        {
            Player player = World();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            ItemDrop sword = StandInWorld.MakeItem("Sword", "$item_sword", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // Three chests: near at 5 m holding 10 wood and a sword, reserved at 6 m holding 30
            // wood, and one at 40 m with 99 wood.
            Container near = Chest(new Vector3(5f, 0f, 0f), (wood, 10), (sword, 1));
            Container reserved = Chest(new Vector3(6f, 0f, 0f), (wood, 30));
            Chest(new Vector3(40f, 0f, 0f), (wood, 99));
            // Marks the chest as reserved in its ZDO, which takes it out of Find and makes Judge
            // return "reserved".
            ChestHooks.NetView(reserved).GetZDO().Set(ChestReserve.Key, true);
            // With a 20 m range the chest at 40 m is out, so Find returns only the near chest.
            ChestRules rules = new ChestRules { Range = 20f, LeaveOne = true };
            Assert.Equal(new[] { near }, ChestFinder.Find(player.transform.position, rules));
            Assert.Equal("reserved", ChestFinder.Judge(reserved, rules, ChestClaims.PlayerId()));
            // One of what stacks stays; a lone piece of gear may go unless asked to stay too.
            Assert.Equal(9, ChestStock.Count(near, "$item_wood", true, false));
            Assert.Equal(1, ChestStock.Count(near, "$item_sword", true, false));
            Assert.Equal(0, ChestStock.Count(near, "$item_sword", true, true));
            ChestSurvey survey = ChestStock.Survey(player.transform.position, rules);
            Assert.Equal(9, survey.StockOf("$item_wood"));
            // StockOf is what may be taken (9), WholeOf is all in reach and not reserved (10), and
            // ReservedOf is the reserved chest's 30. The chest at 40 m is in none of these.
            Assert.Equal(10, survey.WholeOf("$item_wood"));
            Assert.Equal(30, survey.ReservedOf("$item_wood"));
            // 20 are asked for, but only the 9 spares move, and the chest keeps its last one.
            Assert.Equal(9, ChestStock.Take(near, player.GetInventory(), "$item_wood", 20, true, false));
            Assert.Equal(9, player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(1, ChestStock.Count(near, "$item_wood"));
            // A reserved chest gives nothing under these rules.
            Assert.Equal(0, ChestStock.Take(reserved, player.GetInventory(), "$item_wood", 5, true, false));
            // Moving a stack back: onto the chest's stack, and out of the player's inventory.
            ItemDrop.ItemData carried = player.GetInventory().GetAllItems().Single();
            // All 9 carried wood go onto the chest's remaining stack, bringing it back to 10.
            Assert.Equal(9, ChestPut.Put(near, player.GetInventory(), carried, 9, true, false));
            Assert.Equal(10, ChestStock.Count(near, "$item_wood"));
            Assert.Empty(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void OnlyTheGameHoldingAChestMayChangeItAndAClaimAsksForIt()
        {
            Player player = World();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            Container mine = Chest(new Vector3(5f, 0f, 0f), (wood, 3));
            Container his = Chest(new Vector3(8f, 0f, 0f), (wood, 3));
            ZNetView hisView = ChestHooks.NetView(his);
            // Peer 77 owns this chest's ZDO, so only that peer's game may change it.
            hisView.GetZDO().SetOwner(77L);
            ZNet.instance.m_peers.Add(new ZNetPeer(77L, false) { m_playerName = "Friend", m_refPos = his.transform.position });
            // This user runs each piece of work at once and always answers true, so claims finish
            // within the test's frames.
            ChestUser user = new ChestUser("Core Tests", () => null, (task, work) => work(), () => true);
            Assert.True(ChestClaims.MayChange(mine, user));
            Assert.False(ChestClaims.MayChange(his, user));
            // A take from a chest held by another game moves nothing, even with leave-one off.
            Assert.Equal(0, ChestStock.Take(his, player.GetInventory(), "$item_wood", 1, false, false));
            Assert.Equal("held by Friend's game", ChestClaims.Situation(his, user));
            // The claim asks the friend's game; holding what it changed, this game turns another game's ask down.
            ClaimResult result = null;
            // The result callback stores the outcome, which is read after the ownership change
            // below.
            Assert.True(ChestClaims.Start(user, new[] { mine, his }, done => result = done));
            Assert.True(ChestClaims.Busy);
            // While a claim is under way, a second one is refused.
            Assert.False(ChestClaims.Start(user, new[] { mine }, done => { }));
            Assert.Contains(ZRoutedRpc.instance.m_sent, sent => sent.Target == 77L && sent.Method == ChestClaims.AskRpc);
            // Setting the owner locally plays the friend's game handing the chest over; the next
            // frame completes the claim.
            hisView.GetZDO().SetOwner(ZNet.LocalUid);
            Engine.Frame();
            Assert.Equal(new[] { mine, his }, result.Held);
            // Holding the claimed chest makes this game refuse another game's ask for it.
            ChestClaims.Hold(his);
            ZDOID id = hisView.GetZDO().m_uid;
            // The friend's ask names the chest by its ZDO id, sent as the user id and the id
            // number.
            ZRoutedRpc.instance.Receive(77L, ChestClaims.AskRpc, id.UserID, (long)id.ID);
            Assert.True(hisView.IsOwner());
            Assert.True(ChestClaims.IsWaitedOn(his));
            // With the hold released, the same ask now hands ownership to peer 77.
            ChestClaims.ReleaseHolds();
            ZRoutedRpc.instance.Receive(77L, ChestClaims.AskRpc, id.UserID, (long)id.ID);
            Assert.Equal(77L, hisView.GetZDO().GetOwner());
        }

        [Fact]
        public void StacksGoToTheChestThatHoldsThemAndTrophiesToTrophyChests()
        {
            World();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            ItemDrop boar = StandInWorld.MakeItem("TrophyBoar", "$item_trophy_boar", 20, ItemDrop.ItemData.ItemType.Trophy);
            ItemDrop deer = StandInWorld.MakeItem("TrophyDeer", "$item_trophy_deer", 20, ItemDrop.ItemData.ItemType.Trophy);
            Container plain = Chest(Vector3.zero);
            Container woods = Chest(Vector3.one, (wood, 5));
            Container trophies = Chest(Vector3.one * 2f, (boar, 1));
            // AnyTrophyChest lets a trophy go to a chest that holds some other trophy, not only
            // the same one.
            StackRules rules = new StackRules { Trophies = TrophyRule.AnyTrophyChest };
            List<Container> chests = new List<Container> { plain, woods, trophies };
            List<Inventory> contents = chests.Select(chest => chest.GetInventory()).ToList();
            // One list of chest indexes per item, best first. Wood goes first to index 1, the
            // chest already holding wood. The deer trophy goes first to index 2, the chest holding
            // a boar trophy.
            List<List<int>> order = StackRouting.Candidates(new[] { wood.m_itemData, deer.m_itemData }, chests, contents, rules);
            Assert.Equal(1, order[0][0]);
            Assert.Equal(2, order[1][0]);
            // Only where held: a chest that holds nothing like it takes nothing.
            rules.OnlyWhereHeld = true;
            // -1 is the rank that keeps a chest out; the empty chest holds no wood.
            Assert.Equal(-1, StackRouting.Rank(plain, plain.GetInventory(), wood.m_itemData, rules));
            // A chest another player marked as his stays out when the rules say so.
            rules.LeaveOthersMarked = true;
            // 99 is a player id other than the local player's, written as the chest's owner mark.
            ChestHooks.NetView(woods).GetZDO().Set(ChestMine.MarkKey, 99L);
            Assert.Equal(-1, StackRouting.Rank(woods, woods.GetInventory(), wood.m_itemData, rules));
        }
    }
}
