using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using DrareVex.ListPicker;
using UnityEngine;
// The settings' folds are Terraformer's: the same code serves both.
using FoldDrawer = Terraformer.FoldDrawer;
using Folds = Terraformer.Folds;

namespace Hoarstone
{
  // The settings. A section per thing the mod does.
  internal static class Settings
  {
    private static DrareVex.Kit.ModuleSettings bound;
    private static int order;

    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<bool> LogWork { get; private set; }

    // Settlements: the groups of pieces the shapes are drawn around.
    internal const string SettlementsPart = "Settlements";
    internal static ConfigEntry<int> JoinDistance { get; private set; }
    internal static ConfigEntry<int> Neighbours { get; private set; }
    internal static ConfigEntry<int> SmallestSettlement { get; private set; }
    internal static ConfigEntry<string> NeverCount { get; private set; }

    // The shape around a settlement.
    internal const string ShapePart = "Shape";
    internal static ConfigEntry<int> GapsToClose { get; private set; }
    internal static ConfigEntry<int> Margin { get; private set; }
    internal static ConfigEntry<int> ShoreMargin { get; private set; }
    internal static ConfigEntry<SquareSize> Detail { get; private set; }

    // Who is kept out, and against what: monster spawns inside the shape, the
    // game's fixed spawn points, nests and raids.
    internal const string SpawnsPart = "Spawns";
    internal static ConfigEntry<bool> KeepSpawnsOut { get; private set; }
    internal static ConfigEntry<WhichSettlements> Where { get; private set; }
    internal static ConfigEntry<bool> FixedSpawnPoints { get; private set; }
    internal static ConfigEntry<bool> Nests { get; private set; }
    internal static ConfigEntry<bool> RaidMonsters { get; private set; }
    internal static ConfigEntry<bool> LetInWhatTheGameLetsIn { get; private set; }

    // What a player standing inside a settlement changes for the listed
    // creatures: they won't go for them, one after them stops, and its hits do
    // nothing to them there.
    internal const string InsidePart = "Players inside";
    internal static ConfigEntry<bool> LeaveAlone { get; private set; }
    internal static ConfigEntry<string> LeaveAloneCreatures { get; private set; }

    // The Hoarstone: a piece a player places from the hammer's menu.
    internal const string StonePart = "The Hoarstone";
    internal static ConfigEntry<bool> InHammerMenu { get; private set; }
    internal static ConfigEntry<string> Cost { get; private set; }
    internal static ConfigEntry<bool> AlsoAWard { get; private set; }
    internal static ConfigEntry<Color> Tint { get; private set; }
    internal static ConfigEntry<bool> PointingShows { get; private set; }

    // The outlines.
    internal const string OutlinesPart = "Outlines";
    internal static ConfigEntry<KeyboardShortcut> ShowKey { get; private set; }
    internal static ConfigEntry<OutlinePlace> DrawWhere { get; private set; }
    internal static ConfigEntry<Color> KeptColour { get; private set; }
    internal static ConfigEntry<bool> ShowOthers { get; private set; }
    internal static ConfigEntry<Color> OthersColour { get; private set; }

    // Bumped when a setting a shape is worked out from changes.
    internal static int ShapeVersion { get; private set; }

    // Bumped when NeverCount changes.
    internal static int NeverCountVersion { get; private set; }

    internal static void Bind(DrareVex.Kit.ModuleSettings settings)
    {
      bound = settings;
      Enabled = settings.Enabled;
      // Order counts down from 990 with every Bind, the fold toggles included. Entries therefore
      // sort in the order they are added here.
      order = 990;

      KeepSpawnsOut = Add("General", "KeepSpawnsOut", true,
        "Keep monsters from spawning in settlements",
        "On: monsters don't spawn anywhere inside a settlement's shape "
        + "(the settlements \"Where\" picks), as they don't spawn near a campfire or "
        + "a workbench. It stops spawns, not monsters walking in. It works wherever "
        + "the game deciding the spawns runs this mod: the game that looks after the "
        + "place, usually that of the first player who came near and stayed. "
        + "Off: monsters spawn as in the game; outlines and the Hoarstone still work.");
      Where = Add("General", "Where", WhichSettlements.OnlyWithAHoarstone,
        "Where",
        "OnlyWithAHoarstone (the default): only settlements with a Hoarstone in them "
        + "keep monsters out, so nothing changes until someone places one. "
        + "EverySettlement: every group of pieces players built that counts as a "
        + "settlement (see Settlements below), with or without a Hoarstone.");
      LogWork = Add("General", "LogWork", false,
        "Write what it works out to the log",
        "For troubleshooting: each time the shapes are worked out, how many "
        + "settlements, squares and milliseconds, and each saved shape written, in "
        + "BepInEx\\LogOutput.log.");

      // The settlements part.
      BeginFold(SettlementsPart);
      // Range 8 to 50 m, default 24. It sets Eps in Options.
      JoinDistance = AddShape(SettlementsPart, "JoinDistance", 24,
        "Pieces this close belong together (m)",
        "A piece this close to another joins its settlement. Larger joins "
        + "places farther apart into one settlement.",
        new AcceptableValueRange<int>(8, 50));
      // Range 1 to 8, default 4. It sets MinPts in Options, counting the piece itself.
      Neighbours = AddShape(SettlementsPart, "Neighbours", 4,
        "Neighbors a piece needs to pass that on",
        "A piece with at least this many pieces within the distance above "
        + "(itself included) brings the pieces near it into its settlement; one "
        + "with fewer joins but brings no one. At 1 a line of torches along a "
        + "road joins two places into one; at 4 it doesn't.",
        new AcceptableValueRange<int>(1, 8));
      // Range 1 to 40, default 8. It sets MinSize in Options.
      SmallestSettlement = AddShape(SettlementsPart, "SmallestSettlement", 8,
        "Smallest settlement (pieces)",
        "Fewer pieces than this, and it isn't a settlement (a lone portal, a "
        + "campfire on the road). A settlement with a Hoarstone in it counts "
        + "however small.",
        new AcceptableValueRange<int>(1, 40));
      // Empty means no piece is left out, besides ships and carts.
      NeverCount = Add("Settlements", "NeverCount", "",
        "Pieces that never count",
        "Pieces left out of every settlement, by their prefab names, separated by "
        + "commas (for example portal_wood). Ships and carts never count, since they move.");
      // NeverCount bumps only its own version, not ShapeVersion. It is bound with Add, not
      // AddShape.
      NeverCount.SettingChanged += (sender, args) => NeverCountVersion++;
      // PickerSettings must be bound before the first Lists.Attach below.
      PickerSettings.Bind(bound);
      Lists.Attach(NeverCount, new ListSpec { Module = "Hoarstone", Kinds = new[] { ThingKind.Pieces },
        Format = new ListFormat { Separators = ",", Joiner = ", " },
        Says = "Pieces left out of every settlement (ships and carts never count anyway).",
        Warn = text => Module.Log?.LogWarning(text) });
      EndFold();

      // The shape part: the parameters the shapes are worked out with.
      BeginFold(ShapePart);
      // 0 closes no gaps; range 0 to 60 m.
      GapsToClose = AddShape(ShapePart, "GapsToClose", 30,
        "Gaps to close (m)",
        "Openings in a settlement narrower than this (a gate, a broken palisade, the "
        + "space between two houses) are closed, and what they enclose is inside. "
        + "Wider bays and openings stay open. 0 follows the pieces alone.",
        new AcceptableValueRange<int>(0, 60));
      Margin = AddShape(ShapePart, "Margin", 8,
        "Margin (m)",
        "Added all round the shape, like the edge a campfire's circle leaves today.",
        new AcceptableValueRange<int>(0, 30));
      ShoreMargin = AddShape(ShapePart, "ShoreMargin", 20,
        "Shore margin (m)",
        "How far the shape reaches out over the water from its land. Land and water are "
        + "the ground's height against the sea, so ground raised or dug with the hoe "
        + "counts, once your game has been near it this session.",
        new AcceptableValueRange<int>(0, 40));
      // No range is given; any enum value outside the three sizes works as TwoMetres through Cell.
      Detail = AddShape(ShapePart, "Detail", SquareSize.TwoMetres,
        "Detail",
        "The squares a shape is worked out in. TwoMetres (the default) is far finer "
        + "than spawning needs; OneMetre takes about four times the work, FourMetres a quarter.");
      EndFold();

      // The spawns part: what spawning is kept away from.
      BeginFold(SpawnsPart);
      FixedSpawnPoints = Add("Spawns", "FixedSpawnPoints", true,
        "Fixed spawn points too",
        "On: the world's fixed spawn points inside a settlement (at ruins, camps "
        + "and the like you built around) don't spawn either, as the game already "
        + "stops them near a campfire or a workbench.");
      Nests = Add("Spawns", "Nests", false,
        "Nests inside a settlement too",
        "On: nests and other spawners (greydwarf nests, bone piles, the like) "
        + "don't spawn into a settlement. The game itself never stops them near a "
        + "base, so this is off out of the box.");
      RaidMonsters = Add("Spawns", "RaidMonsters", true,
        "Raid monsters too",
        "On: a raid's monsters don't spawn inside a settlement either, as the game "
        + "already keeps them out of its base circles: they spawn outside and come "
        + "in. Deep inside a large settlement a raid may find nowhere to spawn, as "
        + "it can't among enough torches today. Off: they may spawn inside.");
      LetInWhatTheGameLetsIn = Add(SpawnsPart, "LetInWhatTheGameLetsIn", true,
        "Let in what the game lets into a base",
        "On: whatever the game itself lets spawn inside a base may spawn inside a "
        + "settlement too (today only the falling cinders of the Ashlands' weather, "
        + "and a few fixed spawn points; no wild creature). Off: those are kept out "
        + "as well.");
      EndFold();

      // The players-inside part: what a player's being inside a settlement
      // changes for the listed creatures.
      BeginFold(InsidePart);
      LeaveAlone = Add(InsidePart, "LeaveAlone", true,
        "Leave players inside alone",
        "On (the default): the creatures listed below (Deathsquito, out of the box) "
        + "leave players alone while they stand inside a settlement \"Where\" picks: "
        + "they don't go for them, one already after them gives up, and their hits do "
        + "nothing to them there. Only players: tames and buildings inside are as in "
        + "the game. A creature's moves are decided by the game that runs it (usually "
        + "that of the player who came near it first), and a hit by both that game and "
        + "the game of the player hit, each by its own settings. So off (or a creature "
        + "taken off the list) changes the creatures your game runs and the hits that "
        + "reach you; a friend's game with it on still keeps the creatures it runs off "
        + "players inside.");
      // The key is "Creatures" under "Players inside". Matching ignores case, and both commas and
      // semicolons separate.
      LeaveAloneCreatures = Add(InsidePart, "Creatures", "Deathsquito",
        "Creatures that leave them alone",
        "The creatures \"Leave players inside alone\" applies to, by prefab names "
        + "separated by commas (Deathsquito out of the box). Monsters that fight "
        + "follow it fully; a creature that only flees (a deer) just doesn't flee "
        + "from a player inside. Players are never listed. Empty: none. "
        + "Every other creature behaves as in the game.");
      Lists.Attach(LeaveAloneCreatures, new ListSpec { Module = "Hoarstone",
        Kinds = new[] { ThingKind.Creatures },
        Format = new ListFormat { Separators = ",;", Joiner = ", ", IgnoreCase = true },
        Says = "The creatures that leave a player inside a settlement alone.",
        EmptyMeans = "none: every creature as in the game",
        Warn = text => Module.Log?.LogWarning(text) });
      EndFold();

      // The Hoarstone's part.
      BeginFold(StonePart);
      InHammerMenu = Add("The Hoarstone", "InHammerMenu", true,
        "The Hoarstone in the hammer's menu",
        "On: the Hoarstone sits next to the Ward in the hammer's menu, once you know "
        + "all of its materials. Off takes it out; Hoarstones already placed stay.");
      // The cost list is ordered and amounts add up. An item left without an amount counts 1, and
      // amounts run from 1 to 9999.
      Cost = Add("The Hoarstone", "Cost", "TrophyForestTroll:1, TrophyAbomination:1, TrophySGolem:1, Ectoplasm:10, Root:10, YmirRemains:3",
        "Its cost",
        "What placing a Hoarstone costs, by item prefab names with an amount "
        + "after a colon, separated by commas. Taking one down gives back what "
        + "it cost when it was placed. The game that looks after it makes that "
        + "drop: where that's the game of a friend without this mod, it drops a Ward's "
        + "materials, since to that game it's a Ward. Left empty or unreadable, "
        + "it costs what a Ward does.");
      Lists.Attach(Cost, new ListSpec { Module = "Hoarstone",
        Kinds = new[] { ThingKind.Items },
        Format = new ListFormat { Separators = ",;", Joiner = ", ", Amounts = true,
          NewAmount = 1, LeastAmount = Shapes.CostText.Least, MostAmount = Shapes.CostText.Most, AmountLeftOut = 1,
          AmountsAddUp = true, Ordered = true, IgnoreCase = false },
        Says = "What placing a Hoarstone costs, in the order the build menu shows it.",
        EmptyMeans = "a Ward's cost", Warn = text => Module.Log?.LogWarning(text) });
      AlsoAWard = Add("The Hoarstone", "AlsoAWard", false,
        "It's also a ward",
        "Off (the default): a Hoarstone is no ward at all, and E on it shows or "
        + "hides its settlement's outline. On: its placer can switch it on as a "
        + "Ward with E, and then it protects its area from everyone not on its "
        + "list, friends with or without this mod alike. A Hoarstone switched on "
        + "stays a Ward to everyone until its placer switches it off.");
      Tint = Add("The Hoarstone", "Tint", new Color(0.62f, 0.80f, 1f),
        "Its tint",
        "The color a Hoarstone is tinted in your game, so you can tell it from "
        + "a Ward. White leaves it as a Ward looks. Only games with this mod see the tint.");
      PointingShows = Add("The Hoarstone", "PointingShows", true,
        "Pointing at it shows its settlement",
        "On: while you point at a Hoarstone, its settlement's outline shows, instead of a Ward's circle.");
      EndFold();

      BeginFold(OutlinesPart);
      // Left Alt held with F3 by default.
      ShowKey = Add("Outlines", "ShowKey", new KeyboardShortcut(KeyCode.F3, new[] { KeyCode.LeftAlt }),
        "Show outlines",
        "Shows or hides every settlement's outline. Left Alt + F3 by "
        + "default; the game uses F3 for nothing.");
      // The key "Where" also exists under General; the two are separate settings in separate
      // sections.
      DrawWhere = Add(OutlinesPart, "Where", OutlinePlace.Both,
        "Where",
        "OnTheGround: on the ground around you. OnTheMap: on the big map and the small "
        + "map in the corner. Both (the default).");
      KeptColour = Add("Outlines", "KeptColour", new Color(0.95f, 0.71f, 0.23f),
        "Color of a settlement kept free",
        "The outline's color where monsters don't spawn.");
      ShowOthers = Add("Outlines", "ShowOthers", true,
        "Settlements not kept free too",
        "On: settlements that don't keep monsters out (no Hoarstone, while \"Where\" is "
        + "OnlyWithAHoarstone) are outlined too, in their own color, to show where a "
        + "Hoarstone would make one.");
      // The alpha of 0.75 draws other settlements' outlines partly see-through.
      OthersColour = Add("Outlines", "OthersColour", new Color(0.85f, 0.85f, 0.85f, 0.75f),
        "Their color",
        "The outline's color for a settlement that doesn't keep monsters out.");
      EndFold();
    }

    private static ConfigEntry<T> Add<T>(string part, string key, T value,
      string name, string description, AcceptableValueBase range = null)
    {
      var entry = bound.Bind(part, key, value, name, order--, description, range);
      // Outside a Begin/End pair foldSettings is null, so the entry joins no fold. KeepSpawnsOut,
      // Where and LogWork are bound that way.
      foldSettings?.Add(entry);
      return entry;
    }

    // As Add, but a key the shapes are worked out from bumps ShapeVersion when
    // it changes, so the mod rebuilds them.
    private static ConfigEntry<T> AddShape<T>(string part, string key, T value,
      string name, string description, AcceptableValueBase range = null)
    {
      var entry = Add(part, key, value, name, description, range);
      // Any change to these keys bumps the version, even one back to an earlier value.
      entry.SettingChanged += (sender, args) => ShapeVersion++;
      return entry;
    }

    // A part of the settings that folds in the window: a bool (Unfolded) plus
    // a drawer. Every setting added between Begin and End belongs to the part
    // (see Add).
    static ConfigEntry<bool> foldUnfolded;
    static List<ConfigEntryBase> foldSettings;

    static void BeginFold(string part)
    {
      var settings = new List<ConfigEntryBase>();
      // The toggle is bound before the part's settings, so it sorts above them. Its drawer gets
      // the same list that Add fills in afterwards.
      foldUnfolded = bound.Bind(part, "Unfolded", false, part, order--,
        "Opens and closes this part of the settings in the window. It changes nothing else.",
        null, FoldDrawer.For(part, settings));
      foldSettings = settings;
    }

    // Hands the part over to the folds, along with General's section.
    static void EndFold()
    {
      // The fields are cleared after each part, so a setting added after EndFold cannot land in
      // the previous fold.
      Folds.Add(foldUnfolded, foldSettings, bound.SectionOf("General"));
      foldUnfolded = null;
      foldSettings = null;
    }

    // The size of a square, in metres; KeptLayers how many layers the
    // queries want.
    internal static double Cell => Detail.Value == SquareSize.OneMetre ? 1 : Detail.Value == SquareSize.FourMetres ? 4 : 2;

    /// <summary>
    /// Read fresh on each call, so every call reflects the current settings. StoneRules is always
    /// on.
    /// </summary>
    internal static Shapes.ShapeOptions Options() => new Shapes.ShapeOptions
    {
      Eps = JoinDistance.Value, MinPts = Neighbours.Value, MinSize = SmallestSettlement.Value,
      Gap = GapsToClose.Value, Margin = Margin.Value, Shore = ShoreMargin.Value, Cell = Cell,
      StoneRules = true
    };

    /// <summary>
    /// Every settlement asks for 3 layers, only those with a Hoarstone for 1.
    /// </summary>
    internal static int KeptLayers => Where.Value == WhichSettlements.EverySettlement ? 3 : 1;
  }

  internal static class Spawns
  {
    // Whether the spawn belongs to the raid that's going on now.
    internal static bool IsRaidSpawn(SpawnSystem.SpawnData spawn)
    {
      var spawners = RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentSpawners() : null;
      // With no RandEventSystem, or no current spawners, nothing counts as a raid spawn.
      return spawners != null && spawners.Contains(spawn);
    }
  }

  [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
  static class SpawnPointPatch
  {
    // A spot the game already found good, kept from monsters when it's inside
    // a settlement, unless the game lets this kind into a base (and that's
    // let in too), or it's a raid's and raid monsters may spawn inside.
    static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
    {
      // Only a spot the game already accepted needs checking, since this can only take a yes away.
      // With the module off, the game's answer stands.
      if (!__result || !Module.IsOn) return;
      try
      {
        if (!Settings.KeepSpawnsOut.Value) return;  // off: as the game
        // Spawns the game itself allows inside a base (m_insidePlayerBase) pass before the raid
        // check. So with LetInWhatTheGameLetsIn on, they go through even when RaidMonsters is on.
        if (spawn != null && spawn.m_insidePlayerBase && Settings.LetInWhatTheGameLetsIn.Value) return;
        // The raid monsters: let through when RaidMonsters is off.
        if (!Settings.RaidMonsters.Value && Spawns.IsRaidSpawn(spawn)) return;
        // Coverage is asked with Settings.KeptLayers: 3 when Where is EverySettlement, 1
        // otherwise. A spot inside turns the game's yes into a no. A spot outside keeps the game's
        // answer.
        if (Coverage.Inside(spawnPoint, Settings.KeptLayers)) __result = false;
      }
      catch (System.Exception e)
      {
        // On an exception __result has not been changed yet, so the game's own yes stands and the
        // spawn goes ahead.
        Module.Fail("checking a spawn point", e);
      }
    }
  }

  [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
  static class FixedSpawnPointPatch
  {
    // A fixed spawn point inside a settlement is off limits, as the game
    // already keeps it away from a campfire or a workbench.
    static bool Prefix(CreatureSpawner __instance)
    {
      if (!Module.IsOn) return true;
      try
      {
        if (!Settings.KeepSpawnsOut.Value || !Settings.FixedSpawnPoints.Value) return true;
        if (__instance.m_spawnInPlayerBase && Settings.LetInWhatTheGameLetsIn.Value) return true;
        var nview = GameHooks.SpawnerView(__instance);
        // Only the game that owns the spawner's object acts here. A missing, invalid or unowned
        // view runs the game's own update unchanged.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return true;
        if (!Coverage.Inside(__instance.transform.position, Settings.KeptLayers)) return true;

        // The location is cached in the spawner's own fields, flagged as checked, so the lookup
        // happens once per spawner and not on every update.
        if (!GameHooks.SpawnerCheckedLocation(__instance))
        {
          // The location is looked up once; a spawn group it blocks takes the
          // spawner away.
          var location = Location.GetLocation(__instance.transform.position, true);
          GameHooks.SpawnerLocation(__instance) = location;
          GameHooks.SpawnerCheckedLocation(__instance) = true;
          if (location != null && location.m_blockSpawnGroups.Contains(__instance.m_spawnGroupID))
          {
            // The spawner belongs to a spawn group the location blocks, so it is destroyed
            // outright. Returning false keeps the original update from running on it.
            nview.Destroy();
            return false;
          }
        }

        // A spawner that spawns once and already has is left be; what it
        // spawned, while it's still there, keeps its alive time current.
        var zdo = nview.GetZDO();
        var connection = zdo.GetConnection();
        // A respawn time of zero or less means it spawns once. A Spawned connection means it
        // already has, so it is left alone and its alive time is not touched.
        if (__instance.m_respawnTimeMinuts <= 0.0f && connection != null
            && connection.m_type == ZDOExtraData.ConnectionType.Spawned) return false;

        var spawned = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
        if (!spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) != null)
          zdo.Set(ZDOVars.s_aliveTime, ZNet.instance.GetTime().Ticks);
        // Inside a settlement the original update is always skipped, so the spawner never spawns
        // there.
        return false;
      }
      catch (System.Exception e)
      {
        Module.Fail("checking a fixed spawn point", e);
        // On failure the original update runs, so a broken check falls back to the game's
        // behaviour.
        return true;
      }
    }
  }

  [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
  static class NestPatch
  {
    // A nest or other spawner inside a settlement kept off, when Nests
    // asks for it.
    static void Postfix(ref bool __result, ref Vector3 point)
    {
      if (!__result || !Module.IsOn) return;
      try
      {
        // Nests is off by default, so nests spawn inside settlements unless it is switched on
        // together with KeepSpawnsOut.
        if (Settings.KeepSpawnsOut.Value && Settings.Nests.Value &&
            Coverage.Inside(point, Settings.KeptLayers)) __result = false;
      }
      catch (System.Exception e)
      {
        Module.Fail("checking a nest's spot", e);
      }
    }
  }

  // The Hoarstone in the hammer's menu; whether to see it at all is
  // InHammerMenu and Module.IsOn, taking it out or back in at any time, a
  // piece already placed staying.
  static class Menu
  {
    // Brings the hammer's menu to what the settings and the module's being
    // on ask for, and the placer's selection back to what it was.
    internal static void Sync()
    {
      bool want = Module.IsOn && Settings.InHammerMenu.Value;
      // Not wanted and never made: there is nothing in the menu to take out, and the stone is not
      // created just to be hidden.
      if (!want && Stone.Entry == null) return;
      // If the stone can't be made, the menu is left as it is.
      if (want && !Stone.Make()) return;
      // Runs before the menu check so a stone already in the menu also picks up changed settings.
      Stone.FollowSettings();

      var table = Hammer();
      if (table == null || table.m_pieces == null) return;
      bool has = table.m_pieces.Contains(Stone.Entry);
      // Only an actual insert or removal refreshes the menu, so repeated calls cost a lookup at
      // most.
      if (want == has) return;
      // Inserted next to the Ward each time it is added back, not appended at the end.
      if (want) table.m_pieces.Insert(PlaceFor(table), Stone.Entry);
      else table.m_pieces.Remove(Stone.Entry);
      Refresh(table);
    }

    // Takes the Hoarstone out of the hammer's menu again.
    internal static void TakeOut()
    {
      var table = Stone.Entry == null ? null : Hammer();
      if (table != null && table.m_pieces != null && table.m_pieces.Remove(Stone.Entry))
        Refresh(table);
    }

    static PieceTable Hammer()
    {
      // ObjectDB or the Hammer prefab may not exist yet. Then there is no table and Sync does
      // nothing.
      var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Hammer");
      return prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
    }

    // Right after the Ward, or last when there's none.
    static int PlaceFor(PieceTable table)
    {
      // With the Ward at index 5, the stone goes to index 6. Null entries are skipped. With no
      // Ward it goes last.
      for (int i = 0; i < table.m_pieces.Count; i++)
        if (table.m_pieces[i] != null && table.m_pieces[i].name == "guard_stone")
          return i + 1;
      return table.m_pieces.Count;
    }

    static void Refresh(PieceTable changed)
    {
      var player = Player.m_localPlayer;
      if (player == null) return;
      var tool = player.GetBuildTool();
      // The selection is read before the known recipes are updated, so it can be put back
      // afterwards. It is only read when the changed table is the one in hand.
      var open = tool == changed ? tool.GetSelectedPiece() : null;
      GameHooks.UpdateKnownRecipesList(player);
      // The recipe list is updated whatever tool is held, but the selection and category are only
      // restored for the hammer.
      if (tool != changed) return;
      player.SetBuildCategory(tool.GetSelectedCategory());
      if (open != null)
      {
        // If the selected piece was the stone and it has just been removed, the selection falls
        // back to the Ward's piece.
        if (open.gameObject == Stone.Entry && !tool.m_pieces.Contains(Stone.Entry))
          open = Stone.WardPiece;
        if (open != null) player.SetSelectedPiece(open);
      }
      // The build menu is reopened only if it was showing, so it displays the changed list.
      if (Hud.IsPieceSelectionVisible() && Hud.instance != null && Hud.instance.m_buildUi != null)
        Hud.instance.m_buildUi.OpenBuildMenu();
    }
  }
}
