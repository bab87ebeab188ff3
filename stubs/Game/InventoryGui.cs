// Stand-in for the game's inventory screen: InventoryGui holds the player's grid and the open container's grid
// (in a scroll view inside the container's part of the window), each grid lays out one element per cell of its
// inventory every frame (UpdateGui), and a right click on a cell goes to InventoryGui.OnRightClickItem as the
// game's slot buttons send it. Show opens a container's window, as using the container does; Hide closes it. The
// view stays scrolled where it was left.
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
        grid.m_elementPrefab = new GameObject("InventoryElement", typeof(RectTransform));
        grid.m_elementPrefab.transform.SetParent(at, false);
        grid.m_elementPrefab.SetActive(false);
        InventoryElement.Make(grid.m_elementPrefab, StandInUI.Tooltip(at));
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

    /// <summary>
    /// Shows one cost of a recipe or piece in its element: the element's tooltip names the item. False, with the
    /// element hidden, for a cost with no item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req == null || req.m_resItem == null)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        UITooltip tooltip = elementRoot.GetComponent<UITooltip>();
        if (tooltip != null) tooltip.Set("", Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name));
        return true;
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

    /// <summary>The slot the gamepad is on.</summary>
    public Vector2i Selection { get; private set; }

    public void SetSelection(Vector2i pos) => Selection = pos;

    /// <summary>
    /// One element per cell of the inventory, made again when the inventory's size changes; each element's tooltip
    /// tells of the item in its cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int cells = m_inventory.GetWidth() * m_inventory.GetHeight();
        if (m_elements.Count != cells)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
            m_elements.Clear();
            GameObject tooltip = m_elementPrefab != null ? m_elementPrefab.GetComponent<InventoryElement>()?.m_tooltip?.m_tooltipPrefab : null;
            for (int y = 0; y < m_inventory.GetHeight(); y++)
                for (int x = 0; x < m_inventory.GetWidth(); x++)
                {
                    GameObject cell = new GameObject("Element " + x + "," + y, typeof(RectTransform));
                    cell.transform.SetParent(transform, false);
                    InventoryElement element = InventoryElement.Make(cell, tooltip);
                    element.Position = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            if (element.m_tooltip == null) continue;
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "");
        }
    }

    /// <summary>Writes the item's name and description into the cell's tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.m_shared.m_description);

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
    /// <summary>The cell's tooltip, which tells of the item in it.</summary>
    public UITooltip m_tooltip;

    internal static InventoryElement Make(GameObject cell, GameObject tooltipPrefab = null)
    {
        InventoryElement element = cell.AddComponent<InventoryElement>();
        if (tooltipPrefab != null)
        {
            element.m_tooltip = cell.AddComponent<UITooltip>();
            element.m_tooltip.m_tooltipPrefab = tooltipPrefab;
        }
        GameObject quality = new GameObject("quality", typeof(RectTransform));
        quality.transform.SetParent(cell.transform, false);
        element.m_quality = quality.AddComponent<TMPro.TextMeshProUGUI>();
        element.m_quality.font = Font;
        return element;
    }

    private static readonly TMPro.TMP_FontAsset Font = new TMPro.TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
}
