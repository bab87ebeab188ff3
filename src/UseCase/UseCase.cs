/*
 * Enums for panel placement, order and long-list handling, plus IKnowledge, which is queried by
 * name or key about recipes, materials, sightings and world state and exposes two game-wide
 * show-all flags.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ItemDropModule = global::ItemDrop;

namespace UseCase
{
  internal interface IKnowledge {
    bool KnowsRecipe(string name);
    bool KnowsMaterial(string name);
    bool HasSeen(string key);
    bool WorldHas(string key);
    bool GameShowsAllRecipes { get; }
    bool GameShowsAllPieces { get; }
  }

  internal enum PanelSide {
    Beside,
    AlwaysRight,
    AlwaysLeft,
    Below
  }

  internal enum InsideOrder {
    Progression,
    GameMenus,
    AToZ
  }

  internal enum KnownBy {
    Always,
    Recipe,
    Piece,
    Seen,
    Material,
    GlobalKey
  }

  /// <summary>
  /// FoldedUntilKeyHeld is 2, and Columns, at zero, is the default.
  /// </summary>
  internal enum LongLists {
    Columns,
    CapPerSection,
    FoldedUntilKeyHeld
  }

  internal enum KeptLitPieces {
    ShownAsTheGameHasThem,
    LeftOutOfRefueling
  }

  internal enum OtherMods {
    Shown,
    MarkedWithTheirMod,
    Hidden
  }

  internal enum PlacesUnknownUntil {
    Seen,
    BossBeaten,
    NeverHidden
  }

  /// <summary>
  /// ListedMarked is zero and the default.
  /// </summary>
  internal enum OutOfSeason {
    ListedMarked,
    Hidden
  }
}
