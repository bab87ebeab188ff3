// Stand-in for the game's item stand: holds one item placed on it; a boss stone's stand also gives its forsaken power.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    public StatusEffect m_guardianPower;
    private ItemDrop.ItemData m_attached;

    /// <summary>Places the item on the stand, if it holds none yet.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_attached != null || item == null) return false;
        m_attached = item;
        return true;
    }

    public bool HaveAttachment() => m_attached != null;
}
