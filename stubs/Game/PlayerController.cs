// Stand-in for the game's player controller: the delay before the player's keys act on the character again.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;

    public static void SetTakeInputDelay(float delay) => m_takeInputDelay = delay;
}
