// Stand-in for the game's fires: a Fireplace burns its fuel item, holds up to m_maxFuel of it (unless it burns
// forever), and can launch the items on its firework list.
using System;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
    }

    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public FireworkItem[] m_fireworkItemList = new FireworkItem[0];
}
