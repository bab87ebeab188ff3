// Stand-in for the Unity engine's text input fields (the UI InputField and TextMeshPro's TMP_InputField): each
// holds its text and calls its listeners when the text changes; it has focus while the event system has it selected,
// and an edit ends (onEndEdit) when it loses focus.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string value = "";
        public ContentType contentType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>Whether the last edit was ended with Escape.</summary>
        public bool wasCanceled { get; set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        /// <summary>The text; setting another calls the listeners (what typing does).</summary>
        public string text
        {
            get => value;
            set
            {
                string now = value ?? "";
                if (characterLimit > 0 && now.Length > characterLimit) now = now.Substring(0, characterLimit);
                if (this.value == now) return;
                this.value = now;
                onValueChanged.Invoke(now);
            }
        }

        public void SetTextWithoutNotify(string input) => value = input ?? "";

        /// <summary>Takes the focus, as a click in the field does.</summary>
        public void ActivateInputField()
        {
            wasCanceled = false;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Lets the focus go and ends the edit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(value);
        }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        private string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get => value;
            set
            {
                string now = value ?? "";
                if (this.value == now) return;
                this.value = now;
                onValueChanged.Invoke(now);
            }
        }

        public void SetTextWithoutNotify(string input) => value = input ?? "";
    }
}
