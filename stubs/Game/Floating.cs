// Stand-in for what the game knows of a floating body: whether a liquid's surface (water or tar) is under it, as the
// host or a test sets it.
using UnityEngine;

public class Floating : MonoBehaviour
{
    public bool m_haveLiquidLevel;
    public bool m_inTar;

    public bool HaveLiquidLevel() => m_haveLiquidLevel;
    public bool IsInTar() => m_inTar;
}
