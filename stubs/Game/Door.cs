// Stand-in for the game's door: open or shut, as its record's state says (0 shut).
using UnityEngine;

public class Door : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    public void SetState(int state) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_state, state); }
}
