using UnityEngine;

namespace BarNone
{
    // ItemChange: what a change to the option or to the lists means
    internal enum ItemChange
    {
        None,
        SwitchedOn,     // turned on while it was off: walk the world
        SwitchedOff,    // turned off while it was on: put every item back
        ListsChanged    // still on, but a list changed: the live passers follow it
    }


    // pure rules, free of Unity's colliders: whether an item falls through, whether it is carried, what
    // changed, and the log line
    internal static class ItemRules
    {
        // a listed piece lets an item through unless the item is excepted
        internal static bool Falls(bool listed, bool excepted)
        {
            return listed && !excepted;
        }

        // an item with a body and a live network view that is not a fish
        internal static bool Carries(bool hasBody, bool liveView, bool isFish)
        {
            return hasBody && liveView && !isFish;
        }

        // the change between what was walked and what is asked for now
        internal static ItemChange ChangeOf(bool wasOn, string wasPieces, string wasExcept, bool on, string pieces, string except)
        {
            // A switch takes priority: a list change made at the same moment is covered by the
            // whole-world walk or the restore.
            if (on != wasOn) return on ? ItemChange.SwitchedOn : ItemChange.SwitchedOff;
            // Strings are compared by value; a null and an empty list count as different.
            if (on && (wasPieces != pieces || wasExcept != except)) return ItemChange.ListsChanged;
            return ItemChange.None;
        }

        // the first check while owned passes; later ones add nothing, and losing ownership resets it
        internal static bool PassOnCheck(bool owned, ref bool passed)
        {
            // Losing ownership clears passed, so the next owned check passes again.
            if (!owned) { passed = false; return false; }
            if (passed) return false;
            passed = true;
            return true;
        }

        // what a warning in the log says about the touch
        internal static string Describe(string item, string piece, bool listed, bool excepted)
        {
            return "Item " + item + " touched the piece " + piece
                + (!listed ? ": stays." : excepted ? ", a listed piece: stays (an excepted item)." : ", a listed piece: falls through.");
        }
    }
}
