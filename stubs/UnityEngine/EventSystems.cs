// Stand-in for the Unity engine's UI event system (UnityEngine.EventSystems): the one that is enabled is current. It
// holds the selected object (telling it that it was selected), and finds the UI graphics under a point on the screen,
// topmost first.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        /// <summary>The UI object that has the keyboard's focus, or null.</summary>
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                currentSelectedGameObject = selected;
                if (selected != null)
                    foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>()) handler.OnSelect(new BaseEventData());
            }
            finally
            {
                alreadySelecting = false;
            }
        }

        /// <summary>The shown graphics on a canvas that take the pointer and lie under its position, the one drawn last (on top) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            List<Graphic> drawn = new List<Graphic>();
            foreach (Graphic graphic in Object.FindObjectsOfType<Graphic>())
                if (graphic.raycastTarget && graphic.isActiveAndEnabled && graphic.rectTransform != null && graphic.canvas != null
                    && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, null))
                    drawn.Add(graphic);
            drawn.Sort((a, b) => DrawOrder(b.transform).CompareTo(DrawOrder(a.transform)));
            foreach (Graphic graphic in drawn) raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject });
        }

        /// <summary>Where a transform is drawn among the rest: later siblings and children over earlier ones.</summary>
        private static string DrawOrder(Transform at)
        {
            string order = "";
            for (; at != null; at = at.parent) order = at.GetSiblingIndex().ToString("D5") + "." + order;
            return order;
        }
    }

    /// <summary>One object a raycast found under the pointer.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
