/*
 * Exercises the Topper-Upper module end to end: each test starts a new world with Pack.NewWorld,
 * builds pieces, chests and loose items through the helpers below, moves simulated time forward
 * with Engine, and then asserts on ZDO values, chest counts, hover text, shown messages and log
 * lines. The piece helpers all go through Build, which fills in component fields while the object
 * is still inactive. Settings are changed through Pack.Setting before or between time steps, so
 * the effect of a change shows after the next Engine.Seconds. Helpers keep no state of their own;
 * what they read back comes from engine-wide instances such as MessageHud.instance,
 * ItemDrop.s_instances and ZRoutedRpc.instance.
 */
using System;
using System.Linq;
using DrareVex.Chests;
using DrareVex.Kit;
using TopperUpper;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class TopperUpperTests
    {
        /// <summary>
        /// Name of the settings section used by more than one test, for SayAdded and FeedStations;
        /// the other sections are spelled out where they are used.
        /// </summary>
        private const string General = "Topper-Upper";

        /// <summary>A piece the player built, its parts set up before it wakes.</summary>
        private static T Build<T>(string prefab, Vector3 at, Action<T> setup = null) where T : MonoBehaviour
        {
            // The name gets the "(Clone)" suffix that Unity gives instantiated prefabs. The object
            // is created inactive, and in Unity components added to an inactive object do not run
            // Awake until it is activated, so setup's field values are in place before the
            // components first start.
            GameObject go = new GameObject(prefab + "(Clone)");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            T part = go.AddComponent<T>();
            // Runs the caller's configuration while the object is still inactive; with no setup
            // the component keeps its defaults.
            setup?.Invoke(part);
            go.SetActive(true);
            // The creator is set only after activation, with ChestClaims.PlayerId(), so the piece
            // is recorded as built by this player.
            go.GetComponent<Piece>().SetCreator(ChestClaims.PlayerId());
            return part;
        }

        /// <summary>
        /// Each (item, amount) pair is added by the item's prefab object; with no pairs the chest
        /// starts empty, as the output and spare chests below do.
        /// </summary>
        private static Container Chest(Vector3 at, params (ItemDrop Item, int Amount)[] holds)
        {
            Container chest = StandInWorld.MakeChest("piece_chest_wood(Clone)", at);
            foreach ((ItemDrop item, int amount) in holds) chest.GetInventory().AddItem(item.gameObject, amount);
            return chest;
        }

        /// <summary>
        /// Counts by the shared "$item_..." name, so every stack of that item in the chest is
        /// summed.
        /// </summary>
        private static int Count(Container chest, ItemDrop item) => chest.GetInventory().CountItems(item.m_itemData.m_shared.m_name);

        /// <summary>The messages shown, each as one line.</summary>
        private static string[] Said => MessageHud.instance.m_shown.Select(message => message.Replace('\n', ' ')).ToArray();

        /// <summary>
        /// The ZDO is where the pieces keep fuel, queue, slots and the module's own marks and
        /// links, so most assertions read it.
        /// </summary>
        private static ZDO Zdo(Component part) => part.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Holds at most 6 fuel, starting at the given amount (0 by default). 10000 s per fuel unit
        /// means almost nothing burns during a test's few seconds, so fuel can be compared to two
        /// decimals.
        /// </summary>
        private static Fireplace Torch(Vector3 at, ItemDrop resin, float fuel = 0f) => Build<Fireplace>("piece_walltorch", at, fire =>
        {
            fire.m_name = "$piece_walltorch";
            fire.m_fuelItem = resin;
            fire.m_maxFuel = 6f;
            fire.m_startFuel = fuel;
            fire.m_secPerFuel = 10000f;
        });

        /// <summary>
        /// One ore-to-metal conversion, 1 coal per product and 10 s per product. The output point
        /// is a child 0.3 m up and 1.5 m forward, so products come out beside the smelter.
        /// </summary>
        private static Smelter Smelter(Vector3 at, ItemDrop ore, ItemDrop metal, ItemDrop coal) => Build<Smelter>("smelter", at, smelter =>
        {
            smelter.m_name = "$piece_smelter";
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = metal });
            smelter.m_fuelItem = coal;
            smelter.m_fuelPerProduct = 1;
            smelter.m_secPerProduct = 10f;
            smelter.m_outputPoint = new GameObject("output").transform;
            smelter.m_outputPoint.SetParent(smelter.transform, false);
            smelter.m_outputPoint.localPosition = new Vector3(0f, 0.3f, 1.5f);
        });

        /// <summary>A cooking station of two slots over a fire that always burns: raw meat cooks in 10 s and burns to coal in 20.</summary>
        private static CookingStation Spit(Vector3 at, ItemDrop raw, ItemDrop cooked, ItemDrop coal)
        {
            Build<Fireplace>("fire_pit", at + Vector3.down * 0.5f, fire => fire.m_infiniteFuel = true);
            return Build<CookingStation>("piece_cookingstation", at, station =>
            {
                station.m_name = "$piece_cookingstation";
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 10f });
                station.m_overCookedItem = coal;
                // Two slots; the station's ZDO keeps their contents under "slot0" and "slot1",
                // which the cooking tests read.
                station.m_slots = new[] { Part(station, "slot0", new Vector3(-0.3f, 0.3f, 0f)), Part(station, "slot1", new Vector3(0.3f, 0.3f, 0f)) };
                station.m_fireCheckPoints = new[] { Part(station, "fire", Vector3.down * 0.5f) };
            });
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new child at its parent's origin, so
        /// the localPosition set next is an offset from the parent.
        /// </summary>
        private static Transform Part(Component of, string name, Vector3 at)
        {
            Transform part = new GameObject(name).transform;
            part.SetParent(of.transform, false);
            part.localPosition = at;
            return part;
        }

        /// <summary>A floor of stone the items lie on, its top at 0.1 m.</summary>
        private static void Floor()
        {
            // A 40 × 40 box, 0.2 m thick and centred at the origin, spans -20 to 20 on x and z. It
            // covers every drop spot the floor tests use (x 3 to 10).
            GameObject floor = new GameObject("stone_floor");
            floor.AddComponent<BoxCollider>().size = new Vector3(40f, 0.2f, 40f);
        }

        /// <summary>
        /// Drops a new stack of the given size at the point, with no rotation.
        /// </summary>
        private static ItemDrop Drop(ItemDrop item, int amount, Vector3 at) => ItemDrop.DropItem(item.m_itemData, amount, at, Quaternion.identity);

        /// <summary>Turns the player, a step away, to look at the thing, which is given a body the look can meet.</summary>
        private static void PointAt(Player player, Component thing)
        {
            // Adds a 0.5 m cube collider only when the thing has none, so an existing body is
            // kept.
            if (thing.GetComponent<Collider>() == null) thing.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            Vector3 at = thing.transform.position;
            // Places the player 1.5 m below and 1.5 m behind the target along z. With the eye 1.5
            // m above the feet, the eye sits at at + (0, 0, -1.5), so the look direction is (0, 0,
            // 1.5): level and straight along +z at the target.
            player.transform.position = at + new Vector3(0f, -1.5f, -1.5f);
            player.transform.rotation = Quaternion.LookRotation(at - (player.transform.position + Vector3.up * 1.5f));
            // Two frames let the hover update. The assertion stops the test at once if the look
            // lands on anything else, so later key presses cannot act on the wrong object.
            Engine.Frames(2);
            Assert.Same(thing.gameObject, player.GetHoverObject());
        }

        /// <summary>Holds the modifier, taps the key with it and lets it go.</summary>
        private static void Press(KeyCode modifier, KeyCode key)
        {
            // The modifier is held for a frame before the key goes down, so it already counts as
            // held when the key is read. It is released only after two more frames.
            Input.Hold(modifier);
            Engine.Frame();
            Input.Press(key);
            Engine.Frames(2);
            Input.Release(modifier);
            Engine.Frame();
        }

        /// <summary>
        /// A key press with no modifier, followed by two frames, so the press is handled before the
        /// test checks its effect.
        /// </summary>
        private static void Press(KeyCode key)
        {
            Input.Press(key);
            Engine.Frames(2);
        }

        [Fact]
        public void AfterTheStartTopperUpperIsActiveWithNoPartMissing()
        {
            // Checks the start of a new world: the host must be active and switched on, and
            // nothing before the ready line may be a Topper-Upper warning or error.
            Pack.NewWorld();
            ModuleHost host = Pack.Host("Topper-Upper");
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Topper-Upper 0.8.2 is ready.", log);
            // Cuts the log at the ready line, so only lines written during start-up are searched
            // for warnings and errors.
            log = log.Substring(0, log.IndexOf("Topper-Upper 0.8.2 is ready.", StringComparison.Ordinal));
            Assert.DoesNotContain("[Warning:Topper-Upper]", log);
            Assert.DoesNotContain("[Error:Topper-Upper]", log);
        }

        [Fact]
        public void ATorchIsToppedUpFromAChestNearYouDownToTheResinReserve()
        {
            // Chest 53, reserve 50: the torch may take 53 - 50 = 3 of its 6 room, and the chest
            // ends at 50. SayAdded at TopLeft is what makes the "Added 3" message appear.
            Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace torch = Torch(new Vector3(3f, 0f, 0f), resin);
            Container chest = Chest(new Vector3(-2f, 0f, 0f), (resin, 53));
            Pack.Setting<SayAdded>(General, "SayAdded").Value = SayAdded.TopLeft;
            Engine.Seconds(4f);
            // Room for 6, but only 3 above the reserve of 50.
            Assert.Equal(3f, Zdo(torch).GetFloat(ZDOVars.s_fuel), 2);
            Assert.Equal(50, Count(chest, resin));
            Assert.Contains("Added 3 $item_resin to the $piece_walltorch", Said);
        }

        [Fact]
        public void ASmelterIsFedOreAndThenCoalFromTheChestsAroundIt()
        {
            // Chest holds 14 ore and 20 coal. After 4 s the smelter has 10 ore queued and 10 fuel,
            // so 14 - 10 = 4 ore and 20 - 10 = 10 coal stay in the chest. "item0" names the first
            // ore in the queue.
            Pack.NewWorld();
            ItemDrop ore = StandInWorld.MakeItem("CopperOre", "$item_copperore");
            ItemDrop copper = StandInWorld.MakeItem("Copper", "$item_copper");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            Smelter smelter = Smelter(new Vector3(5f, 0f, 0f), ore, copper, coal);
            // Gives the ore-added effect a real prefab, so the number of its clones counts how
            // many times ore was added.
            smelter.m_oreAddedEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = StandInPrefabs.Get("vfx_ground_dust") } };
            Container chest = Chest(new Vector3(8f, 0f, 0f), (ore, 14), (coal, 20));
            Engine.Seconds(4f);
            // The ore went in in one write, so its effect played once.
            Assert.Single(Engine.Objects, go => go.name == "vfx_ground_dust(Clone)");
            ZDO zdo = Zdo(smelter);
            Assert.Equal(10, zdo.GetInt(ZDOVars.s_queued));
            Assert.Equal("CopperOre", zdo.GetString("item0"));
            Assert.Equal(10f, zdo.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(4, Count(chest, ore));
            Assert.Equal(10, Count(chest, coal));
        }

        [Fact]
        public void TheLightKeyLeavesATorchAloneAndKeepsTheGamesOwnUseFromFeedingIt()
        {
            // The torch starts with 2 fuel and the player carries 5 resin. Left Alt + E sets
            // Marks.Key to 2 and must not spend resin or change fuel.
            Player player = Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace torch = Torch(new Vector3(1f, 0f, 0f), resin, 2f);
            player.GetInventory().AddItem(resin.gameObject, 5);
            PointAt(player, torch);
            Press(KeyCode.LeftAlt, KeyCode.E);
            Assert.Equal(2, Zdo(torch).GetInt(Marks.Key));
            Assert.Equal(5, player.GetInventory().CountItems("$item_resin"));
            Assert.Equal(2f, Zdo(torch).GetFloat(ZDOVars.s_fuel), 2);
            Assert.Contains("$piece_walltorch: left alone", Said);
            // Without the key held, E is the game's own again.
            Press(KeyCode.E);
            Assert.Equal(4, player.GetInventory().CountItems("$item_resin"));
        }

        [Fact]
        public void ATorchsHoverSaysItIsToppedUpAndWhyItIsNotNow()
        {
            // The chest has only 40 resin, below the reserve of 50, so nothing is added. The hover
            // text states the reason with both numbers and shows the key that leaves the torch
            // alone.
            Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace torch = Torch(new Vector3(3f, 0f, 0f), resin);
            Chest(new Vector3(-2f, 0f, 0f), (resin, 40));
            Engine.Seconds(4f);
            string hover = torch.GetHoverText();
            Assert.Contains("Topped up from chests", hover);
            Assert.Contains("[<color=yellow><b>Left Alt + E</b></color>] Leave it alone", hover);
            Assert.Contains("Not topped up now: $item_resin kept: 40 near you, 50 kept", hover);
        }

        [Fact]
        public void TheLinkKeyAndEMakeChestsAStationsInputAndOutputAndItTakesOnlyFromItsInput()
        {
            // Feeding is turned off while linking, so the smelter takes nothing from the chests
            // before the links exist and the counts at the end show only feeding through the
            // links.
            Player player = Pack.NewWorld();
            ItemDrop ore = StandInWorld.MakeItem("CopperOre", "$item_copperore");
            ItemDrop copper = StandInWorld.MakeItem("Copper", "$item_copper");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            Pack.Setting<bool>(General, "FeedStations").Value = false;
            Smelter smelter = Smelter(new Vector3(5f, 0f, 0f), ore, copper, coal);
            Container input = Chest(new Vector3(8f, 0f, 0f), (ore, 14), (coal, 20));
            Container output = Chest(new Vector3(2f, 0f, 0f));
            Container nearby = Chest(new Vector3(6f, 0f, 2f), (ore, 30), (coal, 30));
            PointAt(player, smelter);
            // Left Alt + J on the smelter starts linking. E on a chest marks it as input and Shift
            // + E marks it as output, and a second Left Alt + J ends linking.
            Press(KeyCode.LeftAlt, KeyCode.J);
            Assert.StartsWith("Linking the $piece_smelter's chests", Said.Last());
            PointAt(player, input);
            Press(KeyCode.E);
            Assert.StartsWith("Linked as the $piece_smelter's input", Said.Last());
            // Pressing E on the chest while linking must not open it.
            Assert.False(input.IsInUse());
            PointAt(player, output);
            Press(KeyCode.LeftShift, KeyCode.E);
            Assert.StartsWith("Linked as the $piece_smelter's output", Said.Last());
            // After half a second the input chest is tinted with the configured input colour.
            Engine.Seconds(0.5f);
            Assert.Equal(Pack.Setting<Color>("Topper-Upper - Linking and products", "InputColour").Value, MaterialMan.instance.GetValue(input.gameObject, ShaderProps._Color));
            PointAt(player, smelter);
            Press(KeyCode.LeftAlt, KeyCode.J);
            Assert.Equal("Linking done.", Said.Last());
            // The stored links hold the input and then the output. In both this string and the
            // ones the cooking tests write, each number is the chest position times 100: the input
            // at x 8 is 800 and the output at x 2 is 200.
            Assert.Equal("l1|i:piece_chest_wood@800,0,0|o:piece_chest_wood@200,0,0", Zdo(smelter).GetString(Links.Key));

            Pack.Setting<bool>(General, "FeedStations").Value = true;
            // With feeding on, only the linked input is used: 14 - 10 = 4 ore stay there, and the
            // nearer unlinked chest keeps all 30.
            Engine.Seconds(4f);
            Assert.Equal(10, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Equal(4, Count(input, ore));
            Assert.Equal(30, Count(nearby, ore));
        }

        [Fact]
        public void AFullBeehiveIsEmptiedAndItsHoneyPutIntoTheChestHoldingHoney()
        {
            Pack.NewWorld();
            ItemDrop honey = StandInWorld.MakeItem("Honey", "$item_honey");
            // Beehive handling is a setting that is switched on here. Spawn and cover points are
            // the hive itself, so the setup needs no extra children.
            Pack.Setting<bool>("Topper-Upper - Stations", "Beehive").Value = true;
            Beehive hive = Build<Beehive>("piece_beehive", new Vector3(4f, 0f, 4f), made =>
            {
                made.m_name = "$piece_beehive";
                made.m_honeyItem = honey;
                made.m_spawnPoint = made.transform;
                made.m_coverPoint = made.transform;
            });
            // Level 4 means four honey are ready. The chest already holding 1 honey gets them and
            // ends at 5. The empty chest, though it stands 1 m from the hive against about 2.8 m
            // for the other, gets none, and no honey is left lying on the ground.
            Zdo(hive).Set(ZDOVars.s_level, 4);
            Container chest = Chest(new Vector3(6f, 0f, 6f), (honey, 1));
            Container other = Chest(new Vector3(3f, 0f, 4f));
            Engine.Seconds(4f);
            Assert.Equal(0, Zdo(hive).GetInt(ZDOVars.s_level));
            Assert.Equal(5, Count(chest, honey));
            Assert.Equal(0, Count(other, honey));
            Assert.DoesNotContain(ItemDrop.s_instances, drop => drop.m_itemData.m_shared.m_name == "$item_honey");
        }

        [Fact]
        public void ACookingStationCooksRawMeatFromItsLinkedInputAndItsCookedMeatGoesIntoItsLinkedOutput()
        {
            Pack.NewWorld();
            ItemDrop raw = StandInWorld.MakeItem("RawMeat", "$item_meat_raw");
            ItemDrop cooked = StandInWorld.MakeItem("CookedMeat", "$item_meat_cooked");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            CookingStation spit = Spit(Vector3.zero, raw, cooked, coal);
            Container input = Chest(new Vector3(3f, 0f, 0f), (raw, 5));
            Container output = Chest(new Vector3(-3f, 0f, 0f));
            // The links are written straight into the ZDO in the stored format, so linking by key
            // is not needed: input at x 3, output at x -3.
            Zdo(spit).Set(Links.Key, "l1|i:piece_chest_wood@300,0,0|o:piece_chest_wood@-300,0,0");
            Engine.Seconds(4f);
            // After 4 s both slots hold raw meat, so 5 - 2 = 3 stay in the input chest.
            Assert.Equal("RawMeat", Zdo(spit).GetString("slot0"));
            Assert.Equal("RawMeat", Zdo(spit).GetString("slot1"));
            Assert.Equal(3, Count(input, raw));
            // At 30 s in all, 4 cooked meat are in the output and 1 raw is still in the input,
            // which accounts for all 5. No coal means none of them stayed on past the 20 s burn
            // time.
            Engine.Seconds(26f);
            Assert.Equal(4, Count(output, cooked));
            Assert.Equal(0, Count(output, coal));
            Assert.Equal(1, Count(input, raw));
            Assert.Contains("Fed from chests; done food taken out", spit.GetHoverText());
        }

        [Fact]
        public void MeatLeftInAStationWhileAwayComesOutCookedNotBurned()
        {
            Pack.NewWorld();
            ItemDrop raw = StandInWorld.MakeItem("RawMeat", "$item_meat_raw");
            ItemDrop cooked = StandInWorld.MakeItem("CookedMeat", "$item_meat_cooked");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            CookingStation spit = Spit(Vector3.zero, raw, cooked, coal);
            Container output = Chest(new Vector3(-3f, 0f, 0f), (coal, 1));
            ZDO zdo = Zdo(spit);
            // Only an output is linked, so nothing is fed. The meat in slot0 was started 10
            // minutes ago, far past both the 10 s cook time and the 20 s burn time.
            zdo.Set(Links.Key, "l1|o:piece_chest_wood@-300,0,0");
            zdo.Set("slot0", "RawMeat");
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 10 * TimeSpan.TicksPerMinute);
            Engine.Seconds(2f);
            // It still comes out cooked: the output gains 1 cooked meat, its coal stays at the 1
            // it started with, and the slot is cleared to an empty string.
            Assert.Equal(1, Count(output, cooked));
            Assert.Equal(1, Count(output, coal));
            Assert.Equal("", zdo.GetString("slot0"));
        }

        [Fact]
        public void ASmelterLeftHalfAnHourCatchesUpOnItsOreAndItsCopperIsPutAway()
        {
            Pack.NewWorld();
            ItemDrop ore = StandInWorld.MakeItem("CopperOre", "$item_copperore");
            ItemDrop copper = StandInWorld.MakeItem("Copper", "$item_copper");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            // Catch-up is switched on, and the smelter's start time is set 30 minutes back.
            Pack.Setting<bool>("Topper-Upper - Catch-up", "CatchUp").Value = true;
            Smelter smelter = Smelter(new Vector3(5f, 0f, 0f), ore, copper, coal);
            Container chest = Chest(new Vector3(8f, 0f, 0f), (ore, 30), (coal, 30), (copper, 1));
            Zdo(smelter).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 30 * TimeSpan.TicksPerMinute);
            // Two seconds later the chest's 30 ore are down to 1 and its copper is up from 1 to
            // 30, so 29 copper were made and put away. The queue is empty, and the floating text
            // reports the same 29 and the 30 minutes.
            Engine.Seconds(2f);
            Assert.Equal(1, Count(chest, ore));
            Assert.Equal(30, Count(chest, copper));
            Assert.Equal(0, Zdo(smelter).GetInt(ZDOVars.s_queued));
            Assert.Contains(DamageText.instance.m_shown, shown => shown.Text == "$piece_smelter caught up 30 min: $item_copper x29");
        }

        [Fact]
        public void WoodLyingStillNearYouGoesIntoTheChestHoldingWoodWithOneLineOverIt()
        {
            Pack.NewWorld();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            // Three still stacks of 5 wood and one falling stack of 2, with the chest that already
            // holds wood at x 10.
            Floor();
            Container chest = Chest(new Vector3(10f, 0f, 0f), (wood, 1));
            Container empty = Chest(new Vector3(9f, 0f, 2f));
            for (int i = 0; i < 3; i++) Drop(wood, 5, new Vector3(8f, 0.3f, i));
            ItemDrop moving = Drop(wood, 2, new Vector3(8f, 0.3f, -2f));
            moving.GetComponent<Rigidbody>().linearVelocity = Vector3.down * 3f;
            // After 6 s the chest has 1 + 15 = 16. The empty chest nearby gets none, and only the
            // falling stack is still lying in the world.
            Engine.Seconds(6f);
            Assert.Equal(16, Count(chest, wood));
            Assert.Equal(0, Count(empty, wood));
            Assert.Equal(new[] { moving }, ItemDrop.s_instances.Where(drop => drop.gameObject.activeInHierarchy).ToArray());
            // One floating line for all 15, shown 1.2 m above the chest.
            Assert.Contains(DamageText.instance.m_shown, shown => shown.Text == "$item_wood x15" && shown.At == chest.transform.position + Vector3.up * 1.2f);
        }

        [Fact]
        public void AnEggAHenLaidGoesIntoTheEggChestWhileAnEggDroppedByHandStays()
        {
            Pack.NewWorld();
            // The egg item gets EggGrow, as an egg laid by a hen would have.
            ItemDrop egg = StandInWorld.MakeItem("ChickenEgg", "$item_chicken_egg", 20);
            egg.gameObject.AddComponent<EggGrow>();
            Floor();
            Container chest = Chest(new Vector3(8f, 0f, 4f), (egg, 1));
            // A tame hen, fed, with a partner beside her: she breeds at her first update and lays at the next.
            GameObject hen = StandInWorld.MakeCreature("Hen", new Vector3(8f, 0.3f, 0f)).gameObject;
            StandInWorld.MakeCreature("Hen", new Vector3(8f, 0.3f, 1f));
            // The last-feeding time is set to now, so the hen counts as fed when breeding is
            // checked.
            hen.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
            // Procreation is added while the hen is inactive, as in Build, so its fields are set
            // before it starts. A 1 s interval, 1 love point, sure pregnancy and zero duration
            // make her breed, then lay.
            hen.SetActive(false);
            Procreation breeding = hen.AddComponent<Procreation>();
            breeding.m_updateInterval = 1f;
            breeding.m_offspring = egg.gameObject;
            breeding.m_requiredLovePoints = 1;
            breeding.m_pregnancyChance = 1f;
            breeding.m_pregnancyDuration = 0f;
            hen.SetActive(true);
            // An egg dropped by hand right beside the chest, to compare against the laid one.
            ItemDrop dropped = Drop(egg, 1, new Vector3(9f, 0.3f, 0f));
            Engine.Seconds(2.6f);
            // The hen is destroyed after 2.6 s so she lays no more eggs. The one active egg that
            // is not the dropped one is then the laid egg, and it carries the egg mark.
            UnityEngine.Object.Destroy(hen);
            ItemDrop laid = ItemDrop.s_instances.Single(drop => drop != dropped && drop.gameObject.activeInHierarchy);
            Assert.True(laid.GetComponent<ZNetView>().GetZDO().GetBool(TopperUpper.Loose.EggMarks.Key));
            // Six seconds later only the laid egg has gone into the chest (1 + 1 = 2); the dropped
            // egg is still on the ground.
            Engine.Seconds(6f);
            Assert.Equal(2, Count(chest, egg));
            Assert.True(laid == null);
            Assert.False(dropped == null);
        }

        [Fact]
        public void RepeatAsksForAnItemAnotherGameHasAreSkippedWithOneLineAMinute()
        {
            Pack.NewWorld();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            ItemDrop given = Drop(wood, 3, new Vector3(30f, 0.3f, 0f));
            ItemDrop gone = Drop(wood, 3, new Vector3(31f, 0.3f, 0f));
            // The second stack is owned by peer 99, which then asks three times to own it. A
            // separate stack is asked for once by peer 77, which becomes its owner.
            gone.GetComponent<ZNetView>().GetZDO().SetOwner(99L);
            int lines = Debug.Lines.Count;
            int mark = Pack.LogMark;
            for (int i = 0; i < 3; i++) gone.GetComponent<ZNetView>().Receive(99L, "RPC_RequestOwn", 99L);
            given.GetComponent<ZNetView>().Receive(77L, "RPC_RequestOwn", 77L);
            Assert.Equal(77L, given.GetComponent<ZNetView>().GetZDO().GetOwner());
            // Across the four requests only one "wants to pick up" line reaches the debug output.
            Assert.Single(Debug.Lines.Skip(lines), line => line.Contains("wants to pick up"));
            // One-second frames make the 61 simulated seconds quick. After a minute, one log line
            // sums up the three skipped requests and the single asker.
            Engine.FrameSeconds = 1f;
            Engine.Seconds(61f);
            Assert.Contains("Skipped 3 repeat ownership requests for items on the ground in the last minute, from 1 asker,", Pack.LogSince(mark));
        }

        [Fact]
        public void AFriendsHelloIsAnsweredAndAMarkOnTheirTorchIsSentToTheirGame()
        {
            Player player = Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            // After the first frame a hello has gone to everybody.
            Engine.Frame();
            Assert.Contains(ZRoutedRpc.instance.m_sent, sent => sent.Method == Hello.Name && sent.Target == ZRoutedRpc.Everybody);
            ZPackage hello = new ZPackage();
            // The friend's hello: protocol, flags saying the module is on and feeds lights, then a
            // false flag. It is answered by a hello sent to peer 55 alone.
            hello.Write(Hello.Protocol);
            hello.Write(Hello.On | Hello.FeedsLights);
            hello.Write(false);
            ZRoutedRpc.instance.Receive(55L, Hello.Name, hello);
            Assert.Contains(ZRoutedRpc.instance.m_sent, sent => sent.Method == Hello.Name && sent.Target == 55L);
            Fireplace torch = Torch(new Vector3(2f, 0f, 0f), resin);
            // The torch is owned by peer 55, so Left Alt + E sends the mark over RPC to that game.
            // Marks.Key stays 0 here, and the message says where the mark went.
            Zdo(torch).SetOwner(55L);
            PointAt(player, torch);
            Press(KeyCode.LeftAlt, KeyCode.E);
            ZRoutedRpc.Sent mark = ZRoutedRpc.instance.m_sent.Last(sent => sent.Method == Hello.MarkName);
            Assert.Equal(55L, mark.Target);
            Assert.Equal(0, Zdo(torch).GetInt(Marks.Key));
            Assert.Equal("$piece_walltorch: left alone (sent to the friend's game that looks after it)", Said.Last());
        }

        [Fact]
        public void AFriendsTorchWithoutTheModIsFedByHandWhenSoSet()
        {
            Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace torch = Torch(new Vector3(2f, 0f, 0f), resin);
            // Peer 66 never sent a hello, so it counts as a friend without the module. With the
            // default setting the torch is not fed, the chest keeps its 60 and the reason is
            // recorded.
            Zdo(torch).SetOwner(66L);
            Container chest = Chest(new Vector3(-2f, 0f, 0f), (resin, 60));
            Engine.Seconds(4f);
            Assert.Equal(60, Count(chest, resin));
            Assert.Equal("A friend's game looks after it", Registry.Of(torch).Why);
            // Switched to feeding like a hand would: after 12 s the chest is at 54 and the torch
            // has received six RPC_AddFuel calls. That is one per resin, 60 - 54 = 6, the torch's
            // full room.
            Pack.Setting<FriendsWithout>("Topper-Upper - Friends and the server", "FriendsWithout").Value = FriendsWithout.FeedThemAsAHandWould;
            Engine.Seconds(12f);
            Assert.Equal(54, Count(chest, resin));
            Assert.Equal(6, torch.GetComponent<ZNetView>().m_sent.Count(sent => sent.Method == "RPC_AddFuel"));
        }

        [Fact]
        public void WithAnotherFeedingModInstalledNothingIsFedAndTheLogSaysWhy() => Pack.InOwnGame(() =>
        {
            // Runs in a game of its own, started with the AutomaticFuel plugin as well. Nothing is
            // fed, the chest keeps 60, and both the torch's reason and the log name AutomaticFuel.
            Pack.Start(null, typeof(AutomaticFuel.Plugin));
            Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace torch = Torch(new Vector3(2f, 0f, 0f), resin);
            Container chest = Chest(new Vector3(-2f, 0f, 0f), (resin, 60));
            Engine.Seconds(4f);
            Assert.Equal(60, Count(chest, resin));
            Assert.Equal("AutomaticFuel feeds it", Registry.Of(torch).Why);
            Assert.Contains("AutomaticFuel is installed and feeds lights and stations itself, so Topper-Upper feeds none", Pack.LogSince(0));
        });

        [Fact]
        public void TwoTorchesFedInOneCountTogetherLeaveTheReserveWhole()
        {
            Pack.NewWorld();
            ItemDrop resin = StandInWorld.MakeItem("Resin", "$item_resin");
            Fireplace first = Torch(new Vector3(3f, 0f, 0f), resin);
            Fireplace second = Torch(new Vector3(3f, 0f, 2f), resin);
            // Two empty torches could take 12, but 55 - 50 = 5 resin sit above the reserve. Their
            // fuel sums to 5 and the chest ends at exactly 50. SayAdded is off, so no message is
            // needed.
            Container chest = Chest(new Vector3(-2f, 0f, 0f), (resin, 55));
            Pack.Setting<SayAdded>(General, "SayAdded").Value = SayAdded.Off;
            Engine.Seconds(4f);
            Assert.Equal(50, Count(chest, resin));
            Assert.Equal(5f, Zdo(first).GetFloat(ZDOVars.s_fuel) + Zdo(second).GetFloat(ZDOVars.s_fuel), 2);
        }

        [Fact]
        public void AMaximumCountsWhatIsQueuedInEveryStationAroundSoTwoSmeltersMakeNoMoreThanIt()
        {
            Pack.NewWorld();
            ItemDrop ore = StandInWorld.MakeItem("CopperOre", "$item_copperore");
            ItemDrop copper = StandInWorld.MakeItem("Copper", "$item_copper");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            // A maximum of 5 copper. The chest already holds 2, so 5 - 2 = 3 ore may be queued
            // across both smelters together, and the chest's ore drops from 20 to 17.
            Pack.Setting<string>("Topper-Upper - Reserves and maximums", "Maximums").Value = "Copper:5";
            Smelter first = Smelter(new Vector3(5f, 0f, 0f), ore, copper, coal);
            Smelter second = Smelter(new Vector3(5f, 0f, 3f), ore, copper, coal);
            Container chest = Chest(new Vector3(8f, 0f, 0f), (ore, 20), (coal, 20), (copper, 2));
            Engine.Seconds(4f);
            Assert.Equal(3, Zdo(first).GetInt(ZDOVars.s_queued) + Zdo(second).GetInt(ZDOVars.s_queued));
            Assert.Equal(17, Count(chest, ore));
            // Picks whichever smelter has nothing queued. Its reason counts the 2 in the chest
            // plus the 3 queued in the other smelter, so it reads 5/5, and the hover builds "Not
            // fed now:" from that reason.
            Fed idle = Registry.Of(Zdo(first).GetInt(ZDOVars.s_queued) == 0 ? first : second);
            Assert.Equal("$item_copper at its most: 5/5", idle.Why);
            Assert.Contains("Not fed now: $item_copper at its most: 5/5", Hover.Add(idle, "$piece_smelter"));
        }

        [Fact]
        public void WhatIsNearAPlayerDroppedOnPurposeListedOrSwimmingStaysOnTheGround()
        {
            Player player = Pack.NewWorld();
            ItemDrop wood = StandInWorld.MakeItem("Wood", "$item_wood");
            ItemDrop trophy = StandInWorld.MakeItem("TrophyBoar", "$item_trophy_boar", 20, ItemDrop.ItemData.ItemType.Trophy);
            ItemDrop fish = StandInWorld.MakeItem("Fish1", "$item_fish1", 20, ItemDrop.ItemData.ItemType.Fish);
            fish.gameObject.AddComponent<Fish>().m_inWater = true;
            Floor();
            Container chest = Chest(new Vector3(10f, 0f, 0f), (wood, 1), (trophy, 1), (fish, 1));
            // Trophies are listed as never picked up from the ground.
            Pack.Setting<string>("Topper-Upper - Loose items", "LooseNever").Value = "Trophy";
            // Near you, but beyond the reach of the game's own auto pickup.
            ItemDrop nearYou = Drop(wood, 2, new Vector3(3f, 0.3f, 0f));
            // Besides the wood near you: a stack with auto pickup off, a listed trophy, a fish in
            // water, and an ordinary 4-wood stack. Only the last is taken (1 + 4 = 5), and every
            // other drop is still there.
            ItemDrop dropped = Drop(wood, 3, new Vector3(8f, 0.3f, 1f));
            dropped.m_autoPickup = false;
            ItemDrop listed = Drop(trophy, 1, new Vector3(8f, 0.3f, 2f));
            ItemDrop swimming = Drop(fish, 1, new Vector3(8f, 0.3f, 3f));
            ItemDrop taken = Drop(wood, 4, new Vector3(8f, 0.3f, 4f));
            Engine.Seconds(6f);
            Assert.Equal(5, Count(chest, wood));
            Assert.True(taken == null);
            Assert.All(new[] { nearYou, dropped, listed, swimming }, stays => Assert.False(stays == null));
            // Once you walk away, what lay near you goes too.
            player.transform.position = new Vector3(-6f, 0f, 0f);
            Engine.Seconds(3f);
            Assert.Equal(7, Count(chest, wood));
        }

        [Fact]
        public void RawMeatWhoseCookedMeatWouldHaveNowhereToGoIsNotPutOnUnlessItMayComeOutOntoTheGround()
        {
            Pack.NewWorld();
            ItemDrop raw = StandInWorld.MakeItem("RawMeat", "$item_meat_raw");
            ItemDrop cooked = StandInWorld.MakeItem("CookedMeat", "$item_meat_cooked");
            ItemDrop coal = StandInWorld.MakeItem("Coal", "$item_coal");
            Floor();
            // Only an input is linked, and LooseOnlyWhereHeld is off, so loose pickup may use any
            // chest, including the empty spare one.
            CookingStation spit = Spit(new Vector3(8f, -0.4f, 0f), raw, cooked, coal);
            Container input = Chest(new Vector3(11f, 0f, 0f), (raw, 5));
            Container spare = Chest(new Vector3(4f, 0f, 0f));
            Pack.Setting<bool>("Topper-Upper - Loose items", "LooseOnlyWhereHeld").Value = false;
            Zdo(spit).Set(Links.Key, "l1|i:piece_chest_wood@1100,0,0");
            Engine.Seconds(4f);
            // With no output chest, no raw meat is put on: all 5 stay in the input and the reason
            // names the cooked meat.
            Assert.Equal(5, Count(input, raw));
            Assert.Equal("Nowhere to put its $item_meat_cooked", Registry.Of(spit).Why);
            // Once cooked meat may come out onto the ground, both slots cook, and after 20 s two
            // cooked meat lie there.
            Pack.Setting<TopperUpper.Logic.NowhereToGo>("Topper-Upper - Cooking", "CookNowhere").Value = TopperUpper.Logic.NowhereToGo.TakeItOutOntoTheGround;
            Engine.Seconds(20f);
            ItemDrop[] lying = ItemDrop.s_instances.Where(drop => drop.gameObject.activeInHierarchy).ToArray();
            Assert.Equal(2, lying.Count(drop => drop.m_itemData.m_shared.m_name == "$item_meat_cooked"));
            // The loose pickup, which would put it into any chest, leaves what cooking left by the station.
            Engine.Seconds(6f);
            Assert.Equal(0, Count(spare, cooked));
            Assert.All(lying, drop => Assert.False(drop == null));
        }

        /// <summary>
        /// Not a caller of this file; its setup is shared below so both fermenters are built alike.
        /// </summary>
        [Fact]
        public void AReadyFermenterUnderARoofIsTappedItsMeadPutAwayAndItIsFilledAgain()
        {
            Pack.NewWorld();
            ItemDrop mead = StandInWorld.MakeItem("MeadHealthMinor", "$item_mead_hp_minor", 10);
            ItemDrop baseMead = StandInWorld.MakeItem("MeadBaseHealthMinor", "$item_meadbase_hp_minor", 10);
            Action<Fermenter> setup = made =>
            {
                made.m_name = "$piece_fermenter";
                // Each fermenter takes 60 s and gives 6 mead per batch. The tap point is a child 1
                // m in front, where the mead comes out.
                made.m_fermentationDuration = 60f;
                made.m_conversion.Add(new Fermenter.ItemConversion { m_from = baseMead, m_to = mead, m_producedItems = 6 });
                made.m_outputPoint = Part(made, "tap", new Vector3(0f, 0.3f, 1f));
            };
            Fermenter fermenter = Build("fermenter", new Vector3(4f, 0f, 0f), setup);
            // Built the same frame beside the roof, out in the open: it is never filled.
            Fermenter open = Build("fermenter", new Vector3(4f, 0f, -8f), setup);
            // A 12 × 12 roof 3 m up, centred over the first fermenter, covers x -2 to 10 and z -6
            // to 6. The second fermenter at z -8 is outside it.
            BoxCollider roof = new GameObject("roof").AddComponent<BoxCollider>();
            roof.transform.position = new Vector3(4f, 3f, 0f);
            roof.size = new Vector3(12f, 0.2f, 12f);
            ZDO zdo = Zdo(fermenter);
            // The first fermenter holds base mead started two minutes ago, longer than its 60 s.
            zdo.Set(ZDOVars.s_content, "MeadBaseHealthMinor".GetStableHashCode());
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks - 2 * TimeSpan.TicksPerMinute);
            Container chest = Chest(new Vector3(6f, 0f, 0f), (mead, 1), (baseMead, 3));
            // It is tapped: the chest's mead goes 1 + 6 = 7. One base is put back in (3 to 2), so
            // its content is the base again. The open fermenter's content stays 0.
            Engine.Seconds(5f);
            Assert.Equal(7, Count(chest, mead));
            Assert.Equal(2, Count(chest, baseMead));
            Assert.Equal("MeadBaseHealthMinor".GetStableHashCode(), zdo.GetInt(ZDOVars.s_content));
            Assert.Equal(0, Zdo(open).GetInt(ZDOVars.s_content));
        }

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Catch-up", "Catch up while away"));
    }
}
