// Stand-in for the game's item component: a dropped or held item and its data.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }

    public ItemData m_itemData = new ItemData();
}
