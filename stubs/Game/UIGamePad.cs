// Stand-in for the game's gamepad hints: a control's hint, shown beside it while a gamepad is in use.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
