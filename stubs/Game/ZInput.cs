// Stand-in for the game's input layer: named buttons (ButtonDef), each read through an Input System action bound to
// a key or a gamepad control, that the game can reset for the frame; and the keys, mouse and pointer, read from the
// engine's input.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The gamepad's button layouts; Default is the classic one.</summary>
public enum InputLayout { Default, Alternative1, Alternative2 }

public class ZInput
{
    public static ZInput instance { get; } = new ZInput();
    public static InputLayout InputLayout = InputLayout.Default;

    private readonly Dictionary<string, ButtonDef> buttons = new Dictionary<string, ButtonDef>();

    public class ButtonDef
    {
        public ButtonDef(string name, InputAction action)
        {
            Name = name;
            ButtonAction = action;
        }

        public string Name { get; }
        public InputAction ButtonAction { get; }
        /// <summary>The frame the button was last reset in: it reads as not pressed for the rest of that frame.</summary>
        internal int resetFrame = -1;
    }

    private ZInput()
    {
        AddButton("GP", "<Keyboard>/f");
        AddButton("JoyGP", "<Gamepad>/dpad/down");
        AddButton("JoyAltKeys", "<Gamepad>/leftTrigger");
    }

    public void AddButton(string name, string path) => buttons[name] = new ButtonDef(name, new InputAction(name, path));
    public ButtonDef GetButtonDef(string name) => buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    private static ButtonDef Live(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        return def != null && def.resetFrame != Time.frameCount ? def : null;
    }

    public static bool GetButtonDown(string name) => Live(name)?.ButtonAction.WasPressedThisFrame() == true;
    public static bool GetButton(string name) => Live(name)?.ButtonAction.IsPressed() == true;

    /// <summary>The button reads as not pressed for the rest of this frame, so nothing else acts on it.</summary>
    public static void ResetButtonStatus(string name)
    {
        ButtonDef def = instance.GetButtonDef(name);
        if (def != null) def.resetFrame = Time.frameCount;
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    public static Vector3 pointerPosition => Input.mousePosition;
    public static void SetMousePosition(Vector2 position) => Input.MoveMouse(position);

    public static bool IsGamepadActive() => Gamepad.current != null;
    /// <summary>A gamepad is the only input: one is attached and there is no mouse.</summary>
    public static bool IsExclusiveGamepadActive() => IsGamepadActive() && !Input.mousePresent;
    /// <summary>The gamepad moves the pointer only when it is the only input.</summary>
    public static bool IsGamepadMouseActive() => IsExclusiveGamepadActive();

    public static bool IsMouseActive() => Input.mousePresent;

    public static bool IsTouchPressedDown() => false;
}
