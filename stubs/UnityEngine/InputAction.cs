// Stand-in for the Input System's actions (UnityEngine.InputSystem.InputAction): an action holds its bindings by
// path ("<Keyboard>/f", "<Gamepad>/dpad/down") and reads the controls they name on the stand-in's devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction
    {
        private readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name ?? "";
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public void AddBinding(string path) => bindingList.Add(new InputBinding { path = path });

        /// <summary>The controls the bindings name, on the devices attached now.</summary>
        public IReadOnlyList<InputControl> controls => bindingList.Select(b => Resolve(b.effectivePath)).Where(c => c != null).ToList();

        /// <summary>
        /// The stub reads the bound controls whether or not the action is enabled; in the Input
        /// System a disabled action reports not pressed.
        /// </summary>
        public bool IsPressed() => controls.OfType<ButtonControl>().Any(c => c.isPressed);
        public bool WasPressedThisFrame() => controls.OfType<ButtonControl>().Any(c => c.wasPressedThisFrame);

        private static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] parts = path.Split('/');
            string device = parts[0].Trim('<', '>');
            if (device == "Keyboard")
                return parts.Length == 2 && Enum.TryParse(parts[1], true, out Key key) ? Keyboard.current[key] : null;
            object at = device == "Gamepad" ? Gamepad.current : device == "Mouse" ? Mouse.current : null;
            foreach (string part in parts.Skip(1))
                at = at?.GetType().GetProperty(part, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(at);
            return at as InputControl;
        }
    }
}
