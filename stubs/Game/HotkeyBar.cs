// Stand-in for the game's hotbar: the first row of the player's inventory, one slot each, drawn every frame with
// the icon of the item in it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
        public Image m_icon;
    }

    private readonly List<ElementData> m_elements = new List<ElementData>();
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateIcons(player);
    }

    /// <summary>The row's items and a slot for each of its cells, each showing its item's icon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        Inventory inventory = player.GetInventory();
        m_items.Clear();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item.m_gridPos.y == 0) m_items.Add(item);
        while (m_elements.Count < inventory.GetWidth())
        {
            GameObject slot = new GameObject("Slot" + m_elements.Count, typeof(RectTransform));
            slot.transform.SetParent(transform, false);
            GameObject icon = new GameObject("icon", typeof(RectTransform));
            icon.transform.SetParent(slot.transform, false);
            m_elements.Add(new ElementData { m_go = slot, m_icon = icon.AddComponent<Image>() });
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = m_items.Find(each => each.m_gridPos.x == i);
            m_elements[i].m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
        }
    }
}
