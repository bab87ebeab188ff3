// Stand-in for the game's object database: the lists of the game's things that a world loads, its item prefabs and
// its status effects.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);

    /// <summary>The first item prefab whose item has that shared name.</summary>
    public GameObject GetItemPrefabByShared(string sharedName)
        => m_items.Find(item => item != null && item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == sharedName);

    /// <summary>The status effect whose object name hashes to <paramref name="nameHash"/>, or null.</summary>
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(effect => effect != null && effect.name.GetStableHashCode() == nameHash);
}
