// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the keyboard, mouse and gamepad
// devices read the same key and mouse state as the legacy Input stand-in. No gamepad is attached unless a
// test adds one to Gamepad.all.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8,
        Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice : InputControl { }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Always a keyboard in this stub, never null; in the Input System, Keyboard.current is
        /// null while no keyboard is connected, and the same holds for Mouse.current.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = new KeyControl(k);
            anyKey = new AnyKeyControl();
        }

        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl c) ? c : null;
        public IReadOnlyList<KeyControl> allKeys => keys.Values.ToList();
        public AnyKeyControl anyKey { get; }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public ButtonControl rightButton { get; } = new ButtonControl(KeyCode.Mouse1);
        public ButtonControl middleButton { get; } = new ButtonControl(KeyCode.Mouse2);
        public ButtonControl forwardButton { get; } = new ButtonControl(KeyCode.Mouse4);
        public ButtonControl backButton { get; } = new ButtonControl(KeyCode.Mouse3);
        public Vector2Control scroll { get; } = new Vector2Control(() => Input.mouseScrollDelta);
        public Vector2Control delta { get; } = new Vector2Control(() => Input.mouseDelta);
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }

    public sealed class Gamepad : InputDevice
    {
        public static readonly List<Gamepad> all = new List<Gamepad>();
        /// <summary>
        /// Here the first gamepad in the list; in the Input System, current is the gamepad most
        /// recently used or connected, and Gamepad.all is read-only.
        /// </summary>
        public static Gamepad current => all.FirstOrDefault();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }

    public class InputControl
    {
        public string name { get; protected set; } = "";
        public InputDevice device { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl<T> : InputControl where T : struct
    {
        public virtual T ReadValue() => default;
    }

    /// <summary>A button whose state is a key of the legacy Input stand-in, or one a test sets directly.</summary>
    public class ButtonControl : InputControl<float>
    {
        private readonly KeyCode? code;
        /// <summary>For a button with no key behind it (a gamepad's), set by a test for one frame.</summary>
        public bool pressedNow;
        public ButtonControl() { }
        internal ButtonControl(KeyCode code) { this.code = code; name = code.ToString(); }
        public bool isPressed => code.HasValue ? Input.GetKey(code.Value) : pressedNow;
        public bool wasPressedThisFrame => code.HasValue ? Input.GetKeyDown(code.Value) : pressedNow;
        /// <summary>
        /// A button with no key behind it never reports a release in this stub, whereas the Input
        /// System reports one on the frame a held button lets go.
        /// </summary>
        public bool wasReleasedThisFrame => code.HasValue && Input.GetKeyUp(code.Value);
        public override float ReadValue() => isPressed ? 1f : 0f;
    }

    public sealed class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key) : base(CodeOf(key)) { keyCode = key; name = key.ToString(); }

        internal static KeyCode CodeOf(Key key)
        {
            string n = key.ToString();
            if (n.StartsWith("Digit", StringComparison.Ordinal)) n = "Alpha" + n.Substring(5);
            else if (n.StartsWith("Numpad", StringComparison.Ordinal)) n = "Keypad" + n.Substring(6);
            n = n switch
            {
                "Enter" => "Return", "Backquote" => "BackQuote", "LeftCtrl" => "LeftControl", "RightCtrl" => "RightControl",
                "LeftMeta" => "LeftWindows", "RightMeta" => "RightWindows", "ContextMenu" => "Menu", "PrintScreen" => "Print",
                "NumLock" => "Numlock", _ => n,
            };
            return Enum.TryParse(n, out KeyCode code) ? code : KeyCode.None;
        }
    }

    public sealed class AnyKeyControl : ButtonControl
    {
        /// <summary>
        /// These hide the base members rather than override them, so code that reads the control
        /// through a ButtonControl reference gets the base result from pressedNow, unlike the Input
        /// System's anyKey.
        /// </summary>
        public new bool wasPressedThisFrame => Input.anyKeyDown;
        public new bool isPressed => Input.anyKey;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> read;
        public Vector2Control() { }
        internal Vector2Control(Func<Vector2> read) => this.read = read;
        public override Vector2 ReadValue() => read != null ? read() : Vector2.zero;
    }

    /// <summary>
    /// Gamepad sticks and the dpad are built with no reader, so ReadValue gives zero and their
    /// direction buttons are independent of it; in the Input System those buttons follow the value.
    /// </summary>
    public sealed class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public sealed class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}
