using System;
using System.Linq;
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
        if (button == null) Create(gui, parent);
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

    private void Create(InventoryGui gui, Transform parent)
    {
        Button source = gui.m_stackAllButton;
        if (source == null) return;
        GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
        copy.name = objectName;

        // The copy's controller hint and words are not wanted: the button shows a picture.
        foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null) UnityEngine.Object.Destroy(pad.m_hint);
            UnityEngine.Object.DestroyImmediate(pad);
        }
        foreach (TMPro.TMP_Text words in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) words.gameObject.SetActive(false);

        Button made = copy.GetComponent<Button>();
        if (made == null)
        {
            UnityEngine.Object.Destroy(copy);
            return;
        }
        // A fresh click event: the copy brings Place stacks' own listeners along.
        made.onClick = new Button.ButtonClickedEvent();
        made.onClick.AddListener(() => clicked());
        Navigation navigation = made.navigation;
        navigation.mode = Navigation.Mode.None;
        made.navigation = navigation;

        GameObject picturePart = new GameObject(objectName + "_Icon", typeof(RectTransform), typeof(Image));
        RectTransform pictureFrame = (RectTransform)picturePart.transform;
        pictureFrame.SetParent(copy.transform, false);
        pictureFrame.anchorMin = pictureFrame.anchorMax = pictureFrame.pivot = new Vector2(0.5f, 0.5f);
        pictureFrame.anchoredPosition = Vector2.zero;
        Image painted = picturePart.GetComponent<Image>();
        painted.sprite = picture();
        painted.raycastTarget = false;
        painted.preserveAspect = true;

        // The hover note borrows the game's tooltip prefab: Repair's, else Craft's, else any in the window.
        UITooltip from = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton)
            ?? gui.GetComponentsInChildren<UITooltip>(true).FirstOrDefault(each => each.m_tooltipPrefab != null);
        UITooltip withTip = null;
        if (from != null)
        {
            withTip = copy.GetComponent<UITooltip>();
            if (withTip == null) withTip = copy.AddComponent<UITooltip>();
            withTip.m_tooltipPrefab = from.m_tooltipPrefab;
        }
        else if (!toldNoTooltip)
        {
            toldNoTooltip = true;
            Module.Log.LogInfo("The button " + objectName + " has no tooltip: no tooltip of the game's was found in the window.");
        }

        button = made;
        icon = painted;
        tooltip = withTip;
        shownTip = null;
    }

    private static UITooltip TooltipOf(Button source)
    {
        UITooltip own = source != null ? source.GetComponent<UITooltip>() : null;
        return own != null && own.m_tooltipPrefab != null ? own : null;
    }
}
