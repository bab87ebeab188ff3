/*
 * TopperUpper option enums for which chests are used, fuel sources, counting, messages, and which
 * short station goes first.
 */
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Game = global::Game;

namespace TopperUpper {
	/// <summary>
	/// Same names as StoreStash.WhichChests, but a separate type in this namespace.
	/// </summary>
	internal enum WhichChests {
		AnyChestICanOpen,
		OnlyChestsIBuilt,
	}

	internal enum FriendsWithout {
		LeaveThem,
		FeedThemAsAHandWould
	}

	internal enum CountAround {
		AroundYou,
		AroundEachStation
	}

	internal enum FuelFrom {
		ChestsNearYou,
		ChestsNearTheLight
	}

	internal enum LinkedFuel {
		FromChestsNearby,
		OnlyFromTheLinkedChests
	}

	internal enum LooseSay {
		Off,
		OverTheChest,
		TopLeft
	}

	internal enum ReservedChests {
		LeftAlone,
		UsedLikeAnyOther
	}

	internal enum SayAdded {
		Off,
		TopLeft,
		Centre
	}

	/// <summary>
	/// TheEmptiest is zero and the default.
	/// </summary>
	internal enum ShortFirst {
		TheEmptiest,
		TheNearest
	}
}
