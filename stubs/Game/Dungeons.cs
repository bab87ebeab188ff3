// Stand-in for the game's altars and doors: an OfferingBowl (the boss it summons, and the item and how many of it a
// summon takes) and a Door (the key item it asks for, and whether it uses the key up; open or shut as its record's
// state says, 0 shut; a press swings it, and while it swings it takes no other). The engine wakes a door when it is
// made and starts a bowl on its first frame.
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

public class Door : MonoBehaviour, Interactable
{
    public string m_name = "";
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    /// <summary>Once open, it stays open.</summary>
    public bool m_canNotBeClosed;
    /// <summary>Whether a ward the player has no access to keeps it shut.</summary>
    public bool m_checkGuardStone = true;
    /// <summary>How long a swing takes, in seconds.</summary>
    public float m_swingTime = 1f;
    private ZNetView m_nview;
    private float m_swungAt = float.NegativeInfinity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Whether it stands still, so a press is taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanInteract() => Time.time - m_swungAt >= m_swingTime;

    public bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;

    /// <summary>A press: it opens if shut and shuts if open, unless it swings, needs a key not carried, stays open or a ward keeps it shut.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !CanInteract()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        bool open = IsOpen();
        if (open && m_canNotBeClosed) return false;
        if (!open && m_keyItem != null && (!(character is Player player) || player.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_state, open ? 0 : 1);
        m_swungAt = Time.time;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
