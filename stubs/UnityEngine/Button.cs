// Stand-in for the Unity engine's interactive UI: Selectable and Button. A control takes input when
// it is interactable and no CanvasGroup above it says otherwise; a button's click runs its listeners.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;

        /// <summary>False when the control or a CanvasGroup it sits in is set not to take input.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform at = transform; at != null; at = at.parent)
            {
                CanvasGroup group = at.GetComponent<CanvasGroup>();
                if (group != null && !group.interactable) return false;
            }
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>Not part of the engine's API: the player clicks the button, which a hidden or dead one ignores.</summary>
        public void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }
    }
}
