using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace MenUI
{
    /// <summary>
    /// Everything MenUI knows about the game's internals, in one place.
    /// </summary>
    internal static class GameHooks
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // FejdStartup.m_menuList, the game's main menu.
        private static FieldInfo menuList;

        // FejdStartup.m_menuButtons, the buttons the game moves between with the arrow keys.
        private static FieldInfo menuButtons;

        // Menu.m_menuDialog, the panel the in-game menu (Esc) is built in, its buttons and all.
        private static FieldInfo menuDialog;
        private static FieldInfo menuEntries;    // Menu.menuEntriesParent, the panel's own part, if it has one
        private static FieldInfo currentChest;   // InventoryGui.m_currentContainer, the container on screen or the last one open

        internal static bool CanSetArrowKeys
        {
            get { return menuButtons != null; }
        }

        /// <summary>Look everything up.</summary>
        internal static void Resolve(List<string> missing, List<string> missingOptional)
        {
            // Each field is checked for its type too, so a field of the same name but another type
            // is dropped rather than read wrongly.
            currentChest = typeof (InventoryGui).GetField("m_currentContainer", AnyInstance);
            if (currentChest == null || currentChest.FieldType != typeof (Container))
            {
                currentChest = null;

                missingOptional.Add("InventoryGui.m_currentContainer (chests then open as the game leaves them)");
            }

            menuList = typeof (FejdStartup).GetField("m_menuList", AnyInstance);
            if (menuList == null || menuList.FieldType != typeof (GameObject))
            {
                menuList = null;

                // Only this lookup goes in the first list; the others only turn off a part of the
                // mod when they can't be found.
                missing.Add("FejdStartup.m_menuList");
            }

            menuButtons = typeof (FejdStartup).GetField("m_menuButtons", AnyInstance);
            if (menuButtons == null || menuButtons.FieldType != typeof (Button[]))
            {
                menuButtons = null;

                missingOptional.Add("FejdStartup.m_menuButtons (the arrow keys then reach only the game's own buttons)");
            }

            menuDialog = typeof (Menu).GetField("m_menuDialog", AnyInstance);
            if (menuDialog == null || menuDialog.FieldType != typeof (Transform))
            {
                menuDialog = null;

                missingOptional.Add("Menu.m_menuDialog (the in-game menu is then left as it is)");
            }

            menuEntries = typeof (Menu).GetField("menuEntriesParent", AnyInstance);
            if (menuEntries == null || menuEntries.FieldType != typeof (RectTransform))
            {
                // Optional with nothing logged: without it the panel is searched by name instead.
                menuEntries = null;
            }
        }

        /// <summary>The game's main menu; or null if it isn't shown.</summary>
        internal static RectTransform MainMenuList()
        {
            FejdStartup menu = FejdStartup.instance;
            if (menu == null || menuList == null)
            {
                return null;
            }

            // The field can hold a destroyed object, which Unity's null test catches, so a
            // torn-down menu counts as not shown.
            GameObject list = menuList.GetValue(menu) as GameObject;
            if (list == null || !list.activeInHierarchy)
            {
                return null;
            }

            return list.transform as RectTransform;
        }

        /// <summary>The game's in-game menu (the one Esc opens), its buttons and all; or null if it isn't shown.</summary>
        internal static RectTransform InGameMenu()
        {
            Menu menu = Menu.instance;
            if (menu == null || menuDialog == null)
            {
                return null;
            }

            Transform dialog = menuDialog.GetValue(menu) as Transform;
            if (dialog == null || !dialog.gameObject.activeInHierarchy)
            {
                return null;
            }

            return dialog as RectTransform;
        }

        /// <summary>
        /// The part of the in-game menu that its entries live in, or the panel itself, if there is no such part.
        /// </summary>
        internal static RectTransform InGameEntries(RectTransform dialog)
        {
            if (dialog == null)
            {
                return null;
            }

            Menu menu = Menu.instance;
            RectTransform entries = menu != null && menuEntries != null ? menuEntries.GetValue(menu) as RectTransform : null;
            // Used only if it lies inside the panel, so measuring never reaches buttons outside
            // the menu being fitted.
            if (entries != null && entries.IsChildOf(dialog))
            {
                return entries;
            }

            // Unity's overloaded null check is bypassed by ??, but Find gives a real null when
            // nothing matches, so the panel itself is the fallback.
            return dialog.Find("MenuEntries") as RectTransform ?? dialog;
        }

        /// <summary>
        /// The container whose window is up, and its scroll grid and whether its part of the window is on screen; or
        /// null if there is none or the game can't be reached.
        /// </summary>
        internal static Container OpenChest(out InventoryGrid grid, out bool panelUp)
        {
            grid = null;
            panelUp = false;

            InventoryGui gui = InventoryGui.instance;
            // Only while the inventory is visible, since the field may still hold the last
            // container once its window has closed.
            if (gui == null || currentChest == null || !InventoryGui.IsVisible())
            {
                return null;
            }

            Container chest = currentChest.GetValue(gui) as Container;
            if (chest == null)
            {
                return null;
            }

            grid = gui.ContainerGrid;
            // The container can be set while its part of the window is hidden, so callers are told
            // that separately.
            panelUp = gui.m_container != null && gui.m_container.gameObject.activeInHierarchy;

            return chest;
        }

        /// <summary>The buttons the game's arrow keys move between, as it sees them; or null.</summary>
        internal static Button[] ArrowKeyButtons()
        {
            FejdStartup menu = FejdStartup.instance;
            if (menu == null || menuButtons == null)
            {
                return null;
            }

            return menuButtons.GetValue(menu) as Button[];
        }

        /// <summary>The buttons the game's arrow keys move between; does nothing if the game can't be reached.</summary>
        internal static void SetArrowKeyButtons(Button[] buttons)
        {
            FejdStartup menu = FejdStartup.instance;
            if (menu != null && menuButtons != null)
            {
                // Replaces the game's array outright; the caller keeps the old one to hand back.
                menuButtons.SetValue(menu, buttons);
            }
        }
    }
}
