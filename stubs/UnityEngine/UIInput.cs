// Stand-in for the Unity engine's UI drop-down list (Dropdown): it holds its choices, the one picked and whether it
// is open, and calls its listeners as the engine's does; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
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

        /// <summary>Opens the list of choices, as a click on the box does, and closes it.</summary>
        public void Show()
        {
            IsExpanded = true;
            if (template != null) template.gameObject.SetActive(true);
        }

        public void Hide()
        {
            IsExpanded = false;
            if (template != null) template.gameObject.SetActive(false);
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = picked < options.Count ? options[picked].text : "";
        }
    }
}
