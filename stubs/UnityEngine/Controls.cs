// Stand-in for the Unity engine's UI controls (Selectable, Button, Toggle, their navigation, DefaultControls),
// the pointer events they take, and text measuring (TextGenerator). The controls hold their state and call their
// listeners; a control takes input when it is interactable and no CanvasGroup above it says otherwise. Nothing is
// drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    /// <summary>Measures text as the rest of the stand-in does: each letter half as wide as the font size.</summary>
    public sealed class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
            => (str ?? "").Length * settings.fontSize * 0.5f * (settings.scaleFactor > 0f ? settings.scaleFactor : 1f);
        public float GetPreferredHeight(string str, TextGenerationSettings settings)
            => (str ?? "").Split('\n').Length * settings.fontSize * 1.2f;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData() { }
        public PointerEventData(EventSystem eventSystem) { }

        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public int clickCount { get; set; } = 1;
        public GameObject pointerPress { get; set; }
        /// <summary>Whether the press moved far enough to be a drag.</summary>
        public bool dragging { get; set; }
        /// <summary>The wheel's turn: y up one a notch.</summary>
        public Vector2 scrollDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>False when the control or a CanvasGroup it sits in is set not to take input.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform at = transform; at != null; at = at.parent)
            {
                CanvasGroup group = at.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>Not part of the engine's API: the player clicks the button, which a hidden or dead one ignores.</summary>
        public void Press() { if (isActiveAndEnabled && IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool value;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }
        public void SetIsOnWithoutNotify(bool on) => value = on;
    }

    /// <summary>Makes the engine's default controls: a button is an Image and a Button with a Text child.</summary>
    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite inputField;
            public Sprite knob;
            public Sprite checkmark;
            public Sprite dropdown;
            public Sprite mask;
        }

        public static GameObject CreateButton(Resources resources)
        {
            GameObject root = new GameObject("Button", typeof(RectTransform));
            Image image = root.AddComponent<Image>();
            image.sprite = resources.standard;
            Button button = root.AddComponent<Button>();
            button.targetGraphic = image;
            GameObject words = new GameObject("Text", typeof(RectTransform));
            words.transform.SetParent(root.transform, false);
            words.AddComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return root;
        }

        /// <summary>A drop-down list: an Image and a Dropdown, its caption a Text child, its hidden choice box a Template child.</summary>
        public static GameObject CreateDropdown(Resources resources)
        {
            GameObject root = new GameObject("Dropdown", typeof(RectTransform));
            Image image = root.AddComponent<Image>();
            image.sprite = resources.standard;
            Dropdown list = root.AddComponent<Dropdown>();
            list.targetGraphic = image;
            GameObject caption = new GameObject("Label", typeof(RectTransform));
            caption.transform.SetParent(root.transform, false);
            list.captionText = caption.AddComponent<Text>();
            GameObject template = new GameObject("Template", typeof(RectTransform));
            template.transform.SetParent(root.transform, false);
            template.SetActive(false);
            list.template = (RectTransform)template.transform;
            return root;
        }

        public static GameObject CreateToggle(Resources resources)
        {
            GameObject root = new GameObject("Toggle", typeof(RectTransform));
            Toggle toggle = root.AddComponent<Toggle>();
            GameObject box = new GameObject("Background", typeof(RectTransform));
            box.transform.SetParent(root.transform, false);
            toggle.targetGraphic = box.AddComponent<Image>();
            GameObject mark = new GameObject("Checkmark", typeof(RectTransform));
            mark.transform.SetParent(box.transform, false);
            toggle.graphic = mark.AddComponent<Image>();
            GameObject label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(root.transform, false);
            label.AddComponent<Text>();
            return root;
        }
    }
}
