// Stand-in for the game's altars and locked doors: an OfferingBowl (the boss it summons, and the item and how many
// of it a summon takes) and a Door (the key item it asks for, and whether it uses the key up). The engine wakes a
// door when it is made and starts a bowl on its first frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public class OfferingBowl : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    /// <summary>Summoned with items on the altar's item stands rather than offered from the inventory.</summary>
    public bool m_useItemStands;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class Door : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_keyItem;
    public bool m_consumeKey;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}
