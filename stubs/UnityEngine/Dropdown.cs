// Stand-in for the Unity engine's UI Dropdown: holds its options and its pick, shows the pick's words in its caption,
// and calls its listeners when the pick changes. Its list is shown and hidden; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int picked;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public Text captionText { get; set; }
        /// <summary>The list shown while the dropdown is open.</summary>
        public RectTransform template { get; set; }
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        /// <summary>The pick; setting another (what the player's click does) calls the listeners.</summary>
        public int value
        {
            get => picked;
            set
            {
                int now = Clamp(value);
                if (now == picked) return;
                picked = now;
                RefreshShownValue();
                onValueChanged.Invoke(picked);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            picked = Clamp(input);
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = picked >= 0 && picked < options.Count ? options[picked].text ?? "" : "";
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

        public bool IsExpanded => template != null && template.gameObject.activeSelf;
        public void Show() { if (template != null) template.gameObject.SetActive(true); }
        public void Hide() { if (template != null) template.gameObject.SetActive(false); }

        private int Clamp(int input) => options.Count == 0 ? 0 : Mathf.Clamp(input, 0, options.Count - 1);
    }
}
