/*
 * Unity's event system calls these handlers when the pointer clicks, enters or leaves this object,
 * and each one hands a callback set by other code to Module.Guard with a label.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StoreStash
{
    internal sealed class SetupClicks : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action Left, Right;
        internal Action Enter, Exit;

        public void OnPointerClick(PointerEventData data)
        {
            // Only left and right clicks are routed; a middle click, or a click whose callback is
            // unset, does nothing.
            if (data.button == PointerEventData.InputButton.Left && Left != null)
                Module.Guard("handling a click in the setup window", Left);
            else if (data.button == PointerEventData.InputButton.Right && Right != null)
                Module.Guard("handling a right-click in the setup window", Right);
        }

        public void OnPointerEnter(PointerEventData data) { if (Enter != null) Module.Guard("showing what's under the pointer", Enter); }
        public void OnPointerExit(PointerEventData data) { if (Exit != null) Module.Guard("showing what's under the pointer", Exit); }
    }
}
