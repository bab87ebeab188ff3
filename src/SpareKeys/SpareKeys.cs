/*
 * Enums that class keys: where a key sits on the board, its status, what uses it and where, plus
 * the window's opening view, its filters, and the rules for how shared, unknown or plain uses
 * count.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SpareKeys {
	internal enum PanelKind {
		Off,
		List,
		KeyboardPicture
	}

	internal enum HintTool {
		None,
		Hammer,
		Hoe,
		Cultivator,
		ServingTray,
		OtherBuildTool,
		Riding
	}

	/// <summary>
	/// Eleven regions, Function through Gamepad, with no explicit values, so Gamepad is 10.
	/// </summary>
	internal enum Region {
		Function,
		Digits,
		Letters,
		Symbols,
		Editing,
		Modifiers,
		Navigation,
		NumberPad,
		System,
		Mouse,
		Gamepad
	}

	internal enum Status {
		Free,
		WithModifier,
		Used,
		Shared,
		Clash,
		MaybeClash,
		Maybe,
		NotOffered,
		Held
	}

	internal enum CodeRule {
		Off,
		MaybeUsed,
		CountAsUsed
	}

	internal enum DebugRule {
		Never,
		OnlyWhileDebugModeIsOn,
		Always
	}

	internal enum OpensOn {
		Everything,
		FreeKeys,
		WhatIPickedLast
	}

	/// <summary>
	/// Filters for the key window. Everything is zero and the default.
	/// </summary>
	internal enum PickKind {
		Everything,
		Free,
		Clashes,
		Shared,
		Maybe,
		Game,
		Console,
		Pack,
		Mod
	}

	internal enum PlainRule {
		Always,
		GameAndLooseReadersOnly,
		Never
	}

	internal enum SharedRule {
		ShownAsShared,
		ShownAsUsed,
		CountedAsClashes
	}

	internal enum ShowWhat {
		PictureAndList,
		Picture,
		List
	}

	internal enum UnknownRule {
		Anywhere,
		Maybe
	}

	/// <summary>
	/// SpareKeys has its own UseKind, separate from the one in SousChef, and the namespace decides
	/// which is meant.
	/// </summary>
	internal enum UseKind {
		GameButton,
		GameFixed,
		ConsoleBind,
		Shortcut,
		KeyCodeSetting,
		TextSetting,
		JotunnButton,
		Code,
		PackFixed
	}

	internal enum Where {
		Anywhere,
		World,
		Inventory,
		Map,
		Window,
		Menu,
		Typing
	}

	internal enum WindowSize {
		Small,
		Medium,
		Large
	}
}
