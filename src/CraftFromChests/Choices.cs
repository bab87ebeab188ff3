namespace CraftFromChests
{
    /// <summary>Which chests crafting, building and stations may take from.</summary>
    internal enum WhichChests { AnyChestICanOpen, OnlyChestsIBuilt }

    /// <summary>What reserved chests are to crafting, building and stations; the menus test the first by its number, 0.</summary>
    internal enum ReservedChests { LeftOutWithLock = 0, LeftOut, UsedAsUsual }

    /// <summary>How the key to use a chest's last one works.</summary>
    internal enum LastOneKeyWorks { TapOrHold, HoldOnly, TapOnly }

    /// <summary>Why the key's use of the last ones ended this frame.</summary>
    internal enum LastOneEnd { None, Tapped, TimeUp, Used, Cleared }

    /// <summary>What is taking from the chests now: placing, the crafting menu or a station.</summary>
    internal enum LastOneUse { None, Building, Crafting, Stations }

    /// <summary>Where a meal count shows.</summary>
    internal enum MealWhere { RowEnd, Description, RowEndAndDescription }

    /// <summary>What a mead base or uncooked dish counts.</summary>
    internal enum MealWhat { TheMeal, WhatTheRecipeMakes, Both }

    /// <summary>In which crafting menus the meal counts show.</summary>
    internal enum MealMenus { EveryStation, CookingStations, EveryMenu }

    /// <summary>Which chests a meal count counts.</summary>
    internal enum MealChests { ChestRange, HoarstoneGround }

    /// <summary>What counts at a station off a Hoarstone's ground.</summary>
    internal enum MealAwayFromGround { ChestRange, Nothing }

    /// <summary>Whether reserved chests count in a meal count.</summary>
    internal enum MealReserved { Counted, LeftOut, FollowReservedChests }

    /// <summary>Which recipes show a meal count.</summary>
    internal enum MealRows { EveryRecipe, FoodAndDrinkOnly }

    /// <summary>The words at a row's end.</summary>
    internal enum MealWords { CountFormat, JustTheNumber }

    /// <summary>When a station counts as a cooking station by its recipes.</summary>
    internal enum MealStationRule { MostRecipes, AnyRecipe }

    /// <summary>Where a meal count is taken from now: nowhere yet, the chest range, or the Hoarstone's ground.</summary>
    internal enum MealSource { None, ChestRange, Ground }
}
