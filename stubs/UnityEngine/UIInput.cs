// Stand-in for the Unity engine's UI input controls: a text field (InputField) and a drop-down list (Dropdown).
// They hold their text, choices and focus and call their listeners as the engine's do; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string value = "";

        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        /// <summary>The field's text, cut to its limit; a change calls onValueChanged.</summary>
        public string text
        {
            get => value;
            set
            {
                string cut = Cut(value);
                if (this.value == cut) return;
                this.value = cut;
                onValueChanged.Invoke(cut);
            }
        }

        public void SetTextWithoutNotify(string text) => value = Cut(text);

        private string Cut(string text)
        {
            text = text ?? "";
            return characterLimit > 0 && text.Length > characterLimit ? text.Substring(0, characterLimit) : text;
        }

        /// <summary>The field takes the keyboard.</summary>
        public void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void ActivateInputField() => isFocused = true;

        /// <summary>The edit ends: the field lets the keyboard go and calls onEndEdit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(value);
        }

        /// <summary>Not part of the engine's API: the player clicks into the field, types the text over it and leaves it.</summary>
        public void Type(string typed)
        {
            Select();
            ActivateInputField();
            text = typed;
            DeactivateInputField();
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int picked;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        /// <summary>The box the choices open in.</summary>
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public bool IsExpanded { get; private set; }

        /// <summary>The choice picked; a change calls onValueChanged.</summary>
        public int value
        {
            get => picked;
            set
            {
                int now = Mathf.Clamp(value, 0, Mathf.Max(0, options.Count - 1));
                if (picked == now) return;
                picked = now;
                RefreshShownValue();
                onValueChanged.Invoke(now);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            picked = Mathf.Clamp(input, 0, Mathf.Max(0, options.Count - 1));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            picked = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> labels)
        {
            foreach (string label in labels) options.Add(new OptionData(label));
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = picked < options.Count ? options[picked].text : "";
        }

        /// <summary>Opens the list of choices; Hide closes it.</summary>
        public void Show() => IsExpanded = true;
        public void Hide() => IsExpanded = false;
    }
}
