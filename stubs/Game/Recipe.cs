// Stand-in for the game's recipes: what a recipe makes and how many, at which station and level, what it costs,
// and whether it is switched on; and the seasonal groups that switch some recipes and pieces on in their season.
using System.Collections.Generic;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_listSortWeight = 100f;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    /// <summary>Made only as an upgrade of an item already had, never crafted new.</summary>
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>The recipes and pieces that a season switches on.</summary>
public class SeasonalItemGroup : ScriptableObject
{
    public List<Recipe> Recipes = new List<Recipe>();
    public List<GameObject> Pieces = new List<GameObject>();
}
