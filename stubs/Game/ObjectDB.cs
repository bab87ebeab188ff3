// Stand-in for the game's object database, ObjectDB: the item prefabs, the recipes, the status effects, and the terrain pieces of
// the building tools registered by prefab hash, rebuilt by UpdateRegisters as the game does when the database wakes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Registers again every terrain piece the building tools among the items offer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_terrainOps = new List<TerrainOp>();
        m_terrainOpsByHash = new Dictionary<int, TerrainOp>();
        foreach (GameObject item in m_items)
        {
            PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) continue;
            foreach (GameObject piece in table.m_pieces)
            {
                TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                if (op == null || m_terrainOps.Contains(op)) continue;
                m_terrainOps.Add(op);
                m_terrainOpsByHash[GetPrefabHash(piece)] = op;
            }
        }
    }

    /// <summary>The recipe that makes the item, by its shared name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
        => item == null ? null : m_recipes.Find(recipe => recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    /// <summary>The item prefab whose name hashes to <paramref name="hash"/>, or null.</summary>
    public GameObject GetItemPrefab(int hash) => hash == 0 ? null : m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);

    /// <summary>The prefab of the item whose shared data this is, or null.</summary>
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
        => m_items.Find(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);

    /// <summary>The first item prefab whose item has that shared name.</summary>
    public GameObject GetItemPrefabByShared(string sharedName)
        => m_items.Find(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == sharedName);

    /// <summary>The status effect whose object name hashes to <paramref name="nameHash"/>, or null.</summary>
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.name.GetStableHashCode() == nameHash);

    public int GetPrefabHash(GameObject prefab) => Utils.GetPrefabName(prefab.name).GetStableHashCode();
}
