/*
 * Enums and plain structs for topping up stations: what is added, output handling, cooking roles,
 * catch-up timing, link changes and wind choices.
 */
using TopperUpper.Loose;

namespace TopperUpper.Logic {
	internal enum KeySteps {
		FedAndLeftAlone,
		FedLeftAloneAndAsItsKind
	}

	internal enum AddKind {
		Ore,
		Fuel,
		Ammo
	}

	/// <summary>
	/// Not the SousChef BurnedFood; it shares the name but sits in a separate namespace with its
	/// own values.
	/// </summary>
	internal enum BurnedFood {
		PutAwayLikeTheCooked,
		LeaveWhereItFalls
	}

	internal enum CatchUpSay {
		OverTheStation,
		InTheLogOnly,
		Nothing
	}

	internal struct CatchUpTimes {
		internal int Fed;
		internal int Gift;
		internal float FedPower;
		internal float GiftPower;
		internal int LookEvery;
	}

	internal enum CookFeedFrom {
		LinkedInputsOnly,
		AlsoChestsNearby
	}

	/// <summary>
	/// Three independent flags, so any mix of cooking, raw feeding and taking out can hold.
	/// </summary>
	internal struct CookRole {
		internal bool Cooks;
		internal bool FeedsRaw;
		internal bool TakesOut;
	}

	internal enum CookTakeOut {
		StationsItCooksFor,
		EveryCookingStation
	}

	/// <summary>
	/// Shares its first two names with NoOutputChoice, so those numbers agree, while
	/// StopFeedingTheStation, 2, has no match there.
	/// </summary>
	internal enum FullOutputChoice {
		PutAwayLikeTheQuickStack,
		LeaveWhereTheyFall,
		StopFeedingTheStation
	}

	internal enum LightTopUp {
		RoomForOne,
		HalfEmpty,
		Empty
	}

	internal enum LinkChange {
		Linked,
		Unlinked,
		Full
	}

	internal enum LinkPress {
		None,
		Input,
		Output
	}

	internal enum NoOutputChoice {
		PutAwayLikeTheQuickStack,
		LeaveWhereTheyFall
	}

	internal enum NowhereToGo {
		LeaveItInTheStation,
		TakeItOutOntoTheGround
	}

	/// <summary>
	/// Three counts and a pause flag. A default plan is all zero with Pause false.
	/// </summary>
	internal struct OutputPlan {
		internal int IntoLinked;
		internal int PutAway;
		internal int Leave;
		internal bool Pause;
	}

	internal enum StationTopUp {
		RoomForOne,
		HalfEmpty
	}

	internal enum WindChoice {
		DepartureWindSpeed,
		ArrivalWindSpeed,
		BiomeAverage
	}

	internal struct WindWeather {
		internal float Weight;
		internal float WindMin;
		internal float WindMax;
	}
}
