using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace AddToCart;

// The small wooden helpers the menus' bars and the lists popup are built from.
internal static class Ui
{
    internal static readonly Color Dim = new(0f, 0f, 0f, 0.45f);
    internal static Color Orange => GUIManager.Instance.ValheimOrange;
    internal static readonly Color Plain = new(0.95f, 0.92f, 0.85f, 1f);
    internal static readonly Color Quiet = new(0.75f, 0.72f, 0.65f, 1f);
    // The stars' gold, and the red of what went wrong.
    internal static readonly Color Gold = new(1f, 0.82f, 0.25f, 1f);
    internal static readonly Color Bad = new(0.95f, 0.35f, 0.3f, 1f);

    // The room a pressed colour fills beside a button's words: the pack's shared one.
    internal static float Room => WidgetSettings.RoomOf(null);

    internal static RectTransform Place(GameObject thing, float x, float y, float width, float height)
        => Controls.Place(thing, x, y, width, height);

    internal static GameObject Box(string name, Transform parent, float x, float y, float width, float height, Color? color = null)
    {
        var box = new GameObject(name, typeof(RectTransform));
        box.transform.SetParent(parent, false);
        Place(box, x, y, width, height);
        // Without a colour the box is a bare container with no Image.
        if (color != null) { var image = box.AddComponent<Image>(); image.color = color.Value; image.raycastTarget = false; }
        return box;
    }

    internal static Text Label(Transform parent, string text, float x, float y, float width, float height, int size = 16, TextAnchor align = TextAnchor.MiddleLeft, Color? color = null, bool bold = false, bool wrap = true)
    {
        var gui = GUIManager.Instance;
        var go = gui.CreateText(text, parent, new(0f, 1f), new(0f, 1f), Vector2.zero, bold ? gui.AveriaSerifBold : gui.AveriaSerif, size, color ?? Plain, true, Color.black, width, height, false);
        Place(go, x, y, width, height);
        var label = go.GetComponent<Text>();
        label.alignment = align;
        label.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Every click runs through Module.Guard with a description of what it was handling.
    /// </summary>
    internal static Button Button(Transform parent, string text, float x, float y, float width, float height, Action onClick) => Controls.Button(parent, text, x, y, width, height, () => Module.Guard("handling a click in Add to Cart's lists", onClick));

    // A checkbox of the game's look, without its label and without navigation.
    internal static Toggle Checkbox(Transform parent, float x, float y, float size) => Controls.Checkbox(parent, x, y, size);

    // A picture of a sprite, square, that lets the pointer through.
    internal static Image Icon(Transform parent, Sprite sprite, float x, float y, float size)
    {
        var icon = new GameObject("Icon", typeof(RectTransform));
        icon.transform.SetParent(parent, false);
        Place(icon, x, y, size, size);
        var image = icon.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    // A dropdown: its caption in the box, and its list of options listWidth wide when it opens. The game's controls make
    // it, so its list template holds the item with a Toggle that opening the list needs.
    internal static Dropdown Dropdown(Transform parent, float x, float y, float width, float height, float listWidth)
    {
        var box = DefaultControls.CreateDropdown(GUIManager.Instance.ValheimControlResources);
        box.name = "Dropdown";
        box.transform.SetParent(parent, false);
        Place(box, x, y, width, height);
        var dropdown = box.GetComponent<Dropdown>();
        dropdown.captionText.font = GUIManager.Instance.AveriaSerif;
        dropdown.captionText.fontSize = 14;
        dropdown.captionText.color = Plain;
        dropdown.captionText.resizeTextForBestFit = true;
        dropdown.captionText.resizeTextMaxSize = 14;
        // The open list hangs under the box from its left edge, as wide as asked, eight rows high.
        dropdown.template.pivot = new(0f, 1f);
        dropdown.template.sizeDelta = new(listWidth - width, height * 8f);
        return dropdown;
    }

    // Sets a dropdown's options and its pick without calling its listeners. The options are only made again when the
    // labels differ from those `shown` holds, so an open list stays as it is while nothing changed.
    internal static void SetChoices(Dropdown dropdown, List<string> shown, List<string> labels, int value)
    {
        if (!shown.SequenceEqual(labels))
        {
            dropdown.ClearOptions();
            dropdown.AddOptions(labels);
            shown.Clear();
            shown.AddRange(labels);
        }
        // A pick not among the options (-1) shows the first.
        dropdown.SetValueWithoutNotify(Mathf.Clamp(value, 0, Mathf.Max(0, labels.Count - 1)));
        dropdown.RefreshShownValue();
    }

    // A scrolling list: the content that rows go in, and the mask that cuts it to the box.
    internal static RectTransform Scroll(string name, Transform parent, float x, float y, float width, float height)
    {
        var box = Box(name, parent, x, y, width, height, Dim);
        // The viewport must take raycasts for the ScrollRect to get drags over empty space.
        box.GetComponent<Image>().raycastTarget = true;
        box.AddComponent<RectMask2D>();
        var scroll = box.AddComponent<ScrollRect>();

        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(box.transform, false);
        var rect = Place(content, 0, 0, width, 0);
        scroll.content = rect;
        scroll.viewport = (RectTransform)box.transform;
        scroll.horizontal = false; scroll.vertical = true;
        // Zero turns off the ScrollRect's own wheel; Wheel scrolls instead.
        scroll.scrollSensitivity = 0f;
        return rect;
    }

    // Lays a list's rows out down the content, `spacing` apart, the content as tall as its rows.
    internal static void List(RectTransform content, float spacing)
    {
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlHeight = true; layout.childControlWidth = true; layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    // Scrolls the first list under the pointer by the wheel, `rows` rows of `rowHeight` a notch.
    internal static void Wheel(float rows, float rowHeight, params RectTransform[] contents)
    {
        var wheel = ZInput.GetMouseScrollWheel();
        if (wheel == 0) return;
        // One wheel notch is capped at one step of the rows.
        var step = Mathf.Clamp(wheel / 0.15f, -1f, 1f);
        var point = ZInput.pointerPosition;
        foreach (var content in contents)
        {
            var scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
            // Only the first active list under the pointer is scrolled.
            if (scroll == null || !content.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, point)) continue;
            // Zero or less means the rows fit and nothing moves.
            var spare = content.rect.height - scroll.viewport.rect.height;
            if (spare > 0) scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + step * rows * rowHeight / spare);
            return;
        }
    }

    // A row in a list, of a set height, with a background of the given color if one is given.
    internal static GameObject Row(Transform content, float height, Color? color = null)
    {
        var row = new GameObject("Row", typeof(RectTransform));
        row.transform.SetParent(content, false);
        row.AddComponent<LayoutElement>().preferredHeight = height;
        if (color != null)
        {
            var image = row.AddComponent<Image>();
            image.color = color.Value;
            image.raycastTarget = false;
        }
        return row;
    }
}
