// Stand-in for the game's recipes: what a recipe makes and how many, at which station and level, what it costs,
// and whether it is switched on, and, for a recipe that takes any one of its ingredients, which one is used; and the seasonal groups that switch some recipes and pieces on in their season.
using System.Collections.Generic;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_listSortWeight = 100f;
    public CraftingStation m_craftingStation;
    /// <summary>Where the item is repaired, when that isn't where it is made.</summary>
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    /// <summary>Made only as an upgrade of an item already had, never crafted new.</summary>
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station the recipe needs at that quality, or null when it is made by hand.</summary>
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;

    /// <summary>
    /// How many one craft of <paramref name="craftMultiplier"/> makes; for a recipe that takes any one ingredient,
    /// also the ingredient the player has enough of and how many of it it takes.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        int amount = m_amount * craftMultiplier;
        Player player = Player.m_localPlayer;
        if (!m_requireOnlyOneIngredient || player == null) return amount;
        singleReqItem = player.GetFirstRequiredItem(player.GetInventory(), this, quality, out need, out int extra, craftMultiplier);
        return amount + extra;
    }
}

/// <summary>The recipes and pieces that a season switches on.</summary>
public class SeasonalItemGroup : ScriptableObject
{
    public List<Recipe> Recipes = new List<Recipe>();
    public List<GameObject> Pieces = new List<GameObject>();
}
