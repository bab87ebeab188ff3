using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using static DrareVex.Widgets.WidgetRules;
using Object = UnityEngine.Object;

namespace DrareVex.Widgets;

// The pack's kit of buttons and switches, drawn with the game's own controls: the sizes and places come out of WidgetRules.
internal static class Controls
{
    // A control placed at a left and top in its parent's pixels, with the given width and height.
    internal static RectTransform Place(GameObject thing, float x, float y, float width, float height)
    {
        // The cast assumes the object already carries a RectTransform, as UI objects made here do.
        var rect = (RectTransform)thing.transform;
        var top = new Vector2(0f, 1f);
        rect.pivot = top;
        rect.anchorMax = rect.anchorMin = top;
        // y counts downward from the parent's top-left, while Unity's y runs up, hence the negated
        // value.
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    // How wide words would be drawn in a font at a size, measured without a Text on screen.
    private static TextGenerator measurer;

    internal static float Measure(string text, Font font, int size)
    {
        if (string.IsNullOrEmpty(text) || font == null) return 0f;
        // One generator is made lazily and reused by every measure. This holds as long as
        // measuring stays on Unity's main thread.
        measurer ??= new TextGenerator();

        // Nothing wrapped or trimmed, and never rich text.
        var settings = new TextGenerationSettings
        {
            font = font,
            fontSize = size,
            fontStyle = FontStyle.Normal,
            richText = false,
            scaleFactor = 1f,
            lineSpacing = 1f,
            color = Color.white,
            textAnchor = TextAnchor.MiddleLeft,
            horizontalOverflow = HorizontalWrapMode.Overflow,
            verticalOverflow = VerticalWrapMode.Overflow,
            generationExtents = Vector2.zero,
            pivot = new Vector2(0.5f, 0.5f),
            resizeTextForBestFit = false,
            updateBounds = true,
            alignByGeometry = false,
            generateOutOfBounds = true,
        };

        // Unwrapped preferred width at scale 1, so labels measured here compare directly with the
        // widths WidgetRules adds room to.
        return measurer.GetPreferredWidth(text, settings);
    }

    internal static float WordsWidth(string text, int size = WordsSize) => Measure(text, ButtonFont, size);

    // The font the pack's own buttons run in: the game's bold font as Jotunn's GUIManager holds it.
    internal static Font ButtonFont => GUIManager.Instance?.AveriaSerifBold;

    // The one width a group of buttons shares, measured over every label of the group.
    internal static float ClusterWidth(float room, IEnumerable<string> labels, int size = WordsSize, float least = 0f)
    {
        var words = new List<float>();
        if (labels != null)
        {
            foreach (var label in labels) words.Add(WordsWidth(label, size));
        }

        // Every label is measured, including null or empty ones, which count as 0.
        return Width(words, room, least);
    }

    internal static float ClusterWidth(float room, params string[] labels) => ClusterWidth(room, labels, WordsSize);

    // A button on a panel: the game's own button with its style, words and place set, and onClick as its one press.
    internal static Button Button(Transform parent, string text, float x, float y, float width, float height, UnityEngine.Events.UnityAction onClick)
    {
        var guiManager = GUIManager.Instance;

        // This needs GUIManager.Instance to be set; the shown code does no null check before using
        // it.
        var buttonObject = DefaultControls.CreateButton(guiManager.ValheimControlResources);
        var button = buttonObject.GetComponent<Button>();

        guiManager.ApplyButtonStyle(button, WordsSize);

        var buttonText = buttonObject.GetComponentInChildren<Text>(true);
        if (buttonText != null) buttonText.text = text ?? string.Empty;

        // worldPositionStays false keeps the template's local layout under the new parent, so
        // Place's pixels read in the parent's space.
        buttonObject.transform.SetParent(parent, false);
        Place(buttonObject, x, y, width, height);

        // No keyboard or controller navigation onto the button.
        button.navigation = new Navigation { mode = Navigation.Mode.None };

        // A press replaced rather than stacked.
        button.onClick.RemoveAllListeners();
        if (onClick != null) button.onClick.AddListener(onClick);

        // Fitting happens after Place, so the inset comes from the button's final width.
        Fit(button);
        return button;
    }

    // The words a button draws.
    internal static Text WordsOf(Button button) => button == null ? null : button.GetComponentInChildren<Text>(true);

    // The button's words stretched over its rect with the room kept on each side, wrapped, and shrunk to fit down to the
    // smallest size, never grown past the size they started at.
    internal static void Fit(Button button)
    {
        var words = WordsOf(button);
        if (words == null) return;

        var display = (RectTransform)button.transform;
        // Before layout has run, rect.width can still be 0, so the width just set in sizeDelta
        // stands in for it.
        var room = Inset(display.rect.width > 0f ? display.rect.width : display.sizeDelta.x);
        var placed = words.rectTransform;

        placed.anchorMin = Vector2.zero;
        placed.anchorMax = Vector2.one;
        placed.pivot = new Vector2(0.5f, 0.5f);
        placed.offsetMin = new Vector2(room, 0f);
        placed.offsetMax = new Vector2(-room, 0f);
        words.horizontalOverflow = HorizontalWrapMode.Wrap;
        words.verticalOverflow = VerticalWrapMode.Truncate;

        // A button fitted again keeps the largest size it was first fitted with.
        var widest = Mathf.Max(SmallestWords, words.resizeTextForBestFit ? words.resizeTextMaxSize : words.fontSize);
        words.resizeTextForBestFit = true;
        words.resizeTextMinSize = SmallestWords;
        words.resizeTextMaxSize = widest;
    }

    // A button moved and its words fitted to the new place.
    internal static void Move(Button button, float x, float y, float width, float height)
    {
        if (button == null) return;
        Place(button.gameObject, x, y, width, height);
        Fit(button);
    }

    // A button's words set, only when they differ.
    internal static void SetWords(Button button, string text)
    {
        var words = WordsOf(button);
        if (words != null && words.text != text) words.text = text;
    }

    // The tint a picked button carries.
    internal static readonly Color PickedTint = new(1f, 0.75f, 0.4f, 1f);

    // A switch's words, and its words while it cannot be pressed.
    internal static readonly Color SwitchWords = new(0.95f, 0.92f, 0.85f, 1f);
    internal static readonly Color SwitchWordsOff = new(0.75f, 0.72f, 0.65f, 0.6f);

    // A button's image tinted when it is the picked one of several, plain white otherwise.
    internal static void Choose(Button button, bool picked)
    {
        var image = button != null ? button.GetComponent<Image>() : null;
        if (image == null) return;
        var tint = Tinted(Choice(picked, true)) ? PickedTint : Color.white;

        // Color is only written when it changes, which avoids dirtying the graphic on every
        // refresh.
        if (image.color != tint) image.color = tint;
    }

    // A checkbox inside a window: the game's own toggle through Jotunn, without its label and without navigation.
    internal static Toggle Checkbox(Transform parent, float x, float y, float size)
    {
        // Width and height are both size, so the box is square.
        var toggle = GUIManager.Instance.CreateToggle(parent, size, size);
        toggle.transform.localScale = Vector3.one;
        toggle.transform.localRotation = Quaternion.identity;
        Place(toggle, x, y, size, size);
        var placed = toggle.transform.localPosition;
        // Depth is zeroed, so a toggle taken from a world-space template does not sit in front of
        // or behind its canvas.
        toggle.transform.localPosition = new Vector3(placed.x, placed.y, 0f);
        var label = toggle.GetComponentInChildren<Text>();
        if (label != null) label.text = string.Empty;
        // The toggle is looked up twice. Both lookups read the same component on the same object.
        toggle.GetComponent<Toggle>().navigation = new Navigation { mode = Navigation.Mode.None };
        return toggle.GetComponent<Toggle>();
    }

    // A switch at a place in a window: a box with its words beside it, changed called whenever the box flips.
    internal static OnOff Switch(Transform parent, string words, float x, float y, float height, Action<bool> changed, int size = 15, float box = 22f)
    {
        // Measured in the regular font, the same one the caption is created in below, so the row's
        // width matches what is drawn.
        var wordsWidth = Measure(words, GUIManager.Instance.AveriaSerif, size);
        var width = SwitchWidth(box, wordsWidth);

        var row = new GameObject("Switch", typeof(RectTransform));
        row.transform.SetParent(parent, false);
        Place(row, x, y, width, height);
        var rule = row.AddComponent<Image>();
        // This is a fully transparent image. It gives the row a raycast target so SwitchWordsClick
        // receives clicks across the whole row.
        rule.color = new Color(0f, 0f, 0f, 0f);

        // Vertically centred. When the row is shorter than the box, the box is pinned to the top
        // instead of going negative.
        var toggle = Checkbox(row.transform, 0f, Mathf.Max(0f, (height - box) / 2f), box);
        var gui = GUIManager.Instance;

        // The words placed right of the box, the switch's own height the caption's box.
        var caption = gui.CreateText(words ?? string.Empty, row.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, gui.AveriaSerif, size, SwitchWords, true, Color.black, width - box - SwitchGap, height, false);
        Place(caption, box + SwitchGap, 0f, width - box - SwitchGap, height);
        var captionText = caption.GetComponent<Text>();
        captionText.alignment = TextAnchor.MiddleLeft;
        captionText.horizontalOverflow = HorizontalWrapMode.Overflow;
        captionText.verticalOverflow = VerticalWrapMode.Truncate;
        // The caption ignores raycasts, so a click on the words falls through to the row's
        // handler.
        captionText.raycastTarget = false;
        captionText.supportRichText = false;

        var one = new OnOff(row, toggle, captionText, width);
        // onValueChanged fires for user clicks and for the row's click, which sets isOn. It does
        // not fire for OnOff.Set.
        if (changed != null) toggle.onValueChanged.AddListener(on => changed(on));

        // A click on the switch's words flips its box too.
        row.AddComponent<SwitchWordsClick>().Owner = one;
        return one;
    }
}

// A switch and what it keeps: its row object, its toggle, its caption and its width.
internal sealed class OnOff(GameObject root, Toggle box, Text words, float width)
{
    internal GameObject Root { get; } = root;
    internal Toggle Box { get; } = box;
    internal Text Words { get; } = words;
    internal float Width { get; } = width;

    internal bool On => Box != null && Box.isOn;

    // Set on the box without calling its listeners.
    internal void Set(bool on)
    {
        // Changes made through Set never reach the changed callback passed to Switch.
        if (Box != null && Box.isOn != on) Box.SetIsOnWithoutNotify(on);
    }

    internal void SetInteractable(bool can)
    {
        if (Box != null && Box.interactable != can) Box.interactable = can;
        if (Words != null)
        {
            var color = can ? Controls.SwitchWords : Controls.SwitchWordsOff;
            if (Words.color != color) Words.color = color;
        }
    }

    // Whether the switch is shown.
    internal void Show(bool shown)
    {
        if (Root != null && Root.activeSelf != shown) Root.SetActive(shown);
    }

    // The caption's words set, only when they differ.
    internal void SetWords(string words)
    {
        if (Words == null || Words.text == words) return;
        Words.text = words;
    }
}

// A left click on a switch's row flips its box while the box can be pressed.
internal sealed class SwitchWordsClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
{
    internal OnOff Owner;

    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData data)
    {
        // Only the left button counts. A switch that has been made non-interactable, or lost its
        // box, ignores the click.
        if (data.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left || Owner?.Box == null || !Owner.Box.interactable) return;
        // Setting isOn through the property notifies listeners, so the switch's changed callback
        // runs as if the box itself had been clicked.
        Owner.Box.isOn = !Owner.Box.isOn;
    }
}
