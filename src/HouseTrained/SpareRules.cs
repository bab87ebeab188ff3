namespace HouseTrained {

// What hit a tame's target, for the choice to spare from. A tame counts when it was chosen; an untamed
// creature of the players' own side is a summon.
internal enum SpareAttacker { NotCovered, ChosenTame, Summon }

// Who owns what a hit landed on. A ship or a cart has its own choice; a piece with no creator is the
// world's own, everything else was placed by a player.
internal enum SpareTarget { NotOurs, PlayerBuilt, ShipOrCart, WorldOwn, Crop }

/// <summary>
/// Each flag turns sparing on for one kind of target or attacker; SharePercent is carried along but
/// never read by Spares.
/// </summary>
internal struct SpareChoices {
    public bool PlayerBuilt, Ships, World, Crops, Summons, Trample;

    // How much of a spared hit still lands, in percent: 0 drops it, 100 lets the whole of it through.
    public int SharePercent;
}

// Which tame hits are spared, and how much of them lands - kept out of the patches, free of game state.
internal static class SpareRules {
    /// <summary>
    /// A player is never covered; a tame counts only when chosen, and an untamed creature only when
    /// of the players' side.
    /// </summary>
    internal static SpareAttacker AttackerOf(bool isPlayer, bool isTamed, bool chosen, bool playersFaction) {
        if (isPlayer) return SpareAttacker.NotCovered;
        if (isTamed) return chosen ? SpareAttacker.ChosenTame : SpareAttacker.NotCovered;
        return playersFaction ? SpareAttacker.Summon : SpareAttacker.NotCovered;
    }

    /// <summary>
    /// A ship or cart wins over the creator check, so one placed by a player is still ShipOrCart,
    /// never PlayerBuilt.
    /// </summary>
    internal static SpareTarget PieceOf(bool shipOrCart, long creator) =>
        !shipOrCart ? creator == 0L ? SpareTarget.WorldOwn : SpareTarget.PlayerBuilt : SpareTarget.ShipOrCart;

    /// <summary>
    /// The attacker and trample checks come first, so a target's own choice never saves a hit they
    /// have already refused; NotOurs always lands in full.
    /// </summary>
    internal static bool Spares(SpareAttacker attacker, bool trample, SpareTarget target, in SpareChoices choices) {
        if (attacker == SpareAttacker.NotCovered || attacker == SpareAttacker.Summon && !choices.Summons ||
            trample && !choices.Trample) return false;
        switch (target) {
            case SpareTarget.PlayerBuilt: return choices.PlayerBuilt;
            case SpareTarget.ShipOrCart: return choices.Ships;
            case SpareTarget.WorldOwn: return choices.World;
            case SpareTarget.Crop: return choices.Crops;
            default: return false;
        }
    }

    /// <summary>
    /// Clamped to 0..100: a share of 40 gives 0.4, -5 gives 0 and 250 gives 1.
    /// </summary>
    internal static float Factor(int sharePercent) =>
        sharePercent <= 0 ? 0f : sharePercent >= 100 ? 1f : sharePercent / 100f;
}
}
