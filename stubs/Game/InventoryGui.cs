// Stand-in for the game's inventory screen: InventoryGui holds the player's grid and the open container's grid
// (in a scroll view inside the container's part of the window), each grid lays out one element per cell of its
// inventory every frame (UpdateGui), and a right click on a cell goes to InventoryGui.OnRightClickItem as the
// game's slot buttons send it; a left press on a cell (its UIInputHandler) goes to the grid's OnLeftDown, which picks
// the item up to drag it, or puts the dragged item down there. Show opens a container's window, as using the
// container does; Hide closes it. The view stays scrolled where it was left.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>The container's part of the window, shown while one is open.</summary>
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private bool visible;
    /// <summary>The item last right-clicked without anything else taking the click.</summary>
    public ItemDrop.ItemData m_lastRightClicked;
    /// <summary>The item being dragged, where it came from, and what follows the pointer while it is.</summary>
    public ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private GameObject m_dragGo;

    /// <summary>The grid that shows the open container's slots.</summary>
    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "InventoryWindow");
        Vector2 middle = new Vector2(0.5f, 0.5f);
        m_playerGrid = Grid(StandInUI.Panel(window, "PlayerGrid", middle, middle, new Vector2(560f, 280f), new Vector2(0f, -250f)));
        m_container = StandInUI.Panel(window, "Container", middle, middle, new Vector2(600f, 500f), new Vector2(0f, 200f));
        RectTransform view = StandInUI.Panel(m_container, "ContainerScroll", middle, middle, new Vector2(560f, 400f), Vector2.zero);
        view.gameObject.AddComponent<ScrollRect>();
        m_containerGrid = Grid(StandInUI.Panel(view, "ContainerGrid", middle, middle, new Vector2(560f, 800f), Vector2.zero));
        m_container.gameObject.SetActive(false);
    }

    private InventoryGrid Grid(RectTransform at)
    {
        InventoryGrid grid = at.gameObject.AddComponent<InventoryGrid>();
        grid.m_onRightClick = OnRightClickItem;
        grid.m_onSelected = OnSelectedItem;
        grid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        grid.m_elementPrefab.transform.SetParent(at, false);
        grid.m_elementPrefab.SetActive(false);
        InventoryElement.Make(grid.m_elementPrefab);
        return grid;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.visible;

    /// <summary>Opens the inventory, with a chest beside the player's inventory when one is given.</summary>
    public void Show(Container container)
    {
        visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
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

    /// <summary>A left press on a cell: picks its item up to drag it, or puts the dragged item down there (swapping with what is there).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem == null)
        {
            if (item == null) return;
            m_dragItem = item;
            m_dragInventory = grid.m_inventory;
            m_dragGo = new GameObject("DragItem", typeof(RectTransform));
            m_dragGo.transform.SetParent(transform, false);
            return;
        }
        if (grid.m_inventory == m_dragInventory)
        {
            if (item != null && item != m_dragItem) item.m_gridPos = m_dragItem.m_gridPos;
            m_dragItem.m_gridPos = pos;
        }
        m_dragItem = null;
        m_dragInventory = null;
        Destroy(m_dragGo);
        m_dragGo = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        m_lastRightClicked = item;
    }
}

/// <summary>A grid of inventory slots, with the slot a gamepad has selected.</summary>
public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The cell every element is made like.</summary>
    public GameObject m_elementPrefab;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onSelected;

    /// <summary>The slot the gamepad is on.</summary>
    public Vector2i Selection { get; private set; }

    public void SetSelection(Vector2i pos) => Selection = pos;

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
                cell.AddComponent<UIInputHandler>().m_onLeftDown = OnLeftDown;
                m_elements.Add(element);
            }
    }

    /// <summary>A left press on a cell: its item, or the empty cell, goes to the window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        InventoryElement element = clickHandler.GetComponent<InventoryElement>();
        if (element == null || m_inventory == null) return;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.Position.x, element.Position.y), element.Position);
    }

    /// <summary>A left press on the cell at <paramref name="pos"/>, as the pointer gives it to the cell's input handler.</summary>
    public void LeftClick(Vector2i pos) => GetElement(pos.x, pos.y)?.GetComponent<UIInputHandler>()?.OnPointerDown();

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
