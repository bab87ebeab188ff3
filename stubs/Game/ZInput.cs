// Stand-in for the game's input layer (ZInput), as the pack reads it: keys and the pointer come from the engine's
// Input stand-in. The stand-in has a mouse and no touch screen.
using UnityEngine;

public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool IsMouseActive() => Input.mousePresent;

    public static bool IsTouchPressedDown() => false;
}
