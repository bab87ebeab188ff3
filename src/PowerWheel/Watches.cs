using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PowerWheel;

// The keys the wheel watches, published in an AppDomain data slot.
internal static class Watches
{
    private static int[] keys;

    // [0] the frame, then up to three key codes [1..3].
    internal const string Slot = "modprojects.powerwheel.watches";

    internal static int[] Published()
    {
        if (keys == null)
        {
            // Reuses an array another copy has already published, so all read the same slots.
            keys = AppDomain.CurrentDomain.GetData(Slot) as int[];
            if (keys == null || keys.Length < 4)
            {
                // Four slots: frame first, then three keys; all zero until filled.
                keys = new int[4];
                AppDomain.CurrentDomain.SetData(Slot, keys);
            }
        }

        return keys;
    }

    // Clears the key codes, puts in up to three distinct non-zero ones and
    // stamps the frame.
    internal static void Fill(int[] into, int frame, int first, int second, int third)
    {
        // Cleared first so keys left from the frame before don't stay.
        into[1] = into[2] = into[3] = 0;
        int at = 1;
        Put(into, ref at, first);
        Put(into, ref at, second);
        Put(into, ref at, third);
        // The frame is stamped last, once the keys are in place.
        into[0] = frame;
    }

    // Skips none, what's already there and whatever no longer fits.
    private static void Put(int[] into, ref int at, int key)
    {
        // Only slots 1 and 2 need checking: when slot 3 is full, at is past 3 and the key is
        // skipped anyway.
        if (key == 0 || at > 3 || into[1] == key || into[2] == key)
        {
            return;
        }

        into[at++] = key;
    }

    // The KeyCode name for an Input System key name, or null where there is
    // none.
    internal static string KeyCodeName(string inputKey)
    {
        if (string.IsNullOrEmpty(inputKey) || inputKey == "None")
        {
            return null;
        }

        // Digit1 to Alpha1; only single digits, by the length check.
        if (inputKey.StartsWith("Digit", StringComparison.Ordinal) && inputKey.Length == 6)
        {
            return "Alpha" + inputKey.Substring(5);
        }

        if (inputKey.StartsWith("Numpad", StringComparison.Ordinal))
        {
            // Numpad keys keep their suffix, as in NumpadEnter to KeypadEnter.
            return "Keypad" + inputKey.Substring(6);
        }

        switch (inputKey)
        {
            case "Enter": return "Return";
            case "LeftCtrl": return "LeftControl";
            case "RightCtrl": return "RightControl";
            // Input System's names that KeyCode has no counterpart for.
            case "MediaPlayPause":
            case "MediaRewind":
            case "MediaForward":
                return null;
            case "PrintScreen": return "Print";
            case "ContextMenu": return "Menu";
            case "LeftMeta":
            case "LeftApple":
            case "LeftWindows":
            case "LeftCommand":
                return "LeftWindows";
            case "RightMeta":
            case "RightWindows":
            case "RightCommand":
            case "RightApple":
                return "RightWindows";
            // These Input System keys have no KeyCode either.
            case "IMESelected":
            case "OEM1":
            case "OEM2":
            case "OEM3":
            case "OEM4":
            case "OEM5":
                return null;
            default:
                // Every other name is taken as the same in both enums.
                return inputKey;
        }
    }
}
