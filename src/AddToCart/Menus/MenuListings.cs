using System.Collections.Generic;
using DrareVex.Catalogue;
using UnityEngine;

namespace AddToCart.Menus;

/// <summary>
/// One <see cref="Listing"/> per recipe and per piece prefab, built on first use, plus each tool's palette
/// order and whether a station is mostly cooked at. Rebuilt when ObjectDB is a new one or the biomes have been
/// built since.
/// </summary>
internal static class MenuListings
{
    /// <summary>The listing of a recipe's card, built once (null when the recipe or its item is missing).</summary>
    internal static Listing Of(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null)
        {
            return null;
        }

        // Called before the cache lookup so a new ObjectDB or rebuilt biomes clear stale listings
        // first.
        Fresh();

        if (Recipes.TryGetValue(recipe, out Listing listing))
        {
            return listing;
        }

        string prefab = recipe.m_item.m_itemData.m_shared.m_name;
        List<string> requirements = new();

        if (recipe.m_resources != null)
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Upgrade-only resources and those needing none at level 1 are left out, so the
                // requirements are those of a first craft.
                if (requirement?.m_resItem != null && !requirement.m_upgraderResource && requirement.GetAmount(1) > 0)
                {
                    requirements.Add(requirement.m_resItem.m_itemData.m_shared.m_name);
                }
            }
        }

        string station = recipe.m_craftingStation != null ? GameFacts.StationLabel(recipe.m_craftingStation.gameObject) : "By Hand";
        // The station level is at least 1, so a recipe with level 0 lists as level 1.
        Listing made = Listings.Item(Shelf.Craft, "recipe:" + recipe.name, GameFacts.Localize(prefab), prefab, requirements, station, Mathf.Max(1, recipe.m_minStationLevel));
        Recipes[recipe] = made;

        return made;
    }

    /// <summary>
    /// The listing of a piece prefab's button, built once per prefab and given the position the piece has in
    /// the tool's list of pieces (see <see cref="PlaceIn"/>).
    /// </summary>
    internal static Listing Of(Piece piece, PieceTable tool)
    {
        if (piece == null)
        {
            return null;
        }

        Fresh();

        if (!PiecesByPrefab.TryGetValue(piece, out Listing present))
        {
            present = Listings.Piece("piece:" + piece.gameObject.name, piece.gameObject, piece, 0);
            PiecesByPrefab[piece] = present;
        }

        // Set on every call, since one prefab's listing is shared across tools and its position
        // depends on the tool asked about.
        present.GameOrder = PlaceIn(tool, piece);

        return present;
    }

    /// <summary>
    /// Whether the piece is a tool action rather than something built: one that repairs, removes, shapes the
    /// ground, or costs no materials to put down. A piece made of materials is always something to build.
    /// </summary>
    internal static bool ToolAction(Piece piece)
    {
        if (piece == null || piece.m_repairPiece || piece.m_removePiece || piece.gameObject.GetComponent<TerrainOp>() != null)
        {
            return true;
        }

        if (piece.m_resources != null)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // One material with a positive amount makes it something to build; an empty or
                // null list makes it a tool action.
                if (requirement?.m_resItem != null && requirement.m_amount > 0)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Whether the recipes made at a given station are mostly food, remembered per station.</summary>
    internal static bool CookingStation(string station)
    {
        if (string.IsNullOrEmpty(station) || ObjectDB.instance == null)
        {
            return false;
        }

        Fresh();

        if (Cooking.TryGetValue(station, out bool known))
        {
            return known;
        }

        List<string> kinds = new();

        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station)
            {
                // Of may call Fresh, but Fresh already ran above, so these listings and this cache
                // stay in the same generation.
                Listing listing = Of(recipe);

                if (listing != null)
                {
                    kinds.Add(listing.Kind);
                }
            }
        }

        bool verdict = MenuRules.Cooking(kinds);
        Cooking[station] = verdict;

        return verdict;
    }

    private static readonly Dictionary<Recipe, Listing> Recipes = new();

    private static readonly Dictionary<Piece, Listing> PiecesByPrefab = new();

    /// <summary>
    /// For each tool: how many pieces its table listed when its order was worked out, and each piece's first
    /// index in that list. Redone when the table's count changes.
    /// </summary>
    private static readonly Dictionary<PieceTable, (int Count, Dictionary<Piece, int> Order)> TableOrder = new();

    /// <summary>
    /// Whether each station is mostly cooked food, worked out once per station.
    /// </summary>
    private static readonly Dictionary<string, bool> Cooking = new();

    private static ObjectDB madeFor;

    private static bool biomesThen;

    /// <summary>
    /// Where a piece's button sits in the tool's palette: its first index in the table's list of pieces, or
    /// past the end when the table doesn't list it (0 without a tool). Worked out once per tool.
    /// </summary>
    private static int PlaceIn(PieceTable tool, Piece piece)
    {
        if (tool == null)
        {
            return 0;
        }

        // Redone when the count changes; a same-count swap of pieces keeps the old order.
        if (!TableOrder.TryGetValue(tool, out (int Count, Dictionary<Piece, int> Order) worked) || worked.Count != tool.m_pieces.Count)
        {
            worked = (tool.m_pieces.Count, new Dictionary<Piece, int>());

            for (int index = 0; index < tool.m_pieces.Count; index++)
            {
                Piece listed = tool.m_pieces[index] != null ? tool.m_pieces[index].GetComponent<Piece>() : null;

                // Only the first index is kept, so a prefab listed twice sits at its earlier
                // place; a slot without a Piece is skipped but still takes an index.
                if (listed != null && !worked.Order.ContainsKey(listed))
                {
                    worked.Order[listed] = index;
                }
            }

            TableOrder[tool] = worked;
        }

        if (!worked.Order.TryGetValue(piece, out int at))
        {
            // Unlisted pieces take the count, e.g. 40 for a 40-piece table, placing them after
            // every listed one.
            return tool.m_pieces.Count;
        }

        return at;
    }

    /// <summary>Starts over when ObjectDB is a new one or the biomes have been built since.</summary>
    private static void Fresh()
    {
        if (madeFor == ObjectDB.instance && biomesThen == Biomes.Built)
        {
            return;
        }

        // Biomes are built before the stamp is taken, so the next call compares against what this
        // build left.
        Biomes.Build(line => Module.Log.LogInfo(line));
        GameFacts.Prepare();
        madeFor = ObjectDB.instance;
        biomesThen = Biomes.Built;
        Recipes.Clear();
        PiecesByPrefab.Clear();
        TableOrder.Clear();
        Cooking.Clear();
    }
}
