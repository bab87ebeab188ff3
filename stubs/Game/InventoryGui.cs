// Stand-in for the game's inventory screen: InventoryGui holds the player's grid and the open chest's grid,
// each grid lays out one element per cell of its inventory every frame (UpdateGui), and a right click on a
// cell goes to InventoryGui.OnRightClickItem as the game's slot buttons send it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    /// <summary>The item last right-clicked without anything else taking the click.</summary>
    public ItemDrop.ItemData m_lastRightClicked;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        m_playerGrid = Grid("PlayerGrid");
        m_containerGrid = Grid("ContainerGrid");
    }

    private InventoryGrid Grid(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        InventoryGrid grid = go.AddComponent<InventoryGrid>();
        grid.m_onRightClick = OnRightClickItem;
        grid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        grid.m_elementPrefab.transform.SetParent(go.transform, false);
        grid.m_elementPrefab.SetActive(false);
        InventoryElement.Make(grid.m_elementPrefab);
        return grid;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Opens a chest beside the player's inventory.</summary>
    public void Show(Container container)
    {
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, null);
        m_containerGrid.m_inventory = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (m_containerGrid.m_inventory != null) m_containerGrid.UpdateGui(player, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        m_lastRightClicked = item;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The cell every element is made like.</summary>
    public GameObject m_elementPrefab;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    /// <summary>One element per cell of the inventory, made again when the inventory's size changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int cells = m_inventory.GetWidth() * m_inventory.GetHeight();
        if (m_elements.Count == cells) return;
        foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        for (int y = 0; y < m_inventory.GetHeight(); y++)
            for (int x = 0; x < m_inventory.GetWidth(); x++)
            {
                GameObject cell = new GameObject("Element " + x + "," + y, typeof(RectTransform));
                cell.transform.SetParent(transform, false);
                InventoryElement element = InventoryElement.Make(cell);
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }

    /// <summary>A right click on the cell at <paramref name="pos"/>, as the cell's button sends it.</summary>
    public void RightClick(Vector2i pos)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        if (item != null) m_onRightClick?.Invoke(this, item, pos);
    }

    public InventoryElement GetElement(int x, int y) => m_elements.Find(e => e.Position.x == x && e.Position.y == y);
}

/// <summary>One cell of an inventory grid on screen.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    /// <summary>The cell's quality number, in the game's font.</summary>
    public TMPro.TMP_Text m_quality;

    internal static InventoryElement Make(GameObject cell)
    {
        InventoryElement element = cell.AddComponent<InventoryElement>();
        GameObject quality = new GameObject("quality", typeof(RectTransform));
        quality.transform.SetParent(cell.transform, false);
        element.m_quality = quality.AddComponent<TMPro.TextMeshProUGUI>();
        element.m_quality.font = Font;
        return element;
    }

    private static readonly TMPro.TMP_FontAsset Font = new TMPro.TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
}
