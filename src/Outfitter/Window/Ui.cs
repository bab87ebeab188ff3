using System;
using Jotunn.Managers;
using DrareVex.Widgets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Outfitter.Window;

/// <summary>
/// The pieces Outfitter's window and panels are built from: its colours, its own canvas scaled to the window size
/// setting, and boxes, labels, buttons, icons and lists placed in a parent's pixels from its top left.
/// </summary>
internal static class Ui
{
    internal static Color Orange => GUIManager.Instance.ValheimOrange;
    internal static readonly Color Plain = new(0.95f, 0.92f, 0.85f, 1f);
    internal static readonly Color Quiet = new(0.75f, 0.72f, 0.65f, 1f);
    internal static readonly Color Good = new(0.55f, 0.85f, 0.45f, 1f);
    internal static readonly Color Bad = new(1f, 0.42f, 0.35f, 1f);
    /// <summary>The tint of an icon whose item is missing.</summary>
    internal static readonly Color Missing = new(1f, 0.45f, 0.4f, 0.55f);
    internal static readonly Color Cell = new(0f, 0f, 0f, 0.45f);
    internal static readonly Color CellWorn = new(0.2f, 0.32f, 0.45f, 0.85f);
    internal static readonly Color CellFood = new(0.3f, 0.4f, 0.18f, 0.8f);
    internal static readonly Color CellPicked = new(0.75f, 0.45f, 0.1f, 0.9f);
    internal static readonly Color RowPlain = new(0f, 0f, 0f, 0f);
    internal static readonly Color RowPicked = new(0.36f, 0.49f, 0.65f, 0.95f);

    /// <summary>How a button looks and whether it acts.</summary>
    internal enum Look
    {
        /// <summary>It acts, as any button.</summary>
        On,
        /// <summary>It can't act now: greyed.</summary>
        Off,
        /// <summary>It acts on what is highlighted: tinted.</summary>
        Lit,
        /// <summary>It is there but does little now: its words dimmed.</summary>
        Quiet,
        /// <summary>It is the one to press.</summary>
        Action,
    }

    private static Canvas canvas;

    /// <summary>The room a button's words get on each side, from the window's own setting or the pack's.</summary>
    internal static float Room => WidgetSettings.RoomOf(Settings.ButtonRoom);

    /// <summary>The size of what the canvas shows now, the window with its panel or the pop-up alone, to fit to the screen.</summary>
    internal static Vector2 Content = new(900f, 760f);

    /// <summary>
    /// Outfitter's own overlay canvas, a root one (so it has a scale of its own), in the layer and scene of the
    /// game's front GUI and drawn over it; made the first time it is needed.
    /// </summary>
    internal static Transform CanvasRoot()
    {
        if (canvas != null) return canvas.transform;
        GameObject front = GUIManager.CustomGUIFront;
        GameObject thing = new GameObject("Outfitter_Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        if (front != null)
        {
            thing.layer = front.layer;
            if (thing.scene != front.scene) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(thing, front.scene);
        }
        canvas = thing.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        Canvas under = front != null ? front.GetComponent<Canvas>() : null;
        canvas.sortingOrder = (under != null ? under.sortingOrder : 0) + 1;
        RectTransform rect = (RectTransform)thing.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        FitCanvas();
        return canvas.transform;
    }

    /// <summary>
    /// Scales the canvas to the window size setting over the game's own scale, kept to what fits the screen: the
    /// content at most 98% of its width and 96% of its height.
    /// </summary>
    internal static void FitCanvas()
    {
        if (canvas == null) return;
        WindowSize size = Settings.Size != null ? Settings.Size.Value : WindowSize.Medium;
        float wanted = size == WindowSize.Large ? 1.5f : size == WindowSize.Medium ? 1.25f : 1f;
        Canvas front = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.GetComponent<Canvas>() : null;
        float game = front != null ? Mathf.Max(0.01f, front.rootCanvas.scaleFactor) : 1f;
        float fits = Mathf.Min(Screen.width * 0.98f / Mathf.Max(1f, Content.x), Screen.height * 0.96f / Mathf.Max(1f, Content.y));
        float scale = Mathf.Min(game * wanted, fits);
        if (!Mathf.Approximately(canvas.scaleFactor, scale)) canvas.scaleFactor = scale;
    }

    /// <summary>Whether the player is typing into a box now.</summary>
    internal static bool Typing()
    {
        GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        InputField field = focus != null ? focus.GetComponent<InputField>() : null;
        return field != null && field.isFocused;
    }

    internal static RectTransform Place(GameObject thing, float x, float y, float width, float height)
        => Controls.Place(thing, x, y, width, height);

    /// <summary>A box in a parent, with a background of the colour when one is given.</summary>
    internal static GameObject Box(string name, Transform parent, float x, float y, float width, float height, Color? color = null)
    {
        GameObject box = new GameObject(name, typeof(RectTransform));
        box.transform.SetParent(parent, false);
        Place(box, x, y, width, height);
        if (color != null)
        {
            Image image = box.AddComponent<Image>();
            image.color = color.Value;
            image.raycastTarget = false;
        }
        return box;
    }

    /// <summary>Words in the game's font, wrapped in their box.</summary>
    internal static UnityEngine.UI.Text Label(Transform parent, string text, float x, float y, float width, float height, int size = 16,
        TextAnchor align = TextAnchor.MiddleLeft, Color? color = null, bool bold = false)
    {
        GUIManager gui = GUIManager.Instance;
        GameObject thing = gui.CreateText(text ?? string.Empty, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            bold ? gui.AveriaSerifBold : gui.AveriaSerif, size, color ?? Plain, true, Color.black, width, height, false);
        Place(thing, x, y, width, height);
        UnityEngine.UI.Text label = thing.GetComponent<UnityEngine.UI.Text>();
        label.alignment = align;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>The game's button, its press the action.</summary>
    internal static Button Button(Transform parent, string text, float x, float y, float width, float height, Action onClick)
        => Controls.Button(parent, text, x, y, width, height, () => onClick?.Invoke());

    /// <summary>An icon's picture, kept to its shape, taking no clicks.</summary>
    internal static Image Icon(Transform parent, float x, float y, float size)
    {
        GameObject thing = Box("Outfitter_Icon", parent, x, y, size, size);
        Image image = thing.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.enabled = false;
        return image;
    }

    /// <summary>A scrolling list: the rows go into the content returned, which grows with them.</summary>
    internal static RectTransform Scroll(string name, Transform parent, float x, float y, float width, float height)
    {
        RectTransform content = DrawerUi.Scroll(name, parent, x, y, width, height, out ScrollRect _);
        DrawerUi.List(content, 2f);
        return content;
    }

    /// <summary>Hover help for a control: the words shown when the pointer rests on it.</summary>
    internal static T Help<T>(T control, string words) where T : Component => Help(control, () => words);

    internal static T Help<T>(T control, Func<string> words) where T : Component
    {
        if (control == null) return control;
        Tip tip = control.GetComponent<Tip>() ?? control.gameObject.AddComponent<Tip>();
        tip.Words = words;
        return control;
    }

    /// <summary>How a button looks and whether it acts.</summary>
    internal static void Set(Button button, Look look)
    {
        if (button == null) return;
        bool acts = look != Look.Off;
        if (button.interactable != acts) button.interactable = acts;
        Controls.Choose(button, look == Look.Lit);
        UnityEngine.UI.Text words = Controls.WordsOf(button);
        if (words == null) return;
        Color tone = look == Look.Quiet ? Quiet : Orange;
        tone.a = look == Look.Off ? WidgetRules.OffAlpha : 1f;
        if (words.color != tone) words.color = tone;
    }

    /// <summary>A button of several to choose from: tinted when picked, greyed when it can't act.</summary>
    internal static void SetChoice(Button button, bool picked, bool canAct)
        => Set(button, !canAct ? Look.Off : picked ? Look.Lit : Look.On);

    internal static void SetButtonText(Button button, string text) => Controls.SetWords(button, text ?? string.Empty);

    /// <summary>A button's words.</summary>
    internal static string WordsOf(Button button) => Controls.WordsOf(button)?.text ?? string.Empty;
}
