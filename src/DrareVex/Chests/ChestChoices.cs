/*
 * Plain enums for chest options. None of them sets explicit values, so each first name is zero and
 * is the default of an unset field.
 */
using BepInEx.Configuration;

namespace DrareVex.Chests {
	internal enum ChestOrder {
		SetUp,
		Specific,
		Most,
		Personal
	}

	internal enum ChestStanding {
		Coming,
		ComingFar,
		Busy,
		Unreachable
	}

	internal enum HotbarRule {
		Off,
		UnfavoritedOnly,
		EverythingButWorn
	}

	internal enum OthersMay {
		Open,
		LookOnly,
		KeepOut
	}

	internal enum LastOneAnswer {
		Ask,
		TakeItAnyway,
		TakeAllButOne
	}

	/// <summary>
	/// Ask is 1 here but 0 in LastOneAnswer, because FollowChestsEveryMod comes first, so a direct
	/// cast between the two shifts every answer.
	/// </summary>
	internal enum LastOneAnswerHere {
		FollowChestsEveryMod,
		Ask,
		TakeItAnyway,
		TakeAllButOne
	}

	internal enum LeaveOneHere {
		FollowChestsEveryMod,
		Always,
		Never
	}

	internal enum TrophyRule {
		AnyTrophyChest,
		LikeAnyItem,
		Never,
		SameBiomeTrophyChest,
		SameBiomeTrophyChestOnly
	}

	internal enum SwitchHere {
		FollowChestsEveryMod,
		On,
		Off
	}

	internal enum ShareStatus {
		NotSent,
		Waiting,
		Given,
		NoAnswer,
		NotOwner,
		Refused,
		Gone
	}
}
