// Stand-in for the game's catapult: the projectiles it is given (its own list, and the item types it takes or
// refuses), and how many of one it loads.
using System.Collections.Generic;
using UnityEngine;

public class Catapult : MonoBehaviour
{
    public List<ItemDrop> m_includeItemsOverride = new List<ItemDrop>();
    public List<ItemDrop> m_excludeItemsOverride = new List<ItemDrop>();
    /// <summary>The item types the catapult takes, or, with m_defaultIncludeAndListExclude, the ones it refuses.</summary>
    public List<ItemDrop.ItemData.ItemType> m_includeExcludeTypesList = new List<ItemDrop.ItemData.ItemType>();
    public bool m_defaultIncludeAndListExclude;
    /// <summary>Takes only items made to be thrown (with an "attach" part) besides its own list.</summary>
    public bool m_onlyUseIncludedProjectiles;
    public int m_maxLoadStack = 1;
    /// <summary>The shot the catapult fires.</summary>
    public GameObject m_projectile;
}
