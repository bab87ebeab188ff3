// Stand-in for the game's traders: a Trader sells its wares (some only once a world key is set) and takes some
// items back, and StoreGui is the trader's window, which lists the wares on sale as rows, each with its tooltip,
// when it opens (FillList), each row with the ware's icon.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        public string m_requiredGlobalKey = "";
        /// <summary>A picture of its own for the row, instead of the item's.</summary>
        public Sprite m_icon;
    }

    /// <summary>An item the trader takes back, which sets a world key.</summary>
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<TraderUseItem> m_useItems = new List<TraderUseItem>();

    /// <summary>The wares on sale now: those that need no world key, or whose key the world has.</summary>
    public List<TradeItem> GetAvailableItems()
        => m_items.FindAll(item => string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)));
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public RectTransform m_listRoot;
    public GameObject m_listElement;
    private readonly List<GameObject> m_itemList = new List<GameObject>();
    private Trader m_trader;
    private bool visible;

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "StoreWindow");
        Vector2 middle = new Vector2(0.5f, 0.5f);
        m_listRoot = StandInUI.Panel(window, "ItemList", middle, middle, new Vector2(400f, 600f), Vector2.zero);
        m_listElement = StandInUI.Panel(m_listRoot, "ItemElement", middle, middle, new Vector2(380f, 40f), Vector2.zero).gameObject;
        m_listElement.AddComponent<UITooltip>().m_tooltipPrefab = StandInUI.Tooltip(transform);
        StandInUI.Panel(m_listElement.transform, "icon", middle, middle, new Vector2(32f, 32f), new Vector2(-170f, 0f)).gameObject.AddComponent<UnityEngine.UI.Image>();
        m_listElement.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.visible;

    public void Show(Trader trader)
    {
        m_trader = trader;
        visible = true;
        FillList();
    }

    public void Hide()
    {
        visible = false;
        m_trader = null;
        UITooltip.HideTooltip();
    }

    /// <summary>One row for each ware on sale, in the trader's order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList()
    {
        foreach (GameObject row in m_itemList) Destroy(row);
        m_itemList.Clear();
        if (m_trader == null) return;
        List<Trader.TradeItem> wares = m_trader.GetAvailableItems();
        for (int i = 0; i < wares.Count; i++)
        {
            GameObject row = Instantiate(m_listElement, m_listRoot);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, 280f - i * 40f);
            ItemDrop.ItemData.SharedData shared = wares[i].m_prefab.m_itemData.m_shared;
            row.GetComponent<UITooltip>().Set(shared.m_name, shared.m_description);
            row.transform.Find("icon").GetComponent<UnityEngine.UI.Image>().sprite = wares[i].m_icon != null ? wares[i].m_icon : shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            m_itemList.Add(row);
        }
    }

    /// <summary>Not part of the game's API: the rows listed, for a host or test to point at.</summary>
    public IReadOnlyList<GameObject> Rows => m_itemList;
}
