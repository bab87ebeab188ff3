/*
 * Builds the pieces of the setup window's interface: shared colours, plain boxes, outlined labels
 * made through Jotunn's GUIManager, buttons through Controls, text fields, icons and scrolling
 * lists. Box is the base for Field, Icon and Scroll, and Field puts two Labels inside its box.
 * Scroll returns the list's content RectTransform, and List, Row, Clear, ScrollToTop and Wheel all
 * take that content and reach its ScrollRect through the content's parents. Wheel reads the mouse
 * wheel at the moment it is called and moves at most one list.
 */
using System;
using DrareVex.Widgets;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash
{
    /// <summary>The small wooden helpers the setup window is built from: boxes, labels, buttons, text boxes and scrolling lists.</summary>
    internal static class SetupUi
    {
        /// <summary>
        /// Read from GUIManager on each use, so Jotunn's GUIManager instance has to exist when it
        /// is asked for.
        /// </summary>
        internal static Color Orange => GUIManager.Instance.ValheimOrange;
        internal static readonly Color Plain = new Color(0.95f, 0.92f, 0.85f, 1f);
        internal static readonly Color Quiet = new Color(0.75f, 0.72f, 0.65f, 1f);
        internal static readonly Color Good = new Color(0.71f, 0.85f, 0.55f, 1f);
        internal static readonly Color Bad = new Color(0.95f, 0.45f, 0.38f, 1f);
        internal static readonly Color Dim = new Color(0f, 0f, 0f, 0.45f);
        /// <summary>
        /// Fully transparent, so a row given this colour has an Image but shows no background.
        /// </summary>
        internal static readonly Color RowPlain = new Color(0f, 0f, 0f, 0f);
        internal static readonly Color RowHover = new Color(1f, 1f, 1f, 0.09f);
        internal static readonly Color RowPicked = new Color(0.36f, 0.49f, 0.65f, 0.95f);
        internal static readonly Color Cell = new Color(0f, 0f, 0f, 0.35f);
        internal static readonly Color CellTaken = new Color(0.45f, 0.62f, 0.3f, 0.75f);
        internal static readonly Color CellExcepted = new Color(0.62f, 0.25f, 0.2f, 0.75f);

        /// <summary>The room a button's words get on each side, as the pack's windows share it.</summary>
        internal static float Room => WidgetSettings.RoomOf(null);

        /// <summary>
        /// Returns the placed RectTransform, which Scroll keeps as the list's content.
        /// </summary>
        internal static RectTransform Place(GameObject thing, float x, float y, float width, float height)
            => Controls.Place(thing, x, y, width, height);

        /// <summary>A box; without a colour a bare container with no Image.</summary>
        internal static GameObject Box(string name, Transform parent, float x, float y, float width, float height, Color? color = null)
        {
            GameObject box = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local position and size that Place sets next, instead of
            // keeping world values under the new parent.
            box.transform.SetParent(parent, false);
            Place(box, x, y, width, height);
            if (color != null)
            {
                Image image = box.AddComponent<Image>();
                image.color = color.Value;
                // A coloured box doesn't catch clicks by default; Field and Scroll turn this back
                // on for their boxes.
                image.raycastTarget = false;
            }
            return box;
        }

        internal static Text Label(Transform parent, string text, float x, float y, float width, float height, int size,
            TextAnchor align, Color color, bool bold)
        {
            GUIManager gui = GUIManager.Instance;
            // The text is anchored at the top left, with a black outline and no ContentSizeFitter,
            // so Place alone sets its size.
            GameObject thing = gui.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                bold ? gui.AveriaSerifBold : gui.AveriaSerif, size, color, true, Color.black, width, height, false);
            Place(thing, x, y, width, height);
            Text label = thing.GetComponent<Text>();
            label.alignment = align;
            // Long text breaks onto new lines, and lines beyond the height are cut off.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.raycastTarget = false;
            return label;
        }

        internal static Button Button(Transform parent, string text, float x, float y, float width, float height, Action clicked)
            => Controls.Button(parent, text, x, y, width, height, () => clicked());

        /// <summary>The words a button draws.</summary>
        internal static Text TextOf(Button button) => Controls.WordsOf(button);

        /// <summary>A text box, with a grey word in it while it's empty.</summary>
        internal static InputField Field(Transform parent, float x, float y, float width, float height, int size, string placeholder = null)
        {
            GameObject box = Box("StoreStash_Field", parent, x, y, width, height, new Color(0f, 0f, 0f, 0.5f));
            // The field's box has to take raycasts, or clicks never reach the InputField to give
            // it focus.
            box.GetComponent<Image>().raycastTarget = true;
            InputField field = box.AddComponent<InputField>();
            // The text is inset 6 on each side: for a 200-wide field it starts at 6 and is 188
            // wide.
            Text text = Label(box.transform, string.Empty, 6f, 0f, width - 12f, height, size, TextAnchor.MiddleLeft, Plain, false);
            // Typed angle brackets show as typed rather than being read as markup.
            text.supportRichText = false;
            field.textComponent = text;
            if (placeholder != null)
            {
                Text shown = Label(box.transform, placeholder, 6f, 0f, width - 12f, height, size, TextAnchor.MiddleLeft, Quiet, false);
                shown.fontStyle = FontStyle.Italic;
                field.placeholder = shown;
            }
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }

        internal static Image Icon(Transform parent, Sprite sprite, float x, float y, float size)
        {
            // Box is called without a colour, so the object has no Image yet and the one added
            // next is its only Image.
            GameObject thing = Box("StoreStash_Icon", parent, x, y, size, size);
            Image image = thing.AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A scrolling list: the content sizes itself to its rows and the mask cuts it to the box. The content is returned.</summary>
        internal static RectTransform Scroll(string name, Transform parent, float x, float y, float width, float height)
        {
            GameObject box = Box(name, parent, x, y, width, height, Dim);
            // The viewport takes raycasts, so the list gets drags over its empty space.
            box.GetComponent<Image>().raycastTarget = true;
            // Clips rows that are scrolled past the box's edges.
            box.AddComponent<RectMask2D>();
            ScrollRect scroll = box.AddComponent<ScrollRect>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(box.transform, false);
            // The content is 12 narrower than the box, leaving room for the 10-wide scrollbar on
            // the right; its height starts at 0 and the fitter grows it.
            RectTransform rect = Place(content, 0f, 0f, width - 12f, 0f);
            // The content's height becomes the sum of its rows, which Wheel uses to work out how
            // far the list can move.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 1f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            // Rows stretch to the content's width but keep the preferred height each Row sets.
            layout.childForceExpandWidth = true;

            GameObject bar = new GameObject("Scrollbar", typeof(RectTransform));
            bar.transform.SetParent(box.transform, false);
            RectTransform barRect = (RectTransform)bar.transform;
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            // The bar is pinned to the right edge, spans the full height and is 10 wide.
            barRect.pivot = new Vector2(1f, 1f);
            barRect.anchoredPosition = Vector2.zero;
            barRect.sizeDelta = new Vector2(10f, 0f);
            bar.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            GameObject handle = new GameObject("Handle", typeof(RectTransform));
            handle.transform.SetParent(bar.transform, false);
            RectTransform handleRect = (RectTransform)handle.transform;
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            // The handle starts out filling the bar; the Scrollbar sizes and moves it from the
            // list's position.
            handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;
            Image handleImage = handle.AddComponent<Image>();
            handleImage.color = new Color(0.85f, 0.6f, 0.25f, 0.9f);
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // Bottom to top matches the list's normalized position, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;

            scroll.content = rect;
            scroll.viewport = (RectTransform)box.transform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.verticalScrollbar = scrollbar;
            // Clamped movement stops the list at its ends instead of letting it bounce past them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // The list's own wheel is off; Wheel scrolls instead, by rows.
            scroll.scrollSensitivity = 0f;
            return rect;
        }

        /// <summary>The gap between a list's rows.</summary>
        internal static void List(RectTransform content, float spacing)
        {
            // Content that didn't come from Scroll has no layout group, and then nothing changes.
            VerticalLayoutGroup layout = content != null ? content.GetComponent<VerticalLayoutGroup>() : null;
            if (layout != null) layout.spacing = spacing;
        }

        /// <summary>A row in a list, of a set height, with a background of the colour given, if one is.</summary>
        internal static GameObject Row(RectTransform content, float height, Color? color = null)
        {
            GameObject row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(content, false);
            // The layout group controls child heights, so it reads this preferred height for each
            // row.
            row.AddComponent<LayoutElement>().preferredHeight = height;
            if (color != null)
            {
                Image image = row.AddComponent<Image>();
                image.color = color.Value;
                image.raycastTarget = false;
            }
            return row;
        }

        /// <summary>Empties a list. Each row is hidden at once, so it is gone from the list before it is destroyed.</summary>
        internal static void Clear(RectTransform content)
        {
            if (content == null) return;
            // Destroy only takes effect at the end of the frame, so childCount stays the same
            // throughout this loop.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                GameObject thing = content.GetChild(i).gameObject;
                // Until that end of frame the destroyed row is still a child, and an inactive one
                // is left out of the layout group's arrangement.
                thing.SetActive(false);
                UnityEngine.Object.Destroy(thing);
            }
        }

        /// <summary>The list back at its top.</summary>
        internal static void ScrollToTop(RectTransform content)
        {
            ScrollRect scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
            // Vertical normalized position 1 is the top of the list and 0 its bottom.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>The mouse wheel over one of the lists moves it by <paramref name="rows"/> rows of <paramref name="rowHeight"/> a notch.</summary>
        internal static void Wheel(float rows, float rowHeight, RectTransform[] contents)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel == 0f) return;
            // However fast the wheel turns, one call moves at most one notch: a reading of 3
            // counts as 1.
            float step = Mathf.Clamp(wheel, -1f, 1f);
            Vector3 point = ZInput.pointerPosition;
            foreach (RectTransform content in contents)
            {
                ScrollRect scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
                // Only the first shown list under the pointer moves.
                if (scroll == null || !content.gameObject.activeInHierarchy
                    || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, new Vector2(point.x, point.y), null)) continue;
                // The distance the content can move. For example, 600 of content in a 400 viewport
                // leaves 200; three rows of 20 on one upward notch add 60/200 = 0.3 to the
                // position, toward the top.
                float spare = content.rect.height - scroll.viewport.rect.height;
                // When the rows fit the viewport nothing moves, but the return below still keeps
                // any later list from moving.
                if (spare > 0f) scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + step * rows * rowHeight / spare);
                return;
            }
        }
    }
}
