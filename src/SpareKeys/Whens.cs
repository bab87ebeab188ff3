/*
 * Turns the written "when" of a key into Place values and back into words, and tells whether two
 * places could hold at once. Hand and target names each map to a set of kinds; HandsMeet and
 * TargetsMeet expand both sides through Kinds and test them in Share, where an unknown name
 * becomes "?" and meets anything. ReadList cuts a list into "mod: setting = when" lines, Read
 * splits a when into ways on "; or " and chains them, and ReadWay sorts each comma-separated part
 * into screens, hands and targets, filling in defaults. Words writes a place back so that ReadWay
 * reads it the same way, and Find picks the line for a setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpareKeys
{
    /// <summary>
    /// The things a key map or key hint waits for, and how they are read.
    ///
    /// A hand and a target are said as kinds, not as one target's name, because the
    /// same key means the same thing on every one of them: the key means "a container",
    /// not a single chest.
    /// </summary>
    internal static class Whens
    {
        // What a hand can be.
        internal const string Hammer = "the hammer";
        internal const string Hoe = "the hoe";
        internal const string Cultivator = "the cultivator";
        internal const string TerrainTool = "a terrain tool"; // the hoe or the cultivator
        internal const string BuildTool = "a build tool";
        internal const string OtherBuildTool = "another mod's build tool";
        internal const string NoBuildTool = "anything but a build tool";
        internal const string ServingTray = "the serving tray";
        internal const string Riding = "riding";
        internal const string OnFoot = "on foot";
        /// <summary>
        /// Keys are the names a when may use, matched without regard to case; values are the kinds
        /// Share compares. A wider name lists every kind it covers, so "a build tool" meets "the
        /// hammer" through "hammer", while "on foot" holds only the not-building kind and so never
        /// meets a build tool.
        /// </summary>
        private static readonly Dictionary<string, string[]> hands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Hammer, new[] { "hammer" } },
            { Hoe, new[] { "hoe" } },
            { Cultivator, new[] { "cultivator" } },
            { TerrainTool, new[] { "hoe", "cultivator" } },
            { ServingTray, new[] { "serving tray" } },
            { BuildTool, new[] { "hammer", "hoe", "cultivator", "serving tray", "other build tool" } },
            { OtherBuildTool, new[] { "other build tool" } },
            { NoBuildTool, new[] { NotBuilding, Riding } },
            { Riding, new[] { Riding } },
            { OnFoot, new[] { NotBuilding } },
        };

        internal const string Chest = "a chest";
        internal const string Cart = "a cart";
        internal const string ShipStorage = "a ship's storage";
        internal const string AnyContainer = "a container"; // the chest, the cart or the ship
        internal const string ArmourStand = "an armor stand";
        internal const string ItemStand = "an item stand";
        internal const string CraftingStation = "a crafting station";
        internal const string Smelter = "a smelter";
        internal const string HotTub = "the hot tub";
        internal const string Fire = "a fire";
        internal const string CookingStation = "a cooking station";
        internal const string Oven = "an oven";
        internal const string Fermenter = "a fermenter";
        internal const string ShieldGenerator = "a shield generator";
        internal const string Ballista = "a ballista";
        internal const string Beehive = "a beehive";
        internal const string SapCollector = "a sap collector";

        // Whole names of things a key lands on that have no listing of their own.
        internal const string Piece = "a piece";
        internal const string Usable = "anything you can use";
        internal const string NotContainer = "anything but a container";
        internal const string Item = "an item";
        internal const string Saddle = "a saddle";
        internal const string Egg = "an egg";
        internal const string WildCreature = "a wild creature";
        internal const string Nothing = "nothing";
        internal const string NotSaddle = "anything but a saddle";

        // How the game's own pieces and creatures divide into kinds.
        private static readonly string[] pieceKinds = new[] { "chest", "cart", "ship", "armor stand", "item stand", "crafting station", "smelter", "hot tub", "fire", "cooking station", "oven", "fermenter", "shield generator", "ballista", "beehive", "sap collector", "bed", "door", "portal", "sign", "ward", "other piece" };
        /// <summary>
        /// Every piece kind except "other piece", plus tames, saddles, pickables and items on the
        /// ground: 21 + 4 = 25 kinds.
        /// </summary>
        private static readonly string[] usableKinds = pieceKinds.Where(kind => kind != "other piece").Concat(new[] { "tame", "saddle", "pickable", "item on the ground" }).ToArray();
        /// <summary>
        /// Same scheme as hands, for what a key is aimed at. Some names cover more than their words
        /// suggest: "a cooking station" also covers ovens, so it meets "an oven", and "an egg" is
        /// read as any item on the ground. The broad names are built from the kind lists: "anything
        /// but a container" holds every piece and usable kind plus plant and item, minus chest,
        /// cart and ship; "nothing" maps to a kind of its own.
        /// </summary>
        private static readonly Dictionary<string, string[]> targets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Chest, new[] { "chest" } },
            { Cart, new[] { "cart" } },
            { ShipStorage, new[] { "ship" } },
            { AnyContainer, new[] { "chest", "cart", "ship" } },
            { ArmourStand, new[] { "armor stand" } },
            { ItemStand, new[] { "item stand" } },
            { CraftingStation, new[] { "crafting station" } },
            { Smelter, new[] { "smelter" } },
            { HotTub, new[] { "hot tub" } },
            { Fire, new[] { "fire" } },
            { CookingStation, new[] { "cooking station", "oven" } },
            { Oven, new[] { "oven" } },
            { Fermenter, new[] { "fermenter" } },
            { ShieldGenerator, new[] { "shield generator" } },
            { Ballista, new[] { "ballista" } },
            { Beehive, new[] { "beehive" } },
            { SapCollector, new[] { "sap collector" } },
            { "a bed", new[] { "bed" } },
            { "a door", new[] { "door" } },
            { "a portal", new[] { "portal" } },
            { "a sign", new[] { "sign" } },
            { "a ward", new[] { "ward" } },
            { "a tame", new[] { "tame" } },
            { "a plant", new[] { "plant" } },
            { "something to pick", new[] { "pickable" } },
            { "an item on the ground", new[] { "item on the ground" } },

            // The names a key lands on that no single listing covers whole.
            { Piece, pieceKinds },
            { Usable, usableKinds },
            { NotContainer, pieceKinds.Concat(usableKinds).Concat(new[] { "plant", "item" }).Where(kind => kind != "chest" && kind != "cart" && kind != "ship").Distinct().ToArray() },
            { Item, new[] { "item" } },
            { Saddle, new[] { "saddle" } },
            { Egg, new[] { "item on the ground" } },
            { WildCreature, new[] { "wild creature" } },
            { Nothing, new[] { Nothing } },
            { NotSaddle, pieceKinds.Concat(usableKinds).Concat(new[] { "plant", "item", "wild creature", Nothing }).Where(kind => kind != "saddle").Distinct().ToArray() },
        };

        // Target kinds known to meet one another, each pair in either order.
        private static readonly string[][] together = new[] { new[] { "tame", "item stand" } };

        /// <summary>
        /// The hand kind for holding no build tool, shared by "on foot" and "anything but a build
        /// tool".
        /// </summary>
        private const string NotBuilding = "no build tool";
        /// <summary>
        /// Same text as the "?" kind that Kinds gives a name outside the tables, which Share lets
        /// meet anything.
        /// </summary>
        private const string Unknown = "?";

        /// <summary>
        /// Things a screen can be narrowed to, as TryScreen assigns them: the chest and split
        /// window fall under the inventory; walking about and the build and radial menus fall under
        /// the world; the pop-up falls under windows; the main, pause, server list, loading and
        /// settings names fall under menus.
        /// </summary>
        internal const string ChestOpen = "a chest open";
        internal const string SplitWindow = "the split window";
        internal const string BuildMenu = "the build menu";
        internal const string WalkingAbout = "walking about";
        internal const string RadialMenu = "the radial menu";
        internal const string MainMenu = "the main menu";
        internal const string PauseMenu = "the pause menu";
        internal const string ServerList = "the server list";
        internal const string LoadingScreen = "the loading screen";
        internal const string SettingsWindow = "the settings window";
        internal const string Popup = "a pop-up";

        // Spellings that name the same thing as one of the set's own.
        private static readonly Dictionary<string, string> OldSpellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "armour stand", ArmourStand },
        };

        // A setting no key is read over.
        internal const string Unused = "unused";

        // The places other mods read their keys in, as a starting list.
        internal const string OtherMods = "planauthor.PlanBuild: Toggle = walking about/radial menu, hand another mod's build tool;planauthor.PlanBuild: Mirror = walking about/radial menu, hand another mod's build tool;planauthor.PlanBuild: ShiftModifier = walking about/radial menu, hand another mod's build tool;planauthor.PlanBuild: CtrlModifier = walking about/radial menu, hand another mod's build tool;planauthor.PlanBuild: AltModifier = walking about/radial menu, hand another mod's build tool;planauthor.PlanBuild: Blueprint Marketplace GUI toggle key = world | main menu | window PlanBuild's marketplace;plantauthor.PlantEasily: EnableModKey = world, hand the cultivator;plantauthor.PlantEasily: EnableSnappingKey = world, hand the cultivator;plantauthor.PlantEasily: ToggleAutoReplantKey = world, hand the cultivator;plantauthor.PlantEasily: IncreaseXKey = world, hand the cultivator;plantauthor.PlantEasily: IncreaseYKey = world, hand the cultivator;plantauthor.PlantEasily: DecreaseXKey = world, hand the cultivator;plantauthor.PlantEasily: DecreaseYKey = world, hand the cultivator;plantauthor.PlantEasily: KeyboardModifierKey = world, hand the cultivator;plantauthor.PlantEasily: GamepadModifierKey = world, hand the cultivator;plantauthor.PlantEasily: KeyboardHarvestModifierKey = world, at something to pick/a beehive;com.pinauthor.valheim.carturmappins: AutoPinningKey = world/inventory/map/menu;PowerAuthor.ForsakenPowersPlusRemastered: ForsakenPowerHotkey = anywhere;PowerAuthor.ForsakenPowersPlusRemastered: ResetPowerHotkey = anywhere;com.perfauthor.ValheimPerformanceOverhaul_WATER: Settings Menu Hotkey = anywhere;com.perfauthor.ValheimPerformanceOverhaul_WATER: Batch Hotkey = anywhere;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 1 = world;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 2 = world;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 3 = world;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 4 = world;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 5 = world;slotauthor.mods.equipmentandquickslots: Quick slot hotkey 6 = world;slotauthor.mods.equipmentandquickslots: Equipment Panel Drag Key = inventory;_uiauthor.ConfigurationManager: Show config manager = anywhere;_uiauthor.ConfigurationManager: Reset position and size = anywhere;_uiauthor.ConfigurationManager: Reset scale = anywhere;uiauthor.MyLittleUI: Link item modifier = inventory, over an item;uiauthor.MyLittleUI: Hold to inspect chat modifier = world";

        // Whether two hand lists could be held at once; an empty list asks for nothing.
        internal static bool HandsMeet(string[] a, string[] b)
        {
            // Example: "the hammer" against "a build tool" expands to {hammer} and the five
            // build-tool kinds, which overlap, so the result is true; "the hammer" against "on
            // foot" gives {hammer} and {no build tool}, so it is false. Hands skip the together
            // pairs.
            return a.Length == 0 || b.Length == 0 || Share(Kinds(hands, a), Kinds(hands, b), false);
        }

        // Whether two target lists could name the same thing; an empty list asks for
        // nothing, and a kind that could not be worked out still reaches.
        internal static bool TargetsMeet(string[] a, string[] b)
        {
            // Example: "a tame" against "an item stand" share no kind but form the one together
            // pair, so the result is true; "a chest" against "a cart" is false.
            return a.Length == 0 || b.Length == 0 || Share(Kinds(targets, a), Kinds(targets, b), true);
        }

        private static HashSet<string> Kinds(Dictionary<string, string[]> names, string[] list)
        {
            // Case-insensitive like the tables, so kinds from different names compare whatever
            // their case.
            HashSet<string> kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in list)
            {
                string[] more;
                // A listed name adds all of its kinds, and several names simply union: "the hoe"
                // and "the hammer" give {hoe, hammer}.
                if (names.TryGetValue(name, out more)) kinds.UnionWith(more);
                else kinds.Add("?"); // another mod's name, a hand or a target, that this does not know
            }
            return kinds;
        }

        // Whether two kind sets could be for the same thing: a "?" on either side
        // reaches. For targets, the pairs in together also meet.
        private static bool Share(HashSet<string> a, HashSet<string> b, bool objects)
        {
            // A "?" on either side returns true before any overlap test, so one unknown name makes
            // a list meet everything.
            if (a.Contains("?") || b.Contains("?") || a.Overlaps(b)) return true;
            // Checked only when objects is true; each pair counts whichever side holds which half.
            return objects && together.Any(pair => (a.Contains(pair[0]) && b.Contains(pair[1])) || (a.Contains(pair[1]) && b.Contains(pair[0])));
        }

        // Whether every hand asked for is a known build tool.
        internal static bool NeedsBuildTool(string[] hand)
        {
            // An empty hand list gives false, and so does any unknown name. Example: "a terrain
            // tool" expands to hoe and cultivator, both among the build tool's kinds, so the
            // result is true; "anything but a build tool" gives no build tool and riding, so it is
            // false.
            return hand.Length != 0 && Kinds(hands, hand).All(kind => kind != "?" && hands[BuildTool].Contains(kind, StringComparer.OrdinalIgnoreCase));
        }

        internal static IEnumerable<string> HandNames { get { return hands.Keys; } }
        internal static IEnumerable<string> TargetNames { get { return targets.Keys; } }

        // A place written as words, its ways joined by "; or ".
        internal static string Words(Place place)
        {
            // Each of the place's Ways is written by WayWords; Read splits on the same "; or " to
            // get the ways back.
            return string.Join("; or ", place.Ways.Select(WayWords));
        }

        private static string WayWords(Place place)
        {
            // The parts are joined with ", " at the end, which is the separator ReadWay splits on.
            List<string> phrases = new List<string>();

            // The world starts the phrase rather than joining the list.
            bool world = place.Screens.Any(screen => screen.Where == Where.World && (screen.Thing.Length == 0 || screen.Thing == WalkingAbout));
            // Once the plain world is present, every World screen is dropped here, the build and
            // radial menus included, and a single "in the world" leads the list instead.
            List<string> screens = place.Screens.Where(screen => !world || screen.Where != Where.World).Select(ScreenWords).ToList();
            if (world) screens.Insert(0, "in the world");
            // Screens that write the same words appear only once.
            screens = screens.Distinct().ToList();

            // The world on its own goes unsaid when a hand or a target is named.
            if (screens.Count != 1 || !world || (place.Hand.Length == 0 && place.Target.Length == 0))
            {
                // Example: a world-only way holding the hammer writes just "the hammer in hand",
                // which ReadWay reads back as the world because no screen is named.
                phrases.Add(string.Join(" or ", screens));
            }

            string[] target;
            if (place.Hand.Length != 0)
            {
                // When there is a target and the hand is only "anything but a build tool", the
                // hand is left out, since ReadWay supplies that hand itself for a world target
                // with nothing said of the hand.
                if (place.Target.Length == 0 || place.Hand.Length != 1 || place.Hand[0] != NoBuildTool)
                {
                    // Riding and on foot have their own phrases. The other hands are joined as "X
                    // or Y in hand" and written between "on foot" and "while riding".
                    string[] others = place.Hand.Where(name => !string.Equals(name, Riding, StringComparison.OrdinalIgnoreCase) && !string.Equals(name, OnFoot, StringComparison.OrdinalIgnoreCase)).ToArray();

                    if (place.Hand.Contains(OnFoot, StringComparer.OrdinalIgnoreCase)) phrases.Add(OnFoot);
                    if (others.Length != 0) phrases.Add(string.Join(" or ", others) + " in hand");
                    if (place.Hand.Contains(Riding, StringComparer.OrdinalIgnoreCase)) phrases.Add("while riding");
                }
            }

            // "anything but a saddle" goes unsaid while riding.
            target = place.Hand.Contains(Riding, StringComparer.OrdinalIgnoreCase) ? place.Target.Where(name => name != NotSaddle).ToArray() : place.Target;
            // ReadWay gives a riding way with no target NotSaddle, so leaving it out here reads
            // back the same; if it was the only target, no target phrase is written.
            if (target.Length != 0)
            {
                // "over" on a screen with a cursor, "at" out in the world.
                bool over = place.Screens.All(screen => screen.Where != Where.World && screen.Where != Where.Anywhere || (screen.Where == Where.World && (screen.Thing == BuildMenu || screen.Thing == RadialMenu)));

                // With no hand named, "anything in hand" is written so that ReadWay sets its free
                // flag on reading and does not add the default no-build-tool hand.
                if (place.Hand.Length == 0 && !over) phrases.Add("anything in hand");
                // "over" is chosen only when every screen has a cursor: the inventory, map,
                // window, menu or typing, or the world's build or radial menu. "anywhere" and the
                // plain world take "at". ReadWay sets its thrown flag on "over", which also stops
                // the default hand.
                phrases.Add((over ? "over " : "at ") + string.Join(" or ", target));
            }

            return string.Join(", ", phrases);
        }

        /// <summary>One screen, as reading words give it: "the inventory open" rather than "the inventory".</summary>
        internal static string ScreenWords(KeyScreen screen)
        {
            switch (screen.Where)
            {
                case Where.World:
                    // A world thing is written as open, so the build menu becomes "the build menu
                    // open"; no thing, or walking about, is just the world.
                    return screen.Thing.Length != 0 && screen.Thing != WalkingAbout ? screen.Thing + " open" : "in the world";
                case Where.Inventory:
                    return screen.Thing.Length != 0 ? screen.Thing : "the inventory open";
                case Where.Map:
                    return "the map open";
                case Where.Window:
                    // Window names that already end in "window", and the pop-up, are kept whole;
                    // any other name gets "window " in front, which TryScreen strips again on
                    // reading.
                    return screen.Thing.Length != 0 ? (screen.Thing.EndsWith("window", StringComparison.OrdinalIgnoreCase) || screen.Thing == Popup ? screen.Thing : "window " + screen.Thing) : "a window open";
                case Where.Menu:
                    return screen.Thing.Length != 0 ? screen.Thing : "a menu";
                case Where.Typing:
                    return "while typing";
                default:
                    // Anywhere, and any other Where value, is written as "anywhere".
                    return "anywhere";
            }
        }

        // Words written down, "; or " between the ways; null when any way names no place.
        internal static Place Read(string words, List<string> unknown = null)
        {
            // Blank or null words give null, as does any way that fails to parse, so one bad way
            // rejects the whole when.
            if (string.IsNullOrWhiteSpace(words)) return null;
            Place newer = null;
            // Ways are read last to first so each new Place can take the one built before as its
            // final argument. For "a; or b", b is built with null and then a with b, so the first
            // way written is the one returned.
            foreach (string way in words.Replace("; or ", "|").Split(new char[] { '|' }).Reverse())
            {
                Place parsed = ReadWay(way, unknown);
                if (parsed == null) return null;
                newer = new Place(parsed.Screens, parsed.Hand, parsed.Target, newer);
            }
            return newer;
        }

        private static Place ReadWay(string words, List<string> unknown)
        {
            // A blank way, such as text ending in "; or ", makes the whole Read fail.
            if (string.IsNullOrWhiteSpace(words)) return null;

            List<KeyScreen> screens = new List<KeyScreen>();
            List<string> hand = new List<string>();
            List<string> target = new List<string>();
            // Set by "anything in hand"; it adds no hand name and only stops the default hand
            // below.
            bool free = false;
            bool thrown = false; // "over" asked

            // Each comma-separated part is one phrase. item keeps the writer's case for names,
            // while low is used only to match the fixed phrases.
            foreach (string part in words.Split(new char[] { ',' }))
            {
                string item = part.Trim();
                if (item.Length == 0) continue;
                string low = item.ToLowerInvariant();

                // Order matters: "hand " and " in hand" are tested before "at " and "over ", and a
                // part that matches none of them is taken as screens. "hand the hoe" and "the hoe
                // in hand" both have their fixed words cut off by length, 5 and 8 characters.
                if (low == "anything in hand" || low == "hand anything") free = true;
                else if (low == "while riding" || low == Riding) hand.Add(Riding);
                else if (low == OnFoot) hand.Add(OnFoot);
                else if (low.StartsWith("hand ", StringComparison.Ordinal))
                    hand.AddRange(Alternatives(item.Substring(5)).Select(name => Known(hands, name, unknown)));
                else if (low.EndsWith(" in hand", StringComparison.Ordinal))
                    hand.AddRange(Alternatives(item.Substring(0, item.Length - 8)).Select(name => Known(hands, name, unknown)));
                else if (low.StartsWith("at ", StringComparison.Ordinal) || low.StartsWith("over ", StringComparison.Ordinal))
                {
                    thrown |= low.StartsWith("over ", StringComparison.Ordinal);
                    // Everything after the first space is the target list, so "at a chest or a
                    // cart" yields "a chest" and "a cart", each mapped to its table name by Known.
                    target.AddRange(Alternatives(item.Substring(item.IndexOf(' ') + 1)).Select(name => Known(targets, name, unknown)));
                }
                else
                {
                    foreach (string name in Alternatives(item))
                    {
                        KeyScreen screen;
                        // Unknown hands and targets are kept, but an unknown screen fails the
                        // whole way and is recorded.
                        if (!TryScreen(name, out screen)) { unknown?.Add(name); return null; }
                        screens.Add(screen);
                    }
                }
            }

            // A place with a hand or a target but no screen is in the world.
            if (screens.Count == 0)
            {
                if (hand.Count == 0 && target.Count == 0) return null;
                // A KeyScreen with no thing is the plain world, which WayWords writes as "in the
                // world".
                screens.Add(new KeyScreen(Where.World, null));
            }

            // A riding way with no target is aimed at anything but a saddle; WayWords drops this
            // again when writing.
            if (hand.Contains(Riding) && target.Count == 0) target.Add(NotSaddle);

            // A target out in the world, with nothing said of the hand, is met with
            // anything but a build tool in hand.
            if (target.Count > 0 && hand.Count == 0 && !free && !thrown)
            {
                // Only when every screen is the world without the build or radial menu: "at a
                // chest" becomes the world, anything but a build tool in hand, and a chest as
                // target.
                if (screens.All(screen => screen.Where == Where.World && screen.Thing != BuildMenu && screen.Thing != RadialMenu))
                {
                    hand.Add(NoBuildTool);
                }
            }

            // A single way with no next one; Read links the ways together.
            return new Place(screens, hand, target, null);
        }

        // The names "/" or " or " keeps apart.
        private static IEnumerable<string> Alternatives(string text)
        {
            // Example: "a chest or a cart/a ship" gives "a chest", "a cart" and "a ship", and
            // empty pieces are dropped. Only a lowercase " or " splits.
            return text.Replace(" or ", "/").Split(new char[] { '/' }).Select(each => each.Trim()).Where(each => each.Length > 0);
        }

        internal static List<Line> ReadList(string text, List<string> problems = null)
        {
            // Lines that fail are left out and described in problems when that list is given; the
            // rest are kept in text order.
            List<Line> parsed = new List<Line>();

            // "; or " is kept whole, as Words lets a place read two ways; a ';' on
            // its own splits lines.
            foreach (string part in (text ?? string.Empty).Replace("; or ", "|").Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string whole = part.Trim();
                if (whole.Length == 0) continue;
                // The mod ends at the first ": " and the when starts after the last '=', so a
                // setting may contain '=' but a when may not. Example: "uiauthor.MyLittleUI: Link
                // item modifier = inventory, over an item" gives the mod "uiauthor.MyLittleUI",
                // the setting "Link item modifier" and the when "inventory, over an item".
                int at = whole.IndexOf(": ", StringComparison.Ordinal);
                int equals = whole.LastIndexOf('=');
                if (at <= 0 || equals <= at + 1) { problems?.Add("\"" + whole + "\": not \"mod: setting = when\""); continue; }

                string mod = whole.Substring(0, at).Trim();
                // Starts just after the colon; Trim removes the space that followed it.
                string setting = whole.Substring(at + 1, equals - at - 1).Trim();
                // Any "; or " in the line is now "|", which Read splits on just as it would the
                // longer form.
                string words = whole.Substring(equals + 1).Trim();

                // "unused" is a setting no key is read over, kept without a place.
                if (mod.Length > 0 && setting.Length > 0 && string.Equals(words, Unused, StringComparison.OrdinalIgnoreCase))
                {
                    // Text keeps the word as written, and Place stays null.
                    parsed.Add(new Line { Mod = mod, Setting = setting, Place = null, Text = words });
                    continue;
                }
                List<string> unknown = new List<string>();
                Place when = Read(words, unknown);
                if (when == null || mod.Length == 0 || setting.Length == 0)
                {
                    // Only the first unknown name is quoted; a line with none failed for another
                    // reason, such as an empty mod or setting or a when with no parts.
                    problems?.Add("\"" + whole + "\": " + (unknown.Count != 0 ? "\"" + unknown[0] + "\" isn't a place it knows" : "no when"));
                    continue;
                }

                // A hand or target name the set does not know is still kept, and named.
                if (unknown.Count != 0) problems?.Add("\"" + whole + "\": " + string.Join(", ", unknown.Select(name => "\"" + name + "\"")) + " not a name it knows: kept, and taken to meet every other, as a when not known is");
                // Text keeps the when as written, beside its parsed Place.
                parsed.Add(new Line { Mod = mod, Setting = setting, Place = when, Text = words });
            }
            return parsed;
        }

        private static bool TryScreen(string words, out KeyScreen screen)
        {
            // Articles are stripped first, so "the map" and "a window" match as "map" and
            // "window".
            string name = Bare(words);
            string low = name.ToLowerInvariant();
            switch (low)
            {
                case "window":
                case "window open":
                case "any window":
                    screen = new KeyScreen(Where.Window, null);
                    return true;
                default:
                    if (low.StartsWith("window ", StringComparison.Ordinal))
                    {
                        // Seven characters cut off "window "; the rest is the thing, and an empty
                        // rest fails.
                        screen = new KeyScreen(Where.Window, name.Substring(7).Trim());
                        return screen.Thing.Length > 0;
                    }
                    switch (low)
                    {
                        case "anywhere":
                            screen = new KeyScreen(Where.Anywhere, null);
                            return true;
                        case "world":
                        case "in the world":
                            screen = new KeyScreen(Where.World, null);
                            return true;
                        case "world, no menu":
                        case WalkingAbout:
                            screen = new KeyScreen(Where.World, WalkingAbout);
                            return true;
                        case "inventory":
                        case "inventory open":
                            screen = new KeyScreen(Where.Inventory, null);
                            return true;
                        // Here a chest is a screen, the inventory with a chest open; "at a chest"
                        // names a target instead.
                        case "chest":
                        case "chest open":
                            screen = new KeyScreen(Where.Inventory, ChestOpen);
                            return true;
                        case "split window":
                            screen = new KeyScreen(Where.Inventory, SplitWindow);
                            return true;
                        case "map open":
                        case "map":
                            screen = new KeyScreen(Where.Map, null);
                            return true;
                        case "menu":
                            screen = new KeyScreen(Where.Menu, null);
                            return true;
                        case "main menu":
                            screen = new KeyScreen(Where.Menu, MainMenu);
                            return true;
                        case "pause menu":
                            screen = new KeyScreen(Where.Menu, PauseMenu);
                            return true;
                        case "server list":
                            screen = new KeyScreen(Where.Menu, ServerList);
                            return true;
                        case "loading screen":
                            screen = new KeyScreen(Where.Menu, LoadingScreen);
                            return true;
                        case "settings":
                        case "settings window":
                            screen = new KeyScreen(Where.Menu, SettingsWindow);
                            return true;
                        case "while typing":
                        case "typing":
                            screen = new KeyScreen(Where.Typing, null);
                            return true;
                        // The build and radial menus count as the world, with the menu as its
                        // thing.
                        case "build menu":
                        case "build menu open":
                            screen = new KeyScreen(Where.World, BuildMenu);
                            return true;
                        case "radial menu":
                        case "radial menu open":
                            screen = new KeyScreen(Where.World, RadialMenu);
                            return true;
                        default:
                            // The name keeps the writer's article and case, so "the crafting
                            // window" stays whole, and ScreenWords writes it back unchanged.
                            string named = words.Trim();

                            // Any window named generally reads as one.
                            if (low.EndsWith("window", StringComparison.Ordinal) || low == "pop-up")
                            {
                                // This also catches "a pop-up": its stripped form is "pop-up" and
                                // its kept form equals Popup.
                                screen = new KeyScreen(Where.Window, named);
                                return true;
                            }

                            // Not a screen: the caller fails the way and reports the name.
                            screen = default(KeyScreen);
                            return false;
                    }
            }
        }

        // One line of the list: a mod's setting and the place its key is read in.
        internal sealed class Line
        {
            /// <summary>
            /// The mod's id or name, as written before the first ": ".
            /// </summary>
            internal string Mod;
            /// <summary>
            /// The setting's key or shown name, as matched by Find.
            /// </summary>
            internal string Setting;
            /// <summary>
            /// Null for a setting marked "unused".
            /// </summary>
            internal Place Place;
            /// <summary>
            /// The when exactly as written after the last '='.
            /// </summary>
            internal string Text;
        }

        /// <summary>
        /// The set's own name for a hand or a target, by an older spelling or by the
        /// same words; a name it does not know is kept as it is and reported.
        /// </summary>
        private static string Known(Dictionary<string, string[]> names, string name, List<string> unknown)
        {
            string bare = Bare(name);
            string former;

            // The old spelling is used only if its new name is in this table, so "armour stand"
            // maps for targets but not for hands.
            if (OldSpellings.TryGetValue(bare, out former) && names.ContainsKey(former)) return former;

            foreach (string listed in names.Keys)
            {
                // Compares article-free forms: "Chest", "a chest" and "the chest" all bare to
                // "chest" and return "a chest".
                if (string.Equals(Bare(listed), bare, StringComparison.OrdinalIgnoreCase)) return listed;
            }

            // The unknown name is returned as written, so Kinds later turns it into "?" and it
            // meets everything.
            unknown?.Add(name);
            return name;
        }

        private static string Bare(string name)
        {
            string text = name.Trim();
            // Only one leading article is removed. "a " is tried before "an ", and it cannot
            // wrongly match "an" because no space follows that "a".
            foreach (string article in new string[] { "a ", "an ", "the " })
            {
                if (text.StartsWith(article, StringComparison.OrdinalIgnoreCase)) return text.Substring(article.Length).Trim();
            }
            return text;
        }

        /// <summary>
        /// The line for a setting, by the mod's id or name and the setting's key or
        /// shown name; the last match wins.
        /// </summary>
        internal static Line Find(IEnumerable<Line> lines, string pluginId, string pluginName, string key, string displayName)
        {
            Line found = null;
            foreach (Line line in lines ?? Enumerable.Empty<Line>())
            {
                // A line's mod may be the plugin's id or its name, and its setting may be the key
                // or the shown name.
                bool mod = Same(line.Mod, pluginId) || Same(line.Mod, pluginName);
                // Later matches overwrite earlier ones, so the last line for a setting wins; null
                // lines act as an empty list.
                if (mod && (Same(line.Setting, key) || Same(line.Setting, displayName))) found = line;
            }
            // Null when nothing matches.
            return found;
        }

        private static bool Same(string a, string b)
        {
            // Null or empty never matches anything, not even another empty value; spaces at the
            // ends and case are ignored.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
