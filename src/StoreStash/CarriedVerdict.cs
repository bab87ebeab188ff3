/*
 * One enum giving a carried item's verdict: Deletable, which is zero, or one of seven other
 * outcomes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ScrollRectModule = UnityEngine.UI.ScrollRect;
using JotunnGui = Jotunn.Managers.GUIManager;

namespace StoreStash {
	internal enum CarriedVerdict {
		Deletable,
		NotCarrying,
		Gone,
		Worn,
		Quest,
		Favorite,
		KeptRow,
		NotHis
	}
}
