// Stand-in for the game's in-game menu: a panel of buttons in the middle of the window that Esc shows and hides.
using System;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    /// <summary>The panel, its buttons and all; hidden until Esc is pressed.</summary>
    public Transform m_menuDialog;
    /// <summary>The part of the panel its buttons are in.</summary>
    public RectTransform menuEntriesParent;

    private void Awake()
    {
        instance = this;
        RectTransform window = StandInUI.Window(transform, "MenuGui");
        Vector2 middle = new Vector2(0.5f, 0.5f), top = new Vector2(0.5f, 1f);
        RectTransform dialog = StandInUI.Panel(window, "MenuDialog", middle, middle, new Vector2(400f, 500f), Vector2.zero);
        m_menuDialog = dialog;
        menuEntriesParent = StandInUI.Panel(dialog, "MenuEntries", top, top, new Vector2(360f, 460f), new Vector2(0f, -20f));
        Array.ForEach(new[] { "Continue", "Settings", "Logout", "Quit" }, name => StandInUI.AddButton(menuEntriesParent, name));
        dialog.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_menuDialog != null && instance.m_menuDialog.gameObject.activeSelf;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) m_menuDialog.gameObject.SetActive(!m_menuDialog.gameObject.activeSelf);
    }
}
