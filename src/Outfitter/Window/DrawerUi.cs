using System;
using System.Collections.Generic;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.UI;

namespace Outfitter.Window;

/// <summary>
/// The pieces the side panels and the pop-up are built from: scrolling lists of rows, checkboxes, chips, drop-down
/// lists and icons.
/// </summary>
internal static class DrawerUi
{
    internal static readonly Color Faint = new(0.75f, 0.72f, 0.65f, 0.45f);
    internal static readonly Color Gold = new(1f, 0.82f, 0.25f, 1f);
    private static readonly Color Dim = new(0f, 0f, 0f, 0.35f);

    /// <summary>A scrolling box: its rows go into the content returned, and the wheel moves it (see <see cref="Wheel"/>).</summary>
    internal static RectTransform Scroll(string name, Transform parent, float x, float y, float width, float height, out ScrollRect scroll)
    {
        GameObject box = Ui.Box(name, parent, x, y, width, height, Dim);
        box.GetComponent<Image>().raycastTarget = true;
        box.AddComponent<RectMask2D>();
        scroll = box.AddComponent<ScrollRect>();
        GameObject content = new GameObject("Content", typeof(RectTransform));
        content.transform.SetParent(box.transform, false);
        RectTransform rect = Ui.Place(content, 0f, 0f, width - 12f, 0f);
        scroll.content = rect;
        scroll.viewport = (RectTransform)box.transform;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.inertia = false;
        // The box's own wheel is off: Wheel scrolls it by rows.
        scroll.scrollSensitivity = 0f;
        return rect;
    }

    /// <summary>Makes a content lay its rows out from the top, one under another, growing with them.</summary>
    internal static void List(RectTransform content, float spacing)
    {
        VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.padding = new RectOffset(4, 4, 4, 4);
        layout.childControlHeight = true;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    /// <summary>A row of a list, of a set height.</summary>
    internal static GameObject Row(Transform content, float height)
    {
        GameObject row = new GameObject("Row", typeof(RectTransform));
        row.transform.SetParent(content, false);
        LayoutElement layout = row.AddComponent<LayoutElement>();
        layout.minHeight = layout.preferredHeight = height;
        return row;
    }

    /// <summary>A row to press: a clear background that takes the pointer and lights under it.</summary>
    internal static Clicks ListRow(Transform content, float height, out Image background)
    {
        GameObject row = Row(content, height);
        background = row.AddComponent<Image>();
        background.color = Ui.RowPlain;
        background.raycastTarget = true;
        Clicks clicks = row.AddComponent<Clicks>();
        clicks.Background = background;
        clicks.Normal = Ui.RowPlain;
        return clicks;
    }

    /// <summary>Empties a list: each row hidden at once, then destroyed.</summary>
    internal static void Clear(Transform content)
    {
        if (content == null) return;
        for (int i = content.childCount - 1; i >= 0; i--)
        {
            GameObject row = content.GetChild(i).gameObject;
            row.SetActive(false);
            UnityEngine.Object.Destroy(row);
        }
    }

    /// <summary>The game's checkbox, without words.</summary>
    internal static Toggle Checkbox(Transform parent, float x, float y, float size = 22f) => Controls.Checkbox(parent, x, y, size);

    /// <summary>A small button with words and a cross, that clears something.</summary>
    internal static Button Chip(Transform parent, float x, float y, float width, float height, Action onClick)
    {
        Button chip = Controls.Button(parent, string.Empty, x, y, width, height, () => onClick?.Invoke());
        UnityEngine.UI.Text words = Controls.WordsOf(chip);
        if (words != null) words.fontSize = 13;
        return chip;
    }

    internal static void SetChip(Button chip, string words) => Controls.SetWords(chip, words);

    /// <summary>A drop-down list; open, it shows its choices in a box <paramref name="rowsHigh"/> high.</summary>
    internal static Dropdown Dropdown(Transform parent, float x, float y, float width, float height, float rowsHigh = 200f)
    {
        GameObject thing = DefaultControls.CreateDropdown(GUIManager.Instance.ValheimControlResources);
        thing.transform.SetParent(parent, false);
        Ui.Place(thing, x, y, width, height);
        Dropdown list = thing.GetComponent<Dropdown>();
        list.navigation = new Navigation { mode = Navigation.Mode.None };
        if (list.template != null) list.template.sizeDelta = new Vector2(list.template.sizeDelta.x, rowsHigh);
        if (list.captionText != null)
        {
            list.captionText.font = GUIManager.Instance.AveriaSerif;
            list.captionText.fontSize = 15;
            list.captionText.color = Ui.Plain;
        }
        return list;
    }

    /// <summary>Whether the drop-down list is open.</summary>
    internal static bool Expanded(Dropdown list) => list != null && list.IsExpanded;

    /// <summary>Gives a drop-down its choices, only when they changed (<paramref name="shown"/> keeps them), and picks one without telling.</summary>
    internal static void SetChoices(Dropdown list, List<string> shown, List<string> labels, int index)
    {
        if (list == null) return;
        bool same = shown.Count == labels.Count;
        for (int i = 0; same && i < labels.Count; i++) same = shown[i] == labels[i];
        if (!same)
        {
            shown.Clear();
            shown.AddRange(labels);
            list.ClearOptions();
            list.AddOptions(new List<string>(labels));
        }
        int pick = Mathf.Clamp(index, 0, Mathf.Max(0, labels.Count - 1));
        if (list.value != pick) list.SetValueWithoutNotify(pick);
    }

    /// <summary>A picture in a parent, kept to its shape; hidden while it has none.</summary>
    internal static Image Icon(Transform parent, Sprite sprite, float x, float y, float size)
    {
        Image image = Ui.Icon(parent, x, y, size);
        image.sprite = sprite;
        image.enabled = sprite != null;
        return image;
    }

    /// <summary>The game's star, for favorites; null when the game has none.</summary>
    internal static Sprite Star() => GUIManager.Instance.GetSprite("star");

    /// <summary>Scrolls the first list under the pointer by <paramref name="notch"/> units a notch of the wheel.</summary>
    internal static void Wheel(float delta, float notch, params ScrollRect[] scrolls)
    {
        if (delta == 0f || scrolls == null) return;
        float step = Mathf.Clamp(delta / 0.15f, -1f, 1f);
        Vector3 point = ZInput.pointerPosition;
        foreach (ScrollRect scroll in scrolls)
        {
            if (scroll == null || scroll.content == null || !scroll.gameObject.activeInHierarchy
                || !RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, point, null)) continue;
            float spare = scroll.content.rect.height - scroll.viewport.rect.height;
            if (spare > 0f) scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + step * notch / spare);
            return;
        }
    }
}
