/*
 * Plain data types for putting on a loadout. EquipRequest carries the inputs, EquipRules is a
 * snapshot of the equip settings taken once by FromSettings, and EquipResult collects what was
 * done. Nearly all members are public fields with no logic of their own. The exceptions are a few
 * small helpers that combine a field with its fallback or with the equip mode.
 */
using System;
using System.Collections.Generic;
using Outfitter.Loadouts;
using UnityEngine;

namespace Outfitter.Equip;

/// <summary>
///     Everything one function needs to know to put a loadout on.
/// </summary>
internal sealed class EquipRequest
{
    internal Loadout Loadout;

    internal EquipMode? Mode;

    internal MissingItems? Missing;

    internal Vector3? Centre;
    internal Vector3? NearFirst;
    internal float NearRange;

    internal TakenOffGoes TakenOff;
    internal Func<ItemDrop.ItemData, bool> KeepsTakenOff;

    internal Func<ItemDrop.ItemData, bool> Stays;

    internal List<ItemDrop.ItemData> Lent;
    internal Vector3? LendFrom;
    internal object LendStand;

    /// <summary>
    /// Applies the shared Keeping test to this request's own TakenOff and KeepsTakenOff values.
    /// </summary>
    internal bool Keeps(ItemDrop.ItemData item)
    {
        return Keeping(TakenOff, KeepsTakenOff, item);
    }

    /// <summary>
    /// Static so the same test can be run on values that are not held in an EquipRequest.
    /// </summary>
    internal static bool Keeping(TakenOffGoes takenOff, Func<ItemDrop.ItemData, bool> keepsTakenOff, ItemDrop.ItemData item)
    {
        // The && binds tighter than ||, so StaysWithHim keeps every item whatever the predicate
        // says. In any other mode an item is kept only when a predicate is set and returns true; a
        // null predicate keeps nothing.
        return takenOff == TakenOffGoes.StaysWithHim || keepsTakenOff != null && keepsTakenOff(item);
    }

    /// <summary>
    /// Defaults to "Outfitter" unless the caller sets another source.
    /// </summary>
    internal string Source = "Outfitter";
}

/// <summary>
///     One empty slot on the loadout, and why it is empty.
/// </summary>
internal sealed class MissingItem
{
    internal LoadoutItem Item;
    internal int Count;
    internal string Why;
}

/// <summary>
///     What was done, and what could not be.
/// </summary>
internal sealed class EquipResult
{
    /// <summary>
    /// A set rather than a list, so adding the same piece twice still records it only once.
    /// </summary>
    internal readonly HashSet<ItemDrop.ItemData> PiecesPutOn = new();
    internal readonly List<ItemDrop.ItemData> TakenOff = new();
    internal readonly List<MissingItem> Missing = new();
    internal readonly List<ItemDrop.ItemData> StayedWithHim = new();
    internal readonly List<string> NotPutOn = new();

    internal bool Cancelled;
    internal string WhyCancelled;
    internal int Equipped;
    internal int Fetched;
    internal int PutAway;
    internal int ChestsInUse;
    internal int ChestsNoAnswer;
    internal int ChestsReserved;
    internal int Dropped;

    internal string Line;
}

/// <summary>
///     The equip rules, read from the settings once.
/// </summary>
internal sealed class EquipRules
{
    internal EquipMode Mode;

    internal GearQuality Quality;
    internal bool MatchStyle;
    internal bool ExactItem;
    internal PreferCopy Prefer;
    internal bool AmmoIsGear;
    internal bool ToolsAreGear;
    internal bool TorchesAreGear;

    internal TopUp TopUp;
    internal MoreThanCount Extra;
    internal bool LeaveFavourites;
    internal bool FavouriteGearSwaps;
    internal bool FavouritesGo;
    internal bool FoodInOrder;
    internal bool KeepWornWhenMissing;
    internal bool OffWithoutChest;
    internal bool UtilityOffWithoutChest;
    internal bool QuickSlotsInFullyReplace;
    /// <summary>
    /// This default of 1 only holds for rules built directly; Read overwrites it from the settings.
    /// </summary>
    internal int FoodStatAtLeast = 1;

    internal PlacesKept Places;
    internal CellTaken Taken;
    internal QuickSlotItemsWithout QuickSlotsWithout;
    internal FetchFrom FetchFrom;
    internal bool LeaveOne;
    internal bool LastOnes;
    internal Dictionary<string, int> LastAllowed;
    internal DrareVex.Chests.LastOneAnswer LastAnswer;

    internal bool Instant;
    internal bool Effects;
    internal int WorldLevel;

    /// <summary>
    /// Utility and trinket items follow UtilityOffWithoutChest, and every other item follows
    /// OffWithoutChest. A null item also falls back to OffWithoutChest, for example when the two
    /// settings differ.
    /// </summary>
    internal bool OffWithoutChestFor(ItemDrop.ItemData item)
    {
        return item != null && IsUtility(item.m_shared.m_itemType) ? UtilityOffWithoutChest : OffWithoutChest;
    }

    internal static bool IsUtility(ItemDrop.ItemData.ItemType type)
    {
        return type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket;
    }

    /// <summary>
    /// Uses the loadout's own FavouritesGo. When the loadout is null or gives no value, the rules'
    /// setting is used instead.
    /// </summary>
    internal bool FavouritesGoFor(Loadout loadout)
    {
        return loadout?.FavouritesGo ?? FavouritesGo;
    }

    /// <summary>
    /// PutAway always sends extras away. PutAwayInFullyReplace does so only when Mode is
    /// FullyReplace, so in any other mode it yields false.
    /// </summary>
    internal bool ExtraGoesAway => Extra == MoreThanCount.PutAway || Extra == MoreThanCount.PutAwayInFullyReplace && Mode == EquipMode.FullyReplace;

    /// <summary>
    /// LastOnes is derived after Read because it depends on LeaveOne. It is true only when LeaveOne
    /// is set and the TrueCounts setting exists and is true. A missing TrueCounts setting counts as
    /// false.
    /// </summary>
    internal static EquipRules FromSettings(EquipMode mode)
    {
        var rules = Read(mode);
        rules.LastOnes = rules.LeaveOne && Settings.TrueCounts != null && Settings.TrueCounts.Value;
        rules.LastAnswer = DrareVex.Chests.LastOneSettings.AnswerOf(Settings.LastOneAnswer);
        return rules;
    }

    private static EquipRules Read(EquipMode mode)
    {
        // Each value is copied out of Settings at this moment, so later changes to the settings do
        // not affect rules already built. FoodInOrder counts as true when its setting is absent.
        // Several booleans come from comparing an enum setting to one of its values, and
        // WorldLevel is taken from Game.
        return new EquipRules
        {
            Mode = mode,
            Quality = Settings.Quality.Value,
            MatchStyle = Settings.MatchStyle.Value,
            ExactItem = Settings.ExactItem.Value,
            Prefer = Settings.Prefer.Value,
            AmmoIsGear = Settings.AmmoIsGear.Value,
            ToolsAreGear = Settings.ToolsAreGear.Value,
            TorchesAreGear = Settings.TorchesAreGear.Value,
            TopUp = Settings.TopUps.Value,
            Extra = Settings.Extra.Value,
            LeaveFavourites = Settings.LeaveFavourites.Value,
            FavouriteGearSwaps = Settings.GearFavourites.Value == FavouriteGear.Swaps,
            FavouritesGo = Settings.FavouritesGo.Value,
            FoodStatAtLeast = Settings.FoodStatAtLeast.Value,
            FoodInOrder = Settings.FoodInOrder == null || Settings.FoodInOrder.Value,
            KeepWornWhenMissing = Settings.KeepWornWhenMissing.Value,
            OffWithoutChest = Settings.NotWorn.Value == WornNotInLoadout.ComesOff,
            UtilityOffWithoutChest = Settings.UtilityNotWorn.Value == WornUtilityNotInLoadout.ComesOff,
            QuickSlotsInFullyReplace = Settings.QuickSlotsInFullyReplace.Value,
            Places = Settings.Places.Value,
            Taken = Settings.Taken.Value,
            QuickSlotsWithout = Settings.QuickSlotsWithout.Value,
            FetchFrom = Settings.Fetch.Value,
            LeaveOne = Settings.ChestRules().LeaveOne,
            Instant = Settings.Timing.Value == EquipTime.Instant,
            Effects = Settings.Effects.Value,
            WorldLevel = Game.m_worldLevel
        };
    }
}
