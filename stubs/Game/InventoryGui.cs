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
    /// <summary>The window's root, the player's panel (its inventory and the buttons beside it), and the crafting panel.</summary>
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_crafting;
    /// <summary>The container's Place stacks button, and the crafting panel's buttons, each with its tooltip.</summary>
    public Button m_stackAllButton;
    public Button m_repairButton;
    public Button m_craftButton;
    /// <summary>The dialog that splits a stack; it has the keys while it shows.</summary>
    public SplitDialog m_splitDialog;
    /// <summary>The sound of items moving.</summary>
    public EffectList m_moveItemEffects = new EffectList();
    /// <summary>The stack carried on the cursor after a click picked it up, where from, and how many of it.</summary>
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    /// <summary>How many frames the window has shown; the closing keys work from its second frame on.</summary>
    private int m_shownFrames;
    /// <summary>Stand-in record, not the game's: how many times the crafting panel was drawn again.</summary>
    public int m_craftingUpdates;

    /// <summary>The grid that shows the open container's slots.</summary>
    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "InventoryWindow");
        Vector2 middle = new Vector2(0.5f, 0.5f);
        m_inventoryRoot = window;
        m_playerGrid = Grid(StandInUI.Panel(window, "PlayerGrid", middle, middle, new Vector2(560f, 280f), new Vector2(0f, -250f)));
        m_container = StandInUI.Panel(window, "Container", middle, middle, new Vector2(600f, 500f), new Vector2(0f, 200f));
        RectTransform view = StandInUI.Panel(m_container, "ContainerScroll", middle, middle, new Vector2(560f, 400f), Vector2.zero);
        view.gameObject.AddComponent<ScrollRect>();
        m_containerGrid = Grid(StandInUI.Panel(view, "ContainerGrid", middle, middle, new Vector2(560f, 800f), Vector2.zero));
        m_stackAllButton = StandInUI.Panel(m_container, "StackAll", new Vector2(1f, 0f), middle, new Vector2(120f, 36f), new Vector2(-80f, 30f)).gameObject.AddComponent<Button>();
        m_stackAllButton.gameObject.AddComponent<UIGamePad>();
        GameObject words = new GameObject("Text", typeof(RectTransform));
        words.transform.SetParent(m_stackAllButton.transform, false);
        words.AddComponent<TMPro.TextMeshProUGUI>().text = "$inventory_stackall";
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_container.gameObject.SetActive(false);
        m_player = StandInUI.Panel(window, "Player", middle, middle, new Vector2(600f, 320f), new Vector2(0f, -250f));
        m_crafting = StandInUI.Panel(window, "Crafting", middle, middle, new Vector2(500f, 600f), new Vector2(-600f, 0f));
        GameObject tooltip = new GameObject("Tooltip", typeof(RectTransform));
        tooltip.transform.SetParent(m_crafting, false);
        tooltip.SetActive(false);
        m_repairButton = StandInUI.AddButton(m_crafting, "RepairButton");
        m_repairButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_craftButton = StandInUI.AddButton(m_crafting, "CraftButton");
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        m_splitDialog = StandInUI.Panel(window, "SplitDialog", middle, middle, new Vector2(300f, 200f), Vector2.zero).gameObject.AddComponent<SplitDialog>();
        m_splitDialog.gameObject.SetActive(false);
    }

    private InventoryGrid Grid(RectTransform at)
    {
        InventoryGrid grid = at.gameObject.AddComponent<InventoryGrid>();
        grid.m_onRightClick = OnRightClickItem;
        grid.m_onSelected = OnSelectedItem;
        grid.m_gridRoot = at;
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
        if (!visible) m_shownFrames = 0;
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (visible)
        {
            // Esc or Tab closes the window, from its second frame on.
            if (m_shownFrames > 1 && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab))) { Hide(); return; }
            m_shownFrames++;
            UpdateContainer(player);
        }
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, null);
        m_containerGrid.m_inventory = m_currentContainer != null ? m_currentContainer.GetInventory() : null;
        if (m_containerGrid.m_inventory != null) m_containerGrid.UpdateGui(player, null);
    }

    /// <summary>Keeps the container's part of the window up while one is open; a container gone closes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null && m_container.gameObject.activeSelf) { m_currentContainer = null; m_container.gameObject.SetActive(false); }
    }

    /// <summary>The container's Place stacks button: the carried items it already holds go in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        int moved = m_currentContainer.StackAll();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
    }

    /// <summary>A click on a cell: with nothing carried, picks its stack up; carrying one, puts it down there (or swaps).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Inventory inventory = grid.GetInventory();
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, inventory, mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
            return;
        }
        if (item == m_dragItem) { SetupDragItem(null, null, 1); return; }
        if (item == null && m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
        {
            m_dragInventory.RemoveItem(m_dragItem);
            inventory.AddItem(m_dragItem, pos);
        }
        SetupDragItem(null, null, 1);
    }

    /// <summary>Carries a stack on the cursor, or nothing.</summary>
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>Draws the crafting panel again, after the inventory changed.</summary>
    private void UpdateCraftingPanel(bool focusView = false) => m_craftingUpdates++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        m_lastRightClicked = item;
    }
}

/// <summary>A grid of inventory slots, with the slot a gamepad has selected.</summary>
public class InventoryGrid : MonoBehaviour
{
    /// <summary>What is held with a click: nothing, the split key, or the move key.</summary>
    public enum Modifier { Select, Split, Move }

    public Inventory m_inventory;
    /// <summary>What the cells are made under.</summary>
    public RectTransform m_gridRoot;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The cell every element is made like.</summary>
    public GameObject m_elementPrefab;
    internal Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    /// <summary>The slot the gamepad is on.</summary>
    public Vector2i Selection { get; private set; }

    public void SetSelection(Vector2i pos) => Selection = pos;

    public Inventory GetInventory() => m_inventory;

    /// <summary>The stack on the slot the gamepad is on, or null.</summary>
    public ItemDrop.ItemData GetGamepadSelectedItem() => m_inventory?.GetItemAt(Selection.x, Selection.y);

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
                // Cells 64 wide, 70 apart, row by row from the grid's top left.
                RectTransform place = (RectTransform)cell.transform;
                place.anchorMin = place.anchorMax = place.pivot = new Vector2(0f, 1f);
                place.anchoredPosition = new Vector2(x * 70f, -y * 70f);
                place.sizeDelta = new Vector2(64f, 64f);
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

    /// <summary>A left click on the cell at <paramref name="pos"/> (a split with Shift held), as the cell's button sends it.</summary>
    public void LeftClick(Vector2i pos, Modifier mod = Modifier.Select)
        => m_onSelected?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos, mod);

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
        // The cell's background, which takes the pointer.
        cell.AddComponent<Image>();
        GameObject quality = new GameObject("quality", typeof(RectTransform));
        quality.transform.SetParent(cell.transform, false);
        element.m_quality = quality.AddComponent<TMPro.TextMeshProUGUI>();
        element.m_quality.font = Font;
        return element;
    }

    private static readonly TMPro.TMP_FontAsset Font = new TMPro.TMP_FontAsset { name = "Valheim-AveriaSansLibre" };
}

/// <summary>The dialog that splits a stack in two.</summary>
public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

