using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XPortal;
using XPortalMapPicker;
using Xunit;

namespace DrareVex.Tests
{
    public class XPortalMapPickerTests
    {
        private const string Section = "XPortal Map Picker";
        private const string MapButtonPath = "DestinationRow/XPortalMapPicker_MapButton";

        /// <summary>A portal the server tells XPortal about.</summary>
        private static KnownPortal Portal(string name, float x, float z)
        {
            KnownPortal portal = new KnownPortal(name, new Vector3(x, 0f, z));
            XPortalPlugin.KnownPortals.Add(portal);
            return portal;
        }

        private static T Part<T>(string path) => PortalPanel.Instance.m_panel.transform.Find(path).GetComponent<T>();

        private static GameObject Window(string name, int priority)
        {
            GameObject window = new GameObject(name);
            window.AddComponent<UIGroupHandler>().m_groupPriority = priority;
            return window;
        }

        /// <summary>The pins on the map with no type of their own and the game's portal picture.</summary>
        private static List<Minimap.PinData> PortalPinsOn(Minimap map)
        {
            Sprite portal = map.m_icons.Find(icon => icon.m_name == Minimap.PinType.Icon4).m_icon;
            return GameHooks.Pins(map).Where(pin => pin.m_type == Minimap.PinType.None && pin.m_icon == portal).ToList();
        }

        private static Vector2 PinAt(Minimap map, KnownPortal portal)
            => GameHooks.Pins(map).Single(pin => pin.m_pos == portal.Location).m_uiElement.position;

        [Fact]
        public void AfterTheStartItIsActiveWithNoPartMissing()
        {
            Pack.NewWorld();
            Assert.True(Pack.Host(Section).Active);
            string log = Pack.LogSince(0);
            Assert.Contains("XPortal Map Picker 1.0.0 is ready.", log);
            Assert.DoesNotContain("[Warning:XPortal Map Picker]", log);
        }

        [Fact]
        public void TheMapButtonPicksTheDestinationOnTheMap()
        {
            Pack.NewWorld();
            KnownPortal home = Portal("Home", 0f, 40f), mine = Portal("Mine", 200f, 0f);
            PortalPanel.Open(home);
            Engine.Frame();
            Button map = Part<Button>(MapButtonPath);
            Assert.Equal("Map", map.GetComponentInChildren<TMP_Text>().text);
            map.Press();
            Engine.Frame();
            Minimap minimap = Minimap.instance;
            Assert.Equal(Minimap.MapMode.Large, minimap.m_mode);
            Assert.False(PortalPanel.Instance.m_panel.activeSelf);

            // The map's own clicks are held back: a double click puts no pin down.
            int pins = GameHooks.Pins(minimap).Count();
            Input.MoveMouse(new Vector2(100f, 100f));
            Input.Press(KeyCode.Mouse0);
            Engine.Frames(2);
            Input.Press(KeyCode.Mouse0);
            Engine.Frame();
            Assert.Equal(pins, GameHooks.Pins(minimap).Count());

            // A right-click on a portal's pin chooses it, and the panel comes back with it.
            Input.MoveMouse(PinAt(minimap, mine));
            Input.Press(KeyCode.Mouse1);
            Engine.Frame();
            Assert.Equal(Minimap.MapMode.Small, minimap.m_mode);
            Assert.True(PortalPanel.Instance.m_panel.activeSelf);
            Assert.Equal(mine.Id, PortalPanel.Instance.m_selected);
            Part<Button>("XPortal_OkayButton").Press();
            Assert.Equal(mine.Id, home.Target);
        }

        [Fact]
        public void EscapeOrLeavingTheWorldEndsPicking()
        {
            Pack.NewWorld();
            KnownPortal home = Portal("Home", 0f, 40f);
            Portal("Mine", 200f, 0f);
            PortalPanel.Open(home);
            Engine.Frame();
            Part<Button>(MapButtonPath).Press();
            Engine.Frame();

            // Escape goes back to the panel with nothing chosen, and isn't taken as Cancel on the panel too, which a
            // window in front leaves to this mod.
            GameObject console = Window("Console", 20000);
            Input.Press(KeyCode.Escape);
            Engine.Frame();
            Assert.False(PickMode.IsPicking);
            Assert.True(PortalPanel.Instance.m_panel.activeSelf);
            Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
            Assert.Equal(ZDOID.None, PortalPanel.Instance.m_selected);
            Assert.Empty(GameHooks.Pins(Minimap.instance));

            Object.Destroy(console);
            Engine.Frame();
            Part<Button>(MapButtonPath).Press();
            Assert.True(PickMode.IsPicking);
            StandInWorld.Leave();
            Assert.False(PickMode.IsPicking);
        }

        [Fact]
        public void PortalsShowAsPinsOnTheMapWithTheirNameUnderThePointer()
        {
            Pack.NewWorld();
            KnownPortal home = Portal("Home", 100f, 50f);
            Portal("", -200f, 0f);
            Minimap map = Minimap.instance;
            Engine.Frames(2);
            Assert.Empty(PortalPinsOn(map));

            Input.Press(KeyCode.M);
            Engine.Frames(2);
            List<Minimap.PinData> pins = PortalPinsOn(map);
            Assert.Equal(2, pins.Count);
            Assert.All(pins, pin => Assert.Equal("", pin.m_name));

            Input.MoveMouse(PinAt(map, home));
            Engine.Frame();
            GameObject hover = map.m_pinNameRootLarge.Find("XPortalMapPicker_PortalHoverName").gameObject;
            Assert.True(hover.activeSelf);
            Assert.Equal("Home", hover.GetComponentInChildren<TMP_Text>(true).text);
            Input.MoveMouse(Vector2.zero);
            Engine.Frame();
            Assert.False(hover.activeSelf);
        }

        [Fact]
        public void PortalPinsFollowTheNamesSettingXPortalsListAndTheServer()
        {
            Pack.NewWorld();
            Localization.instance.AddWord("piece_portal_tag_none", "Untagged portal");
            KnownPortal home = Portal("Home<1", 100f, 50f), untagged = Portal("", -200f, 0f);
            Minimap map = Minimap.instance;
            Input.Press(KeyCode.M);
            Engine.Frames(2);

            // Names on: the pins carry them at once, without the map's own markup, an untagged one the game's text.
            Pack.Setting<bool>(Section, "PortalNamesOnLargeMap").Value = true;
            Engine.Frame();
            Assert.Equal(new[] { "Home 1", "Untagged portal" }, PortalPinsOn(map).Select(pin => pin.m_name).OrderBy(name => name));
            // The map shows the name itself, so none pops up under the pointer.
            Input.MoveMouse(PinAt(map, home));
            Engine.Frame();
            Transform hover = map.m_pinNameRootLarge.Find("XPortalMapPicker_PortalHoverName");
            Assert.True(hover == null || !hover.gameObject.activeSelf);

            // A portal gone from XPortal's list loses its pin within a second.
            XPortalPlugin.KnownPortals.Remove(untagged);
            Engine.Seconds(1.1f);
            Assert.Single(PortalPinsOn(map));
            // The server turns map pings off: the pins go, and come back when it turns them on again.
            XPortalPlugin.MapPingDisabled = true;
            Engine.Seconds(1.1f);
            Assert.Empty(PortalPinsOn(map));
            XPortalPlugin.MapPingDisabled = false;
            Engine.Seconds(1.1f);
            Assert.Single(PortalPinsOn(map));
        }

        [Fact]
        public void XPortalsPanelIsKeptInFrontAndEnterAndEscapePressOkAndCancel()
        {
            Pack.NewWorld();
            KnownPortal home = Portal("Home", 0f, 40f), mine = Portal("Mine", 200f, 0f), farm = Portal("Farm", -50f, 0f);
            Window("Inventory", 100);
            int mark = Pack.LogMark;
            PortalPanel.Open(home);
            Engine.Frames(2);
            UIGroupHandler handler = PortalPanel.Instance.m_panel.GetComponent<UIGroupHandler>();
            Button ok = Part<Button>("XPortal_OkayButton");
            Assert.Equal(10000, handler.m_groupPriority);
            Assert.Contains("Inventory (priority 100)", Pack.LogSince(mark));
            Assert.True(ok.IsInteractable());

            // A window further in front still makes the panel's buttons dead; Enter presses OK for them.
            Window("Console", 20000);
            PortalPanel.Instance.SetDestination(mine.Id);
            Engine.Frame();
            Assert.False(ok.IsInteractable());
            Input.Press(KeyCode.Return);
            Engine.Frame();
            Assert.False(PortalPanel.Instance.m_panel.activeSelf);
            Assert.Equal(mine.Id, home.Target);

            // Escape presses Cancel: the choice isn't kept.
            PortalPanel.Open(home);
            PortalPanel.Instance.SetDestination(farm.Id);
            Input.Press(KeyCode.Escape);
            Engine.Frame();
            Assert.False(PortalPanel.Instance.m_panel.activeSelf);
            Assert.Equal(mine.Id, home.Target);

            // Switched off, the panel gets its own priority back.
            Pack.Setting<bool>(Section, "Enabled").Value = false;
            Assert.Equal(0, handler.m_groupPriority);
        }
    }
}
