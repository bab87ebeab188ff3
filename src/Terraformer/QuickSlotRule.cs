/*
 * Decides whether a quick-slot key yields to the tool's undo or reset binding. GivesWay reads a
 * Moment snapshot of the input state. When the feature is on, it tests both bindings through
 * Matches and calls ToolInHand only after one of them matches.
 */
using System;
using UnityEngine;

namespace Terraformer
{
    // A quick-slot key gives way when it is the tool's undo or reset key, its modifiers are held and the tool is in the hand.
    internal static class QuickSlotRule
    {
        internal sealed class Key
        {
            internal KeyCode Main;
            internal KeyCode[] Modifiers;
        }

        internal sealed class Moment
        {
            internal bool On;
            /// <summary>
            /// Reports whether a key is currently held; Matches calls it for each modifier.
            /// </summary>
            internal Func<KeyCode, bool> Held;
            internal Func<bool> ToolInHand;
            internal Key Undo;
            internal Key Reset;
        }

        internal static bool GivesWay(KeyCode slotKey, Moment now)
        {
            if (now == null || !now.On || slotKey == KeyCode.None)
                return false;
            if (!Matches(slotKey, now.Undo, now.Held) && !Matches(slotKey, now.Reset, now.Held))
                return false;

            return now.ToolInHand();
        }

        internal static bool Matches(KeyCode slotKey, Key key, Func<KeyCode, bool> held)
        {
            // A binding matches only when its main key is the slot key and every modifier other
            // than None or the slot key itself is held. It also needs at least one such modifier,
            // so a binding with no real modifiers never matches.
            if (key == null || key.Main == KeyCode.None || key.Main != slotKey || key.Modifiers == null)
                return false;

            bool gained = false;
            foreach (KeyCode modifier in key.Modifiers)
            {
                if (modifier == KeyCode.None || modifier == slotKey)
                    continue;
                if (!held(modifier))
                    return false;
                gained = true;
            }
            return gained;
        }
    }
}
