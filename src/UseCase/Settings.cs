/*
 * Binds every user setting of the mod through a shared settings module and hands out their values.
 * Bind must run first: it stores the module, and each entry then takes a falling sort number so
 * the window keeps the order of the calls. BeginFold and EndFold bracket each part: in between,
 * every entry bound through Add is also collected for that part's fold toggle. Every entry made by
 * Add bumps Version when it changes. ReadView copies the current values into one View, and Held
 * and Pressed read keyboard shortcuts through the game's input.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex.ListPicker;
using DrareVex.Kit;
using UnityEngine;

namespace UseCase
{
  // what you choose in the mod's own settings window, part by part, in the order the window shows them
  internal static class Settings
  {
    /// <summary>
    /// Each part name is both the section its entries are bound under and the name of the fold
    /// toggle that opens and closes that part.
    /// </summary>
    internal const string WherePart = "Where it shows";
    internal const string WhatPart = "What it lists";
    internal const string NumbersPart = "Numbers";
    internal const string OrderPart = "Order and headings";
    internal const string SpoilersPart = "Spoilers";
    internal const string IgnorePart = "Ignore lists";
    internal const string LookPart = "Look";

    /// <summary>
    /// Set by Bind and read by Add, BeginFold and EndFold, so any of those called before Bind
    /// dereferences null.
    /// </summary>
    private static ModuleSettings bound;
    /// <summary>
    /// Sort number for the next entry; Bind starts it at 990 and each bound entry takes one and
    /// lowers it, so ShowPanel gets 990, When 989, and the first part's fold toggle comes right
    /// after the General entries.
    /// </summary>
    private static int order;
    /// <summary>
    /// Open fold's toggle and its entry list; both are null outside a BeginFold/EndFold pair, so
    /// General's entries and anything bound after the last EndFold join no fold.
    /// </summary>
    private static ConfigEntry<bool> foldUnfolded;
    private static List<ConfigEntryBase> foldSettings;

    /// <summary>
    /// Taken straight from the module rather than made by Add, so a change to it does not bump
    /// Version.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<bool> ShowPanel { get; private set; }
    internal static ConfigEntry<ShowWhen> When { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> Key { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> PinKey { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> IgnoreKey { get; private set; }
    internal static ConfigEntry<bool> InInventory { get; private set; }
    internal static ConfigEntry<bool> InTrader { get; private set; }
    internal static ConfigEntry<bool> InCraftingCosts { get; private set; }
    internal static ConfigEntry<bool> InBuildCosts { get; private set; }
    internal static ConfigEntry<bool> AnythingRules { get; private set; }
    internal static ConfigEntry<bool> SelfUses { get; private set; }
    internal static ConfigEntry<KeptLitPieces> KeptLit { get; private set; }
    internal static ConfigEntry<OtherMods> OtherMods { get; private set; }
    internal static ConfigEntry<bool> Amounts { get; private set; }
    internal static ConfigEntry<UpgradeNumber> Upgrade { get; private set; }
    internal static ConfigEntry<ProcessingNumber> Processing { get; private set; }
    internal static ConfigEntry<bool> Makes { get; private set; }
    internal static ConfigEntry<bool> Station { get; private set; }
    internal static ConfigEntry<bool> SplitBuildingByTool { get; private set; }
    internal static ConfigEntry<bool> Headings { get; private set; }
    internal static ConfigEntry<string> SectionOrder { get; private set; }
    internal static ConfigEntry<InsideOrder> Inside { get; private set; }
    internal static ConfigEntry<string> Title { get; private set; }
    internal static ConfigEntry<string> Bullet { get; private set; }
    internal static ConfigEntry<bool> HideUnknown { get; private set; }
    internal static ConfigEntry<UnknownLine> Unknown { get; private set; }
    internal static ConfigEntry<PlacesUnknownUntil> Places { get; private set; }
    internal static ConfigEntry<bool> HideTamingAndBait { get; private set; }
    internal static ConfigEntry<bool> EverythingWhenTheGameShowsAll { get; private set; }
    internal static ConfigEntry<OutOfSeason> Seasonal { get; private set; }
    internal static ConfigEntry<string> NeverList { get; private set; }
    internal static ConfigEntry<string> NeverShowFor { get; private set; }
    internal static ConfigEntry<PanelSide> Side { get; private set; }
    internal static ConfigEntry<LongLists> Long { get; private set; }
    internal static ConfigEntry<int> Cap { get; private set; }
    internal static ConfigEntry<int> MostLinesPerColumn { get; private set; }
    internal static ConfigEntry<int> TextSize { get; private set; }
    internal static ConfigEntry<float> Opacity { get; private set; }

    // counted up every time a setting changes, so the panel knows to build itself again
    internal static int Version { get; private set; }

    /// <summary>
    /// Filled only by BindKind, one entry per kind bound there; a kind never bound has no entry.
    /// </summary>
    internal static readonly Dictionary<UseKind, ConfigEntry<bool>> Kinds = new Dictionary<UseKind, ConfigEntry<bool>>();

    internal static bool KindOn(UseKind kind)
    {
      // False when the kind has no entry, otherwise whatever its entry holds now.
      return Kinds.TryGetValue(kind, out ConfigEntry<bool> on) && on.Value;
    }

    // binds every setting, in the order the window shows them
    internal static void Bind(ModuleSettings settings)
    {
      bound = settings;
      Enabled = settings.Enabled;
      // Counts down from here, so the window's order follows the order of the calls below.
      order = 990;

      string general = "General";
      ShowPanel = Add(general, "ShowPanel", true, "Show the panel",
        "On (the default): beside the game's item tooltip, a panel lists everything the item is used in: building, crafting, upgrading, refueling, "
        + "and the game's other uses, each with its \"· X\". Off: the game's tooltips as they are.");
      settings.MovedDefault(ShowPanel, false);
      When = Add(general, "When", ShowWhen.OnHover, "When the panel shows",
        "OnHover: with the game's tooltip, as it shows. WhileKeyHeld: only while the key below is held. ToggledByKey: the key below switches it on and off. "
        + "With no key set, both key choices show it on hover.");
      // With the empty default, MainKey is None, so Held and Pressed both return false and
      // ReadView turns folded long lists into columns.
      Key = Add(general, "Key", KeyboardShortcut.Empty, "The key",
        "The key for the two key choices above, and for unfolding sections when long lists fold (Look). Left Alt is best avoided: StoreStash and other mods use it over items.");
      PinKey = Add(general, "PinKey", KeyboardShortcut.Empty, "Pin key",
        "Pressed while the panel shows, it stays where it is after the pointer moves on, to read a long list; pressed again, or once the window it was pinned in "
        + "closes (the inventory, the trader; for the build panel's costs, once you stop building), it goes. None: no pinning.");
      IgnoreKey = Add(general, "IgnoreKey", KeyboardShortcut.Empty, "Key to stop listing an item's uses",
        "Pressed while the panel shows, it adds the item to \"Never show a list for these resources\" (Ignore lists), and the panel goes at once. None: no key.");

      // The toggle is bound before the part's entries, so it takes the higher sort number and sits
      // above them.
      BeginFold(WherePart);
      InInventory = Add(WherePart, "Inventory", true, "In the inventory and chests",
        "Beside the tooltip of items in the inventory, in chests, carts and ships, and in other mods' slots that are the game's own inventory cells.");
      InTrader = Add(WherePart, "Trader", true, "In the trader's list",
        "Beside the tooltip of what Haldor, Hildir and the Bog Witch sell.");
      InCraftingCosts = Add(WherePart, "CraftingCosts", true, "On the crafting panel's costs",
        "Beside the small tooltip of each cost icon of the recipe picked at a workbench or other station.");
      InBuildCosts = Add(WherePart, "BuildCosts", true, "On the build panel's costs",
        "Beside the small tooltip of each cost icon of the piece picked with the hammer, where the game shows one.");
      EndFold();

      BeginFold(WhatPart);
      // Each call binds under WhatPart, keyed by the kind's enum name, and records the entry in
      // Kinds for KindOn.
      BindKind(UseKind.Building, true, "Things built with the hammer, the cultivator and the hoe.");
      BindKind(UseKind.Crafting, true, "Things crafted at a station or by hand.");
      BindKind(UseKind.Upgrading, true, "Gear upgraded with it.");
      BindKind(UseKind.Refueling, true, "Pieces that burn it, with the most each holds (a sconce · 6).");
      BindKind(UseKind.Processing, true, "Stations that turn it into something else (smelting, cooking, fermenting, milling, spinning, refining, the Obliterator's own list), with how many the station holds.");
      BindKind(UseKind.Summoning, true, "Boss altars it summons a boss at, with how many a summon takes.");
      BindKind(UseKind.LockedDoors, true, "Dungeon doors it unlocks (the Swamp Key, the Sealbreaker, the Intricate Key).");
      BindKind(UseKind.Taming, true, "Creatures that eat it while being tamed, and the saddles.");
      BindKind(UseKind.FishingBait, true, "Fish that bite on it.");
      BindKind(UseKind.Ammo, true, "The ballista's missiles and the catapult's payloads, with the most each holds.");
      BindKind(UseKind.Fireworks, true, "Fires it can be launched from as a firework (campfire, iron fire pit, bonfire).");
      BindKind(UseKind.Buying, true, "For coins: what the traders sell for them, with the price.");
      // The entry is kept in a local only so it can be passed to MovedDefault.
      ConfigEntry<bool> selling = BindKind(UseKind.Selling, true, "What Haldor pays for it. On out of the box, so nearly everything gets this line.");
      settings.MovedDefault(selling, false);
      BindKind(UseKind.Traders, true, "Hildir's chests, which she takes back.");
      BindKind(UseKind.GuardianStones, true, "The boss trophies hung at the guardian stones where the world begins.");
      // The only kind bound off by default; every other BindKind call passes true.
      BindKind(UseKind.BallistaTargets, false, "Trophies that set the ballista's target. Off out of the box: it would put a line on every trophy.");
      AnythingRules = Add(WhatPart, "AnythingRules", false, "The Obliterator's and the catapult's \"anything\"",
        "The Obliterator turns any item it has no rule for into coal, and the catapult can throw anything that fits an item stand. Off out of the box: either would "
        + "fill every list (and your call on coal of 2026-09-26 leaves the Obliterator out of how coal is made).");
      SelfUses = Add(WhatPart, "SelfUses", false, "Things that use themselves",
        "The serving tray's food and feasts, which cost the food they set down, and the hoe's placeable stone.");
      KeptLit = Add(WhatPart, "KeptLit", KeptLitPieces.ShownAsTheGameHasThem, "Pieces TimedTorchesStayLit keeps lit",
        "ShownAsTheGameHasThem: the sconces, torches, braziers and Jack-o-turnip it keeps lit stay under Refueling, as a friend without that mod needs them. "
        + "LeftOutOfRefueling: while it keeps them lit on this computer, they aren't listed there.");
      OtherMods = Add(WhatPart, "OtherMods", UseCase.OtherMods.Shown, "Things other mods add",
        "Shown: listed as the game's own. MarkedWithTheirMod: the mod's name after the line. Hidden: left out. Which mod added a thing is known for mods built with Jötunn.");
      EndFold();

      BeginFold(NumbersPart);
      Amounts = Add(NumbersPart, "Amounts", true, "Show \"· X\"",
        "The amount after each line: for one build or craft, the most a piece holds, a summon's count, a price.");
      Upgrade = Add(NumbersPart, "Upgrade", UpgradeNumber.PerLevel, "Upgrading's number",
        "PerLevel: \"· 2 per level\", the recipe's amount per level. EachLevel: \"· 2 / 4\", what each level takes, from level 2 up "
        + "(the game raises it at higher levels).");
      Processing = Add(NumbersPart, "Processing", ProcessingNumber.StationHolds, "Processing's number",
        "StationHolds: how many the station holds at once (Smelter · 10), as the rule for fuel. PerProduct: how many one product takes.");
      Makes = Add(NumbersPart, "Makes", false, "Say how many a craft makes",
        "\"(makes 20)\" after a recipe or station that makes more than one at a time.");
      Station = Add(NumbersPart, "Station", false, "Say the station",
        "The station a recipe or piece needs, after its line (\"Forge\").");
      EndFold();

      BeginFold(OrderPart);
      SplitBuildingByTool = Add(OrderPart, "BuildingByTool", false, "Building split by tool",
        "On: one section per tool (Hammer, Cultivator, Hoe) in place of one Building section.");
      Headings = Add(OrderPart, "Headings", true, "Section headings",
        "Each section's heading above its lines.");
      // Stored as one comma-separated string; ReadView turns it into an order through
      // Lines.OrderFrom each time it is called.
      SectionOrder = Add(OrderPart, "SectionOrder", Lines.DefaultOrderLine, "Section order",
        "The sections' order, as names separated by commas. Names left out go last, in this default order; names it doesn't know are ignored. Case and spaces don't matter.");
      Inside = Add(OrderPart, "Inside", InsideOrder.Progression, "Order inside a section",
        "Progression: Meadows things first, as Add to Cart lists them (the pack's order). GameMenus: as the game's own menus list them. AToZ: by name.");
      // ReadView trims this and turns null into an empty string, so whitespace alone also counts
      // as empty.
      Title = Add(OrderPart, "Title", "Used In", "Title", "The panel's first line. Empty: no title.");
      Bullet = Add(OrderPart, "Bullet", "•", "Bullet", "What starts each line. Empty: nothing.");
      EndFold();

      BeginFold(SpoilersPart);
      HideUnknown = Add(SpoilersPart, "HideUnknown", true, "Hide the names of unknown things",
        "On: a thing whose recipe you don't have yet reads \"???\" (a piece: until the game has taught it, which needs its tool in your inventory; "
        + "an altar or a locked door: below).");
      Unknown = Add(SpoilersPart, "Unknown", UnknownLine.HiddenWithAmount, "An unknown line reads",
        "HiddenWithAmount: \"??? · 6\". Hidden: \"???\". LeftOut: not listed. CountedAtTheEnd: one line, \"3 more you haven't found\". Unknown lines always come last in their section.");
      Places = Add(SpoilersPart, "Places", PlacesUnknownUntil.Seen, "Altars and locked doors are unknown until",
        "Seen: until it has loaded near you, once (the mod remembers it for each character), or its boss is beaten. "
        + "BossBeaten: an altar until its boss is beaten, by you or in this world (a door, which has no boss, until seen). NeverHidden: never hidden.");
      HideTamingAndBait = Add(SpoilersPart, "TamingAndBait", false, "Hide taming and bait until known",
        "The game keeps no \"known\" for creatures and fish. On: a creature reads \"???\" until you have held its trophy (or else what it drops), a fish until you have held one.");
      EverythingWhenTheGameShowsAll = Add(SpoilersPart, "WhenTheGameShowsAll", true, "Show everything when the game does",
        "With the no-cost cheat, or in a world with every recipe or piece unlocked, the game lists everything, and so does the panel.");
      Seasonal = Add(SpoilersPart, "Seasonal", OutOfSeason.ListedMarked, "Seasonal recipes and pieces out of season",
        "ListedMarked: listed with their season (\"Jack-o-turnip (Halloween)\"). Hidden: not listed to build or craft while their season is off; a piece already built still shows under Refueling.");
      EndFold();

      BeginFold(IgnorePart);
      // ReadView reads this one through Loose.From; NeverShowFor is not read there.
      NeverList = Add(IgnorePart, "NeverList", "", "Never list these",
        "Pieces, recipes (by what they make), stations and creatures never to list, separated by commas. Each may be its name as shown (\"Sconce\"), its prefab name "
        + "(\"piece_walltorch\") or its $ token; case and spaces don't matter.");
      NeverShowFor = Add(IgnorePart, "NeverShowFor", "", "Never show a list for these resources",
        "Items that never get a panel, written the same way (\"Wood\", \"Wood\" or \"$item_wood\"). The key to stop listing an item's uses (General) adds to it.");
      EndFold();
      // Runs after the Ignore fold has closed and before both ignore entries are attached to their
      // list pickers.
      PickerSettings.Bind(bound);
      // NeverList accepts items, pieces and creatures, while NeverShowFor below accepts items
      // only; both use the separators and joiner set in IgnoreList.
      Lists.Attach(NeverList, IgnoreList("Pieces, recipes (by what they make), stations and creatures never to list.",
                                         ThingKind.Items, ThingKind.Pieces, ThingKind.Creatures));
      Lists.Attach(NeverShowFor, IgnoreList("Items that never get a panel.", ThingKind.Items));

      BeginFold(LookPart);
      Side = Add(LookPart, "Side", PanelSide.Beside, "Side",
        "Beside: right of the tooltip, or left of it when there's no room. AlwaysRight, AlwaysLeft, Below: there, as far as the screen allows.");
      Long = Add(LookPart, "LongLists", LongLists.Columns, "Long lists",
        "Columns: a list too long for the screen runs on in columns (Wood has 141 uses). CapPerSection: each section shows its first lines, then \"and 57 more\". "
        + "FoldedUntilKeyHeld: each section is its heading and a count until the key (General) is held; with no key set, it runs in columns.");
      // Bound with a range of 1 to 50, so a cap of zero, which would show no lines, is not
      // accepted.
      Cap = Add(LookPart, "Cap", 8, "Lines per section when capped",
        "For CapPerSection: how many lines each section shows.", new AcceptableValueRange<int>(1, 50));
      // 0 is the lower end of the range and means fit to the screen, not zero lines.
      MostLinesPerColumn = Add(LookPart, "LinesPerColumn", 0, "Most lines per column",
        "0: as many as fit on the screen. Any other number: at most that many.", new AcceptableValueRange<int>(0, 100));
      TextSize = Add(LookPart, "TextSize", 0, "Text size", "0: the size of the game's tooltip text. Any other number: that size.", new AcceptableValueRange<int>(0, 40));
      Opacity = Add(LookPart, "Opacity", 1f, "Background opacity", "1: as opaque as the game's tooltip. Less: more see-through.", new AcceptableValueRange<float>(0f, 1f));
      // After this last EndFold the fold fields are null again, so nothing bound later joins a
      // part.
      EndFold();
    }

    // a snapshot of what the panel needs to draw; folding with no key set runs in columns
    internal static View ReadView(Func<string, string> localize)
    {
      // Values are copied once, so a View does not follow later changes; Version changes whenever
      // an entry made by Add changes, which tells when the copy is old.
      View view = new View
      {
        SelfUses = SelfUses.Value,
        AnythingRules = AnythingRules.Value,
        KeptLit = KeptLit.Value,
        OtherMods = OtherMods.Value,
        SplitBuildingByTool = SplitBuildingByTool.Value,
        Headings = Headings.Value,
        Order = Lines.OrderFrom(SectionOrder.Value),
        Inside = Inside.Value,
        Amounts = Amounts.Value,
        Upgrade = Upgrade.Value,
        Processing = Processing.Value,
        Makes = Makes.Value,
        Station = Station.Value,
        HideUnknown = HideUnknown.Value,
        Unknown = Unknown.Value,
        Places = Places.Value,
        HideTamingAndBait = HideTamingAndBait.Value,
        EverythingWhenTheGameShowsAll = EverythingWhenTheGameShowsAll.Value,
        OutOfSeason = Seasonal.Value
      };
      // The null check comes before Trim so a null value cannot throw; "  •  " becomes "•".
      view.Bullet = (Bullet.Value ?? string.Empty).Trim();
      view.Title = (Title.Value ?? string.Empty).Trim();
      view.NeverList = Loose.From(NeverList.Value);
      // FoldedUntilKeyHeld with Key unset (MainKey None) becomes Columns, because with no key the
      // sections could never unfold; with a key set the choice passes through, and only the main
      // key is checked, not modifiers.
      view.Long = Long.Value == LongLists.FoldedUntilKeyHeld && Key.Value.MainKey == KeyCode.None ? LongLists.Columns : Long.Value;
      view.Cap = Cap.Value;
      view.Localize = localize;
      // Indexes the View's array by each kind's underlying number; a kind with no Kinds entry is
      // written as false.
      foreach (UseKind kind in Enum.GetValues(typeof(UseKind)))
      {
        view.KindOn[(int)kind] = KindOn(kind);
      }
      return view;
    }

    // the shortcut's key and all its modifiers are down
    internal static bool Held(KeyboardShortcut key)
    {
      // An unset shortcut is never held; other keys held alongside are not checked, so extra keys
      // do not stop a match.
      if (key.MainKey == KeyCode.None || !ZInput.GetKey(key.MainKey, false))
      {
        return false;
      }
      // With no modifiers the main key alone is enough; any one modifier not down makes the whole
      // shortcut fail.
      foreach (KeyCode modifier in key.Modifiers)
      {
        if (!ZInput.GetKey(modifier, false))
        {
          return false;
        }
      }
      return true;
    }

    // the shortcut's key went down this frame with all its modifiers held
    internal static bool Pressed(KeyboardShortcut key)
    {
      // Only the main key must go down this frame; modifiers are read with GetKey, so they may
      // have been pressed earlier, and holding the key gives true only on its first frame.
      if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false))
      {
        return false;
      }
      foreach (KeyCode modifier in key.Modifiers)
      {
        if (!ZInput.GetKey(modifier, false))
        {
          return false;
        }
      }
      return true;
    }

    private static ConfigEntry<bool> BindKind(UseKind kind, bool on, string what)
    {
      // The kind's heading from Lines serves as both the entry's shown name and the start of its
      // description.
      string name = Lines.Heading(kind);
      // The indexer replaces any earlier entry for the same kind, and the assignment's value is
      // the new entry, which is returned.
      return Kinds[kind] = Add(WhatPart, kind.ToString(), on, name, "List " + name + ": " + what);
    }

    private static ListSpec IgnoreList(string says, params ThingKind[] kinds)
    {
      // Splits on commas, semicolons and line breaks and joins with ", "; warnings go to the
      // module's log only when one exists, and are dropped otherwise.
      return new ListSpec { Module = "Use Case", Kinds = kinds, Format = new ListFormat { Separators = ",;\n\r", Joiner = ", ", Normal = Loose.Normal },
                            ShownNames = true, Says = says, Warn = text => Module.Log?.LogWarning(text) };
    }

    // an entry that counts, so the panel redraws when it changes
    private static ConfigEntry<T> Add<T>(string part, string key, T value, string name, string description, AcceptableValueBase range = null)
    {
      // Post-decrement: the entry takes the current number and the next one is one lower.
      ConfigEntry<T> entry = bound.Bind(part, key, value, name, order--, description, range);
      // The handler is added only here, so fold toggles bound in BeginFold do not bump Version
      // when a part opens or closes.
      entry.SettingChanged += (sender, args) => { Version++; };
      // Null-conditional, so outside a fold the entry is bound but recorded nowhere.
      foldSettings?.Add(entry);
      return entry;
    }

    private static void BeginFold(string part)
    {
      // The drawer gets this same list object while it is still empty; Add fills it afterwards, so
      // the drawer sees every entry of the part added before EndFold.
      List<ConfigEntryBase> managed = new List<ConfigEntryBase>();
      // Bound straight through the module rather than through Add, with the part name as its shown
      // name and closed by default.
      foldUnfolded = bound.Bind(part, "Unfolded", false, part, order--, "Opens and closes this part of the settings in the window. It changes nothing else.",
                                drawer: FoldDrawer.For(part, managed));
      foldSettings = managed;
    }

    private static void EndFold()
    {
      // Hands over the toggle, the entries gathered since BeginFold and the General section
      // together, then clears both fields so the next part starts with a fresh list.
      Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
      foldUnfolded = null;
      foldSettings = null;
    }
  }
}
