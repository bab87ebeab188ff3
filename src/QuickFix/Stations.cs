using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace QuickFix {
  internal static class Stations {
    // Seconds between checks for stations near you
    const float LookEvery = 1;

    #region State
    static float nextLook;

    // Stations and placed repair kits that were in reach last time we looked
    static readonly HashSet<int> nearBefore = new();
    static readonly HashSet<int> nearNow = new();
    static readonly List<Component> newlyNear = new();
    #endregion

    #region Behaviors
    // Repair on use.<br/>
    // Once, when you open the station's crafting menu
    internal static void Opened(CraftingStation station, Humanoid user, bool repeat) {
      var player = user as Player;
      // Only the first open counts, and only for the local player while this station is the one in
      // use; reopening the menu with repeat set does nothing.
      if (repeat || !Settings.OnUse.Value || player == null || player != Player.m_localPlayer || station == null || !station.m_canRepair || player.GetCurrentCraftingStation() != station) return;

      // Mends whatever the game itself would let this station repair, so the rules for station,
      // level and world level stay the game's own.
      int done = Gear.MendAll(player, (item, recipe) => GameHooks.GameCanRepair(item));

      if (done > 0) {
        Sound(station);
        DrareVex.Kit.Say.Center($"Repaired {Gear.Items(done)} at the {Localized(station.m_name)}");
      }
    }

    #region Near stations
    // Called every frame.<br/>
    // Only does anything every LookEvery seconds
    internal static void Tick(bool on) {
      // Clearing the memory when turned off means every station in reach counts as new again once
      // it is turned back on, so it repairs on the next look.
      if (!on || (!Settings.NearStations.Value && !Settings.NearPieces.Value)) { nearBefore.Clear(); return; }
      if (Time.time < nextLook) return;
      nextLook = Time.time + LookEvery;

      var player = Player.m_localPlayer;
      // A dead or teleporting player forgets what was near, so arriving somewhere still repairs at
      // the stations there.
      if (player == null || player.IsDead() || player.IsTeleporting()) { nearBefore.Clear(); return; }

      var here = player.transform.position;
      float reach = Settings.NearDistance.Value;

      // Make a new list of stations in reach now
      nearNow.Clear();
      // Only stations that came into reach since the last look are mended, so standing still by a
      // bench repairs once and not every second.
      newlyNear.Clear();

      if (Settings.NearStations.Value) {
        var stations = GameHooks.AllStations();
        if (stations != null) foreach (var station in stations) Near(station, here, reach);
      }

      // Placed repair kits also count
      if (Settings.NearPieces.Value) {
        var extensions = GameHooks.AllExtensions();
        if (extensions != null) foreach (var extension in extensions) {
          // Only extensions that are one of the repair pieces count; other extensions are passed
          // over.
          if (extension != null && Pieces.Which(extension.GetComponent<Piece>()) != RepairPiece.None) Near(extension, here, reach);
        }
      }

      int mended = 0;
      List<string> names = new();
      foreach (var thing in newlyNear) {
        int done = 0;
        string? name = null;
        if (thing is CraftingStation station) {
          done = RepairAt(player, station);
          name = Localized(station.m_name);
        } else if (thing is StationExtension extension) {
          RepairPiece kind = Pieces.Which(extension.GetComponent<Piece>());
          done = Pieces.Repair(player, kind, extension, false);
          name = Pieces.NameOf(kind);
        }
        if (done > 0) {
          mended += done;
          // Two stations of the same name are named once, for example "Repaired 3 items at the
          // Workbench and the Forge".
          if (!names.Contains(name!)) names.Add(name!);
        }
      }

      if (mended > 0) DrareVex.Kit.Say.Center($"Repaired {Gear.Items(mended)} at the {string.Join(" and the ", names)}");

      // What is near now becomes the memory for the next look, so a station that leaves reach and
      // comes back repairs again.
      nearBefore.Clear(); nearBefore.UnionWith(nearNow);
    }

    // Forget which stations were near, when the world goes away
    internal static void Forget() { nearBefore.Clear(); nearNow.Clear(); newlyNear.Clear(); }

    // Mark a station that is in reach.<br/>
    // Note it as new if it was not in reach last time
    static void Near(Component? thing, Vector3 here, float reach) {
      // A station just past the set distance counts as out of reach; one at exactly that distance
      // is in.
      if (thing == null || Vector3.Distance(here, thing.transform.position) > reach) return;
      int id = thing.GetInstanceID();
      nearNow.Add(id);
      // Ids persist across looks, so a thing is new only on the first look that finds it in reach.
      if (!nearBefore.Contains(id)) newlyNear.Add(thing);
    }

    // Repair everything that you can at one station.<br/>
    // Just like the game: needs the right station, its level, and the world level
    static int RepairAt(Player player, CraftingStation station) {
      // The same check the game makes before it lets you use this station.
      if (!station.m_canRepair || !station.CheckUsable(player, false)) return 0;
      int level = station.GetLevel(true);
      bool noCost = player.NoCostCheat();

      int done = Gear.MendAll(player, (item, recipe) => Rules.StationRepairs(recipe.m_repairStation != null ? recipe.m_repairStation.m_name : null, recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : null, station.m_name, item.m_worldLevel, Game.m_worldLevel, level, recipe.m_minStationLevel, noCost));

      if (done > 0) Sound(station);
      return done;
    }

    // The sound a workbench makes when it mends things
    static void Sound(CraftingStation station) {
      if (station.m_repairItemDoneEffects != null) station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
    }

    // Look up a name written as $token, if the game is loaded
    static string Localized(string token) => Localization.instance == null ? token : Localization.instance.Localize(token);
    #endregion
    #endregion
  }
}
