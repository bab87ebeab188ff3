using System;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash;

/// <summary>
/// A square picture button on the inventory window (the Sort buttons, the trash can): a copy of the window's own
/// Place stacks button with its hint and text taken off, its own picture, click and hover note. Its caller places it
/// every frame it shows, and hides it otherwise.
/// </summary>
internal sealed class SortTrashButton
{
    private readonly string objectName;
    private readonly Func<Sprite> picture;
    private readonly float iconSide;
    private readonly Action clicked;

    private Button button;
    private Image icon;
    private UITooltip tooltip;
    private string shownTip;
    private bool toldNoTooltip;

    internal SortTrashButton(string objectName, Func<Sprite> picture, float iconSide, Action clicked)
    {
        this.objectName = objectName;
        this.picture = picture;
        this.iconSide = iconSide;
        this.clicked = clicked;
    }

    /// <summary>Shows the button under <paramref name="parent"/>, anchored and placed as given, with its tip, tint and whether it takes clicks.</summary>
    internal void Show(InventoryGui gui, Transform parent, Vector2 anchor, Vector2 position, float size, string tip)
        => Show(gui, parent, anchor, position, size, tip, Color.white, true);

    internal void Show(InventoryGui gui, Transform parent, Vector2 anchor, Vector2 position, float size, string tip, Color tint, bool usable)
    {
        if (gui == null || parent == null) { Hide(); return; }
        // A button made under another parent (the window was made again) is made anew.
        if (button != null && button.transform.parent != parent) Remove();
        // Made as the Quick stack button is, a copy of the window's Place stacks button.
        if (button == null) button = SquareButton.Copy(gui, parent, objectName, picture, clicked, ref toldNoTooltip, out icon, out tooltip);
        if (button == null) return;

        RectTransform frame = (RectTransform)button.transform;
        frame.anchorMin = frame.anchorMax = anchor;
        frame.pivot = new Vector2(0.5f, 0.5f);
        frame.sizeDelta = new Vector2(size, size);
        frame.anchoredPosition = position;
        ((RectTransform)icon.transform).sizeDelta = new Vector2(iconSide * size / 36f, iconSide * size / 36f);

        if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);
        button.interactable = usable;
        icon.color = usable ? tint : tint * new Color(0.5f, 0.5f, 0.5f, 1f);
        if (tooltip != null && tip != shownTip)
        {
            shownTip = tip;
            tooltip.Set("StoreStash", tip);
        }
    }

    internal void Hide()
    {
        if (button != null && button.gameObject.activeSelf) button.gameObject.SetActive(false);
    }

    internal void Remove()
    {
        if (button != null) UnityEngine.Object.Destroy(button.gameObject);
        button = null;
        icon = null;
        tooltip = null;
        shownTip = null;
    }
}
