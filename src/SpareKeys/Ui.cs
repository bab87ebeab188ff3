using System;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpareKeys;

// The small wooden helpers the key map's windows and panels are built from.
internal static class Ui
{
    // The scale for a window size: the size's own factor, but no more than fits the screen at the game's scale, and never below one.
    internal static float SizeFactor(WindowSize size, float gameScale, float screenWidth, float screenHeight, float width, float height)
    {
        var wanted = size == WindowSize.Large ? 1.5f : size == WindowSize.Medium ? 1.25f : 1f;
        // Both sizes are floored at one and the game scale at 0.01, so nothing divides by zero.
        var shown = Mathf.Min(screenWidth * 0.98f / Mathf.Max(1f, width), screenHeight * 0.96f / Mathf.Max(1f, height)) / Mathf.Max(0.01f, gameScale);
        // A 1000 by 800 window at game scale 1 on 1920 by 1080: fit is min(1.88, 1.30) = 1.30, so
        // Large gives 1.30. A window too big for the screen still gets 1.
        return Mathf.Max(1f, Mathf.Min(wanted, shown));
    }

    internal static readonly Color Dim = new(0f, 0f, 0f, 0.45f);
    internal static Color Orange => GUIManager.Instance.ValheimOrange;
    internal static readonly Color Plain = new(0.95f, 0.92f, 0.85f, 1f);
    internal static readonly Color Quiet = new(0.75f, 0.72f, 0.65f, 1f);
    internal static readonly Color RowPlain = new(0f, 0f, 0f, 0f);
    internal static readonly Color RowHover = new(1f, 1f, 1f, 0.09f);
    internal static readonly Color RowPicked = new(0.36f, 0.49f, 0.65f, 0.95f);

    internal static RectTransform Place(GameObject thing, float x, float y, float width, float height)
    {
        var rect = (RectTransform)thing.transform;
        // Anchors and pivot at the top left make x, y run right and down from the parent's
        // top-left corner.
        rect.anchorMin = rect.anchorMax = rect.pivot = new(0f, 1f);
        rect.anchoredPosition = new(x, -y);
        rect.sizeDelta = new(width, height);
        return rect;
    }

    internal static GameObject Box(string name, Transform parent, float x, float y, float width, float height, Color? color = null)
    {
        var box = new GameObject(name, typeof(RectTransform));
        box.transform.SetParent(parent, false);
        Place(box, x, y, width, height);
        // Without a colour the box is a bare container with no Image.
        if (color != null) { var image = box.AddComponent<Image>(); image.color = color.Value; image.raycastTarget = false; }
        return box;
    }

    /// <summary>A label placed in its parent; with <paramref name="clip"/>, what runs past the parent's edges is cut off there.</summary>
    internal static Text Label(Transform parent, string text, float x, float y, float width, float height, int size = 16, TextAnchor align = TextAnchor.MiddleLeft, Color? color = null, bool bold = false, bool clip = false)
    {
        if (clip && parent.GetComponent<RectMask2D>() == null) parent.gameObject.AddComponent<RectMask2D>();
        var gui = GUIManager.Instance;
        var thing = gui.CreateText(text, parent, new(0f, 1f), new(0f, 1f), Vector2.zero, bold ? gui.AveriaSerifBold : gui.AveriaSerif, size, color ?? Plain, true, Color.black, width, height, false);
        Place(thing, x, y, width, height);
        var label = thing.GetComponent<Text>();
        label.alignment = align;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Every click runs through Module.Guard with a description of what it was handling.
    /// </summary>
    internal static Button Button(Transform parent, string text, float x, float y, float width, float height, Action onClick) => DrareVex.Widgets.Controls.Button(parent, text, x, y, width, height, () => Module.Guard("handling a click in the key map", onClick));

    // The room a pressed colour fills, as a share of the control, as for the shared buttons.
    internal static float Room => WidgetSettings.RoomOf(Settings.ButtonRoom);

    // A scrolling list. The content sizes itself to its rows and the mask cuts it to the box, so a small screen loses rows off the end rather than running off the bottom. The scrollbar is built by hand.
    internal static RectTransform Scroll(string name, Transform parent, float x, float y, float width, float height)
    {
        var box = Box(name, parent, x, y, width, height, Dim);
        // The viewport must take raycasts for the ScrollRect to get drags over empty space.
        box.GetComponent<Image>().raycastTarget = true;
        box.AddComponent<RectMask2D>();
        var scroll = box.AddComponent<ScrollRect>();

        var content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(box.transform, false);
        // 12 narrower than the box, leaving room for the 10-wide bar. The height starts at 0 and
        // the size fitter sets it.
        var rect = Place(content, 0, 0, width - 12, 0);
        content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 1f; layout.padding = new(4, 4, 4, 4);
        layout.childControlHeight = true; layout.childControlWidth = true; layout.childForceExpandHeight = false; layout.childForceExpandWidth = true;

        var bar = new GameObject("Scrollbar", typeof(RectTransform));
        bar.transform.SetParent(box.transform, false);
        var barRect = (RectTransform)bar.transform;
        barRect.anchorMin = new(1f, 0f); barRect.anchorMax = new(1f, 1f); barRect.pivot = new(1f, 1f);
        barRect.anchoredPosition = Vector2.zero; barRect.sizeDelta = new(10f, 0f);
        bar.AddComponent<Image>().color = new(0f, 0f, 0f, 0.5f);
        var scrollbar = bar.AddComponent<Scrollbar>();
        var area = new GameObject("Sliding Area", typeof(RectTransform));
        area.transform.SetParent(bar.transform, false);
        Stretch((RectTransform)area.transform);
        var handle = new GameObject("Handle", typeof(RectTransform));
        handle.transform.SetParent(area.transform, false);
        Stretch((RectTransform)handle.transform);
        var image = handle.AddComponent<Image>();
        image.color = new(0.85f, 0.6f, 0.25f, 0.9f);
        scrollbar.handleRect = (RectTransform)handle.transform;
        scrollbar.targetGraphic = image;
        // Bottom to top matches the scroll's normalized position, where 1 is the top.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        scroll.content = rect;
        scroll.viewport = (RectTransform)box.transform;
        scroll.horizontal = false; scroll.vertical = true;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // Zero turns off the ScrollRect's own wheel; Wheel scrolls instead.
        scroll.scrollSensitivity = 0f;
        return rect;
    }

    internal static void Wheel(float rowHeight, params RectTransform[] contents)
    {
        var wheel = ZInput.GetMouseScrollWheel();
        if (wheel == 0) return;
        // One wheel notch is capped at one step of three rows. Rows 30 high with 600 to spare move
        // the position by 90 / 600 = 0.15.
        var step = Mathf.Clamp(wheel / 0.15f, -1f, 1f);
        var point = ZInput.pointerPosition;
        foreach (var content in contents)
        {
            var scroll = content != null ? content.GetComponentInParent<ScrollRect>() : null;
            // Only the first active list under the pointer is scrolled. The return below stops the
            // search there even when that list has nothing to scroll.
            if (scroll == null || !content.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, point)) continue;
            // Zero or less means the rows fit and nothing moves.
            var spare = content.rect.height - scroll.viewport.rect.height;
            if (spare > 0) scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + step * 3 * rowHeight / spare);
            return;
        }
    }

    // Whether the user is typing now: an input field that has focus, either a legacy one or a TextMeshPro one.
    internal static bool Typing()
    {
        var beam = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (beam == null) return false;
        var old = beam.GetComponent<InputField>();
        var now = beam.GetComponent<TMPro.TMP_InputField>();
        // && binds tighter than ||, so each field is tested on its own.
        return old != null && old.isFocused || now != null && now.isFocused;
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

    // A row to press: a clear background that takes the pointer, and its clicks.
    internal static Clicks ListRow(Transform content, float height, out Image background)
    {
        var row = Row(content, height, RowPlain);
        background = row.GetComponent<Image>();
        // The background is clear but takes the pointer, so the whole row is pressable.
        background.raycastTarget = true;
        return row.AddComponent<Clicks>();
    }

    // Empties a container. Each child is hidden at once, since Destroy only takes effect at the end of the frame.
    internal static void Clear(Transform parent)
    {
        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var thing = parent.GetChild(i).gameObject;
            thing.SetActive(false);
            UnityEngine.Object.Destroy(thing);
        }
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    // An overlay canvas of its own, in GUIFront's layer and scene, placed among the others by its sorting order; a clickable one gets a raycaster.
    internal static Canvas RootCanvas(string name, int order, bool clickable)
    {
        // Returns null without GUIFront; callers must check before using the canvas.
        if (GUIManager.CustomGUIFront == null) return null;
        var thing = clickable
            ? new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster))
            : new GameObject(name, typeof(RectTransform), typeof(Canvas));
        thing.layer = GUIManager.CustomGUIFront.layer;
        if (thing.scene != GUIManager.CustomGUIFront.scene) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(thing, GUIManager.CustomGUIFront.scene);
        var canvas = thing.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = order;

        // The shader channels come from GUIFront, the pixel settings and the scale from the game's root canvas, where they are there.
        var overlay = GameCanvas();
        var front = GUIManager.CustomGUIFront.GetComponent<Canvas>();
        if (front != null) canvas.additionalShaderChannels = front.additionalShaderChannels;
        // The scale is copied once here; a caller that needs it kept in step must update it
        // itself.
        if (overlay != null) { canvas.pixelPerfect = overlay.pixelPerfect; canvas.referencePixelsPerUnit = overlay.referencePixelsPerUnit; canvas.scaleFactor = overlay.scaleFactor; }
        return canvas;
    }

    internal static Canvas GameCanvas()
    {
        var front = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<Canvas>() : null;
        // Null when GUIFront has no Canvas of its own.
        return front != null ? front.rootCanvas : null;
    }
}
