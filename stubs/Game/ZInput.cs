// Stand-in for the game's input layer, ZInput: where the pointer is on the screen.
using UnityEngine;

public class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;
}
