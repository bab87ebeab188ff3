using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace PowerWheel;

// Keys another mod has claimed for itself this frame, read from an
// AppDomain data slot it publishes.
internal static class Riding
{
    // [0] the frame it was published at, then the claimed keys (up to
    // three, 0 for none).
    internal const string ClaimsSlot = "modprojects.housetrained.ridingkeys";

    // Read from the slot until it is found, then kept.
    private static int[] claims;

    // Whether `key` is among the keys published for this frame or the one
    // before.
    internal static bool Claimed(int[] published, int frame, int key) =>
        published != null && published.Length >= 4 && key != 0
        && published[0] >= frame - 1
        && (published[1] == key || published[2] == key || published[3] == key);

    // Whether a key claimed this frame is bound to `action` on the keyboard.
    internal static bool LeavesGameKey(InputAction action)
    {
        int[] published = Published();
        Keyboard keyboard = Keyboard.current;
        if (published == null || action == null || keyboard == null)
        {
            return false;
        }

        // Slots 1 to 3 hold the keys; slot 0 is the frame.
        for (int i = 1; i < 4; i++)
        {
            // Claimed checks that the claim is from this frame or the one before, and skips a 0
            // slot.
            if (Claimed(published, Time.frameCount, published[i])
                && Bound(action, keyboard, (KeyCode)published[i]))
            {
                return true;
            }
        }

        return false;
    }

    // Whether `own` is claimed this frame.
    internal static bool LeavesOwnKey(KeyCode own) =>
        Claimed(Published(), Time.frameCount, (int)own);

    private static int[] Published()
    {
        if (claims == null)
        {
            // Looked up again until the other mod has published; from then on the same array is
            // read, which that mod updates in place.
            claims = AppDomain.CurrentDomain.GetData(ClaimsSlot) as int[];
        }

        return claims;
    }

    // Whether the keyboard key of the same name as `code` is among the
    // controls bound to `action`.
    private static bool Bound(InputAction action, Keyboard keyboard, KeyCode code)
    {
        // KeyCode and Key share most names; a KeyCode with no Key of the same name matches
        // nothing.
        if (!Enum.TryParse(code.ToString(), true, out Key key) || key == Key.None)
        {
            return false;
        }

        KeyControl control = keyboard[key];
        foreach (InputControl bound in action.controls)
        {
            // Compared by reference, since the Input System hands out one control object for each
            // key.
            if (ReferenceEquals(bound, control))
            {
                return true;
            }
        }

        return false;
    }
}
