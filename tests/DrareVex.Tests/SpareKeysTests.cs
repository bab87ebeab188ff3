/*
 * Drives the Spare Keys module end to end in a test game: each test builds a world, presses keys
 * or draws settings through small IMGUI windows, then reads the results back from the key map, the
 * hint panels, the log and the collector's table. Helpers find key caps by their printed label
 * under a named root object and compare their image colour with the colour that Settings gives
 * each Status. Some tests run in a game of their own so that extra plugins can be loaded before
 * the pack. Others check pure pieces, such as panel placement and the code scan, with fixed
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ConfigurationManager;
using DrareVex.Kit;
using SpareKeys;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DrareVex.Tests
{
    /// <summary>
    /// Every test begins with Pack.NewWorld or Pack.Start, so no state carries over from one test
    /// to the next except through the static Window.Draw and the global settings.
    /// </summary>
    public class SpareKeysTests
    {
        /// <summary>
        /// The section that Setting reads the module's configuration entries from.
        /// </summary>
        private const string Section = "Spare Keys";

        /// <summary>The settings window: draws what the test gives it in each IMGUI pass.</summary>
        private sealed class Window : MonoBehaviour
        {
            /// <summary>
            /// Static, so every Window instance draws the same delegate. Tests set it before a
            /// frame and clear it when they are done, so the drawer stops running in later passes.
            /// </summary>
            internal static Action Draw;
            private void OnGUI() => Draw?.Invoke();
        }

        /// <summary>
        /// Looks up an entry of this module's own section by key and type.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string key) => Pack.Setting<T>(Section, key);

        /// <summary>One of the key settings of Shortcuts, a mod installed before the pack.</summary>
        private static ConfigEntry<KeyboardShortcut> ShortcutsKey(string key)
            => Chainloader.PluginInfos[Shortcuts.Plugin.Guid].Instance.Config.TryGetEntry("Shortcuts", key, out ConfigEntry<KeyboardShortcut> entry) ? entry : null;

        /// <summary>
        /// Returns the first engine object with this exact name, or null when there is none.
        /// Callers such as Showing depend on that null.
        /// </summary>
        private static GameObject Named(string name) => Engine.Objects.FirstOrDefault(go => go.name == name);

        /// <summary>
        /// False when no object has the name, as well as when the object exists but is inactive
        /// somewhere up its hierarchy.
        /// </summary>
        private static bool Showing(string name) => Named(name) is GameObject go && go.activeInHierarchy;

        /// <summary>
        /// Joins every non-empty Text under root with " | ". That is why the assertions check for
        /// substrings such as "General keybindings | " rather than exact strings.
        /// </summary>
        private static string Words(GameObject root)
            => string.Join(" | ", root.GetComponentsInChildren<Text>().Select(text => text.text).Where(text => text.Length > 0));

        /// <summary>The cap of the key printed as <paramref name="printed"/> in the picture under <paramref name="root"/>.</summary>
        private static GameObject Cap(string root, string printed)
            => Named(root).GetComponentsInChildren<RectTransform>().Select(rect => rect.gameObject)
                .First(go => go.name == "SpareKeys_Key" && go.GetComponentInChildren<Text>().text == printed);

        /// <summary>
        /// The colour comes from the cap's Image. Tests compare it with Settings.ColourOf(status)
        /// to read a key's status off the picture.
        /// </summary>
        private static Color ColourOf(string root, string printed) => Cap(root, printed).GetComponent<Image>().color;

        /// <summary>
        /// Two frames pass after the press, presumably one for the key to register and one for the
        /// window to build. Tests read KeyMapWindow.IsOpen only after this.
        /// </summary>
        private static void OpenMap()
        {
            Input.Press(KeyCode.Insert);
            Engine.Frames(2);
        }

        /// <summary>
        /// Throws if the key map window object doesn't exist, so tests call it only after the map
        /// has been opened.
        /// </summary>
        private static string WindowWords => Words(Named("SpareKeys_Window"));

        /// <summary>
        /// World corners come in the order bottom-left, top-left, top-right, bottom-right, so the
        /// average of corners 0 and 2 is the centre of the cap. Two frames then let the hover text
        /// update.
        /// </summary>
        private static void PointAt(GameObject cap)
        {
            Vector3[] corners = new Vector3[4];
            ((RectTransform)cap.transform).GetWorldCorners(corners);
            Input.MoveMouse((corners[0] + corners[2]) / 2f);
            Engine.Frames(2);
        }

        /// <summary>
        /// Gives the player one of the item, equips it, and waits a second of game time so the hint
        /// panel for the held tool is built before the test reads it.
        /// </summary>
        private static Player Holding(string item)
        {
            Player player = Pack.NewWorld();
            // Every general keybinding listed, however many of the pack's modules have one.
            Setting<int>("HintsAnywhereMost").Value = 0;
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1));
            Engine.Seconds(1f);
            return player;
        }

        /// <summary>
        /// Returns null while the panel is hidden, which lets tests assert with Assert.Null that a
        /// panel has gone.
        /// </summary>
        private static string Panel(string name = "SpareKeys_KeyHintsPanel") => Showing(name) ? Words(Named(name)) : null;

        /// <summary>
        /// The log is read from its start, and the test checks that neither a warning nor an error
        /// line carries this module's tag.
        /// </summary>
        [Fact]
        public void SpareKeysStartsActiveWithNoMissingPart()
        {
            Pack.NewWorld();
            ModuleHost host = Pack.Host(Section);
            Assert.True(host.Active);
            Assert.True(host.IsOn);
            string log = Pack.LogSince(0);
            Assert.Contains("Spare Keys 0.7.0 is ready.", log);
            Assert.DoesNotContain("[Warning:Spare Keys]", log);
            Assert.DoesNotContain("[Error:Spare Keys]", log);
        }

        /// <summary>
        /// With the map open: Ins is used by the map's own key, F7 is free, and F3 is used only
        /// with a modifier held. Holding Left Ctrl switches the picture to Ctrl combinations, where
        /// F3 counts as used.
        /// </summary>
        [Fact]
        public void InsertOpensTheKeyMapColouredByWhoUsesEachKeyAndEscapeClosesIt()
        {
            Pack.NewWorld();
            OpenMap();
            Assert.True(KeyMapWindow.IsOpen);
            Assert.Equal(Settings.ColourOf(Status.Used), ColourOf("SpareKeys_Window", "Ins"));
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_Window", "F7"));
            Assert.Equal(Settings.ColourOf(Status.WithModifier), ColourOf("SpareKeys_Window", "F3"));
            Assert.Contains("The Game", WindowWords);
            Assert.Contains("Spare Keys: Key to open the key map", WindowWords);

            // Pointing at a key names who uses it; holding a modifier shows the keys with it held.
            PointAt(Cap("SpareKeys_Window", "Ins"));
            // The hover line names the key, the modifier state and who uses it. It needs the two
            // frames that PointAt waits.
            Assert.Contains("Insert, nothing held: used. Spare Keys: Key to open the key map", WindowWords);
            Input.Hold(KeyCode.LeftControl);
            Engine.Frames(2);
            Assert.Contains("Showing keys with Left Ctrl held (as you hold it)", WindowWords);
            Assert.Equal(Settings.ColourOf(Status.Used), ColourOf("SpareKeys_Window", "F3"));
            Input.Release(KeyCode.LeftControl);

            // Escape closes the map. With the inventory shown afterwards, pressing Insert leaves
            // the map shut.
            Input.Press(KeyCode.Escape);
            Engine.Frames(2);
            Assert.False(KeyMapWindow.IsOpen);
            // Not over the inventory.
            InventoryGui.instance.Show(null);
            OpenMap();
            Assert.False(KeyMapWindow.IsOpen);
        }

        /// <summary>
        /// Draws the FOneButton setting's custom drawer through a Window, clicks its button, then
        /// switches the module off. The map closes, and the button's label says the module is off.
        /// </summary>
        [Fact]
        public void TheButtonInFOneOpensTheKeyMapAndSwitchingOffClosesIt()
        {
            Pack.NewWorld();
            ConfigEntry<bool> button = Setting<bool>("FOneButton");
            new GameObject("SettingsWindow").AddComponent<Window>();
            Window.Draw = () => ModuleSettings.HintsOf(button).CustomDrawer(button);
            Engine.Frame();
            IMGUI.Click("Show the key map");
            Engine.Frames(2);
            Assert.True(KeyMapWindow.IsOpen);

            Setting<bool>("Enabled").Value = false;
            Engine.Frame();
            Assert.False(KeyMapWindow.IsOpen);
            // Draw is cleared at the end, so the drawer doesn't keep running over a module that
            // later tests set up anew.
            Assert.True(IMGUI.Shows("Show the key map (Spare Keys is off)"));
            Window.Draw = null;
        }

        /// <summary>
        /// Runs in its own game with the Shortcuts plugin loaded. A console bind on F8 and
        /// Shortcuts keys on F7 and F6 all count as used. The game keys that Shortcuts turns into
        /// settings (F11, and F5 for the console) show as free once those settings point elsewhere.
        /// </summary>
        [Fact]
        public void OtherModsKeysAndConsoleBindsCountAndAKeyTwoUseAtOnceIsAClash() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(Shortcuts.Plugin));
            Pack.NewWorld();
            Terminal.m_binds[KeyCode.F8] = new List<string> { "god" };
            ConfigEntry<KeyboardShortcut> entry = ShortcutsKey("TakeScreenshotShortcut");
            entry.Value = new KeyboardShortcut(KeyCode.F7);
            ShortcutsKey("ToggleConsoleShortcut").Value = new KeyboardShortcut(KeyCode.F6);
            OpenMap();
            Assert.Equal(Settings.ColourOf(Status.Used), ColourOf("SpareKeys_Window", "F7"));
            Assert.Equal(Settings.ColourOf(Status.Used), ColourOf("SpareKeys_Window", "F8"));
            PointAt(Cap("SpareKeys_Window", "F7"));
            Assert.Contains("F7, nothing held: used. Shortcuts: TakeScreenshotShortcut", WindowWords);
            // The game's own keys that Shortcuts makes settings of are read from those: the game's F11 is gone with it.
            Assert.Contains("ComfyMods' Shortcuts is installed", Pack.LogSince(0));
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_Window", "F11"));
            // So is the game's Console button: with Shortcuts' console key moved, the game's F5 is gone with it.
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_Window", "F5"));

            // Off, the console's binds don't count.
            Setting<bool>("ConsoleBinds").Value = false;
            Engine.Seconds(1f);
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_Window", "F8"));

            // The other mod on Insert too: its when unknown, it works anywhere and clashes with the key map's key.
            entry.Value = new KeyboardShortcut(KeyCode.Insert);
            Engine.Seconds(1f);
            Assert.Equal(Settings.ColourOf(Status.Clash), ColourOf("SpareKeys_Window", "Ins"));
            // Taken as maybe, the clash only it could make is amber.
            Setting<UnknownRule>("UnknownWhen").Value = UnknownRule.Maybe;
            Engine.Seconds(1f);
            Assert.Equal(Settings.ColourOf(Status.MaybeClash), ColourOf("SpareKeys_Window", "Ins"));
            // Told it works only with the build menu open, where the key map's key never does, it is no clash.
            Setting<string>("WhensForOtherModsKeys").Value = "Shortcuts: TakeScreenshotShortcut = build menu";
            Engine.Seconds(1f);
            Assert.Equal(Settings.ColourOf(Status.Shared), ColourOf("SpareKeys_Window", "Ins"));
            Setting<SharedRule>("SharedKeys").Value = SharedRule.CountedAsClashes;
            Engine.Seconds(1f);
            Assert.Equal(Settings.ColourOf(Status.Clash), ColourOf("SpareKeys_Window", "Ins"));
        });

        /// <summary>
        /// LogClashesAtStart is set through the config text passed to Pack.Start. The expected log
        /// lists two clashes, one on L and one on Left Ctrl + Z, each with its two users joined by
        /// " · ".
        /// </summary>
        [Fact]
        public void AtTheStartTheClashesGoIntoTheLogWhenAskedFor() => Pack.InOwnGame(() =>
        {
            Pack.Start("[Spare Keys]\nLogClashesAtStart = true\n", typeof(Shortcuts.Plugin));
            Pack.NewWorld();
            Engine.Frames(2);
            string log = Pack.LogSince(0);
            Assert.Contains("2 clashes, as far as can be seen:\n  L: Shortcuts: DebugRemoveDropsShortcut · Outfitter: Window key", log);
            Assert.Contains("\n  Left Ctrl + Z: Shortcuts: DebugFlyShortcut (its Z may still fire) · Terraformer: Undo key", log);
            Engine.Frames(2);
            // After two more frames exactly one line still holds the summary phrase, so the clash
            // report is written once and not on every frame.
            Assert.Single(Pack.LogSince(0).Split('\n'), line => line.Contains("as far as can be seen"));
        });

        /// <summary>
        /// Reads Collector.Table directly rather than the picture. Under the default rule, a mod's
        /// plain F7 also counts as used with Ctrl held. Under GameAndLooseReadersOnly it drops to
        /// WithModifier under Ctrl but stays Used with no modifiers, while the game's F9 stays Used
        /// under Ctrl. Only PlainRule.Never turns F9 into WithModifier as well.
        /// </summary>
        [Fact]
        public void AModsPlainKeyCountsUnderModifiersAsThePlainKeyRuleSays() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(Shortcuts.Plugin));
            Pack.NewWorld();
            ShortcutsKey("TakeScreenshotShortcut").Value = new KeyboardShortcut(KeyCode.F7);
            OpenMap();
            int f7 = (int)KeyCode.F7;
            int[] ctrl = { (int)KeyCode.LeftControl };
            Assert.Equal(Status.Used, Collector.Table.StateOf(f7, ctrl).Status);
            Setting<PlainRule>("PlainKeyUnderModifiers").Value = PlainRule.GameAndLooseReadersOnly;
            Engine.Seconds(1f);
            Assert.Equal(Status.WithModifier, Collector.Table.StateOf(f7, ctrl).Status);
            Assert.Equal(Status.Used, Collector.Table.StateOf(f7, Combo.NoMods).Status);
            // The game's own keys still fire whatever else is held.
            Assert.Equal(Status.Used, Collector.Table.StateOf((int)KeyCode.F9, ctrl).Status);
            Setting<PlainRule>("PlainKeyUnderModifiers").Value = PlainRule.Never;
            Engine.Seconds(1f);
            Assert.Equal(Status.WithModifier, Collector.Table.StateOf((int)KeyCode.F9, ctrl).Status);
        });

        /// <summary>
        /// With Bindrune loaded, Insert opens Bindrune's window instead of the key map. The
        /// background code scan then reports one fixed key read, and after OpenKey moves to F7 the
        /// map shows Ins as Maybe used by Bindrune.
        /// </summary>
        [Fact]
        public void WithBindruneInstalledInsertIsLeftToItAndTheCodeScanFindsItsKey() => Pack.InOwnGame(() =>
        {
            Pack.Start(null, typeof(Bindrune.Plugin));
            Pack.NewWorld();
            OpenMap();
            Assert.False(KeyMapWindow.IsOpen);
            Assert.True(Bindrune.Plugin.WindowOpen);
            Assert.Contains("Bindrune is installed and uses Insert too: Spare Keys leaves Insert to it.", Pack.LogSince(0));

            // The code scan, started with the game, finds the Insert that Bindrune reads in its code, with no setting.
            for (int wait = 0; wait < 200 && !Pack.LogSince(0).Contains("fixed key reads found"); wait++)
            {
                System.Threading.Thread.Sleep(25);
                Engine.Frame();
            }
            Assert.Contains("[Info:Spare Keys] Read 5 mods' code in ", Pack.LogSince(0));
            Assert.Contains("ms: 1 fixed key reads found.", Pack.LogSince(0));
            Setting<KeyboardShortcut>("OpenKey").Value = new KeyboardShortcut(KeyCode.F7);
            Input.Press(KeyCode.F7);
            Engine.Frames(2);
            Assert.True(KeyMapWindow.IsOpen);
            Assert.Equal(Settings.ColourOf(Status.Maybe), ColourOf("SpareKeys_Window", "Ins"));
            PointAt(Cap("SpareKeys_Window", "Ins"));
            Assert.Contains("Insert, nothing held: maybe used. Bindrune", WindowWords);
        });

        /// <summary>
        /// Worked numbers on a 1920×1080 screen with a 400×300 panel. A window at x 100 and 600
        /// wide ends at 700, and the panel goes at 708, so the expected values imply an 8-pixel
        /// gap. A window at x 1300 puts the panel on its left at 1300 − 8 − 400 = 892.
        /// </summary>
        [Fact]
        public void APanelStandsBesideItsWindowWhereThereIsRoomAndNeverOverIt()
        {
            Vector2 screen = new Vector2(1920f, 1080f), size = new Vector2(400f, 300f);
            Rect window = new Rect(100f, 100f, 600f, 700f);
            Assert.Equal(new Vector2(708f, 100f), PanelPlace.Choose(size, window, new[] { window }, true, screen));
            Rect right = new Rect(1300f, 100f, 600f, 700f);
            Assert.Equal(new Vector2(892f, 100f), PanelPlace.Choose(size, right, new[] { right }, true, screen));
            // Without sides, below it; with no room below, above it.
            Assert.Equal(new Vector2(200f, 748f), PanelPlace.Choose(size, new Rect(100f, 100f, 600f, 700f - 60f), new List<Rect>(), false, screen));
            Rect low = new Rect(100f, 600f, 600f, 300f);
            Assert.Equal(new Vector2(200f, 292f), PanelPlace.Choose(size, low, new[] { low }, false, screen));
        }

        /// <summary>
        /// Never called at run time. It exists so the scan in the next test finds two F6 reads in
        /// this assembly's code.
        /// </summary>
        private static bool ReadsF6() => Input.GetKeyDown(KeyCode.F6) || Input.GetKey(KeyCode.F6);

        [Fact]
        public void AModsCodeIsReadForTheFixedKeysItAsksFor()
        {
            // Scans this test assembly's file. Of its F6 hits, exactly two must exist and exactly
            // one must count as held, and every hit's location must name ReadsF6.
            List<CodeHit> hits = CodeReader.Scan(typeof(SpareKeysTests).Assembly.Location);
            CodeHit[] f6 = hits.Where(hit => hit.Key == KeyCode.F6).ToArray();
            Assert.Equal(2, f6.Length);
            Assert.Single(f6, hit => hit.Held);
            Assert.All(f6, hit => Assert.Contains("ReadsF6", hit.Where));
        }

        /// <summary>
        /// Opens the configuration manager's window and clicks to set OpenKey. A picture panel then
        /// describes the key being picked. Switching PanelInFOne to List and opening the setting's
        /// own edit window shows the same panel as words, and closing that window removes it.
        /// </summary>
        [Fact]
        public void WhileASettingInFOneWaitsForAKeyAPanelBesideItShowsWhatIsFree() => Pack.InOwnGame(() =>
        {
            // Shudnal's configuration manager installed before the pack, its window shown with F1.
            ConfigWindow.Open();
            var manager = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos[ConfigurationManager.ConfigurationManager.Guid].Instance;
            ConfigEntry<KeyboardShortcut> openKey = Setting<KeyboardShortcut>("OpenKey");
            SettingFieldDrawer.ClickToSet(new SettingEntryBase(openKey, Pack.Plugin.Info.Metadata));
            Engine.Frames(2);
            string panel = Panel("SpareKeys_F1Panel");
            Assert.Contains("Picking a key for telsalix's QoL Pack: Key to open the key map (in the world; or Spare Keys' window), now Insert.", panel);
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_F1Panel", "F7"));

            // As a list of words, and in a setting's own window too.
            Setting<PanelKind>("PanelInFOne").Value = PanelKind.List;
            // Stops the first wait before the second one opens, so only the edit window's wait
            // drives the panel.
            SettingFieldDrawer.StopWaiting();
            manager.EditWindow.OpenToSet(new SettingEntryBase(openKey, Pack.Plugin.Info.Metadata));
            Engine.Frames(2);
            Assert.Contains("Free: ", Panel("SpareKeys_F1Panel"));

            manager.EditWindow.Close();
            Engine.Frame();
            Assert.Null(Panel("SpareKeys_F1Panel"));
        });

        /// <summary>
        /// Builds a minimal controls page by hand: a KeyboardMouseSettings with an inactive bind
        /// dialog and a Crouch key setting. No panel is shown until OpenBindDialog, and the panel
        /// names the binding and its current key.
        /// </summary>
        [Fact]
        public void WhileTheGamesControlsWaitForAKeyAPanelShowsWhatIsFree()
        {
            Pack.NewWorld();
            GameObject page = new GameObject("KeyboardMouseSettings", typeof(RectTransform));
            var settings = page.AddComponent<Valheim.SettingsGui.KeyboardMouseSettings>();
            settings.m_bindDialog = new GameObject("BindDialog", typeof(RectTransform));
            settings.m_bindDialog.transform.SetParent(page.transform, false);
            settings.m_bindDialog.SetActive(false);
            var crouch = new GameObject("Crouch", typeof(RectTransform)).AddComponent<Valheim.SettingsGui.KeySetting>();
            crouch.m_keyName = "Crouch";
            Engine.Frame();
            Assert.Null(Panel("SpareKeys_ControlsPanel"));

            settings.OpenBindDialog(crouch);
            Engine.Frames(2);
            Assert.Contains("Binding Crouch", Panel("SpareKeys_ControlsPanel"));
            Assert.Contains("now Left Ctrl.", Panel("SpareKeys_ControlsPanel"));
            Assert.Equal(Settings.ColourOf(Status.Free), ColourOf("SpareKeys_ControlsPanel", "F7"));

            // Closing the dialog hides the panel again after one frame.
            settings.CloseBindDialog();
            Engine.Frame();
            Assert.Null(Panel("SpareKeys_ControlsPanel"));
        }

        /// <summary>
        /// With the hoe held, the hint panel starts with the tool's keybindings and then lists the
        /// general ones, parented under the HUD's root. The HintsHoe switch removes the panel, and
        /// HintGeneral.OwnPanel splits the general keys into a second panel placed lower.
        /// </summary>
        [Fact]
        public void TheToolInHandShowsThePacksKeysForItUnderTheStatusEffects()
        {
            Holding("Hoe");
            string panel = Panel();
            Assert.StartsWith("Hoe keybindings", panel);
            Assert.Contains("Hold + wheel: the tool's size", panel);
            Assert.Contains("General keybindings | ", panel);
            Assert.Contains("Insert | Open the key map", panel);
            Assert.Equal(Hud.instance.m_rootObject.transform, Named("SpareKeys_KeyHintsPanel").transform.parent);

            // The hoe's switch off: nothing for it.
            Setting<bool>("HintsHoe").Value = false;
            Engine.Seconds(1f);
            Assert.Null(Panel());
            Setting<bool>("HintsHoe").Value = true;

            // The general keybindings in a panel of their own, under the tool's.
            Setting<HintGeneral>("HintsGeneralKeys").Value = HintGeneral.OwnPanel;
            Engine.Seconds(1f);
            Assert.DoesNotContain("Open the key map", Panel());
            Assert.Contains("Open the key map", Panel("SpareKeys_GeneralKeysPanel"));
            Assert.True(Named("SpareKeys_GeneralKeysPanel").transform.localPosition.y < Named("SpareKeys_KeyHintsPanel").transform.localPosition.y);

            // In the game's own hints' look: a line above them, and no panel.
            Setting<HintLook>("KeyHints").Value = HintLook.InTheGamesHints;
            Engine.Seconds(1f);
            Assert.Null(Panel());
            GameObject line = Named("SpareKeys_GameHintsLine");
            Assert.True(line.activeInHierarchy);
            Assert.Equal(KeyHints.instance.transform, line.transform.parent);
            Assert.Contains("Hold + wheel: the tool's size", string.Join(" | ", line.GetComponentsInChildren<TMPro.TMP_Text>().Select(text => text.text)));
            // With the game's own key hints off, the line hides with them.
            PlatformPrefs.SetInt("KeyHints", 0);
            Engine.Seconds(1.5f);
            Assert.False(line.activeInHierarchy);
        }

        /// <summary>
        /// Clicks the general keybinding's row in the HintsGeneralLeftOut drawer. The label starts
        /// with a space, as the drawer prints it. The setting then stores "Module: SettingKey", and
        /// the panel drops only that line.
        /// </summary>
        [Fact]
        public void AGeneralKeybindingUntickedInFOneIsLeftOut()
        {
            Holding("Hoe");
            ConfigEntry<string> leftOut = Setting<string>("HintsGeneralLeftOut");
            new GameObject("SettingsWindow").AddComponent<Window>();
            Window.Draw = () => ModuleSettings.HintsOf(leftOut).CustomDrawer(leftOut);
            Engine.Frame();
            IMGUI.Click(" Spare Keys: Open the key map (Insert)");
            Engine.Seconds(1f);
            Window.Draw = null;
            Assert.Equal("Spare Keys: OpenKey", leftOut.Value);
            Assert.DoesNotContain("Open the key map", Panel());
            Assert.Contains("Hide or show the key hints", Panel());
        }

        /// <summary>
        /// Shift + / toggles HintsHiddenByKey and says so on the message HUD, whose lines are
        /// compared with newlines turned into spaces. Pressing / again while Shift is still held
        /// shows the hints again.
        /// </summary>
        [Fact]
        public void TheHideKeysHideAndShowTheHintsAndSaySo()
        {
            Holding("Hoe");
            Input.Hold(KeyCode.LeftShift);
            Input.Press(KeyCode.Slash);
            Engine.Frames(2);
            Assert.True(Setting<bool>("HintsHiddenByKey").Value);
            Assert.Null(Panel());
            Assert.Contains("Key hints hidden: Shift + / shows them again", MessageHud.instance.m_shown.Select(line => line.Replace("\n", " ")));
            Input.Press(KeyCode.Slash);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftShift);
            Assert.False(Setting<bool>("HintsHiddenByKey").Value);
            Assert.NotNull(Panel());

            // The general keybindings' key hides only them.
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.Slash);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(Setting<bool>("HintsGeneralHiddenByKey").Value);
            Assert.DoesNotContain("Open the key map", Panel());
            Assert.Contains("Hold + wheel: the tool's size", Panel());

            // The keys mean nothing over the inventory, or with Ctrl held too.
            InventoryGui.instance.Show(null);
            Input.Hold(KeyCode.LeftAlt);
            Input.Press(KeyCode.Slash);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Assert.True(Setting<bool>("HintsGeneralHiddenByKey").Value);
            InventoryGui.instance.Hide();
            Input.Hold(KeyCode.LeftAlt);
            Input.Hold(KeyCode.LeftControl);
            Input.Press(KeyCode.Slash);
            Engine.Frames(2);
            Input.Release(KeyCode.LeftAlt);
            Input.Release(KeyCode.LeftControl);
            Assert.True(Setting<bool>("HintsGeneralHiddenByKey").Value);
            // Changing what the general keybindings show brings them back.
            Setting<HintGeneral>("HintsGeneralKeys").Value = HintGeneral.OwnPanel;
            Assert.False(Setting<bool>("HintsGeneralHiddenByKey").Value);
        }
    }
}
