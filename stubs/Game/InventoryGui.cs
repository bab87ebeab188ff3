// Stand-in for the game's inventory window: the part that shows an open container, its grid in a scroll view.
// Show opens a container's window, as using the container does; Hide closes it. The view stays scrolled where it
// was left.
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    /// <summary>The container's part of the window, shown while one is open.</summary>
    public RectTransform m_container;
    private Container m_currentContainer;
    private bool visible;

    /// <summary>The grid that shows the open container's slots.</summary>
    public InventoryGrid ContainerGrid { get; private set; }

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "InventoryWindow");
        Vector2 middle = new Vector2(0.5f, 0.5f);
        m_container = StandInUI.Panel(window, "Container", middle, middle, new Vector2(600f, 500f), new Vector2(0f, 200f));
        RectTransform view = StandInUI.Panel(m_container, "ContainerScroll", middle, middle, new Vector2(560f, 400f), Vector2.zero);
        view.gameObject.AddComponent<ScrollRect>();
        ContainerGrid = StandInUI.Panel(view, "ContainerGrid", middle, middle, new Vector2(560f, 800f), Vector2.zero).gameObject.AddComponent<InventoryGrid>();
        m_container.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.visible;

    public void Show(Container container)
    {
        visible = true;
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    public void Hide()
    {
        visible = false;
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }
}

/// <summary>A grid of inventory slots, with the slot a gamepad has selected.</summary>
public class InventoryGrid : MonoBehaviour
{
    /// <summary>The slot the gamepad is on.</summary>
    public Vector2i Selection { get; private set; }

    public void SetSelection(Vector2i pos) => Selection = pos;
}
