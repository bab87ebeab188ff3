using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XPortalMapPicker
{
    /// <summary>
    /// The Map button on XPortal's panel: a copy of the panel's own Cancel button, at the end of the destination row,
    /// that starts picking the destination on the map. The destination chooser gives up the room it takes.
    /// </summary>
    internal static class MapButton
    {
        private const string Name = "XPortalMapPicker_MapButton";
        private const string CancelName = "XPortal_CancelButton";
        private const float Width = 80f;
        private const float Gap = 6f;

        /// <summary>
        /// Called once XPortal has built its panel.
        /// </summary>
        internal static void OnPanelBuilt(object panel)
        {
            RectTransform destination = XPortalHooks.Destination(panel);
            GameObject main = XPortalHooks.MainPanel(panel);
            Transform cancel = main != null ? main.transform.Find(CancelName) : null;
            if (destination == null || destination.parent == null || cancel == null || destination.parent.Find(Name) != null)
            {
                return;
            }
            GameObject made = Object.Instantiate(cancel.gameObject, destination.parent);
            made.name = Name;
            Button button = made.GetComponent<Button>();
            // a fresh event, so the copy carries none of Cancel's clicks
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Module.Guard("opening the map to pick a portal", () => PickMode.Start(panel)));
            TMP_Text label = made.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = "Map";
            }
            Arrange(panel);
        }

        /// <summary>
        /// Called after XPortal has laid out the destination row: the button takes the right end of the chooser's room.
        /// While the mod is off the button is hidden and the row stays as XPortal laid it out.
        /// </summary>
        internal static void Arrange(object panel)
        {
            RectTransform destination = XPortalHooks.Destination(panel);
            RectTransform button = destination != null && destination.parent != null
                ? destination.parent.Find(Name) as RectTransform
                : null;
            if (button == null)
            {
                return;
            }
            button.gameObject.SetActive(Settings.Enabled.Value);
            if (!Settings.Enabled.Value)
            {
                return;
            }
            Vector2 size = destination.sizeDelta;
            float left = destination.anchoredPosition.x - destination.pivot.x * size.x;
            float narrowed = size.x - Width - Gap;
            destination.sizeDelta = new Vector2(narrowed, size.y);
            destination.anchoredPosition = new Vector2(left + destination.pivot.x * narrowed, destination.anchoredPosition.y);
            button.anchorMin = destination.anchorMin;
            button.anchorMax = destination.anchorMax;
            button.pivot = destination.pivot;
            button.sizeDelta = new Vector2(Width, size.y);
            button.anchoredPosition = new Vector2(left + narrowed + Gap + button.pivot.x * Width, destination.anchoredPosition.y);
        }
    }
}
