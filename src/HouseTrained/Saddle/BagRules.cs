using System;
using System.Collections.Generic;
using UnityEngine;

namespace HouseTrained.Saddle;

/// <summary>The saddle bag's sums.</summary>
internal static class BagRules
{
	/// <summary>At most eight slots across and eight down.</summary>
	internal const int Most = 8;

	/// <summary>Since the last word of a carrier,
	/// past which there is none and the first drops.</summary>
	internal const float ClaimWait = 10;

	/// <summary>Since a drop, in which another stands down.</summary>
	internal const float ClaimGrace = 10;

	/// <summary>Since the ask was looked at here and the tame still stands,
	/// short of <see cref="TakeTimeout" /> on its own.</summary>
	internal const float TakeSettle = 1;

	/// <summary>Since the taking mod called the take for.</summary>
	internal const float TakeTimeout = 5;

	/// <summary>The slots across one row: the wider of the setting, kept between one and
	/// <see cref="Most" />, and the farthest column anything sits in.</summary>
	internal static int Columns(int setting, int farthestColumn) =>
		Math.Max(Clamp(setting), farthestColumn + 1);

	/// <summary>The rows down the chest: the taller of the setting and the lowest
	/// row anything sits in, clamped as <see cref="Columns" />.</summary>
	internal static int Rows(int setting, int lowestRow) =>
		Math.Max(Clamp(setting), lowestRow + 1);

	/// <summary>
	/// Settings below one still give one slot and above eight give eight, so a setting of 12 with
	/// nothing past column 2 gives 8 columns; contents beyond that still widen it.
	/// </summary>
	private static int Clamp(int setting) => setting < 1 ? 1 : Math.Min(setting, Most);

	/// <summary>Whether the saddle may come off: with the guard on, only once the bag is
	/// empty and closed, so it's never a runaway or a lost-and-found.</summary>
	internal static bool SaddleMayComeOff(bool guardOn, int itemsInBag, bool bagOpen) =>
		!guardOn || (itemsInBag <= 0 && !bagOpen);

	/// <summary>Whether a tame carries its bag with it when its saddle is taken off: the
	/// setting on, and either word that it does or this game alone in the world.</summary>
	internal static bool Carries(bool dropPatchOn, bool saidSo, bool alone) =>
		dropPatchOn && (saidSo || alone);

	/// <summary>Whether this is the whole world: one player reported, or none reported
	/// and this game runs the world.</summary>
	internal static bool Alone(int players, bool runsTheWorld) =>
		players == 1 || (players <= 0 && runsTheWorld);

	/// <summary>What follows a take: give up when bags are off, the player is out of
	/// reach or the tame is ridden; open once the tame has been looked after here for
	/// <see cref="TakeSettle" />; otherwise wait, up to <see cref="TakeTimeout" />.</summary>
	internal static TakeNext AfterTake(bool bagsOn, bool near, bool ridden,
			bool lookedAfterHere, float lookedAfterFor, float waited) {
		// Giving up outranks opening: a rider or a step out of reach ends the take even after the
		// tame has settled here.
		if (!bagsOn || !near || ridden) return TakeNext.GiveUp;
		// Ownership must have held for a full second, not merely arrived; a claim that flickers
		// back resets the count in the caller.
		if (lookedAfterHere && lookedAfterFor >= TakeSettle) return TakeNext.Open;
		// With waited at 5 or more this gives up even when the tame is owned here but not yet for
		// a second.
		return waited < TakeTimeout ? TakeNext.Wait : TakeNext.GiveUp;
	}

	/// <summary>Whether a tame's bag goes down when its saddle comes off the tame:
	/// the tame carried it, the saddle was off a rideable one, and there's anything in it.
	/// Where there's nothing, abandoning the bag is cheaper than putting it down.</summary>
	internal static bool DropsOnRemoval(bool carries, bool rideable, int itemsInBag) =>
		carries && rideable && itemsInBag > 0;

	/// <summary>Whether this game claims putting the bag down: the saddle was taken off by
	/// another client that didn't carry the bag, this tame carries it, it is rideable and
	/// holds something, the bag is loaded here, the world open, and no drop made yet.</summary>
	internal static bool Claims(bool fromSelf, bool senderCarries, bool carries, bool rideable,
			int itemsInBag, bool loadedHere, bool inWorld, bool droppedAlready) =>
		!fromSelf && !senderCarries && carries && rideable && itemsInBag > 0 && loadedHere &&
		inWorld && !droppedAlready;

	/// <summary>Which claimant drops the bag: none where the sender carried it or a drop
	/// was heard; otherwise the lowest claimant not in <paramref name="givenUp" />, which
	/// this client waits for unless it is itself.</summary>
	internal static ClaimNext Settle(long self, IEnumerable<long> claimants,
			ICollection<long> givenUp, bool senderCarries, bool droppedHeard,
			out long waitFor) {
		// Starting from self means a claimant list holding only self, or only given-up ones, ends
		// in Drop.
		waitFor = self;
		// Either word settles it for everyone, so no client drops a second bag.
		if (senderCarries || droppedHeard) return ClaimNext.StandDown;
		foreach (var about in claimants) {
			// Claimants that gave up are passed over, letting the next lowest take the drop
			// instead of waiting on silence.
			if (about == self || givenUp.Contains(about)) continue;
			// The lowest id wins, so every client reading the same claimants agrees on one dropper
			// without talking further.
			if (about < waitFor) waitFor = about;
		}
		return waitFor == self ? ClaimNext.Drop : ClaimNext.Wait;
	}

	/// <summary>Whether something put off until <paramref name="dueAt" /> is due.</summary>
	internal static bool Due(float now, float dueAt) => now >= dueAt;

	/// <summary>Whether opening the bag is refused: the tame has a rider, and the one
	/// asking isn't them.</summary>
	internal static bool RefusesOpen(bool ridden, long rider, long asker) =>
		ridden && rider != asker;

	/// <summary>Whether a ride is refused: the bag is open here, and the one asking is
	/// another game.</summary>
	internal static bool RefusesRide(bool bagOpenHere, bool askerIsThisGame) =>
		bagOpenHere && !askerIsThisGame;

	/// <summary>Whether a bag's in-use mark is stale: open here, but not looked after
	/// here.</summary>
	internal static bool Stale(bool openHere, bool lookedAfterHere) => openHere && !lookedAfterHere;

	/// <summary>Whether the record holds what the inventory shows: an empty record
	/// matches nothing shown or an empty bag.</summary>
	internal static bool SameContents(byte[] record, byte[] shown, byte[] emptyBag) {
		// A null or empty record counts as an empty bag, whether the inventory shows nothing or
		// saves the empty form.
		if (record == null || record.Length == 0)
			return shown == null || shown.Length == 0 || Equal(shown, emptyBag);
		return Equal(record, shown);
	}

	private static bool Equal(byte[] one, byte[] other) {
		// Either side null never matches, even both null.
		if (one == null || other == null || one.Length != other.Length) return false;
		for (var i = 0; i < one.Length; i++)
			if (one[i] != other[i]) return false;
		return true;
	}

	/// <summary>What a use at the saddle does with the bag: nothing where bags are off
	/// or there's none, held use taken, a take under way carried on, opened where the
	/// owner is this game or opens bags, and otherwise taken unless someone rides.</summary>
	internal static BagOpen AtSaddle(bool bagsOn, bool hasBag, bool held, bool beingTaken,
			bool ownerIsSelf, bool ownerOpensBags, bool ridden) {
		if (!bagsOn || !hasBag) return BagOpen.NotHere;
		if (held) return BagOpen.Held;
		if (beingTaken) return BagOpen.Take;
		if (ownerIsSelf || ownerOpensBags) return BagOpen.Ask;
		return ridden ? BagOpen.InUse : BagOpen.Take;
	}

	/// <summary>Whether the inventory key may show the saddle bag while someone
	/// rides: the settings on, riding, a bag to show, the plain inventory in front,
	/// and no chest already shown.</summary>
	internal static bool OpensWithInventory(bool setting, bool bagsOn, bool riding,
			bool hasBag, bool plainInventory, bool chestShown) =>
		setting && bagsOn && riding && hasBag && plainInventory && !chestShown;

	/// <summary>The bag's hover line: how many of the chest's slots hold something,
	/// or that it's empty.</summary>
	internal static string HoverWords(int itemsInBag, int cells) =>
		itemsInBag > 0 ? $"Saddle bag ({itemsInBag}/{cells})" : "Saddle bag (empty)";

	/// <summary>The bag's title in its chest's top bar, the tame named where it has one.</summary>
	internal static string Title(string name) =>
		string.IsNullOrEmpty(name) ? "Saddle bag" : name + "'s saddle bag";

	/// <summary>The reason a saddle won't come off, shown where the tame's own line is:
	/// either of the two things keeping the saddle on, and what to do about it.</summary>
	internal static string StaysOnWords(bool bagsOn, bool open) => open
		? "The saddle bag is open: the saddle stays on"
		: bagsOn ? "Empty the saddle bag first" :
			"Its saddle bag still holds things: switch Saddle bags back on to empty it";

	/// <summary>The scale a bag is put down at: the recorded one where there is one,
	/// else the prefab's where it matches the scalar, else the scalar in full.</summary>
	internal static Vector3 ScaleOf(Vector3 recorded, float scalar, Vector3 prefab) =>
		recorded != Vector3.zero ? recorded :
		scalar.Equals(prefab.x) ? prefab : new Vector3(scalar, scalar, scalar);

	/// <summary>Where the bag goes on the ground: the offset scaled and turned,
	/// from the given position.</summary>
	internal static Vector3 DropPoint(Vector3 position, Quaternion rotation, Vector3 scale,
			Vector3 offset) => position + rotation * Vector3.Scale(scale, offset);
}
