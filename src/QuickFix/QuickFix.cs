/*
 * Value types and option enums for stone-based repairs and inventory dragging. StoneShare values
 * are percents of full durability, GearKinds is a bit set, and several enums carry Description
 * text for display.
 */
using System;
using System.ComponentModel;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace QuickFix {
	/// <summary>
	/// A default DragState has a null Item, X and Y at 0, and PartOfWorn false.
	/// </summary>
	internal struct DragState {
		internal ItemDrop.ItemData Item;
		internal int X;
		internal int Y;
		internal bool PartOfWorn;
	}

	/// <summary>
	/// Each value is its percent, so (int)Half is 50, and against a full durability of 200 that
	/// share comes to 200 * 50 / 100 = 100.
	/// </summary>
	internal enum StoneShare {
		/// <summary>25% of full durability.</summary>
		[Description("25% of full durability")]
		Quarter = 25,
		/// <summary>50% of full durability.</summary>
		[Description("50% of full durability")]
		Half = 50,
		/// <summary>75% of full durability.</summary>
		[Description("75% of full durability")]
		ThreeQuarters = 75,
		/// <summary>100% of full durability.</summary>
		[Description("100% of full durability")]
		Full = 100
	}

	/// <summary>
	/// A default AddState has Set false and Before at its own default.
	/// </summary>
	internal struct AddState {
		internal bool Set;
		internal StoneWear.Adding Before;
	}

	/// <summary>
	/// Each kind is its own bit, so kinds combine: Tools | Armor is 5, and None, 0, matches no
	/// kind.
	/// </summary>
	[Flags]
	internal enum GearKinds {
		None = 0,
		Tools = 1,
		Weapons = 2,
		Armor = 4,
		Shields = 8,
		Other = 16
	}

	internal enum OnCancel {
		[Description("Stone kept, nothing repaired")]
		StoneKept,
		[Description("Stone used, nothing repaired")]
		StoneUsed
	}

	internal enum RepairLook {
		[Description("The equip motion")]
		EquipMotion,
		[Description("The crafting pose")]
		CraftingPose,
		[Description("Nothing")]
		Nothing
	}

	internal enum RepairPiece {
		None,
		GrindingWheel,
		SmithsAnvil
	}

	internal enum StationPick {
		ByHand,
		Station,
		NoneKnown
	}

	internal enum StoneCost {
		[Description("One stone used")]
		OneStone,
		[Description("A share of a stone's durability per use")]
		PercentPerUse,
		[Description("A share of a stone's durability per item repaired")]
		PercentPerItem
	}

	internal enum StoneTime {
		[Description("Seconds per item")]
		PerItem,
		[Description("A flat time")]
		Flat
	}

	internal enum WhatItRepairs {
		[Description("Repairs Non-Metallic Gear")]
		NonMetallicGear,
		[Description("Repairs Metallic Gear")]
		MetallicGear,
		[Description("Repairs All")]
		All
	}
}
