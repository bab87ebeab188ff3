// Stand-in for the game's sap extractor: it keeps how much sap it holds in its ZDO; the extract message lets it all
// out at its spawn point, as the player's use key does.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Sap extractor";
    public int m_maxLevel = 10;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
    }

    private int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long sender)
    {
        int level = GetLevel();
        if (!m_nview.IsOwner() || level <= 0 || m_spawnItem == null) return;
        Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
        for (int i = 0; i < level; i++) ItemDrop.DropItem(m_spawnItem.m_itemData, 1, at.position, at.rotation);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetLevel() <= 0) return false;
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + " (" + GetLevel() + "/" + m_maxLevel + ")";
    public string GetHoverName() => m_name;
}
