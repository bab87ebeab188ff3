// Stand-in for the game's trader window: while it is open it lists what the trader sells, one row per item, each
// row with the item's icon.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public RectTransform m_listRoot;
    public List<GameObject> m_itemList = new List<GameObject>();
    private Trader m_trader;

    private void Awake()
    {
        instance = this;
        m_listRoot = StandInUI.Panel(StandInUI.Window(transform, "Store"), "ItemList", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(300f, 500f), Vector2.zero);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    /// <summary>Opens the window for a trader, as talking to it does.</summary>
    public void Show(Trader trader)
    {
        m_trader = trader;
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        FillList();
    }

    /// <summary>One row per item the trader sells: the item's icon in the row's "icon" child.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_trader == null) return;
        foreach (Trader.TradeItem item in m_trader.GetAvailableItems())
        {
            GameObject row = new GameObject("ItemElement", typeof(RectTransform));
            row.transform.SetParent(m_listRoot, false);
            GameObject icon = new GameObject("icon", typeof(RectTransform));
            icon.transform.SetParent(row.transform, false);
            Image image = icon.AddComponent<Image>();
            image.sprite = item.m_icon != null ? item.m_icon
                : item.m_prefab != null && item.m_prefab.m_itemData.m_shared.m_icons.Length > 0 ? item.m_prefab.m_itemData.m_shared.m_icons[0] : null;
            m_itemList.Add(row);
        }
    }
}

/// <summary>A trader and the items it sells.</summary>
public class Trader : MonoBehaviour
{
    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        /// <summary>A picture of its own for the row, instead of the item's.</summary>
        public Sprite m_icon;
        /// <summary>The world key the item waits for, or empty.</summary>
        public string m_requiredGlobalKey = "";
    }

    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>What it sells now: the items whose world key, if any, is set.</summary>
    public List<TradeItem> GetAvailableItems()
        => m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey));
}
