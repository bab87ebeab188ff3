/*
 * Option enums for chest stashing, sorting, tidying, trash prompts and messages, plus who may use
 * chests. None has explicit values, so each first name is zero.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JotunnGui = Jotunn.Managers.GUIManager;

namespace StoreStash {
	internal enum WhichChests {
		AnyChestICanOpen,
		OnlyChestsIBuilt,
	}

	internal enum SortOnOpenChoice {
		EveryChest,
		ChestsIBuilt,
		Off
	}

	/// <summary>
	/// Same names in the same order as DrareVex's HotbarRule, so the numbers match, but the types
	/// stay distinct and need a cast.
	/// </summary>
	internal enum HotbarChoice {
		Off,
		UnfavoritedOnly,
		EverythingButWorn
	}

	internal enum SortFrom {
		Top,
		Bottom
	}

	internal enum StrayChoice {
		LeftWhereTheyAre,
		KeptTogether
	}

	internal enum OthersAtMyChests {
		OpenAsUsual,
		LookDontTouch,
		KeepThemOut
	}

	internal enum SortKeyWithChest {
		MyInventory,
		TheChest,
		Both
	}

	/// <summary>
	/// Mirrors TrophyRule value for value, in the same order.
	/// </summary>
	internal enum TrophyChoice {
		AnyTrophyChest,
		LikeAnyItem,
		Never,
		SameBiomeTrophyChest,
		SameBiomeTrophyChestOnly
	}

	internal enum MarkShape {
		None,
		Check,
		Cross,
		Minus
	}

	internal enum MessagePlace {
		TopLeft,
		Center,
		Off
	}

	internal enum PasteMode {
		Replace,
		Add
	}

	internal enum PersonalItems {
		LikeQuickStack,
		WhatTheyHold,
		Anything
	}

	internal enum TidyCovers {
		TheChestsGroup,
		EveryGroupInRange
	}

	internal enum TidySay {
		OneLine,
		Detailed,
		Nothing
	}

	internal enum TidySort {
		LikeOpening,
		Always,
		Never
	}

	internal enum TrashAsk {
		Always,
		MoreThanOneStack,
		Never
	}
}
