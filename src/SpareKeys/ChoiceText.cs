/*
 * Enums for key hints: where they show, how keys look, gamepad handling, screens, size and
 * keyboard layout.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using JotunnGui = Jotunn.Managers.GUIManager;

namespace SpareKeys {
	/// <summary>
	/// Both is a value of its own, not a bit mix of Panel and InTheGamesHints.
	/// </summary>
	internal enum HintLook {
		Panel,
		InTheGamesHints,
		Both,
		Off
	}

	internal enum HintKeyLook {
		KeyPictures,
		Words
	}

	internal enum HintGeneral {
		UnderTheToolsKeys,
		OwnPanel,
		Off
	}

	internal enum HintGamepad {
		GamepadButtonsOnly,
		Hide,
		AllKeys
	}

	internal enum HintScreen {
		Walking,
		BuildMenu,
		RadialMenu
	}

	internal enum HintSize {
		Small,
		Medium,
		Large
	}

	internal enum KeyboardKind {
		Full,
		WithoutNumberPad,
		Laptop
	}
}
