using BepInEx.Configuration;
using System;
using UnityEngine;

namespace Outfitter.Window;

/// <summary>
/// The pieces of holding a key while a control is on screen: how far a step moves a number,
/// and whether all of a keyboard shortcut's keys are down.
/// </summary>
internal static class Held
{
    /// <summary>The count after one step: one per step, or <paramref name="shiftStep"/> (at least one) per step while shift is held.</summary>
    internal static int Stepped(int count, int by, bool shift, int shiftStep)
    {
        // A shiftStep of zero or below still moves one per step, so shift never stops the count.
        return count + by * (shift ? Math.Max(1, shiftStep) : 1);
    }

    /// <summary>Whether a shortcut is entirely down: the main key held and every one of its modifiers held too. A shortcut with no main key never is.</summary>
    internal static bool Pick(KeyboardShortcut key, Func<KeyCode, bool> down)
    {
        // KeyCode.None counts as unbound, so an empty shortcut is never reported as held.
        if (key.MainKey == KeyCode.None || !down(key.MainKey))
        {
            return false;
        }
        foreach (var modifier in key.Modifiers)
        {
            if (!down(modifier))
            {
                return false;
            }
        }

        return true;
    }
}
