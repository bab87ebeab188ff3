// Stand-in for the game's input layer, ZInput: keys read through the engine's input, and the game's buttons by
// name, each bound to a key, with the input path a binding is known by.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    /// <summary>A game button and the key it is bound to.</summary>
    public class ButtonDef
    {
        public string Name;
        public KeyCode Key;

        /// <summary>The input path of the key the button is bound to.</summary>
        public string GetActionPath(bool isGamepad) => KeyCodeToPath(Key, isGamepad);
    }

    public static ZInput instance { get; } = new ZInput();

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    private ZInput()
    {
        Bind("Attack", KeyCode.Mouse0);
        Bind("Remove", KeyCode.Mouse2);
        Bind("AltPlace", KeyCode.LeftShift);
        Bind("JoyAltPlace", KeyCode.None);
        Bind("Crouch", KeyCode.LeftControl);
        Bind("BuildMenu", KeyCode.Mouse1);
        Bind("OpenRadial", KeyCode.G);
    }

    private void Bind(string name, KeyCode key) => m_buttons[name] = new ButtonDef { Name = name, Key = key };

    public ButtonDef GetButtonDef(string name) => name != null && m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetButton(string name) { ButtonDef def = instance.GetButtonDef(name); return def != null && def.Key != KeyCode.None && Input.GetKey(def.Key); }
    public static bool GetButtonDown(string name) { ButtonDef def = instance.GetButtonDef(name); return def != null && def.Key != KeyCode.None && Input.GetKeyDown(def.Key); }

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(Known(key));
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(Known(key));

    /// <summary>The wheel's turn this frame, a notch counting one.</summary>
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;

    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => Gamepad.current != null;

    /// <summary>The input path a key is bound by, such as "&lt;Keyboard&gt;/LeftShift".</summary>
    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad) => (keyCode >= KeyCode.Mouse0 && keyCode <= KeyCode.Mouse6 ? "<Mouse>/" : "<Keyboard>/") + Known(keyCode);

    private static KeyCode Known(KeyCode key) => Enum.IsDefined(typeof(KeyCode), key) ? key : throw new ArgumentOutOfRangeException(nameof(key), key, "not a key the input knows");
}
