/*
 * When Unity's event system selects this object, the Selected callback is handed to Module.Guard;
 * if no callback is set, nothing happens.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StoreStash
{
    internal sealed class SetupTypingWatch : MonoBehaviour, ISelectHandler
    {
        internal Action Selected;

        public void OnSelect(BaseEventData data) { if (Selected != null) Module.Guard("holding the game's keys while you type", Selected); }
    }
}
