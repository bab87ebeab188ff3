namespace AddToCart
{
    /// <summary>Which of the game's menus a bar belongs to.</summary>
    internal enum MenuKind
    {
        Crafting,
        Build,
    }

    /// <summary>How a menu's list is sorted until another sort is picked on its bar.</summary>
    internal enum MenuSort
    {
        GameOrder,
        Progression,
        Name,
    }

    /// <summary>The headings a station's list has until others are picked on its bar.</summary>
    internal enum MenuHeadings
    {
        None,
        Auto,
        Biome,
    }

    /// <summary>Which stations share the crafting window's Favorites switch.</summary>
    internal enum FavoritesKept
    {
        CookingTogether,
        PerStation,
        EveryStation,
    }

    /// <summary>How a thumbnail shows an item not yet discovered.</summary>
    internal enum UndiscoveredLook
    {
        Dot,
        Ring,
        DotAndRing,
        Off,
    }

    /// <summary>What Discover All shows: one line at the end, or the game's own message for each.</summary>
    internal enum DiscoverMessages
    {
        Summary,
        Each,
    }
}
