using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace QuickFix {
  /// A kind of stone that repairs gear.<br/>
  /// The mod's own stone, or the game's sharpening stone
  internal sealed class StoneKind {
    /// The game's own item to copy its effects and visuals from
    internal readonly string Prefab;

    /// The item's name as it reads in the inventory
    internal readonly string Name;

    /// The name to use in the middle of a sentence
    internal readonly string English;

    // Cached item data, remade when a world loads
    ObjectDB? db;
    ItemDrop.ItemData.SharedData? shared;

    // The item data the stone was given
    internal ItemDrop.ItemData.SharedData? Applied;

    // Did the item use durability before
    internal bool HadDurability;

    // Can the real item be repaired at a workbench
    internal bool CouldBeRepaired;

    /// Make a kind of stone
    internal StoneKind(string prefab, string name, string english) { Prefab = prefab; Name = name; English = english; }

    /// Is this item the stone
    internal bool Is(ItemDrop.ItemData? item) => item?.m_shared != null && item.m_shared.m_name == Name && (item.m_dropPrefab == null || item.m_dropPrefab.name == Prefab);

    /// Has this kind been given its item data
    internal bool Wears => Applied != null;

    /// The item's shared data, looked up again when the item database changes
    internal ItemDrop.ItemData.SharedData? Shared() {
      var zdos = ObjectDB.instance;
      // The item database is replaced when a world loads, so a changed instance means the cached
      // data is stale and is looked up again.
      if (!ReferenceEquals(zdos, db)) {
        db = zdos;
        var prefab = zdos != null ? zdos.GetItemPrefab(Prefab) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        // Null when there is no database or no such prefab, so callers must allow for no data.
        shared = drop?.m_itemData?.m_shared;
      }
      return shared;
    }

    /// The name to show for this stone
    internal string Shown() {
      // The mod's own stone takes its name from OwnStone and not from localization.
      if (this == StoneKinds.Own) return OwnStone.NameNow();
      string? local = Localization.instance != null ? Localization.instance.Localize(Name) : null;
      // A name the localizer could not find comes back in brackets, and then the English name is
      // used instead.
      if (!string.IsNullOrEmpty(local) && !local!.StartsWith("[")) return local;
      return English;
    }
  }

  /// The kinds of stone there are
  internal static class StoneKinds {
    /// What a swing at this item should be told to use
    internal static StoneKind? Using(ItemDrop.ItemData? item) {
      if (Own.Is(item)) return Own;
      // The game's stone counts only while the setting lets it repair too.
      if (Game.Is(item) && GameStoneToo) return Game;
      return null;
    }

    // Does the game's sharpening stone repair, too
    internal static bool GameStoneToo => Settings.GameStoneToo != null && Settings.GameStoneToo.Value;

    // Is this kind in use as the mod's stone
    internal static bool Uses(StoneKind? kind) => kind == Own || (kind == Game && GameStoneToo);

    /// The kind of stone a stack is, by name and prefab.<br/>
    /// Null unless it is one of ours
    internal static StoneKind? Of(ItemDrop.ItemData? item) {
      foreach (var kind in All) if (kind.Is(item)) return kind;
      return null;
    }

    /// The kind of stone this item is, if that kind wears
    internal static StoneKind? Wearing(ItemDrop.ItemData? item) {
      foreach (var kind in All) if (kind.Wears && kind.Is(item)) return kind;
      return null;
    }

    /// The kind of stone that wears, by the inventory's name
    internal static StoneKind? WearingNamed(string name) {
      foreach (var kind in All) if (kind.Wears && kind.Name == name) return kind;
      return null;
    }

    /// Does either kind wear
    internal static bool AnyWears => Own.Wears || Game.Wears;

    /// The mod's own stone
    internal static readonly StoneKind Own = new("QuickFix_SharpeningStone", "$item_quickfix_sharpeningstone", "Whetstone");

    /// The game's own sharpening stone
    internal static readonly StoneKind Game = new("SharpeningStone", "$item_sharpeningstone", "Sharpening Stone");

    /// Every kind of stone
    internal static readonly StoneKind[] All = { Own, Game };
  }
}
