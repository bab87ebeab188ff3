/*
 * Tests for the Sous Chef module's cooking stations. World makes a player who picks nothing up and
 * three items: raw meat, cooked meat and coal. Station builds a player-owned station on top of a
 * fire that never goes out, with raw meat cooking in 10 s and burning in 20 s. Tests put meat on
 * through the station's RPC_AddItem, let game time pass, and then read each slot from the
 * station's ZDO keys ("slot0", "slot1", ...) or count what lies on the ground with Lying. Each
 * part's settings sit in a section named "Sous Chef - <part>", which the local Setting helper
 * builds.
 */
using System.Linq;
using BepInEx.Configuration;
using DrareVex.Chests;
using DrareVex.Kit;
using SousChef;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class SousChefTests
    {
        private const string Section = "Sous Chef";

        /// <summary>
        /// A null part reads the main section; for example, Setting&lt;bool&gt;("Slots",
        /// "MoreSlots") reads "Sous Chef - Slots".
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string part, string key) => Pack.Setting<T>(part == null ? Section : Section + " - " + part, key);

        /// <summary>
        /// Reassigned by each World call, and Station's conversion and burned item refer to them,
        /// so World has to run before Station.
        /// </summary>
        private static ItemDrop raw, cooked, coal;

        private static Player World()
        {
            Player player = Pack.NewWorld();
            // Craft from Chests fills a station from the chests with Shift and E too: it stays out of these tests.
            Pack.Setting<bool>("Craft from Chests", "Stations").Value = false;
            // The player picks nothing up by walking over it, so what comes out of a station stays where it lands.
            player.m_autoPickupRange = 0f;
            raw = StandInWorld.MakeItem("RawMeat", "$item_meat_raw");
            cooked = StandInWorld.MakeItem("CookedMeat", "$item_meat_cooked");
            coal = StandInWorld.MakeItem("Coal", "$item_coal");
            return player;
        }

        /// <summary>
        /// A station the player built over a fire that always burns: raw meat cooks in 10 s and burns to coal in 20. Its
        /// slots stand in a line, each with its cooking effect and sound; a food door when asked for.
        /// </summary>
        private static CookingStation Station(string prefab, Vector3 at, int slots = 2, bool foodDoor = false)
        {
            GameObject fire = new GameObject("fire_pit");
            fire.transform.position = at + Vector3.down * 0.5f;
            fire.AddComponent<ZNetView>();
            fire.AddComponent<Fireplace>().m_infiniteFuel = true;
            // Kept inactive while it is set up, so that under Unity's rules the Awake of its
            // components waits until SetActive(true), when the conversion, slots, fire point and
            // food door are all in place; the "(Clone)" name gives the kind of station, as the
            // piece_oven stations under "Stone Oven" settings show.
            GameObject go = new GameObject(prefab + "(Clone)");
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            CookingStation station = go.AddComponent<CookingStation>();
            station.m_name = "$piece_cookingstation";
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = raw, m_to = cooked, m_cookTime = 10f });
            station.m_overCookedItem = coal;
            Transform rack = Part(go.transform, "rack", Vector3.up * 0.3f);
            station.m_slots = Enumerable.Range(0, slots).Select(i =>
            {
                // Spreads the slots evenly from -0.3 to 0.3: two slots sit at -0.3 and 0.3, three
                // at -0.3, 0 and 0.3. Max(1, ...) avoids dividing by zero when there is a single
                // slot, which sits at -0.3.
                Transform slot = Part(rack, "slot" + i, new Vector3(-0.3f + 0.6f * i / Mathf.Max(1, slots - 1), 0f, 0f));
                slot.gameObject.AddComponent<ParticleSystem>();
                slot.gameObject.AddComponent<ZSFX>();
                return slot;
            }).ToArray();
            // The fire check point is half a unit down, where the fire pit was placed.
            station.m_fireCheckPoints = new[] { Part(go.transform, "fire", Vector3.down * 0.5f) };
            if (foodDoor)
            {
                station.m_addFoodSwitch = Part(go.transform, "food", Vector3.zero).gameObject.AddComponent<Switch>();
                station.m_addFoodSwitch.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            }
            go.SetActive(true);
            // Owned by the local player's id, so the station counts as one the player built.
            piece.SetCreator(ChestClaims.PlayerId());
            return station;
        }

        private static Transform Part(Transform of, string name, Vector3 at)
        {
            Transform part = new GameObject(name).transform;
            part.SetParent(of, false);
            part.localPosition = at;
            return part;
        }

        private static ZDO Zdo(Component part) => part.GetComponent<ZNetView>().GetZDO();

        private static void PutOn(CookingStation station, int times)
        {
            // Puts one raw meat on per call through the station's own RPC, the same call the game
            // uses.
            for (int i = 0; i < times; i++) station.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "RawMeat", false);
        }

        /// <summary>
        /// Counts only active drops with the item's shared name, so inactive objects are not
        /// counted.
        /// </summary>
        private static ItemDrop[] Lying(ItemDrop item) => ItemDrop.s_instances.Where(drop => drop.gameObject.activeInHierarchy && drop.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name).ToArray();

        [Fact]
        public void AfterTheStartSousChefIsActiveWithNoPartMissing()
        {
            World();
            ModuleHost host = Pack.Host("Sous Chef");
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Sous Chef 0.2.1 is ready.", log);
            // Only the log up to the ready line is searched for warnings and errors.
            log = log.Substring(0, log.IndexOf("Sous Chef 0.2.1 is ready.", System.StringComparison.Ordinal));
            Assert.DoesNotContain("[Warning:Sous Chef]", log);
            Assert.DoesNotContain("[Error:Sous Chef]", log);
        }

        [Fact]
        public void AStationsHoverCountsWhatIsCookingCookedAndBurnedInItsSlots()
        {
            World();
            CookingStation station = Station("piece_cookingstation", new Vector3(2f, 0f, 4f));
            PutOn(station, 1);
            Engine.Frame();
            string cooking = ColorUtility.ToHtmlStringRGB(Setting<Color>("Hover", "CookingColor").Value);
            // One raw meat cooking, out of two slots, is shown in the cooking color.
            Assert.Contains("\nSlots <color=#" + cooking + ">1</color>/2", station.GetHoverText());
            // 11 s is past the 10 s cook time, so the first meat is done; a second raw one added
            // then gives 1 cooking + 1 cooked of 2.
            Engine.Seconds(11f);
            PutOn(station, 1);
            Engine.Frame();
            string done = ColorUtility.ToHtmlStringRGB(Setting<Color>("Hover", "CookedColor").Value);
            Assert.Contains("\nSlots <color=#" + cooking + ">1</color>+<color=#" + done + ">1</color>/2", station.GetHoverText());
            Setting<CountStyle>("Hover", "Style").Value = CountStyle.Plain;
            // The Plain style drops the colors and shows only the filled count.
            Assert.Contains("\nSlots 2/2", station.GetHoverText());
        }

        [Fact]
        public void CookedMeatComesOutTheMomentItIsCookedAndCountsAsCookedByYourHand()
        {
            World();
            CookingStation station = Station("piece_cookingstation", new Vector3(2f, 0f, 0f));
            Setting<EjectMode>("Cooking Station", "Eject").Value = EjectMode.AtOnce;
            PutOn(station, 1);
            // 11 s passes the 10 s cook time but not the 20 s burn time, so the slot is emptied
            // and the cooked meat lands within 1 unit of the player; it gives cooking skill and
            // adds one to the cooked stat, and no coal appears.
            Engine.Seconds(11f);
            Assert.Equal("", Zdo(station).GetString("slot0"));
            ItemDrop meat = Assert.Single(Lying(cooked));
            Assert.True(Vector3.Distance(meat.transform.position, Player.m_localPlayer.transform.position) < 1f);
            Assert.True(Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Cooking) > 0f);
            Assert.Equal(1f, Game.instance.m_playerStats[PlayerStatType.Cooked]);
            Assert.Empty(Lying(coal));
        }

        [Fact]
        public void AsABatchNothingComesOutUntilAllOfItIsCookedAndBurnedFoodStaysWhenSoSet()
        {
            World();
            CookingStation station = Station("piece_cookingstation", new Vector3(2f, 0f, 0f));
            Setting<EjectMode>("Cooking Station", "Eject").Value = EjectMode.AsABatch;
            Setting<SousChef.BurnedFood>("Cooking Station", "Burned").Value = SousChef.BurnedFood.Left;
            PutOn(station, 1);
            Engine.Seconds(5f);
            PutOn(station, 1);
            // The first meat has cooked for 12 s and the second for 7 s.
            Engine.Seconds(7f);
            // The first is cooked, the second not yet: both stay.
            Assert.Equal("CookedMeat", Zdo(station).GetString("slot0"));
            Assert.Empty(Lying(cooked));
            // At 16 s the second meat has cooked for 11 s, so the whole batch comes out, while the
            // first, at 16 s, is still short of the 20 s burn.
            Engine.Seconds(4f);
            Assert.Equal(2, Lying(cooked).Length);
            // Burned food is left in it.
            Zdo(station).Set("slot0", "Coal");
            Zdo(station).Set("slotstatus0", 2);
            Engine.Seconds(1f);
            Assert.Equal("Coal", Zdo(station).GetString("slot0"));
        }

        [Fact]
        public void AStationYouBuiltGetsTheSlotsItsKindIsSetToAndFoodGoesIntoTheExtraOnes()
        {
            World();
            int mark = Pack.LogMark;
            // A station with no slots of its own, built first, stays without slots, and the one built after it still gets its four.
            CookingStation bare = Station("piece_cookingstation", new Vector3(-2f, 0f, 4f), slots: 0);
            CookingStation station = Station("piece_cookingstation", new Vector3(2f, 0f, 4f));
            Setting<bool>("Slots", "MoreSlots").Value = true;
            Setting<int>("Cooking Station", "Slots").Value = 4;
            Engine.Frame();
            Assert.Equal(4, station.m_slots.Length);
            // The new slot count is also stored on the station's ZDO under the module's key.
            Assert.Equal(4, Zdo(station).GetInt("modprojects.souschef.slots"));
            Assert.Empty(bare.m_slots);
            Assert.DoesNotContain("[Error:Sous Chef]", Pack.LogSince(mark));
            // The extra slots stand between the station's own two, along the spit.
            Assert.Equal(new[] { -0.3f, 0.3f, -0.1f, 0.1f }, station.m_slots.Select(slot => (float)System.Math.Round(slot.localPosition.x, 2)));
            PutOn(station, 4);
            // Four raw meats reach slot3, the fourth slot, which exists only because of the added
            // slots.
            Assert.Equal("RawMeat", Zdo(station).GetString("slot3"));
            Assert.Contains("/4", station.GetHoverText());
            // Without more slots allowed, it can't have more than its own.
            Setting<bool>("Slots", "MoreSlots").Value = false;
            Engine.Frame();
            Assert.Equal(2, station.m_slots.Length);
        }

        [Fact]
        public void AKindsFoodSmokeAndAnOvensChimneySmokeStopWhenSwitchedOff()
        {
            World();
            CookingStation oven = Station("piece_oven", new Vector3(2f, 0f, 4f));
            // A smoke spawner 3 units above the oven acts as its chimney.
            SmokeSpawner chimney = Part(oven.transform, "chimney", Vector3.up * 3f).gameObject.AddComponent<SmokeSpawner>();
            Setting<bool>("Stone Oven", "ChimneySmoke").Value = false;
            Setting<bool>("Stone Oven", "FoodSmoke").Value = false;
            Engine.Frame();
            Assert.False(chimney.enabled);
            // Food smoke off means the particle emission of every slot is disabled.
            Assert.All(oven.m_slots, slot => Assert.False(slot.GetComponent<ParticleSystem>().emission.enabled));
            Setting<bool>("Stone Oven", "ChimneySmoke").Value = true;
            Engine.Frame();
            Assert.True(chimney.enabled);
        }

        [Fact]
        public void ShiftEPutsOnOnlyWhatTheListAllowsWhileEAloneIsTheGames()
        {
            Player player = World();
            // Set in front of the player with a food door, so the hover lands on the door's
            // switch.
            CookingStation station = Station("piece_cookingstation", new Vector3(0f, 1.5f, 1.5f), foodDoor: true);
            player.GetInventory().AddItem(raw.gameObject, 3);
            // Raw meat is on the Never list both by its display text and by its token, so Shift +
            // E finds nothing it may add.
            Setting<string>("Shift E", "Never").Value = "Raw meat, $item_meat_raw";
            Engine.Frames(2);
            Assert.Same(station.m_addFoodSwitch.gameObject, player.GetHoverObject());
            Input.Hold(KeyCode.LeftShift);
            Engine.Frame();
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftShift);
            Engine.Frame();
            Assert.Equal("", Zdo(station).GetString("slot0"));
            Assert.Equal("Nothing you carry is on Shift + E's list", MessageHud.instance.m_shown.Last());
            // E alone takes the game's path and adds one raw meat, leaving two of the three.
            Input.Press(KeyCode.E);
            Engine.Frames(2);
            Assert.Equal("RawMeat", Zdo(station).GetString("slot0"));
            Assert.Equal(2, player.GetInventory().CountItems("$item_meat_raw"));
        }

        [Fact]
        public void SwitchedOffEveryStationHasItsOwnSlotsAgainAndWhatWasInTheOthersComesOut()
        {
            World();
            CookingStation oven = Station("piece_oven", new Vector3(2f, 0f, 4f));
            SmokeSpawner chimney = Part(oven.transform, "chimney", Vector3.up * 3f).gameObject.AddComponent<SmokeSpawner>();
            Setting<bool>("Slots", "MoreSlots").Value = true;
            Setting<int>("Stone Oven", "Slots").Value = 3;
            Setting<bool>("Stone Oven", "ChimneySmoke").Value = false;
            Engine.Frame();
            PutOn(oven, 3);
            Assert.Equal("RawMeat", Zdo(oven).GetString("slot2"));
            // A null part reaches the main "Sous Chef" section, where Enabled turns the whole
            // module off.
            Setting<bool>(null, "Enabled").Value = false;
            Engine.Frame();
            Assert.Equal(2, oven.m_slots.Length);
            // The station goes back to its own two slots; the third slot is emptied and its raw
            // meat is the one lying on the ground.
            Assert.Equal("", Zdo(oven).GetString("slot2"));
            Assert.Single(Lying(raw));
            // The chimney smokes again even though ChimneySmoke is still off, since with the
            // module off the game's own behaviour returns.
            Assert.True(chimney.enabled);
        }

        /// <summary>The settings window, drawing one setting with the drawer the pack gave it.</summary>
        private sealed class FoldRow : MonoBehaviour
        {
            internal ConfigEntryBase Entry;

            /// <summary>
            /// Runs on each IMGUI pass, so after a frame IMGUI.Shows can read what the drawer put
            /// up.
            /// </summary>
            private void OnGUI() => ModuleSettings.HintsOf(Entry).CustomDrawer(Entry);
        }

        [Fact]
        public void EachPartOfTheSettingsIsHeadedByItsFoldRowWhichSaysWhenOneInItChanged()
        {
            World();
            // Unfolded is the fold row's own setting, and both it and the Window setting report
            // the module's name as their category.
            ConfigEntry<bool> fold = Setting<bool>("Eject", "Unfolded");
            Assert.Equal("Sous Chef", ModuleSettings.HintsOf(fold).Category);
            Assert.Equal("Sous Chef", ModuleSettings.HintsOf(Setting<float>("Eject", "Window")).Category);
            new GameObject("SettingsWindow").AddComponent<FoldRow>().Entry = fold;
            Engine.Frame();
            Assert.True(IMGUI.Shows("How cooked food comes out"));
            Setting<float>("Eject", "Window").Value = 9f;
            Engine.Frame();
            // Changing a setting inside the part makes its fold row add "   (changed)" to the
            // heading.
            Assert.True(IMGUI.Shows("How cooked food comes out   (changed)"));
        }

        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("How cooked food comes out", "Batch window (seconds)"));
    }
}
