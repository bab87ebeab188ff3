using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CraftFromChests
{
    /// <summary>
    /// The amount to craft beside the Craft button: a number between a - and a + button. A click steps the number;
    /// a right click goes to the most the stock makes (+) or back to one (-); the wheel over it steps too (Batches).
    /// </summary>
    internal static class BatchPanel
    {
        private const string ObjectName = "CraftFromChests_Amount";
        private const float Height = 32f;

        private static RectTransform panel;
        private static TMP_Text number;

        /// <summary>Whether the panel is on screen now.</summary>
        internal static bool Showing => panel != null && panel.gameObject.activeInHierarchy;

        /// <summary>Whether the pointer is over the panel.</summary>
        internal static bool Hovered => Showing && RectTransformUtility.RectangleContainsScreenPoint(panel, Input.mousePosition, null);

        /// <summary>Shows the panel beside the Craft button while an amount may be crafted, with the amount; hides it otherwise.</summary>
        internal static void Refresh()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !Batches.PanelWanted(gui))
            {
                if (panel != null && panel.gameObject.activeSelf) panel.gameObject.SetActive(false);
                return;
            }
            if (panel == null || panel.parent != gui.m_craftButton.transform.parent) Make(gui.m_craftButton);
            if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
            string shown = Batches.Amount.ToString();
            if (number.text != shown) number.text = shown;
            // At the most the stock makes, the number shows it can't go higher.
            number.color = Batches.Amount >= Batches.Ceiling ? new Color(1f, 0.8f, 0.4f) : Color.white;
        }

        /// <summary>Takes the panel away.</summary>
        internal static void Remove()
        {
            if (panel != null) Object.Destroy(panel.gameObject);
            panel = null;
            number = null;
        }

        /// <summary>The panel to the left of the button: -, the number, +.</summary>
        private static void Make(Button craft)
        {
            Remove();
            RectTransform button = (RectTransform)craft.transform;
            GameObject made = new GameObject(ObjectName, typeof(RectTransform));
            panel = (RectTransform)made.transform;
            panel.SetParent(button.parent, false);
            panel.anchorMin = button.anchorMin;
            panel.anchorMax = button.anchorMax;
            panel.pivot = new Vector2(1f, 0.5f);
            panel.sizeDelta = new Vector2(Height * 3f, Height);
            panel.anchoredPosition = button.anchoredPosition + new Vector2(-button.sizeDelta.x * button.pivot.x - 4f, 0f);

            Step(panel, "Less", "-", 0f, -1);
            Step(panel, "More", "+", Height * 2f, 1);
            GameObject shown = new GameObject("Number", typeof(RectTransform));
            shown.transform.SetParent(panel, false);
            Place((RectTransform)shown.transform, Height);
            number = shown.AddComponent<TextMeshProUGUI>();
            number.alignment = TextAlignmentOptions.Center;
            number.fontSize = 20f;
        }

        private static void Step(RectTransform under, string name, string label, float x, int direction)
        {
            GameObject made = new GameObject(name, typeof(RectTransform));
            made.transform.SetParent(under, false);
            Place((RectTransform)made.transform, x);
            made.AddComponent<Image>();
            made.AddComponent<Button>().onClick.AddListener(() => Batches.Change(direction, false));
            made.AddComponent<RightClick>().Direction = direction;
            GameObject text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(made.transform, false);
            TextMeshProUGUI shown = text.AddComponent<TextMeshProUGUI>();
            shown.text = label;
            shown.alignment = TextAlignmentOptions.Center;
        }

        private static void Place(RectTransform rect, float x)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.sizeDelta = new Vector2(Height, Height);
            rect.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>A right click on + or -: the most the stock makes, or back to one.</summary>
        private sealed class RightClick : MonoBehaviour, IPointerClickHandler
        {
            internal int Direction;

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button == PointerEventData.InputButton.Right) Module.Guard("changing the amount to craft", () => Batches.Change(Direction, true));
            }
        }
    }
}
