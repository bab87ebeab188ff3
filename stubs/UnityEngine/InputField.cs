// Stand-in for the Unity engine's text boxes: the UI InputField and TextMeshPro's TMP_InputField. A box holds its
// text (cut to its character limit), tells its listeners when the text changes and when editing ends, and has the
// keys while it is focused. Nothing is drawn; a test types into a box as the player would with Type and Submit.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string value = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }

        public string text
        {
            get => value;
            set
            {
                string cut = Cut(value);
                if (cut == this.value) return;
                SetTextWithoutNotify(cut);
                onValueChanged.Invoke(this.value);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = Cut(input);
            if (textComponent != null) textComponent.text = value;
        }

        public void ActivateInputField() { isFocused = true; wasCanceled = false; }

        public void DeactivateInputField() => isFocused = false;

        /// <summary>Not part of the engine's API: the player clicks into the box and types the text there.</summary>
        public void Type(string typed)
        {
            ActivateInputField();
            text = typed;
        }

        /// <summary>Not part of the engine's API: the player ends editing, with Enter, or with Esc (<paramref name="cancel"/>).</summary>
        public void Submit(bool cancel = false)
        {
            wasCanceled = cancel;
            isFocused = false;
            onEndEdit.Invoke(value);
        }

        private string Cut(string input)
        {
            input ??= "";
            return characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; set; }
    }
}
