// Stand-in for the game's gamepad hint on a button: the key to press, shown while a gamepad is used.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
