/*
 * Enums for square kinds, messages, grid looks and pictures, plus static camera hold state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Terraformer {
	internal enum SquareKind {
		SmoothAndPaint,
		RaiseAndPaint,
		Paint,
		Remove,
		LowerAndPaint,
		FlattenAndPaint,
		Slope
	}

	/// <summary>
	/// Shared static state: Held starts false and Distance starts at 0 until code sets them.
	/// </summary>
	internal static class CameraHold {
		internal static bool Held;
		internal static float Distance;
	}

	internal enum MessageChoice {
		Centre,
		TopLeft,
		Off
	}

	internal enum GridLook {
		Finish,
		Dig,
		Raise,
		Flatten,
		Remove,
		Slope
	}

	internal enum Picture {
		AsIs,
		UpsideDown,
		InPathenStroke
	}
}
