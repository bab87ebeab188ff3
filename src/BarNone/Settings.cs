/*
 * Declares the configuration entries of the five parts and binds them all in Bind, which must run
 * before any part reads an entry: each property stays null until then and is set nowhere else. The
 * parts read the values each time they decide. ReachPart.On reads ReachThrough and ReachKey,
 * passing a set key to Held, and ReachPart hands ReachCreatures to ReachWalk.Choose. SkyPart's On,
 * PlantsOn, SpaceOn, BeehivesOn, WispsOn and WindmillsOn read the sky switches. Each string list
 * is also handed to a list picker through Attach, with a spec built by List.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BarNone
{
    /// <summary>
    /// Every setting of the module's parts, bound in the module's settings, with a list
    /// picker attached to each list.
    /// </summary>
    internal static class Settings
    {
        /// <summary>The part each setting belongs to: Reach (reaching through pieces), Smoke
        /// (smoke passing through them), Projectiles (shots passing through them), Sky (crops
        /// and more seeing the sky through them) and Items (loose items falling through them).</summary>
        internal const string PartReach = "Reach";
        /// <summary>
        /// Each of these constants is the first argument of every Bind call of its part, so all of
        /// a part's settings share one name.
        /// </summary>
        internal const string PartSmoke = "Smoke";
        internal const string PartProjectiles = "Projectiles";
        internal const string PartSky = "Sky";
        internal const string PartItems = "Items";

        // Defaults of every list, by prefab name.
        /// <summary>The reaching list's default.</summary>
        internal const string ReachDefault = "iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2,iron_wall_1x1,iron_wall_2x2,piece_dvergr_metal_wall_2x2,crystal_wall_1x1,darkwood_decowall,wood_fence,ashwood_decowall_2x2,ashwood_decowall_divider,ashwood_decowall_tree";
        /// <summary>The smoke list's default.</summary>
        internal const string SmokeDefault = "iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2,iron_wall_1x1,iron_wall_2x2,iron_grate,darkwood_decowall,wood_stair,wood_stepladder,piece_dvergr_metal_wall_2x2,wood_fence,wood_fence_gate,ashwood_decowall_2x2,ashwood_decowall_divider,ashwood_decowall_tree";
        /// <summary>The projectiles list's default.</summary>
        internal const string ProjectilesDefault = "iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2,iron_wall_1x1,iron_wall_2x2,iron_grate";
        /// <summary>The sky list's default.</summary>
        internal const string SkyDefault = "iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2,iron_wall_1x1,iron_wall_2x2,piece_dvergr_metal_wall_2x2,crystal_wall_1x1,darkwood_decowall,wood_fence,ashwood_decowall_2x2,ashwood_decowall_divider,ashwood_decowall_tree,iron_grate,wood_fence_gate";
        /// <summary>The items list's default.</summary>
        internal const string ItemsDefault = "iron_floor_1x1,iron_floor_1x1_v2,iron_floor_2x2";

        /// <summary>
        /// Not bound here: Bind copies the module's own switch into it, and SkyPart.On checks it
        /// for null before reading its value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled { get; private set; }

        // Reach: what is behind a listed piece can be used or picked up.
        internal static ConfigEntry<bool> ReachThrough { get; private set; }
        /// <summary>
        /// Comma-separated prefab names, defaulting to ReachDefault; a list picker is attached to
        /// it at the end of Bind.
        /// </summary>
        internal static ConfigEntry<string> ReachPieces { get; private set; }
        /// <summary>
        /// ReachPart passes this to ReachWalk.Choose as creaturesToo. When it is off, the first
        /// creature past the listed pieces makes the walk return -1, so the game's own hover
        /// stands.
        /// </summary>
        internal static ConfigEntry<bool> ReachCreatures { get; private set; }
        /// <summary>
        /// With no main key, as with the Empty default, ReachPart.On reaches through at all times.
        /// With a main key set, it reaches through only while Held finds that key and its modifiers
        /// down.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ReachKey { get; private set; }

        // Smoke: smoke rises through listed pieces, and a fire under one keeps burning.
        internal static ConfigEntry<bool> SmokeThrough { get; private set; }
        internal static ConfigEntry<string> SmokePieces { get; private set; }
        internal static ConfigEntry<bool> FiresUnderPieces { get; private set; }
        /// <summary>
        /// Kept within 0 to 3 meters by the range given in Bind, with 0.5 as the default.
        /// </summary>
        internal static ConfigEntry<float> FireClearSpace { get; private set; }

        // Projectiles: shots fly through listed pieces, by shooter and size.
        internal static ConfigEntry<bool> ProjectilesThrough { get; private set; }
        /// <summary>
        /// Comma-separated prefab names, defaulting to ProjectilesDefault.
        /// </summary>
        internal static ConfigEntry<string> ProjectilePieces { get; private set; }
        /// <summary>
        /// These four checkboxes each pick a kind of shooter whose shots may pass. Players and
        /// enemies default to on, ballistas and tames to off.
        /// </summary>
        internal static ConfigEntry<bool> PlayersShots { get; private set; }
        internal static ConfigEntry<bool> BallistasShots { get; private set; }
        internal static ConfigEntry<bool> TamesShots { get; private set; }
        internal static ConfigEntry<bool> EnemiesShots { get; private set; }
        /// <summary>
        /// Kept within 0 to 5 by its range. The default of 0 means no size limit rather than
        /// nothing passing.
        /// </summary>
        internal static ConfigEntry<float> LargestProjectile { get; private set; }
        internal static ConfigEntry<bool> LogHits { get; private set; }

        // Sky: crops and saplings see the sky through listed pieces.
        internal static ConfigEntry<bool> SkyThrough { get; private set; }
        /// <summary>
        /// Comma-separated prefab names, defaulting to SkyDefault. Roof, space and cover tests in
        /// SkyPart all check the same Sky list.
        /// </summary>
        internal static ConfigEntry<string> SkyPieces { get; private set; }
        /// <summary>
        /// Defaults to off, so by default only listed pieces let the sky through.
        /// </summary>
        internal static ConfigEntry<bool> SkyThroughLeaky { get; private set; }

        // Growing space, beehives and birds' nests, windmills and wisp fountains.
        internal static ConfigEntry<bool> SkyGrowSpace { get; private set; }
        /// <summary>
        /// Each of these three is tested together with SkyPart.On, so it has no effect while
        /// SkyThrough is off.
        /// </summary>
        internal static ConfigEntry<bool> SkyBeehives { get; private set; }
        internal static ConfigEntry<bool> SkyWindmills { get; private set; }
        internal static ConfigEntry<bool> SkyWisps { get; private set; }

        // Items: loose items fall through listed pieces.
        internal static ConfigEntry<bool> ItemsThrough { get; private set; }
        /// <summary>
        /// Comma-separated prefab names, defaulting to ItemsDefault.
        /// </summary>
        internal static ConfigEntry<string> ItemPieces { get; private set; }
        /// <summary>
        /// Defaults to an empty string, so no item is excepted until the player lists some.
        /// </summary>
        internal static ConfigEntry<string> ExceptItems { get; private set; }
        internal static ConfigEntry<bool> LogItems { get; private set; }

        /// <summary>Binds every setting in the module's settings, under its part names.</summary>
        internal static void Bind(DrareVex.Kit.ModuleSettings settings)
        {
            // Copies the module's own on switch rather than binding a new entry.
            Enabled = settings.Enabled;

            // The number after the display name stays within a block for each part: 99 to 96 for
            // Reach, 89 to 86 for Smoke, 79 to 72 for Projectiles, 69 to 63 for Sky and 59 to 56
            // for Items. A new setting keeps to its part's block.
            ReachThrough = settings.Bind(PartReach, "ReachThrough", true,
                "Reach: through see-through pieces", 99,
                "On (the default): what's behind a listed piece (a cage wall, a crystal wall" +
                " …) can be used as if the piece weren't there, within your usual reach: add" +
                " fuel to a fire, open a chest, pick a crop, pick up an item. Anything you can" +
                " use itself, such as a gate or a shutter, is never reached through, so it" +
                " still opens. Off: the game's own reach, which stops at the first thing in" +
                " the way.");
            // The pair false and 1 differs from this entry's bound default of true. The same pair
            // follows each of the eight entries that call MovedDefault, all of them booleans bound
            // with true.
            settings.MovedDefault(ReachThrough, false, 1);
            // The default is the ReachDefault string, in the same comma-separated form the
            // picker's Separators and Joiner use.
            ReachPieces = settings.Bind(PartReach, "ReachPieces", ReachDefault,
                "Reach: pieces", 98,
                "The pieces you can reach through, by their prefab names (the names in the" +
                " game's data), separated by commas. The Cage Floor 1x1 has two:" +
                " iron_floor_1x1 for older builds, iron_floor_1x1_v2 for new ones.");
            // A creature that shows is hovered even beyond the usual reach, because
            // ReachWalk.Choose accepts it when it is out of range.
            ReachCreatures = settings.Bind(PartReach, "ReachCreatures", true,
                "Reach: creatures behind them", 97,
                "On (the default): a creature behind a listed piece can be reached too, to pet" +
                " or command a tame through cage bars, and its name and health show. Off: a" +
                " creature behind them stays out of reach, as in the game.");
            settings.MovedDefault(ReachCreatures, false, 1);
            // KeyboardShortcut.Empty has no main key, which ReachPart.On reads as reaching through
            // at all times.
            ReachKey = settings.Bind(PartReach, "ReachKey", KeyboardShortcut.Empty,
                "Reach: only while holding", 96,
                "A key to hold for reaching through listed pieces: while one is set, you reach" +
                " through them only while holding it. Empty: always.");

            SmokeThrough = settings.Bind(PartSmoke, "SmokeThrough", true,
                "Smoke: passes through pieces", 89,
                "On (the default): smoke rises through the listed pieces instead of piling up" +
                " under them, so a fire, a smelter or a kiln under a cage floor doesn't choke on" +
                " its own smoke. The smoke then fills whatever is above and smokes whoever is" +
                " there. Each game moves its own smoke, so a friend without this sees it pile up" +
                " as usual. Off: smoke stops at every piece, as in the game.");
            settings.MovedDefault(SmokeThrough, false, 1);
            SmokePieces = settings.Bind(PartSmoke, "SmokePieces", SmokeDefault,
                "Smoke: pieces", 88,
                "The pieces smoke passes through, by their prefab names, separated by commas." +
                " Glass (the crystal wall) isn't one: it keeps smoke in.");
            // This setting and FireClearSpace both say in their text that they depend on
            // SmokeThrough.
            FiresUnderPieces = settings.Bind(PartSmoke, "FiresUnderPieces", true,
                "Smoke: fires burn under listed pieces", 87,
                "A fire goes out while something solid is right above its flames (the game's" +
                " test, over the clear space below). On: listed pieces don't count there, so a" +
                " fire right under a cage floor keeps burning. Only while \"Smoke: passes" +
                " through pieces\" is on. Off: every piece counts, as in the game.");
            // AcceptableValueRange keeps the value between 0 and 3.
            FireClearSpace = settings.Bind(PartSmoke, "FireClearSpace", 0.5f,
                "Smoke: clear space above fires (m)", 86,
                "How much clear space a fire needs above its flames, in meters, before a piece" +
                " puts it out; the game's is 0.5, and 0 turns the test off. Ground over a fire" +
                " and its own trapped smoke still put it out. Only while \"Smoke: passes" +
                " through pieces\" is on.",
                new AcceptableValueRange<float>(0f, 3f));

            // Tested separately from LogHits, which its own text says still logs while this is
            // off.
            ProjectilesThrough = settings.Bind(PartProjectiles, "ProjectilesThrough", true,
                "Projectiles: pass through pieces", 79,
                "On (the default): projectiles fly through the listed pieces, for the shooters" +
                " switched on below and up to the size set. Each shot is flown by its shooter's" +
                " game, so a friend's arrows pass only if their game has this on too. Off:" +
                " projectiles hit every piece, as in the game.");
            settings.MovedDefault(ProjectilesThrough, false, 1);
            ProjectilePieces = settings.Bind(PartProjectiles, "ProjectilePieces", ProjectilesDefault,
                "Projectiles: pieces", 78,
                "The pieces projectiles fly through, by their prefab names, separated by" +
                " commas. \"Projectiles: write each hit to the log\" shows the name of" +
                " anything you shoot at.");
            PlayersShots = settings.Bind(PartProjectiles, "PlayersShots", true,
                "Projectiles: players' shots", 77,
                "Players' arrows, bolts, spears, thrown weapons and staffs' shots pass through:" +
                " yours, and friends' on their own games.");
            // Defaults to off, unlike the players' and enemies' checkboxes.
            BallistasShots = settings.Bind(PartProjectiles, "BallistasShots", false,
                "Projectiles: ballistas' and catapults' shots", 76,
                "Ballistas' and catapults' shots pass through (they have no shooter of their" +
                " own).");
            TamesShots = settings.Bind(PartProjectiles, "TamesShots", false,
                "Projectiles: tames' shots", 75,
                "Tamed creatures' shots pass through.");
            EnemiesShots = settings.Bind(PartProjectiles, "EnemiesShots", true,
                "Projectiles: enemies' shots", 74,
                "Enemies' shots pass through, and the world's own (hot sparks, a tree's spawn)." +
                " On out of the box; off keeps a cage a shield against them.");
            settings.MovedDefault(EnemiesShots, false, 1);
            // AcceptableValueRange keeps the radius between 0 and 5, and 0 is the default, so out
            // of the box any size passes.
            LargestProjectile = settings.Bind(PartProjectiles, "LargestProjectile", 0f,
                "Projectiles: largest that passes (m)", 73,
                "Only projectiles up to this size pass, by the radius the game gives each one;" +
                " 0 lets any size through. \"Projectiles: write each hit to the log\" shows each" +
                " projectile's size.",
                new AcceptableValueRange<float>(0f, 5f));
            LogHits = settings.Bind(PartProjectiles, "LogHits", false,
                "Projectiles: write each hit to the log", 72,
                "On: every hit of a projectile flown by this game is written to the log: the" +
                " projectile, its size, its shooter, what it hit and whether it passed. Useful to" +
                " find a piece's name for a list, or a projectile's size. It works also while" +
                " \"Projectiles: pass through pieces\" is off, but not while Projectile_Collision" +
                " is installed.");

            // SkyPart.On is this switch together with Enabled. Every sky check requires it, so
            // turning it off stops all of them whatever their own checkboxes say.
            SkyThrough = settings.Bind(PartSky, "SkyThrough", true,
                "Sky: crops and saplings see the sky through pieces", 69,
                "On for everyone: crops and saplings see the sky through the listed pieces, so" +
                " they grow under a cage floor. A crop that can't grow is destroyed when it" +
                " ripens by whichever game has it then, so keep this on, with the same list, for" +
                " every friend who may be near your fields. Off: a crop under any piece has" +
                " \"no sun\" and dies when it ripens, as in the game.");
            // SkyPart.Follow compares this string ordinally while windmills are on. Any change,
            // even reordering names or adding a space, makes it measure every windmill again.
            SkyPieces = settings.Bind(PartSky, "SkyPieces", SkyDefault,
                "Sky: pieces", 68,
                "The pieces crops and saplings (and, if switched on below, beehives, windmills" +
                " and wisp fountains) see the sky through, by their prefab names, separated by" +
                " commas. Keep it the same for every friend near your fields.");
            // Read only by SkyPart.RoofRemains, where any hit tagged leaky counts as open sky
            // alongside listed pieces. The cover rays used for beehives, windmills and wisps
            // ignore it.
            SkyThroughLeaky = settings.Bind(PartSky, "SkyThroughLeaky", false,
                "Sky: also through everything rain passes", 67,
                "On: crops and saplings also see the sky through everything the game lets rain" +
                " through (it calls it leaky): wood floors, walls and beams, chests, tables and" +
                " more. Friends need the same to keep such crops alive.");
            // Read by SkyPart.SpaceOn. When it is on, HasSpace skips listed colliders within the
            // grow radius.
            SkyGrowSpace = settings.Bind(PartSky, "SkyGrowSpace", false,
                "Sky: pieces take no growing space", 66,
                "A crop needs a little room around it (half a meter for most, more for tree" +
                " saplings), and a piece that close takes it (\"no space\"). On: listed pieces" +
                " don't take it. Friends need the same to keep such crops alive.");
            // Read by SkyPart.BeehivesOn.
            SkyBeehives = settings.Bind(PartSky, "SkyBeehives", true,
                "Sky: beehives and birds' nests see through them", 65,
                "On (the default): beehives and birds' nests don't count listed pieces as" +
                " cover, so bees work inside a cage.");
            settings.MovedDefault(SkyBeehives, false, 1);
            // Read by SkyPart.WindmillsOn. A change to it is seen by SkyPart.Follow, which then
            // has every windmill check its cover again.
            SkyWindmills = settings.Bind(PartSky, "SkyWindmills", true,
                "Sky: windmills see through them", 64,
                "On (the default): windmills don't count listed pieces as cover, so a windmill" +
                " behind cage walls gets its full wind.");
            settings.MovedDefault(SkyWindmills, false, 1);
            // Read by SkyPart.WispsOn.
            SkyWisps = settings.Bind(PartSky, "SkyWisps", true,
                "Sky: Wisp Fountain and Eternal Pyre see through them", 63,
                "On (the default): the Wisp Fountain and the Eternal Pyre don't count listed" +
                " pieces as cover.");
            settings.MovedDefault(SkyWisps, false, 1);

            // The only part that defaults to off here.
            ItemsThrough = settings.Bind(PartItems, "ItemsThrough", false,
                "Items: fall through pieces", 59,
                "On: loose items fall through the listed pieces instead of landing on them: a" +
                " creature's drops, the eggs a hen lays, what you drop yourself, what a smelter" +
                " or a kiln puts out, and one already lying on a listed piece. Food set out as a" +
                " piece stays. Each item falls as the game that owns it moves it, so one a" +
                " friend's game owns falls only if their game has this on too, with the same" +
                " lists. Off: items land on pieces as in the game.");
            // The default is ItemsDefault, which holds only the cage floors.
            ItemPieces = settings.Bind(PartItems, "ItemPieces", ItemsDefault,
                "Items: pieces", 58,
                "The pieces items fall through, by their prefab names, separated by commas: the" +
                " cage floors to start. The Straw rug already lets items through in the game," +
                " as most rugs do. \"Items: write each touch to the log\" shows the name of any" +
                " piece an item lands on.");
            // Empty by default, and the only list whose picker offers items rather than pieces.
            ExceptItems = settings.Bind(PartItems, "ExceptItems", string.Empty,
                "Items: except these items", 57,
                "Items that never fall through, by their prefab names, separated by commas: the" +
                " food you drop for your animals, so it stays within their reach. List all of" +
                " it: an animal goes only for the food nearest it, so one piece fallen out of" +
                " reach can keep it hungry, and a hungry animal doesn't breed (a boar eats" +
                " Carrot, Turnip, Onion, Mushroom, Raspberry, Blueberries; a hen Dandelion," +
                " Barley, BeechSeeds, BirchSeeds, CarrotSeeds, OnionSeeds, TurnipSeeds)." +
                " \"Items: write each touch to the log\" shows each item's name.");
            // Defaults to off.
            LogItems = settings.Bind(PartItems, "LogItems", false,
                "Items: write each touch to the log", 56,
                "On: the first time an item touches a piece, the log names the item and the" +
                " piece and says whether your game lets it fall through. Useful to find names" +
                " for the two lists. Only while \"Items: fall through pieces\" is on.");

            // The list picker's own settings, in the same settings.
            DrareVex.ListPicker.PickerSettings.Bind(settings);

            // A list picker for each list.
            DrareVex.ListPicker.Lists.Attach(ReachPieces, List(
                DrareVex.ListPicker.ThingKind.Pieces, "The pieces you can reach through."));
            DrareVex.ListPicker.Lists.Attach(SmokePieces, List(
                DrareVex.ListPicker.ThingKind.Pieces, "The pieces smoke passes through."));
            DrareVex.ListPicker.Lists.Attach(ProjectilePieces, List(
                DrareVex.ListPicker.ThingKind.Pieces, "The pieces arrows, bolts and other projectiles fly through."));
            DrareVex.ListPicker.Lists.Attach(SkyPieces, List(
                DrareVex.ListPicker.ThingKind.Pieces, "The pieces crops and saplings see the sky through."));
            DrareVex.ListPicker.Lists.Attach(ItemPieces, List(
                DrareVex.ListPicker.ThingKind.Pieces, "The pieces items fall through."));
            // The except list is given ThingKind.Items, while the five piece lists above are given
            // ThingKind.Pieces.
            DrareVex.ListPicker.Lists.Attach(ExceptItems, List(
                DrareVex.ListPicker.ThingKind.Items, "Items that never fall through: your animals' food."));
        }

        /// <summary>
        /// Builds one picker spec per list. It names a single kind to offer, uses commas both to
        /// split and to join, and carries the text shown with the list and a warning hook.
        /// </summary>
        private static DrareVex.ListPicker.ListSpec List(DrareVex.ListPicker.ThingKind kind, string says)
        {
            DrareVex.ListPicker.ListSpec spec = new DrareVex.ListPicker.ListSpec();
            spec.Module = "Bar None";
            spec.Kinds = new DrareVex.ListPicker.ThingKind[] { kind };
            // The picker reads and writes the list with commas, the same form as the defaults
            // above. Text it writes back therefore parses the same way the defaults do.
            spec.Format = new DrareVex.ListPicker.ListFormat { Separators = ",", Joiner = "," };
            spec.Says = says;
            // Because of the ?. operator, a warning raised while Module.Log is null is dropped
            // instead of throwing.
            spec.Warn = delegate(string text) { Module.Log?.LogWarning(text); };
            return spec;
        }

        /// <summary>The main key held together with any modifiers.</summary>
        internal static bool Held(KeyboardShortcut key)
        {
            // A shortcut with no main key counts as not held. ReachPart.On checks for that case
            // first and treats it as reaching through at all times.
            if (key.MainKey == KeyCode.None || !ZInput.GetKey(key.MainKey, false))
            {
                return false;
            }

            // Every modifier must be down as well. Keys outside the shortcut aren't checked, so
            // holding Shift with a set Ctrl+R still counts as held.
            foreach (KeyCode modifier in key.Modifiers)
            {
                if (!ZInput.GetKey(modifier, false))
                {
                    return false;
                }
            }
            // Reached only when the main key and all its modifiers are down. A shortcut with no
            // modifiers is held by its main key alone.
            return true;
        }
    }
}
