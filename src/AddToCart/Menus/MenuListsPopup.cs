/*
 * Builds a popup over the inventory root at the pointer, with a checkbox for each of the game's
 * favorite lists showing whether the favorite key is in it. Open records the key, title and
 * pointer spot, then calls Show. Show always tears down any existing popup and rebuilds it from
 * GameLists.Store, so adding a list simply calls Show again. The typed list name lives in a static
 * field so it survives those rebuilds. Tick must run once a frame to handle a queued submit, close
 * on Escape or gamepad B, and pass wheel scrolling to the checklist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrareVex.Catalogue;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;
using InputField = UnityEngine.UI.InputField;
using Object = UnityEngine.Object;

namespace AddToCart.Menus
{
    // A small popup at the pointer that checks one favorite into and out of
    // the game's favorite lists, adds a new list, or removes the favorite.
    internal static class MenuListsPopup
    {
        /// <summary>
        /// The height of one list row, used both to size the checklist and in every row-height step
        /// of the layout.
        /// </summary>
        private const float RowHeight = 26f;
        private const int MostRows = 8;

        /// <summary>
        /// The dimmed full-size backdrop is the parent of the whole popup, so IsOpen depends on it
        /// and destroying it removes everything at once.
        /// </summary>
        private static GameObject blocker;
        private static RectTransform space;
        private static RectTransform checklist;
        private static InputField nameField;
        private static Text errorText;
        /// <summary>
        /// The favorite key being edited. Open sets it, and every row, Submit and Unstar read it.
        /// </summary>
        private static string key;
        /// <summary>
        /// Set when Enter ends editing, so that Submit, and the rebuild it causes, runs on the next
        /// Tick and not inside the name field's own end-edit callback.
        /// </summary>
        private static bool submitNextFrame;
        /// <summary>
        /// The pointer position, measured rightward from the left edge of space and downward from
        /// its top edge, which is the form the left and top values take in Show.
        /// </summary>
        private static Vector2 at;

        internal static bool IsOpen
        {
            get { return blocker != null && blocker.activeSelf; }
        }

        /// <summary>
        /// Does nothing unless a gui, a favorite store and a key are all present. For example, if
        /// the root rect spans x from -400 to 400 and y from -300 to 300 and the pointer is at
        /// local (100, 50), at becomes (500, 250).
        /// </summary>
        internal static void Open(InventoryGui gui, string favoriteKey, string name)
        {
            if (gui == null || GameLists.Store == null || favoriteKey == null) { return; }
            // Uses the inventory root as the parent when it is a RectTransform, and otherwise
            // falls back to the gui's own transform.
            space = gui.m_inventoryRoot as RectTransform ?? (RectTransform)gui.transform;
            key = favoriteKey;
            title = name ?? string.Empty;
            typed = string.Empty;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                space, ZInput.pointerPosition, null, out local);
            Rect r = space.rect;
            // Top-left corner of the popup, at the pointer.
            at = new Vector2(local.x - r.xMin, r.yMax - local.y);
            Show();
        }

        internal static void Close()
        {
            // The object is deactivated before Destroy because Unity only destroys it at the end
            // of the frame, and IsOpen must turn false at once. The widget references are cleared,
            // while key and typed are kept for a later Show.
            if (blocker != null)
            {
                blocker.SetActive(false);
                Object.Destroy(blocker);
            }
            blocker = null;
            nameField = null;
            errorText = null;
            checklist = null;
            submitNextFrame = false;
        }

        internal static void Tick()
        {
            if (!IsOpen) { return; }
            if (submitNextFrame)
            {
                // The flag is cleared before Submit runs so it fires once, and nothing else is
                // handled on that frame.
                submitNextFrame = false;
                Submit();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB"))
            {
                Close();
                return;
            }
            if (checklist != null) { Ui.Wheel(2f, RowHeight, checklist); }
        }

        private static void Show()
        {
            // Closing first means a rebuild never leaves an older popup behind.
            Close();
            FavoritePieceList store = GameLists.Store;
            if (space == null || store == null) { return; }

            blocker = new GameObject(
                "AddToCart_MenuLists", typeof(RectTransform));
            blocker.transform.SetParent(space, false);
            RectTransform fill = (RectTransform)blocker.transform;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            blocker.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.3f);
            MenuClick outside = blocker.AddComponent<MenuClick>();
            outside.Menu = MenuKind.Crafting;
            outside.Left = Close;
            outside.Right = Close;
            outside.Middle = Close;

            int lists = GameLists.ListCount(store);
            // At most eight rows show at once; more lists than that scroll.
            int shown = Math.Min(lists, MostRows);
            // The height adds fixed bands: 78 for the top padding, heading and note, then the list
            // area (24 for the empty message, otherwise the shown rows), 40 for the name row, 20
            // for the error line, 44 for the footer and 12 for the bottom margin. With three lists
            // it is 78 + 78 + 116 = 272.
            float height = 78f + (lists == 0 ? 24f : shown * RowHeight)
                + 40f + 20f + 44f + 12f;
            Rect rect = space.rect;
            footButton = Controls.ClusterWidth(Ui.Room,
                new[] { "Remove from Favorites", "Done" });
            nameButton = Controls.ClusterWidth(Ui.Room, new[] { "Add List" },
                16, 98f);
            // The width is never below 300, and is widened so that two footer buttons fit side by
            // side with 14 of margin on each side.
            Width = Mathf.Max(300f, 14f + WidgetRules.Across(
                2, footButton, 8f) + 14f);
            // The panel sits 8 right of and 20 above the pointer, clamped inside space with an 8
            // margin. Mathf.Max keeps the upper bound at least 8, so a panel larger than space
            // pins to the top-left corner.
            float left = Mathf.Clamp(at.x + 8f, 8f,
                Mathf.Max(8f, rect.width - Width - 8f));
            float top = Mathf.Clamp(at.y - 20f, 8f,
                Mathf.Max(8f, rect.height - height - 8f));

            GUIManager G = GUIManager.Instance;
            GameObject panel = G.CreateWoodpanel(
                blocker.transform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                Vector2.zero, Width, height, false);
            Ui.Place(panel, left, top, Width, height);
            panel.AddComponent<MenuClick>().Menu = MenuKind.Crafting;
            Transform p = panel.transform;

            float y = 14f;
            Text heading = Ui.Label(
                p, title, 16f, y, Width - 32f, 28f, 18,
                TextAnchor.MiddleLeft, Ui.Orange, wrap: true);
            heading.resizeTextForBestFit = true;
            heading.resizeTextMinSize = 12;
            heading.resizeTextMaxSize = 18;
            y += 30f;
            Ui.Label(p,
                "Your lists are the game's own favorite categories: they show "
                + "in Add to Cart's window and the build menu too.",
                16f, y, Width - 32f, 32f, 12,
                TextAnchor.UpperLeft, Ui.Quiet, wrap: true);
            y += 34f;

            if (lists == 0)
            {
                Ui.Label(p, "No lists yet: name one below.",
                    16f, y, Width - 32f, 22f, 13,
                    TextAnchor.MiddleLeft, Ui.Quiet, wrap: false);
                y += 24f;
            }
            else
            {
                checklist = Ui.Scroll(
                    "Lists", p, 12f, y, Width - 24f, shown * RowHeight);
                Ui.List(checklist, 0f);
                // Every list gets a row; only the height of the scroll view is capped.
                for (int i = 0; i < lists; i++) { Row(store, i); }
                y += shown * RowHeight;
            }

            GameObject field = G.CreateInputField(p,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, "New list name", 15,
                Width - 34f - nameButton, 30f);
            Ui.Place(field, 14f, y + 4f, Width - 34f - nameButton, 30f);
            nameField = field.GetComponent<InputField>();
            MenuUi.Fit(nameField);
            nameField.characterLimit = 20;
            nameField.SetTextWithoutNotify(typed);
            // Every edit is remembered, so the typed name survives a redraw.
            nameField.onValueChanged.AddListener(text => typed = text ?? string.Empty);
            // onEndEdit also fires when focus is lost, so a submit is queued only if Enter or
            // keypad Enter went down this frame.
            nameField.onEndEdit.AddListener(text => MenuGuard.Crafting("naming a list", () =>
            {
                typed = text ?? string.Empty;
                if (ZInput.GetKeyDown(KeyCode.Return, false)
                    || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                {
                    submitNextFrame = true;
                }
            }));
            Ui.Button(p, "Add List", Width - 14f - nameButton,
                y + 4f, nameButton, 30f,
                () => MenuGuard.Crafting("naming a list", Submit));
            y += 40f;

            errorText = Ui.Label(p, string.Empty,
                16f, y, Width - 32f, 18f, 12, TextAnchor.MiddleLeft,
                Ui.Bad, wrap: false);
            y += 20f;
            Ui.Button(p, "Remove from Favorites",
                14f, y + 4f, footButton, 34f,
                () => MenuGuard.Crafting("removing a favorite", Unstar));
            Ui.Button(p, "Done",
                Width - 14f - footButton, y + 4f, footButton, 34f,
                () => MenuGuard.Crafting("closing the lists", Close));

            Selectable[] all = panel.GetComponentsInChildren<Selectable>(true);
            for (int i = 0; i < all.Length; i++) { MenuUi.OffThePaths(all[i]); }
        }

        /// <summary>
        /// The checkbox starts from the store's current state without firing its listener. A change
        /// writes through GameLists.Store as it is at click time and redraws the crafting menu,
        /// while the popup itself is left as it is.
        /// </summary>
        private static void Row(FavoritePieceList store, int list)
        {
            GameObject line = Ui.Row(checklist, RowHeight);
            Toggle box = Ui.Checkbox(line.transform, 4f, 3f, 20f);
            box.SetIsOnWithoutNotify(GameLists.InList(store, key, list));
            box.onValueChanged.AddListener(on => MenuGuard.Crafting("changing a list", () =>
            {
                GameLists.SetInList(GameLists.Store, key, list, on);
                CraftingMenu.Redraw();
            }));
            Text label = Ui.Label(line.transform, GameLists.ListName(store, list),
                32f, 0f, Width - 80f, RowHeight, 15, TextAnchor.MiddleLeft, wrap: false);
            // A left click on the label toggles the checkbox too.
            label.raycastTarget = true;
            MenuClick click = label.gameObject.AddComponent<MenuClick>();
            click.Menu = MenuKind.Crafting;
            // Setting isOn on the toggle fires onValueChanged, so a label click goes through the
            // same store update as a click on the box.
            click.Left = () => box.isOn = !box.isOn;
        }

        /// <summary>
        /// Reads the live field when there is one, and otherwise the remembered text. An accepted
        /// name adds the list, puts the favorite in it when AddList returns a non-negative index,
        /// clears the typed name and rebuilds so the new row appears.
        /// </summary>
        private static void Submit()
        {
            FavoritePieceList store = GameLists.Store;
            // If the store is gone or the popup has already closed, nothing is added and any
            // leftover popup is closed.
            if (store == null || !IsOpen) { Close(); return; }
            string typedName = nameField != null ? nameField.text : typed;
            if (typedName == null) { typedName = string.Empty; }
            // A name the game would refuse shows why, and nothing is added.
            string listName = typedName;
            string wrong = GameLists.Refuse(listName);
            if (wrong != null)
            {
                if (errorText != null) { errorText.text = wrong; }
                return;
            }
            int index = GameLists.AddList(store, listName);
            if (index >= 0)
            {
                GameLists.SetInList(store, key, index, true);
            }
            typed = string.Empty;
            Show();
            CraftingMenu.Redraw();
        }

        /// <summary>
        /// Takes the favorite out completely, closes the popup because its key no longer names a
        /// favorite, then redraws the crafting menu.
        /// </summary>
        private static void Unstar()
        {
            GameLists.Unstar(GameLists.Store, key);
            Close();
            CraftingMenu.Redraw();
        }

        /// <summary>
        /// Starts at 300 and is recomputed by Show before any row is built; Row reads it for label
        /// widths.
        /// </summary>
        private static float Width = 300f;
        private static float footButton = 90f;
        private static float nameButton = 98f;
        private static string title = string.Empty;
        private static string typed = string.Empty;
    }
}
