/*
 * Enums for picking a keeper, for what counts as alike, for the sort order, and for the result of
 * a typed change.
 */
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StoreStash {
	internal enum Keeper { HoldingMost, Biggest, Nearest }

	internal enum AlikeMeans {
		Identical,
		IgnoringBiomes
	}

	internal enum SortOrderChoice {
		PacksOrder,
		ByType,
		ByName,
		ByWeight,
		ByValue
	}

	internal enum TypedResult {
		Changed,
		Unchanged,
		Invalid,
		Gone,
		Full
	}
}
