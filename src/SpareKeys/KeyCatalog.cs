/*
 * Builds a fixed catalogue of keyboard keys, mouse buttons and gamepad controls as KeyInfo entries
 * with integer ids, and answers lookups on it. The static constructor adds entries in board row
 * order to a list and an id table, indexes keyboard and gamepad entries by control name, then
 * numbers every entry by its position. Keyboard and mouse ids are KeyCode values, while gamepad
 * controls count up from GamepadBase. The other methods turn a KeyCode or an input path into one
 * of these ids or -1, and rank, name and screen keys by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpareKeys
{
	internal static class KeyCatalog
	{
		internal static IReadOnlyList<KeyInfo> All
		{
			get
			{
				return all;
			}
		}

		/// <summary>
		/// Field initializers for the tables below run before this body, so Add and Register can
		/// fill them even though they are declared later. Entries go in row by row, left to right,
		/// because the last loop turns list position into Order, which ModifierRank uses.
		/// </summary>
		static KeyCatalog()
		{
			Add(KeyCode.Escape, "Esc", "Escape", "escape", Region.Editing);
			// Number 1 gives keycode 282 and number 12 gives 293, with caps F1..F12 and control
			// names f1..f12.
			for (int number = 1; number <= 12; number++)
				Add((KeyCode)(282 + number - 1), "F" + number, "F" + number, "f" + number, Region.Function);
			// A non-null last argument is the reason the key is not offered, and NotOfferedWith
			// returns it as is.
			Add(KeyCode.Print, "PrtSc", "Print Screen", "printScreen", Region.System, "Windows uses it");
			Add(KeyCode.ScrollLock, "ScrLk", "Scroll Lock", "scrollLock", Region.Navigation);
			Add(KeyCode.Pause, "Pause", "Pause", "pause", Region.Navigation);

			Add(KeyCode.BackQuote, "`", "Backquote (`)", "backquote", Region.Symbols);
			// The top-row digits share the character codes of '1'..'9', so '0' + 3 is the keycode
			// shown as 3; Alpha0 comes after 9 to keep the row's order.
			for (int digit = 1; digit <= 9; digit++)
				Add((KeyCode)('0' + digit), digit.ToString(), digit.ToString(), digit.ToString(), Region.Digits);
			Add(KeyCode.Alpha0, "0", "0", "0", Region.Digits);
			Add(KeyCode.Minus, "-", "Minus (-)", "minus", Region.Symbols);
			Add(KeyCode.Equals, "=", "Equals (=)", "equals", Region.Symbols);
			Add(KeyCode.Backspace, "Back", "Backspace", "backspace", Region.Editing);
			Add(KeyCode.Insert, "Ins", "Insert", "insert", Region.Navigation);
			Add(KeyCode.Home, "Home", "Home", "home", Region.Navigation);
			Add(KeyCode.PageUp, "PgUp", "Page Up", "pageUp", Region.Navigation);
			Add(KeyCode.Numlock, "Num", "Num Lock", "numLock", Region.NumberPad,
				"it switches the number pad between digits and arrows");
			Add(KeyCode.KeypadDivide, "/", "Number Pad /", "numpadDivide", Region.NumberPad);
			Add(KeyCode.KeypadMultiply, "*", "Number Pad *", "numpadMultiply", Region.NumberPad);
			Add(KeyCode.KeypadMinus, "-", "Number Pad -", "numpadMinus", Region.NumberPad);

			Add(KeyCode.Tab, "Tab", "Tab", "tab", Region.Editing);
			foreach (char letter in "QWERTYUIOP")
				AddLetter(letter);
			Add(KeyCode.LeftBracket, "[", "Left Bracket ([)", "leftBracket", Region.Symbols);
			Add(KeyCode.RightBracket, "]", "Right Bracket (])", "rightBracket", Region.Symbols);
			Add(KeyCode.Backslash, "\\", "Backslash (\\)", "backslash", Region.Symbols);
			Add(KeyCode.Delete, "Del", "Delete", "delete", Region.Navigation);
			Add(KeyCode.End, "End", "End", "end", Region.Navigation);
			Add(KeyCode.PageDown, "PgDn", "Page Down", "pageDown", Region.Navigation);
			Add(KeyCode.Keypad7, "7", "Number Pad 7", "numpad7", Region.NumberPad);
			Add(KeyCode.Keypad8, "8", "Number Pad 8", "numpad8", Region.NumberPad);
			Add(KeyCode.Keypad9, "9", "Number Pad 9", "numpad9", Region.NumberPad);
			Add(KeyCode.KeypadPlus, "+", "Number Pad +", "numpadPlus", Region.NumberPad);

			Add(KeyCode.CapsLock, "Caps", "Caps Lock", "capsLock", Region.System, "it toggles a light and changes what you type");
			foreach (char letter in "ASDFGHJKL")
				AddLetter(letter);
			Add(KeyCode.Semicolon, ";", "Semicolon (;)", "semicolon", Region.Symbols);
			Add(KeyCode.Quote, "'", "Quote (')", "quote", Region.Symbols);
			Add(KeyCode.Return, "Enter", "Enter", "enter", Region.Editing);
			Add(KeyCode.Keypad4, "4", "Number Pad 4", "numpad4", Region.NumberPad);
			Add(KeyCode.Keypad5, "5", "Number Pad 5", "numpad5", Region.NumberPad);
			Add(KeyCode.Keypad6, "6", "Number Pad 6", "numpad6", Region.NumberPad);

			Add(KeyCode.LeftShift, "Shift", "Left Shift", "leftShift", Region.Modifiers);
			foreach (char letter in "ZXCVBNM")
				AddLetter(letter);
			Add(KeyCode.Comma, ",", "Comma (,)", "comma", Region.Symbols);
			Add(KeyCode.Period, ".", "Period (.)", "period", Region.Symbols);
			Add(KeyCode.Slash, "/", "Slash (/)", "slash", Region.Symbols);
			Add(KeyCode.RightShift, "Shift", "Right Shift", "rightShift", Region.Modifiers);
			Add(KeyCode.UpArrow, "Up", "Up Arrow", "upArrow", Region.Navigation);
			Add(KeyCode.Keypad1, "1", "Number Pad 1", "numpad1", Region.NumberPad);
			Add(KeyCode.Keypad2, "2", "Number Pad 2", "numpad2", Region.NumberPad);
			Add(KeyCode.Keypad3, "3", "Number Pad 3", "numpad3", Region.NumberPad);
			Add(KeyCode.KeypadEnter, "Enter", "Number Pad Enter", "numpadEnter", Region.NumberPad);

			Add(KeyCode.LeftControl, "Ctrl", "Left Ctrl", "leftCtrl", Region.Modifiers);
			Add(KeyCode.LeftWindows, "Win", "Left Windows", "leftWindows", Region.System, "Windows uses it");
			Add(KeyCode.LeftAlt, "Alt", "Left Alt", "leftAlt", Region.Modifiers);
			Add(KeyCode.Space, "Space", "Space", "space", Region.Editing);
			Add(KeyCode.RightAlt, "Alt", "Right Alt", "rightAlt", Region.Modifiers);
			Add(KeyCode.RightWindows, "Win", "Right Windows", "rightWindows", Region.System, "Windows uses it");
			Add(KeyCode.Menu, "Menu", "Menu", "contextMenu", Region.Navigation);
			Add(KeyCode.RightControl, "Ctrl", "Right Ctrl", "rightCtrl", Region.Modifiers);
			Add(KeyCode.LeftArrow, "Left", "Left Arrow", "leftArrow", Region.Navigation);
			Add(KeyCode.DownArrow, "Down", "Down Arrow", "downArrow", Region.Navigation);
			Add(KeyCode.RightArrow, "Right", "Right Arrow", "rightArrow", Region.Navigation);
			Add(KeyCode.Keypad0, "0", "Number Pad 0", "numpad0", Region.NumberPad);
			Add(KeyCode.KeypadPeriod, ".", "Number Pad .", "numpadPeriod", Region.NumberPad);
			Add(KeyCode.KeypadEquals, "=", "Number Pad =", "numpadEquals", Region.NumberPad);

			// Mouse buttons get no entry in the keyboard control table; IdOfPath finds them by
			// walking MouseButtons instead.
			Add(KeyCode.Mouse0, "L", "Left Mouse Button", "leftButton", Region.Mouse);
			Add(KeyCode.Mouse1, "R", "Right Mouse Button", "rightButton", Region.Mouse);
			Add(KeyCode.Mouse2, "M", "Middle Mouse Button", "middleButton", Region.Mouse);
			Add(KeyCode.Mouse3, "4", "Mouse Button 4 (Mouse3)", "forwardButton", Region.Mouse);
			Add(KeyCode.Mouse4, "5", "Mouse Button 5 (Mouse4)", "backButton", Region.Mouse);

			// Gamepad controls have no KeyCode, so each takes the next id in table order:
			// buttonSouth is 20000, buttonEast 20001, and touchpadButton, the 25th, 20024.
			// Reordering the rows renumbers them.
			int padId = GamepadBase;
			string[][] padButtons =
			{
				new[] { "buttonSouth", "Gamepad A (South)" },
				new[] { "buttonEast", "Gamepad B (East)" },
				new[] { "buttonWest", "Gamepad X (West)" },
				new[] { "buttonNorth", "Gamepad Y (North)" },
				new[] { "leftShoulder", "Gamepad Left Bumper" },
				new[] { "rightShoulder", "Gamepad Right Bumper" },
				new[] { "leftTrigger", "Gamepad Left Trigger" },
				new[] { "rightTrigger", "Gamepad Right Trigger" },
				new[] { "select", "Gamepad Select" },
				new[] { "start", "Gamepad Start" },
				new[] { "leftStickPress", "Gamepad Left Stick Press" },
				new[] { "rightStickPress", "Gamepad Right Stick Press" },
				new[] { "dpad/up", "Gamepad D-Pad Up" },
				new[] { "dpad/down", "Gamepad D-Pad Down" },
				new[] { "dpad/left", "Gamepad D-Pad Left" },
				new[] { "dpad/right", "Gamepad D-Pad Right" },
				new[] { "leftStick/up", "Gamepad Left Stick Up" },
				new[] { "leftStick/down", "Gamepad Left Stick Down" },
				new[] { "leftStick/left", "Gamepad Left Stick Left" },
				new[] { "leftStick/right", "Gamepad Left Stick Right" },
				new[] { "rightStick/up", "Gamepad Right Stick Up" },
				new[] { "rightStick/down", "Gamepad Right Stick Down" },
				new[] { "rightStick/left", "Gamepad Right Stick Left" },
				new[] { "rightStick/right", "Gamepad Right Stick Right" },
				new[] { "touchpadButton", "Gamepad Touchpad" },
			};
			foreach (string[] button in padButtons)
			{
				// Each pair is the control name used in input paths, then the display name;
				// gamepad entries get an empty cap and go to the gamepad control table only.
				KeyInfo info = new KeyInfo(padId++, string.Empty, button[1], button[0], Region.Gamepad, null);
				Register(info);
				byGamepadControl[button[0]] = info;
			}
			// joystick button keycodes, each taken as the gamepad button it stands for
			foreach (KeyValuePair<KeyCode, string> pair in new Dictionary<KeyCode, string>
			{
				{ KeyCode.JoystickButton0, "buttonSouth" }, { KeyCode.JoystickButton16, "buttonSouth" },
				{ KeyCode.JoystickButton1, "buttonEast" }, { KeyCode.JoystickButton17, "buttonEast" },
				{ KeyCode.JoystickButton2, "buttonWest" }, { KeyCode.JoystickButton18, "buttonWest" },
				{ KeyCode.JoystickButton3, "buttonNorth" }, { KeyCode.JoystickButton19, "buttonNorth" },
				{ KeyCode.JoystickButton4, "leftShoulder" }, { KeyCode.JoystickButton13, "leftShoulder" },
				{ KeyCode.JoystickButton5, "rightShoulder" }, { KeyCode.JoystickButton14, "rightShoulder" },
				{ KeyCode.JoystickButton6, "select" }, { KeyCode.JoystickButton10, "select" },
				{ KeyCode.JoystickButton7, "start" },
				{ KeyCode.JoystickButton8, "leftStickPress" }, { KeyCode.JoystickButton11, "leftStickPress" },
				{ KeyCode.JoystickButton9, "rightStickPress" }, { KeyCode.JoystickButton12, "rightStickPress" },
			})
				JoystickToPad[(int)pair.Key] = byGamepadControl[pair.Value].Id;

			// Order is set only here, after every entry is in, so it equals the entry's index in
			// All: Escape gets 0 and F1..F12 get 1..12.
			for (int order = 0; order < all.Count; order++)
				all[order].Order = order;
		}

		/// <summary>
		/// E.g. 'Q' gives keycode q, cap and name Q, and control name q.
		/// </summary>
		private static void AddLetter(char letter)
		{
			Add((KeyCode)char.ToLowerInvariant(letter), letter.ToString(), letter.ToString(),
				char.ToLowerInvariant(letter).ToString(), Region.Letters);
		}

		/// <summary>
		/// Keyboard and mouse ids are the KeyCode value. The control table ignores case, and a
		/// later entry with the same control name replaces the earlier one there.
		/// </summary>
		private static void Add(KeyCode code, string cap, string name, string control, Region region, string notOffered = null)
		{
			KeyInfo info = new KeyInfo((int)code, cap, name, control, region, notOffered);
			Register(info);
			if (region != Region.Mouse)
				byKeyboardControl[control] = info;
		}

		private static void Register(KeyInfo info)
		{
			all.Add(info);
			byId[info.Id] = info;
		}

		/// <summary>
		/// IdOf refuses any plain keycode at or above this, so gamepad ids never come back from it.
		/// </summary>
		internal const int GamepadBase = 20000;

		private static readonly List<KeyInfo> all = new List<KeyInfo>();
		private static readonly Dictionary<int, KeyInfo> byId = new Dictionary<int, KeyInfo>();
		private static readonly Dictionary<string, KeyInfo> byKeyboardControl = new Dictionary<string, KeyInfo>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, KeyInfo> byGamepadControl = new Dictionary<string, KeyInfo>(StringComparer.OrdinalIgnoreCase);

		internal static readonly KeyCode[] MouseButtons = new KeyCode[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.Mouse3, KeyCode.Mouse4 };

		// which gamepad button a joystick button keycode stands for
		private static readonly Dictionary<int, int> JoystickToPad = new Dictionary<int, int>();

		internal static KeyInfo Get(int id)
		{
			KeyInfo info;
			return byId.TryGetValue(id, out info) ? info : null;
		}

		internal static bool Knows(int id)
		{
			return byId.ContainsKey(id);
		}

		/// <summary>
		/// Joystick buttons are checked first since they have no entries of their own; e.g.
		/// JoystickButton16 gives buttonSouth's id, 20000. Meta keys and AltGr are then folded into
		/// keys the catalogue lists.
		/// </summary>
		internal static int IdOf(KeyCode code)
		{
			int pad;
			if (JoystickToPad.TryGetValue((int)code, out pad)) return pad;
			// the meta keys and AltGr count as the keys the catalogue lists
			if (code == KeyCode.LeftMeta) return (int)KeyCode.LeftWindows;
			if (code == KeyCode.RightMeta) return (int)KeyCode.RightWindows;
			if (code == KeyCode.AltGr) return (int)KeyCode.RightAlt;

			// A plain keycode passes through only if it is catalogued; otherwise the result is -1.
			return byId.ContainsKey((int)code) && (int)code < GamepadBase ? (int)code : -1;
		}

		// A binding given as an input path, such as "<Keyboard>/w" or "<Gamepad>/dpad/up"
		internal static int IdOfPath(string path)
		{
			// Returns -1 on null, empty, no slash, or a slash first or last. Only the first slash
			// splits, so "<Gamepad>/dpad/up" gives the control "dpad/up".
			if (string.IsNullOrEmpty(path)) return -1;
			int slash = path.IndexOf('/');
			if (slash <= 0 || slash == path.Length - 1) return -1;
			string device = path.Substring(0, slash).Trim();
			string control = path.Substring(slash + 1).Trim();

			if (device.Equals("<Keyboard>", StringComparison.OrdinalIgnoreCase))
			{
				// Paths call top-row digits digit0..digit9 while the catalogue's control is the
				// bare digit, so "digit7" becomes "7"; the length test keeps longer names from
				// being cut.
				if (control.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && control.Length == 6)
					control = control.Substring(5);
				else if (control.Equals("leftMeta", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("leftCommand", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("leftApple", StringComparison.OrdinalIgnoreCase))
					control = "leftWindows";
				else if (control.Equals("rightMeta", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("rightCommand", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("rightApple", StringComparison.OrdinalIgnoreCase))
					control = "rightWindows";
				else if (control.Equals("altGr", StringComparison.OrdinalIgnoreCase))
					control = "rightAlt";
				else if (control.Equals("ctrl", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("shift", StringComparison.OrdinalIgnoreCase)
					|| control.Equals("alt", StringComparison.OrdinalIgnoreCase))
					control = "left" + control;

				// The table ignores case, so "<Keyboard>/ctrl", rewritten above to "leftctrl",
				// matches "leftCtrl" and yields LeftControl's id.
				KeyInfo info;
				return byKeyboardControl.TryGetValue(control, out info) ? info.Id : -1;
			}

			if (device.Equals("<Mouse>", StringComparison.OrdinalIgnoreCase))
			{
				// Compares the control with each mouse entry's control name, so
				// "<Mouse>/rightButton" gives Mouse1; all five buttons are catalogued, so Get
				// returns an entry here.
				for (int button = 0; button < MouseButtons.Length; button++)
				{
					KeyInfo info = Get((int)MouseButtons[button]);
					if (info.Control.Equals(control, StringComparison.OrdinalIgnoreCase))
						return (int)MouseButtons[button];
				}
				return -1;
			}

			if (device.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				KeyInfo info;
				return byGamepadControl.TryGetValue(control, out info) ? info.Id : -1;
			}

			return -1;
		}

		internal static bool IsModifier(int id)
		{
			KeyCode code = (KeyCode)id;
			// Relies on KeyCode placing both shifts, controls and alts between RightShift and
			// LeftAlt; AltGr lies outside that run and is checked apart.
			return (code >= KeyCode.RightShift && code <= KeyCode.LeftAlt) || code == KeyCode.AltGr;
		}

		// Modifiers rank in the Ctrl, Alt, Shift order, and after them the keys
		// in the order the catalogue lists them
		internal static int ModifierRank(int id)
		{
			// Ctrl, Alt and Shift keys take their index in LayerModifiers, 0 to 5; other keys rank
			// from 10 up so they follow them, e.g. Escape, Order 0, gets 10. An uncatalogued id,
			// AltGr included, gets 10 plus the id itself.
			int rank = Array.IndexOf(LayerModifiers, (KeyCode)id);
			if (rank >= 0) return rank;

			KeyInfo info;
			return 10 + (byId.TryGetValue(id, out info) ? info.Order : id);
		}

		// AltGr counts as an alt
		internal static bool IsAlt(int id)
		{
			return id == (int)KeyCode.LeftAlt || id == (int)KeyCode.RightAlt || id == (int)KeyCode.AltGr;
		}

		/// <summary>
		/// Index order is the rank ModifierRank gives: controls, then alts, then shifts, left
		/// before right in each pair.
		/// </summary>
		internal static readonly KeyCode[] LayerModifiers = new[]
		{
			KeyCode.LeftControl, KeyCode.RightControl,
			KeyCode.LeftAlt, KeyCode.RightAlt,
			KeyCode.LeftShift, KeyCode.RightShift,
		};

		// Why a key can't be offered with the given layer, or null when it can
		internal static string NotOfferedWith(int id, int[] layer)
		{
			KeyInfo info = Get(id);
			if (info == null) return "the game can't read it";
			if (info.NotOffered != null) return info.NotOffered;

			// Tab and F4 are refused only when the layer holds an alt, AltGr included; a null
			// layer skips this check.
			if (layer != null && Array.Exists(layer, IsAlt) && (id == (int)KeyCode.Tab || id == (int)KeyCode.F4))
				return "Windows uses it with Alt";

			return null;
		}

		// The key's name, or the keycode's own name when the catalogue doesn't know it
		internal static string NameOf(int id)
		{
			KeyInfo info = Get(id);
			// An id with no KeyCode member prints as the number, since that is what the enum's
			// ToString gives.
			return info == null ? ((KeyCode)id).ToString() : info.Name;
		}
	}
}
