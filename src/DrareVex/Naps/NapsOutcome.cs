/*
 * Types for bed and nap outcomes: a struct of four hint flags and enums for the bed choice, the
 * afternoon rule and the server turn.
 */
using System.Reflection.Emit;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using EventSystems = UnityEngine.EventSystems;
using Bed = global::Bed;
using Game = global::Game;

namespace DrareVex.Naps {
	/// <summary>
	/// A default BedHint has every flag false.
	/// </summary>
	internal struct BedHint {
		internal bool Changed;
		internal bool UseKeyNaps;
		internal bool ShowSecond;
		internal bool SecondKeyNaps;
	}

	internal enum BedChoice {
		SleepToMorning,
		NapUntilDusk
	}

	internal enum AfternoonRule {
		EachPlayerPicks,
		Sunset,
		NextMorning
	}

	internal enum ServerTurn {
		GameOwn,
		Nap,
		Hold,
		WakeAtMorning
	}
}
