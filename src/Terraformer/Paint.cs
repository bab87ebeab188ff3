/*
 * Terraform option enums, most with Description text for display, along with two byte-sized bit
 * sets, point structs and a delegate for reading ground points.
 */
using System;
using System.Reflection.Emit;
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using JotunnGui = Jotunn.Managers.GUIManager;

namespace Terraformer {
	internal enum TurnChoice {
		[Description("22.5°")]
		TwentyTwoAndAHalfDegrees,
		[Description("45°")]
		FortyFiveDegrees,
		[Description("Off")]
		DontTurn
	}

	internal enum DepthLine {
		None,
		Lift,
		Dug
	}

	/// <summary>
	/// Feet is zero and the default, and the six choices run from the feet to the average.
	/// </summary>
	internal enum FlattenHeight {
		[Description("Your feet")]
		Feet,
		[Description("Where you point")]
		Pointed,
		[Description("The lowest point")]
		Lowest,
		[Description("The highest point")]
		Highest,
		[Description("The median")]
		Median,
		[Description("The average")]
		Average
	}

	internal enum SlopeWay {
		[Description("High to low")]
		HighToLow,
		[Description("Closest to the ground")]
		ClosestToGround,
		[Description("Two clicks")]
		TwoClicks
	}

	internal enum SlopeBeyond {
		[Description("Level")]
		Level,
		[Description("Keep sloping")]
		KeepSloping
	}

	internal enum ToolTable {
		Hoe,
		Cultivator
	}

	internal enum SlopeShape {
		[Description("Round")]
		Round,
		[Description("Square")]
		Square
	}

	internal enum SlopeGround {
		[Description("Dirt")]
		Dirt,
		[Description("As it was")]
		AsItWas
	}

	internal enum SlopeMoves {
		[Description("Both")]
		Both,
		[Description("Only lower")]
		OnlyLower,
		[Description("Only raise")]
		OnlyRaise
	}

	/// <summary>
	/// A bit set stored in a byte: Dirt | Round is 9, and setting both OnlyLower and OnlyRaise
	/// gives 6.
	/// </summary>
	[Flags]
	internal enum SlopeFlags : byte {
		None = 0,
		Dirt = 1,
		OnlyLower = 2,
		OnlyRaise = 4,
		Round = 8
	}

	internal enum RectanglesFor {
		[Description("Slope only")]
		SlopeOnly,
		[Description("Every square tool")]
		EverySquareTool
	}

	/// <summary>
	/// Seven bits up to Plane, 64, fit in a byte, and with all of them set the value is 127.
	/// </summary>
	[Flags]
	internal enum Chosen : byte {
		None = 0,
		Radius = 1,
		Sharpness = 2,
		Lift = 4,
		Points = 8,
		PaintOnly = 16,
		Across = 32,
		Plane = 64
	}

	internal enum PaintOnlyMode {
		[Description("While held")]
		Hold,
		[Description("Pressed once on, again off")]
		Toggle
	}

	/// <summary>
	/// A default PointChange has X and Z at 0, zero heights and strength, and Moves and Painted
	/// false.
	/// </summary>
	internal struct PointChange {
		internal int X;
		internal int Z;
		internal float Height;
		internal float After;
		internal float Strength;
		internal bool Moves;
		internal bool Painted;
	}

	internal struct PointState {
		internal float Height;
		internal float Level;
		internal float Smooth;
		internal bool Painted;
	}

	/// <summary>
	/// Callers supply a reader for grid x, z. The out parameter must be assigned before the
	/// delegate returns, even when it returns false.
	/// </summary>
	internal delegate bool GroundReader(int x, int z, out PointState state);
}
