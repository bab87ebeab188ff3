/*
 * Holds this module's settings and turns them into the mark look, the stand rule and a per-frame
 * view for the icon code. Bind must run once before anything else here: it creates every entry,
 * records each under its key in ByKey and, through the private Bind, hooks SettingChanged so any
 * change bumps version. CurrentLook and CurrentRule rebuild the cached look and rule from the
 * recorded entries only when version has moved since the last build. View combines that pair with
 * Showing, which reads the hold key at most once a frame and stops retrying a key whose read
 * threw. Bind also attaches the two stand-name settings to list pickers that offer only pieces
 * holding a stand.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using DrareVex;
using DrareVex.Kit;
using DrareVex.ItemStands;
using ListPicker = DrareVex.ListPicker;
using UnityEngine;

namespace ItemStandIcons
{
  /// <summary>
  /// This module's settings, and the mark look and stand rule decoded from them.
  /// </summary>
  internal static class Settings
  {
    /// <summary>
    /// Each of these properties stays null until Bind assigns it, so Showing, CurrentLook,
    /// CurrentRule and View must not be read before Bind has run.
    /// </summary>
    internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
    internal static ConfigEntry<bool> ShowMarks { get; private set; } = null!;
    internal static ConfigEntry<bool> MarkWall { get; private set; } = null!;
    internal static ConfigEntry<bool> MarkFlat { get; private set; } = null!;
    internal static ConfigEntry<bool> MarkBoth { get; private set; } = null!;
    internal static ConfigEntry<bool> MarkArmor { get; private set; } = null!;
    internal static ConfigEntry<MarkLook> Look { get; private set; } = null!;
    internal static ConfigEntry<BothShape> BothShape { get; private set; } = null!;
    internal static ConfigEntry<Color> Colour { get; private set; } = null!;
    internal static ConfigEntry<bool> Outline { get; private set; } = null!;
    internal static ConfigEntry<int> Size { get; private set; } = null!;
    internal static ConfigEntry<MarkPlace> Place { get; private set; } = null!;
    internal static ConfigEntry<int> NudgeRight { get; private set; } = null!;
    internal static ConfigEntry<int> NudgeUp { get; private set; } = null!;
    internal static ConfigEntry<MarkPlace> ArmorPlace { get; private set; } = null!;
    internal static ConfigEntry<int> ArmorNudgeRight { get; private set; } = null!;
    internal static ConfigEntry<int> ArmorNudgeUp { get; private set; } = null!;
    internal static ConfigEntry<KeyboardShortcut> HoldKey { get; private set; } = null!;
    internal static ConfigEntry<bool> WhileAiming { get; private set; } = null!;
    internal static ConfigEntry<AimPlaces> AimCovers { get; private set; } = null!;
    internal static ConfigEntry<AimMarks> AimShows { get; private set; } = null!;
    internal static ConfigEntry<bool> InInventory { get; private set; } = null!;
    internal static ConfigEntry<bool> InChests { get; private set; } = null!;
    internal static ConfigEntry<bool> OnHotbar { get; private set; } = null!;
    internal static ConfigEntry<bool> InCraftingList { get; private set; } = null!;
    internal static ConfigEntry<bool> OnChosenRecipe { get; private set; } = null!;
    internal static ConfigEntry<bool> OnIngredients { get; private set; } = null!;
    internal static ConfigEntry<bool> AtTrader { get; private set; } = null!;
    internal static ConfigEntry<bool> OnBuildCosts { get; private set; } = null!;
    internal static ConfigEntry<StandCheck> Rule { get; private set; } = null!;
    internal static ConfigEntry<string> Stands { get; private set; } = null!;
    internal static ConfigEntry<bool> OtherStands { get; private set; } = null!;
    internal static ConfigEntry<string> ArmorStands { get; private set; } = null!;

    /// <summary>Every binding, by its key, so the look and the rule can be decoded from them.</summary>
    private static readonly Dictionary<string, ConfigEntryBase> ByKey = new Dictionary<string, ConfigEntryBase>();

    /// <summary>The arrow pixels' own size, before the scale.</summary>
    private const int OwnSize = 8;

    /// <summary>Rises on any setting's change, so the decoded look and rule are rebuilt once.</summary>
    private static int version;
    /// <summary>
    /// Starts at -1 while version starts at 0, so the first Refresh always builds the look and the
    /// rule.
    /// </summary>
    private static int built = -1;
    /// <summary>
    /// Replaced only by Refresh, so the same reference means the same settings; View relies on this
    /// when it compares references.
    /// </summary>
    private static StandLook look = null!;
    private static StandRule rule = null!;

    /// <summary>The key's state this frame, read once, and the key that could not be read.</summary>
    private static int keyFrame = -1;
    /// <summary>
    /// The result of the last read, returned to every later call in the same frame.
    /// </summary>
    private static bool keyHeld;
    /// <summary>
    /// Set when reading failedKey threw; it blocks further reads until the hold key setting holds a
    /// different shortcut.
    /// </summary>
    private static bool keyFailed;
    private static KeyboardShortcut failedKey = KeyboardShortcut.Empty;

    /// <summary>The view drawn this frame, rebuilt when any setting changed since.</summary>
    private static StandView? view;

    /// <summary>Add the settings once.</summary>
    internal static void Bind(ModuleSettings settings)
    {
      Enabled = settings.Enabled;
      // Enabled comes from the shared module settings rather than the private Bind, so it is
      // entered in ByKey here by hand so that Value can find it by its key.
      ByKey["Enabled"] = Enabled;
      const string General = "General";
      settings.MovedDefault(settings.Enabled, true);
      // The switch for all the marks on icons, at the top of the module's list; on by default.
      ShowMarks = Bind(settings, General, "ShowMarks", true, name: "Show the marks", order: 100,
        description: "The switch for all the marks, on by default (the mod itself is off out of the box: "
          + "\"Enabled\" above). Off: no icon carries a mark. On: every item that fits an item stand gets a small mark on its "
          + "icon saying which stand: an up arrow for the wall stand (vertical), a right arrow for the flat stand (horizontal), and "
          + "both arrows for both. In the game both are called Item Stand: one hangs on a wall, the other lies on a floor or table. "
          + "Every item the armor stand takes gets a second mark, a small mannequin. Which items count is the game's own rule, asked of the stands.");
      settings.MovedDefault(ShowMarks, false);
      // The four rows below, in this list's order: the mark each row's items get, and which
      // kinds of items those are.
      MarkWall = Bind(settings, General, "MarkWallOnly", true, name: "Mark items only the wall stand takes", order: 96,
        description: "The up arrow. No item of the game fits only the wall stand today; a mod could make some.");
      MarkFlat = Bind(settings, General, "MarkFlatOnly", true, name: "Mark items only the flat stand takes", order: 95,
        description: "The right arrow: all foods and meads, and the Egg, Barley Flour, Hildir's three chests and the four tankards, about 130 items.");
      MarkBoth = Bind(settings, General, "MarkBoth", true, name: "Mark items both stands take", order: 94,
        description: "Both arrows: nearly every weapon, shield, helmet, tool, trophy and fish, about 370 items. Off gives fewer marks: then only the items that fit just "
          + "one of the stands are marked.");
      MarkArmor = Bind(settings, General, "MarkArmor", true, name: "Mark items the armor stand takes", order: 93,
        description: "A small mannequin, apart from the arrows (at its own place, below): helmets, chest pieces, "
          + "legs, capes, and the weapons and shields it holds. On an armor stand each slot takes its own kinds; this marks an item one of them takes.");
      // The drawing: crisp arrows or the mannequin outline at any size, or the arrows as text.
      Look = Bind(settings, General, "Look", MarkLook.DrawnArrows, name: "Look", order: 90,
        description: "DrawnArrows: small arrows drawn by the mod, crisp at any size, and the mannequin. "
          + "ArrowCharacters: the arrow characters as text; the game's fonts have none, so they come from a wider fallback font. "
          + "Letters: V for the wall (vertical) stand, H for the flat (horizontal) one, VH for both. In both text looks the armor stand's mark is A. "
          + "They use the game's own number font, with its outline.");
      // How the drawn mark of an item both stands take puts its two arrows.
      BothShape = Bind(settings, General, "BothShape", DrareVex.ItemStands.BothShape.SideBySide, name: "Mark for both stands", order: 89,
        description: "How the drawn mark of an item both stands take puts its two arrows. SideBySide: up, then right. Stacked: up above right. Corner: one corner with a head at each end, "
          + "up the left and along the bottom, the most compact. For the drawn arrows only.");
      Colour = Bind(settings, General, "Colour", Color.white, name: "Color", order: 88,
        description: "The marks' color. The drawn arrows keep their dark outline in any color. White, apart "
          + "from the orange upgrade levels and the gold favorite border.");
      Outline = Bind(settings, General, "Outline", true, name: "Dark outline", order: 87,
        description: "A thin dark outline round the drawn arrows, so they read over light pictures.");
      // The range keeps the size between OwnSize (8, the arrows' own pixel size) and 24 pixels on
      // a full-size icon.
      Size = Bind(settings, General, "Size", OwnSize, name: "Size (pixels)", order: 86,
        description: "How tall a mark is on a full-size icon (64 pixels, as the inventory's), 8 by default. "
          + "Smaller icons, such as the crafting list's and the trader's, get smaller marks in step.",
        range: new AcceptableValueRange<int>(OwnSize, 24));
      // Where on the icon the mark goes, at its bottom right or at its middle left or right.
      settings.MovedDefault(Size, 14);
      Place = Bind(settings, General, "Place", MarkPlace.BottomRight, name: "Where on the icon", order: 85,
        description: "Where the item stands' arrows sit. BottomRight (the default): the icon's bottom right corner, "
          + "which it shares with a stack's count and the durability bar, so a large mark can cover part of them. "
          + "LeftMiddle: the middle of the icon's left edge, the one spot free on every icon checked. "
          + "RightMiddle: the middle of its right edge, free nearly everywhere (where the armor stand's mannequin sits by default: move one of them). "
          + "The other corners cover something in some places: the top left holds the hotbar's numbers, the top right upgrade levels and the food and no-teleport marks.");
      settings.MovedDefault(Place, MarkPlace.LeftMiddle);
      // Each nudge, here and below, is limited to 16 pixels either way.
      NudgeRight = Bind(settings, General, "NudgeRight", 0, name: "Nudge right (pixels)", order: 84,
        description: "Moves the arrows right, or left with a minus, in pixels on a full-size icon.",
        range: new AcceptableValueRange<int>(-16, 16));
      NudgeUp = Bind(settings, General, "NudgeUp", 0, name: "Nudge up (pixels)", order: 83,
        description: "Moves the arrows up, or down with a minus, in pixels on a full-size icon.",
        range: new AcceptableValueRange<int>(-16, 16));
      ArmorPlace = Bind(settings, General, "ArmorPlace", MarkPlace.RightMiddle, name: "Where on the icon (armor stand)", order: 82,
        description: "Where the armor stand's mannequin sits. RightMiddle (the default): the middle of the icon's "
          + "right edge; the top right's marks (upgrade levels, food, no-teleport) end above it and the counts start below it. The same places as the arrows' otherwise.");
      ArmorNudgeRight = Bind(settings, General, "ArmorNudgeRight", 0, name: "Nudge right (armor stand, pixels)", order: 81,
        description: "Moves the mannequin right, or left with a minus, in pixels on a full-size icon.",
        range: new AcceptableValueRange<int>(-16, 16));
      ArmorNudgeUp = Bind(settings, General, "ArmorNudgeUp", 0, name: "Nudge up (armor stand, pixels)", order: 80,
        description: "Moves the mannequin up, or down with a minus, in pixels on a full-size icon.",
        range: new AcceptableValueRange<int>(-16, 16));
      // The key for showing the marks only while it's held; none (the default) keeps them always on.
      HoldKey = Bind(settings, General, "HoldKey", KeyboardShortcut.Empty, name: "Only while holding a key", order: 79,
        description: "None (the default): the marks show all the time. A key: they show only while you hold it.");
      // The marks only while aiming at a stand (the game's own "Attach item" or "Take" line under the crosshair).
      WhileAiming = Bind(settings, General, "OnlyWhileAiming", false, name: "Only while aiming at a stand", order: 78,
        description: "Off (the default): the marks show whenever they're on. On: they show only while you aim at an item "
          + "stand or an armor stand, when the game shows its line under the crosshair (\"Attach item\", or \"Take\" once something hangs there). The aim holds while your inventory is open and you "
          + "stand still, so aim, then open it. Which places this holds back, and which marks show: the next two settings. With a key above as well, both are needed.");
      AimCovers = Bind(settings, General, "AimingCovers", AimPlaces.YourItems, name: "Aiming holds back", order: 77,
        description: "YourItems (the default): your inventory and the hotbar (with EquipmentAndQuickSlots' slots and bar), the items "
          + "you'd put on the stand; chests, the crafting menu and the trader keep their marks. EveryPlace: every place. Either way, whatever you opened (a chest, a workbench, a trader) is what you "
          + "aim at then, so your own inventory's and hotbar's marks go while it's open; with EveryPlace, every mark does.");
      AimShows = Bind(settings, General, "AimingShows", AimMarks.ThatStandsMarks, name: "Aiming shows", order: 76,
        description: "ThatStandsMarks (the default): at an item stand the arrows, at an armor stand the mannequin, "
          + "every arrow whichever item stand (a food's right arrow at the wall stand too). WhatFitsIt: only the items the stand you aim at takes, each with its mark "
          + "(the game's armor stand takes all its kinds at one spot; a stand with a spot per slot, from a mod, narrows to that slot). "
          + "EveryMark: every mark, whichever stand.");
      InInventory = Bind(settings, General, "InInventory", true, name: "In your inventory", order: 60,
        description: "Your inventory's cells, EquipmentAndQuickSlots' equipment and quick slots included.");
      InChests = Bind(settings, General, "InChests", true, name: "In chests", order: 59,
        description: "A chest's window, and other mods' inventory windows.");
      OnHotbar = Bind(settings, General, "OnHotbar", true, name: "On the hotbar", order: 58,
        description: "The hotbar at the top left of the screen, and EquipmentAndQuickSlots' quick-slot bar.");
      InCraftingList = Bind(settings, General, "InCraftingList", true, name: "In the crafting list", order: 57,
        description: "The recipes down the left of the crafting menu (the upgrade tab too).");
      OnChosenRecipe = Bind(settings, General, "OnChosenRecipe", true, name: "On the chosen recipe", order: 56,
        description: "The large picture of the recipe you picked in the crafting menu, and the small one of an item you upgrade.");
      OnIngredients = Bind(settings, General, "OnIngredients", true, name: "On the ingredients", order: 55,
        description: "The ingredients of the recipe you picked in the crafting menu.");
      AtTrader = Bind(settings, General, "AtTrader", true, name: "At the trader", order: 54,
        description: "A trader's list of things for sale.");
      OnBuildCosts = Bind(settings, General, "OnBuildCosts", false, name: "On the build menu's costs", order: 53,
        description: "The materials of the piece you're placing, at the bottom of the screen. Off by default: those slots have no free spot (the name and the amount "
          + "fill them), so a mark covers part of them.");
      // Which check decides what counts.
      Rule = Bind(settings, General, "Rule", StandCheck.GameCheck, name: "Which items count", order: 40,
        description: "GameCheck: the game's own check on each stand, so items another mod lets onto stands show "
          + "too. StandListsOnly: only the stands' own lists and each item's model, as the game has them without such a mod.");
      // The stands the rule asks, and whether every other stand counts too.
      Stands = Bind(settings, General, "Stands", "itemstand, itemstandh", name: "Stands that count", order: 39,
        description: "The stands asked, by their prefab names, separated by commas: itemstand is the wall stand, itemstandh the flat one. Placeable_HardRock, the Mysterious Rock, takes nothing "
          + "the flat stand doesn't. Stands that take their one item by themselves (the boss stones, the altars' holders) never count.");
      OtherStands = Bind(settings, General, "OtherStands", false, name: "Also count other stand pieces", order: 38,
        description: "Also asks every other piece in the game that holds an item as an item stand does: stands other "
          + "mods add, and the Mysterious Rock. Each counts as the wall stand, the flat one or both, by the side it says. Likewise every piece that wears gear "
          + "as the armor stand does (the game's own two other armor stands, which no hammer builds, take only what the buildable one takes).");
      // An empty value here is reported by the picker as "no armor stand counts", the emptyMeans
      // text passed below.
      ArmorStands = Bind(settings, General, "ArmorStands", "ArmorStand", name: "Armor stands that count", order: 37,
        description: "The armor stands asked, by their prefab names, separated by commas: ArmorStand is the game's own. Empty: no armor stand counts, so no item gets the mannequin.");
      DrareVex.ListPicker.PickerSettings.Bind(settings);
      // Both lists are attached after Stands and ArmorStands exist, since each Attach takes the
      // bound entry; the item stand list is given no emptyMeans, while the armor list gets a text
      // for the empty case.
      DrareVex.ListPicker.Lists.Attach(Stands, StandList("The item stands asked.", IsStand, emptyMeans: null));
      DrareVex.ListPicker.Lists.Attach(ArmorStands, StandList("The armor stands asked.", IsArmorStand, emptyMeans: "no armor stand counts"));
    }

    /// <summary>Whether a piece holds an item stand that counts.</summary>
    private static bool IsStand(ListPicker.Thing thing)
    {
      // Inactive children are searched too, because of the true argument; a thing with no prefab
      // is never a stand.
      ItemStand? stand = thing.Prefab != null ? thing.Prefab.GetComponentInChildren<ItemStand>(true) : null;
      // A piece with an ItemStand still has to pass StandFit.Counts before the picker offers it.
      return stand != null && StandFit.Counts(stand);
    }

    /// <summary>Whether a piece holds an armor stand with any slot.</summary>
    private static bool IsArmorStand(ListPicker.Thing thing)
    {
      // Searches inactive children as well; a thing with no prefab yields no armor stand.
      ArmorStand? stand = thing.Prefab != null ? thing.Prefab.GetComponentInChildren<ArmorStand>(true) : null;
      // A null or empty slot list excludes the piece, so only armor stands that can hold something
      // are offered.
      return stand != null && stand.m_slots != null && stand.m_slots.Count > 0;
    }

    /// <summary>
    /// A stand list's spec: the pieces it offers, its separators, which pieces it holds, and what
    /// it says.
    /// </summary>
    private static ListPicker.ListSpec StandList(string says, System.Func<ListPicker.Thing, bool> holds, string? emptyMeans)
    {
      // Only pieces are offered. For example, "itemstand;itemstandh" or "itemstand itemstandh"
      // both split into two names, which are joined back as "itemstand, itemstandh"; names match
      // case-sensitively.
      return new ListPicker.ListSpec
      {
        Module = "Item Stand Icons",
        Kinds = new[] { ListPicker.ThingKind.Pieces },
        Format = new ListPicker.ListFormat
        {
          Separators = ",;", WhitespaceSeparates = true, Joiner = ", ", IgnoreCase = false,
        },
        Holds = holds,
        Says = says,
        EmptyMeans = emptyMeans,
        Warn = text => Module.Log?.LogWarning(text),
      };
    }

    /// <summary>Bind one entry and remember it, so the look and the rule recache on its change.</summary>
    private static ConfigEntry<T> Bind<T>(ModuleSettings settings, string part, string key, T value, string name, int order, string description, AcceptableValueBase? range = null)
    {
      // The part, name, order, description and optional range go straight to ModuleSettings.Bind;
      // the key is what ByKey and Value use.
      ConfigEntry<T> entry = settings.Bind(part, key, value, name, order, description, range);
      // A repeated key replaces the earlier entry, so Value would return the later entry's value.
      ByKey[key] = entry;
      // Every change, to any entry bound here, makes the next CurrentLook or CurrentRule rebuild
      // both cached objects.
      entry.SettingChanged += (sender, args) => version++;
      return entry;
    }

    /// <summary>Whether the marks show now: the module on, "Show the marks" on, and, under HoldKey, the key held (read once per frame).</summary>
    internal static bool Showing
    {
      get
      {
        // Off or hidden marks return false at once, without touching the key cache.
        if (!Module.IsOn || !ShowMarks.Value) return false;
        KeyboardShortcut key = HoldKey.Value;
        // With no main key set, the marks show at all times and the key is never read.
        if (key.MainKey == KeyCode.None) return true;
        int frame = Time.frameCount;
        // Many icons ask in one frame; only the first call each frame reads the key, and the rest
        // return keyHeld.
        if (frame != keyFrame)
        {
          keyFrame = frame;
          // A key that could not be read is not tried again until the setting changes.
          if (keyFailed && key.Equals(failedKey)) keyHeld = false;
          else
          {
            // The failure flag is cleared before the read so that a shortcut that reads fine
            // leaves no failure behind.
            keyFailed = false;
            try { keyHeld = StandShare.KeyHeld(key); }
            catch (System.Exception error)
            {
              // The marks stay hidden while the key cannot be read, rather than showing as if it
              // were held.
              keyHeld = false;
              keyFailed = true;
              failedKey = key;
              // The warning is logged once per failing shortcut, since later frames take the
              // branch that skips the read.
              Module.Log.LogWarning($"The key {key} of \"Only while holding a key\" can't be read ({error.Message}); "
                + "the marks stay hidden until the key is changed.");
            }
          }
        }
        // Also reached on a later call in the same frame, returning the value read by that frame's
        // first call.
        return keyHeld;
      }
    }

    /// <summary>The decoded mark look, cached until a setting changes.</summary>
    internal static StandLook CurrentLook { get { Refresh(); return look; } }

    /// <summary>The decoded stand rule, cached until a setting changes.</summary>
    internal static StandRule CurrentRule { get { Refresh(); return rule; } }

    /// <summary>The view this frame over the settings, rebuilt when any of them changed.</summary>
    internal static StandView View()
    {
      // Showing is worked out again on every call, since the held key can change between frames
      // without any setting changing.
      bool showing = Showing;
      StandLook look = CurrentLook;
      StandRule rule = CurrentRule;
      // Look and rule are compared by reference, which works because Refresh creates new objects
      // only after version moves. For example, pressing the hold key flips showing from false to
      // true, so a new StandView is built while the look and rule objects stay the same.
      if (view == null || view.Showing != showing || view.Look != look || view.Rule != rule)
        view = new StandView(showing, look, rule);
      return view;
    }

    private static void Refresh()
    {
      // The null check also forces a build if look is somehow unset while built already equals
      // version.
      if (built == version && look != null) return;
      // built is set before decoding, so a change raised during decoding bumps version past it and
      // forces one more rebuild later.
      built = version;
      // The Value method is passed as the lookup, so LookFrom and RuleFrom read each setting by
      // its key as a boxed object.
      look = StandShare.LookFrom(Value);
      rule = StandShare.RuleFrom(Value);
    }

    /// <summary>A setting's boxed value by its key, or null when no setting has that key.</summary>
    private static object? Value(string key)
    {
      // An unknown key gives null rather than throwing, so whatever reads the settings through
      // this has to handle a missing value.
      return ByKey.TryGetValue(key, out ConfigEntryBase? entry) ? entry.BoxedValue : null;
    }
  }
}
