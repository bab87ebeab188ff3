/*
 * Drives the map-view module through the game's own minimap the way a player would. Each test
 * starts a fresh world, places pins with the game's AddPin, changes the module's rules through the
 * pack's config entries, then presses keys or scrolls and runs frames before it reads what each
 * pin's UI objects show. The helpers share one path: Rule turns a part name into its full section,
 * and ToggleMap and ZoomTo each end on a frame so the module has applied its rules before any
 * assertion. A pin counts as hidden both when the module deactivates its objects and when no
 * object was made, since IconShown and NameShown test for null first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CarturMapPins;
using MapViewRules;
using TMPro;
using UnityEngine;
using Xunit;

namespace DrareVex.Tests
{
    public class MapViewRulesTests
    {
        /// <summary>
        /// Per-part sections share this prefix, so "Death markers" becomes "Map View Rules - Death
        /// markers". The module's top switches (Enabled, Overrides, FriendsMap, NameUnderPointer,
        /// ZoomReadout) sit in the bare "Map View Rules" section, and the tests reach them through
        /// Pack.Setting directly.
        /// </summary>
        private const string Section = "Map View Rules - ";

        private static Minimap Map => Minimap.instance;

        /// <summary>
        /// Tests change a rule by assigning Value on the entry returned here. The asserts that
        /// follow show the change taking effect by the next frame.
        /// </summary>
        private static ConfigEntry<T> Rule<T>(string part, string key) => Pack.Setting<T>(Section + part, key);

        /// <summary>
        /// Pins go on the x–z plane at height 0 and through the game's own AddPin, so the module
        /// handles them like any other pin. The default owner 0 marks the local player's own pins,
        /// and the friends-map test gives owner 2 to mark another player's.
        /// </summary>
        private static Minimap.PinData Pin(float x, float z, Minimap.PinType type, string name, long owner = 0L)
            => Map.AddPin(new Vector3(x, 0f, z), type, name, true, false, owner);

        /// <summary>
        /// Reads activeSelf rather than activeInHierarchy, so the answer is about the pin's own
        /// object and not whether its map panel is open.
        /// </summary>
        private static bool IconShown(Minimap.PinData pin) => pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf;

        /// <summary>
        /// The null-conditional chain makes a pin with no name data read as hidden, the same as a
        /// name the module switched off.
        /// </summary>
        private static bool NameShown(Minimap.PinData pin) => pin.m_NamePinData?.PinNameGameObject != null && pin.m_NamePinData.PinNameGameObject.activeSelf;

        /// <summary>Opens or closes the large map with its key.</summary>
        private static void ToggleMap()
        {
            Input.Press(KeyCode.M);
            // One frame lets the game switch map mode and the module apply the rules for the new
            // mode before the caller asserts.
            Engine.Frame();
        }

        /// <summary>Scrolls the shown map to a zoom level (0 fully in, 100 fully out).</summary>
        private static void ZoomTo(int level)
        {
            // The scroll amount is the current zoom level minus the target. From the large map's
            // starting 50, a call for 20 scrolls by 30 and a call for 90 scrolls by -40. The level
            // is read from whichever map is shown, so the same helper works on the minimap.
            Input.Scroll((Map.m_mode == Minimap.MapMode.Large ? ZoomLevel.Large(Map) : ZoomLevel.Small(Map)) - level);
            Engine.Frame();
        }

        [Fact]
        public void TheModuleStartsActiveWithEveryPartFound()
        {
            Pack.NewWorld();
            // Active is the module host's own started flag. The log lines below add that the
            // module announced itself and logged no missing part.
            Assert.True(Pack.Host("Map View Rules").Active);
            string log = Pack.LogSince(0);
            Assert.Contains("Map View Rules 0.3.2 is ready.", log);
            // The test reads the absence of "Not found" warnings as every game part having been
            // located, and the absence of "is off" as the module not having shut itself down.
            Assert.DoesNotContain("[Warning:Map View Rules] Not found", log);
            Assert.DoesNotContain("Map View Rules is off", log);
        }

        [Fact]
        public void EachSectionHidesShrinksAndNamesItsPinsByZoomOnBothMaps()
        {
            Pack.NewWorld();
            Minimap.PinData home = Pin(100f, 100f, Minimap.PinType.Icon0, "Home");
            Minimap.PinData death = Pin(-100f, 50f, Minimap.PinType.Death, "Died here");
            // Hand-placed pins lose their icons past zoom 40 and death markers their names past
            // 30. Death markers are also hidden on the minimap. All pins shrink from zoom 40 on,
            // down to 50% of their size.
            Rule<int>("Hand-placed pins", "LargeMapIconsPast").Value = 40;
            Rule<int>("Death markers", "LargeMapNamesPast").Value = 30;
            Rule<Shown>("Death markers", "MinimapShow").Value = Shown.Hide;
            Rule<int>("All pins", "LargeMapShrinkFrom").Value = 40;
            Rule<int>("All pins", "LargeMapSmallest").Value = 50;
            ToggleMap();

            // At zoom 50 the hand-placed pin is past its limit; the death marker shows without its name, shrunk.
            Assert.Equal(50, ZoomLevel.Whole(ZoomLevel.Large(Map)));
            Assert.False(IconShown(home));
            Assert.True(IconShown(death));
            Assert.False(NameShown(death));
            // Shrinking starts at 40 and reaches the 50% floor at 100, so zoom 50 is 10 of those
            // 60 steps in. The game's 32-unit height loses half of 10/60: 32 × (1 − 0.0833) ≈
            // 29.33, checked to two decimals.
            Assert.Equal(32f * (1f - 0.5f * 10f / 60f), death.m_uiElement.sizeDelta.y, 2);

            // Zoomed in, everything is back at the game's size.
            ZoomTo(20);
            Assert.True(IconShown(home));
            // At zoom 20 both pins are under their 30 and 40 limits, so both names return
            // together.
            Assert.True(NameShown(home) && NameShown(death));
            // Zoom 20 is below the shrink start of 40, so the height is the game's own 32 exactly,
            // not a scaled value.
            Assert.Equal(32f, death.m_uiElement.sizeDelta.y, 2);

            // On the minimap only death markers are hidden.
            ToggleMap();
            // The death markers' MinimapShow is the only minimap rule set here, so the hand-placed
            // pin stays visible on the small map.
            Assert.True(IconShown(home));
            Assert.False(IconShown(death));
        }

        [Fact]
        public void ANameStandsAloneForItsPinOnlyWhereTheGameShowsNames()
        {
            Pack.NewWorld();
            Minimap.PinData home = Pin(100f, 100f, Minimap.PinType.Icon0, "Home");
            Rule<Shown>("Hand-placed pins", "LargeMapShow").Value = Shown.Hide;
            ToggleMap();
            Assert.True(IconShown(home));
            // Hiding on the large map leaves the icon's object active and drops its renderer alpha
            // to 0. The pin still has an element for its name to hang on, which IconShown alone
            // would not reveal.
            Assert.Equal(0f, home.m_iconElement.canvasRenderer.GetAlpha());
            Assert.True(NameShown(home));

            // Past the zoom where the game draws names, the pin isn't drawn at all.
            ZoomTo(90);
            // Unlike the alpha-zero state above, past the game's name zoom both the icon object
            // and the name object go inactive.
            Assert.False(IconShown(home));
            Assert.False(NameShown(home));
        }

        [Fact]
        public void SwitchingTheModuleOffDrawsEveryPinAsTheGameDoes()
        {
            Pack.NewWorld();
            Minimap.PinData home = Pin(100f, 100f, Minimap.PinType.Icon0, "Home");
            Minimap.PinData death = Pin(-100f, 50f, Minimap.PinType.Death, "Died here");
            Rule<int>("Hand-placed pins", "LargeMapIconsPast").Value = 40;
            // A shrink start of 0 makes any zoom above 0 shrink pins, so at the default 50 the
            // death marker is already under 32.
            Rule<int>("All pins", "LargeMapShrinkFrom").Value = 0;
            ToggleMap();
            Assert.False(IconShown(home));
            Assert.True(death.m_uiElement.sizeDelta.y < 32f);

            Pack.Setting<bool>("Map View Rules", "Enabled").Value = false;
            // No frame runs between the switch and these asserts, so the game's drawing comes back
            // as the setting changes, not on the module's next pass.
            Assert.True(IconShown(home));
            Assert.Equal(32f, death.m_uiElement.sizeDelta.y, 2);
            // An extra frame checks that no per-frame pass hides the pin again once the module is
            // off.
            Engine.Frame();
            Assert.True(IconShown(home));
        }

        [Fact]
        public void AnOverrideListChangeGetsItsSectionOnceTheSettingsWindowCloses() => Pack.InOwnGame(() =>
        {
            // The settings window installed before the pack, shown with F1.
            ConfigWindow.Open();
            Minimap.PinData cave = Pin(100f, 100f, Minimap.PinType.Icon1, "Troll Cave");
            Minimap.PinData home = Pin(-100f, 100f, Minimap.PinType.Icon1, "Home");
            ToggleMap();
            // Appending to the default list adds exactly one override. Its words are lower-case
            // and in the reverse order of the "Troll Cave" pin's name, yet the asserts below show
            // that pin matched.
            Pack.Setting<string>("Map View Rules", "Overrides").Value = Settings.DefaultOverrides + ", cave troll";
            // Three seconds of game time with the settings window still open leave the override's
            // section uncreated. It appears only after F1 closes the window.
            Engine.Seconds(3f);
            Assert.False(Pack.Config.ContainsKey(new ConfigDefinition(Section + "Override - Cave Troll", "LargeMapIconsPast")));

            Input.Press(KeyCode.F1);
            Engine.Frame();
            Rule<int>("Override - Cave Troll", "LargeMapIconsPast").Value = 10;
            Engine.Frame();
            // At the default zoom 50 the override's limit of 10 is passed, so the cave pin hides
            // while Home, of the same pin type, stays. The override decided, not the type's
            // section.
            Assert.False(IconShown(cave));
            Assert.True(IconShown(home));
        });

        [Fact]
        public void AHiddenNameShowsWhileThePointerIsOverItsPin()
        {
            Pack.NewWorld();
            Minimap.PinData home = Pin(100f, 100f, Minimap.PinType.Icon0, "Home");
            Rule<int>("Hand-placed pins", "LargeMapNamesPast").Value = 30;
            ToggleMap();
            // Names hide past 30 and the large map opens at 50, so the name starts hidden.
            Assert.False(NameShown(home));

            // An offset of 5 units on each axis counts as over the pin. Forty units to the right
            // is outside, and the name hides again within a frame.
            Input.MoveMouse(home.m_uiElement.position + new Vector3(5f, 5f));
            Engine.Frame();
            Assert.True(NameShown(home));
            Input.MoveMouse(home.m_uiElement.position + new Vector3(40f, 0f));
            Engine.Frame();
            Assert.False(NameShown(home));

            // Switched off, hidden names stay hidden.
            Pack.Setting<bool>("Map View Rules", "NameUnderPointer").Value = false;
            Input.MoveMouse(home.m_uiElement.position);
            // Two frames are run so that a name shown a frame late would still fail the assert.
            Engine.Frames(2);
            Assert.False(NameShown(home));
        }

        [Fact]
        public void TheZoomReadoutFollowsTheMapAndTheZoomButtonTakesIt() => Pack.InOwnGame(() =>
        {
            // Starts the settings-window plug-in alongside the pack, so the IMGUI clicks below
            // reach a real window with the module's entries.
            Pack.Start(null, typeof(ConfigurationManager.ConfigurationManager));
            Pack.NewWorld();
            Pack.Setting<bool>("Map View Rules", "ZoomReadout").Value = true;
            ToggleMap();
            Engine.Frame();
            // Single fails the test if the readout is missing or appears twice, so this also
            // checks that opening the map makes exactly one.
            TMP_Text readout = Map.m_largeRoot.GetComponentsInChildren<TMP_Text>().Single(text => text.name == "MapViewRules_ZoomReadout");
            Assert.Equal("Zoom 50", readout.text);
            // In the large map's top left corner, inset.
            Vector3[] corners = new Vector3[4];
            Map.m_mapImageLarge.rectTransform.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so corners[1]
            // is the map image's top-left. The readout sits 14 units right of it and 14 down.
            Assert.Equal(corners[1] + new Vector3(14f, -14f), readout.transform.position);
            ZoomTo(64);
            Engine.Frame();
            Assert.Equal("Zoom 64", readout.text);

            // In the settings window (F1), the Ore part's "Use map zoom" button puts the map's zoom in its setting.
            Input.Press(KeyCode.F1);
            Engine.Frame();
            // Clicking the part's header unfolds it. Two frames let the IMGUI layout draw the
            // button with the current zoom, 64, in its label.
            IMGUI.Click("[+] Ore");
            Engine.Frames(2);
            Assert.True(IMGUI.Shows("Use map zoom: 64"));
            IMGUI.Click("Use map zoom: 64");
            Engine.Frame();
            // The button copies the map's zoom, 64, into Ore's LargeMapIconsPast.
            Assert.Equal(64, Rule<int>("Ore", "LargeMapIconsPast").Value);
        });

        [Fact]
        public void TheFriendsMapShowsExploredGroundOnlyOrPinsOnly()
        {
            Pack.NewWorld();
            Minimap.PinData mine = Pin(100f, 100f, Minimap.PinType.Icon0, "Home");
            Minimap.PinData friends = Pin(-100f, 100f, Minimap.PinType.Icon0, "Their home", owner: 2L);
            Minimap.PinData friendsCopper = Pin(-100f, -100f, (Minimap.PinType)19, "Copper", owner: 2L);
            ToggleMap();
            ConfigEntry<FriendsMapShows> shows = Pack.Setting<FriendsMapShows>("Map View Rules", "FriendsMap");

            // Explored-ground-only hides the other player's hand-placed pin but keeps their
            // type-19 pin. The local player's own pin is unaffected either way.
            shows.Value = FriendsMapShows.ExploredGroundOnly;
            Engine.Frame();
            Assert.True(IconShown(mine));
            Assert.False(IconShown(friends));
            Assert.True(IconShown(friendsCopper));

            shows.Value = FriendsMapShows.PinsOnly;
            Engine.Frame();
            Assert.True(IconShown(friends));
            // Pins-only sets the shared-exploration fade to 0 on both the large and the small map
            // shader. Everything puts the large one back to 1.
            Assert.Equal(0f, Map.m_mapLargeShader.GetFloat("_SharedFade"));
            Assert.Equal(0f, Map.m_mapSmallShader.GetFloat("_SharedFade"));

            shows.Value = FriendsMapShows.Everything;
            Engine.Frame();
            Assert.Equal(1f, Map.m_mapLargeShader.GetFloat("_SharedFade"));
        }

        [Fact]
        public void WhileTheMapMovesItsPinsSlideAndAreDrawnAgainOnlyPastTheThreshold()
        {
            Player player = Pack.NewWorld();
            Minimap.PinData home = Pin(20f, 20f, Minimap.PinType.Icon0, "Home");
            GameObject boat = new GameObject("Karve");
            boat.transform.position = new Vector3(-30f, 0f, 0f);
            Minimap.PinData boatPin = Trackers.Follow(boat.transform, "Karve");
            Engine.Frame();
            // The small map's pin root is the layer the module slides as a whole, instead of
            // moving each pin every frame.
            RectTransform layer = Map.m_pinRootSmall;
            Vector2 drawnAt = home.m_uiElement.anchoredPosition;

            // Walking north a little: the pins slide south with the map, and none is drawn again.
            Input.Hold(KeyCode.W);
            Engine.Frames(30);
            // Thirty frames of walking leave the layer between 0.5 and 3 units south. That is
            // under the 4-unit redraw threshold, so Home's own anchored position is untouched.
            Assert.InRange(layer.anchoredPosition.y, -3f, -0.5f);
            Assert.Equal(drawnAt, home.m_uiElement.anchoredPosition);

            // The boat's pin moves by itself, alone.
            Vector2 boatWas = boatPin.m_uiElement.anchoredPosition;
            // Moving the tracked boat 10 world units east moves its pin more than 5 units right in
            // one frame. It moves on its own, while Home keeps its drawn position.
            boat.transform.position += new Vector3(10f, 0f, 0f);
            Engine.Frame();
            Assert.True(boatPin.m_uiElement.anchoredPosition.x > boatWas.x + 5f);
            Assert.Equal(drawnAt, home.m_uiElement.anchoredPosition);

            // Past 4 pixels every pin is drawn again where it belongs; once the player stops, again, and nothing is held.
            Engine.Frames(100);
            // A hundred more frames pass the threshold, so every pin is redrawn and Home's own y
            // is now more than 4 below where it was drawn.
            Assert.True(home.m_uiElement.anchoredPosition.y < drawnAt.y - 4f);
            Input.Release(KeyCode.W);
            Engine.Frames(20);
            // After release and 20 frames the layer is back at zero, so the whole shift now lives
            // in each pin's own position.
            Assert.Equal(Vector2.zero, layer.anchoredPosition);
            // For x, 20 / 64 / 256 / 0.02 × 200 ≈ 12.21, so Home is expected at about 112.21. The
            // y value applies the same scale to 20 minus the player's z. The drawn position must
            // match both within 0.01.
            Vector2 shouldBe = new Vector2(100f + 20f / 64f / 256f / 0.02f * 200f, 100f + (20f - player.transform.position.z) / 64f / 256f / 0.02f * 200f);
            Assert.True((home.m_uiElement.anchoredPosition - shouldBe).magnitude < 0.01f);
        }

        [Fact]
        public void CarturRecordSortsItsPinsByKind()
        {
            // Reading Pack.Plugin makes sure the pack is loaded before the chainloader's plugin
            // table is used to fetch the other pin plug-in.
            _ = Pack.Plugin;
            string record = Path.Combine(Paths.ConfigPath, "com.example.valheim.carturmappins.Stand_in_World-1234.tester.pins.txt");
            MapPins cartur = (MapPins)Chainloader.PluginInfos[Cartur.PluginGuid].Instance;
            // Both lines end in a line break. The second carries an extra field and a display name
            // after its coordinates.
            File.WriteAllText(record, "Ore:Copper|100|0|50\nPickable:Raspberry|-150|0|80|1|Raspberries\n");
            try
            {
                int mark = Pack.LogMark;
                Pack.NewWorld();
                Minimap.PinData copper = Pin(100f, 50f, (Minimap.PinType)19, "Copper");
                Minimap.PinData berries = Pin(-150f, 80f, (Minimap.PinType)20, "Raspberries");
                // A friend's, from a table, is sorted by the name the record gives its kind.
                Minimap.PinData friends = Pin(-100f, -50f, (Minimap.PinType)21, "Raspberries", owner: 2L);
                ToggleMap();
                ZoomTo(15);
                // The sorting can land some frames after the map opens. The loop runs frames until
                // the berries hide, capped at ten seconds of wall-clock time, not game time.
                DateTime until = DateTime.UtcNow.AddSeconds(10);
                while (IconShown(berries) && DateTime.UtcNow < until) Engine.Frame();

                // Ore hides its names past 10 and icons past 20; berries hide past 10.
                Assert.True(IconShown(copper));
                Assert.False(NameShown(copper));
                Assert.False(IconShown(berries) || IconShown(friends));
                string log = Pack.LogSince(mark);
                Assert.Contains("Read Cartur's Map Pins' record for this world: 2 pins", log);
                // Copper and the berries match the record's two lines. The friend's pin, at a
                // place the record doesn't list, is sorted by the kind name the record gives
                // "Raspberries".
                Assert.Contains("Sorted the map's 3 pins: 2 by Cartur's Map Pins' record, 1 by their name", log);

                // Cartur's own shrinking on top of these rules is warned of.
                cartur.ShrinkPins.Value = true;
                Rule<int>("All pins", "LargeMapShrinkFrom").Value = 50;
                Engine.Frame();
                Assert.Contains("Cartur's Map Pins shrinks the map's pins as well", Pack.LogSince(mark));
            }
            finally
            {
                // The other plug-in's setting and the record file outlive this test, so both are
                // undone even when an assertion fails.
                cartur.ShrinkPins.Value = false;
                File.Delete(record);
            }
        }

        [Fact]
        public void TheRecordSkipsBadLinesAndWaitsForItsLastLineBreak()
        {
            const string text = "Ore:Tin|10|0|20\nbroken|line\nOre:Copper|x|0|5\nCamp:Fuling Village|-40.5|3|7.25|1|Fuling Village\nOre:Iron|1|0|1";
            // Strict parsing rejects the text as a whole. Lenient parsing drops the line with too
            // few fields and the one with "x" as a number, and keeps the other three in order.
            Assert.False(RecordIndex.TryParse(text, out _));
            Assert.True(RecordIndex.TryParse(text, out List<RecordIndex.Line> lines, lenient: true));
            Assert.Equal(new[] { "Ore:Tin", "Camp:Fuling Village", "Ore:Iron" }, lines.Select(line => line.Key));

            RecordIndex index = RecordIndex.Build(lines, null);
            // The first query is 0.3 off in x and 0.25 off in z (about 0.39 away), at height 0
            // against the record's 3, and it still matches. The second is 0.65 off in z and finds
            // nothing.
            Assert.Equal("Camp:Fuling Village", index.KeyAt(new Vector3(-40.2f, 0f, 7f)));
            Assert.Null(index.KeyAt(new Vector3(-40.5f, 0f, 7.9f)));
            // The name lookup ignores case, matching the record's "Fuling Village" display field.
            Assert.Equal("Camp:Fuling Village", index.KeyForName("fuling village"));
        }

        /// <summary>
        /// ConfigWindow.Folds is given a part's section name and one of its entries' display names.
        /// </summary>
        [Fact]
        public void APartOfTheSettingsFoldsInTheSettingsWindow()
            => Pack.InOwnGame(() => ConfigWindow.Folds("Death markers", "Minimap: size fully zoomed out (%)"));
    }
}
