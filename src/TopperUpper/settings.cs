/*
 * Declares every configuration entry of the module as static properties and binds them into
 * folding parts of the settings window. Bind is the entry point. It stores the ModuleSettings in
 * bound, binds the General entries, then binds each part in turn, calling BindCooking, BindCatchUp
 * and BindLooseItems (which calls BindEggs) along the way. Add, BeginFold and EndFold share the
 * static order, foldUnfolded and foldSettings fields, so parts must be bound one at a time:
 * BeginFold sets a part's top order and opens a collecting list, each Add takes the next lower
 * order and joins that list, and EndFold records the fold. Every change of a setting bumps
 * Version, and the read-side helpers (the prefab lookups, OrShared's ranges, Rules and CountRules)
 * turn entries into the values the rest of the mod uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Kit = DrareVex.Kit;
using DrareVex.Chests;
using DrareVex.ListPicker;
using TopperUpper.Logic;

namespace TopperUpper;

/// <summary>All of this mod's settings.</summary>
static class Settings
{
  // ============================ Catch-up

  internal const string CatchUpPart = "Catch-up";
  /// <summary>
  /// Top order of the Catch-up part. It sits above the loose-item part (249) and the egg part (229)
  /// and below Cooking (730).
  /// </summary>
  internal const int CatchUpOrderTop = 300;

  internal static ConfigEntry<bool> CatchUp { get; private set; }            // "Catch up while away"
  internal static ConfigEntry<float> CatchUpMost { get; private set; }       // "Most time made up (hours)"
  internal static ConfigEntry<WindChoice> CatchUpWind { get; private set; }  // "Windmill's wind"
  internal static ConfigEntry<bool> CatchUpSmelters { get; private set; }
  internal static ConfigEntry<bool> CatchUpFermenter { get; private set; }
  internal static ConfigEntry<bool> FollowServerPack { get; private set; }   // defer the switches above to the server pack's settings
  internal static ConfigEntry<Logic.CatchUpSay> CatchUpSayMade { get; private set; }  // "Say what was made"
  internal static ConfigEntry<bool> LogCatchUps { get; private set; }        // "Write catch-ups to the log": for troubleshooting

  /// <summary>
  /// Binds the Catch-up part as one fold. It is only called from Bind, after BindCooking, so bound
  /// is already set when its Add calls run.
  /// </summary>
  static void BindCatchUp()
  {
    // Resets order to 300 for the fold switch, so the eight entries below take 299 down to 292,
    // whatever order the previous part left behind.
    BeginFold(CatchUpPart, CatchUpOrderTop);
    CatchUp = Add(CatchUpPart, "CatchUp", false, "Catch up while away",
        "When a base's stations load again after you were away, they catch up at once on the time players were on the server " +
        "since they last ran: they're fed from the chests within \"Input radius around a station\" (Stations) of them by your rules for all that time, as " +
        "if the base had stayed loaded, and what they made goes straight into the chests (their linked outputs, or those within " +
        "\"Output radius around a station\") as stacks, with one line per station. Only stations \"Feed stations\" feeds, and only by the game " +
        "that looks after them; never fires and torches. Off out of the box. On a server running Brennvik's Server-Side QoL Pack, the " +
        "server can switch it on or off for everyone (\"Follow the server pack's settings\").");
    // The acceptable range limits the value to 1 to 168 hours; the default of 24 lies inside it.
    CatchUpMost = Add(CatchUpPart, "CatchUpMost", 24f, "Most time made up (hours)",
        "The most time a station catches up on at once, in hours of play. Only time with players on the server counts: a night with the " +
        "server empty never does (in single player, only time you're in the world). Whatever this says, the game itself always lets a " +
        "station finish what was already in it, up to an hour.",
        new AcceptableValueRange<float>(1f, 168f));
    // Enum entry defaulting to DepartureWindSpeed. Its description names the DepartureWindSpeed,
    // ArrivalWindSpeed and BiomeAverage choices.
    CatchUpWind = Add(CatchUpPart, "CatchUpWind", WindChoice.DepartureWindSpeed, "Windmill's wind",
        "The wind a windmill catches up with. DepartureWindSpeed: the wind when you left it (noted on the windmill while your game looked " +
        "after it; one never noted uses the wind now). ArrivalWindSpeed: the wind when you come back. BiomeAverage: the average wind of " +
        "the biome it stands in, from the game's weathers there and how often each comes.");
    // On by default. Per its description it covers the smelting, refining and milling stations,
    // while the fermenter has its own switch next.
    CatchUpSmelters = Add(CatchUpPart, "CatchUpSmelters", true, "Smelters, kilns and the like",
        "The smelter, the blast furnace, the charcoal kiln, the windmill, the spinning wheel, the eitr refinery and the Frigid Kiln " +
        "catch up.");
    // On by default. Its description ties it to TapFermenter in the Stations part.
    CatchUpFermenter = Add(CatchUpPart, "CatchUpFermenter", true, "Fermenter",
        "A fermenter that was ready is tapped, filled and fermented again as often as the time allows (40 minutes a batch). Only with " +
        "\"Tap the fermenter when it's ready\" on.");
    // Default true. Per its description, the server pack's settings decide instead of the five
    // entries above it: CatchUp, CatchUpMost, CatchUpWind, CatchUpSmelters and CatchUpFermenter.
    FollowServerPack = Add(CatchUpPart, "FollowServerPack", true, "Follow the server pack's settings",
        "On a server running Brennvik's Server-Side QoL Pack whose catch-up is set for everyone (or for nobody), its settings decide " +
        "here instead of the five above. Off: yours always decide. Without the server pack, yours decide.");
    // Passed to Bind under the key CatchUpSay, while the property is named CatchUpSayMade. The
    // key, not the property name, identifies the stored setting.
    CatchUpSayMade = Add(CatchUpPart, "CatchUpSay", Logic.CatchUpSay.OverTheStation, "Say what was made",
        "OverTheStation: one line floating over each station that caught up (\"Smelter caught up 3 h 12 min: Copper x96\"), only on your " +
        "screen; a station farther than the game shows such text gets a line at the top left instead. InTheLogOnly: the line goes to the game's " +
        "log only. Nothing: quietly.");
    // Off by default: a troubleshooting switch, like LogFeeds in General.
    LogCatchUps = Add(CatchUpPart, "LogCatchUps", false, "Write catch-ups to the log",
        "For troubleshooting: a line in BepInEx\\LogOutput.log for each station that catches up (the time counted and from which clock, " +
        "the wind, what was taken and made, where it went), and for each that doesn't, why.");
    // Closes the fold, so its collected entries go to Folds before the next part opens.
    EndFold();
  }

  // ============================ Loose items

  internal const string LoosePart = "Loose items";
  /// <summary>
  /// LooseOrderTop is the top of the Loose items fold. Its switch takes 249 and its seventeen
  /// settings take 248 down to 232, just above the Eggs part at 229.
  /// </summary>
  internal const int LooseOrderTop = 249, LooseOrderBottom = 200;

  internal static ConfigEntry<bool> PickUpLoose { get; private set; }             // "Pick up loose items into chests"
  internal static ConfigEntry<float> LooseRange { get; private set; }             // "Range from the item to the chest (meters)"
  internal static ConfigEntry<float> LooseWait { get; private set; }              // "Wait after it's made (seconds)"
  internal static ConfigEntry<float> LoosePlayerDistance { get; private set; }    // "Leave items near a player (meters)"
  internal static ConfigEntry<string> LooseNever { get; private set; }            // "Never pick up"
  internal static ConfigEntry<bool> LooseDropped { get; private set; }            // "Also items dropped on purpose"
  internal static ConfigEntry<bool> LooseFodder { get; private set; }
  internal static ConfigEntry<bool> LooseEggs { get; private set; }
  internal static ConfigEntry<bool> LooseOnlyWhereHeld { get; private set; }      // "Only into chests already holding it"
  internal static ConfigEntry<bool> LooseFollowSetups { get; private set; }       // "Follow chest setups"
  internal static ConfigEntry<bool> LooseLeaveOthersMarked { get; private set; }  // "Leave chests others marked as theirs alone"
  internal static ConfigEntry<LooseSay> LooseSayPut { get; private set; }         // "Say what was put away"
  internal static ConfigEntry<float> LooseEvery { get; private set; }             // "Look for loose items every (seconds)"
  /// <summary>
  /// The three per-frame budgets are each bounded by their acceptable range: 8 to 512 items looked
  /// at, 1 to 200 items put away, and 1 to 16 chests.
  /// </summary>
  internal static ConfigEntry<int> LooseScanPerFrame { get; private set; }        // "Items looked at per frame"
  internal static ConfigEntry<int> LoosePutsPerFrame { get; private set; }        // "Items put away per frame"
  internal static ConfigEntry<int> LooseChestsPerFrame { get; private set; }      // "Chests put into per frame"
  internal static ConfigEntry<bool> SkipRepeatAskLog { get; private set; }        // "Skip the log line for a repeat ownership request"

  /// <summary>
  /// Binds Loose items and then Eggs. It takes the ModuleSettings only for the MovedDefault call,
  /// since Add already reaches bound.
  /// </summary>
  static void BindLooseItems(Kit.ModuleSettings settings)
  {
    // Sets order to 249 for the fold switch; the entries below take 248, 247 and so on, in the
    // order they are added.
    BeginFold(LoosePart, LooseOrderTop);
    PickUpLoose = Add(LoosePart, "PickUpLoose", true, "Pick up loose items into chests",
        "Items lying on the ground within Topper-Upper's own \"Chest range\" (at the top) of you go into chests within " +
        "\"Range from the item to the chest\" (below) that already hold them, in batches: one put and one line per chest (\"Stone x87\"), a few frames' " +
        "work for a whole stone deposit, and never a request to another player's game. Only what your own game looks after (what you " +
        "mined, chopped or killed, what fell near you first); a few seconds after it's made, once it lies still on something or floats " +
        "in water; never near a player, nor what you dropped on purpose (until the area loads again: the game forgets that mark). With " +
        "Brennvik's Server-Side QoL Pack on the server, friends' drops near you can be handed to your game to put away too. If a mod on " +
        "the server picks up loose items itself, it asks for every item first and takes them before this does; Topper-Upper then says so " +
        "once, in the log and on screen. Keep this off while another mod in your game picks up loose items.");
    // Right after binding, the entry (bound with default true) is handed to settings.MovedDefault
    // with false and 1. FeedStations gets the same call in Bind.
    settings.MovedDefault(PickUpLoose, false, 1);
    // Bounded 0 to 250, default 64. LooseReach reads it through OrShared, so 64 gives 64 m and 0
    // gives ChestSettings.SharedRange. A 0 here therefore means the shared chest range, not no
    // range at all.
    LooseRange = Add(LoosePart, "LooseRange", 64f, "Range from the item to the chest (meters)",
        "How far from an item a chest may be to take it. " + ZeroFollows("from the item"),
        new AcceptableValueRange<float>(0f, 250f));
    // Registers this range with ChestSettings under a label and the phrase "from each loose item".
    // EggsRange, LightChestRange and both station radii get the same kind of call.
    ChestSettings.Elsewhere("Topper-Upper, Loose items", "Range from the item to the chest (meters)", LooseRange, "from each loose item");
    // Half a second up to a minute, default 3 seconds.
    LooseWait = Add(LoosePart, "LooseWait", 3f, "Wait after it's made (seconds)",
        "How long after it's made an item is left before it's put away, so a falling deposit's stones have landed and the game's own " +
        "pickup gets its turn. An item still rolling or hanging in mid-air waits on after that; one floating in water counts as lying " +
        "still.",
        new AcceptableValueRange<float>(0.5f, 60f));
    // Unlike the chest ranges, a 0 here means no such rule, per its description, rather than the
    // shared range. Bounded 0 to 30 m.
    LoosePlayerDistance = Add(LoosePart, "LoosePlayerDistance", 4f, "Leave items near a player (meters)",
        "Items within this distance of any player stay on the ground, so they can be picked up by hand; once everyone has walked away " +
        "they're put away. 0: no such rule.",
        new AcceptableValueRange<float>(0f, 30f));
    // Empty by default, so no kind is excluded. The string is edited and checked through the list
    // spec attached next.
    LooseNever = Add(LoosePart, "LooseNever", string.Empty, "Never pick up",
        "Kinds left on the ground, separated by commas: item types as the game names them (Trophy, Ammo, Fish, Consumable, " +
        "Material …) or items by prefab name (BoneFragments, Coins).");
    // Attaches a list spec that accepts both item prefabs and item types (ThingKind.Items and
    // ThingKind.ItemTypes). It uses ",;\n\r" as separators and ", " as joiner, and reports
    // problems through Module.Warn. Unlike ItemList, it sets no Ordered flag.
    Lists.Attach(LooseNever, new ListSpec
    {
      Module = "Topper-Upper", Kinds = [ThingKind.Items, ThingKind.ItemTypes],
      Format = new ListFormat { Separators = ",;\n\r", Joiner = ", " },
      Says = "Kinds of item left on the ground, and single items.", Warn = Module.Warn,
    });
    // Off by default, so items dropped by hand are left on the ground.
    LooseDropped = Add(LoosePart, "LooseDropped", false, "Also items dropped on purpose",
        "An item you drop from your inventory is one the game won't pick up by itself either; it's left alone. The game keeps that mark " +
        "only on the computer of the player who dropped it, and forgets it when the area loads again, so a friend's drop that later " +
        "passes to your game, or your own after a reload, is put away like any other. On: what you drop is put away too.");
    // On by default. The description gives the reach as the animal's own food search distance plus
    // 5 m.
    LooseFodder = Add(LoosePart, "LooseFodder", true, "Leave food near a tame that eats it",
        "Food lying near an animal that eats it, tamed or one that can be tamed (so a pen's feed, or food put out to tame one, stays), " +
        "is left where it is: within the distance the animal looks for food, plus 5 m.");
    // On by default. Its description says it only acts while EggsIntoChests is off; that switch is
    // bound right after this fold, in BindEggs.
    LooseEggs = Add(LoosePart, "LooseEggs", true, "Leave lone eggs while eggs aren't put into chests",
        "With \"Put eggs into chests\" (Eggs, below) off: every egg lying alone (a stack of one) stays where it is, warm or not, since one " +
        "can hatch where it lies if it's warm and under a roof; a stack of eggs is put away like any loose item. With that switch on, " +
        "the Eggs part decides for every egg and this does nothing.");
    // A separate entry from OnlyWhereHeld in Linking and products, so loose items and station
    // products can follow different rules.
    LooseOnlyWhereHeld = Add(LoosePart, "LooseOnlyWhereHeld", true, "Only into chests already holding it",
        "As the quick stack: an item goes only into a chest already holding some (or set up to take it). Off: any chest in range with " +
        "room.");
    LooseFollowSetups = Add(LoosePart, "LooseFollowSetups", true, "Follow chest setups",
        "Chests set up with StoreStash to take only some things get only those, and get them first.");
    LooseLeaveOthersMarked = Add(LoosePart, "LooseLeaveOthersMarked", true, "Leave chests others marked as theirs alone",
        "A chest another player marked as theirs (StoreStash's Left Alt + H) gets nothing put away.");
    // Passed to Bind under the key LooseSay, while the property is LooseSayPut. Defaults to
    // OverTheChest.
    LooseSayPut = Add(LoosePart, "LooseSay", LooseSay.OverTheChest, "Say what was put away",
        "One line per chest for each batch, never one per item. OverTheChest: floating over the chest (\"Stone x87\"), only on your " +
        "screen; a chest farther than the game shows such text gets a line at the top left instead. TopLeft: a line at the top left. Off: quietly.");
    // Half a second to 30 seconds, default 2.
    LooseEvery = Add(LoosePart, "LooseEvery", 2f, "Look for loose items every (seconds)",
        "How often the items near you are looked over again.", new AcceptableValueRange<float>(0.5f, 30f));
    LooseScanPerFrame = Add(LoosePart, "LooseScanPerFrame", 64, "Items looked at per frame",
        "How many items on the ground are looked at in one frame. Looking is cheap; more finds things sooner.",
        new AcceptableValueRange<int>(8, 512));
    // At the default 40, a hundred stones take three frames: 40, then 40, then the last 20.
    LoosePutsPerFrame = Add(LoosePart, "LoosePutsPerFrame", 40, "Items put away per frame",
        "How many items on the ground (each a stack lying there) go into chests in one frame. A broken stone deposit's hundred-odd stones " +
        "take a few frames at 40, so no frame is long.",
        new AcceptableValueRange<int>(1, 200));
    // One to 16 chests per frame, default 4.
    LooseChestsPerFrame = Add(LoosePart, "LooseChestsPerFrame", 4, "Chests put into per frame",
        "How many chests one frame's items may go into; the next frame goes on to the next chests.",
        new AcceptableValueRange<int>(1, 16));
    // On by default. It is bound in this fold although its description says it works whether
    // pickup is on or off.
    SkipRepeatAskLog = Add(LoosePart, "SkipRepeatAskLog", true, "Skip the log line for a repeat ownership request",
        "When another game (a mod on the server that picks items up, mostly) asks yours for an item your game no longer looks after, the " +
        "game only writes a log line or two and does nothing else; most of those lines in your log are such repeats. On: those asks are " +
        "skipped without the lines, and one line a minute says how many were skipped and from how many askers. An item your game does " +
        "look after is still handed over exactly as the game does it, with its line. Works whether the pickup above is on or off. Off " +
        "keeps every one of the game's own lines, for counting them when a big deposit breaks and the game freezes.");
    // Closes Loose items before BindEggs opens its own fold. Calling BeginFold first would
    // overwrite foldUnfolded and foldSettings, and this fold would never reach Folds.
    EndFold();
    // BindEggs resets order to 229 itself, so its numbers don't depend on how far Loose items
    // counted down.
    BindEggs();
  }

  // ============================ Eggs ==========

  internal const string EggsPart = "Eggs";
  /// <summary>
  /// Loose items end at 232, so 229 leaves a gap and the two parts never share an order number.
  /// </summary>
  internal const int EggsOrderTop = 229;                    // under "Loose items"

  internal static ConfigEntry<bool> EggsIntoChests { get; private set; }     // "Put eggs into chests"
  internal static ConfigEntry<bool> EggsOnlyLaid { get; private set; }       // "Only eggs hens laid"
  internal static ConfigEntry<bool> EggsLeaveWarming { get; private set; }   // "Leave eggs already warming"
  internal static ConfigEntry<float> EggsRange { get; private set; }         // "Range from the egg to the chest (meters)"
  /// <summary>
  /// The hen and asksvin ranges default to 0, which by their descriptions means EggsRange is used.
  /// </summary>
  internal static ConfigEntry<float> EggsHenRange { get; private set; }      // "Hens' eggs: range (meters)"
  internal static ConfigEntry<float> EggsAsksvinRange { get; private set; }  // "Asksvin eggs: range (meters)"

  /// <summary>
  /// Binds the Eggs fold. It is only called from BindLooseItems, after that part's EndFold.
  /// </summary>
  static void BindEggs()
  {
    BeginFold(EggsPart, EggsOrderTop);
    // On by default. Its description ties it to PickUpLoose and to LooseEggs in the Loose items
    // part.
    EggsIntoChests = Add(EggsPart, "EggsIntoChests", true, "Put eggs into chests",
        "Eggs lying on the ground (a hen's, an asksvin's, or another mod's egg that can hatch) go into chests near them like other loose " +
        "items, within the range below of each egg: only into chests already holding eggs or set up for them (as \"Only into chests already " +
        "holding it\" and \"Follow chest setups\" in Loose items say), a few seconds after they're laid, and never while a player stands " +
        "near. \"Also items dropped on purpose\" (Loose items) doesn't reach eggs: \"Only eggs hens laid\" below decides. Works while " +
        "\"Pick up loose items into chests\" is on. Off: eggs are loose items as before (\"Leave lone eggs while eggs aren't put into " +
        "chests\").");
    // On by default, so only eggs carrying the laid mark go into chests.
    EggsOnlyLaid = Add(EggsPart, "EggsOnlyLaid", true, "Only eggs hens laid",
        "On: only an egg a hen or an asksvin laid while the game looking after it (usually the first player to load the coop) had " +
        "Topper-Upper on goes into a chest (that game marks it, and every player with the pack sees the mark). Every other egg stays " +
        "where it is: one a player dropped, to hatch; one lying there before this version; one laid while a game without the pack looked " +
        "after the hen; and one House Trained's breeding catch-up put in. Off: every egg goes, dropped or laid.");
    // Off by default.
    EggsLeaveWarming = Add(EggsPart, "EggsLeaveWarming", false, "Leave eggs already warming",
        "On: an egg lying alone that the game is already warming to hatch (its hover says warm: near a fire and under a roof) stays where " +
        "it is, even one a hen laid. A new egg starts warming 5 to 10 seconds after it's laid, so a laid egg usually reaches a chest first: " +
        "to let a coop hatch, keep its eggs out of an egg chest's range.");
    // Default 10 m, bounded 0 to 250. EggsReach reads it through OrShared, so 0 becomes the shared
    // chest range and 10 stays 10 m.
    EggsRange = Add(EggsPart, "EggsRange", 10f, "Range from the egg to the chest (meters)",
        "How far from an egg a chest may be to take it. 10 reaches across a coop (hens count the others within 10 m before they breed) " +
        "without reaching the rest of a base. " + ZeroFollows("from the egg"),
        new AcceptableValueRange<float>(0f, 250f));
    // Registers the egg range with ChestSettings, as the other range entries are.
    ChestSettings.Elsewhere("Topper-Upper, Eggs", "Range from the egg to the chest (meters)", EggsRange, "from each egg");
    // The default of 0 falls back to EggsRange per the description. The 0 to 250 bound matches
    // EggsRange.
    EggsHenRange = Add(EggsPart, "EggsHenRange", 0f, "Hens' eggs: range (meters)",
        "How far from a hen's egg a chest may be. 0: \"Range from the egg to the chest\" above.",
        new AcceptableValueRange<float>(0f, 250f));
    EggsAsksvinRange = Add(EggsPart, "EggsAsksvinRange", 0f, "Asksvin eggs: range (meters)",
        "How far from an asksvin's egg a chest may be. 0: \"Range from the egg to the chest\" above. Eggs of any other kind (another " +
        "mod's) always go by that range.",
        new AcceptableValueRange<float>(0f, 250f));
    EndFold();
  }

  /// <summary>How far from an egg a chest may be to take it.</summary>
  internal static float EggsReach => OrShared(EggsRange);

  // ============================ Cooking

  internal const string CookingPart = "Cooking";
  /// <summary>
  /// Linking and products uses 760 down to 749, so 730 keeps Cooking clear of it.
  /// </summary>
  internal const int CookingOrderTop = 730;  // under "Linking and products"

  internal static ConfigEntry<bool> OtherCooking { get; private set; }        // "Other cooking stations"
  internal static ConfigEntry<CookFeedFrom> RawFoodFrom { get; private set; } // "Raw food from"
  internal static ConfigEntry<CookTakeOut> TakeOutOf { get; private set; }    // "Take done food out of"
  internal static ConfigEntry<BurnedFood> Burned { get; private set; }        // "Burned food"
  internal static ConfigEntry<NowhereToGo> Nowhere { get; private set; }      // "Done food with nowhere to go"
  internal static ConfigEntry<bool> OvenWood { get; private set; }            // "The oven's wood with its food"
  internal static ConfigEntry<bool> NeedsFire { get; private set; }           // "Only while its fire burns"
  internal static ConfigEntry<bool> CookAway { get; private set; }            // "Food left in it comes out cooked"
  /// <summary>
  /// Filled in BindCooking with one entry per kind in Kinds.Cooking, keyed by the kind's piece
  /// prefab. CookKind returns null for a null or unknown prefab. Assigning by indexer means a
  /// second Bind replaces entries instead of throwing on a duplicate key.
  /// </summary>
  internal static readonly Dictionary<string, ConfigEntry<bool>> CookKinds = new();     // piece prefab -> on/off
  /// <summary>
  /// Filled in BindCooking from CookListKeys, so it holds exactly the three stations listed there.
  /// CookListOf returns the entered string, or null for any other prefab.
  /// </summary>
  internal static readonly Dictionary<string, ConfigEntry<string>> CookLists = new();   // piece prefab -> what it cooks, in order
  /// <summary>
  /// Drives the per-station list entries in BindCooking. Each tuple gives the prefab used as the
  /// CookLists key, the config key, and a label whose text before the colon names the station in
  /// the list hint.
  /// </summary>
  static readonly (string Station, string Key, string Label)[] CookListKeys =  // piece prefab, setting key, setting name
  [
    ("piece_cookingstation", "CookSpitList", "Cooking Station: what it cooks"),
    ("piece_cookingstation_iron", "CookIronList", "Iron Cooking Station: what it cooks"),
    ("piece_oven", "CookOvenList", "Stone Oven: what it bakes"),
  ];

  /// <summary>A cooking station's on/off, by the prefab of its piece; null for one not named here.</summary>
  internal static ConfigEntry<bool> CookKind(string prefab) =>
      prefab is null || !CookKinds.TryGetValue(prefab, out var kind) ? null : kind;

  /// <summary>A cooking station's list of what it cooks, as entered; null if not named.</summary>
  internal static string CookListOf(string prefab) =>
      prefab is null || !CookLists.TryGetValue(prefab, out var list) ? null : list.Value;

  /// <summary>
  /// Binds the Cooking part: one on/off per known cooking kind, then the shared cooking rules, then
  /// one ordered food list per station in CookListKeys.
  /// </summary>
  static void BindCooking()
  {
    // The fold switch takes 730, and the station switches follow from 729 down. How far they reach
    // depends on how many kinds Kinds.Cooking holds.
    BeginFold(CookingPart, CookingOrderTop);
    // Key, default and name come from each Kinds.Cooking entry. In the description, any "
    // (baking)" is stripped from the name, so a name ending in that suffix opens its description
    // without it.
    foreach (var kind in Kinds.Cooking)
      CookKinds[kind.Prefab] = Add(CookingPart, kind.Key, kind.Default, kind.Name,
          $"{kind.Name.Replace(" (baking)", "")}, while \"Feed stations\" is on: raw food from the chests linked to it as " +
          $"its input (\"Raw food from\" below), and its food taken out the moment it's done, before it can burn (\"Take done food " +
          $"out of\"). Its chests are linked as any station's (\"Key: link this station's chests\", Linking and products).");
    // Off by default: cooking stations not named in Kinds.Cooking aren't handled.
    OtherCooking = Add(CookingPart, "CookOther", false, "Other cooking stations",
        "Cooking stations not named above (another mod's) are cooked on as the game's own are.");
    // Defaults to LinkedInputsOnly, so a station without linked input chests gets no raw food.
    RawFoodFrom = Add(CookingPart, "CookRawFrom", CookFeedFrom.LinkedInputsOnly, "Raw food from",
        "LinkedInputsOnly: a cooking station gets raw food only from the chests linked to it as its input; one with none linked is never " +
        "fed. AlsoChestsNearby: one with no input linked takes it from the chests within \"Input radius around a station\" (Stations), which may " +
        "cook every raw meat in reach. Reserves (\"Keep in reserve\") are kept and maximums (\"Keep at most\", counting cooked food) followed " +
        "either way.");
    TakeOutOf = Add(CookingPart, "CookTakeOut", CookTakeOut.StationsItCooksFor, "Take done food out of",
        "StationsItCooksFor: a cooking station it feeds, or one with any chest linked to it, even if you put the food in yourself. " +
        "EveryCookingStation: every cooking station your game looks after, so nothing put in by hand burns either. Done food goes into " +
        "its linked output chest (one not loaded yet, or not your game's for a moment, is tried again for a minute), else as \"Products " +
        "with no linked output\" says, and past a full one as \"When the linked output is full\" says (Linking and products); with nowhere " +
        "to go, as \"Done food with nowhere to go\" says.");
    Burned = Add(CookingPart, "CookBurned", BurnedFood.PutAwayLikeTheCooked, "Burned food",
        "Food that burned before it could be taken out (it was in a station while your game didn't look after it). PutAwayLikeTheCooked: " +
        "taken out and put away as the cooked food is. LeaveWhereItFalls: taken out and left on the ground by the station.");
    // Defaults to LeaveItInTheStation; TakeItOutOntoTheGround drops done food by the station
    // instead.
    Nowhere = Add(CookingPart, "CookNowhere", NowhereToGo.LeaveItInTheStation, "Done food with nowhere to go",
        "Done food at a station with no output chest linked, when no chest within \"Output radius around a station\" would take it and " +
        "\"Products with no linked output\" puts products away. LeaveItInTheStation: it stays in the station as the game leaves it, where " +
        "it burns unless someone takes it out (food you put in by hand too); no raw food goes in whose cooked food would have nowhere to go, " +
        "nor while such food is in it; food behind it that can go somewhere still comes out, and takes it out onto the ground with it. " +
        "TakeItOutOntoTheGround: it comes out onto the ground by the station instead.");
    // Passed to Bind under the key CookFuel, while the property is OvenWood.
    OvenWood = Add(CookingPart, "CookFuel", true, "The oven's wood with its food",
        "A stone oven it feeds raw food gets its wood too, from the same chests, whatever \"Stone Oven (its fuel)\" (Stations) says; with " +
        "\"Fuel only while there's something to process\" on, only while it has something to bake. Off: its wood only as \"Stone Oven (its " +
        "fuel)\" says.");
    // On by default, so the two spit stations get raw food only while their fire burns.
    NeedsFire = Add(CookingPart, "CookNeedsFire", true, "Only while its fire burns",
        "A cooking station and an iron cooking station cook only over a burning fire: on, they get raw food only while theirs burns, so " +
        "food doesn't wait raw in them. Off: fed whether or not it burns.");
    CookAway = Add(CookingPart, "CookAway", true, "Food left in it comes out cooked",
        "A cooking station cooks only while someone is near it, and when its base loads again the game counts the whole time away at once, so " +
        "food left in it comes back burned. On: for a station whose done food is taken out, that time is counted in parts, each item taken " +
        "out once it's done, so it comes out cooked, not burned. Its fuel burns for the whole time either way. Off: as the game.");
    // One list entry per station in CookListKeys. Deconstruction in foreach gives fresh station,
    // key and label variables on each pass, so the lambda below captures that pass's own prefab.
    foreach (var (station, key, label) in CookListKeys)
    {
      // Empty by default, which the attached spec's EmptyMeans describes as everything the station
      // can cook.
      CookLists[station] = Add(CookingPart, key, string.Empty, label,
          "Which raw foods it cooks from chests, in order, by the game's prefab names, separated by commas: the first gets a free slot " +
          "first, and one stopped by its reserve or maximum passes its turn. Empty: everything it can cook, in the game's order.");
      // The hint uses the label up to its colon, lowercased: "Stone Oven: what it bakes" gives
      // "Which raw foods the stone oven cooks from chests, in order." Every label in CookListKeys
      // has a colon, so IndexOf never returns -1 here. The filter accepts only names among
      // GameThings.Inputs for that station, and the list is ordered.
      Lists.Attach(CookLists[station], ItemList(
          "Which raw foods the " + label.Substring(0, label.IndexOf(':')).ToLowerInvariant() + " cooks from chests, in order.",
          thing => GameThings.Inputs(station).Contains(thing.Name), true, "everything it can cook"));
    }
    EndFold();
  }

  // ============================ General, lights, stations, counts, chests, links

  internal const string LightsPart = "Lights and fires", StationsPart = "Stations", FirstPart = "What each station takes first",
      CountsPart = "Reserves and maximums", ChestsPart = "Which chests", LinksPart = "Linking and products",
      FriendsPart = "Friends and the server";
  /// <summary>
  /// Shared by the LeaveOne entry and by the RenameOldSwitch and OldSwitchFromSingleRelease calls,
  /// so all three refer to the same key.
  /// </summary>
  internal const string LeaveOneKey = "LeaveOne";

  /// <summary>
  /// Not bound through Add. Bind takes it from settings.Enabled and hooks Version to it separately.
  /// </summary>
  internal static ConfigEntry<bool> Enabled { get; private set; }        // the module's tick in the game's module list
  internal static ConfigEntry<bool> FeedLights { get; private set; }     // "Feed lights and fires"
  internal static ConfigEntry<bool> FeedStations { get; private set; }   // "Feed stations"

  /// <summary>
  /// ChestRange reads it by handing the entry to ChestSettings.RangeOf, not through OrShared.
  /// </summary>
  internal static ConfigEntry<float> Range { get; private set; }         // "Chest range"
  internal static ConfigEntry<SayAdded> Say { get; private set; }        // "Say what was added"
  internal static ConfigEntry<int> LookPerFrame { get; private set; }    // "Things looked at per frame"
  internal static ConfigEntry<int> FeedsPerFrame { get; private set; }   // "Feeds per frame"
  internal static ConfigEntry<float> LightsEvery { get; private set; }   // "Look at each light every (seconds)"
  internal static ConfigEntry<float> StationsEvery { get; private set; } // "Look at each station every (seconds)"
  internal static ConfigEntry<float> CountEvery { get; private set; }    // "Count the chests at most every (seconds)"
  internal static ConfigEntry<bool> LogFeeds { get; private set; }       // "Write what's fed to the log"

  // ---- Lights and fires

  internal static ConfigEntry<float> LightRange { get; private set; }             // "Light range (meters around you)"
  internal static ConfigEntry<bool> OtherLights { get; private set; }             // "Other kinds of light"
  internal static ConfigEntry<bool> Candles { get; private set; }                 // "Resin candles"
  internal static ConfigEntry<bool> WorldFires { get; private set; }              // "Fires the world made"
  internal static ConfigEntry<LightTopUp> LightTopUpAt { get; private set; }      // "Top up when it has room for"
  internal static ConfigEntry<FuelFrom> LightFuelFrom { get; private set; }       // "Take its fuel from"
  internal static ConfigEntry<float> LightChestRange { get; private set; }        // "Range around the light" (with ChestsNearTheLight)
  internal static ConfigEntry<ShortFirst> WhenShort { get; private set; }         // "When fuel is short, first"
  internal static ConfigEntry<KeyboardShortcut> LightKey { get; private set; }    // "Key: feed this one or leave it alone"
  internal static ConfigEntry<KeySteps> LightKeySteps { get; private set; }       // "What the key does"
  internal static ConfigEntry<bool> LightHover { get; private set; }              // "Hover line"

  /// <summary>
  /// Filled in Bind from Kinds.Lights, keyed by piece prefab. LightKind returns null for a null
  /// prefab or one not in the table.
  /// </summary>
  internal static readonly Dictionary<string, ConfigEntry<bool>> LightKinds = new();  // piece prefab -> on/off

  // ---- Stations

  internal static ConfigEntry<bool> OtherStations { get; private set; }           // "Other mods' stations"
  /// <summary>
  /// StationReach reads it through OrShared: the default 10 stays 10 m, and 0 becomes
  /// ChestSettings.SharedRange.
  /// </summary>
  internal static ConfigEntry<float> StationRadius { get; private set; }          // "Input radius around a station": what a station takes
  /// <summary>
  /// Defaults to 0, so out of the box StationOutputReach is the shared chest range. A value of 120
  /// gives 120 m; OrShared caps anything above 250 at 250.
  /// </summary>
  internal static ConfigEntry<float> StationOutputRadius { get; private set; }    // "Output radius around a station": what a station makes
  internal static ConfigEntry<StationTopUp> StationTopUpAt { get; private set; }  // "Top up when it has room for"
  internal static ConfigEntry<bool> FuelOnlyWhileWorking { get; private set; }    // "Fuel only while there's something to process"
  internal static ConfigEntry<bool> TapFermenter { get; private set; }            // "Tap the fermenter when it's ready"
  /// <summary>
  /// The station key, its steps and its hover switch take the same defaults as their light
  /// counterparts: Left Alt + E, FedAndLeftAlone, and on.
  /// </summary>
  internal static ConfigEntry<KeyboardShortcut> StationKey { get; private set; }
  internal static ConfigEntry<KeySteps> StationKeySteps { get; private set; }
  internal static ConfigEntry<bool> StationHover { get; private set; }

  /// <summary>
  /// Filled from Kinds.Stations in Bind. StationKind returns null for a null or unknown prefab.
  /// </summary>
  internal static readonly Dictionary<string, ConfigEntry<bool>> StationKinds = new();

  // ---- What each station takes first

  internal static readonly Dictionary<string, ConfigEntry<string>> Firsts = new();  // piece prefab -> its list
  internal static ConfigEntry<string> KilnWoods { get; private set; }   // "Charcoal kiln: the woods it may take"
  internal static ConfigEntry<string> NeverTake { get; private set; }   // "Never take, for anything"

  // ---- Reserves and maximums

  internal static ConfigEntry<string> Reserves { get; private set; }         // "Keep in reserve"
  internal static ConfigEntry<string> Maximums { get; private set; }         // "Keep at most"
  internal static ConfigEntry<CountAround> CountWhere { get; private set; }  // "Count them"
  /// <summary>
  /// Read through CountingRange. While ChestSettings.ForEveryModOn is true, or the value is under 5
  /// (the default 0 included), ChestRange is used instead; otherwise the value is used, capped at
  /// 250. So 3 gives ChestRange, and 40 gives 40 m.
  /// </summary>
  internal static ConfigEntry<float> CountRange { get; private set; }        // "Count range (meters)"
  internal static ConfigEntry<bool> CountReserved { get; private set; }
  internal static ConfigEntry<bool> CountCarried { get; private set; }
  internal static ConfigEntry<bool> CountStations { get; private set; }

  // ---- Which chests

  internal static ConfigEntry<LeaveOneHere> LeaveOne { get; private set; }
  /// <summary>
  /// Rules and CountRules both turn OnlyChestsIBuilt into ChestRules.OnlyBuiltByMe.
  /// </summary>
  internal static ConfigEntry<WhichChests> Chests { get; private set; }
  /// <summary>
  /// Rules picks its Skip predicate from this. When on, only obliterators are skipped; when off,
  /// private chests are skipped as well.
  /// </summary>
  internal static ConfigEntry<bool> PersonalChests { get; private set; }
  /// <summary>
  /// Only UsedLikeAnyOther sets ChestRules.UseReserved, and only in Rules. CountRules leaves
  /// UseReserved at ChestRules' default.
  /// </summary>
  internal static ConfigEntry<ReservedChests> Reserved { get; private set; }

  // ---- Linking and products

  internal static ConfigEntry<KeyboardShortcut> LinkKey { get; private set; }
  internal static ConfigEntry<bool> Glow { get; private set; }
  internal static ConfigEntry<Color> InputColour { get; private set; }
  internal static ConfigEntry<Color> OutputColour { get; private set; }
  internal static ConfigEntry<Color> BothColour { get; private set; }
  internal static ConfigEntry<LinkedFuel> FuelWhenLinkedEmpty { get; private set; }
  internal static ConfigEntry<bool> LinkedKeepOne { get; private set; }
  internal static ConfigEntry<NoOutputChoice> NoLinkedOutput { get; private set; }
  internal static ConfigEntry<FullOutputChoice> LinkedOutputFull { get; private set; }
  internal static ConfigEntry<bool> OnlyWhereHeld { get; private set; }
  internal static ConfigEntry<bool> FollowSetups { get; private set; }
  internal static ConfigEntry<bool> LeaveOthersMarked { get; private set; }
  internal static ConfigEntry<float> WaitBeforePutting { get; private set; }
  internal static ConfigEntry<bool> EmptyWindmillEarly { get; private set; }  // "Empty the windmill as soon as it holds flour"

  // ---- Friends and the server

  internal static ConfigEntry<FriendsWithout> Friends { get; private set; }  // handing a friend's stations to their game
  internal static ConfigEntry<bool> StandAside { get; private set; }         // standing aside while the server feeds a station

  /// <summary>Counts every change of a setting, so the lights and stations wake again.</summary>
  internal static int Version { get; private set; }

  /// <summary>
  /// Binds everything in a fixed sequence. First come the General entries, with no fold. Then the
  /// folds follow: Lights and fires, Stations, What each station takes first, Reserves and
  /// maximums, Which chests, Linking and products, Cooking, Catch-up, Loose items, Eggs, and
  /// Friends and the server. Until this runs every entry property is null, and Rules, CountRules
  /// and the prefab lookups would dereference or miss them.
  /// </summary>
  internal static void Bind(Kit.ModuleSettings settings)
  {
    // Stored first, because Add and BeginFold bind through bound; any call before this line would
    // dereference null.
    bound = settings;
    Enabled = settings.Enabled;
    // Enabled doesn't pass through Add, so it gets its own Version handler here; toggling the
    // module then counts as a change like any other setting.
    Enabled.SettingChanged += (sender, args) => Version++;
    // ChestSettings and LastOneSettings bind their entries before this module's own. LeaveOne
    // later reads LastOneSettings.SharedLeaveOne, and Rules reads LastOneSettings.LeavesOne.
    ChestSettings.Bind(settings);
    LastOneSettings.BindLeaveOne(settings);

    // The ten General entries take 990 down to 981 while foldSettings is null, so they join no
    // fold.
    order = 990;
    FeedLights = Add("General", "FeedLights", true, "Feed lights and fires",
        "Torches, sconces, braziers, fires, the hearth and the hot tub within \"Light range\" (Lights and fires) of you are topped up with " +
        "their fuel from the chests within \"Chest range\" (a few settings below) of you, or near each light (\"Take its fuel from\"), by the " +
        "rules in \"Lights and fires\" and your reserves. Only the ones your game looks after (the first player near a base looks after it); " +
        "never from a chest another player's game has.");
    FeedStations = Add("General", "FeedStations", true, "Feed stations",
        "Smelters, the blast furnace, the charcoal kiln, the windmill, the spinning wheel, the eitr refinery, the Frigid Kiln, the fermenter, " +
        "the shield generator and the Frost Foundry are fed from the chests within \"Input radius around a station\" (Stations) of them by " +
        "your rules (\"Stations\", \"What each station takes first\", \"Reserves and maximums\"), and what they make is put away (\"Linking " +
        "and products\"). Cooking stations linked to chests cook from them, their food taken out before it burns (\"Cooking\"). With " +
        "Brennvik's Server-Side QoL Pack on the server, the stations of friends without the pack near you can be handed to your game to " +
        "feed as your own. The catch-up (\"Catch-up\" below) works only with this on. Off: stations work as in the game. Keep it off while " +
        "another mod feeds your stations.");
    // Gets the same MovedDefault call with false and 1 as PickUpLoose, right after its binding
    // with default true.
    settings.MovedDefault(FeedStations, false, 1);
    // Default 0. ChestRange hands the entry to ChestSettings.RangeOf. The description gives 5 m as
    // the least own value.
    Range = Add("General", "Range", 0f, "Chest range (meters)",
        "How far from you a chest may be for lights' fuel (\"chests near you\") and for counting your reserves, and how far from you loose " +
        "items are picked up. 0 (out of the box): the range in \"Chests (every mod)\". Another number: this mod's own range, in meters (at " +
        "least 5), unless \"Use this range in every mod\" is on there.",
        new AcceptableValueRange<float>(0f, 250f));
    // Registers Range with ChestSettings together with the label of the uses it reaches.
    ChestSettings.Reaches("Topper-Upper (lights' fuel near you, reserves, loose items near you)", "Chest range (meters)", Range);
    Say = Add("General", "SayAdded", SayAdded.Off, "Say what was added",
        "Off: it works quietly. TopLeft: a line at the top left for each feed (\"Added 10 Iron scrap to the Smelter\"). Centre: the same in " +
        "the middle of the screen.");
    // At the default 4 and 60 frames a second, 4 × 60 = 240 things a second, as the description
    // says.
    LookPerFrame = Add("General", "LookPerFrame", 4, "Things looked at per frame",
        "How many lights and stations whose turn has come are looked at in one frame. More notices faster; fewer costs less. 4 looks at 240 " +
        "things a second at 60 frames a second.",
        new AcceptableValueRange<int>(1, 20));
    // One to five feeds per frame, default 1.
    FeedsPerFrame = Add("General", "FeedsPerFrame", 1, "Feeds per frame",
        "How many lights or stations are fed in one frame. A burst on arriving at a base after a long absence is spread over the next frames.",
        new AcceptableValueRange<int>(1, 5));
    LightsEvery = Add("General", "LightsEvery", 10f, "Look at each light every (seconds)",
        "How often each light or fire near you is looked at. A torch burns one resin in hours, so a few seconds is plenty.",
        new AcceptableValueRange<float>(2f, 120f));
    StationsEvery = Add("General", "StationsEvery", 3f, "Look at each station every (seconds)",
        "How often each station is looked at, for feeding and for what it made.",
        new AcceptableValueRange<float>(1f, 60f));
    // Half a second to 10 seconds, default 2.
    CountEvery = Add("General", "CountEvery", 2f, "Count the chests at most every (seconds)",
        "How often what the chests hold is counted again for your reserves and maximums. In between, each feed takes off what it took.",
        new AcceptableValueRange<float>(0.5f, 10f));
    LogFeeds = Add("General", "LogFeeds", false, "Write what's fed to the log",
        "For troubleshooting: a line in BepInEx\\LogOutput.log for each feed and each put-away (what, how many, from and to where). Off: no lines.");

    // Lights and fires opens at 950, well below General's last number, 981.
    BeginFold(LightsPart, 950);
    // LightReach reads it through OrShared: 50 stays 50 m, and 0 becomes the shared chest range.
    // Its own bound is 0 to 128.
    LightRange = Add(LightsPart, "LightRange", 50f, "Light range (meters around you)",
        "Lights and fires within this distance of you are topped up. " + ZeroFollows("from you"),
        new AcceptableValueRange<float>(0f, 128f));
    // One switch per Kinds.Lights entry, keyed by prefab. Trim on the description drops the
    // trailing space left when a kind's Note is empty.
    foreach (var kind in Kinds.Lights)
      LightKinds[kind.Prefab] = Add(LightsPart, kind.Key, kind.Default, kind.Name,
          $"Topped up from chests: {kind.Name}. {kind.Note}".Trim());
    // Off by default.
    Candles = Add(LightsPart, "Candles", false, "Resin candles",
        "Refill resin candles too. The game itself won't let a hand refill them (they last their 3 resin and go out), so this goes past " +
        "the game's own rule.");
    OtherLights = Add(LightsPart, "OtherLights", true, "Other kinds of light",
        "Player-built lights and fires that aren't named above (another mod's torches) are topped up too.");
    WorldFires = Add(LightsPart, "WorldFires", false, "Fires the world made",
        "Fires and torches that weren't built by a player (a camp's fire, a dungeon's torch). Off: only what players built.");
    // Defaults to RoomForOne.
    LightTopUpAt = Add(LightsPart, "LightTopUpAt", LightTopUp.RoomForOne, "Top up when it has room for",
        "RoomForOne: as soon as one more fuel fits (a torch stays nearly full). HalfEmpty: once it's half empty. Empty: only once it's out.");
    LightFuelFrom = Add(LightsPart, "LightFuelFrom", FuelFrom.ChestsNearYou, "Take its fuel from",
        "ChestsNearYou: chests within Topper-Upper's own \"Chest range\" (at the top) of you; 0 there is the range in \"Chests (every mod)\". " +
        "ChestsNearTheLight: only chests within \"Range around the light\" (below) of the light itself.");
    // Per its description it matters only with ChestsNearTheLight. LightChestReach reads it
    // through OrShared, so the default 10 stays 10 m and 0 becomes the shared range.
    LightChestRange = Add(LightsPart, "LightChestRange", 10f, "Range around the light (meters)",
        "With ChestsNearTheLight: how near the light a chest must be. " + ZeroFollows("from the light"),
        new AcceptableValueRange<float>(0f, 50f));
    ChestSettings.Elsewhere("Topper-Upper, Lights and fires", "Range around the light (meters)", LightChestRange,
        "from the light, with \"Take its fuel from\" ChestsNearTheLight");
    WhenShort = Add(LightsPart, "WhenShort", ShortFirst.TheEmptiest, "When fuel is short, first",
        "TheEmptiest: the light with the least fuel left is topped up first. TheNearest: the one nearest you.");
    // BepInEx's KeyboardShortcut takes the main key first and modifiers after, so this is Left Alt
    // + E; StationKey uses the same pair.
    LightKey = Add(LightsPart, "LightKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
        "Key: feed this one or leave it alone",
        "Pointing at a light or fire, switches it between fed and left alone; saved on it, for every player on the pack. The game's own E " +
        "isn't used for that press.");
    LightKeySteps = Add(LightsPart, "LightKeySteps", KeySteps.FedAndLeftAlone, "What the key does",
        "FedAndLeftAlone: switches between the two. FedLeftAloneAndAsItsKind: goes round three: as its kind's switch says, fed whatever " +
        "its kind says, left alone.");
    LightHover = Add(LightsPart, "LightHover", true, "Hover line",
        "A line in a light's hover text: fed or left alone, the key, and why it isn't fed when it isn't (\"Resin kept: 48 near you, 50 kept\").");
    EndFold();

    // Stations opens at 890.
    BeginFold(StationsPart, 890);
    // Like the lights: one switch per Kinds.Stations entry, with the same Trim on the description.
    foreach (var kind in Kinds.Stations)
      StationKinds[kind.Prefab] = Add(StationsPart, kind.Key, kind.Default, kind.Name,
          $"Fed from chests while \"Feed stations\" is on: {kind.Name}. {kind.Note}".Trim());
    OtherStations = Add(StationsPart, "OtherStations", false, "Other mods' stations",
        "Stations another mod adds (its own smelters and kilns) are fed as the game's own are.");
    // Default 10 m, bounded 0 to 50. StationReach applies OrShared, so 0 means the shared range.
    StationRadius = Add(StationsPart, "StationRadius", 10f, "Input radius around a station (meters)",
        "A station takes from chests within this distance of it (unless it has input chests linked; then only its fuel can, by \"Fuel when " +
        "the linked inputs have none\"). What it makes goes by \"Output radius around a station\" below. " + ZeroFollows("from the station"),
        new AcceptableValueRange<float>(0f, 50f));
    ChestSettings.Elsewhere("Topper-Upper, Stations", "Input radius around a station (meters)", StationRadius, "from each station, for what it takes");
    // Bounded 0 to 250, unlike the input radius's 50.
    StationOutputRadius = Add(StationsPart, "StationOutputRadius", 0f, "Output radius around a station (meters)",
        "What a station makes is put away into chests within this distance of it, when it has no output chest linked or its linked output is full; " +
        "which of those chests take it, \"Linking and products\" says (out of the box, only one already holding it or set up for it). " +
        ZeroFollows("from the station"),
        new AcceptableValueRange<float>(0f, 250f));
    ChestSettings.Elsewhere("Topper-Upper, Stations", "Output radius around a station (meters)", StationOutputRadius, "from each station, for what it makes");
    // Defaults to HalfEmpty.
    StationTopUpAt = Add(StationsPart, "StationTopUpAt", StationTopUp.HalfEmpty, "Top up when it has room for",
        "HalfEmpty: once half its queue is free, then filled up: fewer, larger feeds. RoomForOne: as soon as one fits.");
    FuelOnlyWhileWorking = Add(StationsPart, "FuelOnlyWhileWorking", true, "Fuel only while there's something to process",
        "A smelter, furnace or refinery gets coal or sap only while it has something to smelt or refine, so an idle one doesn't lock " +
        "fuel away; the Frost Foundry only while it's casting; the stone oven only while it's baking.");
    TapFermenter = Add(StationsPart, "TapFermenter", true, "Tap the fermenter when it's ready",
        "A ready fermenter is tapped, and its meads put away like any product.");
    StationKey = Add(StationsPart, "StationKey", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt),
        "Key: feed this one or leave it alone",
        "Pointing at a station, switches it between fed and left alone; saved on it, for every player on the pack. The game's " +
        "own E isn't used for that press.");
    StationKeySteps = Add(StationsPart, "StationKeySteps", KeySteps.FedAndLeftAlone, "What the key does",
        "FedAndLeftAlone: switches between the two. FedLeftAloneAndAsItsKind: goes round three: as its kind's switch says, fed whatever " +
        "its kind says, left alone.");
    StationHover = Add(StationsPart, "StationHover", true, "Hover lines",
        "Lines in a station's hover text: fed or left alone, its linked chests, the keys, and why it isn't fed when it isn't " +
        "(\"Black Metal at its most: 121/120\").");
    EndFold();

    // What each station takes first opens at 840. The Firsts entries are keyed by station prefab,
    // and their defaults are comma lists in priority order.
    BeginFold(FirstPart, 840);
    Firsts["smelter"] = Add(FirstPart, "SmelterFirst",
        "SilverOre, IronScrap, IronOre, BronzeScrap, TinOre, CopperScrap, CopperOre", "Smelter",
        "What the smelter takes first, by the game's prefab names, separated by commas: the first gets the room first, and one stopped by " +
        "its reserve or maximum passes its turn. Names left out go last, in the game's order.");
    Firsts["blastfurnace"] = Add(FirstPart, "BlastFurnaceFirst", "GoldOre, FlametalOreNew, BlackMetalScrap", "Blast Furnace",
        "What the blast furnace takes first (GoldOre is Petrified Tissue, which makes Bloodgold). Names left out go last.");
    // Default "Wood" alone. Its list spec is attached separately below, with the charcoal_kiln
    // inputs as its filter.
    KilnWoods = Add(FirstPart, "KilnWoods", "Wood", "Charcoal kiln: the woods it may take",
        "The woods the charcoal kiln takes from chests, in order, by prefab names: Wood alone out of the box, so Fine wood and Corewood " +
        "(RoundLog) are kept for building. Empty: every wood it burns.");
    Firsts["windmill"] = Add(FirstPart, "WindmillFirst", "Oat, Barley, OatSeeds", "Windmill",
        "What the windmill takes first. Seeds last: Barley and Oat Seeds are also what their crops are planted from (and the reserves keep " +
        "some of each).");
    Firsts["fermenter"] = Add(FirstPart, "FermenterFirst", string.Empty, "Fermenter",
        "Which mead bases the fermenter takes first, by prefab names (MeadBaseHealthMinor …). Empty: the game's order.");
    Firsts["piece_shieldgenerator"] = Add(FirstPart, "ShieldFirst", "BoneFragments, CharredBone", "Shield Generator",
        "Which fuel the shield generator takes first.");
    Firsts["piece_turret"] = Add(FirstPart, "BallistaFirst", "TurretBoltWood", "Ballista",
        "Which missiles the ballista takes first (it holds one kind at a time; loaded, it takes only more of that kind).");
    NeverTake = Add(FirstPart, "NeverTake", string.Empty, "Never take, for anything",
        "Items never taken for any light or station, by prefab names, separated by commas.");
    EndFold();

    // Called while no fold is open, so anything it binds through Add joins no fold.
    PickerSettings.Bind(settings);
    // Attaches an ordered item list to each Firsts entry. station is copied into a local on each
    // pass, so the filter lambda captures that station's prefab.
    foreach (var first in Firsts)
    {
      var station = first.Key;
      // Uses the display name recorded for the entry if there is one, otherwise the prefab key,
      // lowercased. The smelter's name "Smelter" gives "What the smelter takes first: …".
      var name = (Kit.ModuleSettings.HintsOf(first.Value)?.DispName ?? station).ToLowerInvariant();
      Lists.Attach(first.Value, ItemList($"What the {name} takes first: the first gets the room first.",
          thing => GameThings.Inputs(station).Contains(thing.Name), true, "the game's own order"));
    }
    Lists.Attach(KilnWoods, ItemList("The woods the charcoal kiln takes from chests, in order.",
        thing => GameThings.Inputs("charcoal_kiln").Contains(thing.Name), true, "every wood it burns"));
    // No filter, not ordered, and no EmptyMeans: any item may be listed, in any order.
    Lists.Attach(NeverTake, ItemList("Items never taken for any light or station.", null, false, null));

    // Reserves and maximums opens at 810.
    BeginFold(CountsPart, 810);
    // By default it keeps 50 each of Resin, Barley, Flax and OatSeeds, written as item:amount.
    Reserves = Add(CountsPart, "Reserves", "Resin:50, Barley:50, Flax:50, OatSeeds:50", "Keep in reserve",
        "Items kept back for everything this mod takes, as item:amount by prefab names. \"Resin:50\": torches are topped up only while more " +
        "than 50 Resin are near you (\"Count range\" below), and never below 50. Barley, Flax and Oat Seeds are kept as seed stock.");
    Maximums = Add(CountsPart, "Maximums", string.Empty, "Keep at most",
        "Products not made past an amount, as item:amount by prefab names. \"BlackMetal:120\": scrap stops going into the blast furnace once " +
        "120 Black Metal are near you (\"Count range\" below), counting what's queued in stations and lying at their outputs (below), and " +
        "starts again when you take some.");
    // Amount lists accept ':' or '=' as amount marks. NewAmount is 50 here and 100 for maximums;
    // LeastAmount is 0 for both.
    Lists.Attach(Reserves, AmountList("Items kept back for everything this mod takes, each with how many.", 50));
    Lists.Attach(Maximums, AmountList("Products not made past an amount, each with how many.", 100));
    // Defaults to AroundYou.
    CountWhere = Add(CountsPart, "CountWhere", CountAround.AroundYou, "Count them",
        "AroundYou: reserves and maximums count the chests within \"Count range\" (below) of you. AroundEachStation: the chests within \"Count range\" of " +
        "each station, for its own feed.");
    CountRange = Add(CountsPart, "CountRange", 0f, "Count range (meters)",
        "How far the count reaches. 0: Topper-Upper's own \"Chest range\" (at the top). While \"Use this range in every mod\" (Chests, every mod) is " +
        "on, that range.",
        new AcceptableValueRange<float>(0f, 250f));
    // Registered with ChestSettings.ReachesThrough, naming Topper-Upper's Chest range as what it
    // falls back to.
    ChestSettings.ReachesThrough("Topper-Upper, Reserves and maximums", "Count range (meters)", CountRange, "Topper-Upper's Chest range");
    CountReserved = Add(CountsPart, "CountReserved", true, "Count reserved chests",
        "Chests reserved with Reserve Stock count toward reserves and maximums (they're never taken from).");
    CountCarried = Add(CountsPart, "CountCarried", false, "Count what you carry",
        "What you carry counts toward reserves and maximums too.");
    CountStations = Add(CountsPart, "CountStations", true, "Count what stations hold and what lies at their outputs",
        "For maximums: what's queued in the stations within \"Count range\" (and a windmill's flour, a fermenter's meads), and what lies at " +
        "their outputs, counts as made. Off: only the chests count, and a full furnace can overshoot by its queue.");
    EndFold();

    // Which chests opens at 780.
    BeginFold(ChestsPart, 780);
    // Maps the shared switch to this enum: FollowChestsEveryMod when
    // LastOneSettings.SharedLeaveOne is true, otherwise Always. The same value is handed to both
    // calls around the binding.
    var oldSwitch = LastOneSettings.SharedLeaveOne ? LeaveOneHere.FollowChestsEveryMod : LeaveOneHere.Always;
    // Runs before LeaveOne is bound, with the config file from settings.Enabled, this part's
    // section, LeaveOneKey and that value.
    LastOneSettings.RenameOldSwitch(settings.Enabled.ConfigFile, settings.SectionOf(ChestsPart), LeaveOneKey, oldSwitch);
    // Defaults to FollowChestsEveryMod. Rules reads it through LastOneSettings.LeavesOne.
    LeaveOne = Add(ChestsPart, LeaveOneKey, LeaveOneHere.FollowChestsEveryMod, "Leave one of each item in every chest",
        "Whether one of each stackable item stays in every chest Topper-Upper takes fuel and inputs from, so the quick stack still knows where it " +
        "belongs. FollowChestsEveryMod (the default): as \"Leave one of each item in chests\" in \"Chests (every mod)\" says (on out of the box). Always: one always stays. Never: the " +
        "last one is taken too. (Linked input chests have their own \"Linked input chests keep one of each\".)");
    // Runs once the entry exists and receives it, along with the part, the key, a module id string
    // and the same value.
    LastOneSettings.OldSwitchFromSingleRelease(settings, LeaveOne, ChestsPart, LeaveOneKey, "modprojects.topperupper", oldSwitch);
    // The part's name doubles as this entry's display name.
    Chests = Add(ChestsPart, "Chests", WhichChests.AnyChestICanOpen, ChestsPart,
        "AnyChestICanOpen: every chest you could open by hand (never a private one or one behind a ward that isn't yours). OnlyChestsIBuilt: " +
        "only chests you built. The world's own chests and gravestones are never used.");
    PersonalChests = Add(ChestsPart, "PersonalChests", true, "Use my personal chests",
        "On: your own personal chests are used like any other. Off: they're left alone.");
    // Passed to Bind under the key ReservedChests; defaults to LeftAlone.
    Reserved = Add(ChestsPart, "ReservedChests", ReservedChests.LeftAlone, "Reserved chests",
        "Chests reserved with Reserve Stock. LeftAlone: never taken from, and put into only when linked to a station as its output. UsedLikeAnyOther: " +
        "used as any chest.");
    EndFold();

    // Linking and products opens at 760.
    BeginFold(LinksPart, 760);
    // Left Alt + J by default.
    LinkKey = Add(LinksPart, "LinkKey", new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt), "Key: link this station's chests",
        "Pointing at a station, starts linking its chests: then E on a chest makes it an input (the station takes only from its inputs) or no longer one, " +
        "Left Shift + E the same for an output (what it makes goes there); a chest can be both. While linking, a chest's hover text says what each key " +
        "will do. The key again at the station, opening a menu, walking 30 m away or a minute without a change ends it.");
    Glow = Add(LinksPart, "Glow", true, "Linked chests glow",
        "While you point at a station, and while linking, its linked chests glow (only on your screen).");
    // Unity's three-argument Color leaves alpha at 1, as do the other two colours.
    InputColour = Add(LinksPart, "InputColour", new Color(0.2f, 1f, 0.3f), "Input color",
        "The glow of a linked input chest.");
    OutputColour = Add(LinksPart, "OutputColour", new Color(0.3f, 0.6f, 1f), "Output color",
        "The glow of a linked output chest.");
    BothColour = Add(LinksPart, "BothColour", new Color(1f, 0.75f, 0.2f), "Input and output color",
        "The glow of a chest linked as both the station's input and its output.");
    FuelWhenLinkedEmpty = Add(LinksPart, "FuelWhenLinkedEmpty", LinkedFuel.FromChestsNearby, "Fuel when the linked inputs have none",
        "A station with linked input chests takes its fuel from them too. FromChestsNearby: when they have none, from the chests within " +
        "\"Input radius around a station\" (Stations) of it. OnlyFromTheLinkedChests: never from anywhere else.");
    LinkedKeepOne = Add(LinksPart, "LinkedKeepOne", true, "Linked input chests keep one of each",
        "One of each item stays in a linked input chest too. Off: it may be emptied.");
    NoLinkedOutput = Add(LinksPart, "NoLinkedOutput", NoOutputChoice.PutAwayLikeTheQuickStack, "Products with no linked output",
        "PutAwayLikeTheQuickStack: into chests within \"Output radius around a station\" (Stations) of the station, by the quick stack's rules below. LeaveWhereTheyFall: " +
        "left on the ground for you.");
    LinkedOutputFull = Add(LinksPart, "LinkedOutputFull", FullOutputChoice.PutAwayLikeTheQuickStack, "When the linked output is full",
        "PutAwayLikeTheQuickStack: the rest into chests within \"Output radius around a station\" (Stations) of the station. LeaveWhereTheyFall: left on the " +
        "ground. StopFeedingTheStation: left, and the station isn't fed until its output has room again.");
    OnlyWhereHeld = Add(LinksPart, "OnlyWhereHeld", true, "Put away only into chests that already hold it",
        "As the quick stack: a product goes only into a chest already holding some (or set up to take it). Off: any chest within the " +
        "station's output radius with room.");
    FollowSetups = Add(LinksPart, "FollowSetups", true, "Follow chest setups",
        "Chests set up with StoreStash to take only some things get only those, and get them first.");
    LeaveOthersMarked = Add(LinksPart, "LeaveOthersMarked", true, "Leave chests others marked as theirs alone",
        "A chest another player marked as theirs (StoreStash's Left Alt + H) gets nothing put away.");
    // Half a second to 10 seconds, default 1.
    WaitBeforePutting = Add(LinksPart, "WaitBeforePutting", 1f, "Wait before putting a product away (seconds)",
        "How long a product lies at its station's output before it's put away.",
        new AcceptableValueRange<float>(0.5f, 10f));
    EmptyWindmillEarly = Add(LinksPart, "EmptyWindmillEarly", false, "Empty the windmill as soon as it holds flour",
        "The windmill keeps its flour until a stack is full or its input changes. On: its flour comes out (and is put away) as soon as it " +
        "holds some.");
    EndFold();

    // Cooking, Catch-up and Loose items are bound after Linking and products. Each BeginFold sets
    // its own top, so their order numbers come from their constants, not from this call sequence.
    BindCooking();
    BindCatchUp();
    order = LooseOrderTop;
    BindLooseItems(settings);

    // Friends and the server opens at 190, below the egg orders (229 down to 223).
    BeginFold(FriendsPart, 190);
    // Passed to Bind under the key FriendsWithout; defaults to LeaveThem.
    Friends = Add(FriendsPart, "FriendsWithout", FriendsWithout.LeaveThem, "Lights and stations a friend's game without this mod looks after",
        "LeaveThem: not fed. FeedThemAsAHandWould: fed from your chests the way pressing E does, one message to that friend's game per " +
        "item; if they walk away while it's on its way, that item is lost.");
    // On by default.
    StandAside = Add(FriendsPart, "StandAside", true, "Stand aside while the server feeds a station",
        "A station near you whose game turns to nobody for a moment (a mod on the server that feeds stations takes them over that way) is " +
        "left alone for a minute, so the two don't write it at the same instant. Brennvik's Server-Side QoL Pack hands a station back to " +
        "the game that had it; only if that player left in the moment it was feeding the station does the station turn to nobody.");
    EndFold();
  }

  /// <summary>A light's or fire's on/off, by the prefab of its piece; null for one not named here.</summary>
  internal static ConfigEntry<bool> LightKind(string prefab) =>
      prefab is null || !LightKinds.TryGetValue(prefab, out var kind) ? null : kind;

  /// <summary>A station's on/off, by the prefab of its piece; null for one not named here.</summary>
  internal static ConfigEntry<bool> StationKind(string prefab) =>
      prefab is null || !StationKinds.TryGetValue(prefab, out var kind) ? null : kind;

  /// <summary>What a station takes first, as entered; null for one not named here.</summary>
  internal static string FirstOf(string prefab) =>
      prefab is null || !Firsts.TryGetValue(prefab, out var first) ? null : first.Value;

  /// <summary>How far from you a chest may be for lights' fuel near you, for counting your reserves and for loose items near you.</summary>
  internal static float ChestRange => ChestSettings.RangeOf(Range);

  /// <summary>How far from you lights and fires are topped up.</summary>
  internal static float LightReach => OrShared(LightRange);

  /// <summary>How far from a light a chest may be, with "Take its fuel from" ChestsNearTheLight.</summary>
  internal static float LightChestReach => OrShared(LightChestRange);

  /// <summary>How far from a station a chest may be to feed it.</summary>
  internal static float StationReach => OrShared(StationRadius);

  /// <summary>How far from a station a chest may be to take what it makes.</summary>
  internal static float StationOutputReach => OrShared(StationOutputRadius);

  /// <summary>How far from a loose item a chest may be to take it.</summary>
  internal static float LooseReach => OrShared(LooseRange);

  /// <summary>A range setting of this mod: its own value where it is above 0, up to 250 m; else the range in "Chests (every mod)".</summary>
  internal static float OrShared(ConfigEntry<float> own) => (own?.Value ?? 0f) switch
  {
    > 250f => 250f,
    > 0f and var ownValue => ownValue,
    _ => ChestSettings.SharedRange,
  };

  /// <summary>
  /// Builds the shared description tail for zero-means-shared ranges. ZeroFollows("from the item")
  /// reads: 0: the range in "Chests (every mod)", measured from the item. Another number: this
  /// mod's own range, in meters.
  /// </summary>
  static string ZeroFollows(string from) => $"0: the range in \"Chests (every mod)\", measured {from}. Another number: " +
      $"this mod's own range, in meters.";

  /// <summary>How far, in meters, the count reaches: "Count range" from 5 m up to 250 while "Use this range in every mod" is off;
  /// else "Chest range".</summary>
  internal static float CountingRange => ChestSettings.ForEveryModOn || CountRange is not { Value: >= 5f } ? ChestRange : Mathf.Min(CountRange.Value, 250f);

  /// <summary>The rules for taking from the chests within a range.</summary>
  internal static ChestRules Rules(float range) => new()
  {
    Range = range, OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt, LeaveOne = LastOneSettings.LeavesOne(LeaveOne),
    Skip = PersonalChests.Value ? SkipObliterator : SkipObliteratorAndPersonal, UseReserved = Reserved.Value == ReservedChests.UsedLikeAnyOther,
  };

  /// <summary>The rules for counting what the chests within a range hold.</summary>
  internal static ChestRules CountRules(float range) => new()
  {
    Range = range, OnlyBuiltByMe = Chests.Value == WhichChests.OnlyChestsIBuilt, Skip = SkipObliterator,
  };

  // ============================ Lists of items

  /// <summary>A list of items, in order or not.</summary>
  static ListSpec ItemList(string says, Func<Thing, bool> holds, bool ordered, string emptyMeans) => new()
  {
    Module = "Topper-Upper", Kinds = [ThingKind.Items],
    Format = new ListFormat { Separators = ",;\n\r", Joiner = ", ", Ordered = ordered },
    Holds = holds, Says = says, EmptyMeans = emptyMeans,
    Warn = Module.Warn,
  };

  /// <summary>A list of items, with how many of each.</summary>
  static ListSpec AmountList(string says, int newAmount) => new()
  {
    Module = "Topper-Upper", Kinds = [ThingKind.Items],
    Format = new ListFormat { Separators = ",;\n\r", Joiner = ", ", Amounts = true,
      AmountMarks = ":=", NewAmount = newAmount, LeastAmount = 0 },
    Says = says, Warn = Module.Warn,
  };

  // ============================ Binding a setting ====

  /// <summary>This module's own setting: its part, its order below the one before, a change counted (the lights and stations wake again).</summary>
  internal static ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description,
      AcceptableValueBase range = null)
  {
    // order-- hands the current number to Bind and then lowers it, so consecutive Add calls get
    // 299, 298, … in the order they are made.
    var entry = bound.Bind(part, key, value, name,
        order--, description, range);
    // Each entry added here increments Version on every change.
    entry.SettingChanged += (sender, args) => Version++;
    // foldSettings is null outside a BeginFold/EndFold pair, so the General entries and anything
    // bound between folds join none.
    foldSettings?.Add(entry);               // collect while a part's fold is open
    return entry;
  }

  /// <summary>Begins a part of the settings window: binds a switch that folds the rest of the part open and shut in the window;
  /// the settings added until EndFold are collected under it.</summary>
  internal static void BeginFold(string part, int top)
  {
    // The fold switch takes top itself; entries added after it start one below.
    order = top;
    // The list starts empty and goes to FoldDrawer.For now. The drawer and Add share this same
    // list object, so it refers to the part's settings once they are added.
    List<ConfigEntryBase> folded = new();
    // Each part's switch is keyed "Unfolded" in that part's own section and defaults to false.
    foldUnfolded = bound.Bind(part, "Unfolded", false, part,
        order--, "Opens and closes this part of the settings in the window. It changes nothing else.",
        null, FoldDrawer.For(part, folded));
    foldSettings = folded;                  // then collect the settings added after it
  }

  /// <summary>Ends the part begun with BeginFold and records its fold.</summary>
  internal static void EndFold()
  {
    // Records the switch and its collected settings with Folds, together with General's section.
    Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
    // Cleared so that later Add calls outside a fold aren't collected into this part.
    foldUnfolded = null;
    foldSettings = null;
  }

  static Kit.ModuleSettings bound;          // kept from Bind on, so Add can bind without another argument
  /// <summary>
  /// The next order number for Add. Bind sets it to 990 and each BeginFold to its top, and every
  /// binding lowers it by one.
  /// </summary>
  static int order;
  /// <summary>
  /// Set by BeginFold and handed to Folds by EndFold; null between folds.
  /// </summary>
  static ConfigEntry<bool> foldUnfolded;   // a part's switch while its part's open
  static List<ConfigEntryBase> foldSettings; // its part's settings while its part's open

  /// <summary>
  /// Skip predicates for ChestRules. Rules uses SkipObliteratorAndPersonal when PersonalChests is
  /// off, which also skips any chest whose m_privacy is Private. CountRules always uses
  /// SkipObliterator, so private chests still count toward reserves and maximums.
  /// </summary>
  static readonly Func<Container, bool> SkipObliterator = Obliterator.Is,
      SkipObliteratorAndPersonal = chest => Obliterator.Is(chest) || chest.m_privacy == Container.PrivacySetting.Private;
}
