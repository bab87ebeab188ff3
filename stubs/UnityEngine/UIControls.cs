// Stand-in for the Unity engine's UI scroll view, scrollbar, layout group, text box and slider: components that hold
// their values; nothing is drawn. Layout is measured on request only (LayoutUtility, LayoutRebuilder): a text's or a
// layout element's preferred size, a row's or a column's of its children, and a size fitter's object set to it.
using System.Linq;

namespace UnityEngine.UI
{
    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>Where the view is scrolled to: 1 at the top, 0 at the bottom.</summary>
        public float verticalNormalizedPosition { get => verticalPosition; set => verticalPosition = Mathf.Clamp01(value); }
        private float verticalPosition = 1f;
    }

    /// <summary>A bar that shows and moves where a scroll view is.</summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float value { get; set; }
        public float size { get; set; } = 0.2f;
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, 1);

        /// <summary>
        /// A layout element's preferred size where it gives one; else a row's or a column's from its children (the
        /// sum along it with the spacing, the largest across it, plus the padding); else its text's.
        /// </summary>
        private static float Preferred(RectTransform rect, int axis)
        {
            LayoutElement element = rect.GetComponent<LayoutElement>();
            float asked = element == null ? -1f : axis == 0 ? element.preferredWidth : element.preferredHeight;
            if (asked >= 0f) return asked;
            HorizontalOrVerticalLayoutGroup group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.enabled)
            {
                float[] sizes = rect.children.OfType<RectTransform>()
                    .Where(child => child.gameObject.activeSelf && child.GetComponent<LayoutElement>()?.ignoreLayout != true)
                    .Select(child => Preferred(child, axis)).ToArray();
                bool along = (group is HorizontalLayoutGroup) == (axis == 0);
                float inside = along ? sizes.Sum() + group.spacing * System.Math.Max(0, sizes.Length - 1) : sizes.DefaultIfEmpty(0f).Max();
                return inside + (axis == 0 ? group.padding.horizontal : group.padding.vertical);
            }
            Text text = rect.GetComponent<Text>();
            if (text != null) return axis == 0 ? text.preferredWidth : text.preferredHeight;
            TMPro.TMP_Text pro = rect.GetComponent<TMPro.TMP_Text>();
            if (pro != null) return axis == 0 ? pro.preferredWidth : pro.preferredHeight;
            return 0f;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Sets every size fitter's object under <paramref name="layoutRoot"/> (the innermost first) to its preferred size.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (RectTransform child in layoutRoot.children.OfType<RectTransform>().ToArray()) ForceRebuildLayoutImmediate(child);
            ContentSizeFitter fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            if (fitter == null) return;
            if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, LayoutUtility.GetPreferredWidth(layoutRoot));
            if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutUtility.GetPreferredHeight(layoutRoot));
        }
    }

    /// <summary>
    /// A legacy text box: it takes typing while it has focus, keeps to its content type and character limit, and
    /// tells its listeners of each change of its text.
    /// </summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : Events.UnityEvent<string> { }
        public class SubmitEvent : Events.UnityEvent<string> { }

        private string value = "";
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused { get; private set; }
        /// <summary>Whether the last edit ended with Esc.</summary>
        public bool wasCanceled { get; private set; }
        public LineType lineType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        /// <summary>Called with the text when an edit ends.</summary>
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public string text
        {
            get => value;
            set
            {
                string kept = Kept(value);
                if (kept == this.value) return;
                this.value = kept;
                onValueChanged.Invoke(kept);
            }
        }

        public void SetTextWithoutNotify(string input) => value = Kept(input);

        public void Select() => EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
        public void ActivateInputField() => isFocused = true;
        /// <summary>The edit ends: the box lets the keyboard go and calls onEndEdit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            if (EventSystems.EventSystem.current != null && EventSystems.EventSystem.current.currentSelectedGameObject == gameObject) EventSystems.EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(value);
        }

        /// <summary>Not part of the engine's API: the player clicks into the box, types the text over what is there and leaves it.</summary>
        public void Type(string typed)
        {
            Select();
            ActivateInputField();
            text = typed;
            DeactivateInputField();
        }

        /// <summary>What the box keeps of a text: for whole numbers only the digits (and a leading minus), cut to the limit.</summary>
        private string Kept(string input)
        {
            string kept = input ?? "";
            if (contentType == ContentType.IntegerNumber)
            {
                System.Text.StringBuilder digits = new System.Text.StringBuilder();
                for (int i = 0; i < kept.Length; i++)
                    if (char.IsDigit(kept[i]) || (kept[i] == '-' && digits.Length == 0)) digits.Append(kept[i]);
                kept = digits.ToString();
            }
            return characterLimit > 0 && kept.Length > characterLimit ? kept.Substring(0, characterLimit) : kept;
        }
    }

    /// <summary>A slider between its least and greatest value; its value stays within them.</summary>
    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }

        private float current;
        private float least;
        private float greatest = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => least; set { least = value; this.value = current; } }
        public float maxValue { get => greatest; set { greatest = value; this.value = current; } }

        public float value
        {
            get => current;
            set
            {
                float kept = Mathf.Clamp(wholeNumbers ? Mathf.Round(value) : value, least, greatest);
                if (kept == current) return;
                current = kept;
                onValueChanged.Invoke(kept);
            }
        }
    }
}
