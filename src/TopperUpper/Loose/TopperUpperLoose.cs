/*
 * Types for sweeping loose items into chests: per-item facts, reasons an item is left, chest and
 * eater views, a phase, and the world interface the sweep calls.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Game = global::Game;

namespace TopperUpper.Loose {
	internal struct ChestView {
		internal Spot At;
		internal bool Usable;
		internal bool Destroys;
		internal bool Holds;
		internal bool HasSetup;
		internal bool SetupTakes;
		internal int SetupFit;
		internal bool OthersMark;
		internal int Room;
	}

	internal struct Eater {
		internal Spot At;
		internal float Reach;
		/// <summary>
		/// Eats is an interface, so a default Eater has Eats null.
		/// </summary>
		internal ICollection<string> Eats;
	}

	internal enum EggKind {
		None,
		Hen,
		Asksvin,
		Other
	}

	/// <summary>
	/// Look hands back a Found through out and returns a Left for the item at the given index.
	/// </summary>
	internal interface ILooseWorld {
		double Now { get; }
		Spot You { get; }
		int Begin();
		Left Look(int index, Waits waits, out Found found);
		PutOutcome Put(Job job, IList<Found> items, int chests);
		void Say(object chest, IList<KeyValuePair<string, int>> what);
		void Finished(SweepReport report);
	}

	internal struct ItemFacts {
		internal bool Ours;
		internal bool IsPiece;
		internal bool QuestItem;
		internal bool AutoPickup;
		internal bool Waiting;
		internal double Age;
		internal float FromYou;
		internal float NearestPlayer;
		internal bool OnNeverList;
		internal bool Egg;
		internal bool LoneEgg;
		internal bool LaidMark;
		internal bool Warming;
		internal bool FishInWater;
		internal bool Body;
		internal float Speed;
		internal bool Resting;
		internal bool Afloat;
		internal bool InTar;
		internal bool AtHandledOutput;
		internal bool NearEater;
	}

	/// <summary>
	/// None is zero and the default of Left, and seventeen other values follow it, up to NotLaid at
	/// 17.
	/// </summary>
	internal enum Left {
		None,
		NotOurs,
		Piece,
		QuestItem,
		DroppedOnPurpose,
		Waiting,
		TooNew,
		FarFromYou,
		NearPlayer,
		NeverList,
		Egg,
		FishInWater,
		Moving,
		NotResting,
		InTar,
		AtStation,
		Fodder,
		NotLaid
	}

	/// <summary>
	/// Idle is zero, so an unset Phase is Idle.
	/// </summary>
	internal enum Phase {
		Idle,
		Gathering,
		Putting
	}
}
