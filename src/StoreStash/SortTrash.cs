using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash;

/// <summary>
/// A square picture button on the inventory window. It is a copy of the window's
/// own Stack All button, with its hint and text taken off. It gets its own
/// picture, click handler and hover note. It is shown only while the inventory is open.
/// </summary>
internal sealed class SquareButton
{
    private readonly string objectName;
    private readonly Func<Sprite> picture;
    private readonly Action clicked;
    private readonly Func<bool> wanted;
    private readonly Func<InventoryGui, bool> usable;
    private readonly Func<Vector2> place;
    private readonly Func<float> size;
    private readonly Func<string> tip;

    private Button button;
    private Image icon;
    private UITooltip tooltip;
    private string shownTip;
    private Vector2 placedAt;
    private float sizedAt;
    private bool toldNoTooltip;

    internal SquareButton
    (
        string objectName,
        Func<Sprite> picture,
        Action clicked,
        Func<bool> wanted,
        Func<InventoryGui, bool> usable,
        Func<Vector2> place,
        Func<float> size,
        Func<string> tip
    )
    {
        this.objectName = objectName;
        this.picture = picture;
        this.clicked = clicked;
        this.wanted = wanted;
        this.usable = usable;
        this.place = place;
        this.size = size;
        this.tip = tip;
    }

    /// <summary>
    /// Whether the button has been made.
    /// </summary>
    internal bool Made => button != null;

    /// <summary>
    /// Marks the button's note as out of date, so it is set again on the next update.
    /// </summary>
    internal void TipChanged() => shownTip = null;

    /// <summary>
    /// Called every frame. It makes the button if it is not there yet and shows it
    /// while the inventory is open, hiding it otherwise. It keeps the button placed
    /// and sized, and greys it out while it cannot be used.
    /// </summary>
    internal void Update()
    {
        InventoryGui gui = InventoryGui.instance;
        // Every condition is checked each frame, so the button hides itself as soon as the module
        // is off, the caller no longer wants it, or the window closes.
        if (!Module.IsOn || !wanted() || gui == null || gui.m_player == null || !InventoryGui.IsVisible())
        {
            Hide();
            return;
        }

        if (button == null)
        {
            Create(gui);
            // Create returns early when the window has no Stack All button or the copy has no
            // Button, and it is tried again every frame while the window is open.
            if (button == null) return;
        }

        Vector2 at = place();
        float side = size();
        // Arrange runs only when the place or the size changes. Both start at zero, so on the
        // first frame Create has already arranged the button.
        if (at != placedAt || side != sizedAt) Arrange(at, side);

        if (!button.gameObject.activeSelf) button.gameObject.SetActive(true);

        bool available = usable(gui);
        // The colour is set only when availability flips. A greyed icon is multiplied to half
        // brightness, and alpha stays at 1.
        if (button.interactable != available)
        {
            button.interactable = available;
            icon.color = available ? new Color(1f, 1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f, 1f);
        }

        // The note is set once, and again after TipChanged.
        if (tooltip != null && shownTip == null)
        {
            shownTip = tip();
            tooltip.Set("StoreStash", shownTip, null, default);
        }
    }

    /// <summary>
    /// Destroys the button and forgets its parts.
    /// </summary>
    internal void Remove()
    {
        if (button != null) UnityEngine.Object.Destroy(button.gameObject);
        button = null;
        icon = null;
        tooltip = null;
        shownTip = null;
    }

    /// <summary>
    /// Hides the button if it is shown.
    /// </summary>
    private void Hide()
    {
        if (button != null && button.gameObject.activeSelf) button.gameObject.SetActive(false);
    }

    /// <summary>
    /// Places and sizes the button and its picture.
    /// </summary>
    /// <param name="at">Where it goes, relative to the bottom right corner of the player's inventory panel.</param>
    /// <param name="side">The length of the button's side.</param>
    private void Arrange(Vector2 at, float side)
    {
        placedAt = at;
        sizedAt = side;

        RectTransform frame = (RectTransform)button.transform;
        frame.sizeDelta = new Vector2(side, side);
        frame.anchoredPosition = at;
        ((RectTransform)icon.transform).sizeDelta = new Vector2(side - 8f, side - 8f);
    }

    /// <summary>
    /// Makes the button as a copy of the inventory window's Stack All button.
    /// It adds its own picture, click handler and hover note.
    /// </summary>
    /// <param name="gui">The inventory window the button is made in.</param>
    private void Create(InventoryGui gui)
    {
        Button button = Copy(gui, gui.m_player, objectName, picture, clicked, ref toldNoTooltip, out Image picturePainted, out UITooltip withTip);
        if (button == null) return;

        // The fields are set only after the copy is fully built, so Made stays false when building
        // fails.
        this.button = button;
        this.icon = picturePainted;
        this.tooltip = withTip;
        shownTip = null;
        Arrange(place(), size());
    }

    /// <summary>
    /// Makes a copy of the inventory window's Stack All button under <paramref name="parent"/>, with its own
    /// picture, click handler and hover note. Null when the window has no Stack All button or the copy has no Button.
    /// </summary>
    internal static Button Copy(InventoryGui gui, Transform parent, string objectName, Func<Sprite> picture, Action clicked,
        ref bool toldNoTooltip, out Image picturePainted, out UITooltip withTip)
    {
        picturePainted = null;
        withTip = null;
        Button source = gui.m_stackAllButton;
        if (source == null) return null;

        GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
        copy.name = objectName;

        // The controller hint of the copied button is not wanted.
        foreach (var each in copy.GetComponentsInChildren<UIGamePad>(true))
        {
            if (each.m_hint != null) UnityEngine.Object.Destroy(each.m_hint);
            // DestroyImmediate takes the gamepad component off at once, so it is gone before the
            // copy is shown; the hint object itself can wait for the end of the frame.
            UnityEngine.Object.DestroyImmediate(each);
        }

        // Neither is its text: this button shows a picture instead.
        foreach (var each in copy.GetComponentsInChildren<TMPro.TMP_Text>(true)) each.gameObject.SetActive(false);

        Button button = copy.GetComponent<Button>();
        if (button == null)
        {
            UnityEngine.Object.Destroy(copy);
            return null;
        }

        RectTransform frame = (RectTransform)copy.transform;
        frame.anchorMin = new Vector2(1f, 0f);
        frame.anchorMax = new Vector2(1f, 0f);
        frame.pivot = new Vector2(0.5f, 0.5f);

        // A fresh click event is set because the copy brings along the Stack All button's
        // listeners, and a click would otherwise stack items as well.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => clicked());

        // Toggling the copy off and on runs its disable and enable handlers again, so it picks up
        // the changes made above rather than keeping the state it was copied with.
        if (copy.activeSelf)
        {
            copy.SetActive(false);
            copy.SetActive(true);
        }

        // Navigation is turned off so that controller or keyboard movement never lands on this
        // button.
        Navigation navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;

        GameObject picturePart = new GameObject(objectName + "_Icon", typeof(RectTransform), typeof(Image));
        RectTransform pictureFrame = (RectTransform)picturePart.transform;
        pictureFrame.SetParent(copy.transform, false);
        pictureFrame.anchorMin = new Vector2(0.5f, 0.5f);
        pictureFrame.anchorMax = new Vector2(0.5f, 0.5f);
        pictureFrame.pivot = new Vector2(0.5f, 0.5f);
        pictureFrame.anchoredPosition = Vector2.zero;

        picturePainted = picturePart.GetComponent<Image>();
        picturePainted.sprite = picture();
        picturePainted.raycastTarget = false;
        picturePainted.preserveAspect = true;

        // The hover note borrows the game's tooltip prefab. It is taken from the Repair
        // button, else the Craft button, else the first tooltip in the window that has one.
        UITooltip tooltipSource = TooltipOf(gui.m_repairButton) ?? TooltipOf(gui.m_craftButton)
            ?? gui.GetComponentsInChildren<UITooltip>(true)
                .FirstOrDefault(each => each.m_tooltipPrefab != null);
        if (tooltipSource != null)
        {
            // The copy may already carry a tooltip taken from Stack All, so that one is reused
            // before a new one is added.
            withTip = copy.GetComponent<UITooltip>();
            if (withTip == null) withTip = copy.AddComponent<UITooltip>();
            withTip.m_tooltipPrefab = tooltipSource.m_tooltipPrefab;
        }
        else if (!toldNoTooltip)
        {
            toldNoTooltip = true;
            Module.Log.LogInfo("The button " + objectName + " has no tooltip: no tooltip of the game's was found in the window.");
        }
        return button;
    }

    /// <summary>
    /// A button's tooltip, if it has one with a prefab.
    /// </summary>
    /// <param name="source">One of the window's own buttons, or null.</param>
    /// <returns>The tooltip, or null if there is none with a prefab.</returns>
    private static UITooltip TooltipOf(Button source)
    {
        UITooltip own = source != null ? source.GetComponent<UITooltip>() : null;

        return own != null && own.m_tooltipPrefab != null ? own : null;
    }
}

/// <summary>
/// The pictures for the sort and trash buttons.
/// They are painted in code the first time they are wanted.
/// </summary>
internal static class SortTrashPictures
{
    /// <summary>
    /// The side of each picture, in pixels.
    /// </summary>
    internal const int Size = 32;

    private static Sprite sort;
    private static Sprite trash;

    /// <summary>
    /// The sprite is made once and cached. Unity's overloaded null check also makes it again if the
    /// sprite has been destroyed.
    /// </summary>
    internal static Sprite Sort => sort != null ? sort : sort = Make("StoreStash_SortIcon", SortShape);

    internal static Sprite Trash => trash != null ? trash : trash = Make("StoreStash_TrashIcon", TrashShape);

    /// <summary>
    /// Makes a picture from a shape.
    /// </summary>
    /// <param name="name">The name of the texture and the sprite.</param>
    /// <param name="shape">The signed distance of a point from the shape's edge, negative inside it.</param>
    private static Sprite Make(string name, Func<Vector2, float> shape)
    {
        // Mipmaps are built from the painted pixels, and the texture then stops being readable,
        // which frees the pixel copy held in memory.
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = name };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps the cached textures and sprites when scenes change, so the statics
        // can still point to them.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels(Pixels(shape));
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

        // The rect covers the whole 32 by 32 texture with its pivot at the centre.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;

        return sprite;
    }

    /// <summary>
    /// The pixels of a shape, bottom row first.
    /// The shape is white, and a dark outline runs round its edge.
    /// </summary>
    internal static Color[] Pixels(Func<Vector2, float> shape)
    {
        Color backing = new Color(0.08f, 0.06f, 0.05f, 1f);
        Color[] pixels = new Color[Size * Size];

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Each pixel is sampled at its centre, so the shapes are laid out in pixels from 0
                // to 32, with y going up.
                float distance = shape(new Vector2(x + 0.5f, y + 0.5f));
                float over = Coverage(distance);
                // The outline is the same shape grown by 1.3 pixels. It only adds opacity: inside
                // the shape the colour goes to white, and in the ring just outside the edge the
                // dark backing shows at full alpha.
                float around = Coverage(distance - 1.3f);

                Color each = Color.Lerp(backing, Color.white, over);
                // Alpha is whichever of the fill and the outline covers more, so pixels beyond the
                // outline stay fully clear.
                each.a = Mathf.Max(over, around);
                pixels[y * Size + x] = each;
            }
        }

        return pixels;
    }

    /// <summary>
    /// Three bars, each shorter than the one above, with a downward arrow beside them.
    /// </summary>
    internal static float SortShape(Vector2 at)
    {
        float boxes = Box(at, new Vector2(13f, 25f), new Vector2(9f, 1.8f), 1.2f);
        float box = Box(at, new Vector2(10.5f, 16f), new Vector2(6.5f, 1.8f), 1.2f);
        float boxAgain = Box(at, new Vector2(8f, 7f), new Vector2(4f, 1.8f), 1.2f);
        // Taking 1.6 away from a segment's distance turns the line into a stroke 3.2 pixels wide.
        float ribbon = Segment(at, new Vector2(26f, 27f), new Vector2(26f, 8f)) - 1.6f;

        // The arrow's head.
        float branches = Mathf.Min(
            Segment(at, new Vector2(21.5f, 12.5f), new Vector2(26f, 7f)),
            Segment(at, new Vector2(30.5f, 12.5f), new Vector2(26f, 7f))) - 1.6f;

        return Mathf.Min(Mathf.Min(boxes, box), Mathf.Min(boxAgain, Mathf.Min(ribbon, branches)));
    }

    /// <summary>
    /// A rubbish bin: a body with two slots cut into it, a lid bar above it and a handle on top.
    /// </summary>
    internal static float TrashShape(Vector2 at)
    {
        float body = Box(at, new Vector2(16f, 11.5f), new Vector2(8.5f, 9.5f), 1.5f);

        // The two slots cut out of the body.
        float slots = Mathf.Min(
            Box(at, new Vector2(12.8f, 11.5f), new Vector2(0.9f, 6.2f), 0.9f),
            Box(at, new Vector2(19.2f, 11.5f), new Vector2(0.9f, 6.2f), 0.9f));
        // Taking the larger of the body and the negated slots cuts the slots out of the body.
        float slotted = Mathf.Max(body, -slots);
        float lid = Box(at, new Vector2(16f, 24.3f), new Vector2(11f, 1.6f), 1f);
        float indent = Box(at, new Vector2(16f, 27.3f), new Vector2(3.5f, 1.4f), 0.8f);

        return Mathf.Min(slotted, Mathf.Min(lid, indent));
    }

    /// <summary>
    /// How much of a pixel lies inside a shape.
    /// The distance is measured in pixels from the shape's edge to the pixel's centre.
    /// </summary>
    private static float Coverage(float distance) => Mathf.Clamp01(0.5f - distance);

    /// <summary>
    /// The signed distance of a point from a rounded rectangle: negative inside it, zero on its edge.
    /// </summary>
    private static float Box(Vector2 at, Vector2 centre, Vector2 half, float round)
    {
        // Moving the half-size in by the rounding radius and taking the radius off at the end
        // rounds the corners while the box still reaches its full half-size along each side.
        Vector2 offset = new Vector2(Mathf.Abs(at.x - centre.x) - half.x + round, Mathf.Abs(at.y - centre.y) - half.y + round);
        Vector2 outside = new Vector2(Mathf.Max(offset.x, 0f), Mathf.Max(offset.y, 0f));

        // Outside the box this is the length past the corner; inside, the Min adds the negative
        // depth. For example, centre (16,11.5), half (8.5,9.5) and round 1.5 give about -1.5 at
        // the point (23,11.5), which lies 1.5 pixels inside the right side.
        return outside.magnitude + Mathf.Min(Mathf.Max(offset.x, offset.y), 0f) - round;
    }

    /// <summary>
    /// The distance of a point from a line segment.
    /// </summary>
    private static float Segment(Vector2 at, Vector2 a, Vector2 b)
    {
        Vector2 along = b - a;
        // Reach is the point's projection along the segment, clamped to 0..1 so the closest point
        // stays between a and b. A segment whose ends are the same point would divide by zero
        // here.
        float reach = Mathf.Clamp01(Vector2.Dot(at - a, along) / along.sqrMagnitude);

        return (at - (a + along * reach)).magnitude;
    }
}

/// <summary>
/// The stacks a trash click would move, with the amount taken from each.
/// It also counts the stacks that were kept back, by reason.
/// </summary>
internal sealed class TrashPlan
{
    internal readonly List<ItemDrop.ItemData> Stacks = new List<ItemDrop.ItemData>();
    internal int KeptHotbar, KeptWorn, KeptFavorites, KeptQuest;

    private readonly Dictionary<ItemDrop.ItemData, int> amounts = new Dictionary<ItemDrop.ItemData, int>();

    internal void Add(ItemDrop.ItemData stack)
    {
        Stacks.Add(stack);
        // The amount is taken when the stack is added. A later change to the stack does not change
        // the plan, and adding the same stack twice lists it twice while its amount is
        // overwritten.
        amounts[stack] = stack.m_stack;
    }

    /// <summary>
    /// The amount the plan takes from a stack: its size when it was added, or zero if the plan does not hold it.
    /// </summary>
    internal int AmountOf(ItemDrop.ItemData stack) => amounts.TryGetValue(stack, out int n) ? n : 0;

    /// <summary>
    /// A stack listed twice is counted twice here.
    /// </summary>
    internal int Items => Stacks.Sum(AmountOf);

    /// <summary>
    /// Kinds counts distinct shared item names, not stacks.
    /// </summary>
    internal int Kinds => Stacks.Select(stack => stack.m_shared.m_name).Distinct().Count();

    internal bool AnyKept => KeptHotbar + KeptWorn + KeptFavorites + KeptQuest > 0;
}
