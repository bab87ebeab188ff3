/*
 * Keeps a table of the game's named buttons and a list of keys the game checks directly, and turns
 * them into Use records. The type initializer fills the table through B, which stores each
 * button's description, Place, "when" text and default input path under its name. FromButton turns
 * a button and a bound path into a Use through KeyCatalog, and Template does the same with no key
 * set. For a name missing from the table, both fall back to the raw name and Place.Anywhere.
 * FixedKeys builds a fresh list of hard-coded keys on each call, leaving some out when
 * shortcutsMod is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpareKeys
{
    // The game's own buttons, and the keys it checks directly.

    internal static class GameKeys
    {
        /// <summary>
        /// Used as the Owner of every Use built here.
        /// </summary>
        internal const string Name = "Valheim";
        internal const string UseButton = "Use";

        /// <summary>
        /// Keyed by the game's button name with ordinal, case-sensitive matching, so "use" does not
        /// find "Use". Filled once by the static constructor and only read after that.
        /// </summary>
        private static readonly Dictionary<string, Button> buttons =
            new Dictionary<string, Button>(StringComparer.Ordinal);

        /// <summary>
        /// Runs before the first use of any member, so the table is full before ActionName,
        /// Defaults, FromButton or Template read it.
        /// </summary>
        static GameKeys()
        {
            // Single-item arrays passed to With, for buttons that depend on what the player is
            // holding.
            string[] buildTool = { "a build tool" };
            string[] notBuildTool = { "anything but a build tool" };
            Place world = Place.World;
            // Places shared by several buttons below, built once and passed to each B call that
            // needs them.
            Place moving = Place.World.Also(Where.Inventory, null).Also(Where.Map, null);
            Place useHere = new Place(Where.World, "walking about", notBuildTool, new[] { "anything you can use" });
            Place walkOrBuild = new Place(new[] {
                new KeyScreen(Where.World, "walking about"),
                new KeyScreen(Where.World, "the build menu") });

            // BUTTON NAME          WHAT IS IT?                              WHERE IS IT?                 DEFAULT KEY       WHEN ELSE
            B("Attack",             "Attack",                                Place.Walking,                      "<Mouse>/leftButton", "places a piece with a build tool");
            // Several buttons share a default key, such as Block, BuildMenu and
            // RadialSecondaryInteract on the right mouse button. This is allowed because the table
            // is keyed by button name, not by key.
            B("SecondaryAttack",    "Secondary attack",                      Place.Walking.With("anything but a build tool"), "<Mouse>/middleButton");
            B("Block",              "Block",                                 Place.Walking.With("anything but a build tool"), "<Mouse>/rightButton");

            // Registered under the UseButton constant, so code that looks the button up through
            // the constant gets this entry.
            B(UseButton,            "Use; with the inventory open, close it", useHere.Or(Place.Inventory), "<Keyboard>/E");

            B("Hide",               "Hide or show your weapon",              world,                               "<Keyboard>/R");
            B("Jump",               "Jump",                                  moving,                              "<Keyboard>/Space");
            B("Crouch",             "Crouch",                                Place.World.Also(Where.Map).With("anything but a build tool"), "<Keyboard>/LeftCtrl");
            // An empty default path means the button has no key out of the box; Defaults still
            // returns it with "".
            B("AltDodge",           "Dodge",                                 Place.Walking,                        "");
            B("Run",                "Run",                                   moving,                              "<Keyboard>/LeftShift");
            B("ToggleWalk",         "Walk",                                  walkOrBuild,                         "<Keyboard>/C");
            B("AutoRun",            "Auto-run",                              moving.With("anything but a build tool"), "<Keyboard>/Q");
            B("Sit",                "Sit",                                   walkOrBuild,                         "<Keyboard>/X");
            B("GP",                 "Guardian power",                        Place.Walking,                       "<Keyboard>/F");
            // Shares LeftShift with Run; the description covers three uses of the same button.
            B("AltPlace",           "Place without snapping, and Shift + E, and craft several", Place.World.Also(Where.Inventory), "<Keyboard>/LeftShift");
            B("Forward",            "Move forward",                          moving,                              "<Keyboard>/W");
            B("Left",               "Move left",                             moving,                              "<Keyboard>/A");
            B("Backward",           "Move backward",                         moving,                              "<Keyboard>/S");
            B("Right",              "Move right",                            moving,                              "<Keyboard>/D");
            B("Inventory",          "Inventory",                             Place.Walking.Or(Place.Inventory),   "<Keyboard>/Tab");
            B("Map",                "Map",                                   Place.World.Or(Place.Map),           "<Keyboard>/M");
            // The note is put before the place's words in When, giving "the map and the minimap, "
            // followed by Place.Words.
            B("MapZoomOut",         "Map zoom out",                          Place.World.Or(Place.Map), "<Keyboard>/Comma", "the map and the minimap");
            B("MapZoomIn",          "Map zoom in",                           Place.World.Or(Place.Map), "<Keyboard>/Period", "the map and the minimap");
            B("Escape",             "Menu, and close a window",              Place.Anywhere,                        "<Keyboard>/Escape");

            // Three alternatives joined with Or: the build menu over the world with a build tool,
            // no build menu with the hammer or another mod's tool, or the settings window.
            Place worldTabs = Place.OverWorld("the build menu").With(buildTool)
                .Or(Place.NoBuildMenu.With("the hammer", "another mod's build tool"))
                .Or(new Place(Where.Menu, "the settings window"));

            // Defaults to Q and E, which AutoRun and Use also default to.
            B("TabLeft",            "Build menu: previous tab; previous snap point", worldTabs, "<Keyboard>/Q");
            B("TabRight",           "Build menu: next tab; next snap point", worldTabs,           "<Keyboard>/E");
            B("BuildMenu",          "Build menu",                            walkOrBuild.With(buildTool),         "<Mouse>/rightButton");
            B("Remove",             "Remove a piece",                        Place.NoBuildMenu.With(buildTool),   "<Mouse>/middleButton");

            B("AutoPickup",         "Auto pickup on or off",                 world,                               "<Keyboard>/V");
            B("ScrollChatUp",       "Scroll the chat up",                    Place.Typing,                        "<Keyboard>/PageUp");
            B("ScrollChatDown",     "Scroll the chat down",                  Place.Typing,                        "<Keyboard>/PageDown");
            B("ChatUp",             "Chat history, back",                    Place.Typing,                        "<Keyboard>/UpArrow");
            B("ChatDown",           "Chat history, forward",                 Place.Typing,                        "<Keyboard>/DownArrow");
            B("Console",            "Console (when it's enabled)",           Place.Anywhere,                          "<Keyboard>/F5");

            B("OpenRadial",         "Radial menu",                           Place.NoBuildMenu,              "<Keyboard>/G");
            B("OpenEmote",          "Emotes",                                Place.NoBuildMenu,              "<Keyboard>/T");
            B("RadialSecondaryInteract", "Radial menu: throw or back",       Place.OverWorld("the radial menu"), "<Mouse>/rightButton");

            // Makes Hotbar1Alt to Hotbar8Alt, each with no default key.
            for (int i = 1; i <= 8; i++)
                B("Hotbar" + i + "Alt", "Hotbar " + i + " (second key)", world, "");

            B("Chat",               "Chat",                                  Place.NoBuildMenu.Or(Place.Map), "<Keyboard>/Enter");

            // Makes Hotbar1 to Hotbar8. For example, i = 3 gives "Hotbar3" with the path
            // "<Keyboard>/3".
            for (int i = 1; i <= 8; i++)
                B("Hotbar" + i, "Hotbar " + i, world, $"<Keyboard>/{i}");
        }

        /// <summary>
        /// Adds or replaces one table entry. A repeated name overwrites the earlier entry, so the
        /// last call for a name wins.
        /// </summary>
        static void B(string name, string what, Place place, string key, string note = null)
        {
            // With no note, When is just the place's words. With a note, Attack gets "places a
            // piece with a build tool, " followed by Place.Walking's words.
            string when = string.IsNullOrEmpty(note) ? place.Words : note + ", " + place.Words;
            buttons[name] = new Button { What = what, Place = place, When = when, DefaultPath = key };
        }

        /// <summary>
        /// One table row; every field is set by B and not changed afterwards.
        /// </summary>
        private sealed class Button
        {
            internal string What;
            internal Place Place;
            internal string When;
            /// <summary>
            /// An input path string such as "&lt;Keyboard&gt;/E", or "" for no default key.
            /// </summary>
            internal string DefaultPath;
        }

        // ---- queries -------------------------------------------------------

        internal static bool Skipped(string button)
        {
            // Names that no Use is made for: anything starting with "Mouse", plus five exact
            // names. FromButton and Template return null for them.
            return button.StartsWith("Mouse", StringComparison.Ordinal)
                || button == "HotbarUse"
                || button == "Tab" || button == "LShift"
                || button == "CamZoomIn" || button == "CamZoomOut";
        }

        internal static string ActionName(string button)
        {
            // Returns null for a null or empty name, the table's description for a known name, and
            // the name itself for an unknown one.
            if (string.IsNullOrEmpty(button)) return null;
            return buttons.TryGetValue(button, out Button b) ? b.What : button;
        }

        internal static IEnumerable<KeyValuePair<string, string>> Defaults()
        {
            // Yields every table entry, including the ones whose default path is "".
            foreach (var b in buttons) yield return new KeyValuePair<string, string>(b.Key, b.Value.DefaultPath);
        }

        internal static Use FromButton(string name, string path)
        {
            // Rejects a missing name, any name containing '!', and skipped names before the path
            // is looked at.
            if (string.IsNullOrEmpty(name) || name.IndexOf('!') >= 0 || Skipped(name)) return null;
            // A negative id means KeyCatalog does not know the path, so no Use is made.
            int main = KeyCatalog.IdOfPath(path);
            if (main < 0) return null;

            // The result is ignored. b stays null for an unknown name, and each b?. below falls
            // back to the raw name, Place.Anywhere and "".
            buttons.TryGetValue(name, out Button b);
            // Known records whether the button was in the table. Kind marks this as a named game
            // button, unlike the GameFixed keys from Fixed.
            var u = new Use
            {
                OwnerId = "valheim", Owner = Name, Group = "valheim",
                What = b?.What ?? name,
                Section = "Controls", Detail = name,
                Combo = new Combo(main),
                Place = b?.Place ?? Place.Anywhere,
                When = b?.When ?? "",
                Known = b != null, Kind = UseKind.GameButton, Loose = true
            };
            return u;
        }

        // The same button with nothing on it, to be filled in by hand.
        internal static Use Template(string name)
        {
            // Same checks as FromButton but with no path, so a known or unknown name always gives
            // a Use unless it is rejected here.
            if (string.IsNullOrEmpty(name) || name.IndexOf('!') >= 0 || Skipped(name)) return null;
            buttons.TryGetValue(name, out Button b);
            // Matches FromButton field for field except that Combo is Combo.None, leaving the key
            // for the user to set.
            var u = new Use
            {
                OwnerId = "valheim", Owner = Name, Group = "valheim",
                What = b?.What ?? name,
                Section = "Controls", Detail = name,
                Combo = Combo.None,
                Place = b?.Place ?? Place.Anywhere,
                When = b?.When ?? "",
                Known = b != null, Kind = UseKind.GameButton, Loose = true
            };
            return u;
        }

        // Keys the game checks directly, which are not buttons.
        private static Use Fixed(KeyCode key, string what, Place place, string source,
                                 KeyCode[] mods = null, bool held = false, bool debug = false)
        {
            // Each key and modifier is stored by its KeyCode's int value; with no mods, the
            // modifier list passed to Combo is null.
            return new Use
            {
                OwnerId = "valheim", Owner = Name, Group = "valheim",
                What = what, Section = "Fixed keys", Detail = source,
                Combo = new Combo((int)key, mods == null ? null : Array.ConvertAll(mods, m => (int)m)),
                Place = place,
                When = (debug ? "debug mode with cheats, " : held ? "held, " : "") + place.Words,
                Known = true, Kind = UseKind.GameFixed, Loose = true, Held = held, DebugMode = debug
            };
        }

        /// <summary>
        /// Returns a new list on each call, and the caller owns it. The same key can appear more
        /// than once in different places, such as Return for the split window, a pop-up and the
        /// main menu.
        /// </summary>
        internal static List<Use> FixedKeys(bool shortcutsMod)
        {
            // Modifier lists for Fixed; each call converts them into a separate int array.
            KeyCode[] withCtrl = { KeyCode.LeftControl };
            KeyCode[] withShift = { KeyCode.LeftShift };

            var list = new List<Use>();
            Place window = Place.OverInventory("the split window");
            Place radial = Place.OverWorld("the radial menu");
            Place overWorld = Place.World;

            // When shortcutsMod is true, the F1, F2, F3 and F11 keys and the Z, B, K and L debug
            // keys are left out. Everything below is always added.
            if (!shortcutsMod)
            {
                list.Add(Fixed(KeyCode.F1, "Free or capture the mouse", Place.Anywhere, "GameCamera.UpdateMouseCapture", withCtrl));
                list.Add(Fixed(KeyCode.F2, "Network panel", Place.Anywhere, "ConnectPanel.Update"));
                list.Add(Fixed(KeyCode.F3, "Hide the HUD", Place.Anywhere, "Hud.Update", withCtrl));
                list.Add(Fixed(KeyCode.F11, "Screenshot", Place.Anywhere, "GameCamera.LateUpdate"));

                // Positional arguments: no mods, held false, debug true. Because debug is checked
                // first in Fixed, When starts with "debug mode with cheats, ".
                list.Add(Fixed(KeyCode.Z, "Fly", overWorld, "Player.Update", null, false, true));
                list.Add(Fixed(KeyCode.B, "No building cost", overWorld, "Player.Update", null, false, true));
                list.Add(Fixed(KeyCode.K, "Kill nearby enemies", overWorld, "Player.Update", null, false, true));
                list.Add(Fixed(KeyCode.L, "Remove nearby drops", overWorld, "Player.Update", null, false, true));
            }

            list.Add(Fixed(KeyCode.F9, "Change the gamepad layout", Place.Anywhere, "KeyHints.Update"));
            // Held is true, so When starts with "held, " before the place's words.
            list.Add(Fixed(KeyCode.F, "Search the build menu",
                Place.OverWorld("the build menu").With("a build tool"), "BuildUi", null, true));

            // Adds four entries, one for each Shift and Control key, all held and all over an item
            // in the inventory.
            foreach (KeyCode mod in new[] { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl })
                list.Add(Fixed(mod, "With a click: split or move a stack",
                    Place.Inventory.At("an item"), "InventoryGrid.OnLeftDown", null, true));

            // Typing the amount in the split window, and the arrows
            for (int d = 0; d <= 9; d++)
            {
                // Relies on Unity's KeyCode values for Alpha0 to Alpha9 and Keypad0 to Keypad9
                // being consecutive, so d = 5 gives Alpha5 and Keypad5. The loop adds 20 entries.
                list.Add(Fixed(KeyCode.Alpha0 + d, "Type an amount", window, "InventoryGui.UpdateSplitDialog"));
                list.Add(Fixed(KeyCode.Keypad0 + d, "Type an amount", window, "InventoryGui.UpdateSplitDialog"));
            }
            // Return and KeypadEnter get "OK", and the two arrows get "Change the amount".
            foreach (KeyCode k in new[] { KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.Return, KeyCode.KeypadEnter })
                list.Add(Fixed(k, k == KeyCode.Return || k == KeyCode.KeypadEnter ? "OK" : "Change the amount",
                    window, "InventoryGui.UpdateSplitDialog"));

            // A held modifier in the radial menu; it uses LeftShift only.
            list.Add(Fixed(KeyCode.LeftShift, "With a right-click: throw from the radial menu", radial, "RadialConfigHelper", null, true));
            list.Add(Fixed(KeyCode.BackQuote, "Close the radial menu", radial, "RadialConfigHelper"));
            list.Add(Fixed(KeyCode.Tab, "Complete a command", Place.Typing, "Terminal.UpdateInput"));

            // Place.Window builds the place for a pop-up; the same Return key is listed again for
            // the split window and the main menu.
            list.Add(Fixed(KeyCode.Return, "OK in a pop-up", Place.Window("a pop-up"), "UIGamePad"));

            list.Add(Fixed(KeyCode.J, "Copy the join code",
                new Place(Where.Menu, "the pause menu"), "JoinCode.Update"));

            // Server list
            Place serverList = new Place(Where.Menu, "the server list");
            Place mainMenu = new Place(Where.Menu, "the main menu");
            list.Add(Fixed(KeyCode.R, "Refresh the server list", serverList, "ServerListGui"));
            list.Add(Fixed(KeyCode.W, "Move a favorite server up", serverList, "ServerListGui"));
            list.Add(Fixed(KeyCode.S, "Move a favorite server down", serverList, "ServerListGui"));

            // Main menu and lists
            list.Add(Fixed(KeyCode.UpArrow, "Select in a list", Place.Menu, "FejdStartup, ServerListGui, ManageSavesMenu"));
            list.Add(Fixed(KeyCode.DownArrow, "Select in a list", Place.Menu, "FejdStartup, ServerListGui, ManageSavesMenu"));
            // Left and right only in the main menu, while up and down above apply to Place.Menu as
            // a whole.
            list.Add(Fixed(KeyCode.LeftArrow, "Select in a list", mainMenu, "ManageSavesMenu, UIGamePad"));
            list.Add(Fixed(KeyCode.RightArrow, "Select in a list", mainMenu, "ManageSavesMenu, UIGamePad"));
            list.Add(Fixed(KeyCode.Return, "Select", mainMenu, "FejdStartup"));
            list.Add(Fixed(KeyCode.N, "New character", mainMenu, "UIGamePad"));
            list.Add(Fixed(KeyCode.Insert, "New world", mainMenu, "UIGamePad"));
            list.Add(Fixed(KeyCode.Home, "Add a server", mainMenu, "UIGamePad"));
            list.Add(Fixed(KeyCode.Tab, "Next tab", Place.Menu, "TabHandler"));

            // Loading screen
            Place loading = new Place(Where.Menu, "the loading screen");
            // The arrows appear again here with a different meaning, because the loading screen is
            // its own place.
            list.Add(Fixed(KeyCode.Space, "Next tip", loading, "Hud.UpdateShownTip"));
            list.Add(Fixed(KeyCode.LeftArrow, "Previous tip", loading, "Hud.UpdateShownTip"));
            list.Add(Fixed(KeyCode.RightArrow, "Next tip", loading, "Hud.UpdateShownTip"));

            // Debug keys
            list.Add(Fixed(KeyCode.LeftControl, "Fly down; with a middle-click on the map, teleport",
                overWorld.Also(Where.Map), "Character.UpdateDebugFly, Minimap", null, true, true));
            // Debug and held are both true. In Fixed the debug prefix wins, so When starts with
            // "debug mode with cheats, " and has no "held, ".
            list.Add(Fixed(KeyCode.C, "Time of day and field of view with the mouse",
                Place.Walking, "GameCamera", withShift, true, true));
            // Debug key with Shift as its modifier but not held.
            list.Add(Fixed(KeyCode.N, "Skip the music", Place.World, "MusicMan, MusicLocation",
                withShift, false, true));

            return list;
        }
    }
}
