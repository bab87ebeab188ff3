// Stand-in for the game's sacrificial boss stone: active while its item stand holds the boss's trophy.
using UnityEngine;

public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    private bool m_active;

    private void Update()
    {
        bool placed = m_itemStand != null && m_itemStand.HaveAttachment();
        if (placed != m_active) SetActivated(placed, true);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void SetActivated(bool active, bool triggerEffect) => m_active = active;
}
