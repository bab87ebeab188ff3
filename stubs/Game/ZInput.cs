// Stand-in for the game's input layer: named buttons (ButtonDef), each read through an Input System action bound to
// a key, a mouse button or a gamepad control, that the game can reset for the frame, with the input path a binding
// is known by; and the keys, mouse and pointer, read from the engine's input.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The gamepad's button layouts; Default is the classic one.</summary>
public enum InputLayout { Default, Alternative1, Alternative2 }

public class ZInput
{
    public static ZInput instance { get; } = new ZInput();
    public static InputLayout InputLayout = InputLayout.Default;
    /// <summary>Whether a button is being rebound in the settings' Controls tab, waiting for its new key.</summary>
    public static bool s_IsRebindActive;

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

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

        /// <summary>The input path of what the button is bound to.</summary>
        public string GetActionPath(bool isGamepad) => ButtonAction.bindings.Count > 0 ? ButtonAction.bindings[0].path : null;
    }

    private ZInput()
    {
        AddButton("GP", "<Keyboard>/f");
        AddButton("JoyGP", "<Gamepad>/dpad/down");
        AddButton("JoyAltKeys", "<Gamepad>/leftTrigger");
        AddButton("Attack", KeyCodeToPath(KeyCode.Mouse0, false));
        AddButton("Remove", KeyCodeToPath(KeyCode.Mouse2, false));
        AddButton("AltPlace", KeyCodeToPath(KeyCode.LeftShift, false));
        AddButton("JoyAltPlace", null);
        AddButton("Crouch", KeyCodeToPath(KeyCode.LeftControl, false));
        AddButton("BuildMenu", KeyCodeToPath(KeyCode.Mouse1, false));
        AddButton("OpenRadial", KeyCodeToPath(KeyCode.G, false));
        AddButton("Use", KeyCodeToPath(KeyCode.E, false));
        AddButton("Jump", KeyCodeToPath(KeyCode.Space, false));
        AddButton("JoyUse", null);
        AddButton("Console", KeyCodeToPath(KeyCode.F5, false));
        for (int slot = 1; slot <= 8; slot++) AddButton("Hotbar" + slot, KeyCodeToPath(KeyCode.Alpha0 + slot, false));
    }

    public void AddButton(string name, string path) => m_buttons[name] = new ButtonDef(name, new InputAction(name, path));
    public ButtonDef GetButtonDef(string name) => name != null && m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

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

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(Known(key));
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(Known(key));
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(Known(key));
    /// <summary>Whether the input reads the key: a key it knows, or one of the first five mouse buttons.</summary>
    public static bool IsKeyCodeValid(KeyCode key) => Enum.IsDefined(typeof(KeyCode), key) && key != KeyCode.None && !(key >= KeyCode.Mouse5 && key <= KeyCode.Mouse6);
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    /// <summary>The wheel's turn this frame, a notch counting one.</summary>
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    /// <summary>The right stick's up and down, -1 to 1.</summary>
    public static float GetJoyRightStickY() => Gamepad.current != null ? Gamepad.current.rightStick.ReadValue().y : 0f;

    public static Vector3 pointerPosition => Input.mousePosition;
    public static void SetMousePosition(Vector2 position) => Input.MoveMouse(position);

    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => Gamepad.current != null;
    /// <summary>A gamepad is the only input: one is attached and there is no mouse.</summary>
    public static bool IsExclusiveGamepadActive() => IsGamepadActive() && !Input.mousePresent;
    /// <summary>The gamepad moves the pointer only when it is the only input.</summary>
    public static bool IsGamepadMouseActive() => IsExclusiveGamepadActive();

    public static bool IsMouseActive() => Input.mousePresent;

    public static bool IsTouchPressedDown() => false;

    /// <summary>A key's name as the game prints it: its name, with "Alpha" and "Keypad" words shortened.</summary>
    public static string KeyCodeToDisplayName(KeyCode keyCode)
    {
        string name = Known(keyCode).ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) return name.Substring(5);
        if (name.StartsWith("Keypad", StringComparison.Ordinal)) return "Num " + name.Substring(6);
        return name;
    }

    /// <summary>The input path a key is bound by, such as "&lt;Keyboard&gt;/leftShift" or "&lt;Mouse&gt;/rightButton".</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad)
    {
        switch (Known(keyCode))
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/backButton";
            case KeyCode.Mouse4: return "<Mouse>/forwardButton";
        }
        string name = keyCode.ToString();
        if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
        else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
        name = name.Replace("Control", "Ctrl").Replace("Return", "Enter").Replace("BackQuote", "Backquote");
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    private static KeyCode Known(KeyCode key) => Enum.IsDefined(typeof(KeyCode), key) ? key : throw new ArgumentOutOfRangeException(nameof(key), key, "not a key the input knows");
}
