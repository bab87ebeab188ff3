namespace Outfitter
{
    /// <summary>Where the cells to save are picked: the key in the game's inventory, the window, or both.</summary>
    internal enum PickingCells { Both, HeldKeyAndClicks, ChooseCellsInTheWindow }

    /// <summary>How big the window is drawn, over the game's own GUI scale.</summary>
    internal enum WindowSize { Small, Medium, Large }

    /// <summary>Which panel shows beside the window when it opens.</summary>
    internal enum DrawerOpens { AsILeftIt, Always, AlwaysMyInventory, Never }

    /// <summary>How many of a stackable dragged into a loadout come.</summary>
    internal enum DraggedStack { OneFullStack, One, WhatTheChestsHold }

    /// <summary>Whether gear dragged into a loadout is worn.</summary>
    internal enum DraggedGear { WhenNothingElseIsWornThere, Never }

    /// <summary>What a left click on a drawer item does.</summary>
    internal enum DrawerClick { FirstFreeCell = 0, Nothing }

    /// <summary>How a loadout goes on: in the order of the window's mode buttons.</summary>
    internal enum EquipMode { FullyReplace, SwapGearOnly, SwapGearAndAddTheRest }

    /// <summary>What an equip does when some of the loadout isn't nearby.</summary>
    internal enum MissingItems { Ask, EquipWhatsHere, Cancel }

    /// <summary>How the pop-up lists what's missing.</summary>
    internal enum MissingListLook { IconNameOnHover, IconAndName }

    /// <summary>Whether worn gear the loadout doesn't wear comes off without a chest to take it.</summary>
    internal enum WornNotInLoadout { ComesOff, ComesOffOnlyIntoAChest }

    /// <summary>Whether a belt or trinket the loadout doesn't name comes off.</summary>
    internal enum WornUtilityNotInLoadout { KeepWearing, ComesOff }

    /// <summary>Whether favorite gear swaps in an equip like other gear.</summary>
    internal enum FavouriteGear { Swaps, StaysWithMe }

    /// <summary>Whether pieces go on at once or through the game's own queue.</summary>
    internal enum EquipTime { Instant, TheGamesOwn }

    /// <summary>How the result of an equip is told.</summary>
    internal enum ResultMessage { OneLine, Detailed }

    /// <summary>Which chests Outfitter uses.</summary>
    internal enum WhichChests { AnyChestICanOpen, OnlyChestsIBuilt }

    /// <summary>Which chests the loadout's items come from.</summary>
    internal enum FetchFrom { SetUpChestsFirst, SetUpChestsOnly, AnyChest }

    /// <summary>Which qualities of a saved piece of gear count.</summary>
    internal enum GearQuality { SavedOrBetter, Exact, Any }

    /// <summary>Which copy comes first among copies of one quality.</summary>
    internal enum PreferCopy { LeastWorn, MostWorn }

    /// <summary>Whether counts are topped up per item or per saved stack.</summary>
    internal enum TopUp { PerItem, PerSavedStack }

    /// <summary>What happens to more of an item than the loadout's count.</summary>
    internal enum MoreThanCount { PutAwayInFullyReplace, Keep, PutAway }

    /// <summary>Whether items go back to their saved cells.</summary>
    internal enum PlacesKept { AsSaved, Anywhere }

    /// <summary>What happens when an item's saved cell is taken.</summary>
    internal enum CellTaken { MoveTheOtherItem, UseTheNextFreeCell }

    /// <summary>Where an item saved in a quick slot goes while EquipmentAndQuickSlots isn't running.</summary>
    internal enum QuickSlotItemsWithout { FirstFreeMainCell, HotbarIfFree }

    /// <summary>Where the loadouts are kept.</summary>
    internal enum KeptWhere { WithTheCharacter, OnThisPC }
}
