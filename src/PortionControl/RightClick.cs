using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PortionControl
{
    /// <summary>
    /// Fires an action when the object it sits on is right-clicked; on a button only while the button is interactable and active.
    /// </summary>
    internal sealed class RightClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action Clicked;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Right || Clicked == null)
            {
                return;
            }

            var button = GetComponent<Button>();
            if (button != null)
            {
                // A disabled or hidden button ignores right clicks as it does left ones.
                if (!button.IsInteractable() || !button.gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            Clicked();
        }

        /// <summary>Fires the action on the button when it is right-clicked, reusing the button's <c>RightClick</c> when it has one.</summary>
        internal static void On(Button button, Action clicked)
        {
            if (button == null)
            {
                return;
            }

            // Reused so calling this again replaces the action instead of stacking a second
            // handler.
            var rc = button.GetComponent<RightClick>();
            if (rc == null)
            {
                rc = button.gameObject.AddComponent<RightClick>();
            }

            rc.Clicked = clicked;
        }
    }
}
