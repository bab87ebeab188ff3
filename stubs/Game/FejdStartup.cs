// Stand-in for the game's start scene: the main menu, a column of buttons at the left of the window, that the up
// and down arrow keys move between.
using System;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_menuList;
    /// <summary>The buttons the arrow keys move between, in order.</summary>
    public Button[] m_menuButtons;

    /// <summary>The button the arrow keys are on.</summary>
    public Button Selected { get; private set; }

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "StartGui");
        RectTransform list = StandInUI.Panel(window, "MenuList", new Vector2(0f, 0.5f), new Vector2(0.5f, 1f), new Vector2(300f, 400f), new Vector2(300f, 100f));
        m_menuList = list.gameObject;
        m_menuButtons = Array.ConvertAll(new[] { "StartGame", "Settings", "Credits", "Exit" }, name => StandInUI.AddButton(list, name));
        Selected = m_menuButtons[0];
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        int step = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
        if (step == 0 || m_menuButtons == null || m_menuButtons.Length == 0) return;
        int at = Array.IndexOf(m_menuButtons, Selected);
        Selected = m_menuButtons[Mathf.Clamp(at + step, 0, m_menuButtons.Length - 1)];
    }
}
